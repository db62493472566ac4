/*
 * Defines a geoprocessing tool that runs a locator analysis, relating each point in a store layer
 * to nearby business points, and writes the results as a report, a point feature class, or both.
 * ParameterInfo builds the parameter list. Validate re-runs on every edit, enabling and disabling
 * dependent parameters and caching the output workspace path, type and class name in base-class
 * fields. InitFunction then reads every parameter into member fields and configures a
 * LocatorAnalysisClass instance held in m_baboFunction. ExecuteFunction prepares the report
 * template, starts the analysis and collects the report, feature class and layer file into
 * m_outputItems. When background execution is enabled, the calling process hands the whole run to
 * a worker process and skips its own setup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using BACommonInterfacesLib;
using BAInterfaces;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using BABusinessObjectsLib;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using dalraRa.ReportingRuntime;

namespace dalraRa.GpFunctions
{
    /// <summary> 
    /// Summary description for LocatorReport. 
    /// </summary>
    [Guid("C1DDD65F-5AC4-42d3-8B44-06BE3A662758")]
    [ProgId("dalraRa.Reports.GPLocatorReport")]
    public class GPLocatorReport : BaseReportsGPFunction
    {
        #region Constants

        /// <summary>
        /// Internal name of the optional multi-value barrier parameter; Validate enables it only
        /// for the drive-time and drive-distance methods.
        /// </summary>
        public const string BARRIER_FEATURE_CLASSES = "BarrierFeatureClasses";

        /// <summary> Category description. </summary>
        protected const string CATEGORY = "Reports";
        /// <summary> Function name. </summary>
        protected const string FUNCTION_NAME = "LocatorReport";
        /// <summary> Metadata file name. </summary>
        protected const string METADATA_FILE = "LocatorReport_ba.xml";
        /// <summary> 
        /// Default distance, which is used to calculate the number of businesses around each site.
        /// </summary>
        private const int START_RADIUS_TO_COUNT_BUSINESSES = 10000;
        /// <summary> Maximum distance, which will be used while serching for businesses </summary>
        private const int MAX_RADIUS_TO_SEARCH = 10000000;

        /// <summary>
        /// Each pair below holds a parameter's internal name, which Name2Parameter and the
        /// Get*Value lookups match against, and its display text, read from resources once when the
        /// type is first used.
        /// </summary>
        public static string IN_STORE_LAYER = "InputFeatureLayer"; //Don't localize
        public static string IN_STORE_LAYER_DISP = RMW.GetStr("IDS_STORE", typeof(GPLocatorReport));
        public static string IN_ID_FIELD_NAME = "IDField"; //Don't localize
        public static string IN_ID_FIELD_NAME_DISP = RMW.GetStr("IDS_STORE_ID2", typeof(GPLocatorReport));
        public static string IN_NAME_FIELD_NAME = "NameFldName"; //Don't localize
        public static string IN_NAME_FIELD_NAME_DISP = RMW.GetStr("IDS_STORE_NAME", typeof(GPLocatorReport));
        public static string IN_ADDITIONAL_STORE_FIELDS = "ADD_STORE_FLDS"; //Don't localize
        public static string IN_ADDITIONAL_STORE_FIELDS_DISP = RMW.GetStr("IDS_ADDITIONAL_STORES_FIELDS", typeof(GPLocatorReport));
        public static string IN_BUSINESS_LAYER = "BusinessLayer"; //Don't localize
        public static string IN_BUSINESS_LAYER_DISP = RMW.GetStr("IDS_BUSINESS_POINTS", typeof(GPLocatorReport));
        public static string IN_WAY_TO_SELECT_BUSINESS = "WayToSelectBusiness"; //Don't localize
        public static string IN_WAY_TO_SELECT_BUSINESS_DISP = RMW.GetStr("IDS_METHOD_TO_SELECT", typeof(GPLocatorReport));
        public static string IN_RADIUS_TO_SELECT_BUSINESS = "RadiusToSelectBusinesses"; //Don't localize
        public static string IN_RADIUS_TO_SELECT_BUSINESS_DISP = RMW.GetStr("IDS_RADIUS_TO_SELECT", typeof(GPLocatorReport));
        public static string IN_NUMBER_OF_BUSINESSES_TO_SELECT = "NumberOfBusinessesToSelect"; //Don't localize
        public static string IN_NUMBER_OF_BUSINESSES_TO_SELECT_DISP = RMW.GetStr("IDS_NUMBER_OF_BUSINESS", typeof(GPLocatorReport));
        public static string IN_DISTANCE_CALCULATE_METHOD = "DistanceCalculateMethod"; //Don't localize
        public static string IN_DISTANCE_CALCULATE_METHOD_DISP = RMW.GetStr("IDS_DISTANCE_CALCULATION", typeof(GPLocatorReport));
        public static string IN_DISTANCE_ADD_TO_BUSINESS = "AddDistanceToBusiness"; //Don't localize
        public static string IN_DISTANCE_ADD_TO_BUSINESS_DISP = RMW.GetStr("IDS_ADD_DISTANCE_FIELD_TO", typeof(GPLocatorReport));
        public static string IN_WAY_TO_DEFINE_DISTANCE_FIELD = "WayToDefineDistanceField";  //Don't localize
        public static string IN_DISTANCE_FIELD = "DesireLinesDistanceField";  //Don't localize
        public static string IN_DISTANCE_FIELD_DISP = RMW.GetStr("IDS_DISTANCE", typeof(GPLocatorReport));
        public static string IN_PORT_LAND = "IsLandscape"; //Don't localize
        public static string IN_PORT_LAND_DISP = RMW.GetStr("IDS_LANDSCAPE_ORIENTATION", typeof(GPLocatorReport));
        public static string IN_FIELDS_TO_APPEAR = "FieldsToAppear"; //Don't localize
        public static string IN_FIELDS_TO_APPEAR_DISP = RMW.GetStr("IDS_HEADERS_AND_FIELDS_TO", typeof(GPLocatorReport));

        /// <summary>
        /// The report-title pair is the only one whose internal name also comes from resources, so
        /// lookups of that parameter use whatever string the resource lookup returned.
        /// </summary>
        public static string IN_NEED_REPORT_OUTPUT = "NeedReportOutput"; //Don't localize
        public static string IN_NEED_REPORT_OUTPUT_DISP = RMW.GetStr("IDS_CREATE3", typeof(GPLocatorReport));
        public static string IN_REPORT_TITLE = RMW.GetStr("IDS_REPORTTITLE", typeof(GPLocatorReport));
        public static string IN_REPORT_TITLE_DISP = RMW.GetStr("IDS_REPORT3", typeof(GPLocatorReport));
        public static string OUT_REPORT_DIR = "ReportDir"; //Don't localize
        public static string OUT_REPORT_FILE_DISP = RMW.GetStr("IDS_REPORT_OUTPUT", typeof(GPLocatorReport));
        public static string IN_NEED_FC_OUTPUT = "NeedFeatureclassOutput"; //Don't localize
        public static string IN_NEED_FC_OUTPUT_DISP = RMW.GetStr("IDS_CREATE_OUTPUT_FEATURE", typeof(GPLocatorReport));
        public static string OUT_FEATURE_CLASS_DISP = RMW.GetStr("IDS_OUTPUT_FEATURE", typeof(GPLocatorReport));

        /// <summary> Error - ID field in Store layer not found. </summary>
        protected readonly string ERR_ID_FIELD;

        /// <summary>  Error - Creation of new feature class failed. </summary>
        protected readonly string ERR_FC_CREATION_FAILED;

        /// <summary>  Default value for function display name. </summary>        
        protected static string DISPLAY_NAME = RMW.GetStr("IDS_LOCATOR_GP_CAPTION", typeof(GPLocatorReport));
        /// <summary>  Default value for function description. </summary>
        protected static string DESCRIPTION = RMW.GetStr("IDS_GENERATES_LOCATOR", typeof(GPLocatorReport));
        /// <summary>
        /// Default text for the fields-to-appear parameter, in the format that
        /// LocatorReportFields.SetAsText parses.
        /// </summary>
        public static string DEFAULT_REPORT_FIELDS = RMW.GetStr("IDS_LOCATOR_REPORT_DEFAULT_FIELDS", typeof(GPLocatorReport));

        #endregion

        #region Members

        /// <summary>
        /// Store and business layers decoded from their parameters in InitFunction; the store layer
        /// supplies the sites and the business layer supplies the points counted and reported
        /// around them.
        /// </summary>
        private IFeatureLayer
            m_storeFL,
            m_businessFL;

        /// <summary>
        /// Chosen from the IN_WAY_TO_SELECT_BUSINESS text in InitFunction; unknown text maps to
        /// esriBAUnknownLimitType.
        /// </summary>
        private esriLimitBusinessesMethod m_limBusMethod;
        private string m_inIDFldOfStore;
        /// <summary>
        /// Field positions from FindField on the store feature class, so a name that is not found
        /// gives -1.
        /// </summary>
        private int m_inNumIDFldOfStore;
        private string m_inNameFldOfStore;
        private int m_inNumNameFldOfStore;
        /// <summary>
        /// Radius value and its units from the linear-unit parameter, or 5 miles when no selection
        /// method was given.
        /// </summary>
        private double m_radiusToSelect;
        private bool m_portrait = true;
        /// <summary>
        /// m_measureUnits are the radius units; m_distanceUnits are the units for reported
        /// distances, which equal the radius units only for LIMIT_WITHIN_DISTANCE and otherwise
        /// come from WizardUtilities.GetDefaultUnits.
        /// </summary>
        private esriUnits
            m_measureUnits,
            m_distanceUnits;
        /// <summary>
        /// Header text for the distance column, built from the travel-time type and m_distanceUnits
        /// and written as HEADER8 in SetHeaderValues.
        /// </summary>
        private string m_distanceUnitsString;
        /// <summary>
        /// Read in InitFunction whatever the selection method is; the analysis applies it through
        /// ClosestBusinessesCount.
        /// </summary>
        private int m_numberOfBusinesses;
        private bool
            m_needReportOutput,
            m_needFCOutput;
        private string m_reportDir, m_reportTitle;
        /// <summary>
        /// Parsed report columns; Validate and InitFunction both refill it from the same parameter
        /// text, and CreateReportFields and SetHeaderValues then read it by index.
        /// </summary>
        private LocatorReportFields m_reportFields = new LocatorReportFields();
        /// <summary>
        /// Distance calculation method; anything other than straight line also brings in network
        /// setup and barriers.
        /// </summary>
        protected esriDistanceCalcType m_travelTimeType;
        private string m_DistanceFieldName;
        private bool m_AddDistanceField;
        /// <summary>
        /// Unique report folder path picked in ParameterInfo and used as the default by Validate's
        /// directory test.
        /// </summary>
        private string m_defaultReportFolder;
        /// <summary>
        /// Set only when feature class output is requested; ExecuteFunction opens the output class
        /// from it.
        /// </summary>
        private IWorkspace m_workspace;
        /// <summary>
        /// Non-null only in the calling process when background execution is enabled;
        /// ExecuteFunction uses it to hand off the run and then disposes it.
        /// </summary>
        private BackgroundGpExecutorHelper m_backgroundGpExecutor;
        /// <summary>
        /// Starts as DEFAULT_REPORT_FIELDS and can be replaced in InitFunction by a dataset task
        /// property, so later ParameterInfo calls on this instance use that value as the fields
        /// default.
        /// </summary>
        private string m_defaultLocatorReportFields = DEFAULT_REPORT_FIELDS;
        #endregion

        #region Construction & Destruction

        /// <summary>
        /// Fills the base-class descriptors that the geoprocessing framework reads: tool name,
        /// caption, category, description, function factory singleton, metadata file and help
        /// context.
        /// </summary>
        public GPLocatorReport()
        {
            // General info
            ERR_ID_FIELD = RMW.GetStr("IDS_ERR_ID_FIELD", this);
            ERR_FC_CREATION_FAILED = RMW.GetStr("IDS_ERR_FC_CREATION_FAILED", this);
            m_name = FUNCTION_NAME;
            m_displayName = DISPLAY_NAME;
            m_category = CATEGORY;
            m_description = DESCRIPTION;
            m_funcFactory = dalraRa.FunctionFactory.FunctionFactoryClass.Instance;
            m_metadataFile = METADATA_FILE;
            m_helpContext = 15040003;
        }
        #endregion

        #region IGPFunction implementation

        /// <summary> Add parameters</summary>
        public override IArray ParameterInfo
        {
            // Rebuilds the whole parameter list on every read. The base list is read first, the
            // support object is cleared, each parameter is added with its category and
            // dependencies, and the list is reordered at the end.
            get
            {
                // Any exception is shown in a dialog, and whatever parameters were added before it
                // are still returned.
                try
                {
                    // Kept from before Clear so its range parameters can be added at the end of
                    // the list.
                    IArray paramArray = base.ParameterInfo;
                    m_paramsSupport.Clear();

                    //input Store layer
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(
                        IN_STORE_LAYER,
                        IN_STORE_LAYER_DISP));

                    //input ID field
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID(
                        IN_ID_FIELD_NAME,
                        IN_ID_FIELD_NAME_DISP,
                        IN_STORE_LAYER,
                        null));

                    //input name field
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID(
                        IN_NAME_FIELD_NAME,
                        IN_NAME_FIELD_NAME_DISP,
                        IN_STORE_LAYER,
                        null));

                    //input Business layer
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(
                        IN_BUSINESS_LAYER,
                        IN_BUSINESS_LAYER_DISP));

                    //input Report orientation
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(
                        IN_PORT_LAND,
                        IN_PORT_LAND_DISP,
                        "LANDSCAPE", //Don't localize
                        "PORTRAIT", //Don't localize
                        false));

                    //input Fields to appear 
                    //Select fields from Business layer, which should appear in report
                    IGPParameterEdit param = m_paramsSupport.CreateInputStringParam(
                        IN_FIELDS_TO_APPEAR,
                        IN_FIELDS_TO_APPEAR_DISP,
                        m_defaultLocatorReportFields);

                    // the control may not be installed
                    try
                    {
                        // When the custom control cannot be created, the empty catch leaves the
                        // parameter without it and the build continues.
                        param.ControlCLSID =
                            m_paramsSupport.CreateUID("dalraRa.Controls.GPControls.GPReportFieldsCtrl");
                    }
                    catch { }

                    //Enable this parameter only if a Business layer is defined and updated this parameter
                    //to reflect any changed columns
                    m_paramsSupport.AddParameter(param,
                        new string[] { IN_BUSINESS_LAYER, IN_PORT_LAND });

                    //input store filter
                    string filterDisplayName = RMW.GetStr("IDS_STORE_FILTER", this);
                    // The sites filter comes as three parameters that share one category and all
                    // depend on the store layer, ID and name fields; InitFunction later reads the
                    // "All_Or_Single_Or_Selected" and "Single_Site" values from this group.
                    IGPParameterEdit filterParams;
                    IGPParameterEdit filterWizard;
                    IGPParameterEdit filterBuildType;
                    m_paramsSupport.CreateInputSitesFilterParam(
                        out filterParams, out filterWizard, out filterBuildType);
                    // Only the filter value parameter is made optional; the wizard and build-type
                    // parameters keep their created type.
                    filterParams.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    //need dataelement filterProps to define output workspace

                    m_paramsSupport.AddParameter(filterDisplayName, filterParams, new string[]
			    	{
			    		IN_STORE_LAYER,
			    		IN_ID_FIELD_NAME,
			    		IN_NAME_FIELD_NAME
			    	});
                    m_paramsSupport.AddParameter(filterDisplayName, filterWizard, new string[]
			    	{
			    		IN_STORE_LAYER,
			    		IN_ID_FIELD_NAME,
			    		IN_NAME_FIELD_NAME,
			    	});
                    m_paramsSupport.AddParameter(filterDisplayName, filterBuildType, new string[]
			    	{
			    		IN_STORE_LAYER,
			    		IN_ID_FIELD_NAME,
			    		IN_NAME_FIELD_NAME,
			    	});

                    // Build Options
                    // input businesses
                    string buildOptionsCategory = RMW.GetStr("IDS_BUSINESS_POINTS2", this);

                    //input way to select businesses + ///
                    IGPCodedValueDomain wayToSelectBusinessDomain =
                        new GPCodedValueDomainClass();
                    // The first domain offers all three methods; Validate replaces it and drops
                    // USE_SELECTED while the business layer has no selection.
                    wayToSelectBusinessDomain.AddStringCode(
                        "LIMIT_WITHIN_DISTANCE", "LIMIT_WITHIN_DISTANCE");
                    wayToSelectBusinessDomain.AddStringCode(
                        "LIMIT_TO_NEAREST_LOCATIONS", "LIMIT_TO_NEAREST_LOCATIONS");
                    wayToSelectBusinessDomain.AddStringCode(
                        "USE_SELECTED", "USE_SELECTED"); //Don't localize

                    // Defaults to LIMIT_WITHIN_DISTANCE, which InitFunction also assumes when the
                    // value comes back empty.
                    IGPParameterEdit param9 = m_paramsSupport.CreateInputStringParam(
                        IN_WAY_TO_SELECT_BUSINESS,
                        IN_WAY_TO_SELECT_BUSINESS_DISP,
                        wayToSelectBusinessDomain,
                        "LIMIT_WITHIN_DISTANCE"  //Don't localize
                        );
                    // Optional, so an empty value is allowed and InitFunction then falls back to a
                    // 5-mile radius.
                    param9.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

                    m_paramsSupport.AddParameter(buildOptionsCategory, param9,
                        new string[] { IN_BUSINESS_LAYER }
                        );


                    //input radius to search businesses
                    //enable if(IN_WAY_TO_SELECT_BUSINESS == esriBALimitBusinessesWithinRadius)
                    IGPParameterEdit param10 = m_paramsSupport.CreateInputParam(
                        IN_RADIUS_TO_SELECT_BUSINESS,
                        IN_RADIUS_TO_SELECT_BUSINESS_DISP,
                        new GPLinearUnitTypeClass(),  //Don't localize
                        "5 Miles" //Don't localize
                        );
                    param10.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(buildOptionsCategory, param10);

                    //input number of businesses to return
                    //enable if (IN_WAY_TO_SELECT_BUSINESS == esriBALimitBusinessesByCount)
                    IGPParameterEdit param11 = m_paramsSupport.CreateInputParam(
                        IN_NUMBER_OF_BUSINESSES_TO_SELECT,
                        IN_NUMBER_OF_BUSINESSES_TO_SELECT_DISP,
                        new GPLongTypeClass(),  //Don't localize
                        "50" //Don't localize
                        );

                    param11.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(buildOptionsCategory, param11);

                    //input way to calculate distance
                    IGPParameterEdit param12 =
                        m_paramsSupport.CreateInputTravelTimeOptionsParam(
                        IN_DISTANCE_CALCULATE_METHOD,
                        IN_DISTANCE_CALCULATE_METHOD_DISP,
                        /* do not add drivetime methods*/
                        !Utilities.StreetMapDataIsAvailable()
                        );

                    param12.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(buildOptionsCategory, param12);


                    //input to add distance field
                    m_paramsSupport.AddParameter(buildOptionsCategory,
                        m_paramsSupport.CreateInputBoolParam(
                        IN_DISTANCE_ADD_TO_BUSINESS,
                        IN_DISTANCE_ADD_TO_BUSINESS_DISP,
                        "ADD_DISTANCE",//Don't localize
                        "DONT_ADD_DISTANCE",//Don't localize
                        false
                        ));

                    //input way to define distance field
                    IGPParameterEdit param14 = m_paramsSupport.CreateInputBoolParam(
                        IN_WAY_TO_DEFINE_DISTANCE_FIELD,
                        RMW.GetStr("IDS_CREATE_NEW_DISTANCE", this),
                        "CREATE_NEW",//Don't localize
                        "USE_EXISTING",//Don't localize
                        false
                        );
                    m_paramsSupport.AddParameter(buildOptionsCategory, param14);

                    //input distance field
                    IGPParameterEdit param13 = m_paramsSupport.CreateInputStringParam(
                        IN_DISTANCE_FIELD,
                        IN_DISTANCE_FIELD_DISP,
                        "");

                    param13.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(
                        buildOptionsCategory,
                        param13);

                    //Output options
                    string outputCateg = RMW.GetStr("IDS_OUTPUT3", this);
                    //input need Report

                    m_paramsSupport.AddParameter(
                        outputCateg,
                        m_paramsSupport.CreateInputBoolParam(
                        IN_NEED_REPORT_OUTPUT,
                        IN_NEED_REPORT_OUTPUT_DISP,
                        "CREATE_REPORT", //Don't localize
                        "DONT_CREATE_REPORT", //Don't localize
                        true));

                    //input Report title
                    IGPParameterEdit param15 = m_paramsSupport.CreateInputStringParam(
                        IN_REPORT_TITLE,
                        IN_REPORT_TITLE_DISP,
                        RMW.GetStr("IDS_LOCATOR", this));

                    param15.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(
                        outputCateg,
                        param15,
                        new string[] { IN_NEED_REPORT_OUTPUT });

                    //output Report location
                    string uniqName = IOUtilities.GetFreeFilename(
                        ReportFrameworkUtilities.GetReportFolderPath(), "Locator");
                    m_defaultReportFolder = uniqName;
                    IGPParameterEdit param16 = m_paramsSupport.CreateOutputParam(
                        OUT_REPORT_DIR,
                        OUT_REPORT_FILE_DISP,
                        new DEFolderTypeClass(),
                        m_defaultReportFolder
                        );

                    param16.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(
                        outputCateg,
                        param16,
                        new string[] { IN_NEED_REPORT_OUTPUT });


                    //input need Feature class
                    m_paramsSupport.AddParameter(
                        outputCateg,
                        m_paramsSupport.CreateInputBoolParam(
                        IN_NEED_FC_OUTPUT,
                        IN_NEED_FC_OUTPUT_DISP,
                        "CREATE_OUT_FEATURECLASS", //Don't localize
                        "DONT_CREATE_OUT_FEATURECLASS", //Don't localize
                        true)); //By default Feature class output checkbox is enabled

                    //output Feature class location
                    //if Need FC output == false IGPParameterEdit.Enabled = false
                    IGPParameterEdit param17 = m_paramsSupport.CreateOutputFCParam(
                        "OutputFeatureClass", //Don't localize
                        OUT_FEATURE_CLASS_DISP);

                    param17.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(
                        outputCateg,
                        param17,
                        new string[] { IN_STORE_LAYER });

                    // Multi-value list of feature layers; InitFunction turns it into feature
                    // classes for the network analysis.
                    IGPParameterEdit paramNetworkBarriers = m_paramsSupport.CreateInputMultiValueParam(
                    BARRIER_FEATURE_CLASSES,
                    RMW.GetStr("IDS_LOCATOR_BARRIERS", this),
                    new GPFeatureLayerTypeClass());
                    paramNetworkBarriers.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(paramNetworkBarriers);

                    // A null base list means no range parameters are added.
                    if (paramArray != null)//Add 'Range around location of interest' control parameter if available 
                        m_paramsSupport.AddRangeParameters(paramArray);

                    // Created as a single field parameter on the store layer and then converted to
                    // a multi-value parameter below.
                    IGPParameterEdit parameter = m_paramsSupport.CreateInputFieldParamWithoutOID(
                        IN_ADDITIONAL_STORE_FIELDS,
                        IN_ADDITIONAL_STORE_FIELDS_DISP,
                        IN_STORE_LAYER, null
                        );
                    IGPParameter parameter2 = parameter as IGPParameter;
                    IGPMultiValueType multiValueType = new GPMultiValueTypeClass();
                    // The member type is read from the parameter before its DataType is replaced;
                    // reversed, the multi-value would wrap itself.
                    multiValueType.MemberDataType = parameter2.DataType;
                    parameter.DataType = (IGPDataType)multiValueType;
                    parameter.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;
                    // Starts as an empty multi-value so an unset optional parameter still unpacks
                    // into an empty list in InitFunction.
                    parameter.Value = ((IGPDataType)multiValueType).CreateValue("");
                    m_paramsSupport.AddParameter(parameter2);

                    // Called last so that parameters added out of their category order, such as
                    // the barriers and range parameters, are placed in their final order.
                    m_paramsSupport.RearrangeParameters();
                }
                catch (Exception ex)
                {
                    MsgUtilities.ShowErrorDlg(ex);
                }
                return m_paramsSupport.Parameters;
            }
        }


        /// <summary>
        /// Validate input parameters
        /// 1) check input values 
        /// 2) create output names if needed (automatically)
        /// 3) tests other conditions (whether table schema matches workspace specifications, etc.)
        /// </summary>
        public override IGPMessages Validate(
            IArray paramvalues,
            bool updateValues,
            IGPEnvironmentManager envMgr)
        {
            // Display watch cursor during parameter validation
            using (new WaitCursor())
            {
                // bFlag collects the problem flag set by the helper tests below; the default
                // output path is produced only while it is still false. Exceptions are shown in a
                // dialog and the current messages are still returned.
                try
                {
                    base.Validate(paramvalues, updateValues, envMgr);

                    bool bFlag = false, grayFlag = false;

                    #region Store layer
                    // The store geometry is retested when the parameter has not yet been
                    // validated, or on every pass where values are not being updated.
                    if (!m_paramsSupport.Name2Parameter(IN_STORE_LAYER).HasBeenValidated || !updateValues)
                    {
                        m_paramsSupport.TestGeometryType(
                            IN_STORE_LAYER, new esriGeometryType[]
				        {
					        esriGeometryType.esriGeometryPoint
				        },
                            ref bFlag);
                    }

                    if (!bFlag)
                    {
                        // The default output path and data element are filled only once, before
                        // the output parameter has been validated, so a path the user typed is not
                        // overwritten on later passes.
                        if (updateValues && !m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
                        {
                            IGPValue gpStoreValue = m_paramsSupport.UnpackGPValue(IN_STORE_LAYER, out grayFlag);
                            IDETable storeTable = m_ipGPUtilities.DecodeDETable(gpStoreValue);

                            m_paramsSupport.GenerateDefaultOutputPath(IN_STORE_LAYER, "OutputFeatureClass", "");
                            m_paramsSupport.PopulateOutputDataElement(storeTable, "OutputFeatureClass");
                        }
                    }
                    #endregion

                    // The filter tests receive the current flag, and their result is added to it.
                    bFlag |= m_paramsSupport.TestSitesFilterParams(bFlag);

                    #region Business layer
                    m_paramsSupport.TestGeometryType(IN_BUSINESS_LAYER, new esriGeometryType[]
				    {
					    esriGeometryType.esriGeometryPoint
				    }, ref bFlag);
                    #endregion

                    #region Selection options
                    // The method domain is rebuilt from the live business selection. USE_SELECTED
                    // is offered only when the business layer has a non-empty selection set, and a
                    // null layer or selection counts as no selection.
                    if (!m_paramsSupport.Name2Parameter(IN_WAY_TO_SELECT_BUSINESS).HasBeenValidated
                        || !updateValues)
                    {
                        //set domains for WayToSelectBusiness parameter
                        IFeatureSelection busSel = m_paramsSupport.DecodeFeatureLayer(
                            IN_BUSINESS_LAYER
                            ) as IFeatureSelection;

                        IGPCodedValueDomain wayToSelectBusinessDomain = new GPCodedValueDomainClass();
                        if (busSel == null || busSel.SelectionSet == null || busSel.SelectionSet.Count == 0)
                        {
                            wayToSelectBusinessDomain.AddStringCode(
                                "LIMIT_WITHIN_DISTANCE", "LIMIT_WITHIN_DISTANCE");
                            wayToSelectBusinessDomain.AddStringCode(
                                "LIMIT_TO_NEAREST_LOCATIONS", "LIMIT_TO_NEAREST_LOCATIONS");
                        }
                        else
                        {
                            wayToSelectBusinessDomain.AddStringCode(
                                "LIMIT_WITHIN_DISTANCE", "LIMIT_WITHIN_DISTANCE");
                            wayToSelectBusinessDomain.AddStringCode(
                                "LIMIT_TO_NEAREST_LOCATIONS", "LIMIT_TO_NEAREST_LOCATIONS");
                            wayToSelectBusinessDomain.AddStringCode(
                                "USE_SELECTED", "USE_SELECTED"); //Don't localize
                        }
                        IGPParameterEdit wayToSelectBusinessParam =
                            (IGPParameterEdit)m_paramsSupport.Name2Parameter(
                            IN_WAY_TO_SELECT_BUSINESS);
                        // Clearing Altered makes the framework revalidate the value against the
                        // new domain, so a stale USE_SELECTED is caught once the selection is
                        // gone.
                        wayToSelectBusinessParam.Altered = false; // to force validation
                        wayToSelectBusinessParam.Domain = (IGPDomain)wayToSelectBusinessDomain;

                        // An empty method is tested against the LIMIT_WITHIN_DISTANCE default, and
                        // the value read back then drives which limit parameter is active.
                        bFlag |= m_paramsSupport.TestStringParam(
                            IN_WAY_TO_SELECT_BUSINESS, "LIMIT_WITHIN_DISTANCE");

                        string whatTypeOfLimitSel = m_paramsSupport.GetStringValue(
                            IN_WAY_TO_SELECT_BUSINESS);

                        // Exactly one of radius and count is enabled for the two limit methods;
                        // for USE_SELECTED or any other value both are disabled, because the
                        // selection itself limits the businesses.
                        switch (whatTypeOfLimitSel)
                        {
                            case "LIMIT_WITHIN_DISTANCE":

                                m_paramsSupport.EnableParameter(
                                    IN_RADIUS_TO_SELECT_BUSINESS, true);
                                m_paramsSupport.EnableParameter(
                                    IN_NUMBER_OF_BUSINESSES_TO_SELECT, false);
                                m_paramsSupport.ValidateValue(
                                    IN_RADIUS_TO_SELECT_BUSINESS, true, ref bFlag);
                                break;

                            case "LIMIT_TO_NEAREST_LOCATIONS":

                                m_paramsSupport.EnableParameter(
                                    IN_RADIUS_TO_SELECT_BUSINESS, false);
                                m_paramsSupport.EnableParameter(
                                    IN_NUMBER_OF_BUSINESSES_TO_SELECT, true);
                                m_paramsSupport.TestLongParameter(
                                    IN_NUMBER_OF_BUSINESSES_TO_SELECT, ref bFlag);
                                break;

                            default:

                                m_paramsSupport.EnableParameter(
                                    IN_RADIUS_TO_SELECT_BUSINESS, false);
                                m_paramsSupport.EnableParameter(
                                    IN_NUMBER_OF_BUSINESSES_TO_SELECT, false);
                                break;
                        }
                    }
                    #endregion

                    #region distance calculation
                    // Straight line is the default; barriers matter only for the network methods,
                    // so the barrier parameter is enabled only for DRIVE_TIME and DRIVE_DISTANCE.
                    bFlag |= m_paramsSupport.TestStringParam(
                            IN_DISTANCE_CALCULATE_METHOD, "STRAIGHT_LINE_DISTANCE");
                    string typeOfDistance = m_paramsSupport.GetStringValue(
                            IN_DISTANCE_CALCULATE_METHOD);
                    bool useBarriers = ((typeOfDistance == "DRIVE_TIME") || (typeOfDistance == "DRIVE_DISTANCE"));
                    m_paramsSupport.EnableParameter(BARRIER_FEATURE_CLASSES, useBarriers);

                    #endregion
                    #region add distance to business
                    // Any previous error on the distance field is cleared first, so a disabled
                    // field keeps no stale message.
                    m_paramsSupport.SetGoodParameter(IN_DISTANCE_FIELD);
                    bool addDistanceParamValue = m_paramsSupport.GetBoolValue(
                        IN_DISTANCE_ADD_TO_BUSINESS);
                    m_paramsSupport.EnableParameter(IN_DISTANCE_FIELD, addDistanceParamValue);
                    m_paramsSupport.EnableParameter(
                        IN_WAY_TO_DEFINE_DISTANCE_FIELD, addDistanceParamValue);
                    if (addDistanceParamValue)
                    {
                        // Under USE_EXISTING the domain lists the business table's small-integer,
                        // integer, single and double fields, and TestDomain then rejects names
                        // outside it. If the table cannot be decoded, the domain is left as it was
                        // and is still tested.
                        string whatType = m_paramsSupport.GetStringValue(IN_WAY_TO_DEFINE_DISTANCE_FIELD);
                        switch (whatType)
                        {
                            case "USE_EXISTING":
                                IGPValue busGP = m_paramsSupport.UnpackGPValue(IN_BUSINESS_LAYER);

                                IDETable busTable = m_ipGPUtilities.DecodeDETable(busGP);
                                //designate domain for field with add distance
                                if (busTable != null)
                                {
                                    esriFieldType[] fldTypes ={
									                  esriFieldType.esriFieldTypeSmallInteger,
									                  esriFieldType.esriFieldTypeInteger,
									                  esriFieldType.esriFieldTypeSingle,
									                  esriFieldType.esriFieldTypeDouble
								                  };
                                    string[] fldNames = DBUtilities.GetFieldNames(busTable.Fields, fldTypes);
                                    IGPCodedValueDomain gpDom = new GPCodedValueDomainClass();
                                    foreach (string name in fldNames)
                                    {
                                        gpDom.AddStringCode(name, name);
                                    }
                                    m_paramsSupport.SetDomain(IN_DISTANCE_FIELD,
                                      (IGPDomain)gpDom);
                                }
                                m_paramsSupport.TestDomain(IN_DISTANCE_FIELD, ref bFlag);

                                break;
                            // CREATE_NEW clears the domain so any new name is accepted; both
                            // branches still require a non-empty name.
                            case "CREATE_NEW":
                                //clear domain
                                m_paramsSupport.SetDomain(IN_DISTANCE_FIELD, null);
                                break;
                        }
                        m_paramsSupport.TestEmptiness(IN_DISTANCE_FIELD, ref bFlag);
                    }
                    #endregion


                    #region output options
                    #region Need report
                    bool needReportParamValue = m_paramsSupport.GetBoolValue(
                        IN_NEED_REPORT_OUTPUT);

                    // When the report is off, title and folder are disabled and marked good so
                    // they cannot block the run.
                    if (!needReportParamValue)
                    {//disable parameters
                        m_paramsSupport.EnableParameter(
                            IN_REPORT_TITLE, false);
                        m_paramsSupport.SetGoodParameter(IN_REPORT_TITLE);
                        m_paramsSupport.EnableParameter(
                            OUT_REPORT_DIR, false);
                        m_paramsSupport.SetGoodParameter(OUT_REPORT_DIR);
                    }
                    else
                    {
                        //enable params 
                        //StoreLayerName! and report folder are reqired!
                        bFlag |= m_paramsSupport.TestStringParam(
                            IN_REPORT_TITLE, RMW.GetStr("IDS_LOCATOR", this));

                        bFlag |= m_paramsSupport.TestDirectoryParam(
                            OUT_REPORT_DIR, m_defaultReportFolder, false);

                        if (needReportParamValue)
                        {
                            m_paramsSupport.TestStringParameter(IN_FIELDS_TO_APPEAR, ref bFlag);

                            // The field text is parsed into m_reportFields; the first entry with
                            // an empty field name marks the parameter bad, and the loop stops
                            // there so only one message is raised.
                            m_reportFields.SetAsText(m_paramsSupport.GetStringValue(IN_FIELDS_TO_APPEAR));

                            for (int i = 0; i < m_reportFields.Count; ++i)
                            {
                                if (m_reportFields.GetFieldName(i) == "")
                                {
                                    m_paramsSupport.SetBadParameter(IN_FIELDS_TO_APPEAR, 80177);
                                    break;
                                }
                            }
                        }
                    }
                    #endregion

                    #region Need FC
                    bool needFCParamValue = m_paramsSupport.GetBoolValue(
                        IN_NEED_FC_OUTPUT);

                    // Feature class output needs a valid output path. ValidateOutputFeatureClass
                    // then fills m_wsType, m_workspacePath, m_FCName and m_layerPath, which
                    // InitFunction and ExecuteFunction rely on. Messages from that call go to a
                    // new object and are not returned.
                    if (needFCParamValue)
                    {
                        //enable params 
                        m_paramsSupport.EnableParameter("OutputFeatureClass", true);
                        //out Feature class Path is reqired!

                        m_paramsSupport.TestOutputDataElementParameter(
                            "OutputFeatureClass", ref bFlag);

                        IGPValue fcPath = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
                        GPFunctionUtilities.ValidateOutputFeatureClass(fcPath, new GPMessagesClass(),
                            ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
                    }
                    else
                    {
                        // A disabled output is marked good so its earlier errors do not block the
                        // run.
                        m_paramsSupport.EnableParameter("OutputFeatureClass", false);
                        m_paramsSupport.SetGoodParameter("OutputFeatureClass");

                        // With both report and feature class output off the tool would produce
                        // nothing, so the choice itself is marked bad.
                        if (needFCParamValue == false && needReportParamValue == false)
                        {
                            m_paramsSupport.SetBadParameter(

                                IN_NEED_FC_OUTPUT,
                                80165);
                        }
                    }
                    #endregion

                    #endregion
                }
                catch (Exception caughtException)
                {
                    MsgUtilities.ShowErrorDlg(caughtException);
                }
            }

            return m_paramsSupport.ParamMessages;
        }

        /// <summary>
        /// Reads all parameters into members and configures the analysis object. When background
        /// execution is on and this is the calling process, it returns true at once and the
        /// configuration is left to the worker process. Any failure releases the analysis COM
        /// object; cancellation is rethrown and other errors are wrapped.
        /// </summary>
        protected override bool InitFunction(IGPMessages messages)
        {
            long timeStart = DateTime.Now.Ticks;

            bool retVal = base.InitFunction(messages);
            try
            {
                // In the worker process the helper is only needed to detect that role, so it is
                // disposed and collected before the real setup; in the caller it is kept for
                // ExecuteFunction.
                if (Utilities.IsEnabledBackgroundExecuting())
                {
                    m_backgroundGpExecutor = new BackgroundGpExecutorHelper(
                        this.m_paramsSupport,
                        this.m_name);
                    if (!m_backgroundGpExecutor.IsWorkerProcess())
                    {
                        // Returns true even if base.InitFunction returned false, because the
                        // caller does no further local setup.
                        return true;
                    }
                    m_backgroundGpExecutor.Dispose();
                    m_backgroundGpExecutor = null;
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }

                m_storeFL = m_paramsSupport.DecodeFeatureLayer(IN_STORE_LAYER);
                m_businessFL = m_paramsSupport.DecodeFeatureLayer(IN_BUSINESS_LAYER);
                // Layer names are stored in titles that SetHeaderValues writes into the report
                // variables.
                this.StoresTitle = string.Format(
                    RMW.GetStr("IDS_STORE_LAYER_HEADER", this), m_storeFL.Name);
                this.PointsTitle = string.Format(
                    RMW.GetStr("IDS_POINT_LAYER_HEADER", this), m_businessFL.Name);

                m_inIDFldOfStore = m_paramsSupport.GetField(
                    IN_ID_FIELD_NAME).Name;
                m_inNumIDFldOfStore = m_storeFL.FeatureClass.FindField(
                    m_inIDFldOfStore);

                m_inNameFldOfStore = m_paramsSupport.GetField(
                    IN_NAME_FIELD_NAME).Name;
                m_inNumNameFldOfStore = m_storeFL.FeatureClass.FindField(
                    m_inNameFldOfStore);

                #region Build options
                string whatTypeOfLimitSel = m_paramsSupport.GetStringValue(
                    IN_WAY_TO_SELECT_BUSINESS);
                IGPLinearUnit iGPLinUnit = (IGPLinearUnit)
                    m_paramsSupport.UnpackGPValue(IN_RADIUS_TO_SELECT_BUSINESS);
                m_radiusToSelect = iGPLinUnit.Value;
                m_measureUnits = iGPLinUnit.Units;

                // An empty method overrides the radius parameter with 5 miles, matching the
                // parameter defaults.
                if (whatTypeOfLimitSel == string.Empty)
                {
                    whatTypeOfLimitSel = "LIMIT_WITHIN_DISTANCE";
                    m_radiusToSelect = 5.0;
                    m_measureUnits = esriUnits.esriMiles;
                }
                m_distanceUnits = WizardUtilities.GetDefaultUnits();

                switch (whatTypeOfLimitSel)
                {
                    // Only this case makes distances use the radius units; for example, a
                    // 3-kilometre radius gives kilometre distances, while the other methods keep
                    // the default units set just above.
                    case "LIMIT_WITHIN_DISTANCE":
                        {
                            m_limBusMethod = esriLimitBusinessesMethod.esriBALimitBusinessesWithinRadius;
                            m_distanceUnits = m_measureUnits;
                            break;
                        }
                    case "LIMIT_TO_NEAREST_LOCATIONS":
                        {
                            m_limBusMethod = esriLimitBusinessesMethod.esriBALimitBusinessesByCount;
                            break;
                        }
                    case "USE_SELECTED":
                        {
                            m_limBusMethod = esriLimitBusinessesMethod.esriBAUseSelectedBusinesses;
                            break;
                        }
                    default:
                        {
                            m_limBusMethod = esriLimitBusinessesMethod.esriBAUnknownLimitType;
                            break;
                        }
                }
                m_numberOfBusinesses =
                    m_paramsSupport.GetLongValue(IN_NUMBER_OF_BUSINESSES_TO_SELECT);

                // The orientation parameter holds "PORTRAIT" or "LANDSCAPE", so any value other
                // than "PORTRAIT" selects landscape.
                m_portrait = m_paramsSupport.GetStringValue(IN_PORT_LAND) == "PORTRAIT";
                m_reportFields.SetAsText(
                    m_paramsSupport.GetStringValue(IN_FIELDS_TO_APPEAR));
                #endregion
                #region Output options
                m_needReportOutput = m_paramsSupport.GetBoolValue(
                    IN_NEED_REPORT_OUTPUT);
                m_needFCOutput = m_paramsSupport.GetBoolValue(
                    IN_NEED_FC_OUTPUT);
                m_reportDir = m_paramsSupport.GetGPValueAsText(
                    OUT_REPORT_DIR);
                m_reportTitle = m_paramsSupport.GetStringValue(
                    IN_REPORT_TITLE);
                #endregion

                m_travelTimeType = m_paramsSupport.GetTravelTimeType(
                    IN_DISTANCE_CALCULATE_METHOD);

                m_distanceUnitsString = GetDistanceUnitsString(
                    m_travelTimeType, m_distanceUnits);

                // The filter counts store features before the analysis; limiting SubFields to the
                // object ID keeps the query to a single column when the class has one.
                IQueryFilter pFilter =
                    Utilities.CreateSAGeometryFilter(m_storeFL.FeatureClass);

                // An existing output feature class is deleted before the run, and this happens
                // before the store count is checked.
                if (m_needFCOutput)
                {
                    IDataElement outputDataElement =
                        m_paramsSupport.UnpackDataElement("OutputFeatureClass");
                    base.DeleteOutput(outputDataElement);
                }
                //Test that there are Features in Store layer
                if (m_storeFL.FeatureClass.HasOID)
                {
                    pFilter.SubFields = m_storeFL.FeatureClass.OIDFieldName;
                }
                int featuresCount = m_storeFL.FeatureClass.FeatureCount(pFilter);

                // A store layer with no matching features stops the run with a user-facing
                // exception instead of producing empty output.
                if (featuresCount == 0)
                {
                    throw new BAGPUserInfoException(80021);
                }


                m_DistanceFieldName = m_paramsSupport.GetStringValue(IN_DISTANCE_FIELD);
                m_AddDistanceField = m_paramsSupport.GetBoolValue(IN_DISTANCE_ADD_TO_BUSINESS);
                string defineFieldType = m_paramsSupport.GetStringValue(IN_WAY_TO_DEFINE_DISTANCE_FIELD);

                if (m_AddDistanceField)
                {
                    switch (defineFieldType)
                    {
                        case "USE_EXISTING":
                            break;

                        // CREATE_NEW adds a double field to the business layer's data itself, with
                        // the size arguments 10 and 4, before the analysis writes distances into
                        // it; USE_EXISTING writes into the field that Validate restricted to
                        // numeric types.
                        case "CREATE_NEW":
                            Utilities.AddFieldToFeatureClass(
                                m_paramsSupport.UnpackGPValue(IN_BUSINESS_LAYER),
                                m_DistanceFieldName,
                                esriFieldType.esriFieldTypeDouble, 10, 4);
                            break;

                    }//switch
                }

                // The analysis object is configured through its parameter interfaces and receives
                // every value read above; units are passed as their integer enum values.
                m_baboFunction = new LocatorAnalysisClass();

                ILocatorAnalysisParameters function = (ILocatorAnalysisParameters)m_baboFunction;
                // set parameters of LocatorReport analysis
                function.StoreLayer = m_storeFL;
                function.StoreIDField = m_inIDFldOfStore;
                function.StoreNameField = m_inNameFldOfStore;
                function.Businesses = m_businessFL;

                function.BusinessesLimitMethod = m_limBusMethod;
                function.NearestDistance = m_radiusToSelect;
                function.NearestDistanceUnits = (int)m_measureUnits;
                function.ClosestBusinessesCount = m_numberOfBusinesses;
                function.CalculationMethod = m_travelTimeType;
                function.DistanceUnit = (int)m_distanceUnits;
                function.AddDistanceBack = m_AddDistanceField;

                // The multi-value list is copied into a string array, so an unset parameter gives
                // an empty array.
                ArrayList addStoreFieldsList = m_paramsSupport.GetMultiValuesList(
                    IN_ADDITIONAL_STORE_FIELDS);
                string[] additionalStoreFields =
                    (string[])addStoreFieldsList.ToArray(typeof(string));
                ((ILocatorAnalysisParameters2)function).AdditionalStoreFields =
                    additionalStoreFields;

                // DistanceField is assigned only when distances are written back to the
                // businesses.
                if (m_AddDistanceField)
                {
                    function.DistanceField = m_DistanceFieldName;
                }

                // Network methods need the network set up first; any error while reading or
                // assigning barriers is ignored and the analysis runs without them.
                if (m_travelTimeType != esriDistanceCalcType.esriDistanceCalcStraightLine)
                {
                    InitNetwork(function);
                    // Set barriers
                    try
                    {
                        IFeatureClass[] barriers = m_paramsSupport.GetFeatureClassArrayFromMultiValue(BARRIER_FEATURE_CLASSES);
                        if ((barriers != null) && (m_baboFunction is INetworkBarriersManager))
                            (m_baboFunction as BACommonInterfacesLib.INetworkBarriersManager).NetworkBarriers = barriers;
                    }
                    catch (Exception) { }
                }
                // These values come from the sites filter group: ALL and SELECTED switch
                // selected-only processing, SINGLE names one store ID, and any other value leaves
                // the analysis defaults unchanged.
                string singleSite = m_paramsSupport.GetStringValue("All_Or_Single_Or_Selected");
                if (singleSite == "ALL")
                {
                    ((IBASelectionParameters)function).UseSelectedFeaturesOnly = false;
                }
                else if (singleSite == "SELECTED")
                {
                    ((IBASelectionParameters)function).UseSelectedFeaturesOnly = true;
                }
                else if (singleSite == "SINGLE")
                {
                    ((IBASelectionParameters)function).SingleStoreID = m_paramsSupport.GetStringValue("Single_Site");
                }

                // A null extent from the environment leaves the analysis extent unset.
                IGeometry extent = Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager);
                if (extent != null)
                    ((IBASelectionParameters)function).AnalysisExtent = extent;

                if (m_needFCOutput)
                {
                    // The workspace is built from the path and type that Validate cached, and the
                    // analysis writes its class there under m_FCName.
                    m_workspace = CreateWorkspace(m_workspacePath, m_wsType);
                    IOutputParameters analysisWS = (IOutputParameters)function;
                    analysisWS.AnalysisWS = m_workspace;
                    analysisWS.AnalysisFCName = m_FCName;
                }

                // The progressor range is 0 to the store count in steps of 1.
                ProgressorUtilities.SetRange(m_trackCancel, 0, featuresCount, 1);
            }
            catch (CancelException)
            {
                // On cancellation the COM object is released before the exception passes on
                // unchanged.
                if (m_baboFunction != null)
                    if (Marshal.IsComObject(m_baboFunction)) Marshal.ReleaseComObject(m_baboFunction);
                throw;
            }
            catch (Exception e)
            {
                // Other failures also release the COM object and are rethrown wrapped, with the
                // tool's display name.
                if (m_baboFunction != null)
                    if (Marshal.IsComObject(m_baboFunction)) Marshal.ReleaseComObject(m_baboFunction);
                throw new BAGPException(
                    80004, e, DisplayName);
            }

            // Elapsed ticks are turned into milliseconds; for example, 25,000,000 ticks divided by
            // 10,000 ticks per millisecond logs 2500 millisecs.
            if (Logger.IsCategoryEnabled("dalraRa.Reports.Performance"))
            {
                long timeEnd = DateTime.Now.Ticks;
                Logger.TraceUnconditionally("GPLocatorReport: InitFunction took = "
                    + (timeEnd - timeStart) / TimeSpan.TicksPerMillisecond + " millisecs");
            }

            // The default report fields are reset and then taken from the current dataset's
            // Reports task, subtask "Reports.LocatorReport", property "DefaultReportFields", when
            // all of these exist.
            m_defaultLocatorReportFields = DEFAULT_REPORT_FIELDS;

            if (DatasetUtilities.IsDatasetAvailable)
            {
                BACommonInterfacesLib.IDSTask taskLocatorReport, taskLocatorReports;

                taskLocatorReport = null;
                taskLocatorReports = DatasetUtilities.CurrentDataset.Tasks.FindTaskByType(CATEGORY);
                if (taskLocatorReports != null)
                {
                    taskLocatorReport = taskLocatorReports.SubTasks.FindTaskByID("Reports.LocatorReport");
                    if (taskLocatorReport != null)
                        m_defaultLocatorReportFields = taskLocatorReport.SimpleProperties.GetValueByName("DefaultReportFields");
                }
            }


            return retVal;
        }

        /// <summary>
        /// Passes the analysis parameters to the shared network setup used for non-straight-line
        /// methods.
        /// </summary>
        internal static void InitNetwork(ILocatorAnalysisParameters function)
        {
            Utilities.InitNetwork(function); // wraps over Common.Utilities
        }

        /// <summary>
        /// Delegates to LocatorUtilities for the distance column header text.
        /// </summary>
        internal static string GetDistanceUnitsString(dalraRa.Shared.DistanceCalcType distanceCalcType, esriUnits distanceUnits)
        {
            return LocatorUtilities.GetDistanceUnitsStringForLocatorReport(distanceCalcType, distanceUnits);
        }

        /// <summary>
        /// Picks the portrait folder "LocatorP" or the landscape folder "LocatorL" under the
        /// templates folder, falls back to "Locator" when that folder does not exist, and loads the
        /// template metadata from the chosen folder.
        /// </summary>
        public static dalraRa.Common.ReportTemplateMetadata GetLocatorReportTemplate(bool portrait)
        {
            string templatesDir = dalraRa.Common.Utilities.GetReportTemplatesFolderPath();
            string locatorRptTemplateDir = Path.Combine(templatesDir, portrait ? "LocatorP" : "LocatorL");
            if (!Directory.Exists(locatorRptTemplateDir))
            {
                locatorRptTemplateDir = Path.Combine(templatesDir, "Locator");
            }
            return dalraRa.Common.ReportTemplateMetadata.Deserialize(locatorRptTemplateDir);
        }

        /// <summary>
        /// Runs the analysis and collects the outputs. The caller may hand the run to a worker
        /// instead; otherwise the report folder is prepared first, the analysis runs, and the
        /// report and layer are built from its results. The finally block disposes the background
        /// helper in every case.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            long timeStart = DateTime.Now.Ticks;
            try
            {
                // When the helper reports that the run went to the background, nothing more
                // happens in this process.
                if ((m_backgroundGpExecutor != null) &&
                m_backgroundGpExecutor.ExecuteInBackground(m_trackCancel))
                {
                    return;
                }

                base.ExecuteFunction(messages);

                ProgressorUtilities.SetMessage(
                    this.m_trackCancel,
                    RMW.GetStr("IDS_PROCESSING", this));

                IReportMetadata templateFolder = null; List<object> outputItems;
                ReportTemplateMetadata templateMeta = null;

                // The report folder is created from the template before the analysis, and the
                // template's "locator" table is passed to the analysis so results are written
                // straight into it. The headers are filled here as well.
                if (m_needReportOutput)
                {
                    templateMeta = GetLocatorReportTemplate(m_portrait);
                    templateFolder = ReportFrameworkUtilities.CreateReportFolder(
                        templateMeta,
                        m_reportDir,
                        "report.rpt",
                        m_reportTitle, out outputItems);
                    m_outputItems.AddRange(outputItems);

                    ReportTemplateMetadata.ReportTableInfo locTable =
                        templateMeta.GetDataTableByProgName("locator");
                    if (locTable != null)
                        ((ILocatorAnalysisParameters)m_baboFunction).Table = locTable.ITable;

                    this.SetHeaderValues(templateMeta);
                }

                // Report columns are passed to the analysis even when no report is requested.
                CreateReportFields();

                IFeatureWorkspace fWorkspace = m_workspace as IFeatureWorkspace;
                IFeatureClass fc = null;
                // The output class is opened in finally, so a class that was created is added to
                // the outputs even when Start throws. When no feature class output was requested,
                // m_workspace is null, the open call throws, and the empty catch leaves fc null.
                try
                {
                    m_baboFunction.Start(m_trackCancel);
                }
                finally
                {
                    try
                    {
                        fc = fWorkspace.OpenFeatureClass(m_FCName);
                    }
                    catch { }
                    if (fc != null)
                        m_outputItems.Add(fc);
                }

                // The report is rendered after the analysis has filled the template tables, using
                // the default style and the tool's report formats.
                if (m_needReportOutput)
                {
                    ReportFrameworkUtilities.CreateReport(templateFolder, templateMeta, m_portrait, out outputItems, GlobalProperties.DefaultReportStyle, this.ReportFormats);
                    m_outputItems.AddRange(outputItems);
                }

                if (m_needFCOutput)
                {
                    // Field name maps are built for the business, store and other field groups of
                    // the output; a group with no names leaves its property null.
                    string[] initNames = null, outputNames = null;
                    ((ILocatorAnalysisParameters2)m_baboFunction).GetFieldsNamesMap(
                        out initNames, out outputNames, esriBALocatorAnalysisIndexes.esriBALocatorBusinessIndex);
                    IDictionary<string, string> map = null;
                    SetFieldNamesMapsValues(initNames, outputNames, out map);
                    this.BusinessPointField2OutputField = map;

                    ((ILocatorAnalysisParameters2)m_baboFunction).GetFieldsNamesMap(
                        out initNames, out outputNames, esriBALocatorAnalysisIndexes.esriBALocatorStoreIndex);
                    SetFieldNamesMapsValues(initNames, outputNames, out map);
                    this.StoreField2OutputField = map;

                    ((ILocatorAnalysisParameters2)m_baboFunction).GetFieldsNamesMap(
                        out initNames, out outputNames, esriBALocatorAnalysisIndexes.esriBALocatorOtherIndex);
                    SetFieldNamesMapsValues(initNames, outputNames, out map);
                    this.OtherField2OutputField = map;

                    ProgressorUtilities.SetMessage(this.m_trackCancel, RMW.GetStr("IDS_SAVE_LAYER", this));
                    // The output class is wrapped in a layer with one simple point symbol for all
                    // rows, and the renderer is also kept in m_renderer.
                    IFeatureLayer fLayer = new FeatureLayerClass();
                    fLayer.FeatureClass = fc;
                    m_outputItems.Add(fLayer);
                    IGeoFeatureLayer gfLayer = fLayer as IGeoFeatureLayer;
                    this.m_metaValues.FeatureLayer = fLayer;

                    // set the renderer for Locator features (set no distinction between Store, Business, & company)
                    gfLayer.Renderer = RendererUtilities.CreateSimplePointRenderer("LocatorSymbol");
                    m_renderer = gfLayer.Renderer;
                    // The layer is named after the folder that holds the layer file; for example,
                    // a layer path a\b\Store1\out.lyr gives the name "Store1".
                    fLayer.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));

                    // A failed layer save stops the run with an exception after the earlier
                    // outputs were already added.
                    if (!DBUtilities.SaveLayerFile(fLayer, m_layerPath))
                        throw new BAGPException(80007);
                }
            }
            finally
            {
                // In the caller the helper is disposed whether or not the hand-off happened, then
                // memory is collected so its resources are released.
                if (m_backgroundGpExecutor != null)
                {
                    m_backgroundGpExecutor.Dispose();
                    m_backgroundGpExecutor = null;
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
        }

        /// <summary>
        /// Builds the report table schema by copying, in report order, each named field's
        /// definition from the business feature class, and hands it to the analysis. Names come
        /// from m_reportFields, which Validate checks for empty entries.
        /// </summary>
        protected void CreateReportFields()
        {
            IFieldsEdit fields = new FieldsClass();
            IFeatureClass fc = m_businessFL.FeatureClass;
            for (int i = 0; i < m_reportFields.Count; ++i)
            {
                IField fld = fc.Fields.get_Field(fc.FindField(m_reportFields.GetFieldName(i)));
                fields.AddField(Utilities.CloneField(fld));
            }

            ((ILocatorAnalysisParameters)m_baboFunction).TableFields = (IFields)fields;
        }

        /// <summary>
        /// Fills the report column headers in one of two ways. If the template has a "loc_header"
        /// table, its first row is updated, or a new row is inserted when the table is empty.
        /// Otherwise the template's report variables are set.
        /// </summary>
        private void SetHeaderValues(ReportTemplateMetadata templateMeta)
        {
            ReportTemplateMetadata.ReportTableInfo headerTable = templateMeta.GetHeaderTableByProgName("loc_header");
            if (headerTable != null)
            {
                ITable iTable = headerTable.ITable;
                ICursor iCursor = iTable.Update(null, false);
                IRow iRow = iCursor.NextRow();
                if (iRow != null)
                {
                    // Headers 1 to 4 are always written; 5 and 6 only in landscape, which has room
                    // for six columns; 7 is the fixed direction label and 8 is the distance units
                    // text.
                    iRow.set_Value(headerTable.GetFieldByProgName("HEADER1").FieldIndex, m_reportFields.GetColName(0));
                    iRow.set_Value(headerTable.GetFieldByProgName("HEADER2").FieldIndex, m_reportFields.GetColName(1));
                    iRow.set_Value(headerTable.GetFieldByProgName("HEADER3").FieldIndex, m_reportFields.GetColName(2));
                    iRow.set_Value(headerTable.GetFieldByProgName("HEADER4").FieldIndex, m_reportFields.GetColName(3));
                    if (!m_portrait)
                    {
                        iRow.set_Value(headerTable.GetFieldByProgName("HEADER5").FieldIndex, m_reportFields.GetColName(4));
                        iRow.set_Value(headerTable.GetFieldByProgName("HEADER6").FieldIndex, m_reportFields.GetColName(5));
                    }
                    iRow.set_Value(headerTable.GetFieldByProgName("HEADER7").FieldIndex, "Dir.");
                    iRow.set_Value(headerTable.GetFieldByProgName("HEADER8").FieldIndex, m_distanceUnitsString);
                    iCursor.UpdateRow(iRow);
                }
                else
                {
                    // The empty-table branch writes the same header values through an insert
                    // cursor.
                    iCursor = iTable.Insert(false);
                    IRowBuffer rowBuffer = iTable.CreateRowBuffer();
                    rowBuffer.set_Value(headerTable.GetFieldByProgName("HEADER1").FieldIndex, m_reportFields.GetColName(0));
                    rowBuffer.set_Value(headerTable.GetFieldByProgName("HEADER2").FieldIndex, m_reportFields.GetColName(1));
                    rowBuffer.set_Value(headerTable.GetFieldByProgName("HEADER3").FieldIndex, m_reportFields.GetColName(2));
                    rowBuffer.set_Value(headerTable.GetFieldByProgName("HEADER4").FieldIndex, m_reportFields.GetColName(3));
                    if (!m_portrait)
                    {
                        rowBuffer.set_Value(headerTable.GetFieldByProgName("HEADER5").FieldIndex, m_reportFields.GetColName(4));
                        rowBuffer.set_Value(headerTable.GetFieldByProgName("HEADER6").FieldIndex, m_reportFields.GetColName(5));
                    }
                    rowBuffer.set_Value(headerTable.GetFieldByProgName("HEADER7").FieldIndex, "Dir.");
                    rowBuffer.set_Value(headerTable.GetFieldByProgName("HEADER8").FieldIndex, m_distanceUnitsString);
                    iCursor.InsertRow(rowBuffer);
                }
            }
            else
            {
                // The variables branch also sets the store and point layer titles from
                // InitFunction.
                templateMeta.ReportVariables.GetByName("StoreLayer").Text = this.StoresTitle;
                templateMeta.ReportVariables.GetByName("PointLayer").Text = this.PointsTitle;
                for (int i = 0; i < 6; ++i)
                {
                    // A header is set only when the variable count exceeds i + 1 and the report
                    // has a field at i; for example, with three report fields only HEADER1 to
                    // HEADER3 are set.
                    if ((templateMeta.ReportVariables.Count > (i + 1)) && (m_reportFields.Count > i))
                    {
                        templateMeta.ReportVariables.GetByName("HEADER" + (i + 1)).Text = m_reportFields.GetColName(i);
                    }
                }

                templateMeta.ReportVariables.GetByName("HEADER7").Text = "Dir.";
                templateMeta.ReportVariables.GetByName("HEADER8").Text = m_distanceUnitsString;
            }

        }

        /// <summary>
        /// Turns parallel name arrays into a lookup from analysis field name to output field name.
        /// A null or empty input gives a null map.
        /// </summary>
        private void SetFieldNamesMapsValues(string[] initNames, string[] outputNames, out IDictionary<string, string> _map)
        {
            _map = null;
            if ((initNames == null) || (initNames.Length == 0))
                return;

            // Keys are sorted and matched case-insensitively, so names that differ only in case
            // collapse into one key; for example, "Name" to "N1" followed by "NAME" to "N2" leaves
            // one key mapped to "N2". Each output name is read at the same index as its input
            // name.
            _map = new SortedList<string, string>(initNames.Length, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < initNames.Length; ++i)
            {
                _map[initNames[i]] = outputNames[i];
            }
        }

        /// <summary>
        /// Distance units text computed in InitFunction; it stays null before that runs.
        /// </summary>
        public string DistanceUnitsString
        {
            get { return m_distanceUnitsString; }
        }

        /// <summary>
        /// Formatted store and point layer captions set in InitFunction and copied into the report
        /// variables.
        /// </summary>
        public string StoresTitle { get; private set; }

        public string PointsTitle { get; private set; }

        /// <summary>
        /// Set only in ExecuteFunction when feature class output is requested; they stay unset
        /// otherwise.
        /// </summary>
        public IDictionary<string, string> BusinessPointField2OutputField
        {
            get;
            private set;
        }

        public IDictionary<string, string> StoreField2OutputField
        {
            get;
            private set;
        }

        public IDictionary<string, string> OtherField2OutputField
        {
            get;
            private set;
        }
        #endregion
    }
}
