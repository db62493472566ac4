using System;
using System.IO;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

using dalraRa.BACommon;
using dalraRa.Common;
using dalraRa.ReportingRuntime;

using BAInterfaces;

namespace dalraRa.GpFunctions
{
    //-------------------------------------------------------------------------------------------
    ///
    /// GpCustomFunction - Match Level Study Reports All
    ///
    [ProgId("dalraRa.BA9Segmentation.GPMatchLevelSR")]
    [Guid("F188479C-27B9-4407-8A55-D84A08BAC9E2")]
    public class GPMatchLevelSR : GPSegStudyReportsBase
    {
        #region Protected Variables

        private dalraRa.ReportingRuntime.BAMatchLevelSummaryReportsBuilder m_matchLevelReportsBuilder;

        #endregion

        #region Public Constants

        /// <summary>
        /// </summary>
        public const string GPNAME = "MatchLevelSR";
        /// <summary>
        /// Parameter name: enter customer layer description (optional)
        /// </summary>
        public const string IN_CUSTOMER_LAYER_DESCR = "CustomerLayerDescr";
        /// <summary>
        /// enter customer layer (optional)
        /// </summary>
        public const string IN_CUSTOMER_LAYER = "CustomerLayer";
        /// <summary>
        /// Use selected features only
        /// </summary>
        public const string USE_SELECTED = "UseSelectedFeatures";
        /// <summary>
        /// Match code field
        /// </summary>
        public const string MATCH_CODE_FIELD = "Loc_name";
        /// <summary>
        /// Geolevel code field
        /// </summary>
        public const string GEOLEVEL_FIELD = "GEOLEVEL";

        /// <summary>
        /// Cached once per process; an empty value counts as not loaded, so the lookup repeats
        /// until it returns something non-empty.
        /// </summary>
        private static string m_templateSourceFromDataset = "";

        /// <summary>
        /// Static because the constructor has to pass it to the base constructor before any
        /// instance fields exist.
        /// </summary>
        public static string GetTemplateSourceFromDataset
        {
            get
            {
                if (String.IsNullOrEmpty(m_templateSourceFromDataset))
                {
                    m_templateSourceFromDataset = SSUtilities.GetTemplateSourceFromDataset(GPNAME);
                }
                return m_templateSourceFromDataset;
            }
        }

        #endregion

        /// <summary>
        /// constructor
        /// </summary>
        public GPMatchLevelSR()
            : base(GetTemplateSourceFromDataset)
        {
            m_displayName = RMW.GetStr("IDS_SEG_GP_MATCH_LEVEL_GP_CAPTION", this);
            m_helpContext = 15050009;
            m_metadataFile = GPNAME + "_ba.xml";
            m_name = GPNAME;
            m_description = RMW.GetStr("IDS_SEG_GP_MATCH_LEVEL_DESCR", this);
        }

        #region Overrides
        /// <summary>
        /// Initialize function
        /// </summary>
        /// <param name="messages">message collection object</param>
        /// <returns>true - success</returns>
        protected override bool InitFunction(IGPMessages messages)
        {
            //call basic class method (for displaying parameters)
            // && check parameter's values (interpretation)
            bool result = base.InitFunction(messages);

            // if some error exist (parameter was bad) then return false
            if (!result)
                return result;

            // The range runs 0 to 3 in steps of 1, so the progressor has three steps for the
            // build.
            ProgressorUtilities.SetRange(this.m_trackCancel, 0, 3, 1);

            // fill BA Report Generation parameters
            m_matchLevelReportsBuilder = new dalraRa.ReportingRuntime.BAMatchLevelSummaryReportsBuilder();

            // get 'use selected' flag
            m_matchLevelReportsBuilder.UseSelectedFeatures = m_paramsSupport.GetBoolValue(USE_SELECTED);

            // get feature layer
            m_matchLevelReportsBuilder.FeatureLayer = m_paramsSupport.DecodeFeatureLayer(IN_CUSTOMER_LAYER);

            // get input file name
            m_matchLevelReportsBuilder.LayerDescription = m_paramsSupport.GetStringValue(IN_CUSTOMER_LAYER_DESCR);

            // get output folder
            m_matchLevelReportsBuilder.OutputFolder = m_outputDirectory;

            // set the report title
            m_matchLevelReportsBuilder.ReportTitle = m_reportTitle;

            // The template folder is the segmentation report templates folder combined with the
            // source template name passed to the base constructor.
            m_matchLevelReportsBuilder.ReportTemplatePath = GetReportMetadataFolder(base.m_sourceTemplate);

            // set the progressor object
            m_matchLevelReportsBuilder.TrackCancel = m_trackCancel;

            // set report formats
            m_matchLevelReportsBuilder.ReportFormats = ReportFormats;

            // Every builder property must be set here, because ExecuteFunction only calls Build
            // and does not read the parameters again.
            return result;
        }

