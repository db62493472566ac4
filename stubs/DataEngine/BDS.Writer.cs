// Stand-in for the product's demographic data engine: a new business data layer written as a .bds file (the data
// source it points to, its fields and its summarizations), and the output's layer opened from such a file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BDSLib
{
    public partial interface IBDSSummarization
    {
        string Category { get; set; }
        string WeightField { get; set; }
        /// <summary>The script of a calculated (CALC) summarization over its used fields.</summary>
        string SummarizationScript { get; set; }
        string UsedFields { get; set; }
    }

    public partial class BDSSummarizationClass
    {
        public string Category { get; set; }
        public string UsedFields { get; set; }
    }

    public partial interface IBDSSummarizations
    {
        void AppendSum();
    }

    public partial class BDSSummarizationsClass
    {
        public void AppendSum() { Items.Add(new BDSSummarizationClass()); }
    }

    public partial interface IBDSField
    {
        string Name { get; set; }
        string Alias { get; set; }
        string Category { get; set; }
    }

    public partial interface IBDSFields
    {
        int Count { get; }
        void AppendField();
        IBDSField GetField(int index);
    }

    public partial interface IBDSTable
    {
        IBDSFields Fields { get; }
    }

    /// <summary>Where the layer's data is: the workspace factory's class, the path (relative to the .bds file) and the data set's name.</summary>
    public partial interface IBDSDataSourceInfo
    {
        string CLSID { get; set; }
        string PathType { get; set; }
        string PathName { get; set; }
        string Dataset { get; set; }
    }

    public partial interface IBDSReader
    {
        /// <summary>Starts a new, empty layer.</summary>
        void Create();
        void Save(string fileName);
    }

    public partial class BDSReaderClass : IBDSFields
    {
        private class Field : IBDSField
        {
            public string Name { get; set; }
            public string Alias { get; set; }
            public string Category { get; set; }
        }

        private readonly List<IBDSField> m_fields = new List<IBDSField>();

        public IBDSFields Fields { get { return this; } }
        int IBDSFields.Count { get { return m_fields.Count; } }
        public void AppendField() { m_fields.Add(new Field()); }
        public IBDSField GetField(int index) { return m_fields[index]; }

        public string CLSID { get; set; }
        public string PathType { get; set; }
        public string PathName { get; set; }
        public string Dataset { get; set; }

        public void Create()
        {
            m_fields.Clear();
            m_sums.Items.Clear();
        }

        public void Save(string fileName)
        {
            new XDocument(new XElement("bds",
                new XElement("source", new XAttribute("clsid", CLSID ?? ""), new XAttribute("pathType", PathType ?? ""),
                    new XAttribute("path", PathName ?? ""), new XAttribute("dataset", Dataset ?? "")),
                new XElement("fields", m_fields.Select(f => new XElement("field", new XAttribute("name", f.Name ?? ""), new XAttribute("alias", f.Alias ?? ""),
                    new XAttribute("category", f.Category ?? "")))),
                new XElement("summarizations", m_sums.Items.Select(s => new XElement("summarization", new XAttribute("name", s.Name ?? ""),
                    new XAttribute("alias", s.Alias ?? ""), new XAttribute("field", s.FieldName ?? ""), new XAttribute("type", s.SummaryType ?? ""),
                    new XAttribute("baseType", s.BaseType ?? ""), new XAttribute("usedFields", s.UsedFields ?? ""),
                    new XElement("script", s.SummarizationScript ?? "")))))).Save(fileName);
            FileName = fileName;
        }

        /// <summary>The data set of the .bds file: the workspace folder (relative to the file) and the name in it.</summary>
        public static void ReadSource(string fileName, out string workspace, out string dataset)
        {
            var source = XDocument.Load(fileName).Root.Element("source");
            workspace = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fileName), (string)source.Attribute("path") ?? "."));
            dataset = (string)source.Attribute("dataset");
        }
    }
}
