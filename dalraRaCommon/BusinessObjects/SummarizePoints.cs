/*
 * Counts the points that fall in each boundary polygon and sums chosen numeric point fields there,
 * writing features that carry the boundary's shape and its non-conflicting attributes. With a
 * group field there is one feature per boundary and group value instead. Build validates the point
 * fields, builds the output schema and records which boundary fields it copied. It then loads the
 * qualifying points into memory once and tests every boundary against all of them.
 * GetFieldsNamesMap reads the fields recorded by the last Build and the output layer, so its
 * answer depends on Build having run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace BABusinessObjectsLib
{
    public enum esriBASummarizePointsAnalysisIndexes
    {
        esriBASummaryPointsAnalysisIndexBoundaries,
        esriBASummaryPointsAnalysisIndexPoints,
    }

    public partial interface ISummarizePointsParameters2
    {
        IFeatureLayer BoundaryLayer { get; set; }
        IFeatureLayer PointLayer { get; set; }
        string IDFieldName { get; set; }
        string NameFieldName { get; set; }
        bool UseSelectedBoundaries { get; set; }
        bool UseSelectedPoints { get; set; }
        string GroupFieldName { get; set; }
        /// <summary>The point fields summed in each boundary (by name).</summary>
        IFields ReportFields { get; set; }
        void GetFieldsNamesMap(out string[] inputNames, out string[] outputNames, esriBASummarizePointsAnalysisIndexes index);
    }

    /// <summary>
    /// Summarize points: for each boundary (the selected ones when asked, inside the analysis extent)
    /// the points (the selected ones when asked) inside it are counted (POINTCOUNT) and their report
    /// fields summed; with a group field, one feature for each boundary and value of that field.
    /// The output holds the boundary's shape and fields.
    /// </summary>
    public partial class SummarizePointsClass : TradeAreaBuilder, ISummarizePointsParameters2
    {
        public const string COUNT_FIELD = "POINTCOUNT";

        public IFeatureLayer BoundaryLayer { get; set; }
        public IFeatureLayer PointLayer { get; set; }
        public string IDFieldName { get; set; }
        public string NameFieldName { get; set; }
        public bool UseSelectedBoundaries { get; set; }
        public bool UseSelectedPoints { get; set; }
        public string GroupFieldName { get; set; }
        public IFields ReportFields { get; set; }

        private readonly List<string> m_boundaryFields = new List<string>();

        public void GetFieldsNamesMap(out string[] inputNames, out string[] outputNames, esriBASummarizePointsAnalysisIndexes index)
        {
            // The boundary index gives the copied boundary fields, which stay empty until Build
            // has run. Any other index gives the summed report fields.
            var names = index == esriBASummarizePointsAnalysisIndexes.esriBASummaryPointsAnalysisIndexBoundaries ? m_boundaryFields : SumFields();
            inputNames = names.ToArray();
            // Each input name is mapped to the name of the output field at the position
            // OutputIndex gives. While there is no output layer yet, the names pass through
            // unchanged.
            outputNames = names.Select(n => AnalysisFL == null ? n : AnalysisFL.FeatureClass.Fields.get_Field(OutputIndex(n)).Name).ToArray();
        }

        private List<string> SumFields()
        {
            var list = new List<string>();
            // A null ReportFields gives an empty list, so only POINTCOUNT is produced.
            for (int i = 0; ReportFields != null && i < ReportFields.FieldCount; i++)
                list.Add(ReportFields.get_Field(i).Name);
            return list;
        }

        protected override void Build()
        {
            IFeatureClass points = PointLayer.FeatureClass, boundaries = BoundaryLayer.FeatureClass;
            var sums = SumFields();
            // Every report field and the group field must exist in the point class. The first
            // missing one raises 80183 with its name, before any output is created.
            int[] sumIndexes = sums.Select(n => points.FindField(n)).ToArray();
            for (int i = 0; i < sums.Count; i++)
                if (sumIndexes[i] < 0) throw new BAGPException(80183, null, sums[i]);
            int groupIndex = string.IsNullOrEmpty(GroupFieldName) ? -1 : points.FindField(GroupFieldName);
            if (!string.IsNullOrEmpty(GroupFieldName) && groupIndex < 0) throw new BAGPException(80183, null, GroupFieldName);

            // output fields: the boundary's, the group field, the count and the sums
            IFieldsEdit fields = new FieldsClass();
            m_boundaryFields.Clear();
            // A boundary field whose name matches, ignoring case, a summed field, POINTCOUNT or
            // the group field is left out, so the output never holds two fields of one name.
            var taken = new HashSet<string>(sums.Concat(new[] { COUNT_FIELD, GroupFieldName ?? "" }), StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < boundaries.Fields.FieldCount; i++)
            {
                IField f = boundaries.Fields.get_Field(i);
                // The geometry field is cloned but not recorded, because the shape is written
                // through buffer.Shape rather than by field name.
                if (f.Type == esriFieldType.esriFieldTypeGeometry)
                {
                    IFieldEdit shape = (IFieldEdit)((IClone)f).Clone();
                    fields.AddField(shape);
                    continue;
                }
                // The object ID is kept even when its name clashes and is not recorded, so it is
                // never copied by value.
                if (f.Type == esriFieldType.esriFieldTypeOID) { fields.AddField((IField)((IClone)f).Clone()); continue; }
                if (taken.Contains(f.Name)) continue;
                fields.AddField((IField)((IClone)f).Clone());
                m_boundaryFields.Add(f.Name);
            }
            if (groupIndex >= 0) fields.AddField((IField)((IClone)points.Fields.get_Field(groupIndex)).Clone());
            fields.AddField(NewField(COUNT_FIELD, esriFieldType.esriFieldTypeInteger));
            foreach (var s in sums) fields.AddField(NewField(s, esriFieldType.esriFieldTypeDouble));
            var fc = CreateOutput(fields);

            // points to summarize
            var pointList = new List<IFeature>();
            // A null set means every point with a non-empty shape is used. The kept features are
            // held in pointList for all boundaries.
            var selectedPoints = Selected(PointLayer, UseSelectedPoints);
            var pc = PointLayer.Search(null, false);
            for (var p = pc.NextFeature(); p != null; p = pc.NextFeature())
                if (p.Shape != null && !p.Shape.IsEmpty && (selectedPoints == null || selectedPoints.Contains(p.OID)))
                    pointList.Add(p);

            var cursor = fc.Insert(true);
            var buffer = fc.CreateFeatureBuffer();
            var selectedBoundaries = Selected(BoundaryLayer, UseSelectedBoundaries);
            var bc = BoundaryLayer.Search(null, false);
            for (var b = bc.NextFeature(); b != null; b = bc.NextFeature())
            {
                CheckCancel();
                if (selectedBoundaries != null && !selectedBoundaries.Contains(b.OID)) continue;
                if (b.Shape == null || b.Shape.IsEmpty) continue;
                // A boundary is skipped when it lies wholly outside the analysis extent; one that
                // only touches the extent is kept.
                if (AnalysisExtent != null && ((IRelationalOperator)AnalysisExtent).Disjoint(b.Shape)) continue;
                // A point counts when it is not disjoint from the boundary, so a point on a shared
                // edge counts in both boundaries. Each boundary checks every point, so the work
                // grows with boundaries times points.
                var inside = pointList.Where(p => !((IRelationalOperator)b.Shape).Disjoint(p.Shape)).ToList();
                // Without a group field there is a single group with a null key, so an empty
                // boundary still gets one feature with count 0. With a group field an empty
                // boundary yields no groups and therefore no feature.
                var groups = groupIndex < 0
                    ? new[] { new KeyValuePair<object, List<IFeature>>(null, inside) }
                    : inside.GroupBy(p => p.get_Value(groupIndex)).Select(g => new KeyValuePair<object, List<IFeature>>(g.Key, g.ToList())).ToArray();
                foreach (var group in groups)
                {
                    foreach (var name in m_boundaryFields)
                        Set(buffer, name, b.get_Value(boundaries.FindField(name)));
                    if (groupIndex >= 0) Set(buffer, GroupFieldName, group.Key);
                    Set(buffer, COUNT_FIELD, group.Value.Count);
                    for (int i = 0; i < sums.Count; i++)
                        Set(buffer, sums[i], group.Value.Sum(p => Number(p.get_Value(sumIndexes[i]))));
                    buffer.Shape = b.ShapeCopy;
                    cursor.InsertFeature(buffer);
                }
            }
            cursor.Flush();
        }

        private static double Number(object value)
        {
            // Null and DBNull count as 0. Invariant culture makes a string such as "3.5" convert
            // the same way under any locale.
            return value == null || value is DBNull ? 0 : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static IField NewField(string name, esriFieldType type)
        {
            IFieldEdit f = new FieldClass();
            f.Name_2 = name;
            f.Type_2 = type;
            return f;
        }

        /// <summary>The IDs of the layer's selected features when asked and some are selected; null for all.</summary>
        private static HashSet<int> Selected(IFeatureLayer layer, bool useSelected)
        {
            var selection = layer as IFeatureSelection;
            // Null, meaning "use all", is returned when selection is not asked for, the layer
            // offers no selection, or nothing is selected. So asking for selected features with
            // none selected processes the whole layer.
            if (!useSelected || selection == null || selection.SelectionSet.Count == 0) return null;
            var set = new HashSet<int>();
            var ids = selection.SelectionSet.IDs;
            ids.Reset();
            // The IDs enumerator is read after Reset until it returns a negative value.
            for (int id = ids.Next(); id >= 0; id = ids.Next()) set.Add(id);
            return set;
        }
    }
}
