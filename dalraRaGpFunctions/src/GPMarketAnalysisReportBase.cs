/*
 * Builds a market analysis report from a polygon geography layer in one of three modes: gap
 * analysis, market potential, or market potential with volume. It can also build a thematic map of
 * the same rows. ParameterInfo and Validate shape the tool's parameters, InitFunction reads them
 * and, when a map is requested, opens the output feature class and an insert cursor, and
 * ExecuteFunction does the work. ExecuteFunction compares the profiles and walks each selected
 * geography feature to fill a MarketAreaRow with households, state, expected customers and derived
 * ratios. It writes those rows into the report table and the output class, then calls
 * CreateBDSLayer and CreateThematicMap. Field and layer names shared by all instances are read
 * once from the current dataset's segmentation configuration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;

using BAInterfaces;

using dalraRa.BACommon;
using dalraRa.BACommon.Utilities;
using dalraRa.Common;
using dalraRa.LinkedTableConstructors;
using dalraRa.ReportingRuntime;
//
using BDSLib;
using BACommonInterfacesLib;
using ProgressHelper = dalraRa.BACommon.Utilities.ProgressHelper;



namespace dalraRa.GpFunctions
{

	/// <summary>
	/// Abstract base shared by the three report tools. The ReportType given to the constructor
	/// decides which parameters, output fields, row calculations, report columns and summarizations
	/// are used throughout the class.
	/// </summary>
	[ComVisible(false)]
	public abstract class GPMarketAnalysisReportBase : GPProfileComparisonBase 
	{

		/// <summary>
		/// Selects the report mode. Methods across the class branch on it, and GetOutputFields,
		/// SetFieldValues and FillReportTable must add and fill the same fields for each value.
		/// </summary>
		public enum ReportType
		{
			GapAnalysisReport		 = 0,
			MarketPotentialReport    =	1,
			MarketPotentialVolumeReport    =	2
		}

		/// <summary>
		/// Assigned only in the constructor, so one instance always produces one kind of report.
		/// </summary>
		private ReportType m_repType;

		/// <summary>
		/// Last base profile location for which CheckProfiles copied the profile's Base into the
		/// SegmentationBase parameter. It stops repeated validations from overwriting a base the
		/// user picked afterwards for the same profile.
		/// </summary>
		private string m_strPreviousSelectedProfileBaseDir="";
		/// <summary>
		/// Backs SegmentationBaseAutoSelect. When false, CheckProfiles leaves the SegmentationBase
		/// parameter alone.
		/// </summary>
		private bool m_bSegmentationBaseAutoSelect = true;

		/// <summary>
		/// Passes an empty string to the base constructor. It turns on the threshold flag only for
		/// gap analysis, the one mode whose InitFunction reads penetration and index thresholds,
		/// and resolves the template path from the dataset by GPName.
		/// </summary>
		public GPMarketAnalysisReportBase(ReportType type, string GPName):
			base("") 

		{
			m_repType = type;
			m_attachStoreAttributes = false;
			m_bUseThreshold = (ReportType.GapAnalysisReport == m_repType);
			m_sourceTemplate = GetTemplateSourceFromDataset(GPName);
		}

		/// <summary>
		/// Returns the Gap Analysis report template file path from current dataset
		/// </summary>
		/// <returns>report template file path</returns>
		public static string GetTemplateSourceFromDataset(string GPName)
		{
			return SSUtilities.GetTemplateSourceFromDataset(GPName);
		}

		/// <summary>
		/// Runs once, before the first use of the class, and copies field and layer names from the
		/// current dataset's segmentation study settings into the static fields below. If there is
		/// no dataset, or the task, subtask or array property lookup yields null, it returns early
		/// and the declared defaults stay in force. The values come from whichever dataset is
		/// current at that moment; later dataset changes do not run it again.
		/// </summary>
		static GPMarketAnalysisReportBase()	
		{
			IDSDataset dataset = DatasetUtilities.CurrentDataset;
			IDSTask sTask = dataset == null ? null : dataset.Tasks.FindTaskByID("Segmentation");
			IDSTask sDsTask = sTask == null ? null : sTask.SubTasks.FindTaskByID("Segmentation.SegmentationStudy");
			IDSArrayProperty sArrayFimplementation_Segmentation = sDsTask == null ? null : sDsTask.ArrayProperties.GetPropertyByName("MarketAreaGapAnalisysReport");
			if(sArrayFimplementation_Segmentation == null)
			{
				return;
			}
			IDSComplexProperty sCplxField = sArrayFimplementation_Segmentation.GetPropertyByName("FieldNames");
			ID_FIELD    = sCplxField.SimpleProperties.GetValueByName("ID");
			NAME_FIELD  = sCplxField.SimpleProperties.GetValueByName("NAME");
			CUST_LYR_STATE_FIELD_NAME  = sCplxField.SimpleProperties.GetValueByName("CUSTLYRSTATEFNAME");
			// A missing or unreadable UseStateAbbr setting is swallowed, which leaves abbreviation
			// matching off. Only the exact text True turns it on.
			try
			{
				ATTEMPT_TO_USE_STATE_ABBR = (sCplxField.SimpleProperties.GetValueByName("UseStateAbbr")=="True");
					
			}
			catch
			{
			}
			// Abbreviation field names are read only when matching is on, so they stay empty
			// otherwise.
			if(ATTEMPT_TO_USE_STATE_ABBR)
			{
				STATE_ABBR_FIELD_IN_GL = sCplxField.SimpleProperties.GetValueByName("StateAbbrFieldInGL");
			}

			// StatesParams names the states layer used to find a geography's state by location,
			// and that layer's state name field.
			sCplxField = sArrayFimplementation_Segmentation.GetPropertyByName("StatesParams");
            STATES_LAYER_NAME_IN_DATASET = sCplxField.SimpleProperties.GetValueByName("LAYER");
            STATES_LYR_STATE_FIELD_NAME = sCplxField.SimpleProperties.GetValueByName("FIELD");
			if(ATTEMPT_TO_USE_STATE_ABBR)
			{
				STATE_ABBR_FIELD_IN_STATE = sCplxField.SimpleProperties.GetValueByName("StateAbbrField");
			}

			// Layer ID marking a geography level whose GeoName values are themselves state names.
			// ExecuteFunction compares it with the input layer's standard dataset ID.
			sCplxField = sArrayFimplementation_Segmentation.GetPropertyByName("GeoNameEqualsStateNameLayer");
            GEONAME_EQUALS_STATENAME_LAYERID = sCplxField.SimpleProperties.GetValueByName("LAYER");

		}


		/// <summary>
		/// Field indexes for the abbreviation lookup; -1 means it is not used in the current run.
		/// ExecuteFunction resets both before each run, and sets the states index back to -1 when
		/// the geography level lacks its abbreviation field.
		/// </summary>
		private int m_stateAbbrFieldIndexInGL = -1;
		private int m_stateAbbrFieldIndexInState = -1;
		/// <summary>
		/// Maps each abbreviation to its full state name, read from the states layer. It is created
		/// only when m_stateAbbrFieldIndexInState is not -1.
		/// </summary>
		private Hashtable m_stateAbbrToStateName;
		
		/// <summary>
		/// Average volume per target household for the volume report. A value of -1 means it was
		/// not computed, and VolumeIndex is set only while it is positive.
		/// </summary>
		private double m_avgTargetVol = -1;
		/// <summary>
		/// The defaults below hold unless the static constructor finds the dataset configuration.
		/// </summary>
		private static bool ATTEMPT_TO_USE_STATE_ABBR = false;
		private static string STATE_ABBR_FIELD_IN_GL = "";
		private static string STATE_ABBR_FIELD_IN_STATE = "";
		/// <summary>
		/// Path of the .bds file written by CreateBDSLayer, then opened by ExecuteFunction for the
		/// thematic map.
		/// </summary>
		private string m_bdsFilePath;
		private static string ID_FIELD = "ID";
		private static string NAME_FIELD = "NAME";
		private static string CUST_LYR_STATE_FIELD_NAME = "State_std";
		
		/// <summary>
		/// Output and report column names. ToUpper makes them upper case, so GeoID becomes GEOID.
		/// Each is used as both field name and alias, which SetFieldValues relies on when it looks
		/// fields up by alias.
		/// </summary>
		private static string ROW_ID_FIELD    = "ID";
		private static string CODE_FIELD      = "GeoID".ToUpper();
		private static string ROW_NAME_FIELD  = "GeoName".ToUpper();
		private static string STATE_FIELD     = "State".ToUpper();
		private static string TOTAL_HH_FIELD  = "TotalHHs".ToUpper();
		private static string CORE_HH_FIELD   = "CoreHHs".ToUpper();
		private static string DEV_HH_FIELD    = "DevHHs".ToUpper();
		private static string ACTUAL_FIELD    = "ActCustHHs".ToUpper();
		private static string CUSTOMER_HH_FIELD = "CustHHs".ToUpper();
		
		/// <summary>
		/// Names the expected-customers column in all three modes.
		/// </summary>
		public static string EXPECTED_FIELD        = "Expected".ToUpper();
		private static string GAP_FIELD       = "Gap".ToUpper();
		public const string PROFILE_PEN_FIELD    = "PEN";
		public const string INDEX_FIELD          = "INDEXFIELD";
		public const string EXPECTED_VOL_FIELD   = "EXPVOL";
		public const string AVERAGE_VOL_FIELD    = "AVGVOL";
		public const string VOLUME_INDEX_FIELD    = "VOLINDEX";
		
		#region Function Parameters

		/// <summary>
		/// Parameter names as registered in ParameterInfo and read back by name in InitFunction and
		/// Validate. Renaming one requires changing every lookup.
		/// </summary>
		public const string IN_CUSTOMER_LAYER    = "CustomerLayer";
		public const string USE_SELECTED    = "UseSelectedFeatures";
		public const string IN_GEOGRAPHY_LEVEL    = "InputGeographyLevel";
		public const string ALL_ZIPS             = "AllZIPs";
		
		public const string CREATE_THEMATIC_MAP = "CreateThematicMap";    
		public const string IN_THEMATIC_MAP_FIELD    = "ThematicMapField";    
		public const string IN_SEGMENTATION_BASE    = "SegmentationBase";    
		#endregion

		/// <summary>
		/// Resolves cluster and total household field names for the chosen segmentation base. It is
		/// set in InitFunction and used by ExecuteFunction and CreateTapestryFieldsIndexes.
		/// </summary>
		private dalraRa.ReportingRuntime.SegmentationBasesFieldsProvider fieldsProvider;

		/// <summary>
		/// Optional customer layer, read only in gap analysis. When it is null, no customers are
		/// tallied and every selected geography feature is kept.
		/// </summary>
		private ESRI.ArcGIS.Carto.IFeatureLayer m_custLayer;
		private bool m_useSelectedFeatures;
		/// <summary>
		/// Set from AllZIPs: keep every geography feature, not only those that touch customers.
		/// </summary>
		private bool m_useAllFeatures;
		private bool m_createThematicMap;
		private string m_thematicMapField;
		private string m_defaultThematicMapField;

		/// <summary>
		/// Layer built by CreateThematicMap and kept for AddThematicMap.
		/// </summary>
		private ESRI.ArcGIS.Carto.IFeatureLayer m_ThematicMapFL;
		private ESRI.ArcGIS.Carto.IFeatureLayer m_inGeographyLevel;
		/// <summary>
		/// The output class and its insert cursor are opened in InitFunction when a map is
		/// requested, filled during the feature loop, and flushed and released at the end of
		/// ExecuteFunction.
		/// </summary>
		private ESRI.ArcGIS.Geodatabase.IFeatureClass m_outputFeatureClass;
		private ESRI.ArcGIS.Geodatabase.IFeatureCursor m_insertOutputFCursor;
		/// <summary>
		/// State name to abbreviation, refilled by FillTableOfStates before each report table is
		/// written.
		/// </summary>
		private Hashtable m_statesUS = new Hashtable();
		private static string STATES_LYR_STATE_ABBREV = "ST_ABBREV";
		private static string GEONAME_EQUALS_STATENAME_LAYERID = "US.BDS.States";
		private static string STATES_LAYER_NAME_IN_DATASET = "US.CGSR.States";
		private static string STATES_LYR_STATE_FIELD_NAME = "NAME";
		/// <summary>
		/// Segmentation base chosen in InitFunction. It selects the template text objects and,
		/// through GetBaseTypeForSegmentationBase, the base type of the summarizations.
		/// </summary>
		private string m_strBaseName = "";

		/// <summary>
		/// Creates the set of fields of the output feature class
		/// </summary>
		/// <returns>Fields of the output feature class</returns>
		protected override IFields GetOutputFields()
		{
			// Builds the schema for the map output: OBJECTID, a polygon SHAPE, then report columns
			// that depend on the mode.
			IFields fields = new FieldsClass();
			IFieldsEdit fieldsEdit = (IFieldsEdit)fields;
			IField field = new FieldClass();
			IFieldEdit fieldEdit = (IFieldEdit)field;
			// Polygon geometry without Z or M values, with one spatial index grid of size 10.
			IGeometryDefEdit geometryDef = (IGeometryDefEdit)new GeometryDefClass();
			geometryDef.GeometryType = esriGeometryType.esriGeometryPolygon;
			geometryDef.GridCount = 1;
			geometryDef.set_GridSize(0, 10);
			geometryDef.AvgNumPoints = 2;
			geometryDef.HasM = false;
			geometryDef.HasZ = false;
			// The spatial reference comes from the extension's current dataset when the extension
			// is found; otherwise CreateDefaultSR is called with a null dataset.
			BAInterfaces.IBAExtension baExtension = Utilities.GetBAExtension(Utilities.GetApplicationObject()) as BAInterfaces.IBAExtension;
			if(baExtension != null)
			{
				geometryDef.SpatialReference = SRUtilities.CreateDefaultSR(baExtension.CurrentDataset);
			}
			else
			{
				geometryDef.SpatialReference = SRUtilities.CreateDefaultSR((IDSDataset)null);
			}

			fieldEdit.Name = "OBJECTID";
			fieldEdit.AliasName = "OBJECTID";
			fieldEdit.Type = esriFieldType.esriFieldTypeOID;
			fieldsEdit.AddField(field);

			field = new FieldClass();
			fieldEdit = (IFieldEdit)field;
			fieldEdit.Name = "SHAPE";
			fieldEdit.IsNullable = true;
			fieldEdit.Type = esriFieldType.esriFieldTypeGeometry;
			fieldEdit.GeometryDef = (IGeometryDef)geometryDef;
			fieldEdit.Required = true;
			fieldsEdit.AddField(field);

			// Column order is ID, GEOID, GEONAME, then STATE for the gap and market potential
			// reports but not for the volume report, then TOTALHHS.
			fieldsEdit.AddField(Utilities.CreateField(ROW_ID_FIELD, ROW_ID_FIELD, esriFieldType.esriFieldTypeInteger));
			fieldsEdit.AddField(Utilities.CreateField(CODE_FIELD, CODE_FIELD, esriFieldType.esriFieldTypeString));
			fieldsEdit.AddField(Utilities.CreateField(ROW_NAME_FIELD, ROW_NAME_FIELD, esriFieldType.esriFieldTypeString));
			if(ReportType.GapAnalysisReport == m_repType || ReportType.MarketPotentialReport == m_repType)
			{
				fieldsEdit.AddField(Utilities.CreateField(STATE_FIELD, STATE_FIELD, esriFieldType.esriFieldTypeString));
			}
			fieldsEdit.AddField(Utilities.CreateNumericField(TOTAL_HH_FIELD, TOTAL_HH_FIELD, esriFieldType.esriFieldTypeInteger, 15));
			// Gap analysis adds core and developmental percentages, actual customers, customer
			// penetration, expected and gap.
			if(ReportType.GapAnalysisReport == m_repType)
			{
				fieldsEdit.AddField(Utilities.CreateField(CORE_HH_FIELD, CORE_HH_FIELD, esriFieldType.esriFieldTypeDouble));
				fieldsEdit.AddField(Utilities.CreateField(DEV_HH_FIELD, DEV_HH_FIELD, esriFieldType.esriFieldTypeDouble));
				fieldsEdit.AddField(Utilities.CreateNumericField(ACTUAL_FIELD, ACTUAL_FIELD, esriFieldType.esriFieldTypeInteger, 15));
				fieldsEdit.AddField(Utilities.CreateField(CUSTOMER_HH_FIELD, CUSTOMER_HH_FIELD, esriFieldType.esriFieldTypeDouble));
				fieldsEdit.AddField(Utilities.CreateNumericField(EXPECTED_FIELD, EXPECTED_FIELD, esriFieldType.esriFieldTypeInteger, 15));
				fieldsEdit.AddField(Utilities.CreateNumericField(GAP_FIELD, GAP_FIELD, esriFieldType.esriFieldTypeInteger, 15));
			}
			// Both market potential modes add expected, penetration and index, and the volume mode
			// adds its three volume fields after them. EXPECTED is added once per mode because gap
			// analysis is excluded from this branch.
			if(ReportType.MarketPotentialReport == m_repType || ReportType.MarketPotentialVolumeReport == m_repType)
			{
				fieldsEdit.AddField(Utilities.CreateNumericField(EXPECTED_FIELD, EXPECTED_FIELD, esriFieldType.esriFieldTypeInteger, 15));
				fieldsEdit.AddField(Utilities.CreateField(PROFILE_PEN_FIELD, PROFILE_PEN_FIELD, esriFieldType.esriFieldTypeDouble));
				fieldsEdit.AddField(Utilities.CreateField(INDEX_FIELD, INDEX_FIELD, esriFieldType.esriFieldTypeDouble));
			}
			if(ReportType.MarketPotentialVolumeReport == m_repType)
			{
				fieldsEdit.AddField(Utilities.CreateField(EXPECTED_VOL_FIELD, EXPECTED_VOL_FIELD, esriFieldType.esriFieldTypeDouble));
				fieldsEdit.AddField(Utilities.CreateField(AVERAGE_VOL_FIELD, AVERAGE_VOL_FIELD, esriFieldType.esriFieldTypeDouble));
				fieldsEdit.AddField(Utilities.CreateNumericField(VOLUME_INDEX_FIELD, VOLUME_INDEX_FIELD, esriFieldType.esriFieldTypeInteger, 15));
			}
			return fieldsEdit;
		}

		/// <summary>
		/// Reads tool parameters before execution
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{
			// The base reads the shared parameters first. A false result stops here, before any
			// output class is created.
			bool res = base.InitFunction(messages);
			if(!res)
			{
				return false;
			}
			if(ReportType.GapAnalysisReport == m_repType)
			{
				// AllZIPs exists only in the gap analysis parameter list, so it is read only in
				// that mode.
				m_useAllFeatures = m_paramsSupport.GetBoolValue(ALL_ZIPS);
			}
			m_inGeographyLevel = m_paramsSupport.DecodeFeatureLayer(IN_GEOGRAPHY_LEVEL);
			// For the market potential modes, the base name is the SegmentationBase parameter. For
			// gap analysis it is the Base stored in the base profile, or the first known base when
			// that is empty.
			m_strBaseName = SegmentationBasesFieldsProvider.Bases[0];
			if(ReportType.MarketPotentialReport == m_repType || ReportType.MarketPotentialVolumeReport == m_repType)
			{
				m_strBaseName = m_paramsSupport.GetStringValue(IN_SEGMENTATION_BASE);
			}
			else
			{
				ProfileDataClass baseProfile = ProfileDataClass.DeserializeProfile(m_baseProfileDirName);
				if(baseProfile.Base != null && baseProfile.Base.Length > 0)
				{
					m_strBaseName = baseProfile.Base;
				}
			}
			// The fields provider must match the base name, because its field names are looked up
			// on the geography layer during execution.
			fieldsProvider = SegmentationBasesFieldsProvider.GetSegmentationBasesFieldsProviderByBaseName(m_strBaseName);
			if(ReportType.GapAnalysisReport == m_repType)
			{
				m_custLayer = m_paramsSupport.DecodeFeatureLayer(IN_CUSTOMER_LAYER);
				m_useSelectedFeatures = m_paramsSupport.GetBoolValue(USE_SELECTED);
				m_percentThreshold = m_paramsSupport.GetDoubleValue(IN_PENETRATION_THRESHOLD);
				m_indexThreshold = m_paramsSupport.GetDoubleValue(IN_INDEX_THRESHOLD);
			}
			m_createThematicMap = m_paramsSupport.GetBoolValue(CREATE_THEMATIC_MAP);
			if(m_createThematicMap)
			{
				m_thematicMapField = m_paramsSupport.GetStringValue(IN_THEMATIC_MAP_FIELD);
				// The output location is parsed here only if Validate has not already filled
				// m_workspacePath.
				if(string.IsNullOrEmpty(m_workspacePath))
				{
					GPFunctionUtilities.ParseOutputDEFeatureClass(m_paramsSupport.UnpackGPValue("OutputFeatureClass"), 
						m_paramsSupport.EnvManager, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
				}
				// The output class is created and its insert cursor opened before ExecuteFunction
				// runs. The cursor stays open until ExecuteFunction flushes and releases it.
				m_outputFeatureClass = this.CreateOutputFeatureClass();
				m_insertOutputFCursor = m_outputFeatureClass.Insert(false);
			}
			return res;
		}

		/// <summary>
		/// Calculates market area rows, creates the report and the optional thematic map
		/// </summary>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			base.ExecuteFunction(messages);
			IFeatureClass glFeatClass = m_inGeographyLevel.FeatureClass;
			// The subfields hold ID, NAME, one household field per cluster and the total field,
			// plus the shape when a map is drawn, so the cursor returns only the columns the loop
			// reads.
			string[] clusters = SegmentationBasesFieldsProvider.Clasters;
			ISpatialFilter glFilter = null;
			string glSubFields = ID_FIELD + "," + NAME_FIELD;
			foreach(string clusterID in clusters)
			{
				glSubFields = glSubFields + "," + fieldsProvider.GetFieldNameByID(clusterID);
			}
			glSubFields = glSubFields + "," + fieldsProvider.TotalFieldName;
			if(m_createThematicMap)
			{
				glSubFields = glSubFields + ", " + glFeatClass.ShapeFieldName;
			}
			// Features are selected against the customer layer when one is given and AllZIPs is
			// off; otherwise the geography level is passed as both inputs.
			if(m_custLayer != null && !m_useAllFeatures)
			{
				glFilter = IntersectUtility.CreateSpatialFilter(m_inGeographyLevel, m_custLayer, glSubFields);
			}
			else
			{
				glFilter = IntersectUtility.CreateSpatialFilter(m_inGeographyLevel, m_inGeographyLevel, glSubFields);
			}

			// Four progress actions are registered in order: report start, the per-feature
			// iteration sized by the filtered feature count, table generation, and the map,
			// weighted 0 when no map is made. Each later Finish, MoveNext and Start triple moves
			// to the next action, so the number and order of those triples must match.
			ProgressHelper.ProgressHandler progress = new ProgressHelper.ProgressHandler(m_trackCancel);
			progress.AddSingleAction(RMW.GetStr("IDS_GENERATE_REPORT", this), 0.05);
			progress.AddIteration(RMW.GetStr("IDS_CALCULATE", this), glFeatClass.FeatureCount(glFilter), 1);
			progress.AddSingleAction(RMW.GetStr("IDS_GENERATE_TABLE", this), 0.05);
			progress.AddSingleAction(RMW.GetStr("IDS_CREATE_THEMATIC_MAP", this), m_createThematicMap ? 0.05 : 0.0);
			progress.FinishInitialize();
			IEnumerator<ProgressHelper.IAction> actions = progress.Actions.GetEnumerator();
			actions.MoveNext();
			actions.Current.Start();

			// Template text objects are filled from the dataset configuration before the report
			// folder is created.
			ReportTemplateMetadata templateMeta = GetMetadata();
			FillTemplateMetadataTextObjects(templateMeta);
			ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_GENERATE_REPORT", this));
			templateMeta.TemplateInfo.Title = m_sourceTemplate;

			List<object> folderItems;
			string reportFileName = "Report.pdf";
			// Creates the output folder for Report.pdf and adds the items it produced to the
			// tool's outputs.
			ReportMetadata reportMeta = ReportFrameworkUtilities.CreateReportFolder(templateMeta, m_outputDirectory, reportFileName, m_reportTitle, out folderItems) as ReportMetadata;
			m_outputItems.AddRange(folderItems);

			double profIndex = -1;
			m_avgTargetVol = -1;
			// Without a customer layer, the geography class stands in as the class searched for
			// customers, and its state field is probed instead.
			IFeatureClass custFeatclass = m_custLayer != null ? m_custLayer.FeatureClass : m_inGeographyLevel.FeatureClass;
			// State comes from one of three sources. If the searched class has the state field,
			// fclass stays null and, with a customer layer, each row takes the first intersecting
			// customer's state. Otherwise, a geography layer matching the states-by-name ID uses
			// GeoName as the state. In all other cases the states layer is opened and the state is
			// found by abbreviation or by centroid.
			int _fldIdxCust = custFeatclass.FindField(CUST_LYR_STATE_FIELD_NAME);
			int _fldIdx = -1;

			IFeatureClass fclass = null;
			bool bTypeIsGeoNameEqualsStateName = false;
			m_stateAbbrFieldIndexInGL = -1;
			m_stateAbbrFieldIndexInState = -1;
		
			if(_fldIdxCust == -1)
			{
				IDataQuery dq = DatasetUtilities.GetBADataQuery();
				IDSDataset dsDataset = DatasetUtilities.CurrentDataset;
				if(dsDataset == null)
				{
					// A current dataset is needed to open the states layer.
					throw new BAGPException(80014);
				}

				IBDSReader glReader = Utilities.GetBDSReader(glFeatClass);
				// A null reader means the geography level is not the states-by-name layer.
				bTypeIsGeoNameEqualsStateName = (glReader != null && glReader.StandardLayerDatasetID == GEONAME_EQUALS_STATENAME_LAYERID);
				if(!bTypeIsGeoNameEqualsStateName)
				{
					// The states layer must exist, and its name field index is fixed for the whole
					// loop.
					fclass = dq.get_FeatureClass(STATES_LAYER_NAME_IN_DATASET, dsDataset.ID);
					if(fclass == null)
					{
						throw new BAGPException(80242, (Exception)null, STATES_LAYER_NAME_IN_DATASET);
					}
				
					_fldIdx = fclass.FindField(STATES_LYR_STATE_FIELD_NAME);
					if(ATTEMPT_TO_USE_STATE_ABBR)
					{
						m_stateAbbrFieldIndexInState = fclass.FindField(STATE_ABBR_FIELD_IN_STATE);
					}
				}
			}

			// The per-segment table whose ClusterID, Penetration, TargetNumber, BaseNumber and
			// TargetAvgVol values drive every calculation below.
			TapTable tt = CompareProfiles();
		
			TapSegmentCollection coreSegs = null;
			TapSegmentCollection devSegs = null;

			double targetProfileVolume = -1;
			if(this.m_repType == ReportType.MarketPotentialVolumeReport)
			{
				// Total target volume is read from profile.xml in the target profile folder.
				SSUtilities.GetProfileVolumeInfoSum( Path.Combine(this.m_targetProfileDirName, "profile.xml"), out targetProfileVolume);
			}

			if(ReportType.GapAnalysisReport == m_repType)
			{
				// Gap analysis splits segments into core and developmental sets. With the
				// threshold method, the table chooses them by the penetration and index
				// thresholds. Otherwise they are the clusters listed under the chosen core and
				// developmental targets of a target group file.
				string methodName = m_paramsSupport.GetStringValue(IN_SEG_METHOD);
					
				bool bUseThreshold = (methodName == SEG_METHOD_THRESHOLD);
					
				if(bUseThreshold)
				{
						
					coreSegs = tt.GetCoreSegments(m_percentThreshold, m_indexThreshold);
					devSegs = tt.GetDevSegments(m_percentThreshold, m_indexThreshold);
				}
				else
				{

					// The target group folder falls back to the predefined one when the configured
					// folder does not exist.
					string tgFolder = SegTGsUtilities.GetTargetGroupsFolderPath();
					if(!Directory.Exists(tgFolder)) tgFolder = Utilities.GetPredefinedTargetGroupsFolderName();

					string targetGroupName = Path.Combine(tgFolder, m_paramsSupport.GetStringValue(IN_TARGET_GROUP));
					string coreTargetName = m_paramsSupport.GetStringValue(IN_CORE_TARGET);
					string devTargetName = m_paramsSupport.GetStringValue(IN_DEVELOPMENTAL_TARGET);

					TargetGroupMetadataClass tmeta = TargetGroupMetadataClass.Deserialize(targetGroupName);
					TargetGroupDataClass tg = tmeta.TargetGroupData;

					// Cluster IDs are resolved from the target's cluster codes, and the matching
					// segments are copied into separate tables.
					string[] coreIDs = GetClusterIDs(tg, coreTargetName);
					TapTable coreTT = new TapTable(tt.GetSegmentsByIDs(coreIDs));
					string[] devIDs = GetClusterIDs(tg, devTargetName);
					TapTable devTT = new TapTable(tt.GetSegmentsByIDs(devIDs));
					TapTable allTT = new TapTable(tt.GetSegments());
					coreSegs = coreTT.GetSegments();
					devSegs = devTT.GetSegments();
				}

			}

			// Overall profile index is total target count over total base count across all
			// segments, times 100. For example, 2,000 target and 50,000 base households give 4. It
			// stays 0 when the base total is 0.
			if(ReportType.MarketPotentialReport == m_repType || ReportType.MarketPotentialVolumeReport == m_repType)
			{
				profIndex = 0;
					
				long numer = 0;
				long denom = 0;
				for (int i=0,count=tt.Count;i<count;i++)
				{
					TapSegment ts = tt[i];
					numer += ts.TargetNumber;
					denom += ts.BaseNumber;
				}

				if(denom != 0)
				{
					profIndex = ((double)numer / (double)denom)*100;
				}
				// Average target volume per target household. A total volume of 100,000 over 2,000
				// target households gives 50; with no target households it stays -1.
				if(this.m_repType == ReportType.MarketPotentialVolumeReport && numer != 0)
				{
					m_avgTargetVol = targetProfileVolume/numer;
				}
			}

			// Field indexes on the geography class. The total households field name comes from the
			// base's fields provider.
			int iIDField    = m_inGeographyLevel.FeatureClass.Fields.FindField(ID_FIELD);
			int iLocField   = m_inGeographyLevel.FeatureClass.Fields.FindField(NAME_FIELD);
			int iTotHHField = m_inGeographyLevel.FeatureClass.Fields.FindField(fieldsProvider.TotalFieldName);
			// The abbreviation lookup needs both fields. If the geography level lacks its
			// abbreviation field, the states index is reset so the lookup stays off and the
			// centroid search is used instead.
			if(ATTEMPT_TO_USE_STATE_ABBR & m_stateAbbrFieldIndexInState != -1)
			{
				m_stateAbbrFieldIndexInGL = m_inGeographyLevel.FeatureClass.FindField(STATE_ABBR_FIELD_IN_GL);
				if(m_stateAbbrFieldIndexInGL == -1)
				{
					m_stateAbbrFieldIndexInState = -1;
				}
			}

			int[] coreIndexes = null;
			int[] devIndexes = null;
			// Core and developmental field indexes are needed only for gap analysis.
			if(ReportType.GapAnalysisReport == m_repType)
			{
				coreIndexes = CreateTapestryFieldsIndexes(m_inGeographyLevel.FeatureClass, coreSegs);
				devIndexes = CreateTapestryFieldsIndexes(m_inGeographyLevel.FeatureClass, devSegs);
			}
			// Loads every abbreviation and state name pair from the states layer. Each
			// abbreviation must appear only once, because Hashtable.Add throws ArgumentException
			// on a duplicate key.
			if(m_stateAbbrFieldIndexInState != -1)
			{
				m_stateAbbrToStateName = new Hashtable();
				ESRI.ArcGIS.Geodatabase.IQueryFilter tmpQueryFilter = new ESRI.ArcGIS.Geodatabase.QueryFilterClass();
				if(STATES_LYR_STATE_FIELD_NAME != STATE_ABBR_FIELD_IN_GL)
				{
					tmpQueryFilter.SubFields = STATE_ABBR_FIELD_IN_STATE + "," + STATES_LYR_STATE_FIELD_NAME;
				}
				else
				{
					tmpQueryFilter.SubFields = STATE_ABBR_FIELD_IN_STATE;
				}
				// Recycling cursor: each value is copied to a string before the next feature is
				// fetched.
				IFeatureCursor custCursor = (IFeatureCursor) fclass.Search(tmpQueryFilter,true);
				IFeature custFeature = custCursor.NextFeature();
				while (custFeature != null)
				{
					string tmpStateName = custFeature.get_Value(_fldIdx).ToString();

					string tmpStateABBR = custFeature.get_Value(m_stateAbbrFieldIndexInState).ToString();
				
					m_stateAbbrToStateName.Add(tmpStateABBR, tmpStateName);
					custFeature=custCursor.NextFeature();
				}
				// Explicit release frees the COM cursor now rather than at garbage collection.
				if (System.Runtime.InteropServices.Marshal.IsComObject(custCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(custCursor);
			}

			// Maps each cluster ID to its household field index on the geography class. A missing
			// field raises BAGPException 80243 with the field name before any feature is read.
			Hashtable clusterIdToIndex = new Hashtable();
			foreach (string s in clusters)
			{
				int idx = m_inGeographyLevel.FeatureClass.Fields.FindField( fieldsProvider.GetFieldNameByID(s) );
				if(idx == -1)
				{
					throw new BAGPException(80243, (Exception)null, fieldsProvider.GetFieldNameByID(s) );
				}
				clusterIdToIndex[s] = idx;
			}



			MarketAreaRowCollection m_marketAreaTable = new MarketAreaRowCollection();

			// The abbreviation field is added to the subfields only when the loop reads it.
			if(m_stateAbbrFieldIndexInState != -1)
				glFilter.AddField(STATE_ABBR_FIELD_IN_GL);

			ESRI.ArcGIS.Geodatabase.IFeatureCursor cursor = null;
			ESRI.ArcGIS.Geodatabase.IFeature feature = null;
			int iOutFtCounter = 0;
			// The search uses a recycling cursor, so only copied values and ShapeCopy outlive the
			// next NextFeature call. The finally block releases the cursor even when the loop
			// fails.
			try
			{
				// Search
				cursor = m_inGeographyLevel.FeatureClass.Search(glFilter, true);
				// Moves progress from the start action to the per-feature iteration.
				actions.Current.Finish();
				actions.MoveNext();
				actions.Current.Start();
				// Loop through each feature
				while ((feature = cursor.NextFeature()) != null)
				{
					(actions.Current as ProgressHelper.IIteration).DoStep();
					
					MarketAreaRow row = new MarketAreaRow();
					
					// - Spatially select customers
					ISpatialFilter spFilter = null;
					// Counts customers that intersect this geography. The shape is copied and
					// projected into the customer class's spatial reference so the test is made in
					// one coordinate system.
					if(m_custLayer!= null){
						spFilter = new SpatialFilterClass();
						spFilter.SpatialRel = ESRI.ArcGIS.Geodatabase.esriSpatialRelEnum.esriSpatialRelIntersects;
						spFilter.GeometryField = custFeatclass.ShapeFieldName;
						IGeometry geometry = feature.ShapeCopy;
						geometry.Project(((IGeoDataset)custFeatclass).SpatialReference);
						spFilter.Geometry = geometry;
						
						// Requests the state field when customers supply the state; otherwise the
						// OID or shape, which is enough to count matches.
						if(fclass == null && !bTypeIsGeoNameEqualsStateName)
						{
							spFilter.SubFields = CUST_LYR_STATE_FIELD_NAME;
						}
						else if(custFeatclass.HasOID)
						{
							spFilter.SubFields = custFeatclass.OIDFieldName;
						}
						else
						{
							spFilter.SubFields = custFeatclass.ShapeFieldName;
						}
						
						ESRI.ArcGIS.Geodatabase.IFeatureCursor custCursor = null;
						try
						{
							custCursor =  custFeatclass.Search(spFilter, true);
							ESRI.ArcGIS.Geodatabase.IFeature custFeature = null;
							while ((custFeature = custCursor.NextFeature()) != null)
							{
								if(m_custLayer == null)
								{
									row.Customers = 0L;
								}
								else
								{
									row.Customers++;
								}
								// An empty State means no state has been set yet, so the first
								// matching customer decides it.
								if(row.State == "")
								{
									if(fclass == null && !bTypeIsGeoNameEqualsStateName)
									{
										row.State = (string) custFeature.get_Value(_fldIdxCust);
									}
								}
							}
						}
						finally
						{
							// Cursor, filter and projected geometry are released for every
							// feature, even when the search fails.
							if(custCursor!=null) if (System.Runtime.InteropServices.Marshal.IsComObject(custCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(custCursor);
							if(spFilter!=null) if (System.Runtime.InteropServices.Marshal.IsComObject(spFilter)) System.Runtime.InteropServices.Marshal.ReleaseComObject(spFilter);
							if(geometry != null) if (System.Runtime.InteropServices.Marshal.IsComObject(geometry)) System.Runtime.InteropServices.Marshal.ReleaseComObject(geometry);
						}
					}

					// A geography row is kept when it has customers, when there is no customer
					// layer, or when AllZIPs is on. Other rows are left out of both the report and
					// the map.
					if(row.Customers != 0 || m_custLayer == null || m_useAllFeatures)
					{
						// States layer in use: the abbreviation map is tried first, then the state
						// polygon containing the geography's centroid.
						if(fclass != null)
						{
							string tmpState = "";
							if(m_stateAbbrFieldIndexInState != -1)
							{
								string tmpStateABBR = feature.get_Value(m_stateAbbrFieldIndexInGL).ToString();
								if(m_stateAbbrToStateName.Contains(tmpStateABBR))
								{
									tmpState = m_stateAbbrToStateName[tmpStateABBR].ToString();
								}
							}

							if(tmpState == "")
							{
								// The polygon's centroid is tested against the state polygons. The
								// first state found wins, and the state stays empty when none
								// intersects.
								IArea pArea = null;
								IPoint pCenter = null;
								IGeometry shape = null;
								try
								{
									shape = feature.Shape;
									pArea = (IArea) shape; //Queryig feature's interior point
									pCenter = pArea.Centroid; 
								}
								catch(Exception ex)
								{
									throw ex;
								}
								spFilter = new SpatialFilterClass();
								spFilter.GeometryField = fclass.ShapeFieldName;
								spFilter.Geometry = pCenter;
								spFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
								spFilter.SubFields = STATES_LYR_STATE_FIELD_NAME;
								ESRI.ArcGIS.Geodatabase.IFeatureCursor custCursor = null;
								try
								{
									custCursor =  fclass.Search(spFilter, true);
									ESRI.ArcGIS.Geodatabase.IFeature custFeature = null;
									while ((custFeature = custCursor.NextFeature()) != null)
									{
										tmpState = (string) custFeature.get_Value(_fldIdx);
										break;
									}
								}
								finally
								{
									if(custCursor!=null) if (System.Runtime.InteropServices.Marshal.IsComObject(custCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(custCursor);
								}
							}
							row.State = tmpState;
						}
						else if (bTypeIsGeoNameEqualsStateName)
						{
							row.State = (string)feature.get_Value(iLocField);
						}

						// ID and NAME are cast to string, so both fields must hold text. TOTALHHS
						// is converted to long.
						row.Code = (string) feature.get_Value(iIDField);
						row.Name = (string) feature.get_Value(iLocField);
						row.TotalHHs = Convert.ToInt64(feature.get_Value(iTotHHField));
						// The core and developmental values start as sums of the household fields
						// of the chosen segments.
						if(ReportType.GapAnalysisReport == m_repType)
						{
							row.CoreHHs  = SumTapestryHHs(coreIndexes, feature);
							row.DevHHs   = SumTapestryHHs(devIndexes, feature);
						}
						try
						{
							if(ReportType.GapAnalysisReport == m_repType)
							{
								// Converts the sums to rounded percentages; for example, 120 core
								// of 480 total gives 25. This is double arithmetic, so a zero
								// total gives NaN or infinity rather than an exception.
								row.CoreHHs  = (row.CoreHHs / row.TotalHHs) * 100;
								row.DevHHs   = (row.DevHHs / row.TotalHHs) * 100;
								row.CoreHHs = System.Math.Round(row.CoreHHs);
								row.DevHHs  = System.Math.Round(row.DevHHs);
							}
						}
						catch (DivideByZeroException)
						{
							row.CoreHHs = 0;
							row.DevHHs  = 0;
						}
						// Expected customers, per segment: households in this geography times the
						// segment's penetration, capped at all households when penetration exceeds
						// 100, then rounded half up. For example, 37 households at 12.5 percent
						// gives 4.625, counted as 5.
						for(int i = 0; i < tt.Count; i++)
						{
							TapSegment ts = tt[i];
							int fldIdx = (int)clusterIdToIndex[ts.ClusterID];
							
							long hh = Convert.ToInt64(feature.get_Value(fldIdx));
							double fractHh = 0.0;
							if((ts.Penetration / 100) > 1 )
							{
								fractHh = (double)hh;
							}
							else
							{
								fractHh = (double)hh * (ts.Penetration / 100);
							}
							row.Expected += (int) (fractHh + 0.5);
							// volume
							double volume =  ((double)ts.TargetAvgVol * (int)(fractHh + 0.5));
							// Expected volume adds the segment's average target volume times the
							// rounded count; 5 households at 20 gives 100.
							row.ExpectedVol += volume;
						}
						// Penetration is rounded expected over total households times 100. Index
						// is that penetration over the profile index, times 100. For example, 30
						// expected of 600 gives 5, and a profile index of 4 gives an index of 125.
						// Index is -1 when the profile index is not positive.
						if(ReportType.MarketPotentialReport == m_repType || ReportType.MarketPotentialVolumeReport == m_repType)
						{
							double expRound = Math.Round(row.Expected);
							if(row.TotalHHs != 0)
							{
								row.ProfilePen = expRound / row.TotalHHs * 100;
							}
							else
							{
								// With no households but a nonzero expected count, the run stops
								// with a user message.
								if(expRound == 0)
								{
									row.ProfilePen = 0;
								}
								else
								{
									throw new BAUserInfoException("There are more expected customers, than a total households.");
								}
							}
							if(profIndex > 0)
							{
								row.Index = row.ProfilePen / profIndex * 100; 
							}
							else
							{
								row.Index = -1;
							}
						}
						// Average volume per expected household, and its index against the profile
						// average. An expected volume of 1,000 over 20 households gives 50; with
						// an average target volume of 40 the index is 125, truncated to a whole
						// number.
						if(ReportType.MarketPotentialVolumeReport == m_repType)
						{
							int expectedHH = (int) (row.Expected  + 0.5);
							if(expectedHH > 0)
							{
								row.AverageVol = row.ExpectedVol / expectedHH;
							}
							if(m_avgTargetVol > 0)
							{
								row.VolumeIndex = (long)(((row.AverageVol/m_avgTargetVol)*100));
							}
						}
						// Map features get a running ID that counts only kept rows.
						if(m_createThematicMap)
						{
							SetOutputFeatureClassFieldValues(row, iOutFtCounter ++, feature);
						}
						m_marketAreaTable.Add(row);
					}
							
				}
			}
			finally
			{
				// The search cursor is released even when the loop fails.
				if(cursor != null) if (System.Runtime.InteropServices.Marshal.IsComObject(cursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);
			}

			// Report table IDs start at 0 and follow row order.
			int rowId = 0;
			actions.Current.Finish();
			actions.MoveNext();
			actions.Current.Start();
			// Rows go into the template table named Rep, and the tables are closed before the
			// report is rendered.
			FillReportTable(templateMeta.GetDataTableByProgName("Rep"), m_marketAreaTable, ref rowId);
			templateMeta.CloseTables();

			List<object> reportItems;
			ReportFrameworkUtilities.CreateReport(reportMeta, templateMeta, out reportItems, ReportFormats);
			m_outputItems.AddRange(reportItems);

			// The report folder is registered with the extension when it implements
			// IBAReportsAdds.
			IBAReportsAdds reportsAdds = (IBAReportsAdds)Utilities.GetBAExtension();
			if(reportsAdds != null)
			{
				reportsAdds.AddGeneratedReports(new string[]{reportMeta.FolderPath});
			}
			actions.Current.Finish();
			actions.MoveNext();
			actions.Current.Start();
			// Flushing writes buffered inserts to the output class before CreateBDSLayer reads its
			// fields and the class is reopened through the .bds file.
			if(m_insertOutputFCursor != null)
			{
				m_insertOutputFCursor.Flush();
				if (System.Runtime.InteropServices.Marshal.IsComObject(m_insertOutputFCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(m_insertOutputFCursor);
			}
			if(m_createThematicMap)
			{
				// The profile index is passed on so the index summarization uses the same divisor
				// as the rows.
				CreateBDSLayer(profIndex);
				IFeatureClass bdsFeatureClass = DBUtilities.OpenBDSDataset(m_bdsFilePath, false) as IFeatureClass;
				CreateThematicMap(bdsFeatureClass);
			}
			actions.Current.Finish();
		}

		#region define params

		/// <summary>
		/// Gets Esri-object defining list of tool parameters
		/// </summary>
		public override IArray ParameterInfo 
		{

			get 
			{
				// Rebuilds the list from scratch on each get. The order is: customer parameters
				// for gap analysis, the geography level, AllZIPs, base class parameters except
				// ReportFormats, segmentation base, map options, output class, and ReportFormats
				// last.
				IArray gpArray = base.ParameterInfo;
				m_paramsSupport.Clear();
				if(ReportType.GapAnalysisReport == m_repType)
				{
					// The customer layer is optional, and UseSelectedFeatures depends on it.
					IGPParameterEdit custLayerParam = m_paramsSupport.CreateInputFLParam(IN_CUSTOMER_LAYER, RMW.GetStr("IDS_SEG_GP_PARAMETER_CUST_LYR",this));
					custLayerParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(custLayerParam);
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(USE_SELECTED, RMW.GetStr("IDS_SEG_GP_PARAMETER_USE_SELECTED",this), false),new string[]{IN_CUSTOMER_LAYER});
				}
				m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_GEOGRAPHY_LEVEL, RMW.GetStr("IDS_SEG_GP_PARAMETER_GEO_LEVEL_LYR",this)));
				if(ReportType.GapAnalysisReport == m_repType)
				{
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(ALL_ZIPS, RMW.GetStr("IDS_SEG_GP_PARAMETER_USE_ALL_ZIPS",this), false));
				}

				// ReportFormats is held back so it can be added after the map parameters.
				ESRI.ArcGIS.Geoprocessing.IGPParameter reportFormatsParameterInfo = null;
				if (gpArray!=null)
				{
					for(int i = 0; i < gpArray.Count; i ++)
					{
						IGPParameter param = gpArray.get_Element(i) as IGPParameter;
						if(param.Name != "ReportFormats")
						{
							m_paramsSupport.AddParameter(param);
						}
						else
						{
							reportFormatsParameterInfo = param;
						}
					}
				}

				if(ReportType.MarketPotentialReport == m_repType || ReportType.MarketPotentialVolumeReport == m_repType)
				{
					// Segmentation base choices come from the known bases, and an empty list
					// raises an exception. The first base is the default, and the parameter
					// depends on the base profile.
					IGPCodedValueDomain codedFieldsDomain = new GPCodedValueDomainClass();
					string[] bases = SegmentationBasesFieldsProvider.Bases;
					if (bases == null || bases.Length == 0) throw new BAGPException(80244);

					foreach(string a in bases)
					{
						codedFieldsDomain.AddStringCode(a, a);
					}
					IGPParameterEdit param = m_paramsSupport.CreateInputStringParam(
						IN_SEGMENTATION_BASE , 
						RMW.GetStr("IDS_SEG_GP_PARAMETER_BASES_FIELD",this),
						codedFieldsDomain,
						bases[0]);
					param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(param, new string[]{IN_BASE_PROFILE});
				}

				// Thematic map flag, with the keywords CREATE_THEMATIC and NO_THEMATIC, off by
				// default.
				IGPParameterEdit createThematicMap = 
					m_paramsSupport.CreateInputBoolParam(CREATE_THEMATIC_MAP , 
					RMW.GetStr("IDS_SEG_GP_PARAMETER_CREATE_THEMATIC_MAP",this),
					"CREATE_THEMATIC","NO_THEMATIC",false);
				m_paramsSupport.AddParameter(createThematicMap);

				// Map field choices depend on the mode. The default is GAP for gap analysis and
				// EXPECTED otherwise, and Validate passes this default to TestStringParam.
				IGPCodedValueDomain codedFieldsDomain1 = new GPCodedValueDomainClass();
				if(ReportType.GapAnalysisReport == m_repType)
				{
					codedFieldsDomain1.AddStringCode(GAP_FIELD    , "Gap");
					codedFieldsDomain1.AddStringCode(EXPECTED_FIELD    , "Expected Customers");
					codedFieldsDomain1.AddStringCode(ACTUAL_FIELD    , "Actual Customer HHs");
					codedFieldsDomain1.AddStringCode(CUSTOMER_HH_FIELD    , "Customer HH% penetration");
					codedFieldsDomain1.AddStringCode(CORE_HH_FIELD    , "%Core HHs");
					codedFieldsDomain1.AddStringCode(DEV_HH_FIELD    , "%Develop HHs");
					m_defaultThematicMapField = GAP_FIELD;
				}
				else
				{
					codedFieldsDomain1.AddStringCode(EXPECTED_FIELD    , "Expected Customers");
					codedFieldsDomain1.AddStringCode(PROFILE_PEN_FIELD    , "Percent Penetration");
					codedFieldsDomain1.AddStringCode(INDEX_FIELD    , "Index");
					if(ReportType.MarketPotentialVolumeReport == m_repType)
					{
						codedFieldsDomain1.AddStringCode(EXPECTED_VOL_FIELD    , "Expected volume");
					}
					m_defaultThematicMapField = EXPECTED_FIELD;
				}

				IGPParameterEdit thematicMapFields = m_paramsSupport.CreateInputStringParam(
					IN_THEMATIC_MAP_FIELD , 
					RMW.GetStr("IDS_SEG_GP_PARAMETER_THEMATIC_MAP_FIELD",this),
					codedFieldsDomain1,
					m_defaultThematicMapField);
				thematicMapFields.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				m_paramsSupport.AddParameter(thematicMapFields, new string[]{CREATE_THEMATIC_MAP}); 

				// Optional output class that depends on the geography level and both map
				// parameters.
				IGPParameterEdit outputFC = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", 
					RMW.GetStr("IDS_SEG_GP_PARAMETER_OUTPUTFC",this));
				outputFC.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				m_paramsSupport.AddParameter(outputFC,
					new string[] {IN_GEOGRAPHY_LEVEL,CREATE_THEMATIC_MAP, IN_THEMATIC_MAP_FIELD}  );
				if(reportFormatsParameterInfo != null)
				{
					m_paramsSupport.AddParameter(reportFormatsParameterInfo);
				}

			
				m_paramsSupport.RearrangeParameters();
				return m_paramsSupport.Parameters;
			}

		}

		/// <summary>
		/// Validates tool parameters and updates their read-only flags and default values.
		/// </summary>
		/// <param name="paramvalues">Esri object containing tool parameters</param>
		/// <param name="updateValues">Flag specifying whether to update parameter values with their default values</param>
		/// <param name="envMgr">Esri object specifying environment settings</param>
		/// <returns>The same Esri object as paramvalues</returns>
		public override IGPMessages  Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			// Everything runs under a wait cursor. Any exception is shown in an error dialog
			// instead of being thrown, and the messages collected so far are returned either way.
			using (dalraRa.Common.WaitCursor cur = new dalraRa.Common.WaitCursor())
			{
				try
				{
					base.Validate(paramvalues, updateValues, envMgr);
					bool needUpdateParameterInfo = false;

					// Customers must be points and the geography level must be polygons.
					if(ReportType.GapAnalysisReport == m_repType)
					{
						m_paramsSupport.TestGeometryType(IN_CUSTOMER_LAYER, 
							new esriGeometryType[]{esriGeometryType.esriGeometryPoint}, 
							ref needUpdateParameterInfo);

						m_paramsSupport.TestUseSelectedOnlyParameter(USE_SELECTED, updateValues, ref needUpdateParameterInfo);
					}

					m_paramsSupport.TestGeometryType(IN_GEOGRAPHY_LEVEL, 
						new esriGeometryType[]{esriGeometryType.esriGeometryPolygon}, 
						ref needUpdateParameterInfo);

					IGPValue unpackedGeographyLevel = null;
					IDETable deGeographyLevel 		= null;

					bool bProfilesMode = (ReportType.MarketPotentialReport == m_repType || ReportType.MarketPotentialVolumeReport == m_repType);

					// In the profile modes, the segmentation base is tested against the domain's
					// first value. CheckProfiles may then replace it with the base profile's Base.
					if(bProfilesMode)
					{
						needUpdateParameterInfo |= m_paramsSupport.TestStringParam(IN_SEGMENTATION_BASE , 
							((IGPCodedValueDomain)m_paramsSupport.Name2Parameter(IN_SEGMENTATION_BASE).Domain).get_Value(0).GetAsText());

						CheckProfiles();
					}
					
					// When the geography level is readable, its fields are checked for ID, NAME,
					// the total field and the cluster fields of the required base. Missing names
					// become a warning if unpacking warned, and an error otherwise. In profile
					// modes the check is skipped while the base parameter itself is bad.
					if(!m_paramsSupport.IsParameterBad(IN_GEOGRAPHY_LEVEL))
					{
						bool bWarn = false;
						unpackedGeographyLevel = m_paramsSupport.UnpackGPValue(IN_GEOGRAPHY_LEVEL, out bWarn);
						deGeographyLevel =  m_ipGPUtilities.DecodeDETable(unpackedGeographyLevel);
						if(deGeographyLevel != null)
						{
							string reqBase = SegmentationBasesFieldsProvider.Bases[0];
							string outStr = "";

							if(bProfilesMode)
							{
								reqBase = m_paramsSupport.GetStringValue(IN_SEGMENTATION_BASE);
							}

							if(!bProfilesMode || !m_paramsSupport.IsParameterBad(IN_SEGMENTATION_BASE))
							{
								outStr = CheckGLAndGetErrArg1(deGeographyLevel.Fields, reqBase);
							}
							if(outStr != "")
							{
								if(bWarn)
								{
									m_paramsSupport.SetWarningParameter(IN_GEOGRAPHY_LEVEL, 80241, outStr);
								}
								else
								{
									m_paramsSupport.SetBadParameter(IN_GEOGRAPHY_LEVEL, 80241, outStr);
								}
							}
						}
					}

					// Without a map, the field and output parameters are disabled and marked good
					// so they do not block the tool.
					bool bCreateThematicMap = m_paramsSupport.GetBoolValue(CREATE_THEMATIC_MAP);
					if(!bCreateThematicMap)
					{
						m_paramsSupport.EnableParameter(IN_THEMATIC_MAP_FIELD, false);
						m_paramsSupport.SetGoodParameter(IN_THEMATIC_MAP_FIELD);

						m_paramsSupport.EnableParameter("OutputFeatureClass", false);
						m_paramsSupport.SetGoodParameter("OutputFeatureClass");
					}
					else
					{
						needUpdateParameterInfo |= m_paramsSupport.TestStringParam(IN_THEMATIC_MAP_FIELD, m_defaultThematicMapField);
						m_paramsSupport.EnableParameter("OutputFeatureClass", true);

						// The default output name joins the report type string and the map field,
						// such as GapReport_GAP, and GetFreeClassFileName makes it unique in the
						// output directory.
						if( deGeographyLevel != null)
						{
							string fileName = "";
							string outputDir = m_paramsSupport.GetStringValue(OUTPUT_DIRECTORY_PARAM_NAME);
							string thematMap = m_paramsSupport.GetStringValue(IN_THEMATIC_MAP_FIELD);
							string thematMapName = GetRepTypeString(m_repType);
							fileName = IOUtilities.GetFreeClassFileName(outputDir, 
								string.Join("_", new string[] { thematMapName, thematMap } ));
						
							// Once both inputs are validated, only an empty catalog path is
							// filled, which keeps a path the user typed. Before that, the default
							// name is set, and on a value update the element is populated from the
							// geography level.
							if(m_paramsSupport.Name2Parameter(IN_GEOGRAPHY_LEVEL).HasBeenValidated && 
								m_paramsSupport.Name2Parameter(CREATE_THEMATIC_MAP).HasBeenValidated)
							{
								IGPValue gpv0 = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
								IDETable deGap =  m_ipGPUtilities.DecodeDETable(gpv0);
								ESRI.ArcGIS.Geodatabase.IDataElement de = deGap as ESRI.ArcGIS.Geodatabase.IDataElement;
								if(String.IsNullOrWhiteSpace(de.CatalogPath)) de.CatalogPath = fileName;
							}
							else
							{
								m_paramsSupport.SetStringValue("OutputFeatureClass", fileName);
								if(updateValues && !m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
								{
									m_paramsSupport.PopulateOutputDataElement(deGeographyLevel, "OutputFeatureClass");
								}
							}
						}

						// Parsing fills the workspace type, path, class name and layer path that
						// InitFunction and CreateBDSLayer use later.
						GPFunctionUtilities.ParseOutputDEFeatureClass(m_paramsSupport.UnpackGPValue("OutputFeatureClass"), 
							m_paramsSupport.EnvManager, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
						m_paramsSupport.TestOutputDataElementParameter("OutputFeatureClass", ref needUpdateParameterInfo);
						IGPValue fc = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
						GPFunctionUtilities.ValidateOutputFeatureClass(fc, new GPMessagesClass(), ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
					}
				}
				catch (Exception ex)
				{
					MsgUtilities.ShowErrorDlg(ex);
				}
			}
			return m_paramsSupport.ParamMessages;
		}
		/// <summary>
		/// Prefix for the default output class name; an unknown value gives an empty prefix.
		/// </summary>
		private string GetRepTypeString(ReportType type)
		{
			switch (type)
			{
				case ReportType.GapAnalysisReport:
					return "GapReport";
				case ReportType.MarketPotentialReport:
					return "MarketPotentialReport";
				case ReportType.MarketPotentialVolumeReport:
					return "MarketPotentialVolume";
				default:
					return "";
			}
		}

		/// <summary>
		/// Programmatically set the auto-select option for where to take the Base in the profile
		/// if false, disable auto-selection by selecting Base Profile
		/// if true, enable this default behavior
		/// </summary>
		public bool SegmentationBaseAutoSelect
		{
			get
			{
				return m_bSegmentationBaseAutoSelect;
			}
			set
			{
				m_bSegmentationBaseAutoSelect = value;
			}
		}
		#endregion

		/// <summary>
		/// Checks if the specified GL feature class can be used to create Segmentation report
		/// </summary>
		/// <param name="fc">GL feature class</param>
		/// <param name="segBaseName">Segmentation Base of the report</param>
		/// <returns>"" if fc is valid; otherwise - description of the error</returns>
		public static string CheckGLAndGetErrMessage(IFeatureClass fc, string segBaseName)
		{
			// A null class passes the check.
			if(fc == null) return "";
			return CheckGLAndGetErrMessage(fc.Fields, segBaseName);
		}

		/// <summary>
		/// Returns the missing required fields, or an empty string. It checks ID, NAME, the base's
		/// total field and the cluster fields, stopping at the first missing cluster field, and an
		/// empty base name means the first known base. The last character is trimmed, so a list
		/// ending 'NAME', 'C1', with its trailing comma becomes 'NAME', 'C1'.
		/// </summary>
		protected static string CheckGLAndGetErrArg1(IFields flds, string segBaseName)
		{
			if(flds == null) return "";
			if(segBaseName == null || segBaseName.Length == 0) segBaseName = SegmentationBasesFieldsProvider.Bases[0];
			string missedFlds = "";
			string missedF = ID_FIELD;
			if(flds.FindField(missedF) == -1)
			{
				missedFlds = missedFlds + "'" + missedF + "', ";
			}
			missedF = NAME_FIELD;
			if(flds.FindField(missedF) == -1)
			{
				missedFlds = missedFlds + "'" + missedF + "', ";
			}
			
			SegmentationBasesFieldsProvider fp = SegmentationBasesFieldsProvider.GetSegmentationBasesFieldsProviderByBaseName(segBaseName);

			missedF = fp.TotalFieldName;
			if(flds.FindField(missedF) == -1)
			{
				missedFlds = missedFlds + "'" + missedF + "', ";
			}
			string[] clasters = SegmentationBasesFieldsProvider.Clasters;
			foreach(string s in clasters)
			{
				if(flds.FindField(fp.GetFieldNameByID(s)) == -1)
				{
					missedFlds = missedFlds + "'" + fp.GetFieldNameByID(s) + "',";
					break;
				}
			}
			
			if(missedFlds != "")
			{
				missedFlds = missedFlds.Substring(0, missedFlds.Length - 1);
			}
			return missedFlds;
		}

		/// <summary>
		/// Checks if the specified GL feature class can be used to create Segmentation report
		/// </summary>
		/// <param name="flds">GL fields</param>
		/// <param name="segBaseName">Segmentation Base of the report</param>
		/// <returns>"" if flds is valid; otherwise - description of the error</returns>
		public static string CheckGLAndGetErrMessage(IFields flds, string segBaseName)
		{
			// Formats a nonempty list with message code 80241; returns empty when nothing is
			// missing.
			string missedFlds = CheckGLAndGetErrArg1(flds, segBaseName);
			if(missedFlds != "")
			{
				return GPFunctionUtilities.FormatMessage(80241, missedFlds, null);
			}
			return "";
		}

		/// <summary>
		/// Checks if the specified Customer layer can be used to create Segmentation report
		/// </summary>
		/// <param name="fc">Customer layer</param>
		/// <returns>"" if fc is valid; otherwise - description of the error</returns>
		public static string CheckCustsLayerAndGetErrMessage(IFeatureClass fc)
		{
			return "";
		}

		#region Some service functions
		
		/// <summary>
		/// Sets values of fields in output Feature Class buffer 
		/// </summary>
		private void SetOutputFeatureClassFieldValues(MarketAreaRow row, int iId, IFeature glf)
		{
			// Uses a fresh buffer per row, with a copy of the geography shape because the search
			// cursor recycles its feature.
			IFeatureBuffer featureBuffer = m_outputFeatureClass.CreateFeatureBuffer();
			featureBuffer.Shape = glf.ShapeCopy;
			SetFieldValues(featureBuffer, row, iId);
			m_insertOutputFCursor.InsertFeature(featureBuffer);

		}

		/// <summary>
		/// Create thematic map to display the results
		/// </summary>
		private void CreateThematicMap(IFeatureClass fc)
		{
			IFeatureLayer featureLayer = CreateOutputFeatureLayer(fc);
			// EXPECTED gets the renderer overload with an extra "0" argument, and other fields use
			// the default overload. A null renderer stops the run.
			if(m_thematicMapField == EXPECTED_FIELD)
			{
				m_renderer = RendererUtilities.CreateSymbolsMarketPenetration(fc, m_thematicMapField, "0");
			}
			else
			{
				m_renderer = RendererUtilities.CreateSymbolsMarketPenetration(fc, m_thematicMapField);
			}
			if(m_renderer == null)
			{
				throw new BAGPException(80006);
			}
			
			((IGeoFeatureLayer)featureLayer).Renderer = m_renderer;
			// The layer is named after the folder holding the layer file and saved to m_layerPath.
			// A failed save raises an exception.
			featureLayer.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));

			if(!DBUtilities.SaveLayerFile(featureLayer, m_layerPath))
			{
				throw new BAGPException(80007);
			}
			m_ThematicMapFL = featureLayer;
		}

		
		/// <summary>
		/// Puts values into fields in feature buffer
		/// </summary>
		/// <param name="featureBuffer">Feature buffer to fill</param>
		/// <param name="row">Market Area row to get the values</param>
		/// <param name="iId">Id of the row</param>
		private void SetFieldValues(ESRI.ArcGIS.Geodatabase.IFeatureBuffer featureBuffer, MarketAreaRow row, int iId)
		{
			try
			{
				// Fields are found by alias, which GetOutputFields set equal to the field name.
				featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(ROW_ID_FIELD), iId);
				featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(CODE_FIELD), row.Code);
				featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(ROW_NAME_FIELD), row.Name);
				if(ReportType.GapAnalysisReport == m_repType || ReportType.MarketPotentialReport == m_repType)
				{
					featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(STATE_FIELD), row.State);
				}
				featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(TOTAL_HH_FIELD), row.TotalHHs);
				if(ReportType.GapAnalysisReport == m_repType)
				{
					// NaN, from 0 over a zero total, is written as 0.
					featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(CORE_HH_FIELD), double.IsNaN(row.CoreHHs) ? 0 : row.CoreHHs);
					featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(DEV_HH_FIELD), double.IsNaN(row.DevHHs) ? 0 : row.DevHHs);
					featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(ACTUAL_FIELD), row.Customers);
					// Customer penetration is actual customers over total households times 100, or
					// 0 when the total is 0; for example, 12 of 480 gives 2.5.
					featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(CUSTOMER_HH_FIELD), row.TotalHHs == 0 ? 0 : (double)row.Customers / row.TotalHHs * 100);
					featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(EXPECTED_FIELD), row.Expected);
					// Gap is customers minus expected.
					featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(GAP_FIELD), row.Customers - row.Expected);
				}
				if(ReportType.MarketPotentialReport == m_repType || ReportType.MarketPotentialVolumeReport == m_repType)
				{
					featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(EXPECTED_FIELD), row.Expected);
					featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(PROFILE_PEN_FIELD), double.IsNaN(row.ProfilePen) ? 0 : row.ProfilePen);
					featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(INDEX_FIELD), double.IsNaN(row.Index) ? 0 : row.Index);
				}
				if(ReportType.MarketPotentialVolumeReport == m_repType)
				{
					featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(EXPECTED_VOL_FIELD), row.ExpectedVol);
					featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(AVERAGE_VOL_FIELD), row.AverageVol);
					featureBuffer.set_Value(featureBuffer.Fields.FindFieldByAliasName(VOLUME_INDEX_FIELD), row.VolumeIndex);
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Create feature layer from feature class
		/// </summary>
		/// <param name="outFeatureClass">Feature class to build the layer from</param>
		/// <returns>Feature layer instance</returns>
		private IFeatureLayer CreateOutputFeatureLayer(IFeatureClass outFeatureClass)
		{
			IFeatureLayer featureLayer = new FeatureLayerClass();			
			// The initial name is the layer path without its extension; CreateThematicMap renames
			// the layer later.
			featureLayer.Name = Path.Combine(Path.GetDirectoryName(m_layerPath), Path.GetFileNameWithoutExtension(m_layerPath));
			featureLayer.FeatureClass = outFeatureClass;

			return featureLayer;
		}
		
		/// <summary>
        /// Creates array of indexes for Tapestry clusters
		/// </summary>
		private int[] CreateTapestryFieldsIndexes(IFeatureClass f, TapSegmentCollection segments)
		{
			// One field index per segment, in segment order. FindField gives -1 for a field that
			// is not present.
			int[] res = new int[segments.Count];
			for(int i = 0; i < segments.Count; i++)
			{
				res[i] = f.Fields.FindField(fieldsProvider.GetFieldNameByID(segments[i].ClusterID)); 
			}
			return res;
		}

		/// <summary>
		/// Sums number of households for all passed in indexes
		/// </summary>
		/// <param name="fldIndexes">Indexes to sum up</param>
		/// <param name="f">Feature to get the values</param>
		/// <returns>Sum of households</returns>
		private long SumTapestryHHs(int[] fldIndexes, IFeature f)
		{
			// Adds the value at each index. Convert.ToInt64 throws on DBNull, so the household
			// fields must hold values.
			long res = 0;
			for(int i = 0; i < fldIndexes.Length; i++)
			{
				object val = f.get_Value(fldIndexes[i]);
				res += Convert.ToInt64(val);
			}

			return res;
		}

		/// <summary>
		/// Loads state name to abbreviation pairs from the states-by-name layer into m_statesUS.
		/// Any failure is swallowed, leaving the map empty or partly filled; this includes a
		/// missing dataset or layer, or a duplicate name for Hashtable.Add. FillReportTable then
		/// writes unmatched names unchanged.
		/// </summary>
		private void FillTableOfStates()
		{
			try
			{
				IDataQuery dq = DatasetUtilities.GetBADataQuery();
				IDSDataset dsDataset = DatasetUtilities.CurrentDataset;
				if(dsDataset == null)
				{
					throw new BAGPException(80014);
				}
				IFeatureClass fclass = dq.get_FeatureClass(GEONAME_EQUALS_STATENAME_LAYERID, dsDataset.ID);
				if(fclass == null)
				{
					throw new BAGPException(80242, (Exception)null, GEONAME_EQUALS_STATENAME_LAYERID);
				}
				int _fldLName = fclass.FindField(STATES_LYR_STATE_FIELD_NAME);
				int _fldIdx = fclass.FindField(STATES_LYR_STATE_ABBREV);
				ISpatialFilter _fltr = new SpatialFilterClass();
				_fltr.GeometryField = fclass.ShapeFieldName;
				_fltr.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
				_fltr.SubFields = STATES_LYR_STATE_FIELD_NAME+","+STATES_LYR_STATE_ABBREV;
				IFeatureCursor _cur = null;
				try
				{
					_cur = fclass.Search(_fltr, true);
					IFeature _f = null;
					string st_name = "";
					string st_abrev = "";
					m_statesUS.Clear();
					while( (_f = _cur.NextFeature()) != null)
					{
						st_name = (string)_f.get_Value(_fldLName);
						st_abrev = (string)_f.get_Value(_fldIdx);
						m_statesUS.Add(st_name, st_abrev);
					}
				}
				catch
				{
				}
				finally
				{
					if(_cur != null)
						if (System.Runtime.InteropServices.Marshal.IsComObject(_cur)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_cur);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Fills indicated Report table with data from Market Area lines
		/// </summary>
		private void FillReportTable(ReportTemplateMetadata.ReportTableInfo repTable, MarketAreaRowCollection table, ref int id)
		{
			// The states map is refreshed first so the STATE column can hold abbreviations.
			FillTableOfStates();
			ITable dataTable = repTable.ITable;
			ICursor cursor = null;
			try
			{
				// Buffered insert cursor. IDs come from the caller's counter, which advances once
				// per row.
				cursor = dataTable.Insert(true);
				for(int i = 0; i < table.Count; i ++)
				{
					IRowBuffer rowBuf = dataTable.CreateRowBuffer();
					SSUtilities.SetValue(rowBuf, repTable.GetFieldByProgName(ROW_ID_FIELD).FieldIndex, id ++);
					SSUtilities.SetValue(rowBuf, repTable.GetFieldByProgName(CODE_FIELD).FieldIndex, table[i].Code);
					SSUtilities.SetValue(rowBuf, repTable.GetFieldByProgName(ROW_NAME_FIELD).FieldIndex, table[i].Name);

					if(ReportType.GapAnalysisReport == m_repType || ReportType.MarketPotentialReport == m_repType)
					{
						// A state name found in m_statesUS is replaced by its abbreviation; any
						// other value is written as is.
						string tmp_name = table[i].State;
						if(m_statesUS.ContainsKey(tmp_name))
						{
							tmp_name = (string)m_statesUS[tmp_name];
						}
						SSUtilities.SetValue(rowBuf, repTable.GetFieldByProgName(STATE_FIELD).FieldIndex, tmp_name);
					}
					
					SSUtilities.SetValue(rowBuf, repTable.GetFieldByProgName(TOTAL_HH_FIELD).FieldIndex, table[i].TotalHHs);
					if(ReportType.GapAnalysisReport == m_repType)
					{
						SSUtilities.SetValue(rowBuf, repTable.GetFieldByProgName(CORE_HH_FIELD).FieldIndex, table[i].CoreHHs);
						SSUtilities.SetValue(rowBuf, repTable.GetFieldByProgName(DEV_HH_FIELD).FieldIndex, table[i].DevHHs);
						SSUtilities.SetValue(rowBuf, repTable.GetFieldByProgName(ACTUAL_FIELD).FieldIndex, table[i].Customers);
						SSUtilities.SetValue(rowBuf, repTable.GetFieldByProgName(EXPECTED_FIELD).FieldIndex, table[i].Expected);
					}
					if(ReportType.MarketPotentialReport == m_repType || ReportType.MarketPotentialVolumeReport == m_repType)
					{
						SSUtilities.SetValue(rowBuf, repTable.GetFieldByProgName(EXPECTED_FIELD).FieldIndex, table[i].Expected);
						SSUtilities.SetValue(rowBuf, repTable.GetFieldByProgName(PROFILE_PEN_FIELD).FieldIndex, table[i].ProfilePen);
						SSUtilities.SetValue(rowBuf, repTable.GetFieldByProgName(INDEX_FIELD).FieldIndex, table[i].Index);
					}
					if(ReportType.MarketPotentialVolumeReport == m_repType)
					{
						SSUtilities.SetValue(rowBuf, repTable.GetFieldByProgName(EXPECTED_VOL_FIELD).FieldIndex, table[i].ExpectedVol);
						SSUtilities.SetValue(rowBuf, repTable.GetFieldByProgName(AVERAGE_VOL_FIELD).FieldIndex, table[i].AverageVol);
						SSUtilities.SetValue(rowBuf, repTable.GetFieldByProgName(VOLUME_INDEX_FIELD).FieldIndex, table[i].VolumeIndex);
					}
					
					cursor.InsertRow(rowBuf);
				}
			}
			catch (COMException comExc)
			{
				// COM failures during insert are rethrown as BAException naming the table.
				throw new BAException("Can't insert row to table "+((IDataset)dataTable).Name, comExc);
			}
			finally
			{
				if(cursor != null)
					if (System.Runtime.InteropServices.Marshal.IsComObject(cursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);
			}
		}

		
		/// <summary>
		/// Check some features of the input profiles
		/// </summary>
		private void CheckProfiles()
		{
			// Only the profile modes check profiles. Any read failure, such as an unreadable
			// profile, is swallowed so validation goes on.
			try
			{
				if(ReportType.MarketPotentialReport == m_repType || ReportType.MarketPotentialVolumeReport == m_repType)
				{
					string sBaseProfileLocation = m_paramsSupport.GetStringValue(IN_BASE_PROFILE);

					ProfileDataClass baseProfile = ProfileDataClass.DeserializeProfile(sBaseProfileLocation);
					if(baseProfile.Base != null && baseProfile.Base.Length > 0) 
					{
						// Auto-select copies the base profile's Base into the parameter once for
						// each newly chosen base profile location.
						if(m_bSegmentationBaseAutoSelect && m_strPreviousSelectedProfileBaseDir != sBaseProfileLocation)
						{
							m_paramsSupport.SetStringValue(IN_SEGMENTATION_BASE, baseProfile.Base);
							m_strPreviousSelectedProfileBaseDir = sBaseProfileLocation;
						}

						string sTargetProfileLocation = m_paramsSupport.GetStringValue(IN_TARGET_PROFILE);

						ProfileDataClass targetProfile = ProfileDataClass.DeserializeProfile(sTargetProfileLocation);

						// When the base and target profiles have different bases, warning 80245 is
						// set on both parameters, except on one that already has an error.
						if(baseProfile.Base != targetProfile.Base)
						{
							if(! m_paramsSupport.IsParameterBad(IN_TARGET_PROFILE))
							{
								m_paramsSupport.SetWarningParameter(IN_TARGET_PROFILE, 80245);
							}
							if(! m_paramsSupport.IsParameterBad(IN_BASE_PROFILE))
							{
								m_paramsSupport.SetWarningParameter(IN_BASE_PROFILE, 80245);
							}
						}
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Overrides template text objects with strings from the dataset's segmentation study
		/// settings, keyed by m_strBaseName. Profile modes use the MarketPotentialReport entry; gap
		/// analysis uses ReportTextObjectsByBase under MarketAreaGapAnalisysReport. Empty values
		/// keep the template text, and a failed lookup leaves the remaining objects unchanged.
		/// </summary>
		private void FillTemplateMetadataTextObjects(ReportTemplateMetadata templateMeta)
		{
			try
			{
				IDSTask oSegmTask = DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation");
				IDSTask oSegmSubTaskStudy = oSegmTask.SubTasks.FindTaskByID("Segmentation.SegmentationStudy");

				if(ReportType.MarketPotentialReport  == m_repType || ReportType.MarketPotentialVolumeReport == m_repType)
				{
					IDSArrayProperty prop = oSegmSubTaskStudy.ArrayProperties.GetPropertyByName("MarketPotentialReport");
					IDSComplexProperty prop1 = prop.GetPropertyByName(m_strBaseName);
					IDSSimpleProperties simpleProps = prop1.SimpleProperties;
					if(simpleProps != null)
					{
						foreach(ReportTemplateMetadata.TextObjectInfo textObj in templateMeta.TextObjects)
						{
							string strVal = simpleProps.GetValueByName(textObj.ProgName);
							if(strVal!=null && strVal.Length>0)
							{
								textObj.Text = strVal;
							}
						}
					}
					
				}
				else
				{
					IDSArrayProperty oProp = oSegmSubTaskStudy.ArrayProperties.GetPropertyByName("MarketAreaGapAnalisysReport");
					IDSComplexProperty oTextObjByBaseCplx = oProp.GetPropertyByName("ReportTextObjectsByBase");
					IDSComplexProperty oBaseQtyTextCplx = oTextObjByBaseCplx.ComplexProperties.GetPropertyByName(m_strBaseName);
					IDSSimpleProperties oBaseQtyTextSpl = oBaseQtyTextCplx.SimpleProperties;
					if(oBaseQtyTextSpl != null)
					{
						foreach(ReportTemplateMetadata.TextObjectInfo textObj in templateMeta.TextObjects)
						{
							string strVal = oBaseQtyTextSpl.GetValueByName(textObj.ProgName);
							if(strVal!=null && strVal.Length>0)
							{
								textObj.Text = strVal;
							}
						}
					}
				}
			}
			catch
			{
			}

		}

		/// <summary>
		/// Collects the cluster IDs of every target with the given name, translating each cluster
		/// code through the segmentation task. An unknown target name gives an empty array.
		/// </summary>
		private string[] GetClusterIDs(TargetGroupDataClass tg, string targetName)
		{
			ArrayList ids = new ArrayList();
			
			SegmentationTask tapTask = new SegmentationTask(DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation"));
			
			foreach(TargetGroupDataClass.TargetInfo ti in tg.Targets)
			{	
				if(ti.TargetName == targetName)
				{
					foreach(TargetGroupDataClass.ClusterInfo ci in ti.Clusters)
					{
						SegmentationTask.ClusterInfo sci = tapTask.GetClusterInfo(ci.ClusterCode);
						ids.Add(sci.ClusterID);
					}
				}
			}

			string[] ret = new string[ids.Count];
			ids.CopyTo(ret);

			return ret;
		}

		#endregion
        
		/// <summary>
		/// One report line per kept geography feature; an empty State means no state has been found
		/// yet.
		/// </summary>
		private class MarketAreaRow
		{
			public string Code    = "";
			public string Name    = "";
			public string State   = "";
			public long TotalHHs  = 0L;
			public double CoreHHs = 0.0;
			public double DevHHs  = 0.0;
			public long Customers = 0L;
			/// <summary>
			/// A double, though only whole rounded counts are added to it.
			/// </summary>
			public double Expected = 0.0;
			public double ProfilePen = 0.0;
			public double Index = 0.0;
			public double ExpectedVol = 0.0;
			public double AverageVol = 0.0;
			public long VolumeIndex = 0;
		}

		/// <summary>
		/// Typed list of MarketAreaRow. Its hooks reject any other value, including null, with
		/// ArgumentException.
		/// </summary>
		private class MarketAreaRowCollection : System.Collections.CollectionBase
		{
			public MarketAreaRow this[int index]
			{
				get
				{
					return (MarketAreaRow) List[index];
				}
				set
				{
					List[index] = value;
				}
			}
			public int Add(MarketAreaRow value)
			{
				return List.Add(value);
			}

			public int IndexOf(MarketAreaRow value)
			{
				return List.IndexOf(value);
			}

			public void Insert(int index, MarketAreaRow value)
			{
				List.Insert(index, value);
			}

			public void Remove(MarketAreaRow value)
			{
				List.Remove(value);
			}

			public bool Contains(MarketAreaRow value)
			{
				return List.Contains(value);
			}

			protected override void OnInsert(int index, Object value)
			{
				if (! (value is MarketAreaRow))
					throw new ArgumentException("value must be of type MarketAreaRow.", "value");
			}

			protected override void OnRemove(int index, Object value)
			{
				if (! (value is MarketAreaRow))
					throw new ArgumentException("value must be of type MarketAreaRow.", "value");
			}

			protected override void OnSet(int index, Object oldValue, 
				Object newValue)
			{
				if (! (newValue is MarketAreaRow))
					throw new ArgumentException("newValue must be of type MarketAreaRow.", 
						"newValue");
			}

			protected override void OnValidate(Object value)
			{
				if (! (value is MarketAreaRow))
					throw new ArgumentException("value must be of type MarketAreaRow.");
			}
		}

		/// <summary>
		/// Creaates a .bds file and related fields as outputs of market area operation
		/// </summary>
		/// <param name="indexBase">Index Base parameter</param>
		public void CreateBDSLayer(double indexBase)
		{
			 
			// For a folder workspace the .bds file goes into the workspace itself. Otherwise it
			// goes into the folder that contains the workspace: a workspace data/out.gdb puts the
			// file in data, with PathName ./out.gdb.
			string strTargetWSPath;
			if(m_wsType == DBUtilities.WorkspaceType.FileSystemWorkspace)
			{
				strTargetWSPath = m_workspacePath;
			}
			else
			{
				strTargetWSPath = Path.GetDirectoryName(m_workspacePath);
			}

			// The file name is the output class name plus .bds, and it is recorded for
			// ExecuteFunction to open.
			string fullBdsPath = Path.Combine(strTargetWSPath, ((IDataset)m_outputFeatureClass).Name + ".bds");
			m_bdsFilePath = fullBdsPath;
			
			BDSLib.IBDSReader bdsReader = new BDSLib.BDSReaderClass();
			bdsReader.Create();
			
			BDSLib.IBDSTable mainLayer = bdsReader.MainLayer;
			BDSLib.IBDSDataSourceInfo dsInfo = mainLayer.DataSourceInfo;
			IDataset dset = (IDataset)m_outputFeatureClass;
			// The data source records the workspace factory CLSID, the class name and a path
			// relative to the .bds file.
			dsInfo.CLSID = ((IUID)dset.Workspace.WorkspaceFactory.GetClassID()).Value.ToString();
			dsInfo.PathType = "Relative";
			dsInfo.Dataset = dset.Name;
			if(m_wsType == DBUtilities.WorkspaceType.FileSystemWorkspace)
			{
				dsInfo.PathName = ".";
			}
			else
			{
				string dbName = Path.GetFileName(m_workspacePath);
				dsInfo.PathName = @"./"+dbName;
			}


			BDSLib.IBDSFields mainLayerFields = mainLayer.Fields;
			string strNaturalDataCategory = RMW.GetStr("IDS_MP_DATA_CATEGORY_NAME", this);
			// Export every field except for geometry field

			IFields outFCfields = m_outputFeatureClass.Fields;
			// Blob, global ID, OID and raster fields are skipped as well. Each alias starts as the
			// field name, and UpdateAliasesForFields may replace it.
			for(int i = 0; i < outFCfields.FieldCount; i ++)
			{
				IField fld = outFCfields.get_Field(i);
				if(fld.Type == esriFieldType.esriFieldTypeBlob || 
					fld.Type == esriFieldType.esriFieldTypeGeometry ||
					fld.Type == esriFieldType.esriFieldTypeGlobalID	||
					fld.Type == esriFieldType.esriFieldTypeOID	||
					fld.Type == esriFieldType.esriFieldTypeRaster)
					continue;

				mainLayerFields.AppendField();
				BDSLib.IBDSField mlFld = mainLayerFields.GetField(mainLayerFields.Count - 1);
				mlFld.Name = fld.Name;
				mlFld.Alias = fld.Name;
				mlFld.Category = strNaturalDataCategory;
			}

			// The base type for the SUM summarizations comes from the segmentation base setting.
			string baseType = GetBaseTypeForSegmentationBase(this.m_strBaseName);
		 
			BDSLib.IBDSSummarizations oBDSLibSumms = bdsReader.Summarizations;
			if(ReportType.MarketPotentialReport == m_repType)
			{
				AddMarketPotentialSummarizations(indexBase, oBDSLibSumms, baseType);
			}
			else if(ReportType.GapAnalysisReport == m_repType)
			{
				AddGapAnalysisSummarizations(oBDSLibSumms, baseType);
			}
			else if(ReportType.MarketPotentialVolumeReport == m_repType)
			{
				AddMPVolumeSummarizations(indexBase, oBDSLibSumms, baseType);
			}

			// Aliases are updated only after the summarizations exist, because the aliases come
			// from them.
			UpdateAliasesForFields(bdsReader as IBDSReader2);
			
			bdsReader.Save(fullBdsPath);

		}

		/// <summary>
		/// Adds the thematic map layer to the current document
		/// </summary>
		public void AddThematicMap()
		{
			// Has an effect only after ExecuteFunction has built a map layer; otherwise it does
			// nothing.
			if(m_createThematicMap && m_ThematicMapFL != null)
			{
				Utilities.AddLayerToDocument((ILayer)m_ThematicMapFL, Utilities.GetMxDocumentObject(), true);
			}
		}

		/// <summary>
		/// Seven summarizations for the volume report: SUM of total households, expected and
		/// expected volume, and CALC scripts for penetration, index, average volume and volume
		/// index.
		/// </summary>
		private void AddMPVolumeSummarizations(double indexBase, BDSLib.IBDSSummarizations bdsSums, string baseType)
		{
			string strNaturalDataCategory = RMW.GetStr("IDS_MP_DATA_CATEGORY_NAME", this);
			// Add some summarizations - so far 'm just using some hardcoded values
			bdsSums.AppendSum();
			BDSLib.IBDSSummarization sum1 = bdsSums.GetSum(bdsSums.Count - 1);
			sum1.Name = TOTAL_HH_FIELD;
			sum1.Alias = RMW.GetStr("IDS_ALIAS_TOT_HH", this);
			sum1.FieldName = TOTAL_HH_FIELD;
			sum1.Category = strNaturalDataCategory;
			sum1.SummaryType = "SUM";
			sum1.BaseType = baseType;
			sum1.WeightField = "";
			bdsSums.AppendSum();
			BDSLib.IBDSSummarization sum2 = bdsSums.GetSum(bdsSums.Count - 1);
			sum2.Name = EXPECTED_FIELD;
			sum2.FieldName = EXPECTED_FIELD;	
			sum2.Alias = RMW.GetStr("IDS_ALIAS_EXPECTED_HH", this);
			sum2.Category = strNaturalDataCategory;
			sum2.SummaryType = "SUM";	
			sum2.BaseType = baseType;	
			sum2.WeightField = "";
			
			bdsSums.AppendSum();
			BDSLib.IBDSSummarization sum3 = bdsSums.GetSum(bdsSums.Count - 1);
			sum3.Name = PROFILE_PEN_FIELD;
			sum3.Alias = RMW.GetStr("IDS_ALIAS_PEN", this);
			sum3.Category = strNaturalDataCategory;
			sum3.SummaryType = "CALC";
			// The penetration script rounds both sums and returns 100*a/b, or 0 when b is not
			// positive; 30 expected of 600 gives 5.
			string strScript = "Dim a\n"+
				"a = Round([{0}])\n"+ //EXPECTED_FIELD (has only one {N} symbol)
				"Dim b\n"+
				"b = Round([{1}])\n"+ //TOTAL_HH_FIELD (has only one {N} symbol)
				"if b > 0 then\n"+
				"ReturnValue(100*a/b)\n"+
				"Else\n"+
				"ReturnValue(0)\n"+
				"End if";

			sum3.SummarizationScript = String.Format(strScript, EXPECTED_FIELD, TOTAL_HH_FIELD);
			sum3.UsedFields = EXPECTED_FIELD + ","+ TOTAL_HH_FIELD;
			sum3.WeightField = "";
			bdsSums.AppendSum();
			
			BDSLib.IBDSSummarization sum4 = bdsSums.GetSum(bdsSums.Count - 1);
			sum4.Name = INDEX_FIELD;
			sum4.Alias = RMW.GetStr("IDS_ALIAS_INDEX", this);
			sum4.Category = strNaturalDataCategory;
			sum4.SummaryType = "CALC";
			// With indexBase 4 the script becomes ReturnValue(Round(100*[PEN]/4)).
			strScript = indexBase != 0 ? "ReturnValue(Round(100*[{0}]/{1}))" : "ReturnValue(-1)";
			
			// indexBase is written into the script as a literal. It is formatted with the invariant
			// culture, and a profIndex of 0 gives -1, as each row's Index does.
			sum4.SummarizationScript = string.Format(System.Globalization.CultureInfo.InvariantCulture, strScript, PROFILE_PEN_FIELD, indexBase);
			sum4.UsedFields = PROFILE_PEN_FIELD;
			sum4.WeightField = "";
			
			string strScript1;
			
			bdsSums.AppendSum();
			BDSLib.IBDSSummarization sum5 = bdsSums.GetSum(bdsSums.Count - 1);
			sum5.Name = EXPECTED_VOL_FIELD;
			sum5.FieldName = EXPECTED_VOL_FIELD;
			sum5.Alias = RMW.GetStr("IDS_ALIAS_EXP_VOLUME", this);
			sum5.Category = strNaturalDataCategory;
			sum5.SummaryType = "SUM";	
			sum5.BaseType = baseType;	
			sum5.WeightField = "";

			bdsSums.AppendSum();
			BDSLib.IBDSSummarization sum6 = bdsSums.GetSum(bdsSums.Count - 1);
			sum6.Name = AVERAGE_VOL_FIELD;
			sum6.Alias = RMW.GetStr("IDS_ALIAS_AVG_VOLUME", this);
			sum6.Category = strNaturalDataCategory;
			sum6.SummaryType = "CALC";
			// The average volume script divides rounded expected volume by rounded expected
			// households, or returns 0 when there are none; 1,000 over 20 gives 50.
			strScript1 = "Dim a\n"+
				"a = Round([{0}])\n"+ //EXPECTED_VOL_FIELD (has only one {N} symbol)
				"Dim b\n"+
				"b = Round([{1}])\n"+ //EXPECTED_FIELD (has only one {N} symbol)
				"if b > 0 then\n"+
				"ReturnValue(a/b)\n"+
				"Else\n"+
				"ReturnValue(0)\n"+
				"End if";
			sum6.SummarizationScript = String.Format(strScript1, EXPECTED_VOL_FIELD, EXPECTED_FIELD);
			sum6.UsedFields = EXPECTED_VOL_FIELD+","+EXPECTED_FIELD;	
			sum6.WeightField = "";

			bdsSums.AppendSum();
			BDSLib.IBDSSummarization sum7 = bdsSums.GetSum(bdsSums.Count - 1);
			sum7.Name = VOLUME_INDEX_FIELD;
			sum7.Alias = RMW.GetStr("IDS_ALIAS_VOLUME_INDEX", this);
			sum7.Category = strNaturalDataCategory;
			sum7.SummaryType = "CALC";
			// The divisor is m_avgTargetVol, set during ExecuteFunction and written into the
			// script as a literal; 40 gives ReturnValue(Round(100*[AVGVOL]/40)).
			strScript1 = "ReturnValue(Round(100*[{0}]/{1}))";
			
			sum7.SummarizationScript = string.Format(strScript1, AVERAGE_VOL_FIELD, this.m_avgTargetVol);
			sum7.UsedFields = AVERAGE_VOL_FIELD;
			sum7.WeightField = "";
		}

		/// <summary>
		/// Seven summarizations for gap analysis: SUM of total, core, developmental, actual and
		/// expected, and CALC scripts for customer penetration and gap.
		/// </summary>
		private static void AddGapAnalysisSummarizations(BDSLib.IBDSSummarizations bdsSums, string baseType)
		{
			string strNaturalDataCategory = RMW.GetStr("IDS_MP_DATA_CATEGORY_NAME", typeof (GPMarketAnalysisReportBase));
			// Add some summarizations - so far 'm just using some hardcoded values
			bdsSums.AppendSum();
			BDSLib.IBDSSummarization sum1 = bdsSums.GetSum(bdsSums.Count - 1);
			sum1.Name = TOTAL_HH_FIELD;
			sum1.Alias = RMW.GetStr("IDS_ALIAS_TOT_HH", typeof(GPMarketAnalysisReportBase));
			sum1.FieldName = TOTAL_HH_FIELD;
			sum1.Category = strNaturalDataCategory;
			sum1.SummaryType = "SUM";
			sum1.BaseType = baseType;
			sum1.WeightField = "";

			bdsSums.AppendSum();
			BDSLib.IBDSSummarization sum2 = bdsSums.GetSum(bdsSums.Count - 1);
			sum2.Name = CORE_HH_FIELD;
			sum2.Alias = RMW.GetStr("IDS_ALIAS_CORE", typeof(GPMarketAnalysisReportBase));
			sum2.FieldName = CORE_HH_FIELD;
			sum2.Category = strNaturalDataCategory;
			sum2.SummaryType = "SUM";
			sum2.BaseType = baseType;
			sum2.WeightField = "";

			bdsSums.AppendSum();
			BDSLib.IBDSSummarization sum3 = bdsSums.GetSum(bdsSums.Count - 1);
			sum3.Name = DEV_HH_FIELD;
			sum3.FieldName = DEV_HH_FIELD;
			sum3.Alias = RMW.GetStr("IDS_ALIAS_DEV", typeof(GPMarketAnalysisReportBase));
			sum3.Category = strNaturalDataCategory;
			sum3.SummaryType = "SUM";
			sum3.BaseType = baseType;
			sum3.WeightField = "";

			bdsSums.AppendSum();
			BDSLib.IBDSSummarization sum4 = bdsSums.GetSum(bdsSums.Count - 1);
			sum4.Name = ACTUAL_FIELD;
			sum4.FieldName = ACTUAL_FIELD;
			sum4.Alias = RMW.GetStr("IDS_ALIAS_ACT_CUST", typeof(GPMarketAnalysisReportBase));
			sum4.Category = strNaturalDataCategory;
			sum4.SummaryType = "SUM";	
			sum4.BaseType = baseType;	
			sum4.WeightField = "";

			bdsSums.AppendSum();
			BDSLib.IBDSSummarization sum5 = bdsSums.GetSum(bdsSums.Count - 1);
			sum5.Name = CUSTOMER_HH_FIELD;
			sum5.Alias = RMW.GetStr("IDS_ALIAS_CUST_HH", typeof(GPMarketAnalysisReportBase));
			sum5.Category = strNaturalDataCategory;
			sum5.SummaryType = "CALC";
			// Customer penetration over aggregated areas is rounded actual over rounded total
			// households, times 100, or 0 with no households; 12 of 480 gives 2.5.
			string strScript = "Dim a\n"+
				"a = Round([{0}])\n"+ //ACTUAL_FIELD (has only one {N} symbol)
				"Dim b\n"+
				"b = Round([{1}])\n"+ //TOTAL_HH_FIELD (has only one {N} symbol)
				"if b > 0 then\n"+
				"ReturnValue(100*a/b)\n"+
				"Else\n"+
				"ReturnValue(0)\n"+
				"End if";
			sum5.SummarizationScript = string.Format(strScript, ACTUAL_FIELD, TOTAL_HH_FIELD);
			sum5.UsedFields = ACTUAL_FIELD + ","+ TOTAL_HH_FIELD;	
			sum5.WeightField = "";

			bdsSums.AppendSum();
			BDSLib.IBDSSummarization sum6 = bdsSums.GetSum(bdsSums.Count - 1);
			sum6.Name = EXPECTED_FIELD;
			sum6.FieldName = EXPECTED_FIELD;	
			sum6.Alias = RMW.GetStr("IDS_ALIAS_EXPECTED_HH", typeof(GPMarketAnalysisReportBase));
			sum6.Category = strNaturalDataCategory;
			sum6.SummaryType = "SUM";	
			sum6.BaseType = baseType;	
			sum6.WeightField = "";

			bdsSums.AppendSum();
			BDSLib.IBDSSummarization sum7 = bdsSums.GetSum(bdsSums.Count - 1);
			sum7.Name = GAP_FIELD;
			sum7.Alias = RMW.GetStr("IDS_ALIAS_GAP", typeof(GPMarketAnalysisReportBase));
			sum7.Category = strNaturalDataCategory;
			sum7.SummaryType = "CALC";
			// Gap over aggregated areas is the actual sum minus the expected sum; 40 actual and 55
			// expected give -15.
			strScript = "ReturnValue([{0}] - [{1}])";
			sum7.SummarizationScript = string.Format(strScript, ACTUAL_FIELD, EXPECTED_FIELD);
			sum7.UsedFields = EXPECTED_FIELD + ","+ ACTUAL_FIELD;
			sum7.WeightField = "";

		}

		/// <summary>
		/// Four summarizations for market potential: SUM of total and expected households, and CALC
		/// scripts for penetration and index. The index script returns -1 when indexBase is 0.
		/// </summary>
		private static void AddMarketPotentialSummarizations(double indexBase, BDSLib.IBDSSummarizations bdsSums, string baseType)
		{
			string strNaturalDataCategory = RMW.GetStr("IDS_MP_DATA_CATEGORY_NAME", typeof (GPMarketAnalysisReportBase));
			// Add some summarizations - so far 'm just using some hardcoded values
			bdsSums.AppendSum();
			BDSLib.IBDSSummarization sum1 = bdsSums.GetSum(bdsSums.Count - 1);
			sum1.Name = TOTAL_HH_FIELD;
			sum1.Alias = RMW.GetStr("IDS_ALIAS_TOT_HH", typeof(GPMarketAnalysisReportBase));
			sum1.FieldName = TOTAL_HH_FIELD;
			sum1.Category = strNaturalDataCategory;
			sum1.SummaryType = "SUM";
			sum1.BaseType = baseType;
			sum1.WeightField = "";

			bdsSums.AppendSum();
			BDSLib.IBDSSummarization sum2 = bdsSums.GetSum(bdsSums.Count - 1);
			sum2.Name = EXPECTED_FIELD;
			sum2.FieldName = EXPECTED_FIELD;	
			sum2.Alias = RMW.GetStr("IDS_ALIAS_EXPECTED_HH", typeof(GPMarketAnalysisReportBase));
			sum2.Category = strNaturalDataCategory;
			sum2.SummaryType = "SUM";	
			sum2.BaseType = baseType;	
			sum2.WeightField = "";

			bdsSums.AppendSum();
			BDSLib.IBDSSummarization _sum3 = bdsSums.GetSum(bdsSums.Count - 1);
			_sum3.Name = PROFILE_PEN_FIELD;
			_sum3.Alias = RMW.GetStr("IDS_ALIAS_PEN", typeof(GPMarketAnalysisReportBase));
			_sum3.Category = strNaturalDataCategory;
			_sum3.SummaryType = "CALC";
			string strScript = "Dim a\n"+
				"a = Round([{0}])\n"+ //EXPECTED_FIELD (has only one {N} symbol)
				"Dim b\n"+
				"b = Round([{1}])\n"+ //TOTAL_HH_FIELD (has only one {N} symbol)
				"if b > 0 then\n"+
				"ReturnValue(100*a/b)\n"+
				"Else\n"+
				"ReturnValue(0)\n"+
				"End if";

			_sum3.SummarizationScript = string.Format(strScript, EXPECTED_FIELD, TOTAL_HH_FIELD);
			_sum3.UsedFields = EXPECTED_FIELD + ","+ TOTAL_HH_FIELD;
			_sum3.WeightField = "";
			bdsSums.AppendSum();
			
			BDSLib.IBDSSummarization sum4 = bdsSums.GetSum(bdsSums.Count - 1);
			sum4.Name = INDEX_FIELD;
			sum4.Alias = RMW.GetStr("IDS_ALIAS_INDEX", typeof(GPMarketAnalysisReportBase));
			sum4.Category = strNaturalDataCategory;
			sum4.SummaryType = "CALC";
			strScript = indexBase != 0 ? "ReturnValue(Round(100*[{0}]/{1}))" : "ReturnValue(-1)";
			
			sum4.SummarizationScript = String.Format(System.Globalization.CultureInfo.InvariantCulture, strScript, PROFILE_PEN_FIELD, indexBase);
			sum4.UsedFields = PROFILE_PEN_FIELD;
			sum4.WeightField = "";

		}

		/// <summary>
		/// Copies each summarization alias onto the field with the same name. When two
		/// summarizations share a name, the first alias wins.
		/// </summary>
		private static void UpdateAliasesForFields(BDSLib.IBDSReader2 bdsReader)
		{
			BDSLib.IBDSFields fields = ((BDSLib.IBDSTable)bdsReader.MainLayer).Fields;
			BDSLib.IBDSSummarizations sums = bdsReader.Summarizations;
			Hashtable aliases = new Hashtable();
			for(int i = 0; i < sums.Count; i ++)
			{
				BDSLib.IBDSSummarization s = sums.GetSum(i);
				if(! aliases.Contains(s.Name))
				{
					aliases[s.Name] = s.Alias;
				}
			}
			for(int i = 0; i < fields.Count; i ++)
			{
				BDSLib.IBDSField fld = fields.GetField(i);
				if(aliases.Contains(fld.Name))
				{
					fld.Alias = (string)aliases[fld.Name];
				}
			}
				
		}

		/// <summary>
		/// Looks up the base's BaseType among the segmentation Bases, and a matching base without
		/// one is an error. An unlisted base falls back to the default hierarchy's first base type,
		/// or AREA when it has none. An empty hierarchy path ends in an exception.
		/// </summary>
		private static string GetBaseTypeForSegmentationBase(string baseName)
		{
			IDSTask oSegmTask = DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation");
			IDSArrayProperty oSegBasesArray = oSegmTask.ArrayProperties.GetPropertyByName("Bases");
			if(oSegBasesArray == null) 
			{
				throw new ApplicationException("Can't find property \"Bases\" in Dataset xml, please verify that needed section is correct");
			}
			for(int i = 0; i < oSegBasesArray.Count; i ++)
			{
				IDSComplexProperty oCplxBaseProp = oSegBasesArray.GetProperty(i);
				if(oCplxBaseProp.Name == baseName)
				{
					string baseTypeName = oCplxBaseProp.SimpleProperties.GetValueByName("BaseType");
					if(baseTypeName != null && baseTypeName != string.Empty)
					{
						return baseTypeName;
					}
					throw new ApplicationException("One of Segmentation Bases does not contain BaseType information");
				}
			}
			string _dsHier = DatasetUtilities.CurrentDataset.DefaultHierarchy;
			IBDSHierarchy _mpHier = null;
			if(_dsHier != "")
			{
				IBDSHierarchyFactory _hf = new BDSLib.BDSHierarchyFactoryClass();
				_mpHier = (BDSLib.IBDSHierarchy)_hf.OpenFromFile(_dsHier);
			}
			if(_mpHier != null)
			{
				if(_mpHier.BaseTypeCount > 0)
				{
					return _mpHier.get_BaseType(0).Name;
				}
				else
				{
					return "AREA";
				}
			}
			throw new ApplicationException("Failed to open default hierarchy");
		}
	}
}
