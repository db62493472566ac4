/*
 * Computes market penetration per area in three passes. First it gathers the boundary features
 * that pass the selection, extent and single-store filters. Next it counts and weighs the customer
 * points each area contains, and finally it fills in each area's base value. Customers are read
 * once into memory as shape, link value and weight, and every area tests every customer, so a
 * customer inside overlapping areas counts in each. The output feature class is recreated under
 * AnalysisFCName, and each area is written to it, and to OutTable when set, from one name-to-value
 * map.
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

namespace BABusinessObjectsLib
{
    public partial interface IMarketPenetrationParameters
    {
        IFeatureLayer BoundariesLayer { get; set; }
        string AreaIDField { get; set; }
        string AreaDescField { get; set; }
        string StoreIDField { get; set; }
        IFeatureLayer CustomerLayer { get; set; }
        string CustomerWeightField { get; set; }
        /// <summary>
        /// Compared with the areas' StoreIDField value; linking applies only when both fields are
        /// set.
        /// </summary>
        string CustomerLinkField { get; set; }
        bool UseSelectedCustomers { get; set; }
        /// <summary>
        /// Scale of BA_MKT_P; the default 100 gives a percentage.
        /// </summary>
        int Multiplier { get; set; }
        bool AddRingAndRingDefnFields { get; set; }
        /// <summary>The base: a field of the areas, or the variable summarized in each area.</summary>
        string TotalMarketCountField { get; set; }
        /// <summary>
        /// When set together with GeoLevelLayer, the base is apportioned from that level's polygons
        /// instead of read from the areas.
        /// </summary>
        bool UseGeographyLevel { get; set; }
        IFeatureClass GeoLevelLayer { get; set; }
        IDSDataset CurrentDataset { get; set; }
        IDataQuery DataQuery { get; set; }
        /// <summary>The report's table the areas are also written to (none when null).</summary>
        ITable OutTable { get; set; }
    }

    /// <summary>
    /// Market penetration of the customers in areas: each area (a copy of the boundaries) gets the customers inside it
    /// (only the customers linked to the area's store when both link fields are given) and their weight, the
    /// shares of all those customers, the base value (the area's total market count: its field, the geography
    /// level's field apportioned by the area's share of each polygon, or the variable summarized by the external
    /// method) and the penetration, (weight, else count) / base x multiplier.
    /// </summary>
    public partial class MarketPenetrationClass : IMarketPenetrationParameters, IBASelectionParameters, IOutputParameters,
        IDemoCalcSettings, IDemoCalcSettingsGE, IBABusinessObject
    {
        public IFeatureLayer BoundariesLayer { get; set; }
        public string AreaIDField { get; set; }
        public string AreaDescField { get; set; }
        public string StoreIDField { get; set; }
        public IFeatureLayer CustomerLayer { get; set; }
        public string CustomerWeightField { get; set; }
        public string CustomerLinkField { get; set; }
        public bool UseSelectedCustomers { get; set; }
        public int Multiplier { get; set; } = 100;
        public bool AddRingAndRingDefnFields { get; set; }
        public string TotalMarketCountField { get; set; }
        public bool UseGeographyLevel { get; set; }
        public IFeatureClass GeoLevelLayer { get; set; }
        public IDSDataset CurrentDataset { get; set; }
        public IDataQuery DataQuery { get; set; }
        public ITable OutTable { get; set; }
        public IGeometry AnalysisExtent { get; set; }
        public bool UseSelectedFeaturesOnly { get; set; }
        public string SingleStoreID { get; set; }
        public IWorkspace AnalysisWS { get; set; }
        public string AnalysisFCName { get; set; }
        public IFeatureLayer AnalysisFL { get; private set; }
        public IPropertySet DemoCalcSettings { get; set; }
        public IBADemoCalcMethodGE ExternalDemoCalcMethod { get; set; }

        /// <summary>
        /// Per-area accumulator: the boundary feature, its store link, the contained customers'
        /// count and weight, and the base that BaseValues fills.
        /// </summary>
        private sealed class Area
        {
            public IFeature Feature;
            public string StoreID;
            public int Count;
            public double Weight;
            public double Base;
        }

        public void Start(ITrackCancel trackCancel)
        {
            var fc = BoundariesLayer.FeatureClass;
            // The description index is -1 when none is given, and the area ID then doubles as
            // description.
            int idIndex = fc.FindField(AreaIDField), descIndex = string.IsNullOrEmpty(AreaDescField) ? -1 : fc.FindField(AreaDescField);
            // -1 when the areas have no store field, which turns off both the single-store filter
            // and customer linking.
            int storeIndex = string.IsNullOrEmpty(StoreIDField) ? -1 : fc.FindField(StoreIDField);
            var areas = new List<Area>();
            var cursor = Utilities.GetFeatureCursor((IDataset)BoundariesLayer, UseSelectedFeaturesOnly, null);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                if (f.Shape == null || f.Shape.IsEmpty) continue;
                // Areas wholly outside a non-empty analysis extent are dropped; partly overlapping
                // ones are kept whole.
                if (AnalysisExtent != null && !AnalysisExtent.IsEmpty && ((IRelationalOperator)f.Shape).Disjoint(AnalysisExtent)) continue;
                var storeID = storeIndex < 0 ? null : Convert.ToString(f.get_Value(storeIndex), CultureInfo.InvariantCulture);
                // Single-store filtering needs a store field; without one every area is kept. The
                // comparison is an exact match on the invariant string.
                if (!string.IsNullOrEmpty(SingleStoreID) && storeIndex >= 0 && storeID != SingleStoreID) continue;
                areas.Add(new Area { Feature = f, StoreID = storeID });
            }
            // One step per area in the counting loop, plus one after the output is written.
            ProgressorUtilities.SetRange(trackCancel, 0, areas.Count + 1, 1);

            // the customers: location, store link and weight
            var customers = CustomerLayer.FeatureClass;
            int weightIndex = string.IsNullOrEmpty(CustomerWeightField) ? -1 : customers.FindField(CustomerWeightField);
            // Linking needs both the customer link field and the areas' store field.
            int linkIndex = string.IsNullOrEmpty(CustomerLinkField) || storeIndex < 0 ? -1 : customers.FindField(CustomerLinkField);
            var points = new List<Tuple<IGeometry, string, double>>();
            var customerCursor = Utilities.GetFeatureCursor((IDataset)CustomerLayer, UseSelectedCustomers, null);
            for (var c = customerCursor.NextFeature(); c != null; c = customerCursor.NextFeature())
            {
                if (c.Shape == null || c.Shape.IsEmpty) continue;
                var weight = weightIndex < 0 ? 0 : ToDouble(c.get_Value(weightIndex));
                // The link value is kept as an invariant string so it compares directly with the
                // area's StoreID.
                points.Add(Tuple.Create(c.ShapeCopy, linkIndex < 0 ? null : Convert.ToString(c.get_Value(linkIndex), CultureInfo.InvariantCulture), weight));
            }

            foreach (var area in areas)
            {
                ProgressorUtilities.TrackCancel(trackCancel);
                var shape = (IRelationalOperator)area.Feature.ShapeCopy;
                foreach (var p in points)
                {
                    // With linking, only customers whose link value equals the area's store ID are
                    // tested.
                    if (linkIndex >= 0 && p.Item2 != area.StoreID) continue;
                    if (!shape.Contains(p.Item1)) continue;
                    area.Count++;
                    area.Weight += p.Item3;
                }
                ProgressorUtilities.DoStep(trackCancel);
            }
            // Fills Base on the same Area objects before the output values are computed from them.
            BaseValues(areas);

            // the output: the areas with their counts, shares and penetration
            IFieldsEdit fields = new FieldsClass();
            // The output polygons keep the boundaries' spatial reference.
            DBUtilities.AddGeometryField(fields, ((IGeoDataset)fc).SpatialReference, esriGeometryType.esriGeometryPolygon);
            fields.AddField(new FieldClass { Name = "AREA_ID", Type = esriFieldType.esriFieldTypeString, Length = 64 });
            fields.AddField(new FieldClass { Name = "AREA_DESC", Type = esriFieldType.esriFieldTypeString, Length = 254 });
            fields.AddField(new FieldClass { Name = "TA_DESC", Type = esriFieldType.esriFieldTypeString, Length = 254 });
            fields.AddField(new FieldClass { Name = "STORE_ID", Type = esriFieldType.esriFieldTypeString, Length = 64 });
            // RING and RING_DEFN are copied only when requested and present on the boundaries,
            // keeping their definitions.
            var ringFields = new[] { "RING", "RING_DEFN" }.Where(n => AddRingAndRingDefnFields && fc.FindField(n) >= 0).ToArray();
            foreach (var n in ringFields)
                fields.AddField((IField)((IClone)fc.Fields.get_Field(fc.FindField(n))).Clone());
            fields.AddField(new FieldClass { Name = "BA_CUST", Type = esriFieldType.esriFieldTypeInteger });
            fields.AddField(new FieldClass { Name = "BA_TCUST", Type = esriFieldType.esriFieldTypeInteger });
            fields.AddField(new FieldClass { Name = "BA_PCUST", Type = esriFieldType.esriFieldTypeDouble });
            // The weight columns exist only when a weight field is set.
            if (weightIndex >= 0)
            {
                fields.AddField(new FieldClass { Name = "BA_CUSTW", Type = esriFieldType.esriFieldTypeDouble });
                fields.AddField(new FieldClass { Name = "BA_TCUSTW", Type = esriFieldType.esriFieldTypeDouble });
                fields.AddField(new FieldClass { Name = "BA_PCUSTW", Type = esriFieldType.esriFieldTypeDouble });
            }
            fields.AddField(new FieldClass { Name = "BA_BASEVAL", Type = esriFieldType.esriFieldTypeDouble });
            fields.AddField(new FieldClass { Name = "BA_MKT_P", Type = esriFieldType.esriFieldTypeDouble });
            // Any dataset of that name is removed first, so the class is created anew on each run.
            DBUtilities.DeleteDataset(AnalysisWS, AnalysisFCName);
            IFields fixedFields;
            // fixedFields may hold adjusted names; the write loop below relies on it matching
            // fields position by position.
            var output = DBUtilities.CreateFeatureClass((IFeatureWorkspace)AnalysisWS, AnalysisFCName, fields, out fixedFields);
            AnalysisFL = new FeatureLayerClass { FeatureClass = output, Name = AnalysisFCName };

            var insert = output.Insert(true);
            var buffer = output.CreateFeatureBuffer();
            var rowCursor = OutTable == null ? null : OutTable.Insert(true);
            var rowBuffer = OutTable == null ? null : OutTable.CreateRowBuffer();
            foreach (var area in areas)
            {
                // the customers of the area's store (all customers when the areas are not linked to stores)
                var mine = points.Where(p => linkIndex < 0 || p.Item2 == area.StoreID).ToList();
                double totalWeight = mine.Sum(p => p.Item3);
                var id = Convert.ToString(area.Feature.get_Value(idIndex), CultureInfo.InvariantCulture);
                var desc = descIndex < 0 ? id : Convert.ToString(area.Feature.get_Value(descIndex), CultureInfo.InvariantCulture);
                // E.g. 30 of a store's 120 customers in the area gives BA_PCUST 25, and a count of
                // 50 over a base of 2000 with multiplier 100 gives BA_MKT_P 2.5. A zero total or
                // base yields 0. The weight entries exist even without a weight field; only a
                // table with such columns receives them.
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "AREA_ID", id }, { "AREA_DESC", desc }, { "TA_DESC", desc }, { "STORE_ID", area.StoreID ?? "" },
                    { "BA_CUST", area.Count }, { "BA_TCUST", mine.Count }, { "BA_PCUST", mine.Count == 0 ? 0 : 100.0 * area.Count / mine.Count },
                    { "BA_CUSTW", area.Weight }, { "BA_TCUSTW", totalWeight }, { "BA_PCUSTW", totalWeight == 0 ? 0 : 100 * area.Weight / totalWeight },
                    { "BA_BASEVAL", area.Base },
                    { "BA_MKT_P", area.Base == 0 ? 0 : (weightIndex >= 0 ? area.Weight : area.Count) / area.Base * Multiplier },
                };
                foreach (var n in ringFields) values[n] = area.Feature.get_Value(fc.FindField(n));
                buffer.Shape = area.Feature.ShapeCopy;
                // Values are looked up under the requested name at position k and written under
                // the adjusted name at the same position; the geometry field has no entry and is
                // set through Shape.
                for (int k = 0; k < fields.FieldCount; k++)
                {
                    object v;
                    if (values.TryGetValue(fields.get_Field(k).Name, out v))
                        buffer.set_Value(output.FindField(fixedFields.get_Field(k).Name), v);
                }
                insert.InsertFeature(buffer);
                if (rowBuffer != null)
                {
                    // Each map entry is written where OutTable has a column of that name; the
                    // others are skipped.
                    foreach (var v in values)
                    {
                        int index = OutTable.FindField(v.Key);
                        if (index >= 0) rowBuffer.set_Value(index, v.Value);
                    }
                    rowCursor.InsertRow(rowBuffer);
                }
            }
            insert.Flush();
            if (rowCursor != null) rowCursor.Flush();
            ProgressorUtilities.DoStep(trackCancel);
        }

        /// <summary>The total market count of each area.</summary>
        private void BaseValues(List<Area> areas)
        {
            // Three sources, in order of preference: the geography level, the external summary
            // method, then the boundaries' own field.
            if (UseGeographyLevel && GeoLevelLayer != null)
            {
                // the level's polygons taken by the share of each inside the area
                int field = GeoLevelLayer.FindField(TotalMarketCountField);
                // A missing base field on the level stops the run with a message naming the field.
                if (field < 0) throw new BAException(string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(MarketPenetrationClass)), TotalMarketCountField));
                var polygons = new List<IFeature>();
                var cursor = GeoLevelLayer.Search(null, false);
                for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature()) polygons.Add(f);
                // Areas and level polygons all go through one frame built around every area, so
                // their areas and overlaps are measured together.
                var frame = LocalFrame.Around(areas.Select(a => a.Feature.Shape));
                var local = polygons.Select(p => frame.ToLocal(p.Shape).Buffer(0)).ToList();
                foreach (var area in areas)
                {
                    var shape = frame.ToLocal(area.Feature.Shape).Buffer(0);
                    for (int i = 0; i < polygons.Count; i++)
                    {
                        // A zero-area polygon would divide by zero, and one whose bounding box
                        // misses the area cannot contribute, so both are skipped.
                        if (local[i].Area <= 0 || !local[i].EnvelopeInternal.Intersects(shape.EnvelopeInternal)) continue;
                        // Apportioned by overlap: a polygon with value 1000 that lies 40% inside
                        // the area adds 400.
                        area.Base += ToDouble(polygons[i].get_Value(field)) * local[i].Intersection(shape).Area / local[i].Area;
                    }
                }
            }
            else if (ExternalDemoCalcMethod != null)
            {
                // The summaries are read by position, so summary i belongs to area i.
                var summaries = ExternalDemoCalcMethod.CalculateGeoms(areas.Select(a => a.Feature.ShapeCopy).ToArray(), false, false);
                for (int i = 0; i < areas.Count; i++) areas[i].Base = ToDouble(summaries[i].get_Value(TotalMarketCountField));
            }
            else
            {
                int field = BoundariesLayer.FeatureClass.FindField(TotalMarketCountField);
                // Without a geography level or an external method, the base is the area's own
                // field value, 0 when null.
                foreach (var area in areas) area.Base = ToDouble(area.Feature.get_Value(field));
            }
        }

        private static double ToDouble(object v)
        {
            // Null and DBNull count as 0; other values convert with invariant culture, so the
            // string "12.5" gives 12.5.
            return v == null || v is DBNull ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }
    }
}
