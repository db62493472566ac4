// Stand-in for the desktop GIS host's value table parameter (rows of typed values) and composite domains.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPValueTable
    {
        int RecordCount { get; }
        void AddDataType(IGPDataType dataType);
        IGPValue GetValue(int row, int column);
    }

    /// <summary>
    /// A table of values, one data type a column. As text: rows separated by ';', the values of a row by
    /// spaces, a value holding spaces or ';' in single quotes, '#' for an empty value.
    /// </summary>
    public partial class GPValueTableClass : GPValueBase, IGPValueTable
    {
        private List<IGPDataType> m_types = new List<IGPDataType>();
        private List<IGPValue[]> m_rows = new List<IGPValue[]>();

        public override IGPDataType DataType
        {
            get
            {
                var type = new GPValueTableTypeClass();
                foreach (var t in m_types) type.AddDataType(t, t.Name, 100, null);
                return type;
            }
        }
        public int RecordCount { get { return m_rows.Count; } }
        public void AddDataType(IGPDataType dataType) { m_types.Add(dataType); }
        public IGPValue GetValue(int row, int column) { return m_rows[row][column]; }
        public override bool IsEmpty() { return m_rows.Count == 0; }
        public override void Empty() { m_rows.Clear(); }

        public override string GetAsText()
        {
            return string.Join(";", m_rows.Select(r => string.Join(" ", r.Select(v =>
            {
                var t = v.GetAsText();
                return t.Length == 0 ? "#" : t.IndexOfAny(new[] { ' ', ';' }) >= 0 ? "'" + t + "'" : t;
            }))));
        }

        public override IGPMessage SetAsText(string text)
        {
            m_rows.Clear();
            foreach (var rowText in SplitRows(text ?? ""))
            {
                var cells = SplitRow(rowText).ToList();
                var row = new IGPValue[m_types.Count];
                for (int i = 0; i < row.Length; i++)
                    row[i] = m_types[i].CreateValue(i < cells.Count && cells[i] != "#" ? cells[i] : "");
                m_rows.Add(row);
            }
            return GPMsg.Ok();
        }

        private static IEnumerable<string> SplitRows(string text)
        {
            var current = new StringBuilder();
            bool quoted = false;
            foreach (char c in text + ";")
            {
                if (c == '\'') quoted = !quoted;
                if (c != ';' || quoted) { current.Append(c); continue; }
                if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
                current.Clear();
            }
        }

        private static IEnumerable<string> SplitRow(string row)
        {
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in row)
            {
                if (c == '\'') { quoted = !quoted; any = true; continue; }
                if (c == ' ' && !quoted)
                {
                    if (any) yield return current.ToString();
                    current.Clear();
                    any = false;
                    continue;
                }
                current.Append(c);
                any = true;
            }
            if (any) yield return current.ToString();
        }

        public override IClone Clone()
        {
            var copy = (GPValueTableClass)base.Clone();
            copy.m_types = new List<IGPDataType>(m_types);
            copy.m_rows = m_rows.Select(r => r.Select(v => (IGPValue)((IClone)v).Clone()).ToArray()).ToList();
            return copy;
        }
    }

    public partial interface IGPValueTableType
    {
        void AddDataType(IGPDataType dataType, string name, int width, IGPDomain domain);
    }

    public partial class GPValueTableTypeClass : IGPDataType, IGPValueTableType
    {
        private readonly List<IGPDataType> m_types = new List<IGPDataType>();
        public string Name { get { return "GPValueTable"; } }
        public string DisplayName { get { return "Value Table"; } }
        public UID ControlCLSID { get; set; }
        /// <summary>
        /// The width and domain arguments are dropped in this stub, and only the data type and name
        /// of each column are kept; the host's value table type keeps them for each column.
        /// </summary>
        public void AddDataType(IGPDataType dataType, string name, int width, IGPDomain domain) { m_types.Add(dataType); m_names.Add(name); }

        public IGPValue CreateValue(string text)
        {
            var vt = new GPValueTableClass();
            foreach (var t in m_types) vt.AddDataType(t);
            vt.SetAsText(text);
            return vt;
        }

        /// <summary>A composite domain holds one domain a column (itself composite: one domain a row).</summary>
        public IGPMessage ValidateValue(IGPValue value, IGPDomain domain)
        {
            var vt = value as IGPValueTable;
            if (vt == null) return GPMsg.Error("Not a value table.");
            var columns = domain as GPCompositeDomainClass;
            for (int c = 0; columns != null && c < columns.DomainCount; c++)
                for (int r = 0; r < vt.RecordCount; r++)
                {
                    var d = columns.Domain(c);
                    var rows = d as GPCompositeDomainClass;
                    if (rows != null) d = r < rows.DomainCount ? rows.Domain(r) : null;
                    var text = vt.GetValue(r, c).GetAsText();
                    // A field typed as text has only its name: like a field parameter, its type is the tool's to check.
                    if (d == null || d is IGPFieldDomain || text.Length == 0) continue;
                    var m = d.MemberOf(vt.GetValue(r, c));
                    if (m.IsError()) return m;
                }
            return GPMsg.Ok();
        }
    }

    public partial interface IGPCompositeDomain
    {
        void AddDomain(IGPDomain domain);
    }

    /// <summary>Several domains; a value is a member when it is a member of each.</summary>
    public partial class GPCompositeDomainClass : IGPCompositeDomain, IGPDomain
    {
        private readonly List<IGPDomain> m_domains = new List<IGPDomain>();
        public void AddDomain(IGPDomain domain) { m_domains.Add(domain); }
        public int DomainCount { get { return m_domains.Count; } }
        public IGPDomain Domain(int index) { return m_domains[index]; }

        public IGPMessage MemberOf(IGPValue value)
        {
            foreach (var d in m_domains.Where(d => d != null))
            {
                var m = d.MemberOf(value);
                if (m.IsError()) return m;
            }
            return GPMsg.Ok();
        }
    }
}
