// The product's report editor over the template model of ReportTemplateEx.cs: a report template is a folder holding
// "template.xml" (<ReportTemplate Title="" ScriptLanguage="" Hierarchy=""> with <Metadata Keywords=""/>, data collection
// calculators <Calculator Type="DataCollections" Name=""> of <Field Name="" Alias="" MapTo=""/> and <ScriptField Name=""
// Script=""/>, and <Section Type=""><Table Name=""><Cell Id="" Text="" Field=""/></Table></Section> elements). The editor
// opens a template into a working copy, merges sections of one template into another (with the calculator fields they
// show), checks a template's fields against the variables of the data engine and shares a template to the portal's
// local content folder (an item of type "Report Template").
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using dalraRa.Common;
using dalraRa.ReportingCoreBase;
using dalraRa.Reports.ReportTemplates.PortalReports;

namespace dalraRa.ReportTemplates
{
    /// <summary>The languages of a report template's scripts.</summary>
    public enum ScriptLanguage
    {
        LangCSharp,
        LangVBNet,
        LangPython,
    }

    /// <summary>The calculators of a template, by name.</summary>
    public partial class CalculatorCollection : IEnumerable<object>
    {
        private readonly List<KeyValuePair<string, object>> m_items = new List<KeyValuePair<string, object>>();

        public object this[string name]
        {
            get { return m_items.First(i => i.Key == name).Value; }
            set { m_items.RemoveAll(i => i.Key == name); m_items.Add(new KeyValuePair<string, object>(name, value)); }
        }

