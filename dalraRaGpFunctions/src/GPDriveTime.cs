/*
 * Builds drive-time trade areas as a geoprocessing tool: it declares the tool's parameters,
 * re-checks and cross-links them on each validation pass, and at run time configures a
 * DriveTimeBuilder business object that solves the service areas. ParameterInfo has to be read
 * before the other members run, because it is the only place that fills the solver and algorithm
 * tables that Validate, InitFunction and UseStreetHierarchy index into. Validate also stores the
 * traversed-streets output location, and InitFunction later hands it to the builder. InitFunction
 * either returns early in a non-worker process when background execution is on, or loads every
 * option into the builder. ExecuteFunction then runs the builder or the background helper,
 * registers and saves the output layers, records report metadata and releases the COM objects, and
 * CleanUpFunction returns all per-run fields to their initial values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;

using dalraRa.Common;

using BACommonInterfacesLib;

using esriUnits = ESRI.ArcGIS.esriSystem.esriUnits;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// The Guid and ProgId identify this class to COM, so anything that creates the tool by CLSID
	/// or ProgId depends on these exact values.
	/// </summary>
	[Guid("7E6D4749-DE10-4feb-9C33-5C8C23596F8D")]
	[ProgId("dalraRa.TradeArea.GPDriveTime")]
	public class GPDriveTime : BaseGPFunction, BAInterfaces.IGPFunctionParams
	{
		/// <summary>
		/// Parameter names used as keys for every m_paramsSupport lookup; changing a string changes
		/// the name under which the tool exposes that parameter.
		/// </summary>
		public const string SITES_LAYER = "InputFeatureLayer";
		public const string SITES_ID_FIELD_NAME = "IDField";
		public const string SITES_FILTER = "PointsFilter";
		public const string SHOW_TRAVERCE_STREETS = "ShowTraverceStreets";
		public const string JOIN_STREET_ATTR = "JoinStreetAttr";
		public const string RING_SIZES = "Radius";
		public const string IN_DISTANCE_UNIT = "MeasureUnits";
		public const string IN_DONUT = "Donut";
		public const string BORDER_SHAPE = "BorderShape";
		public const string NON_OVERLAPPED = "RemoveOverlap";
		public const string USE_SMDT = "UseSMDT";

		/// <summary>
		/// The SOLVER_ID parameter holds an algorithm name taken from m_algorithms, not a solver
		/// ID; GetCurrentSolverID converts the one into the other.
		/// </summary>
		public const string SOLVER_ID = "Solver_Id";
		public const string BARRIER_FEATURE_CLASSES = "BarrierFeatureClasses";
		public const string TRAVEL_MODE = "TravelMode";
		public const string OUT_TRAVERSE_FEATURE_CLASS = "OutTraveseFeatureClass";

		/// <summary>
		/// Name given to the geometry field of the traversed-streets feature class.
		/// </summary>
		private const string SHAPE_FIELD = "SHAPE";

		/// <summary>
		/// The two double fields added to the traversed-streets output;
		/// CreateOutputTraverseFeatureLayer looks them up again by these names.
		/// </summary>
		private const string TIME_COST = "COST";
		private const string TIME_COSTFO = "COSTFO";
		private const string SOLVER_PROP_NAME = "Solver";
		private const string ALIAS_PROP_NAME = "Alias";
		private const string NAME_PROP_NAME = "Name";

		/// <summary>
		/// Output field sizes; AREA_ID_FIELD_LENGTH is also used as the length of the COST and
		/// COSTFO fields.
		/// </summary>
		protected const int AREA_ID_FIELD_LENGTH = 20;
		protected const int RING_FIELD_LENGTH = 5;
		protected const int RING_DEFN_FIELD_LENGTH = 16;
		protected const int RING_DEFN_FIELD_PRECISION = 7;
		protected const int RING_DEFN_FIELD_SCALE = 2;
		protected const int AREA_DESC_FIELD_LENGTH = 40;

		// Unit codes starting from this value denote time units
		private const int TIME_UNITS_START = 13;

		protected ArrayList m_radiiCol;

		protected int taDescFieldIndex = -1;
		protected int storeDescFieldIndex = -1;

		protected string startDescTA = string.Empty;
		protected string finishDescTA = string.Empty;

		/// <summary>
		/// Set only when background execution is enabled and this process is not the worker;
		/// ExecuteFunction then delegates to it and disposes and clears it in its finally block.
		/// </summary>
		private BackgroundGpExecutorHelper m_backgroundGpExecutor;
		private BAServiceAreaSolversFactory m_solverFactory;
		/// <summary>
		/// Lookup tables filled while ParameterInfo is read: m_solvers is keyed by SolverID and
		/// m_algorithms by algorithm name.
		/// </summary>
		private Dictionary<string, IServiceAreaSolverInfo> m_solvers;
		private Dictionary<string, ServiceAreaAlgorithm> m_algorithms;

		protected readonly string ERR_ID_FIELD;
		protected readonly string ERR_RING_COLLECTION;
		protected readonly string ERR_RING_PROP_FIELD;
		protected readonly string ERR_RING_PROP_VALUE;

		public bool m_fromGPF = true;
		/// <summary>
		/// When false, InitFunction does not pass the environment's analysis extent to the builder;
		/// CleanUpFunction sets it back to true.
		/// </summary>
		public bool m_IsExtentNeeded = true;

		protected IFeatureLayer m_inFeatureLayer = null;
		protected IFeatureClass m_inFeatureClass = null;
		protected string m_inIDFldOfPoint = string.Empty;
		protected int m_inNumIDFldOfPoint = -1;
		protected string m_inPointsFilter = string.Empty;
		protected esriUnits m_inDistanceUnit = esriUnits.esriUnknownUnits;
		protected string m_sDistanceUnit = string.Empty;
		protected double m_dRatio = 1.0;
		protected bool m_donut = false;
		protected ISpatialReference m_pSpatialRef = null;
		protected IFeatureCursor m_inFeatureCursor = null;
		protected IFeature m_inFeature = null;
		protected IFeatureLayer m_outFeatureLayer = null;
		protected IFeatureBuffer m_outFeatureBuffer = null;
		protected IFeatureCursor m_outFeatureCursor = null;
		protected int m_nRingFld = -1;
		protected int m_nRingDefnFld = -1;
		protected int m_nAreaIDFld = -1;
		protected int m_nAreaDescFld = -1;
		protected int m_nPointIDFld = -1;
		protected int m_ringCount = 0;
		/// <summary>
		/// Decides whether GetOutputTraverseFields copies the street feature class's attribute
		/// fields; CleanUpFunction resets it to false.
		/// </summary>
		private bool m_joinAttribute = false;

		/// <summary>
		/// Maps each requested traversed-output field name to the name actually created;
		/// CreateOutputTraverseFeatureClass fills it.
		/// </summary>
		private Hashtable m_origOutFieldName2fixedFieldNameTrav = new Hashtable(12);
		/// <summary>
		/// The builder that does the solving; InitFunction creates and configures it, and
		/// ExecuteFunction runs and releases it.
		/// </summary>
		private BABusinessObjectsLib.DriveTimeBuilder m_DTBuilder = null;

		private IFeatureBuffer m_outTravFeatureBuffer = null;
		private IFeatureCursor m_outTravFeatureCursor = null;
		/// <summary>
		/// Index and name of the store ID field in the traversed output; the name comes from the
		/// store ID field that GetOutputTraverseFields clones.
		/// </summary>
		private int m_idxStoreTravIDField = -1;
		private string m_storeTravName = string.Empty;
		private int m_cost = -1;
		private int m_costfo = -1;
		/// <summary>
		/// Names of the street attribute fields copied into the traversed output, used as a set,
		/// since every value stored is 0.
		/// </summary>
		SortedList m_strNames = new SortedList();

		Hashtable m_convertedUnits = new Hashtable();
		Hashtable m_storeIDHash = new Hashtable();
		/// <summary>
		/// Workspace path, workspace type, class name and layer file path of the traversed-streets
		/// output. Validate fills them only when the show-streets option is on; InitFunction and
		/// ExecuteFunction read them.
		/// </summary>
		private string m_travWorkspacePath = string.Empty;
		private DBUtilities.WorkspaceType m_travWsType = DBUtilities.WorkspaceType.NONE;
		private string m_travFCName = "";
		private string m_traverceLayerPath = string.Empty;
		/// <summary>
		/// Solver seen on the previous Validate call; comparing against it limits the barrier and
		/// travel-mode updates to the moment the selection changes.
		/// </summary>
		private string m_curSolverID = "";
		private string edgeNnames = string.Empty;
		/// <summary>
		/// Capability flags per SolverID. TuneSolversRelatedData fills them, and Validate uses them
		/// to enable the donut and remove-overlap options or to force them off.
		/// </summary>
		private Dictionary<string, bool> m_solverSupportsDonuts = new Dictionary<string, bool>();
		private Dictionary<string, bool> m_solverSupportsNonOverlappedRings = new Dictionary<string, bool>();
		private BAInterfaces.PointsSelectionMethodEnum m_PointsSelectionMethod = BAInterfaces.PointsSelectionMethodEnum.CIRCLE;

		/// <summary>
		/// Loads localized error and display strings through RMW and sets the name, category,
		/// description, metadata file and help context that the base class reports.
		/// </summary>
		public GPDriveTime()
		{
			ERR_ID_FIELD = RMW.GetStr("IDS_ERR_ID_FIELD", this);
			ERR_RING_COLLECTION = RMW.GetStr("IDS_ERR_RING_COLLECTION", this);
			ERR_RING_PROP_FIELD = RMW.GetStr("IDS_ERR_RING_PROP_FIELD", this);
			ERR_RING_PROP_VALUE = RMW.GetStr("IDS_ERR_RING_PROP_VALUE", this);

			m_name = "DriveTime";
			m_displayName = RMW.GetStr("IDS_GP_DRIVE_TIME_DNAME", this);
			m_category = "Trade Areas";
			m_description = RMW.GetStr("IDS_GP_DRIVE_TIME_DESCR", this);

			m_funcFactory = FunctionFactory.FunctionFactoryClass.Instance;

			// Optional. Put it if this tool has own metadata file that
			// overwrites tool general metadata parameters (author, version, etc).
			//
			m_metadataFile = "DriveTime_ba.xml";

			m_helpContext = 15090004;
		}

		/// <summary>
		/// Only the main output feature class parameter gets a renderer; every other parameter gets
		/// null.
		/// </summary>
		public override object GetRenderer(IGPParameter param)
		{
			if (param.Name == "OutputFeatureClass")
				return m_renderer;

			return null;
		}

		/// <summary>
		/// Rebuilds m_solvers from the factory. Dictionary.Add throws on a repeated SolverID, and
		/// the catch in ParameterInfo then shows that error in a dialog.
		/// </summary>
		private void InitSolversList()
		{
			m_solvers = new Dictionary<string, IServiceAreaSolverInfo>();
			foreach (IServiceAreaSolverInfo sol in BAServiceAreaSolversFactory.Solvers)
			{
				m_solvers.Add(sol.SolverID, sol);
			}
		}

		/// <summary>
		/// Rebuilds m_algorithms keyed by algorithm name. Whether street-hierarchy algorithms are
		/// listed depends on Utilities.CanUseStreetsHierarchy, and a repeated name makes Add throw.
		/// </summary>
		public void InitAlgorithmsList()
		{
			m_algorithms = new Dictionary<string, ServiceAreaAlgorithm>();
			foreach (ServiceAreaAlgorithm algo in BAServiceAreaSolversFactory.GetAllAlgorithms(Utilities.CanUseStreetsHierarchy(), false))
			{
				m_algorithms.Add(algo.Name, algo);
			}
		}

		/// <summary>
		/// Caches two capability flags per solver. Only solvers that implement IServiceAreaSolver2
		/// can report them; any other solver is recorded as supporting neither donuts nor
		/// non-overlapped areas, so Validate turns both options off for it.
		/// </summary>
		private void TuneSolversRelatedData()
		{
			m_solverSupportsDonuts.Clear();
			m_solverSupportsNonOverlappedRings.Clear();
			foreach (KeyValuePair<string, IServiceAreaSolverInfo> sol in m_solvers)
			{
				IServiceAreaSolverInfo mgrInterface = sol.Value;
				IServiceAreaSolver2 solverColtrolInterface = mgrInterface as IServiceAreaSolver2;

				if (null != solverColtrolInterface)
				{
					m_solverSupportsDonuts[mgrInterface.SolverID] = solverColtrolInterface.SupportDonuts;
					m_solverSupportsNonOverlappedRings[mgrInterface.SolverID] = solverColtrolInterface.SupportNonOverlappedAreas;
				}
				else
				{
					m_solverSupportsDonuts[mgrInterface.SolverID] = false;
					m_solverSupportsNonOverlappedRings[mgrInterface.SolverID] = false;
				}
			}
		}

		/// <summary>
		/// Builds the domain for the solver parameter. Each code is an algorithm name, and its
		/// label is the alias, or the name if reading Alias throws. Because the codes are names,
		/// the parameter value has to go through m_algorithms to reach a SolverID.
		/// </summary>
		private IGPCodedValueDomain CreateAlgorithmsDomain()
		{
			IGPCodedValueDomain gpCodedValueDomain = new GPCodedValueDomainClass();
			foreach (KeyValuePair<string, ServiceAreaAlgorithm> kvp in m_algorithms)
			{
				string displayValue = null;
				try { displayValue = kvp.Value.Alias; }
				catch { displayValue = kvp.Value.Name; }
				gpCodedValueDomain.AddStringCode(kvp.Value.Name, displayValue);
			}
			return gpCodedValueDomain;
		}

		/// <summary>
		/// Returns array of parameters. Now we are using exact number of parameters.
		/// </summary>
		public override IArray ParameterInfo
		{
			// The parameter list is rebuilt from scratch on every read. Each read also refreshes
			// m_algorithms, m_solvers and the capability flags that the rest of the class relies
			// on.
			get
			{
				try
				{
					m_paramsSupport.Clear();
                    string tempDesc = RMW.GetStr("IDS_STORE_LAYER", this);
                    // Add "Input trade area sites" layer
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(
                        SITES_LAYER,
						tempDesc));

					// Add "Site ID" 
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID(
						SITES_ID_FIELD_NAME,
						RMW.GetStr("IDS_STORE_ID_FIELD", this),
						SITES_LAYER,
						null));

					// The sites-filter helper creates three linked parameters; the main one
					// depends on the layer and the ID field, so its choices follow them.
					IGPParameterEdit pSitesFilterParamEdit = null;
					IGPParameterEdit pSitesFilterSelectedOnlyParamEdit = null;
					IGPParameterEdit pSitesFilterClipOutputEdit = null;
					m_paramsSupport.CreateInputSitesFilterParam(out pSitesFilterParamEdit, out pSitesFilterSelectedOnlyParamEdit, out pSitesFilterClipOutputEdit);
					pSitesFilterParamEdit.AddDependency(SITES_LAYER);
					pSitesFilterParamEdit.AddDependency(SITES_ID_FIELD_NAME);
					m_paramsSupport.AddParameter(pSitesFilterParamEdit);
					m_paramsSupport.AddParameter(pSitesFilterSelectedOnlyParamEdit);
					m_paramsSupport.AddParameter(pSitesFilterClipOutputEdit);

					// "Ring widths" double list parameter
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputMultiValueParam(
						RING_SIZES,
						RMW.GetStr("IDS_GP_P_DRIVE_TIME", this),
						new GPDoubleTypeClass()));

                 		// "Units" 
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputDriveTimeMeasureUnitParam(
						IN_DISTANCE_UNIT,
                        RMW.GetStr("IDS_GP_P_MEASURE_UNITS", this),
						false));

					// "Output trade data" 
					m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputFCParam(
						"OutputFeatureClass",
                        RMW.GetStr("IDS_OUTPUT_FC", this)), new string[] { SITES_LAYER });

					// "Create donut"
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(
						IN_DONUT,
                        RMW.GetStr("IDS_GP_P_CREATE_DONUT", this), false));

					// Detailed border and remove overlap both default to off; Validate later
					// disables remove overlap for solvers that cannot produce non-overlapped
					// areas.
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(
						BORDER_SHAPE,
                        RMW.GetStr("IDS_GP_P_CREATE_DETAILED_BORDER", this), false));

					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(
						NON_OVERLAPPED,
						RMW.GetStr("IDS_REMOVE_OVERLAP", this), false));

                    // "Solver Id"
                    InitAlgorithmsList();
                    IGPCodedValueDomain algorithmsDomain = CreateAlgorithmsDomain();
                    // The StreetMap flag starts as true only when the algorithm chosen by
                    // GetEnabledAlgorithmID is named StreetMap; Validate rewrites it whenever the
                    // solver changes.
                    bool useSMDT = (GetEnabledAlgorithmID(algorithmsDomain) == "StreetMap");
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(
                        USE_SMDT,            
                        RMW.GetStr("IDS_USE_SMDT", this),  useSMDT));

					IGPParameterEdit paramShowTraverseStreets = m_paramsSupport.CreateInputBoolParam(
						SHOW_TRAVERCE_STREETS,
                        RMW.GetStr("IDS_GP_P_DISP_TRAV_STREETS_AS_NEW_LYR", this), false);
					m_paramsSupport.AddParameter(paramShowTraverseStreets);

					// "Join attributes..." boolean parameter
					IGPParameterEdit paramJoinAttr = m_paramsSupport.CreateInputBoolParam(
						JOIN_STREET_ATTR,
						RMW.GetStr("IDS_GP_JOIN_STREETS", this), false);
					m_paramsSupport.AddParameter(paramJoinAttr);

					
					// "Output streets traversed within trade areas (optional)" output parameter
					IGPParameterEdit paramOutputTraversedStreets = m_paramsSupport.CreateOutputFCParam(
						OUT_TRAVERSE_FEATURE_CLASS,
						RMW.GetStr("IDS_GP_OUTPUT_TRAV_STR_FC", this));
					// The traversed-streets output is optional and tied to the main output
					// parameter; Validate fills in a default path for it when the show-streets
					// option is on.
					paramOutputTraversedStreets.ParameterType = esriGPParameterType.esriGPParameterTypeOptional; 
					m_paramsSupport.AddParameter(paramOutputTraversedStreets, new string[] {"OutputFeatureClass"});


					// Solvers and their flags are loaded only here; Validate and InitFunction
					// index m_solvers without loading it themselves.
					InitSolversList();
					TuneSolversRelatedData();

					// Default solver value: the globally configured algorithm if the domain
					// contains it, otherwise the domain's first code, otherwise an empty string.
					string firstCodeValue = GetEnabledAlgorithmID(algorithmsDomain);
					IGPParameterEdit param = m_paramsSupport.CreateInputStringParam(
						SOLVER_ID,
                        RMW.GetStr("IDS_SOLVER_ID", this), algorithmsDomain, firstCodeValue);
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional; 
					m_paramsSupport.AddParameter(param);

					// "Barriers" input muti-value parameter
					IGPParameterEdit barriersFCParam = m_paramsSupport.CreateInputMultiValueParam(
						BARRIER_FEATURE_CLASSES,
						RMW.GetStr("IDS_DRIVETIME_BARRIERS", this),
						new GPFeatureLayerTypeClass());
					barriersFCParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(barriersFCParam);

					// "Travel mode" input parameter
					IGPParameterEdit parTravelMode = m_paramsSupport.CreateInputStringParam(
						TRAVEL_MODE,
						RMW.GetStr("IDS_TRAVEL_MODE", this) ,"");
					parTravelMode.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(parTravelMode);

                    // Rearrange parameters
					m_paramsSupport.RearrangeParameters();
				}
				catch (Exception e)
				{
                    // Errors go to a dialog instead of being thrown, so callers still receive
                    // whatever parameters were added before the failure.
                    MsgUtilities.ShowErrorDlg(e);
                }
				return (m_paramsSupport.Parameters);
			}
		}

		/// <summary>
		/// Converts the algorithm name stored in SOLVER_ID into its SolverID. Any failure, such as
		/// an empty value, an unknown name or m_algorithms not yet being loaded, gives an empty
		/// string, which matches no entry in m_solvers.
		/// </summary>
		private string GetCurrentSolverID()
		{
			try
			{
				string algorithmName = m_paramsSupport.GetStringValue(SOLVER_ID);
				return m_algorithms[algorithmName].SolverID;
			}
			catch
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Validates user input. This is the right place to check semanic 
		/// validity of result table.
		/// </summary>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			// All of the validation runs under a wait cursor. Any exception is shown in a dialog,
			// and the messages gathered up to that point are still returned.
			using (new WaitCursor())
			{
				try
				{
					base.Validate(paramvalues, updateValues, envMgr);
					bool bad = false;

					// The sites layer must hold points; otherwise bad becomes true, and that
					// blocks the output-path defaults below.
					m_paramsSupport.TestGeometryType(
						SITES_LAYER,
						new esriGeometryType[] { esriGeometryType.esriGeometryPoint },
						ref bad);

					if (!bad)
					{
						// A default output path is generated only on a pass that may update values
						// and before the output parameter has been validated, so a path the user
						// has already set is not replaced.
						if (updateValues && !m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
						{
							IGPValue storeLayerGPValue = m_paramsSupport.UnpackGPValue(SITES_LAYER, out bool isTable);

							IDETable storeLayerDETable = m_ipGPUtilities.DecodeDETable(storeLayerGPValue);

							m_paramsSupport.GenerateDefaultOutputPath(SITES_LAYER,
								"OutputFeatureClass", "");

							m_paramsSupport.PopulateOutputDataElement(storeLayerDETable,
								"OutputFeatureClass");
						}
					}

					// bad also picks up any error in the sites-filter parameters.
					bad |= m_paramsSupport.TestSitesFilterParams(bad);
					bool showTraverceLayer = m_paramsSupport.GetBoolValue(SHOW_TRAVERCE_STREETS);
					
					// The same first-pass rule applies to the traversed output. A default is
					// filled only when the option is on, a main output exists and no traversed
					// path is set. The default is the main output path plus _net, placed before
					// .shp for shapefiles, so ta.shp becomes ta_net.shp and a geodatabase class ta
					// becomes ta_net.
					if (!bad && updateValues && !base.ParamsSupport.Name2Parameter(OUT_TRAVERSE_FEATURE_CLASS).HasBeenValidated)
					{
						IDataElement outDataElement = m_paramsSupport.UnpackDataElement("OutputFeatureClass");
						string stringOutTravResFl = m_paramsSupport.GetGPValueAsText(OUT_TRAVERSE_FEATURE_CLASS);
						if (showTraverceLayer && null != outDataElement && string.IsNullOrEmpty(stringOutTravResFl))
						{
							string moxelName = outDataElement.CatalogPath;
							if (moxelName.EndsWith(".shp"))
								moxelName = moxelName.Substring(0, moxelName.Length - ".shp".Length) + "_net.shp";
							else
								moxelName = moxelName + "_net";

							IGPValue tempValue = new DEFeatureClassClass();
							tempValue.SetAsText(moxelName);

							m_paramsSupport.PackGPValue(tempValue, OUT_TRAVERSE_FEATURE_CLASS);
						}
					}

					// Ring sizes are checked only when both the ring and unit parameters exist and
					// neither is already marked bad.
					if ((m_paramsSupport.Name2Index(RING_SIZES) >= 0) && (m_paramsSupport.Name2Index(IN_DISTANCE_UNIT) >= 0) && !m_paramsSupport.IsParameterBad(RING_SIZES) && !m_paramsSupport.IsParameterBad(IN_DISTANCE_UNIT))
					{
						// Test RING_SIZES.
						esriUnits units = m_paramsSupport.GetMeasureUnit(IN_DISTANCE_UNIT);
						// With unknown units the ratio stays 1, and each ring is compared as a raw
						// number against the drive-time warning limit. With known units each ring
						// is first converted to meters.
						double ratioOfUnitsToMeters = 1;
						if (units != esriUnits.esriUnknownUnits)
							ratioOfUnitsToMeters = m_paramsSupport.MetersPerUnit(units);

						ArrayList values = m_paramsSupport.GetMultiValuesList(RING_SIZES);
						bool areBigDistances = false;

						foreach (string stringRing in values)
						{
							try
							{
								// A ring that does not parse marks the parameter bad in the catch
								// below, but the loop still checks the remaining rings.
								double dRing = double.Parse(stringRing);
								if (units == esriUnits.esriUnknownUnits)
								{
									if (dRing > Utilities.MaxWarningDriveTimeRadius)
									{
										areBigDistances = true;
									}
								}
								else
								{
									// Each converted distance must lie between 10 m and 25,000 km.
									// For example, 0.005 km is 5 m and fails the first check,
									// while 5 miles is about 8,047 m and passes. The negated
									// comparisons also reject NaN, because every comparison with
									// NaN is false. The first failure ends the loop.
									double dbDistance = ratioOfUnitsToMeters * dRing;

									if (!(dbDistance >= 10.0))
									{
										m_paramsSupport.SetBadParameter(RING_SIZES, 80262);
										break;
									}

									if (!(dbDistance <= 2.5e7))
									{
										m_paramsSupport.SetBadParameter(RING_SIZES, 80261);
										break;
									}

									// Distances that are valid but large only collect a warning,
									// which is applied after the loop if no error has been set.
									if (dbDistance > Utilities.MaxWarningDriveDistanceRadius)
									{
										areBigDistances = true;
									}
								}
							}
							catch
							{
								m_paramsSupport.SetBadParameter(RING_SIZES, 80260);
							}
						}

						if (areBigDistances && !m_paramsSupport.IsParameterBad(RING_SIZES))
							m_paramsSupport.SetWarningParameter(RING_SIZES, 80072);
					}

					// Checking whether a selected solver supports specified barrier types, travel mode, etc...
					string solverID = GetCurrentSolverID();
					// Null when the solver is unknown or does not manage travel modes; in that
					// case the travel-mode parameter is disabled below.
					ITravelModesManager travelModesManager = m_solvers.ContainsKey(solverID) ? m_solvers[solverID] as ITravelModesManager : null;

					// Enabling\disabling barrier featureclasses parameter
					if (m_curSolverID != solverID)
					{
						m_curSolverID = solverID;
						if (updateValues)
						{
							// The StreetMap flag is rewritten only on passes that are allowed to
							// update values.
							m_paramsSupport.SetBoolValue(USE_SMDT, m_curSolverID == "StreetMap");
                        }

						if (!string.IsNullOrEmpty(solverID) && m_solvers.ContainsKey(solverID))
						{
							INetworkBarriersManager barrierManager = m_solvers[solverID] as INetworkBarriersManager;
							// Barriers are enabled only for solvers that implement
							// INetworkBarriersManager.
							m_paramsSupport.EnableParameter(BARRIER_FEATURE_CLASSES, barrierManager != null);
						}

						if (null == travelModesManager)
						{
							m_paramsSupport.EnableParameter(TRAVEL_MODE, false);
							{
								IGPParameter par = m_paramsSupport.Name2Parameter(TRAVEL_MODE);
								m_paramsSupport.SetStringValue(TRAVEL_MODE, "");
							}

							// Without travel modes, the unit domain goes back to the default
							// drive-time units and is checked again. If the current unit is in
							// that domain, the parameter is marked good, which clears any earlier
							// unit-mismatch error.
							IGPParameterEdit timeMeasureUnitParamEdit = m_paramsSupport.Name2Parameter(IN_DISTANCE_UNIT) as IGPParameterEdit;
							timeMeasureUnitParamEdit.Domain = m_paramsSupport.CreateDriveTimeMeasureUnitDomain(false) as IGPDomain;

							bool hasTestedTimeUnits = false;
							m_paramsSupport.TestDomain(IN_DISTANCE_UNIT, ref hasTestedTimeUnits);
							if (!hasTestedTimeUnits)
								m_paramsSupport.SetGoodParameter(IN_DISTANCE_UNIT);
						}
						else
						{
							// Travel modes are listed by name, with the name used as both code and
							// label, and the parameter is then enabled.
							IGPCodedValueDomain gpCodedValueDomain = new GPCodedValueDomainClass();
							int count = travelModesManager.TravelModeCount;
							for (int i = 0; i < count; i++)
							{
								IBATravelMode mode = travelModesManager.GetTravelMode(i);
								gpCodedValueDomain.AddStringCode(mode.Name, mode.Name);
							}

							IGPParameterEdit par = (m_paramsSupport.Name2Parameter(TRAVEL_MODE) as IGPParameterEdit);
							par.Domain = gpCodedValueDomain as IGPDomain;

							m_paramsSupport.EnableParameter(TRAVEL_MODE, true);
						}
					}

					// Enabling\disabling travel-mode related parameters
					if (!bad)
					{
						// The unit domain is matched to the chosen travel mode only on the first
						// pass for that parameter. A mode whose Units value is below
						// TIME_UNITS_START gets CreateDriveTimeMeasureUnitDomain(true); any other
						// mode gets the fixed DRIVE_TIME_UNITS_TIME_ONLY list.
						if (updateValues && null != travelModesManager && !base.ParamsSupport.Name2Parameter(TRAVEL_MODE).HasBeenValidated)
						{
							IGPParameterEdit timeMeasureUnitParamEdit = m_paramsSupport.Name2Parameter(IN_DISTANCE_UNIT) as IGPParameterEdit;
							string selectedTravelModeName = m_paramsSupport.GetStringValue(TRAVEL_MODE);
							IBATravelMode selectedTravelMode = travelModesManager.GetTravelModeByName(selectedTravelModeName);

							if (null != selectedTravelMode)
							{
								bool isTimeMeasure = (selectedTravelMode.Units < TIME_UNITS_START);
								if (isTimeMeasure)
								{
									timeMeasureUnitParamEdit.Domain = m_paramsSupport.CreateDriveTimeMeasureUnitDomain(true) as IGPDomain;
								}
								else
								{
									IGPCodedValueDomain gpCodedValueDomain = new GPCodedValueDomainClass();
									foreach (ListItem listItem in Utilities.DRIVE_TIME_UNITS_TIME_ONLY)
									{
										gpCodedValueDomain.AddStringCode(listItem.ID, listItem.Name);
									}

									timeMeasureUnitParamEdit.Domain = gpCodedValueDomain as IGPDomain;
								}

								// The chosen unit and the travel mode must agree on being
								// time-based, meaning a code of 13 or higher once the unit is
								// mapped through GetDriveTimeUnits. A time-based mode with a
								// non-time unit gets message 80314; the reverse case gets 80313.
								int messageID;
								int driveTimeUnit = Utilities.GetDriveTimeUnits((int)m_paramsSupport.GetMeasureUnit(IN_DISTANCE_UNIT));
								bool timeUnit = (driveTimeUnit >= TIME_UNITS_START);
								bool isTimeUnit = (selectedTravelMode.Units >= TIME_UNITS_START);
								if (isTimeUnit && !timeUnit)
								{
									messageID = 80314;
									m_paramsSupport.SetBadParameter(IN_DISTANCE_UNIT, messageID);
                                }
								if (!isTimeUnit && timeUnit)
								{
									messageID = 80313;
									m_paramsSupport.SetBadParameter(IN_DISTANCE_UNIT, messageID);
								}
							}
							else
							{
								// An unknown travel-mode name falls back to the default unit
								// domain, and no unit check is made.
								timeMeasureUnitParamEdit.Domain = m_paramsSupport.CreateDriveTimeMeasureUnitDomain(false) as IGPDomain;
                            }
						}
					}
					
					// Enabling\disabling "Remove overlap" and "Create donut" parameters
					if (m_solverSupportsNonOverlappedRings.ContainsKey(m_curSolverID))
					{
						if (false == m_solverSupportsNonOverlappedRings[m_curSolverID])
						{
							m_paramsSupport.SetBoolValue(NON_OVERLAPPED, false);
							m_paramsSupport.EnableParameter(NON_OVERLAPPED, false);
						}
						else
							m_paramsSupport.EnableParameter(NON_OVERLAPPED, true);
						
						if (false == m_solverSupportsDonuts[m_curSolverID])
						{
							m_paramsSupport.SetBoolValue(IN_DONUT, false);
							m_paramsSupport.EnableParameter(IN_DONUT, false);
						}
						else
							m_paramsSupport.EnableParameter(IN_DONUT, true);

						
					}

					// Create Join attributes parameter

					IGPParameterEdit joinAttrParam = (IGPParameterEdit)m_paramsSupport.Name2Parameter(JOIN_STREET_ATTR);
					// Join attributes can be used only with the show-streets option. When that
					// option is off, the domain holds only false and the value is forced to false,
					// so TestDomain cannot fail on a true left over from earlier.
					joinAttrParam.Enabled = showTraverceLayer;
					IGPCodedValueDomain gpCodedValueDomainJoin = new GPCodedValueDomainClass();
					if (showTraverceLayer)
					{
						IGPBoolean trueValue = new GPBooleanClass();
						trueValue.Value = true;
						gpCodedValueDomainJoin.AddCode((IGPValue)trueValue, "true");
						IGPBoolean falseValue = new GPBooleanClass();
						falseValue.Value = false;
						gpCodedValueDomainJoin.AddCode((IGPValue)falseValue, "false");
					}
					else
					{
						IGPBoolean falseValue = new GPBooleanClass();
						falseValue.Value = false;
						gpCodedValueDomainJoin.AddCode((IGPValue)falseValue, "false");
						m_paramsSupport.SetBoolValue(JOIN_STREET_ATTR, false);
					}
					joinAttrParam.Altered = false;
					joinAttrParam.Domain = gpCodedValueDomainJoin as IGPDomain;
					m_paramsSupport.TestDomain(JOIN_STREET_ATTR, ref bad);

					// Parses the main output into the base class's workspace type, path, class
					// name and layer path fields.
					IGPValue outParam = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
                    IGPMessages messages = new GPMessagesClass();
					GPFunctionUtilities.ParseOutputDEFeatureClass(
						outParam,
						base.m_paramsSupport.EnvManager,
						ref m_wsType,
						ref m_workspacePath,
						ref m_FCName,
						ref m_layerPath);

					// The traversed-output location is parsed only here, so InitFunction receives
					// it only if Validate ran with the option on.
					if(showTraverceLayer)
					{
						IGPValue outTravResParam = m_paramsSupport.UnpackGPValue(OUT_TRAVERSE_FEATURE_CLASS);
						GPFunctionUtilities.ParseOutputDEFeatureClass(outTravResParam, base.m_paramsSupport.EnvManager, ref m_travWsType, ref m_travWorkspacePath, ref m_travFCName, ref m_traverceLayerPath);
					}

					// SOLVER_ID
					m_paramsSupport.TestEmptiness(SOLVER_ID, ref bad);
					// Traversed streets are refused for algorithms that use street hierarchy or do
					// not support them. Message 80296 with the algorithm name is tried first; if
					// setting it throws, message 80292 with the formatted text is used instead. In
					// every other case the option is marked good.
					string solverIDValue = m_paramsSupport.GetStringValue(SOLVER_ID);
					bool flagShoveTraverceLayer = m_paramsSupport.GetBoolValue(SHOW_TRAVERCE_STREETS);
					ServiceAreaAlgorithm algorithm;
					string errorMessage = null;
					if (flagShoveTraverceLayer && !string.IsNullOrEmpty(solverIDValue) &&
						m_algorithms.TryGetValue(solverIDValue, out algorithm) &&
						!IsTraversedStreetsSupportedBySolver(algorithm, out errorMessage))
					{
						try
						{
							m_paramsSupport.SetBadParameter(SHOW_TRAVERCE_STREETS, 80296, solverIDValue);
                        }
						catch
						{
							m_paramsSupport.SetBadParameter(SHOW_TRAVERCE_STREETS, 80292, errorMessage);
                        }
                    }
					else
						m_paramsSupport.SetGoodParameter(SHOW_TRAVERCE_STREETS);
                }
				catch (Exception e)
				{
                    MsgUtilities.ShowErrorDlg(e);
                }
			}
			return (m_paramsSupport.ParamMessages);
		}

		/// <summary>
		/// Returns false while m_algorithms is not loaded. After that, an empty or unknown
		/// algorithm name makes the dictionary indexer throw.
		/// </summary>
		private bool UseStreetHierarchy
		{
			get
			{
				if (null == m_algorithms)
					return false;

				string algorithmName = m_paramsSupport.GetStringValue(SOLVER_ID);
				return m_algorithms[algorithmName].UseStreetHierarchy;
			}
		}

		/// <summary>
		/// Loads the builder from the parameter values. With background execution enabled, a
		/// process that is not the worker returns at once and leaves the run to the helper in
		/// ExecuteFunction; the worker drops the helper and configures the builder itself.
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{
			base.InitFunction(messages);
			
			if (Utilities.IsEnabledBackgroundExecuting())
			{
				m_backgroundGpExecutor = new BackgroundGpExecutorHelper(m_paramsSupport, m_name);
				bool worker = m_backgroundGpExecutor.IsWorkerProcess();
				if (!worker)
					return (true);
				else
				{
					m_backgroundGpExecutor.Dispose();
					m_backgroundGpExecutor = null;
				}
			}

			try
			{
				// Init status bar
				//
				ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_MSG_INITIALIZING", this));
				// Progress runs from 0 to 100 in steps of 1, and one step is taken when
				// configuration finishes.
				ProgressorUtilities.SetRange(m_trackCancel, 0, 100, 1);
				ProgressorUtilities.SetPosition(m_trackCancel, 0);


				// Create the business object and pass the required arguments

				m_baboFunction = new BABusinessObjectsLib.DriveTimeBuilderClass();
				m_DTBuilder = m_baboFunction as BABusinessObjectsLib.DriveTimeBuilder;

				// 1) Store drivetime analysis parameters on the DriveTimeBuilderClass object
				//

				// Build array of the drivetime ring sizes
				//
				ArrayList values= m_paramsSupport.GetMultiValuesList(RING_SIZES);
				
				// Each ring is parsed with Double.Parse; a value that does not parse throws, and
				// the last catch wraps it as error 80004.
				double[] pRings = new double[values.Count];
				for(int i = 0; i < values.Count; i++)
				{
					pRings[i] = Double.Parse(values[i].ToString());
				}

				// Pass in the ring sizes
				//
				((IDriveTimeParameters)m_DTBuilder).Radii = (pRings);

				// Both values come from the parameters created by the sites-filter helper. ALL
				// leaves the builder's selection unchanged, SELECTED restricts it to selected
				// features, and SINGLE sets one store ID, either directly or through a lookup.
				string selectedRB			= m_paramsSupport.GetStringValue( "All_Or_Single_Or_Selected" );
				string storeID				= m_paramsSupport.GetStringValue( "Single_Site" );

				m_inFeatureLayer = m_paramsSupport.DecodeFeatureLayer(SITES_LAYER);
	
				switch( selectedRB )
				{
					case "ALL":
						break;

					case "SELECTED":
						// ( IBASelectionParameters - SelectedOnly
						((IBASelectionParameters)m_DTBuilder).UseSelectedFeaturesOnly = true;
				
						break;

					case "SINGLE":
				
						string byIDorByName = m_paramsSupport.GetStringValue("ByID_Or_ByName");

						if(byIDorByName == "ID")
						{
							// ( IBASelectionParameters - StoreID
							((IBASelectionParameters)m_DTBuilder).SingleStoreID = ( storeID );
						}
						else
						{
							// In the non-ID branch, the ID value is read from the first feature
							// returned by a search cursor with an empty query filter over the
							// sites layer.
							string sIDField = m_paramsSupport.GetGPValueAsText( SITES_ID_FIELD_NAME );
							int nIDField = m_inFeatureLayer.FeatureClass.FindField( sIDField );

							IQueryFilter pQFilter = new QueryFilterClass();

							IFeatureCursor pFeatureCursor = m_paramsSupport.GetSearchFeatureCursor(
								pQFilter,
								m_paramsSupport.UnpackGPValue(SITES_LAYER),
								sIDField);

							IFeature pPoint = pFeatureCursor.NextFeature();

							((IBASelectionParameters)m_DTBuilder).SingleStoreID = (pPoint.get_Value(nIDField)).ToString();
						}
						break;
                    default:
                        break;
				}

				// The environment's analysis extent is passed only when one exists and
				// m_IsExtentNeeded is true.
				IGeometry geometry = Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager);
				if (null != geometry && m_IsExtentNeeded)
				{
					// ( IBASelectionParameters
					((IBASelectionParameters)m_DTBuilder).AnalysisExtent = geometry;
				}

				// Store layer
				//
				// ( IDriveTimeParameters
				((IDriveTimeParameters)m_DTBuilder).StoreLayer = ( m_inFeatureLayer );

				// Store ID field
				//
				// ( IDriveTimeParameters
				((IDriveTimeParameters)m_DTBuilder).StoreIDField = m_paramsSupport.GetGPValueAsText( SITES_ID_FIELD_NAME );

				// ( IDriveTimeParameters

                string MySolverID = GetCurrentSolverID();
                // m_solvers must already be filled by ParameterInfo; an empty or unknown solver ID
                // makes the indexer throw, and that is wrapped as error 80004.
                IServiceAreaSolver mySolverInterface = m_solvers[MySolverID] as IServiceAreaSolver;
                // Below, each optional feature is passed on only when the solver reports support
                // for it, and is false otherwise. Detailed borders also require that street
                // hierarchy is off, and donuts require the IServiceAreaSolver2 interface.
                IServiceAreaSolver2 mySolverControlInterface = mySolverInterface as IServiceAreaSolver2;

                ((IDriveTimeParameters)m_DTBuilder).BuildTraversedStreets = mySolverInterface.SupportTraversedStreets ? m_paramsSupport.GetBoolValue(SHOW_TRAVERCE_STREETS) : false;

				((IDriveTimeParameters)m_DTBuilder).JoinAdditionalStreetsAttributes = mySolverInterface.SupportAdditionalTraversedAttributes ? m_paramsSupport.GetBoolValue(JOIN_STREET_ATTR) : false;
                ((IDriveTimeParameters)m_DTBuilder).CreateDetailedBorder = mySolverInterface.SupportDetailedBorders && !UseStreetHierarchy ? m_paramsSupport.GetBoolValue(BORDER_SHAPE) : false;
                ((IDriveTimeParameters)m_DTBuilder).BuildNonOverlappedDriveTimes = mySolverInterface.SupportNonOverlappedAreas ? m_paramsSupport.GetBoolValue(NON_OVERLAPPED) : false;
                ((IDriveTimeParameters)m_DTBuilder).Donut = (mySolverControlInterface != null && mySolverControlInterface.SupportDonuts) ? m_paramsSupport.GetBoolValue(IN_DONUT) : false;
				
				// Barriers are set only when the builder implements INetworkBarriersManager and
				// the multi-value gives an array. Any failure here is ignored, and the run
				// continues without barriers.
				try
				{
					if (m_DTBuilder is INetworkBarriersManager)
					{
						IFeatureClass[] barrierFeatureClasses = m_paramsSupport.GetFeatureClassArrayFromMultiValue(BARRIER_FEATURE_CLASSES);
						if (null != barrierFeatureClasses)
							(m_DTBuilder as INetworkBarriersManager).NetworkBarriers = barrierFeatureClasses;
					}
				}
				catch
				{

				}

				// The network stays null when StreetMap data is not available; a failure to open
				// it becomes a user-info exception inside OpenNetworkDataset.
				INetworkDataset network = null;
				if (Utilities.StreetMapDataIsAvailable())
				{
					network = OpenNetworkDataset();
				}
				((IDriveTimeParameters)m_DTBuilder).Network = network;

				((IDriveTimeParameters3)m_DTBuilder).UseNetworkHierarchy = UseStreetHierarchy;

				((IDriveTimeParameters)m_DTBuilder).TraversedFCName = m_travFCName;
				// The traversed-output settings come from fields that Validate filled. If Validate
				// did not parse them, the name and path are empty and the type is NONE.
				IWorkspace travWS = CreateWorkspace(m_travWorkspacePath, m_travWsType);
				((IDriveTimeParameters)m_DTBuilder).TraversedWS = travWS;

				// GetDriveTimeUnits converts the GP unit value into the code the builder expects.
				int inputDistanceUnit = (int)m_paramsSupport.GetMeasureUnit(IN_DISTANCE_UNIT);
				((IDriveTimeParameters)m_DTBuilder).DistanceUnit = Utilities.GetDriveTimeUnits(inputDistanceUnit);

                ((IDriveTimeParameters3)m_DTBuilder).TravelMode = m_paramsSupport.GetStringValue(TRAVEL_MODE);

                // Get StreetMap Network Snap Tolerance parameters.
                BAPropertiesUtilities.GetSnapToleranceProperties(
                    out double snapTolerance, out double maxSnapTolerance, out esriUnits tolUnits);

                ((IDriveTimeParameters)m_DTBuilder).SnapTolerance = snapTolerance;
                ((IDriveTimeParameters)m_DTBuilder).MaxSnapTolerance = maxSnapTolerance;
                ((IDriveTimeParameters)m_DTBuilder).SnapToleranceUnits = (int)tolUnits;

				// The output is parsed again so that the name, path and layer path match the
				// current parameter value; the workspace type is kept in a local variable.
				DBUtilities.WorkspaceType wsType = DBUtilities.WorkspaceType.NONE;
				IGPValue outParam = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
				GPFunctionUtilities.ParseOutputDEFeatureClass(outParam, 
					m_paramsSupport.EnvManager,
					ref wsType,
					ref m_workspacePath,
					ref m_FCName,
					ref m_layerPath);

				IWorkspace ws = CreateWorkspace(m_workspacePath, wsType);

				((IOutputParameters)m_DTBuilder).AnalysisFCName = m_FCName;
				((IOutputParameters)m_DTBuilder).AnalysisWS = (ws);
                // For any solver other than Network Analyst, the solver object itself becomes the
                // builder's external solver. If it also accepts drive-time parameters, it is given
                // the network, unless the solver reports that network's dataset type as
                // unsupported, which stops the run with error 80004.
                if (MySolverID != "Network Analyst")
                {
                    IDriveTimeParameters netAnalParams = mySolverInterface as IDriveTimeParameters;
                    if (null != netAnalParams)
                    {
                        if (
                            null != mySolverControlInterface &&
                            null != network &&
                            !mySolverControlInterface.IsSupportedDatasetType(network.NetworkType)
                            )
                        {
                            throw new BAGPException(RMW.GetStr("IDS_ERR_NOTSDC_DATASET", this), 80004);
                        }
                        else
                        {
                            netAnalParams.Network = network;
                        }
                    }
                    ((IDriveTimeParameters)m_DTBuilder).ExternalServiceAreaSolver = mySolverInterface;
                }
				((ICopyAttributes)m_DTBuilder).CopyStoreAttributes = WizardUtilities.AttachStoreAttributes();
				// Road settings are applied by a shared helper through the builder's
				// IDriveTimeRoadsSettings interface.
				GPFunctionUtilities.PassDriveTimeRoadsSettings((IDriveTimeRoadsSettings)m_DTBuilder);

                // Asks the builder to skip stores that cannot be reached on the network;
                // ExecuteFunction checks HasNonTraversableStores afterwards to report them.
                IDriveTimeBuilder2 dtb2 = m_DTBuilder as IDriveTimeBuilder2;
                if (dtb2 != null)
                    dtb2.SkipNonTraversableStores = true;

				ProgressorUtilities.DoStep(m_trackCancel);
			}
			catch (BAGPException)
			{
				// Tool and cancel exceptions pass through unchanged; any other exception is
				// wrapped as error 80004 together with the tool's display name.
				throw;
			}
			catch (CancelException)
			{
				throw;
			}
			catch( Exception e )
			{
				throw new BAGPException(80004, e, DisplayName);
			}
			return true;
		}

		/// <summary>
		/// Returns bits 16 to 31 of val as a number from 0 to 65535, since RING_DEFN_FIELD_LENGTH
		/// is 16; for example, 0x00030005 gives 3.
		/// </summary>
		private	static int HIWORD(int val)
		{
			return ((val >> RING_DEFN_FIELD_LENGTH) & 0xffff);
		}

		/// <summary>
		/// Performs actual work.
		/// </summary>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			try
			{
				// The helper exists only in the non-worker process. If it reports the run as fully
				// handled, the only thing left is the cleanup in the finally block.
				if (null != m_backgroundGpExecutor)
				{
					bool fullyHandled = m_backgroundGpExecutor.ExecuteInBackground(m_trackCancel);
					if (fullyHandled)
						return;
				}
	
				try
				{
					// Start performs the solve. Skipped non-traversable stores are then reported
					// with a dialog when the tool was invoked from the wizard, and as a warning
					// message otherwise.
					m_DTBuilder.Start(m_trackCancel);

                    IDriveTimeBuilder2 dtb2 = m_DTBuilder as IDriveTimeBuilder2;
                    if ((dtb2 != null) && dtb2.HasNonTraversableStores)
                    {
                        if (base.InvokedFromWizard)
                        {
                            MsgUtilities.ShowMessage(RMW.GetStr("IDS_HAS_NONTRAVERSABLE_POINTS", this));
                        }
                        else
                        {
                            base.MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeWarning, 80310, messages);
                        }
                    }
                }
				finally
				{
					// Runs even when Start throws, so any output layers the builder produced are
					// still added to the tool's outputs; failures to read them are ignored.
					try
					{
						m_outFeatureLayer = ((IOutputParameters)m_DTBuilder).AnalysisFL;
					}
					catch
					{
					}

					if (null != m_outFeatureLayer)
						AddOutputItem(m_outFeatureLayer);

					IFeatureLayer traverseStreetsFeatureLayer = null;
					try
					{
						traverseStreetsFeatureLayer = ((IDriveTimeParameters)m_DTBuilder).TraversedStreets;
					}
					catch{}
					if (null != traverseStreetsFeatureLayer)
						AddOutputItem(traverseStreetsFeatureLayer);
				}

				// 3. Prepare for storing information about output FL for
				//    subsequent reports creation. Reports called from this
				//    function can be displayed in ArcMap's Report Manager
				//    and allow creation of Crystal Reports.
				//
				m_metaValues.StoreIDField = m_fieldMap.OrigName2FixedName(m_paramsSupport.GetGPValueAsText(SITES_ID_FIELD_NAME));
				// These fixed names match the fields that CreateOutputFeatureLayer looks up. The
				// store ID name above goes through the field map because the created field may
				// have a different name.
				m_metaValues.RingIDField = "RING";
				m_metaValues.RingDescField = "AREA_DESC";
				//ring_defn
				m_metaValues.RingDefField = "RING_DEFN";
				m_metaValues.IDField = "AREA_ID";
				// The layer is named after the folder that contains the layer file; for a layer
				// path a\b\c.lyr the name becomes b.
				m_outFeatureLayer.Name = System.IO.Path.GetFileName(Path.GetDirectoryName(m_layerPath));
				m_metaValues.FeatureLayer = m_outFeatureLayer;

				// TA_DESC goes through the field map because the created output may use a
				// different name for it.
				m_metaValues.LongDescriptionFieldName = m_fieldMap.OrigName2FixedName("TA_DESC");
				m_metaValues.StoreLayerPath = DBUtilities.GetFeatureClassPath(m_inFeatureLayer.FeatureClass);
				MetadataValues mdValues = new MetadataValues(m_inFeatureLayer);
				m_metaValues.StoreLayerName = mdValues.LayerName;
				// Falls back to NAME when the sites layer's metadata gives no name field.
				if (mdValues.NameField != null && mdValues.NameField != string.Empty)
                    m_metaValues.NameField = mdValues.NameField;
                else
                    m_metaValues.NameField = "NAME";

				ProgressorUtilities.SetMessage(m_trackCancel,
					RMW.GetStr("IDS_MSG_SOLVE_DT", this));

				// 5. Save OutputFL as a Layer file.
				//

				((m_outFeatureLayer as IGeoFeatureLayer).Renderer) = CreateRenderer(m_outFeatureLayer as IGeoFeatureLayer);

				// The renderer is set before saving, so the layer file carries the ring symbology;
				// a failed save stops the run with error 80007.
				if (!DBUtilities.SaveLayerFile(m_outFeatureLayer, m_layerPath))
					throw new BAGPException(80007);

				// The traversed-streets layer is named after its own layer folder plus the word
				// streets and is saved the same way; a failed save stops the run with error 80258.
				if(m_paramsSupport.GetBoolValue(SHOW_TRAVERCE_STREETS))
				{
					IFeatureLayer travResFl = ((IDriveTimeParameters)m_DTBuilder).TraversedStreets;
					travResFl.Name = System.IO.Path.GetFileName(Path.GetDirectoryName(m_traverceLayerPath))+ " streets";
					if (!DBUtilities.SaveLayerFile(travResFl, m_traverceLayerPath))
						throw new BAGPException(80258);
				}
			}
			catch (Exception e)
			{
				// COM errors are masked with 0x87FFFFFF and compared with a single code, which
				// becomes a user-info exception. Any other COM error goes to the online error
				// handler and is then rethrown; non-COM exceptions are rethrown unchanged.
				COMException com_e = e as COMException;
				if (com_e != null)
				{
					uint errorCode = (uint)(com_e.ErrorCode);
					errorCode &= 0x87FFFFFF;
					if (errorCode == 0x80040201)
						throw new BAGPUserInfoException(80293, com_e);
					else
					{
						Utilities.HandleOnlineExceptionFromCom(com_e);
						throw;
					}
				}
				else
					throw;
			}
			finally
			{
				// We must release all reference explicitly
				// to shut down, odd ESRIGDB not releasing its own locks
				//
				if( m_DTBuilder != null )
				   if (Marshal.IsComObject(m_DTBuilder)) Marshal.ReleaseComObject(m_DTBuilder);
				
				// Whether or not the run succeeded, the output layer is released as well, and the
				// background helper is disposed and cleared.
				if (null != m_outFeatureLayer)
					if (Marshal.IsComObject(m_outFeatureLayer)) Marshal.ReleaseComObject(m_outFeatureLayer);
				
				if (null != m_backgroundGpExecutor)
					m_backgroundGpExecutor.Dispose();
				m_backgroundGpExecutor = null;
			}
			return;
		}

		/// <summary>
		/// Returns true when no algorithm is given, or when the algorithm supports traversed
		/// streets without street hierarchy. Otherwise errorMessage is the localized template
		/// filled with the alias, or with the name when the alias is empty, and the result is
		/// false.
		/// </summary>
		public static bool IsTraversedStreetsSupportedBySolver(ServiceAreaAlgorithm propertiesOfAlgorigthm, out string errorMessage)
		{
			errorMessage = null;
			if (null != propertiesOfAlgorigthm)
			{
				bool useHierarchy = propertiesOfAlgorigthm.UseStreetHierarchy;
				if (useHierarchy || !propertiesOfAlgorigthm.SupportsTraversedStreets)
				{
					string algorithmName = propertiesOfAlgorigthm.Name;
					string algorithmAlias = propertiesOfAlgorigthm.Alias;
					if (string.IsNullOrEmpty(algorithmAlias))
						algorithmAlias = algorithmName;

					string messageTemplate = RMW.GetStr("IDS_ERROR_TRAVERSED_STREETS_NOT_SUPPORTED_WITH_HIERARCHY", typeof(GPDriveTime));
					errorMessage = string.Format(messageTemplate, algorithmAlias);
				}
			}
			return string.IsNullOrEmpty(errorMessage);
		}


		/// <summary>
		/// Any failure to get the shared network dataset is wrapped in a user-info exception with
		/// message 80259.
		/// </summary>
		private INetworkDataset OpenNetworkDataset()
		{
			try
			{
				return NWDataset.Instance().NetworkDataset;
			}
			catch (Exception e)
			{
				throw new BAGPUserInfoException(80259, e);
			}
		}

		/// <summary>
		/// Wraps the traversed-streets class in a new layer and prepares a buffered insert cursor,
		/// a feature buffer, and the indices of the store ID and the two cost fields. An index is
		/// -1 when its field is missing. m_storeTravName must already have been set by
		/// GetOutputTraverseFields.
		/// </summary>
		protected IFeatureLayer CreateOutputTraverseFeatureLayer(IFeatureClass outFeatureClass)
		{
			// Create a temporary feature layer so that the buffers can be assigned symbology and returned to 
			// the GPF as a layer for future operations.
			//
			IFeatureLayer outFeatureLayer = new FeatureLayerClass();
			outFeatureLayer.FeatureClass = outFeatureClass;

			// Open row cursor on the feature class to start calculating results
			//
			m_outTravFeatureCursor = outFeatureClass.Insert( true );

			// Get feature buffer for use in inserts
			//
			m_outTravFeatureBuffer = outFeatureClass.CreateFeatureBuffer();

			// Located fields in output FC that we are going to fill with values
			//
			m_idxStoreTravIDField = outFeatureClass.Fields.FindField(m_storeTravName);

			m_cost = outFeatureClass.Fields.FindField(TIME_COST);
			m_costfo = outFeatureClass.Fields.FindField(TIME_COSTFO);

			return (outFeatureLayer);
		}

		/// <summary>
		/// Creates the traversed-streets class in the traversed workspace from the fields
		/// GetOutputTraverseFields returns, then maps each requested name to the name actually
		/// created. Fields are paired by position, so the mapping relies on the created list having
		/// the same order and count; for a repeated name the first mapping is kept. Returns null
		/// when no field set was produced.
		/// </summary>
		protected IFeatureClass CreateOutputTraverseFeatureClass(IFeatureClass travResFC)
		{
			IFields outTravFields = GetOutputTraverseFields(travResFC);
			m_origOutFieldName2fixedFieldNameTrav.Clear();
			if (null != outTravFields)
			{
				IFields fixedFields;
				IFeatureWorkspace featureWorkspace = DBUtilities.OpenWorkspace(m_travWorkspacePath, m_travWsType) as IFeatureWorkspace;
				IFeatureClass outFeatureClass = DBUtilities.CreateFeatureClass(
					featureWorkspace,
					m_travFCName,
					outTravFields,
					out fixedFields);
				
				for (int i = 0; i < outTravFields.FieldCount; i++)
				{
					IField origField = outTravFields.get_Field(i);
					IField fixedField = fixedFields.get_Field(i);
					if (!m_origOutFieldName2fixedFieldNameTrav.ContainsKey(origField.Name))
						m_origOutFieldName2fixedFieldNameTrav.Add(origField.Name, fixedField.Name);

					ProgressorUtilities.CheckCancel(m_trackCancel);
				}
				return outFeatureClass;
			}
			return null;
		}

		/// <summary>
		/// Builds the fields of the traversed-streets output in this order: an optional OID field,
		/// a polyline SHAPE field in m_pSpatialRef or a default reference, a clone of the store ID
		/// field from the analysis output, the COST and COSTFO doubles, and, when joining, every
		/// street field except shape and OID.
		/// </summary>
		protected IFields GetOutputTraverseFields(IFeatureClass travResFC)
		{
			ISpatialReference pSR = m_pSpatialRef;

			if (pSR == null)
				pSR = SRUtilities.CreateDefaultSR();


			IFieldsEdit outTravFields = new FieldsClass() as IFieldsEdit;
			IFieldEdit outTravFieldAdd = new FieldClass() as IFieldEdit;

			// Whether an explicit OID field is added depends on the workspace at m_workspacePath,
			// opened with the traversed workspace type.
			IWorkspace ws = DBUtilities.OpenWorkspace(m_workspacePath, m_travWsType);
			if (DBUtilities.OIDFieldRequired(ws))
			{
				outTravFieldAdd.Name_2 = "OID";
				outTravFieldAdd.Type_2 = esriFieldType.esriFieldTypeOID;
				outTravFieldAdd.AliasName_2 = "Object ID";
				outTravFieldAdd.IsNullable_2 = false;

				outTravFields.AddField(outTravFieldAdd as IField);
			}

			// Create and copy the properties of the geometry that was passed in.
			//
			IGeometryDefEdit outTravGeometryDef = new GeometryDefClass();

			// One spatial grid of size 10, an average of two points per feature, and no M or Z
			// values.
			outTravGeometryDef.GeometryType_2 = esriGeometryType.esriGeometryPolyline;
			outTravGeometryDef.GridCount_2 = 1;
			outTravGeometryDef.set_GridSize(0, 10);
			outTravGeometryDef.AvgNumPoints_2 = 2;
			outTravGeometryDef.HasM_2 = false;
			outTravGeometryDef.HasZ_2 = false;
			outTravGeometryDef.SpatialReference_2 = pSR;

			// Create feature geometry
			outTravFieldAdd = new FieldClass();
			outTravFieldAdd.Name_2 = SHAPE_FIELD;			// SHAPE_FIELD must be "SHAPE"
			outTravFieldAdd.AliasName_2 = "geometry";
			outTravFieldAdd.Type_2 = esriFieldType.esriFieldTypeGeometry;
			outTravFieldAdd.GeometryDef_2 = (IGeometryDef)outTravGeometryDef;

			outTravFields.AddField(outTravFieldAdd);

			// Create Store ID field
			IClone nCloneTrav = m_outFeatureLayer.FeatureClass.Fields.get_Field(m_nPointIDFld) as IClone;
			// The store ID field is cloned from the analysis output at index m_nPointIDFld, so
			// CreateOutputFeatureLayer must have run first. Its name is kept for
			// CreateOutputTraverseFeatureLayer.
			IField outTravInputStoreIDField = nCloneTrav.Clone() as IField;

			m_storeTravName = outTravInputStoreIDField.Name;

			outTravFields.AddField(outTravInputStoreIDField);

			outTravFieldAdd = new FieldClass();
			outTravFieldAdd.Name_2 = TIME_COST;
			outTravFieldAdd.AliasName_2 = "Time Cost";
			outTravFieldAdd.DomainFixed_2 = true;
			outTravFieldAdd.Editable_2 = true;
			outTravFieldAdd.IsNullable_2 = true;
			outTravFieldAdd.Length_2 = AREA_ID_FIELD_LENGTH;
			// Both cost fields are doubles with precision 7 and scale 2.
			outTravFieldAdd.Precision_2 = 7;
			outTravFieldAdd.Scale_2 = 2;
			outTravFieldAdd.Type_2 = esriFieldType.esriFieldTypeDouble;

			outTravFields.AddField(outTravFieldAdd);

			outTravFieldAdd = new FieldClass();
			outTravFieldAdd.Name_2 = TIME_COSTFO;
			outTravFieldAdd.AliasName_2 = "Costs";
			outTravFieldAdd.DomainFixed_2 = true;
			outTravFieldAdd.Editable_2 = true;
			outTravFieldAdd.IsNullable_2 = true;
			outTravFieldAdd.Length_2 = AREA_ID_FIELD_LENGTH;
			outTravFieldAdd.Precision_2 = 7;
			outTravFieldAdd.Scale_2 = 2;
			outTravFieldAdd.Type_2 = esriFieldType.esriFieldTypeDouble;

			outTravFields.AddField(outTravFieldAdd);
			
			if (m_joinAttribute)
			{
				//Find shape field and OID field, do not copy thier
				m_strNames.Clear();
				// The street class's shape and OID fields are skipped because the output already
				// defines its own.
				int shapeFieldIndex = travResFC.FindField(travResFC.ShapeFieldName);
				int OIDFieldIndex = travResFC.FindField(travResFC.OIDFieldName);

				// Add the rest of the fields.
				for (int j = 0; j < travResFC.Fields.FieldCount; j++)
				{
					if (j != shapeFieldIndex && j != OIDFieldIndex)
					{
						IField fld = travResFC.Fields.get_Field(j);
						if (!m_strNames.Contains(fld.Name))
							m_strNames.Add(fld.Name, 0);
						
						// Field names are also gathered into a comma-separated list, and the
						// trailing comma is removed after the loop.
						edgeNnames = edgeNnames + fld.Name + ",";
						outTravFieldAdd = (travResFC.Fields.get_Field(j) as IClone).Clone() as IFieldEdit;
						outTravFields.AddField(outTravFieldAdd);
						ProgressorUtilities.CheckCancel(m_trackCancel);
					}
				}
				edgeNnames = edgeNnames.Substring(0, edgeNnames.Length - 1);
			}
			return outTravFields;
		}

		/// <summary>
		/// Called whenever this function has executed successfully.
		/// </summary>
		protected override void CleanUpFunction()
		{
			// Puts every per-run field back to its initial value so the same instance can run
			// again. Collections are replaced with new ones rather than cleared, and the cached
			// solver selection is emptied so the next Validate rebuilds the solver-dependent
			// parameters.
			base.CleanUpFunction();
			m_fromGPF = true;
			m_joinAttribute = false;

			taDescFieldIndex = -1;
			storeDescFieldIndex = -1;

			startDescTA = string.Empty;
			finishDescTA = string.Empty;
			m_radiiCol = null;

			m_backgroundGpExecutor = null;

			m_fromGPF = true;
			m_IsExtentNeeded = true;

			m_inFeatureLayer = null;
			m_inFeatureClass = null;

			m_inIDFldOfPoint = string.Empty;
			m_inNumIDFldOfPoint = -1;

			m_inPointsFilter = string.Empty;

			m_inDistanceUnit = esriUnits.esriUnknownUnits;
			m_sDistanceUnit = string.Empty;
			m_dRatio = 1.0;

			m_donut = false;

			m_pSpatialRef = null;

			m_inFeatureCursor = null;
			m_inFeature = null;

			m_outFeatureLayer = null;

			m_outFeatureBuffer = null;
			m_outFeatureCursor = null;

			m_nRingFld = -1;
			m_nRingDefnFld = -1;
			m_nAreaIDFld = -1;
			m_nAreaDescFld = -1;
			m_nPointIDFld = -1;

			m_ringCount = 0;

			m_joinAttribute = false;

			m_DTBuilder = null;

			m_origOutFieldName2fixedFieldNameTrav = new Hashtable(12);
			m_outTravFeatureBuffer = null;
			m_outTravFeatureCursor = null;
			m_idxStoreTravIDField = -1;
			m_storeTravName = string.Empty;
			m_cost = -1;
			m_costfo = -1;
			m_strNames = new SortedList();

			m_convertedUnits = new Hashtable();
			m_storeIDHash = new Hashtable();
			m_travWorkspacePath = string.Empty;
			m_travWsType = DBUtilities.WorkspaceType.NONE;
			m_travFCName = "";
			m_traverceLayerPath = string.Empty;
			m_curSolverID = "";
			edgeNnames = string.Empty;
			m_solverSupportsDonuts = new Dictionary<string, bool>();
			m_solverSupportsNonOverlappedRings = new Dictionary<string, bool>();
		}

		protected override IFields GetOutputFields()
		{
			// The analysis output's fields come from TAFieldsGenerator, set up with the sites
			// table and ID field. The input's spatial reference is used only when m_inFeatureClass
			// is set, and the generator's resulting reference is kept in m_pSpatialRef for the
			// traversed-streets fields.
			TAFieldsGenerator generator = new TAFieldsGenerator(true, true);
			m_attachStoreAttributes = generator.AttachStoreAttributes;
			IGPValue storeLayerGPValue = m_paramsSupport.UnpackGPValue(SITES_LAYER);
			IDETable storeDETable = m_ipGPUtilities.DecodeDETable(storeLayerGPValue);
			string storeIDFieldName = m_paramsSupport.GetGPValueAsText(SITES_ID_FIELD_NAME);
			generator.StoreDETable = storeDETable;
			generator.StoreIDFieldNameInStoreLayer = storeIDFieldName;
			if (null != m_inFeatureClass)
			{
				int inShapeFieldIdx = m_inFeatureClass.FindField(m_inFeatureClass.ShapeFieldName);

				IField inGeometryField = m_inFeatureClass.Fields.get_Field(inShapeFieldIdx);

				generator.OutSpatialReference = inGeometryField.GeometryDef.SpatialReference;
			}
			IFields outFields = generator.GenerateFields();

			m_pSpatialRef = generator.OutSpatialReference;
			return outFields;
		}

		protected virtual IFeatureLayer CreateOutputFeatureLayer(IFeatureClass outFeatureClass)
		{
			// Create a temporary feature layer so that the buffers can be assigned symbology and returned to 
			// the GPF as a layer for future operations.
			//
			IFeatureLayer outFeatureLayer = new FeatureLayerClass();
			// Opens an unbuffered insert cursor and a feature buffer, then finds the ring, ring
			// definition, description, area ID and store ID fields. The store ID field is looked
			// up by its fixed name from the field map; when the map has no entry, the index is -1.
			outFeatureLayer.FeatureClass = outFeatureClass;

			// Open row cursor on the feature class to start calculating results
			//
			m_outFeatureCursor = outFeatureClass.Insert( false );

			// Get feature buffer for use in inserts
			//
			m_outFeatureBuffer = outFeatureClass.CreateFeatureBuffer();

			// Located fields in output FC that we are going to fill with values
			//
			m_nRingFld = outFeatureClass.Fields.FindField("RING");
			m_nRingDefnFld = outFeatureClass.Fields.FindField("RING_DEFN");
			m_nAreaDescFld = outFeatureClass.Fields.FindField("AREA_DESC");
			m_nAreaIDFld = outFeatureClass.Fields.FindField("AREA_ID");

			string storeIDFldName = m_fieldMap.OrigName2FixedName(m_inIDFldOfPoint);
			if (storeIDFldName != null)
			{
				m_nPointIDFld = outFeatureClass.Fields.FindField(storeIDFldName);
			}
			else
				m_nPointIDFld = -1;

			return outFeatureLayer;
		}
		protected virtual IFeatureRenderer CreateRenderer(IGeoFeatureLayer GFL)
		{
			// Set up the renderer
			//

			BAInterfaces.IBA9PropertySet bag = BAPropertiesUtilities.GetBAGlobalProperties();
			// Transparency is on only when the global property is the string true; any other
			// value, or a value that is not a string, gives false.
			bool isTransparent = (bag.GetProperty("Analysis Transparent") as string == "true");

			// Ring symbols are keyed on RING_DEFN and labeled with m_sDistanceUnit; that call sets
			// the layer's renderer, which is then returned.
			RendererUtilities.CreateSymbolsRings(GFL, "RING_DEFN", m_sDistanceUnit, isTransparent);
			return GFL.Renderer;
		}

		/// <summary>
		/// Returns the globally configured algorithm without checking it against any domain, or an
		/// empty string when the property cannot be read.
		/// </summary>
		public static string GetEnabledAlgorithmID()
		{
			string algorithm;
			if (TryGetAlgorithmIDFromGlobalProperties(out algorithm))
				return algorithm;
			return string.Empty;
		}
		/// <summary>
		/// Uses the configured algorithm when the domain contains it, otherwise the domain's first
		/// code, otherwise an empty string.
		/// </summary>
		public static string GetEnabledAlgorithmID(IGPCodedValueDomain algorithmsDomain)
		{
			string algorithm;
			bool ok = TryGetAlgorithmIDFromGlobalProperties(out algorithm);
			if (ok && null != algorithmsDomain.FindValue(algorithm))
				return algorithm;

			if (algorithmsDomain.CodeCount > 0)
				return algorithmsDomain.get_Value(0).GetAsText();

			return string.Empty;
		}

		/// <summary>
		/// Reading the CurrentDriveTimeAlgorithmMethod property or casting it to string may throw;
		/// any exception gives false and an empty string.
		/// </summary>
		private static bool TryGetAlgorithmIDFromGlobalProperties(out string algorithm)
		{
			try
			{
				BAInterfaces.IBA9PropertySet props = BAPropertiesUtilities.GetBAGlobalProperties();
				algorithm = (string)props.GetProperty("CurrentDriveTimeAlgorithmMethod");
				return true;
			}
			catch { algorithm = string.Empty; }
			return false;
		}

		/// <summary>
		/// Part of IGPFunctionParams; the value is only stored and returned here and defaults to
		/// CIRCLE.
		/// </summary>
		public BAInterfaces.PointsSelectionMethodEnum PointsSelectionMethod
		{
			get
			{
				return m_PointsSelectionMethod;
			}
			set
			{
				m_PointsSelectionMethod = value;
			}
		}

		/// <summary>
		/// Pairs a street class ID with the matching traversed class ID.
		/// </summary>
		private struct InOutFields
		{
			public InOutFields(int streetClassID, int traversedClassID)
			{
				StreetClassID = streetClassID;
				TraversedClassID = traversedClassID;
			}
			public int StreetClassID;
			public int TraversedClassID;
		}

		/// <summary>
		/// Holds a site's ID together with a table from names to values; the table is created along
		/// with the site and is never replaced.
		/// </summary>
		private class Site
		{
			private object m_siteID;
			private Hashtable m_name2value = new Hashtable();

			public Site(object id)
			{
				m_siteID = id;
			}

			public object SiteID
			{
				get { return m_siteID; }
				set { m_siteID = value; }
			}

			public Hashtable Name2Value
			{
				get { return m_name2value; }
			}
		}
	}
}
