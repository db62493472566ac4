using dalraRa.Common;

namespace dalraRa.BAInterfaces
{
    /// <summary>A report template under the name the files in the dalraRa namespaces reach.</summary>
    public partial interface IReportTemplateMetadata : global::BAInterfaces.IReportTemplateMetadata
    {
    }

    /// <summary>A report under the name the files in the dalraRa namespaces reach.</summary>
    public partial interface IReportMetadata
    {
    }
}

namespace BAInterfaces
{
    public partial interface IReportMetadata : dalraRa.BAInterfaces.IReportMetadata
    {
    }
}

namespace dalraRa.Common
{
    public partial class ReportTemplateMetadata : dalraRa.BAInterfaces.IReportTemplateMetadata
    {
    }
}
