/*
 * Reads a report template folder's metadata.xml into descriptions of its data and header tables,
 * map, report variables and text objects. When the folder has no metadata file, the shipped
 * template folder of the same name is read instead. ReportTableInfo describes a table's fields and
 * builds the IFields to create it. After CreateReportTables stores the created ITable on each
 * table, FieldIndex and FileName resolve against it, and CloseTables clears it again.
 * ReportMetadata describes a report made from a template: its title and file name, its tables and
 * its images.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BAInterfaces;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    /// <summary>
    /// A report template: a folder holding "metadata.xml",
    /// &lt;ReportTemplate Name="" Title="" FileName=""&gt; with its tables
    /// (&lt;Table ProgName="" Name="" Header="true|false"&gt;&lt;Field ProgName="" Name="" Type="String|Integer|Double" Length=""/&gt;...),
    /// report variables (&lt;Variable Name="" Text=""/&gt;) and text objects (&lt;TextObject Name="" Text=""/&gt;).
    /// A template folder missing from the user's templates folder is read from the templates that
    /// ship beside the program ("Report Templates" beside this assembly).
    /// </summary>
    public partial class ReportTemplateMetadata : IReportTemplateMetadata
    {
        /// <summary>
        /// ReportTemplateEx.Save writes its template under this same file name.
        /// </summary>
        public const string MetadataFileName = "metadata.xml";

        /// <summary>
        /// This is the folder actually read, which is the shipped one when Deserialize falls back
        /// to it.
        /// </summary>
        public string FolderPath { get; private set; }
        public string TemplateName { get; private set; }
        public string Title { get; set; }
        public TemplateInfoData TemplateInfo { get; } = new TemplateInfoData();
        /// <summary>
        /// Deserialize puts each table into exactly one of these two lists, according to its Header
        /// attribute.
        /// </summary>
        public List<ReportTableInfo> DataTableInfos { get; } = new List<ReportTableInfo>();
        public List<ReportTableInfo> HeaderTableInfos { get; } = new List<ReportTableInfo>();
        public NamedCollection<ReportVariableInfo> ReportVariables { get; } = new NamedCollection<ReportVariableInfo>();
        public NamedCollection<TextObjectInfo> TextObjects { get; } = new NamedCollection<TextObjectInfo>();

        /// <summary>The folder of the templates shipped with the program.</summary>
        public static string ShippedTemplatesFolder
        {
            // CodeBase is a URI; LocalPath turns it into a file path that GetDirectoryName can
            // take.
            get { return Path.Combine(Path.GetDirectoryName(new Uri(typeof(ReportTemplateMetadata).Assembly.CodeBase).LocalPath), "Report Templates"); }
        }

        /// <summary>The template of that folder; throws when there is none.</summary>
        public static ReportTemplateMetadata Deserialize(string folderPath)
        {
            string file = Path.Combine(folderPath, MetadataFileName);
            if (!File.Exists(file))
            {
                // Trimming separators keeps GetFileName from returning empty. Example:
                // "C:\T\Site\" gives "Site", so the shipped folder tried is "Report
                // Templates\Site" beside the assembly.
                string shipped = Path.Combine(ShippedTemplatesFolder, Path.GetFileName(folderPath.TrimEnd('/', '\\')));
                if (File.Exists(Path.Combine(shipped, MetadataFileName)))
                    folderPath = shipped;
                // If the shipped folder has no metadata file either, folderPath stays as given and
                // the check below throws, naming it.
                file = Path.Combine(folderPath, MetadataFileName);
            }
            if (!File.Exists(file))
                throw new FileNotFoundException("No report template in " + folderPath, file);
            XElement root = XDocument.Load(file).Root;
            var meta = new ReportTemplateMetadata
            {
                FolderPath = folderPath,
                TemplateName = (string)root.Attribute("Name") ?? Path.GetFileName(folderPath),
                Title = (string)root.Attribute("Title") ?? "",
            };
            // Without a FileName attribute the report file is "report.rpt".
            meta.TemplateInfo.FileName = (string)root.Attribute("FileName") ?? "report.rpt";
            meta.TemplateInfo.Title = meta.Title;
            foreach (XElement t in root.Elements("Table"))
            {
                // Name falls back to ProgName when the Name attribute is missing.
                var table = new ReportTableInfo { ProgName = (string)t.Attribute("ProgName"), Name = (string)t.Attribute("Name") ?? (string)t.Attribute("ProgName") };
                // Only the text "true", in any case, marks a header table; a missing or other
                // value makes a data table.
                table.IsHeader = string.Equals((string)t.Attribute("Header"), "true", StringComparison.OrdinalIgnoreCase);
                // Each field links back to its table, which FieldIndex needs. Length defaults to
                // 254 and is used only for string fields in CreateFields.
                foreach (XElement f in t.Elements("Field"))
                    table.Fields.Add(new ReportTableInfo.FieldInfo
                    {
                        ProgName = (string)f.Attribute("ProgName"),
                        Name = (string)f.Attribute("Name") ?? (string)f.Attribute("ProgName"),
                        Type = FieldType((string)f.Attribute("Type")),
                        Alias = (string)f.Attribute("Alias"),
                        MapTo = (string)f.Attribute("MapTo"),
                        Length = (int?)f.Attribute("Length") ?? 254,
                        Table = table,
                    });
                (table.IsHeader ? meta.HeaderTableInfos : meta.DataTableInfos).Add(table);
            }
            // Without a Map element, MapInfo keeps its defaults: Insert false, name "Map", 18480
            // by 13065, and no group field.
            XElement map = root.Element("Map");
            if (map != null)
            {
                // Insert follows the same rule as Header: only "true", in any case.
                meta.MapInfo.Insert = string.Equals((string)map.Attribute("Insert"), "true", StringComparison.OrdinalIgnoreCase);
                meta.MapInfo.Group.FieldName = (string)map.Attribute("GroupField");
                meta.MapInfo.Name = (string)map.Attribute("Name") ?? meta.MapInfo.Name;
                meta.MapInfo.Width = (int?)map.Attribute("Width") ?? meta.MapInfo.Width;
                meta.MapInfo.Height = (int?)map.Attribute("Height") ?? meta.MapInfo.Height;
            }
            // Variables and text objects are added in document order and duplicates are kept;
            // GetByName returns the first one.
            foreach (XElement v in root.Elements("Variable"))
                meta.ReportVariables.Add(new ReportVariableInfo { Name = (string)v.Attribute("Name"), Text = (string)v.Attribute("Text") ?? "" });
            foreach (XElement v in root.Elements("TextObject"))
                meta.TextObjects.Add(new TextObjectInfo { Name = (string)v.Attribute("Name"), Text = (string)v.Attribute("Text") ?? "" });
            return meta;
        }

        private static esriFieldType FieldType(string type)
        {
            // The match ignores case; null and any other text, such as "Date", give a string
            // field.
            switch ((type ?? "").ToLowerInvariant())
            {
                case "integer": return esriFieldType.esriFieldTypeInteger;
                case "double": return esriFieldType.esriFieldTypeDouble;
                default: return esriFieldType.esriFieldTypeString;
            }
        }

        /// <summary>The map of the report: whether one is inserted, and the field that groups the report's rows.</summary>
        public MapInfoData MapInfo { get; } = new MapInfoData();

        public partial class MapInfoData
        {
            public bool Insert { get; set; }
            public GroupData Group { get; } = new GroupData();
        }

        public partial class GroupData
        {
            public string FieldName { get; set; }
        }

        public ReportTableInfo GetDataTableByProgName(string progName)
        {
            // Only data tables are searched. The first match by ProgName, ignoring case, is
            // returned, or null when none matches.
            return DataTableInfos.FirstOrDefault(t => string.Equals(t.ProgName, progName, StringComparison.OrdinalIgnoreCase));
        }

        public ReportTableInfo GetHeaderTableByProgName(string progName)
        {
            return HeaderTableInfos.FirstOrDefault(t => string.Equals(t.ProgName, progName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Header tables come first, and this order decides the order in which CreateReportTables
        /// makes the tables.
        /// </summary>
        public IEnumerable<ReportTableInfo> AllTables { get { return HeaderTableInfos.Concat(DataTableInfos); } }

        /// <summary>Writes the tables' pending rows and lets them go.</summary>
        public void CloseTables()
        {
            // With the reference cleared, FieldIndex returns -1 and FileName returns null until
            // the tables are made again.
            foreach (var table in AllTables)
                table.ITable = null;
        }

        public partial class TemplateInfoData
        {
            public string FileName { get; set; }
            /// <summary>The title the tool gives the template's report.</summary>
            public object Title { get; set; }
        }

        public partial class ReportFieldInfo : IReportFieldInfo
        {
            public string ProgName { get; set; }
            public string Name { get; set; }
            public esriFieldType Type { get; set; }
            public string Alias { get; set; }
            public int Length { get; set; }
            /// <summary>
            /// Set by Deserialize.
            /// </summary>
            internal ReportTableInfo Table { get; set; }
            /// <summary>The index of the field in the table of the report folder; -1 before it is made.</summary>
            public int FieldIndex { get { return Table == null || Table.ITable == null ? -1 : Table.ITable.FindField(Name); } }
        }

        public partial class ReportTableInfo : IReportTableInfo
        {
            public string ProgName { get; set; }
            public string Name { get; set; }
            public bool IsHeader { get; set; }
            public FieldList Fields { get; } = new FieldList();
            /// <summary>
            /// CreateReportTables sets this to the table it creates in the report folder.
            /// </summary>
            public ITable ITable { get; set; }
            /// <summary>The file of the table in the report folder.</summary>
            public string FileName { get { return ITable == null ? null : Path.Combine(((IDataset)ITable).Workspace.PathName, ((IDataset)ITable).Name + ".dbf"); } }

            /// <summary>Whether the path is in a personal geodatabase (.mdb).</summary>
            public static bool IsMDBPath(string path)
            {
                // The test looks for the text anywhere in the path and ignores case;
                // "C:\Data\Sales.MDB\t" gives true, while null or empty gives false.
                return !string.IsNullOrEmpty(path) && path.IndexOf(".mdb", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            public ReportFieldInfo GetFieldByProgName(string progName)
            {
                return Fields.FirstOrDefault(f => string.Equals(f.ProgName, progName, StringComparison.OrdinalIgnoreCase));
            }

            IReportFieldInfo IReportTableInfo.GetFieldByProgName(string progName) { return GetFieldByProgName(progName); }

            /// <summary>The fields of the table, for making it.</summary>
            public IFields CreateFields()
            {
                IFieldsEdit fields = new FieldsClass();
                // Deserialize's FieldType never produces an OID type, so tables read from
                // metadata.xml always get OBJECTID as their first field.
                if (!Fields.Any(f => f.Type == esriFieldType.esriFieldTypeOID))
                {
                    IFieldEdit oid = new FieldClass();
                    oid.Name_2 = "OBJECTID";
                    oid.Type_2 = esriFieldType.esriFieldTypeOID;
                    fields.AddField(oid);
                }
                foreach (var f in Fields)
                {
                    IFieldEdit field = new FieldClass();
                    // Fields are created under Name, not ProgName; FieldIndex also looks fields up
                    // by Name, so the two agree.
                    field.Name_2 = f.Name;
                    field.Type_2 = f.Type;
                    if (!string.IsNullOrEmpty(f.Alias)) field.AliasName_2 = f.Alias;
                    // Length is set only for string fields; numeric fields ignore it.
                    if (f.Type == esriFieldType.esriFieldTypeString) field.Length_2 = f.Length;
                    fields.AddField(field);
                }
                return fields;
            }
        }

        public partial class ReportVariableInfo : IReportVariableInfo
        {
        }

        public partial class TextObjectInfo : ITextObjectInfo
        {
            public string Name { get; set; }
            public string Text { get; set; }
        }

        /// <summary>Items found by name, ignoring case; null for a name not held.</summary>
        public partial class NamedCollection<T> : IEnumerable<T> where T : class
        {
            private readonly List<T> m_items = new List<T>();
            /// <summary>
            /// Only ReportVariableInfo and TextObjectInfo items give a name here; any other item
            /// type fails the cast and throws InvalidCastException.
            /// </summary>
            private static string NameOf(T item) { return item is ReportVariableInfo v ? v.Name : ((TextObjectInfo)(object)item).Name; }

            public int Count { get { return m_items.Count; } }
            public void Add(T item) { m_items.Add(item); }
            /// <summary>
            /// A linear search returns the first item whose name matches, ignoring case, or null
            /// when none does.
            /// </summary>
            public T GetByName(string name) { return m_items.FirstOrDefault(i => string.Equals(NameOf(i), name, StringComparison.OrdinalIgnoreCase)); }
            public bool Contains(string name) { return GetByName(name) != null; }
            /// <summary>
            /// Like GetByName, this gives null for a missing name instead of throwing.
            /// </summary>
            public T this[string name] { get { return GetByName(name); } }
            public IEnumerator<T> GetEnumerator() { return m_items.GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() { return m_items.GetEnumerator(); }
        }
    }

    /// <summary>A report made from a template in its own folder: the report (title, file name), its tables and images.</summary>
    public partial class ReportMetadata : IReportMetadata
    {
        public string FolderPath { get; set; }
        public ReportInfo Report { get; } = new ReportInfo();
        IReportInfo IReportMetadata.Report { get { return Report; } }
        public string SubTitle { get; set; }
        /// <summary>
        /// The ReportMetadata constructor fills this with the template's table info objects, header
        /// tables first.
        /// </summary>
        public IList Tables { get; } = new ArrayList();
        public ImageInfoCollection Images { get; } = new ImageInfoCollection();
        IImageInfos IReportMetadata.Images { get { return Images; } }

        /// <summary>The path of the report file.</summary>
        public string ReportPath { get { return Path.Combine(FolderPath, Report.FileName); } }

        public partial class ReportInfo : IReportInfo
        {
            public string Title { get; set; }
            /// <summary>
            /// With the empty default, ReportPath is the same as FolderPath, because Path.Combine
            /// ignores an empty second part.
            /// </summary>
            public string FileName { get; set; } = "";
            public string TemplateName { get; set; }
        }

        public partial class ImageInfo : IImageInfo
        {
            public string FileName { get; set; }
            public string SuppressCondition { get; set; }
        }

        public partial class ImageInfoCollection : List<IImageInfo>, IImageInfos
        {
            /// <summary>
            /// The new ImageInfo is not added to the collection; the caller must Add it.
            /// </summary>
            public IImageInfo CreateItem() { return new ImageInfo(); }
        }
    }
}
