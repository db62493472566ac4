// Stand-in for the desktop GIS host's geometry library; the geometry work hands on to NetTopologySuite.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using Nts = NetTopologySuite.Geometries;

namespace ESRI.ArcGIS.Geometry
{
    public enum esriGeometryType
    {
        esriGeometryNull = 0,
        esriGeometryPoint = 1,
        esriGeometryMultipoint = 2,
        esriGeometryPolyline = 3,
        esriGeometryPolygon = 4,
        esriGeometryEnvelope = 5,
        esriGeometryPath = 6,
        esriGeometryAny = 7,
        esriGeometryMultiPatch = 9,
        esriGeometryRing = 11,
        esriGeometryLine = 13,
        esriGeometryBag = 17,
    }

    public enum esriGeometryDimension
    {
        esriGeometryNoDimension = 0,
        esriGeometry0Dimension = 1,
        esriGeometry1Dimension = 2,
        esriGeometry2Dimension = 4,
        esriGeometry25Dimension = 5,
        esriGeometry3Dimension = 6,
    }

    public enum esriSegmentExtension
    {
        esriNoExtension = 0,
        esriExtendTangents = 3,
    }

    public partial interface IGeometry
    {
        esriGeometryType GeometryType { get; }
        esriGeometryDimension Dimension { get; }
        ISpatialReference SpatialReference { get; set; }
        IEnvelope Envelope { get; }
        bool IsEmpty { get; }
        void Project(ISpatialReference newReferenceSystem);
        void SetEmpty();
        void QueryEnvelope(IEnvelope outEnvelope);
        void SnapToSpatialReference();
    }

    public partial interface IZAware { bool ZAware { get; set; } }
    public partial interface IMAware { bool MAware { get; set; } }

    public partial interface IPoint : IGeometry
    {
        double X { get; set; }
        double Y { get; set; }
        double Z { get; set; }
        double M { get; set; }
        int ID { get; set; }
        void PutCoords(double x, double y);
        void QueryCoords(out double x, out double y);
        int Compare(IPoint otherPoint);
    }

    public partial interface IEnvelope : IGeometry
    {
        double XMin { get; set; }
        double YMin { get; set; }
        double XMax { get; set; }
        double YMax { get; set; }
        double Width { get; set; }
        double Height { get; set; }
        IPoint LowerLeft { get; set; }
        IPoint UpperRight { get; set; }
        IPoint LowerRight { get; set; }
        IPoint UpperLeft { get; set; }
        void PutCoords(double xmin, double ymin, double xmax, double ymax);
        void QueryCoords(out double xmin, out double ymin, out double xmax, out double ymax);
        void Union(IEnvelope inEnvelope);
        void Intersect(IEnvelope inEnvelope);
        void Expand(double dx, double dy, bool asRatio);
        void CenterAt(IPoint p);
        void Offset(double x, double y);
    }

    public partial interface IArea
    {
        double Area { get; }
        IPoint Centroid { get; }
        IPoint LabelPoint { get; }
        void QueryCentroid(IPoint pCentroid);
        void QueryLabelPoint(IPoint pLabelPoint);
    }

    public partial interface ICurve : IGeometry
    {
        double Length { get; }
        IPoint FromPoint { get; set; }
        IPoint ToPoint { get; set; }
        bool IsClosed { get; }
        void QueryPoint(esriSegmentExtension extension, double distanceAlongCurve, bool asRatio, IPoint outPoint);
        void ReverseOrientation();
    }

    public partial interface IPolycurve : ICurve
    {
        void Densify(double maxSegmentLength, double maxDeviation);
        void Generalize(double maxAllowableOffset);
        void Smooth(double maxAllowableOffset);
    }

    public partial interface IPolygon : IPolycurve
    {
        int ExteriorRingCount { get; }
        void Close();
        void SimplifyPreserveFromTo();
    }

    public partial interface IPolygon4 : IPolygon { }

    public partial interface IPolyline : IPolycurve
    {
        void SimplifyNetwork();
    }

    public partial interface IMultipoint : IGeometry { }
    public partial interface IRing : ICurve { bool IsExterior { get; } void Close(); }
    public partial interface IPath : ICurve { }

    public partial interface IPointCollection
    {
        int PointCount { get; }
        IPoint get_Point(int index);
        Indexed<int, IPoint> Point { get; }
        void AddPoint(IPoint inPoint);
        void AddPoint(IPoint inPoint, ref object before, ref object after);
        void AddPointCollection(IPointCollection newPoints);
        void UpdatePoint(int i, IPoint p);
        void RemovePoints(int index, int count);
        void InsertPoints(int index, int count, ref IPoint newPoints);
        void ReplacePoints(int index, int comeCount, int goCount, ref IPoint newPoints);
    }

    public partial interface IPointCollection4 : IPointCollection { }

    public partial interface IGeometryCollection
    {
        int GeometryCount { get; }
        IGeometry get_Geometry(int index);
        Indexed<int, IGeometry> Geometry { get; }
        void AddGeometry(IGeometry inGeometry);
        void AddGeometry(IGeometry inGeometry, ref object before, ref object after);
        void AddGeometryCollection(IGeometryCollection newGeometries);
        void RemoveGeometries(int index, int count);
        void GeometriesChanged();
    }

    public partial interface IEnumGeometry
    {
        int Count { get; }
        void Reset();
        IGeometry Next();
    }

