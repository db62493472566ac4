/*
 * Builds, checks and runs the shared part of the summary report tools. ParameterInfo makes the
 * tool's own parameters from ParamsOrder through CreateParameter, and AddAdditionalParameters
 * appends the style, the reports list and the inherited formats parameter. Validate checks the
 * boundary, the data layer (through the subclass), the templates against those that fit the data
 * layer, and the output folder. InitFunction copies the parameter values into the protected
 * fields, so it must run before ReadReportTemplates, which reads m_reportTemplates. SaveRPTFiles
 * then takes templates and report metadata paired by index, writes them, and fills m_outputItems
 * and m_reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BAInterfaces;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.ReportingRuntime
{
    /// <summary>The parameters a summary report tool can have; ParamsOrder gives a tool's own.</summary>
    public enum BAReportsGPParams
    {
        /// <summary>
        /// Every value has a case in CreateParameter; the six that are not handled by name fall to
        /// its default branch as optional string parameters.
        /// </summary>
        IN_BOUNDARYLAYER,
        IN_ALIGNMENT,
        IN_FILE_NAME_OPTIONS,
        IN_CUSTOM_MAP_TITLE,
        IN_OUTPUT_TYPE,
        IN_USE_AREA,
        IN_BUSINESS_LAYER,
        IN_SELECTION,
        IN_INSERT_MAP,
        IN_DATA_OPTIMIZE,
        IN_PARALLEL,
        IN_OUTPUT_FOLDER,
        IN_REPORT_TEMPLATES,
        IN_UPDATE_REPORTS_ONLY,
    }

    /// <summary>A territory layer aligned to a geography layer.</summary>
    public partial interface IAlignedTerritoryLayer
    {
        ILayer AlignmentLayer { get; }
    }

    /// <summary>
    /// The base of the summary report tools (quick and business reports): the chosen report templates
    /// over the areas of one boundary layer (the boundary), with the values of the data layer (the
    /// tool's DataLayerParameter) summarized in each area, written into a folder in the chosen formats.
    /// Its parameters are those of ParamsOrder (required first), then the report style, the list of the
    /// reports made and the report formats.
    /// </summary>
    public abstract partial class BaseSummReportsGPFunction : BaseReportsGPFunction
    {
        /// <summary>
        /// Validate and InitFunction look the boundary up under this name, not through
        /// BoundaryLayerParameter.
        /// </summary>
        public const string IN_BOUNDARY = "InputFeatureLayer";
        public const string IN_REPORT_TEMPLATES = "ReportTemplates";
        public const string IN_OUTPUT_FOLDER = "OutputFolder";
        public const string IN_OUTPUT_TYPE = "ReportsOutputReportType";
        public const string IN_USE_AREA = "UseAnalysisArea";
        public const string IN_SELECTION = "UseSelectedFeatures";
        public const string IN_INSERT_MAP = "InsertMap";
        /// <summary>
        /// No parameter here is created under this name; InitFunction reads it into
        /// m_AddRptDataToBoundary.
        /// </summary>
        public const string IN_ADD_DATA = "AddReportDataToBoundary";
        public const string IN_REPORT_STYLE = "ReportStyle";
        public const string OUT_REPORTS_LIST = "OutputReportsList";

        /// <summary>
        /// Read from resources once per instance, when the object is constructed.
        /// </summary>
        protected readonly string MSG_CREATE_FIELD_COLL = RMW.GetStr("IDS_MSG_CREATE_FIELD_COLL", typeof(BaseSummReportsGPFunction));
        protected readonly string MSG_CALC_DEMO_VALUES = RMW.GetStr("IDS_MSG_CALC_DEMO_VALUES", typeof(BaseSummReportsGPFunction));
        protected readonly string MSG_CREATE_REPORT_TABLES = RMW.GetStr("IDS_MSG_CREATE_REPORT_TABLES", typeof(BaseSummReportsGPFunction));
        protected readonly string MSG_CREATE_REPORT_IMAGES = RMW.GetStr("IDS_MSG_CREATE_REPORT_IMAGES", typeof(BaseSummReportsGPFunction));

        /// <summary>The boundary: the layer whose areas the reports are made for.</summary>
        protected IBoundaryInfo m_boundary;
        /// <summary>
        /// Set in InitFunction from the IN_ADD_DATA parameter.
        /// </summary>
        protected bool m_AddRptDataToBoundary;
        /// <summary>REPORT_PER_BOUNDARY or SINGLE_REPORT.</summary>
        protected string m_outputType;
        /// <summary>
        /// Set in InitFunction and passed to CheckBoundariesInExtent to limit the boundaries
        /// counted.
        /// </summary>
        protected bool m_useAnalysisExtent;
        /// <summary>The template folders chosen.</summary>
        protected string[] m_reportTemplates = new string[0];
        /// <summary>
        /// The output folder as text, set in InitFunction; empty until then.
        /// </summary>
        protected string m_inReportsFolder = "";
        /// <summary>
        /// Full paths of the report files written by the last SaveRPTFiles call; each call replaces
        /// the array.
        /// </summary>
        protected string[] m_reports = new string[0];
        /// <summary>A territory boundary (none here: no territory layer type is installed).</summary>
        protected IAlignedTerritoryLayer m_atdLayer;
        protected bool m_isTDLayer;
        protected bool isLastDataLayerValidationError;
        /// <summary>Templates already read, by folder.</summary>
        protected readonly Dictionary<string, ReportTemplateMetadata> reportMetadataCache = new Dictionary<string, ReportTemplateMetadata>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The computed rows the builder gives for appending to the boundary.</summary>
        public List<object[]> DataForAppending { get; protected set; }
        /// <summary>The layer given by the trade-area wizard in place of the data layer parameter.</summary>
        public IFeatureClass OutDataFeatureClass { get; set; }

        /// <summary>
        /// Returned as is by CreateParameter, so the subclass sets their name, type and whether
        /// they are required.
        /// </summary>
        protected abstract IGPParameter DataLayerParameter { get; }
        protected abstract IGPParameter BoundaryLayerParameter { get; }
        /// <summary>Checks the data layer; true when it is bad.</summary>
        protected abstract bool ValidateDataLayer(bool updateValues, out IFeatureClass dataFC);
        /// <summary>The names of the templates that fit the data layer.</summary>
        protected abstract string[] GetReportTemplates(IDataset dataLayer);

        /// <summary>The tool's parameters, in this order.</summary>
        protected virtual BAReportsGPParams[] ParamsOrder
        {
            get
            {
                // A new array on each call; a subclass overrides this to change which parameters
                // the tool has and their order.
                return new[]
                {
                    BAReportsGPParams.IN_BOUNDARYLAYER, BAReportsGPParams.IN_BUSINESS_LAYER, BAReportsGPParams.IN_REPORT_TEMPLATES,
                    BAReportsGPParams.IN_OUTPUT_FOLDER, BAReportsGPParams.IN_OUTPUT_TYPE, BAReportsGPParams.IN_USE_AREA,
                    BAReportsGPParams.IN_SELECTION, BAReportsGPParams.IN_INSERT_MAP,
                };
            }
        }

        /// <summary>The parameters of ParamsOrder (AddAdditionalParameters adds the others).</summary>
        public override IArray ParameterInfo
        {
            get
            {
                // Replaces the base list, so the formats parameter appears only when
                // AddAdditionalParameters adds it.
                IArray parameters = new ArrayClass();
                foreach (BAReportsGPParams p in ParamsOrder)
                {
                    IGPParameter param = CreateParameter(p);
                    // Only the two layer parameters supplied by the subclass can come back null; a
                    // null one is left out of the list.
                    if (param != null) parameters.Add(param);
                }
                return parameters;
            }
        }

        /// <summary>
        /// Creates one parameter; every case except the two layer parameters ends up optional.
        /// </summary>
        private IGPParameter CreateParameter(BAReportsGPParams p)
        {
            IGPParameterEdit param;
            switch (p)
            {
                // Returned before the optional setting at the end, so the subclass's own parameter
                // type is kept.
                case BAReportsGPParams.IN_BOUNDARYLAYER: return BoundaryLayerParameter;
                case BAReportsGPParams.IN_BUSINESS_LAYER: return DataLayerParameter;
                case BAReportsGPParams.IN_REPORT_TEMPLATES:
                    // Created without a default; although made optional below, ValidateTemplates
                    // still reports it as missing when empty.
                    return (IGPParameter)m_paramsSupport.CreateInputMultiValueParam(IN_REPORT_TEMPLATES, RMW.GetStr("IDS_CREATE", this), new GPStringTypeClass());
                case BAReportsGPParams.IN_OUTPUT_FOLDER:
                    // Defaults to the report folder path, the same path Validate gives when
                    // testing the folder.
                    return (IGPParameter)m_paramsSupport.CreateInputParam(IN_OUTPUT_FOLDER, RMW.GetStr("IDS_OUTPUT", this), new DEFolderTypeClass(), ReportFrameworkUtilities.GetReportFolderPath());
                case BAReportsGPParams.IN_OUTPUT_TYPE:
                    IGPCodedValueDomain types = new GPCodedValueDomainClass();
                    types.AddStringCode("REPORT_PER_BOUNDARY", "REPORT_PER_BOUNDARY");
                    types.AddStringCode("SINGLE_REPORT", "SINGLE_REPORT");
                    // REPORT_PER_BOUNDARY is the default, and InitFunction falls back to it when
                    // the value is null.
                    param = m_paramsSupport.CreateInputStringParam(IN_OUTPUT_TYPE, RMW.GetStr("IDS_STITCH", this), (IGPDomain)types, "REPORT_PER_BOUNDARY");
                    break;
                case BAReportsGPParams.IN_USE_AREA:
                    param = m_paramsSupport.CreateInputBoolParam(IN_USE_AREA, RMW.GetStr("IDS_USE_ANALYSIS_EXTENT", this), false);
                    break;
                case BAReportsGPParams.IN_SELECTION:
                    param = m_paramsSupport.CreateInputBoolParam(IN_SELECTION, RMW.GetStr("IDS_USE_SELECTED_FEATURES", this), false);
                    break;
                case BAReportsGPParams.IN_INSERT_MAP:
                    param = m_paramsSupport.CreateInputBoolParam(IN_INSERT_MAP, RMW.GetStr("IDS_INSERT_MAP", this), false);
                    break;
                default:
                    // Options of the desktop's report dialog (file names, map title, territory
                    // alignment, data optimizing, parallel server, updating reports): kept as given.
                    string name = p == BAReportsGPParams.IN_ALIGNMENT ? "AlignmentLayer" : p == BAReportsGPParams.IN_FILE_NAME_OPTIONS ? "ReportNameOptions"
                        : p == BAReportsGPParams.IN_CUSTOM_MAP_TITLE ? "CustomMapTitle" : p == BAReportsGPParams.IN_DATA_OPTIMIZE ? "DataOptimize"
                        : p == BAReportsGPParams.IN_PARALLEL ? "ParallelGPServer" : "UpdateReportsOnly";
                    // The label's resource key is built from the name, e.g. "ParallelGPServer"
                    // gives "IDS_PARALLELGPSERVER".
                    param = m_paramsSupport.CreateInputStringParam(name, RMW.GetStr("IDS_" + name.ToUpperInvariant(), this), "");
                    break;
            }
            param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
            return (IGPParameter)param;
        }

        /// <summary>The report style, the file listing the reports made and the report formats, after the tool's own parameters.</summary>
        protected void AddAdditionalParameters()
        {
            // The order matters: style, then the reports list, then the formats from
            // BaseReportsGPFunction.
            IGPParameterEdit style = m_paramsSupport.CreateInputStringParam(IN_REPORT_STYLE, RMW.GetStr("IDS_REPORT_STYLE", this), "");
            style.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
            m_paramsSupport.AddParameter(style);
            IGPParameterEdit list = m_paramsSupport.CreateOutputParam(OUT_REPORTS_LIST, RMW.GetStr("IDS_OUTPUT_REPORTS_LIST", this), new DEFileTypeClass(), "");
            list.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
            m_paramsSupport.AddParameter(list);
            // base.ParameterInfo supplies the ReportFormats parameter; without it, ReportFormats
            // finds nothing by name and returns only the default format.
            m_paramsSupport.AddRangeParameters(base.ParameterInfo);
        }

        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // The base checks run first; the messages collected here are added to the same
            // ParamMessages.
            base.Validate(paramvalues, updateValues, envMgr);
            bool bad = false;
            // An optional boundary may be empty, so it is tested for presence only when the
            // parameter is required.
            if (m_paramsSupport.Name2Parameter(IN_BOUNDARY).ParameterType == esriGPParameterType.esriGPParameterTypeRequired)
                m_paramsSupport.TestRequiredParameter(IN_BOUNDARY, ref bad);
            // The shape is checked only for a boundary that is present; a missing feature class
            // and any non-polygon layer are both marked bad.
            if (!bad && !m_paramsSupport.IsParameterEmpty(IN_BOUNDARY))
            {
                IFeatureClass boundary = m_paramsSupport.DecodeFeatureClass(IN_BOUNDARY);
                if (boundary == null || boundary.ShapeType != esriGeometryType.esriGeometryPolygon)
                    m_paramsSupport.SetBadParameter(IN_BOUNDARY, 80160, m_paramsSupport.GetGPValueAsText(IN_BOUNDARY));
            }
            IFeatureClass dataFC;
            // True means the data layer is bad; dataFC may still be null when it is good.
            bool badData = ValidateDataLayer(updateValues, out dataFC);
            if (dataFC == null && !badData)
                dataFC = OutDataFeatureClass ?? m_paramsSupport.DecodeFeatureClass(DataLayerParameter.Name);
            // Templates are checked even when the data layer is bad or null; then
            // GetReportTemplates gets a null dataset.
            ValidateTemplates(dataFC);
            m_paramsSupport.TestDirectoryParam(IN_OUTPUT_FOLDER, ReportFrameworkUtilities.GetReportFolderPath(), true);
            return m_paramsSupport.ParamMessages;
        }

        /// <summary>Each chosen template must be one that fits the data layer, and chosen once.</summary>
        private void ValidateTemplates(IFeatureClass dataFC)
        {
            bool bad = false;
            // An empty list stops here with the required-parameter message, and no further
            // template checks run.
            m_paramsSupport.TestRequiredParameter(IN_REPORT_TEMPLATES, ref bad);
            if (bad) return;
            // A null result counts as no template fitting, so any chosen name fails at the next
            // test.
            var available = GetReportTemplates(dataFC as IDataset) ?? new string[0];
            var chosen = new List<string>();
            // Only the first bad name is reported, because each failure returns at once.
            foreach (string name in m_paramsSupport.GetMultiValuesList(IN_REPORT_TEMPLATES))
            {
                // Fit is tested without regard to case; the duplicate test below compares names
                // exactly.
                if (!available.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    m_paramsSupport.SetBadParameter(IN_REPORT_TEMPLATES, 80164, name);
                    return;
                }
                if (chosen.Contains(name))
                {
                    m_paramsSupport.SetBadParameter(IN_REPORT_TEMPLATES, 80024, name);
                    return;
                }
                chosen.Add(name);
            }
        }

        /// <summary>The boundary (its ID, store and description fields from its metadata), the options and the templates chosen.</summary>
        protected override bool InitFunction(IGPMessages messages)
        {
            // The base setup runs first, and its failure stops the whole setup.
            if (!base.InitFunction(messages))
                return false;
            IFeatureLayer layer = null;
            IFeatureClass fc = null;
            IQueryFilter filter;
            IGPFieldInfo fieldInfo;
            // With no boundary, layer and fc stay null, and every field lookup below gives null.
            bool noBoundary = m_paramsSupport.IsParameterEmpty(IN_BOUNDARY);
            if (!noBoundary)
                m_paramsSupport.DecodeFeatureLayerWithMapping(m_paramsSupport.UnpackGPValue(IN_BOUNDARY), out layer, out fc, out filter, out fieldInfo);
            var meta = new MetadataValues(fc);
            // Each field is the first candidate the class has. For example, if meta.AreaIDField is
            // null, meta.IDField names a missing field and AREA_ID exists, AreaIDField becomes
            // "AREA_ID". Summaries cover only the features.
            m_boundary = new BoundaryInfo
            {
                Layer = layer,
                FeatureClass = fc,
                AreaIDField = FieldOrNull(fc, meta.AreaIDField, meta.IDField, "AREA_ID"),
                StoreIDField = FieldOrNull(fc, meta.StoreIDField, "STORE_ID"),
                RingIDField = FieldOrNull(fc, meta.RingDefField, "RING"),
                StoreNameField = FieldOrNull(fc, meta.NameField, "STORE_NAME", "NAME"),
                AreaDescField = FieldOrNull(fc, "AREA_DESC"),
                UseSelectedFeatures = m_paramsSupport.GetBoolValue(IN_SELECTION),
                SummarizationOptions = esriBAReportSummarizationOptions.ReportSummarizationOptionOnlyFeatures,
            };
            m_useAnalysisExtent = m_paramsSupport.GetBoolValue(IN_USE_AREA);
            // Stays 1 when there is no boundary, since the extent check is skipped.
            int count = 1;
            // The layer is checked when there is one, otherwise the feature class; a failed check
            // throws 80163 and stops the run.
            if (!noBoundary && !ReportFrameworkUtilities.CheckBoundariesInExtent((IDataset)(object)layer ?? (IDataset)fc, m_boundary.UseSelectedFeatures, m_paramsSupport.EnvManager, m_useAnalysisExtent, out count))
                throw new BAGPUserInfoException(80163);
            m_boundary.NumOfRecords = count;
            m_outputType = m_paramsSupport.GetStringValue(IN_OUTPUT_TYPE) ?? "REPORT_PER_BOUNDARY";
            m_AddRptDataToBoundary = m_paramsSupport.GetBoolValue(IN_ADD_DATA);
            string folder = Utilities.GetReportTemplatesFolderPath();
            // Online template names stay as they are; any other name is joined to the templates
            // folder, e.g. "Demographic" becomes that folder's "Demographic" path. These strings
            // are the keys of reportMetadataCache.
            m_reportTemplates = m_paramsSupport.GetMultiValuesList(IN_REPORT_TEMPLATES).Cast<string>()
                .Select(t => OnlineReportsBuilder.IsOnlineTemplateName(t) ? t : Path.Combine(folder, t)).ToArray();
            // Kept as the parameter's text.
            m_inReportsFolder = m_paramsSupport.GetGPValueAsText(IN_OUTPUT_FOLDER);
            return true;
        }

        /// <summary>
        /// Candidates are tried in order and empty ones skipped; a null class yields null.
        /// </summary>
        private static string FieldOrNull(IFeatureClass fc, params string[] names)
        {
            // FindField returns -1 when absent, so only fields present in the class are chosen.
            return names.FirstOrDefault(n => !string.IsNullOrEmpty(n) && fc != null && fc.FindField(n) >= 0);
        }

        /// <summary>The chosen templates, read.</summary>
        protected ReportTemplateMetadata[] ReadReportTemplates()
        {
            // One metadata per chosen template, in the same order, so indexes line up with the
            // reports passed to SaveRPTFiles.
            return m_reportTemplates.Select(t =>
            {
                ReportTemplateMetadata meta;
                // A template read before, in this run or an earlier one on the same instance,
                // returns the cached object instead of being deserialized again.
                if (!reportMetadataCache.TryGetValue(t, out meta))
                    reportMetadataCache[t] = meta = ReportTemplateMetadata.Deserialize(t);
                return meta;
            }).ToArray();
        }

        /// <summary>
        /// Writes the report file of each report folder and the report in each chosen format; the
        /// report files are the tool's reports. A single report keeps the folder that holds them all.
        /// </summary>
        protected void SaveRPTFiles(bool isSingleReport, ReportTemplateMetadata[] templates, IReportMetadata[] reports, string outFolder)
        {
            // Pairs templates[i] with reports[i], so reports must be at least as long as
            // templates.
            var made = new List<string>();
            for (int i = 0; i < templates.Length; i++)
            {
                // A null report is skipped: no file is written and nothing is added to the list.
                if (reports[i] == null) continue;
                // An unnamed report takes the template's file name, or "report.rpt" when the
                // template has none.
                if (string.IsNullOrEmpty(reports[i].Report.FileName))
                    reports[i].Report.FileName = templates[i].TemplateInfo.FileName ?? "report.rpt";
                List<object> items;
                // Writes the report in every chosen format, the default one if none is chosen;
                // items receives the files made.
                ReportFrameworkUtilities.CreateReport(reports[i], templates[i], out items, ReportFormats);
                // Called after the report is written; the cached metadata object keeps these
                // closed tables.
                templates[i].CloseTables();
                m_outputItems.AddRange(items);
                // The full path of each report file, built from its folder and file name.
                made.Add(Path.Combine(reports[i].FolderPath, reports[i].Report.FileName));
            }
            // For a single report the folder is added after all report items.
            if (isSingleReport) m_outputItems.Add(outFolder);
            // Replaces any list from an earlier call.
            m_reports = made.ToArray();
        }
    }
}
