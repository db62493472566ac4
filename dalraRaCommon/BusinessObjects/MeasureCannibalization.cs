/*
 * Measures how much each pair of trade areas overlaps and writes one polygon per overlap. Start
 * gathers the non-empty trade areas, optionally only the selected ones. It builds the output
 * feature class from cloned ID and name fields plus four share columns, converts every area into
 * one shared local frame and compares each pair i < j there. Each overlap becomes an output
 * feature and, when OutTable is set, also a report row; AnalysisFL exposes the new layer
 * afterwards.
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
    public partial interface IMeasureCannibalizationParameters2
    {
        IFeatureLayer TradeAreaLayer { get; set; }
        string TradeAreaIDField { get; set; }
        string TradeAreaNameField { get; set; }
        bool UseSelectedFeaturesOnly { get; set; }
        /// <summary>The report's table the overlaps are also written to (none when null).</summary>
        ITable OutTable { get; set; }
    }

    /// <summary>
    /// The overlap of each two trade areas of a layer that overlap (each pair once, in the layer's order): a feature
    /// of the overlap with the two areas' IDs and names and its shares, areas measured on the ground:
    /// A1 = area A / area B, A2 = overlap / union, A3 = overlap / area A, A4 = overlap / area B (percent).
    /// </summary>
    public partial class MeasureCannibalizationBuilderClass : IMeasureCannibalizationParameters2, IOutputParameters, IBABusinessObject
    {
        public IFeatureLayer TradeAreaLayer { get; set; }
        public string TradeAreaIDField { get; set; }
        public string TradeAreaNameField { get; set; }
        public bool UseSelectedFeaturesOnly { get; set; }
        public ITable OutTable { get; set; }
        public IWorkspace AnalysisWS { get; set; }
        public string AnalysisFCName { get; set; }
        public IFeatureLayer AnalysisFL { get; private set; }

        public void Start(ITrackCancel trackCancel)
        {
            var fc = TradeAreaLayer.FeatureClass;
            // Both fields are expected to exist, since their definitions are cloned for the output
            // columns.
            int idIndex = fc.FindField(TradeAreaIDField), nameIndex = fc.FindField(TradeAreaNameField);
            var areas = new List<IFeature>();
            var cursor = Utilities.GetFeatureCursor((IDataset)TradeAreaLayer, UseSelectedFeaturesOnly, null);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                if (f.Shape != null && !f.Shape.IsEmpty) areas.Add(f);

            IFieldsEdit fields = new FieldsClass();
            DBUtilities.AddGeometryField(fields, ((IGeoDataset)fc).SpatialReference, esriGeometryType.esriGeometryPolygon);
            // Cloned definitions keep the ID and name types and lengths, so values copy over
            // unchanged.
            fields.AddField(Clone(fc.Fields.get_Field(idIndex), "ID1"));
            fields.AddField(Clone(fc.Fields.get_Field(idIndex), "ID2"));
            fields.AddField(Clone(fc.Fields.get_Field(nameIndex), "NAME1"));
            fields.AddField(Clone(fc.Fields.get_Field(nameIndex), "NAME2"));
            foreach (var name in new[] { "A1", "A2", "A3", "A4" })
                fields.AddField(new FieldClass { Name = name, Type = esriFieldType.esriFieldTypeDouble });
            DBUtilities.DeleteDataset(AnalysisWS, AnalysisFCName);
            IFields fixedFields;
            var output = DBUtilities.CreateFeatureClass((IFeatureWorkspace)AnalysisWS, AnalysisFCName, fields, out fixedFields);
            // Set right after the class is created; its features are inserted below.
            AnalysisFL = new FeatureLayerClass { FeatureClass = output, Name = AnalysisFCName };

            var frame = LocalFrame.Around(areas.Select(a => a.Shape));
            // All areas share one frame so that their intersections and areas are comparable; the
            // zero buffer rebuilds each polygon so that invalid rings don't break the overlay.
            var local = areas.Select(a => frame.ToLocal(a.Shape).Buffer(0)).ToList();
            ProgressorUtilities.SetRange(trackCancel, 0, areas.Count, 1);
            var insert = output.Insert(true);
            var buffer = output.CreateFeatureBuffer();
            var rowBuffer = OutTable == null ? null : OutTable.CreateRowBuffer();
            var rowCursor = OutTable == null ? null : OutTable.Insert(true);
            for (int i = 0; i < areas.Count; i++)
            {
                ProgressorUtilities.TrackCancel(trackCancel);
                for (int j = i + 1; j < areas.Count; j++)
                {
                    // The envelope test cheaply skips pairs that cannot overlap.
                    if (!local[i].EnvelopeInternal.Intersects(local[j].EnvelopeInternal)) continue;
                    var overlap = local[i].Intersection(local[j]);
                    if (overlap.IsEmpty || overlap.Area <= 0) continue;
                    // The union comes from inclusion–exclusion. E.g. a = 10, b = 20 and an overlap
                    // of 5 give a union of 25, so A1 = 50, A2 = 20, A3 = 50 and A4 = 25.
                    double a = local[i].Area, b = local[j].Area, both = overlap.Area, union = a + b - both;
                    var values = new Dictionary<string, object>
                    {
                        { "ID1", areas[i].get_Value(idIndex) }, { "ID2", areas[j].get_Value(idIndex) },
                        { "NAME1", areas[i].get_Value(nameIndex) }, { "NAME2", areas[j].get_Value(nameIndex) },
                        { "A1", a / b * 100 }, { "A2", both / union * 100 }, { "A3", both / a * 100 }, { "A4", both / b * 100 },
                    };
                    buffer.Shape = frame.PolygonFromLocal(overlap, ((IGeoDataset)fc).SpatialReference);
                    // Values are keyed by the requested names but written under the created
                    // class's field names at the same index, since those names may differ; the
                    // shape field has no value and is skipped.
                    for (int k = 0; k < fields.FieldCount; k++)
                        if (values.ContainsKey(fields.get_Field(k).Name))
                            buffer.set_Value(output.FindField(fixedFields.get_Field(k).Name), values[fields.get_Field(k).Name]);
                    insert.InsertFeature(buffer);

                    if (rowBuffer != null)
                    {
                        // Extra keys for the report join the pair, e.g. "12 vs. 15".
                        values["ID"] = string.Format(CultureInfo.InvariantCulture, "{0} vs. {1}", values["ID1"], values["ID2"]);
                        values["NAME"] = string.Format(CultureInfo.InvariantCulture, "{0} vs. {1}", values["NAME1"], values["NAME2"]);
                        foreach (var v in values)
                        {
                            // Only values whose key matches a column of OutTable are written; the
                            // rest are dropped.
                            int index = OutTable.FindField(v.Key);
                            if (index >= 0) rowBuffer.set_Value(index, v.Value);
                        }
                        rowCursor.InsertRow(rowBuffer);
                    }
                }
                // One progress step per outer area, matching the range set above.
                ProgressorUtilities.DoStep(trackCancel);
            }
            insert.Flush();
            if (rowCursor != null) rowCursor.Flush();
        }

        /// <summary>
        /// Copies a field definition under a new name and alias.
        /// </summary>
        private static IField Clone(IField field, string name)
        {
            var clone = (IFieldEdit)((IClone)field).Clone();
            clone.Name_2 = name;
            clone.AliasName_2 = name;
            return clone;
        }
    }
}
