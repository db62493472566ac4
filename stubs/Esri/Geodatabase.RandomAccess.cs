// Stand-in for the desktop GIS host's geodatabase library: random access to the rows of a table by OID.
namespace ESRI.ArcGIS.Geodatabase
{
    public partial interface IRandomAccessCursor
    {
        IRow GetRow(int oid);
    }

    public partial interface IRandomAccessTable
    {
        IRandomAccessCursor GetRandomRows(string subFields, bool recycling);
    }

    public partial class GdbTable : IRandomAccessTable
    {
        public IRandomAccessCursor GetRandomRows(string subFields, bool recycling) { return new RandomAccessCursor(this); }

        private sealed class RandomAccessCursor : IRandomAccessCursor
        {
            private readonly GdbTable m_table;
            public RandomAccessCursor(GdbTable table) { m_table = table; }
            public IRow GetRow(int oid) { return m_table.GetRow(oid); }
        }
    }
}
