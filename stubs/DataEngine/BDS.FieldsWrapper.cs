// Stand-in for the product's data engine library: a fields collection looked up by name.
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;

namespace BDSLib
{
    public partial interface IFieldsWrapper
    {
        void Init(IFields fields);
        int FindField(string name);
    }

    /// <summary>Finds a field's index by its name (ignoring case) from a table kept when Init is called.</summary>
    public partial class FieldsWrapperClass : IFieldsWrapper
    {
        private readonly Dictionary<string, int> m_indexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public void Init(IFields fields)
        {
            m_indexes.Clear();
            for (int i = 0; i < fields.FieldCount; i++)
                if (!m_indexes.ContainsKey(fields.get_Field(i).Name)) m_indexes.Add(fields.get_Field(i).Name, i);
        }

        public int FindField(string name)
        {
            int index;
            return name != null && m_indexes.TryGetValue(name, out index) ? index : -1;
        }
    }
}
