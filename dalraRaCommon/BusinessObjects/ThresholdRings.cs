/*
 * Finds threshold rings, where each ring is the smallest circle around a point whose total of a
 * variable reaches a threshold. ThresholdSearch picks how to total a circle: an external
 * calculator, a summarization of a business data layer, or its own sum over the layer's features.
 * It then doubles the radius from 500 m until the total is reached and narrows the gap to a metre.
 * ThresholdRingBuilderClass runs the search for each store and each threshold and writes one ring
 * or donut per threshold, and ThresholdRingsClass returns a single ring.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using BABusinessObjectsLib;
using BACommonInterfacesLib;
using BDSLib;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Nts = NetTopologySuite.Geometries;

namespace BABusinessObjectsLib
{
    /// <summary>
    /// Grows a ring around a point until it holds a threshold of a variable: the variable's total in
    /// a circle is taken from the external calculator, from the demographic data engine for a business
    /// data layer, or from the layer itself (points inside count whole, polygons by the share of their
    /// area inside).
    /// </summary>
    internal sealed class ThresholdSearch
    {
        /// <summary>The HRESULT of "the threshold cannot be reached within the largest ring".</summary>
        internal const int E_THRESHOLD_NOT_REACHED = unchecked((int)0x80040205);

        /// <summary>
        /// The search limit in metres, used when there is no calculator or its MaxRingRadius is not
        /// positive.
        /// </summary>
        private const double DefaultMaxRadius = 2000000;

        private readonly IFeatureClass m_layer;
        private readonly string m_field;
        private readonly IRingCalculator m_calculator;
        private readonly IBDSSummarization m_summarization;
        private readonly int m_fieldIndex;

        public ThresholdSearch(IFeatureClass layer, string field, IRingCalculator calculator)
        {
            m_layer = layer;
            m_field = field;
            m_calculator = calculator;
            // With an external calculator the field is never looked up, so no field check is made
            // and m_fieldIndex stays 0.
            if (calculator != null) return;
            var reader = Utilities.GetBDSReader(layer);
            if (reader != null)
            {
                // When the field names a summarization of the layer's business data, totals come
                // from the data engine, and the field index is taken from the summarization's
                // field name.
                int i = reader.Summarizations.FindSummarization(field);
                if (i >= 0) m_summarization = reader.Summarizations.GetSum(i);
            }
            m_fieldIndex = layer.FindField(m_summarization == null ? field : m_summarization.FieldName);
            // Without a calculator, a layer that has neither the field nor a summarization of that
            // name is refused here, before any search.
            if (m_fieldIndex < 0) throw new BAException(string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(ThresholdSearch)), field));
        }

        /// <summary>The radius (metres) of the smallest circle around the point holding the threshold, to a metre.</summary>
        public double Radius(IPoint center, double threshold, ITrackCancel trackCancel)
        {
            var frame = new LocalFrame(center);
            var local = frame.ToLocal(center);
            List<KeyValuePair<Nts.Geometry, double>> features = null;
            Func<double, double> value;
            // value maps a radius in metres to the variable's total inside the circle of that
            // radius around the center.
            if (m_calculator != null)
                value = r => { double v; IPolygon g; m_calculator.CalculateRing(center, r, m_field, true, false, out v, out g); return v; };
            else if (m_summarization != null)
                value = r => BDSData.Summarize(m_layer, frame.PolygonFromLocal(LocalFrame.Circle(local, r), SRUtilities.CreateWGS84SR()), new[] { m_summarization })[0];
            else
            {
                // The features are read once per call and projected into the frame, so each radius
                // tried only intersects geometries in memory.
                features = new List<KeyValuePair<Nts.Geometry, double>>();
                var cursor = m_layer.Search(null, false);
                for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                {
                    var v = f.get_Value(m_fieldIndex);
                    // Features without a shape, or with a null value, add nothing to any total.
                    if (f.Shape == null || f.Shape.IsEmpty || v == null || v is DBNull) continue;
                    features.Add(new KeyValuePair<Nts.Geometry, double>(frame.ToLocal(f.Shape), Convert.ToDouble(v, CultureInfo.InvariantCulture)));
                }
                value = r => Total(features, LocalFrame.Circle(local, r));
            }

            // Neither end of the search ever exceeds max.
            double max = m_calculator != null && m_calculator.MaxRingRadius > 0 ? m_calculator.MaxRingRadius : DefaultMaxRadius;
            // For example, if the threshold is first reached at 3000 m, the tries at 500, 1000 and
            // 2000 fall short and 4000 reaches it, leaving low = 2000 and high = 4000. If the
            // threshold is already reached at 500 m, low stays 0.
            double low = 0, high = 500;
            while (value(high) < threshold)
            {
                ProgressorUtilities.TrackCancel(trackCancel);
                // The search fails only after the full max radius has been tried and still falls
                // short.
                if (high >= max) throw new COMException(string.Format(CultureInfo.InvariantCulture, "{0} does not reach {1} within {2} m.", m_field, threshold, max), E_THRESHOLD_NOT_REACHED);
                low = high;
                high = Math.Min(high * 2, max);
            }
            // Bisection keeps high at a radius that reaches the threshold, so the result is at
            // most a metre above the smallest such radius. This relies on totals growing with the
            // radius.
            while (high - low > 1)
            {
                double mid = (low + high) / 2;
                if (value(mid) >= threshold) high = mid; else low = mid;
            }
            return high;
        }

        /// <summary>
        /// A polygon counts by the share of its area inside the circle: a feature of value 100 with
        /// a quarter inside adds 25. Points and lines add their whole value only when the circle
        /// covers them.
        /// </summary>
        private static double Total(List<KeyValuePair<Nts.Geometry, double>> features, Nts.Geometry circle)
        {
            double total = 0;
            var env = circle.EnvelopeInternal;
            foreach (var f in features)
            {
                // The envelope test skips distant features before the costly intersection.
                if (!env.Intersects(f.Key.EnvelopeInternal)) continue;
                if (f.Key.Dimension == Nts.Dimension.Surface)
                {
                    double area = f.Key.Area;
                    if (area > 0) total += f.Value * circle.Intersection(f.Key).Area / area;
                }
                else if (circle.Covers(f.Key)) total += f.Value;
            }
            return total;
        }

        public static IPolygon Ring(IPoint center, double radius)
        {
            var frame = new LocalFrame(center);
            // The circle is drawn in a frame centred on the point, so the radius is in metres. It
            // comes back in the center's reference, or in WGS84 when the center has none.
            return frame.PolygonFromLocal(LocalFrame.Circle(frame.ToLocal(center), radius), center.SpatialReference ?? SRUtilities.CreateWGS84SR());
        }
    }

    /// <summary>Threshold rings around each store: for each threshold value the smallest ring holding it.</summary>
    public partial class ThresholdRingBuilderClass : TradeAreaBuilder, IThresholdRingParameters2, IDemoCalcSettings
    {
        public IFeatureLayer StoreLayer { get; set; }
        public string StoreIDField { get; set; }
        public double[] Radii { get; set; }
        public bool Donut { get; set; }
        public string PopulationField { get; set; }
        public IFeatureClass ThresholdFC { get; set; }
        public IRingCalculator ExternalRingCalculator { get; set; }
        public IPropertySet DemoCalcSettings { get; set; }

        private BADemoCalcDataSourceClass m_dataSource;

        /// <summary>Takes the variable from the data set's demographic data (the threshold layer is one of its layers).</summary>
        public void InitDemoCalc(IDSDataset dataset, IDataQuery dataQuery)
        {
            m_dataSource = new BADemoCalcDataSourceClass();
            m_dataSource.Init(dataset, dataQuery, null, ThresholdFC);
        }

        protected override void Build()
        {
            var stores = SelectStores(StoreLayer, StoreIDField);
            // The exception is raised when no store is found, for example when none lies inside
            // the analysis extent.
            if (stores.Count == 0) throw new BAGPUserInfoException(80021);
            var search = new ThresholdSearch(ThresholdFC, PopulationField, ExternalRingCalculator);
            // Sorting makes radii[i - 1] the inner edge of a donut and makes ring numbers follow
            // the thresholds in ascending order.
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
                var radii = thresholds.Select(t => search.Radius(center, t, TrackCancel)).ToArray();
                // Rings are written from the largest threshold down, while ring number i + 1 still
                // counts from the smallest.
                for (int i = thresholds.Length - 1; i >= 0; i--)
                {
                    IGeometry ring = ThresholdSearch.Ring(center, radii[i]);
                    // With thresholds 1000 and 5000, the donut for 5000 is its circle minus the
                    // 1000 circle, and the range is "1000 - 5000".
                    if (Donut && i > 0) ring = ((ITopologicalOperator)ring).Difference(ThresholdSearch.Ring(center, radii[i - 1]));
                    ring.Project(sr);
                    string range = (Donut && i > 0 ? Number(thresholds[i - 1]) : "0") + " - " + Number(thresholds[i]);
                    // The radius is shown in km through Number, which rounds to two places: 2340 m
                    // becomes 2.34.
                    string description = string.Format(CultureInfo.InvariantCulture, "{0}: {1} {2} within {3} km", id, PopulationField, Number(thresholds[i]), Number(radii[i] / 1000));
                    Write(cursor, buffer, store, ring, id + "_" + (i + 1), i + 1, thresholds[i], range, description);
                }
                ProgressorUtilities.DoStep(TrackCancel);
            }
            // Flushing writes the features the insert cursor has buffered.
            cursor.Flush();
        }
    }
}

namespace BA9AlgorithmsLib
{
    /// <summary>The smallest ring around a point whose total of a field of a layer reaches a threshold.</summary>
    public partial class ThresholdRingsClass : IThresholdRings
    {
        public IPolygon CreateThresholdRing(IPoint center, double threshold, IFeatureLayer thresholdLayer, ref string fieldName)
        {
            // With no calculator, totals come from a summarization of the layer or from the
            // layer's own features. fieldName is passed by reference but is not changed.
            var search = new ThresholdSearch(thresholdLayer.FeatureClass, fieldName, null);
            return ThresholdSearch.Ring(center, search.Radius(center, threshold, null));
        }
    }
}
