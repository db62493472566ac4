using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    /// <summary>
    /// Maps the field names a tool asked for to the names they got in its output (a workspace may
    /// shorten or change them).
    /// </summary>
    public partial class FieldMapUtils
    {
        private readonly Dictionary<string, string> m_map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private IFeatureClass m_featureClass;

        /// <summary>Pairs the requested fields with the created ones, position by position.</summary>
        public void Parse(IFeatureClass featureClass, IFields requested, IFields created)
        {
            m_map.Clear();
            m_featureClass = featureClass;
            if (requested == null || created == null) return;
            for (int i = 0; i < requested.FieldCount && i < created.FieldCount; i++)
                m_map[requested.get_Field(i).Name] = created.get_Field(i).Name;
        }

        public string OrigName2FixedName(string name)
        {
            string fixedName;
            return name != null && m_map.TryGetValue(name, out fixedName) ? fixedName : name;
        }

        public int OrigName2FixedIndex(string name)
        {
            return m_featureClass == null ? -1 : m_featureClass.FindField(OrigName2FixedName(name));
        }
    }
}
