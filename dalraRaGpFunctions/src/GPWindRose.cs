/*
 * Builds a wind rose report for each store point. Customers assigned to a store are binned by
 * compass direction from it into equal angular sectors, and each sector's customer count and
 * weight are written to the report's output table and drawn as a chart image. The geoprocessing
 * framework calls ParameterInfo and Validate while the user edits input. InitFunction then reads
 * the parameter values into fields, and ExecuteFunction uses them to create the report folder,
 * loop over stores and customers, and build the final report. The insert cursor, row buffer and
 * distance map are shared fields, released at the end of a run or in CleanUpFunction, and a failed
 * run removes its partly written report folder before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using dalraRa.ReportingRuntime;
using BAInterfaces;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Function creation wind rose report.
    /// </summary>
    [Guid("538456EF-24E3-42e8-AA18-BF2D388FCC1F")]
    [ProgId("dalraRa.Reports.GPWindRose")]
    public class GPWindRose : BaseReportsGPFunction
    {
        #region Constants

        /// <summary>
        /// Program names of the fields in the template's output table; CreateWindRoseReportFolder
        /// sets each one's type and alias and looks up the column indexes written for every sector
        /// row.
        /// </summary>
        public const string OID_PRG_FLD_NAME = "OID";
        public const string DESCR_PRG_FLD_NAME = "DESCR";
        public const string COUNT_PRG_FLD_NAME = "CUSTCOUNT";
        public const string WEIGHT_PRG_FLD_NAME = "WEIGHT";
        public const string STOREID_PRG_FLD_NAME = "STORE_ID";
        /// <summary>
        /// Upper bound of the range domain given to the sector count parameter, whose lower bound
        /// is 0.
        /// </summary>
        public const int MAX_SECTOR_NUMBER = 1000;    // maximum number for sectors
        // New parameters names
        public const string IN_STORE_LAYER = "InputFeatureLayer";
        /// <summary>
        /// Parameter names used to look up values through m_paramsSupport in ParameterInfo,
        /// Validate, InitFunction and GetCustomerCursor.
        /// </summary>
        public const string IN_ID_FIELD_NAME = "IDField";
        public const string InStoreFilterPN = "InStoreFilter";
        public const string IN_CUSTOMER_LAYER = "CustomerLayer";
        public const string IN_CUSTOMER_STORE_ID_FIELD = "InCustomerStoreIDField";
        public const string IN_WEIGHT_FIELD_NAME = "CustomerWeightField";
        public const string IN_SECTOR_NUMBER = "NumberOfSectors";
        public const string IN_REPORT_NAME = "ReportName";
        public const string IN_REPORT_TITLE = "ReportTitle";
        public const string IN_USE_SELECTED = "UseSelectedFeatures";
        public const string OUT_FOLDER = "OutputFolder";
        public const string IN_EXCLUDE_OUTLYING = "ExcludeOutlyingCustomers";
        public const string IN_CUTOFF_DISTANCE = "CutoffDistance";
        public const string IN_MEASURE_UNITS = "MeasureUnits";
        /// <summary>
        /// Size passed to the chart export for every wind rose image.
        /// </summary>
        public const int ImageHeight = 425;
        public const int ImageWidth = 600;

        #endregion
        #region Static Fields and Properties

        /// <summary>
        /// Localized display name and description, fetched once for the type and copied into the
        /// base fields by the constructor.
        /// </summary>
        private static string DISPLAY_NAME = RMW.GetStr("IDS_WIND_ROSE", typeof(GPWindRose));
        private static string DESCRIPTION = RMW.GetStr("IDS_GENERARATES_WIND_ROSE", typeof(GPWindRose));

        #endregion


        #region Private Fields

        /// <summary>
        /// Run state filled by InitFunction from the parameters and read by ExecuteFunction and
        /// GetCustomerCursor; m_SectorsNumber stays -1 and m_CutoffDistance 0 until InitFunction
        /// runs.
        /// </summary>
        private IFeatureClass m_StoreFeatureClass;
        private IFeatureClass m_CustomerFeatureClass;
        private string m_CustomerStoreIDField;
        private bool m_CustomerUseSelected;
        private esriUnits m_CutoffUnits = esriUnits.esriUnknownUnits;
        private double m_CutoffDistance = 0;
        private string m_CustomerWeightField;
        private int m_CustomerWeightFieldIndex;
        private int m_SectorsNumber = -1;
        private string m_StoreIDField;
        private int m_StoreIDFieldIndex;
        private string m_ReportName;
        private string m_ReportTitle;
        /// <summary>
        /// Insert cursor and a single reused row buffer on the output table, opened by
        /// CreateWindRoseReportFolder and released at the end of ExecuteFunction or by
        /// CleanUpFunction.
        /// </summary>
        private ICursor m_OutputCursor;
        private IRowBuffer m_OutputBuffer;
        private string m_ReportFolder;
        /// <summary>
        /// Column indexes in the output table, resolved by field program name in
        /// CreateWindRoseReportFolder.
        /// </summary>
        private int m_OutSectorDescriptionIndex;
        private int m_OutStoreIDIndex;
        private int m_OutCountIndex;
        private int m_OutWeightIndex;
        private IMap m_Map;  // map object to calculate cutoff distance
                             // work data
        private ReportTemplateMetadata m_templateMeta;
        /// <summary>
        /// Report metadata returned by CreateWindRoseReportFolder; ExecuteFunction adds one image
        /// entry per store to it and then passes it to CreateReport.
        /// </summary>
        private IReportMetadata m_reportMeta;
        /// <summary>
        /// Backing field of SkipValidateParam.
        /// </summary>
        private bool m_skip;
        protected const string REPORT_FOLDER = "Wind Rose";
        private const string CATEGORY = "Reports";
        private const string FUNCTION_NAME = "WindRoseReport";
        private const string METADATA_FILE = "WindRoseReport_ba.xml";
        /// <summary>
        /// Default output folder, set in ParameterInfo and reused by Validate as the fallback for
        /// the output folder check.
        /// </summary>
        private string m_defaultDirectoryPath;
        #endregion

        #region Error strings

        /// <summary>
        /// Localized error messages loaded once in the constructor.
        /// </summary>
        private readonly string ErrorStoreIdField;
        private readonly string ErrorCustomerStoreIdField;
        private readonly string ErrorSectorFormat;
        private readonly string ErrorSectorOverflow;
        private readonly string ErrorTooManySectors;
        private readonly string ErrorEmptyParameter;
        private readonly string ErrorOutFolder;
        #endregion

        /// <summary>
        /// Loads the localized messages and fills the base-class identity fields (name, display
        /// name, category, description, metadata file, help context) that describe this function to
        /// the framework.
        /// </summary>
        public GPWindRose()
        {
            ErrorStoreIdField = RMW.GetStr("IDS_ERR_STOREID_FIELD", this);
            ErrorCustomerStoreIdField = RMW.GetStr("IDS_ERR_CUSTOMERSTOREID_FIELD", this);
            ErrorSectorFormat = RMW.GetStr("IDS_ERR_SECTOR_FORMAT", this);
            ErrorSectorOverflow = RMW.GetStr("IDS_ERR_SECTOR_OVERFLOW", this);
            ErrorTooManySectors = RMW.GetStr("IDS_ERR_SECTOR_TOO_MANY", this);
            ErrorEmptyParameter = RMW.GetStr("IDS_ERR_EMPTY_PARAM", this);
            ErrorOutFolder = RMW.GetStr("IDS_ERR_OUT_FOLDER", this);

            m_name = FUNCTION_NAME;
            m_displayName = DISPLAY_NAME;
            m_category = CATEGORY;
            m_description = DESCRIPTION;
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = METADATA_FILE;
            m_helpContext = 15040006;
        }

        #region GP Functions and Validate Method

        /// <summary>
        /// Returns an IGPParameterEdit (IArray) interface representing
        /// the parameter information for this GPFunction.
        /// </summary>
        ///<returns>Returns Information about the parameters of <see cref="GPWindRose"/> GP function.</returns>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // Rebuilds the parameter list from scratch on each read. The helper is
                    // cleared, then these are added in turn: the store layer and its ID field, the
                    // three sites-filter parameters, the customer layer and its fields, the
                    // outlying-customer options, the weight field, the sector count, the report
                    // name, the title and the output folder. Base parameters are appended before
                    // RearrangeParameters reorders the list. If anything throws, an error dialog
                    // is shown and whatever was built so far is still returned.
                    IArray parameters = base.ParameterInfo;
                    m_paramsSupport.Clear();

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_STORE_LAYER, RMW.GetStr("IDS_STORE", this)));
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID(
                        IN_ID_FIELD_NAME, RMW.GetStr("IDS_STORE_ID2", this), 
                        IN_STORE_LAYER));

                    // sites filter
                    IGPParameterEdit sitesFilterParam, sitesSetParam, inSitesParamParam;
                    m_paramsSupport.CreateInputSitesFilterParam(out sitesFilterParam, out sitesSetParam, out inSitesParamParam);
                    // The sites filter depends on the store layer and its ID field, so it is
                    // registered with those two names as dependencies.
                    m_paramsSupport.AddParameter(sitesFilterParam, new[] { IN_STORE_LAYER, IN_ID_FIELD_NAME });
                    m_paramsSupport.AddParameter(sitesSetParam);
                    m_paramsSupport.AddParameter(inSitesParamParam);

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(
                        IN_CUSTOMER_LAYER, RMW.GetStr("IDS_CUSTOMER", this)));

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID(
                        IN_CUSTOMER_STORE_ID_FIELD, RMW.GetStr("IDS_ASSOCIATED_STORE_ID", this), 
                        IN_CUSTOMER_LAYER));

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(
                        IN_USE_SELECTED, RMW.GetStr("IDS_USE_SELECTED_FEATURES", this), false), 
                        new[] { IN_CUSTOMER_LAYER });

                    // Cutoff distance and measure units are created optional; Validate enables
                    // them and flags them empty only while exclude-outlying is true.
                    IGPParameterEdit excludeOutlyingParam = m_paramsSupport.CreateInputBoolParam(
                        IN_EXCLUDE_OUTLYING, RMW.GetStr("IDS_EXCLUDE_OUTLYING", this), false);
                    m_paramsSupport.AddParameter(excludeOutlyingParam);

                    IGPParameterEdit cutoffDistanceParam = m_paramsSupport.CreateInputParam(
                        IN_CUTOFF_DISTANCE, RMW.GetStr("IDS_CUTOFF", this), new GPDoubleTypeClass());
                    cutoffDistanceParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(cutoffDistanceParam);

                    IGPParameterEdit measureUnitsParam = m_paramsSupport.CreateInputMeasureUnitParam(
                        IN_MEASURE_UNITS, RMW.GetStr("IDS_MEASURE", this));
                    measureUnitsParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(measureUnitsParam);

                    IGPFieldDomain weightFieldDomain = new GPFieldDomainClass();
                    weightFieldDomain.AddKeyField("<none>");
                    weightFieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    weightFieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
                    weightFieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
                    weightFieldDomain.AddType(esriFieldType.esriFieldTypeDouble);

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(
                        IN_WEIGHT_FIELD_NAME, RMW.GetStr("IDS_WEIGHT", this), 
                        IN_CUSTOMER_LAYER, weightFieldDomain));

                    IRangeDomain numberOfSectorDomain = new GPRangeDomainClass();
                    numberOfSectorDomain.MinValue = 0;
                    numberOfSectorDomain.MaxValue = MAX_SECTOR_NUMBER;
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(IN_SECTOR_NUMBER, RMW.GetStr("IDS_NUMBER_OF", this), 
                        new GPLongTypeClass(), numberOfSectorDomain));

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(
                        IN_REPORT_NAME, RMW.GetStr("IDS_REPORT4", this), RMW.GetStr("IDS_WIND_ROSE", this)));

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(
                        IN_REPORT_TITLE, RMW.GetStr("IDS_REPORT3", this), RMW.GetStr("IDS_WIND_ROSE", this)));

                    // The default output folder is remembered so Validate can test the folder
                    // parameter against it.
                    m_defaultDirectoryPath = ReportFrameworkUtilities.GetReportFolderPath();
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(
                        OUT_FOLDER, RMW.GetStr("IDS_OUTPUT", this), new DEFolderTypeClass(),
                        m_defaultDirectoryPath));

                    if (parameters != null)
                    {
                        m_paramsSupport.AddRangeParameters(parameters);
                    }

                    m_paramsSupport.RearrangeParameters();
                   }
                catch (Exception e)
                {
                    MsgUtilities.ShowErrorDlg(e);
                }

                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Validates user input.
        /// <para>
        /// Store and Customer layers must be a point feature classes. 
        /// Customer Store ID must not to be empty parameter. 
        /// Cutoff Distance must not to be empty as well as Measure Units if 
        /// Exclude Outlying Customers is TRUE.
        /// Report Name and Report Title must not to be empty parameter. 
        /// Output Folder must to be a valid directory path.</para>
        /// </summary>
        /// <param name="paramvalues"> The array of parameter values.</param>
        /// <param name="updateValues"><paramref name="paramvalues"/> array items validation flag.</param>
        /// <param name="envMgr">The geoprocessor environment.</param>
        /// <returns>Returns ParamMessages.</returns>
        public override IGPMessages Validate(IArray paramvalues, 
            bool updateValues, 
            IGPEnvironmentManager envMgr)
        {
            // Runs under a wait cursor. The base checks come first, then each group of parameters
            // is tested, and isModified collects whether any test changed a value. Exceptions are
            // shown in a dialog rather than thrown, and the message array is returned in every
            // case.
            using (new WaitCursor())
            {
                try
                {
                    base.Validate(paramvalues, updateValues, envMgr);

                    bool isModified = false;
                    m_paramsSupport.TestGeometryType(IN_STORE_LAYER, 
                        new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, ref isModified);
                    isModified |= m_paramsSupport.TestSitesFilterParams(isModified);
                    

                    // The customer layer tests use their own flag, which is folded into isModified
                    // afterwards.
                    bool isModif = false;
                    m_paramsSupport.TestGeometryType(IN_CUSTOMER_LAYER, 
                        new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, ref isModif);
                    m_paramsSupport.TestUseSelectedOnlyParameter(IN_USE_SELECTED, updateValues, ref isModif);
                    isModified |= isModif;

                    // The customer store ID field is first marked good, so when SkipValidateParam
                    // is true it stays good without being tested.
                    m_paramsSupport.SetGoodParameter(IN_CUSTOMER_STORE_ID_FIELD);
                    if (!SkipValidateParam)
                    {
                        m_paramsSupport.TestFieldParameter(IN_CUSTOMER_STORE_ID_FIELD, ref isModified);
                    }

                    // With exclusion on, both cutoff parameters are enabled and each empty one is
                    // flagged. With it off they are disabled, and InitFunction reads the cutoff
                    // distance as 0.
                    bool isExcludeOutlying = m_paramsSupport.GetBoolValue(IN_EXCLUDE_OUTLYING);
                    if (isExcludeOutlying)
                    {
                        m_paramsSupport.EnableParameter(IN_CUTOFF_DISTANCE, true);
                        if (m_paramsSupport.UnpackGPValue(IN_CUTOFF_DISTANCE).IsEmpty())
                        {
                            m_paramsSupport.ParameterEmpty(IN_CUTOFF_DISTANCE);
                        }

                        m_paramsSupport.EnableParameter(IN_MEASURE_UNITS, true);
                        if (m_paramsSupport.UnpackGPValue(IN_MEASURE_UNITS).IsEmpty())
                        {
                            m_paramsSupport.ParameterEmpty(IN_MEASURE_UNITS);
                        }
                    }
                    else
                    {
                        m_paramsSupport.EnableParameter(IN_CUTOFF_DISTANCE, false);
                        m_paramsSupport.EnableParameter(IN_MEASURE_UNITS, false);
                    }

                    m_paramsSupport.SetGoodParameter(IN_WEIGHT_FIELD_NAME);
                    m_paramsSupport.TestFieldParameter(IN_WEIGHT_FIELD_NAME, ref isModified);

                    // Report name and title are each tested with the localized wind rose string as
                    // their default.
                    isModified |= m_paramsSupport.TestStringParam(IN_REPORT_NAME, RMW.GetStr("IDS_WIND_ROSE", this));

                    isModified |= m_paramsSupport.TestStringParam(IN_REPORT_TITLE, RMW.GetStr("IDS_WIND_ROSE", this));
                    isModified |= m_paramsSupport.TestDirectoryParam(OUT_FOLDER, m_defaultDirectoryPath, true);
                }
                catch (Exception exception)
                {
                    MsgUtilities.ShowErrorDlg(exception);
                }
            }
            return m_paramsSupport.ParamMessages;
        }

        /// <summary>
        /// Initializes functions variables.
        /// </summary>
        /// <param name="messages">Geoprocessor messages.</param>
        /// <returns>
        /// Returns FALSE when function initialization failed.
        /// </returns>
        protected override bool InitFunction(IGPMessages messages)
        {
            // Reads every parameter into fields and prepares run state; it has to run before
            // ExecuteFunction. The output path becomes the chosen folder plus the report name:
            // folder C:\Out and name Stores give C:\Out\Stores, which is added to the output
            // items. A CancelException passes through unchanged, while any other exception is
            // wrapped in a BAGPException carrying the display name.
            bool isBasicInitialized = true;

            try
            {
                isBasicInitialized = base.InitFunction(messages);
                m_workspacePath = m_paramsSupport.GetGPValueAsText(OUT_FOLDER);

                // in params
                m_StoreFeatureClass = m_paramsSupport.DecodeFeatureClass(IN_STORE_LAYER);
                m_StoreIDField = m_paramsSupport.GetField(IN_ID_FIELD_NAME).Name;
                m_StoreIDFieldIndex = m_StoreFeatureClass.FindField(m_StoreIDField);

                m_CustomerFeatureClass = m_paramsSupport.DecodeFeatureClass(IN_CUSTOMER_LAYER);
                m_CustomerStoreIDField = m_paramsSupport.GetField(IN_CUSTOMER_STORE_ID_FIELD).Name;
                m_CustomerWeightField = m_paramsSupport.GetField(IN_WEIGHT_FIELD_NAME).Name;
                // FindField returns -1 when the name is not found, and ExecuteFunction then counts
                // each customer with weight 1.
                m_CustomerWeightFieldIndex = m_CustomerFeatureClass.FindField(m_CustomerWeightField);
                m_CustomerUseSelected = m_paramsSupport.GetBoolValue(IN_USE_SELECTED);

                m_ReportTitle = m_paramsSupport.GetStringValue(IN_REPORT_TITLE);
                m_ReportName = m_paramsSupport.GetStringValue(IN_REPORT_NAME);
                m_SectorsNumber = m_paramsSupport.GetLongValue(IN_SECTOR_NUMBER);

                // The cutoff stays 0 unless exclude-outlying is set, and ExecuteFunction treats 0
                // as no cutoff.
                m_CutoffDistance = m_paramsSupport.GetBoolValue(IN_EXCLUDE_OUTLYING) ? m_paramsSupport.GetDoubleValue(IN_CUTOFF_DISTANCE) : 0;
                m_CutoffUnits = m_paramsSupport.GetMeasureUnit(IN_MEASURE_UNITS);
                // report implementation
                m_FCName = "Analysis";

                // An empty template folder path stops the run with a BAGPException before any
                // output is written.
                string templatePath = GetWindRoseTemplatePath();
                if (templatePath.Length == 0)
                {
                    throw new BAGPException(80184);
                }
                m_templateMeta = ReportTemplateMetadata.Deserialize(templatePath);

                // compose output path
                m_workspacePath = m_workspacePath + @"\" + m_ReportName;

                m_outputItems.Add(m_workspacePath);

                m_StoreIDFieldIndex = m_StoreFeatureClass.FindField(m_StoreIDField);
                m_CustomerWeightFieldIndex = m_CustomerFeatureClass.FindField(m_CustomerWeightField);

                // A private map object is used only for ComputeDistance, which returns distances
                // in the map's DistanceUnits. Setting those to the chosen measure unit makes each
                // distance comparable with m_CutoffDistance.
                m_Map = new MapClass();
                m_Map.DistanceUnits = m_CutoffUnits;
            }
            catch (CancelException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new BAGPException(80004, exception, DisplayName);
            }

            return isBasicInitialized;
        }

        /// <summary>
        /// Best-effort removal of a report folder. Each top-level file is deleted with its own
        /// error swallowed, then the folder itself is deleted non-recursively. A folder that still
        /// holds subfolders or undeletable files is left in place without an error.
        /// </summary>
        private void DeleteAllCreatedData(string repPath)
        {
            try
            {
                var files = Directory.GetFiles(repPath);

                for (var i = 0; i < files.Length; i++)
                {
                    try
                    {
                        File.Delete(files[i]);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            { }

            try
            {
                Directory.Delete(repPath, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Executes main task of this function.
        /// </summary>
        /// <param name="messages">Geoprocessor messages.</param>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            // Creates the report folder and output table first. Then, for each store, it reads the
            // store point, bins its customers into sectors and writes one table row per sector. It
            // also writes the sector percentages as chart XML, exports a chart image, and
            // registers that image in the report with a condition that shows it only for that
            // store's group. After the loop the output cursor and buffer are released and the
            // report is built from the filled metadata. The progress range covers every feature in
            // the store feature class.
            try
            {
                m_reportMeta = CreateWindRoseReportFolder(m_StoreFeatureClass.Fields.get_Field(m_StoreIDFieldIndex));

                int storeTotal = m_StoreFeatureClass.FeatureCount(null);

                ProgressorUtilities.SetRange(m_trackCancel, 1, storeTotal, 0);

                int imgNum = 0;

                IFeatureCursor storeCursor = null;
                IFeatureCursor customerCursor = null;
                try
                {
                    // Stores are read through the store layer value with an empty query filter,
                    // and the ID field name is passed along to the helper.
                    storeCursor = m_paramsSupport.GetSearchFeatureCursor(new QueryFilterClass(), 
                        m_paramsSupport.UnpackGPValue(IN_STORE_LAYER), m_StoreIDField);

                    IFeature storeFeature;
                    while ((storeFeature = storeCursor.NextFeature()) != null)
                    {
                        // Cancellation is checked once per store and again per customer; the
                        // progress message shows the 1-based store number.
                        ProgressorUtilities.TrackCancel(m_trackCancel);
                        ProgressorUtilities.SetMessage(m_trackCancel, 
                            string.Format(CultureInfo.InvariantCulture, 
                            RMW.GetStr("IDS_PROCESSING_STORE", this), imgNum + 1));
                        ProgressorUtilities.DoStep(m_trackCancel);

                        // The store shape is used as a point, which matches Validate's point-only
                        // test on the store layer.
                        IPoint storePt = storeFeature.Shape as IPoint;
                        var xStore = storePt.X;
                        var yStore = storePt.Y;

                        // calculate start values
                        var sectorStartTheta = 2d * Math.PI / m_SectorsNumber;

                        // A fresh array of sector accumulators is made for each store, so counts
                        // and weights never carry over between stores.
                        var sectors = new WindRoseDetails[m_SectorsNumber];
                        for (var i = 0; i < m_SectorsNumber; i++)
                        {
                            sectors[i] = new WindRoseDetails();
                        }

                        // The map takes the store's spatial reference before this store's
                        // distances are computed.
                        m_Map.SpatialReference = storePt.SpatialReference;
                        m_Map.DistanceUnits = m_CutoffUnits;

                        // Returns only customers whose associated store ID equals this store's ID
                        // value.
                        customerCursor = GetCustomerCursor(storeFeature.get_Value(m_StoreIDFieldIndex));

                        IFeature custFeature;
                        while ((custFeature = customerCursor.NextFeature()) != null)
                        {
                            ProgressorUtilities.TrackCancel(m_trackCancel);
                            IPoint custPt = custFeature.Shape as IPoint;
                            var x = custPt.X;
                            var y = custPt.Y;

                            // A positive cutoff drops customers farther away than it: with cutoff
                            // 5, a customer 7 units away is skipped. A distance exactly equal to
                            // the cutoff is kept, and a cutoff of 0 keeps every customer.
                            double distance = m_Map.ComputeDistance(storePt, custPt);
                            if (distance > m_CutoffDistance && m_CutoffDistance > 0)
                            {
                                continue;
                            }

                            // The angle is turned from the mathematical convention (east = 0,
                            // counterclockwise) into a compass bearing (north = 0, clockwise) in
                            // [0, 2π). Due east: Atan2(0, 1) = 0, minus π/2 gives -π/2, plus 2π
                            // gives 3π/2, and 2π minus that gives π/2. Due north ends at exactly
                            // 2π, which the check below maps to 0.
                            var theta = Math.Atan2(y - yStore, x - xStore);

                            if (theta < 0)
                            {
                                theta = theta + 2 * Math.PI;
                            }

                            // 0 degrees is north now
                            theta = theta - Math.PI / 2;

                            if (theta < 0)
                            {
                                theta = theta + 2 * Math.PI;
                            }

                            // make clockwise
                            theta = 2 * Math.PI - theta;

                            if (theta < 0)
                            {
                                theta = Math.Abs(theta);
                            }

                            // A bearing of exactly 2π, as for a customer due north, is folded back
                            // to 0 so the sector index stays below m_SectorsNumber.
                            if ((int)(theta / (2 * Math.PI)) == 1)
                            {
                                theta = 0;
                            }

                            // Sectors start at north and run clockwise, each 2π/m_SectorsNumber
                            // wide. With 4 sectors (width π/2), due north falls in sector 0, a
                            // bearing of π/2 (due east) in sector 1, π (south) in sector 2 and
                            // 3π/2 (west) in sector 3.
                            var sector = (int)(theta / sectorStartTheta);

                            // Every accepted customer adds one to its sector's count, whatever its
                            // weight.
                            sectors[sector].Count += 1;

                            // Without a weight field every customer weighs 1, so Weight then
                            // equals Count. The weight value is converted directly; a null
                            // weight adds nothing.
                            if (m_CustomerWeightFieldIndex > 0)
                            {
                                object weightValue = custFeature.get_Value(m_CustomerWeightFieldIndex);
                                if (!Convert.IsDBNull(weightValue))
                                {
                                    sectors[sector].Weight += Convert.ToDouble(weightValue, CultureInfo.InvariantCulture);
                                }
                            }
                            else
                            {
                                sectors[sector].Weight += 1;
                            }
                        }

                        // write data to table
                        double sum = 0;

                        // One row per sector is inserted for this store, with sector numbers
                        // starting at 1 and the store ID written as text. sum collects the total
                        // weight used for the percentages, and the buffered cursor is flushed
                        // after each store.
                        for (int i = 0; i < m_SectorsNumber; i++)
                        {
                            m_OutputBuffer.set_Value(m_OutSectorDescriptionIndex, i + 1);
                            m_OutputBuffer.set_Value(m_OutStoreIDIndex, Convert.ToString(storeFeature.get_Value(m_StoreIDFieldIndex)));
                            m_OutputBuffer.set_Value(m_OutCountIndex, sectors[i].Count);
                            m_OutputBuffer.set_Value(m_OutWeightIndex, (double)sectors[i].Weight);

                            m_OutputCursor.InsertRow(m_OutputBuffer);

                            sum += sectors[i].Weight;
                        }

                        m_OutputCursor.Flush();

                        // create xml file
                        var xmlDoc = new XmlDocument();

                        // The chart XML has a ChartParams root holding one WindRose element with
                        // one Sector element per sector, in sector order. Each Percentage is that
                        // sector's share of the store's total weight: weights 3 and 1 give 75 and
                        // 25, and a zero total gives 0 for every sector.
                        XmlElement rootElement = xmlDoc.CreateElement("ChartParams");

                        XmlElement qEl = xmlDoc.CreateElement("WindRose");
                        for (var i = 0; i < m_SectorsNumber; i++)
                        {
                            XmlElement qpEl = xmlDoc.CreateElement("Sector");

                            XmlAttribute qpAtt = xmlDoc.CreateAttribute("Percentage");
                            qpAtt.Value = (sum != 0 ? sectors[i].Weight / sum * 100.0 : 0.0).ToString(CultureInfo.InvariantCulture);
                            qpEl.Attributes.Append(qpAtt);

                            qEl.AppendChild(qpEl);
                        }

                        rootElement.AppendChild(qEl);
                        xmlDoc.AppendChild(rootElement);

                        // The XML goes to the TEMP folder and imgNum is increased right after it
                        // is used. So the first store writes WindRose0.xml, while its image and
                        // report entry use the name WindRose1.
                        var folderPath = string.Format(CultureInfo.InvariantCulture, @"{0}\WindRose{1}", Environment.GetEnvironmentVariable("TEMP"), imgNum++);
                        System.IO.StreamWriter file = System.IO.File.CreateText(folderPath + ".xml");
                        using (file)
                        {
                            file.Write(xmlDoc.InnerXml);
                        }

                        // The chart is exported into the report folder under the base name; the
                        // same name with .jpg is recorded as an output item and as the report
                        // image file.
                        ExportGamePlanChartToFile(m_workspacePath + @"\WindRose" + imgNum,
                            folderPath + ".xml");

                        m_outputItems.Add(Path.Combine(m_workspacePath, "WindRose" + imgNum + ".jpg"));

                        var outTable = (m_reportMeta.Tables[0] as ReportTemplateMetadata.ReportTableInfo);

                        // The image is suppressed in every group whose group field differs from
                        // this store's ID, so each wind rose appears only in its own store's
                        // group. For a table named Analysis, group field STORE_ID and store ID 17,
                        // the condition is ({Analysis.STORE_ID} <> '17').
                        string suppressCondition = "({" + outTable.Name + "." + m_templateMeta.MapInfo.Group.FieldName + "} <> '" + storeFeature.get_Value(m_StoreIDFieldIndex) + "')";
                        var img = new dalraRa.Common.ReportMetadata.ImageInfo();
                        img.FileName = "WindRose" + imgNum + ".jpg";
                        img.SuppressCondition = suppressCondition;
                        m_reportMeta.Images.Add(img);
                    }

                    // The output cursor and buffer are released here, and their fields set to null
                    // so that CleanUpFunction does not release them again.
                    if (Marshal.IsComObject(m_OutputCursor)) Marshal.ReleaseComObject(m_OutputCursor);
                    m_OutputCursor = null;
                    if (Marshal.IsComObject(m_OutputBuffer)) Marshal.ReleaseComObject(m_OutputBuffer);
                    m_OutputBuffer = null;

                    m_reportMeta.Report.Title = m_ReportTitle;

                    List<Object> addedFormatList;
                    // CreateReport builds the report from the filled metadata and the template in
                    // the requested formats. The files it adds are appended to the output items,
                    // and ReportFolder is set from the metadata right after.
                    ReportFrameworkUtilities.CreateReport(m_reportMeta, m_templateMeta, out addedFormatList, ReportFormats);
                    m_outputItems.AddRange(addedFormatList);

                    m_ReportFolder = m_reportMeta.FolderPath;
                }
                catch
                {
                    //remove all created before
                    CleanUpFunction();
                    // On failure, cleanup runs first to release the cursors. The report folder,
                    // rebuilt from the same two parameters InitFunction used, is then deleted
                    // before rethrowing.
                    var repPath = Path.Combine(m_paramsSupport.GetGPValueAsText(OUT_FOLDER), m_paramsSupport.GetGPValueAsText(IN_REPORT_NAME));
                        DeleteAllCreatedData(repPath);
                        throw;
                }
                finally
                {
                    // Store and customer cursors are released whether the loop finished or failed.
                    if (storeCursor != null)
                    {
                        if (Marshal.IsComObject(storeCursor)) Marshal.ReleaseComObject(storeCursor);
                        storeCursor = null;
                    }

                    if (customerCursor != null)
                    {
                        if (Marshal.IsComObject(customerCursor)) Marshal.ReleaseComObject(customerCursor);
                        customerCursor = null;
                    }
                }
            }
            catch
            {
                // Any failure, including one in CreateWindRoseReportFolder before the inner try,
                // releases resources and rethrows. CleanUpFunction checks each field for null, so
                // a second call after the inner catch releases nothing twice.
                CleanUpFunction();
                throw;
            }
        }

        /// <summary>
        /// Renders the XML sector data as a 3D pie chart of ImageWidth by ImageHeight on a hidden
        /// form, writes it under chartImageFileName and then disposes the form.
        /// </summary>
        private static void ExportGamePlanChartToFile(string chartImageFileName, string metadataXmlFileName)
        {
            var chartFiledForm = new ChartHidedForm();
            chartFiledForm.ExportChart(metadataXmlFileName, chartImageFileName, ImageWidth, ImageHeight, BA9ChartLib.ChartTypes.Pie3D);
            chartFiledForm.Dispose();
        }

        /// <summary>
        /// Releases created resources.
        /// </summary>
        protected override void CleanUpFunction()
        {
            // After the base cleanup, drops the template metadata and releases the output cursor,
            // the row buffer and the distance map, nulling each one so repeated calls release
            // nothing twice.
            base.CleanUpFunction();
            m_templateMeta = null;

            if (m_OutputCursor != null)
            {
                if (Marshal.IsComObject(m_OutputCursor)) Marshal.ReleaseComObject(m_OutputCursor);
                m_OutputCursor = null;
            }

            if (m_OutputBuffer != null)
            {
                if (Marshal.IsComObject(m_OutputBuffer)) Marshal.ReleaseComObject(m_OutputBuffer);
                m_OutputBuffer = null;
            }

            if (m_Map != null)
            {
                if (Marshal.IsComObject(m_Map)) Marshal.ReleaseComObject(m_Map);
                m_Map = null;
            }
        }

        #endregion

        #region Public

        /// <summary>
        /// Sets or returns value which determines should validation be skipped during tests.
        /// </summary>
        public bool SkipValidateParam
        {
            // When true, Validate skips testing the customer store ID field; no other check reads
            // it.
            get
            {
                return m_skip;
            }
            set
            {
                m_skip = value;
            }
        }

        /// <summary>
        /// Returns the folder path of the report template found under the "Wind Rose" report
        /// folder; InitFunction treats an empty path as fatal.
        /// </summary>
        private string GetWindRoseTemplatePath()
        {
            string rezolt = string.Empty;

            ReportTemplateMetadata reportMeta = ReportFrameworkUtilities.FindReportTemplateMetadata(REPORT_FOLDER);
            rezolt = reportMeta.FolderPath;

            return rezolt;
        }

        /// <summary>
        /// Create wind rose report folder.
        /// </summary>
        /// <param name="storeIDField">Store ID field.</param>
        /// <returns>Return created report metadata.</returns>
        private IReportMetadata CreateWindRoseReportFolder(IField storeIDField)
        {
            // obtain and prepare report tepplate metadata
            var outTable = m_templateMeta.GetDataTableByProgName("Analysis");
            // Sets the type and alias of each known output field by program name before the folder
            // is created. The created table therefore holds an integer sector number, an integer
            // count, a double weight and a text store ID labelled with the store ID field's alias.
            // Fields with other program names are left unchanged.
            foreach (var fld in outTable.Fields)
            {
                string fieldProgName = fld.ProgName;
                switch (fieldProgName)
                {
                    case OID_PRG_FLD_NAME:
                        fld.Type = esriFieldType.esriFieldTypeOID;
                        fld.Alias = "Object ID";
                        break;
                    case DESCR_PRG_FLD_NAME:
                        fld.Type = esriFieldType.esriFieldTypeInteger;
                        fld.Alias = RMW.GetStr("IDS_SECTOR_DESCRIPTION", this);
                        break;
                    case COUNT_PRG_FLD_NAME:
                        fld.Type = esriFieldType.esriFieldTypeInteger;
                        fld.Alias = RMW.GetStr("IDS_CUSTOMERS", this);
                        break;
                    case WEIGHT_PRG_FLD_NAME:
                        fld.Type = esriFieldType.esriFieldTypeDouble;
                        fld.Alias = RMW.GetStr("IDS_CUSTOMERS2", this);
                        break;
                    case STOREID_PRG_FLD_NAME:
                        fld.Type = esriFieldType.esriFieldTypeString;
                        fld.Alias = storeIDField.AliasName;
                        break;
                }
            }

            // Creates the report folder under m_workspacePath from the template file and the
            // title; every report it creates is added to the output items.
            var createdRepMeta = ReportFrameworkUtilities.CreateReportFolder(m_templateMeta, 
                m_workspacePath, m_templateMeta.TemplateInfo.FileName, m_ReportTitle, out List<Object> createdReports)
                as ReportMetadata;

            m_outputItems.AddRange(createdReports);

            var table = outTable.ITable;
            var tableDir = outTable.FileName;
            // For a personal geodatabase path, only the directory part of the path is recorded as
            // the output item instead of the full table path.
            if (ReportTemplateMetadata.ReportTableInfo.IsMDBPath(tableDir))
            {
                tableDir = Path.GetDirectoryName(tableDir);
            }

            m_outputItems.Add(tableDir);

            // Opens a buffered insert cursor and one row buffer that ExecuteFunction reuses for
            // every row; buffered rows are written no later than Flush.
            m_OutputCursor = table.Insert(true);
            m_OutputBuffer = table.CreateRowBuffer();

            m_OutSectorDescriptionIndex = outTable.GetFieldByProgName(DESCR_PRG_FLD_NAME).FieldIndex;
            m_OutStoreIDIndex = outTable.GetFieldByProgName(STOREID_PRG_FLD_NAME).FieldIndex;
            m_OutCountIndex = outTable.GetFieldByProgName(COUNT_PRG_FLD_NAME).FieldIndex;
            m_OutWeightIndex = outTable.GetFieldByProgName(WEIGHT_PRG_FLD_NAME).FieldIndex;

            return createdRepMeta;
        }

        /// <summary>
        /// Create customers cursor.
        /// </summary>
        /// <param name="storeIDField">Store ID value.</param>
        /// <returns>Return created customer feature cursor.</returns>
        private IFeatureCursor GetCustomerCursor(object storeIDField)
        {
            // Builds a where clause that matches customers whose store ID field equals the given
            // store's ID. It then opens a recycling cursor over them, reading only the shape and,
            // when found, the weight field.
            IFeatureCursor featureCursor;

            IQueryFilter customerQf = new QueryFilterClass();

            // The customer store ID field's type decides whether the value is quoted in the
            // clause.
            esriFieldType idType = m_CustomerFeatureClass.Fields.get_Field(m_CustomerFeatureClass.FindField(m_CustomerStoreIDField)).Type;
            ISQLSyntax sqlSyntax = (m_CustomerFeatureClass as IDataset).Workspace as ISQLSyntax;
            string queryString;

            string startPref = string.Empty;
            string endPref = string.Empty;

            // The field name is wrapped in the workspace's delimiter characters; if they cannot be
            // read, the name is used bare.
            try
            {
                startPref = sqlSyntax.GetSpecialCharacter(esriSQLSpecialCharacters.esriSQL_DelimitedIdentifierPrefix);
                endPref = sqlSyntax.GetSpecialCharacter(esriSQLSpecialCharacters.esriSQL_DelimitedIdentifierSuffix);
            }
            catch { }

            // Text IDs are quoted with embedded quotes doubled, so A'1 becomes 'A''1'. Other types
            // insert the value as it is, for example STORE_ID = 17.
            if (idType == esriFieldType.esriFieldTypeString)
            {
                queryString = string.Format(CultureInfo.InvariantCulture, startPref + "{0}" + endPref +" = '{1}'",
                    m_CustomerStoreIDField, storeIDField.ToString().Replace("'", "''"));
            }
            else
            {
                queryString = string.Format(CultureInfo.InvariantCulture, startPref + "{0}" + endPref + " = {1}",
                    m_CustomerStoreIDField, storeIDField);
            }

            customerQf.WhereClause = queryString;

            // SubFields is reduced to the shape field, and the weight field is added only when it
            // was found.
            customerQf.SubFields = m_CustomerFeatureClass.ShapeFieldName;
            if (m_CustomerWeightFieldIndex >= 0)
            {
                customerQf.AddField(m_CustomerWeightField);
            }

            IGeoFeatureLayer pointLayer = m_paramsSupport.DecodeFeatureLayer(IN_CUSTOMER_LAYER) as IGeoFeatureLayer;

            // With use-selected on and a non-empty selection, only the selected customers are
            // searched. With an empty selection, or with use-selected off, the layer's displayed
            // features are searched. The raw feature class is searched only when the layer cannot
            // be read as a geo feature layer.
            if (m_CustomerUseSelected)
            {
                IFeatureSelection pointFeatureSelection = pointLayer as IFeatureSelection;
                if ((pointFeatureSelection).SelectionSet != null
                    && (pointFeatureSelection).SelectionSet.Count > 0)
                {
                    ISelectionSet pSelectionPoints = pointFeatureSelection.SelectionSet;
                    ICursor selFeatureCursor;
                    pSelectionPoints.Search(customerQf, true, out selFeatureCursor);
                    featureCursor = selFeatureCursor as IFeatureCursor;
                }
                else
                {
                    featureCursor = pointLayer.SearchDisplayFeatures(customerQf, true);
                }
            }
            else if (pointLayer != null)
            {
                featureCursor = pointLayer.SearchDisplayFeatures(customerQf, true);
            }
            else
            {
                featureCursor = m_CustomerFeatureClass.Search(customerQf, true);
            }

            return featureCursor;
        }

        /// <summary>
        /// Returns report folder name.
        /// </summary>
        public string ReportFolder
        {
            // Folder of the built report, set at the end of a successful ExecuteFunction.
            get
            {
                return m_ReportFolder;
            }
        }

        #endregion
    }
}
