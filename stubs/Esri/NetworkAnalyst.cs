// Stand-in for the desktop GIS host's network analysis engine (ESRI.ArcGIS.NetworkAnalyst): contexts, network
// analysis classes, class loaders and the service-area and OD cost matrix solvers. It walks no streets: the cost of
// going from one place to another is the straight line on the ground between them (metres), and a time is that
// distance at the speed the network dataset's ".nd" file gives ("speed=<km/h>" line); a service area is the circle
// (or ring) of the places within the break's reach.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Nts = NetTopologySuite.Geometries;

namespace ESRI.ArcGIS.Geodatabase
{
    public enum esriNetworkDatasetType
    {
        esriNDTGeodatabase = 1,
        esriNDTShapefile = 2,
        esriNDTSDC = 3,
    }

    public partial interface INetworkDataset
    {
        /// <summary>The file of the dataset.</summary>
        string Path { get; }
        esriNetworkDatasetType NetworkType { get; }
        /// <summary>The speed (km/h) the file's "speed=" line gives; 0 when it gives none.</summary>
        double Speed { get; }
    }

    public partial class NetworkDatasetClass
    {
        public string Path { get; internal set; }
        public esriNetworkDatasetType NetworkType { get { return esriNetworkDatasetType.esriNDTShapefile; } }

        public double Speed
        {
            get
            {
                double speed = 0;
                var line = File.ReadAllLines(Path).Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("speed=", StringComparison.OrdinalIgnoreCase));
                if (line != null) double.TryParse(line.Substring(6), NumberStyles.Float, CultureInfo.InvariantCulture, out speed);
                return speed;
            }
        }
    }
}

namespace ESRI.ArcGIS.NetworkAnalyst
{
    public enum esriNATravelDirection
    {
        esriNATravelDirectionFromFacility = 0,
        esriNATravelDirectionToFacility = 1,
    }

    public enum esriNALocationAllocationProblemType
    {
        esriNALocationAllocationProblemMinimizeImpedance = 0,
        esriNALocationAllocationProblemMaximizeCoverage = 1,
        esriNALocationAllocationProblemMinimizeFacilities = 2,
        esriNALocationAllocationProblemMaximizeAttendance = 3,
        esriNALocationAllocationProblemMaximizeMarketShare = 4,
        esriNALocationAllocationProblemTargetMarketShare = 5,
    }

    public enum esriNAImpedanceTransformationType
    {
        esriNAImpedanceTransformationLinear = 0,
        esriNAImpedanceTransformationPower = 1,
        esriNAImpedanceTransformationExponential = 2,
    }

    /// <summary>A network location object of a class: its shape and named values.</summary>
    public partial interface INARow
    {
        IGeometry Shape { get; set; }
        object get_Value(string name);
        void set_Value(string name, object value);
    }

