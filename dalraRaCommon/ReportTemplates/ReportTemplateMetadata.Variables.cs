using System.Collections.Generic;
using dalraRa.Common;

namespace BAInterfaces
{
    /// <summary>The report variables of a template, found by name.</summary>
    public partial interface IReportVariableInfos
    {
        /// <summary>The variable, null when the template has none of that name.</summary>
        IReportVariableInfo GetByName(string name);
    }

    public partial interface IReportTemplateMetadata
    {
        IReportVariableInfos ReportVariableInfos { get; }
    }
}

namespace dalraRa.Common
{
    public partial class ReportTemplateMetadata
    {
        public global::BAInterfaces.IReportVariableInfos ReportVariableInfos { get { return ReportVariables; } }

        public partial class NamedCollection<T> : global::BAInterfaces.IReportVariableInfos
        {
            global::BAInterfaces.IReportVariableInfo global::BAInterfaces.IReportVariableInfos.GetByName(string name)
            {
                return GetByName(name) as global::BAInterfaces.IReportVariableInfo;
            }
        }
    }
}
