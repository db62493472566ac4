/*
 * Implements a geoprocessing tool that compares a base and a target segmentation profile against a
 * chosen target group and turns the result into a game plan chart report. Validate reads each
 * parameter, checks the profile folders, thresholds, title and output path, and stores their
 * values in fields. InitFunction runs Validate again to refill those fields, loads both profiles,
 * creates the output folder, finds the matching report template and creates the report folder.
 * ExecuteFunction then writes the chart data XML, normalizes the target data against the base,
 * renders the chart to an image and builds the report around that image.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

using dalraRa.Common;
using dalraRa.ReportingRuntime;
using BAInterfaces;


namespace dalraRa.GpFunctions
{
	#region class GPGamePlanChart

    /// <summary>
    /// COM clients identify this tool by its fixed Guid and ProgId, so changing either breaks
    /// existing registrations.
    /// </summary>
    [Guid("020C7AD8-FE21-4bac-B402-B8E3F73F3179")]
    [ProgId("dalraRa.BA9Segmentation.GPGamePlanChart")]
	public class GPGamePlanChart : GPSegStudyReportsBase
	{
		#region constants

		/// <summary>
		/// Serves as the tool name and as the key for looking up the report template source.
		/// </summary>
		public const string GPNAME = "GamePlanChart";
		/// <summary>
		/// Validate switches on these exact names for the base and target profile folder
		/// parameters.
		/// </summary>
		public const string BaseProfileParameterName = "BaseProfileParameterName";
		public const string TargetProfileParameterName = "TargetProfileParameterName";
		public const string IN_BASE_PROFILE = "BaseProfile";
		public const string IN_TARGET_PROFILE = "TargetProfile";
		/// <summary>
		/// Validate uses these names as switch labels, and GetParamFromArray uses the two
		/// thresholds as lookup keys.
		/// </summary>
		public const string IN_INDEX_THRESHOLD = "IndexThreshold";
		public const string IN_PENETRATION_THRESHOLD = "PenetrationThreshold";
		public const string IN_TARGET_GROUP = "TargetGroup";

		private const int targetProfileFileNotFoundErrorCode = 1;
		private const int targetProfileStringEmptyErrorCode = 2;
		private const int baseProfileFileNotFoundErrorCode = 3;
		private const int baseProfileStringEmptyErrorCode = 4;
		private const int outputDirectoryStringEmptyErrorCode = 5;
		private const int outputDirectoryContainsIllegalCharsErrorCode = 6;
		private const int outputDirectoryNonAbsoluteErrorCode = 7;
		private const int reportTitleEmptyErrorCode = 8;

		/// <summary>
		/// Name of the chart data XML written into the output directory, rewritten by
		/// NormalizeChartData and read by the chart export.
		/// </summary>
		private const string metadataFileName = "chartMetadata.xml";
		/// <summary>
		/// Base name of the exported chart. CreateReport opens it with a .jpg extension and uses
		/// the same name to find the template's static image.
		/// </summary>
		private const string imageFileNameWithoutExtension = "image";
		private const int imageHeight = 2000;
		private const int imageWidth = 1000;

		/// <summary>
		/// Static cache for the template source. An empty string means it has not been looked up
		/// yet.
		/// </summary>
		static private string m_templateSourceFromDataset = "";
		#endregion

		#region data members
		/// <summary>
		/// Folder path stored by Validate and deserialized again in InitFunction and
		/// CreateGamePlanChartMetadataXml.
		/// </summary>
		private string m_BaseProfileDir;
		private System.Xml.XmlDocument m_BaseProfileDocument;

		private string m_TargetProfileDir;
		private System.Xml.XmlDocument m_TargetProfileDocument;

		/// <summary>
		/// A value of -1 means not parsed yet. Validate stores the parsed thresholds here, and
		/// ExportGamePlanChartToFile uses them as the chart's axis positions.
		/// </summary>
		private double m_Index = -1;
		private double m_Percent = -1;

		/// <summary>
		/// Name of the target group that Validate accepted. CreateGamePlanChartMetadataXml also
		/// uses it as the file name inside the target group folder.
		/// </summary>
		private string m_SelectedTargetGroup = string.Empty;

		/// <summary>
		/// Found in InitFunction by template title and used there to create m_GPCReportMetadata.
		/// CreateReport needs both of them.
		/// </summary>
		private ReportTemplateMetadata m_GPCReportTemplateMetadata;
		private ReportMetadata m_GPCReportMetadata;

		#endregion

		#region constructor

        /// <summary>
        /// Hands the cached template source to the base class before the name, captions and help
        /// context are set.
        /// </summary>
        public GPGamePlanChart()
			: base(GetTemplateSourceFromDataset)
		{
			m_name = GPNAME;
			m_displayName = RMW.GetStr("IDS_GAME_PLAN2", this);
			m_description = RMW.GetStr("IDS_SEGMENTATION_GAME_PLAN", this);
			m_metadataFile = "GamePlanChart_ba.xml";
			m_helpContext = 15050006;
		}
		#endregion

		#region overrides


		/// <summary>
		/// Looks the template up on first use and returns the cached value after that.
		/// </summary>
		public static string GetTemplateSourceFromDataset
		{
			get
			{
				if (!string.IsNullOrEmpty(m_templateSourceFromDataset))
				{
					return m_templateSourceFromDataset;
				}
				m_templateSourceFromDataset = SSUtilities.GetTemplateSourceFromDataset(GPNAME);
				return m_templateSourceFromDataset;
			}
		}

		#region IGPFunction Members

		/// <summary>
		/// Builds a new GP function name on every read from the current field values.
		/// </summary>
		public override ESRI.ArcGIS.esriSystem.IName FullName
		{
			get
			{
				IGPName name = new GPFunctionNameClass() as IGPName;
				name.Category = m_category;
				name.Description = m_description;
				name.DisplayName = m_displayName;
				name.Name = m_name;
				name.Factory = m_funcFactory;

				return name as IName;
			}
		} // FullName

		/// <summary>
		/// Defines the list of gp function's parameters
		/// </summary>
		public override IArray ParameterInfo
		{
			// Rebuilds the list on every read. It clears the support object, adds the two profile
			// folders, the index threshold (default 110), the penetration threshold (default 4)
			// and the target group, then appends the base parameters and reorders everything.
			get
			{
				IArray paramsEnum = base.ParameterInfo;
				m_paramsSupport.Clear();

                ESRI.ArcGIS.Geoprocessing.IGPFileDomain pDomain = new GPFileDomainClass();
				pDomain.AddType("xml");

				// Base profile directory
				m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(BaseProfileParameterName, RMW.GetStr("IDS_BASE_SEGMENTATION", this),
										new ESRI.ArcGIS.DataSourcesFile.DEFolderTypeClass(), ""));

				// Target profile directory
				m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(TargetProfileParameterName, RMW.GetStr("IDS_TARGET_SEGMENTATION", this),
										new ESRI.ArcGIS.DataSourcesFile.DEFolderTypeClass(), ""));


                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(IN_INDEX_THRESHOLD, RMW.GetStr("IDS_SEG_GP_P_IDX_THRESHOLD", this), new GPDoubleTypeClass(), "110"));
                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(IN_PENETRATION_THRESHOLD, RMW.GetStr("IDS_SEG_GP_P_PERC_THRESHOLD", this), new GPDoubleTypeClass(), "4"));
                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(IN_TARGET_GROUP, RMW.GetStr("IDS_TARGET_GROUP", this), new ESRI.ArcGIS.Geoprocessing.GPStringTypeClass(), ""));

				// The base class may return no parameters, in which case only the five added here
				// are kept.
				if (paramsEnum != null)
				{
					m_paramsSupport.AddRangeParameters(paramsEnum);
				}
				m_paramsSupport.RearrangeParameters();
				return m_paramsSupport.Parameters;
			}
		}
		#endregion IGPFunction Members

		#region validation

		/// <summary>
		/// Linear search by name. Returns the matching parameter, or null when none matches or
		/// reading the array throws, because the empty catch swallows every error.
		/// </summary>
		private object GetParamFromArray(string name, IArray paramvalues)
		{
			try
			{
				for (int i = 0; i < paramvalues.Count; i++)
				{
					IGPParameter param = paramvalues.get_Element(i) as IGPParameter;
					if (param.Name == name)
						return param;
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Visits each parameter once and adds either an error or a valid message for each
		/// recognised name. It also stores each value in a field, so later steps depend on it
		/// having run. Any exception is logged into the returned messages instead of being thrown.
		/// </summary>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			IGPMessages msgs = new GPMessagesClass();
			IGPParameter param;
            ESRI.ArcGIS.Geodatabase.IGPValue gpValue;
            ESRI.ArcGIS.Geodatabase.esriGPMessageType msgType;

			try
			{
				int messageCode = -1;
				string defaultMessage = null;

				for (int i = 0; i < paramvalues.Count; i++)
				{
					param = paramvalues.get_Element(i) as IGPParameter;
					gpValue = Utilities.UnwrapGPValue(param.Value);
					// Derived parameters get warnings rather than errors, but only in the branches
					// that use msgType. Empty paths, thresholds and target groups always report
					// errors.
					msgType = (m_ipGPUtilities.IsDerived(param) ? ESRI.ArcGIS.Geodatabase.esriGPMessageType.esriGPMessageTypeWarning : ESRI.ArcGIS.Geodatabase.esriGPMessageType.esriGPMessageTypeError);

					ESRI.ArcGIS.esriSystem.IArray targetGroups = null;
					bool bFoundTg;
					switch (param.Name)
					{
						case BaseProfileParameterName:
							{
								m_BaseProfileDir = gpValue.GetAsText();

								if (string.IsNullOrEmpty(m_BaseProfileDir))
								{
									MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80228, msgs);
								}
								else
								{
									// The folder has to exist before the tag checker and the
									// deserializer are asked about it. A BAException from either
									// of them becomes a message instead of stopping validation.
									if (System.IO.Directory.Exists(m_BaseProfileDir))
									{
										try
										{
											if (ProfileSegmSystemTagChecker.ValidateGPValue(gpValue, BaseProfileParameterName, m_paramsSupport, updateValues,
												out messageCode, out defaultMessage, true))
											{
												// The result is discarded. The call only proves that
												// the folder holds a readable profile.
												ProfileDataClass.DeserializeProfile(m_BaseProfileDir);
												AddValidParameterMessage(msgs, param);
											}
											else
											{
												MessageManager.AddMessage1Args(msgType, messageCode, defaultMessage, msgs);
											}
                                        }
                                        catch (BAException)
                                        {
                                            MessageManager.AddMessage(msgType, 80226, msgs);
                                        }
                                    }
									else
									{
										MessageManager.AddMessage(msgType, 80227, msgs);
									}

								}
							}
							break;

						// Same checks as the base profile branch, with its own message codes.
						case TargetProfileParameterName:
							{
								m_TargetProfileDir = gpValue.GetAsText();

								if (string.IsNullOrEmpty(m_TargetProfileDir))
								{
									MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80231, msgs);
								}
								else
								{
									if (System.IO.Directory.Exists(m_TargetProfileDir))
									{
                                        try
                                        {
                                            if (ProfileSegmSystemTagChecker.ValidateGPValue(gpValue, TargetProfileParameterName, m_paramsSupport, updateValues,
                                                out messageCode, out defaultMessage, true))
                                            {
                                                ProfileDataClass.DeserializeProfile(m_TargetProfileDir);
                                                AddValidParameterMessage(msgs, param);
                                            }
                                            else
                                            {
                                                MessageManager.AddMessage1Args(msgType, messageCode, defaultMessage, msgs);
                                            }
                                        }
                                        catch (BAException)
                                        {
                                            MessageManager.AddMessage(msgType, 80229, msgs);
                                        }
									}
									else
									{
										MessageManager.AddMessage(msgType, 80230, msgs);
									}
								}
							}
							break;

						case TITLE_PARAM_NAME:
							m_reportTitle = gpValue.GetAsText();
							// Only null counts as an error. Blank text is replaced by the display
							// name when updateValues is set, but m_reportTitle keeps the blank
							// value. Both cases are still reported valid.
							if (m_reportTitle == null)
							{
								MessageManager.AddMessageText(ESRI.ArcGIS.Geodatabase.esriGPMessageType.esriGPMessageTypeError, 80001,
												"Report title string is empty", msgs);
							}
							else
							{
								if (m_reportTitle.Trim() == "" && updateValues)
								{
									gpValue.SetAsText(m_displayName);
								}
								AddValidParameterMessage(msgs, param);
							}
							break;

						case OUTPUT_DIRECTORY_PARAM_NAME:
							m_outputDirectory = gpValue.GetAsText();
							if (m_outputDirectory == null)
							{
								MessageManager.AddMessage(ESRI.ArcGIS.Geodatabase.esriGPMessageType.esriGPMessageTypeError, 80017, msgs);
							}
							else
							{
								// Blank text becomes the template's default report path, but only
								// when updateValues is set.
								if ((m_outputDirectory.Trim() == "") && updateValues)
								{
									m_outputDirectory = GetDefaultReportPath(m_sourceTemplate);
									gpValue.SetAsText(m_outputDirectory);
								}
								try
								{
									// The path needs a root. For example, "C:\Reports" has the
									// root "C:\" and passes, while "Reports" has an empty root and
									// fails. Illegal characters make GetPathRoot throw
									// ArgumentException, which gets its own message.
									string pathRoot = Path.GetPathRoot(m_outputDirectory);
									if (pathRoot.Length == 0)
									{
										MessageManager.AddMessage(ESRI.ArcGIS.Geodatabase.esriGPMessageType.esriGPMessageTypeError, 80019, msgs);
									}
									else
									{
										AddValidParameterMessage(msgs, param);
									}
								}
								catch (ArgumentException)
								{
									MessageManager.AddMessage(ESRI.ArcGIS.Geodatabase.esriGPMessageType.esriGPMessageTypeError, 80018, msgs);
								}
							}
							break;

                        case IN_INDEX_THRESHOLD:
                            bool bError = true;
                            // GetParamFromArray re-reads the text of the parameter being
                            // validated.
                            string strFrom = ((GetParamFromArray(IN_INDEX_THRESHOLD, paramvalues) as IGPParameter).Value.GetAsText());
                            if (strFrom != "")
                            {
                                try
                                {
                                    // Parsing uses the current culture. For example, "110" passes,
                                    // while "abc" throws and leaves bError set. A negative value
                                    // is stored in m_Index before it is rejected.
                                    m_Index = Convert.ToDouble(strFrom);
                                    if (m_Index >= 0)
                                        bError = false;
                                }
                                catch
                                { }
                            }
                            if (bError)
                                MessageManager.AddMessage1Args(esriGPMessageType.esriGPMessageTypeError, 80008, RMW.GetStr("IDS_SEG_GP_P_IDX_THRESHOLD", this), msgs);
                            else
                                AddValidParameterMessage(msgs, param);
                            break;

                        case IN_PENETRATION_THRESHOLD:
                            bError = true;
                            strFrom = ((GetParamFromArray(IN_PENETRATION_THRESHOLD, paramvalues) as IGPParameter).Value.GetAsText());
                            if (strFrom != "")
                            {
                                try
                                {
                                    m_Percent = Convert.ToDouble(strFrom);
                                    // The range is inclusive: "4" and "100" pass, "150" fails.
                                    if (m_Percent >= 0 && m_Percent <= 100)
                                        bError = false;
                                }
                                catch
                                { }
                            }
                            if (bError)
                                MessageManager.AddMessage1Args(esriGPMessageType.esriGPMessageTypeError, 80010, RMW.GetStr("IDS_SEG_GP_P_PERC_THRESHOLD", this), msgs);
                            else
                                AddValidParameterMessage(msgs, param);
                            break;

                        case IN_TARGET_GROUP:

                            m_SelectedTargetGroup = gpValue.GetAsText();

                            // The selected name must equal the ToString of one of the listed
                            // target groups before the tag checker is consulted.
                            targetGroups = SegTGsUtilities.GetTargetGroups();

                            bFoundTg = true;
                            for (int ii = 0; ii < targetGroups.Count; ii++)
                            {
                                if ((targetGroups.get_Element(ii)).ToString() == m_SelectedTargetGroup)
                                {
                                    if (TGSegmSystemTagChecker.ValidateGPValue(gpValue, param.Name, m_paramsSupport, updateValues, out messageCode, out defaultMessage))
                                    {
                                        AddValidParameterMessage(msgs, param);
                                    }
                                    else
                                    {
                                        MessageManager.AddMessage1Args(esriGPMessageType.esriGPMessageTypeError, messageCode, defaultMessage, msgs);
                                    }
                                    // bFoundTg is cleared once a match has been handled. If it is
                                    // still true after the loop, the name was not in the list and
                                    // the error below is added.
                                    bFoundTg = false;
                                    break;
                                }
                            }
                            if (bFoundTg)
                            {
                                MessageManager.AddMessage1Args(esriGPMessageType.esriGPMessageTypeError,
                                    80234, RMW.GetStr("IDS_TARGET", this), msgs);
                            }
                            break;
					}//end switch
				}

			}
			catch (Exception ex)
			{
				// A failure partway through the loop leaves the later parameters unchecked and
				// their fields unchanged.
				LogException(ex, msgs);
			}

			return msgs;
		}
		#endregion

		#region execute
		protected override bool InitFunction(IGPMessages messages)
		{
			bool result = false;
			try
			{
				// Runs only to refill the fields from the stored parameters. Its messages are
				// discarded, and with updateValues false no blank value is replaced.
				Validate(m_paramsSupport.Parameters, false, null);
				Logger.Trace("GPGamePlanChart::InitFunction: [start]", "dalraRa.BA9Segmentation", System.Diagnostics.TraceLevel.Verbose);
                result = base.InitFunction(messages);
                // The five DoStep calls here and the three in ExecuteFunction make eight steps.
                ProgressorUtilities.SetRange(m_trackCancel, 0, 8, 1);

				#region Read Profile documents
				DoStep(dalraRa.Common.RMW.GetStr("IDS_READ_BASE_PROFILE", this));
				m_BaseProfileDocument = new System.Xml.XmlDocument();
				// A null resolver stops the document from fetching external resources while it
				// loads.
				m_BaseProfileDocument.XmlResolver = null;
				// The profile is deserialized from its folder and then loaded through its XML
				// form.
				ProfileDataClass baseProf = ProfileDataClass.DeserializeProfile(m_BaseProfileDir);
				m_BaseProfileDocument.LoadXml(baseProf.GetAsXML());

				DoStep(dalraRa.Common.RMW.GetStr("IDS_READ_TARGET_PROFILE", this));
				m_TargetProfileDocument = new System.Xml.XmlDocument();
				m_TargetProfileDocument.XmlResolver = null;
				ProfileDataClass targetProf = ProfileDataClass.DeserializeProfile(m_TargetProfileDir);
				m_TargetProfileDocument.LoadXml(targetProf.GetAsXML());
				#endregion

				#region Create output directory
				DoStep(RMW.GetStr("IDS_CREATE_OUTPUT_DIRECTORY", this));
				if (!System.IO.Directory.Exists(m_outputDirectory)) 
					System.IO.Directory.CreateDirectory(m_outputDirectory);
				#endregion
				
				#region Search report template
				DoStep(dalraRa.Common.RMW.GetStr("IDS_SEARCH_REPORT_TEMPLATE", this));
				// Takes the first template subfolder whose title equals the template source. If
				// none matches, the field stays unset, the report region throws, and the catch
				// below wraps the failure.
				string segPath = Utilities.GetSegRepTemplatesFolderName();
                string[] dirs = System.IO.Directory.GetDirectories(segPath);
				foreach (string subFolder in dirs)
				{
					ReportTemplateMetadata templateMetadata = ReportTemplateMetadata.Deserialize(subFolder);
					if ((templateMetadata!=null)&&(Equals(templateMetadata.TemplateInfo.Title, GPGamePlanChart.GetTemplateSourceFromDataset)))
					{
						m_GPCReportTemplateMetadata = templateMetadata;
						break;
					}
				}

				#endregion

				#region Creating output report
				DoStep(RMW.GetStr("IDS_CREATE_REPORT", this));
				List<object> arr;
				// The folder is created in the output directory from the template's file name and
				// the report title. The items returned in arr are not used.
				m_GPCReportMetadata = (ReportMetadata)ReportFrameworkUtilities.CreateReportFolder
					(m_GPCReportTemplateMetadata, m_outputDirectory,
					m_GPCReportTemplateMetadata.TemplateInfo.FileName, m_reportTitle, out arr);
				#endregion

			}
			catch (Exception ex)
			{
                // Every failure in this method surfaces as a BAGPException carrying the tool's
                // display name.
                throw new BAGPException(80004, ex, DisplayName);
			}
			return result;
		}


		/// <summary>
		/// The order matters: the chart data file must exist before it is normalized, normalized
		/// before it is rendered, and the image written before CreateReport opens it.
		/// </summary>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			Logger.Trace("GPGamePlanChart::ExecuteFunction: [start]", "dalraRa.BA9Segmentation", System.Diagnostics.TraceLevel.Verbose);
			
			base.ExecuteFunction(messages);

			#region Plan Chart generation
			DoStep(RMW.GetStr("IDS_CREATE_CHART", this));
			string chartMetadataXmlFileFullName = Path.Combine(m_outputDirectory, metadataFileName);

			CreateGamePlanChartMetadataXml(chartMetadataXmlFileFullName);
			NormalizeChartData(chartMetadataXmlFileFullName);
			#endregion

			#region Exporting Chart to File
			DoStep(RMW.GetStr("IDS_EXPORT_CHART_TO", this));
			string chartFileFullName = Path.Combine(m_outputDirectory, imageFileNameWithoutExtension);

			ExportGamePlanChartToFile(chartFileFullName, chartMetadataXmlFileFullName);
			#endregion

			#region Create Report
			DoStep(RMW.GetStr("IDS_CREATE", this));
			CreateReport();
			#endregion

			Logger.Trace("GPGamePlanChart::ExecuteFunction: [finish]", "dalraRa.BA9Segmentation", System.Diagnostics.TraceLevel.Verbose);
		}

		/// <summary>
		/// Attaches the exported chart to the template's static image, sets the title and the
		/// customer alias variables, generates the report in each requested format and registers
		/// its folder.
		/// </summary>
		private void CreateReport()
		{
			#region Adjust Static Images
			//----Updating Static Image-----
			IReportTemplateMetadata2 templateMD = m_GPCReportTemplateMetadata;

			IImageInfos2 staticImages = templateMD.StaticImages as IImageInfos2;
			string fileName = System.IO.Path.Combine(m_outputDirectory, imageFileNameWithoutExtension + ".jpg");

            ESRI.ArcGIS.esriSystem.IFile imageFile = new ESRI.ArcGIS.esriSystem.FileStreamClass();
			// The file is opened for reading and its stream is handed to the image info.
			imageFile.Open(fileName, ESRI.ArcGIS.esriSystem.esriFilePermission.esriFilePermRead);

			// If the template has no static image with this name, the opened file is not attached.
			IImageInfo2 pieImageInfo = staticImages.GetByName(imageFileNameWithoutExtension) as IImageInfo2;
			if (pieImageInfo != null)
			{
				pieImageInfo.BitmapStream = imageFile as ESRI.ArcGIS.esriSystem.IStream;
			}
			#endregion

			m_GPCReportMetadata.Report.Title = m_reportTitle;


			#region Set customer alias properties
			// The template must define all three variables, because each GetByName result is used
			// without a check.
			ReportVariable pCustomerAliasReportVariable = m_GPCReportTemplateMetadata.ReportVariables.GetByName("CustomerAlias");
			pCustomerAliasReportVariable.Text = RMW.CustomerAlias;

			ReportVariable pPluralCustomerAliasReportVariable = m_GPCReportTemplateMetadata.ReportVariables.GetByName("PluralCustomerAlias");
			pPluralCustomerAliasReportVariable.Text = RMW.PluralCustomerAlias;

			ReportVariable pUPluralCustomerAliasReportVariable = m_GPCReportTemplateMetadata.ReportVariables.GetByName("PluralCustomerAliasCapital");
			pUPluralCustomerAliasReportVariable.Text = RMW.UPluralCustomerAlias;
			#endregion

			#region Create report
			List<object> arr;
			ReportFrameworkUtilities.CreateReport((IReportMetadata)m_GPCReportMetadata, (IReportTemplateMetadata)m_GPCReportTemplateMetadata, out arr, ReportFormats);
			// The produced output items are added to the tool's outputs.
			m_outputItems.AddRange(arr);
			#endregion
			#region Add generated reports
			// Registration is best effort. A missing extension is skipped, and any exception is
			// ignored.
			try
			{
				IBAReportsAdds reportsAdds = Utilities.GetBAExtension() as IBAReportsAdds;
				if (reportsAdds != null)
				{
					reportsAdds.AddGeneratedReports(new string[] { m_GPCReportMetadata.FolderPath });
				}
			}
			catch { }
			#endregion
		}
        private void ExportGamePlanChartToFile(string chartImageFileName, string metadataXmlFileName)
        {
            // A hidden form renders the chart with its axes placed at the index and penetration
            // thresholds, writes it to a file, and is then disposed.
            System.Windows.Forms.Form chartForm = new ChartHidedForm();
            ((ChartHidedForm)chartForm).SetAxesPositions(m_Index, m_Percent);
            ((ChartHidedForm)chartForm).ExportChart(metadataXmlFileName, chartImageFileName, imageWidth, imageWidth, 
                BA9ChartLib.ChartTypes.GamePlan);
            chartForm.Dispose();
	    }

		/// <summary>
		/// Puts the base profile in slot 0 and the target profile in slot 1, adds the selected
		/// target group's data and serializes the result to the given path.
		/// </summary>
		private void CreateGamePlanChartMetadataXml(string metadataSaveFileName)
		{
            ProfileDataClass baseProf = ProfileDataClass.DeserializeProfile(m_BaseProfileDir);
            SegChartData metaDoc = new SegChartData(SegmentationTask.SegmentationSystem);
            metaDoc.SetProfile(0, baseProf);
            ProfileDataClass targetProf = ProfileDataClass.DeserializeProfile(m_TargetProfileDir);
            metaDoc.SetProfile(1, targetProf);

			#region Query target group by the given name
			string tgFolder = SegTGsUtilities.GetTargetGroupsFolderPath();
			// Falls back to the predefined target groups folder when the user folder does not
			// exist.
			if (!System.IO.Directory.Exists(tgFolder)) tgFolder = Utilities.GetPredefinedTargetGroupsFolderName();
			string tgMetadataFile = Path.Combine(tgFolder, m_SelectedTargetGroup);
			TargetGroupMetadataClass selectedTargetGroup = TargetGroupMetadataClass.Deserialize(tgMetadataFile);
			TargetGroupDataClass tgData = selectedTargetGroup.TargetGroupData;
			metaDoc.SetTargetGroup(tgData);
			#endregion

			if (metaDoc != null)
				XMLUtilities.SerializeToFile(metaDoc, metadataSaveFileName);
		}

		/// <summary>
		/// Copies five cluster attributes onto another node. An attribute missing on fromNode makes
		/// the indexer return null, and reading its Value throws.
		/// </summary>
		private void CopyClusterInformation(XmlDocument owner, XmlNode fromNode, XmlNode toNode)
		{
			CreateAttribute(owner, "ID", fromNode.Attributes["ID"].Value, toNode);
			CreateAttribute(owner, "Name", fromNode.Attributes["Name"].Value, toNode);
			CreateAttribute(owner, "Count", fromNode.Attributes["Count"].Value, toNode);
			CreateAttribute(owner, "Weight", fromNode.Attributes["Weight"].Value, toNode);
			CreateAttribute(owner, "VolumeInfo", fromNode.Attributes["VolumeInfo"].Value, toNode);
		}
		/// <summary>
		/// If the node already has an attribute with this name, appending replaces it.
		/// </summary>
		private XmlAttribute CreateAttribute(XmlDocument owner, string attributeName, string defaultValue, XmlNode root)
		{
			XmlAttribute attribute = owner.CreateAttribute(attributeName);
			attribute.Value = defaultValue;
			root.Attributes.Append(attribute);
			return attribute;
		}
        /// <summary>
        /// Creates the element in the owner document and appends it as the last child of root.
        /// </summary>
        private XmlElement CreateElement(XmlDocument owner, string elementName, XmlNode root)
		{
			XmlElement element = owner.CreateElement(elementName);
			root.AppendChild(element);
			return element;
		}

		/// <summary>
		/// This method normalizes the data so target data bar charts
		/// look as the same base data barcharts.
		/// </summary>
		protected void NormalizeChartData(string chartDataFileName)
		{
			// Normalizes the target profiles by the base profile and saves the data back to the
			// same file.
			SegChartData data = SegChartData.DeserializeFromFile(chartDataFileName);
			dalraRa.ReportingRuntime.SSUtilities.NormalizeTargetsByBase(data.PreviewData.Profiles, data.PreviewData.BaseProfile);
			data.SerializeToFile(chartDataFileName);

			// Reads the file back in full so its XML declaration can be removed.
			System.IO.StreamReader sr = System.IO.File.OpenText(chartDataFileName);
			string text = sr.ReadToEnd();
			sr.Close();

			int start = text.IndexOf("<?xml");
			string endTag = "?>";
			int end = text.IndexOf(endTag);
			// The text is changed only when both markers are found. Otherwise the file stays as
			// serialized.
			if ((start >= 0) && (end >= 0))
			{
				// Makes end exclusive. For example, with <?xml version="1.0" encoding="utf-8"?> at
				// the start, start is 0, "?>" is found at 36, end becomes 38, and all 38
				// characters are removed.
				end = end + endTag.Length;
				text = text.Remove(start, end - start);
				// Overwrites the file with the text that no longer has the declaration.
				System.IO.StreamWriter sw = new System.IO.StreamWriter(chartDataFileName, false);
				sw.Write(text);
				sw.Close();
			}
		}

		#endregion

		#endregion
	}
	#endregion
}
