using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.BAInterfaces
{
    public partial interface IReportTableInfo : global::BAInterfaces.IReportTableInfo { }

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
