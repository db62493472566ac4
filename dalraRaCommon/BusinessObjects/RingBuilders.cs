using System;
using System.Collections.Generic;
using System.Linq;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Nts = NetTopologySuite.Geometries;

namespace BABusinessObjectsLib
{
    /// <summary>
    /// Rings of the given radii around each store (on the ground, in the given unit), numbered by
    /// radius from the smallest; as donuts each ring leaves out the one inside it, and with overlap
    /// removed each store keeps only the part of its rings nearer to it than to any other store.
    /// </summary>
    public partial class SimpleRingBuilderClass : TradeAreaBuilder, ISimpleRingParameters
    {
        public IFeatureLayer StoreLayer { get; set; }
        public string StoreIDField { get; set; }
        public int DistanceUnit { get; set; }
        public double[] Radii { get; set; }
        public bool Donut { get; set; }
        public bool RemoveOverlap { get; set; }

        protected override void Build()
        {
            var stores = SelectStores(StoreLayer, StoreIDField);
            if (stores.Count == 0) throw new BAGPUserInfoException(80021);
            var radii = Radii.OrderBy(r => r).ToArray();
            var sr = ((IGeoDataset)StoreLayer.FeatureClass).SpatialReference ?? SRUtilities.CreateWGS84SR();
            var fc = CreateOutput(FieldsOf(StoreLayer, StoreIDField, true, sr).GenerateFields());
            var cursor = fc.Insert(true);
            var buffer = fc.CreateFeatureBuffer();
            int idIndex = StoreLayer.FeatureClass.FindField(StoreIDField);
            string unit = UnitName(DistanceUnit);

            var circles = new WGS84CirclesBuilderClass();
            IPointCollection points = new MultipointClass();
            foreach (var s in stores) points.AddPoint((IPoint)s.ShapeCopy);
            ((IGeometry)points).SpatialReference = sr;
            circles.Init(points, DistanceUnit);
            double toMetres = DistanceUnit == (int)esriUnits.esriDecimalDegrees ? 1 : new UnitConverterClass().ConvertUnits(1, (esriUnits)DistanceUnit, esriUnits.esriMeters);

            for (int k = 0; k < stores.Count; k++)
            {
                CheckCancel();
                string id = StoreID(stores[k], idIndex);
                for (int i = radii.Length - 1; i >= 0; i--)
                {
                    var ring = circles.Ring(k, radii[i] * toMetres, Donut && i > 0 ? radii[i - 1] * toMetres : 0, RemoveOverlap);
                    ring.Project(sr);
                    string range = (Donut && i > 0 ? Number(radii[i - 1]) : "0") + " - " + Number(radii[i]) + " " + unit;
                    Write(cursor, buffer, stores[k], ring, id + "_" + (i + 1), i + 1, radii[i], range, id + ": " + range);
                }
                ProgressorUtilities.DoStep(TrackCancel);
            }
            cursor.Flush();
        }
    }

    /// <summary>
    /// Circles around points given in WGS 1984 (a point's Z may carry its own radius in metres), each
    /// drawn on the ground and, when asked, kept to the part nearer to its point than to any other.
    /// </summary>
    public partial class WGS84CirclesBuilderClass : INonOverlappedWGS84CirclesBulder
    {
        private IPointCollection m_points;
        private ISpatialReference m_sr;
        private bool m_degrees;
        private LocalFrame m_frame;
        private Nts.Coordinate[] m_local;
        private Nts.Geometry[] m_cells;

        public void Init(IPointCollection points, int distanceUnit)
        {
            m_points = points;
            m_sr = ((IGeometry)points).SpatialReference ?? SRUtilities.CreateWGS84SR();
            m_degrees = distanceUnit == (int)esriUnits.esriDecimalDegrees;
            m_cells = null;
            var all = Enumerable.Range(0, points.PointCount).Select(i => { var p = points.get_Point(i); p.SpatialReference = m_sr; return (IGeometry)p; }).ToList();
            m_frame = LocalFrame.Around(all);
            m_local = all.Select(p => m_degrees ? new Nts.Coordinate(((IPoint)p).X, ((IPoint)p).Y) : m_frame.ToLocal((IPoint)p)).ToArray();
        }

        /// <summary>The circle of the point at the index, without the parts nearer to other points; a negative radius takes the point's Z.</summary>
        public IPolygon BuildNonOverlappedCircle(int index, double radius)
        {
            var ring = Ring(index, radius < 0 ? m_points.get_Point(index).Z : radius, 0, true);
            ring.Project(SRUtilities.CreateWGS84SR());
            return ring;
        }

        /// <summary>The ring between the inner and outer radius (metres, or degrees for degree units) around the point, in the points' spatial reference.</summary>
        internal IPolygon Ring(int index, double radius, double inner, bool removeOverlap)
        {
            var center = m_local[index];
            if (center == null || radius <= 0) return new PolygonClass { SpatialReference = m_sr };
            var shape = m_degrees ? LocalFrame.Factory.CreatePoint(center).Buffer(radius, 90) : LocalFrame.Circle(center, radius);
            if (inner > 0) shape = shape.Difference(m_degrees ? LocalFrame.Factory.CreatePoint(center).Buffer(inner, 90) : LocalFrame.Circle(center, inner));
            if (removeOverlap && m_local.Length > 1)
            {
                if (m_cells == null)
                {
                    var sites = m_local.Select(c => c ?? new Nts.Coordinate(double.NaN, double.NaN)).Where(c => !double.IsNaN(c.X)).ToList();
                    var env = new Nts.Envelope();
                    foreach (var s in sites) env.ExpandToInclude(s);
                    env.ExpandBy(Math.Max(env.Width, env.Height) + 1e7 * (m_degrees ? 1e-5 : 1));
                    var cells = LocalFrame.VoronoiCells(sites, env);
                    m_cells = new Nts.Geometry[m_local.Length];
                    for (int i = 0, j = 0; i < m_local.Length; i++) m_cells[i] = m_local[i] == null ? null : cells[j++];
                }
                shape = shape.Intersection(m_cells[index]);
            }
            if (m_degrees)
                return (IPolygon)GeometryBase.FromNts(shape, m_sr, esriGeometryType.esriGeometryPolygon);
            return m_frame.PolygonFromLocal(shape, m_sr);
        }
    }
}

namespace BABusinessObjectsLib
{
    public partial class WGS84CirclesBuilder : WGS84CirclesBuilderClass { }
}