        /// <summary>
        /// Override to create reports
        /// </summary>
        /// <param name="messages">message collection</param>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            // validate the parameters firstly;

            base.ExecuteFunction(messages);
            // now we can use only parameters validated

            // do all the real work 
            var files = m_matchLevelReportsBuilder.Build();

            // Only the first generated file is registered with the extension, and nothing is
            // registered when the builder returns no files.
            if (files.Count > 0)
            {
                var baReportExtension = Utilities.GetBAExtension() as IBAReportsAdds;
                // When the extension is not loaded, the reports are still written but are not
                // added to the application's report list.
                if (baReportExtension != null)
                    baReportExtension.AddGeneratedReports(new string[] { files.get_Element(0) });
            }
        }
        /// <summary>
        /// Parameters of the function
        /// </summary>
        public override ESRI.ArcGIS.esriSystem.IArray ParameterInfo
        {
            get
            {
                //define addtitional parameter(s) only
                IArray pi = base.ParameterInfo;
                // The parameter list is rebuilt on every get, so clearing first keeps parameters
                // from being added twice.
                m_paramsSupport.Clear();

                // create input <Customer layer>
                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_CUSTOMER_LAYER,
                    RMW.GetStr("IDS_SEG_GP_PARAMETER_CUST_LYR", this)));

                // create input parameter Use only selected features
                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(USE_SELECTED,
                    RMW.GetStr("IDS_SEG_GP_PARAMETER_USE_SELECTED", this), false), IN_CUSTOMER_LAYER);

                // create input parameter Customer layer description
                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_CUSTOMER_LAYER_DESCR,
                    RMW.GetStr("IDS_SEG_GP_MATCH_LEVEL_P_CUST_DESCR", this), Common.RMW.CustomerAlias));

                // add GP parameters (define output for BA GPTask) 
                if (pi != null) m_paramsSupport.AddRangeParameters(pi);
                // The tool's own parameters are added before the inherited ones and then
                // reordered, so their final order depends on RearrangeParameters and not on the
                // order of the calls above.
                m_paramsSupport.RearrangeParameters();

                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="updateValues"></param>
        /// <param name="envMgr"></param>
        /// <returns></returns>
	    public override IGPMessages Validate( IArray paramvalues, bool updateValues, 
		    IGPEnvironmentManager envMgr)
        {
            //Show hourglass cursor until the end of the function
            using (new WaitCursor())
            {
                // Errors are shown in a dialog instead of being thrown, so validation always
                // returns the collected parameter messages.
                try
                {
                    // 3. validate parameters
                    //  - format validation:
                    //     * SetMessage call is REQUIRED
                    //     * check for empty string for ALL parameters
                    //     * return (!updateValues) flag!
                    //     * if input parameter is output dependant then check it value!
                    //     * set domains if parameter is Field/Feature class...
                    //    GOTO 3.1
                    //
                    // 3.1 let parent class do its job
                    base.Validate(paramvalues, updateValues, envMgr);

                    // validate Input customer layer
                    bool bValidationResult = false;

                    //test input feature layer
                    m_paramsSupport.TestGeometryType(IN_CUSTOMER_LAYER,
                        new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, ref bValidationResult);

                    // test use only selected features_
                    m_paramsSupport.TestUseSelectedOnlyParameter(USE_SELECTED, updateValues, ref bValidationResult);

                    // test input string
                    bValidationResult |= m_paramsSupport.TestStringParam(IN_CUSTOMER_LAYER_DESCR,
                        Common.RMW.CustomerAlias);
                }
                catch (Exception ex)
                {
                    // After an exception the messages returned may reflect only the checks that
                    // ran before it.
                    MsgUtilities.ShowErrorDlg(ex);
                }
            }
            // .. and return parameter messages
            return m_paramsSupport.ParamMessages;
        }

        /// <summary>
        /// Combines the templates folder with reportName; reportName is expected to be a relative
        /// name under that folder.
        /// </summary>
        public string GetReportMetadataFolder(string reportName)
        {
            var folder = Utilities.GetSegRepTemplatesFolderName();
            return Path.Combine(folder, reportName);
        }
        
        #endregion Overrides
    }
}
