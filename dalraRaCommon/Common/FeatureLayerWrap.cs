using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    /// <summary>Which shapes a search through a <see cref="FeatureLayerWrap"/> hands on.</summary>
    public enum ShapeValueRequirement
    {
        svrNone,
        Points,
        AllShapes,
        ShapeValueCopy,
        DoNotNeedShapeValue,
        Need = AllShapes,
        NoShape = DoNotNeedShapeValue
    }

    /// <summary>
    /// Tests on the values of summarization fields, applied to the features in memory (a business data
    /// layer's summarizations cannot go into a where clause).
    /// </summary>
    public partial class FiltersForSummarizations
    {
        private readonly List<KeyValuePair<string, Func<double, bool>>> m_filters = new List<KeyValuePair<string, Func<double, bool>>>();

        public int Count { get { return m_filters.Count; } }

        public void Add(string fieldName, Func<double, bool> test)
        {
            m_filters.Add(new KeyValuePair<string, Func<double, bool>>(fieldName, test));
        }

        /// <summary>Whether the feature passes every test (with OpOr: one of them); a null value passes none.</summary>
        public bool Passes(IFeature feature)
        {
            foreach (var f in m_filters)
            {
                int idx = feature.Fields.FindField(f.Key);
                object v = idx < 0 ? null : feature.get_Value(idx);
                bool passes = v != null && !(v is DBNull) && f.Value(Convert.ToDouble(v));
                if (BoolOperator == SQLBooleanOperator.OpOr && passes) return true;
                if (BoolOperator != SQLBooleanOperator.OpOr && !passes) return false;
            }
            return BoolOperator != SQLBooleanOperator.OpOr || m_filters.Count == 0;
        }
    }

    /// <summary>
    /// A feature layer that may be a business data layer: its fields, counts and searches, with the
    /// summarizations of a business data layer read as its fields.
    /// </summary>
    public partial class FeatureLayerWrap
    {
        public FeatureLayerWrap(IFeatureLayer layer)
        {
            FeatureLayer_ = layer;
        }

        public IFeatureLayer FeatureLayer_ { get; private set; }
        public IFeatureClass FeatureClass_ { get { return FeatureLayer_ == null ? null : FeatureLayer_.FeatureClass; } }

        /// <summary>The feature class the layer draws.</summary>
        public IFeatureClass DisplayFC
        {
            get { var geo = FeatureLayer_ as IGeoFeatureLayer; return geo != null && geo.DisplayFeatureClass != null ? geo.DisplayFeatureClass : FeatureClass_; }
        }

        public string ShapeFieldName { get { return FeatureClass_.ShapeFieldName; } }
        public string OIDFieldName { get { return FeatureClass_.OIDFieldName; } }
        public bool IsBDS { get { return Utilities.IsFeatureClassBDS(FeatureClass_); } }

        /// <summary>Whether the field is one of the business data layer's summarizations.</summary>
        public bool IsSummarization(string fieldName)
        {
            if (!IsBDS) return false;
            var sums = DBUtilities.GetBDSSummarizations(FeatureClass_);
            for (int i = 0; i < sums.Count; i++)
                if (string.Equals(sums.GetSum(i).FieldName, fieldName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public int FindField(string name) { return FeatureClass_.FindField(name); }

        public IField GetField(int index, bool realField) { return FeatureClass_.Fields.get_Field(index); }

        /// <summary>The field of that name (a summarization is a field of the layer here).</summary>
        public IField GetRealFieldOrSumm(string name)
        {
            int idx = FindField(name);
            return idx < 0 ? null : FeatureClass_.Fields.get_Field(idx);
        }

        public int FeatureCount(IQueryFilter filter) { return FeatureClass_.FeatureCount(filter); }

        public FeatureCursorWrap Search(IQueryFilter filter, ShapeValueRequirement shapes, FiltersForSummarizations filters = null)
        {
            return new FeatureCursorWrap(FeatureLayer_.Search(filter, false), filters);
        }

        public FeatureCursorWrap SearchDisplayFC(IQueryFilter filter, FiltersForSummarizations filters)
        {
            return new FeatureCursorWrap(DisplayFC.Search(filter, false), filters);
        }
    }

    /// <summary>A feature read through a <see cref="FeatureCursorWrap"/>.</summary>
    public partial class FeatureWrap
    {
        public FeatureWrap(IFeature feature) { Feature = feature; }

        public IFeature Feature { get; private set; }
        public int OID { get { return Feature.OID; } }
        public IGeometry Shape { get { return Feature.Shape; } }
        public IGeometry ShapeCopy { get { return Feature.ShapeCopy; } }
        public object get_Value(int index) { return Feature.get_Value(index); }
    }

    /// <summary>The features of a cursor or of a list of object IDs, less those the summarization filters refuse.</summary>
    public partial class FeatureCursorWrap
    {
        private IFeatureCursor m_cursor;
        private readonly IEnumerator<int> m_oids;
        private readonly IFeatureClass m_fc;
        private readonly FiltersForSummarizations m_filters;

        public FeatureCursorWrap(IFeatureCursor cursor, FiltersForSummarizations filters)
        {
            m_cursor = cursor;
            m_filters = filters;
        }

        public FeatureCursorWrap(IEnumerable<int> oids, string subFields, FeatureLayerWrap layer, FiltersForSummarizations filters = null)
        {
            m_oids = oids.GetEnumerator();
            m_fc = layer.FeatureClass_;
            m_filters = filters;
        }

        public FeatureWrap NextFeature()
        {
            while (true)
            {
                IFeature f;
                if (m_oids != null) f = m_oids.MoveNext() ? m_fc.GetFeature(m_oids.Current) : null;
                else f = m_cursor == null ? null : m_cursor.NextFeature();
                if (f == null) return null;
                if (m_filters == null || m_filters.Passes(f)) return new FeatureWrap(f);
            }
        }

        public void Release()
        {
            if (m_cursor != null && Marshal.IsComObject(m_cursor)) Marshal.ReleaseComObject(m_cursor);
            m_cursor = null;
        }
    }

    /// <summary>The object IDs of the rows of a cursor.</summary>
    public partial class EnumOIDsFromCursor
    {
        private readonly ICursor m_cursor;

        public EnumOIDsFromCursor(ICursor cursor) { m_cursor = cursor; }

        public IEnumerable<int> AsEnumerable()
        {
            for (var row = m_cursor.NextRow(); row != null; row = m_cursor.NextRow())
                yield return row.OID;
        }
    }

    public static partial class EnumIDsExtensions
    {
        public static IEnumerable<int> AsEnumerable(this IEnumIDs ids)
        {
            ids.Reset();
            for (int id = ids.Next(); id != -1; id = ids.Next())
                yield return id;
        }
    }

    public static partial class FeatureSelectionExtensions
    {
        /// <summary>The IDs of the layer's selected features when they are asked for and some are selected; else null (all features).</summary>
        public static HashSet<int> SelectedIDs(this IFeatureLayer layer, bool useSelected)
        {
            var selection = layer as IFeatureSelection;
            if (!useSelected || selection == null || selection.SelectionSet.Count == 0) return null;
            return new HashSet<int>(selection.SelectionSet.IDs.AsEnumerable());
        }
    }
}
