/*
 * Computes, for each segmentation unit, the share of the chosen segments' counts in the unit's
 * total count, and writes it to a new feature class and, when OutTable is set, to a report table.
 * Start first builds the output schema from SegFeatureClass and FieldIndices. It then reads the
 * units through an optional extent filter. For each unit it copies the ID, name and counts,
 * accumulates the totals and inserts one feature and one report row. FixedFieldNamesClass only
 * resolves the report table's name field. AnalysisFL is set only after a run completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BACommonInterfacesLib;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace BACommonInterfacesLib
{
    /// <summary>The fields of a report table by their names in the template.</summary>
    public partial interface IFixedFieldNames
    {
        void AddField(string progName, string fieldName);
        string get_FieldName(string progName);
    }

    /// <summary>What a segmentation penetration map is made of.</summary>
    public partial interface ISegmentationPenetrationMapParameters
    {
        IFeatureClass SegFeatureClass { get; set; }
        /// <summary>The indices (in SegFeatureClass) of the count fields of the chosen segments.</summary>
        object SelectedClusters { get; set; }
        /// <summary>The indices in the count fields of each segment, -1 for a segment the layer lacks.</summary>
        int[] FieldIndices { get; set; }
        /// <summary>The report table's field of the ID, of each segment and of the result.</summary>
        int[] TabIndices { get; set; }
        string SegBase { get; set; }
        ITable OutTable { get; set; }
        IFixedFieldNames FixedFields { get; set; }
    }
}

namespace BABusinessObjectsLib
{
    public partial class FixedFieldNamesClass : IFixedFieldNames
    {
        /// <summary>
        /// Lookups ignore case, a second AddField for the same program name replaces the earlier
        /// field name, and an unknown name gives null.
        /// </summary>
        private readonly Dictionary<string, string> m_names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public void AddField(string progName, string fieldName) { m_names[progName] = fieldName; }
        public string get_FieldName(string progName) { string n; return m_names.TryGetValue(progName, out n) ? n : null; }
    }

    /// <summary>
    /// The penetration of the chosen segments in each geography unit (inside the analysis extent): their count as a
    /// percentage of the count of all segments. Writes the units (ID, name, each segment's count, "Penetration")
    /// to AnalysisFCName in AnalysisWS and a row for each to the report table.
    /// </summary>
    public partial class SegmentationPenetrationMapClass : IBABusinessObject, ISegmentationPenetrationMapParameters, IBASelectionParameters, IOutputParameters
    {
        public const string PenetrationField = "Penetration";

        public IFeatureClass SegFeatureClass { get; set; }
        public object SelectedClusters { get; set; }
        public int[] FieldIndices { get; set; }
        public int[] TabIndices { get; set; }
        public string SegBase { get; set; }
        public ITable OutTable { get; set; }
        public IFixedFieldNames FixedFields { get; set; }
        public IGeometry AnalysisExtent { get; set; }
        public bool UseSelectedFeaturesOnly { get; set; }
        public string SingleStoreID { get; set; }
        public IWorkspace AnalysisWS { get; set; }
        public string AnalysisFCName { get; set; }
        public IFeatureLayer AnalysisFL { get; private set; }

        public void Start(ITrackCancel trackCancel)
        {
            // SelectedClusters must hold an int[]; any other value fails this cast before anything
            // is written. Its entries are compared with FieldIndices entries, so a chosen segment
            // adds to the result only if its index is also in FieldIndices.
            var selected = new HashSet<int>((int[])SelectedClusters);
            var src = SegFeatureClass;
            int idField = src.FindField("ID"), nameField = src.FindField("NAME");

            IFieldsEdit fields = new FieldsClass();
            // The shape field is cloned, but the ID and NAME fields are added as the source's own
            // field objects. Each count present in the layer becomes a fresh integer field under
            // its source name.
            fields.AddField((IField)((IClone)src.Fields.get_Field(src.FindField(src.ShapeFieldName))).Clone());
            if (idField >= 0) fields.AddField(src.Fields.get_Field(idField));
            if (nameField >= 0) fields.AddField(src.Fields.get_Field(nameField));
            foreach (int i in FieldIndices.Where(i => i >= 0)) fields.AddField(new FieldClass { Name = src.Fields.get_Field(i).Name, Type = esriFieldType.esriFieldTypeInteger });
            fields.AddField(new FieldClass { Name = PenetrationField, Type = esriFieldType.esriFieldTypeDouble, Precision = 12, Scale = 2 });
            // Any dataset already named AnalysisFCName is removed first, so each run replaces the
            // previous output.
            DBUtilities.DeleteDataset(AnalysisWS, AnalysisFCName);
            var outFC = ((IFeatureWorkspace)AnalysisWS).CreateFeatureClass(AnalysisFCName, fields, null, null, esriFeatureType.esriFTSimple, src.ShapeFieldName, "");

            IQueryFilter filter = new QueryFilterClass();
            // Without an extent the plain filter returns every unit; with one, only units whose
            // shape intersects it.
            if (AnalysisExtent != null)
                filter = new SpatialFilterClass { Geometry = AnalysisExtent, GeometryField = src.ShapeFieldName, SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects };
            var insert = outFC.Insert(true);
            var buffer = outFC.CreateFeatureBuffer();
            var rows = OutTable == null ? null : OutTable.Insert(true);
            // The name column is found through FixedFields' "NAME" entry, falling back to a column
            // literally named "NAME". It stays -1 when either OutTable or FixedFields is missing.
            int tableNameField = OutTable == null || FixedFields == null ? -1 : OutTable.FindField(FixedFields.get_FieldName("NAME") ?? "NAME");
            var cursor = src.Search(filter, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                ProgressorUtilities.TrackCancel(trackCancel);
                double all = 0, chosen = 0;
                buffer.Shape = f.ShapeCopy;
                if (idField >= 0) buffer.set_Value(outFC.FindField(src.Fields.get_Field(idField).Name), f.get_Value(idField));
                if (nameField >= 0) buffer.set_Value(outFC.FindField(src.Fields.get_Field(nameField).Name), f.get_Value(nameField));
                foreach (int i in FieldIndices.Where(i => i >= 0))
                {
                    double v = Convert.ToDouble(f.get_Value(i));
                    // The stored count is truncated while the totals use the full value. For
                    // example, 12.7 is written as 12 but adds 12.7.
                    buffer.set_Value(outFC.FindField(src.Fields.get_Field(i).Name), (int)v);
                    all += v;
                    if (selected.Contains(i)) chosen += v;
                }
                // With counts 30, 20 and 50 where the first two are chosen, the result is 50 / 100
                // * 100 = 50. A unit whose counts total zero gets 0 rather than a division by
                // zero.
                double penetration = all > 0 ? chosen / all * 100.0 : 0;
                buffer.set_Value(outFC.FindField(PenetrationField), penetration);
                insert.InsertFeature(buffer);

                if (rows != null)
                {
                    var row = OutTable.CreateRowBuffer();
                    if (TabIndices[0] >= 0 && idField >= 0) row.set_Value(TabIndices[0], Convert.ToString(f.get_Value(idField)));
                    if (tableNameField >= 0 && nameField >= 0) row.set_Value(tableNameField, Convert.ToString(f.get_Value(nameField)));
                    // TabIndices is offset by one from FieldIndices: entry 0 is the ID column and
                    // entry k + 1 pairs with segment k. Either side being -1 skips that segment,
                    // and the raw, untruncated value is written.
                    for (int k = 0; k < FieldIndices.Length; k++)
                        if (TabIndices[k + 1] >= 0 && FieldIndices[k] >= 0) row.set_Value(TabIndices[k + 1], f.get_Value(FieldIndices[k]));
                    // The last TabIndices entry is taken as the result column and is written for
                    // every row.
                    row.set_Value(TabIndices[TabIndices.Length - 1], penetration);
                    rows.InsertRow(row);
                }
            }
            insert.Flush();
            if (rows != null) rows.Flush();
            // The layer wraps the class just filled and takes its dataset name.
            AnalysisFL = new FeatureLayerClass { FeatureClass = outFC, Name = AnalysisFCName };
        }
    }
}