    public partial interface IGeometryBridge { }

    public partial interface ITopologicalOperator
    {
        IGeometry Buffer(double distance);
        IGeometry Union(IGeometry other);
        IGeometry Intersect(IGeometry other, esriGeometryDimension resultDimension);
        IGeometry Difference(IGeometry other);
        IGeometry SymmetricDifference(IGeometry other);
        IGeometry ConvexHull();
        IGeometry Boundary { get; }
        bool IsSimple { get; }
        void Simplify();
        void Clip(IEnvelope clipperEnvelope);
        void QueryClipped(IEnvelope clipperEnvelope, IGeometry clippedGeometry);
        void ConstructUnion(IEnumGeometry geometries);
        void Cut(IPolyline cutter, out IGeometry leftGeom, out IGeometry rightGeom);
    }

    public partial interface ITopologicalOperator2 : ITopologicalOperator { bool IsKnownSimple_2 { set; } }
    public partial interface ITopologicalOperator3 : ITopologicalOperator2 { }

    public partial interface IRelationalOperator
    {
        bool Contains(IGeometry other);
        bool Within(IGeometry other);
        bool Disjoint(IGeometry other);
        bool Touches(IGeometry other);
        bool Overlaps(IGeometry other);
        bool Crosses(IGeometry other);
        bool Equals(IGeometry other);
        bool Relation(IGeometry other, string relationDescription);
    }

    public partial interface IProximityOperator
    {
        double ReturnDistance(IGeometry other);
        IPoint ReturnNearestPoint(IPoint p, esriSegmentExtension extension);
        void QueryNearestPoint(IPoint p, esriSegmentExtension extension, IPoint nearest);
    }

    /// <summary>Common work of every geometry: conversion to NetTopologySuite and the operators.</summary>
    public abstract partial class GeometryBase : IGeometry, IClone, ITopologicalOperator3, IRelationalOperator, IProximityOperator, IZAware, IMAware
    {
        internal static readonly Nts.GeometryFactory Factory = new Nts.GeometryFactory();

        public ISpatialReference SpatialReference { get; set; }
        public bool ZAware { get; set; }
        public bool MAware { get; set; }
        public abstract esriGeometryType GeometryType { get; }
        public abstract esriGeometryDimension Dimension { get; }
        public abstract bool IsEmpty { get; }
        public abstract void SetEmpty();

        /// <summary>This geometry as a NetTopologySuite geometry.</summary>
        public abstract Nts.Geometry ToNts();

        /// <summary>Moves every vertex through f (used for projection).</summary>
        protected abstract void TransformCoords(Func<double, double, double[]> f);

        public virtual bool IsEqual(IClone other) { return other is GeometryBase g && g.IsEmpty == IsEmpty && (IsEmpty || ToNts().EqualsExact(g.ToNts())); }
        public abstract IClone Clone();

        public IEnvelope Envelope
        {
            get
            {
                var env = new EnvelopeClass { SpatialReference = SpatialReference };
                if (!IsEmpty)
                {
                    var e = ToNts().EnvelopeInternal;
                    env.PutCoords(e.MinX, e.MinY, e.MaxX, e.MaxY);
                }
                return env;
            }
        }

        public void QueryEnvelope(IEnvelope outEnvelope)
        {
            var e = Envelope;
            if (e.IsEmpty) outEnvelope.SetEmpty();
            else outEnvelope.PutCoords(e.XMin, e.YMin, e.XMax, e.YMax);
            outEnvelope.SpatialReference = SpatialReference;
        }

        public void Project(ISpatialReference newReferenceSystem)
        {
            if (newReferenceSystem == null) return;
            if (SpatialReference != null && !IsEmpty)
                TransformCoords(SpatialReferenceBase.Transform(SpatialReference, newReferenceSystem));
            SpatialReference = newReferenceSystem;
        }

        /// <summary>
        /// Does nothing here, so coordinates keep full precision. The real call snaps every
        /// coordinate to the resolution grid of the spatial reference.
        /// </summary>
        public void SnapToSpatialReference() { }

        /// <summary>Turns a NetTopologySuite result back into a geometry of this library.</summary>
        public static IGeometry FromNts(Nts.Geometry g, ISpatialReference sr, esriGeometryType? wanted = null)
        {
            IGeometry result;
            var kind = wanted ?? KindOf(g);
            switch (kind)
            {
                case esriGeometryType.esriGeometryPoint:
                    var pt = g as Nts.Point;
                    if (pt == null && !g.IsEmpty) pt = g.InteriorPoint;
                    result = pt == null || pt.IsEmpty ? new PointClass() : new PointClass { X = pt.X, Y = pt.Y };
                    break;
                case esriGeometryType.esriGeometryMultipoint:
                    var mp = new MultipointClass();
                    foreach (var c in g.Coordinates) mp.AddPoint(new PointClass { X = c.X, Y = c.Y });
                    result = mp;
                    break;
                case esriGeometryType.esriGeometryPolyline:
                    var pl = new PolylineClass();
                    for (int i = 0; i < g.NumGeometries; i++)
                    {
                        var part = g.GetGeometryN(i);
                        if (part is Nts.LineString ls) pl.AddPart(ls.Coordinates);
                        else if (part is Nts.Polygon poly)
                        {
                            pl.AddPart(poly.ExteriorRing.Coordinates);
                            foreach (var hole in poly.InteriorRings) pl.AddPart(hole.Coordinates);
                        }
                    }
                    result = pl;
                    break;
                default:
                    var pg = new PolygonClass();
                    for (int i = 0; i < g.NumGeometries; i++)
                    {
                        var poly = g.GetGeometryN(i) as Nts.Polygon;
                        if (poly == null || poly.IsEmpty) continue;
                        pg.AddPart(Oriented(poly.ExteriorRing.Coordinates, true));
                        foreach (var hole in poly.InteriorRings) pg.AddPart(Oriented(hole.Coordinates, false));
                    }
                    result = pg;
                    break;
            }
            result.SpatialReference = sr;
            return result;
        }

