using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BAInterfaces;
using dalraRa.Common;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.ReportingRuntime
{
    /// <summary>A report format: its number, the name the tools show and the extension of its file.</summary>
    public partial class ExportFormatDescription
    {
        public int num;
        public string DisplayName { get; set; }
        public string Extension { get; set; }
    }

    /// <summary>The report engine's side: writes a report file (.rpt) as a file of the given format.</summary>
    public partial interface IReportRenderer
    {
        void Render(string reportFile, string outputFile, string format);
    }

    /// <summary>
    /// Report folders and reports: a report is made in its own folder from a template; its tables
    /// are dBASE tables there that the tool fills; CreateReport writes the report file (.rpt: the
    /// template's title, variables, text objects and the tables' rows, as XML) and has the report
    /// engine write it in each chosen format.
    /// </summary>
    public static partial class ReportFrameworkUtilities
    {
        private static readonly ExportFormatDescription[] s_formats =
        {
            new ExportFormatDescription { num = 0, DisplayName = "HTML", Extension = ".html" },
            new ExportFormatDescription { num = 1, DisplayName = "XLSX", Extension = ".xlsx" },
            new ExportFormatDescription { num = 2, DisplayName = "TXT", Extension = ".txt" },
        };

        /// <summary>The engine that renders reports: the report engine's library, loaded by name.</summary>
        public const string REPORT_ENGINE_TYPE = "dalraRa.ReportingRuntime.FusionReportBuilder, EngineStubs";

        public static int SUPPORTED_FORMATS_COUNT { get { return s_formats.Length; } }

        public static ExportFormatDescription IndexToFormat(int index)
        {
            return s_formats[index];
        }

        /// <summary>The format of that display name, ignoring case; null when there is none.</summary>
        public static ExportFormatDescription FormatByName(string name)
        {
            return s_formats.FirstOrDefault(f => string.Equals(f.DisplayName, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The user's folder of reports.</summary>
        public static string GetReportFolderPath()
        {
            return Path.GetDirectoryName(GetDefaultReportPathWithReportName("Report"));
        }

        /// <summary>The template's folder among the user's templates, else the one shipped with the program when there is one.</summary>
        public static string GetReportTemplateMetadataDir(string templateName)
        {
            string user = Path.Combine(Utilities.GetReportTemplatesFolderPath(), templateName);
            string shipped = Path.Combine(ReportTemplateMetadata.ShippedTemplatesFolder, templateName);
            return !Directory.Exists(user) && Directory.Exists(shipped) ? shipped : user;
        }

        public static ReportTemplateMetadata FindReportTemplateMetadata(string templateName)
        {
            return ReportTemplateMetadata.Deserialize(GetReportTemplateMetadataDir(templateName));
        }

        /// <summary>
        /// Makes the report folder (outputDir) with the template's tables, empty (replacing tables of
        /// the same names), bound to the template's table infos. The items made are the folder.
        /// </summary>
        public static IReportMetadata CreateReportFolder(ReportTemplateMetadata templateMeta, string outputDir, string reportFileName, string title, out List<object> outputItems)
        {
            string folder = string.IsNullOrEmpty(outputDir) ? GetReportFolderPath() : outputDir;
            Directory.CreateDirectory(folder);

            var report = new ReportMetadata { FolderPath = folder };
            report.Report.FileName = string.IsNullOrEmpty(reportFileName) ? "report.rpt" : Path.GetFileName(reportFileName);
            report.Report.Title = string.IsNullOrEmpty(title) ? templateMeta.Title : title;
            report.Report.TemplateName = templateMeta.TemplateName;
            var workspace = (IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0);
            foreach (var table in templateMeta.AllTables)
            {
                DBUtilities.DeleteDataset((IWorkspace)workspace, table.Name);
                table.ITable = workspace.CreateTable(table.Name, table.CreateFields(), null, null, "");
                report.Tables.Add(table);
            }
            outputItems = new List<object> { folder };
            return report;
        }

        /// <summary>Writes the report file and the report in each format; the items made are their paths.</summary>
        public static void CreateReport(IReportMetadata reportMeta, IReportTemplateMetadata templateMeta, out List<object> outputItems, IEnumerable reportFormats)
        {
            var template = (ReportTemplateMetadata)templateMeta;
            string reportFile = Path.Combine(reportMeta.FolderPath, reportMeta.Report.FileName);
            var root = new XElement("Report",
                new XAttribute("Title", reportMeta.Report.Title ?? ""),
                new XAttribute("Subtitle", reportMeta.SubTitle ?? ""),
                new XAttribute("Template", template.TemplateName ?? ""));
            foreach (var v in template.ReportVariables)
                root.Add(new XElement("Variable", new XAttribute("Name", v.Name), new XAttribute("Text", v.Text ?? "")));
            foreach (var t in template.TextObjects)
                root.Add(new XElement("Variable", new XAttribute("Name", t.Name), new XAttribute("Text", t.Text ?? "")));
            foreach (var table in template.AllTables)
                root.Add(TableElement(table));
            foreach (var image in (IEnumerable<IImageInfo>)reportMeta.Images)
                root.Add(new XElement("Image", new XAttribute("FileName", image.FileName ?? ""), new XAttribute("SuppressCondition", image.SuppressCondition ?? "")));
            foreach (string file in template.StaticImageFiles)
                root.Add(new XElement("Image", new XAttribute("FileName", file), new XAttribute("SuppressCondition", "")));
            root.Save(reportFile);

            outputItems = new List<object> { reportFile };
            foreach (string formatName in reportFormats ?? new string[0])
            {
                var format = FormatByName(formatName);
                if (format == null)
                    throw new ArgumentException("Report format not supported: " + formatName);
                string output = Path.ChangeExtension(reportFile, format.Extension);
                CreateRenderer().Render(reportFile, output, format.DisplayName);
                outputItems.Add(output);
            }
        }

        /// <summary>Writes the report and its formats; the page orientation and style are the renderer's, which writes plain files.</summary>
        public static void CreateReport(IReportMetadata reportMeta, IReportTemplateMetadata templateMeta, bool portrait, out List<object> outputItems, string style, IEnumerable reportFormats)
        {
            CreateReport(reportMeta, templateMeta, out outputItems, reportFormats);
        }

        /// <summary>Writes a report file in the format of that number to the output path (its extension added), or into that folder after the report file's name.</summary>
        public static void ExportReport(string reportFile, string outputPath, int formatNum, IntPtr hWnd)
        {
            var format = s_formats.First(f => f.num == formatNum);
            if (Directory.Exists(outputPath))
                outputPath = Path.Combine(outputPath, Path.GetFileNameWithoutExtension(reportFile));
            if (!outputPath.EndsWith(format.Extension, StringComparison.OrdinalIgnoreCase))
                outputPath += format.Extension;
            CreateRenderer().Render(reportFile, outputPath, format.DisplayName);
        }

        public static void ExportReport(string reportFile, string outputPath, int formatNum, IntPtr hWnd, object options, object exportOptions, object formatOptions, bool showDialog)
        {
            ExportReport(reportFile, outputPath, formatNum, hWnd);
        }

        private static IReportRenderer CreateRenderer()
        {
            return (IReportRenderer)Activator.CreateInstance(Type.GetType(REPORT_ENGINE_TYPE, true));
        }

        private static XElement TableElement(ReportTemplateMetadata.ReportTableInfo table)
        {
            var element = new XElement("Table", new XAttribute("Name", table.Name), new XAttribute("ProgName", table.ProgName ?? ""), new XAttribute("Header", table.IsHeader));
            foreach (var f in table.Fields.Where(f => f.Type != esriFieldType.esriFieldTypeOID))
                element.Add(new XElement("Column", new XAttribute("Name", string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias), new XAttribute("ProgName", f.ProgName ?? "")));
            if (table.ITable == null)
                return element;
            int[] indexes = table.Fields.Where(f => f.Type != esriFieldType.esriFieldTypeOID).Select(f => table.ITable.FindField(f.Name)).ToArray();
            ICursor cursor = table.ITable.Search(null, false);
            for (IRow row = cursor.NextRow(); row != null; row = cursor.NextRow())
                element.Add(new XElement("Row", indexes.Select(i => new XElement("Value", i < 0 ? "" : Convert.ToString(row.get_Value(i), CultureInfo.InvariantCulture)))));
            return element;
        }
    }
}
