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

    /// <summary>The report of a report folder: its title and the name of its report file (.rpt).</summary>
    public partial interface IReportInfo
    {
        string Title { get; set; }
        string FileName { get; set; }
        string TemplateName { get; set; }
    }

    /// <summary>An image of a report: its file in the report folder, and when the report hides it.</summary>
    public partial interface IImageInfo
    {
        string FileName { get; set; }
        string SuppressCondition { get; set; }
    }

    public partial interface IImageInfos
    {
        IImageInfo CreateItem();
        void Add(IImageInfo image);
        int Count { get; }
    }

    /// <summary>A report made from a template: its folder, report, tables and images.</summary>
    public partial interface IReportMetadata
    {
        string FolderPath { get; set; }
        IReportInfo Report { get; }
        string SubTitle { get; set; }
        IList Tables { get; }
        IImageInfos Images { get; }
    }
}
