/*
 * Geoprocessing tool that builds a segmentation penetration map. It publishes and validates its
 * parameters. It configures a COM business object with the segmentation feature class, the
 * selected clusters, an output table and an output workspace. It runs that object, symbolises the
 * resulting feature class, saves a layer file and writes analysis metadata, plus a report when one
 * is requested. Validate stores the report and feature-class flags that InitFunction reads, and
 * ExecuteFunction uses m_func, m_workspace and m_metadata set by InitFunction, so the calls must
 * come in that order.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;

using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geoprocessing;

using dalraRa.Command;
using dalraRa.Common;
using dalraRa.ReportingRuntime;
using dalraRa.FunctionFactory;
using esriBA;



namespace dalraRa.GpFunctions
{
	/// <summary>
	/// COM identity of the tool; changing the GUID or ProgID registers it as a different COM class.
	/// </summary>
	[Guid("7271E5EA-AD0B-4e19-8E71-4BA8924CA9A2")]
	[ProgId("dalraRa.BA9Segmentation.GPClusterPenetrationMap")]
	public class GPClusterPenetrationMap : BaseSegmentationGPFunction
	{
		#region Constants

		/// <summary>
		/// Serves as the tool name, the key for finding the report template source, and the map
		/// type written into the metadata.
		/// </summary>
		private const string GPNAME = "SegmentationPenetrationMap";
		/// <summary>
		/// Resolved from resources once, when the type is first initialised; it also names the
		/// default output folder.
		/// </summary>
		private static string GP_DISPLAYNAME = RMW.GetStr("IDS_SEGMENTATION_PENETRATION", typeof(GPClusterPenetrationMap));
		private static string GP_DESCRIPTION = RMW.GetStr("IDS_PENETRATIONMAP_GPDESCRIPTION", typeof(GPClusterPenetrationMap));
		private const string GP_METADATA_FILE = "SegmentationPenetrationMap_ba.xml";
		private const int GP_HELP_CONTEXT = 15050001;

		public const string IN_SEG_BASE = "SegmentationBase";
		public const string IN_SEG_LAYER = "SegmentationLayer";
		public const string IN_ANALYSIS_TYPE = "SegmentationAnalysisType";
		public const string IN_CREATE_REPORT = "CreateReport";
		public const string IN_CREATE_FEATURECLASS = "CreateFeatureClass";
		public const string IN_RESULT_FOLDER = "SegmentationAnalysisResultFolder";
		/// <summary>
		/// Derived output: the tool fills it in, the user does not enter it.
		/// </summary>
		public const string OUT_RESULT_FC = "OutputFeatureClass";
		/// <summary>
		/// Name of the output feature class; InitFunction deletes any existing dataset of this name
		/// in the result folder before each run.
		/// </summary>
		public const string FC_NAME = "map";
		public const string GPNAME_CATEGORY = "Segmentation Analysis";
		/// <summary>
		/// Key of the multi-value cluster selection parameter built in ParameterInfo and read in
		/// InitFunction.
		/// </summary>
		public const string IN_CLUSTERS_LIST = "SegmentaionClusters";

		#endregion

		#region Members

		protected readonly string GPNAME_DESCRIPTION;
		/// <summary>
		/// Localised error texts loaded in the constructor.
		/// </summary>
		protected readonly string ERR_EMPTY_PARAM;
		protected readonly string ERR_CLUSTERS_LIST;
		protected readonly string ERR_DURING_EXECUTION;
		protected readonly string ERR_INVALID_ANALYSIS_TYPE;
		protected readonly string ERR_INVALID_RESULT_FOLDER;

		protected string m_segLayerName = "";
		protected string m_segLayerDefault;
		protected string m_segBase = "";
		protected string m_segBaseDefault;
		/// <summary>
		/// Bit set of SegMetadataConst.AnalysisTypeEnum values OR-ed in InitFunction and copied
		/// into the metadata by ExecuteFunction.
		/// </summary>
		protected int m_analysisType;
		protected bool m_createReport = true;
		protected bool m_createFC = true;
		protected string m_resultFolder = "";

		/// <summary>
		/// Static cache shared by all instances and filled on first access to
		/// GetTemplateSourceFromDataset.
		/// </summary>
		private static string m_templateSourceFromDataset = "";
		private IFeatureClass m_segFC;
		/// <summary>
		/// One entry per cluster code, in GetClusters order; an entry is negative when its field is
		/// absent from the segmentation feature class.
		/// </summary>
		protected int[] m_segFieldIndices;
		private IWorkspace m_workspace;
		private SegAnalysisMetadata m_metadata;
		/// <summary>
		/// COM business object doing the computation; any previous instance is released before a
		/// new one is created.
		/// </summary>
		private BACommonInterfacesLib.IBABusinessObject m_func;

		#endregion

		#region Constructors

		public GPClusterPenetrationMap()
		{
			// Reading this property fills the static template-source cache; m_description is then
			// replaced by GP_DESCRIPTION below.
			m_description = GetTemplateSourceFromDataset;
			ERR_EMPTY_PARAM = RMW.GetStr("IDS_ERR_EMPTY_PARAMETER_FAILURE", this);
			ERR_CLUSTERS_LIST = RMW.GetStr("IDS_ERR_CLUSTERS_LIST_PARAM", this);
			ERR_DURING_EXECUTION = RMW.GetStr("IDS_ERR_DURING_EXECUTION", this);
			ERR_INVALID_ANALYSIS_TYPE = RMW.GetStr("IDS_ERR_INVALID_ANALYSIS_TYPE", this);
			ERR_INVALID_RESULT_FOLDER = RMW.GetStr("IDS_ERR_INVALID_RESULT_FOLDER", this);

			m_category = GPNAME_CATEGORY;
			m_name = GPNAME;
			m_displayName = GP_DISPLAYNAME;
			m_description = GP_DESCRIPTION;
			m_metadataFile = GP_METADATA_FILE;
			m_helpContext = GP_HELP_CONTEXT;
			m_funcFactory = FunctionFactoryClass.Instance;
		}

		#endregion

		#region Properties

		public string ReportTemplateName
		{
			get
			{
				return "PenetrationMapReport";
			}
		}

		/// <summary>
		/// Looks the value up only while the cache is empty, so an empty result is looked up again
		/// on the next access.
		/// </summary>
		public static string GetTemplateSourceFromDataset
		{
			get
			{
				if (string.IsNullOrEmpty(m_templateSourceFromDataset))
				{
					m_templateSourceFromDataset = SSUtilities.GetTemplateSourceFromDataset(GPNAME);
				}
				return m_templateSourceFromDataset;
			}
		}


		/// <summary>
		/// Rebuilds the whole parameter list on every read; the order of AddParameter calls fixes
		/// the parameter order. On an exception an error dialog is shown and whatever was added so
		/// far is returned.
		/// </summary>
		public override IArray ParameterInfo
		{
			get
			{
				try
				{
					m_paramsSupport.Clear();

					// IN_SEG_BASE
					string[] profileBases = SegUtils.GetProfileBases();
					// Defaults to the first profile base, or to an empty string when none exist.
					m_segBaseDefault = (profileBases.Length > 0) ? profileBases[0] : "";

					IGPCodedValueDomain dom = new GPCodedValueDomainClass();
					foreach (string profileBase in profileBases)
						dom.AddStringCode(profileBase, profileBase);

					m_paramsSupport.AddParameter(
						m_paramsSupport.CreateInputStringParam(
						IN_SEG_BASE, RMW.GetStr("IDS_SEGMENTATION3", this), dom, m_segBaseDefault));

					// IN_SEG_CLUSTER
					{
						dom = new GPCodedValueDomainClass();

						string[] clusters = SegUtils.GetClusters();
						dom = new GPCodedValueDomainClass();
						foreach (string cluster in clusters)
							dom.AddStringCode(cluster, cluster);

						IGPParameterEdit param = m_paramsSupport.CreateInputMultiValueParam(
							IN_CLUSTERS_LIST, RMW.GetStr("IDS_SELECTED", this),
							new GPStringTypeClass());
						param.Domain = (IGPDomain)dom;
						try
						{
							param.ControlCLSID = m_paramsSupport.CreateUID("esriGeoprocessingUI.MdListCtrl");
						}
						catch
						{
						}
						m_paramsSupport.AddParameter(param);
					}

					// IN_SEG_LAYER
					{
						string[] layers = SegUtils.GetSegLayers(ref m_segLayerDefault);
						// Any value GetSegLayers wrote through ref is replaced here by the first
						// layer name, or by an empty string.
						m_segLayerDefault = (layers.Length > 0) ? layers[0] : "";

						dom = new GPCodedValueDomainClass();
						foreach (string layer in layers)
							dom.AddStringCode(layer, layer);

						m_paramsSupport.AddParameter(
							m_paramsSupport.CreateInputStringParam(
							IN_SEG_LAYER, RMW.GetStr("IDS_SEGMENTATION4", this), dom, m_segLayerDefault));
					}

					// IN_RESULT_FOLDER
					m_paramsSupport.AddParameter(
						m_paramsSupport.CreateOutputParam(IN_RESULT_FOLDER, RMW.GetStr("IDS_OUTPUT", this),
						new DEFolderTypeClass(), SegUtils.GetDefaultSegmentationAnalysesPath(m_displayName)));

					// IN_CREATE_REPORT
					m_paramsSupport.AddParameter(
						m_paramsSupport.CreateInputBoolParam(IN_CREATE_REPORT, RMW.GetStr("IDS_CREATE2", this),
						"CREATE_REPORT", "DONT_CREATE_REPORT", true));

					// IN_CREATE_FEATURECLASS
					m_paramsSupport.AddParameter(
						m_paramsSupport.CreateInputBoolParam(IN_CREATE_FEATURECLASS, RMW.GetStr("IDS_CREATE_OUTPUT_FEATURE", this),
						"CREATE_OUT_FEATURECLASS", "DONT_CREATE_OUT_FEATURECLASS", true));

					// OUT_RESULT_FC
					{
						IGPParameterEdit paramOUT_RESULT_FC = m_paramsSupport.CreateOutputFCParam(OUT_RESULT_FC,
							RMW.GetStr("IDS_OUTPUT_FEATURE", this));
						// Marked derived so the framework treats it as a tool-produced output
						// rather than a user input.
						paramOUT_RESULT_FC.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
						m_paramsSupport.AddParameter(paramOUT_RESULT_FC);
					}
				}
				catch (Exception e)
				{
					MsgUtilities.ShowErrorDlg(e);
				}

				return m_paramsSupport.Parameters;
			}
		}

		#endregion

		#region IGPFunction Members

		/// <summary>
		/// Runs the base validation first, then checks each parameter; exceptions are shown in a
		/// dialog, and the collected parameter messages are always returned.
		/// </summary>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues,
			IGPEnvironmentManager envMgr)
		{
			using (WaitCursor cur = new WaitCursor())
			{
				try
				{
					// call overriden method
					base.Validate(paramvalues, updateValues, envMgr);

					// IN_SEG_BASE
					m_paramsSupport.TestStringParam(IN_SEG_BASE, m_segBaseDefault);

					// IN_SEG_LAYER
					{
						string segLayer = m_paramsSupport.GetStringValue(IN_SEG_LAYER);
						BACommonInterfacesLib.IDSDataset bas = DatasetUtilities.CurrentDataset;
						// Without a current dataset the layer is not checked at all.
						if (bas != null)
						{
							bool layerFound = false;
							SegmentationTask segTask = null;

							// A layer is accepted when it equals a level's layer name or any of
							// that level's compatible layer IDs; otherwise it is tested against
							// the default.
							segTask = new SegmentationTask(bas.Tasks.FindTaskByID("Segmentation"));
							SegmentationTask.SegmentationLevelInfo[] levels = segTask.GetSegmentationLevels();

							foreach (SegmentationTask.SegmentationLevelInfo level in levels)
							{
								if (level.LayerName == segLayer)
								{
									layerFound = true;
									break;
								}
								else
								{
									foreach (string compID in level.CompatibleLayerIDs)
									{
										if (compID == segLayer)
										{
											layerFound = true;
											break;
										}
									}
								}
								// The inner break only leaves the compatible-ID loop, so this
								// exits the level loop too.
								if (layerFound)
									break;
							}
							if (!layerFound)
							{
								m_paramsSupport.TestStringParam(IN_SEG_LAYER, m_segLayerDefault);
							}
							else
							{
								m_paramsSupport.SetGoodParameter(IN_SEG_LAYER);
							}
						}
					}

					// IN_RESULT_FOLDER
					m_paramsSupport.TestDirectoryParam(IN_RESULT_FOLDER, SegUtils.GetDefaultSegmentationAnalysesPath(m_displayName), true);

					// Stored for InitFunction, which turns them into analysis-type bits.
					m_createReport = m_paramsSupport.GetBoolValue(IN_CREATE_REPORT);
					m_createFC = m_paramsSupport.GetBoolValue(IN_CREATE_FEATURECLASS);

					if (!m_createReport && !m_createFC)
					{
						// the user chose not to create either a report or a
						// feature class - there is no meaning to the tool
						// execution in such a case
						m_paramsSupport.SetBadParameter(IN_CREATE_FEATURECLASS, 80192);
					}

					// OUT_RESULT_FEATURECLASS
					{
						IGPValue unkOutResultFC = m_paramsSupport.UnpackGPValue(OUT_RESULT_FC);
						// Splits the output feature class value into workspace type, workspace
						// path, class name and layer path.
						GPFunctionUtilities.ParseOutputDEFeatureClass(
							unkOutResultFC, m_paramsSupport.EnvManager, ref m_wsType,
							ref m_workspacePath, ref m_FCName, ref m_layerPath);
					}
				}
				catch (Exception e)
				{
					MsgUtilities.ShowErrorDlg(e);
				}
			}
			return m_paramsSupport.ParamMessages;
		}

		/// <summary>
		/// Prepares m_func for ExecuteFunction. Returns false when any exception escapes or when
		/// none of the cluster fields exist in the segmentation feature class.
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{
			try
			{
				m_resultFolder = m_paramsSupport.GetGPValueAsText(IN_RESULT_FOLDER);

				// make sure the output folder exists
				if (!Directory.Exists(m_resultFolder))
					Directory.CreateDirectory(m_resultFolder);

				// try to delete the map dataset within the output folder
				try
				{
					// Looks for a dataset named FC_NAME in the folder; any failure in this cleanup
					// is ignored.
					IWorkspace ws = DBUtilities.OpenWorkspace(m_resultFolder, DBUtilities.WorkspaceType.ShapefileWorkspace);
					if (ws != null)
					{
						IEnumDataset datasets = ws.get_Datasets(esriDatasetType.esriDTAny);
						datasets.Reset();
						IDataset ds = datasets.Next();
						while (ds != null)
						{
							if (FC_NAME == ds.Name)
								break;
							ds = datasets.Next();
						}
						DBUtilities.DeleteDataset(ds);
					}
				}
				catch { }

				// calculate analysis type
				if (m_createReport)
					m_analysisType |= (int)SegMetadataConst.AnalysisTypeEnum.satReportOutput;
				if (m_createFC)
					m_analysisType |= (int)SegMetadataConst.AnalysisTypeEnum.satMapOutput;

				// create the function instance
				if (m_func != null)
					if (Marshal.IsComObject(m_func)) Marshal.ReleaseComObject(m_func);
				// A fresh business object is created for every run.
				m_func = new BABusinessObjectsLib.SegmentationPenetrationMapClass();

				// call overriden method
				base.InitFunction(messages);

				// get parameters
				m_segBase = m_paramsSupport.GetStringValue(IN_SEG_BASE);
				m_segLayerName = m_paramsSupport.GetStringValue(IN_SEG_LAYER);

				// get segmentation feature class
				BACommonInterfacesLib.IDataQuery dq = DatasetUtilities.GetBADataQuery();
				BACommonInterfacesLib.IDSDataset bas = DatasetUtilities.CurrentDataset;
				try
				{
					// A failed lookup, including a null result, is caught and reported as error
					// message 80188, and initialisation continues.
					m_segFC = (IFeatureClass)dq.get_FeatureClass(m_segLayerName,
						bas.ID);
					if (m_segFC == null)
					{
						throw new BAGPUserInfoException(80188);
					}
				}
				catch
				{
					MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80188, messages);
				}

				((BACommonInterfacesLib.ISegmentationPenetrationMapParameters)m_func).SegFeatureClass = m_segFC;

				// calculate array of selectedClusters field indices according to
				// the list of clusters passed in parameter SegmentationClusters
				// (the output table will hold only chosen cluster columns)
				ArrayList targetClusters = m_paramsSupport.GetMultiValuesList(IN_CLUSTERS_LIST);
				SegmentationTask segTask = new SegmentationTask(bas.Tasks.FindTaskByID("Segmentation"));
				// The order of cluster codes returned here fixes the order of clusterFieldNames,
				// m_segFieldIndices and tabIndices.
				string[] clusterCodes = segTask.GetClusters();
				string[] targetClusterCodes = new string[targetClusters.Count];
				targetClusters.CopyTo(targetClusterCodes);

				string[] clusterFieldNames = segTask.GetFieldsNames(m_segBase, clusterCodes);
				// Example: with 3 cluster codes and all 3 fields missing, notfound is 3 and
				// initialisation stops; with one missing it goes on, leaving a negative index.
				int notfound = 0;
				m_segFieldIndices = new int[clusterCodes.Length];
				for (int i = 0; i < clusterCodes.Length; i++)
				{
					m_segFieldIndices[i] = m_segFC.Fields.FindField(clusterFieldNames[i]);
					if (m_segFieldIndices[i] < 0) notfound++;
				}

				// if we've not found all the cluster fields in the segmentation FC, then proceed
				// no further with the calculations
				if (notfound == clusterCodes.Length)
				{
					return false;
				}

				// Each selected name takes the field index of every cluster code whose cluster
				// name equals it; n counts the matches written.
				int[] selectedClusters = new int[targetClusterCodes.Length];
				int n = 0;
				for (int i = 0; i < targetClusters.Count; i++)
				{
					for (int j = 0; j < clusterCodes.Length; j++)
					{
						if ((string)targetClusters[i] == segTask.GetClusterInfo(clusterCodes[j]).ClusterName)
							selectedClusters[n++] = m_segFieldIndices[j];
					}
				}

				((BACommonInterfacesLib.ISegmentationPenetrationMapParameters)m_func).SelectedClusters = (object)selectedClusters;

				// Layout: [0] ID field, [1..k] one field per cluster code, last the RESULT field;
				// with 3 codes the length is 5 and index 4 holds RESULT.
				int[] tabIndices = new int[m_segFieldIndices.Length + 2]; // payload of SegmentationPenetrationMapParameters

				// get output table
				ReportTemplateMetadata rtm = ReportFrameworkUtilities.FindReportTemplateMetadata(GetTemplateSourceFromDataset);
				ReportTemplateMetadata.ReportTableInfo rt = rtm.GetDataTableByProgName("table1");
				// The output table is created in the result folder from the template's table1
				// definition.
				rt.CreateITable(m_resultFolder);

				tabIndices[0] = rt.GetFieldByProgName("ID").FieldIndex;
				for (int i = 0; i < clusterCodes.Length; i++)
				{
					try
					{
						tabIndices[i + 1] = rt.GetFieldByProgName(segTask.GetClusterInfo(clusterCodes[i]).ClusterID).FieldIndex;
					}
					catch
					{
						// A cluster whose field is missing from the template table is marked -1.
						tabIndices[i + 1] = -1;
					}
				}
				tabIndices[tabIndices.Length - 1] =
					rt.GetFieldByProgName("Result".ToUpper()).FieldIndex;


				// set up parameters
				((BACommonInterfacesLib.ISegmentationPenetrationMapParameters)m_func).TabIndices = tabIndices;
				((BACommonInterfacesLib.ISegmentationPenetrationMapParameters)m_func).SegBase = m_paramsSupport.GetStringValue(IN_SEG_BASE);
				((BACommonInterfacesLib.ISegmentationPenetrationMapParameters)m_func).FieldIndices = m_segFieldIndices;
				((BACommonInterfacesLib.ISegmentationPenetrationMapParameters)m_func).OutTable = rt.ITable;

				BACommonInterfacesLib.IFixedFieldNames fixedFldNames = new BABusinessObjectsLib.FixedFieldNamesClass();
				// Maps each template program name to the real field name in the created table.
				for (int i = 0; i < rt.Fields.Count; i++)
				{
					ReportTemplateMetadata.ReportTableInfo.FieldInfo fi = (ReportTemplateMetadata.ReportTableInfo.FieldInfo)rt.Fields[i];
					IField oField = rt.ITable.Fields.get_Field(fi.FieldIndex);
					fixedFldNames.AddField(fi.ProgName, oField.Name);
				}
				((BACommonInterfacesLib.ISegmentationPenetrationMapParameters)m_func).FixedFields = fixedFldNames;

				// set analysis extent
				IGeometry geometry = Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager);
				// The extent is set only when the environment supplies one.
				if (geometry != null)
				{
					((BACommonInterfacesLib.IBASelectionParameters)m_func).AnalysisExtent = geometry;
				}

				// prepare metadata
				m_metadata = new SegAnalysisMetadata();

				// calculate result workspace
				DBUtilities.WorkspaceType wsType = DBUtilities.GetCurrentWorkspaceType();

				// A shapefile or other workspace uses the folder itself; Access uses map.mdb and a
				// file geodatabase uses map.gdb inside it.
				string strWorkspacePath = m_resultFolder;
				if (wsType == DBUtilities.WorkspaceType.AccessWorkspace)
					strWorkspacePath = Path.Combine(strWorkspacePath, "map.mdb");
				if (wsType == DBUtilities.WorkspaceType.FileGDBWorkspace)
					strWorkspacePath = Path.Combine(strWorkspacePath, "map.gdb");

				m_workspace = CreateWorkspace(strWorkspacePath, wsType);
				((BACommonInterfacesLib.IOutputParameters)m_func).AnalysisWS = m_workspace;
				m_FCName = FC_NAME;
				((BACommonInterfacesLib.IOutputParameters)m_func).AnalysisFCName = m_FCName;
			}
			catch
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Runs only when a report was requested. The metadata is serialised to the result folder.
		/// The report itself is built only when the tool was not invoked from the wizard, and its
		/// outputs are appended to m_outputItems.
		/// </summary>
		private void CreateReportMetadata()
		{
			// report template metadata object
			if (m_createReport)
			{
				ReportTemplateMetadata tplMetadata = ReportFrameworkUtilities.FindReportTemplateMetadata(GetTemplateSourceFromDataset);
				m_metadata.ReportMetadata.SetTables(tplMetadata);
				m_metadata.ReportMetadata.FolderPath = m_resultFolder;
				m_metadata.Serialize(m_metadata.ReportMetadata.FolderPath);

				if (!InvokedFromWizard)
				{
					List<object> outputs;
					BaseSegMapGPFunction.CreateSegMapReport(tplMetadata, m_metadata, true, out outputs);
					m_outputItems.AddRange(outputs);
				}
			}
		}

		/// <summary>
		/// Runs the business object, opens the feature class it wrote, renders it as a layer, saves
		/// map.lyr, and completes and serialises the metadata. Exceptions 80007 and 80023 stop the
		/// run before the report step.
		/// </summary>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			// execute
			m_func.Start(m_trackCancel);

			// set up layer
			IFeatureWorkspace pFeWorkspace = m_workspace as IFeatureWorkspace;
			IFeatureClass pFeatureClass = pFeWorkspace.OpenFeatureClass(m_FCName);
			IFeatureLayer pLayer = new FeatureLayerClass();
			pLayer.FeatureClass = pFeatureClass;
			// The layer takes the name of the result folder's last path segment.
			pLayer.Name = Path.GetFileName(m_resultFolder);
			IGeoFeatureLayer pGeoFeatureLayer = pLayer as IGeoFeatureLayer;
			// apply proper renderer (based on highlight factor - light/dark overlaps,
			// make empty polys transparent)
			bool bTransparent = false;
			try
			{
				BAInterfaces.IBA9PropertySet pPropSet = BAPropertiesUtilities.GetBAGlobalProperties();
				// A missing property, or one that does not parse as a Boolean, leaves the layer
				// opaque.
				bTransparent = Boolean.Parse((string)pPropSet.GetProperty("Analysis Transparent"));
			}
			catch
			{
				bTransparent = false;
			}

			// Matching on a contained, case-insensitive prefix finds the penetration field
			// whatever its exact name; for example, a field named PENETRATIO matches.
			string sPenetrationFieldName = FindSimilarFieldName(pFeatureClass, "Penetratio");  // Can't use FLDR_PRM_Pntrn directly because it's localized.
			RendererUtilities.CreateSymbolsPenetrationMap(pGeoFeatureLayer, sPenetrationFieldName, bTransparent);
			m_renderer = ((IGeoFeatureLayer)pLayer).Renderer;

			string strLayerPath = Path.Combine(m_resultFolder, "map.lyr");
			// Failure to write the layer file aborts the run with exception 80007.
			if (!DBUtilities.SaveLayerFile(pLayer, strLayerPath))
			{
				throw new BAGPException(80007);
			}
			// complete metadata
			m_metadata.MapInfo.MainLayerFile = strLayerPath;
			// The map flag is always set, and the report and map output bits from InitFunction are
			// added to it.
			m_metadata.AnalysisType |= SegAnalysisMetadata.SegAnalysisTypeEnum.catMap;
			try
			{
				m_metadata.AnalysisType |= (SegAnalysisMetadata.SegAnalysisTypeEnum)m_analysisType;
				m_metadata.MapInfo.Type = GPNAME;
				m_metadata.Serialize(m_resultFolder);
			}
			catch
			{
				throw new BAGPException(80023);
			}

			// report
			CreateReportMetadata();
		} // ExecuteFunction

		/// <summary>
		/// Returns the original-case name of the first field whose upper-cased name contains the
		/// upper-cased base name. Example: base "Penetratio" matches "Penetration" through
		/// "PENETRATIO". It returns "" for a null class or when no field matches.
		/// </summary>
		private string FindSimilarFieldName(IFeatureClass fc, string baseFieldName)
		{
			if (fc == null)
				return "";

			IFields fields = fc.Fields;
			baseFieldName = baseFieldName.ToUpper();
			for (int ifld = 0; ifld < fields.FieldCount; ifld++)
			{
				IField field = fields.get_Field(ifld);
				string fldName = field.Name;
				string fldNameUp = fldName.ToUpper();
				if (fldNameUp.Contains(baseFieldName))
					return fldName;
			}
			return "";
		}

		#endregion
	}
}
