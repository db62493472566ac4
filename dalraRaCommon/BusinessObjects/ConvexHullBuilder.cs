/*
 * Builds customer-derived trade area polygons for each store. Build groups customer points by link
 * value with their weights, moves each store's customers into a local frame around the store, and
 * drops unprojectable points and those beyond the cut-off. It then orders the customers by
 * distance from the store, or from their weighted centroid. For each percentage, Nearest picks the
 * closest customers that make up that share and Area wraps them in a hull. The shapes go back
 * through the frame and are written from the largest percentage down, optionally as rings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using NetTopologySuite.Algorithm.Hull;
using Nts = NetTopologySuite.Geometries;

namespace BABusinessObjectsLib
{
    /// <summary>
    /// Customer derived trade areas: for each store and each percentage, the area around the customers
    /// nearest to the store (or to their centroid) that make up that share of its customers, by count
    /// or by weight. The area is the customers' hull: convex (simple), concave (amoeba), closely
    /// concave (detailed) or closely concave and smoothed. Customers beyond the cut-off distance from
    /// their store are left out.
    /// </summary>
    public partial class ConvexHullBuilderClass : TradeAreaBuilder, IConvexHullParameters
    {
        /// <summary>The low word of the HRESULT of "no store has customers".</summary>
        internal const int E_NO_CUSTOMERS = unchecked((int)0x80040333);

        public esriHullType AnalysisType { get; set; }
        public IFeatureLayer StoreLayer { get; set; }
        public string StoreIDField { get; set; }
        public IFeatureLayer CustomerLayer { get; set; }
        public string CustomerLinkField { get; set; }
        public string CustomerWeightField { get; set; }
        public bool UseSelectedCustomers { get; set; }
        public double CutOffDistance { get; set; } = -1;
        public int CutOffUnits { get; set; } = (int)esriUnits.esriMiles;
        public bool Donut { get; set; }
        public double[] Percentages { get; set; }
        public bool UseCustomersCentroid { get; set; }

        protected override void Build()
        {
            var stores = SelectStores(StoreLayer, StoreIDField);
            if (stores.Count == 0) throw new BAGPUserInfoException(80021);
            var customers = Customers();
            // Sorting ascending lets Donut subtract the next smaller share and keeps range labels
            // low to high, e.g. {75, 50} becomes {50, 75}.
            var percentages = Percentages.OrderBy(p => p).ToArray();
            var sr = ((IGeoDataset)CustomerLayer.FeatureClass).SpatialReference ?? SRUtilities.CreateWGS84SR();
            var fc = CreateOutput(FieldsOf(StoreLayer, StoreIDField, true, sr).GenerateFields());
            var cursor = fc.Insert(true);
            var buffer = fc.CreateFeatureBuffer();
            int idIndex = StoreLayer.FeatureClass.FindField(StoreIDField);
            // Converted to metres to match the distances measured between local-frame coordinates;
            // -1 turns the filter off when no positive cut-off is set.
            double cutOff = CutOffDistance > 0 ? new UnitConverterClass().ConvertUnits(CutOffDistance, (esriUnits)CutOffUnits, esriUnits.esriMeters) : -1;
            bool any = false;
            foreach (var store in stores)
            {
                CheckCancel();
                string id = StoreID(store, idIndex);
                List<KeyValuePair<IPoint, double>> own;
                // Stores without customers are skipped; the run fails only when no store produced
                // an area.
                if (!customers.TryGetValue(id, out own) || own.Count == 0) continue;
                var storePoint = (IPoint)store.ShapeCopy;
                var frame = new LocalFrame(storePoint);
                var origin = frame.ToLocal(storePoint);
                var local = own.Select(c => new KeyValuePair<Nts.Coordinate, double>(frame.ToLocal(c.Key), c.Value)).Where(c => c.Key != null).ToList();
                // If the store point itself cannot be projected, no cut-off is applied.
                if (cutOff > 0 && origin != null) local = local.Where(c => c.Key.Distance(origin) <= cutOff).ToList();
                if (local.Count == 0) continue;
                // Weighted centroid, e.g. (0,0) with weight 1 and (10,0) with weight 3 gives x =
                // 30/4 = 7.5; when every weight is 0 the plain average is used instead.
                if (UseCustomersCentroid || origin == null)
                {
                    double w = local.Sum(c => c.Value);
                    origin = w > 0 ? new Nts.Coordinate(local.Sum(c => c.Key.X * c.Value) / w, local.Sum(c => c.Key.Y * c.Value) / w)
                                   : new Nts.Coordinate(local.Average(c => c.Key.X), local.Average(c => c.Key.Y));
                }
                var byDistance = local.OrderBy(c => c.Key.Distance(origin)).ToList();
                double total = byDistance.Sum(c => c.Value);
                // The target share is in weight units, e.g. a total of 200 at 50% asks Nearest for
                // 100.
                var areas = percentages.Select(p => Area(Nearest(byDistance, total * p / 100))).ToArray();
                any = true;
                for (int i = percentages.Length - 1; i >= 0; i--)
                {
                    // With Donut, each area except the smallest loses the next smaller area,
                    // leaving a ring between the two percentages.
                    var shape = Donut && i > 0 ? areas[i].Difference(areas[i - 1]) : areas[i];
                    var ring = frame.PolygonFromLocal(shape, sr);
                    // For percentages {50, 75} at i = 1, the label is "50 - 75%" with Donut and "0
                    // - 75%" without.
                    string range = (Donut && i > 0 ? Number(percentages[i - 1]) : "0") + " - " + Number(percentages[i]) + "%";
                    Write(cursor, buffer, store, ring, id + "_" + (i + 1), i + 1, percentages[i], range, id + ": " + range + " of customers");
                }
                ProgressorUtilities.DoStep(TrackCancel);
            }
            cursor.Flush();
            if (!any) throw new COMException(RMW.GetStr("IDS_NO_CUSTOMERS_OF_STORES", typeof(ConvexHullBuilderClass)), E_NO_CUSTOMERS);
        }

        /// <summary>The customers of each store ID with their weights (1 each without a weight field).</summary>
        private Dictionary<string, List<KeyValuePair<IPoint, double>>> Customers()
        {
            var fc = CustomerLayer.FeatureClass;
            int link = fc.FindField(CustomerLinkField);
            if (link < 0) throw new BAException(string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(ConvexHullBuilderClass)), CustomerLinkField));
            int weight = string.IsNullOrEmpty(CustomerWeightField) ? -1 : fc.FindField(CustomerWeightField);
            // A null set means every feature is taken (see the test below).
            HashSet<int> selected = CustomerLayer.SelectedIDs(UseSelectedCustomers);
            var result = new Dictionary<string, List<KeyValuePair<IPoint, double>>>();
            var cursor = CustomerLayer.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                if (selected != null && !selected.Contains(f.OID) || f.Shape == null || f.Shape.IsEmpty) continue;
                double w = 1;
                if (weight >= 0)
                {
                    var v = f.get_Value(weight);
                    // A null weight counts as 0, so the customer can still be chosen but adds
                    // nothing to the share.
                    w = v == null || v is DBNull ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
                }
                // Keys are the invariant-culture text of the link value, and the store ID text
                // must equal it for customers to be found.
                var key = Convert.ToString(f.get_Value(link), CultureInfo.InvariantCulture);
                List<KeyValuePair<IPoint, double>> list;
                if (!result.TryGetValue(key, out list)) result[key] = list = new List<KeyValuePair<IPoint, double>>();
                list.Add(new KeyValuePair<IPoint, double>((IPoint)f.ShapeCopy, w));
            }
            return result;
        }

        /// <summary>The nearest customers whose weights add up to the share (at least one).</summary>
        private static List<Nts.Coordinate> Nearest(List<KeyValuePair<Nts.Coordinate, double>> byDistance, double share)
        {
            var taken = new List<Nts.Coordinate>();
            double sum = 0;
            foreach (var c in byDistance)
            {
                // The first customer is always taken. Customers are then added until the running
                // sum reaches the share, e.g. weights 1, 1, 1 with a share of 1.5 take two.
                if (taken.Count > 0 && sum >= share) break;
                taken.Add(c.Key);
                sum += c.Value;
            }
            return taken;
        }

        /// <summary>The hull of the analysis type around the points; fewer than three points get a small buffer to have an area.</summary>
        private Nts.Geometry Area(List<Nts.Coordinate> points)
        {
            var multi = LocalFrame.Factory.CreateMultiPointFromCoords(points.ToArray());
            Nts.Geometry hull;
            switch (AnalysisType)
            {
                case esriHullType.esriAmoebaHull:
                    // In the NTS length-ratio hull, a lower ratio gives a tighter concave shape,
                    // so 0.5 yields a looser outline than the 0.2 of the detailed types.
                    hull = ConcaveHull.ConcaveHullByLengthRatio(multi, 0.5);
                    break;
                case esriHullType.esriDetailedHull:
                case esriHullType.esriDetailedSmoothedHull:
                    hull = ConcaveHull.ConcaveHullByLengthRatio(multi, 0.2);
                    break;
                default:
                    hull = multi.ConvexHull();
                    break;
            }
            // One point yields a point and collinear points a line, neither with area. The buffer
            // is at least 50 units, or a twentieth of the length, e.g. 100 for a 2000-unit line.
            if (hull.Dimension != Nts.Dimension.Surface)
                hull = hull.Buffer(Math.Max(50, hull.Length / 20));
            if (AnalysisType == esriHullType.esriDetailedSmoothedHull)
            {
                // Buffering out and back in by the same distance closes notches while keeping the
                // overall extent, e.g. an area of 1,000,000 gives d = 100.
                double d = Math.Sqrt(hull.Area) / 10;
                hull = hull.Buffer(d, 16).Buffer(-d, 16);
            }
            return hull;
        }
    }
}