        public IEnumerator<object> GetEnumerator() { return m_items.Select(i => i.Value).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>A data collections calculator of a template: the variables it calculates, by field.</summary>
    public partial class DataCollectionsMeta
    {
        public string Name { get; set; }
        public List<FieldMeta> Fields { get; } = new List<FieldMeta>();
    }

    public partial class ReportTemplateExMeta
    {
        public DataCollectionMetadata Metadata { get; set; } = new DataCollectionMetadata();

        /// <summary>The language of the template's scripts (a ScriptLanguage name).</summary>
        public string ScriptLanguage { get; set; }
    }

    public partial class ReportTemplateEx
    {
        public const string FileName = "template.xml";

        /// <summary>The fields of the calculators a section shows.</summary>
        public static IEnumerable<string> FieldsShown(Section section)
        {
            return section.Table == null ? Enumerable.Empty<string>()
                : section.Table.Where(c => c.Content is FieldObject).Select(c => ((FieldObject)c.Content).Field.Field);
        }

        public void Load(FileContainer container)
        {
            var root = XDocument.Load(Path.Combine(container.Folder, FileName)).Root;
            Meta.Title = (string)root.Attribute("Title");
            Meta.ScriptLanguage = (string)root.Attribute("ScriptLanguage");
            var md = root.Element("Metadata");
            Meta.Metadata = new DataCollectionMetadata { Keywords = md == null ? null : (string)md.Attribute("Keywords") };
            foreach (var c in root.Elements("Calculator").Where(c => (string)c.Attribute("Type") == "DataCollections"))
            {
                var calc = new DataCollectionsMeta { Name = (string)c.Attribute("Name") };
                foreach (var f in c.Elements())
                {
                    var field = f.Name == "ScriptField" ? new ScriptField { Script = (string)f.Attribute("Script") } : new FieldMeta();
                    field.Name = (string)f.Attribute("Name");
                    field.Alias = (string)f.Attribute("Alias") ?? field.Name;
                    field.MapTo = (string)f.Attribute("MapTo") ?? field.Name;
                    calc.Fields.Add(field);
                }
                Meta.Calculators[calc.Name ?? ""] = calc;
            }
            Sections.Clear();
            foreach (var s in root.Elements("Section"))
            {
                SectionType type;
                if (!Enum.TryParse((string)s.Attribute("Type"), out type)) throw new FormatException("Unknown section type " + (string)s.Attribute("Type"));
                var section = new Section { Type = type };
                var t = s.Element("Table");
                if (t != null)
                {
                    section.Table = new Table { Name = (string)t.Attribute("Name") };
                    foreach (var c in t.Elements("Cell"))
                        section.Table.Cells.Add(new TableCell
                        {
                            Id = (string)c.Attribute("Id"),
                            ColumnHeader = (string)c.Attribute("ColumnHeader"),
                            Content = c.Attribute("Field") != null ? new FieldObject(new FieldReference((string)c.Attribute("Calculator") ?? "", (string)c.Attribute("Field")))
                                : c.Attribute("Text") != null ? new TextObject { Text = (string)c.Attribute("Text") } : (ReportObject)null,
                        });
                }
                Sections.Add(section);
            }
        }

        public void Save(FileContainer container)
        {
            Func<TableCell, XElement> cell = c => new XElement("Cell", new XAttribute("Id", c.Id ?? ""),
                c.ColumnHeader == null ? null : new XAttribute("ColumnHeader", c.ColumnHeader),
                c.Content is TextObject ? new XAttribute("Text", ((TextObject)c.Content).Text ?? "") : null,
                c.Content is FieldObject ? new XAttribute("Field", ((FieldObject)c.Content).Field.Field) : null,
                c.Content is FieldObject ? new XAttribute("Calculator", ((FieldObject)c.Content).Field.Calculator ?? "") : null);
            new XDocument(new XElement("ReportTemplate", new XAttribute("Title", Meta.Title ?? ""), new XAttribute("ScriptLanguage", Meta.ScriptLanguage ?? ""),
                new XElement("Metadata", new XAttribute("Keywords", Meta.Metadata.Keywords ?? "")),
                Meta.Calculators.OfType<DataCollectionsMeta>().Select(c => new XElement("Calculator", new XAttribute("Type", "DataCollections"), new XAttribute("Name", c.Name ?? ""),
                    c.Fields.Select(f => new XElement(f is ScriptField ? "ScriptField" : "Field", new XAttribute("Name", f.Name), new XAttribute("Alias", f.Alias ?? f.Name),
                        f is ScriptField ? new XAttribute("Script", ((ScriptField)f).Script ?? "") : new XAttribute("MapTo", f.MapTo ?? f.Name))))),
                Sections.Select(s => new XElement("Section", new XAttribute("Type", s.Type.ToString()),
                    s.Table == null ? null : new XElement("Table", new XAttribute("Name", s.Table.Name ?? ""), s.Table.Select(cell))))))
                .Save(Path.Combine(container.Folder, FileName));
        }
    }

    /// <summary>Merging sections of one template into another.</summary>
    public static partial class MergeHelper
    {
        public partial class TemplateMerge
        {
            internal ReportTemplateEx Source, Target;
            internal Section[] Sections;
            internal int Position;

            /// <summary>
            /// Puts copies of the sections into the target at the position (after its last section when it has fewer),
            /// and the calculator fields they show into the target's calculator of the same name.
            /// </summary>
            public void DoMerge()
            {
                var at = Math.Min(Position, Target.Sections.Count);
                Target.Sections.InsertRange(at, Sections.Select(s => new Section
                {
                    Type = s.Type,
                    Table = s.Table == null ? null : new Table { Name = s.Table.Name },
                }));
                for (int i = 0; i < Sections.Length; i++)
                    if (Sections[i].Table != null) Target.Sections[at + i].Table.Cells.AddRange(Sections[i].Table.Cells);
                var shown = new HashSet<string>(Sections.SelectMany(ReportTemplateEx.FieldsShown), StringComparer.OrdinalIgnoreCase);
                foreach (var calc in Source.Meta.Calculators.OfType<DataCollectionsMeta>())
                {
                    var fields = calc.Fields.Where(f => shown.Contains(f.Name)).ToList();
                    if (fields.Count == 0) continue;
                    var target = Target.Meta.Calculators.OfType<DataCollectionsMeta>().FirstOrDefault(c => c.Name == calc.Name);
                    if (target == null) Target.Meta.Calculators[calc.Name ?? ""] = target = new DataCollectionsMeta { Name = calc.Name };
                    target.Fields.AddRange(fields.Where(f => !target.Fields.Any(t => string.Equals(t.Name, f.Name, StringComparison.OrdinalIgnoreCase))));
                }
            }
        }

        /// <summary>The merge of the sections into the target at the position, or null when the source does not pass the check.</summary>
        public static TemplateMerge Merge(ReportTemplateEx source, Section[] sections, ReportTemplateEx target, int position,
            Func<ReportTemplateEx, bool> validate, ReportEditorConnection connection)
        {
            if (!validate(source)) return null;
            return new TemplateMerge { Source = source, Target = target, Sections = sections, Position = position };
        }
    }

    /// <summary>Checks a template's calculators against the variables of the data.</summary>
    public partial class ReportTemplateValidator
    {
        public enum ValidationResultCode
        {
            Ok,
            CalculatorIsBroken,
            Failed,
        }

        public partial class ProblemScript
        {
            public ScriptField Script { get; set; }
            public List<string> MissingFields { get; } = new List<string>();
        }

        public partial class CalcResult
        {
            public DataCollectionsMeta Calculator { get; set; }
            public List<FieldMeta> MissingFields { get; } = new List<FieldMeta>();
            public List<ProblemScript> ProblemScripts { get; } = new List<ProblemScript>();
        }

        public partial class Result
        {
            public ValidationResultCode ValidatonResult { get; set; }
            public List<CalcResult> CalcResults { get; } = new List<CalcResult>();
        }

        /// <summary>
        /// Failed when the template has no data collections calculator; CalculatorIsBroken when a field maps to no
        /// variable of the data or a script uses a name that is no field of its calculator.
        /// </summary>
        public Result Validate(ReportTemplateEx template, ReportEditorConnection connection)
        {
            var result = new Result();
            var calcs = template.Meta.Calculators.OfType<DataCollectionsMeta>().ToList();
            if (calcs.Count == 0) { result.ValidatonResult = ValidationResultCode.Failed; return result; }
            var variables = new HashSet<string>(connection.Variables, StringComparer.OrdinalIgnoreCase);
            foreach (var calc in calcs)
            {
                var r = new CalcResult { Calculator = calc };
                r.MissingFields.AddRange(calc.Fields.Where(f => !(f is ScriptField) && !variables.Contains(f.MapTo)));
                var names = new HashSet<string>(calc.Fields.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
                foreach (var script in calc.Fields.OfType<ScriptField>())
                {
                    var missing = Regex.Matches(script.Script ?? "", @"[A-Za-z_][A-Za-z0-9_]*").Cast<Match>().Select(m => m.Value)
                        .Where(n => !names.Contains(n)).Distinct().ToList();
                    if (missing.Count > 0) { var p = new ProblemScript { Script = script }; p.MissingFields.AddRange(missing); r.ProblemScripts.Add(p); }
                }
                result.CalcResults.Add(r);
            }
            result.ValidatonResult = result.CalcResults.Any(r => r.MissingFields.Count > 0 || r.ProblemScripts.Count > 0)
                ? ValidationResultCode.CalculatorIsBroken : ValidationResultCode.Ok;
            return result;
        }
    }

    public partial class ReportEditorConnection
    {
        public enum ReportEditorMode
        {
            User,
            Admin,
        }

        private TempDirectory m_work;

        public ReportEditorMode Mode { get; set; }

        /// <summary>The variables of the data the templates' calculators map to: the data engine's.</summary>
        public IEnumerable<string> Variables { get { return BDSLib.BDSData.Variables.Select(v => v.Name); } }

        internal string NewWorkFolder()
        {
            if (m_work == null) m_work = new TempDirectory();
            return Directory.CreateDirectory(Path.Combine(m_work.Path, Guid.NewGuid().ToString("N"))).FullName;
        }

        public RepositoryService GetRepositoryService() { return new RepositoryService(this); }

        public SharingService.SharingService GetSharingService() { return new SharingService.SharingService(); }

        /// <summary>Ends the connection: its working copies are deleted.</summary>
        public void Shutdown(bool wait) { if (m_work != null) m_work.Dispose(); }
    }
}

namespace dalraRa.Reports.ReportTemplates.PortalReports
{
    public partial interface IReportEditorConnectionFactory
    {
        dalraRa.ReportTemplates.ReportEditorConnection CreateConnection(dalraRa.ReportTemplates.ReportEditorConnection.ReportEditorMode mode);
    }

    [Guid("60B909C1-618E-4C6F-A06A-532E11FC11D9")]
    public partial class ReportEditorConnectionFactory : IReportEditorConnectionFactory
    {
        public dalraRa.ReportTemplates.ReportEditorConnection CreateConnection(dalraRa.ReportTemplates.ReportEditorConnection.ReportEditorMode mode)
        {
            return new dalraRa.ReportTemplates.ReportEditorConnection { Mode = mode };
        }
    }

    /// <summary>An opened template's working copy.</summary>
    public partial class FileContainer
    {
        public string Folder { get; internal set; }
    }

    /// <summary>A template of the repository; each opening makes a new working copy of its saved state.</summary>
    public partial class FileContainerHandle
    {
        internal string Source;
        internal dalraRa.ReportTemplates.ReportEditorConnection Connection;

        /// <summary>The working copy opened last, which sharing publishes.</summary>
        public FileContainer Container { get; private set; }

        public Task<FileContainer> Open()
        {
            return Task.Run(() =>
            {
                var folder = Connection.NewWorkFolder();
                foreach (var file in Directory.GetFiles(Source))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                return Container = new FileContainer { Folder = folder };
            });
        }
    }

    /// <summary>The templates the editor opens: the portal's standard templates by ID, and new blank templates.</summary>
    public partial class RepositoryService
    {
        private readonly dalraRa.ReportTemplates.ReportEditorConnection m_connection;
        private readonly string m_dataFolder;

        internal RepositoryService(dalraRa.ReportTemplates.ReportEditorConnection connection)
        {
            m_connection = connection;
            m_dataFolder = BDSLib.BDSData.Folder;
        }

        /// <summary>
        /// The folder of the portal's standard templates: "ReportTemplates" in the data engine's folder (read by the
        /// caller's thread: the settings are not read from several threads at once).
        /// </summary>
        public static string StandardTemplatesFolder(string dataFolder)
        {
            if (dataFolder == null) throw new InvalidOperationException("The online data has no report templates");
            return Path.Combine(dataFolder, "ReportTemplates");
        }

        public Task<FileContainerHandle> OpenTemplate(string id)
        {
            return Task.Run(() =>
            {
                var folder = Path.Combine(StandardTemplatesFolder(m_dataFolder), id);
                if (!File.Exists(Path.Combine(folder, dalraRa.ReportTemplates.ReportTemplateEx.FileName))) throw new FileNotFoundException("No report template " + id);
                return new FileContainerHandle { Source = folder, Connection = m_connection };
            });
        }

        public Task<FileContainerHandle> OpenBlankTemplate()
        {
            return Task.Run(() =>
            {
                var folder = m_connection.NewWorkFolder();
                new XDocument(new XElement("ReportTemplate", new XAttribute("Title", ""), new XElement("Metadata", new XAttribute("Keywords", ""))))
                    .Save(Path.Combine(folder, dalraRa.ReportTemplates.ReportTemplateEx.FileName));
                return new FileContainerHandle { Source = folder, Connection = m_connection };
            });
        }
    }
}

namespace dalraRa.ReportTemplates.SharingService
{
    /// <summary>With whom a template is shared; by default with no one but its owner.</summary>
    public partial struct ShareParameters
    {
        public bool IsPublic { get; set; }
        public bool IsOrg { get; set; }
        public string[] Groups { get; set; }
    }

    /// <summary>Shares templates to the portal's content folder: an item of type "Report Template" holding the template's files.</summary>
    public partial class SharingService
    {
        /// <summary>Shares what the handle's working copy holds as a new item of that title; the item's ID is the result.</summary>
        public Task<string> ShareTemplateAsync(FileContainerHandle handle, string name, ShareParameters share)
        {
            var content = DataCollectionHelper.PortalContentFolder;
            return Task.Run(() =>
            {
                if (handle.Container == null) throw new InvalidOperationException("The template is not open");
                var itemID = Guid.NewGuid().ToString("N");
                var folder = Directory.CreateDirectory(Path.Combine(content, itemID)).FullName;
                foreach (var file in Directory.GetFiles(handle.Container.Folder))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                var keywords = (string)XDocument.Load(Path.Combine(folder, dalraRa.ReportTemplates.ReportTemplateEx.FileName)).Root.Element("Metadata").Attribute("Keywords");
                File.WriteAllLines(Path.Combine(content, itemID + ".item"), new[]
                {
                    "title=" + name, "type=Report Template", "typeKeywords=" + keywords,
                    "groups=" + string.Join(",", share.Groups ?? new string[0]),
                    "access=" + (share.IsPublic ? "public" : share.IsOrg ? "org" : "private"),
                });
                return itemID;
            });
        }
    }
}
