/*
 * Removes overlaps between trade areas and reports the progress of one phase. Init must receive
 * centers and geometries in matching order, one center per area. RemoveOverlapping moves
 * everything into one local frame and, for each area, cuts away the part of every overlap that the
 * other area wins. It uses Closer for the Thiessen method or LostCells for the grid, lets Clean
 * tidy each result and returns all areas in their original order. PartialProgressorClass maps one
 * phase's positions onto a slice of a master progressor and passes cancelling and messages through
 * to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BACommonInterfacesLib;
using dalraRa.Common;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using Nts = NetTopologySuite.Geometries;

namespace BABusinessObjectsLib
{
    /// <summary>
    /// Splits overlapping trade areas between them. Each area has a center; where areas overlap, by
    /// Thiessen polygons a place goes to the area whose center is nearest, by grid each cell of the
    /// overlap goes to the area whose center attracts it most (its weight, the center's M, over the
    /// squared distance). Areas with the same center (rings of one store) keep their overlap.
    /// </summary>
    public partial class OverlappingRemoverClass : IBAOverlappingRemover2
    {
        /// <summary>
        /// Grid resolution: the longer side of an overlap is split into this many cells.
        /// </summary>
        private const int GridCells = 100;

        private IPointCollection m_centers;
        private IGeometryCollection m_geometries;

        public ITrackCancel TrackCancel { private get; set; }

        public void Init(IPointCollection centers, IGeometryCollection geometries)
        {
            m_centers = centers;
            m_geometries = geometries;
        }

        public IGeometryCollection RemoveOverlapping(ba9RemoveOverlappingMethod method)
        {
            int n = m_geometries.GeometryCount;
            var sr = ((IGeometry)m_geometries).SpatialReference;
            // Areas without a spatial reference take the collection's before conversion.
            var shapes = Enumerable.Range(0, n).Select(i => { var g = m_geometries.get_Geometry(i); if (g.SpatialReference == null) g.SpatialReference = sr; return g; }).ToList();
            var frame = LocalFrame.Around(shapes);
            var areas = shapes.Select(g => g.IsEmpty ? LocalFrame.Factory.CreatePolygon() : frame.ToLocal(g)).ToArray();
            var centers = Enumerable.Range(0, n).Select(i => { var p = m_centers.get_Point(i); if (p.SpatialReference == null) p.SpatialReference = sr; return frame.ToLocal(p); }).ToArray();
            // Weights are the M values of the center points as given, and only the grid method
            // uses them.
            var weights = Enumerable.Range(0, n).Select(i => m_centers.get_Point(i).M).ToArray();
            ProgressorUtilities.SetRange(TrackCancel, 0, n, 1);

            var result = new Nts.Geometry[n];
            for (int i = 0; i < n; i++)
            {
                ProgressorUtilities.TrackCancel(TrackCancel);
                var area = areas[i];
                // Stops comparing once nothing of the area is left.
                for (int j = 0; j < n && !area.IsEmpty; j++)
                {
                    // A pair is skipped when either center is missing, when the centers coincide
                    // (the overlap then stays with both), or when the envelopes miss each other.
                    if (j == i || centers[i] == null || centers[j] == null || centers[i].Equals2D(centers[j]) || !area.EnvelopeInternal.Intersects(areas[j].EnvelopeInternal)) continue;
                    // Intersects the uncut areas, so what area i loses does not depend on the
                    // order in which areas are processed.
                    var overlap = areas[i].Intersection(areas[j]);
                    if (overlap.IsEmpty || overlap.Area <= 0) continue;
                    var lost = method == ba9RemoveOverlappingMethod.ba9RemoveOverlappingMethodGrid
                        ? LostCells(overlap, i, j, centers, weights)
                        : overlap.Intersection(Closer(centers[j], centers[i], overlap.EnvelopeInternal));
                    if (!lost.IsEmpty) area = area.Difference(lost);
                }
                result[i] = Clean(area);
                ProgressorUtilities.DoStep(TrackCancel);
            }

            IGeometryCollection output = new GeometryBagClass();
            ((IGeometry)output).SpatialReference = sr;
            for (int i = 0; i < n; i++)
                output.AddGeometry(frame.PolygonFromLocal(result[i], shapes[i].SpatialReference ?? sr));
            return output;
        }

        /// <summary>The polygons of the geometry, valid and without slivers left by the cuts.</summary>
        private static Nts.Geometry Clean(Nts.Geometry g)
        {
            g = NetTopologySuite.Geometries.Utilities.GeometryFixer.Fix(g);
            // Parts under a billionth of the total area count as slivers; e.g. a total area of
            // 1,000,000 drops parts of 0.001 or less.
            double min = g.Area * 1e-9;
            // Non-polygon parts, such as lines left by the cuts, are dropped too.
            var parts = Enumerable.Range(0, g.NumGeometries).Select(g.GetGeometryN).OfType<Nts.Polygon>().Where(p => p.Area > min).ToArray();
            // A single part comes back as a polygon; anything else, even no part, comes back as a
            // multipolygon.
            return parts.Length == 1 ? (Nts.Geometry)parts[0] : LocalFrame.Factory.CreateMultiPolygon(parts);
        }

        /// <summary>The half-plane of the places nearer to a than to b, as a polygon covering the envelope.</summary>
        private static Nts.Geometry Closer(Nts.Coordinate a, Nts.Coordinate b, Nts.Envelope env)
        {
            // m is the midpoint and (dx, dy) the unit direction from b to a; the rectangle starts
            // on the perpendicular bisector and extends big units toward a.
            double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
            double dx = a.X - b.X, dy = a.Y - b.Y, len = Math.Sqrt(dx * dx + dy * dy);
            dx /= len; dy /= len;
            // big exceeds the distance from the midpoint to any corner of the envelope, so the
            // rectangle covers a's whole side of it. E.g. a = (2, 0) and b = (0, 0) give m = (1,
            // 0) and direction (1, 0), so the rectangle spans x from 1 to 1 + big, the places
            // nearer a.
            double big = 2 * (Math.Abs(mx - env.Centre.X) + Math.Abs(my - env.Centre.Y) + env.Width + env.Height) + 1;
            var ring = new[]
            {
                new Nts.Coordinate(mx - dy * big, my + dx * big),
                new Nts.Coordinate(mx + dy * big, my - dx * big),
                new Nts.Coordinate(mx + dy * big + dx * big, my - dx * big + dy * big),
                new Nts.Coordinate(mx - dy * big + dx * big, my + dx * big + dy * big),
                new Nts.Coordinate(mx - dy * big, my + dx * big),
            };
            return LocalFrame.Factory.CreatePolygon(ring);
        }

        /// <summary>The cells of the overlap of areas i and j that the center of j attracts more than that of i.</summary>
        private static Nts.Geometry LostCells(Nts.Geometry overlap, int i, int j, Nts.Coordinate[] centers, double[] weights)
        {
            var env = overlap.EnvelopeInternal;
            // E.g. an overlap of 500 by 200 gives cells of 5, so 100 columns by 40 rows.
            double size = Math.Max(env.Width, env.Height) / GridCells;
            var lost = new List<Nts.Geometry>();
            for (double x = env.MinX; x < env.MaxX; x += size)
                for (double y = env.MinY; y < env.MaxY; y += size)
                {
                    var c = new Nts.Coordinate(x + size / 2, y + size / 2);
                    // Each cell goes by its center, and ties stay with i. E.g. weight 4 at
                    // distance 2 (attraction 1) beats weight 1 at distance 2 (attraction 0.25).
                    if (Attraction(weights[j], centers[j], c) <= Attraction(weights[i], centers[i], c)) continue;
                    var cell = LocalFrame.Factory.ToGeometry(new Nts.Envelope(x, x + size, y, y + size));
                    // Cells are clipped to the overlap, so border cells give up only the part
                    // inside it.
                    if (cell.Intersects(overlap)) lost.Add(cell.Intersection(overlap));
                }
            // An empty polygon when j wins no cell.
            return lost.Count == 0 ? LocalFrame.Factory.CreatePolygon() : NetTopologySuite.Operation.Union.UnaryUnionOp.Union(lost);
        }

        private static double Attraction(double weight, Nts.Coordinate center, Nts.Coordinate place)
        {
            double d2 = center.Distance(place);
            d2 *= d2;
            // A place on the center itself is attracted infinitely.
            return d2 == 0 ? double.PositiveInfinity : weight / d2;
        }
    }

    /// <summary>
    /// The progress of one phase of a run, shown on a part (MasterMinRange to MasterMaxRange) of the
    /// run's progressor; cancelling follows the run's.
    /// </summary>
    public partial class PartialProgressorClass : ITrackCancel, IPartialProgressor
    {
        private ITrackCancel m_master;
        /// <summary>
        /// The phase's own progressor, handed out by Progressor; its position changes are forwarded
        /// to the master.
        /// </summary>
        private readonly PhaseProgressor m_phase;

        public PartialProgressorClass()
        {
            m_phase = new PhaseProgressor(this);
        }

        public void Init(ITrackCancel masterTrackCancel) { m_master = masterTrackCancel; }
        public int MasterMinRange { get; set; }
        public int MasterMaxRange { get; set; }

        public void StartPhase()
        {
            // Resets the phase; Position is set last, so the master shows MasterMinRange.
            m_phase.MinRange = 0;
            m_phase.MaxRange = 0;
            m_phase.Position = 0;
        }

        /// <summary>
        /// The setter ignores its value, so the phase progressor can't be replaced.
        /// </summary>
        public IProgressor Progressor { get { return m_phase; } set { } }
        public bool CancelOnClick { get; set; }
        public bool CancelOnKeyPress { get; set; }
        public bool ProcessMessages { get; set; }
        /// <summary>
        /// Without a master the phase never cancels.
        /// </summary>
        public bool Continue() { return m_master == null || m_master.Continue(); }
        public void Cancel() { if (m_master != null) m_master.Cancel(); }
        public void Reset() { if (m_master != null) m_master.Reset(); }

        /// <summary>Passes the phase's position on to the master progressor, scaled to the phase's part.</summary>
        private void Show(int position, int min, int max)
        {
            var master = m_master == null ? null : m_master.Progressor as IStepProgressor;
            if (master == null) return;
            // E.g. a phase range of 0–50 at 25 with a master range of 20–60 gives 20 + 0.5·40 =
            // 40; an empty or reversed phase range shows MasterMinRange.
            double share = max > min ? (double)(position - min) / (max - min) : 0;
            master.Position = MasterMinRange + (int)Math.Round(share * (MasterMaxRange - MasterMinRange));
        }

        private sealed class PhaseProgressor : IStepProgressor
        {
            private readonly PartialProgressorClass m_owner;
            private int m_position;
            public PhaseProgressor(PartialProgressorClass owner) { m_owner = owner; }
            public string Message
            {
                get { return m_owner.m_master == null || m_owner.m_master.Progressor == null ? null : m_owner.m_master.Progressor.Message; }
                set { if (m_owner.m_master != null && m_owner.m_master.Progressor != null) m_owner.m_master.Progressor.Message = value; }
            }
            public void Show() { }
            public void Hide() { }
            public int MinRange { get; set; }
            public int MaxRange { get; set; }
            public int StepValue { get; set; } = 1;
            /// <summary>
            /// Only Position forwards to the master, so MinRange and MaxRange must be set before
            /// moving it.
            /// </summary>
            public int Position { get { return m_position; } set { m_position = value; m_owner.Show(value, MinRange, MaxRange); } }
            public void Step() { Position = m_position + StepValue; }
            /// <summary>
            /// Returns the position from before the move.
            /// </summary>
            public int OffsetPosition(int offset) { int old = m_position; Position = m_position + offset; return old; }
        }
    }
}
