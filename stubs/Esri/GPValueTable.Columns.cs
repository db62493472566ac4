// Stand-in for the desktop GIS host's geoprocessing library: the value table created by its plain name, and the number of columns of a value table type.
namespace ESRI.ArcGIS.Geoprocessing
{
    public partial class GPValueTable : GPValueTableClass { }

    public partial interface IGPValueTableType
    {
        int Count { get; }
    }

    public partial class GPValueTableTypeClass
    {
        public int Count { get { return m_types.Count; } }
    }
}