        private static esriGeometryType KindOf(Nts.Geometry g)
        {
            switch (g.Dimension)
            {
                case Nts.Dimension.Point: return g.NumGeometries > 1 || g is Nts.MultiPoint ? esriGeometryType.esriGeometryMultipoint : esriGeometryType.esriGeometryPoint;
                case Nts.Dimension.Curve: return esriGeometryType.esriGeometryPolyline;
                default: return esriGeometryType.esriGeometryPolygon;
            }
        }

        /// <summary>Outer rings run clockwise, holes counter-clockwise.</summary>
        private static Nts.Coordinate[] Oriented(Nts.Coordinate[] ring, bool clockwise)
        {
            bool ccw = NetTopologySuite.Algorithm.Orientation.IsCCW(ring);
            return ccw == clockwise ? Enumerable.Reverse(ring).ToArray() : ring;
        }

        internal static Nts.Geometry AsNts(IGeometry g) { return ((GeometryBase)g).ToNts(); }

        private IGeometry Result(Nts.Geometry g, esriGeometryType? wanted = null) { return FromNts(g, SpatialReference, wanted); }

        private Nts.Geometry Other(IGeometry other)
        {
            var gb = (GeometryBase)other;
            if (SpatialReference != null && gb.SpatialReference != null && !SpatialReferenceBase.Same(SpatialReference, gb.SpatialReference))
            {
                var copy = (GeometryBase)gb.Clone();
                copy.Project(SpatialReference);
                return copy.ToNts();
            }
            return gb.ToNts();
        }

        private static Nts.Geometry Valid(Nts.Geometry g) { return g.IsValid ? g : NetTopologySuite.Geometries.Utilities.GeometryFixer.Fix(g); }

        public IGeometry Buffer(double distance)
        {
            return Result(Valid(ToNts()).Buffer(distance, 90), esriGeometryType.esriGeometryPolygon);
        }

        public IGeometry Union(IGeometry other) { return Result(Valid(ToNts()).Union(Valid(Other(other))), GeometryType == esriGeometryType.esriGeometryEnvelope ? esriGeometryType.esriGeometryPolygon : GeometryType); }

        public IGeometry Intersect(IGeometry other, esriGeometryDimension resultDimension)
        {
            var r = Valid(ToNts()).Intersection(Valid(Other(other)));
            esriGeometryType kind;
            switch (resultDimension)
            {
                case esriGeometryDimension.esriGeometry0Dimension: kind = esriGeometryType.esriGeometryMultipoint; break;
                case esriGeometryDimension.esriGeometry1Dimension: kind = esriGeometryType.esriGeometryPolyline; break;
                default: kind = esriGeometryType.esriGeometryPolygon; break;
            }
            if (kind == esriGeometryType.esriGeometryPolygon)
                r = Factory.BuildGeometry(Enumerable.Range(0, r.NumGeometries).Select(r.GetGeometryN).Where(x => x is Nts.Polygon).ToList());
            else if (kind == esriGeometryType.esriGeometryPolyline)
                r = Factory.BuildGeometry(Enumerable.Range(0, r.NumGeometries).Select(r.GetGeometryN).Where(x => x is Nts.LineString).ToList());
            return Result(r, kind);
        }

        public IGeometry Difference(IGeometry other) { return Result(Valid(ToNts()).Difference(Valid(Other(other))), GeometryType == esriGeometryType.esriGeometryEnvelope ? esriGeometryType.esriGeometryPolygon : GeometryType); }
        public IGeometry SymmetricDifference(IGeometry other) { return Result(Valid(ToNts()).SymmetricDifference(Valid(Other(other))), GeometryType); }
        public IGeometry ConvexHull() { return Result(ToNts().ConvexHull()); }
        public IGeometry Boundary { get { return Result(ToNts().Boundary); } }
        public bool IsSimple { get { return ToNts().IsValid; } }
        /// <summary>
        /// The value is dropped. The real setter marks the geometry as already simple, so later
        /// operations can skip their own check.
        /// </summary>
        public bool IsKnownSimple_2 { set { } }

        /// <summary>
        /// Only non-empty polygons are changed here. Polylines and multipoints come back untouched,
        /// whereas the real operator simplifies them too, for example by dropping duplicate
        /// multipoint vertices.
        /// </summary>
        public void Simplify()
        {
            if (IsEmpty || GeometryType != esriGeometryType.esriGeometryPolygon) return;
            ReplaceWith(Result(Valid(ToNts()), esriGeometryType.esriGeometryPolygon));
        }

        public void Clip(IEnvelope clipperEnvelope)
        {
            ReplaceWith(Intersect(clipperEnvelope, Dimension));
        }

