/*
 * Defines a geoprocessing tool that draws a segmentation chart (game plan, profile comparison or
 * multi-profile) from a base profile, extra profiles and a target group, then wraps the chart
 * image in a report. ParameterInfo declares the inputs, and Validate checks that each profile
 * folder deserializes and that the number of profiles fits the chart type. InitFunction reads the
 * parameters into fields, loads the profiles and target group into a SegChartData, creates the
 * output folder, picks the report template by title and writes the report metadata.
 * ExecuteFunction then serializes the chart data, exports the image and calls CreateReport, which
 * reads that image back. DoStep runs between stages so that cancelling can remove an output folder
 * this run created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BA9ChartLib;
using esriBA.BAInterfaces;
using dalraRa.BABusinessObjects;
using dalraRa.BACommon;
using dalraRa.BackgroundProcessor;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using dalraRa.MsgReportData;
using dalraRa.ReportingCore;
using dalraRa.ReportingRuntime;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;



namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Creates a segmentation chart from segmentation profiles and a target group and builds a report from it.
    /// </summary>
    [ProgId("dalraRa.BA9Segmentation.Charts.GPSegmentationChart")]
    [Guid("A8B3987F-A7A7-43ac-8998-38214A973DC0")]
    public class GPSegmentationChart : BaseReportsGPFunction
    {
        public const string GPNAME = "SegmentationCharts";
        public const string inChartTypeParameterName = "ChartType";
        public const string inBaseSegmentationProfileParameterName = "BaseSegmentationProfile";
        public const string inSegmentationProfilesParameterName = "SegmentationProfiles";
        public const string inTargetGroupParameterName = "TargetGroup";
        public const string inChartYParameterName = "ChartY";
        public const string inChartIndexCenterParameterName = "ChartIndex";
        public const string inChartPrcCenterParameterName = "ChartPrc";
        public const string inChartPreferencesXmlParameterName = "ChartPreferencesXml";
        public const string inTitleReportParameterName = "ReportTitle";
        public const string inReportFormats = "ReportFormats";
        public const string outOutputDirectoryParameterName = "OutputDirectory";

        /// <summary>
        /// Base name of the chart image in the output folder; CreateReport reads it back as
        /// "image.jpg", and the wizard path writes exactly that name.
        /// </summary>
        private const string imageFileNameWithoutExtension = "image";

        /// <summary>
        /// Pixel sizes handed to the chart exporter; profile comparison and multi-profile charts
        /// get width 1000 and height 2000.
        /// </summary>
        public const int imageHeight = 2000;
        public const int imageWidth = 1000;

        private string m_ChartType;
        private string m_TargetGroup;
        private double m_ChartY;
        private double m_ChartIndexCenter;
        private double m_ChartPrcCenter;
        private string m_OutputDirectory;
        /// <summary>
        /// True when the output folder did not exist at the start of InitFunction, so DoStep
        /// deletes it on cancel only if this run made it.
        /// </summary>
        private bool m_OutputDirectoryIsNew;

        // report framework parameters
        private ReportTemplateMetadata m_ReportTemplateMetadata;
        private ReportMetadata m_ReportMetadata;

        private string m_BaseProfile;
        /// <summary>
        /// Holds the profiles and the target group; profiles sit in numbered slots, the base
        /// profile in slot 0 and each extra profile from slot 1 upward.
        /// </summary>
        private SegChartData m_SegChartData;
        private string m_ReportTitle;
        //ChartPreferences
        private string m_ChartPreferencesXml;
        private ChartPreferences m_ChartPreferences;

        /// <summary>
        /// Folder paths of the extra segmentation profiles, replaced by the parameter's value list
        /// in InitFunction.
        /// </summary>
        private ArrayList m_SegProfiles = new ArrayList();
        /// <summary>
        /// When true, ExportGamePlanChartToFile copies a chart image from the temp folder instead
        /// of rendering one.
        /// </summary>
        public bool FromWizard;
        /// <summary>
        /// Lazily filled cache of the three report template titles: index 0 game plan, 1 profile
        /// comparison, 2 multi-profile, as InitFunction picks them.
        /// </summary>
        private static string[] TEMPLATES = new string[3];
        public static string[] GetTemplatesSourceFromDataset
        {
            get
            {
                // If any of the three is still null or empty, all three are read again from the
                // dataset; once all are filled, later calls return the cached array.
                if (string.IsNullOrEmpty(TEMPLATES[0]) || string.IsNullOrEmpty(TEMPLATES[1]) || string.IsNullOrEmpty(TEMPLATES[2]))
                {
                    TEMPLATES[0] = SSUtilities.GetTemplateSourceFromDataset("SegmentationCharts1");
                    TEMPLATES[1] = SSUtilities.GetTemplateSourceFromDataset("SegmentationCharts2");
                    TEMPLATES[2] = SSUtilities.GetTemplateSourceFromDataset("SegmentationCharts3");
                }
                return TEMPLATES;
            }
        }

        public GPSegmentationChart()
        {
            m_description = GetTemplatesSourceFromDataset[0];
            m_name = GPNAME;
            m_displayName = RMW.GetStr("IDS_SEGCHARTS_CAPTION", this);
            m_category = "Segmentation Analysis";
            m_description = RMW.GetStr("IDS_SEGCHARTS_CAPTION", this); ;
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "SegmentationCharts_ba.xml";
            m_helpContext = 15050008;
            this.FromWizard = false;
        }

        #region IGPFunction2 Members

        /// <summary>
        /// Array 
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // Base parameters are fetched first but appended after this tool's own ones;
                    // RearrangeParameters then orders the full set.
                    IArray gpParams = base.ParameterInfo;
                    // The helper is cleared so that each read of this property rebuilds the list
                    // instead of adding duplicates.
                    m_paramsSupport.Clear();

                    IGPCodedValueDomain cvdChartType = new GPCodedValueDomainClass();
                    cvdChartType.AddStringCode("GAME_PLAN_CHART", "GAME_PLAN_CHART");
                    cvdChartType.AddStringCode("MULTI_PROFILE_CHART", "MULTI_PROFILE_CHART");
                    cvdChartType.AddStringCode("PROFILE_COMPARISON_CHART", "PROFILE_COMPARISON_CHART");

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(inChartTypeParameterName, RMW.GetStr("IDS_CHART"/*"Chart"*/, this), cvdChartType, "GAME_PLAN_CHART"));

                    // Restricts the optional chart preferences file to the xml extension; the
                    // domain is attached to that parameter further down.
                    IGPFileDomain nonsegprofilesDomain = new GPFileDomainClass();
                    nonsegprofilesDomain.AddType("xml");
                   
                    // Profiles are folders, not files; Validate checks that each one deserializes
                    // as profile data.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(inBaseSegmentationProfileParameterName, RMW.GetStr("IDS_BASE_SEGMENTATION"/*"Base segmentation profile"*/, this), new DEFolderTypeClass(), ""));

                    IGPParameterEdit param = m_paramsSupport.CreateInputMultiValueParam(inSegmentationProfilesParameterName, RMW.GetStr("IDS_SEGMENTATION2"/*"Segmentation profile"*/, this), new DEFolderTypeClass());
                    m_paramsSupport.AddParameter(param);

                    // A fresh coded domain, filled with every target group name as both code and
                    // label, so the target parameter accepts only listed groups.
                    cvdChartType = new GPCodedValueDomainClass();
                    IArray targetGroupsArray = SegTGsUtilities.GetTargetGroups();
                    for (int i = 0; i < targetGroupsArray.Count; i++)
                    {
                        string value = targetGroupsArray.get_Element(i) as string;
                        cvdChartType.AddStringCode(value, value);
                    }
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(inTargetGroupParameterName, RMW.GetStr("IDS_TARGET"/*"Target"*/, this), cvdChartType, "")); 

                    // Defaults are given as text for the double type; InitFunction reads them back
                    // as doubles and passes them to the chart exporter.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(inChartYParameterName, RMW.GetStr("IDS_CHART2"/*"Chart y"*/, this), new GPDoubleType(), "0.5"));
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(inChartIndexCenterParameterName, RMW.GetStr("IDS_CHART_INDEX"/*"Chart index"*/, this), new GPDoubleType(), "100"));
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(inChartPrcCenterParameterName, RMW.GetStr("IDS_CHART_PERCENT_COMPOSITION"/*"Chart percent composition"*/, this), new GPDoubleType(), "4"));



                    IGPParameterEdit chartPrefXmlFile = m_paramsSupport.CreateInputParam(inChartPreferencesXmlParameterName, "Chart Preferences Xml File", new DEFileTypeClass(), "") as IGPParameterEdit;
                    chartPrefXmlFile.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    chartPrefXmlFile.Domain = nonsegprofilesDomain as IGPDomain;
                    m_paramsSupport.AddParameter(chartPrefXmlFile);

                    chartPrefXmlFile = m_paramsSupport.CreateInputStringParam(inTitleReportParameterName, RMW.GetStr("IDS_REPORT"/*"Report"*/, this), m_displayName) as IGPParameterEdit;
                    chartPrefXmlFile.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(chartPrefXmlFile as IGPParameter);
                    
                    // The default output folder is the segmentation analyses path built from the
                    // display name.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputParam(outOutputDirectoryParameterName, RMW.GetStr("IDS_OUTPUT"/*"Output"*/, this), new DEFolderTypeClass(), SegUtils.GetDefaultSegmentationAnalysesPath(m_displayName)));
                    if (gpParams != null)
                    {
                        m_paramsSupport.AddRangeParameters(gpParams);
                    }

                    m_paramsSupport.RearrangeParameters();
                }
                catch (Exception e)
                {
                    // On failure a dialog is shown, and whatever parameters were added so far are
                    // still returned.
                    MsgUtilities.ShowErrorDlg(e);
                }



                return m_paramsSupport.Parameters;
            }
        }
        /// <summary>
        /// The IGPFunction2::Validate method is called by the geoprocessing framework to validate the tool and its parameters.
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="updateValues"></param>
        /// <param name="envMgr"></param>
        /// <returns></returns>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            try
            {
                base.Validate(paramvalues, updateValues, envMgr);

                // Checks the output folder parameter against the default segmentation analyses
                // path.
                m_paramsSupport.TestDirectoryParam(outOutputDirectoryParameterName, SegUtils.GetDefaultSegmentationAnalysesPath(m_displayName), true);
                //Check BaseSegmentation
                string baseProfileDir = m_paramsSupport.GetStringValue(inBaseSegmentationProfileParameterName);
                // The base profile is inspected only if earlier checks left it valid; a folder
                // that fails to deserialize is flagged bad, otherwise its segmentation system tag
                // is checked.
                if (!m_paramsSupport.IsParameterBad(inBaseSegmentationProfileParameterName))
                {
                    if (!CheckProfileDir(baseProfileDir))
                    {
                        m_paramsSupport.SetBadParameter(inBaseSegmentationProfileParameterName, ErrorCodes.BAGPFunc_80189,/*Input is not a profile data folder.*/
                                                        baseProfileDir);
                    }
                    else
                        ProfileSegmSystemTagChecker.ValidateGPValue(inBaseSegmentationProfileParameterName, m_paramsSupport, updateValues);
                }

                TGSegmSystemTagChecker.ValidateGPValue(inTargetGroupParameterName, m_paramsSupport, updateValues);

                // The chart type defaults to game plan; the value read next decides how many extra
                // profiles are allowed.
                m_paramsSupport.TestStringParam(inChartTypeParameterName, "GAME_PLAN_CHART");
                string chartType = m_paramsSupport.GetStringValue(inChartTypeParameterName);
                m_paramsSupport.TestStringParam(inTitleReportParameterName, m_displayName);

                //Test SegmentationProfiles 
                ArrayList Profiles = m_paramsSupport.GetMultiValuesList(inSegmentationProfilesParameterName);
                // A multi-profile chart accepts up to four extra profiles, which with the base
                // fill slots 0 to 4; other types accept at most one. Five profiles for a
                // multi-profile chart, or two for a game plan, mark the parameter bad.
                if (chartType == "MULTI_PROFILE_CHART")
                {
                    if (Profiles.Count > 4)
                    {
                        m_paramsSupport.SetBadParameter(inSegmentationProfilesParameterName, ErrorCodes.BAGPFunc_80191);
                    }
                }
                else
                {
                    if (Profiles.Count > 1)
                    {
                        m_paramsSupport.SetBadParameter(inSegmentationProfilesParameterName, ErrorCodes.BAGPFunc_80190);
                    }
                }

                if (!m_paramsSupport.IsParameterBad(inSegmentationProfilesParameterName))
                {
                    int index = m_paramsSupport.Name2Index(inSegmentationProfilesParameterName);
                    m_paramsSupport.Parameters.get_Element(index);
                    // Maps a reported path to a pair of (counts as an error rather than a warning,
                    // error code); a value derived from another tool's output counts only as a
                    // warning.
                    Dictionary<string, KeyValuePair<bool, int>> errors = new Dictionary<string, KeyValuePair<bool, int>>();

                    IGPMultiValue inputProfilesMV = m_paramsSupport.UnpackGPValue(inSegmentationProfilesParameterName) as IGPMultiValue;
                    if (inputProfilesMV != null)
                    {
                        for (int i = 0; i < inputProfilesMV.Count; i++)
                        {
                            IGPValue gpValue = inputProfilesMV.get_Value(i);
                            string gpText = gpValue.GetAsText();
                            
                            bool isDerived = m_ipGPUtilities.IsDerived(gpValue);
                            // A folder that does not deserialize is recorded, and the loop moves
                            // on to the next value.
                            if (!CheckProfileDir(gpText))
                            {
                                errors.Add(gpText, new KeyValuePair<bool, int>(!isDerived, ErrorCodes.BAGPFunc_80189/*Input is not a profile data folder.*/));
                                continue;
                            }
                            int errorId;string badReference;
                            // A failed tag check is recorded under the reference the checker
                            // reports and ends the loop, so the profiles after it are not
                            // tag-checked.
                            if (!ProfileSegmSystemTagChecker.ValidateGPValue(gpValue, inSegmentationProfilesParameterName, m_paramsSupport, updateValues, out errorId, out badReference, false))
                            {
                                // Dictionary.Add throws on a repeated key, such as the same bad
                                // folder listed twice; that exception reaches the catch below and
                                // shows a dialog.
                                errors.Add(badReference, new KeyValuePair<bool, int>(!isDerived, errorId));
                                break;
                            }
                        }
                    }
                    if (errors.Count > 0)
                    {
                        // Severity is error if any entry came from a non-derived value; only one
                        // message is set, taken from the first entry matching that severity.
                        // Example: a derived bad folder first and a non-derived tag failure second
                        // give an error carrying the second entry's code and path.
                        bool severityError = errors.Any((KeyValuePair<string, KeyValuePair<bool, int>> kvp) => kvp.Value.Key);
                        Action<string, int, string> Setparameter = severityError == true ? new Action<string, int, string>(m_paramsSupport.SetBadParameter) : new Action<string,int, string>(m_paramsSupport.SetWarningParameter);
                        var error = errors.First((KeyValuePair<string, KeyValuePair<bool, int>> kvp) => kvp.Value.Key == severityError);
                        Setparameter(inSegmentationProfilesParameterName, error.Value.Value, error.Key);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are shown in a dialog rather than thrown, and the messages gathered
                // so far are returned.
                MsgUtilities.ShowErrorDlg(e);
            }
            return m_paramsSupport.ParamMessages;
        }
        #endregion


        #region IGPFunction2 Members

        /// <summary>
        /// Initializes input/output values of the tool.
        /// </summary>
        /// <param name="messages">messages for GP tool to display</param>
        /// <returns>True if there were no errors, False otherwise</returns>
        protected override bool InitFunction(IGPMessages messages)
        {
            bool bRes = false;
            try
            {
                Logger.Trace("GPSegmentationChart::InitFunction: [start]", "dalraRa.BA9Segmentation", TraceLevel.Verbose);
                // The base result is what this method returns; the reads below run whatever it is.
                bRes = base.InitFunction(messages);

                //INPUT PARAMETERS
                m_ChartType = m_paramsSupport.GetStringValue(inChartTypeParameterName);
                m_BaseProfile = m_paramsSupport.GetStringValue(inBaseSegmentationProfileParameterName);
                m_SegProfiles = m_paramsSupport.GetMultiValuesList(inSegmentationProfilesParameterName);
                m_TargetGroup = m_paramsSupport.GetStringValue(inTargetGroupParameterName);
                m_ChartY = m_paramsSupport.GetDoubleValue(inChartYParameterName);
                m_ChartIndexCenter = m_paramsSupport.GetDoubleValue(inChartIndexCenterParameterName);
                m_ChartPrcCenter = m_paramsSupport.GetDoubleValue(inChartPrcCenterParameterName);
                m_ReportTitle = m_paramsSupport.GetStringValue(inTitleReportParameterName);

                // OUTPUT PARAMETERS
                m_OutputDirectory = m_paramsSupport.GetGPValueAsText(outOutputDirectoryParameterName);
                // Recorded before the folder is created below, so it reflects the state at the
                // start of the run.
                m_OutputDirectoryIsNew = !Directory.Exists(m_OutputDirectory);
                m_ChartPreferencesXml = m_paramsSupport.GetGPValueAsText(inChartPreferencesXmlParameterName);

                this.m_SegChartData = new SegChartData(SegmentationTask.SegmentationSystem);

                // The base profile goes to slot 0; an exception while loading it is wrapped below
                // as an initialization error.
                ProfileDataClass profile = ProfileDataClass.DeserializeProfile(m_BaseProfile);
                this.m_SegChartData.SetProfile(0, profile);
                DoStep(RMW.GetStr("IDS_READ"/*"Reading profiles ..."*/, this));

                // Extra profiles fill slots 1 onward in list order; for example, two paths go to
                // slots 1 and 2.
                for (int i = 0; i < m_SegProfiles.Count; i++)
                {
                    this.m_SegChartData.SetProfile(i + 1, ProfileDataClass.DeserializeProfile((string)m_SegProfiles[i]));
                }

                string tgPath = SegTGsUtilities.GetTargetGroupsFolderPath();
                // When the user target groups folder is missing, the predefined groups folder is
                // used; the target group name from the parameter is joined to whichever folder is
                // chosen.
                if (!Directory.Exists(tgPath))
                {
                    tgPath = Utilities.GetPredefinedTargetGroupsFolderName();
                }
                TargetGroupMetadataClass tgMetadata = TargetGroupMetadataClass.Deserialize(Path.Combine(tgPath, m_TargetGroup));
                this.m_SegChartData.SetTargetGroup(tgMetadata.TargetGroupData);


                //Create output directory
                DoStep(RMW.GetStr("IDS_CREATE_DIRECTORY"/*"Creating Directory ..."*/, this));
                if (!Directory.Exists(m_OutputDirectory))
                {
                    Directory.CreateDirectory(m_OutputDirectory);
                }

                DoStep(RMW.GetStr("IDS_GET"/*"Getting Template ..."*/, this));
                string targetPath = Utilities.GetSegRepTemplatesFolderName();
                string requiredReportTempalteName = "";
                // A chart type matching none of the three leaves the wanted title empty.
                if (m_ChartType == "GAME_PLAN_CHART")
                    requiredReportTempalteName = GetTemplatesSourceFromDataset[0];
                else if (m_ChartType == "PROFILE_COMPARISON_CHART")
                    requiredReportTempalteName = GetTemplatesSourceFromDataset[1];
                else if (m_ChartType == "MULTI_PROFILE_CHART")
                    requiredReportTempalteName = GetTemplatesSourceFromDataset[2];
                // Each subfolder of the templates folder is read as template metadata; unreadable
                // ones are skipped, and the first whose title equals the wanted one is taken. If
                // none matches, the field keeps its previous value.
                foreach (string directory in Directory.GetDirectories(targetPath))
                {
                    ReportTemplateMetadata rtm = ReportTemplateMetadata.Deserialize(directory);
                    if (rtm == null)
                        continue;
                    if (Equals(rtm.TemplateInfo.Title, requiredReportTempalteName))
                    {
                        m_ReportTemplateMetadata = rtm;
                        break;
                    }
                }

                DoStep(RMW.GetStr("IDS_CREATE_REPORT"/*"Creating report ..."*/, this));
                m_ReportMetadata = new ReportMetadata(m_ReportTemplateMetadata, m_OutputDirectory);

                // The report file name is fixed; ReportFileName combines it with the report
                // folder.
                m_ReportMetadata.Report.FileName = "seg_chart.rpt";
                m_ReportMetadata.Serialize(this.m_OutputDirectory);


                // When no preferences are loaded, default preferences are used so the exporter
                // always receives an object.
                m_ChartPreferences = ChartPreferences.DeserializeFromXml(m_ChartPreferencesXml);
                if (m_ChartPreferences == null)
                {
                    this.m_ChartPreferences = new ChartPreferences();
                }

                Logger.Trace("GPSegmentationChart::InitFunction:  [finish]", "dalraRa.BA9Segmentation", TraceLevel.Verbose);

            }
            catch (CancelException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new BAGPException(ErrorCodes.BAGPFunc_80004/*Function cannot initialize*/, e, DisplayName);
            }

            return bRes;
        }
        /// <summary>
        /// Performs the core segmentation functionality.
        /// </summary>
        /// <param name="messages">The messages for GP tool to display.</param>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            Logger.Trace("GPSegmentationChart::ExecuteFunction: [start]", "dalraRa.BA9Segmentation", TraceLevel.Verbose);
            base.ExecuteFunction(messages);

            DoStep(RMW.GetStr("IDS_CREATE_CHART"/*"Create Chart ..."*/, this));
            // The chart data is written into the output folder; the path built next names
            // chartdata.xml there, and the exporter receives it as its metadata file.
            m_SegChartData.Serialize(m_OutputDirectory);
            string chartDataParamsFileName = Path.Combine(m_OutputDirectory, "chartdata.xml");

            DoStep(RMW.GetStr("IDS_EXPORT"/*"Exporting ..."*/, this));
            string imageFileName = Path.Combine(m_OutputDirectory, imageFileNameWithoutExtension);
            // The three checks are independent and match exact strings; a type matching none
            // exports no image, but CreateReport still runs.
            if (m_ChartType == "GAME_PLAN_CHART")
                ExportGamePlanChartToFile(imageFileName, chartDataParamsFileName, ChartTypes.GameplanChart);
            if (m_ChartType == "PROFILE_COMPARISON_CHART")
                ExportGamePlanChartToFile(imageFileName, chartDataParamsFileName, ChartTypes.ProfileCompasionChart);
            if (m_ChartType == "MULTI_PROFILE_CHART")
                ExportGamePlanChartToFile(imageFileName, chartDataParamsFileName, ChartTypes.MultiProfileChart);
            DoStep(RMW.GetStr("IDS_CREATE"/*"Create ..."*/, this));
            CreateReport();
            Logger.Trace("GPSegmentationChart::ExecuteFunction: [finish]", "dalraRa.BA9Segmentation", TraceLevel.Verbose);
        }

        /// <summary>
        /// Create report from images and couple parameters, which user defined
        /// </summary>
        private void CreateReport()
        {
            // The template metadata is filled in place: its image stream and report variables are
            // set before the report is generated from it.
            var ccc = m_ReportTemplateMetadata;
            var imageinfos = ccc.StaticImages as IImageInfos2;
            // Opens the image exported earlier; the template's static image named "image", when
            // present, takes this file as its bitmap stream.
            string resultImagePath = Path.Combine(m_OutputDirectory, "image.jpg");
            IFile file = new FileStreamClass();
            file.Open(resultImagePath, esriFilePermission.esriReadOnly);
            var image = imageinfos.GetByName("image") as IImageInfo2;
            if (image != null)
                image.BitmapStream = file as ESRI.ArcGIS.esriSystem.IStream;

            m_ReportMetadata.Report.Title = m_ReportTitle;

            // GetByName results are used directly, so the template is expected to define these
            // three variables; their texts come from the customer alias strings.
            ccc.ReportVariables.GetByName("CustomerAlias").Text = RMW.CustomerAlias;
            ccc.ReportVariables.GetByName("PluralCustomerAlias").Text = RMW.PluralCustomerAlias;
            ccc.ReportVariables.GetByName("PluralCustomerAliasCapital").Text = RMW.UPluralCustomerAlias;

            List<object> outputItems;

            // Generated items are appended to the tool's output list; the report folder is then
            // registered with the extension when it exposes IBAReportsAdds.
            ReportFrameworkUtilities.CreateReport(m_ReportMetadata, m_ReportTemplateMetadata, out outputItems, ReportFormats);
            m_outputItems.AddRange(outputItems);


            IBAReportsAdds baReportsAdds = Utilities.GetBAExtension() as IBAReportsAdds;
            if (baReportsAdds != null)
                baReportsAdds.AddGeneratedReports(new string[] { this.m_ReportMetadata.FolderPath });

        }

        /// <summary>
        /// Export Segmentation Chart to file (jpg)
        /// </summary>
        /// <param name="chartImageFileName"></param>
        /// <param name="metadataXmlFileName"></param>
        /// <param name="type"></param>
        private void ExportGamePlanChartToFile(string chartImageFileName, string metadataXmlFileName, ChartTypes type)
        {
            // Wizard mode copies chart.jpg from the temp folder to the target path with ".jpg"
            // appended, overwriting any file already there; when the temp file is missing it
            // returns without writing anything.
            if (FromWizard)
            {
                string defaultChart=System.IO.Path.GetTempPath() + @"chart.jpg";
                string targetChart = chartImageFileName + @".jpg";
                if (!System.IO.File.Exists(defaultChart))
                    return;
                System.IO.File.Copy(defaultChart, targetChart, true);
            }
            else
            {
                // Otherwise a hidden form renders the chart from the chart data file, using the
                // stored y value, index center, percent center and preferences, and is disposed
                // after export.
                ChartHidedForm chartForm = new ChartHidedForm();
                if (type == ChartTypes.GameplanChart)
                    chartForm.ExportChart(metadataXmlFileName, chartImageFileName, imageWidth, imageWidth, type, m_ChartY, m_ChartIndexCenter, m_ChartPrcCenter, m_ChartPreferences);
                else
                {
                    chartForm.ExportChart(metadataXmlFileName, chartImageFileName, imageWidth, imageHeight, type, m_ChartY, m_ChartIndexCenter, m_ChartPrcCenter, m_ChartPreferences);
                }
                chartForm.Dispose();
            }
        }
        /// <summary>
        /// The CleanUpFunction method that allows you to specify any tasks that need to be 
        /// performed after an execution and after any of the parent tasks are executed.
        /// </summary>
        protected override void CleanUpFunction()
        {
            base.CleanUpFunction();
        }
        /// <summary>
        /// Starts a new step flow in the progressor
        /// </summary>
        /// <param name="message"></param>
        protected void DoStep(string message)
        {
            // Sets the progress message, advances one step, then checks for cancellation.
            ProgressorUtilities.SetMessage(m_trackCancel, message);
            ProgressorUtilities.DoStep(m_trackCancel);
            //check for operation cancelling
            try
            {
                ProgressorUtilities.CheckCancel(m_trackCancel);
            }
            catch (CancelException ce)
            {
                // On cancel, the output folder and its contents are removed only if this run
                // created it; the cancel exception is then rethrown so the run stops.
                ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CANCELLING"/*"Cancelling ..."*/, this));
                if (m_OutputDirectoryIsNew && Directory.Exists(m_OutputDirectory))
                    Directory.Delete(m_OutputDirectory, true);
                throw ce;
            }
        }
        /// <summary>
        /// Returns report file name (with full path to it). 
        /// Used for report launching if user want (in ArcToolbox).
        /// </summary>
        public string ReportFileName
        {
            get
            {
                // Valid only after InitFunction has created m_ReportMetadata; before that the
                // access fails with a null reference.
                return System.IO.Path.Combine(m_ReportMetadata.FolderPath, m_ReportMetadata.Report.FileName);
            }
        }
        /// <summary>
        /// Returns true only when the folder deserializes to a non-null profile; any exception
        /// counts as false, so Validate can report bad folders instead of failing.
        /// </summary>
        private bool CheckProfileDir(string profileDir)
        {
            ProfileDataClass profile = null;
            try
            {
                profile = ProfileDataClass.DeserializeProfile(profileDir);
            }
            catch
            {
                profile = null;
            }
            return profile != null;
        }

        #endregion
    }
}
