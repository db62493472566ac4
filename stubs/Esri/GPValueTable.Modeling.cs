// Stand-in for the desktop GIS host's value table parameter: the forms the modeling tools call.
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPValueTable
    {
        void AddRecord(IArray values);
    }

    public partial class GPValueTableClass
    {
        /// <summary>Adds a row of the values given (in column order).</summary>
        public void AddRecord(IArray values)
        {
            var row = new IGPValue[m_types.Count];
            for (int i = 0; i < row.Length; i++)
                row[i] = i < values.Count ? (IGPValue)values.get_Element(i) : m_types[i].CreateValue("");
            m_rows.Add(row);
        }
    }

    public partial class GPValueTableTypeClass
    {
        public void AddDataType(IGPDataType dataType, string name, int width)
        {
            AddDataType(dataType, name, width, null);
        }
    }
}