        public void QueryClipped(IEnvelope clipperEnvelope, IGeometry clippedGeometry)
        {
            ((GeometryBase)clippedGeometry).ReplaceWith(Intersect(clipperEnvelope, Dimension));
        }

        public void ConstructUnion(IEnumGeometry geometries)
        {
            var all = new List<Nts.Geometry>();
            geometries.Reset();
            for (var g = geometries.Next(); g != null; g = geometries.Next()) all.Add(Valid(Other(g)));
            var u = NetTopologySuite.Operation.Union.UnaryUnionOp.Union(all);
            ReplaceWith(Result(u ?? Factory.CreatePolygon(), GeometryType));
        }

        /// <summary>
        /// The pieces are the polygonized faces whose interior point lies inside this geometry. The
        /// first piece becomes leftGeom and all the others are merged into rightGeom, regardless of
        /// which side of the cutter they lie on. The real Cut sorts the parts by side relative to
        /// the cutter's direction.
        /// </summary>
        public void Cut(IPolyline cutter, out IGeometry leftGeom, out IGeometry rightGeom)
        {
            var polygonizer = new NetTopologySuite.Operation.Polygonize.Polygonizer();
            var noded = ToNts().Boundary.Union(Other(cutter));
            polygonizer.Add(noded);
            var self = ToNts();
            var pieces = polygonizer.GetPolygons().Where(p => self.Contains(p.InteriorPoint)).ToList();
            leftGeom = Result(pieces.Count > 0 ? pieces[0] : Factory.CreatePolygon(), GeometryType);
            rightGeom = Result(pieces.Count > 1 ? Factory.BuildGeometry(pieces.Skip(1).ToList()) : Factory.CreatePolygon(), GeometryType);
        }

        /// <summary>Takes the content of another geometry of the same kind.</summary>
        protected internal abstract void ReplaceWith(IGeometry other);

        public bool Contains(IGeometry other) { return ToNts().Covers(Other(other)); }
        public bool Within(IGeometry other) { return ToNts().CoveredBy(Other(other)); }
        public bool Disjoint(IGeometry other) { return ToNts().Disjoint(Other(other)); }
        public bool Touches(IGeometry other) { return ToNts().Touches(Other(other)); }
        public bool Overlaps(IGeometry other) { return ToNts().Overlaps(Other(other)); }
        public bool Crosses(IGeometry other) { return ToNts().Crosses(Other(other)); }
        public bool Equals(IGeometry other) { return ToNts().EqualsTopologically(Other(other)); }
        public bool Relation(IGeometry other, string relationDescription) { return ToNts().Relate(Other(other), relationDescription.Trim('R', 'E', 'L', 'A', 'T', '(', ')', '\'', ' ')); }

        public double ReturnDistance(IGeometry other) { return ToNts().Distance(Other(other)); }

        public IPoint ReturnNearestPoint(IPoint p, esriSegmentExtension extension)
        {
            // The extension argument is ignored, so the nearest point always lies on the geometry
            // itself. With esriExtendTangents, the real operator also considers the tangent lines
            // extended past the ends.
            var c = NetTopologySuite.Operation.Distance.DistanceOp.NearestPoints(ToNts(), Other(p))[0];
            return new PointClass { X = c.X, Y = c.Y, SpatialReference = SpatialReference };
        }

        public void QueryNearestPoint(IPoint p, esriSegmentExtension extension, IPoint nearest)
        {
            var n = ReturnNearestPoint(p, extension);
            nearest.PutCoords(n.X, n.Y);
            nearest.SpatialReference = SpatialReference;
        }
    }

    public partial class PointClass : GeometryBase, IPoint
    {
        private bool m_empty = true;
        private double m_x, m_y;

