/*
 * Builds a benchmark report for trade areas taken from one or more polygon layers, by feeding them
 * to a report builder and writing its results as a report, an Excel file and a table.
 * ParameterInfo declares the parameters, including a six-column boundaries table (layer, ID field,
 * name field, description field, selection type, single ID) whose column positions the rest of the
 * code reads by index. Validate rebuilds the coded-value domains for the table cells,
 * summarizations, trade area fields, benchmark trade area and sort field as the dialog changes. It
 * also stores the sort-label map and the static online-data flag that execution later reads.
 * ExecuteFunction creates the builder and calls CalculateValues, which collects trade areas, sets
 * up benchmarking and sorting, starts the builder, then reorders its results and hands them to one
 * writer per requested output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Globalization;

// begin ba references
using dalraRa.Common;
using dalraRa.Algorithms;
using dalraRa.Integration;
using dalraRa.FunctionFactory;
using dalraRa.Reports;
using System.IO;
using dalraRa.Metadata;
using Microsoft.Win32;
using dalraRa.ReportingRuntime;
using dalraRa.BDSCore;
using dalraRa.BDSCore.IO;
using BABusinessObjectsLib;
using BDSLib;
using BAInterfaces;
using BACommonInterfacesLib;
using System.Windows.Forms;
using dalraRa.Common.TradeAreaAnalyst;
using GeoEnrichmentSummaries;
using dalraRa.Common.GEClient;
using GEClient = dalraRa.Common.GEClient;
using ESRI.ArcGIS.Geoprocessing;
// end ba references

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessor;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using dalraRa.ReportTemplates;


namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Geoprocessing tool that builds the benchmark report
	/// </summary>
	[Guid("436ACEB2-99AA-4d1b-A711-A8619DAA9587")]
	[ProgId("dalraRa.Reports.GPBenchmarkReport")]

	public class GPBenchmarkReport : BaseReportsGPFunction
	{
		/// <summary>
		/// Maps each sort-by label shown in the sort field domain to its column info. Validate
		/// fills it while sorting is on, and CalculateValues looks the chosen OUT_SORT_TA_FIELD
		/// text up here, so sorting at run time depends on Validate having built this map in the
		/// same instance.
		/// </summary>
		private Dictionary<string, IdLayerType> m_string2fieldId;
		/// <summary>
		/// Unique trade area labels ("layer : id") to leave out of the report; it starts empty and
		/// the RemovedFeatures setter replaces it as a whole.
		/// </summary>
		private List<string> m_removedFeatures = new List<string>();

        /// <summary>
        /// Unused folder name under the report folder, recomputed on every read of ParameterInfo;
        /// it is the OUT_FOLDER default and the fallback handed to the directory test in Validate.
        /// </summary>
        private string m_defaultDirectoryPath;
        /// <summary>
        /// Report builder that lives for one ExecuteFunction run; CalculateValues calls it even
        /// when sortOnly is true, so it must be assigned before that call.
        /// </summary>
        private IBABenchmarkReportBuilder m_builder;
        /// <summary>
        /// Selected summarization names, captured in InitFunction and read in CalculateValues for
        /// the online variables, the standard geography data source and the demography columns.
        /// </summary>
        private ArrayList m_selDemoFields;
        /// <summary>
        /// Coded domain of benchmark trade area labels; each Validate pass that rebuilds
        /// IN_BENCHMARK_TA replaces it with a new instance.
        /// </summary>
        private IGPCodedValueDomain m_cvBoundaryDomain;
        /// <summary>
        /// Backing fields for ReportPath, ExcelPath and DbfPath; CalculateValues sets the Excel and
        /// table paths only when those outputs are requested, and the report path at the end of
        /// every run.
        /// </summary>
        private string m_reportPath;
        private string m_excelPath;
        private string m_dbfPath;

        /// <summary>
        /// Sets the tool's internal name, category, metadata file and help context; the display
        /// name and description are read from string resources.
        /// </summary>
        public GPBenchmarkReport()
        {
            m_name = "BenchmarkReport";
            m_displayName = RMW.GetStr("IDS_BM_NAME", this);
            m_category = "Reports";
            m_description = RMW.GetStr("IDS_BM_DESC", this);
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "BenchmarkReport_ba.xml";
            m_helpContext = 15040012;
		}

        #region properties
        /// <summary>
        /// Static, so one value is shared by every instance in the process. Validate stores the
        /// UseOnlineData parameter here and CalculateValues reads it to choose online or local
        /// demography, so a run uses whatever the most recent Validate call stored.
        /// </summary>
        public static bool UseOnlineDataInCurrentRunOfGPTool { get; set; }

        /// <summary>
        /// Each read calls GetDefaultSummarizations again and returns a dictionary keyed by
        /// summarization name. Validate lists its values as the online domain, and CalculateValues
        /// looks selected names up in it, where a name not in the dictionary raises
        /// KeyNotFoundException.
        /// </summary>
        public static Dictionary<String, Variable> GESumms
        {
            get
            {
                return GEClient.Geoenrichment.GetDefaultSummarizations();
            }
        }
        #endregion

        #region static methods
        public static string GetFieldByType(string fieldName, BABusinessObjectsLib.esriBABenchmarkSortOptions sortOpt)
        {
            if (sortOpt == esriBABenchmarkSortOptions.esriBABenchmarkSortDifference)
                return fieldName + " (" + DifferenceTitle + ")";
            else if (sortOpt == esriBABenchmarkSortOptions.esriBABenchmarkSortPercent)
                return fieldName + " (" + PercentTitle + ")";
            else if (sortOpt == esriBABenchmarkSortOptions.esriBABenchmarkSortIndex)
                return fieldName + " (" + IndexTitle + ")";
            return fieldName + " (" + NoneString + ")";
        }

        /// <summary>
        /// Localized calculation titles, read from resources on every access; they form the
        /// parenthesized part of the labels built by GetFieldByType.
        /// </summary>
        public static string DifferenceTitle
        {
			get { return RMW.GetStr("IDS_BM_CALC_DIFFERENCE", typeof(GPBenchmarkReport)); }
		}

        public static string PercentTitle
        {
			get { return RMW.GetStr("IDS_BM_CALC_PERCENT", typeof(GPBenchmarkReport)); }
		}

        public static string IndexTitle
        {
			get { return RMW.GetStr("IDS_BM_CALC_INDEX", typeof(GPBenchmarkReport)); }
		}

        /// <summary>
        /// Marker for "no field" in the name and description columns; the query-building code
        /// compares field names against it to decide whether to add a field, so it must not equal a
        /// real field name.
        /// </summary>
        public static string NoneString
        {
            get { return  "<none>"; } // there is no resource for this string. do not add one!
		}

        /// <summary>
        /// Labels a trade area as "&lt;layer name&gt; : &lt;id&gt;", taking the first non-empty of
        /// the metadata trade area layer name, analysis layer name and layer name, then the layer's
        /// Name, then the dataset name; e.g. a layer named "Rings" and id 17 give "Rings : 17".
        /// Both validation and execution call this, so a benchmark label chosen in the dialog
        /// matches the key used at run time.
        /// </summary>
        public static string GetUniqueTAName(IFeatureLayer layer, string idValue)
        {
            MetadataValues md = new MetadataValues(layer);
            string tname = md.TradeAreaLayerName;
            if (string.IsNullOrEmpty(tname))
                tname = md.AnalysisLayerName;
            if (string.IsNullOrEmpty(tname))
                tname = md.LayerName;
            if (string.IsNullOrEmpty(tname))
                tname = layer.Name;
            if (string.IsNullOrEmpty(tname))
                tname = ((IDataset)layer.FeatureClass).Name;
            return tname + " : " + idValue;
        }

        /// <summary>
        /// Appends the description in parentheses only when it has non-blank text; "S12" with "Main
        /// St" gives "S12 (Main St)", while a null or whitespace description leaves "S12".
        /// </summary>
        public static string GetUniqueFeatureName(string featID, string featDesc)
        {
            string name = featID;
            if ((featDesc != null) && (featDesc.Trim() != ""))
                name = name + " (" + featDesc + ")";            
            return name;
        }

        /// <summary>
        /// Turns a value into an SQL literal for the single-ID where clause. Strings are wrapped in
        /// single quotes with inner quotes doubled, so it's becomes 'it''s' and null becomes ''.
        /// Other values pass through unchanged only when they parse as an invariant-culture number
        /// such as "12.5"; anything else, including null or "abc", becomes NULL, and "ID=NULL"
        /// matches no row under standard SQL comparison.
        /// </summary>
        private static string ToSqlLiteral(string value, bool isString)
        {
            if (isString)
                return "'" + (value ?? "").Replace("'", "''") + "'";
            double number;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return value;
            return "NULL";
        }
		#endregion

        #region overriden class support routines
        /// <summary>
        /// Rebuilds the whole parameter list on each read: the helper is cleared, the tool's own
        /// parameters are added, then the base class's parameters are appended and everything is
        /// rearranged. Any exception is shown in an error dialog and whatever was built up to that
        /// point is returned.
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    IGPParameterEdit param;

                    // call base
                    IArray ipParameterArray = base.ParameterInfo;
                    // Clears the parameters left from an earlier read so this read starts from an
                    // empty list.
                    m_paramsSupport.Clear();

                    // add function specific params
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(ParametersValues.IN_BDS_FEATURE_LAYER, RMW.GetStr("IDS_BM_INPUT_LAYER", this)));

                    // summarizations
                    param = (IGPParameterEdit)m_paramsSupport.CreateInputMultiValueParam(ParametersValues.IN_SELECTED_SUMMARIZATIONS, RMW.GetStr("IDS_BM_INPUT_SUMMS", this), new GPStringTypeClass());
                    // The list control assignment is wrapped so that a failure leaves the default
                    // control in place instead of aborting the rest of the list.
                    try
                    {
                        // added try block to avoid problems with 9.2, because unknow message about dll with this uid
                        param.ControlCLSID = m_paramsSupport.CreateUID("esriGeoprocessingUI.MdListCtrl");
                    }
                    catch { }
                    m_paramsSupport.AddParameter(param, ParametersValues.IN_BDS_FEATURE_LAYER);

                    // boundaries
                    IGPValueTableType boundaryDataType = new GPValueTableTypeClass();
                    // The column order set up below, layer, ID field, name field, description
                    // field, selection type and single ID, fixes the indexes 0 to 5 that Validate
                    // and CalculateValues pass to GetValue and SetValue.
                    IGPValueTable boundaryDataValue = new GPValueTableClass();

                    // Each column is registered on the table type with its display name and on the
                    // table value, so the type and the starting value describe the same six
                    // columns.
                    IGPDataType boundaryType = new GPFeatureLayerTypeClass();
                    boundaryDataType.AddDataType(boundaryType, RMW.GetStr("IDS_BM_LAYER", this), 100, null);
                    boundaryDataValue.AddDataType(boundaryType);

                    IGPDataType idFieldType = new GPStringTypeClass();
                    boundaryDataType.AddDataType(idFieldType, RMW.GetStr("IDS_BM_AREA_ID_FIELD", this), 100, null);
                    boundaryDataValue.AddDataType(idFieldType);

                    IGPDataType nameFieldType = new GPStringTypeClass();
                    boundaryDataType.AddDataType(nameFieldType, RMW.GetStr("IDS_BM_STORE_NAME", this), 100, null);
                    boundaryDataValue.AddDataType(nameFieldType);

                    IGPDataType descFieldType = new GPStringTypeClass();
                    boundaryDataType.AddDataType(descFieldType, RMW.GetStr("IDS_BM_AREA_DESC", this), 100, null);
                    boundaryDataValue.AddDataType(descFieldType);

                    IGPDataType selectionType = new GPStringTypeClass();
                    boundaryDataType.AddDataType(selectionType, RMW.GetStr("IDS_BM_SELECTION", this), 100, null);
                    boundaryDataValue.AddDataType(selectionType);

                    IGPDataType singleIdType = new GPStringTypeClass();
                    boundaryDataType.AddDataType(singleIdType, RMW.GetStr("IDS_BM_SINGLE_ID", this), 100, null);
                    boundaryDataValue.AddDataType(singleIdType);

                    param = (IGPParameterEdit)m_paramsSupport.CreateInputParam(ParametersValues.IN_BOUNDARIES, RMW.GetStr("IDS_BM_TRADE_AREAS", this), (IGPDataType)boundaryDataType, "");
                    // Starts the parameter with an empty table of these six columns.
                    param.Value = (IGPValue)boundaryDataValue;
                    m_paramsSupport.AddParameter(param);

                    // input boundary id filter (multivalue)
                    param = (IGPParameterEdit)m_paramsSupport.CreateInputMultiValueParam(ParametersValues.IN_TA_FIELDS, RMW.GetStr("IDS_BM_INPUT_TA_FIELDS", this), new GPStringTypeClass());
                    try
                    {
                        // added try block to avoid problems with 9.2, because unknow message about dll with this uid
                        param.ControlCLSID = m_paramsSupport.CreateUID("esriGeoprocessingUI.MdListCtrl");
                    }
                    catch { }
                    // Removed by request from ArcGIS System Engineering
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(param, ParametersValues.IN_BOUNDARIES);
 
                    // Benchmark options use the internal code as both value and label, so the
                    // BenchmarkTypeValues strings are both what the dialog lists and what Validate
                    // and CalculateValues compare against; NONE is the default.
                    IGPCodedValueDomain cdBO = new GPCodedValueDomainClass();
                    cdBO.AddStringCode(BenchmarkTypeValues.BENCH_NONE, BenchmarkTypeValues.BENCH_NONE);
                    cdBO.AddStringCode(BenchmarkTypeValues.BENCH_USE_TRADE_AREA, BenchmarkTypeValues.BENCH_USE_TRADE_AREA);
                    cdBO.AddStringCode(BenchmarkTypeValues.BENCH_USE_AVERAGE, BenchmarkTypeValues.BENCH_USE_AVERAGE);
                    cdBO.AddStringCode(BenchmarkTypeValues.BENCH_USE_MEDIAN, BenchmarkTypeValues.BENCH_USE_MEDIAN);
                    param = (IGPParameterEdit)m_paramsSupport.CreateInputStringParam(ParametersValues.IN_BENCHMARK_OPTIONS, RMW.GetStr("IDS_BM_BENCH_PREFS",this), cdBO, BenchmarkTypeValues.BENCH_NONE);
                    // Removed by request from ArcGIS System Engineering
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(param);

                    // The benchmark trade area starts empty and disabled; Validate enables it and
                    // fills its domain only while USE_TRADE_AREA is chosen.
                    param = (IGPParameterEdit)m_paramsSupport.CreateInputStringParam(ParametersValues.IN_BENCHMARK_TA, RMW.GetStr("IDS_BM_BENCHMARK_TA",this), "");
                    param.Enabled = false;
                    // Removed by request from ArcGIS System Engineering
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(param, ParametersValues.IN_BENCHMARK_OPTIONS);

                    // Group label shared by the layout and sort parameters.
                    string categoryOutput = RMW.GetStr("IDS_BM_ADDITIONAL_OPTIONS", this);
                    // Layout options
                    IGPCodedValueDomain cdBT = new GPCodedValueDomainClass();
                    cdBT.AddStringCode(LayoutOptionsValues.VARIABLES_IN_COLUMNS, RMW.GetStr("IDS_BM_VARS_IN_COLUMNS", this));
                    cdBT.AddStringCode(LayoutOptionsValues.VARIABLES_IN_ROWS, RMW.GetStr("IDS_BM_VARS_IN_ROWS", this));
                    // Layout codes are internal constants with localized labels; columns is the
                    // default, and choosing rows makes Validate switch the table output off.
                    param = (IGPParameterEdit)m_paramsSupport.CreateInputStringParam(ParametersValues.OUT_LAYOUT_OPTIONS, RMW.GetStr("IDS_BM_LAYOUT_OPTIONS", this), LayoutOptionsValues.VARIABLES_IN_COLUMNS);
                    param.Domain = (IGPDomain)cdBT;
                    // Removed by request from ArcGIS System Engineering
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(categoryOutput, param);

                    // Sort by
                    param = (IGPParameterEdit)m_paramsSupport.CreateInputBoolParam(ParametersValues.OUT_SORT_TA, RMW.GetStr("IDS_BM_SORT_TRADE_AREAS", this), BooleansValues.TRUE, BooleansValues.FALSE, false);
                    // Sorting is off by default, so Validate starts with the sort field and
                    // descending options disabled.
                    m_paramsSupport.AddParameter(categoryOutput, param);

                    // Sort field starts empty; Validate builds its domain of column labels from
                    // the summarizations, trade area fields, benchmark option and sort flag named
                    // here.
                    param = (IGPParameterEdit)m_paramsSupport.CreateInputStringParam(ParametersValues.OUT_SORT_TA_FIELD, RMW.GetStr("IDS_BM_BY_THE_FIELD", this), "");
                    // Removed by request from ArcGIS System Engineering
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(categoryOutput, param, ParametersValues.IN_SELECTED_SUMMARIZATIONS, ParametersValues.IN_TA_FIELDS, ParametersValues.IN_BENCHMARK_OPTIONS, ParametersValues.OUT_SORT_TA);

                    // Sort descend (if available derived value)
                    param = (IGPParameterEdit)m_paramsSupport.CreateInputBoolParam(ParametersValues.OUT_SORT_TA_DESCEND, RMW.GetStr("IDS_BM_SORT_DESCEND", this), BooleansValues.TRUE, BooleansValues.FALSE, false);
                    // Removed by request from ArcGIS System Engineering
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(categoryOutput, param, ParametersValues.OUT_SORT_TA);

                    // output
                    string categoryOut = RMW.GetStr("IDS_OUTPUT3", this);
                    // Picks an unused folder name based on "Benchmark Report" inside the report
                    // folder; since this runs on every read, the default can differ between reads.
                    m_defaultDirectoryPath = IOUtilities.GetFreeFilename(ReportFrameworkUtilities.GetReportFolderPath(), "Benchmark Report");

                    // The output folder is optional and defaults to the free folder path found
                    // above.
                    param = (IGPParameterEdit)m_paramsSupport.CreateOutputParam(ParametersValues.OUT_FOLDER, RMW.GetStr("IDS_REPORT_OUTPUT",typeof(GPBenchmarkReport)), new DEFolderTypeClass(), m_defaultDirectoryPath);
                    // Removed by request from ArcGIS System Engineering
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(categoryOut, param);

                    // The report flag stores CREATE_REPORT or DONT_CREATE_REPORT, and
                    // CalculateValues compares the parameter's text against CREATE_REPORT.
                    m_paramsSupport.AddParameter(categoryOut, m_paramsSupport.CreateInputBoolParam(ParametersValues.OUT_NEED_REPORT_OUTPUT, RMW.GetStr("IDS_CREATE3",typeof(GPBenchmarkReport)), "CREATE_REPORT", "DONT_CREATE_REPORT", false));

                    // Report name and title are optional, tied to the report flag, and default to
                    // localized names that Validate also uses when testing them.
                    param = (IGPParameterEdit)m_paramsSupport.CreateInputStringParam(ParametersValues.OUT_REPORT_NAME, RMW.GetStr("IDS_REPORT4", this), RMW.GetStr("IDS_BM_DEFAULT_REPORT_NAME", this));
                    // Removed by request from ArcGIS System Engineering
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(categoryOut, param, ParametersValues.OUT_NEED_REPORT_OUTPUT);

                    param = (IGPParameterEdit)m_paramsSupport.CreateInputStringParam(ParametersValues.OUT_REPORT_TITLE, RMW.GetStr("IDS_REPORT3", typeof(GPBenchmarkReport)), RMW.GetStr("IDS_BM_DEFAULT_REPORT_TITLE", this));
                    // Removed by request from ArcGIS System Engineering
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(categoryOut, param, ParametersValues.OUT_NEED_REPORT_OUTPUT);

                    #region default values disabling for standalone installation

                    // Without a local dataset the report flag, name and title are disabled,
                    // leaving the Excel and table outputs.
                    if (!DatasetUtilities.IsDatasetAvailable)
                    {
                        m_paramsSupport.EnableParameter(ParametersValues.OUT_NEED_REPORT_OUTPUT, false);
                        m_paramsSupport.EnableParameter(ParametersValues.OUT_REPORT_NAME, false);
                        m_paramsSupport.EnableParameter(ParametersValues.OUT_REPORT_TITLE, false);
                    }

                    #endregion

                    // Excel output defaults to on only when no local dataset is available, so
                    // there is still a default output besides the table.
                    m_paramsSupport.AddParameter(categoryOut, m_paramsSupport.CreateInputBoolParam(ParametersValues.OUT_NEED_EXCEL_OUTPUT, RMW.GetStr("IDS_BM_GEN_EXCEL_FILE", this), "CREATE_EXCEL", "DONT_CREATE_EXCEL", DatasetUtilities.IsDatasetAvailable ? false : true));

                    // Table output defaults to on.
                    m_paramsSupport.AddParameter(categoryOut, m_paramsSupport.CreateInputBoolParam(ParametersValues.OUT_NEED_TABLE_OUTPUT, RMW.GetStr("IDS_BM_GEN_DB_TABLE", this), "CREATE_TABLE", "DONT_CREATE_TABLE", true));

                    // Base-class parameters are appended after the tool's own before the list is
                    // rearranged.
                    if (ipParameterArray != null)
                        m_paramsSupport.AddRangeParameters(ipParameterArray);
                    m_paramsSupport.RearrangeParameters();

                    #region default values disabling for standalone installation

                    // "ReportFormats" comes from the base parameters, so it can be disabled only
                    // after they have been added.
                    if (!DatasetUtilities.IsDatasetAvailable)
                        m_paramsSupport.EnableParameter("ReportFormats", false);

                    #endregion

                    // Online data is added after rearranging and then moved to directly after the
                    // BDS layer; it defaults to on when no local dataset exists, and in that case
                    // it is also disabled so it cannot be turned off.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam("UseOnlineData", RMW.GetStr("IDS_USE_ONLINE_DATA", this), !DatasetUtilities.IsDatasetAvailable));
                    ((IGPParameterEdit)m_paramsSupport.Name2Parameter("UseOnlineData")).ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.ModifyDisplayOrder("UseOnlineData", m_paramsSupport.Name2Parameter(ParametersValues.IN_BDS_FEATURE_LAYER).DisplayOrder + 1);

                    if (!DatasetUtilities.IsDatasetAvailable)
                    {
                        m_paramsSupport.EnableParameter("UseOnlineData", false);
                    }
                }
                catch (Exception ex)
                {
                    MsgUtilities.ShowErrorDlg(ex);
                }
                // Returned even after an exception, so the caller can receive a partly built list.
                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Called as the dialog changes. Most blocks rebuild a domain only for parameters not yet
        /// validated, or on every call when updateValues is false. Errors are recorded on the
        /// parameter helper, exceptions are shown in a dialog instead of being thrown, and the
        /// collected messages are returned.
        /// </summary>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            using (WaitCursor wait = new WaitCursor())
            {
                try
                {
                    base.Validate(paramvalues, updateValues, envMgr);
                    // Keeps the earlier flag so a switch to online data during this call can be
                    // detected.
                    bool wasUseOnlineDataInCurrentRunOfGPTool = UseOnlineDataInCurrentRunOfGPTool;
                    UseOnlineDataInCurrentRunOfGPTool = m_paramsSupport.GetBoolValue("UseOnlineData");

                    if (UseOnlineDataInCurrentRunOfGPTool && AGOUtilities.SignedInWithOrganizationalLevel2Account && GEClient.Geoenrichment.IsGlobal(GEClient.Geoenrichment.DefaultCountryInfo))
                        m_paramsSupport.SetBadParameter("UseOnlineData", 80307, DisplayName); // Online data for global layers from organizational account is not available.

                    bool summChanged = false;
                    if (UseOnlineDataInCurrentRunOfGPTool)
                    {
                        // Only a switch to online data during an interactive update clears the BDS
                        // layer and summarizations and turns Excel output on; switching back to
                        // local data leaves the values as they are. summChanged forces the
                        // summarization domain to be rebuilt below.
                        if (updateValues && wasUseOnlineDataInCurrentRunOfGPTool != UseOnlineDataInCurrentRunOfGPTool)
                        {
                            m_paramsSupport.SetValueAsText(ParametersValues.IN_BDS_FEATURE_LAYER, "");
                            m_paramsSupport.SetValueAsText(ParametersValues.IN_SELECTED_SUMMARIZATIONS, "");
                            summChanged = true;
                            m_paramsSupport.SetBoolValue(ParametersValues.OUT_NEED_EXCEL_OUTPUT, true);
                        }
                    }
                    // The BDS layer can be edited only for local data; with online data it is
                    // marked good so its empty value raises no error.
                    m_paramsSupport.EnableParameter(ParametersValues.IN_BDS_FEATURE_LAYER, !UseOnlineDataInCurrentRunOfGPTool);
                    if (UseOnlineDataInCurrentRunOfGPTool)
                        m_paramsSupport.SetGoodParameter(ParametersValues.IN_BDS_FEATURE_LAYER);

                    // isError gathers failures from the parameter tests; isError2 marks a
                    // boundaries cell whose layer cannot be used or whose value failed the domain
                    // check, and it is not reset between rows or columns.
                    bool isError = false;
                    bool isError2 = false;
                    bool isSentError;
                    List<string> strings = new List<string>();

                    // Boundaries value, read as a value table with one row per layer.
                    IGPValue boundaries = m_paramsSupport.UnpackGPValue(ParametersValues.IN_BOUNDARIES);
                    List<IGPValue> fcValues = new List<IGPValue> ();
                    List<IDETable> fcs = new List<IDETable> ();
                    List<IFeatureLayer> layers = new List<IFeatureLayer> ();

                    // This condition is the union of the conditions guarding the later blocks that
                    // index fcValues, fcs and layers by row, so the three lists are filled
                    // whenever any of those blocks runs and stay empty otherwise.
                    if (!m_paramsSupport.Name2Parameter(ParametersValues.IN_BOUNDARIES).HasBeenValidated ||
                        !m_paramsSupport.Name2Parameter(ParametersValues.IN_TA_FIELDS).HasBeenValidated ||
                        !m_paramsSupport.Name2Parameter(ParametersValues.IN_BENCHMARK_TA).HasBeenValidated ||
                        !m_paramsSupport.Name2Parameter(ParametersValues.OUT_SORT_TA_FIELD).HasBeenValidated ||
                        !updateValues
                        )
                        {
                        // Each row adds its layer value, decoded table and feature layer in row
                        // order, so index j in all three lists matches row j of the table.
                        for (int hhh = 0; hhh < ((IGPValueTable)boundaries).RecordCount; hhh++)
                        {
                            IGPValue layerValue = ((IGPValueTable)boundaries).GetValue(hhh, 0);
                            fcValues.Add(layerValue);
                            fcs.Add(m_ipGPUtilities.DecodeDETable(layerValue));
                            IFeatureLayer layer = m_paramsSupport.DecodeFeatureLayer(layerValue);
                            // An unnamed layer takes the metadata trade area, analysis and layer
                            // names in that order, each non-empty one overwriting the last, so the
                            // metadata layer name wins when present; with only an analysis name
                            // "Drive Times" the layer is named "Drive Times".
                            if (layer.Name == "")
                            {
                                MetadataValues md = new MetadataValues(layer.FeatureClass);
                                if (!string.IsNullOrEmpty(md.TradeAreaLayerName))
                                    layer.Name = md.TradeAreaLayerName;
                                if (!string.IsNullOrEmpty(md.AnalysisLayerName))
                                    layer.Name = md.AnalysisLayerName;
                                if (!string.IsNullOrEmpty(md.LayerName))
                                    layer.Name = md.LayerName;
                            }
                            layers.Add(layer);
                        }
                    }

                    // get featureLayer from input parameters
                    IFeatureLayer featureLayer = null;
                    // The BDS layer is decoded only when the summarization or sort field domain
                    // may be rebuilt; otherwise featureLayer stays null.
                    if (!m_paramsSupport.Name2Parameter(ParametersValues.IN_SELECTED_SUMMARIZATIONS).HasBeenValidated ||
                        !m_paramsSupport.Name2Parameter(ParametersValues.OUT_SORT_TA_FIELD).HasBeenValidated ||
                        !updateValues)
                        featureLayer = m_paramsSupport.DecodeFeatureLayer(ParametersValues.IN_BDS_FEATURE_LAYER);

                    // The BDS layer test applies only to local data.
                    if (!UseOnlineDataInCurrentRunOfGPTool && (!m_paramsSupport.Name2Parameter(ParametersValues.IN_BDS_FEATURE_LAYER).HasBeenValidated || !updateValues))
                        m_paramsSupport.TestInputBDSLayerParameter(ParametersValues.IN_BDS_FEATURE_LAYER, ref isError, m_checkDerived);

                    // Summarizations
                    if (summChanged || !m_paramsSupport.Name2Parameter(ParametersValues.IN_SELECTED_SUMMARIZATIONS).HasBeenValidated || !updateValues)
                    {
                        // Online summarizations are listed from GESumms by name; a disabled
                        // summarization parameter is cleared before it is enabled again. Any
                        // failure inside the inner block marks UseOnlineData bad rather than the
                        // summarization parameter.
                        if (UseOnlineDataInCurrentRunOfGPTool)
                        {
                            try
                            {
                            IGPCodedValueDomain cOnlineSumms = new GPCodedValueDomainClass();
                            try
                            {
                                Variable[] ArrSummVals = GESumms.Values.ToArray();
                                foreach (Variable v in ArrSummVals)
                                {
                                    string sName = v.Name;
                                    cOnlineSumms.AddStringCode(sName, sName);
                                }
                                if (!m_paramsSupport.Name2Parameter(ParametersValues.IN_SELECTED_SUMMARIZATIONS).Enabled)
                                {
                                    m_paramsSupport.SetValueAsText(ParametersValues.IN_SELECTED_SUMMARIZATIONS, string.Empty);
                                    m_paramsSupport.EnableParameter(ParametersValues.IN_SELECTED_SUMMARIZATIONS, true);
                                }
                                m_paramsSupport.SetDomain(ParametersValues.IN_SELECTED_SUMMARIZATIONS, (IGPDomain)cOnlineSumms);
                            }
                            catch
                            {
                                    m_paramsSupport.SetBadParameter("UseOnlineData",80308); // Cannot access internet to get online summarizations list
                                }
                                
                        }
                            catch (BAUserInfoException ex)
                            {
                                // Only exceptions raised outside the inner block reach these
                                // handlers, because that block catches everything.
                                m_paramsSupport.SetBadParameterText(ParametersValues.IN_SELECTED_SUMMARIZATIONS, ex.Message, ex.ID);
                            }
                            catch (Exception ex)
                            {
                                MsgUtilities.ShowErrorDlg(ex);
                            }
                        }
                        else if (featureLayer != null && !m_paramsSupport.IsParameterBad(ParametersValues.IN_BDS_FEATURE_LAYER))
                        {
                            // With local data the domain lists the summarization names stored with
                            // the BDS layer's feature class; with no usable BDS layer the domain
                            // is removed.
                            IGPCodedValueDomain DemoValueDomain = new GPCodedValueDomainClass();
                            IBDSSummarizations summs = DBUtilities.GetBDSSummarizations(featureLayer.FeatureClass);
                            for (int i = 0; i < summs.Count; i++)
                            {
                                IBDSSummarization summ = summs.GetSum(i);
                                strings.Add(summ.Name);
                                DemoValueDomain.AddStringCode(summ.Name, summ.Name);
                            }
                            m_paramsSupport.SetDomain(ParametersValues.IN_SELECTED_SUMMARIZATIONS, (IGPDomain)DemoValueDomain);
                        }
                        else
                            // there is no selected bds layer
                            m_paramsSupport.SetDomain(ParametersValues.IN_SELECTED_SUMMARIZATIONS, null);
                    }
                    if (!m_paramsSupport.Name2Parameter(ParametersValues.IN_BOUNDARIES).HasBeenValidated || !updateValues)
                    {
                        // Requires the table to have content, then rebuilds the boundaries domain
                        // column by column.
                        m_paramsSupport.TestRequiredParameter(ParametersValues.IN_BOUNDARIES, ref isError);

                        // check the selected fields got from this parameter
                        IGPParameter boundariesParam = m_paramsSupport.Name2Parameter(ParametersValues.IN_BOUNDARIES);
                        IGPValueTableType boundariesType = (IGPValueTableType)boundariesParam.DataType;
                        // The composite domain holds one entry per table column: a null entry for
                        // the layer column, then for each other column a composite of one coded
                        // domain per row, so every cell gets its own list of choices.
                        IGPCompositeDomain boundariesDomain = new GPCompositeDomainClass();
                        // Field types offered for the ID, name and description columns; shape,
                        // date, blob and the other types are left out.
                        esriFieldType[] allowedTypes = new esriFieldType[] { esriFieldType.esriFieldTypeOID, esriFieldType.esriFieldTypeSingle, esriFieldType.esriFieldTypeDouble, esriFieldType.esriFieldTypeString, esriFieldType.esriFieldTypeInteger, esriFieldType.esriFieldTypeSmallInteger };

                        // Add empty domain for layer[0]
                        boundariesDomain.AddDomain(null);
                        
                        // for colums  from 1..5 (idField, nameField, descField, selectionType, singleID)
                        for (int i = 1; i < ((IGPValueTable)boundaries).DataTypeCount; i++)
                        {
                            IGPCompositeDomain layerDomain = new GPCompositeDomainClass();
                            // def domain for each layer
                            for (int j = 0; j < ((IGPValueTable)boundaries).RecordCount; j++)
                            {
                                IGPValue layerValue = fcValues[j];
                                IDETable fc = fcs[j];
                                IFeatureLayer layer = layers[j];

                                IGPCodedValueDomain cd = new GPCodedValueDomainClass();

                                bool isderived = m_ipGPUtilities.IsDerived(layerValue);
                                // A row whose layer or table cannot be decoded counts as an error
                                // unless its value is derived; once set, the flag also covers
                                // every later cell.
                                if ((layer == null || fc == null) && !isderived)
                                {
                                    isError2 = true;
                                }
                                else if (layer != null)
                                {
                                    // Boundary layers other than polygons are reported through
                                    // isError.
                                    m_paramsSupport.TestGeometryType(fc, ParametersValues.IN_BOUNDARIES, new esriGeometryType[] { esriGeometryType.esriGeometryPolygon }, ref isError);
                                }

                                // Column 4 is the selection type: ALL and SINGLE are always
                                // offered, and SELECTED only while the layer has at least one
                                // selected feature.
                                if (i == 4)
                                {
                                    IGPValue allSelectionValue = new GPStringClass();
                                    allSelectionValue.SetAsText("ALL");		// this is internal value (dont localize)
                                    cd.AddCode(allSelectionValue, "ALL");
                                    IGPValue singleSelectionValue = new GPStringClass();
                                    singleSelectionValue.SetAsText("SINGLE");		// this is internal value (dont localize)
                                    cd.AddCode(singleSelectionValue, "SINGLE");
                                    // see if we have any selected features and add SELECTED code if necessary
                                    ISelectionSet ss = ((IFeatureSelection)layer).SelectionSet;
                                    if (ss.Count > 0)
                                    {
                                        IGPValue selectedSelectionValue = new GPStringClass();
                                        selectedSelectionValue.SetAsText("SELECTED");		// this is internal value (dont localize)
                                        cd.AddCode(selectedSelectionValue, "SELECTED");
                                    }
                                }
                                else if (i == 5)
                                {
                                    // when the current selection type is not single id, then set empty value
                                    IGPValue selectionvalue = ((IGPValueTable)boundaries).GetValue(j, 4);
                                    string strSelectiontype = selectionvalue.GetAsText();
                                    // For any selection type except SINGLE the single-ID cell is
                                    // emptied and its domain holds only that empty value, so the
                                    // membership check below passes.
                                    if (strSelectiontype != "SINGLE")
                                    {
                                        // make empty by default
                                        IGPValue singleIDValue = new GPStringClass();
                                        cd.AddCode(singleIDValue, "");
                                        ((IGPValueTable)boundaries).SetValue(j, 5, singleIDValue);
                                    }
                                    else
                                    {
                                        // so there is selected_single_id, let's fill the domain with values (using id field)
                                        IQueryFilter qf = new QueryFilterClass();
                                        qf.SubFields = layer.FeatureClass.ShapeFieldName;
                                        qf.AddField(layer.FeatureClass.OIDFieldName);

                                        // add id field, name field and description field (fields to use in qf)
                                        IGPValue idvalue = ((IGPValueTable)boundaries).GetValue(j, 1);
                                        IGPValue id = m_paramsSupport.UnpackGPValue(idvalue, out isSentError);
                                        string idname = id.GetAsText();
                                        int nIDField = layer.FeatureClass.FindField(idname);
                                        qf.AddField(idname);

                                        IGPValue namevalue = ((IGPValueTable)boundaries).GetValue(j, 2);
                                        string namefieldname = m_paramsSupport.UnpackGPValue(namevalue, out isSentError).GetAsText();
                                        if (namefieldname != NoneString)
                                            qf.AddField(namefieldname);

                                        IGPValue descvalue = ((IGPValueTable)boundaries).GetValue(j, 3);
                                        string descfieldname = m_paramsSupport.UnpackGPValue(descvalue, out isSentError).GetAsText();
                                        if (descfieldname != NoneString)
                                            qf.AddField(descfieldname);

                                        // A recycling cursor is enough because each ID is turned
                                        // into text before the next feature is fetched; every
                                        // feature of the layer is listed, whatever its selection.
                                        IFeatureCursor fcursor = layer.Search(qf, true);
                                        IFeature f = null;
                                        while ((f = fcursor.NextFeature()) != null)
                                        {
                                            // Each feature's ID text becomes a code, so the single
                                            // trade area is picked from the IDs present in the
                                            // layer.
                                            string idvalvall = f.get_Value(nIDField).ToString();
                                            cd.AddStringCode(idvalvall, idvalvall);
                                        }  
                                    }
                                }
                                else
                                {
                                    // The existence check runs only while filling column 1, the
                                    // first column processed, so a missing layer is reported once
                                    // per row rather than once per column; derived values skip it
                                    // unless derived inputs are being checked.
                                    if (i == 1 && (!isderived || !m_checkDerived) && !m_ipGPUtilities.ValidateExists(layerValue, m_checkDerived))
                                    {
                                        m_paramsSupport.SetBadParameter(ParametersValues.IN_BOUNDARIES, 80160, layerValue.GetAsText());
                                        isError2 = true;
                                    }

                                    if ((fc != null) && (layer != null))
                                    {
                                        // Field names come from the layer's feature class, or from
                                        // the decoded table when the layer has none.
                                        string[] names = layer.FeatureClass == null ?
                                                        DBUtilities.GetFieldNames(fc.Fields, allowedTypes) :
                                                        DBUtilities.GetFieldNames(layer.FeatureClass.Fields, allowedTypes);

                                        if (i != 1)
                                            cd.AddStringCode(NoneString, NoneString);
                                        foreach (string name in names)
                                            cd.AddStringCode(name, name);

                                        // just support idField, nameField, descField, all other types (selection and other can be setted)
                                        // at this point we have layer and fc, but can need some time to set initial values for id,name,desc
                                        // so we check

                                        while (updateValues)
                                        {
                                            // This loop runs at most once and serves as a block
                                            // left early with break. Empty ID, name and
                                            // description cells are prefilled with the metadata's
                                            // ID, name and ring description fields when those
                                            // exist in the feature class; cells already filled are
                                            // left alone.
                                            if (layer.FeatureClass == null)
                                                break;
                                            MetadataValues md = new MetadataValues(layer.FeatureClass);
                                            string idFieldName = md.IDField;
                                            // The ID field also needs a non-empty metadata name,
                                            // while the name and description fields rely on
                                            // FindField returning -1 for names it cannot find.
                                            if ((idFieldName != null &&
                                                idFieldName != "") &&
                                               layer.FeatureClass.FindField(idFieldName) != -1 &&
                                               ((IGPValueTable)boundaries).GetValue(j, 1).IsEmpty())
                                            {
                                                IGPValue idFieldValue = new GPStringClass();
                                                idFieldValue.SetAsText(idFieldName);
                                                ((IGPValueTable)boundaries).SetValue(j, 1, idFieldValue);
                                            }
                                            string nameFieldName = md.NameField;
                                            if (layer.FeatureClass.FindField(nameFieldName) != -1 &&
                                                ((IGPValueTable)boundaries).GetValue(j, 2).IsEmpty())
                                            {
                                                IGPValue nameFieldValue = new GPStringClass();
                                                nameFieldValue.SetAsText(nameFieldName);
                                                ((IGPValueTable)boundaries).SetValue(j, 2, nameFieldValue);
                                            }
                                            string descFieldName = md.RingDescField;
                                            if (layer.FeatureClass.FindField(descFieldName) == -1 ||
                                                !((IGPValueTable)boundaries).GetValue(j, 3).IsEmpty())
                                                break;
                                            IGPValue descFieldValue = new GPStringClass();
                                            descFieldValue.SetAsText(descFieldName);
                                            ((IGPValueTable)boundaries).SetValue(j, 3, descFieldValue);
                                            break;
                                        }
                                    }
                                }
                                // The row's coded domain is added even for rows with errors, so
                                // row positions in the composite stay aligned with the table.
                                layerDomain.AddDomain((IGPDomain)cd);
                                // An empty cell takes the first code of its domain, e.g. "ALL" for
                                // the selection column or the first suitable field for the ID
                                // column; the value is then checked against the domain, and a
                                // mismatch reports the column's display name.
                                if (!isError2)
                                {
                                    // check for intem to be in domain
                                    IGPValue enteredValue = ((IGPValueTable)boundaries).GetValue(j, i);
                                    if (enteredValue.IsEmpty() && cd.CodeCount > 0)
                                    {
                                        IGPValue tempValue = cd.get_Value(0);
                                        enteredValue.SetAsText(tempValue.GetAsText());
                                    }
                                    IGPMessage memberMsg = ((IGPDomain)cd).MemberOf(enteredValue);
                                    if (memberMsg.Type != esriGPMessageType.esriGPMessageTypeEmpty)
                                    {
                                        m_paramsSupport.SetBadParameter(ParametersValues.IN_BOUNDARIES, 80064, boundariesType.get_DisplayName(i));	// ERROR (80064)
                                        isError2 = true;
                                    }
                                }
                            }
                            // A row error is copied into isError after each column; since isError2
                            // is never cleared, later columns also skip the membership check.
                            if (isError2)
                                isError = true;
                            // Per-row domains enter the composite in column order; after the last
                            // column the parameter is marked unaltered and given the composite.
                            boundariesDomain.AddDomain((IGPDomain)layerDomain);
                        }
                        ((IGPParameterEdit)boundariesParam).Altered = false;
                        ((IGPParameterEdit)boundariesParam).Domain = (IGPDomain)boundariesDomain;
                    }

                    // Rebuilds the trade area field domain; with no boundary rows the domain is
                    // removed.
                    if (!m_paramsSupport.Name2Parameter(ParametersValues.IN_TA_FIELDS).HasBeenValidated || !updateValues)
                    {
                        // update trade area fields domain

                        if (((IGPValueTable)boundaries).RecordCount > 0)
                        {
                            // The list is the intersection of suitable fields over all layers: the
                            // first layer's non-shape fields of the allowed types start it, and
                            // each later layer keeps only those it also has with an allowed type.
                            // Layers with {ID, NAME, POP} and {ID, POP, AREA} leave ID and POP.
                            List<string> fields = new List<string>();
                            // add the names of the 'basic' fieldtypes in the 'intersection' of fields (ie. the fields in ALL the layers)
                            // start with the first layer.  Add the field, then drop down through the layers to compare the field exists
                            IFeatureLayer featLayer = layers[0];
                            IFields feaFields = featLayer.FeatureClass.Fields;

                            for (int hhh = 0; hhh < feaFields.FieldCount; hhh++)
                            {
                                IField fld = feaFields.get_Field(hhh);
                                if (fld.Type == esriFieldType.esriFieldTypeOID ||
                                    fld.Type == esriFieldType.esriFieldTypeSingle ||
                                    fld.Type == esriFieldType.esriFieldTypeDouble ||
                                    fld.Type == esriFieldType.esriFieldTypeString ||
                                    fld.Type == esriFieldType.esriFieldTypeInteger ||
                                    fld.Type == esriFieldType.esriFieldTypeSmallInteger)
                                {
                                    string fldName = fld.Name;
                                    if (fldName != featLayer.FeatureClass.ShapeFieldName)
                                        fields.Add(fldName);
                                }
                            }

                            for (int hhh = 1; hhh < ((IGPValueTable)boundaries).RecordCount; hhh++)
                            {
                                featLayer = layers[hhh];
                                feaFields = featLayer.FeatureClass.Fields;

                                // only add field if it is in the existing set of fields
                                List<string> newFields = new List<string>();
                                // Each later layer's own shape field is excluded by comparing
                                // field indexes.
                                int shapeFldIndex = feaFields.FindField(featLayer.FeatureClass.ShapeFieldName);
                                for (int ggg = 0; ggg < fields.Count; ggg++)
                                {
                                    int fldIndex = feaFields.FindField(fields[ggg]);
                                    if ((fldIndex != -1) && (fldIndex != shapeFldIndex))
                                    {
                                        IField fld = feaFields.get_Field(fldIndex);
                                        if (fld.Type == esriFieldType.esriFieldTypeOID ||
                                            fld.Type == esriFieldType.esriFieldTypeSingle ||
                                            fld.Type == esriFieldType.esriFieldTypeDouble ||
                                            fld.Type == esriFieldType.esriFieldTypeString ||
                                            fld.Type == esriFieldType.esriFieldTypeInteger ||
                                            fld.Type == esriFieldType.esriFieldTypeSmallInteger)
                                        {
                                            newFields.Add(fields[ggg]);
                                        }
                                    }
                                }
                                // The list shrinks layer by layer and keeps the first layer's
                                // field order.
                                fields = newFields;
                            }

                            // If fields is 0, the trade area layers share no suitable fields;
                            // set an empty domain for Trade Area Fields
                            if (fields.Count == 0)
                            {
                                // When the layers share no suitable field the domain is removed
                                // instead of being left empty.
                                m_paramsSupport.SetDomain(ParametersValues.IN_TA_FIELDS, null);
                            }
                            else
                            {
                                IGPCodedValueDomain feaDomain = new GPCodedValueDomainClass();
                                // update the sort list with the valid values for TradeArea fields
                                for (int i = 0; i < fields.Count; i++)
                                {
                                    strings.Add(fields[i]);
                                    feaDomain.AddStringCode(fields[i], fields[i]);
                                }
                                m_paramsSupport.SetDomain(ParametersValues.IN_TA_FIELDS, (IGPDomain)feaDomain);
                            }
                        }
                        else
                            m_paramsSupport.SetDomain(ParametersValues.IN_TA_FIELDS, null);
                    }


                    // Result of the benchmark option test is or-ed into isError, with NONE passed
                    // as its default.
                    isError |= m_paramsSupport.TestStringParam(ParametersValues.IN_BENCHMARK_OPTIONS, BenchmarkTypeValues.BENCH_NONE);

                    // Update benchmark parameter
                    while (!m_paramsSupport.Name2Parameter(ParametersValues.IN_BENCHMARK_TA).HasBeenValidated || !updateValues)
                    {
                        // Like the boundaries block, this loop runs at most once and ends with
                        // break. Any option other than USE_TRADE_AREA disables the benchmark trade
                        // area and clears its errors.
                        string benchString = m_paramsSupport.GetStringValue(ParametersValues.IN_BENCHMARK_OPTIONS);
                        if (benchString != BenchmarkTypeValues.BENCH_USE_TRADE_AREA)
                        {
                            m_paramsSupport.EnableParameter(ParametersValues.IN_BENCHMARK_TA, false);
                            m_paramsSupport.SetGoodParameter(ParametersValues.IN_BENCHMARK_TA);
                            break;
                        }
                        m_paramsSupport.EnableParameter(ParametersValues.IN_BENCHMARK_TA, true);
                        // Receives the first label of each row that yields features, so it ends as
                        // the first trade area of the last such row and becomes the default
                        // benchmark choice.
                        string taMasterName = "";
                        // The domain is rebuilt on each pass and holds the trade areas of every layer.
                        m_cvBoundaryDomain = new GPCodedValueDomainClass();
                        // Each row's features are chosen by its selection type and added as "layer
                        // : id" codes; execution builds the same labels, so a chosen benchmark
                        // matches a collected trade area unless it is in the removed list.
                        for (int i = 0; i < ((IGPValueTable)boundaries).RecordCount; i++)
                        {
                            // build tradearea names
                            IFeatureLayer layer = layers[i];
                            IGPValue idvalue = ((IGPValueTable)boundaries).GetValue(i, 1);
                            IGPValue id = m_paramsSupport.UnpackGPValue(idvalue, out isSentError);
                            string idname = id.GetAsText();
                            int nIdField = layer.FeatureClass.FindField(idname);

                            IGPValue querylimitvalue = ((IGPValueTable)boundaries).GetValue(i, 2);
                            IGPValue querylimit = m_paramsSupport.UnpackGPValue(querylimitvalue, out isSentError);
                            string querylimitname = querylimit.GetAsText();
                            IGPValue querylimitvalue2 = ((IGPValueTable)boundaries).GetValue(i, 3);
                            IGPValue querylimit2 = m_paramsSupport.UnpackGPValue(querylimitvalue2, out isSentError);
                            string querylimitname2 = querylimit2.GetAsText();

                            IFeature feature = null;
                            ICursor outIDLIst = null;
                            ISpatialFilter qf = new SpatialFilterClass();
                            qf.SubFields = layer.FeatureClass.OIDFieldName + "," + layer.FeatureClass.ShapeFieldName + "," + idname;
                            if (querylimitname != NoneString)
                                qf.AddField(querylimitname);
                            if (querylimitname2 != NoneString)
                                qf.AddField(querylimitname2);
                            IFeatureCursor fCursor = null;
                            IGPValue selectiontypevalue = ((IGPValueTable)boundaries).GetValue(i, 4);
                            IGPValue selectiontype = m_paramsSupport.UnpackGPValue(selectiontypevalue, out isSentError);
                            string strselectiontype = selectiontype.GetAsText();
                            switch (strselectiontype)
                            {
                                case "SELECTED":
                                    // In the selection attribute in the geoprocessing dialog ArcMap selects the Newly Selected items in the view first. (It is not in the geoprocessing selection.)
                                    // Hence, we need the proper ArcGIS API "SelectionSet" object to get the proper selections

                                    ISelectionSet ipSelSet = ((IFeatureSelection)layer).SelectionSet;
                                    // Searching the layer's selection set, not the feature class,
                                    // uses the map's current selection.
                                    ipSelSet.Search(qf, false, out outIDLIst);
                                    fCursor = outIDLIst as IFeatureCursor;
                                    break;
                                case "SINGLE":
                                    IGPValue singleIDvalue = ((IGPValueTable)boundaries).GetValue(i, 5);
                                    IGPValue singleID = m_paramsSupport.UnpackGPValue(singleIDvalue, out isSentError);
                                    string singleIDvalueName = singleID.GetAsText();
                                    // The where clause compares the ID field with the single ID,
                                    // quoted for string fields and left as a number otherwise; a
                                    // string field STORE_ID with "A1" gives STORE_ID='A1'.
                                    if (layer.FeatureClass.Fields.get_Field(nIdField).Type == esriFieldType.esriFieldTypeString)
                                        qf.WhereClause = string.Concat(idname, "=", ToSqlLiteral(singleIDvalueName, true));
                                    else
                                        qf.WhereClause = string.Concat(idname, "=", ToSqlLiteral(singleIDvalueName, false));
                                    fCursor = layer.FeatureClass.Search(qf, false);
                                    break;
                                // ALL and any unrecognized or empty selection type search every
                                // feature of the class.
                                case "ALL":
                                    fCursor = layer.FeatureClass.Search(qf, false);
                                    break;
                                // if not selected - take all
                                default:
                                    fCursor = layer.FeatureClass.Search(qf, false);
                                    break;
                            }
                            // Reset for every row, so each row's first feature overwrites the
                            // default benchmark label.
                            bool firstStep = true;
                            while ((feature = fCursor.NextFeature()) != null)
                            {
                                string layerID = feature.get_Value(nIdField).ToString();
                                string tradeareaname = GetUniqueTAName(layer, layerID);
                                m_cvBoundaryDomain.AddStringCode(tradeareaname, tradeareaname);
                                if (firstStep)
                                {
                                    taMasterName = tradeareaname;
                                    firstStep = false;
                                }
                            }
                        }
                        // The domain is set and the current value tested against it, with the
                        // recorded label as default.
                        m_paramsSupport.SetDomain(ParametersValues.IN_BENCHMARK_TA, (IGPDomain)m_cvBoundaryDomain);
                        isError |= m_paramsSupport.TestStringParam(ParametersValues.IN_BENCHMARK_TA, taMasterName);
                        break;
                    }

                    // Tests the layout choice with columns as default; its value is read next and
                    // again for the table output rule.
                    isError |= m_paramsSupport.TestStringParam(ParametersValues.OUT_LAYOUT_OPTIONS, LayoutOptionsValues.VARIABLES_IN_COLUMNS);

                    // Sort by check for output parameter
                    string strSortTAChoice = m_paramsSupport.GetStringValue(ParametersValues.OUT_LAYOUT_OPTIONS);
                    m_paramsSupport.TestBoolParameter(ParametersValues.OUT_SORT_TA, ref isError);
                    // With sorting off, the sort field and descending options are disabled and
                    // their errors cleared, so stale values raise nothing.
                    if (!m_paramsSupport.GetBoolValue(ParametersValues.OUT_SORT_TA))
                    {
                        m_paramsSupport.EnableParameter(ParametersValues.OUT_SORT_TA_FIELD, false);
                        m_paramsSupport.SetGoodParameter(ParametersValues.OUT_SORT_TA_FIELD);
                        m_paramsSupport.EnableParameter(ParametersValues.OUT_SORT_TA_DESCEND, false);
                        m_paramsSupport.SetGoodParameter(ParametersValues.OUT_SORT_TA_DESCEND);
                    }
                    else
                    {
                        m_paramsSupport.EnableParameter(ParametersValues.OUT_SORT_TA_DESCEND, true);
                        m_paramsSupport.TestBoolParameter(ParametersValues.OUT_SORT_TA_DESCEND, ref isError);

                        if (!m_paramsSupport.Name2Parameter(ParametersValues.OUT_SORT_TA_FIELD).HasBeenValidated || !updateValues)
                        {
                            // Sort field choices come from a VarInfo set up like the report
                            // columns: BDS layer, selected summarizations and trade area fields,
                            // each boundary layer's display feature class, the benchmark flag and
                            // the layout orientation.
                            VarInfo varInfo = new VarInfo();
                            varInfo.BDSFL = featureLayer;
                            ArrayList alDS = m_paramsSupport.GetMultiValuesList(ParametersValues.IN_SELECTED_SUMMARIZATIONS);
                            varInfo.DemoFields = SummProps.ArrayList2Strings(alDS);
                            ArrayList alTA = m_paramsSupport.GetMultiValuesList(ParametersValues.IN_TA_FIELDS);
                            varInfo.TAFields = SummProps.ArrayList2Strings(alTA);
                            foreach (IGeoFeatureLayer layer in layers)
                                varInfo.AddTA(layer.DisplayFeatureClass);
                            string benchString = m_paramsSupport.GetStringValue(ParametersValues.IN_BENCHMARK_OPTIONS);
                            bool isUsedTA = (benchString != BenchmarkTypeValues.BENCH_NONE);
                            varInfo.IsBenchmarking = isUsedTA;
                            // IsColumnsOrientation is true for the rows layout, matching how
                            // CalculateValues sets it for the writers.
                            if (m_paramsSupport.GetStringValue(ParametersValues.OUT_LAYOUT_OPTIONS) == LayoutOptionsValues.VARIABLES_IN_ROWS)
                                varInfo.IsColumnsOrientation = true;

                            string titleString = "", titleFieldString = "";

                            // GenerateTitleRow fills TitleRow, IsWaste and the per-column info
                            // read in the loop below.
                            varInfo.GenerateTitleRow();
                            m_string2fieldId = new Dictionary<string, IdLayerType>();

                            IGPCodedValueDomain domainSortByField = new GPCodedValueDomainClass();
                            // Columns marked IsWaste are skipped. A column with sort option none
                            // sets titleString, and the calculated columns after it reuse that
                            // text: "POP" followed by its difference and percent columns gives
                            // "POP", "POP (" + DifferenceTitle + ")" and "POP (" + PercentTitle +
                            // ")".
                            for (int hhh = 0; hhh < varInfo.TitleRow.Length; hhh++)
                            {
                                if (!varInfo.IsWaste[hhh])
                                {
                                    string titleValue = varInfo.TitleRow[hhh];
                                    IdLayerType info = varInfo.GetFieldInfo(hhh);
                                    if (info.SortOpt == esriBABenchmarkSortOptions.esriBABenchmarkSortNone)
                                        titleString = titleValue;
                                    if (!((info.SortOpt == esriBABenchmarkSortOptions.esriBABenchmarkSortNone) || (info.SortOpt == esriBABenchmarkSortOptions.esriBABenchmarkSortUnavailable)))
                                        titleValue = GetFieldByType(titleString, info.SortOpt);

                                    // A label already in the map gets one trailing space, so a
                                    // second "POP" is stored as "POP " and keeps its own entry.
                                    if (m_string2fieldId.ContainsKey(titleValue))
                                        titleValue += " ";

                                    // The first listed label becomes the default sort field.
                                    if (titleFieldString == "")
                                        titleFieldString = titleValue;

                                    domainSortByField.AddStringCode(titleValue, titleValue);
                                    // CalculateValues uses this map to turn the chosen label back
                                    // into a column id, layer kind and sort option.
                                    m_string2fieldId.Add(titleValue, info);
                                }
                            }
                            IGPParameterEdit gpTAField = m_paramsSupport.Name2Parameter(ParametersValues.OUT_SORT_TA_FIELD) as IGPParameterEdit;
                            gpTAField.Domain = (IGPDomain)domainSortByField;
                            isError |= m_paramsSupport.TestStringParam(ParametersValues.OUT_SORT_TA_FIELD, titleFieldString);
                        }
                    }

                    // Output folder is tested with the default folder name computed in
                    // ParameterInfo.
                    isError |= m_paramsSupport.TestDirectoryParam(ParametersValues.OUT_FOLDER, m_defaultDirectoryPath, false);

                    m_paramsSupport.TestBoolParameter(ParametersValues.OUT_NEED_REPORT_OUTPUT, ref isError);

                    // to avoid invalid values set
                    if (!m_paramsSupport.GetBoolValue(ParametersValues.OUT_NEED_REPORT_OUTPUT))
                    {
                        // Without report output, the report name and title are disabled and their
                        // errors cleared; with it, each is tested with its localized default.
                        m_paramsSupport.EnableParameter(ParametersValues.OUT_REPORT_NAME, false);
                        m_paramsSupport.SetGoodParameter(ParametersValues.OUT_REPORT_NAME);

                        m_paramsSupport.EnableParameter(ParametersValues.OUT_REPORT_TITLE, false);
                        m_paramsSupport.SetGoodParameter(ParametersValues.OUT_REPORT_TITLE);
                    }
                    else
                    {
                        isError |= m_paramsSupport.TestStringParam(ParametersValues.OUT_REPORT_NAME, RMW.GetStr("IDS_BM_DEFAULT_REPORT_NAME", this));
                        isError |= m_paramsSupport.TestStringParam(ParametersValues.OUT_REPORT_TITLE, RMW.GetStr("IDS_BM_DEFAULT_REPORT_TITLE", this));
                    }

                    m_paramsSupport.TestBoolParameter(ParametersValues.OUT_NEED_EXCEL_OUTPUT, ref isError);
                    m_paramsSupport.TestBoolParameter(ParametersValues.OUT_NEED_TABLE_OUTPUT, ref isError);

                    // The rows layout forces table output off and disables it; the columns layout
                    // enables it again but leaves its value as it is.
                    if (strSortTAChoice == LayoutOptionsValues.VARIABLES_IN_ROWS)
                    {
                        m_paramsSupport.SetBoolValue(ParametersValues.OUT_NEED_TABLE_OUTPUT, false);
                        m_paramsSupport.EnableParameter(ParametersValues.OUT_NEED_TABLE_OUTPUT, false);
                    }
                    if (strSortTAChoice == LayoutOptionsValues.VARIABLES_IN_COLUMNS)
                        m_paramsSupport.EnableParameter(ParametersValues.OUT_NEED_TABLE_OUTPUT, true);
                    // Checked after the layout rule, so the rows layout with report and Excel
                    // output off fails here even if the table had been on.
                    if (!m_paramsSupport.GetBoolValue(ParametersValues.OUT_NEED_REPORT_OUTPUT) && !m_paramsSupport.GetBoolValue(ParametersValues.OUT_NEED_EXCEL_OUTPUT) 
                        && !m_paramsSupport.GetBoolValue(ParametersValues.OUT_NEED_TABLE_OUTPUT))
                        m_paramsSupport.SetBadParameter(80289, 11, m_paramsSupport.ParamMessages); // Please select at least one output type.
                }
                catch (Exception ex)
                {
                    // Exceptions go to a dialog and are not rethrown, so the messages gathered so
                    // far are still returned.
                    MsgUtilities.ShowErrorDlg(ex);
                }
            }
            return m_paramsSupport.ParamMessages;
        }

        /// <summary>
        /// Write-only: takes an XML-serialized list of strings and replaces the removed list;
        /// entries are compared with GetUniqueTAName labels while trade areas are collected.
        /// </summary>
        public string RemovedFeatures
        {
            set
            {
                m_removedFeatures = XMLUtilities.DeserializeFromXml(value, typeof(List<string>)) as List<string>;
            }
        }

        /// <summary>
        /// Runs the base initialisation, then stores the selected summarizations for execution; the
        /// base result is returned unchanged.
        /// </summary>
        protected override bool InitFunction(IGPMessages messages)
        {
            bool res = base.InitFunction(messages);
            m_selDemoFields = m_paramsSupport.GetMultiValuesList(ParametersValues.IN_SELECTED_SUMMARIZATIONS);

            return res;
        }

        /// <summary>
        /// Each run gets a new builder, used by CalculateValues and released afterwards.
        /// Cancellation passes through unchanged, running out of memory becomes BAGPException 426,
        /// and other exceptions propagate as thrown.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            base.ExecuteFunction(messages);
            try
            {
                m_builder = new BenchmarkReportBuilderClass() as IBABenchmarkReportBuilder;
                CalculateValues(false);
                m_builder = null;
            }
            catch (CancelException) { throw; }
            catch (OutOfMemoryException ex)
            {
                throw new BAGPException(426, ex); // Cannot run tool; exceeded 3GB of memory. You may have selected too many Trade Areas for the selected layers.
            }
        }

        /// <summary>
        /// Collects the trade areas of every boundary row under one running index and feeds them to
        /// the builder unless sortOnly, then sets up demography, benchmark and sorting, starts the
        /// builder and reads its results in the builder's output order. One writer per requested
        /// output produces the files, which are listed in m_outputItems with the folder and a
        /// metadata file. With sortOnly true the builder still receives the sorting setup and is
        /// started, but gets no trade areas or data settings.
        /// </summary>
        private void CalculateValues(bool sortOnly)
        {
            bool isSentError;
            IGPValue boundaries = m_paramsSupport.UnpackGPValue(ParametersValues.IN_BOUNDARIES);
            ArrayList taFields = m_paramsSupport.GetMultiValuesList(ParametersValues.IN_TA_FIELDS);
            int layerCount = ((IGPValueTable)boundaries).RecordCount;
            // Maps each text-type trade area field to its index in the selected field list, first
            // entry kept; fields [POP, NAME, CITY] with NAME and CITY as text give {NAME: 1, CITY:
            // 2}.
            Dictionary<string, int> textFields = new Dictionary<string, int>();
            List<IFeatureLayer> layers = new List<IFeatureLayer>();
            WrapperDataSupport dataSupport = new WrapperDataSupport();
            dataSupport.TAFields = SummProps.ArrayList2Strings(taFields);

            // collect layers and the text fields among the trade area fields
            for (int layerIndex = 0; layerIndex < layerCount; layerIndex++)
            {
                IGPValue layerValue = ((IGPValueTable)boundaries).GetValue(layerIndex, 0);
                IFeatureLayer layer = m_paramsSupport.DecodeFeatureLayer(layerValue);
                // Unnamed layers are named from metadata the same way as in Validate, the metadata
                // layer name winning.
                if (layer.Name == "")
                {
                    MetadataValues md = new MetadataValues(layer.FeatureClass);
                    if (!string.IsNullOrEmpty(md.TradeAreaLayerName))
                        layer.Name = md.TradeAreaLayerName;
                    if (!string.IsNullOrEmpty(md.AnalysisLayerName))
                        layer.Name = md.AnalysisLayerName;
                    if (!string.IsNullOrEmpty(md.LayerName))
                        layer.Name = md.LayerName;
                }
                IFields fields = layer.FeatureClass.Fields;
                layers.Add(layer);
                for (int i = 0; i < taFields.Count; i++)
                {
                    string fieldName = (string)taFields[i];
                    // The type is checked in every layer, so a field counts as text as soon as any
                    // layer stores it as text.
                    if (!textFields.ContainsKey(fieldName) && SummProps.IsTextField(fields.get_Field(fields.FindField(fieldName)).Type))
                        textFields.Add(fieldName, i);
                }
            }

            // taCount runs across all layers and is the index the builder gets for each trade
            // area; taNames maps that index back to the trade area's label, and taInfos maps the
            // label to its details.
            int taCount = 0;
            object before = 0;
            object missing = Type.Missing;
            // The bag collects a copy of each trade area's extent; its envelope becomes the extent
            // of the computed average or median row.
            IGeometryBag extentsBag = new GeometryBagClass();
            int[] textFieldIndexes = new int[textFields.Count];
            IGeometryCollection extents = extentsBag as IGeometryCollection;
            Dictionary<string, TAInfo> taInfos = new Dictionary<string, TAInfo>();
            Dictionary<int, string> taNames = new Dictionary<int, string>();

            // add trade areas of every layer
            for (int layerIndex = 0; layerIndex < layerCount; layerIndex++)
            {
                IFeatureLayer layer = layers[layerIndex];
                // The display feature class is searched, while positions for the text and trade
                // area fields are taken from the layer's FeatureClass.
                IFeatureClass featureClass = ((IGeoFeatureLayer)layer).DisplayFeatureClass;
                IGPValue idValue = m_paramsSupport.UnpackGPValue(((IGPValueTable)boundaries).GetValue(layerIndex, 1), out isSentError);
                IGPValue nameValue = m_paramsSupport.UnpackGPValue(((IGPValueTable)boundaries).GetValue(layerIndex, 2), out isSentError);
                IGPValue descValue = m_paramsSupport.UnpackGPValue(((IGPValueTable)boundaries).GetValue(layerIndex, 3), out isSentError);
                IGPValue selectionValue = m_paramsSupport.UnpackGPValue(((IGPValueTable)boundaries).GetValue(layerIndex, 4), out isSentError);
                // The selection type text is matched against SELECTED, SINGLE and ALL.
                string selectionType = selectionValue.GetAsText();

                ISpatialFilter filter = new SpatialFilterClass();
                dalraRa.Common.Utilities.ApplySAGeometryFilter(filter, featureClass);
                filter.SubFields = featureClass.OIDFieldName;
                filter.AddField(featureClass.ShapeFieldName);
                string idFieldName = idValue.GetAsText();
                // If the row's ID field does not exist, the object ID field is used instead, so
                // ids fall back to object IDs.
                if (featureClass.FindField(idFieldName) == -1)
                    idFieldName = featureClass.OIDFieldName;
                int idFieldIndex = featureClass.FindField(idFieldName);
                filter.AddField(idFieldName);
                string nameFieldName = nameValue.GetAsText();
                int nameFieldIndex = featureClass.FindField(nameFieldName);
                if (nameFieldIndex != -1)
                    filter.AddField(nameFieldName);
                string descFieldName = descValue.GetAsText();
                int descFieldIndex = featureClass.FindField(descFieldName);
                if (descFieldIndex != -1)
                    filter.AddField(descFieldName);

                IFeature feature = null;
                ICursor cursor = null;
                IFeatureCursor featureCursor = null;
                // Each selected trade area field is added by name, its position found through the
                // layer's FeatureClass.
                for (int i = 0; i < dataSupport.TAFields.Length; i++)
                    filter.AddField(featureClass.Fields.get_Field(layer.FeatureClass.FindField(dataSupport.TAFields[i])).Name);

                // standard geography layers are calculated with their own method
                MetadataValues.StdGeoLevelsMd stdGeoMetadata = ReportFrameworkUtilities.GetStdGeoMetadata(featureClass);
                // Standard geography layers use a level-based calculation method. A local standard
                // geography layer is matched to a standard BDS class from the current dataset, and
                // a class that is itself a standard BDS is used as is; a failure in the match is
                // ignored and leaves the layer on the ordinary path.
                bool isStdGeo = false;
                bool useNewMetadata = false;
                IBADemoCalcMethod calcMethod = null;
                IFeatureClass stdGeoClass = null;
                if (stdGeoMetadata != null && stdGeoMetadata.IsLocal)
                {
                    IDataQuery dataQuery = DatasetUtilities.GetBADataQuery();
                    try
                    {
                        IFeatureClass bdsClass = dalraRa.Common.Utilities.GetStandardBdsOrCompatible(dataQuery, stdGeoMetadata.DSLayerID, DatasetUtilities.CurrentDatasetID, m_selDemoFields);
                        if (bdsClass != null)
                        {
                            stdGeoClass = bdsClass;
                            isStdGeo = true;
                        }
                    }
                    catch { }
                }
                else if (ReportFrameworkUtilities.FeatureClassIsStandardBDS(featureClass))
                {
                    stdGeoClass = featureClass;
                    isStdGeo = true;
                }
                // With a standard class, the calculation data source is set up from the current
                // dataset, the selected summarizations and that class, and the level-based method
                // is requested from the selector.
                if (isStdGeo && stdGeoClass != null)
                {
                    IBADemoCalcDataSource calcDataSource = new BADemoCalcDataSourceClass();
                    calcDataSource.Init(DatasetUtilities.CurrentDataset, DatasetUtilities.GetBADataQuery(), ReportFrameworkUtilities.FieldNames2Fields(new ArrayList(m_selDemoFields)), stdGeoClass);
                    IBADemoCalcMethodSelector selector = new BADemoCalcMethodSelectorClass();
                    selector.Init((BADemoCalcDataSource)calcDataSource, null);
                    calcMethod = selector.GetMethod(esriBADemoCalcMethods.esriBADemoCalcMethodStdGeoLevelBasedAreas, true);
                    // The newer metadata path is used when the stored metadata version parses to
                    // 9.2 or higher; "10.0" qualifies and "9.1" does not.
                    if (stdGeoMetadata != null && !string.IsNullOrEmpty(stdGeoMetadata.MetadataVersion))
                    {
                        if (isStdGeo && new Version(stdGeoMetadata.MetadataVersion) >= new Version("9.2"))
                            useNewMetadata = true;
                    }
                }

                // Selection types mirror the boundaries table: the layer's selection set, one ID,
                // or every feature.
                switch (selectionType)
                {
                    case "SELECTED":
                        ISelectionSet selectionSet = ((IFeatureSelection)layer).SelectionSet;
                        selectionSet.Search(filter, false, out cursor);
                        featureCursor = cursor as IFeatureCursor;
                        break;
                    case "SINGLE":
                        IGPValue singleIdValue = ((IGPValueTable)boundaries).GetValue(layerIndex, 5);
                        string singleId = m_paramsSupport.UnpackGPValue(singleIdValue, out isSentError).GetAsText();
                        // Same literal rule as in Validate: quoted for string ID fields, a number
                        // otherwise.
                        if (featureClass.Fields.get_Field(idFieldIndex).Type == esriFieldType.esriFieldTypeString)
                            filter.WhereClause = string.Concat(idFieldName, "=", ToSqlLiteral(singleId, true));
                        else
                            filter.WhereClause = string.Concat(idFieldName, "=", ToSqlLiteral(singleId, false));
                        featureCursor = featureClass.Search(filter, false);
                        break;
                    case "ALL":
                        featureCursor = featureClass.Search(filter, false);
                        break;
                }

                // storeName and desc are reset once per layer and overwritten only when the field
                // exists, so without a description field each trade area carries the localized
                // empty-description text.
                int fieldPos = 0;
                string taId = "";
                string storeName = "";
                string desc = RMW.GetStr("IDS_BM_EMPTY_DESC", this);
                // textFieldIndexes follows the key order of textFields, the same enumeration later
                // used to pick the text sort column, with no change to the dictionary in between.
                foreach (string textField in textFields.Keys)
                    textFieldIndexes[fieldPos++] = layer.FeatureClass.FindField(textField);
                while ((feature = featureCursor.NextFeature()) != null)
                {
                    // The ID text serves both for the label and for the ID column.
                    taId = feature.get_Value(idFieldIndex).ToString();
                    string taName = GetUniqueTAName(layer, taId);
                    // Removed trade areas are skipped before taCount advances, so the kept ones
                    // still get consecutive indexes 0, 1, 2 and so on.
                    if (m_removedFeatures.Contains(taName))
                        continue;

                    if (!sortOnly)
                    {
                        // Standard geography features go through the level-based method; all
                        // others are added as plain trade areas under the same index.
                        if (calcMethod != null)
                            m_builder.AddStdGeoLevelTradeArea(feature, taCount, calcMethod as BAStdGeoLevelBasedAreasMethod, useNewMetadata);
                        else
                            m_builder.AddTradeArea(feature, taCount);
                    }
                    if (nameFieldIndex > -1)
                        storeName = feature.get_Value(nameFieldIndex).ToString();
                    if (descFieldIndex > -1)
                        desc = feature.get_Value(descFieldIndex).ToString();

                    // The feature and layer are kept in TAInfo; the non-recycling search gives
                    // each feature its own object, so stored features are not overwritten by the
                    // next fetch.
                    TAInfo info = new TAInfo(taCount, layer, feature);
                    string[] textValues = new string[textFields.Count];
                    info.StoreName = storeName;
                    info.Desc = desc;
                    info.ID = taId;
                    // Text values are stored in textFieldIndexes order, matching the position
                    // later computed for the sort column.
                    for (int i = 0; i < textFieldIndexes.Length; i++)
                        textValues[i] = feature.get_Value(textFieldIndexes[i]).ToString();
                    info.TextValues = textValues;
                    // Add throws ArgumentException if two trade areas produce the same label, such
                    // as two rows naming the same layer with overlapping selections.
                    taInfos.Add(taName, info);
                    taNames[taCount++] = taName;
                    // The extent is cloned so the bag holds its own geometry.
                    extents.AddGeometry(((IClone)feature.Extent).Clone() as IGeometry, ref before, ref missing);
                }
                // taCount never decreases, so this can only fire on the first layer: if that layer
                // yields no trade areas, or all were removed, the run stops with 80032 even when
                // later layers have features.
                if (taCount == 0)
                    throw new BAGPUserInfoException(80032);
            }

            // Decoded in both modes; with online data it is only stored in dataSupport.
            IFeatureLayer bdsLayer = m_paramsSupport.DecodeFeatureLayer(ParametersValues.IN_BDS_FEATURE_LAYER);
            Variable[] onlineVars = null;
            if (!sortOnly)
            {
                if (UseOnlineDataInCurrentRunOfGPTool)
                {
                    // Online mode maps each selected summarization name to its variable through
                    // GESumms and gives the builder an online calculation method; local mode gives
                    // it the BDS layer and that layer's calculation settings.
                    onlineVars = SummProps.ArrayList2Strings(m_selDemoFields).Select(x => GESumms[x]).ToArray();
                    ((IDemoCalcSettingsGE)m_builder).ExternalDemoCalcMethod = (IBADemoCalcMethodGE)new OnlineDemoCalcMethodGE(onlineVars);
                }
                else
                {
                    m_builder.BDSFeatureLayer = bdsLayer;
                    IPropertySet calcSettings = dalraRa.Common.Utilities.GetDemoCalcSettings(bdsLayer.FeatureClass);
                    ((IDemoCalcSettings)m_builder).DemoCalcSettings = calcSettings;
                }
            }

            // text info columns
            string[] textInfoFields = new string[4];
            // The four text info columns in this order match sort IDs 0 to 3 used for text sorting
            // below.
            textInfoFields[0] = RMW.GetStr("IDS_BM_COL_TA_NAME", this);
            textInfoFields[1] = RMW.GetStr("IDS_BM_COL_AREA_ID", this);
            textInfoFields[2] = RMW.GetStr("IDS_BM_COL_STORE_NAME", this);
            textInfoFields[3] = RMW.GetStr("IDS_BM_COL_AREA_DESC", this);
            if (!sortOnly)
                m_builder.SelectedTextInfoFields = textInfoFields;

            // Demography field names are kept in dataSupport for the writers and passed to the
            // builder unless sortOnly.
            dataSupport.DemoFields = SummProps.ArrayList2Strings(m_selDemoFields);
            dataSupport.BDSFL = bdsLayer;
            dataSupport.VarsUsedForOnlineData = onlineVars;
            if (!sortOnly)
                m_builder.SelectedDemographyFields = dataSupport.DemoFields;
            // Trade area fields go to the builder only when some were selected.
            if (taFields.Count > 0 && !sortOnly)
                m_builder.SelectedTradeAreaFields = dataSupport.TAFields;

            if (!sortOnly)
            {
                IDSDataset dataset;
                IDataQuery dataQuery;
                // The current dataset and data query are handed to the builder for the
                // calculation.
                DatasetUtilities.GetDSDQObjects(out dataset, out dataQuery);
                m_builder.CurrentDataset = dataset;
                m_builder.BADataQuery = dataQuery;
            }

            // benchmark
            string benchTAName = "";
            int benchTAIndex = -1;
            string benchString = m_paramsSupport.GetStringValue(ParametersValues.IN_BENCHMARK_OPTIONS);
            // A benchmark trade area that was not collected, for instance because it is in the
            // removed list, turns benchmarking off without an error.
            if (benchString == BenchmarkTypeValues.BENCH_USE_TRADE_AREA)
            {
                benchTAName = m_paramsSupport.GetStringValue(ParametersValues.IN_BENCHMARK_TA);
                if (!taInfos.ContainsKey(benchTAName))
                    benchString = BenchmarkTypeValues.BENCH_NONE;
            }
            switch (benchString)
            {
                case BenchmarkTypeValues.BENCH_USE_AVERAGE:
                    if (!sortOnly)
                        m_builder.UseBenchmark(esriBABenchmarkOptions.esriBABenchmarkUseAverage, 0);
                    break;
                case BenchmarkTypeValues.BENCH_USE_MEDIAN:
                    if (!sortOnly)
                        m_builder.UseBenchmark(esriBABenchmarkOptions.esriBABenchmarkUseMedian, 0);
                    break;
                case BenchmarkTypeValues.BENCH_USE_TRADE_AREA:
                    // The benchmark trade area is relabelled "<benchmark> (<its name>)", the
                    // changed info is stored back under its key, and its builder index is passed
                    // to UseBenchmark.
                    TAInfo benchTAInfo = taInfos[benchTAName];
                    benchTAInfo.TAName = string.Concat(ColumnsValues.BENCHMARK, " (", benchTAInfo.TAName, ")");
                    benchTAIndex = benchTAInfo.TAIndex;
                    taInfos.Remove(benchTAName);
                    taInfos.Add(benchTAName, benchTAInfo);
                    if (!sortOnly)
                        m_builder.UseBenchmark(esriBABenchmarkOptions.esriBABenchmarkUseTradeArea, benchTAIndex);
                    break;
                case BenchmarkTypeValues.BENCH_NONE:
                    if (!sortOnly)
                        m_builder.UseBenchmark(esriBABenchmarkOptions.esriBABenchmarkNone, 0);
                    break;
            }

            // sorting
            bool sortDescend = m_paramsSupport.GetBoolValue(ParametersValues.OUT_SORT_TA_DESCEND);
            // With sorting off the sort field is a placeholder with option unavailable and id 0;
            // with it on, the chosen label is looked up in the map Validate built, which throws
            // KeyNotFoundException if the label is not there.
            IdLayerType sortField = new IdLayerType(0, false, esriBABenchmarkSortOptions.esriBABenchmarkSortUnavailable, esriBAUsedLayers.esriBAUsedLayersNone);
            if (m_paramsSupport.GetBoolValue(ParametersValues.OUT_SORT_TA))
                sortField = m_string2fieldId[m_paramsSupport.GetStringValue(ParametersValues.OUT_SORT_TA_FIELD)];
            m_builder.UseSortingTradeAreas(sortField.SortOpt, sortField.UsedLayer, sortField.ID, sortDescend);

            // A text column is handed over only for text fields outside the demography columns and
            // only when trade areas exist; other sorts pass null.
            if (sortField.UsedLayer == esriBAUsedLayers.esriBAUsedLayersDemography || !sortField.isTextField || taInfos.Count == 0)
                m_builder.TextColumnToSort = null;
            else
            {
                int extraRows = 0;
                // Average and median add a computed benchmark row, so the column gets one extra
                // slot; three trade areas with average give four entries, the last one "".
                if (benchString == BenchmarkTypeValues.BENCH_USE_MEDIAN || benchString == BenchmarkTypeValues.BENCH_USE_AVERAGE)
                    extraRows = 1;
                string[] sortColumn = new string[taInfos.Count + extraRows];
                // Positions in sortColumn are builder indexes: entry i belongs to taNames[i].
                if (sortField.UsedLayer == esriBAUsedLayers.esriBAUsedLayersTextInfo)
                {
                    for (int i = 0; i < taInfos.Count; i++)
                    {
                        TAInfo info = taInfos[taNames[i]];
                        switch (sortField.ID)
                        {
                            case 0: sortColumn[i] = info.TAName; break;
                            case 1: sortColumn[i] = info.ID; break;
                            case 2: sortColumn[i] = info.StoreName; break;
                            case 3: sortColumn[i] = info.Desc; break;
                        }
                    }
                }
                if (sortField.UsedLayer == esriBAUsedLayers.esriBAUsedLayersTradeArea && textFields.ContainsValue(sortField.ID))
                {
                    // textIndex is the position of the sort field's key in textFields, which is
                    // also its position in each TextValues array; with {NAME: 1, CITY: 2} and sort
                    // ID 2, textIndex is 1 and the CITY values are used.
                    int textIndex = 0;
                    foreach (string key in textFields.Keys)
                    {
                        if (textFields[key] == sortField.ID)
                            break;
                        textIndex++;
                    }
                    for (int i = 0; i < taInfos.Count; i++)
                        sortColumn[i] = taInfos[taNames[i]].TextValues[textIndex];
                }
                if (extraRows != 0)
                    sortColumn[taInfos.Count] = "";
                m_builder.TextColumnToSort = sortColumn;
            }
            // Start runs the builder with the tool's cancel tracker; the output order and results
            // are read after it returns.
            m_builder.SortOnly = sortOnly;
            ((IBABusinessObject)m_builder).Start(m_trackCancel);

            // outputs
            IReportMetadata reportMeta = null;
            // Each requested output adds an OutFiles entry; outPath is overwritten by each in
            // turn.
            List<OutFiles> outFiles = new List<OutFiles>();
            string outFolder = m_paramsSupport.GetStringValue(ParametersValues.OUT_FOLDER);
            string outPath = null;
            if (m_paramsSupport.GetStringValue(ParametersValues.OUT_NEED_REPORT_OUTPUT) == "CREATE_REPORT")
            {
                // A missing templates folder stops the run with 80162 before anything is written;
                // otherwise the report folder is created from the "Benchmark Report" template and
                // its created items join the tool outputs.
                string templatesFolder = dalraRa.Common.Utilities.GetReportTemplatesFolderPath();
                if (string.IsNullOrEmpty(templatesFolder))
                    throw new BAGPUserInfoException(80162);
                string templatePath = Path.Combine(templatesFolder, "Benchmark Report");
                dataSupport.ReportTemplateMeta = ReportTemplateMetadata.Deserialize(templatePath);
                dataSupport.ReportFormats = base.ReportFormats;
                string reportTitle = m_paramsSupport.GetStringValue(ParametersValues.OUT_REPORT_TITLE);
                List<object> createdItems;
                reportMeta = ReportFrameworkUtilities.CreateReportFolder(dataSupport.ReportTemplateMeta, outFolder, "ReportTemplate.rpt", reportTitle, out createdItems);
                ((List<object>)m_outputItems).AddRange(createdItems);
                outPath = Path.Combine(outFolder, reportMeta.Report.FileName);
                outFiles.Add(new OutFiles(OutFormats.createReport, outPath, reportTitle));
            }
            if (m_paramsSupport.GetStringValue(ParametersValues.OUT_NEED_EXCEL_OUTPUT) == "CREATE_EXCEL")
            {
                outPath = Path.Combine(outFolder, RMW.GetStr("IDS_BM_FILENAME_XLS", this));
                // Excel and table outputs attach to the report metadata, creating a new
                // ReportMetadata when no report was requested.
                ExcelPath = outPath;
                outFiles.Add(new OutFiles(OutFormats.createExcel, outPath, ""));
                if (reportMeta == null)
                    reportMeta = new ReportMetadata();
                reportMeta.SubItemInfos.Add(new ReportMetadata.SupportedTypeInfo(outPath, esriBAExtType.esriBAExtTypeExcel));
            }
            if (m_paramsSupport.GetStringValue(ParametersValues.OUT_NEED_TABLE_OUTPUT) == "CREATE_TABLE")
            {
                BAPropertiesUtilities.GetBAGlobalProperties();
                if (reportMeta == null)
                    reportMeta = new ReportMetadata();
                // Table output is a personal geodatabase or a dBASE file, depending on the current
                // output format setting.
                if (BAOutputFormatTypes.GetCurrentFormat() == BAOutputFormatTypes.PERSONAL_GEODATABASE)
                {
                    outPath = Path.Combine(outFolder, RMW.GetStr("IDS_BM_FILENAME_MDB", this));
                    reportMeta.SubItemInfos.Add(new ReportMetadata.SupportedTypeInfo(outPath, esriBAExtType.esriBAExtTypeMdb));
                }
                else
                {
                    outPath = Path.Combine(outFolder, RMW.GetStr("IDS_BM_FILENAME_DBF", this));
                    reportMeta.SubItemInfos.Add(new ReportMetadata.SupportedTypeInfo(outPath, esriBAExtType.esriBAExtTypeDbf));
                }
                // DbfPath holds the table path whichever of the two formats was chosen.
                DbfPath = outPath;
                outFiles.Add(new OutFiles(OutFormats.createTable, outPath, ""));
            }
            dataSupport.ReportMeta = reportMeta;

            WrapperFactory factory = new WrapperFactory();
            // Benchmarking is on for any option other than NONE, including a trade area benchmark
            // that was not dropped above.
            dataSupport.IsBenchmarking = benchString != BenchmarkTypeValues.BENCH_NONE;
            // True for any layout other than columns, which means the rows layout.
            dataSupport.IsColumnsOrientation = m_paramsSupport.GetStringValue(ParametersValues.OUT_LAYOUT_OPTIONS) != LayoutOptionsValues.VARIABLES_IN_COLUMNS;
            // -1 means no benchmark row; the loops below set it to the benchmark's position in the
            // output order.
            dataSupport.BenchIndex = -1;

            // taOrder lists builder indexes in output order; for average or median it also holds
            // -1 for the computed benchmark row.
            int[] taOrder = (int[])m_builder.OutTradeAreaOrder;
            List<object[]> values = new List<object[]>();
            List<double[]> differences = new List<double[]>();
            List<double[]> percents = new List<double[]>();
            List<double[]> indexes = new List<double[]>();
            IBABenchmarkReportBuilder2 builder2 = m_builder as IBABenchmarkReportBuilder2;
            // Results are fetched by builder index, not by output position, so the loops below
            // index them with taOrder entries.
            for (int i = 0; i < taOrder.Length; i++)
            {
                object value, difference, percent, index;
                builder2.GetBenchmarkResultFromTAEx(i, out value, out difference, out percent, out index);
                values.Add((object[])value);
                differences.Add((double[])difference);
                percents.Add((double[])percent);
                indexes.Add((double[])index);
            }

            // Without a benchmark only values are passed; the difference, percent and index arrays
            // are passed as null.
            if (benchString == BenchmarkTypeValues.BENCH_NONE)
            {
                for (int i = 0; i < taOrder.Length; i++)
                {
                    int taIndex = taOrder[i];
                    dataSupport.AddTA(taInfos[taNames[taIndex]], values[taIndex], null, null, null);
                }
            }
            if (benchString == BenchmarkTypeValues.BENCH_USE_TRADE_AREA)
            {
                for (int i = 0; i < taOrder.Length; i++)
                {
                    int taIndex = taOrder[i];
                    dataSupport.AddTA(taInfos[taNames[taIndex]], values[taIndex], differences[taIndex], percents[taIndex], indexes[taIndex]);
                    // BenchIndex records the benchmark trade area's output position, not its
                    // builder index.
                    if (taIndex == benchTAIndex)
                        dataSupport.BenchIndex = i;
                }
            }
            if (benchString == BenchmarkTypeValues.BENCH_USE_AVERAGE || benchString == BenchmarkTypeValues.BENCH_USE_MEDIAN)
            {
                for (int i = 0; i < taOrder.Length; i++)
                {
                    int taIndex = taOrder[i];
                    // The -1 entry is the computed benchmark row, whose results are read from the
                    // last index. With three trade areas and average, taOrder could be {2, -1, 0,
                    // 1}: the benchmark row uses results index 3 and BenchIndex becomes 1. That
                    // row has no layer or feature and takes the envelope of all collected extents.
                    if (taIndex != -1)
                        dataSupport.AddTA(taInfos[taNames[taIndex]], values[taIndex], differences[taIndex], percents[taIndex], indexes[taIndex]);
                    else
                    {
                        // the calculated benchmark row
                        taIndex = taOrder.Length - 1;
                        dataSupport.BenchIndex = i;
                        string benchType = benchString == BenchmarkTypeValues.BENCH_USE_MEDIAN ? ColumnsValues.MEDIAN : ColumnsValues.AVERAGE;
                        TAInfo benchRowInfo = new TAInfo(-1, null, null);
                        benchRowInfo.TAName = string.Concat(ColumnsValues.BENCHMARK, " (", benchType, ")");
                        benchRowInfo.Envelope = extentsBag.Envelope;
                        dataSupport.AddTA(benchRowInfo, values[taIndex], differences[taIndex], percents[taIndex], indexes[taIndex]);
                    }
                }
            }

            // Each wrapper is disposed right after saving, and the file name joins the outputs
            // only after its save returns.
            foreach (OutFiles outFile in outFiles)
            {
                using (IWrapper wrapper = factory.CreateWrapper(outFile, dataSupport, m_trackCancel))
                {
                    wrapper.Save();
                }
                ((List<object>)m_outputItems).Add(outFile.FileName);
            }

            // Metadata is written to metadata.xml in the output folder; this needs ReportMeta to
            // be set, which happens when at least one output is requested, as Validate demands.
            string metadataPath = Path.Combine(outFolder, "metadata.xml");
            dataSupport.ReportMeta.SerializeToFile(metadataPath);
            // ReportPath is built from the metadata's report file name even when no report was
            // requested.
            ReportPath = Path.Combine(outFolder, reportMeta.Report.FileName);
            ((List<object>)m_outputItems).Add(outFolder);
            ((List<object>)m_outputItems).Add(metadataPath);
        }
        #endregion

#region public properties

        /// <summary>
        /// Plain accessor over m_reportPath, set at the end of CalculateValues.
        /// </summary>
        public string ReportPath
        {
            get{
                return m_reportPath;
            }
            set
            {
                m_reportPath = value;
            }
        }
        
        /// <summary>
        /// Plain accessor over m_excelPath, set only when Excel output is requested.
        /// </summary>
        public string ExcelPath 
        {
            get
            {
                return m_excelPath;
            }
            set
            {
                m_excelPath = value;
            }
        }

        /// <summary>
        /// Plain accessor over m_dbfPath, set only when table output is requested.
        /// </summary>
        public string DbfPath
        {
            get
            {
                return m_dbfPath;
            }
            set
            {
                m_dbfPath = value;
            }
        }


#endregion

        #region inner classes and structs

		/// <summary>
		/// Localized benchmark labels, read from resources when the static fields initialise; they
		/// label the benchmark trade area and the computed average or median row.
		/// </summary>
		public struct ColumnsValues
        {
            public static string BENCHMARK = RMW.GetStr("IDS_BM_BENCHTYPE_MASTER", typeof(GPBenchmarkReport));
            public static string AVERAGE = RMW.GetStr("IDS_BM_BENCHTYPE_AVERAGE", typeof(GPBenchmarkReport));
            public static string MEDIAN = RMW.GetStr("IDS_BM_BENCHTYPE_MEDIAN", typeof(GPBenchmarkReport));
        }

        /// <summary>
        /// Internal benchmark option codes; they are also the labels listed in the option domain,
        /// so changing one changes both.
        /// </summary>
        public struct BenchmarkTypeValues
        {
            public const string BENCH_NONE = "NONE";
            public const string BENCH_USE_TRADE_AREA = "USE_TRADE_AREA";
            public const string BENCH_USE_AVERAGE = "USE_AVERAGE";
            public const string BENCH_USE_MEDIAN = "USE_MEDIAN";
        }

        /// <summary>
        /// Text values for the true and false states of the sort flags.
        /// </summary>
        public struct BooleansValues
        {
            public const string TRUE = "TRUE";
            public const string FALSE = "FALSE";
        }

        /// <summary>
        /// Internal layout codes; only VARIABLES_IN_COLUMNS leaves the table output enabled.
        /// </summary>
        public struct LayoutOptionsValues
        {
            public const string VARIABLES_IN_COLUMNS = "VARIABLES_IN_COLUMNS";
            public const string VARIABLES_IN_ROWS = "VARIABLES_IN_ROWS";
        }

        /// <summary>
        /// Parameter names registered in ParameterInfo and used for every lookup by name; each
        /// value is the actual parameter name, which can differ from the constant's own name.
        /// </summary>
        public struct ParametersValues
        {

            // input
            public const string IN_BOUNDARIES = "BOUNDARY_LAYERS";
            public const string IN_BDS_FEATURE_LAYER = "IN_IN_BDS_FEATURE_LAYER";
            public const string IN_SELECTED_SUMMARIZATIONS = "IN_SELECTED_SUMMARIZATIONS";
            public const string IN_TA_FIELDS = "IN_TA_FIELDS";
            public const string IN_BENCHMARK_OPTIONS = "IN_BENCHMARK_OPTIONS";
            public const string IN_BENCHMARK_TA = "IN_BENCHMARK_TA";

            // output
            public const string OUT_FOLDER = "OutFolder";
            public const string OUT_NEED_REPORT_OUTPUT = "NeedReportOutput";
            /// <summary>
            /// The report title parameter is named "BenchmarkReport", the same text as the tool
            /// name set in the constructor.
            /// </summary>
            public const string OUT_REPORT_TITLE = "BenchmarkReport";
            public const string OUT_REPORT_NAME = "OutReportName";
            public const string OUT_NEED_TABLE_OUTPUT = "NeedTableOutput";
            public const string OUT_NEED_EXCEL_OUTPUT = "NeedExcelOutput";
            public const string OUT_ADD_LAYER_NAME = "InAddLayerName";
            public const string OUT_SORT_TA = "InSortTA";
            public const string OUT_SORT_TA_FIELD = "InSortTAField";
            public const string OUT_SORT_TA_DESCEND = "InSortTADescend";
            public const string OUT_LAYOUT_OPTIONS = "InLayoutOptions";

        }

        #endregion
    }
}
