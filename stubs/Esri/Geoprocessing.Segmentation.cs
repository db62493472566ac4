// Stand-in for the GIS host's table views, stand-alone tables and feature class extents, as the
// segmentation tools reach them.
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geodatabase
{
    public partial interface IFeatureClassManage
    {
        void UpdateExtent();
    }

    public partial class GdbTable : IFeatureClassManage
    {
        /// <summary>The extent is read from the features each time, so it is always up to date.</summary>
        public void UpdateExtent() { }
    }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPTableView
    {
        IDETable DETable { get; }
    }

    public partial class GPTableViewClass : IGPTableView
    {
        public IDETable DETable { get { return this; } }
    }
}

namespace ESRI.ArcGIS.Carto
{
    public partial interface IGPFeatureLayer
    {
        IDEFeatureClass DEFeatureClass { get; }
    }

    public partial class GPFeatureLayerClass
    {
        /// <summary>
        /// Each read builds a new data element that holds only CatalogPath. Its fields, extent and
        /// other properties stay unset, and anything set on it is lost on the next read. The
        /// library's data element describes the layer's data in full.
        /// </summary>
        public IDEFeatureClass DEFeatureClass { get { return new DEFeatureClassClass { CatalogPath = CatalogPath }; } }
    }

    public partial interface IStandaloneTable
    {
        string Name { get; set; }
        ITable Table { get; set; }
    }

    /// <summary>A table of a map: the table it shows, under a name.</summary>
    public partial class StandaloneTableClass : IStandaloneTable, ITable
    {
        public string Name { get; set; }
        public ITable Table { get; set; }

        public IFields Fields { get { return Table.Fields; } }
        public int FindField(string name) { return Table.FindField(name); }
        public string OIDFieldName { get { return Table.OIDFieldName; } }
        public bool HasOID { get { return Table.HasOID; } }
        public UID CLSID { get { return Table.CLSID; } }
        public void AddField(IField field) { Table.AddField(field); }
        public void DeleteField(IField field) { Table.DeleteField(field); }
        public IIndexes Indexes { get { return Table.Indexes; } }
        public void AddIndex(IIndex index) { Table.AddIndex(index); }
        public IRow CreateRow() { return Table.CreateRow(); }
        public IRow GetRow(int oid) { return Table.GetRow(oid); }
        public ICursor GetRows(object oids, bool recycling) { return Table.GetRows(oids, recycling); }
        public ICursor Search(IQueryFilter queryFilter, bool recycling) { return Table.Search(queryFilter, recycling); }
        public ICursor Update(IQueryFilter queryFilter, bool recycling) { return Table.Update(queryFilter, recycling); }
        public ICursor Insert(bool useBuffering) { return Table.Insert(useBuffering); }
        public IRowBuffer CreateRowBuffer() { return Table.CreateRowBuffer(); }
        public int RowCount(IQueryFilter queryFilter) { return Table.RowCount(queryFilter); }
        public void DeleteSearchedRows(IQueryFilter queryFilter) { Table.DeleteSearchedRows(queryFilter); }
        public void UpdateSearchedRows(IQueryFilter queryFilter, IRowBuffer buffer) { Table.UpdateSearchedRows(queryFilter, buffer); }
        public ISelectionSet Select(IQueryFilter queryFilter, esriSelectionType selType, esriSelectionOption selOption, IWorkspace selectionContainer) { return Table.Select(queryFilter, selType, selOption, selectionContainer); }
    }
}
