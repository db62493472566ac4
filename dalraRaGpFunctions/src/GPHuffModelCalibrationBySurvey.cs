/*
 * Defines a geoprocessing tool that fits the exponents of a store-attraction and distance model to
 * survey patronage data. ParameterInfo builds the tool's parameter list, and Validate checks each
 * value and turns the report parameters on or off with the report flag. InitFunction runs before
 * ExecuteFunction. It reads the parameter values into fields, picks one of three survey-data
 * models by the chosen format, and has that model fill the patronage, distance and attraction
 * matrices. ExecuteFunction passes those matrices to CalibrationModel, writes the fitted exponents
 * and the metadata into the output folder, and can also build a report; CleanUpFunction then drops
 * the matrices and the metadata.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using dalraRa.Common;
using dalraRa.ReportingRuntime;
using BACommonInterfacesLib;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Display;



namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Geoprocessing function to calibrate gravity model
    /// using survey data
    /// </summary>
    [Guid("1F390ACA-EE35-4758-9C52-FF70B3EED462")]
    [ProgId("dalraRa.Modeling.GPHuffModelCalibrationBySurvey")]
    public class GPHuffModelCalibrationBySurvey : BaseReportsGPFunction
    {
        #region Variables

        /// <summary>
        /// Parameter names used as keys into m_paramsSupport: ParameterInfo registers them, and
        /// Validate and InitFunction look values up by the same strings, so all three places must
        /// agree if a name changes.
        /// </summary>
        public const string IN_PATRONIZE_TABLE = "PatronizeTable";
        public const string IN_STORE_LAYER = "StoreLayer";
        public const string IN_STORE_ID_FIELD_NAME = "StoreIDField";
        public const string IN_STORE_ATTRACTION_FIELDS = "StoreAttractionFields";
        public const string IN_CUSTOMER_LAYER = "CustomerLayer";
        public const string IN_CUSTOMER_ID_FIELD_NAME = "CustomerIDField";
        /// <summary>
        /// The travel-time option is stored under this key; InitFunction turns its value into
        /// m_travelTimeType.
        /// </summary>
        public const string IN_TRAVEL_TIME = "DistanceCalculationMethod";
        public const string IN_FORMAT_OF_SURVEY_DATA = "FormatOfSurveyData";
        /// <summary>
        /// The value of this parameter is a string that InitFunction hands to the chosen survey
        /// model's SetAsText.
        /// </summary>
        public const string IN_SELECT_PATRONIZE_TBL_FIELDS = "SelectPatronizeTableFields";
        public const string OUT_CALIBRATION_RESULT_FOLDER = "OutputFileName";
       
        /// <summary>
        /// Filled by InitFunction from the parameter values and read by ExecuteFunction, so they
        /// are only meaningful between those two calls.
        /// </summary>
        protected IFeatureClass m_storeFC = null;
        protected string m_storeIDFld = "";
        protected IFeatureClass m_custFC = null;
        protected string m_customerIDFld = "";
        protected ITable m_inPatronizeTable = null;
        protected SurveyFormat m_surveyFormat;
        protected ArrayList m_attractionFields = null;
        /// <summary>
        /// These three matrices are the out arguments of FillCalibrationData; ExecuteFunction
        /// calibrates only when all three are non-null, and CleanUpFunction sets them back to null.
        /// </summary>
        protected double[][] m_patronizeTable = null;
        protected double[][] m_distances = null;
        protected double[][] m_attractions = null;
        /// <summary>
        /// One cached model per survey format, created on first use of that format and reused on
        /// later runs of the same instance; m_surveyDataModel points at whichever one InitFunction
        /// picked.
        /// </summary>
        protected SeveralLinesPerInterviewedCustomer m_severalLinesPerCustModel = null;
        protected OneLinePerInterviewedCustomer m_oneLinePerCustModel = null;
        protected OneLinePerGeographyUnit m_oneLinePerGeographyModel = null;
        protected SurveyDataModel m_surveyDataModel = null;
        /// <summary>
        /// Any value other than air distance makes InitFunction call the Network Analyst extension
        /// check.
        /// </summary>
        protected esriDistanceCalcType m_travelTimeType;
        /// <summary>
        /// The folder actually read at run time, unlike m_calibResultsFolder, which is only the
        /// default that ParameterInfo proposes and Validate tests against.
        /// </summary>
        protected string m_calibrationResultFolder = "";

        /// <summary>
        /// Created in InitFunction over the result folder and given the travel-time type, then
        /// passed to FillCalibrationData, and written out by ExecuteFunction after the variables
        /// file name is set.
        /// </summary>
        protected HuffModelParametersMetadata m_hmMeta = null;

        protected string m_calibResultsFolder = "";
        /// <summary>
        /// Default report file computed in ParameterInfo and reused by Validate as the default when
        /// it tests the ReportFile parameter.
        /// </summary>
        protected string m_defaultReportPath = "";

        #endregion



        #region Constructor

        /// <summary>
        /// Sets the tool's internal name, localized display name and description, category,
        /// function factory, metadata file and help context in inherited fields.
        /// </summary>
        public GPHuffModelCalibrationBySurvey()
        {
            ResourceManager _resManager = new ResourceManager("dalraRa.Modeling.res.localization", System.Reflection.Assembly.GetExecutingAssembly());

            m_name = "HuffModelCalibrationBySurveyData";
            m_displayName = RMW.GetStr("IDS_HUFF_MODEL_CALIBRATION2", this);
            m_category = "Modeling";
            m_description = RMW.GetStr("IDS_CALIBRATES_ADVANCED_HUFF2", this);
            m_funcFactory = FunctionFactory.FunctionFactoryClass.Instance;
            m_metadataFile = "HuffModelCalibrationBySurveyData_ba.xml";

            m_helpContext = 15030004;
        }

        #endregion

        #region Overriden Class Methods

        /// <summary>
        /// This is the place to setup parameters for the fucntion
        /// Stored in m_paramsSupport
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // The base parameters are read first. The list is then cleared and rebuilt on
                    // every read of the property, so definitions do not accumulate, and the base
                    // parameters are appended near the end.
                    IArray originalParamArr = base.ParameterInfo;
                    m_paramsSupport.Clear();

                    IGPParameterEdit custLayerParam = m_paramsSupport.CreateInputFLParam(
                        IN_CUSTOMER_LAYER, RMW.GetStr("IDS_POTENTIAL_CUSTOMERS", this));
                    m_paramsSupport.AddParameter(custLayerParam);

                    // The field parameter names IN_CUSTOMER_LAYER as the layer it depends on, so
                    // its choices come from the customer layer.
                    IGPParameterEdit custIDFieldParam = m_paramsSupport.CreateInputFieldParam(
                        IN_CUSTOMER_ID_FIELD_NAME,
                        RMW.GetStr("IDS_GEOGRAPHY_ID", this),
                        IN_CUSTOMER_LAYER,
                        null);
                    m_paramsSupport.AddParameter(custIDFieldParam);

                    IGPParameterEdit storeLayerParam = m_paramsSupport.CreateInputFLParam(
                        IN_STORE_LAYER, RMW.GetStr("IDS_COMPETITIVE_STORE", this));
                    m_paramsSupport.AddParameter(storeLayerParam);

                    // Uses the WithoutOID variant for the store ID, unlike the customer ID field
                    // above.
                    IGPParameterEdit storeIDFieldParam = m_paramsSupport.CreateInputFieldParamWithoutOID(
                        IN_STORE_ID_FIELD_NAME,
                        RMW.GetStr("IDS_COMPETITIVE_STORE_ID", this),
                        IN_STORE_LAYER,
                        null);
                    m_paramsSupport.AddParameter(storeIDFieldParam);

                    IGPParameterEdit attractionFieldListParam = m_paramsSupport.CreateInputMultiValueParam(
                        IN_STORE_ATTRACTION_FIELDS,
                        RMW.GetStr("IDS_STORE_ATTRACTION", this),
                        new FieldTypeClass() as IGPDataType);
                    // Attraction fields are limited by this domain to the four numeric field
                    // types, and the dependency on the store layer ties the choices to that layer.
                    IGPFieldDomain attrFldDomain = new GPFieldDomainClass();
                    attrFldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    attrFldDomain.AddType(esriFieldType.esriFieldTypeInteger);
                    attrFldDomain.AddType(esriFieldType.esriFieldTypeSingle);
                    attrFldDomain.AddType(esriFieldType.esriFieldTypeDouble);
                    attractionFieldListParam.Domain = (IGPDomain)attrFldDomain;
                    attractionFieldListParam.AddDependency(IN_STORE_LAYER);
                    m_paramsSupport.AddParameter(attractionFieldListParam);

                    IGPParameterEdit paraTableParam = m_paramsSupport.CreateInputParam(
                        IN_PATRONIZE_TABLE,
                        RMW.GetStr("IDS_SURVEY_PATRONAGE", this),
                        new DETableTypeClass() as IGPDataType,
                        "");
                    m_paramsSupport.AddParameter(paraTableParam);

                    // The three format codes here are the same strings that InitFunction passes to
                    // Constants.String2SurveyFormat; the default SEVERAL_LINES_PER_CUSTOMER is
                    // also the default Validate tests with.
                    IGPCodedValueDomain sfDomain = new GPCodedValueDomainClass();
                    sfDomain.AddStringCode("SEVERAL_LINES_PER_CUSTOMER", "SEVERAL_LINES_PER_CUSTOMER");
                    sfDomain.AddStringCode("ONE_LINE_PER_GEOUNIT", "ONE_LINE_PER_GEOUNIT");
                    sfDomain.AddStringCode("ONE_LINE_PER_CUSTOMER", "ONE_LINE_PER_CUSTOMER");

                    IGPParameterEdit sfParam = m_paramsSupport.CreateInputStringParam(
                        IN_FORMAT_OF_SURVEY_DATA,
                        RMW.GetStr("IDS_FORMAT_OF_SURVEY", this),
                        sfDomain,
                        "SEVERAL_LINES_PER_CUSTOMER");
                    m_paramsSupport.AddParameter(sfParam);

                    IGPParameterEdit selectFieldsParam = m_paramsSupport.CreateInputParam(
                        IN_SELECT_PATRONIZE_TBL_FIELDS,
                        RMW.GetStr("IDS_FIELDS_OF_PATRONIZE", this),
                        new GPStringTypeClass() as IGPDataType,
                        "");
                    // The custom control is assigned inside an empty catch, so if its UID cannot
                    // be created the parameter is still added with its default editor.
                    try
                    {
                        selectFieldsParam.ControlCLSID = m_paramsSupport.CreateUID(
                            "dalraRa.Modeling.GPSelectFieldsOfPatronizeTblCtrl");
                    }
                    catch { }
                    // This parameter depends on the survey table, store layer, store ID field and
                    // survey format.
                    m_paramsSupport.AddParameter(selectFieldsParam,
                        new string[] { IN_PATRONIZE_TABLE, IN_STORE_LAYER, IN_STORE_ID_FIELD_NAME, IN_FORMAT_OF_SURVEY_DATA });

                    IGPParameterEdit travelTimeParam = m_paramsSupport.CreateInputTravelTimeOptionsParam(
                        IN_TRAVEL_TIME,
                        RMW.GetStr("IDS_TRAVEL_TIME_CALCULATION", this),
                        false);
                    m_paramsSupport.AddParameter(travelTimeParam);

                    // The proposed output folder is a name based on "HuffModel" from
                    // IOUtilities.GetFreeFilename in the model folder; it is kept in a field so
                    // Validate can test against the same default.
                    m_calibResultsFolder = IOUtilities.GetFreeFilename(HuffModelUtilities.GetHuffModelFolder(), "HuffModel");
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputParam(
                        OUT_CALIBRATION_RESULT_FOLDER,
                        RMW.GetStr("IDS_OUTPUT_CALIBRATION", this),
                        new DEFolderTypeClass() as IGPDataType,
                        m_calibResultsFolder));



                    // A boolean with the keywords CREATE_REPORT and DONT_CREATE_REPORT, true by
                    // default; the title and report file parameters below depend on it.
                    IGPParameterEdit needReportOutputParam = m_paramsSupport.CreateInputBoolParam(
                        "NeedReportOutput",
                        HuffModelUtilities.IN_NEED_REPORT_OUTPUT_DISP,
                        "CREATE_REPORT", "DONT_CREATE_REPORT", true);
                    m_paramsSupport.AddParameter(needReportOutputParam);

                    IGPParameterEdit rptTitleParam = m_paramsSupport.CreateInputStringParam(
                        "ReportTitle",
                        HuffModelUtilities.IN_REPORT_TITLE_DISP,
                        RMW.GetStr("IDS_CALIBRATION_REPORT", this));
                    // Title and report file are optional because Validate disables them whenever
                    // the report flag is off.
                    rptTitleParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(rptTitleParam, new string[] { "NeedReportOutput" });

                    // The default report is CalibrationReport.rpt inside a folder named from
                    // "Calibration" under the report folder path.
                    string newCalibFolder = IOUtilities.GetFreeFilename(ReportFrameworkUtilities.GetReportFolderPath(), "Calibration");
                    m_defaultReportPath = System.IO.Path.Combine(newCalibFolder, "CalibrationReport.rpt");

                    IGPParameterEdit outRptFileParam = m_paramsSupport.CreateOutputParam("ReportFile",
                        HuffModelUtilities.OUT_REPORT_FILE_DISP, new DEFileTypeClass() as IGPDataType, m_defaultReportPath);
                    outRptFileParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(outRptFileParam, new string[] { "NeedReportOutput" });
                    
                    // Base parameters are appended only when the base class returned an array.
                    if (originalParamArr != null)
                    {
                        m_paramsSupport.AddRangeParameters(originalParamArr);
                    }

                    m_paramsSupport.RearrangeParameters();
                }
                catch (Exception ex)
                {
                    // On an error a dialog is shown, and the property still returns whatever
                    // parameters had been added before the failure.
                    MsgUtilities.ShowErrorDlg(ex);
                }
                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Validates the function parameters, sets appropriate warnings
        /// and errors to corresponding parameters
        /// </summary>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            using (WaitCursor waitCursor = new WaitCursor())
            {
                try
                {
                    // Base validation runs first. Each parameter test below then writes its own
                    // message into m_paramsSupport, and blHasError collects the results.
                    base.Validate(paramvalues, updateValues, envMgr);

                    //Test parameters hardness
                    bool blHasError = false;
                    // Set when the customer layer is unpacked, and then reused for both the
                    // customer and the store field tests.
                    bool pSketchImage;

                    //IN_PATRONIZE_TABLE
                    m_paramsSupport.TestInputDataElementParameter(null, IN_PATRONIZE_TABLE, ref blHasError, m_checkDerived);
                    //IN_CUSTOMER_LAYER
                    m_paramsSupport.TestInputDataElementParameter(new esriGeometryType[]{ 
                        esriGeometryType.esriGeometryPoint,
                        esriGeometryType.esriGeometryPolygon}, 
                        IN_CUSTOMER_LAYER, ref blHasError, m_checkDerived);
                    //CUST_ID_FIELD
                    IGPValue custLayerValue = m_paramsSupport.UnpackGPValue(IN_CUSTOMER_LAYER, out pSketchImage);
                    // The customer layer is decoded to a table so that TestFieldParameter can
                    // check the chosen ID field against its fields.
                    IDETable inCustLayer = m_ipGPUtilities.DecodeDETable(custLayerValue);
                    m_paramsSupport.TestFieldParameter(
                        IN_CUSTOMER_ID_FIELD_NAME,
                        ref blHasError,
                        inCustLayer,
                        pSketchImage);

                    //IN_STORE_LAYER
                    m_paramsSupport.TestInputDataElementParameter(new esriGeometryType[]{ 
                        esriGeometryType.esriGeometryPoint}, 
                        IN_STORE_LAYER, ref blHasError, m_checkDerived);
                    // Stores must be point layers in the test just above, while customers may be
                    // points or polygons.
                    IGPValue storeLayerValue = m_paramsSupport.UnpackGPValue(IN_STORE_LAYER);
                    IDETable inStoreLayer = m_ipGPUtilities.DecodeDETable(storeLayerValue);
                    //IN_STORE_ID_FIELD_NAME
                    m_paramsSupport.TestFieldParameter(
                        IN_STORE_ID_FIELD_NAME,
                        ref blHasError,
                        inStoreLayer,
                        pSketchImage);
                    //IN_STORE_ATTRACTION_FIELDS
                    bool blReq = false;
                    // If the attraction list is missing, that is the error. Otherwise each chosen
                    // field is tested against the store layer, and the loop stops at the first
                    // field that fails.
                    m_paramsSupport.TestRequiredParameter(IN_STORE_ATTRACTION_FIELDS, ref blReq);
                    if (blReq)
                    {
                        blHasError = blReq;
                    }
                    else
                    {
                        IGPMultiValue pStoreFieldsValue = (IGPMultiValue)m_paramsSupport.UnpackGPValue(
                            IN_STORE_ATTRACTION_FIELDS);

                        IEnumGPValue pStoreFields = pStoreFieldsValue.Values;
                        // The enumerator is reset so that Next starts from the first selected
                        // field.
                        pStoreFields.Reset();
                        IGPValue pStoreField = pStoreFields.Next();
                        while (pStoreField != null)
                        {
                            m_paramsSupport.TestFieldGPValue(
                                pStoreField,
                                IN_STORE_ATTRACTION_FIELDS,
                                ref blReq, inStoreLayer, pSketchImage);

                            if (blReq)
                            {
                                blHasError = blReq;
                                break;
                            }
                            pStoreField = pStoreFields.Next();
                        }
                    }

                    bool needReportOutput = m_paramsSupport.GetBoolValue("NeedReportOutput");
                    // When no report is wanted, title and file are disabled and marked good, so
                    // their unused values cannot raise errors.
                    if (!needReportOutput)
                    {
                        m_paramsSupport.EnableParameter("ReportTitle", false);
                        m_paramsSupport.SetGoodParameter("ReportTitle");

                        m_paramsSupport.EnableParameter("ReportFile", false);
                        m_paramsSupport.SetGoodParameter("ReportFile");
                    }
                    else
                    {
                        // With the report on, the title is tested with the localized default title
                        // and the file with m_defaultReportPath; |= keeps any earlier failure set.
                        blHasError |= m_paramsSupport.TestStringParam(
                            "ReportTitle",
                            RMW.GetStr("IDS_CALIBRATION_REPORT", this));

                        blHasError |= m_paramsSupport.TestReportFileNameParam(
                            "ReportFile", m_defaultReportPath);
                    }

                    // The output folder, survey format and travel-time option are tested in every
                    // case, each against its default (the folder proposed by ParameterInfo,
                    // SEVERAL_LINES_PER_CUSTOMER, STRAIGHT_LINE_DISTANCE).
                    blHasError |= m_paramsSupport.TestDirectoryParam(
                        OUT_CALIBRATION_RESULT_FOLDER, m_calibResultsFolder, true);
                    blHasError |= m_paramsSupport.TestStringParam(
                        IN_FORMAT_OF_SURVEY_DATA, "SEVERAL_LINES_PER_CUSTOMER");
                    blHasError |= m_paramsSupport.TestStringParam(
                        IN_TRAVEL_TIME, "STRAIGHT_LINE_DISTANCE");
                }
                catch (Exception ex)
                {
                    // Exceptions only show a dialog, and the messages gathered so far are still
                    // returned.
                    MsgUtilities.ShowErrorDlg(ex);
                }
            }
            return m_paramsSupport.ParamMessages;
        }


        protected override bool InitFunction(IGPMessages messages)
        {
            try
            {
                base.InitFunction(messages);

                // Field names are read from the field parameters, and the layers and table are
                // decoded to feature classes and a table for FillCalibrationData.
                m_custFC = m_paramsSupport.DecodeFeatureClass(IN_CUSTOMER_LAYER);
                m_customerIDFld = m_paramsSupport.GetField(IN_CUSTOMER_ID_FIELD_NAME).Name;
                m_storeFC = m_paramsSupport.DecodeFeatureClass(IN_STORE_LAYER);
                m_storeIDFld = m_paramsSupport.GetField(IN_STORE_ID_FIELD_NAME).Name;
                m_inPatronizeTable = m_paramsSupport.DecodeTable(IN_PATRONIZE_TABLE);
                m_attractionFields = m_paramsSupport.GetMultiValuesList(IN_STORE_ATTRACTION_FIELDS);
                m_travelTimeType = m_paramsSupport.GetTravelTimeType(IN_TRAVEL_TIME);
                // The Network Analyst extension check happens only for travel-time types other
                // than air distance.
                if (m_travelTimeType != esriDistanceCalcType.esriDistanceCalcAirDistance)
                {
                    Utilities.CheckNetworkAnalystExtension();
                }
                m_calibrationResultFolder = m_paramsSupport.GetGPValueAsText(OUT_CALIBRATION_RESULT_FOLDER);

                // The progress range is the survey row count times two fewer than its field count,
                // plus one. For example, 100 rows and 7 fields give 100 × 5 = 500, so the range is
                // 0 to 501, and the step just below uses the extra slot for data preparation.
                int nRowCnt = m_inPatronizeTable.RowCount(null) * (m_inPatronizeTable.Fields.FieldCount - 2);
                ProgressorUtilities.SetRange(m_trackCancel, 0, nRowCnt + 1, 1);
                ProgressorUtilities.DoStep(m_trackCancel);
                ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_PREPARING_DATA", this));

                // The whole output folder path is created before the metadata object is built on
                // it and before ExecuteFunction serializes files there.
                IOUtilities.CreateFoldersChain(m_calibrationResultFolder);

                m_hmMeta = new HuffModelParametersMetadata(m_calibrationResultFolder);
                m_hmMeta.TypeOfTravelTime = m_travelTimeType;

                // The format string from the coded domain becomes an enum value. The matching
                // cached model receives the selected-fields text and becomes m_surveyDataModel.
                m_surveyFormat = Constants.String2SurveyFormat(m_paramsSupport.GetStringValue(IN_FORMAT_OF_SURVEY_DATA));
                string selectFldsStr = m_paramsSupport.GetStringValue(IN_SELECT_PATRONIZE_TBL_FIELDS);
                switch (m_surveyFormat)
                {
                    case SurveyFormat.SeveralLinesPerCustomer:
                        {
                            if (m_severalLinesPerCustModel == null)
                            {
                                m_severalLinesPerCustModel = new SeveralLinesPerInterviewedCustomer();
                            }
                            m_severalLinesPerCustModel.SetAsText(selectFldsStr);
                            m_surveyDataModel = m_severalLinesPerCustModel;
                            break;
                        }
                    case SurveyFormat.OneLinePerGeographyUnit:
                        {
                            if (m_oneLinePerGeographyModel == null)
                            {
                                m_oneLinePerGeographyModel = new OneLinePerGeographyUnit();
                            }
                            m_oneLinePerGeographyModel.SetAsText(selectFldsStr);
                            m_surveyDataModel = m_oneLinePerGeographyModel;
                            break;
                        }
                    case SurveyFormat.OneLinePerCustomer:
                        {
                            if (m_oneLinePerCustModel == null)
                            {
                                m_oneLinePerCustModel = new OneLinePerInterviewedCustomer();
                            }
                            m_oneLinePerCustModel.SetAsText(selectFldsStr);
                            m_surveyDataModel = m_oneLinePerCustModel;
                            break;
                        }
                }

                // The environment manager is set before FillCalibrationData, which reads the
                // survey table, both layers, the ID and attraction fields, the metadata and the
                // progressor, and returns the three matrices through out arguments.
                m_surveyDataModel.EnvMgr = m_paramsSupport.EnvManager;
                m_surveyDataModel.FillCalibrationData(m_inPatronizeTable, m_storeFC, 
                    m_custFC, m_storeIDFld, m_customerIDFld, m_attractionFields, m_hmMeta, m_trackCancel,
                    out m_patronizeTable, out m_distances, out m_attractions);
            }
            catch (Exception ex)
            {
                // Any failure during preparation is wrapped in a BAGPException with code 80004 and
                // the tool's display name; success returns true.
                throw new BAGPException(80004, ex, this.DisplayName);
            }
            return true;
        }

        /// <summary>
        /// This is where actual calibration is done
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            try
            {
                // Calibration runs only when InitFunction produced all three matrices; otherwise
                // nothing is written, and the finally block still completes the progressor.
                if (m_patronizeTable != null && m_distances != null && m_attractions != null)
                {
                    ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CALIBRATION", this));
                    ProgressorUtilities.DoStep(m_trackCancel);

                    // The survey model's index maps are copied onto the calibration model along
                    // with the matrices.
                    CalibrationModel model = new CalibrationModel(m_patronizeTable, m_attractions, m_distances);
                    model.Index2DestMap = m_surveyDataModel.Index2DestMap;
                    model.Index2OrigMap = m_surveyDataModel.Index2OrigMap;
                    // The first m_attractionFields.Count entries of b are attraction exponents in
                    // field order, and the last entry is the distance exponent. With two
                    // attraction fields and a three-element result, b[0] and b[1] become
                    // attraction exponents and b[2] the distance exponent.
                    double[] b = model.Calibrate();

                    HuffModelVariables huffModelVariables = new HuffModelVariables();
                    huffModelVariables.RMSError = model.RMSError;
                    huffModelVariables.RMSErrorLinear = model.RMSErrorLinear;
                    for (int i = 0; i < m_attractionFields.Count; i++)
                    {
                        HuffModelVariables.AttractionVariable attrVar = new HuffModelVariables.AttractionVariable();
                        attrVar.Name = m_attractionFields[i].ToString();
                        attrVar.Exponent = b[i];
                        huffModelVariables.Attractions.Add(attrVar);
                    }

                    HuffModelVariables.DistanceVariable distVar = new HuffModelVariables.DistanceVariable();
                    distVar.Exponent = b[b.Length - 1];
                    huffModelVariables.Distance = distVar;

                    // The variables file goes into the output folder. Its name is then recorded in
                    // the metadata before the metadata is serialized, which links the two files by
                    // name.
                    string modelPath = System.IO.Path.Combine(m_calibrationResultFolder, "HuffModelVariables.hmd");
                    huffModelVariables.Serialize(modelPath);

                    m_hmMeta.HuffModelVariablesFileName = "HuffModelVariables.hmd";
                    m_hmMeta.Serialize(m_calibrationResultFolder);

                    // Report parameters are read again at run time. The items that
                    // CreateCalibrationReport returns are appended to m_outputItems, which is cast
                    // to List<object>.
                    bool needReportOutput = m_paramsSupport.GetBoolValue("NeedReportOutput");
                    if (needReportOutput)
                    {
                        string reportTitle = m_paramsSupport.GetStringValue("ReportTitle");
                        string rptFile = m_paramsSupport.GetStringValue("ReportFile");
                        List<object> rptOutputItems;
                        HuffModelUtilities.CreateCalibrationReport(huffModelVariables, rptFile, 
                            reportTitle, out rptOutputItems, base.ReportFormats);

                        ((List<object>)m_outputItems).AddRange(rptOutputItems);
                    }
                    
                }
            }
            finally
            {
                // Completes the progressor whether calibration ran, was skipped or threw; there is
                // no catch, so exceptions still reach the caller.
                ProgressorUtilities.CompleteProgressor(m_trackCancel);
            }
        }
        #region Mapping of Parameters 06.04.2010

        protected override void CleanUpFunction()
        {
            // After the base cleanup the matrices and metadata are released, while the cached
            // survey models and the parameter-derived fields stay on the instance.
            base.CleanUpFunction();

            m_patronizeTable = null;
            m_distances = null;
            m_attractions = null;

            m_hmMeta = null;
        }

        #endregion Mapping of Parameters 06.04.2010

        #endregion
    }
}
