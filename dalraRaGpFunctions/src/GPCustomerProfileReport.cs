/*
 * Builds a customer profile report as a geoprocessing tool: it declares and checks the tool's
 * parameters, runs a customer profile business object, and fills a report template with its
 * numbers and images. InitFunction must run before ExecuteFunction. It reads the parameters, loads
 * or computes the base and target profiles, and sets up the business object and the name of a gap
 * analysis feature class in a temporary file geodatabase. ExecuteFunction runs the business object
 * and copies its output row into the template's "data" table. CreateReportImages then attaches
 * segment pictures, map captures and count-scaled icons before the report is rendered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Reflection;

using System.Windows;
using System.Windows.Media;


using dalraRa.Algorithms;
using dalraRa.BackgroundGP;
using dalraRa.Common;
using dalraRa.ReportingRuntime;
using dalraRa.ReportingCore;
using dalraRa.GpFunctions;
using dalraRa.FunctionFactory;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.DataSourcesFile;

using BDSLib;
using BAShared;
using BAInterfaces;
using BACommonInterfacesLib;
using BABusinessObjectsLib;
using BABackgroundGP;


namespace dalraRa.GpFunctions
{
	using DocumentFormat.OpenXml;

	/// <summary>
	/// Geoprocessing function for the customer profile report, registered for COM under the GUID
	/// and ProgID above. It shares state between InitFunction, ExecuteFunction and the image
	/// helpers through its instance fields.
	/// </summary>
	[Guid("13C63138-AEE0-48af-A0F9-137B255E549B")]
	[ProgId("dalraRa.BA9Segmentation.GPCustomerProfileReport")]
	public class GPCustomerProfileReport : GPSegStudyReportsBase
	{
		// Constants
		public static string IN_REPORT_TITLE = RMW.GetStr("IDS_REPORTTITLE", typeof(GPCustomerProfileReport));
		/// <summary>
		/// Localized strings are loaded once, when the type is first used.
		/// </summary>
		public static string IN_REPORT_TITLE_DISP = RMW.GetStr("IDS_REPORT3", typeof(GPCustomerProfileReport));

		public const string GPNAME = "CustomerProfileReport";

		/// <summary>
		/// Parameter names; ParamsSupport finds each parameter by these strings in ParameterInfo,
		/// Validate and InitFunction.
		/// </summary>
		public const string IN_CUSTOMER_LAYER = "CustomerLayer";
		public const string IN_USE_SELECTED = "UseSelectedFeatures";
		public const string IN_GEOGRAPHY_LEVEL = "InputGeographyLevel";
		public const string IN_BASE_PROFILE = "BaseProfile";
		public const string IN_TARGET_PROFILE = "TargetProfile";

		protected const string CATEGORY = "Reports";
		protected static string DISPLAY_NAME = RMW.GetStr("IDS_CUSTOMER_PROFILE_REPORT", typeof(GPCustomerProfileReport));
		protected static string DESCRIPTION = RMW.GetStr("IDS_GENERATES_CUSTOMER_PROFILE_REPORT", typeof(GPCustomerProfileReport));
		protected const string FUNCTION_NAME = "CustomerProfileReport";
		protected const string METADATA_FILE = "CustomerProfileReport_ba.xml";

		protected const string REPORT_FILENAME = "CustomerProfileReport";

		/// <summary>
		/// Fields of the gap analysis feature class. Their values are rendered into the
		/// "generalmapimage0" and "generalmapimage1" report images.
		/// </summary>
		public const string MARKET_PENETRATION_FIELD = "CUST_P";
		public const string GAP_FIELD = "GAP";

		// parameters									
		private IFeatureLayer m_customerLayer = null;
		private bool m_useSelectedCustomers = false;
		private string m_outputFolder;
		private string m_baseProfileFileName;
		private string m_targetProfileFileName;
		// internal vars
		private ReportTemplateMetadata m_templateMeta;
		/// <summary>
		/// Set only by CalculateTargetProfile, so it stays null when a target profile file is
		/// given. ExecuteFunction then passes m_trackCancel straight to the business object.
		/// </summary>
		private IPartialProgressor m_partialTC = null;
		private IDSTask m_custProfileTask = null;
		/// <summary>
		/// Name object for the gap output, created in InitFunction. It is opened and deleted,
		/// together with its workspace, in CreateReportImages.
		/// </summary>
		private IFeatureClassName m_gapFcName = null;

		private IFeatureLayer m_inGeographyLevel = null;

		/// <summary>
		/// Filled by CheckProfiles from the target profile's Base during validation.
		/// </summary>
		private string m_segBaseName = "";


		/// <summary>
		/// The template source passed to the base comes from the cached static property at the end
		/// of the class.
		/// </summary>
		public GPCustomerProfileReport() : base(GetTemplateSourceFromDataset)
		{
			m_name = FUNCTION_NAME;
			m_displayName = DISPLAY_NAME;
			m_category = CATEGORY;
			m_description = DESCRIPTION;
			m_funcFactory = dalraRa.FunctionFactory.FunctionFactoryClass.Instance;
			m_metadataFile = METADATA_FILE;
			m_helpContext = 15040003;
		}

        /// <summary>
        /// Rebuilds the parameter list on every read. This tool's own parameters are added first
        /// and the base class parameters are appended after them. Any error is shown in a dialog,
        /// and whatever was built up to that point is still returned.
        /// </summary>
        public override IArray ParameterInfo
		{
			get
			{
				try
				{
					IArray parameters = base.ParameterInfo;

					// Clearing first keeps repeated reads of the property from adding duplicate
					// parameters.
					ParamsSupport.Clear();


					ParamsSupport.AddParameter(ParamsSupport.CreateInputFLParam(IN_CUSTOMER_LAYER, RMW.GetStr("IDS_CUSTOMER", this)));
					// The use-selected flag is tied to the customer layer parameter through the
					// dependency array.
					ParamsSupport.AddParameter(ParamsSupport.CreateInputBoolParam
						(IN_USE_SELECTED, RMW.GetStr("IDS_SEG_GP_PARAMETER_USE_SELECTED", this), false),
						new string[] { IN_CUSTOMER_LAYER });

					IGPParameterEdit tmpParamEdit = ParamsSupport.CreateInputFLParam(IN_GEOGRAPHY_LEVEL, RMW.GetStr("IDS_SEG_GP_PARAMETER_GEO_LEVEL_LYR", this));
					tmpParamEdit.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					ParamsSupport.AddParameter(tmpParamEdit as IGPParameter);

                    // Both profile parameters share this domain, so they accept only files with
                    // the xml extension.
                    IGPFileDomain profileTypeDomain = new GPFileDomain();
                    profileTypeDomain.AddType("xml");
                    tmpParamEdit = ParamsSupport.CreateInputParam(IN_TARGET_PROFILE, RMW.GetStr("IDS_SEG_GP_P_TARGET_PROFILE", this), new DEFileTypeClass(), "");
					tmpParamEdit.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					tmpParamEdit.Domain = (IGPDomain)profileTypeDomain;
					ParamsSupport.AddParameter(tmpParamEdit);

					tmpParamEdit = ParamsSupport.CreateInputParam(IN_BASE_PROFILE, RMW.GetStr("IDS_SEG_GP_P_BASE_PROFILE", this), new DEFileTypeClass(), "");
					tmpParamEdit.Domain = (IGPDomain)profileTypeDomain;
					tmpParamEdit.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					ParamsSupport.AddParameter(tmpParamEdit);


					if (parameters != null)
					{
						ParamsSupport.AddRangeParameters(parameters);
					}

					ParamsSupport.RearrangeParameters();
					ParamsSupport.RearrangeParameters();
				}
				catch (Exception ex)
				{
					MsgUtilities.ShowErrorDlg(ex);
				}

				return ParamsSupport.Parameters;
			}
		}

        /// <summary>
        /// Runs the base checks, then this tool's own checks. Every problem is recorded on
        /// ParamsSupport rather than thrown, and ParamMessages is returned even after an exception.
        /// </summary>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			using (new WaitCursor())
			{
				try
				{
					// validate the input parameters
					base.Validate(paramvalues, updateValues, envMgr);

					bool bErrorsFound = false;

					// Customers must be point features and the optional geography level must be
					// polygons.
					ParamsSupport.TestGeometryType(IN_CUSTOMER_LAYER, new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, ref bErrorsFound);
					ParamsSupport.TestGeometryType(IN_GEOGRAPHY_LEVEL, new esriGeometryType[] { esriGeometryType.esriGeometryPolygon }, ref bErrorsFound);

					CheckProfiles();

					ParamsSupport.TestUseSelectedOnlyParameter(IN_USE_SELECTED, updateValues, ref bErrorsFound);

				}
				catch (Exception ex)
				{
					MsgUtilities.ShowErrorDlg(ex);
				}
				return ParamsSupport.ParamMessages;
			}
		}

		/// <summary>
		/// Warns, without failing, when the base and target profile files were built on different
		/// segmentation bases. Any exception, such as an empty or unreadable path, is swallowed, so
		/// validation goes on with no warning.
		/// </summary>
		void CheckProfiles()
		{
			try
			{
				// check base profile and target profile
				string baseProfFile = ParamsSupport.GetStringValue(IN_BASE_PROFILE);
				ProfileDataClass profile = ProfileDataClass.DeserializeFromFile(baseProfFile);
				// The target profile is read only when the base profile names a non-empty Base.
				if (profile.Base != null && profile.Base.Length > 0)
				{
                    string targetProfFile = ParamsSupport.GetStringValue(IN_TARGET_PROFILE);
                    ProfileDataClass targetProfile = ProfileDataClass.DeserializeFromFile(targetProfFile);
                    m_segBaseName = targetProfile.Base;

 					// Both parameters get warning 80245, but a parameter already marked bad keeps
 					// its error.
 					if (profile.Base != targetProfile.Base)
					{
						if (!ParamsSupport.IsParameterBad(IN_TARGET_PROFILE))
						{
							ParamsSupport.SetWarningParameter(IN_TARGET_PROFILE, 80245); // profile is defined on a different
																							   // base. Profile is Different
						}
						if (!ParamsSupport.IsParameterBad(IN_BASE_PROFILE))
						{
							ParamsSupport.SetWarningParameter(IN_BASE_PROFILE, 80245); // profile is defined on a different
																							 // base. Profile is Different
						}

					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Reads the parameters, resolves both profiles and configures the business object with
		/// them and with the gap output name. A missing "Segmentation.CustomerProfileReport" task
		/// is an error. Cancellation is rethrown unchanged, while other failures in this block are
		/// wrapped as BAGPException 80004.
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{
            long startTicks = DateTime.Now.Ticks;

			bool ret = base.InitFunction(messages);

			try
			{
				IDSTask segmTask = DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation");
				m_custProfileTask = segmTask.SubTasks.FindTaskByID("Segmentation.CustomerProfileReport");
				if (m_custProfileTask == null)
					throw new BAException("Segmentation.CustomerProfileReport Task is missing");

				m_customerLayer = ParamsSupport.DecodeFeatureLayer(IN_CUSTOMER_LAYER);
				m_useSelectedCustomers = ParamsSupport.GetBoolValue(IN_USE_SELECTED);
				m_inGeographyLevel = ParamsSupport.DecodeFeatureLayer(IN_GEOGRAPHY_LEVEL);
				m_baseProfileFileName = ParamsSupport.GetGPValueAsText(IN_BASE_PROFILE);
				m_targetProfileFileName = ParamsSupport.GetGPValueAsText(IN_TARGET_PROFILE);

				ProfileDataClass baseProfile = null;
				ProfileDataClass targetProfile = null;
				// With no base profile file, the default profile named by the task's
				// DefaultBaseProfile property is loaded from the repository.
				if (m_baseProfileFileName != null && m_baseProfileFileName != "")
				{
					baseProfile = ProfileDataClass.DeserializeFromFile(m_baseProfileFileName);
				}
				else
					baseProfile = GetDefaultBaseProfile();

				// With no target profile file, a profile is computed from the customer layer. This
				// also creates m_partialTC for progress reporting.
				if (m_targetProfileFileName != null && m_targetProfileFileName != "")
				{
					targetProfile = ProfileDataClass.DeserializeFromFile(m_targetProfileFileName);
				}
				else
					targetProfile = CalculateTargetProfile();

				string tmpStr = targetProfile.GetAsXML();
				string baseProfileStr = baseProfile.GetAsXML();

				// Both profiles are passed to the business object as XML strings, not as objects.
				m_baboFunction = new CustProfileReportClass() as IBABusinessObject;
				(m_baboFunction as ICustProfileReportParams).CustomerLayer = m_customerLayer;
				(m_baboFunction as ICustProfileReportParams).dataQuery = DatasetUtilities.GetBADataQuery();
				(m_baboFunction as ICustProfileReportParams).dsDataset = DatasetUtilities.CurrentDataset;
				(m_baboFunction as ICustProfileReportParams).BaseProfile = baseProfileStr;
				(m_baboFunction as ICustProfileReportParams).TargetProfile = tmpStr;
				// The geography level is optional, so it is set only when a layer was given.
				if (m_inGeographyLevel != null)
					(m_baboFunction as ICustProfileReportParams).geographyLevel = m_inGeographyLevel.FeatureClass;

				(m_baboFunction as IBASelectionParameters).UseSelectedFeaturesOnly = m_useSelectedCustomers;

				// The analysis extent is copied only when the extension is available.
				IBAExtension baEx = Utilities.GetBAExtension() as IBAExtension;
				if (baEx != null)
				{
					(m_baboFunction as IBASelectionParameters).AnalysisExtent = baEx.AnalysisExtent;
				}
			}
			catch (CancelException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new BAGPException(80004, ex, DisplayName);
			}

			// create a report template metadata object
			ReportTemplateMetadata tmp = ReportFrameworkUtilities.FindReportTemplateMetadata("Customer Profile Report");
			string folderPath = tmp.FolderPath;
			m_templateMeta = ReportTemplateMetadata.Deserialize(folderPath);

			m_workspacePath = ParamsSupport.GetGPValueAsText(OUTPUT_DIRECTORY_PARAM_NAME);
			m_outputFolder = m_workspacePath;
			m_reportTitle = ParamsSupport.GetStringValue(IN_REPORT_TITLE);

			string tmpFolder = string.Empty;
			// Scratch space is a subfolder of the active project's temporary folder; without a
			// project, a new GUID-named folder under the TEMP environment variable is used.
			IBAProject csproject = Utilities.GetActiveProject();
			if (csproject != null)
			{
				tmpFolder = csproject.TemporaryFolder.CreateTemporarySubFolder();
			}
			else
			{
				tmpFolder = System.IO.Path.Combine(Environment.GetEnvironmentVariable("TEMP"), Guid.NewGuid().ToString());
			}

			string gapPath = System.IO.Path.Combine(tmpFolder, "gap.gdb");
			IFeatureWorkspace gapWS = base.CreateWorkspace(gapPath, DBUtilities.WorkspaceType.FileGDB) as IFeatureWorkspace;

			// Only a name is built here, for "gapanalysis" in gap.gdb. The business object
			// receives it as its output name, and the feature class is opened later through
			// IName.Open.
			m_gapFcName = new FeatureClassNameClass();
			IDatasetName dsName = m_gapFcName as IDatasetName;
			IWorkspaceName workspaceName = (gapWS as IDataset).FullName as IWorkspaceName;
			dsName.WorkspaceName = workspaceName;
			dsName.Name = "gapanalysis";
			(m_baboFunction as ICustProfileReportParams).OutputGapAnalysisFCName = m_gapFcName;

			// Ticks are 100 ns units, so dividing by 10000 gives milliseconds; for example
			// 25,000,000 ticks is logged as 2500.
			if (Logger.IsCategoryEnabled("dalraRa.Reports.Performance"))
				Logger.TraceUnconditionally("GPCustomerProfileReport: InitFunction took = " +
					((DateTime.Now.Ticks - startTicks) / 10000).ToString() + " millisecs");

			return ret;
		}

		/// <summary>
		/// Runs the business object, copies its result into the report's data table, attaches the
		/// images and produces the report files. The business object is released in the finally
		/// block whether or not this succeeds.
		/// </summary>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			long startTicks = DateTime.Now.Ticks;

			base.ExecuteFunction(messages);
			try
			{

				// create data with BO

				ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_PROCESSING", this));
				ITrackCancel trackCancel = m_trackCancel;

				// When a target profile was computed, profile creation used master range 0 to 100
				// of 1000. The business object gets the rest: 1000 / 10 + 1 = 101 up to 1000.
				if (m_partialTC != null)
				{
					m_partialTC.PhasePrefix = "";
					m_partialTC.MasterMaxRange = 1000;
					m_partialTC.MasterMinRange = 1000 / 10 + 1;
					trackCancel = (ITrackCancel)m_partialTC;
				}

				m_baboFunction.Start(trackCancel);

				ITable outputTable = (m_baboFunction as ICustProfileReportParams).OutputTable;

				// Creates the output report folder; the items it produces are recorded as tool
				// outputs.
				IReportMetadata crReportMeta = ReportFrameworkUtilities.CreateReportFolder(m_templateMeta, m_workspacePath, "report.rpt", m_reportTitle, out List<object> metaItems);

				m_outputItems.AddRange(metaItems);

				// The template's table with program name "data" receives exactly one row.
				ReportTemplateMetadata.ReportTableInfo tableInfo = m_templateMeta.GetDataTableByProgName("data");
				ITable reportTable = tableInfo.ITable;

				// create an wrapper for newoutfields
				IFieldsWrapper fields = new BDSLib.FieldsWrapperClass();
				fields.Init(outputTable.Fields);
				ICursor outCursor = outputTable.Search(null, true);
				IRow row = outCursor.NextRow();
				ICursor inCursor = reportTable.Insert(true);
				IRowBuffer rowBuffer = reportTable.CreateRowBuffer();
				IFields destFields = reportTable.Fields;
				// Fields are matched by name. Geometry fields, and report fields with no match in
				// the output table, are left unset, and values come only from the first output
				// row.
				for (int i = 0; i < destFields.FieldCount; i++)
				{
					IField field = destFields.get_Field(i);
					if (field.Type == esriFieldType.esriFieldTypeGeometry)
						continue;
					string fieldName = field.Name;
					int fIndex = fields.FindField(fieldName);
					if (fIndex != -1)
					{
						object outValue = row.get_Value(fIndex);
						// By design if we have CGSR_P of 0.0 we don't draw anything in front end
						// so if we have a CGSR_P of 0.0 we need to set that to -1.
						if (fieldName.Contains("CGSR_P") && outValue.ToString() == "0")
							outValue = -1;

						rowBuffer.set_Value(i, outValue);
					}
				}
				// Flushing and releasing the insert cursor writes the row out before
				// CreateReportImages searches the same table.
				inCursor.InsertRow(rowBuffer);

				inCursor.Flush();
				if (Marshal.IsComObject(inCursor)) Marshal.ReleaseComObject(inCursor);

				// Images are attached to m_templateMeta before CreateReport, so they are in place
				// when the report is produced.
				CreateReportImages(reportTable);

				// close the report tables! in templateMeta
				m_templateMeta.CloseTables();

				ReportFrameworkUtilities.CreateReport(
					crReportMeta,
					m_templateMeta,
					out List<object> reportItems,
					ReportFormats);

				m_outputItems.AddRange(reportItems);

			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				if (Marshal.IsComObject(m_baboFunction)) Marshal.ReleaseComObject(m_baboFunction);
			}
		}

		/// <summary>
		/// Attaches three kinds of pictures to the template. Segment pictures go in per top
		/// segment, map captures are made from the active view, and icons come in counts that scale
		/// with each value against its country average. The gap feature class is deleted here after
		/// drawing, so this must run once, after the business object.
		/// </summary>
		private void CreateReportImages(ITable reportTable)
		{
			IReportTemplateMetadata2 tmpMeta = m_templateMeta as IReportTemplateMetadata2;
			IImageInfos2 imageInfos = tmpMeta.StaticImages as IImageInfos2;

			String[] topSegmentIDs = (String[])((ICustProfileReportParams)m_baboFunction).TopSegmentIDs;
			String folderpath = "";
			String filepath = "";
			String filename = "";
			try
			{
				folderpath = (String)BAPropertiesUtilities.GetDatasetProperties(DatasetUtilities.CurrentDatasetID).GetProperty("SegmentationSegmentsImagesFolder");
			}
			catch (Exception ex)
			{
				throw new BAException(string.Format("Can't find SegmentationSegmentsImagesFolder dataset property: {0}", ex.ToString()));
			}
			// Slot "segmentimage{idx}" gets "{id}.png", or "unknownSegment.png" when that is
			// missing. If neither file exists, the slot is left unset.
			for (int idx = 0; idx < topSegmentIDs.Length; idx++)
			{
				filename = topSegmentIDs[idx].ToString() + ".png";
				filepath = System.IO.Path.Combine(folderpath, filename);
				if (!File.Exists(filepath))
				{
					filename = "unknownSegment.png";
					filepath = System.IO.Path.Combine(folderpath, filename);
				}
				if (File.Exists(filepath))
				{
					// Create input Stream
					IFile streamIn = new FileStreamClass();
					streamIn.Open(filepath, esriFilePermission.esriReadOnly);
					// Set It on report
					IImageInfo2 imageInfoEach = imageInfos.GetByName("segmentimage" + idx.ToString()) as IImageInfo2;
					if (imageInfoEach != null)
						imageInfoEach.BitmapStream = streamIn as IStream;
				}
			}

			// Handle map capture to image:
			IActiveView m_screenView = null;
			ESRI.ArcGIS.Geometry.IEnvelope visibleExtent = null;
			bool bAddedToDisplay = false;
			try
			{
				// With an open map document, its active view and current extent are used.
				// Otherwise the default MXD map or a new map is used, with the customer layer
				// added and its full extent.
				object mxDocObj = Utilities.GetMxDocumentObject();
				if (mxDocObj != null)
				{
					m_screenView = Utilities.GetDocumentActiveView(mxDocObj);
					visibleExtent = m_screenView.Extent;
				}
				else
				{
					IMap map = Utilities.GetMapFromDefaultMXD();
					if (map == null)
						map = new MapClass();

					m_screenView = (IActiveView)map;
					map.AddLayer((ILayer)m_customerLayer);
					visibleExtent = (m_customerLayer.FeatureClass as IGeoDataset).Extent;
				}

				if (m_screenView != null && m_screenView.ScreenDisplay != null)
				{
					bAddedToDisplay = true;
				}
				else
				{
					bAddedToDisplay = false;
				}

				// Map images are made only when a view with a screen display was found.
				if (bAddedToDisplay)
				{
					double outputResolution = 200.0; // dpi
					double screenResolution = Win32.ScreenResolution; // dpi
					double mag = outputResolution / screenResolution;

					IImageInfo2 imageInfo = imageInfos.GetByName("generalmapimage") as IImageInfo2;
					if (imageInfo != null)
					{
						// The resample ratio is forced to 1 for the capture and restored in the
						// finally block.
						Hashtable resampleInfos = ReportFrameworkUtilities.SetResampleRatio(m_screenView, 1);
						try
						{
							ImageCreator imageCreator1 = new ImageCreator(m_screenView, outputResolution);
							string imageFile1 = System.IO.Path.Combine(m_outputFolder, "generalmapimage.bmp");
							tagRECT rect1 = new tagRECT();
							rect1.left = 0;
							rect1.top = 0;
							// Pixel size is (0.5 + size * screen dpi / 1440) * (200 / screen dpi).
							// For example, width 7200 at 96 dpi gives 480.5 * 2.083, truncated to
							// 1001.
							rect1.right = (int)((.5 + imageInfo.Width * screenResolution / 1440.0) * mag);
							rect1.bottom = (int)((.5 + imageInfo.Height * screenResolution / 1440.0) * mag);
							imageCreator1.CreateImage(imageFile1, visibleExtent, rect1);
							IFile streamIn2 = new FileStreamClass();
							streamIn2.Open(imageFile1, esriFilePermission.esriReadOnly);
							imageInfo.BitmapStream = streamIn2 as IStream;
							m_outputItems.Add(imageFile1);
						}
						finally
						{
							ReportFrameworkUtilities.SetResampleRatio(resampleInfos);
						}
					}

					// The gap feature class is drawn twice, once by market penetration and once by
					// gap. Afterwards it and its workspace are deleted, even if drawing fails.
					IFeatureClass gapFC = null;
					try
					{
						gapFC = ((IName)m_gapFcName).Open() as IFeatureClass;
						if (gapFC != null)
						{
							IImageInfo2 market_pen_map = imageInfos.GetByName("generalmapimage0") as IImageInfo2;
							DrawGapFC(m_screenView, visibleExtent, market_pen_map, gapFC, MARKET_PENETRATION_FIELD, outputResolution);
							IImageInfo2 gap_map = imageInfos.GetByName("generalmapimage1") as IImageInfo2;
							DrawGapFC(m_screenView, visibleExtent, gap_map, gapFC, GAP_FIELD, outputResolution);
						}
					}
					finally
					{
						if (gapFC != null)
						{
							IWorkspace ws = (gapFC as IDataset).Workspace;
							DBUtilities.DeleteDataset(gapFC as IDataset);
							DBUtilities.DeleteWorkspace(ws);
						}
					}
				}
			}
			finally
			{
                // The customer layer is removed only in the no-document case, because only that
                // path added it.
                if (Utilities.GetMxDocumentObject() == null && m_screenView != null)
                    m_screenView.FocusMap.DeleteLayer((ILayer)m_customerLayer);
			}


			// The rows of "CustomersRelativeToNationalAverageTable" say, for each report field,
			// which icon set to use and how many icons to show.
			IDSDataset dataset = DatasetUtilities.GetDataset(DatasetUtilities.CurrentDatasetID);
			IDSTask segmTask = dataset.Tasks.FindTaskByID("Segmentation");
			IDSTask custProfRepTask = segmTask.SubTasks.FindTaskByID("Segmentation.CustomerProfileReport");

			IDSArrayProperty tablesInfo = custProfRepTask.ArrayProperties.GetPropertyByName("TablesInformation");
			IDSComplexProperty custDemoProfTableInfo = tablesInfo.GetPropertyByName("CustomerDemographicProfile");
			IDSComplexProperty custRelToNatAverage = tablesInfo.GetPropertyByName("CustomersRelativeToNationalAverageTable");
			IDSArrayProperty custRelToTableTableDef = custRelToNatAverage.ArrayProperties.GetPropertyByName("RowsInformation");

			ICursor reportTableCursor = reportTable.Search(null, true);
			IRow firstRow = reportTableCursor.NextRow();

			// Values come from the single row written in ExecuteFunction; an empty table adds no
			// icons.
			if (firstRow != null)
			{
				for (int i = 0; i < custRelToTableTableDef.Count; i++)
				{
					IDSComplexProperty custRelToRowI = custRelToTableTableDef.GetProperty(i);
					string tableField = custRelToRowI.SimpleProperties.GetValueByName("TableField");
					string wholeCountryAverageValue = custRelToRowI.SimpleProperties.GetValueByName("WholeCountryAverageValue");
					string imageType = custRelToRowI.SimpleProperties.GetValueByName("ImageType").ToLower();
					string averageImages = custRelToRowI.SimpleProperties.GetValueByName("AverageImages").ToLower();
					string maxImages = custRelToRowI.SimpleProperties.GetValueByName("MaxImages").ToLower();

					int idx = firstRow.Fields.FindField(tableField);
					double value = Double.NaN;

					// A name that is not a column is treated as a ratio. Its Numerator and
					// Denominator fields come from the "CustomerDemographicProfile" entry, and the
					// row is skipped if any part is missing or fails.
					if (idx < 0)
					{
						// Handle Index Fields (Numerator / Denominator)
						try
						{
							IDSComplexProperty tmpComplexProp = custDemoProfTableInfo.ComplexProperties.GetPropertyByName(tableField);
							if (tmpComplexProp == null)
								continue;

							string numerator = tmpComplexProp.SimpleProperties.GetValueByName("Numerator");
							string denominator = tmpComplexProp.SimpleProperties.GetValueByName("Denominator");
							double num = GetDoubleValue(firstRow, numerator);
							if (double.IsNaN(num))
								continue;

							double den = GetDoubleValue(firstRow, denominator);
							if (double.IsNaN(den))
								continue;

							value = num / den;
						}
						catch
						{
							continue;
						}
					}
					else
					{
						value = GetDoubleValue(firstRow, idx);
					}
					if (Double.IsNaN(value))
					{
						continue;
					}

					// averageImages is the icon count that stands for the country average, and
					// maxImages caps it.
					int numberImagesBelowLineResult = int.Parse(averageImages);
					int numberImagesPossible = int.Parse(maxImages);
					int numberOfImagesRequired = numberImagesBelowLineResult;
					double wholeCountryValue = Double.Parse(wholeCountryAverageValue, CultureInfo.InvariantCulture);
					if (wholeCountryValue != 0)
					{
						// Example: value 0.3, average 0.2, averageImages 3 and maxImages 10 give
						// 4.5, which Math.Round turns into 4 (to even). Adding 1 makes 5, which is
						// below the cap of 10, so "people_cust5.bmp" is chosen. A zero average
						// keeps the count at averageImages.
						numberOfImagesRequired = (int)Math.Min(Math.Round(value / wholeCountryValue * numberImagesBelowLineResult) + 1, numberImagesPossible);
					}

					string prefix = "";
					string fileNameNoSegmId = "";

					// An unknown image type leaves the file name empty, so the File.Exists check
					// below attaches nothing.
					switch (imageType)
					{
						case "people":
							fileNameNoSegmId = "people_cust" + numberOfImagesRequired.ToString() + ".bmp";
							prefix = "people_cust";
							break;
						case "money":
							fileNameNoSegmId = "money_cust" + numberOfImagesRequired.ToString() + ".bmp";
							prefix = "money_cust";
							break;
						case "houses":
							fileNameNoSegmId = "houses_cust" + numberOfImagesRequired.ToString() + ".bmp";
							prefix = "houses_cust";
							break;
						default:
							break;
					}

					// Check that that the image exists if not continue
					string fullFilePathImage = System.IO.Path.Combine(folderpath, fileNameNoSegmId);

					if (File.Exists(fullFilePathImage))
					{
						// If it exists attach it to the report image.
						IFile streamIn = new FileStreamClass();
						streamIn.Open(fullFilePathImage, esriFilePermission.esriReadOnly);
						IImageInfo2 imageInfoEach = imageInfos.GetByName(prefix) as IImageInfo2;
						if (imageInfoEach != null) imageInfoEach.BitmapStream = streamIn as IStream;
					}
				}
			}
		}

		/// <summary>
		/// Returns NaN when the field is not found, so callers can skip the value.
		/// </summary>
		private double GetDoubleValue(IRow row, string fieldName)
		{
			IFields fields = row.Fields;
			int idx = fields.FindField(fieldName);
			if (idx < 0) return Double.NaN;
			return GetDoubleValue(row, idx);
		}
		/// <summary>
		/// Converts a field value to double by its field type. Types not listed give NaN, and
		/// strings are parsed with the current culture.
		/// </summary>
		private double GetDoubleValue(IRow row, int fIdx)
		{
			IFields fields = row.Fields;
			object value = row.get_Value(fIdx);
			switch (fields.get_Field(fIdx).Type)
			{
				case esriFieldType.esriFieldTypeInteger:
					return (int)value;
				case esriFieldType.esriFieldTypeSmallInteger:
					return (short)value;
				case esriFieldType.esriFieldTypeDouble:
					return (double)value;
				case esriFieldType.esriFieldTypeSingle:
					return (float)value;
				case esriFieldType.esriFieldTypeString:
					return Double.Parse((string)value);
				default:
					return Double.NaN;
			}
		}
		/// <summary>
		/// Renders gapFC, symbolized by tmField, into the named image file and sets the image
		/// stream on imageInfo. The temporary layer is added to the view and removed again, and the
		/// view's visible bounds are restored in the finally block. A null imageInfo means the
		/// template has no such slot, and then nothing is drawn.
		/// </summary>
		private void DrawGapFC(IActiveView view, IEnvelope env, IImageInfo2 imageInfo, IFeatureClass gapFC, string tmField, double outputResolution)
		{
            if (imageInfo == null) 
                return;

			double mag = outputResolution / Win32.ScreenResolution;

			IFeatureLayer pFLayer = new FeatureLayerClass();
			pFLayer.FeatureClass = gapFC;
			IFeatureRenderer renderer = RendererUtilities.CreateSymbolsMarketPenetration(gapFC, tmField);
			(pFLayer as IGeoFeatureLayer).Renderer = renderer;

			// The bounds are cloned before the layer is added and reapplied right after, so adding
			// the layer leaves the extent shown unchanged.
			IEnvelope savedVisibleEnvelope = (view.ScreenDisplay.DisplayTransformation.VisibleBounds as IClone).Clone() as IEnvelope;

			view.FocusMap.AddLayer(pFLayer);
			view.ScreenDisplay.DisplayTransformation.VisibleBounds = savedVisibleEnvelope;

			Hashtable resampleInfos = ReportFrameworkUtilities.SetResampleRatio(view, 1);
			try
			{
				ImageCreator imageCreator1 = new ImageCreator(view, outputResolution);
				string imageFile1 = System.IO.Path.Combine(m_outputFolder, imageInfo.FileName);
				tagRECT rect1 = new tagRECT();
				rect1.left = 0;
				rect1.top = 0;
				rect1.right = (int)((.5 + imageInfo.Width * Win32.ScreenResolution / 1440.0) * mag);
				rect1.bottom = (int)((.5 + imageInfo.Height * Win32.ScreenResolution / 1440.0) * mag);
				imageCreator1.CreateImage(imageFile1, env, rect1);
				IFile streamIn2 = new FileStreamClass();
				streamIn2.Open(imageFile1, esriFilePermission.esriReadOnly);
				imageInfo.BitmapStream = streamIn2 as IStream;
				m_outputItems.Add(imageFile1);
			}
			finally
			{
				// Cleanup runs in the finally block so the view is left as it was, even when the
				// export fails.
				ReportFrameworkUtilities.SetResampleRatio(resampleInfos);
				view.FocusMap.DeleteLayer(pFLayer);
				view.ScreenDisplay.DisplayTransformation.VisibleBounds = savedVisibleEnvelope;
			}
		}

		/// <summary>
		/// Loads the profile named by the task's DefaultBaseProfile property from the default
		/// project's segmentation profiles folder.
		/// </summary>
		private ProfileDataClass GetDefaultBaseProfile()
		{
			string profileName = m_custProfileTask.SimpleProperties.GetValueByName("DefaultBaseProfile");
			IBARepository repository = Utilities.GetRepository();
			IBAProject project = repository.GetDefaultProject();
			IBASegmentationProfilesFolder profilesFolder = project.SegmentationProfilesFolder;
			IBASegmentationProfileItem profileItem = ((IBAFolder)profilesFolder).GetItem(profileName, "") as IBASegmentationProfileItem;
			((IBAPersistentItem)profileItem).Load();
			return ((SegProfileMetadataClass)profileItem.Metadata).ProfileData;
		}

		/// <summary>
		/// Builds a target profile from the customer layer by running the
		/// segmentation-profile-by-layer tool. That tool writes to a new temporary folder, and the
		/// profile is read back from there. The active project must exist here, since its temporary
		/// folder is used.
		/// </summary>
		private ProfileDataClass CalculateTargetProfile()
		{
			// The overall range is set to 0 to 1000; this profile step reports only in the 0 to
			// 100 part.
			ProgressorUtilities.SetRange(m_trackCancel, 0, 1000);

			m_partialTC = new PartialProgressorClass();
			m_partialTC.Init(m_trackCancel);
			m_partialTC.MasterMaxRange = 100;
			m_partialTC.MasterMinRange = 0;
			m_partialTC.PhasePrefix = "Target Segmentation Profile: ";

			IBAProject csproject = Utilities.GetActiveProject();
			string tmpFolder = csproject.TemporaryFolder.CreateTemporarySubFolder();

			Type typ = ComTypeFinder.FromProgID("dalraRa.BA9Segmentation.GPCreateSegProfileByLayer");
			IGPFunction pFunction = Activator.CreateInstance(typ) as IGPFunction;

			BaseGPFunction baseFunction = pFunction as BaseGPFunction;
			BaseGPFunction.GPParametersSupport profileParamsSupport = (baseFunction as BaseGPFunction).ParamsSupport;
			IArray parameters = profileParamsSupport.Parameters;
			// Only the parameters named below are filled in; the rest keep the values the tool
			// created them with.
			for (int ii = 0; ii < parameters.Count; ii++)
			{
				IGPParameter param = parameters.get_Element(ii) as IGPParameter;
				IGPParameterEdit paramEdit = param as IGPParameterEdit;
				switch (param.Name)
				{
					case "Dataset":
						profileParamsSupport.SetFeatureLayer(param.Name, m_customerLayer);
						break;
					case "SegmentationBase":
						string defaultBase = m_custProfileTask.SimpleProperties.GetValueByName("DefaultSegmentationBase");
						profileParamsSupport.SetStringValue(param.Name, defaultBase);
						break;
					case "ProfileFolder":
						profileParamsSupport.SetStringValue(param.Name, tmpFolder);
						break;
					case "InputProfileComments":
						IGPValue newVal = new GPStringClass();
						newVal.SetAsText("Created as part of Customer Profile Report creation");
						paramEdit.Value = newVal;
						break;
				}
			}

			IGPMessages messages = new GPMessagesClass();
			// The tool runs with the partial progressor, so its progress and cancellation go
			// through m_trackCancel.
			pFunction.Execute(parameters, (ITrackCancel)m_partialTC, null, messages);

			SegProfileMetadataClass tmp = SegProfileMetadataClass.Deserialize(tmpFolder) as SegProfileMetadataClass;
			return tmp.ProfileData;
		}

		//----------------------------------------------------------------------------
		// static properties and methods

		private static string m_templateSourceFromDataset = "";

		/// <summary>
		/// Lazily cached for the whole type; an empty result is looked up again on the next read.
		/// </summary>
		public static string GetTemplateSourceFromDataset
		{
			get
			{
				if (string.IsNullOrEmpty(m_templateSourceFromDataset))
					m_templateSourceFromDataset = SSUtilities.GetTemplateSourceFromDataset(FUNCTION_NAME);
				return m_templateSourceFromDataset;
			}
		}
	}
}
