/*
 * Builds a geoprocessing tool that compares the average values of chosen fields between two sets
 * of customer points and writes the result as a report. The sets are either two point layers, or
 * one layer taken whole against its current selection. ParameterInfo declares the inputs, and
 * Validate checks them and switches the selection flags on or off after each edit. InitFunction
 * copies the parameter values into the m_ fields, which ExecuteFunction, GetFieldAlias and
 * FillHeaderValues then read, so it must run first. ExecuteFunction runs CalculateCustomerProfile
 * twice, writes one comparison row per field into the template's "hqtable" plus a header, then
 * creates the report files.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Carto;
using System.Data;
using ESRI.ArcGIS.Output;
using dalraRa.Common;
using ESRI.ArcGIS.Geometry;
using dalraRa.ReportingRuntime;
using dalraRa.InformationEngine;
using BDSLib;
using BAChart;
using dalraRa.BACommon.Utilities;
using ProgressHelper = dalraRa.BACommon.Utilities.ProgressHelper;
using dalraRa.GUI.AFL;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// The Guid and ProgId attributes give the class a fixed COM identity, so changing either
    /// changes how the tool is registered and found.
    /// </summary>
    [Guid("57E5F70D-A6C7-401c-A301-F250E396463D")]
    [ProgId("dalraRa.Analysis.GPHighestQualityReport")]
    public class GPHighestQualityReport : BaseReportsGPFunction
    {
        const string CATEGORY = "Reports";
        /// <summary>
        /// The internal name and the metadata file name are copied into the base class fields by
        /// the constructor.
        /// </summary>
        const string FUNCTION_NAME = "CustomerDemographicComparisonReport";
        const string METADATA_FILE = "CustomerDemographicComparisonReport_ba.xml";

        /// <summary>
        /// Public because the same text is the key for finding the report template metadata and for
        /// building the default output folder path.
        /// </summary>
        public const string REPORT_NAME = "Customer Demographic Comparison Report";
        /// <summary>
        /// Static initializers, so both localized strings are looked up once through RMW.GetStr
        /// when the type is first used.
        /// </summary>
        static string DISPLAY_NAME = RMW.GetStr("IDS_HIGHEST_QUALITY_REPORT", typeof(GPHighestQualityReport));
        static string DESCRIPTION = RMW.GetStr("IDS_GENERARATES_HIGHEST_QUALITY_REPORT", typeof(GPHighestQualityReport));
        /// <summary>
        /// These strings are the keys for every m_paramsSupport lookup in this class.
        /// </summary>
        public const string IN_REPORT_TITLE = "ReportTitle";
        public const string OUTPUT_FOLDER = "OutputFolder";
        /// <summary>
        /// Four of these names are also matched in CalculateCustomerProfile's switch against the
        /// profiling tool's own parameter names, so renaming one silently leaves that profiling
        /// parameter unfilled.
        /// </summary>
        public const string IN_CUSTOMER_LAYER = "CustomerLayer";
        public const string IN_USE_SELECTED_CUSTOMERS = "UseSelectedCustomers";
        public const string IN_GEOGRAPHY_LEVEL = "InputGeographyLevel";
        public const string IN_BOUNDARY_LAYER = "InputBoundaryLayer";
        public const string IN_FIELDS_TO_PROFILE = "InputFieldsToProfile";
        public const string IN_USE_SECOND_CUSTOMER_LAYER = "UseSecondCustomerLayer";
        public const string IN_SECOND_CUSTOMER_LAYER = "SecondCustomerLayer";
        public const string IN_USE_SELECTED_CUSTOMERS_SECOND_LAYER = "UseSelectedCustomersSelectedLayer";


        /// <summary>
        /// Fills the base class fields that describe the tool: name, display name, category,
        /// description, function factory, metadata file and help context.
        /// </summary>
        public GPHighestQualityReport()
        {
            m_name = FUNCTION_NAME;
            m_displayName = DISPLAY_NAME;
            m_category = CATEGORY;
            m_description = DESCRIPTION;
            m_funcFactory = dalraRa.FunctionFactory.FunctionFactoryClass.Instance;
            m_metadataFile = METADATA_FILE;
            m_helpContext = 15040014; // Help topic 
        }

        /// <summary>
        /// Rebuilds the full parameter list on each read, with this tool's parameters first and the
        /// base class parameters appended after them.
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                // Call default behavior
                IArray resultParams;
                // The base list is kept in resultParams before m_paramsSupport is cleared, so each
                // read starts from an empty list instead of adding to the one from the previous
                // read.
                resultParams = base.ParameterInfo;
                m_paramsSupport.Clear();

                /*
                 *  input customer layer: required
                 */
                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_CUSTOMER_LAYER, RMW.GetStr("IDS_CUSTOMER", this)));

                /*
                 * use second layer: boolean, default - false, optional
                 */
                IGPParameterEdit parameterUseSecondCustomerLayer =
                    m_paramsSupport.CreateInputBoolParam(IN_USE_SECOND_CUSTOMER_LAYER, RMW.GetStr("IDS_USE_SECOND_CUSTOMER_LAYER", this), false);
                // Optional, so the tool can run with only the first customer layer.
                parameterUseSecondCustomerLayer.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(parameterUseSecondCustomerLayer);

                /*
                 *use selected customers: boolean, required
                 */
                IGPParameterEdit paramUSC = m_paramsSupport.CreateInputBoolParam(IN_USE_SELECTED_CUSTOMERS, RMW.GetStr("IDS_USE_SELECTED_CUSTOMERS", this), false);
                // The dependency ties this flag to the first customer layer parameter.
                paramUSC.AddDependency(IN_CUSTOMER_LAYER);
                m_paramsSupport.AddParameter(paramUSC, new string[] { IN_USE_SECOND_CUSTOMER_LAYER });
                /*
                 * second customer layer: esriGPFTFeatureLayer, default - null
                 */
                IGPParameterEdit parameterSecondCustomerLayer = 
                    m_paramsSupport.CreateInputFLParam(IN_SECOND_CUSTOMER_LAYER, RMW.GetStr("IDS_SECOND_CUSTOMER_LAYER", this));
                parameterSecondCustomerLayer.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                // Starts disabled, and Validate enables it only while the use-second-layer flag is
                // true.
                parameterSecondCustomerLayer.Enabled = false;
                m_paramsSupport.AddParameter(parameterSecondCustomerLayer);

                /*
                 * use selected customers in second layer: boolean, default - false, required
                 */
                IGPParameterEdit paramUSC2 = m_paramsSupport.CreateInputBoolParam(IN_USE_SELECTED_CUSTOMERS_SECOND_LAYER, RMW.GetStr("IDS_USE_SELECTED_CUSTOMERS2", this), false);
                // This flag depends on the second layer, in the same way the first selection flag
                // depends on the first layer.
                paramUSC2.AddDependency(IN_SECOND_CUSTOMER_LAYER);
                m_paramsSupport.AddParameter(paramUSC2, new string[] { IN_USE_SECOND_CUSTOMER_LAYER });

                /*
                 * boundary layer: required, required
                 */
                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_BOUNDARY_LAYER, RMW.GetStr("IDS_ANALYSIS2", this)));

                /*
                 * geography layer: required
                 */
                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_GEOGRAPHY_LEVEL, RMW.GetStr("IDS_GEOGRAPHY", this)));


                /*
                 * fields to profile by: multivalue, required
                 */
                // create domain which allow Integer, SmallInteger, Single, Double and String
                IGPFieldDomain InputFieldsToProfileDomain = new GPFieldDomainClass();
                InputFieldsToProfileDomain.AddType(esriFieldType.esriFieldTypeInteger);
                InputFieldsToProfileDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                InputFieldsToProfileDomain.AddType(esriFieldType.esriFieldTypeSingle);
                InputFieldsToProfileDomain.AddType(esriFieldType.esriFieldTypeDouble);
                InputFieldsToProfileDomain.AddType(esriFieldType.esriFieldTypeString);

                // The multivalue list is later read back as one text value in InitFunction and
                // handed unchanged to both profiling runs.
                IGPParameterEdit parameterFieldsToProfile = 
                    m_paramsSupport.CreateInputMultiValueParam(IN_FIELDS_TO_PROFILE, RMW.GetStr("IDS_FIELDS_TO", this),
                                                                new FieldTypeClass());
                // Any exception from creating the field-list control UID is ignored, which leaves
                // ControlCLSID as it was.
                try
                {
                    parameterFieldsToProfile.ControlCLSID = m_paramsSupport.CreateUID("esriGeoprocessingUI.MdFieldListCtrl");
                }
                catch
                {
                }
                parameterFieldsToProfile.Domain = InputFieldsToProfileDomain as IGPDomain;
                // Validate rebuilds this domain from the geography level through
                // GPFieldParamHelper, so the fields offered follow that layer.
                m_paramsSupport.AddParameter(parameterFieldsToProfile, new string[] { IN_GEOGRAPHY_LEVEL });

                /*
                 *  Report title: required.
                 */
                IGPParameterEdit paramTitle = m_paramsSupport.CreateInputStringParam(IN_REPORT_TITLE, RMW.GetStr("IDS_REPORT3", this), null);
                m_paramsSupport.AddParameter(paramTitle);

                /*
                 * output: Required
                 */
                m_defaultReportPath = ReportFrameworkUtilities.GetDefaultReportPathWithReportName(REPORT_NAME);
                IGPParameterEdit outputParameter = 
                    m_paramsSupport.CreateOutputParam(OUTPUT_FOLDER, RMW.GetStr("IDS_REPORT_OUTPUT", this), 
                                                         new DEFolderTypeClass(), m_defaultReportPath);
                m_paramsSupport.AddParameter(outputParameter);

                // Add parent's parameters (like Output format, chart DPI, input detail level and it's domain)
                if (resultParams != null)
                {
                    // Base parameters go last, after all of this tool's own parameters.
                    m_paramsSupport.AddRangeParameters(resultParams);
                }

                // return only these parameters - don't return other - like avoid overlaps, etc.
                return m_paramsSupport.Parameters;
            }
        }


        /// <summary>
        /// Folder the report is written to, read from OUTPUT_FOLDER in InitFunction and created by
        /// ExecuteFunction if it is missing.
        /// </summary>
        protected string m_inReportPath = "";
        protected string m_defaultReportPath = "";
        /// <summary>
        /// Found by REPORT_NAME in InitFunction, and used in ExecuteFunction to create the report
        /// folder, fill the header and locate the data table.
        /// </summary>
        ReportTemplateMetadata m_templateMeta;
        string m_inReportTitle = "";
        /// <summary>
        /// Stays null when the geography parameter is empty, and GetFieldAlias and
        /// CalculateCustomerProfile both branch on that.
        /// </summary>
        FeatureLayerWrap m_inGeographyLevel;
        IFeatureLayer m_inCustomerLayer;
        IFeatureLayer m_inBoundaryLayer;
        /// <summary>
        /// Text form of the multivalue field list, passed as is to the profiling tool.
        /// </summary>
        string m_inFieldsToProfile;
        bool m_inUseSecondCL;  // use second customer layer
        IFeatureLayer m_inSecondCL; // second customer layer
        /// <summary>
        /// Read in ExecuteFunction only in two-layer mode, because single-layer mode always
        /// profiles the whole layer and then its selection.
        /// </summary>
        bool m_inUseSelectedCustomers;
        bool m_inUseSelectedCustomersSecondLayer;
 
        /// <summary>
        /// Created anew on every Validate call from the current parameter values.
        /// </summary>
        GPFieldParamHelper m_gpFieldsToProfileDomainUpdater;

        /// <summary>
        /// Filled lazily by GetDataCollectionVariables and reused after that.
        /// </summary>
        Dictionary<String, Variable> m_dataCollectionVariables;  // variable name => Variable object

        /// <summary>
        /// The first call loads the variable dictionary, and later calls return the same cached
        /// instance.
        /// </summary>
        private Dictionary<String, Variable> GetDataCollectionVariables()
        {
            if (m_dataCollectionVariables == null)
            {
                m_dataCollectionVariables = DataCollectionHelper.GetVariablesDict();
            }

            return m_dataCollectionVariables;
        }


        /// <summary>
        /// Resolves the display alias for a profiled field. Without a geography layer, the alias
        /// always comes from the data collection variables, and a name that is not a key makes the
        /// Dictionary indexer throw KeyNotFoundException. With a geography layer, a given alias is
        /// kept unless it is null, empty or equal to the field name. In that case a BDS layer is
        /// asked first, and the data collection variables are the last fallback. Example: name
        /// "POP" with alias "POP" counts as missing, while alias "Population" is returned as given.
        /// </summary>
        private string GetFieldAlias(string fieldName, string fieldAlias)
        {
            if (m_inGeographyLevel == null || m_inGeographyLevel.FeatureLayer_ == null)
            {
                Dictionary<String, Variable> vi = GetDataCollectionVariables();
                Variable variableInfo = vi[fieldName];
                return variableInfo.Alias;
            }

            if ((fieldAlias == fieldName) || (fieldAlias == string.Empty) || (fieldAlias == null))
            {
                if (m_inGeographyLevel.IsBDS)
                {
                    // Real fields are looked up through the BDS reader, and any other field is
                    // looked up by its index in the wrapped layer.
                    if (m_inGeographyLevel.IsRealField(fieldName))
                    {
                        fieldAlias = Common.Utilities.GetFieldAliasFromBDS(m_inGeographyLevel.BdsReader, fieldName);
                    }
                    else
                    {
                        fieldAlias = m_inGeographyLevel.GetFieldAlias(m_inGeographyLevel.FindField(fieldName));
                    }
                }

                if (String.IsNullOrEmpty(fieldAlias))
                {
                    // Reached when the layer is not BDS or the BDS lookup gave nothing. The
                    // dictionary is read from DataCollectionHelper directly here, not through the
                    // cache.
                    fieldAlias = DataCollectionHelper.GetVariablesDict()[fieldName].Alias;
                }
            }


            return fieldAlias;
        }


        /// <summary>
        /// Runs under a wait cursor, calls the base validation first, then checks each input and
        /// sets which parameters are enabled. An exception is shown in an error dialog, and the
        /// messages gathered so far are still returned.
        /// </summary>
        public override IGPMessages Validate(IArray paramvalues, System.Boolean updateValues, IGPEnvironmentManager envMgr)
        {
            using (new WaitCursor())
            {
                try
                {
                    base.Validate(paramvalues, updateValues, envMgr);

                    bool setError = false;

                    // Update field domain if needed and validate field parameters
                    m_gpFieldsToProfileDomainUpdater = new GPFieldParamHelper(paramvalues, m_paramsSupport, IN_GEOGRAPHY_LEVEL, IN_FIELDS_TO_PROFILE);
                    // The names of all data collection variables are passed to the updater
                    // together with the current parameter values.
                    IEnumerable<string> gpfvs = DataCollectionHelper.GetVariables().Select(variable => variable.Name);
                    m_gpFieldsToProfileDomainUpdater.UpdateDomainIfNeeded(paramvalues, updateValues, gpfvs);

                    if ((m_gpFieldsToProfileDomainUpdater != null) && !m_gpFieldsToProfileDomainUpdater.ValidateFieldParamValue())
                    {
                        setError = true;
                    }

                    // if geography layer is empty - customer profiling will use whole layer as a source
                    if (m_paramsSupport.IsParameterEmpty(IN_GEOGRAPHY_LEVEL))
                    {
                        // just skip it
                    }

                    // test geometry type - customer layer should be point
                    m_paramsSupport.TestGeometryType(
                        IN_CUSTOMER_LAYER,
                        new esriGeometryType[] { esriGeometryType.esriGeometryPoint },
                        ref setError
                        );

                    // Checks the first selection flag against the current update pass.
                    m_paramsSupport.TestUseSelectedOnlyParameter(IN_USE_SELECTED_CUSTOMERS, updateValues, ref setError);

                    /*
                     * test second customer layer
                     */
                    bool useSL = m_paramsSupport.GetBoolValue(IN_USE_SECOND_CUSTOMER_LAYER);
                    // The second layer is checked only when the user asked for it, so an empty
                    // second layer is flagged only in that mode.
                    if (useSL)
                    {
                        // test empty layer
                        if (m_paramsSupport.UnpackGPValue(IN_SECOND_CUSTOMER_LAYER).IsEmpty())
                        {
                            m_paramsSupport.ParameterEmpty(IN_SECOND_CUSTOMER_LAYER);
                        }
                        // test geometry type - should be point
                        m_paramsSupport.TestGeometryType(
                            IN_SECOND_CUSTOMER_LAYER,
                            new esriGeometryType[] { esriGeometryType.esriGeometryPoint },
                            ref setError
                            );
                    }

                    // This check runs whether or not a second layer is in use.
                    m_paramsSupport.TestUseSelectedOnlyParameter(IN_USE_SELECTED_CUSTOMERS_SECOND_LAYER, updateValues, ref setError);
                    
                    m_paramsSupport.EnableParameter(IN_SECOND_CUSTOMER_LAYER, useSL);
                    
                    // In single-layer mode ExecuteFunction ignores both selection flags, because
                    // it always compares the whole layer with its selection, so both flags are
                    // disabled to match.
                    if (!useSL)
                    {
                        m_paramsSupport.EnableParameter(IN_USE_SELECTED_CUSTOMERS, false);
                        m_paramsSupport.EnableParameter(IN_USE_SELECTED_CUSTOMERS_SECOND_LAYER, false);
                    }
                    else
                    {
                        m_paramsSupport.EnableParameter(IN_USE_SELECTED_CUSTOMERS, true);
                        m_paramsSupport.EnableParameter(IN_USE_SELECTED_CUSTOMERS_SECOND_LAYER, true);
                    }


                    /*
                     * test geography layer (should be polygon), could be empty
                     */
                    m_paramsSupport.TestGeometryType(
                        IN_GEOGRAPHY_LEVEL,
                        new esriGeometryType[] { esriGeometryType.esriGeometryPolygon },
                        ref setError);

                    // test input boundary layer - must be polygon feature layer 
                    m_paramsSupport.TestInputDataElementParameter(
                        new esriGeometryType[] { esriGeometryType.esriGeometryPolygon },
                        IN_BOUNDARY_LAYER, 
                        ref setError, 
                        m_checkDerived);

                    // test output directory
                    setError |= m_paramsSupport.TestDirectoryParam(OUTPUT_FOLDER, m_defaultReportPath, true);
                    if (!m_paramsSupport.IsParameterBad(OUTPUT_FOLDER))
                    {
                        if (System.IO.Directory.Exists(m_paramsSupport.GetStringValue(OUTPUT_FOLDER)))
                        {
                            IGPMessage message = new GPMessageClass();
                            message.Type = esriGPMessageType.esriGPMessageTypeError;
                            message.Description = "This path already exists!";
                        }
                    }
                }
                catch (Exception exc)
                {
                    // The error is shown to the user instead of being rethrown, so Validate still
                    // returns ParamMessages.
                    MsgUtilities.ShowErrorDlg(exc);
                }
            }

            return m_paramsSupport.ParamMessages;
        }


        /// <summary>
        /// Returns at once if the base initialization fails. Otherwise it sets a progress range of
        /// 0 to 4 with step 1 and copies every parameter value into the m_ fields. It also enforces
        /// two rules, and each one throws BAGPException.
        /// </summary>
        protected override bool InitFunction(IGPMessages messages)
        {
            bool bSuccess = base.InitFunction(messages);
            if (!bSuccess)
            {
                return bSuccess;
            }

            ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_INITIALIZING", this));
            ProgressorUtilities.SetRange(m_trackCancel, 0, 4, 1);

            // get values for parameters
            m_inReportPath = (string)m_paramsSupport.GetStringValue(OUTPUT_FOLDER);
            m_inReportTitle = (string)m_paramsSupport.GetStringValue(IN_REPORT_TITLE);

            // template metadata
            m_templateMeta = ReportFrameworkUtilities.FindReportTemplateMetadata(REPORT_NAME);

            m_inBoundaryLayer = m_paramsSupport.DecodeFeatureLayer(IN_BOUNDARY_LAYER);
            m_inCustomerLayer = m_paramsSupport.DecodeFeatureLayer(IN_CUSTOMER_LAYER);
            if (!m_paramsSupport.IsParameterEmpty(IN_GEOGRAPHY_LEVEL))
            {
                // Wrapped only when the parameter has a value, which leaves m_inGeographyLevel
                // null otherwise.
                m_inGeographyLevel = new FeatureLayerWrap(m_paramsSupport.DecodeFeatureLayer(IN_GEOGRAPHY_LEVEL));
            }

            // decode and check second customer layer
            m_inUseSecondCL = m_paramsSupport.GetBoolValue(IN_USE_SECOND_CUSTOMER_LAYER);
            if (m_inUseSecondCL)
            {
                m_inSecondCL = m_paramsSupport.DecodeFeatureLayer(IN_SECOND_CUSTOMER_LAYER);
                // Comparing a layer with itself, or with another layer over the same feature
                // class, is rejected with code 80100.
                if ((m_inSecondCL == m_inCustomerLayer)
                    || (m_inSecondCL.FeatureClass == m_inCustomerLayer.FeatureClass)
                    )
                {
                    throw new BAGPException(80100);
                }
            }
            else
            {
                m_inSecondCL = null;
            }

            // Single-layer mode compares the whole layer with its selection, so a missing
            // selection set or a count of 0 is rejected with code 80101.
            if (!m_inUseSecondCL)
            {
                IFeatureSelection fsel = m_inCustomerLayer as IFeatureSelection;
                ISelectionSet sset = fsel.SelectionSet;
                Boolean noSelection = false;
                if (sset != null)
                {
                    noSelection = (sset.Count == 0);
                }
                else
                {
                    noSelection = true;
                }

                if (noSelection)
                {
                    throw new BAGPException(80101);
                }
            }

            // decode booleans
            m_inUseSelectedCustomers = m_paramsSupport.GetBoolValue(IN_USE_SELECTED_CUSTOMERS);
            m_inUseSelectedCustomersSecondLayer = m_paramsSupport.GetBoolValue(IN_USE_SELECTED_CUSTOMERS_SECOND_LAYER);

            // Read as text so the whole multivalue list can be passed on in one SetValueAsText
            // call.
            m_inFieldsToProfile = (string)m_paramsSupport.GetGPValueAsText(IN_FIELDS_TO_PROFILE);

            return bSuccess;

        }

        /// <summary>
        /// Registers three progress actions of weight 10 each: the first profile, the second
        /// profile and report creation. It then steps through them by hand, calling MoveNext before
        /// Current, then Start and Finish for each one. The step count must match the three
        /// AddSingleAction calls.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            base.ExecuteFunction(messages);


            /*
             * Create progress info.
             */
            ProgressHelper.ProgressHandler progressHandler = new ProgressHelper.ProgressHandler(m_trackCancel);
            progressHandler.AddSingleAction(RMW.GetStr("IDS_EXECUTING_CUSTOMER", this) + " 1", 10);
            progressHandler.AddSingleAction(RMW.GetStr("IDS_EXECUTING_CUSTOMER", this) + " 2", 10);
            progressHandler.AddSingleAction("Creating report", 10);
            progressHandler.FinishInitialize();

            IEnumerator<ProgressHelper.IAction> actionsEnumerator = progressHandler.Actions.GetEnumerator();
            DemoQueryDef dqd = null;
            DemoQueryDef dqdSL = null;

            /*
             * 1. Calculate customer profiling
             */
            actionsEnumerator.MoveNext();
            actionsEnumerator.Current.Start();

            // Two-layer mode profiles each layer with its own selection flag. Single-layer mode
            // profiles the same layer twice, first whole and then only its selection, which
            // InitFunction has already checked is not empty.
            if (m_inUseSecondCL)
            {
                dqd = this.CalculateCustomerProfile(
                    m_paramsSupport.Name2Parameter(IN_CUSTOMER_LAYER).Value,
                    m_inUseSelectedCustomers,
                    m_inFieldsToProfile
                    );

                actionsEnumerator.Current.Finish();
                actionsEnumerator.MoveNext();
                actionsEnumerator.Current.Start();

                dqdSL = this.CalculateCustomerProfile(
                    m_paramsSupport.Name2Parameter(IN_SECOND_CUSTOMER_LAYER).Value,
                    m_inUseSelectedCustomersSecondLayer,
                    m_inFieldsToProfile);

            }
            else
            {
                // customer layer - we'll use whole layer
                dqd = this.CalculateCustomerProfile(
                    m_paramsSupport.Name2Parameter(IN_CUSTOMER_LAYER).Value,
                    false,
                    m_inFieldsToProfile
                    );

                actionsEnumerator.Current.Finish();
                actionsEnumerator.MoveNext();
                actionsEnumerator.Current.Start();

                // customer layer selection - we'll use selected features
                dqdSL = this.CalculateCustomerProfile(
                    m_paramsSupport.Name2Parameter(IN_CUSTOMER_LAYER).Value,
                    true,
                    m_inFieldsToProfile);
            }

            actionsEnumerator.Current.Finish();


            /*
             * Create report
             */
            actionsEnumerator.MoveNext();
            actionsEnumerator.Current.Start();

            // Create report folder if it doesn't exist.
            if (!System.IO.Directory.Exists(m_inReportPath))
            {
                System.IO.Directory.CreateDirectory(m_inReportPath);
                m_outputItems.Add(m_inReportPath);
            }


            /*
             * create header and serve-up to template; open output tables
             */
            List<object> newItems;
            // Creates the report folder from the template as "report.rpt" with the user's title,
            // and records every new item as an output.
            ReportMetadata newReport = ReportFrameworkUtilities.CreateReportFolder(m_templateMeta, m_inReportPath, "report.rpt",
                m_inReportTitle, out newItems) as ReportMetadata;
            m_outputItems.AddRange(newItems);
            /*
             * fill header tables
             */
            this.FillHeaderValues(m_templateMeta);

            // The "hqtable" template table must contain all six fields, looked up by program name,
            // and any one missing (index -1) throws code 80102.
            ReportTemplateMetadata.ReportTableInfo info = m_templateMeta.GetDataTableByProgName("hqtable");
            ITable outputTable = info.ITable;
            IFields outputFields = outputTable.Fields;
            int outputFieldName = outputFields.FindField(info.GetFieldByProgName("NAME").Name);
            int outputFieldAlias = outputFields.FindField(info.GetFieldByProgName("ALIAS").Name);
            int outputFieldValue1 = outputFields.FindField(info.GetFieldByProgName("VALUE1").Name);
            int outputFieldValue2 = outputFields.FindField(info.GetFieldByProgName("VALUE2").Name);
            int outputFieldDiff = outputFields.FindField(info.GetFieldByProgName("DIFF").Name);
            int outputFieldDiff_p = outputFields.FindField(info.GetFieldByProgName("DIFF_P").Name);

            if ((outputFieldName == -1) ||
                (outputFieldAlias == -1) ||
                (outputFieldValue1 == -1) ||
                (outputFieldValue2 == -1) ||
                (outputFieldDiff == -1) ||
                (outputFieldDiff_p == -1))
            {
                throw new BAGPException(80102);
            }

            // An insert cursor with buffering turned on, plus one row buffer that each loop pass
            // overwrites before inserting it.
            ICursor outputCursor = outputTable.Insert(true);
            IRowBuffer outputRow = outputTable.CreateRowBuffer();


            /*
             * Compare and save to output table
             */
            for (int i = 0; i < dqd.QueryItemsCount; i++)
            {
                DemoQueryItem dqi = dqd.GetQueryItem(i);
                DemoQueryItem dqiSL = dqdSL.GetQueryItem(i);

                if (dqi.FieldName != dqiSL.FieldName)
                {
                    throw new BAGPException(80103);
                }

                string fieldName = dqi.FieldName;
                string fieldAlias = dqi.FieldAlias;
                fieldAlias = GetFieldAlias(fieldName, fieldAlias);

                // Example: averages 50 and 40 give diff 10 and diffP 20, so the percentage is
                // taken relative to the first set. When the first average is 0, double division
                // gives infinity or NaN.
                double valueL = dqi.Average;
                double valueSL = dqiSL.Average;
                double diff = valueL - valueSL;
                double diffP = 100 * diff / valueL;

                bool fieldIsPercent = false;
                // Defaults are no percent sign and 2 decimals. Any exception in the lookup keeps
                // them, including the one thrown when there is no geography layer. Example: a
                // percent field with 1 default decimal place writes 12.34 as "12.3%".
                int decimalPlaces = 2;
                try
                {
                    int fIndex = m_inGeographyLevel.BdsReader.Summarizations.FindSummarization(fieldName);
                    if (fIndex >= 0)
                    {
                        IBDSSummarizationDefaults summ = m_inGeographyLevel.BdsReader.Summarizations.GetSum(fIndex) as IBDSSummarizationDefaults;
                        fieldIsPercent = summ.DefaultValueType == esriCalculationValueType.esriCalculationValueTypePercent;
                        decimalPlaces = summ.DefaultDecimalPlaces;
                    }
                }
                catch
                {
                }

                // Builds a .NET standard numeric format such as "n2", with a percent sign appended
                // for percent fields, so the text depends
                // on the current culture. For example, 1234.5 with "n2" becomes "1,234.50" in an
                // en-US culture. The percent difference is written as a raw double and is not
                // formatted.
                string fmt = "n" + decimalPlaces;
                string pctSuffix = fieldIsPercent ? "%" : "";
                string value1 = valueL.ToString(fmt) + pctSuffix;
                string value2 = valueSL.ToString(fmt) + pctSuffix;
                string diffTxt = diff.ToString(fmt) + pctSuffix;

                // Name, alias and the three formatted values are stored as text, while the percent
                // difference is stored as a number.
                outputRow.set_Value(outputFieldName, fieldName);
                outputRow.set_Value(outputFieldAlias, fieldAlias);
                outputRow.set_Value(outputFieldValue1, value1);
                outputRow.set_Value(outputFieldValue2, value2);
                outputRow.set_Value(outputFieldDiff, diffTxt);
                outputRow.set_Value(outputFieldDiff_p, diffP);
                outputCursor.InsertRow(outputRow);
            }

            // The cursor is released once all rows are inserted.
            if (Marshal.IsComObject(outputCursor)) Marshal.ReleaseComObject(outputCursor);

            /* 
             * Create report file
             */
            List<object> newRpf;
            // Creates the report files in the formats chosen through the base parameters, and
            // records them as outputs.
            ReportFrameworkUtilities.CreateReport(newReport, m_templateMeta, out newRpf, ReportFormats);
            m_outputItems.AddRange(newRpf);

            actionsEnumerator.Current.Finish();
        }


        /// <summary>
        /// Runs a separate customer profiling tool once and returns its results in a new
        /// DemoQueryDef. It fills the tool's parameters by name, then validates and executes it.
        /// Cancel and Excel exceptions pass through unchanged, and any other exception is wrapped
        /// in BAGPException 80022 with the profiling tool's display name.
        /// </summary>
        protected DemoQueryDef CalculateCustomerProfile(IGPValue custGPVal, bool useSelected, string fieldsToProfile)
        {
            DemoQueryDef dqd = new DemoQueryDef();

            GPCustomerProfiling profiling = new GPCustomerProfiling();
            IArray profilingParameters = profiling.ParameterInfo;
            GPParametersSupport profilingParamsSupport = profiling.ParamsSupport;

            for (int i = 0; i < profilingParameters.Count; i++)
            {
                IGPParameter param = profilingParameters.get_Element(i) as IGPParameter;
                switch (param.Name)
                {
                    // Each case handles one profiling parameter by name, and any parameter no case
                    // matches keeps the profiling tool's default.
                    case IN_CUSTOMER_LAYER:
                        (param as IGPParameterEdit).Value = custGPVal;
                        continue;

                    case "UseSelectedFeatures":
                        GPFunctionUtilities.SetUseSelectedCustomers(useSelected, param);
                        continue;

                    case IN_GEOGRAPHY_LEVEL:
                        // With no geography layer, this parameter is left at its default.
                        if (m_inGeographyLevel == null)
                        {
                            continue;
                        }
                        profilingParamsSupport.SetFeatureClass(param.Name, m_inGeographyLevel.FeatureClass_);
                        continue;

                    case IN_BOUNDARY_LAYER:
                        profilingParamsSupport.SetFeatureClass(param.Name, m_inBoundaryLayer.FeatureClass);
                        continue;

                    case IN_FIELDS_TO_PROFILE:
                        profilingParamsSupport.SetValueAsText(param.Name, fieldsToProfile);
                        continue;

                    // Fixed values, set as text on the unwrapped parameter value.
                    case "InputProspectingFillingOptions":
                        Common.Utilities.UnwrapGPValue(param.Value).SetAsText("BOTH");
                        continue;

                    case "InputFillingVariance":
                        Common.Utilities.UnwrapGPValue(param.Value).SetAsText("0");
                        continue;

                    // Instead of setting an output path, this points ResultStorage at dqd, so the
                    // profiling results land in the object that this method returns.
                    case "OutputDMQFilePath":
                        profiling.ResultStorage = dqd;
                        continue;

                    default:
                        continue;
                }
            }

            // validate 
            IGPMessages messages = profiling.Validate(profilingParameters, false, null);
            GPFunctionUtilities.CheckMessages(messages);

            // create local messages class
            messages = new GPMessagesClass();

            // execute 
            try
            {
                profiling.Execute(profilingParameters, null, null, messages);
                GPFunctionUtilities.CheckMessages(messages);
            }
            catch (CancelException)
            {
                throw;
            }
            catch (ExcelException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new BAGPException(80022, ex, profiling.DisplayName);
            }

            return dqd;
        }

        /// <summary>
        /// Builds four header texts and writes them either into the template's "hqheader" table, if
        /// there is one, or into the report variables with the same names. In two-layer mode the
        /// captions are the two layer names. In single-layer mode they are localized "whole layer"
        /// and "selected features" texts, and the selection count is added. A missing field or
        /// variable throws code 80102.
        /// </summary>
        private void FillHeaderValues(ReportTemplateMetadata templateMeta)
        {
            // Layers captions
            string layerCaption1 = m_inUseSecondCL ?
                m_inCustomerLayer.Name : RMW.GetStr("IDS_WHOLE_LAYER", this);

            string layerCaption2 = (m_inUseSecondCL) ?
                m_inSecondCL.Name : RMW.GetStr("IDS_SELECTED_FEATURES", this);

            // Layer names.
            string layerNames = "";
            if (m_inUseSecondCL)
            {
                string tmplt = RMW.GetStr("IDS_THIS_REPORT_COMPARES2", this);
                layerNames = string.Format(tmplt, m_inCustomerLayer.Name, m_inSecondCL.Name);
            }
            else
            {
                string tmplt = RMW.GetStr("IDS_THIS_REPORT_COMPARES1", this);
                layerNames = string.Format(tmplt, m_inCustomerLayer.Name);
            }

            // Selection info.
            string selInfo = "";
            // InitFunction has already rejected a null or empty selection in this mode, so
            // SelectionSet is read without a null check here.
            if (!m_inUseSecondCL)    // use selected features from layer 1
            {
                IFeatureSelection fSel = m_inCustomerLayer as IFeatureSelection;
                ISelectionSet ss = fSel.SelectionSet;
                var count = ss.Count;

                string tmplt = RMW.GetStr("IDS_SEL_FEATURES_COUNT", this);
                selInfo = string.Format(tmplt, count);
            }

            // this action fills generated report headers

            /* 
            * Fill header tables
            */
            var headerTbl = templateMeta.GetHeaderTableByProgName("hqheader");
            if (headerTbl != null)
            {
                ITable outputTable = headerTbl.ITable;
                int outputFieldLyrCapt1 = outputTable.FindField(headerTbl.GetFieldByProgName("LYRCAPT1").Name);
                int outputFieldLyrCapt2 = outputTable.FindField(headerTbl.GetFieldByProgName("LYRCAPT2").Name);
                int outputFieldLyrNames = outputTable.FindField(headerTbl.GetFieldByProgName("LYRNAMES").Name);
                int outputFieldSelInfo = outputTable.FindField(headerTbl.GetFieldByProgName("SELINFO").Name);

                ICursor outputCursor = outputTable.Insert(true);
                IRowBuffer outputRow = outputTable.CreateRowBuffer();
                // All four header fields must exist, and any index of -1 throws code 80102.
                if ((outputFieldLyrCapt1 == -1) ||
                    (outputFieldLyrCapt2 == -1) ||
                    (outputFieldLyrNames == -1) ||
                    (outputFieldSelInfo == -1)
                    )
                {
                    throw new BAGPException(80102);
                }

                outputRow.set_Value(outputFieldLyrCapt1, layerCaption1);
                outputRow.set_Value(outputFieldLyrCapt2, layerCaption2);
                outputRow.set_Value(outputFieldLyrNames, layerNames);
                outputRow.set_Value(outputFieldSelInfo, selInfo);
                outputCursor.InsertRow(outputRow);
                // The header table gets exactly one row, after which the cursor is released.
                if (Marshal.IsComObject(outputCursor)) Marshal.ReleaseComObject(outputCursor);
            }
            else
            {
                /*
                 * Alternative code.
                 */

                var v = templateMeta.ReportVariables;
                ReportTemplateMetadata.ReportVariableInfo h = null;

                h = v.GetByName("LYRCAPT1");
                if (h == null)
                {
                    throw new BAGPException(80102);
                }
                h.Text = layerCaption1;

                h = v.GetByName("LYRCAPT2");
                if (h == null)
                {
                    throw new BAGPException(80102);
                }
                h.Text = layerCaption2;

                h = v.GetByName("LYRNAMES");
                if (h == null)
                {
                    throw new BAGPException(80102);
                }
                h.Text = layerNames;

                h = v.GetByName("SELINFO");
                if (h == null)
                {
                    throw new BAGPException(80102);
                }
                h.Text = selInfo;
            }
        }

    }
}
