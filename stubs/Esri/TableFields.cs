// Stand-in for the desktop GIS host's layer field infos (the alias and visibility a layer gives each field).
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geodatabase
{
    public partial interface IFieldInfo
    {
        string Alias { get; set; }
        bool Visible { get; set; }
    }

    public partial class FieldInfoClass : IFieldInfo
    {
        public string Alias { get; set; }
        public bool Visible { get; set; } = true;
    }

    public partial interface ITableFields : IFields
    {
        IFieldInfo get_FieldInfo(int index);
    }
}

namespace ESRI.ArcGIS.Carto
{
    public partial interface IDataLayer2
    {
        void Disconnect();
    }

    public partial class FeatureLayerClass : ITableFields, IDataLayer2
    {
        private readonly Dictionary<string, IFieldInfo> m_fieldInfos = new Dictionary<string, IFieldInfo>();
        private IFields LayerFields { get { return FeatureClass.Fields; } }
        public int FieldCount { get { return LayerFields.FieldCount; } }
        public IField get_Field(int index) { return LayerFields.get_Field(index); }
        public ESRI.ArcGIS.esriSystem.Indexed<int, IField> Field { get { return new ESRI.ArcGIS.esriSystem.Indexed<int, IField>(get_Field); } }
        public int FindField(string name) { return LayerFields.FindField(name); }
        public int FindFieldByAliasName(string name) { return LayerFields.FindFieldByAliasName(name); }

        /// <summary>The layer's alias of a field starts as the field's own alias.</summary>
        public IFieldInfo get_FieldInfo(int index)
        {
            var f = get_Field(index);
            IFieldInfo info;
            if (!m_fieldInfos.TryGetValue(f.Name, out info))
                m_fieldInfos[f.Name] = info = new FieldInfoClass { Alias = f.AliasName };
            return info;
        }

        /// <summary>
        /// Disconnect does nothing in this stub, while in ArcObjects it detaches the layer from its
        /// data source.
        /// </summary>
        public void Disconnect() { }
    }
}
