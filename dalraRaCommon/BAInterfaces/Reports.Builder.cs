using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.BAInterfaces
{
    /// <summary>The map frame of a report template: its name and size (twips).</summary>
    public partial interface IMapInfo
    {
        string Name { get; }
        int Width { get; }
        int Height { get; }
    }

    public partial interface ITemplateInfo
    {
        string FileName { get; }
    }

    public partial interface IReportTableInfo : global::BAInterfaces.IReportTableInfo { }

    /// <summary>A report template as a report builder reads it, with its map frame.</summary>
    public partial interface IReportTemplateMetadata : global::BAInterfaces.IReportTemplateMetadata
    {
        IMapInfo MapInfo { get; }
        ITemplateInfo TemplateInfo { get; }
        IReportTableInfo GetDataTableByProgName(string progName);
    }

    public partial interface IImageInfo : global::BAInterfaces.IImageInfo { }

    public partial interface IImageInfos : global::BAInterfaces.IImageInfos
    {
        new IImageInfo CreateItem();
    }

    public partial interface IReportMetadata : global::BAInterfaces.IReportMetadata
    {
        new IImageInfos Images { get; }
    }

    /// <summary>Makes a report from a template in a report folder: Init, CreateReportFolder, fill the tables, BuildReport.</summary>
    public partial interface IReportBuilder
    {
        void Init(string templateDir);
        IReportTemplateMetadata ReportTemplateMetadata { get; }
        IReportMetadata ReportMetadata { get; }
        void CreateReportFolder(string folder, string reportFileName, string title);
        ITable GetDataTable(string progName);
        void AddImageFile(string fileName, string key);
        void BuildReport();
    }

    public partial interface IReportFormatOptions
    {
        IStringArray ReportFormats { get; set; }
    }
}
