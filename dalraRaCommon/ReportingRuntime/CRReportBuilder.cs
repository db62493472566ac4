/*
 * Drives one report through stages that share the template and report fields: Init loads the
 * template metadata from a folder, CreateReportFolder makes the output folder and an empty table
 * for each template table inside it, the caller fills tables got from GetDataTable and adds
 * images, and BuildReport passes the report, template and chosen formats to
 * ReportFrameworkUtilities.CreateReport. Init must run before CreateReportFolder and GetDataTable,
 * and CreateReportFolder before AddImageFile and BuildReport, because each reads fields the
 * earlier call sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using dalraRa.Common;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using Builder = dalraRa.BAInterfaces;

namespace dalraRa.Common
{
    public partial class ReportTemplateMetadata
    {
        public partial class ReportTableInfo : Builder.IReportTableInfo { }
    }
}

namespace dalraRa.ReportingRuntime
{
    /// <summary>
    /// The report builder of the map reports: a template (Init), the report in a folder the tool made
    /// (CreateReportFolder: the template's tables, empty), the tables and images the tool adds, then
    /// BuildReport writes the report file and the report in each chosen format.
    /// </summary>
    public partial class CRReportBuilder : Builder.IReportBuilder, Builder.IReportFormatOptions
    {
        private ReportTemplateMetadata m_template;
        private ReportMetadata m_report;

        public IStringArray ReportFormats { get; set; }

        public Builder.IReportTemplateMetadata ReportTemplateMetadata { get { return m_template; } }
        public Builder.IReportMetadata ReportMetadata { get { return m_report; } }

        public void Init(string templateDir)
        {
            m_template = Common.ReportTemplateMetadata.Deserialize(templateDir);
        }

        public void CreateReportFolder(string folder, string reportFileName, string title)
        {
            Directory.CreateDirectory(folder);
            m_report = new ReportMetadata { FolderPath = folder };
            m_report.Report.FileName = reportFileName;
            m_report.Report.Title = title;
            m_report.Report.TemplateName = m_template.TemplateName;
            // The report folder is opened as a shapefile workspace, so each table created below is
            // stored in that folder, and its ITable is kept on the template's table info, which is
            // how GetDataTable finds it later.
            var workspace = (IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0);
            foreach (var table in m_template.AllTables)
            {
                table.ITable = workspace.CreateTable(table.Name, table.CreateFields(), null, null, "");
                m_report.Tables.Add(table);
            }
        }

        public ITable GetDataTable(string progName)
        {
            // Null when the template has no data table of that prog name; otherwise the ITable
            // that CreateReportFolder set on it.
            var table = m_template.GetDataTableByProgName(progName);
            return table == null ? null : table.ITable;
        }

        public void AddImageFile(string fileName, string key)
        {
            var image = m_report.Images.CreateItem();
            image.FileName = fileName;
            m_report.Images.Add(image);
        }

        public void BuildReport()
        {
            var formats = new List<string>();
            // A null ReportFormats gives an empty format list here rather than an exception.
            for (int i = 0; ReportFormats != null && i < ReportFormats.Count; i++)
                formats.Add(ReportFormats.get_Element(i));
            List<object> items;
            ReportFrameworkUtilities.CreateReport(m_report, m_template, out items, formats);
        }
    }
}
