/*
 * Builds a grid of square polygon cells over a chosen extent as an ArcGIS geoprocessing tool, and
 * can attach demographic summaries to each cell. ParameterInfo declares the tool's parameters.
 * Validate runs as the user edits them: it toggles the two extent inputs, fills the summarization
 * lists from the online service, a BDS layer or the data-collection variables, and checks field
 * limits. It also records the output workspace, name and layer path for later use. InitFunction
 * turns the parameter values into settings on a GridClass business object, ExecuteFunction starts
 * it and saves the resulting layer, and CleanUpFunction resets the per-run state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using dalraRa.Common;
using dalraRa.Common.GEClient;
using dalraRa.ReportingRuntime;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;

using BDSLib;
using BABusinessObjectsLib;
using BACommonInterfacesLib;
using dalraRa.FunctionFactory;
using Geoprocessor=ESRI.ArcGIS.Geoprocessor.Geoprocessor;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// The Guid and ProgId identify this class to COM, so changing either breaks anything
	/// registered against the current values.
	/// </summary>
	[Guid("2959B06B-CE05-43f7-B3E8-6E8627546162"), ProgId("dalraRa.TradeArea.GPGrid")]
	public class GPGrid : BaseGPFunction
	{
		#region NameStrings

		/// <summary>
		/// Parameter names act as lookup keys in m_paramsSupport; ParameterInfo, Validate and
		/// InitFunction must all use the same strings.
		/// </summary>
		public const string IN_EXTENT_WAY								= "ExtentWay";
		/// <summary>
		/// This and the next string are the coded values of the extent-way choice. Validate and
		/// InitFunction compare the parameter text against them, so they work as keys; the visible
		/// captions come from resources.
		/// </summary>
		public static string GET_EXTENT_FROM_LAYER						= "Get extent from the layer";
		public static string INPUT_EXTENT_MANUALLY						= "Enter extent coordinates manually";
		public const string IN_EXTENT_SOURCE_LAYER	 					= "ExtentSourceLayer";
		public const string IN_GRID_EXTENT 								= "Extent";
		public const string IN_GRID_SIZE								= "GridSize";
		public const string IN_GRID_SIZE_UNIT							= "MeasureUnits";
		public const string IN_BDS_FEATURE_LAYER						= "BDSFeatureClass";
		public const string IN_SYMBOLIZATION_FIELD_NAME					= "GridSymbolizationField";
		public const string IN_SELECTED_SUMMARIZATIONS					= "SelectedSummarizations";

		#endregion

		#region Constants

		/// <summary>
		/// Names of the integer identifier fields that GetOutputFields adds to every grid cell.
		/// </summary>
		protected const string		CELL_ID_FIELD_NAME					= "AREA_ID";
		protected const string		ROW_ID_FIELD_NAME					= "ROW_ID";
		protected const string		COLUMN_ID_FIELD_NAME				= "COLUMN_ID";

		/// <summary>
		/// Names of the two string identifier fields added after the integer ones.
		/// </summary>
		protected const string		A_AREA_ID_FIELD_NAME				= "A_AREA_ID";
		protected const string		A_COLUMN_ID_FIELD_NAME				= "A_COLUMNID";

		/// <summary> The numbers of fields added to the resultant feature classes by this tool.
		/// The custom demographic summaries are appended after these fields.
		/// </summary>
		public const int		BASE_FC_FIELDS_COUNT			= 5;

		/// <summary>
		/// Trailing 255-character text field; ExecuteFunction passes it through m_fieldMap to get
		/// the name actually stored in the output.
		/// </summary>
		private const string		LONG_DESCR						= "TA_DESC";
		protected const double		MAX_DENSIFY_PARTS				= 1000d;
		#endregion

		/// <summary>
		/// Localized once per instance in the constructor.
		/// </summary>
		protected readonly string		ERR_FC_CREATION_FAILED;

		#region Protected members
        protected int				m_cellIDFieldIndex				= -1;
        protected int               m_rowIDFieldIndex               = -1;
        protected int               m_columnIDFieldIndex            = -1;
        protected int				m_a_columnIDFieldIndex			= -1;
		protected int				m_a_areaIDFieldIndex			= -1;
        /// <summary>
        /// Filled by InitFunction, either from a clone of the extent layer's area of interest or
        /// from the manual envelope parameter.
        /// </summary>
        protected ESRI.ArcGIS.Geometry.IEnvelope			m_inExtent						= null;
		protected bool					m_inGetExtentFromLayer			= false;
		protected ESRI.ArcGIS.Carto.IFeatureLayer			m_inExtentFL					= null;
        protected ESRI.ArcGIS.Geodatabase.IFeatureClass		m_inBDSFeatureClass				= null;
        protected ESRI.ArcGIS.Geodatabase.ITableFields		m_inBDSTableFields				= null;
		protected string				m_inSymbolizationFieldName;
		/// <summary>
		/// Summarization names chosen by the user; InitFunction puts the symbolization field at the
		/// front when it is not already in the list.
		/// </summary>
		protected ArrayList				m_inSelectedSummarizations		= null;
		protected ArrayList				m_bdsFieldIndices				= new ArrayList();
		protected double				m_inGridSize;
		protected esriUnits				m_inGridSizeUnit;

		protected BABusinessObjectsLib.IBADemoCalcDataSource			m_demoCalcDS					= null;
		protected BABusinessObjectsLib.IBADemoCalcMethodSelector		m_demoCalcMethodSelector		= null;
		/// <summary>
		/// Demographic calculation settings built from the BDS hierarchy in InitFunction and handed
		/// to the grid object.
		/// </summary>
		private ESRI.ArcGIS.esriSystem.IPropertySet				m_demoCalcProps					= null;

		protected ESRI.ArcGIS.Geometry.IPoint[]						m_rowSourcePoints				= null;
		protected ESRI.ArcGIS.Geometry.IPoint[]						m_columnSourcePoints			= null;

		protected ESRI.ArcGIS.Geodatabase.IFeatureBuffer			m_outFeatureBuffer				= null;
		protected ESRI.ArcGIS.Geodatabase.IFeatureCursor			m_outFeatureCursor				= null;
		/// <summary>
		/// Copy of the UseOnlineData parameter taken in InitFunction; it selects which
		/// summarization branch is configured.
		/// </summary>
		private bool m_useOnlineData;
		/// <summary>
		/// Lazy cache for GetDataCollectionVariables; InitFunction and CleanUpFunction set it to
		/// null so the next run reloads it.
		/// </summary>
		private Dictionary<string, Variable> m_dataCollectionVariables;
		#endregion

		/// <summary>
		/// Sets the tool's identity: internal name, localized caption and description, category,
		/// metadata file and help context.
		/// </summary>
		public GPGrid()
		{
			ERR_FC_CREATION_FAILED = RMW.GetStr("IDS_ERR_FC_CREATION_FAILED", typeof(GPGrid));

			m_name = "Grids";
			m_displayName = RMW.GetStr("IDS_GRID_GP_CAPTION", typeof(GPGrid));
			m_category = "Trade Areas";
			m_description = RMW.GetStr("IDS_BUILDS_GRIDS_OF_THE_SIZE", typeof(GPGrid));
			m_funcFactory = FunctionFactoryClass.Instance;
			m_metadataFile = "Grids_ba.xml";
			m_helpContext = 15090015;
		}

		#region ArcGIS GP programming interface

		/// <summary>
		/// Rebuilds the whole parameter list on every read, because m_paramsSupport is cleared
		/// first. On an exception the error dialog is shown and whatever parameters were added so
		/// far are still returned.
		/// </summary>
		public override ESRI.ArcGIS.esriSystem.IArray ParameterInfo
		{
			get
			{
				try
				{
					m_paramsSupport.Clear();
					IGPCodedValueDomain			extentWayDomain = new GPCodedValueDomainClass();
					extentWayDomain.AddStringCode(GPGrid.GET_EXTENT_FROM_LAYER, RMW.GetStr("IDS_GET_EXTENT_FROM_THE", typeof(GPGrid)));
					extentWayDomain.AddStringCode(GPGrid.INPUT_EXTENT_MANUALLY, RMW.GetStr("IDS_ENTER_EXTENT_COORDINATES", typeof(GPGrid)));
					// The extent-way choice defaults to manual coordinates.
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_EXTENT_WAY, RMW.GetStr("IDS_GRID_EXTENT", this), extentWayDomain, INPUT_EXTENT_MANUALLY));

					// The extent layer is optional in the declaration because only the layer mode
					// needs it; Validate enforces emptiness checks in that mode.
					IGPParameterEdit	extLayerParam		= m_paramsSupport.CreateInputFLParam(GPGrid.IN_EXTENT_SOURCE_LAYER, RMW.GetStr("IDS_EXTENT", this));
					extLayerParam.ParameterType	= esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(extLayerParam);
					IGPParameterEdit gridExtentParam = m_paramsSupport.CreateInputParam(IN_GRID_EXTENT, RMW.GetStr("IDS_GRID", this), new GPEnvelopeTypeClass(), "");
					gridExtentParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(gridExtentParam);
					// The cell size defaults to 1.0. Validate checks it against its domain with
					// TestDomain.
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputNumericParam(IN_GRID_SIZE, RMW.GetStr("IDS_GRID_CELL", this), "1.0", 0d));
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputMeasureUnitParam(IN_GRID_SIZE_UNIT, RMW.GetStr("IDS_DISTANCE_UNITS", this)));
					IGPParameterEdit	bdsFLayerParam = m_paramsSupport.CreateInputFLParam(	IN_BDS_FEATURE_LAYER, RMW.GetStr("IDS_LAYER_TO_AGGREGATE", this));
					bdsFLayerParam.ParameterType		= esriGPParameterType.esriGPParameterTypeOptional;					
					m_paramsSupport.AddParameter(bdsFLayerParam);
					IGPParameterEdit bdsGridParam = m_paramsSupport.CreateInputParam(IN_SYMBOLIZATION_FIELD_NAME, RMW.GetStr("IDS_SYMBOLIZATION", this), new GPStringTypeClass(), "");
					bdsGridParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					// The symbolization field depends on the aggregate layer, so its list of
					// choices follows whichever layer is picked.
					bdsGridParam.AddDependency(IN_BDS_FEATURE_LAYER);
					m_paramsSupport.AddParameter(bdsGridParam);


					IGPParameterEdit selectedSummarizationsParam = m_paramsSupport.CreateInputMultiValueParam(IN_SELECTED_SUMMARIZATIONS, RMW.GetStr("IDS_SELECTED_SUMMARIZATIONS", this), new GPStringTypeClass());
					// Any failure while assigning the list control is swallowed, and the parameter
					// keeps its default control.
					try
					{
						// this will work with ArcGIS 9.1 and higher
						selectedSummarizationsParam.ControlCLSID = m_paramsSupport.CreateUID("esriGeoprocessingUI.MdListCtrl");
					}
					catch { }
					selectedSummarizationsParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(selectedSummarizationsParam);
					m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_OUTPUT_FEATURE", this)));
					// Online data is off by default, so the BDS layer path is used.
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam("UseOnlineData", RMW.GetStr("IDS_USE_ONLINE_DATA", this), false));

					m_paramsSupport.RearrangeParameters();
					// After rearranging, UseOnlineData is moved to sit right after the aggregate
					// layer in the dialog.
					m_paramsSupport.ModifyDisplayOrder("UseOnlineData", m_paramsSupport.Name2Parameter(GPGrid.IN_BDS_FEATURE_LAYER).DisplayOrder + 1);
				}
				catch(Exception exc)
				{
					MsgUtilities.ShowErrorDlg(exc);
				}
				return m_paramsSupport.Parameters;
			}
		}

		/// <summary>
		/// Calls base.Validate first so m_paramsSupport holds the current values. res collects
		/// failures from the tests, but the result returned is ParamMessages. Any exception is
		/// shown in a dialog instead of propagating.
		/// </summary>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			base.Validate(paramvalues, updateValues, envMgr);
			
			try
			{
				// Checking the values of the function parameters
				bool		res						= false;

				string		selectedSummarizations	= m_paramsSupport.GetGPValueAsText(IN_SELECTED_SUMMARIZATIONS);

				// Falls back to manual entry when the extent-way value is missing.
				res |= m_paramsSupport.TestStringParam(IN_EXTENT_WAY, INPUT_EXTENT_MANUALLY);
				// Only the input matching the chosen mode is enabled and tested. The disabled one
				// is marked good so an old error on it does not block the tool.
				if(m_paramsSupport.GetStringValue(IN_EXTENT_WAY) == GET_EXTENT_FROM_LAYER)
				{
					m_paramsSupport.EnableParameter(IN_EXTENT_SOURCE_LAYER, true);
					m_paramsSupport.EnableParameter(IN_GRID_EXTENT, false);
					m_paramsSupport.SetGoodParameter(IN_GRID_EXTENT);
					m_paramsSupport.TestEmptiness(IN_EXTENT_SOURCE_LAYER, ref res);
				}
				if(m_paramsSupport.GetStringValue(IN_EXTENT_WAY) == INPUT_EXTENT_MANUALLY)
				{
					m_paramsSupport.EnableParameter(IN_EXTENT_SOURCE_LAYER, false);
					m_paramsSupport.EnableParameter(IN_GRID_EXTENT, true);
					m_paramsSupport.SetGoodParameter(IN_EXTENT_SOURCE_LAYER);
					m_paramsSupport.TestEnvelopeParameter(IN_GRID_EXTENT, ref res);
				}

				// Checks the cell size against its domain and checks that a distance unit is set.
				m_paramsSupport.TestDomain(IN_GRID_SIZE, ref res);
				m_paramsSupport.TestStringParameter(IN_GRID_SIZE_UNIT, ref res);

				// The symbolization field is required only when the aggregate layer itself passed
				// validation.
				if (!m_paramsSupport.IsParameterBad(GPGrid.IN_BDS_FEATURE_LAYER))
				{
					m_paramsSupport.TestRequiredParameter(IN_SYMBOLIZATION_FIELD_NAME, ref res);
				}

				bool useOnlineData = m_paramsSupport.GetBoolValue("UseOnlineData");

				// Online data and a local aggregate layer exclude each other, so the layer is
				// disabled while online data is chosen.
				m_paramsSupport.EnableParameter(GPGrid.IN_BDS_FEATURE_LAYER, !useOnlineData);

				if (useOnlineData)
				{
					// For this account and country combination, UseOnlineData is flagged with
					// message 80307.
					if (AGOUtilities.SignedInWithOrganizationalLevel2Account && Geoenrichment.IsGlobal(Geoenrichment.DefaultCountryInfo))
					{
						m_paramsSupport.SetBadParameter("UseOnlineData", 80307, DisplayName);
					}
					// Lists are refilled only when UseOnlineData has not been validated yet or
					// when values are not being updated. On later update passes the existing lists
					// are kept and the service is not queried again.
					if (!m_paramsSupport.Name2Parameter("UseOnlineData").HasBeenValidated || !updateValues)
					{
						IGPCodedValueDomain selectedSummarizationsDomain = new GPCodedValueDomainClass();
						IGPCodedValueDomain symbolizationDomain = new GPCodedValueDomainClass();
						Variable[] summs;
						try
						{
							// If the service raises a user-info error, the lists stay empty and
							// the message is attached to the summarizations parameter.
							summs = Geoenrichment.GetAllCountrySummarizations(Geoenrichment.DefaultCountryInfo).ToArray();
						}
						catch (BAUserInfoException ex)
						{
							summs = new Variable[] { };
							m_paramsSupport.SetBadParameterText(IN_SELECTED_SUMMARIZATIONS, ex.Message, ex.ID);
						}
						foreach (Variable summ in summs)
						{
							selectedSummarizationsDomain.AddStringCode(summ.Name, summ.Name);
							// The alias is shown when it is not empty; otherwise the name is
							// shown. The stored code is always the name.
							symbolizationDomain.AddStringCode(summ.Name, (summ.Alias != string.Empty) ? summ.Alias : summ.Name);
						}

						m_paramsSupport.SetDomain(IN_SELECTED_SUMMARIZATIONS, selectedSummarizationsDomain);
						m_paramsSupport.SetDomain(IN_SYMBOLIZATION_FIELD_NAME, symbolizationDomain);
					}
				}
				else
				{
					// Same gating as the online branch, keyed on the aggregate layer having been
					// validated.
					if (!m_paramsSupport.Name2Parameter(GPGrid.IN_BDS_FEATURE_LAYER).HasBeenValidated || !updateValues)
					{
						IFeatureLayer bdsFeatureLayer = m_paramsSupport.DecodeFeatureLayer(GPGrid.IN_BDS_FEATURE_LAYER);
						// A layer that is not a BDS layer gets error 80013.
						if (bdsFeatureLayer != null && !Utilities.IsLayerBDS(bdsFeatureLayer))
						{
							m_paramsSupport.SetBadParameter(GPGrid.IN_BDS_FEATURE_LAYER, 80013);
							res = true;
						}

						IGPCodedValueDomain				selectedSummarizationsDomain= new GPCodedValueDomainClass();
						IGPCodedValueDomain				symbolizationDomain			= new GPCodedValueDomainClass();
						// With no layer, the data-collection variables fill both lists, read
						// through the cached dictionary.
						if (m_paramsSupport.IsParameterEmpty(GPGrid.IN_BDS_FEATURE_LAYER))
						{
							//hard-code variables for custom data collection option
							foreach (Variable summ in GetDataCollectionVariables().Values)
							{
								selectedSummarizationsDomain.AddStringCode(summ.Name, summ.Name);
								symbolizationDomain.AddStringCode(summ.Name, (!string.IsNullOrEmpty(summ.Alias)) ? summ.Alias : summ.Name);
							}
						}
						else if (bdsFeatureLayer != null && !m_paramsSupport.IsParameterBad(GPGrid.IN_BDS_FEATURE_LAYER))
						{
							BDSLib.IBDSSummarizations				bdsSums			= DBUtilities.GetBDSSummarizations(bdsFeatureLayer.FeatureClass);
							for (int i = 0; i < bdsSums.Count; i++)
							{
								BDSLib.IBDSSummarization bdsSum = bdsSums.GetSum(i);
								selectedSummarizationsDomain.AddStringCode(bdsSum.Name, bdsSum.Name);
								symbolizationDomain.AddStringCode(bdsSum.Name, (bdsSum.Alias != string.Empty) ? bdsSum.Alias : bdsSum.Name);
							}
						}

						m_paramsSupport.SetDomain(IN_SELECTED_SUMMARIZATIONS, selectedSummarizationsDomain);
						m_paramsSupport.SetDomain(IN_SYMBOLIZATION_FIELD_NAME, symbolizationDomain);
					}
					else if (!m_paramsSupport.Name2Parameter("UseOnlineData").HasBeenValidated || !updateValues)
					{
						m_paramsSupport.SetDomain(IN_SELECTED_SUMMARIZATIONS, (IGPDomain)null);
						m_paramsSupport.SetDomain(IN_SYMBOLIZATION_FIELD_NAME, (IGPDomain)null);
					}
				}

				// Setting 'good' dafaults for the function's parameters located in output specific areas
				if (updateValues && !m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
				{
					// Initializing default workspace (where output will be placed)
					m_paramsSupport.GenerateDefaultOutputPath(null, "OutputFeatureClass", "");
					// Initializing default output name (if the user didn't specified it)
					m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
				}

				// Checks that an output location is set before it is unpacked below.
				m_paramsSupport.TestOutputDataElementParameter("OutputFeatureClass", ref res);

				// Checking the output parameter values
				IGPValue		gpName						= m_paramsSupport.UnpackGPValue("OutputFeatureClass");
				IGPMessages			msges						= new GPMessagesClass();
				// Fills m_wsType, m_workspacePath, m_FCName and m_layerPath. InitFunction and
				// ExecuteFunction read these later, so the output must be validated before the
				// tool runs.
				GPFunctionUtilities.ValidateOutputFeatureClass(gpName, msges, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
				if(!m_paramsSupport.Name2Parameter(IN_SELECTED_SUMMARIZATIONS).HasBeenValidated || !updateValues)
				{
					// Example: in a non-file-geodatabase workspace the limit is 256, so 252
					// selections plus the 5 base fields gives 257 and triggers error 80025 with
					// both numbers.
					int fieldsMax	= (m_wsType == DBUtilities.WorkspaceType.FILE_GEODATABASE_WT) ? 1024 : 256;
					ArrayList selectedSum = m_paramsSupport.GetMultiValuesList(IN_SELECTED_SUMMARIZATIONS);
					if(selectedSum.Count > 0 && selectedSum.Count + GPGrid.BASE_FC_FIELDS_COUNT > fieldsMax)
					{
						m_paramsSupport.SetBadParameter(IN_SELECTED_SUMMARIZATIONS, 80025, (selectedSum.Count + GPGrid.BASE_FC_FIELDS_COUNT).ToString(), fieldsMax.ToString());
					}
				}
			}
			catch(Exception exc)
			{
				MsgUtilities.ShowErrorDlg(exc);
			}
			return m_paramsSupport.ParamMessages;
		}

		/// <summary>
		/// Reads parameters into fields and configures a new GridClass through its interfaces.
		/// Returns true on success. CancelException passes through unchanged; any other error is
		/// wrapped as BAGPException 80004.
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{
			try
			{
				base.InitFunction(messages);

				ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_INITIALIZING", this));

				// Dropped so this run reloads the data-collection variables.
				m_dataCollectionVariables = null;
				m_baboFunction = new GridClass();
				IGridParameters		gridParams							= (IGridParameters)m_baboFunction;

				m_inGetExtentFromLayer									= (m_paramsSupport.GetStringValue(IN_EXTENT_WAY) == GPGrid.GET_EXTENT_FROM_LAYER);
				// A decode failure is ignored because the extent layer is optional in manual mode.
				try
				{
					m_inExtentFL										=  m_paramsSupport.DecodeFeatureLayer(IN_EXTENT_SOURCE_LAYER);
				}
				catch
				{
				}

				// The area of interest is cloned so that assigning a spatial reference below does
				// not change the layer's own envelope.
				if(m_inGetExtentFromLayer)
					m_inExtent											= ((IClone)m_inExtentFL.AreaOfInterest).Clone() as IEnvelope;
				else
					m_inExtent											= m_paramsSupport.GetEnvelopeValue(IN_GRID_EXTENT);
				
				// An extent without a spatial reference is taken to be WGS84.
				if(m_inExtent.SpatialReference == null)
					m_inExtent.SpatialReference 						= SRUtilities.CreateWGS84SR();
				
				// Rejects extents with no area with error 80156, for example one built from a
				// single point, whose width and height are both 0.
				if(m_inExtent.IsEmpty || m_inExtent.Height == 0 || m_inExtent.Width == 0)
					throw new BAGPUserInfoException(80156);

				gridParams.Extent										= m_inExtent;
				
				m_inGridSize											= m_paramsSupport.GetDoubleValue(IN_GRID_SIZE);
				m_inGridSizeUnit										= m_paramsSupport.GetMeasureUnit(IN_GRID_SIZE_UNIT);
				gridParams.GridCellSize									= m_inGridSize;
				gridParams.DistanceUnit									= (int)m_inGridSizeUnit;

				m_inSymbolizationFieldName								= m_paramsSupport.GetStringValue(IN_SYMBOLIZATION_FIELD_NAME);
				m_inSelectedSummarizations 								= m_paramsSupport.GetMultiValuesList(IN_SELECTED_SUMMARIZATIONS);
				// Example: selections [A, B] with symbolization field C become [C, A, B]. An empty
				// symbolization name leaves the list as it is.
				if (m_inSymbolizationFieldName != string.Empty && !m_inSelectedSummarizations.Contains(m_inSymbolizationFieldName))
					m_inSelectedSummarizations.Insert(0, m_inSymbolizationFieldName);
				gridParams.SymbolizationFieldName						= m_inSymbolizationFieldName;

				IFeatureLayer featureLayer								= null;
				// Gives both the layer and its feature class; the table-fields view is taken from
				// the layer.
				m_paramsSupport.DecodeFeatureLayer(GPGrid.IN_BDS_FEATURE_LAYER, out featureLayer, out m_inBDSFeatureClass);
				m_inBDSTableFields										= featureLayer as ESRI.ArcGIS.Geodatabase.ITableFields;

				m_useOnlineData = m_paramsSupport.GetBoolValue("UseOnlineData");
				if (m_useOnlineData)
				{
					// Empty names are dropped. If none remain, no online method or selection is
					// set on the grid.
					string[] selSums = m_inSelectedSummarizations.Cast<string>().Where(x => !string.IsNullOrEmpty(x)).ToArray();
					if (selSums.Length > 0)
					{
						var summs = Geoenrichment.GetDefaultSummarizations();
                        var onlineMethod = new OnlineDemoCalcMethodGE(selSums.Select(x => summs[x]));
						
						((IDemoCalcSettingsGE)m_baboFunction).ExternalDemoCalcMethod = onlineMethod;
						gridParams.SelectedSummarizations = selSums;
					}
				}
				else
				{
					// For a BDS class, the grid aggregates from that class using its own
					// summarizations and demographic settings.
					if (Utilities.IsFeatureClassBDS(m_inBDSFeatureClass))
					{
						gridParams.AggregateFC								= m_inBDSFeatureClass;
						BDSLib.IBDSSummarizations			bdsSums			= DBUtilities.GetBDSSummarizations(m_inBDSFeatureClass);
						if (m_inSelectedSummarizations.Count > 0)
						{
							// Each selected name must exist among the BDS summarizations. A
							// missing one throws, and the outer catch rewraps the error as 80004
							// with the tool name.
							for (int i = 0; i < m_inSelectedSummarizations.Count; i++)
							{
								if (bdsSums.FindSummarization((string)m_inSelectedSummarizations[i]) == -1)
								{
									throw new BAGPException(80004,null,"Can't find one of the selected summarizations");
								}
							}
							string[] selSums = new string[m_inSelectedSummarizations.Count];
							int idx = 0;
							foreach (object obj in m_inSelectedSummarizations)
							{
								selSums[idx++] = (string)obj;
							}
							gridParams.SelectedSummarizations = selSums;
						}

						// If the reader does not support IBDSReader2, the hierarchy stays null and
						// the settings are built without it.
						DemoCalcSettings					demoSettings	= new DemoCalcSettings();
						BDSLib.IBDSReader2					bdsReader		= Utilities.GetBDSReader(m_inBDSFeatureClass) as BDSLib.IBDSReader2;
						BDSLib.IBDSHierarchy				bdsHierarchy	= null;
						if(bdsReader != null)				bdsHierarchy	= bdsReader.Hierarchy;
						m_demoCalcProps										= demoSettings.GetPropertySet(bdsHierarchy);
						((IDemoCalcSettings)m_baboFunction).DemoCalcSettings = m_demoCalcProps;

						DatasetUtilities.GetDSDQObjects(out IDSDataset dsrAO, out IDataQuery dqrAO);
						gridParams.CurrentDataset								= dsrAO;
						gridParams.DataQuery									= dqrAO;
					}
					else if (m_inSelectedSummarizations.Count > 0)
					{
						var selSums = m_inSelectedSummarizations.Cast<string>().Where(x => !string.IsNullOrEmpty(x)).ToArray();
						if (selSums.Length > 0)
						{
							var summs = DataCollectionHelper.GetVariablesDict();
							var selectedMethod = new DataCollectionDemoCalcMethod(selSums.Select(x => summs[x]));
							((IDemoCalcSettingsGE)m_baboFunction).ExternalDemoCalcMethod = selectedMethod;

							// Registers cleanup so that method's cached data is released when the
							// run ends.
							AddCleanupHandler(() => selectedMethod.CleanUpCachedData());

							gridParams.SelectedSummarizations = selSums;
						}
					}
				}

				IDataElement	outDT							= m_paramsSupport.UnpackDataElement("OutputFeatureClass");

				// Any existing output is deleted before the workspace is opened and the grid
				// writes its class.
				DeleteOutput(outDT);

				// Uses the workspace path and type recorded during Validate.
				IWorkspace		outputWS						= CreateWorkspace(m_workspacePath, m_wsType);
				
				((IOutputParameters)m_baboFunction).AnalysisWS				= outputWS;
				((IOutputParameters)m_baboFunction).AnalysisFCName			= m_FCName;

				return true;
			}
			catch(CancelException)
			{
				throw;
			}
			catch(Exception exc)
			{
				throw new BAGPException(80004,exc,DisplayName);
			}
		}

		/// <summary>
		/// Runs the grid object, then fills metadata for the output and saves it as a layer file at
		/// m_layerPath.
		/// </summary>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			IFeatureLayer outFeatureLayer 				= null;
			try
			{
				ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_BUILDING_GRID", this));
				try
				{
					// The output item is added in finally, so it is registered even when Start
					// throws.
					m_baboFunction.Start(m_trackCancel);
				}
				finally
				{
					AddOutputItem(m_baboFunction);
				}

				m_metaValues.IDField									=  CELL_ID_FIELD_NAME;
				m_metaValues.FeatureLayer								= outFeatureLayer;
				m_metaValues.LongDescriptionFieldName					= m_fieldMap.OrigName2FixedName(LONG_DESCR);
				outFeatureLayer											= ((IOutputParameters)m_baboFunction).AnalysisFL;
				// The layer takes its folder's name: for the path X\Grids\out.lyr,
				// GetDirectoryName gives X\Grids and GetFileName then gives Grids.
				outFeatureLayer.Name									= System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(m_layerPath));

				m_metaValues.FeatureLayer								= outFeatureLayer;

				// Source-layer metadata is recorded only when an extent layer was decoded.
				if(m_inExtentFL != null)
				{
					m_metaValues.AnalysisLayerPath						= DBUtilities.GetFeatureClassPath(m_inExtentFL.FeatureClass);
					MetadataValues	mv									= new MetadataValues(m_inExtentFL);
					m_metaValues.AnalysisLayerName						= mv.LayerName;
				}
			}
			catch(CancelException)
			{
				throw;
			}
			catch (System.Runtime.InteropServices.COMException exc)
			{
				// This one COM error code is turned into the localized message stored under the
				// multiple-country resource key. Other COM errors go to
				// HandleOnlineExceptionFromCom and are then rethrown.
				if (exc.ErrorCode == -2147217407)
				{
					throw new BAUserInfoException(RMW.GetStr("IDS_HOT_SPOTS_MULTIPLE_COUNTRY_ERROR", this));
				}
				else
				{
					Utilities.HandleOnlineExceptionFromCom(exc);
					throw;
				}
			}
			catch(Exception exc)
			{
				// Any other failure is wrapped as BAGPException 80157.
				throw new BAGPException(80157,exc);
			}

			ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CREATING_RENDERER_AND", this));
			// Failing to write the layer file raises 80007.
			if(!DBUtilities.SaveLayerFile(outFeatureLayer, m_layerPath))
				throw new BAGPException(80007);

			// Releases the COM layer, then clears the metadata reference to it.
			if (outFeatureLayer != null) 
				if (System.Runtime.InteropServices.Marshal.IsComObject(outFeatureLayer)) System.Runtime.InteropServices.Marshal.ReleaseComObject(outFeatureLayer);
			m_metaValues.FeatureLayer								= null;
		}

		/// <summary>
		/// Resets per-run inputs after the base cleanup. The unit returns to miles and the size to
		/// 0.
		/// </summary>
		protected override void CleanUpFunction()
		{
			base.CleanUpFunction();
			m_inExtent												= null;
			m_inBDSFeatureClass										= null;
			m_inBDSTableFields										= null;
			m_inGridSize											= 0.0;
			m_inGridSizeUnit										= esriUnits.esriMiles;
			m_inSymbolizationFieldName								= "";
			m_outFeatureBuffer										= null;
			m_outFeatureCursor										= null;
			m_demoCalcProps											= null;
			m_demoCalcMethodSelector								= null;
			m_demoCalcDS											= null;
			m_dataCollectionVariables                               = null;
		}
		#endregion

		#region protected members

        /// <summary>
        /// Builds the output schema in this order: polygon shape, three integer identifiers, two
        /// string identifiers, optional summary fields, and the long description. The spatial
        /// reference is the default for the current dataset.
        /// </summary>
        protected override IFields GetOutputFields()
		{
			IFieldsEdit					fields							= new FieldsClass();

			IFieldEdit					field							= null;
			IGeometryDefEdit			geomEdit						= new GeometryDefClass();
			geomEdit.GeometryType										= esriGeometryType.esriGeometryPolygon;
			// One spatial index grid level with size 10.0.
			geomEdit.GridCount											= 1;
			geomEdit.set_GridSize(0, 10.0);
			geomEdit.AvgNumPoints										= 2;
			geomEdit.HasM												= false;
			geomEdit.HasZ												= false;

			ISpatialReference bdsSR										= SRUtilities.CreateDefaultSR(DatasetUtilities.CurrentDataset);
			geomEdit.SpatialReference									= bdsSR;
			
			IFieldEdit					shapeField						= new FieldClass();
			shapeField.Name												= "Shape";
			shapeField.AliasName										= "Geometry";
			shapeField.Type												= esriFieldType.esriFieldTypeGeometry;
			shapeField.GeometryDef										= geomEdit;
			fields.AddField(shapeField);

			field														= new FieldClass();
			field.Name													= CELL_ID_FIELD_NAME;
			field.AliasName												= CELL_ID_FIELD_NAME;
			field.Type													= esriFieldType.esriFieldTypeInteger;
			fields.AddField(field);

			field														= new FieldClass();
            field.Name                                                  = ROW_ID_FIELD_NAME;
            field.AliasName                                             = ROW_ID_FIELD_NAME;
            field.Type                                                  = esriFieldType.esriFieldTypeInteger;
            fields.AddField(field);

            field                                                       = new FieldClass();
            field.Name                                                  = COLUMN_ID_FIELD_NAME;
            field.AliasName                                             = COLUMN_ID_FIELD_NAME;
            field.Type                                                  = esriFieldType.esriFieldTypeInteger;
            fields.AddField(field);
			
			field														= new FieldClass();
			field.Name													= A_COLUMN_ID_FIELD_NAME;
			field.AliasName												= A_COLUMN_ID_FIELD_NAME;
			field.Type													= esriFieldType.esriFieldTypeString;
			// A_COLUMNID is as long as the longest BDS field name; A_AREA_ID holds up to 20
			// characters.
			field.Length												= (int)BDSLib.BDSSystemNamesLimits.MAX_FIELD_NAME_LENGTH;
			fields.AddField(field);

			field														= new FieldClass();
			field.Name													= A_AREA_ID_FIELD_NAME;
			field.AliasName												= A_AREA_ID_FIELD_NAME;
			field.Type													= esriFieldType.esriFieldTypeString;
			field.Length												= 20;
			fields.AddField(field);

			// Summary fields are added only when m_demoCalcDS is set. A name found in the BDS
			// class copies that field's definition; otherwise a double with precision 15 and scale
			// 2 is used. Either way the field is editable and takes the selected name.
			if(m_demoCalcDS != null)
			{
				int				bdsFieldIndex							= -1;
                for (int i = 0; i < m_inSelectedSummarizations.Count; i++)
                {
                    bdsFieldIndex = m_inBDSFeatureClass.FindField((string)m_inSelectedSummarizations[i]);
                    if (bdsFieldIndex >= 0)
                    {
                        field = (IFieldEdit)CloneField(m_inBDSFeatureClass.Fields.get_Field(bdsFieldIndex));
                        field.Editable = true;
                        field.Name = (string)m_inSelectedSummarizations[i];
                    }
                    else
                    {
                        field = new FieldClass();
                        field.Type = esriFieldType.esriFieldTypeDouble;
                        field.Length = 16;
                        field.Precision = 15;
                        field.Scale = 2;
                        field.Editable = true;
                        field.Name = (string)m_inSelectedSummarizations[i];
                    }

                    fields.AddField(field);
				}
			}
			IFieldEdit		longDescrField		= new FieldClass();
			longDescrField.Type					= esriFieldType.esriFieldTypeString;
			longDescrField.Name					= LONG_DESCR;
			longDescrField.Length				= 255;
			fields.AddField(longDescrField);

			return fields;
		}

		/// <summary>
		/// Loads the data-collection variables on first use and returns the same dictionary until
		/// the cache is reset.
		/// </summary>
		protected Dictionary<string, Variable> GetDataCollectionVariables()
		{
			if (m_dataCollectionVariables == null)
			{
				m_dataCollectionVariables = DataCollectionHelper.GetVariablesDict();
			}
			return m_dataCollectionVariables;
		}

		/// <summary>
		/// Returns a copy made through IClone, so renaming or editing it leaves the source class's
		/// field unchanged.
		/// </summary>
		private IField CloneField(IField field)
		{
			return (IField)((IClone)field).Clone();
		}
		#endregion

	}
}
