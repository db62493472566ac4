using System.Collections;
using ESRI.ArcGIS.Geodatabase;

namespace BAInterfaces
{
    /// <summary>A field of a report table: its name in the template and its index in the table.</summary>
    public partial interface IReportFieldInfo
    {
        string ProgName { get; }
        string Name { get; }
        int FieldIndex { get; }
    }

    /// <summary>A table of a report (header or data), bound to the table of the report folder.</summary>
    public partial interface IReportTableInfo
    {
        string ProgName { get; }
        string Name { get; }
        ITable ITable { get; }
        IReportFieldInfo GetFieldByProgName(string progName);
    }

    public partial interface IReportVariableInfo
    {
        string Name { get; }
        string Text { get; set; }
    }

    public partial interface ITextObjectInfo
    {
        string Name { get; }
        string Text { get; set; }
    }

    /// <summary>A report template: its folder, tables, variables and text objects.</summary>
    public partial interface IReportTemplateMetadata
    {
        string FolderPath { get; }
        string TemplateName { get; }
        string Title { get; }
    }

    /// <summary>A report made from a template: its folder, report file and tables.</summary>
    public partial interface IReportMetadata
    {
        string FolderPath { get; }
        /// <summary>The report file (.rpt).</summary>
        string Report { get; }
        string Title { get; set; }
        string SubTitle { get; set; }
        IList Tables { get; }
    }
}