    public partial class NARow : INARow
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public IGeometry Shape { get; set; }
        public object get_Value(string name) { object v; return m_values.TryGetValue(name, out v) ? v : null; }
        public void set_Value(string name, object value) { m_values[name] = value; }
    }

    /// <summary>A network analysis class of a context (Facilities, SAPolygons, Origins, ODLines, ...): its rows in order.</summary>
    public partial interface INAClass
    {
        string Name { get; }
        int RowCount { get; }
        INARow get_Row(int index);
        INARow CreateRow();
        void DeleteAllRows();
    }

    public partial class NAClass : INAClass
    {
        private readonly List<INARow> m_rows = new List<INARow>();
        public NAClass(string name) { Name = name; }
        public string Name { get; private set; }
        public int RowCount { get { return m_rows.Count; } }
        public INARow get_Row(int index) { return m_rows[index]; }
        public INARow CreateRow() { var r = new NARow(); m_rows.Add(r); return r; }
        public void DeleteAllRows() { m_rows.Clear(); }
    }

    /// <summary>A problem to solve on a network: the network, its solver and its classes by name.</summary>
    public partial interface INAContext
    {
        string Name { get; }
        INetworkDataset NetworkDataset { get; }
        INASolver Solver { get; }
        INAClass get_NAClass(string name);
    }

    public partial class NAContext : INAContext
    {
        private readonly Dictionary<string, INAClass> m_classes = new Dictionary<string, INAClass>(StringComparer.OrdinalIgnoreCase);

        public NAContext(string name, INetworkDataset network, INASolver solver, IEnumerable<string> classNames)
        {
            Name = name;
            NetworkDataset = network;
            Solver = solver;
            foreach (var n in classNames) m_classes[n] = new NAClass(n);
        }

        public string Name { get; private set; }
        public INetworkDataset NetworkDataset { get; private set; }
        public INASolver Solver { get; private set; }
        public INAClass get_NAClass(string name) { INAClass c; return m_classes.TryGetValue(name, out c) ? c : null; }
    }

    /// <summary>Which input field gives which value of the class's rows.</summary>
    public partial interface INAClassFieldMap
    {
        string get_MappedField(string naField);
        void set_MappedField(string naField, string inputField);
    }

    public partial class NAClassFieldMapClass : INAClassFieldMap
    {
        internal readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string get_MappedField(string naField) { string f; return Map.TryGetValue(naField, out f) ? f : null; }
        public void set_MappedField(string naField, string inputField) { Map[naField] = inputField; }
    }

    /// <summary>Loads rows (features with a point shape) into a class, each mapped value taken from its input field.</summary>
    public partial interface INAClassLoader
    {
        INAClass NAClass { get; set; }
        INAClassFieldMap FieldMap { get; set; }
        void Load(ICursor cursor, ITrackCancel trackCancel, ref int rowsIn, ref int rowsLocated);
    }

    public partial class NAClassLoaderClass : INAClassLoader
    {
        public INAClass NAClass { get; set; }
        public INAClassFieldMap FieldMap { get; set; } = new NAClassFieldMapClass();

        /// <summary>A row without a shape is read but not located (not loaded).</summary>
        public void Load(ICursor cursor, ITrackCancel trackCancel, ref int rowsIn, ref int rowsLocated)
        {
            var map = ((NAClassFieldMapClass)FieldMap).Map;
            for (var row = cursor.NextRow(); row != null; row = cursor.NextRow())
            {
                rowsIn++;
                var shape = (row as IFeature)?.ShapeCopy;
                if (shape == null || shape.IsEmpty) continue;
                var target = NAClass.CreateRow();
                target.Shape = shape;
                foreach (var m in map)
                {
                    int i = row.Fields.FindField(m.Value);
                    if (i >= 0) target.set_Value(m.Key, row.get_Value(i));
                }
                rowsLocated++;
            }
        }
    }

    /// <summary>A network analysis solver: makes its context and solves it.</summary>
    public partial interface INASolver
    {
        string Name { get; }
        INAContext CreateContext(INetworkDataset network, string name);
        bool Solve(INAContext context, IGPMessages messages, ITrackCancel trackCancel);
    }

    /// <summary>The cost attribute the solvers minimise: a time unit ("Minutes", "Hours", "Seconds") or a length unit ("Meters", "Miles", ...).</summary>
    public partial interface INASolverSettings
    {
        string ImpedanceAttributeName { get; set; }
    }

    /// <summary>Straight-line costs on the ground, shared by the solvers.</summary>
    public abstract partial class NASolverBase : INASolver, INASolverSettings
    {
        public abstract string Name { get; }
        public string ImpedanceAttributeName { get; set; } = "Minutes";
        protected abstract string[] ClassNames { get; }

        public INAContext CreateContext(INetworkDataset network, string name)
        {
            return new NAContext(name, network, this, ClassNames);
        }

        public bool Solve(INAContext context, IGPMessages messages, ITrackCancel trackCancel)
        {
            MetresPerCost = MetresPerUnitOfCost(context.NetworkDataset, ImpedanceAttributeName);
            return SolveContext(context, messages, trackCancel);
        }

        protected abstract bool SolveContext(INAContext context, IGPMessages messages, ITrackCancel trackCancel);

        /// <summary>The metres one unit of the impedance covers.</summary>
        protected double MetresPerCost { get; private set; }

        private static readonly Dictionary<string, double> Minutes = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            { "Seconds", 1.0 / 60 }, { "Minutes", 1 }, { "Hours", 60 }, { "TravelTime", 1 }, { "Time", 1 },
        };

        private static readonly Dictionary<string, double> Metres = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            { "Meters", 1 }, { "Kilometers", 1000 }, { "Miles", 1609.344 }, { "Feet", 0.3048 }, { "Yards", 0.9144 }, { "Length", 1 },
        };

        public static double MetresPerUnitOfCost(INetworkDataset network, string impedance)
        {
            double f;
            if (Metres.TryGetValue(impedance ?? "", out f)) return f;
            if (!Minutes.TryGetValue(impedance ?? "", out f))
                throw new ArgumentException("Unknown impedance attribute: " + impedance);
            double speed = network == null ? 0 : network.Speed;
            if (!(speed > 0))
                throw new InvalidOperationException("The network dataset gives no speed (a \"speed=<km/h>\" line): " + (network == null ? "" : network.Path));
            return f * speed * 1000 / 60;
        }

        /// <summary>A transverse Mercator frame on the middle of the points, in metres.</summary>
        protected sealed class Frame
        {
            private readonly ISpatialReference m_local;
            private readonly ISpatialReference m_wgs = new SpatialReferenceEnvironmentClass().CreateGeographicCoordinateSystem((int)esriSRGeoCSType.esriSRGeoCS_WGS1984);

            public Frame(IEnumerable<IGeometry> shapes)
            {
                var env = new Nts.Envelope();
                foreach (var s in shapes) { var p = Wgs(s); if (!p.IsEmpty) env.ExpandToInclude(((GeometryBase)p).ToNts().EnvelopeInternal); }
                m_local = env.IsNull ? SpatialReferenceBase.CreateLocalProjection(0, 0) : SpatialReferenceBase.CreateLocalProjection(env.Centre.X, env.Centre.Y);
            }

            private IGeometry Wgs(IGeometry g)
            {
                var c = (IGeometry)((IClone)g).Clone();
                if (c.SpatialReference == null) c.SpatialReference = m_wgs;
                c.Project(m_wgs);
                return c;
            }

            public Nts.Coordinate Local(IGeometry g)
            {
                var c = Wgs(g);
                c.Project(m_local);
                return ((GeometryBase)c).ToNts().Centroid.Coordinate;
            }

            public IGeometry Back(Nts.Geometry g, ISpatialReference target, esriGeometryType type)
            {
                var r = GeometryBase.FromNts(g, m_local, type);
                r.Project(target ?? m_wgs);
                return r;
            }
        }
    }

    /// <summary>
    /// Service areas: around each facility, for each break (cost), the area within reach; with split polygons each
    /// area leaves out the smaller break's (rings), and without overlap each facility keeps only the places it reaches
    /// sooner than any other. Breaks of a facility come from its "Breaks" value (breaks separated by spaces) or else
    /// from the solver's default breaks. The output class "SAPolygons" has FacilityID (1-based row of the facility),
    /// Name ("facility : from - to"), FromBreak and ToBreak.
    /// </summary>
    public partial interface INAServiceAreaSolver
    {
        double[] DefaultBreaks { get; set; }
        esriNATravelDirection TravelDirection { get; set; }
        bool SplitPolygonsAtBreaks { get; set; }
        bool OverlapPolygons { get; set; }
    }

    public partial class NAServiceAreaSolverClass : NASolverBase, INAServiceAreaSolver
    {
        public override string Name { get { return "Service Area Solver"; } }
        protected override string[] ClassNames { get { return new[] { "Facilities", "Barriers", "SAPolygons" }; } }
        public double[] DefaultBreaks { get; set; } = new double[] { 5 };
        public esriNATravelDirection TravelDirection { get; set; }
        public bool SplitPolygonsAtBreaks { get; set; }
        public bool OverlapPolygons { get; set; } = true;

        protected override bool SolveContext(INAContext context, IGPMessages messages, ITrackCancel trackCancel)
        {
            var facilities = context.get_NAClass("Facilities");
            var polygons = context.get_NAClass("SAPolygons");
            polygons.DeleteAllRows();
            var shapes = Enumerable.Range(0, facilities.RowCount).Select(i => facilities.get_Row(i).Shape).ToList();
            if (shapes.Count == 0) return false;
            var sr = shapes[0].SpatialReference;
            var frame = new Frame(shapes);
            var centres = shapes.Select(frame.Local).ToList();
            Nts.Geometry[] cells = null;
            if (!OverlapPolygons && centres.Count > 1)
            {
                var env = new Nts.Envelope();
                foreach (var c in centres) env.ExpandToInclude(c);
                env.ExpandBy(Math.Max(env.Width, env.Height) + 1e7);
                var builder = new NetTopologySuite.Triangulate.VoronoiDiagramBuilder();
                builder.SetSites(centres.Distinct(new Nts.CoordinateEqualityComparer()).ToList());
                builder.ClipEnvelope = env;
                var diagram = builder.GetDiagram(Nts.GeometryFactory.Default);
                var all = Enumerable.Range(0, diagram.NumGeometries).Select(diagram.GetGeometryN).ToList();
                cells = centres.Select(c => all.First(p => p.Covers(Nts.GeometryFactory.Default.CreatePoint(c)))).ToArray();
            }
            for (int i = 0; i < centres.Count; i++)
            {
                if (trackCancel != null && !trackCancel.Continue()) return false;
                var facility = facilities.get_Row(i);
                var breaks = BreaksOf(facility).OrderBy(b => b).ToArray();
                var point = Nts.GeometryFactory.Default.CreatePoint(centres[i]);
                for (int k = 0; k < breaks.Length; k++)
                {
                    double from = SplitPolygonsAtBreaks && k > 0 ? breaks[k - 1] : 0;
                    Nts.Geometry shape = point.Buffer(breaks[k] * MetresPerCost, 90);
                    if (from > 0) shape = shape.Difference(point.Buffer(from * MetresPerCost, 90));
                    if (cells != null) shape = shape.Intersection(cells[i]);
                    shape = NetTopologySuite.Precision.GeometryPrecisionReducer.Reduce(shape, new Nts.PrecisionModel(1000));
                    var row = polygons.CreateRow();
                    row.Shape = frame.Back(shape, sr, esriGeometryType.esriGeometryPolygon);
                    row.set_Value("FacilityID", i + 1);
                    row.set_Value("Name", Convert.ToString(facility.get_Value("Name"), CultureInfo.InvariantCulture) + " : " + Text(from) + " - " + Text(breaks[k]));
                    row.set_Value("FromBreak", from);
                    row.set_Value("ToBreak", breaks[k]);
                }
            }
            return true;
        }

        private IEnumerable<double> BreaksOf(INARow facility)
        {
            var own = facility.get_Value("Breaks") as string;
            if (string.IsNullOrWhiteSpace(own)) return DefaultBreaks;
            return own.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture));
        }

        private static string Text(double v) { return v.ToString(CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Origin-destination costs: for each origin the destinations within the cutoff (all when it is 0), nearest first,
    /// at most the target count (all when it is 0). The output class "ODLines" has OriginID and DestinationID (1-based
    /// rows), DestinationRank, Name ("origin - destination"), Total_&lt;impedance&gt; and a straight line as shape.
    /// </summary>
    public partial interface INAODCostMatrixSolver
    {
        double DefaultCutoff { get; set; }
        int DefaultTargetDestinationCount { get; set; }
    }

    public partial class NAODCostMatrixSolverClass : NASolverBase, INAODCostMatrixSolver
    {
        public override string Name { get { return "OD Cost Matrix Solver"; } }
        protected override string[] ClassNames { get { return new[] { "Origins", "Destinations", "Barriers", "ODLines" }; } }
        public double DefaultCutoff { get; set; }
        public int DefaultTargetDestinationCount { get; set; }

        protected override bool SolveContext(INAContext context, IGPMessages messages, ITrackCancel trackCancel)
        {
            var origins = context.get_NAClass("Origins");
            var destinations = context.get_NAClass("Destinations");
            var lines = context.get_NAClass("ODLines");
            lines.DeleteAllRows();
            var o = Enumerable.Range(0, origins.RowCount).Select(i => origins.get_Row(i)).ToList();
            var d = Enumerable.Range(0, destinations.RowCount).Select(i => destinations.get_Row(i)).ToList();
            if (o.Count == 0 || d.Count == 0) return false;
            var sr = o[0].Shape.SpatialReference;
            var frame = new Frame(o.Concat(d).Select(r => r.Shape));
            var dc = d.Select(r => frame.Local(r.Shape)).ToList();
            for (int i = 0; i < o.Count; i++)
            {
                if (trackCancel != null && !trackCancel.Continue()) return false;
                var oc = frame.Local(o[i].Shape);
                var costs = dc.Select((c, j) => new { j, cost = oc.Distance(c) / MetresPerCost })
                    .Where(x => DefaultCutoff <= 0 || x.cost <= DefaultCutoff).OrderBy(x => x.cost).ToList();
                if (DefaultTargetDestinationCount > 0) costs = costs.Take(DefaultTargetDestinationCount).ToList();
                int rank = 0;
                foreach (var x in costs)
                {
                    var row = lines.CreateRow();
                    row.Shape = frame.Back(Nts.GeometryFactory.Default.CreateLineString(new[] { oc, dc[x.j] }), sr, esriGeometryType.esriGeometryPolyline);
                    row.set_Value("OriginID", i + 1);
                    row.set_Value("DestinationID", x.j + 1);
                    row.set_Value("DestinationRank", ++rank);
                    row.set_Value("Name", o[i].get_Value("Name") + " - " + d[x.j].get_Value("Name"));
                    row.set_Value("Total_" + ImpedanceAttributeName, x.cost);
                }
            }
            return true;
        }
    }
}
