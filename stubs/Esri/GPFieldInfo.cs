// Stand-in for the desktop GIS host's geoprocessing field-info values (a field mapping) and locator data elements.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geoprocessing
{
    public enum esriGPFieldInfoSplitRule
    {
        esriGPFieldInfoNoSplit = 0,
        esriGPFieldInfoRatioSplit = 1,
        esriGPFieldInfoSplitDefault = esriGPFieldInfoNoSplit,
    }

    public partial interface IGPFieldInfo
    {
        int Count { get; }
        string GetFieldName(int index);
        string GetNewName(int index);
        bool GetVisible(int index);
        void AddField(int index, string fieldName, string newName, bool visible, esriGPFieldInfoSplitRule splitRule);
        void RemoveAll();
    }

    /// <summary>Pairs of field names (a field and the name it maps to); as text "field newname;field newname".</summary>
    public partial class GPFieldInfoClass : GPValueBase, IGPFieldInfo
    {
        private List<string[]> m_items = new List<string[]>();
        public int Count { get { return m_items.Count; } }
        public string GetFieldName(int index) { return m_items[index][0]; }
        public string GetNewName(int index) { return m_items[index][1]; }
        public bool GetVisible(int index) { return true; }

        /// <summary>
        /// visible and splitRule are dropped, and GetVisible always gives true, whereas the host's
        /// field info keeps both for each field.
        /// </summary>
        public void AddField(int index, string fieldName, string newName, bool visible, esriGPFieldInfoSplitRule splitRule)
        {
            var item = new[] { fieldName, newName };
            if (index < 0 || index >= m_items.Count) m_items.Add(item);
            else m_items.Insert(index, item);
        }

        public void RemoveAll() { m_items.Clear(); }
        public override IGPDataType DataType { get { return new GPFieldInfoTypeClass(); } }
        public override bool IsEmpty() { return m_items.Count == 0; }
        public override void Empty() { m_items.Clear(); }
        /// <summary>
        /// The text holds only each field and its new name, but the host's field info text also
        /// carries a VISIBLE or HIDDEN flag and a split rule per field. SetAsText here keeps such
        /// trailing words as part of the new name, so "A B VISIBLE NONE" gives the new name "B
        /// VISIBLE NONE".
        /// </summary>
        public override string GetAsText() { return string.Join(";", m_items.Select(i => i[0] + " " + i[1])); }

        public override IGPMessage SetAsText(string text)
        {
            m_items = (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim().Split(new[] { ' ' }, 2))
                .Select(p => new[] { p[0], p.Length > 1 ? p[1].Trim() : "" }).ToList();
            return new GPMessageClass();
        }

        public override IClone Clone()
        {
            var copy = (GPFieldInfoClass)base.Clone();
            copy.m_items = m_items.Select(i => (string[])i.Clone()).ToList();
            return copy;
        }
    }

    public partial class GPFieldInfoTypeClass : GPDataTypeBase<GPFieldInfoClass> { public override string Name { get { return "GPFieldInfo"; } } }

    public partial interface IGPFieldInfoDomain : IGPDomain
    {
        IGPCodedValueDomain CodedValueDomain { get; set; }
    }

    /// <summary>The names a field-info value may map to.</summary>
    public partial class GPFieldInfoDomainClass : IGPFieldInfoDomain
    {
        public IGPCodedValueDomain CodedValueDomain { get; set; }

        public IGPMessage MemberOf(IGPValue value)
        {
            var info = value as IGPFieldInfo;
            if (info == null || CodedValueDomain == null) return GPMsg.Ok();
            for (int i = 0; i < info.Count; i++)
            {
                var name = info.GetNewName(i);
                if (name == "") continue;
                var m = CodedValueDomain.MemberOf(new FieldClass { Name = name });
                if (m.IsError()) return GPMsg.Error("Field " + name + " is not in the table.");
            }
            return GPMsg.Ok();
        }
    }

    public partial interface IGPFieldDomain
    {
        void AddKeyField(string name);
    }

    public partial class GPFieldDomainClass
    {
        private readonly List<string> m_keyFields = new List<string>();
        /// <summary>A name accepted whatever the table's fields ("&lt;none&gt;").</summary>
        public void AddKeyField(string name) { m_keyFields.Add(name); }
        public int KeyFieldCount { get { return m_keyFields.Count; } }
        /// <summary>A name among the key fields or the table's fields.</summary>
        public bool Offers(string name, ITable table) { return m_keyFields.Contains(name) || table != null && table.FindField(name) >= 0; }
    }

    public partial class DEAddressLocatorClass : DataElementBase
    {
        public override string Type { get { return "AddressLocator"; } }
        public override IGPDataType DataType { get { return new DEAddressLocatorTypeClass(); } }
    }

    public partial class DEAddressLocatorTypeClass : GPDataTypeBase<DEAddressLocatorClass> { public override string Name { get { return "DEAddressLocator"; } } }
    public partial class DEAddressLocatorType : DEAddressLocatorTypeClass { }
    public partial class GPStringType : GPStringTypeClass { }
}
