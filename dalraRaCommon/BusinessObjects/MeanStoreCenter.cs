/*
 * Finds mean centers of customer points and measures how far each center lies from its store.
 * NSFunctionClass.Start reads the customer features into groups keyed by store ID. It can keep
 * only the selection and only the customers inside the study area. It runs Cluster on each group
 * and writes one point per center with its member count and weight, so Fields must describe the
 * same columns that Start fills. Cluster repeats k-means runs built on Nearest, Mean and
 * Distance2. MeanStoreDistancesCalculatorClass then pairs those centers with store features
 * through the STORE_ID column and measures straight-line distances; its setters must be called
 * before Calculate.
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

namespace BA9AlgorithmsLib
{
    public partial interface INSFunction : IBABusinessObject
    {
        IWorkspace OutputWorkspace { get; set; }
        string OutputFeatureClassName { get; set; }
        IFeatureLayer CustomerLayer { get; set; }
        /// <summary>The fields of the output feature class.</summary>
        object Fields { get; }
    }

    public partial interface INSFunction3 : INSFunction
    {
        bool UseSelectedCustomers { get; set; }
        /// <summary>The weight of each customer; "&lt;none&gt;" or empty: each counts once.</summary>
        string CustomerWeightField { get; set; }
        /// <summary>The customers' store field: one set of centers for each store; "&lt;none&gt;" or empty: one for all.</summary>
        string StoreIDField { get; set; }
        int ClustersCount { get; set; }
        IFeatureClass InitialMeanPoints { get; set; }
        IGeometry StudyAreaShape { get; set; }
        int IterationsCount { get; set; }
        int RunsCount { get; set; }
    }

    /// <summary>
    /// The mean center of customers for a new store: for each store's customers (or all of them), the weighted
    /// mean of their places; with several clusters, the centers of that many groups of customers found by
    /// k-means: each run starts from the initial mean points (or from customers picked at random) and moves
    /// each center to the weighted mean of the customers nearest to it, at most IterationsCount times; of
    /// RunsCount runs the one whose customers lie closest to their centers (weighted sum of squared
    /// distances) is kept. The output has a point for each center with its ID (CENTROID), store, number of
    /// customers and total weight.
    /// </summary>
    public partial class NSFunctionClass : INSFunction3
    {
        public IWorkspace OutputWorkspace { get; set; }
        public string OutputFeatureClassName { get; set; }
        public IFeatureLayer CustomerLayer { get; set; }
        public bool UseSelectedCustomers { get; set; }
        public string CustomerWeightField { get; set; }
        public string StoreIDField { get; set; }
        public int ClustersCount { get; set; } = 1;
        public IFeatureClass InitialMeanPoints { get; set; }
        public IGeometry StudyAreaShape { get; set; }
        public int IterationsCount { get; set; } = 100;
        public int RunsCount { get; set; } = 10;

        private static bool Named(string field) { return !string.IsNullOrEmpty(field) && field != "<none>"; }

        /// <summary>
        /// Reads the spatial reference from CustomerLayer, so the layer must be set first; STORE_ID
        /// is added only when a store field is named, matching what Start writes.
        /// </summary>
        public object Fields
        {
            get
            {
                var sr = ((IGeoDataset)CustomerLayer.FeatureClass).SpatialReference;
                IFieldsEdit fields = new FieldsClass();
                DBUtilities.AddGeometryField(fields, sr, esriGeometryType.esriGeometryPoint);
                fields.AddField(new FieldClass { Name = "CENTROID", Type = esriFieldType.esriFieldTypeString, Length = 50 });
                if (Named(StoreIDField)) fields.AddField(new FieldClass { Name = "STORE_ID", Type = esriFieldType.esriFieldTypeString, Length = 50 });
                fields.AddField(new FieldClass { Name = "CUST_COUNT", Type = esriFieldType.esriFieldTypeInteger });
                fields.AddField(new FieldClass { Name = "WEIGHT", Type = esriFieldType.esriFieldTypeDouble });
                return fields;
            }
        }

        /// <summary>
        /// A customer's place and weight; the same struct also holds centers, whose W is never
        /// read.
        /// </summary>
        private struct Customer { public double X, Y, W; }

        public void Start(ITrackCancel trackCancel)
        {
            var fc = CustomerLayer.FeatureClass;
            // FindField gives -1 for a missing field, which Start then treats like no field: each
            // customer weighs 1, or all customers fall into a single group.
            int weight = Named(CustomerWeightField) ? fc.FindField(CustomerWeightField) : -1;
            int store = Named(StoreIDField) ? fc.FindField(StoreIDField) : -1;
            HashSet<int> selected = null;
            var selection = CustomerLayer as IFeatureSelection;
            // An empty selection, or a layer without selection support, falls back to every
            // customer rather than to none.
            if (UseSelectedCustomers && selection != null && selection.SelectionSet.Count > 0)
                selected = new HashSet<int>(selection.SelectionSet.IDs.AsEnumerable());
            // Ordinal sorting fixes the order in which store groups, and so output points, are
            // written.
            var groups = new SortedDictionary<string, List<Customer>>(StringComparer.Ordinal);
            var cursor = CustomerLayer.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                if (selected != null && !selected.Contains(f.OID)) continue;
                var p = f.Shape as IPoint;
                // Non-point or empty shapes are skipped, so they neither count nor weigh.
                if (p == null || p.IsEmpty) continue;
                if (StudyAreaShape != null && !((IRelationalOperator)StudyAreaShape).Contains(p)) continue;
                var v = weight < 0 ? 1.0 : f.get_Value(weight);
                // A null weight counts as zero, but the customer still joins its group and the
                // member count.
                double w = v == null || v is DBNull ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // Without a store field every customer shares the empty key, giving one group for
                // all.
                string key = store < 0 ? "" : Convert.ToString(f.get_Value(store), CultureInfo.InvariantCulture);
                List<Customer> list;
                if (!groups.TryGetValue(key, out list)) groups[key] = list = new List<Customer>();
                list.Add(new Customer { X = p.X, Y = p.Y, W = w });
            }
            // Thrown before the output is deleted, so an existing output stays untouched when no
            // customer qualifies.
            if (groups.Count == 0) throw new BAGPUserInfoException(80021);

            DBUtilities.DeleteDataset(OutputWorkspace, OutputFeatureClassName);
            IFields fixedFields;
            var output = DBUtilities.CreateFeatureClass((IFeatureWorkspace)OutputWorkspace, OutputFeatureClassName, (IFields)Fields, out fixedFields);
            var sr = ((IGeoDataset)fc).SpatialReference;
            // Read once and shared by every store group, so each group starts from the same
            // initial points.
            var initial = InitialCenters(sr);
            var insert = output.Insert(true);
            var buffer = output.CreateFeatureBuffer();
            foreach (var group in groups)
            {
                ProgressorUtilities.TrackCancel(trackCancel);
                // k is at least 1 and never exceeds the group's customer count, so a ClustersCount
                // of 0 or less gives a single mean; e.g. ClustersCount 5 with 3 customers gives k
                // = 3.
                int k = Math.Max(1, Math.Min(ClustersCount, group.Value.Count));
                var centers = Cluster(group.Value, k, initial);
                for (int c = 0; c < centers.Length; c++)
                {
                    // Members are reassigned to the final centers with the same Nearest rule, so
                    // CUST_COUNT and WEIGHT match the centers written.
                    var members = group.Value.Where(m => Nearest(centers, m) == c).ToList();
                    buffer.Shape = new PointClass { X = centers[c].X, Y = centers[c].Y, SpatialReference = sr };
                    // IDs: an empty key gives 1, 2, …; store S7 with k = 1 gives S7, and with k =
                    // 3 gives S7_1, S7_2, S7_3.
                    string id = group.Key.Length == 0 ? (c + 1).ToString(CultureInfo.InvariantCulture) : k == 1 ? group.Key : group.Key + "_" + (c + 1);
                    buffer.set_Value(output.FindField("CENTROID"), id);
                    // store >= 0 only when the store field was named and found in the customer
                    // layer.
                    if (store >= 0) buffer.set_Value(output.FindField("STORE_ID"), group.Key);
                    buffer.set_Value(output.FindField("CUST_COUNT"), members.Count);
                    buffer.set_Value(output.FindField("WEIGHT"), members.Sum(m => m.W));
                    insert.InsertFeature(buffer);
                }
            }
            // Writes features still held by the buffered insert cursor.
            insert.Flush();
        }

        /// <summary>The points of the initial mean points layer, in the customers' spatial reference; null when none is given.</summary>
        private List<Customer> InitialCenters(ISpatialReference sr)
        {
            // Null here makes Cluster start from customers picked at random instead.
            if (InitialMeanPoints == null) return null;
            var list = new List<Customer>();
            var cursor = InitialMeanPoints.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                var p = (IPoint)f.ShapeCopy;
                // Projected so that initial points and customers are compared in the same
                // coordinates.
                if (sr != null) p.Project(sr);
                list.Add(new Customer { X = p.X, Y = p.Y, W = 1 });
            }
            // A layer without features is treated like no layer.
            return list.Count == 0 ? null : list;
        }

        /// <summary>
        /// Returns k centers for one group: with k = 1 just the weighted mean; otherwise the best
        /// of several k-means runs, judged by the weighted sum of squared distances.
        /// </summary>
        private Customer[] Cluster(List<Customer> customers, int k, List<Customer> initial)
        {
            double total = customers.Sum(c => c.W);
            if (k == 1) return new[] { Mean(customers, customers[0]) };
            Customer[] best = null;
            double bestCost = double.MaxValue;
            // With at least k initial points every run would start alike, so only one run is made;
            // otherwise RunsCount runs, at least one.
            int runs = initial != null && initial.Count >= k ? 1 : Math.Max(1, RunsCount);
            for (int run = 0; run < runs; run++)
            {
                // Seeding with the run number makes the runs, and so the result, repeat exactly
                // for the same input.
                var random = new Random(run);
                // Initial points beyond the first k are ignored; otherwise k different customers
                // are taken from a seeded shuffle.
                var centers = initial != null && initial.Count >= k ? initial.Take(k).ToArray()
                    : customers.OrderBy(c => random.Next()).Take(k).ToArray();
                for (int it = 0; it < Math.Max(1, IterationsCount); it++)
                {
                    var assigned = customers.GroupBy(c => Nearest(centers, c)).ToDictionary(g => g.Key, g => g.ToList());
                    // A center that attracts no customer stays where it is instead of moving.
                    var moved = centers.Select((c, i) => assigned.ContainsKey(i) ? Mean(assigned[i], c) : c).ToArray();
                    // The loop stops once no center moved at all (exact equality), or after
                    // IterationsCount passes, at least one.
                    bool same = moved.Zip(centers, (a, b) => a.X == b.X && a.Y == b.Y).All(x => x);
                    centers = moved;
                    if (same) break;
                }
                // Cost example: weights 2 and 1 at distances 3 and 1 from their nearest centers
                // give 2·9 + 1·1 = 19.
                double cost = customers.Sum(c => c.W * Distance2(centers[Nearest(centers, c)], c));
                // Strict less-than keeps the earlier run on ties.
                if (cost < bestCost) { bestCost = cost; best = centers; }
            }
            return best;
        }

        /// <summary>The weighted mean of the customers' places; the fallback when they weigh nothing.</summary>
        private static Customer Mean(List<Customer> customers, Customer fallback)
        {
            double w = customers.Sum(c => c.W);
            // A zero or negative total weight falls back to the plain average of the places; an
            // empty list returns the fallback center unchanged.
            if (w <= 0) return customers.Count == 0 ? fallback : new Customer { X = customers.Average(c => c.X), Y = customers.Average(c => c.Y) };
            // E.g. x = 0 with weight 3 and x = 4 with weight 1 give (0·3 + 4·1) / 4 = 1.
            return new Customer { X = customers.Sum(c => c.X * c.W) / w, Y = customers.Sum(c => c.Y * c.W) / w };
        }

        /// <summary>
        /// Returns the index of the center closest to c by squared distance; ties go to the lower
        /// index.
        /// </summary>
        private static int Nearest(Customer[] centers, Customer c)
        {
            int best = 0;
            for (int i = 1; i < centers.Length; i++)
                if (Distance2(centers[i], c) < Distance2(centers[best], c)) best = i;
            return best;
        }

        /// <summary>
        /// A squared distance is enough for comparisons and for the cost, so no square root is
        /// taken.
        /// </summary>
        private static double Distance2(Customer a, Customer b) { return (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y); }
    }

    /// <summary>The distance from each mean center to the store it was made for.</summary>
    public partial interface IMeanStoreDistancesCalculator
    {
        void Init(esriDistanceCalcType calcType, INetworkDataset network);
        void SetMeanCenters(IFeatureClass centers);
        void SetSources(IFeatureClass stores, string storeIDField);
        void SetDistanceUnit(int units);
        void Calculate();
        /// <summary>The distances (double[]), one for each store that has a center.</summary>
        object ResultCosts();
        /// <summary>The object IDs of those stores (int[]).</summary>
        object ResultOIDs();
    }

    /// <summary>Straight-line distances on the ground; along streets they need the street network, which is not installed.</summary>
    public partial class MeanStoreDistancesCalculatorClass : IMeanStoreDistancesCalculator, IDriveTimeRoadsSettings
    {
        private esriDistanceCalcType m_calcType;
        private IFeatureClass m_centers, m_stores;
        private string m_storeIDField;
        private esriUnits m_units = esriUnits.esriMiles;
        /// <summary>
        /// These stay empty until Calculate runs, so results read earlier are empty arrays.
        /// </summary>
        private double[] m_costs = new double[0];
        private int[] m_oids = new int[0];

        /// <summary>
        /// Only the method is stored; the network is not kept.
        /// </summary>
        public void Init(esriDistanceCalcType calcType, INetworkDataset network) { m_calcType = calcType; }
        public void SetMeanCenters(IFeatureClass centers) { m_centers = centers; }
        public void SetSources(IFeatureClass stores, string storeIDField) { m_stores = stores; m_storeIDField = storeIDField; }
        public void SetDistanceUnit(int units) { m_units = (esriUnits)units; }
        public object ResultCosts() { return m_costs; }
        public object ResultOIDs() { return m_oids; }

        public void Calculate()
        {
            // Any method other than straight line is refused.
            if (m_calcType != esriDistanceCalcType.esriStraightLine) throw new BAGPUserInfoException(80029);
            var centers = new Dictionary<string, IPoint>();
            // Centers are matched to stores by the text of STORE_ID; without that column no store
            // gets a distance.
            int id = m_centers.FindField("STORE_ID");
            var cursor = m_centers.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                if (id >= 0) centers[Convert.ToString(f.get_Value(id), CultureInfo.InvariantCulture)] = (IPoint)f.ShapeCopy;
            var costs = new List<double>();
            var oids = new List<int>();
            int storeID = m_stores.FindField(m_storeIDField);
            var stores = m_stores.Search(null, false);
            for (var s = stores.NextFeature(); s != null; s = stores.NextFeature())
            {
                IPoint center;
                // Stores without a matching center are skipped, so the two result arrays stay
                // parallel and may be shorter than the store layer.
                if (!centers.TryGetValue(Convert.ToString(s.get_Value(storeID), CultureInfo.InvariantCulture), out center)) continue;
                // Measured between the store and its center in the stores' spatial reference, and
                // returned in the unit set by SetDistanceUnit, miles by default.
                costs.Add(Utilities.ComputeGeoDistance((IPoint)s.ShapeCopy, center, ((IGeoDataset)m_stores).SpatialReference, esriUnits.esriUnknownUnits, m_units));
                oids.Add(s.OID);
            }
            m_costs = costs.ToArray();
            m_oids = oids.ToArray();
        }
    }
}
