/*
 * Defines a geoprocessing tool that computes mean centre points for a customer point layer,
 * optionally split into clusters, and can optionally write a report of distances from existing
 * stores. ParameterInfo builds the parameter list. Validate enables and checks parameters and
 * stores the customer layer and output location in fields. InitFunction copies the parameter
 * values into an NSFunctionClass. ExecuteFunction runs that function, registers the output feature
 * class, fills and renders the optional report and saves a layer file. CleanUpFunction releases
 * the COM function afterwards, so the expected order is ParameterInfo, Validate, InitFunction,
 * ExecuteFunction, CleanUpFunction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Output;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.DataSourcesFile;

using BAInterfaces;
using BACommonInterfacesLib;
using BA9AlgorithmsLib;

using dalraRa.Common;
using dalraRa.FunctionFactory;
using dalraRa.ReportingRuntime;

namespace dalraRa.GpFunctions
{
    #region PIA

    #region PIA_NewStore

    /// <summary>
    /// COM-visible geoprocessing function whose fixed Guid and ProgId identify it to COM clients.
    /// It relies on fields of BaseReportsGPFunction such as m_paramsSupport, m_workspacePath,
    /// m_FCName and m_layerPath, which Validate fills and InitFunction and ExecuteFunction read.
    /// </summary>
    [ComVisible(true)]
    [Guid("31BBAF9F-B6B3-4a60-AE61-37280425104F")]
    [ProgId("dalraRa.Analysis.GPNewStore")]
    public class GPNewStore : BaseReportsGPFunction
    {
        /// <summary>
        /// Holds the same text as the template folder literal that ExecuteFunction and
        /// CreateReportMetadata combine with the report templates path.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate")]
        public static string REPORT_TEMPLATE_FOLDER_NAME = "Mean Store Center";

        /// <summary>
        /// Sets the tool's internal name, its localized display name and description, its category,
        /// its metadata file and its help context. It also sets the shared function factory
        /// instance.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        public GPNewStore()
        {
            m_name = "MeanStoreCenter";
            m_displayName = RMW.GetStr("IDS_GPMEANSTORECENTER", this);
            m_category = "Analysis";
            m_description = RMW.GetStr("IDS_GPMEANSTOREDESC", this);
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "MeanStoreCenter_ba.xml";
            m_helpContext = 15010006;
        }

        #region GPBASE properties

        /// <summary>
        /// Rebuilds the whole parameter list on every read. The tool's own parameters come first,
        /// then the base class parameters, then the mean points layer. If any step throws, the
        /// error is shown in a dialog and the parameters added up to that point are returned.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // The base parameters are fetched before the support object is cleared, so
                    // that AddRangeParameters can append them further down.
                    IArray parameters = base.ParameterInfo;
                    // Clearing first means that repeated reads do not add duplicate parameters.
                    m_paramsSupport.Clear();

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam("CustomerLayer", RMW.GetStr("IDS_GPPARAMCUSTLAYER", this)));

                    IGPFieldDomain storeIDDomain = new GPFieldDomainClass();
                    storeIDDomain.AddKeyField("<none>");
                    storeIDDomain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeString);
                    storeIDDomain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger);
                    storeIDDomain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger);
                    storeIDDomain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSingle);
                    storeIDDomain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeDouble);

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam("LinkField", RMW.GetStr("IDS_GPPARMASSSTOREID", this), "CustomerLayer", storeIDDomain));

                    IGPFieldDomain spendDomain = new GPFieldDomainClass();
                    spendDomain.AddKeyField("<none>");
                    spendDomain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger);
                    spendDomain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger);
                    spendDomain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSingle);
                    spendDomain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeDouble);

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam("CustomerWeightField", RMW.GetStr("IDS_GPPARAMCUSTWEIGHTFIELD", this), "CustomerLayer", spendDomain));

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam("UseSelectedFeatures", RMW.GetStr("IDS_GPPARAMUSESELECTEDFEATURESONLY", this), false), "CustomerLayer");

                    IGPParameterEdit dedOutput = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_GPPARAMOUTPUTFC", this));
                    m_paramsSupport.AddParameter(dedOutput, "CustomerLayer");

                    // Report Output
                    IGPParameterEdit needReport = m_paramsSupport.CreateInputBoolParam(IN_NEED_REPORT_OUTPUT, IN_NEED_REPORT_OUTPUT_DISP, "CREATE_REPORT", "DONT_CREATE_REPORT", true);
                    // The creation call passes true as the default, but the value set just below
                    // replaces it with false, so the report option starts unchecked.
                    needReport.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    IGPBoolean defaultVal = new GPBooleanClass();
                    defaultVal.Value = false;
                    needReport.Enabled = true;
                    needReport.Value = (IGPValue)defaultVal;
                    m_paramsSupport.AddParameter(needReport);

                    // The store layer, its ID field, the distance method and the report title and
                    // file all start disabled. Validate enables them only when the report option
                    // is checked.
                    IGPParameterEdit inputStoreLayer = m_paramsSupport.CreateInputFLParam("InputFeatureLayer", RMW.GetStr("IDS_GPPARAMSTORELAYER", this));
                    inputStoreLayer.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    inputStoreLayer.Enabled = false;
                    m_paramsSupport.AddParameter(inputStoreLayer);

                    IGPParameterEdit storeFCNameField = m_paramsSupport.CreateInputFieldParamWithoutOID("IDField", RMW.GetStr("IDS_GPPARAMSTOREIDFIELD", this), "InputFeatureLayer");
                    storeFCNameField.Enabled = false;
                    storeFCNameField.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(storeFCNameField);

                    // The negation of whether drive times can be built is passed to the
                    // travel-time options parameter.
                    bool canCalculateFastCost = Common.BAServiceAreaSolversFactory.CanBuildDriveTime();
                    IGPParameterEdit calculateMethod = m_paramsSupport.CreateInputTravelTimeOptionsParam("DistanceCalculateMethod", RMW.GetStr("IDS_GPPARAMDISTCALCMETHOD", this), !canCalculateFastCost);
                    calculateMethod.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    calculateMethod.Enabled = false;
                    m_paramsSupport.AddParameter(calculateMethod, IN_NEED_REPORT_OUTPUT);

                    // Either an available dataset or StreetMap data decides this flag, and its
                    // negation is passed to the measure units parameter.
                    bool spatialAnalystIsAvailable = (DatasetUtilities.IsDatasetAvailable || Utilities.StreetMapDataIsAvailable());
                    IGPParameterEdit unitsFastCost = m_paramsSupport.CreateInputDriveTimeMeasureUnitParam(IN_MEASURE_UNITS, RMW.GetStr("IDS_GPPARAMMEASUREUNITS", this), !spatialAnalystIsAvailable);
                    unitsFastCost.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(unitsFastCost);

                    IGPParameterEdit reportTitle = m_paramsSupport.CreateInputStringParam(IN_REPORT_TITLE, IN_REPORT_TITLE_DISP, RMW.GetStr("IDS_MEAN_STORE_REPORT_TITLE", this));
                    reportTitle.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    reportTitle.Enabled = false;
                    m_paramsSupport.AddParameter(reportTitle, IN_NEED_REPORT_OUTPUT);

                    // The free name from the report folder is used as a directory, and the report
                    // file name is placed inside it. For example, a free name ending in
                    // MeanStoreCenter gives ...\MeanStoreCenter\MeanStoreCenter.rpt. Validate
                    // compares the report file against this field, so this getter must run before
                    // Validate.
                    m_defaultReportPath = IOUtilities.GetFreeFilename(ReportFrameworkUtilities.GetReportFolderPath(), "MeanStoreCenter");
                    m_defaultReportPath = Path.Combine(m_defaultReportPath, MEAN_STORE_REPORT_FILE);

                    IGPParameterEdit reportOutput = m_paramsSupport.CreateOutputParam(OUT_REPORT_FILE, OUT_REPORT_FILE_DISP, new DEFileTypeClass(), m_defaultReportPath);
                    reportOutput.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    reportOutput.Enabled = false;
                    m_paramsSupport.AddParameter(reportOutput, IN_NEED_REPORT_OUTPUT);

                    // Make Cluters Params
                    IGPParameterEdit makeClusters = m_paramsSupport.CreateInputBoolParam(IN_MAKE_CLUSTERS, IN_MAKE_CLUSTERS_DISP, false);
                    // Clustering is off by default. The cluster count below, defaulting to "10",
                    // depends on this flag and is enabled by Validate only when the flag is set.
                    makeClusters.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    makeClusters.Enabled = true;
                    m_paramsSupport.AddParameter(makeClusters);

                    IGPParameterEdit clustersCount = m_paramsSupport.CreateInputParam(IN_CLUSTERS_COUNT, IN_CLUSTERS_COUNT_DISP, new GPLongTypeClass(), "10" );
                    clustersCount.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    clustersCount.Enabled = false;
                    clustersCount.AddDependency(IN_MAKE_CLUSTERS);
                    m_paramsSupport.AddParameter(clustersCount);

                    // Base parameters are appended only when the base class returned an array.
                    if (parameters != null)
                    {
                        m_paramsSupport.AddRangeParameters(parameters);
                    }

                    // * Optional Parameters added after AddRangeParameters call
                    IGPParameterEdit pMeanPointsLayer = m_paramsSupport.CreateInputFLParam( IN_MEAN_POINTS_LAYER, RMW.GetStr("IN_MEAN_POINTS_LAYER", this));
                    // The looked-up text serves both as this parameter's name and as its display
                    // name, because IN_MEAN_POINTS_LAYER holds the same resource string.
                    pMeanPointsLayer.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(pMeanPointsLayer);

                    m_paramsSupport.RearrangeParameters();
                }
                catch (Exception ex)
                {
                    MsgUtilities.ShowErrorDlg(ex);
                }

                return m_paramsSupport.Parameters;
            }
        }
        #endregion

        #region GPBASE validate (update, error)

        /// <summary>
        /// These names tie ParameterInfo, Validate and InitFunction to the same parameters. The RMW
        /// lookups run once, when the type is first initialized, using the GPNewStore type as the
        /// resource owner.
        /// </summary>
        public static string IN_NEED_REPORT_OUTPUT = "InNeedReportOutput";
        public static string IN_REPORT_TITLE = "InReportTitle";
        public static string IN_REPORT_DISP = "New Store Center Report";
        public static string IN_REPORT_FILE = "InReportFile";
        public static string IN_REPORT_TITLE_DISP = RMW.GetStr("IDS_OUTPUT_OPTIONS", typeof(GPNewStore));
        public static string IN_NEED_REPORT_OUTPUT_DISP = RMW.GetStr("IDS_CREATE_REPORT", typeof(GPNewStore));//"Output Report File?";
        public static string OUT_REPORT_FILE = "ReportFile";
        public static string OUT_REPORT_FILE_DISP = RMW.GetStr("IDS_REPORT_OUTPUT", typeof(GPNewStore));//"Report File";

        public static string IN_MAKE_CLUSTERS_DISP = RMW.GetStr("IDS_MAKE_CLUSTERS", typeof(GPNewStore));  // "cluster output?"
        public static string IN_CLUSTERS_COUNT_DISP = RMW.GetStr("IDS_CLUSTERS_COUNT", typeof(GPNewStore));
        public static string MEAN_STORE_REPORT_FILE = "MeanStoreCenter.rpt";
        public static string IN_MEAN_POINTS_LAYER = RMW.GetStr("IN_MEAN_POINTS_LAYER", typeof(GPNewStore));

        const int WEIGHT_FIELD_LENGTH = 20;
        public const string IN_MEASURE_UNITS = "MeasureUnits";
        public const string IN_MAKE_CLUSTERS = "InMakeClusters";
        public const string IN_CLUSTERS_COUNT = "InClustersCount";

        /// <summary>
        /// Runs on every parameter change and on the final check. Within one call, a parameter is
        /// re-tested only if it has not been validated yet, or if updateValues is false. Exceptions
        /// are shown in a dialog, and the messages collected so far are still returned.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            using (new WaitCursor())
            {
                try
                {
                    // The base class validates its own parameters first, so the checks below can
                    // override their state.
                    base.Validate(paramvalues, updateValues, envMgr);
                    bool usageProblem = false;

                    // --- Validate Customer Layer ---
                    if (!m_paramsSupport.Name2Parameter("CustomerLayer").HasBeenValidated || !updateValues)
                    {
                        // Only point layers are accepted. The decoded layer is kept in
                        // m_custFeatureLayer, which InitFunction, ExecuteFunction and
                        // GetOutputFields read later, so Validate must run before those.
                        m_paramsSupport.TestInputDataElementParameter(new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, "CustomerLayer", ref usageProblem, m_checkDerived);
                        m_custFeatureLayer = m_paramsSupport.DecodeFeatureLayer("CustomerLayer");
                    }

                    // --- Validate useSelectedOnly ---
                    m_paramsSupport.TestUseSelectedOnlyParameter("UseSelectedFeatures", updateValues, ref usageProblem);

                    // --- Validate the output as a FeatureClass ---
                    if (!m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated || !updateValues)
                    {
                        // A default output path derived from the customer layer is generated only
                        // while values are being updated and the customer layer is not flagged
                        // bad.
                        if (updateValues && !m_paramsSupport.IsParameterBad("CustomerLayer"))
                        {
                            m_paramsSupport.GenerateDefaultOutputPath("CustomerLayer", "OutputFeatureClass", "");	// No Extension Desired
                            m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
                        }
                        IGPValue value = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
                        // Splits the output value into workspace type, workspace path, feature
                        // class name and layer file path. InitFunction, ExecuteFunction and
                        // GetOutputFields use these fields.
                        GPFunctionUtilities.ParseOutputDEFeatureClass(value, m_paramsSupport.EnvManager, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
                    }

                    // --- Check LinkField ---
                    m_paramsSupport.SetGoodParameter("LinkField");
                    // Both field parameters are reset to good before they are tested, so an error
                    // from an earlier pass does not stay attached once the field is corrected.
                    m_paramsSupport.TestFieldParameter("LinkField", ref usageProblem);

                    // --- Check CustomerWeightField ---
                    m_paramsSupport.SetGoodParameter("CustomerWeightField");
                    m_paramsSupport.TestFieldParameter("CustomerWeightField", ref usageProblem);

                    // The report option drives the enabled state of all report parameters at once.
                    bool needReportOutput = m_paramsSupport.GetBoolValue(IN_NEED_REPORT_OUTPUT);
                    m_paramsSupport.EnableParameter("InputFeatureLayer", needReportOutput);
                    m_paramsSupport.EnableParameter("IDField", needReportOutput);
                    m_paramsSupport.EnableParameter("DistanceCalculateMethod", needReportOutput);
                    m_paramsSupport.EnableParameter(IN_MEASURE_UNITS, needReportOutput);
                    m_paramsSupport.EnableParameter(IN_REPORT_TITLE, needReportOutput);
                    m_paramsSupport.EnableParameter(OUT_REPORT_FILE, needReportOutput);
                    // With no report, the disabled title, file and units parameters are forced to
                    // good so they cannot block the run.
                    if (!needReportOutput)
                    {
                        m_paramsSupport.SetGoodParameter(IN_REPORT_TITLE);
                        m_paramsSupport.SetGoodParameter(OUT_REPORT_FILE);
                        m_paramsSupport.SetGoodParameter(IN_MEASURE_UNITS);
                    }
                    else
                    {
                        // --- Initialize parameters ---
                        usageProblem |= m_paramsSupport.TestStringParam(IN_REPORT_TITLE, RMW.GetStr("IDS_MEAN_STORE_REPORT_TITLE", this));//"Mean Store Center Report"
                        // Each test returns whether it found a problem, and the results are OR-ed
                        // into usageProblem.
                        usageProblem |= m_paramsSupport.TestReportFileNameParam(OUT_REPORT_FILE, m_defaultReportPath);
                        usageProblem |= m_paramsSupport.TestStringParam("DistanceCalculateMethod", "STRAIGHT_LINE_DISTANCE");
                        m_calculateMethod = m_paramsSupport.GetTravelTimeType("DistanceCalculateMethod");

                        m_units = m_paramsSupport.GetMeasureUnit(IN_MEASURE_UNITS);
                        // The units are read both as a value and as an emptiness flag, because an
                        // empty value and esriUnknownUnits are handled the same way below.
                        bool measureUnitsIsNull = m_paramsSupport.UnpackGPValue(IN_MEASURE_UNITS).IsEmpty();

                        // Distance methods need real units. For example, straight line distance
                        // with empty or unknown units is set to miles. Drive time needs unknown
                        // units, because ExecuteFunction labels drive times as minutes. For
                        // example, drive time with miles selected is reset to unknown, while drive
                        // time already set to unknown is left alone.
                        if (m_calculateMethod != esriDistanceCalcType.esriDistanceCalcDriveTime)
                        {
                            if (measureUnitsIsNull || m_units == esriUnits.esriUnknownUnits)
                                m_paramsSupport.SetDriveTimeMeasureUnitValue(IN_MEASURE_UNITS, esriUnits.esriMiles);
                        }
                        else if (measureUnitsIsNull || m_units != esriUnits.esriUnknownUnits)
                        {
                            m_paramsSupport.SetDriveTimeMeasureUnitValue(IN_MEASURE_UNITS, esriUnits.esriUnknownUnits);
                        }
                    }

                    // The cluster count is enabled only while clustering is requested.
                    bool needClusters = m_paramsSupport.GetBoolValue(IN_MAKE_CLUSTERS);
                    m_paramsSupport.EnableParameter(IN_CLUSTERS_COUNT, needClusters);
                    if (needClusters)
                    {
                        // GetLongValue may throw on an empty or non-numeric value. That exception
                        // is swallowed, so clusterValue stays 0 and the count is flagged bad, as
                        // is any value of zero or less. For example, "10" passes, while "0" or an
                        // empty value fails.
                        int clusterValue = 0;
                        try
                        {
                            clusterValue = m_paramsSupport.GetLongValue(IN_CLUSTERS_COUNT);
                        }
                        catch
                        {

                        }
                        if (clusterValue > 0)
                        {
                            m_paramsSupport.SetGoodParameter(IN_CLUSTERS_COUNT);
                        }
                        else
                        {
                            m_paramsSupport.SetBadParameter(IN_CLUSTERS_COUNT, 80008, IN_CLUSTERS_COUNT_DISP); //Cluster count is invalid
                        }

                        if (m_paramsSupport.IsParameterBad("LinkField") || m_paramsSupport.GetStringValue("LinkField") == "<none>")
                            m_paramsSupport.SetGoodParameter(IN_MAKE_CLUSTERS);
                        else
                            m_paramsSupport.SetBadParameter(IN_MAKE_CLUSTERS, 80029);
                    }

                    // The optional mean points layer must also be a point layer when one is given.
                    if (!m_paramsSupport.Name2Parameter(IN_MEAN_POINTS_LAYER).HasBeenValidated || !updateValues)
                    {
                        m_paramsSupport.TestInputDataElementParameter(new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, IN_MEAN_POINTS_LAYER, ref usageProblem, m_checkDerived);
                    }
                }
                catch (Exception ex)
                {
                    MsgUtilities.ShowErrorDlg(ex);
                }
            }
            return m_paramsSupport.ParamMessages;
        }

        #endregion

        #region GPBASE execute

        /// <summary>
        /// m_custFeatureLayer is set by Validate. The other fields below are filled by InitFunction
        /// and read by ExecuteFunction.
        /// </summary>
        ESRI.ArcGIS.Carto.IFeatureLayer m_custFeatureLayer;
        bool m_useSelectedCustomers;
        string m_weightField;

        /// <summary>
        /// The COM function instance created in InitFunction. Both CleanUpFunction and the failure
        /// path of ExecuteFunction release it and set it to null, so it is never released twice.
        /// </summary>
        INSFunction3 m_func;
        IWorkspace m_outputWS;
        string m_inStoreIDFieldName;

        /// <summary>
        /// The report fields are read only when m_needReport is true. Otherwise they keep whatever
        /// values they had before.
        /// </summary>
        bool m_needReport;
        IFeatureClass m_storeFC;
        string m_storeIDFieldName;
        esriDistanceCalcType m_calculateMethod;
        esriUnits m_units;
        string m_reportFile;
        string m_reportTitle;
        int m_clustersCount;
        /// <summary>
        /// Set by ParameterInfo and used by Validate as the reference value for the report file
        /// parameter.
        /// </summary>
        private string m_defaultReportPath;

        #region cursor wrapper
        /// <summary>
        /// Owns a non-buffered insert cursor on a table and releases the COM cursor when disposed.
        /// ExecuteFunction uses it with "using" so the cursor is released even if a row insert
        /// throws.
        /// </summary>
        private class CursorWrapper : IDisposable
        {
            public ICursor Cursor;

            /// <summary>
            /// Private, so a wrapper can only be created around a table's insert cursor.
            /// </summary>
            private CursorWrapper()
            {
            }
            public CursorWrapper(ITable table)
            {
                Cursor = table.Insert(false);
            }

            public void Dispose()
            {
                // The COM release runs only when the cursor is a runtime-callable wrapper.
                if (Marshal.IsComObject(Cursor)) Marshal.ReleaseComObject(Cursor);
            }
        }
        #endregion
        /// <summary>
        /// Copies the validated parameter values into a new NSFunctionClass and sets its output
        /// workspace and feature class name. Cancellation is rethrown unchanged. Any other failure
        /// is wrapped as BAGPException 80004 with the tool's display name.
        /// </summary>
        protected override bool InitFunction(IGPMessages messages)
        {
            if (!base.InitFunction(messages))
                return false;

            // Progress runs from 0 to 4 in steps of 1. ExecuteFunction advances it once before
            // building the renderer.
            ProgressorUtilities.SetRange(m_trackCancel, 0, 4, 1);

            try
            {
                ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_GPPROGRESSBUILDINGNEWSTORE", this));
                // Handle custom parameters
                m_inStoreIDFieldName = m_paramsSupport.GetField("LinkField").Name;
                m_weightField = m_paramsSupport.GetField("CustomerWeightField").Name;
                m_useSelectedCustomers = m_paramsSupport.GetBoolValue("UseSelectedFeatures");
                m_needReport = m_paramsSupport.GetBoolValue(IN_NEED_REPORT_OUTPUT);

                // Without clustering, the cluster count is 1, which gives a single mean centre.
                if (m_paramsSupport.GetBoolValue(IN_MAKE_CLUSTERS))
                    m_clustersCount = m_paramsSupport.GetLongValue(IN_CLUSTERS_COUNT);
                else
                    m_clustersCount = 1;

                // Store layer, ID field, distance method, units, report path and title are read
                // only for a report run.
                if (m_needReport)
                {
                    m_storeIDFieldName = m_paramsSupport.GetField("IDField").Name;
                    m_storeFC = m_paramsSupport.DecodeFeatureLayer("InputFeatureLayer").FeatureClass;
                    m_calculateMethod = m_paramsSupport.GetTravelTimeType("DistanceCalculateMethod");
                    m_units = m_paramsSupport.GetMeasureUnit(IN_MEASURE_UNITS);
                    m_reportFile = m_paramsSupport.GetGPValueAsText(OUT_REPORT_FILE);
                    m_reportTitle = m_paramsSupport.GetStringValue(IN_REPORT_TITLE);
                }

                // The optional mean points layer, when decoded, supplies the initial mean points
                // of the function.
                ESRI.ArcGIS.Carto.IFeatureLayer meanPoints = m_paramsSupport.DecodeFeatureLayer( IN_MEAN_POINTS_LAYER );

                // Create the new function
                m_func = new NSFunctionClass();
                // The workspace is kept in m_outputWS because ExecuteFunction reopens the output
                // feature class from it by m_FCName.
                m_outputWS = CreateWorkspace(m_workspacePath, m_wsType);
                m_func.OutputWorkspace = m_outputWS;
                m_func.OutputFeatureClassName = m_FCName;

                // Map the parameters
                m_func.CustomerLayer = m_custFeatureLayer;
                m_func.UseSelectedCustomers = m_useSelectedCustomers;
                m_func.CustomerWeightField = m_weightField;
                m_func.StoreIDField = m_inStoreIDFieldName;
                m_func.ClustersCount = m_clustersCount;

                if( meanPoints != null )
                {
                    m_func.InitialMeanPoints = meanPoints.FeatureClass;
                }

                // Get Study Area from extension
                IBAExtension extension = Utilities.GetBAExtension() as IBAExtension;
                // The analysis extent is used as the study area only when the extension is
                // available.
                if (extension != null)
                {
                    m_func.StudyAreaShape = extension.AnalysisExtent;
                }

                // Get properties ( from Global properties now )
                IBA9PropertySet properties = BAPropertiesUtilities.GetBAGlobalProperties();
                // Iteration and run counts come from global properties. A missing property, a
                // non-numeric text or a value of zero or less leaves the function's own setting
                // unchanged. For example, "0" is ignored and "abc" throws a FormatException, which
                // is caught.
                try
                {
                    int iterations = Int32.Parse(properties.GetProperty("MeanStoreCenterIterationsCount") as string);
                    if (iterations > 0)
                    {
                        m_func.IterationsCount = iterations;
                    }
                }
                catch { }

                try
                {
                    int runs = Int32.Parse(properties.GetProperty("MeanStoreCenterRunsCount") as string);
                    if (runs > 0)
                    {
                        m_func.RunsCount = runs;
                    }
                }
                catch { }
            }
            catch (CancelException)
            {
                // Cancellation is rethrown as is, so it is not turned into a BAGPException.
                throw;
            }
            catch (Exception ex)
            {
                throw new BAGPException(80004, ex, DisplayName);
            }
            return true;
        }

        /// <summary>
        /// Builds a JPEG exporter at a resolution of 300, with pixel bounds copied from the view's
        /// export frame. The frame's left, top, right and bottom values are passed in that order as
        /// xmin, ymin, xmax and ymax.
        /// </summary>
        private IExport CreateExporter(IActiveView activeView)
        {
            IExport export = new ExportJPEGClass();

            export.Resolution = 300;

            tagRECT exportRect = activeView.ExportFrame;
            IEnvelope pixelBounds = new EnvelopeClass();

            pixelBounds.PutCoords(exportRect.left, exportRect.top, exportRect.right, exportRect.bottom);
            export.PixelBounds = pixelBounds;

            return export;
        }

        /// <summary>
        /// Backing field for ShowMap, which defaults to true.
        /// </summary>
        private bool m_ShowMap = true;
        public bool ShowMap
        {
            get
            {
                return m_ShowMap;
            }
            set
            {
                m_ShowMap = value;
            }
        }

        private static void CheckStoreIDs(IFeatureClass custs, IFeatureClass stores, string storeIDinCusts, string storeIDinStores, out List<string> badIDs)
        {
            badIDs = new List<string>();
            if (!String.IsNullOrEmpty(storeIDinCusts) && storeIDinCusts != "<none>" &&
                !String.IsNullOrEmpty(storeIDinStores) && storeIDinStores != "<none>")
            {
                List<string> ids = new List<string>();
                int hstFieldIdx;
                object id;

                // The first pass collects the distinct store IDs as strings. The wrapper disposes
                // the recycling cursor once the loop ends.
                using (FeatureCursorWrapper fWrap = new FeatureCursorWrapper(stores.Search(new QueryFilterClass(), true)))
                {
                    hstFieldIdx = fWrap.Cursor.FindField(storeIDinStores);

                    foreach (IFeature f in fWrap)
                    {
                        id = f.get_Value(hstFieldIdx);
                        if (id != null && !ids.Contains(id.ToString()))
                        {
                            ids.Add(id.ToString());
                        }
                    }
                }

                int cstFieldIdx = -1;
                using (FeatureCursorWrapper fWrap = new FeatureCursorWrapper(custs.Search(new QueryFilterClass(), true)))
                {
                    cstFieldIdx = fWrap.Cursor.FindField(storeIDinCusts);
                    foreach (IFeature f in fWrap)
                    {
                        id = f.get_Value(cstFieldIdx);
                        // Each unmatched ID is added only once, even when many customers carry it.
                        if (id != null && !ids.Contains(id.ToString()) && !badIDs.Contains(id.ToString()))
                        {
                            badIDs.Add(id.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the store IDs, runs the mean centre function, registers its output and, for a
        /// report run, fills the report table and builds the report. Finally it saves a rendered
        /// layer file. On any failure the COM function is released before the exception is
        /// rethrown.
        /// </summary>
        protected override void ExecuteFunction(ESRI.ArcGIS.Geodatabase.IGPMessages messages)
        {
            try
            {
                // Validate the Stores
                if (m_needReport)
                {
                    List<string> missingStores;
                    // The report needs every customer link value to match a store, so any mismatch
                    // stops the run with a user message that lists the IDs, separated by ", ".
                    CheckStoreIDs(m_custFeatureLayer.FeatureClass, m_storeFC, m_inStoreIDFieldName, m_storeIDFieldName, out missingStores);

                    if (missingStores.Count > 0)
                    {
                        string ids = String.Join(", ", missingStores.ToArray());
                        string message = String.Format(RMW.GetStr("IDS_STORE_ID_MISMATCH", this), ids);
                        throw new BAUserInfoException(message);
                    }
                }

                IFeatureWorkspace ws = m_outputWS as IFeatureWorkspace;
                IFeatureClass outputFC = null;

                // The output feature class is opened in the finally block, so whatever Start
                // managed to write is registered as an output item even when Start throws or is
                // cancelled.
                try
                {
                    m_func.Start(m_trackCancel);
                }
                finally
                {
                    // Failures while opening are swallowed, which leaves outputFC null. In that
                    // case no output item is added.
                    try
                    {
                        outputFC = ws.OpenFeatureClass(m_FCName);
                    }
                    catch { }

                    if (outputFC != null)
                    {
                        AddOutputItem(outputFC);
                    }
                }

                // Create Native Report output
                if (m_needReport)
                {
                    // The calculator measures distances from each store to the mean centres just
                    // produced.
                    IMeanStoreDistancesCalculator distCalc = new MeanStoreDistancesCalculatorClass();
                    INetworkDataset netDS = null;

                    // Only straight line distance runs without a network. Drive distance and drive
                    // time take the shared network dataset and the drive-time road settings.
                    if (m_calculateMethod != esriDistanceCalcType.esriDistanceCalcStraightline)
                    {
                        netDS = NWDataset.Instance().NetworkDataset;

                        //set parameters
                        GPFunctionUtilities.PassDriveTimeRoadsSettings((IDriveTimeRoadsSettings)distCalc);
                    }

                    // The calculator is given its method, centres, sources and unit before
                    // Calculate is called. It then returns two parallel arrays, so that costs[i]
                    // belongs to the store with OID oids[i].
                    distCalc.Init(m_calculateMethod, netDS);
                    distCalc.SetMeanCenters(outputFC);
                    distCalc.SetSources(m_storeFC, m_storeIDFieldName);
                    distCalc.SetDistanceUnit((int)m_units);
                    distCalc.Calculate();

                    double[] costs = (double[])distCalc.ResultCosts();
                    int[] oids = (int[])distCalc.ResultOIDs();
                    // Create the report meta data

                    string templateFolder = Path.Combine(Utilities.GetReportTemplatesFolderPath(), "Mean Store Center");

                    // The report folder is created from the Mean Store Center template, and its
                    // output items are recorded before the data table is filled.
                    ReportTemplateMetadata ReportMetadata = ReportTemplateMetadata.Deserialize(templateFolder);

                    List<object> outputCollection;
                    IReportMetadata rmd = ReportFrameworkUtilities.CreateReportFolder(ReportMetadata, Path.GetDirectoryName(m_reportFile), Path.GetFileName(m_reportFile), m_reportTitle, out outputCollection);
                    m_outputItems.AddRange(outputCollection);

                    // Rows are written into the template's "mean_tbl" table. Its ID, DISTANCE and
                    // UNIT columns are looked up by their program names.
                    ReportTemplateMetadata.ReportTableInfo tblInfo = ReportMetadata.GetDataTableByProgName("mean_tbl");
                    ITable table = tblInfo.ITable;
                    using (CursorWrapper cw = new CursorWrapper(table))
                    {
                        IRowBuffer buff = table.CreateRowBuffer();

                        IQueryFilter filter = new QueryFilterClass();
                        filter.SubFields = m_storeFC.OIDFieldName + "," + m_storeIDFieldName;
                        IFeatureCursor cursOrd = m_storeFC.Search(filter, false);
                        IFeature feat = null;
                        int oidField = m_storeFC.FindField(m_storeFC.OIDFieldName);
                        int idField = m_storeFC.FindField(m_storeIDFieldName);
                        // Maps each store OID to its ID text, so each OID returned by the
                        // calculator can be turned into a store ID. OIDs are unique within a
                        // feature class, so Add does not meet duplicate keys here.
                        System.Collections.Hashtable sorter = new System.Collections.Hashtable();

                        while ((feat = cursOrd.NextFeature()) != null)
                        {
                            sorter.Add(Int32.Parse(feat.get_Value(oidField).ToString()), feat.get_Value(idField).ToString());
                        }

                        // The ID column type is checked once, before the loop, rather than for
                        // each row.
                        bool idFieldIsString = tblInfo.GetFieldByProgName("ID").Type == esriFieldType.esriFieldTypeString;

                        for (int i = 0; i < oids.Length; i++)
                        {
                            // Each row pairs the calculator's i-th OID, resolved to a store ID,
                            // with the i-th cost.
                            object val = sorter[oids[i]];

                            int afld = tblInfo.GetFieldByProgName("ID").FieldIndex;
                            // The ReportsProcess is very particular that string field values
                            // be properly formatted as such
                            if (idFieldIsString)
                            {
                                buff.set_Value(afld, val.ToString());
                            }
                            else
                                buff.set_Value(afld, val);

                            buff.set_Value(tblInfo.GetFieldByProgName("DISTANCE").FieldIndex, costs[i]);

                            IUnitConverter conv = new UnitConverterClass();
                            string units = "";
                            // Distance methods label values with the plural name of the chosen
                            // unit, while drive time uses the localized "minutes" text. Any other
                            // method leaves the unit empty.
                            switch (m_calculateMethod)
                            {
                                case esriDistanceCalcType.esriDistanceCalcStraightline:
                                    units = conv.EsriUnitsAsString(m_units, esriCaseAppearance.esriCaseAppearanceUnchanged, true);
                                    break;

                                case esriDistanceCalcType.esriDistanceCalcDriveDistance:
                                    units = conv.EsriUnitsAsString(m_units, esriCaseAppearance.esriCaseAppearanceUnchanged, true);
                                    break;

                                case esriDistanceCalcType.esriDistanceCalcDriveTime:
                                    units = RMW.GetStr("IDS_MINUTES", typeof(Utilities));
                                    break;
                            }
                            buff.set_Value(tblInfo.GetFieldByProgName("UNIT").FieldIndex, units);

                            // The same row buffer is reused for every row. Each field is
                            // overwritten before each insert.
                            cw.Cursor.InsertRow(buff);
                        }
                    }

                    List<object> outputFormatCollection;
                    // Builds the report from the filled folder in the default style and the
                    // configured formats, and adds the produced files to the output items.
                    ReportFrameworkUtilities.CreateReport( rmd, ReportMetadata, true, out outputFormatCollection, GlobalProperties.DefaultReportStyle, ReportFormats);
                    m_outputItems.AddRange(outputFormatCollection);
                }

                // Create Layer for output3
                try
                {
                    // This is the single progress step taken in ExecuteFunction.
                    ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_GPPROGRESSCREATINGRENDERE", this));
                    ProgressorUtilities.DoStep(m_trackCancel);
                    ESRI.ArcGIS.Carto.IFeatureLayer outputLayer = new FeatureLayerClass();
                    outputLayer.FeatureClass = outputFC;

                    ESRI.ArcGIS.Carto.IGeoFeatureLayer geoLayer2 = outputLayer as ESRI.ArcGIS.Carto.IGeoFeatureLayer;
                    if (m_weightField == "<none>")
                        geoLayer2.Renderer = RendererUtilities.CreateSimplePointRenderer("MeanStoreCenterWithoutWeightSymbol");
                    else
                        geoLayer2.Renderer = RendererUtilities.CreateSimplePointRenderer("MeanStoreCenterWithWeightSymbol");
                    m_renderer = geoLayer2.Renderer;
                    // The layer is named after the folder that contains the layer file. For
                    // example, C:\Work\Stores\Out.lyr gives "Stores".
                    outputLayer.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));
                    // A failed save raises 80007, which the catch below wraps as 80005 together
                    // with any other failure in this block.
                    if (!DBUtilities.SaveLayerFile(outputLayer, m_layerPath))
                    {
                        throw new BAGPException(80007);
                    }
                    // The meta values point at the output feature class, with CENTROID as its area
                    // ID field.
                    m_metaValues.FeatureClass = outputFC;
                    m_metaValues.AreaIDField = "CENTROID";
                }
                catch (Exception ex)
                {
                    throw new BAGPException(80005, ex);
                }
            }

            catch (Exception ex)
            {
                // Releasing the function here and setting it to null leaves nothing for
                // CleanUpFunction to release a second time.
                if (m_func != null)
                { if (Marshal.IsComObject(m_func)) Marshal.ReleaseComObject(m_func); m_func = null; }

                throw ex;
            }
        }
        /// <summary>
        /// Creates the report folder and report from the Mean Store Center template and records all
        /// produced items. It then returns the template's "mean_tbl" table description. It uses
        /// m_reportFile and m_reportTitle, so those must be set first.
        /// </summary>
        protected ReportTemplateMetadata.ReportTableInfo CreateReportMetadata()
        {
            string templateFolder = Path.Combine(Utilities.GetReportTemplatesFolderPath(), "Mean Store Center");

            ReportTemplateMetadata ReportMetadata = ReportTemplateMetadata.Deserialize(templateFolder);
            List<object> rmds;
            IReportMetadata rmd = ReportFrameworkUtilities.CreateReportFolder(ReportMetadata, Path.GetDirectoryName(m_reportFile), Path.GetFileName(m_reportFile), m_reportTitle, out rmds);
            m_outputItems.AddRange(rmds);
            List<object> items;
            // This overload takes no report style or formats, unlike the call in ExecuteFunction.
            ReportFrameworkUtilities.CreateReport(rmd, ReportMetadata, out items);
            m_outputItems.AddRange(items);

            return ReportMetadata.GetDataTableByProgName("mean_tbl");
        }


        #endregion

        /// <summary>
        /// Runs the base cleanup first, then releases the COM function and drops the workspace and
        /// customer layer references. The other fields keep their values until InitFunction sets
        /// them again.
        /// </summary>
        protected override void CleanUpFunction()
        {
            base.CleanUpFunction();

            if (m_func != null)
            { if (Marshal.IsComObject(m_func)) Marshal.ReleaseComObject(m_func); m_func = null; }

            m_outputWS = null;

            m_custFeatureLayer = null;
            m_useSelectedCustomers = false;
        }
        /// <summary>
        /// Describes the output schema without running the analysis. While no customer layer has
        /// been decoded, an empty field set is returned.
        /// </summary>
        protected override IFields GetOutputFields()
        {
            if (m_custFeatureLayer == null)
                return new FieldsClass();
            // A separate function object, set up only with workspace, name and customer layer,
            // reports its Fields. m_func is left untouched.
            INSFunction func = new NSFunctionClass();
            IWorkspace ws = DBUtilities.CreateWorkspace(m_workspacePath, m_wsType);
            func.OutputWorkspace = ws;
            func.OutputFeatureClassName = m_FCName;
            func.CustomerLayer = m_custFeatureLayer;

            return func.Fields as IFields;
        }
    }
    #endregion

    #endregion
}
