/*
 * Registers a geoprocessing function under the "Trade Areas" category that builds an output
 * feature class from a polygon geography level layer and a table of geography unit IDs, with an
 * optional store ID field per row. ParameterInfo declares the parameters, and Validate checks them
 * and fills the output workspace type, path, feature class name and layer path. InitFunction reads
 * the inputs, counts records and hands everything to a CreateTAFromGeographyLevelsBuilder;
 * ExecuteFunction then runs that builder and saves its layer. InitFunction has to run first,
 * because the builder has no inputs until then. A static cache of geography level data paths is
 * shared by all instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.XPath;

using BAInterfaces;
using BDSLib;


using dalraRa.Common;
using dalraRa.FunctionFactory;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// CreateTAFromGeographyLevels.
	/// </summary>
	[Guid("7B2F097F-513E-45ff-A173-C1D847D6A8DC")]
		[ProgId("dalraRa.TradeArea.GPCreateTAFromGeographyLevels")]
	public class GPCreateTAFromGeographyLevels : BaseGPFunction, IGPFunctionParams
		{
		/// <summary>
		/// Record counters gathered while the inputs are read; InitFunction fills GLRecordCount and
		/// GeometryUnitsTableRecordCount.
		/// </summary>
		public struct ProcessingStatistics
			{
			public int GluTableUniqueIdCount;
			public int GLRecordCount;
			public int GeometryUnitsTableRecordCount;
			public int CoincidentIdCount;
			/// <summary>
			/// Resets only the unique ID and coincident ID counters; the two record counts keep
			/// their values.
			/// </summary>
			public void Nullify()
                {
				GluTableUniqueIdCount = 0;
				CoincidentIdCount = 0;
				}

			/// <summary>
			/// Builds three newline-terminated lines, each a localized label followed by one
			/// counter: geography level records, unique IDs, then coincident IDs.
			/// GeometryUnitsTableRecordCount is not part of the report.
			/// </summary>
			public string GetStatReport()
                {
				string strStatReport = string.Empty;
				strStatReport += RMW.GetStr("IDS_NUMBER_OF_RECORDS_IN_THE", this) + GLRecordCount + "\n";
				strStatReport += RMW.GetStr("IDS_NUMBER_OF_UNIQUE_IDS_IN", this) + GluTableUniqueIdCount + "\n";
				strStatReport += RMW.GetStr("IDS_NUMBER_OF_UNIQUE", this) + CoincidentIdCount + "\n";
				return strStatReport;
					}

			}

		/// <summary>
		/// Parameter names used as keys into m_paramsSupport; ParameterInfo, Validate and
		/// InitFunction must all use the same strings.
		/// </summary>
		public const string IN_GEOGRAPHY_LEVEL_LAYER = "InputGeographyLevelLayer";
		public const string IN_GEOGRAPHY_LEVEL_ID_FIELD = "InputGeographyLevelIdField";
		public const string IN_GEOGRAPHY_UNITS_TABLE = "InputGeographyUnitsTable";
		public const string IN_GEOGRAPHY_UNITS_ID_FIELD = "InputGeographyUnitsIdField";
		public const string IN_GEOGRAPHY_UNITS_STOREID_FIELD = "InputGeographyUnitsStoreIdField";
		public const string IN_APPEND_VISIBLE_FIELDS = "InputAppendVisibleFields";
		public const string IN_HANDLE_DUPLICATE_BEHAVIOR = "InputHandleDuplicateBehavior";
		public const string IN_DISSOLVE = "Dissolve";
		/// <summary>
		/// Coded values for the duplicate handling parameter; Validate maps SUMMARIZE_FIELDS to
		/// m_bSummarizeFields = true and USE_FIRST_FEATURE to false.
		/// </summary>
		public const string USE_FIRST_FEATURE = "USE_FIRST_FEATURE";
		public const string SUMMARIZE_FIELDS = "SUMMARIZE_FIELDS";
        public const string LONG_DESCR = "TA_DESC";
        public const string BDS_FIELD_NAME = "NAMES";
		public const string GEO_LEVEL_ID_FIELD_NAME = "GL_ID";

		protected const int GEOGRAPHY_UNITS_BATCH_COUNT = 500;
		protected const int MAX_FIELDS_TO_APPEND = 250;

		protected IFeatureClass m_inGeographyLevelFeatureClass = null;
		protected IField m_inGeographyLevelIdField = null;
		protected ITable m_inGeorgaphyLevelUnitsTable = null;
		protected IField m_inGeographyUnitsIdField = null;
		protected IField m_inGeographyUnitsStoreIdField = null;
		protected bool m_dissolve = false;
		protected bool m_bAppendFields2ResultFC = false;
		/// <summary>
		/// Holds the raw duplicate handling code that Validate reads while appending fields is on.
		/// </summary>
		protected string m_strHandleDuplBehaviour = string.Empty;
		protected Hashtable m_inGeorgaphyLevelUnitsTableField2Idx = new Hashtable();
		protected int m_inGeorgaphyLevelUnitsTableRowCount = 0;
		protected bool m_bSummarizeFields = false;
		protected ISpatialReference m_pSpatialRef = null;

		protected IFeatureLayer	m_outFeatureLayer = null;
		protected IFeatureBuffer m_outFeatureBuffer = null;
		protected IFeatureCursor m_outFeatureCursor = null;
		protected ProcessingStatistics m_statistics;

		protected int m_totalCoincidentID = 0;
		protected IFields m_fieldsToAppend = null;

		/// <summary>
		/// Dataset layer ID passed to the builder; empty unless InitFunction finds the input layer
		/// in BDS data or in the static path cache.
		/// </summary>
		protected string m_DSLayerID = "";
		/// <summary>
		/// Index of the BDS name field in the geography level feature class; stays -1 unless BDS
		/// data source info supplies a name field that FindField locates.
		/// </summary>
		protected int m_nIdxBdsNameFieldName = -1;
		/// <summary>
		/// Receives all inputs in InitFunction and does the work in ExecuteFunction.
		/// </summary>
		CreateTAFromGeographyLevelsBuilder builder;

		//=======================================================================
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
		public GPCreateTAFromGeographyLevels() : base()
			{
			// Description: Initializes member variables.
			// Parameters: -
			// Returns value: -
				
			// initialization
			builder = new CreateTAFromGeographyLevelsBuilder();
			// Only polygon layers pass the input layer check that Validate runs with this array.
			ValidInputParameterType = new esriGeometryType[] { esriGeometryType.esriGeometryPolygon };
			m_name = "CreateTAFromGeographyLevels";
			m_displayName = RMW.GetStr("IDS_CREATE_TRADE_AREA_FROM", this);
			m_category = "Trade Areas";
			m_description = RMW.GetStr("IDS_CREATES_TRADE_AREA_FROM", this);

			// The metadata file name and help context are passed to the base function as given.
			m_funcFactory = FunctionFactoryClass.Instance;
			m_metadataFile = "CreateTAFromGeographyLevels_ba.xml";
			m_helpContext = 15090012;
			}


		#region IGPFunction Members

		//***********************************************************************
		public override IArray ParameterInfo
			{
			get 
				{
				// Description: Fills parameters structures with correct values.
				//				Creates instances of output parameters. Adds
				//				parameters to parameters array.
				// Parameters: -
				// Returns: Array of function parameters.

				try 
					{

					// First build the parameters. Make sure the call is in this order
					m_paramsSupport.Clear();

					// The parameter list is cleared and rebuilt on every get, so repeated reads do
					// not add duplicates. Later DisplayOrder assignments reorder the dialog
					// independently of the order in which parameters are added.
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(
						IN_GEOGRAPHY_LEVEL_LAYER,RMW.GetStr("IDS_INPUT_GEOGRAPHY_BOUNDARY", this)));

					// The field choices come from the geography level layer named as the third
					// argument.
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(IN_GEOGRAPHY_LEVEL_ID_FIELD,
						RMW.GetStr("IDS_GEOGRAPHY_ID", this),IN_GEOGRAPHY_LEVEL_LAYER, null));

					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(
						IN_GEOGRAPHY_UNITS_TABLE,RMW.GetStr("IDS_TABLE_CONTAINING", this),
						new GPTableViewTypeClass() as IGPDataType,""));

					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(IN_GEOGRAPHY_UNITS_ID_FIELD,
						RMW.GetStr("IDS_ID_FIELD_IN", this),IN_GEOGRAPHY_UNITS_TABLE, null));

					// the codes are language independent.
					IGPCodedValueDomain pVD = new GPCodedValueDomain();
					pVD.AddStringCode(USE_FIRST_FEATURE,USE_FIRST_FEATURE);
					pVD.AddStringCode(SUMMARIZE_FIELDS,SUMMARIZE_FIELDS);

					// The default USE_FIRST_FEATURE makes Validate set m_bSummarizeFields to false
					// unless the user picks SUMMARIZE_FIELDS.
					IGPParameterEdit pPrm = m_paramsSupport.CreateInputStringParam(IN_HANDLE_DUPLICATE_BEHAVIOR, 
						RMW.GetStr("IDS_DUPLICATED_FEATURES", this),pVD, USE_FIRST_FEATURE);
					// Added with IN_APPEND_VISIBLE_FIELDS listed alongside it; Validate enables
					// this parameter only while that boolean is true.
					m_paramsSupport.AddParameter(pPrm, new string[] {IN_APPEND_VISIBLE_FIELDS});
					((IGPParameterEdit)m_paramsSupport.Name2Parameter(IN_HANDLE_DUPLICATE_BEHAVIOR)).DisplayOrder = 6;

					pPrm = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass",
						RMW.GetStr("IDS_OUTPUT_FEATURE", this));
					// Added with the input layer listed alongside it; Validate uses that layer to
					// build the default output path.
					m_paramsSupport.AddParameter(pPrm, new string[] {IN_GEOGRAPHY_LEVEL_LAYER});
					((IGPParameterEdit)m_paramsSupport.Name2Parameter("OutputFeatureClass")).DisplayOrder = 7;


					pPrm = m_paramsSupport.CreateInputBoolParam(IN_APPEND_VISIBLE_FIELDS,
							RMW.GetStr("IDS_APPEND_FIELDS_FROM", this),true);
					m_paramsSupport.AddParameter(pPrm);
					((IGPParameterEdit)m_paramsSupport.Name2Parameter(IN_APPEND_VISIBLE_FIELDS)).DisplayOrder = 8;

					// Optional store ID field. Its DisplayOrder of 4 places it right after the
					// required fields, although it is added later.
					pPrm = m_paramsSupport.CreateInputFieldParam(IN_GEOGRAPHY_UNITS_STOREID_FIELD,
						RMW.GetStr("IDS_STOREID_FIELD_IN", this),IN_GEOGRAPHY_UNITS_TABLE, null);
					pPrm.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(pPrm);
					((IGPParameterEdit)m_paramsSupport.Name2Parameter(
						IN_GEOGRAPHY_UNITS_STOREID_FIELD)).DisplayOrder = 4;

					// The dissolve option starts disabled; Validate enables it only once a store
					// ID field name is entered.
					pPrm = m_paramsSupport.CreateInputBoolParam(IN_DISSOLVE,
						RMW.GetStr("IDS_DISSOLVE2", this), "TRUE","FALSE", false);
					pPrm.Enabled = false;					
					m_paramsSupport.AddParameter(pPrm);
					((IGPParameterEdit)m_paramsSupport.Name2Parameter(IN_DISSOLVE)).DisplayOrder = 5;

					}
				catch(System.Exception x)
					{
					// Errors are shown in a dialog and not rethrown, so the partly built parameter
					// array is still returned.
					MsgUtilities.ShowErrorDlg(x);
					}

				return m_paramsSupport.Parameters;
				}
			}

		//***********************************************************************
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, 
			IGPEnvironmentManager envMgr)
			{
			// Description: Checks parameters validity. This function is running
			//				when the GP function dialog is opening.
			// Parameters: paramvalues - array of parameters,
			//			   updateValue - whether to update the parameter's
			//							 structures,
			//			   envMgr - GP environment manager.
			// Returns value: Array of messages with errors.

			WaitCursor wait = new WaitCursor();
			// The base validation runs before the parameter checks below.
			base.Validate(paramvalues, updateValues, envMgr);
				
			try 
				{

				bool bOk = false;
				bool bDerived = false;

				// Each check runs when its parameter has not been validated yet, or whenever
				// updateValues is false, so a full validation pass rechecks everything.
				if (!m_paramsSupport.Name2Parameter(IN_GEOGRAPHY_LEVEL_LAYER).HasBeenValidated || !updateValues)
					{
					m_paramsSupport.TestInputDataElementParameter(ValidInputParameterType, IN_GEOGRAPHY_LEVEL_LAYER, 
						ref bOk, m_checkDerived);
					}
					
				if (!m_paramsSupport.Name2Parameter(IN_GEOGRAPHY_LEVEL_ID_FIELD).HasBeenValidated || !updateValues)
					{
					// The unpack sets bDerived, which is reused for the units table field checks
					// further down. When this branch is skipped, bDerived stays false.
					IGPValue gpInputVal =m_paramsSupport.UnpackGPValue(IN_GEOGRAPHY_LEVEL_LAYER, out bDerived);
					IDETable gpInputLayer = m_ipGPUtilities.DecodeDETable(gpInputVal);
					m_paramsSupport.TestFieldParameter(IN_GEOGRAPHY_LEVEL_ID_FIELD, ref bOk, gpInputLayer, bDerived);
					}

				if (!m_paramsSupport.Name2Parameter(IN_GEOGRAPHY_UNITS_TABLE).HasBeenValidated || !updateValues)
					{
					m_paramsSupport.TestRequiredParameter(IN_GEOGRAPHY_UNITS_TABLE, ref bOk);
					}

				// The units ID field is tested only when the table itself is not flagged bad,
				// since its fields cannot be listed otherwise.
				if (!m_paramsSupport.IsParameterBad(IN_GEOGRAPHY_UNITS_TABLE))
					{
					if (!m_paramsSupport.Name2Parameter(IN_GEOGRAPHY_UNITS_ID_FIELD).HasBeenValidated || !updateValues)
						{
						IGPValue gpInputVal =  m_paramsSupport.UnpackGPValue(IN_GEOGRAPHY_UNITS_TABLE);
						IDETable gpInputTable = m_paramsSupport.GetDETable(gpInputVal);
						m_paramsSupport.TestFieldParameter(IN_GEOGRAPHY_UNITS_ID_FIELD, ref bOk, gpInputTable, bDerived);					
						}
					}

				// The store ID field is optional, so it is checked only when a value has been
				// entered and the table is usable.
				if (!m_paramsSupport.IsParameterBad(IN_GEOGRAPHY_UNITS_TABLE) && 
					!string.IsNullOrEmpty(m_paramsSupport.GetStringValue(IN_GEOGRAPHY_UNITS_STOREID_FIELD)))
					{
					if (!m_paramsSupport.Name2Parameter(IN_GEOGRAPHY_UNITS_STOREID_FIELD).HasBeenValidated || !updateValues)
						{
						IGPValue gpInputVal =  m_paramsSupport.UnpackGPValue(IN_GEOGRAPHY_UNITS_TABLE);
						IDETable gpInputTable = m_paramsSupport.GetDETable(gpInputVal);
						m_paramsSupport.TestFieldParameter(IN_GEOGRAPHY_UNITS_STOREID_FIELD, ref bOk, gpInputTable, bDerived);					
						}
					}

				// Dissolve is enabled or disabled to match whether a store ID field is present.
				// InitFunction also ignores dissolve when no store ID field is found.
				if (string.IsNullOrEmpty(m_paramsSupport.GetStringValue(IN_GEOGRAPHY_UNITS_STOREID_FIELD)))
					{
					m_paramsSupport.EnableParameter(IN_DISSOLVE, false);
					}
				else
					{
					m_paramsSupport.EnableParameter(IN_DISSOLVE, true);
					}

				// Cached here and passed on to the builder by InitFunction.
				m_bAppendFields2ResultFC = m_paramsSupport.GetBoolValue(IN_APPEND_VISIBLE_FIELDS);

				if (!m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
					{
					if (updateValues)
						{
						// A default output path is generated only on update passes for an output
						// that has not been validated, so a path the user typed is not replaced.
						m_paramsSupport.GenerateDefaultOutputPath(IN_GEOGRAPHY_LEVEL_LAYER, "OutputFeatureClass", "");
						m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
						}
					}
					
				if (!m_bAppendFields2ResultFC)
					{
					m_paramsSupport.EnableParameter(IN_HANDLE_DUPLICATE_BEHAVIOR, false);
					}
				else
					{
					m_paramsSupport.EnableParameter(IN_HANDLE_DUPLICATE_BEHAVIOR, true);
					m_paramsSupport.TestStringParam(IN_HANDLE_DUPLICATE_BEHAVIOR, USE_FIRST_FEATURE);
					m_strHandleDuplBehaviour = m_paramsSupport.GetStringValue(IN_HANDLE_DUPLICATE_BEHAVIOR);

					// With appending on, any code other than these two leaves m_bSummarizeFields
					// unchanged. With appending off, it keeps whatever value it had before.
					if (m_strHandleDuplBehaviour == USE_FIRST_FEATURE)
						m_bSummarizeFields = false;
					else if (m_strHandleDuplBehaviour == SUMMARIZE_FIELDS)
						m_bSummarizeFields = true;
					}
				m_paramsSupport.TestOutputDataElementParameter("OutputFeatureClass", ref bOk);
				IGPValue gpPathVal = m_paramsSupport.UnpackGPValue("OutputFeatureClass");

				IGPMessages outGPMessages = new GPMessages();

				// Fills m_wsType, m_workspacePath, m_FCName and m_layerPath from the output value;
				// InitFunction and ExecuteFunction use these to create the workspace and save the
				// layer file.
				GPFunctionUtilities.ValidateOutputFeatureClass(gpPathVal, outGPMessages,
					ref m_wsType,ref m_workspacePath, ref m_FCName, ref m_layerPath);

				
				}
			catch (System.Exception ex)
				{
				MsgUtilities.ShowErrorDlg(ex);
				}
			finally
				{
				// The wait cursor is released even when validation throws.
				wait.Dispose();
				}


			return m_paramsSupport.ParamMessages;
			}
		#endregion

		//***********************************************************************
		protected override bool InitFunction(IGPMessages messages)
			{
			// Description: Initializes member variables.
			// Parameters: messages - array of messages.
			// Returns value: True if success.


			try
				{

				// The locals below stay empty and false unless the standard geography lookup finds
				// the layer, which tells the builder to work without the data feature class.
				base.InitFunction(messages);

				string listOfOIDs = "";
				bool useDataFC = false;
                IFeatureLayer inGeographyLevelFeatureLayer = m_paramsSupport.DecodeFeatureLayer(IN_GEOGRAPHY_LEVEL_LAYER);
                m_inGeographyLevelFeatureClass = inGeographyLevelFeatureLayer.FeatureClass;

				// BDS data takes priority: when a reader exists, the layer ID comes from it and
				// the dataset cache below is not consulted.
				IBDSReader BDSDataSet = Utilities.GetBDSReader(m_inGeographyLevelFeatureClass);
				if (BDSDataSet != null)
					{
					m_DSLayerID = BDSDataSet.StandardLayerDatasetID;
					// bgood is cleared if either the main layer or its data source info is null,
					// and in that case the name field index stays -1.
					bool bgood = true;

					BDSLib.IBDSTable BDSTable = BDSDataSet.MainLayer;
					if (BDSTable == null)
						bgood = false;

					BDSLib.IBDSDataSourceInfo dsInfo = null;
					if (bgood)
					{
						dsInfo = BDSTable.DataSourceInfo ;
						if (dsInfo == null)
							bgood = false;
					}

					if (bgood)
						{
						m_nIdxBdsNameFieldName = m_inGeographyLevelFeatureClass.Fields.FindField(dsInfo.NameFieldName);
						}
					}
				else if (DatasetUtilities.IsDatasetAvailable)
                    {
                    // The cache is rebuilt only on first use or after the current dataset ID
                    // changes. It is static, so later runs against the same dataset reuse it.
                    if (s_path2LayerProps == null || s_currentDatasetID != DatasetUtilities.CurrentDatasetID)
                        {
						s_path2LayerProps = new Dictionary<string, KeyValuePair<string, string>>();

						BACommonInterfacesLib.IDSTask tasksTask = DatasetUtilities.GetStandardGeographyTask();
                        BACommonInterfacesLib.IDSArrayProperty glLayers = tasksTask.ArrayProperties.GetPropertyByName("GeographyLevelLayers");
                        for (int i = 0; i < glLayers.Count; i++)
                            {
                            BACommonInterfacesLib.IDSComplexProperty cplxProp = glLayers.GetProperty(i);

                            string glLevelID = cplxProp.SimpleProperties.GetValueByName("LevelID");
                            BACommonInterfacesLib.IDSComplexProperty dataFLayerProp = cplxProp.ComplexProperties.GetPropertyByName("DataFeatureLayer");
                            // Falls back to the "DataFL" property name when "DataFeatureLayer" is
                            // absent.
                            if (dataFLayerProp == null)
                                dataFLayerProp = cplxProp.ComplexProperties.GetPropertyByName("DataFL");

                            // list of OIDs
                            string listOfIDs = dataFLayerProp.SimpleProperties.GetValueByName("ListOfOIDs");
							// Only levels with a non-empty OID list get a cache entry, so levels
							// without one are never treated as standard layers.
							if(!string.IsNullOrEmpty(listOfIDs))
								{
									BACommonInterfacesLib.IDataQuery dataQuery = DatasetUtilities.GetBADataQuery();
									var fileName = dataQuery.get_FeatureClass(glLevelID, DatasetUtilities.CurrentDatasetID);

                                    string l_Dir = dataQuery.get_FullPath(glLevelID, DatasetUtilities.CurrentDatasetID);
                                    // The key is normalized with GetFullPath, just as the lookup
                                    // path below is, so both sides compare in the same form.
                                    string path = System.IO.Path.GetFullPath(l_Dir); // full path without trailing slashes

                                    // layer ID
                                    string layerID = dataFLayerProp.SimpleProperties.GetValueByName("LayerID");

                                    // Each entry maps the data path to a pair: Key holds the layer
                                    // ID and Value holds the OID list. A later level with the same
                                    // path replaces an earlier one.
                                    s_path2LayerProps[path] = new KeyValuePair<string, string>(
                                        layerID, listOfIDs);
									}
                            }

                        s_currentDatasetID = DatasetUtilities.CurrentDatasetID;
                        }

					// find out whether the layer is a standard geography level layer
					string layerPath = System.IO.Path.GetFullPath(m_paramsSupport.Name2Parameter(IN_GEOGRAPHY_LEVEL_LAYER).Value.GetAsText());
					KeyValuePair<string, string> layerProps;
					if (s_path2LayerProps.TryGetValue(layerPath, out layerProps))
                        {
                        useDataFC = true;
                        m_DSLayerID = layerProps.Key;
                        listOfOIDs = layerProps.Value;
                        }
                    else
                        {
                        useDataFC = false;
                        m_DSLayerID = string.Empty;
                        listOfOIDs = string.Empty;
                        }

				}

				// count number of records in input Geography Level feature class
				m_statistics.GLRecordCount = m_inGeographyLevelFeatureClass.FeatureCount(new QueryFilterClass() {WhereClause = "1=1"});
				// An empty geography level layer stops initialization with message 80126 and
				// returns false.
				if(m_statistics.GLRecordCount < 1)
					{
					MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80126, messages);
					return false;
					}

				m_inGeographyLevelIdField = m_paramsSupport.GetField(IN_GEOGRAPHY_LEVEL_ID_FIELD);

				m_inGeorgaphyLevelUnitsTable = m_paramsSupport.DecodeTable(IN_GEOGRAPHY_UNITS_TABLE);


                string inGeographyUnitsIdField = m_paramsSupport.GetGPValueAsText(IN_GEOGRAPHY_UNITS_ID_FIELD);
                int inGeographyUnitsIdFieldIdx = m_inGeorgaphyLevelUnitsTable.FindField(inGeographyUnitsIdField);

				// The unit ID field object is looked up by the name from the parameter text.
				m_inGeographyUnitsIdField = m_inGeorgaphyLevelUnitsTable.Fields.Field[inGeographyUnitsIdFieldIdx];


				string inGeographyUnitsStoreIdField = m_paramsSupport.GetGPValueAsText(IN_GEOGRAPHY_UNITS_STOREID_FIELD);
				int inGeographyUnitsStoreIdFieldIdx = m_inGeorgaphyLevelUnitsTable.FindField(inGeographyUnitsStoreIdField);
				// The store ID field stays null when the name is empty or not found, and that null
				// also forces m_dissolve to false.
				if(inGeographyUnitsStoreIdFieldIdx != -1)
					m_inGeographyUnitsStoreIdField = m_inGeorgaphyLevelUnitsTable.Fields.Field[inGeographyUnitsStoreIdFieldIdx];

				// The && is evaluated before ?:, so this is true only when dissolve is checked and
				// a store ID field exists.
				m_dissolve = (m_paramsSupport.GetBoolValue(IN_DISSOLVE)) && 
					m_inGeographyUnitsStoreIdField != null? true: false;

				m_paramsSupport.UnpackDataElement("OutputFeatureClass");

				// When the table has an OID, the filter requests only that field, so RowCount does
				// not fetch every column.
				QueryFilter filter = new QueryFilterClass();
				if(m_inGeorgaphyLevelUnitsTable.HasOID )
					filter.SubFields = m_inGeorgaphyLevelUnitsTable.OIDFieldName  ;

				m_statistics.GeometryUnitsTableRecordCount = m_inGeorgaphyLevelUnitsTable.RowCount(filter);
				// An empty units table stops initialization with message 80127.
				if(m_statistics.GeometryUnitsTableRecordCount < 1)
					{
					MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80127, messages);
					return false;
					}

				// The progressor runs from 0 to the unit table row count in steps of 1; for
				// example, 1200 rows give 1200 steps.
				ProgressorUtilities.SetRange(m_trackCancel, 0, 
											m_statistics.GeometryUnitsTableRecordCount, 1);

				// Uses the workspace path and type that Validate filled from the output parameter.
				IWorkspace analysisWS = CreateWorkspace(m_workspacePath, m_wsType);
				builder.AnalysisFCName = m_FCName;
				builder.AnalysisWS = analysisWS;
				builder.AppendFields2ResultFC = m_bAppendFields2ResultFC;
				builder.Dissolve = m_dissolve;
				builder.DSLayerID = m_DSLayerID;
				// The ID field is looked up by name in the feature class, because the field object
				// comes from the parameter and carries no index.
				int idGeoLevelIdField = m_inGeographyLevelFeatureClass.FindField(m_inGeographyLevelIdField.Name);
				builder.FeaturesProvider = new GPCreateTAFromSubgeography.LocalFeaturesCollection(m_inGeographyLevelFeatureClass, 
					idGeoLevelIdField, m_nIdxBdsNameFieldName);
				builder.InGeographyUnitsIdFieldName = m_inGeographyUnitsIdField.Name;
				builder.InGeographyUnitsStoreIdField = m_inGeographyUnitsStoreIdField;
				builder.InGeographyUnitsTable = m_inGeorgaphyLevelUnitsTable;
				builder.ListOfDataFCOIDs = listOfOIDs;
				builder.m_trackCancel = m_trackCancel;
				builder.MessageManager = MessageManager;
				// The output spatial reference is the default one for the current dataset, not the
				// input layer's own reference.
				builder.OutputSpatialReference = SRUtilities.CreateDefaultSR(DatasetUtilities.CurrentDataset);
				builder.SummarizeFields = m_bSummarizeFields;
				builder.UseDataFC = useDataFC;
				}
			catch (CancelException)
				{
				// the CancelException we expect and it should not be reported to user. 
				// simply: to pass it further, to notify upper levels.
				throw;
				}
			catch(System.Exception x)
				{
				// Any other failure is wrapped as error 80004 with the function's display name,
				// while cancellation passes through unchanged.
				throw new BAGPException(80004, x, DisplayName);
				}
				
			return true;

			}

		//***********************************************************************
		protected override void ExecuteFunction(IGPMessages messages)
			{
			// Description: Executes the function.
			// Parameters: messages - array of messages.
			// Returns value: -
			builder.ExecuteFunction(messages);
			// The builder's output layer exists only after ExecuteFunction has run, and metadata
			// is filled after that.
			m_outFeatureLayer = builder.AnalysisFL;
			builder.FillMetadata(m_metaValues); 
            // The layer is named after the folder that contains the layer file; for a layer path
            // a\b\c.lyr the name is "b".
            m_outFeatureLayer.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));
			// Failure to save the layer file raises error 80007.
			if(!DBUtilities.SaveLayerFile(m_outFeatureLayer, m_layerPath))
				throw new BAGPException(80007);

			}
		#region IGPFunctionParams Members

		/// <summary>
		/// Not used at this time.
		/// </summary>
		public PointsSelectionMethodEnum PointsSelectionMethod
			{
			get
				{
				// Always reports ExistingPoints, and the setter discards any assigned value.
				return PointsSelectionMethodEnum.ExistingPoints;
				}
			set
				{
				
				}
			}


		#endregion

        /// <summary>
        /// Dataset ID that the static cache was built for. It starts empty, so the first lookup
        /// always builds the cache.
        /// </summary>
        private static string s_currentDatasetID = string.Empty;
		/// <summary>
		/// Shared cache from normalized data path to (layer ID, OID list), rebuilt when the dataset
		/// ID changes.
		/// </summary>
		private static Dictionary<string, KeyValuePair<string, string>> s_path2LayerProps = null;




    }
}
