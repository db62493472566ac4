using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using dalraRa.Common;
using dalraRa.ReportingCoreBase;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.ReportingRuntime
{
    /// <summary>A report format as the tools offer it: the name shown and the code (its type) a tool passes on.</summary>
    public partial class FormatDescription
    {
        public string DisplayName { get; set; }
        public string HtmlExtType { get; set; }
    }

    /// <summary>The formats the report builder writes, and those chosen when a tool starts.</summary>
    public static partial class ReportFormatDescriptions
    {
        public static IEnumerable<FormatDescription> SupportedFormats
        {
            get
            {
                for (int i = 0; i < ReportFrameworkUtilities.SUPPORTED_FORMATS_COUNT; i++)
                {
                    var format = ReportFrameworkUtilities.IndexToFormat(i);
                    yield return new FormatDescription { DisplayName = format.DisplayName, HtmlExtType = format.DisplayName };
                }
            }
        }

        public static IEnumerable<string> DefaultReportFormats
        {
            get { yield return BaseReportsGPFunction.DEFAULT_REPORT_FORMAT; }
        }
    }

    /// <summary>A template and the data source that fills it, for the report builder.</summary>
    public partial class ReportInput
    {
        public string TemplatePath { get; private set; }
        public DesktopReportDataSource DataSource { get; private set; }

        public void Initialize(string templatePath, DesktopReportDataSource dataSource)
        {
            TemplatePath = templatePath;
            DataSource = dataSource;
        }
    }

    /// <summary>
    /// The data of a report made from a template: its tables (dBASE tables in the report folder,
    /// by the template's table names), its variables, title and subtitles.
    /// </summary>
    public partial class DesktopReportDataSource
    {
        private DesktopReportDataSource(ReportTemplateMetadata template)
        {
            Template = template;
            Variables = new VariableValues(template);
        }

        public ReportTemplateMetadata Template { get; private set; }
        public string Location { get; private set; }
        public Dictionary<string, ReportDataTable> Tables { get; } = new Dictionary<string, ReportDataTable>();
        public VariableValues Variables { get; private set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Subtitle2 { get; set; }

        public static DesktopReportDataSource FromReportTemplateMetadata(ReportTemplateMetadata metadata)
        {
            return new DesktopReportDataSource(metadata);
        }

        /// <summary>Makes the template's tables, empty, in the report folder.</summary>
        public void SetLocation(string folder)
        {
            Directory.CreateDirectory(folder);
            Location = folder;
            Tables.Clear();
            var workspace = (IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0);
            foreach (var table in Template.AllTables)
            {
                DBUtilities.DeleteDataset((IWorkspace)workspace, table.Name);
                table.ITable = workspace.CreateTable(table.Name, table.CreateFields(), null, null, "");
                Tables[table.ProgName ?? table.Name] = new ReportDataTable(table);
            }
        }

        /// <summary>Keeps the subtitles with the template's variables; the rows are stored already.</summary>
        public void Save()
        {
            if (!string.IsNullOrEmpty(Subtitle2))
                Variables["Subtitle2"] = Subtitle2;
        }

        /// <summary>The template's report variables by name; a name the template lacks is added.</summary>
        public partial class VariableValues
        {
            private readonly ReportTemplateMetadata m_template;
            internal VariableValues(ReportTemplateMetadata template) { m_template = template; }

            public string this[string name]
            {
                get { var v = m_template.ReportVariables[name]; return v == null ? null : v.Text; }
                set
                {
                    var v = m_template.ReportVariables[name];
                    if (v == null) m_template.ReportVariables.Add(v = new ReportTemplateMetadata.ReportVariableInfo { Name = name });
                    v.Text = value;
                }
            }
        }
    }

    /// <summary>Builds each template's report file in its folder and writes it as each output.</summary>
    public partial class ReportBuilder
    {
        public List<ReportInput> Templates { get; } = new List<ReportInput>();
        public List<dalraRa.ReportTemplates.FileOutput> Outputs { get; } = new List<dalraRa.ReportTemplates.FileOutput>();
        public string ReportStyle { get; set; }

        public void Run()
        {
            foreach (var input in Templates)
            {
                var dataSource = input.DataSource;
                var report = new ReportMetadata { FolderPath = dataSource.Location, SubTitle = dataSource.Subtitle };
                report.Report.FileName = dataSource.Template.TemplateInfo.FileName;
                report.Report.Title = string.IsNullOrEmpty(dataSource.Title) ? dataSource.Template.Title : dataSource.Title;
                report.Report.TemplateName = dataSource.Template.TemplateName;
                List<object> items;
                ReportFrameworkUtilities.CreateReport(report, dataSource.Template, out items, new string[0]);
                foreach (var output in Outputs)
                    ReportFrameworkUtilities.ExportReport(report.ReportPath, output.Path, output.Format.num, IntPtr.Zero);
            }
        }
    }
}

namespace dalraRa.ReportTemplates
{
    /// <summary>A report file to write: its path in the report folder (named after the folder) and format.</summary>
    public partial class FileOutput
    {
        public string Path { get; private set; }
        public ReportingRuntime.ExportFormatDescription Format { get; private set; }

        public static FileOutput Create(string folder, string format, string style)
        {
            var description = ReportingRuntime.ReportFrameworkUtilities.FormatByName(format);
            if (description == null)
                throw new ArgumentException("Report format not supported: " + format);
            string name = System.IO.Path.GetFileName(folder.TrimEnd('/', '\\'));
            return new FileOutput { Format = description, Path = System.IO.Path.Combine(folder, name + description.Extension) };
        }
    }
}

namespace dalraRa.ReportingCoreBase
{
    public partial class ReportDataColumn
    {
        public string Name { get; set; }
        public esriFieldType Type { get; set; }
    }

    /// <summary>A table of a report's data source: its columns are the template's fields; a stored row is written to the table.</summary>
    public partial class ReportDataTable
    {
        private readonly ReportTemplateMetadata.ReportTableInfo m_info;

        public ReportDataTable(ReportTemplateMetadata.ReportTableInfo info)
        {
            m_info = info;
            Columns = info.Fields.Where(f => f.Type != esriFieldType.esriFieldTypeOID).Select(f => new ReportDataColumn { Name = f.Name, Type = f.Type }).ToList();
        }

        public string Name { get { return m_info.Name; } }
        public List<ReportDataColumn> Columns { get; private set; }
        public ITable Table { get { return m_info.ITable; } }

        public ReportDataRow NewRow() { return new ReportDataRow(this); }
    }

    public partial class ReportDataRow
    {
        private readonly ReportDataTable m_table;
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ReportDataRow(ReportDataTable table) { m_table = table; }

        public void SetValue(string column, object value) { m_values[column] = value; }

        /// <summary>Writes the row; a value is converted to its column's type (numbers from text as written in any culture's decimal mark).</summary>
        public void Store()
        {
            IRow row = m_table.Table.CreateRow();
            foreach (var pair in m_values)
            {
                int index = row.Fields.FindField(pair.Key);
                var column = m_table.Columns.FirstOrDefault(c => string.Equals(c.Name, pair.Key, StringComparison.OrdinalIgnoreCase));
                if (index < 0 || column == null)
                    continue;
                object value = pair.Value;
                if (value is string text && (column.Type == esriFieldType.esriFieldTypeDouble || column.Type == esriFieldType.esriFieldTypeInteger))
                    value = double.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture);
                row.set_Value(index, value);
            }
            row.Store();
        }
    }
}
