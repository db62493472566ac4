/*
 * Abstract base for geoprocessing tools that turn a segmentation layer into a map. Each filtered
 * source feature is copied with its shape, ID and name into a new feature class. A subclass fills
 * in the segment counts and a computed result field. The output is then symbolized and saved as a
 * layer file, can be copied into a report table and rendered into a report, and its analysis
 * metadata is written to the result folder. ParameterInfo declares the parameters, and Validate
 * stores the chosen folder, flags and output settings in fields. InitFunction then resolves the
 * source layer and its segment field indices, and ExecuteFunction runs the pipeline using that
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;

using dalraRa.Common;
using dalraRa.BACommon.Utilities.ProgressHelper;
using dalraRa.BACommon.Utilities;
using dalraRa.ReportingCore;
using dalraRa.ReportingRuntime;

using BACommonInterfacesLib;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Hidden from COM. Concrete subclasses supply the hooks: extra parameters, cluster validation
	/// and search clusters, the per-feature calculation, the result field and the symbology.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public abstract class BaseSegMapGPFunction : BaseSegmentationGPFunction
	{
		#region Constants

		/// <summary>
		/// These parameter names are keys into m_paramsSupport. ParameterInfo registers them, and
		/// Validate and InitFunction read values back by the same strings.
		/// </summary>
		public const string IN_SEG_BASE = "SegmentationBase";
		public const string IN_SEG_LAYER = "SegmentationLayer";
		public const string IN_ANALYSIS_TYPE = "SegmentationAnalysisType";
		public const string IN_CREATE_REPORT = "CreateReport";
		public const string IN_CREATE_FEATURECLASS = "CreateFeatureClass";
		public const string IN_RESULT_FOLDER = "SegmentationAnalysisResultFolder";
		public const string OUT_RESULT_FC = "OutputFeatureClass";
		/// <summary>
		/// Base name of the output feature class and of the map.lyr file. Before the output class
		/// is recreated, a dataset with this name in the result folder is looked up and deleted.
		/// </summary>
		public const string FC_NAME = "map";

		public const string GPNAME_CATEGORY = "Segmentation Analysis";

		public static int s_imageResolution = 300;

		#endregion // Constants

		/// <summary>
		/// Loads the localized error texts and copies the identity strings into both the base
		/// fields and the public GPNAME_* fields. The category is fixed, so every subclass is
		/// listed under the same category.
		/// </summary>
		public BaseSegMapGPFunction(string gpName, string gpDisplayName, string gpDescription,
			string metadataFile, string reportTemplateName, int helpContext)
		{
			ERR_EMPTY_PARAM = RMW.GetStr("IDS_ERR_EMPTY_PARAMETER_FAILURE", this);
			ERR_CLUSTERS_LIST = RMW.GetStr("IDS_ERR_CLUSTERS_LIST_PARAM", this);
			ERR_DURING_EXECUTION = RMW.GetStr("IDS_ERR_DURING_EXECUTION", this);
			ERR_FAIL_SAVE_LAYERFILE = RMW.GetStr("IDS_ERR_FAIL_SAVE_LAYERFILE", this);
			ERR_INVALID_ANALYSIS_TYPE = RMW.GetStr("IDS_ERR_INVALID_ANALYSIS_TYPE", this);
			ERR_INVALID_RESULT_FOLDER = RMW.GetStr("IDS_ERR_INVALID_RESULT_FOLDER", this);

			m_category = GPNAME_CATEGORY;
			m_funcFactory = dalraRa.FunctionFactory.FunctionFactoryClass.Instance;
			m_name = gpName;
			m_displayName = gpDisplayName;
			m_description = gpDescription;
			m_metadataFile = metadataFile;
			m_helpContext = helpContext;
			m_reportTemplateName = reportTemplateName;
			GPNAME_DESCRIPTION = gpDescription;
			GPNAME_NAME = gpName;
			GPNAME_DISPLAYNAME = gpDisplayName;
		}

		public string ReportTemplateName
		{
			get
			{
				return m_reportTemplateName;
			}
		}
		/// <summary>
		/// ExecuteFunction looks this name up with FindReportTemplateMetadata. If no template is
		/// found, the report stage throws BAGPException 80027.
		/// </summary>
		protected string m_reportTemplateName = "";

		protected string m_segLayerName = "";
		protected string m_segBase = "";

		/// <summary>
		/// Defaults until Validate reads the two boolean parameters. InitFunction then turns them
		/// into bits of m_analysisType.
		/// </summary>
		protected bool m_createReport = true;
		protected bool m_createFC = true;
		/// <summary>
		/// Set by Validate from the result-folder parameter. The workspace, layer file, report
		/// table, rendered image and serialized metadata are all written here.
		/// </summary>
		protected string m_resultFolder = "";
		/// <summary>
		/// The result folder joined with FC_NAME. CreateOutFC uses only its file name without
		/// extension as the output class name. Validate updates it only when the folder is
		/// non-empty.
		/// </summary>
		private string m_classFilename = "";

		/// <summary>
		/// Called inside ParameterInfo at fixed points, so a subclass's own parameters land between
		/// the base ones. The defaults add nothing.
		/// </summary>
		protected virtual void ParameterInfo_InputClustersList() { }
		protected virtual void ParameterInfo_QuadClustersList() { }

		protected readonly string GPNAME_DESCRIPTION;
		public string GPNAME_NAME;
		public string GPNAME_DISPLAYNAME;

		protected readonly string ERR_EMPTY_PARAM;
		protected readonly string ERR_CLUSTERS_LIST;
		protected readonly string ERR_DURING_EXECUTION;
		protected readonly string ERR_FAIL_SAVE_LAYERFILE;
		protected readonly string ERR_INVALID_ANALYSIS_TYPE;
		protected readonly string ERR_INVALID_RESULT_FOLDER;

		protected string m_segLayerDefault;
		protected string m_segBaseDefault;
		/// <summary>
		/// Bit set of SegUtils.AnalysisType values. InitFunction ORs in the Report and FeatureClass
		/// bits, and ExecuteFunction tests the Report bit.
		/// </summary>
		protected int m_analysisType;

		// Segmentation layer feature class
		private IFeatureClass m_segFC;
		// Segmentation fields info
		protected int[] m_segFieldIndices;
		/// <summary>
		/// Source name and ID field indices, set by CreateOutFC, with -1 meaning not found.
		/// m_segFieldIndices above holds one source index per cluster, with -1 where the layer
		/// lacks that field.
		/// </summary>
		private int m_segNameFieldIndex = -1, m_segIDFieldIndex = -1;

		// Segmentation Map layer feature class
		protected int[] m_outFieldIndices;
		/// <summary>
		/// Output index of the field built by CreateResultField. This field is both symbolized and
		/// written to the report's RESULT column.
		/// </summary>
		protected int m_outResultFieldIndex = -1;
		/// <summary>
		/// Output indices of the copied name and ID fields. They stay -1 when the source had no
		/// such field.
		/// </summary>
		private int m_outNameFieldIndex = -1, m_outIDFieldIndex = -1;
	
		/// <summary>
		/// Created in InitFunction and released in CleanUpFunction. The report stage reads its
		/// ClusterInfos to match cluster columns.
		/// </summary>
		private SegmentationTask m_segTask = null;

		#region IGPFunction2 implementation

		/// <summary>
		/// Rebuilds the whole parameter list on every get. The order is: base, subclass cluster
		/// parameters, layer, result folder, report flag, feature-class flag, subclass quad
		/// parameters, then the derived output. Any exception is shown in a dialog, and the partly
		/// built list is still returned.
		/// </summary>
		public override ESRI.ArcGIS.esriSystem.IArray ParameterInfo
		{
			get
			{
				try
				{
					m_paramsSupport.Clear();

					string[] segBases = SegUtils.GetProfileBases();
					// The first profile base becomes the default. With no bases, the default is
					// empty and the domain has no codes.
					m_segBaseDefault = (segBases.Length > 0) ? segBases[0] : "";
					IGPCodedValueDomain codedValueDomain = new GPCodedValueDomainClass();
					foreach (string segBase in segBases)
					{
						codedValueDomain.AddStringCode(segBase, segBase);
					}
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_SEG_BASE,
						RMW.GetStr("IDS_SEGMENTATION3", this),
						codedValueDomain, m_segBaseDefault));

					ParameterInfo_InputClustersList();

					// GetSegLayers sets m_segLayerDefault through ref, and that value becomes the
					// layer parameter's default.
					string[] segLayers = SegUtils.GetSegLayers(ref m_segLayerDefault);
					codedValueDomain = new GPCodedValueDomainClass();
					foreach (string layerName in segLayers)
					{
						codedValueDomain.AddStringCode(layerName, layerName);
					}
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_SEG_LAYER,
						RMW.GetStr("IDS_SEGMENTATION4", this),
						codedValueDomain, m_segLayerDefault));

					// An output folder parameter whose default path is derived from the tool's
					// display name.
					m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputParam(IN_RESULT_FOLDER,
						RMW.GetStr("IDS_OUTPUT", this),
						new DEFolderTypeClass(),
						SegUtils.GetDefaultSegmentationAnalysesPath(this.m_displayName)));

					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_CREATE_REPORT,
						RMW.GetStr("IDS_CREATE2", this),
						"CREATE_REPORT", "DONT_CREATE_REPORT", true));

					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_CREATE_FEATURECLASS,
						RMW.GetStr("IDS_CREATE_OUTPUT_FEATURE", this),
						"CREATE_OUT_FEATURECLASS", "DONT_CREATE_OUT_FEATURECLASS", true));

					ParameterInfo_QuadClustersList();

					IGPParameterEdit paramOutFC = m_paramsSupport.CreateOutputFCParam(OUT_RESULT_FC,
						RMW.GetStr("IDS_OUTPUT_FEATURE", this));
					// Derived, so the tool fills this value rather than the user.
					paramOutFC.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
					m_paramsSupport.AddParameter(paramOutFC);
				}
				catch (Exception e)
				{
					MsgUtilities.ShowErrorDlg(e);
				}

				return m_paramsSupport.Parameters;
			}
		}

		/// <summary>
		/// Runs under a wait cursor. Besides setting parameter messages, it stores the result
		/// folder, class file name, output flags and the parsed output settings in fields.
		/// InitFunction and ExecuteFunction then rely on those values from the last Validate call.
		/// Exceptions are shown in a dialog.
		/// </summary>
		public override IGPMessages Validate(ESRI.ArcGIS.esriSystem.IArray paramvalues,
			bool updateValues, IGPEnvironmentManager envMgr)
		{
			using (WaitCursor wait = new WaitCursor())
			{
				try
				{
					base.Validate(paramvalues, updateValues, envMgr);

					bool bBadParameter = false;
					// Accumulates TestStringParam's result and is passed by ref to
					// Validate_QuadClusters, so a subclass can see it and add to it.
					bBadParameter |= m_paramsSupport.TestStringParam(IN_SEG_BASE, m_segBaseDefault);
					string layerName = m_paramsSupport.GetStringValue(IN_SEG_LAYER);
					IDSDataset ds = DatasetUtilities.CurrentDataset;
					// Without a current dataset, the layer parameter is not checked here at all.
					if (ds != null)
					{
						bool layerFound = false;
						SegmentationTask segTask = null;
						// A layer name is accepted if it is a level's primary layer or one of that
						// level's compatible layer IDs. For example, levels A (compatible B, C)
						// and D accept A, B, C or D. The inner break leaves only the inner loop,
						// so layerFound is tested again to stop the outer one.
						segTask = new SegmentationTask(ds.Tasks.FindTaskByID("Segmentation"));

						SegmentationTask.SegmentationLevelInfo[] levels = segTask.GetSegmentationLevels();
						foreach (SegmentationTask.SegmentationLevelInfo level in levels)
						{
							if (level.LayerName == layerName) // primary class map found
							{
								layerFound = true;
								break;
							}
							foreach (string compLayerName in level.CompatibleLayerIDs) // compatible class map found
							{
								if (compLayerName == layerName)
								{
									layerFound = true;
									break;
								}
							}
							if (layerFound) break;
						}

						// An unmatched name is not flagged outright; it goes through
						// TestStringParam against the default instead.
						if (!layerFound) m_paramsSupport.TestStringParam(IN_SEG_LAYER, m_segLayerDefault);
						else m_paramsSupport.SetGoodParameter(IN_SEG_LAYER);
					}

					Validate_QuadClusters(ref bBadParameter);

					m_paramsSupport.TestDirectoryParam(IN_RESULT_FOLDER, SegUtils.GetDefaultSegmentationAnalysesPath(this.m_displayName), true);

					m_resultFolder = m_paramsSupport.GetStringValue(IN_RESULT_FOLDER);
					if (m_resultFolder != "")
					{
						m_classFilename = m_resultFolder + "\\" + FC_NAME;
					}

					m_createReport = m_paramsSupport.GetBoolValue(IN_CREATE_REPORT);
					m_createFC = m_paramsSupport.GetBoolValue(IN_CREATE_FEATURECLASS);
					// At least one output must be requested. With both flags off, the
					// feature-class parameter is flagged with message 80165.
					if (m_createReport == false && m_createFC == false)
					{
						m_paramsSupport.SetBadParameter(IN_CREATE_FEATURECLASS, 80165);
					}

					// Parses the derived output value into the inherited workspace type, workspace
					// path, class name and layer path fields.
					IGPValue outGPValue = m_paramsSupport.UnpackGPValue(OUT_RESULT_FC);
					GPFunctionUtilities.ParseOutputDEFeatureClass(outGPValue, m_paramsSupport.EnvManager,
						ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
				}
				catch (Exception e)
				{
					MsgUtilities.ShowErrorDlg(e);
				}
			}
			return m_paramsSupport.ParamMessages;
		}

		/// <summary>
		/// Runs only after base initialization succeeds. It returns false when the layer cannot be
		/// opened or when none of the segment fields exist in it.
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{
			bool initRes = base.InitFunction(messages);
			if (initRes == false) return initRes;

			// Only sets bits, so a flag that is off adds nothing to m_analysisType.
			if (m_createReport) m_analysisType |= (int)SegUtils.AnalysisType.Report;
			if (m_createFC) m_analysisType |= (int)SegUtils.AnalysisType.FeatureClass;

			m_segBase = m_paramsSupport.GetStringValue(IN_SEG_BASE);

			m_segLayerName = m_paramsSupport.GetStringValue(IN_SEG_LAYER);
			BACommonInterfacesLib.IDataQuery segQuery = DatasetUtilities.GetBADataQuery();
			BACommonInterfacesLib.IDSDataset segDS = DatasetUtilities.CurrentDataset;
			// A null feature class and any exception from get_FeatureClass both end up as message
			// 80188 and a false return.
			try
			{
				m_segFC = segQuery.get_FeatureClass(m_segLayerName, segDS.ID);
				if (m_segFC == null) throw new BAGPUserInfoException(80188);
			}
			catch
			{
				MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80188, messages);
				return false;
			}

			m_segTask = new SegmentationTask(segDS.Tasks.FindTaskByID("Segmentation"));
			string[] clusterCodes = m_segTask.GetClusters();
			// segFields lines up with clusterCodes by position. If every lookup returns -1, the
			// method returns false without adding a message. For example, 3 clusters with 2 fields
			// found continues, with one entry left at -1.
			string[] segFields = m_segTask.GetFieldsNames(m_segBase, clusterCodes);
			int noSegFieldsCount = 0;
			m_segFieldIndices = new int[segFields.Length];
			for (int i = 0; i < clusterCodes.Length; ++i)
			{
				m_segFieldIndices[i] = m_segFC.Fields.FindField(segFields[i]);
				if (m_segFieldIndices[i] < 0) ++noSegFieldsCount;
			}
			if (noSegFieldsCount == clusterCodes.Length) return false;

			// Lets the subclass pick its clusters once the field indices are known.
			InitFunction_GetSearchClusters(clusterCodes, m_segTask);

			return true;
		}

		protected abstract void Validate_QuadClusters(ref bool badParameter);

		protected abstract void InitFunction_GetSearchClusters(string[] clusterCodes, SegmentationTask segTask);

		/// <summary>
		/// Static, so it can be called with stored metadata as well as from ExecuteFunction. Insert
		/// is reset first, so the template embeds a map only when bInsertMap is true. In that case,
		/// the layer from MainLayerFile is rendered to image0.jpg at the template's map size and
		/// registered as a report image with no suppress condition.
		/// </summary>
		public static void CreateSegMapReport(BAInterfaces.IReportTemplateMetadata templateMetadata,
			SegAnalysisMetadata metadata, bool bInsertMap, out List<object> outputFileNames)
		{
			templateMetadata.MapInfo.Insert = false;
			if (bInsertMap)
			{
				ReportTemplateMetadata.MapInfoData mapInfo = ((ReportTemplateMetadata)templateMetadata).MapInfo;
				IFeatureLayer imgLayer = null;
				try
				{
					imgLayer = DBUtilities.OpenLayerFile(metadata.MapInfo.MainLayerFile, true) as IFeatureLayer;
				}
				catch
				{
					imgLayer = null;
				}
				string imageFileName = RenderMap(metadata.ReportMetadata.FolderPath, "image0" + ".jpg",
					mapInfo.Width, mapInfo.Height, imgLayer);
				dalraRa.Common.ReportMetadata.ImageInfo imageInfo = new dalraRa.Common.ReportMetadata.ImageInfo();
				imageInfo.FileName = imageFileName;
				imageInfo.SuppressCondition = "";
				metadata.ReportMetadata.Images.Add(imageInfo);
				templateMetadata.MapInfo.Insert = true;
			}

			ReportFrameworkUtilities.CreateSegmMapReport(metadata.ReportMetadata,
				templateMetadata, out outputFileNames);
		}


		/// <summary>
		/// Runs four progress stages in fixed order: process features, create symbols, save layer,
		/// create report. Each stage is entered with MoveNext and Start, even the report stage when
		/// no report is wanted, so the enumerator stays in step. The finally block releases every
		/// COM object still held.
		/// </summary>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			base.ExecuteFunction(messages);

			IFeatureCursor outInsFC = null; IFeatureBuffer outFeatBuff = null;
			IFeatureClass outResultFC = null; IFeatureCursor outUpdFC = null;
			IFeatureLayer outResultFL = null;
			ITable reportITable = null; ICursor reportCursor = null;
			IRowBuffer reportRowBuff = null; IFeatureCursor reportQuery = null;
			try
			{
				// The same filter drives both the progress step count and the search, so the
				// number of steps matches the number of features visited.
				IQueryFilter queryFilter = Utilities.CreateSAGeometryFilter(m_segFC, m_paramsSupport.EnvManager);
				ProgressHandler progHelper = new ProgressHandler(m_trackCancel);
				progHelper.AddIteration(RMW.GetStr("IDS_PROCESS", this), m_segFC.FeatureCount(queryFilter), 5);
				progHelper.AddSingleAction(RMW.GetStr("IDS_CREATE3", this), 0.030);
				progHelper.AddSingleAction(RMW.GetStr("IDS_SAVE_LAYER", this), 0.030);
				bool bCreateReport = ((m_analysisType & (int)SegUtils.AnalysisType.Report) != 0);
				// The report stage gets zero weight when no report is requested, so no progress is
				// reserved for it.
				progHelper.AddSingleAction(RMW.GetStr("IDS_CREATE_REPORT2", this), bCreateReport ? 0.03 : 0.0);
				progHelper.FinishInitialize();
				IEnumerator<IAction> progressEnumerator = progHelper.Actions.GetEnumerator();

				SegAnalysisMetadata metadata = new SegAnalysisMetadata();

				// Create data
				outUpdFC = m_segFC.Search(queryFilter, true);
				progressEnumerator.MoveNext();
				progressEnumerator.Current.Start();
				IFeature feature;
				while ((feature = outUpdFC.NextFeature()) != null)
				{
					// The output class is created lazily, on the first feature. Before that, a
					// dataset named FC_NAME in the result folder's personal workspace is deleted,
					// and any failure in that step is ignored.
					if (outResultFC == null)
					{
						// Try to delete dataset
						try
						{
							IWorkspace dw = DBUtilities.OpenWorkspace(this.m_resultFolder,
								DBUtilities.WorkspaceType.Personal);

							if (dw != null)
							{
								IEnumDataset enumDataset = dw.get_Datasets(esriDatasetType.esriDTAny);
								enumDataset.Reset();

								IDataset dataset = enumDataset.Next();
								while (dataset != null)
								{
									if (FC_NAME == dataset.Name)
										break;
									dataset = enumDataset.Next();
								}
								DBUtilities.DeleteDataset(dataset);
							}
						}
						catch { }
						outResultFC = CreateOutFC();
						outInsFC = outResultFC.Insert(false);
						outFeatBuff = outResultFC.CreateFeatureBuffer();
					}
					// The same buffer is reused for every feature. The source name and ID indices
					// checked below are set only by CreateOutFC, which the lazy block has already
					// run.
					outFeatBuff.Shape = feature.ShapeCopy;
					if (m_segNameFieldIndex >= 0)
					{
						outFeatBuff.set_Value(m_outNameFieldIndex, feature.get_Value(m_segNameFieldIndex));
					}
					if (m_segIDFieldIndex >= 0)
					{
						outFeatBuff.set_Value(m_outIDFieldIndex, feature.get_Value(m_segIDFieldIndex));
					}
					// The base never inserts a feature itself. The filled buffer and the insert
					// cursor are handed to ExecuteFunction_Calculate.
					ExecuteFunction_Calculate(feature, outFeatBuff, outInsFC);

					(progressEnumerator.Current as IIteration).DoStep();
				}
				progressEnumerator.Current.Finish();

				// Create symbols
				progressEnumerator.MoveNext();
				progressEnumerator.Current.Start();
				outResultFL = new FeatureLayerClass();
				outResultFL.FeatureClass = outResultFC;
				// The layer is named after the last component of the result folder path.
				outResultFL.Name = Path.GetFileName(m_resultFolder);
				string resultFieldName;
				try
				{
					// Transparency comes from the global property "Analysis Transparent". A
					// missing or unparsable value falls back to false. Any other failure while
					// symbolizing becomes BAGPException 80006.
					resultFieldName = outResultFC.Fields.get_Field(m_outResultFieldIndex).Name;
					bool transparent = false;
					try
					{
						BAInterfaces.IBA9PropertySet globalProps = BAPropertiesUtilities.GetBAGlobalProperties();
						transparent = bool.Parse((string)globalProps.GetProperty("Analysis Transparent"));
					}
					catch
					{
						transparent = false;
					}
					ExecuteFunction_CreateSymbols(outResultFL, resultFieldName, transparent);
					// The subclass's renderer is kept in the inherited m_renderer.
					m_renderer = (outResultFL as IGeoFeatureLayer).Renderer;
				}
				catch (Exception symbEx)
				{
					throw new BAGPException(80006, symbEx);
				}
				progressEnumerator.Current.Finish();
				
				// Save Layer file
				progressEnumerator.MoveNext();
				progressEnumerator.Current.Start();
				// Saved as map.lyr in the result folder, and a false return aborts with
				// BAGPException 80007. The feature-class analysis type and the layer path are
				// recorded in the metadata whatever the report choice.
				string relativeLyrName = FC_NAME + ".lyr";
				string lyrFileName = Path.Combine(m_resultFolder, relativeLyrName);
				if (DBUtilities.SaveLayerFile(outResultFL, lyrFileName) == false)
					throw new BAGPException(80007);
				metadata.AnalysisType |= SegAnalysisMetadata.SegAnalysisTypeEnum.SegAnalysisTypeFC;
				metadata.MapInfo.MainLayerFile = lyrFileName;
				progressEnumerator.Current.Finish();

				// Create report
				progressEnumerator.MoveNext();
				progressEnumerator.Current.Start();
				// The template must exist, otherwise BAGPException 80027 is thrown. A template
				// without a "table1" table skips table filling and report creation, but is still
				// marked as a report in the metadata.
				if ((m_analysisType & (int)SegUtils.AnalysisType.Report) > 0)
				{
					ReportTemplateMetadata templateMetadata = ReportFrameworkUtilities.FindReportTemplateMetadata(m_reportTemplateName);
					if (templateMetadata != null)
					{
						ReportTemplateMetadata.ReportTableInfo rti = templateMetadata.GetDataTableByProgName("table1");
						if (rti != null)
						{
							rti.CreateITable(m_resultFolder);
							reportITable = rti.ITable;
							reportCursor = reportITable.Insert(false);
							reportRowBuff = reportITable.CreateRowBuffer();

							// Layout: [0] is ID and [1] is NAME, followed by one slot per cluster
							// column matched by ClusterID, with the last slot set to RESULT. A
							// cluster column that cannot be found throws and is stored as -1, so
							// its value is skipped.
							int[] reportFieldIndices = new int[m_segFieldIndices.Length + 2];
							reportFieldIndices[0] = rti.GetFieldByProgName("ID").FieldIndex;
							reportFieldIndices[1] = rti.GetFieldByProgName("NAME").FieldIndex;
							for (int i = 0; i < m_segTask.ClusterInfos.Length; ++i)
							{
								try
								{
									reportFieldIndices[i + 2] = rti.GetFieldByProgName(m_segTask.ClusterInfos[i].ClusterID).FieldIndex;
								}
								catch
								{
									reportFieldIndices[i + 2] = -1;
								}
							}
							reportFieldIndices[reportFieldIndices.Length - 1] = rti.GetFieldByProgName("Result".ToUpper()).FieldIndex;

							// A second pass over the features just written. Each feature is
							// released once its row has been inserted.
							reportQuery = outResultFC.Search(new QueryFilterClass(), true);
							while ((feature = reportQuery.NextFeature()) != null)
							{
								if (m_outIDFieldIndex >= 0 && reportFieldIndices[0] >= 0)
								{
									reportRowBuff.set_Value(reportFieldIndices[0], feature.get_Value(m_outIDFieldIndex));
								}
								if (m_outNameFieldIndex >= 0 && reportFieldIndices[1] >= 0)
								{
									reportRowBuff.set_Value(reportFieldIndices[1], feature.get_Value(m_outNameFieldIndex));
								}
								for (int i = 0; i < m_outFieldIndices.Length; ++i)
								{
									if (reportFieldIndices[i + 2] >= 0 && m_outFieldIndices[i] >= 0)
									{
										reportRowBuff.set_Value(reportFieldIndices[i + 2], feature.get_Value(m_outFieldIndices[i]));
									}
								}
								reportRowBuff.set_Value(reportFieldIndices[reportFieldIndices.Length - 1], feature.get_Value(m_outResultFieldIndex));

								reportCursor.InsertRow(reportRowBuff);

								if (System.Runtime.InteropServices.Marshal.IsComObject(feature)) System.Runtime.InteropServices.Marshal.ReleaseComObject(feature);
							}

							// Released before the report is built. Setting each to null keeps the
							// finally block from releasing it a second time.
							if (reportQuery != null)
							{
								if (System.Runtime.InteropServices.Marshal.IsComObject(reportQuery)) System.Runtime.InteropServices.Marshal.ReleaseComObject(reportQuery);
								reportQuery = null;
							}
							if (reportRowBuff != null)
							{
								if (System.Runtime.InteropServices.Marshal.IsComObject(reportRowBuff)) System.Runtime.InteropServices.Marshal.ReleaseComObject(reportRowBuff);
								reportRowBuff = null;
							}
							if (reportCursor != null)
							{
								if (System.Runtime.InteropServices.Marshal.IsComObject(reportCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(reportCursor);
								reportCursor = null;
							}
							if (reportITable != null)
							{
								if (System.Runtime.InteropServices.Marshal.IsComObject(reportITable)) System.Runtime.InteropServices.Marshal.ReleaseComObject(reportITable);
								reportITable = null;
							}

							metadata.ReportMetadata.SetTables(templateMetadata);
							metadata.ReportMetadata.FolderPath = m_resultFolder;

							// From the wizard, the table and metadata are prepared but the report
							// is not built here. Otherwise, the created files are appended to
							// m_outputItems, which must be a List<object> for the cast to succeed.
							if (!InvokedFromWizard)
							{
								List<object> outputFileNames;
								CreateSegMapReport(templateMetadata, metadata, true, out outputFileNames);
								((List<object>)m_outputItems).AddRange(outputFileNames);
							}
						}
						metadata.AnalysisType |= SegAnalysisMetadata.SegAnalysisTypeEnum.SegAnalysisTypeReport;
					}
					else throw new BAGPException(80027);
				}
				try
				{
					// Records this tool's Name as the map type and serializes the metadata to the
					// result folder, with or without a report. Any failure becomes BAGPException
					// 80023.
					metadata.MapInfo.Type = this.Name;
					metadata.Serialize(this.m_resultFolder);
				}
				catch { throw new BAGPException(80023); }
				progressEnumerator.Current.Finish();
			}
			finally
			{

				// Runs on success and on failure. Each wrapper still held is released and nulled.
				// The collect, wait, collect sequence then finalizes any remaining
				// runtime-callable wrappers before the tool returns.
				if (outInsFC != null)
				{
					if (System.Runtime.InteropServices.Marshal.IsComObject(outInsFC)) System.Runtime.InteropServices.Marshal.ReleaseComObject(outInsFC);
					outInsFC = null;
				}
				if (outFeatBuff != null)
				{
					if (System.Runtime.InteropServices.Marshal.IsComObject(outFeatBuff)) System.Runtime.InteropServices.Marshal.ReleaseComObject(outFeatBuff);
					outFeatBuff = null;
				}
				if (outResultFC != null)
				{
					if (System.Runtime.InteropServices.Marshal.IsComObject(outResultFC)) System.Runtime.InteropServices.Marshal.ReleaseComObject(outResultFC);
					outResultFC = null;
				}
				if (outUpdFC != null)
				{
					if (System.Runtime.InteropServices.Marshal.IsComObject(outUpdFC)) System.Runtime.InteropServices.Marshal.ReleaseComObject(outUpdFC);
					outUpdFC = null;
				}
				if (outResultFL != null)
				{
					if (System.Runtime.InteropServices.Marshal.IsComObject(outResultFL)) System.Runtime.InteropServices.Marshal.ReleaseComObject(outResultFL);
					outResultFL = null;
				}
				if (reportITable != null)
				{
					if (System.Runtime.InteropServices.Marshal.IsComObject(reportITable)) System.Runtime.InteropServices.Marshal.ReleaseComObject(reportITable);
					reportITable = null;
				}
				if (reportCursor != null)
				{
					if (System.Runtime.InteropServices.Marshal.IsComObject(reportCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(reportCursor);
					reportCursor = null;
				}
				if (reportRowBuff != null)
				{
					if (System.Runtime.InteropServices.Marshal.IsComObject(reportRowBuff)) System.Runtime.InteropServices.Marshal.ReleaseComObject(reportRowBuff);
					reportRowBuff = null;
				}
				if (reportQuery != null)
				{
					if (System.Runtime.InteropServices.Marshal.IsComObject(reportQuery)) System.Runtime.InteropServices.Marshal.ReleaseComObject(reportQuery);
					reportQuery = null;
				}

				GC.Collect();
				GC.WaitForPendingFinalizers();
				GC.Collect();
			}
		}

		/// <summary>
		/// Drops the segmentation task before the base cleanup runs.
		/// </summary>
		protected override void CleanUpFunction()
		{
			m_segTask = null;
			base.CleanUpFunction();
		}

		/// <summary>
		/// Called once per filtered source feature, with the buffer already holding the shape, ID
		/// and name. It must set the segment and result values through m_outFieldIndices and
		/// m_outResultFieldIndex, and any output row exists only if this method inserts it.
		/// </summary>
		protected abstract void ExecuteFunction_Calculate(ESRI.ArcGIS.Geodatabase.IFeature feature,
			ESRI.ArcGIS.Geodatabase.IFeatureBuffer outFeatBuff,
			ESRI.ArcGIS.Geodatabase.IFeatureCursor outFeatCursor);

		/// <summary>
		/// Called once with the output layer and the result field's name. ExecuteFunction reads
		/// IGeoFeatureLayer.Renderer right afterwards, so the renderer must be set here.
		/// </summary>
		protected abstract void ExecuteFunction_CreateSymbols(ESRI.ArcGIS.Carto.IFeatureLayer outFL,
			string resultFieldName, bool isTransparent);

		#endregion // IGPFunction2 implementation

		/// <summary>
		/// Called once by CreateOutFC, and the field is appended last. If the returned name is
		/// empty, m_outResultFieldIndex keeps its earlier value.
		/// </summary>
		protected abstract ESRI.ArcGIS.Geodatabase.IFieldEdit CreateResultField(out string resultFieldName);

		/// <summary>
		/// The workspace is the result folder joined with its own last component, for example
		/// Out\Run1 becomes Out\Run1\Run1. The personal workspace type uses the folder itself.
		/// </summary>
		private ESRI.ArcGIS.Geodatabase.IFeatureClass CreateOutFC()
		{
			string folderName = Path.GetFileName(this.m_resultFolder);
			string wsName = Path.Combine(this.m_resultFolder, folderName);

			DBUtilities.WorkspaceType wsType = DBUtilities.GetCurrentWorkspaceType();
			if (wsType == DBUtilities.WorkspaceType.Personal)
				wsName = this.m_resultFolder;
			IFeatureWorkspace outWS = base.CreateWorkspace(wsName, wsType) as IFeatureWorkspace;

			IFieldsEdit outFC_fieldsEdit = new FieldsClass() as IFieldsEdit;

			// Create custom Fields with source information
			string[] outFieldNames = new string[m_segFieldIndices.Length];
			// Segment fields are recreated as integers that all share the largest precision,
			// length and scale found among the present source fields. For example, precisions 5
			// and 9 give 9 to every one of them.
			int fieldMaxPrecision = 0; int fieldMaxLength = 0; int fieldMaxScale = 0;
			int precTmp, lenTmp, scaleTmp;
			for (int i = 0; i < m_segFieldIndices.Length; ++i)
			{
				if (m_segFieldIndices[i] >= 0)
				{
					outFieldNames[i] = m_segFC.Fields.get_Field(m_segFieldIndices[i]).Name;
					precTmp = m_segFC.Fields.get_Field(m_segFieldIndices[i]).Precision;
					if (precTmp > fieldMaxPrecision) fieldMaxPrecision = precTmp;
					lenTmp = m_segFC.Fields.get_Field(m_segFieldIndices[i]).Length;
					if (lenTmp > fieldMaxLength) fieldMaxLength = lenTmp;
					scaleTmp = m_segFC.Fields.get_Field(m_segFieldIndices[i]).Scale;
					if (scaleTmp > fieldMaxScale) fieldMaxScale = scaleTmp;
				}
			}

			// Add Shape field
			string shapeFieldName = m_segFC.ShapeFieldName;
			// The shape field is cloned, so its geometry definition carries over to the output
			// class.
			int shapeFieldIndex = m_segFC.Fields.FindField(shapeFieldName);
			IClone clone = m_segFC.Fields.get_Field(shapeFieldIndex) as IClone;
			outFC_fieldsEdit.AddField(clone.Clone() as IField);

			BDSLib.IBDSReader segBDSReader = Utilities.GetBDSReader(m_segFC);

			string nameFieldName = string.Empty;
			string segIDFieldName = string.Empty;
			// Name and ID field names come first from the source's data-source info. An exception
			// leaves the name empty, which triggers the fallbacks below.
			try
			{
				nameFieldName = ((segBDSReader.MainLayer as BDSLib.IBDSTable).DataSourceInfo as BDSLib.IBDSDataSourceInfo).NameFieldName;
			}
			catch
			{
			}
			try
			{
				segIDFieldName = ((segBDSReader.MainLayer as BDSLib.IBDSTable).DataSourceInfo as BDSLib.IBDSDataSourceInfo).IDFieldName;
			}
			catch
			{
			}
			IFields segFCfields = m_segFC.Fields;
			// With no declared ID field, the code falls back to a field named ID, then to the OID
			// field. The name is then read back from the field itself.
			if (segIDFieldName == string.Empty)
			{
				m_segIDFieldIndex = segFCfields.FindField("ID");
				if (m_segIDFieldIndex < 0 && m_segFC.HasOID == true)
				{
					segIDFieldName = m_segFC.OIDFieldName;
					m_segIDFieldIndex = segFCfields.FindField(segIDFieldName);
				}
				if (m_segIDFieldIndex >= 0)
					segIDFieldName = segFCfields.get_Field(m_segIDFieldIndex).Name;
			}
			else m_segIDFieldIndex = segFCfields.FindField(segIDFieldName);
			if (nameFieldName == string.Empty)
			{
				m_segNameFieldIndex = segFCfields.FindField("NAME");
				if (m_segNameFieldIndex >= 0)
					nameFieldName = segFCfields.get_Field(m_segNameFieldIndex).Name;
			}
			else
				m_segNameFieldIndex = segFCfields.FindField(nameFieldName);

			// If the name and ID resolve to the same field, the name is dropped so that field is
			// not added twice.
			if (m_segNameFieldIndex == m_segIDFieldIndex && m_segNameFieldIndex >= 0)
			{
				m_segNameFieldIndex = -1;
				nameFieldName = string.Empty;
			}

			// Output field order: shape, ID, name, the integer segment fields, then the result
			// field.
			if (m_segIDFieldIndex >= 0)
			{
				clone = segFCfields.get_Field(m_segIDFieldIndex) as IClone;
				outFC_fieldsEdit.AddField(clone.Clone() as IField);
			}
			if (m_segNameFieldIndex >= 0)
			{
				clone = segFCfields.get_Field(m_segNameFieldIndex) as IClone;
				outFC_fieldsEdit.AddField(clone.Clone() as IField);
			}
			for (int i = 0; i < outFieldNames.Length; ++i)
			{
				if (m_segFieldIndices[i] >= 0)
				{
					IFieldEdit fieldEdit = new FieldClass();
					fieldEdit.Name = outFieldNames[i];
					fieldEdit.Type = esriFieldType.esriFieldTypeInteger;
					fieldEdit.Precision = fieldMaxPrecision;
					fieldEdit.Length = fieldMaxLength;
					fieldEdit.Scale = fieldMaxScale;
					outFC_fieldsEdit.AddField(fieldEdit as IField);
				}
			}

			string resultFieldName;
			outFC_fieldsEdit.AddField(this.CreateResultField(out resultFieldName) as IField);

			IFields outFC_fields;
			string outFCName = Path.GetFileNameWithoutExtension(m_classFilename);
			// Each output index below maps the requested name to its position in the request, then
			// to the created field name at that position in outFC_fields, then to its index in
			// resultFC.
			IFeatureClass resultFC = DBUtilities.CreateFeatureClass(outWS, outFCName,
				(IFields)outFC_fieldsEdit, out outFC_fields);
			if (resultFC == null)
				throw new BAGPException(80012);

			// Find name and ID field indices
			if (nameFieldName != string.Empty)
			{
				int index = ((IFields)outFC_fieldsEdit).FindField(nameFieldName);
				if (index >= 0)
				{
					string fName = outFC_fields.get_Field(index).Name;
					m_outNameFieldIndex = resultFC.Fields.FindField(fName);
				}
				else m_outNameFieldIndex = -1;
			}
			if (segIDFieldName != string.Empty)
			{
				int index = ((IFields)outFC_fieldsEdit).FindField(segIDFieldName);
				if (index >= 0)
				{
					string fName = outFC_fields.get_Field(index).Name;
					m_outIDFieldIndex = resultFC.Fields.FindField(fName);
				}
				else m_outIDFieldIndex = -1;
			}

			// Find fields indices
			m_outFieldIndices = new int[m_segFieldIndices.Length];
			for (int i = 0; i < outFieldNames.Length; ++i)
			{
				if (m_segFieldIndices[i] < 0) m_outFieldIndices[i] = -1;
				else
				{
					// Reached only for present segment fields, so each one was added to
					// outFC_fieldsEdit above and srcIndex is found.
					int srcIndex = ((IFields)outFC_fieldsEdit).FindField(outFieldNames[i]);
					string outName = outFC_fields.get_Field(srcIndex).Name;
					m_outFieldIndices[i] = resultFC.Fields.FindField(outName);
				}
			}

			// Find result field index
			if (resultFieldName != string.Empty)
			{
				int index = ((IFields)outFC_fieldsEdit).FindField(resultFieldName);
				string fName = outFC_fields.get_Field(index).Name;
				m_outResultFieldIndex = resultFC.Fields.FindField(fName);
			}

			return resultFC;
		}

		/// <summary>
		/// Exports the layer over its area of interest at width by height pixels into outputFolder,
		/// with fileName as the base name. It returns the created image's file name under the same
		/// empty key used for the envelope.
		/// </summary>
		private static string RenderMap(string outputFolder, string fileName,
			int width, int height, ESRI.ArcGIS.Carto.IFeatureLayer layer)
		{
			MapImageRenderer renderer = new MapImageRenderer();
			renderer.BaseFileName = fileName;
			renderer.ExportSize = new Size(width, height);
			renderer.Layer = (ILayer)layer;
			renderer.OutputFolder = outputFolder;
			renderer.AddEnvelope("", layer.AreaOfInterest);
			renderer.Run();

			return renderer.GetCreatedImage("");
		}
	} // BaseSegMapGPFunction
}
