using System;
using System.Collections;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    /// <summary>A field of a layer: its name, alias and index.</summary>
    public partial class FieldInfoBase
    {
        public FieldInfoBase(string name, string alias, int index)
        {
            Name = name;
            Alias = alias;
            Index = index;
        }

        public string Name { get; set; }
        public string Alias { get; set; }
        public int Index { get; set; }
    }

    /// <summary>A field the user may check or not.</summary>
    public partial class FieldInfoWithCheckedFlag : FieldInfoBase
    {
        public FieldInfoWithCheckedFlag(string name, string alias, int index, bool isChecked) : base(name, alias, index)
        {
            Checked = isChecked;
        }

        public bool Checked { get; set; }
    }

    /// <summary>Fields of a layer, in the order added.</summary>
    public partial class FieldInfoCollection
    {
        public FieldInfoCollection(FeatureLayerWrap layer) { Layer = layer; }

        public FeatureLayerWrap Layer { get; private set; }
        public ArrayList List { get; } = new ArrayList();
        public void Add(FieldInfoBase field) { List.Add(field); }
    }

    /// <summary>A field to read from the features of a search: its name and its index in them.</summary>
    public partial class FieldValueRef
    {
        public FieldValueRef(string fieldName, int index)
        {
            FieldName = fieldName;
            Index = index;
        }

        public string FieldName { get; private set; }
        public int Index { get; private set; }
    }

    public partial class FeatureLayerWrap
    {
        public ISpatialReference SpatialReference { get { return ((IGeoDataset)FeatureClass_).SpatialReference; } }
        public esriGeometryType ShapeType { get { return FeatureClass_.ShapeType; } }

        /// <summary>The data set of a business data layer; empty for another layer.</summary>
        public string StandardLayerDatasetID { get { return IsBDS ? DatasetUtilities.CurrentDatasetID : ""; } }

        public int FeatureCount() { return FeatureCount(null); }

        public FeatureCursorWrap Search(IQueryFilter filter) { return Search(filter, ShapeValueRequirement.AllShapes); }

        /// <summary>The field's alias, its name when it has none.</summary>
        public string GetFieldAlias(int index)
        {
            IField field = FeatureClass_.Fields.get_Field(index);
            return string.IsNullOrEmpty(field.AliasName) ? field.Name : field.AliasName;
        }

        /// <summary>Whether the name is a field of the feature class rather than a summarization only.</summary>
        public bool IsRealField(string name) { return FindField(name) >= 0 && !IsSummarization(name); }

        public bool IsSummarization(string name, out int index)
        {
            var sums = Summarizations;
            for (index = 0; index < sums.Length; index++)
                if (string.Equals(sums[index].FieldName, name, StringComparison.OrdinalIgnoreCase)) return true;
            index = -1;
            return false;
        }

        /// <summary>The summarizations of a business data layer (none for another layer).</summary>
        public BDSLib.IBDSSummarization[] Summarizations
        {
            get
            {
                if (!IsBDS) return new BDSLib.IBDSSummarization[0];
                var sums = DBUtilities.GetBDSSummarizations(FeatureClass_);
                var list = new BDSLib.IBDSSummarization[sums.Count];
                for (int i = 0; i < list.Length; i++) list[i] = sums.GetSum(i);
                return list;
            }
        }

        public FieldValueRef CreateEmptyFieldValueRef(string fieldName)
        {
            return new FieldValueRef(fieldName, string.IsNullOrEmpty(fieldName) ? -1 : FindField(fieldName));
        }
    }
}
