using System;
using System.Collections;
using System.Linq;
using dalraRa.Common;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.ReportingRuntime
{
    /// <summary>
    /// The base of the report tools: its parameter array holds the report formats a tool writes
    /// (the "ReportFormats" parameter, appended after the tool's own parameters), and
    /// ReportFormats gives the chosen ones.
    /// </summary>
    public abstract partial class BaseReportsGPFunction : BaseGPFunction
    {
        public const string REPORT_FORMATS_PARAM = "ReportFormats";
        /// <summary>The format written when none is chosen.</summary>
        public const string DEFAULT_REPORT_FORMAT = "HTML";

        /// <summary>The report parameters of every report tool, in a new array each time.</summary>
        public override IArray ParameterInfo
        {
            get
            {
                IArray parameters = new ArrayClass();
                IGPCodedValueDomain formats = new GPCodedValueDomainClass();
                for (int i = 0; i < ReportFrameworkUtilities.SUPPORTED_FORMATS_COUNT; i++)
                {
                    var format = ReportFrameworkUtilities.IndexToFormat(i);
                    formats.AddStringCode(format.DisplayName, format.DisplayName);
                }
                IGPParameterEdit p = m_paramsSupport.CreateInputMultiValueParam(REPORT_FORMATS_PARAM, RMW.GetStr("IDS_REPORT_FORMATS", this), new GPStringTypeClass());
                p.Value = ((IGPParameter)p).DataType.CreateValue(DEFAULT_REPORT_FORMAT);
                p.Domain = (IGPDomain)formats;
                p.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(p);
                return parameters;
            }
        }

        /// <summary>The chosen report formats (display names), the default one when none is chosen.</summary>
        public string[] ReportFormats
        {
            get
            {
                ArrayList list = m_paramsSupport.Name2Parameter(REPORT_FORMATS_PARAM) == null ? new ArrayList() : m_paramsSupport.GetMultiValuesList(REPORT_FORMATS_PARAM);
                string[] formats = list.Cast<string>().Where(f => !string.IsNullOrEmpty(f)).ToArray();
                return formats.Length > 0 ? formats : new[] { DEFAULT_REPORT_FORMAT };
            }
        }
    }
}