        public double X { get { return m_x; } set { m_x = value; m_empty = false; } }
        public double Y { get { return m_y; } set { m_y = value; m_empty = false; } }
        public double Z { get; set; }
        public double M { get; set; }
        public int ID { get; set; }
        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryPoint; } }
        public override esriGeometryDimension Dimension { get { return esriGeometryDimension.esriGeometry0Dimension; } }
        public override bool IsEmpty { get { return m_empty || double.IsNaN(m_x) || double.IsNaN(m_y); } }
        public override void SetEmpty() { m_empty = true; }
        public void PutCoords(double x, double y) { X = x; Y = y; }
        public void QueryCoords(out double x, out double y) { x = m_x; y = m_y; }
        public int Compare(IPoint otherPoint) { int c = m_x.CompareTo(otherPoint.X); return c != 0 ? c : m_y.CompareTo(otherPoint.Y); }
        public override Nts.Geometry ToNts() { return IsEmpty ? (Nts.Geometry)Factory.CreatePoint() : Factory.CreatePoint(new Nts.Coordinate(m_x, m_y)); }
        protected override void TransformCoords(Func<double, double, double[]> f) { var r = f(m_x, m_y); m_x = r[0]; m_y = r[1]; }
        public override IClone Clone() { var p = (PointClass)MemberwiseClone(); return p; }
        protected internal override void ReplaceWith(IGeometry other)
        {
            var p = other as IPoint;
            if (p == null || p.IsEmpty) SetEmpty(); else PutCoords(p.X, p.Y);
        }
        public override string ToString() { return IsEmpty ? "POINT EMPTY" : "POINT (" + m_x + " " + m_y + ")"; }
    }

    public partial class EnvelopeClass : GeometryBase, IEnvelope
    {
        private bool m_empty = true;
        private double m_xmin, m_ymin, m_xmax, m_ymax;

        public double XMin { get { return m_xmin; } set { m_xmin = value; m_empty = false; } }
        public double YMin { get { return m_ymin; } set { m_ymin = value; m_empty = false; } }
        public double XMax { get { return m_xmax; } set { m_xmax = value; m_empty = false; } }
        public double YMax { get { return m_ymax; } set { m_ymax = value; m_empty = false; } }
        public double Width { get { return m_xmax - m_xmin; } set { m_xmax = m_xmin + value; } }
        public double Height { get { return m_ymax - m_ymin; } set { m_ymax = m_ymin + value; } }
        public IPoint LowerLeft { get { return Pt(m_xmin, m_ymin); } set { PutCoords(value.X, value.Y, Math.Max(value.X, m_xmax), Math.Max(value.Y, m_ymax)); } }
        public IPoint UpperRight { get { return Pt(m_xmax, m_ymax); } set { PutCoords(Math.Min(m_xmin, value.X), Math.Min(m_ymin, value.Y), value.X, value.Y); } }
        /// <summary>
        /// The LowerRight and UpperLeft setters are empty here, so assigning either corner leaves
        /// the envelope unchanged. The real envelope moves that corner.
        /// </summary>
        public IPoint LowerRight { get { return Pt(m_xmax, m_ymin); } set { } }
        public IPoint UpperLeft { get { return Pt(m_xmin, m_ymax); } set { } }
        private IPoint Pt(double x, double y) { return new PointClass { X = x, Y = y, SpatialReference = SpatialReference }; }

        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryEnvelope; } }
        public override esriGeometryDimension Dimension { get { return esriGeometryDimension.esriGeometry2Dimension; } }
        public override bool IsEmpty { get { return m_empty; } }
        public override void SetEmpty() { m_empty = true; }

        public void PutCoords(double xmin, double ymin, double xmax, double ymax)
        {
            m_xmin = Math.Min(xmin, xmax); m_xmax = Math.Max(xmin, xmax);
            m_ymin = Math.Min(ymin, ymax); m_ymax = Math.Max(ymin, ymax);
            m_empty = false;
        }

        public void QueryCoords(out double xmin, out double ymin, out double xmax, out double ymax)
        {
            xmin = m_xmin; ymin = m_ymin; xmax = m_xmax; ymax = m_ymax;
        }

        public void Union(IEnvelope e)
        {
            if (e == null || e.IsEmpty) return;
            if (m_empty) { PutCoords(e.XMin, e.YMin, e.XMax, e.YMax); return; }
            PutCoords(Math.Min(m_xmin, e.XMin), Math.Min(m_ymin, e.YMin), Math.Max(m_xmax, e.XMax), Math.Max(m_ymax, e.YMax));
        }

        public void Intersect(IEnvelope e)
        {
            if (m_empty || e.IsEmpty || e.XMin > m_xmax || e.XMax < m_xmin || e.YMin > m_ymax || e.YMax < m_ymin) { SetEmpty(); return; }
            PutCoords(Math.Max(m_xmin, e.XMin), Math.Max(m_ymin, e.YMin), Math.Min(m_xmax, e.XMax), Math.Min(m_ymax, e.YMax));
        }

        public void Expand(double dx, double dy, bool asRatio)
        {
            double cx = (m_xmin + m_xmax) / 2, cy = (m_ymin + m_ymax) / 2;
            double w = asRatio ? Width * dx : Width + 2 * dx;
            double h = asRatio ? Height * dy : Height + 2 * dy;
            PutCoords(cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2);
        }

        public void CenterAt(IPoint p)
        {
            double w = Width, h = Height;
            PutCoords(p.X - w / 2, p.Y - h / 2, p.X + w / 2, p.Y + h / 2);
        }

        public void Offset(double x, double y) { PutCoords(m_xmin + x, m_ymin + y, m_xmax + x, m_ymax + y); }

        public override Nts.Geometry ToNts()
        {
            if (m_empty) return Factory.CreatePolygon();
            return Factory.ToGeometry(new Nts.Envelope(m_xmin, m_xmax, m_ymin, m_ymax));
        }

        protected override void TransformCoords(Func<double, double, double[]> f)
        {
            var a = f(m_xmin, m_ymin); var b = f(m_xmax, m_ymax); var c = f(m_xmin, m_ymax); var d = f(m_xmax, m_ymin);
            PutCoords(Math.Min(a[0], c[0]), Math.Min(a[1], d[1]), Math.Max(b[0], d[0]), Math.Max(b[1], c[1]));
        }

        public override IClone Clone() { return (EnvelopeClass)MemberwiseClone(); }

        protected internal override void ReplaceWith(IGeometry other)
        {
            if (other.IsEmpty) SetEmpty();
            else { var e = other.Envelope; PutCoords(e.XMin, e.YMin, e.XMax, e.YMax); }
        }
    }

    /// <summary>A geometry made of parts, each a list of vertices.</summary>
    public abstract partial class PartsGeometry : GeometryBase, IPointCollection4, IGeometryCollection
    {
        internal List<List<IPoint>> Parts = new List<List<IPoint>>();

        public override bool IsEmpty { get { return Parts.All(p => p.Count == 0); } }
        public override void SetEmpty() { Parts.Clear(); }

        internal void AddPart(IEnumerable<Nts.Coordinate> coords)
        {
            Parts.Add(coords.Select(c => (IPoint)new PointClass { X = c.X, Y = c.Y }).ToList());
        }

        protected IEnumerable<IPoint> All { get { return Parts.SelectMany(p => p); } }

        public int PointCount { get { return Parts.Sum(p => p.Count); } }

        public IPoint get_Point(int index)
        {
            foreach (var part in Parts)
            {
                if (index < part.Count) { var p = (IPoint)((IClone)part[index]).Clone(); p.SpatialReference = SpatialReference; return p; }
                index -= part.Count;
            }
            throw new ArgumentOutOfRangeException("index");
        }

        public Indexed<int, IPoint> Point { get { return new Indexed<int, IPoint>(get_Point, UpdatePoint); } }

        public void AddPoint(IPoint inPoint)
        {
            if (Parts.Count == 0) Parts.Add(new List<IPoint>());
            Parts[Parts.Count - 1].Add(new PointClass { X = inPoint.X, Y = inPoint.Y, Z = inPoint.Z, M = inPoint.M });
        }

        /// <summary>
        /// before and after are ignored, so the point is always appended to the last part. The real
        /// method inserts it at the position that these arguments name.
        /// </summary>
        public void AddPoint(IPoint inPoint, ref object before, ref object after) { AddPoint(inPoint); }

        public void AddPointCollection(IPointCollection newPoints)
        {
            for (int i = 0; i < newPoints.PointCount; i++) AddPoint(newPoints.get_Point(i));
        }

        public void UpdatePoint(int index, IPoint p)
        {
            foreach (var part in Parts)
            {
                if (index < part.Count) { part[index] = new PointClass { X = p.X, Y = p.Y }; return; }
                index -= part.Count;
            }
            throw new ArgumentOutOfRangeException("index");
        }

        public void RemovePoints(int index, int count)
        {
            for (int k = 0; k < count; k++)
            {
                int i = index;
                foreach (var part in Parts)
                {
                    if (i < part.Count) { part.RemoveAt(i); break; }
                    i -= part.Count;
                }
            }
        }

        /// <summary>
        /// Inserts count copies of the single point given, always into the first part, at an index
        /// counted within that part. The real method reads count consecutive points from an array
        /// that begins at newPoints and places them at the overall vertex index.
        /// </summary>
        public void InsertPoints(int index, int count, ref IPoint newPoints)
        {
            if (Parts.Count == 0) Parts.Add(new List<IPoint>());
            for (int k = 0; k < count; k++) Parts[0].Insert(index + k, new PointClass { X = newPoints.X, Y = newPoints.Y });
        }

        public void ReplacePoints(int index, int comeCount, int goCount, ref IPoint newPoints)
        {
            RemovePoints(index, goCount);
            InsertPoints(index, comeCount, ref newPoints);
        }

        public int GeometryCount { get { return Parts.Count; } }

        protected abstract GeometryBase PartGeometry(List<IPoint> part);

        public IGeometry get_Geometry(int index)
        {
            var g = PartGeometry(Parts[index]);
            g.SpatialReference = SpatialReference;
            return g;
        }

        public Indexed<int, IGeometry> Geometry { get { return new Indexed<int, IGeometry>(get_Geometry); } }

        public void AddGeometry(IGeometry inGeometry)
        {
            if (inGeometry is IPoint p) { Parts.Add(new List<IPoint> { new PointClass { X = p.X, Y = p.Y } }); return; }
            var pg = inGeometry as PartsGeometry;
            if (pg != null) foreach (var part in pg.Parts) Parts.Add(part.Select(q => (IPoint)new PointClass { X = q.X, Y = q.Y }).ToList());
            else if (inGeometry is EnvelopeClass env) Parts.AddRange(((PartsGeometry)FromNts(env.ToNts(), SpatialReference, esriGeometryType.esriGeometryPolygon)).Parts);
        }

        /// <summary>
        /// before and after are ignored, so the new parts are always appended at the end. The real
        /// method inserts them at the position that these arguments name.
        /// </summary>
        public void AddGeometry(IGeometry inGeometry, ref object before, ref object after) { AddGeometry(inGeometry); }

        public void AddGeometryCollection(IGeometryCollection newGeometries)
        {
            for (int i = 0; i < newGeometries.GeometryCount; i++) AddGeometry(newGeometries.get_Geometry(i));
        }

        public void RemoveGeometries(int index, int count) { Parts.RemoveRange(index, count); }
        public void GeometriesChanged() { }

        protected override void TransformCoords(Func<double, double, double[]> f)
        {
            foreach (var part in Parts)
                foreach (var p in part)
                {
                    var r = f(p.X, p.Y);
                    p.PutCoords(r[0], r[1]);
                }
        }

        public override IClone Clone()
        {
            var copy = (PartsGeometry)MemberwiseClone();
            copy.Parts = Parts.Select(part => part.Select(p => (IPoint)new PointClass { X = p.X, Y = p.Y, Z = p.Z, M = p.M }).ToList()).ToList();
            return copy;
        }

        protected internal override void ReplaceWith(IGeometry other)
        {
            var pg = other as PartsGeometry;
            Parts = pg == null ? new List<List<IPoint>>() : ((PartsGeometry)pg.Clone()).Parts;
        }

        protected Nts.Coordinate[] Coords(List<IPoint> part) { return part.Select(p => new Nts.Coordinate(p.X, p.Y)).ToArray(); }

        // curve members shared by polylines, polygons, rings and paths
        public IPoint FromPoint
        {
            get { return PointCount == 0 ? new PointClass() : get_Point(0); }
            set { if (PointCount == 0) { AddPoint(value); AddPoint((IPoint)((IClone)value).Clone()); } else UpdatePoint(0, value); }
        }

        public IPoint ToPoint
        {
            get { return PointCount == 0 ? new PointClass() : get_Point(PointCount - 1); }
            set { if (PointCount == 0) { AddPoint((IPoint)((IClone)value).Clone()); AddPoint(value); } else UpdatePoint(PointCount - 1, value); }
        }

        public virtual bool IsClosed { get { return Parts.All(p => p.Count > 2 && p[0].X == p[p.Count - 1].X && p[0].Y == p[p.Count - 1].Y); } }

        public void ReverseOrientation() { foreach (var p in Parts) p.Reverse(); }

        public void QueryPoint(esriSegmentExtension extension, double distanceAlongCurve, bool asRatio, IPoint outPoint)
        {
            // All parts are joined into one line string, so a distance can run across the gap
            // between the end of one part and the start of the next. The extension argument is
            // ignored, and ExtractPoint clamps distances past either end to that end. The real
            // method extends the curve along its tangents when esriExtendTangents is given.
            var line = Factory.CreateLineString(Coords(Parts.SelectMany(p => p).ToList()));
            double d = asRatio ? distanceAlongCurve * line.Length : distanceAlongCurve;
            var c = new NetTopologySuite.LinearReferencing.LengthIndexedLine(line).ExtractPoint(d);
            outPoint.PutCoords(c.X, c.Y);
            outPoint.SpatialReference = SpatialReference;
        }

        public void Densify(double maxSegmentLength, double maxDeviation)
        {
            if (maxSegmentLength <= 0) return;
            ReplaceWith(FromNts(NetTopologySuite.Densify.Densifier.Densify(ToNts(), maxSegmentLength), SpatialReference, GeometryType));
        }

        public void Generalize(double maxAllowableOffset)
        {
            ReplaceWith(FromNts(NetTopologySuite.Simplify.DouglasPeuckerSimplifier.Simplify(ToNts(), maxAllowableOffset), SpatialReference, GeometryType));
        }

        /// <summary>
        /// Does nothing here, and the vertices stay as they are. The real polycurve replaces its
        /// segments with fitted Bézier curves.
        /// </summary>
        public void Smooth(double maxAllowableOffset) { }
    }

    public partial class PolylineClass : PartsGeometry, IPolyline
    {
        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryPolyline; } }
        public override esriGeometryDimension Dimension { get { return esriGeometryDimension.esriGeometry1Dimension; } }
        public double Length { get { return ToNts().Length; } }
        /// <summary>
        /// Does nothing here. The real call simplifies the polyline as a network, for example by
        /// removing zero-length segments.
        /// </summary>
        public void SimplifyNetwork() { }
        protected override GeometryBase PartGeometry(List<IPoint> part) { var p = new PathClass(); p.Parts.Add(part.ToList()); return p; }

        public override Nts.Geometry ToNts()
        {
            var lines = Parts.Where(p => p.Count >= 2).Select(p => Factory.CreateLineString(Coords(p))).ToArray();
            return lines.Length == 1 ? (Nts.Geometry)lines[0] : Factory.CreateMultiLineString(lines);
        }
    }

    public partial class PathClass : PolylineClass, IPath
    {
        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryPath; } }
    }

    public partial class LineClass : PathClass
    {
        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryLine; } }
        public void PutCoords(IPoint from, IPoint to) { Parts = new List<List<IPoint>> { new List<IPoint> { from, to } }; }
    }

    public partial class PolygonClass : PartsGeometry, IPolygon4, IArea
    {
        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryPolygon; } }
        public override esriGeometryDimension Dimension { get { return esriGeometryDimension.esriGeometry2Dimension; } }

        public double Length { get { return ToNts().Boundary.Length; } }
        public override bool IsClosed { get { return true; } }
        public int ExteriorRingCount { get { return Parts.Count(p => p.Count > 2 && !NetTopologySuite.Algorithm.Orientation.IsCCW(Closed(p))); } }

        public void Close()
        {
            foreach (var p in Parts)
                if (p.Count > 0 && (p[0].X != p[p.Count - 1].X || p[0].Y != p[p.Count - 1].Y))
                    p.Add(new PointClass { X = p[0].X, Y = p[0].Y });
        }

        public void SimplifyPreserveFromTo() { Simplify(); }

        protected override GeometryBase PartGeometry(List<IPoint> part) { var r = new RingClass(); r.Parts.Add(part.ToList()); return r; }

        private Nts.Coordinate[] Closed(List<IPoint> part)
        {
            var c = Coords(part).ToList();
            if (c.Count > 0 && !c[0].Equals2D(c[c.Count - 1])) c.Add(c[0].Copy());
            return c.ToArray();
        }

        /// <summary>
        /// Rings are grouped into polygons: a ring inside another one is its hole.
        /// </summary>
        public override Nts.Geometry ToNts()
        {
            var rings = Parts.Where(p => p.Count >= 3).Select(p => Factory.CreateLinearRing(Closed(p))).Where(r => r.NumPoints >= 4).ToList();
            if (rings.Count == 0) return Factory.CreatePolygon();
            var polys = rings.Select(r => Factory.CreatePolygon(r)).ToList();
            var shells = new List<int>();
            var holes = new Dictionary<int, List<Nts.LinearRing>>();
            for (int i = 0; i < rings.Count; i++)
            {
                int owner = -1;
                for (int j = 0; j < rings.Count; j++)
                    if (i != j && polys[j].Area > polys[i].Area && polys[j].Contains(polys[i].InteriorPoint)
                        && !NetTopologySuite.Algorithm.Orientation.IsCCW(rings[j].Coordinates)
                        && NetTopologySuite.Algorithm.Orientation.IsCCW(rings[i].Coordinates))
                    { owner = j; break; }
                if (owner < 0) shells.Add(i);
                else { if (!holes.ContainsKey(owner)) holes[owner] = new List<Nts.LinearRing>(); holes[owner].Add(rings[i]); }
            }
            var result = shells.Select(s => Factory.CreatePolygon(rings[s], holes.ContainsKey(s) ? holes[s].ToArray() : null)).ToArray();
            return result.Length == 1 ? (Nts.Geometry)result[0] : Factory.CreateMultiPolygon(result);
        }

        public double Area { get { return ToNts().Area; } }

        public IPoint Centroid
        {
            get { var c = ToNts().Centroid; return c.IsEmpty ? new PointClass() : new PointClass { X = c.X, Y = c.Y, SpatialReference = SpatialReference }; }
        }

        public IPoint LabelPoint
        {
            get { var c = ToNts().InteriorPoint; return c.IsEmpty ? new PointClass() : new PointClass { X = c.X, Y = c.Y, SpatialReference = SpatialReference }; }
        }

        public void QueryCentroid(IPoint pCentroid) { var c = Centroid; pCentroid.PutCoords(c.X, c.Y); pCentroid.SpatialReference = SpatialReference; }
        public void QueryLabelPoint(IPoint pLabelPoint) { var c = LabelPoint; pLabelPoint.PutCoords(c.X, c.Y); pLabelPoint.SpatialReference = SpatialReference; }
    }

    public partial class RingClass : PolygonClass, IRing
    {
        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryRing; } }
        public bool IsExterior { get { return Parts.Count > 0 && !NetTopologySuite.Algorithm.Orientation.IsCCW(Coords(Parts[0]).Concat(new[] { Coords(Parts[0])[0] }).ToArray()); } }
    }

    public partial class MultipointClass : PartsGeometry, IMultipoint
    {
        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryMultipoint; } }
        public override esriGeometryDimension Dimension { get { return esriGeometryDimension.esriGeometry0Dimension; } }
        public double Length { get { return 0; } }
        protected override GeometryBase PartGeometry(List<IPoint> part) { return new PointClass { X = part[0].X, Y = part[0].Y }; }
        public override Nts.Geometry ToNts() { return Factory.CreateMultiPointFromCoords(All.Select(p => new Nts.Coordinate(p.X, p.Y)).ToArray()); }
    }

    /// <summary>A list of geometries of any kind.</summary>
    public partial class GeometryBagClass : IGeometryCollection, IEnumGeometry, IGeometry
    {
        private readonly List<IGeometry> m_items = new List<IGeometry>();
        private int m_pos;
        public int GeometryCount { get { return m_items.Count; } }
        public int Count { get { return m_items.Count; } }
        public IGeometry get_Geometry(int index) { return m_items[index]; }
        public Indexed<int, IGeometry> Geometry { get { return new Indexed<int, IGeometry>(get_Geometry); } }
        public void AddGeometry(IGeometry inGeometry) { m_items.Add(inGeometry); }
        public void AddGeometry(IGeometry inGeometry, ref object before, ref object after) { m_items.Add(inGeometry); }
        public void AddGeometryCollection(IGeometryCollection newGeometries) { for (int i = 0; i < newGeometries.GeometryCount; i++) m_items.Add(newGeometries.get_Geometry(i)); }
        public void RemoveGeometries(int index, int count) { m_items.RemoveRange(index, count); }
        public void GeometriesChanged() { }
        public void Reset() { m_pos = 0; }
        public IGeometry Next() { return m_pos < m_items.Count ? m_items[m_pos++] : null; }
        public esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryBag; } }
        public esriGeometryDimension Dimension { get { return esriGeometryDimension.esriGeometryNoDimension; } }
        public ISpatialReference SpatialReference { get; set; }
        public IEnvelope Envelope
        {
            get { var e = new EnvelopeClass { SpatialReference = SpatialReference }; foreach (var g in m_items) e.Union(g.Envelope); return e; }
        }
        public bool IsEmpty { get { return m_items.Count == 0; } }
        public void Project(ISpatialReference sr) { foreach (var g in m_items) g.Project(sr); SpatialReference = sr; }
        public void SetEmpty() { m_items.Clear(); }
        public void QueryEnvelope(IEnvelope outEnvelope) { var e = Envelope; outEnvelope.PutCoords(e.XMin, e.YMin, e.XMax, e.YMax); }
        public void SnapToSpatialReference() { }
    }
}
