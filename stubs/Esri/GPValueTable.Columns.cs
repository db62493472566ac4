// Stand-in for the host's value tables: the count of a table's columns and the names its type gives them.
using System.Collections.Generic;

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPValueTable
    {
        int DataTypeCount { get; }
    }

    public partial class GPValueTableClass
    {
        public int DataTypeCount { get { return m_types.Count; } }
    }

    public partial interface IGPValueTableType
    {
        string get_DisplayName(int index);
    }

    public partial class GPValueTableTypeClass
    {
        private readonly List<string> m_names = new List<string>();

        public string get_DisplayName(int index) { return m_names[index]; }
    }
}
