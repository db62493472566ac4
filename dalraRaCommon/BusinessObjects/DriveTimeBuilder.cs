/*
 * Builds drive time or drive distance areas around stores with the network analysis service-area
 * solver and writes them as features. DriveTimeBuilderClass puts every store into one Facilities
 * class and solves once, using the shared Radii or a store's own break from SetBreak. It then maps
 * each result polygon back to its store and ring number. IsochroneThresholdRingBuilderClass solves
 * each store on its own: for each threshold it turns the radius found by a threshold search into a
 * break in cost units. Both project the shapes to the store layer's spatial reference and write
 * them through Write into a new or existing output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BACommonInterfacesLib;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.NetworkAnalyst;

namespace BABusinessObjectsLib
{
    /// <summary>The drive time builder as the tools hold it.</summary>
    public partial interface DriveTimeBuilder : IBABusinessObject { }

    /// <summary>
    /// Drive time (or drive distance) areas around each store, solved as service areas by the host's network
    /// analysis on the street network: one area a size, numbered from the smallest; as donuts each leaves out the one
    /// inside it, and without overlap each store keeps only the places it reaches sooner than any other. The sizes
    /// are the same for all stores (Radii) or given per store (SetBreak). BuildFirst starts the output, BuildNext
    /// adds to it.
    /// </summary>
    public partial class DriveTimeBuilderClass : TradeAreaBuilder, DriveTimeBuilder, IDriveTimeParameters3, IDriveTimeBuilder, IDriveTimeBuilder2, IDriveTimeRoadsSettings, INetworkBarriersManager
    {
        public IFeatureLayer StoreLayer { get; set; }
        public string StoreIDField { get; set; }
        public double[] Radii { get; set; }
        public int DistanceUnit { get; set; }
        public bool Donut { get; set; }
        public bool BuildNonOverlappedDriveTimes { get; set; }
        public bool CreateDetailedBorder { get; set; }
        public bool BuildTraversedStreets { get; set; }
        public bool JoinAdditionalStreetsAttributes { get; set; }
        public INetworkDataset Network { get; set; }
        public IServiceAreaSolver ExternalServiceAreaSolver { get; set; }
        public string TraversedFCName { get; set; }
        public IWorkspace TraversedWS { get; set; }
        public IFeatureLayer TraversedStreets { get { return null; } }
        public double SnapTolerance { get; set; }
        public double MaxSnapTolerance { get; set; }
        public int SnapToleranceUnits { get; set; }
        public bool UseNetworkHierarchy { get; set; }
        public string TravelMode { get; set; }
        public IFeatureClass[] NetworkBarriers { get; set; }
        public bool SkipNonTraversableStores { get; set; }
        public bool HasNonTraversableStores { get; private set; }

        /// <summary>
        /// Per-store break keyed by the store ID's invariant-culture text; once any break is set,
        /// only stores that have one are solved.
        /// </summary>
        private readonly Dictionary<string, double> m_breaks = new Dictionary<string, double>();
        private bool m_append;

        public void SetBreak(object storeID, double radius)
        {
            m_breaks[Convert.ToString(storeID, CultureInfo.InvariantCulture)] = radius;
        }

        public void BuildFirst(ITrackCancel trackCancel) { m_append = false; Start(trackCancel); }
        /// <summary>
        /// Appends to the previous output only when an earlier run left AnalysisFL; otherwise a new
        /// output is created, just as in BuildFirst.
        /// </summary>
        public void BuildNext(ITrackCancel trackCancel) { m_append = AnalysisFL != null; Start(trackCancel); }

        /// <summary>The time unit's name for the solver's impedance; null for a distance unit.</summary>
        internal static string TimeUnit(int unit)
        {
            // Codes 13 and 100 give Seconds, 15 and 101 Minutes, 16 and 102 Hours; any other code
            // is treated as a distance unit.
            switch (unit)
            {
                case 13: case 100: return "Seconds";
                case 15: case 101: return "Minutes";
                case 16: case 102: return "Hours";
                default: return null;
            }
        }

        protected override void Build()
        {
            // An external solver is accepted only when it reports the network solver's ID; any
            // other solver stops the run, with its ID in the message.
            if (ExternalServiceAreaSolver != null && !(ExternalServiceAreaSolver is IServiceAreaSolverInfo info && info.SolverID == BAServiceAreaSolversFactory.NetworkSolverID))
                throw new BAException("The service area solver is not installed: " + (ExternalServiceAreaSolver as IServiceAreaSolverInfo)?.SolverID);
            var network = Network ?? NWDataset.Instance().NetworkDataset;
            if (network == null) throw new BAGPUserInfoException(80259);

            var stores = SelectStores(StoreLayer, StoreIDField);
            int idIndex = StoreLayer.FeatureClass.FindField(StoreIDField);
            if (m_breaks.Count > 0) stores = stores.Where(s => m_breaks.ContainsKey(StoreID(s, idIndex))).ToList();
            // Set before the skip below, so it reports stores without a shape even when they are
            // left out.
            HasNonTraversableStores = stores.Any(s => s.Shape == null || s.Shape.IsEmpty);
            if (SkipNonTraversableStores) stores = stores.Where(s => s.Shape != null && !s.Shape.IsEmpty).ToList();
            if (stores.Count == 0) throw new BAGPUserInfoException(80021);

            string timeUnit = TimeUnit(DistanceUnit);
            // A distance unit must lie in 1..12 and must not be decimal degrees, since it is
            // converted to metres below.
            if (timeUnit == null && (DistanceUnit <= 0 || DistanceUnit == (int)esriUnits.esriDecimalDegrees || DistanceUnit > 12))
                throw new BAException("Not a drive time or drive distance unit: " + DistanceUnit);
            // Cost per user unit: 1 for time, metres per unit for distance, because the impedance
            // is then Meters. For example, a 3-mile radius becomes 3 * 1609.344 = 4828.032.
            double toCost = timeUnit != null ? 1 : new UnitConverterClass().ConvertUnits(1, (esriUnits)DistanceUnit, esriUnits.esriMeters);
            string unitName = timeUnit ?? UnitName(DistanceUnit);

            var solver = new NAServiceAreaSolverClass
            {
                ImpedanceAttributeName = timeUnit ?? "Meters",
                DefaultBreaks = (Radii ?? new double[0]).Select(r => r * toCost).ToArray(),
                SplitPolygonsAtBreaks = Donut,
                OverlapPolygons = !BuildNonOverlappedDriveTimes,
            };
            var context = solver.CreateContext(network, AnalysisFCName);
            var facilities = context.get_NAClass("Facilities");
            foreach (var store in stores)
            {
                var row = facilities.CreateRow();
                row.Shape = store.ShapeCopy;
                string id = StoreID(store, idIndex);
                row.set_Value("Name", id);
                double own;
                // The store's own break goes into the Breaks field in cost units, with "R"
                // formatting and the invariant culture so the text keeps the full double.
                if (m_breaks.TryGetValue(id, out own)) row.set_Value("Breaks", (own * toCost).ToString("R", CultureInfo.InvariantCulture));
            }
            var messages = new GPMessagesClass();
            try
            {
                // A false result from Solve is treated as a cancellation; solver
                // InvalidOperationExceptions become BAExceptions carrying the same message.
                if (!solver.Solve(context, messages, TrackCancel)) throw new CancelException();
            }
            catch (InvalidOperationException e)
            {
                throw new BAException(e.Message, e);
            }

            var sr = ((IGeoDataset)StoreLayer.FeatureClass).SpatialReference ?? SRUtilities.CreateWGS84SR();
            // When appending, rows go into the existing analysis feature class, so its fields must
            // match the fields that Write fills.
            var fc = m_append ? AnalysisFL.FeatureClass : CreateOutput(FieldsOf(StoreLayer, StoreIDField, true, sr).GenerateFields());
            var cursor = fc.Insert(true);
            var buffer = fc.CreateFeatureBuffer();
            var polygons = context.get_NAClass("SAPolygons");
            for (int i = 0; i < polygons.RowCount; i++)
            {
                CheckCancel();
                var area = polygons.get_Row(i);
                // FacilityID is used as a 1-based position in stores, which is the order in which
                // the facilities were created above.
                var store = stores[Convert.ToInt32(area.get_Value("FacilityID")) - 1];
                string id = StoreID(store, idIndex);
                // Dividing by toCost brings the break bounds back into the user's unit for the
                // labels and the ring size.
                double from = Convert.ToDouble(area.get_Value("FromBreak")) / toCost;
                double to = Convert.ToDouble(area.get_Value("ToBreak")) / toCost;
                var sizes = m_breaks.ContainsKey(id) ? new[] { m_breaks[id] } : Radii.OrderBy(r => r).ToArray();
                // Ring number is the 1-based position of ToBreak among the sorted sizes, within a
                // relative tolerance of 1e-9. For example, Radii {10, 5} sorts to {5, 10}, and
                // ToBreak 10 gives ring 2; a value not found gives 0.
                int ring = Array.FindIndex(sizes, s => Math.Abs(s - to) <= 1e-9 * Math.Max(1, s)) + 1;
                var shape = area.Shape;
                shape.Project(sr);
                // Label such as "0 - 5 Minutes", or for a donut "5 - 10 Minutes".
                string range = Number(from) + " - " + Number(to) + " " + unitName;
                // Each area is named by store ID and ring, such as "S1_2"; its description repeats
                // the range after the store ID.
                Write(cursor, buffer, store, shape, id + "_" + ring, ring, to, range, id + ": " + range);
            }
            cursor.Flush();
        }
    }
}

namespace BABusinessObjectsLib
{
    /// <summary>
    /// Threshold drive times: for each threshold the smallest drive time (or drive distance) area around the store
    /// holding it, found on the host's network analysis (its reach in metres per unit of cost) and drawn by its
    /// service-area solver.
    /// </summary>
    public partial class IsochroneThresholdRingBuilderClass
    {
        protected override void Build()
        {
            var network = Network ?? NWDataset.Instance().NetworkDataset;
            if (network == null) throw new BAGPUserInfoException(80259);
            var stores = SelectStores(StoreLayer, StoreIDField);
            if (stores.Count == 0) throw new BAGPUserInfoException(80021);
            // Only the drive-time-in-minutes method uses time; every other method measures in
            // kilometres.
            bool time = CalculationMethod == BACommonInterfacesLib.esriDistanceCalcType.esriDCTDriveTimeMinutes;
            string impedance = time ? "Minutes" : "Kilometers";
            double metresPerCost;
            // Metres reached per unit of impedance on this network; used below to turn a search
            // radius into a break.
            try { metresPerCost = NASolverBase.MetresPerUnitOfCost(network, impedance); }
            catch (InvalidOperationException e) { throw new BAException(e.Message, e); }
            var search = new ThresholdSearch(ThresholdFC, PopulationField, ExternalRingCalculator);
            // Thresholds are sorted ascending, so the break order, the ring numbers and the donut
            // labels all rise together.
            var thresholds = Radii.OrderBy(r => r).ToArray();
            var sr = ((IGeoDataset)StoreLayer.FeatureClass).SpatialReference ?? SRUtilities.CreateWGS84SR();
            var fc = CreateOutput(FieldsOf(StoreLayer, StoreIDField, true, sr).GenerateFields());
            var cursor = fc.Insert(true);
            var buffer = fc.CreateFeatureBuffer();
            int idIndex = StoreLayer.FeatureClass.FindField(StoreIDField);
            foreach (var store in stores)
            {
                CheckCancel();
                var center = (IPoint)store.ShapeCopy;
                if (center.SpatialReference == null) center.SpatialReference = sr;
                string id = StoreID(store, idIndex);
                // One break per threshold: the search radius for that threshold, divided by metres
                // per unit of cost, gives minutes or kilometres.
                var breaks = thresholds.Select(t => search.Radius(center, t, TrackCancel) / metresPerCost).ToArray();
                // A new solver and context for each store, so each store's breaks come from its
                // own searches.
                var solver = new NAServiceAreaSolverClass { ImpedanceAttributeName = impedance, DefaultBreaks = breaks, SplitPolygonsAtBreaks = Donut };
                var context = solver.CreateContext(network, AnalysisFCName);
                var facility = context.get_NAClass("Facilities").CreateRow();
                facility.Shape = center;
                facility.set_Value("Name", id);
                if (!solver.Solve(context, new GPMessagesClass(), TrackCancel)) throw new CancelException();
                var areas = context.get_NAClass("SAPolygons");
                for (int i = 0; i < areas.RowCount; i++)
                {
                    var shape = areas.get_Row(i).Shape;
                    shape.Project(sr);
                    // For donuts after the first, the range starts at the previous threshold:
                    // thresholds {1000, 5000} label the second area "1000 - 5000"; otherwise it
                    // starts at 0.
                    string range = (Donut && i > 0 ? Number(thresholds[i - 1]) : "0") + " - " + Number(thresholds[i]);
                    string description = string.Format(CultureInfo.InvariantCulture, "{0}: {1} {2} within {3} {4}", id, PopulationField, Number(thresholds[i]), Number(breaks[i]), impedance);
                    Write(cursor, buffer, store, shape, id + "_" + (i + 1), i + 1, thresholds[i], range, description);
                }
                ProgressorUtilities.DoStep(TrackCancel);
            }
            cursor.Flush();
        }
    }
}
