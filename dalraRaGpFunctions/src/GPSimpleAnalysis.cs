/*
 * Defines a geoprocessing tool that builds customer-derived trade areas around store points,
 * passing the work to a hull-builder business object. ParameterInfo declares the inputs, and
 * Validate checks them while the user edits. Validate also parses the output path into the
 * workspace type, workspace path, feature class name and layer path fields that the later steps
 * read. InitFunction copies parameter values into fields and configures the builder, and
 * ExecuteFunction runs it, then symbolizes the result, fills metadata values and saves a layer
 * file. CleanUpFunction releases the builder and resets the run state so another run starts fresh.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;

using BABusinessObjectsLib;
using BACommonInterfacesLib;
using BAInterfaces;

using dalraRa.Common;
using dalraRa.FunctionFactory;

namespace dalraRa.GpFunctions
{
	
	[Guid("69C76E34-7E33-4712-840E-35707E084826")]
	[ProgId("dalraRa.TradeArea.GPSimpleAnalysis")]
	public class GPSimpleAnalysis : BaseGPFunction
	{

		#region "Parameter Names" 

		/// <summary>
		/// Parameter names are used both to declare parameters in ParameterInfo and to read their
		/// values in Validate and InitFunction, so a rename must match in every place.
		/// </summary>
		public const string ANALYSIS_TYPE				= "AnalysisType";
		public const string IN_CUSTOMER_LAYER			= "CustomerLayer";
		public const string IN_CUSTOMER_LINK_FLD		= "LinkField";
		public const string IN_USE_SELECTED				= "UseSelectedFeatures";
		public const string IN_CUSTOMER_WEIGHT_FIELD	= "CustomerWeightField";
		public const string IN_STORE_LAYER				= "InputFeatureLayer";
		public const string IN_POINTS_FILTER			= "PointsFilter";
		public const string IN_STORE_ID_FLD				= "IDField";
		public const string IN_USE_CENTROIDS			= "UseCentroids";
		public const string IN_RINGS_COLLECTION			= "RingsCollection";
		public const string IN_DONUT					= "Donut";
		public const string IN_EXCLUDE_OUTLYING			= "ExcludeOutlyingCustomers";
		public const string IN_CUTOFF_DISTANCE			= "CutoffDistance";
		public const string IN_MEASURE_UNITS			= "MeasureUnits";
		#endregion "Parameter Names"

		#region "Constructors" 
		
		/// <summary>
		/// Loads localized error and display strings from resources; m_name is the fixed internal
		/// tool name, while the display name and description come from the same resource string.
		/// </summary>
		public GPSimpleAnalysis()
		{
			ERR_INVALID_ASSIGMENT = RMW.GetStr("IDS_ERR_INVALID_ASSIGMENT", this);
			ERR_ID_FIELD = RMW.GetStr("IDS_ERR_ID_FIELD", this);
			ERR_LINK_FIELD = RMW.GetStr("IDS_ERR_LINK_FIELD", this);
			ERR_WEIGHT_FIELD = RMW.GetStr("IDS_ERR_WEIGHT_FIELD", this);
			ERR_RING_COLLECTION = RMW.GetStr("IDS_ERR_RING_COLLECTION", this);
			ERR_ANALYSIS_TYPE_UNK = RMW.GetStr("IDS_ERR_ANALYSIS_TYPE_UNK", this);
			ERR_ANALYSIS_TYPE = RMW.GetStr("IDS_ERR_ANALYSIS_TYPE", this);
			m_name = "CustomerDerivedTA";
			m_displayName = RMW.GetStr("IDS_CUSTOMER_DERIVED_TRADE", this);
			m_category = "Trade Areas";
			m_description = RMW.GetStr("IDS_CUSTOMER_DERIVED_TRADE", this);
			m_funcFactory = FunctionFactoryClass.Instance;
			m_metadataFile = "CustomerDerivedTA_ba.xml";
			m_helpContext = 15090002;
		}
		#endregion "Constructors"

		#region "Error Messages" 

		protected readonly string ERR_INVALID_ASSIGMENT;
		protected readonly string ERR_ID_FIELD;
		protected readonly string ERR_LINK_FIELD;
		protected readonly string ERR_WEIGHT_FIELD;
		protected readonly string ERR_RING_COLLECTION;	
		protected readonly string ERR_ANALYSIS_TYPE_UNK;
		protected readonly string ERR_ANALYSIS_TYPE;
		#endregion "Error Messages"
		
		/// <summary>
		/// Rebuilds the full parameter list on every read; the Clear call stops repeated reads from
		/// adding duplicate parameters.
		/// </summary>
		public override IArray ParameterInfo
		{
			get 
			{
				// Clear out existing parameters before adding new ones
				try
				{
					m_paramsSupport.Clear();

					// Analysis Type selection.
					IGPCodedValueDomain analysisTypeDomain = new GPCodedValueDomainClass();
					// Each code has the same value and label, and InitFunction's switch maps these
					// exact strings to hull types, so a new code needs a matching case there.
					analysisTypeDomain.AddStringCode("SIMPLE", "SIMPLE");
					analysisTypeDomain.AddStringCode("AMOEBA", "AMOEBA");
					analysisTypeDomain.AddStringCode("DETAILED", "DETAILED");
					analysisTypeDomain.AddStringCode("DETAILED WITH SMOOTHING", "DETAILED WITH SMOOTHING");
					IGPParameterEdit analysisType = m_paramsSupport.CreateInputStringParam(
						ANALYSIS_TYPE, RMW.GetStr("IDS_ANALYSIS", this), analysisTypeDomain, "SIMPLE");
					m_paramsSupport.AddParameter(analysisType);

					// Stores to use in the analysis
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_STORE_LAYER, RMW.GetStr("IDS_STORE2", this)));
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(IN_STORE_ID_FLD, RMW.GetStr("IDS_STORE_ID", this), IN_STORE_LAYER, null));
					// These locals hide the class constant IN_POINTS_FILTER inside this getter;
					// the helper creates the three sites-filter parameters, whose values are later
					// read by the names All_Or_Single_Or_Selected and Single_Site.
					IGPParameterEdit IN_POINTS_FILTER, IN_ALL_OR_SINGLE, IN_SINGLE_SITE;
					m_paramsSupport.CreateInputSitesFilterParam(out IN_POINTS_FILTER, out IN_ALL_OR_SINGLE, out IN_SINGLE_SITE);
					// The filter is declared to depend on the store layer and its ID field.
					m_paramsSupport.AddParameter(IN_POINTS_FILTER, new string[]{IN_STORE_LAYER, IN_STORE_ID_FLD});
					m_paramsSupport.AddParameter(IN_ALL_OR_SINGLE);
					m_paramsSupport.AddParameter(IN_SINGLE_SITE);
					
					// The customer layer
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_CUSTOMER_LAYER, RMW.GetStr("IDS_CUSTOMER", this)));

					// The Link field.
					IGPFieldDomain linkDomain = new GPFieldDomainClass();
					// The link field may be text or any numeric type, so customers can reference
					// store IDs of either kind.
					linkDomain.AddType(esriFieldType.esriFieldTypeString);
					linkDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
					linkDomain.AddType(esriFieldType.esriFieldTypeInteger);
					linkDomain.AddType(esriFieldType.esriFieldTypeSingle);
					linkDomain.AddType(esriFieldType.esriFieldTypeDouble);
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(IN_CUSTOMER_LINK_FLD, RMW.GetStr("IDS_ASSOCIATED_STORE_ID", this), IN_CUSTOMER_LAYER, linkDomain));
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_USE_SELECTED,RMW.GetStr("IDS_USE_SELECTED_FEATURES", this),false), new string[] {IN_CUSTOMER_LAYER});

					// Customer ignoring options.
					IGPParameterEdit excludeOutlying = m_paramsSupport.CreateInputBoolParam(IN_EXCLUDE_OUTLYING, RMW.GetStr("IDS_EXCLUDE_OUTLYING", this), false);
					m_paramsSupport.AddParameter(excludeOutlying);

					// An empty default keeps the cutoff optional; Validate enables it and requires
					// a value only when outlying customers are excluded.
					IGPParameterEdit cutoffDistance = m_paramsSupport.CreateInputParam(IN_CUTOFF_DISTANCE, RMW.GetStr("IDS_CUTOFF", this), new GPDoubleTypeClass(), "");
					cutoffDistance.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(cutoffDistance);

					IGPParameterEdit measureUnits = m_paramsSupport.CreateInputMeasureUnitParam(IN_MEASURE_UNITS, RMW.GetStr("IDS_MEASURE", this));
					measureUnits.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(measureUnits);
					
					// The weight field.

					IGPFieldDomain weightfieldDomain = new GPFieldDomainClass();
					weightfieldDomain.AddKeyField("<none>");
					weightfieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
					weightfieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
					weightfieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
					weightfieldDomain.AddType(esriFieldType.esriFieldTypeDouble);
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(IN_CUSTOMER_WEIGHT_FIELD, RMW.GetStr("IDS_CUSTOMERS_WEIGHT", this), IN_CUSTOMER_LAYER, weightfieldDomain));

					// The concentric circles around the stores.
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputMultiValueParam(IN_RINGS_COLLECTION, RMW.GetStr("IDS_RADII", this), new GPDoubleTypeClass()));
					
					// The output feature class depends on the store layer, and Validate derives
					// its default path from that layer.
					IGPParameterEdit outFeature = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_OUTPUT_FEATURE", this));
					m_paramsSupport.AddParameter(outFeature, new string[]{IN_STORE_LAYER});

					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_DONUT, RMW.GetStr("IDS_GP_P_CREATE_DONUT", this),false));
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_USE_CENTROIDS, RMW.GetStr("IDS_USE_CENTROID_OF_STORES", this),false));

					m_paramsSupport.RearrangeParameters();
				}
				catch (Exception e)
				{
					// Errors are shown in a dialog and swallowed, so the getter still returns
					// whatever parameters were added before the failure.
					MsgUtilities.ShowErrorDlg(e);
				}
				return m_paramsSupport.Parameters;
			}
		}

		
		// Validate the tool's parameters.
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			using (new WaitCursor())
			{
				try
				{
					// assignAllToDefault is passed by ref to, or ORed with, each helper test
					// below; once any test sets it, it stays set for the rest of this pass.
					base.Validate(paramvalues, updateValues, envMgr);
                    
					// Set the default output feature class path. 
					bool assignAllToDefault = false;
					m_paramsSupport.TestGeometryType(IN_STORE_LAYER, new esriGeometryType[]{esriGeometryType.esriGeometryPoint}, ref assignAllToDefault);
					if (!assignAllToDefault)
					{
						// A default output path is generated only when values may be updated and
						// the user has not already validated an output, so a user-chosen path is
						// not overwritten.
						if (updateValues && !m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
						{
							IGPValue storeLayerValue =  m_paramsSupport.UnpackGPValue(IN_STORE_LAYER);
							IDETable storeLayerTable = m_ipGPUtilities.DecodeDETable(storeLayerValue);

							m_paramsSupport.GenerateDefaultOutputPath(IN_STORE_LAYER, "OutputFeatureClass", "");
							m_paramsSupport.PopulateOutputDataElement(storeLayerTable, "OutputFeatureClass");
						}
					}
					assignAllToDefault |= m_paramsSupport.TestSitesFilterParams(assignAllToDefault);
					
					// Is simple analysis selected?
					assignAllToDefault |= m_paramsSupport.TestStringParam(ANALYSIS_TYPE, "SIMPLE");

					// Test the customer layer geometry (should be point).
					bool ret = false;
					// ret collects the customer geometry and use-selected tests separately before
					// being folded into assignAllToDefault.
					m_paramsSupport.TestGeometryType(IN_CUSTOMER_LAYER, new esriGeometryType[]{esriGeometryType.esriGeometryPoint}, ref ret);
					m_paramsSupport.TestUseSelectedOnlyParameter(IN_USE_SELECTED, updateValues, ref ret);
					assignAllToDefault |= ret;

					// Test the customer ignoring settings.
					bool ignoreOutlying = m_paramsSupport.GetBoolValue(IN_EXCLUDE_OUTLYING);
					// Cutoff distance and units are enabled and required only while excluding
					// outlying customers; a cutoff of zero or less is flagged as a bad parameter.
					if (ignoreOutlying)
					{
						m_paramsSupport.EnableParameter(IN_CUTOFF_DISTANCE, true);
						if (m_paramsSupport.UnpackGPValue(IN_CUTOFF_DISTANCE).IsEmpty())
						{
							m_paramsSupport.ParameterEmpty(IN_CUTOFF_DISTANCE);
						}
						else
						{
							double cutoff = m_paramsSupport.GetDoubleValue(IN_CUTOFF_DISTANCE);
							if (cutoff <= 0)
								m_paramsSupport.SetBadParameter(IN_CUTOFF_DISTANCE, 80008, RMW.GetStr("IDS_CUTOFF", this));
						}
						m_paramsSupport.EnableParameter(IN_MEASURE_UNITS, true);
						if (m_paramsSupport.UnpackGPValue(IN_MEASURE_UNITS).IsEmpty())
						{
							m_paramsSupport.ParameterEmpty(IN_MEASURE_UNITS);
						}
					}
					else
					{
						m_paramsSupport.EnableParameter(IN_CUTOFF_DISTANCE, false);
						m_paramsSupport.EnableParameter(IN_MEASURE_UNITS, false);
					}

					// Test the link field...
					m_paramsSupport.SetGoodParameter(IN_CUSTOMER_LINK_FLD);
					// SkipValidateParam lets a caller turn off the link field test; the field is
					// still reset with SetGoodParameter before the check.
					if (!SkipValidateParam)
					{
						m_paramsSupport.TestFieldParameter(IN_CUSTOMER_LINK_FLD, ref assignAllToDefault);
					}

					// ....test the weight field
					m_paramsSupport.SetGoodParameter(IN_CUSTOMER_WEIGHT_FIELD);
					m_paramsSupport.TestFieldParameter(IN_CUSTOMER_WEIGHT_FIELD, ref assignAllToDefault);

					// .... Parse the output feature path
					IGPValue gpFeatureClass = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
					// Fills m_wsType, m_workspacePath, m_FCName and m_layerPath, which
					// InitFunction uses to create the workspace and ExecuteFunction uses to open
					// the output and save the layer file, so Validate must run before execution.
					GPFunctionUtilities.ParseOutputDEFeatureClass(gpFeatureClass, m_paramsSupport.EnvManager,
						ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);

				}
				catch (Exception e)
				{
					MsgUtilities.ShowErrorDlg(e);
				}
			}
			// Like ParameterInfo, exceptions are shown and swallowed, and the accumulated
			// parameter messages are still returned.
			return m_paramsSupport.ParamMessages;
		}
	    
	    
		/// <summary>
		/// Backing value for skipping the link field test in Validate.
		/// </summary>
		public bool SkipValidateParam
		{
			get
			{
				return m_skip;
			}
			set
			{
				m_skip = value;
			}
		}


		
		// Transfered fields from the validate method
		private IFeatureLayer           m_ustFL;              // Layer not Ignored Customers data.
		/// <summary>
		/// Set to -1 by InitFunction when outlying customers are not excluded.
		/// </summary>
		private double                  m_cutoffDistance;     // Diatnce to ignore for outlying customers.
		private bool                    m_useSelectedCustomers;// Should the selected only customers be used?
		private IFeatureLayer           m_storeFL;            // Layer of stores to use.
		private string                  m_custLinkField = ""; // Field name of the linking field in the customer layer.
		private string                  m_weightField = "";   // Field Name of the weight field in the customer layer.
		private esriUnits               m_cutoffUnits = esriUnits.esriMiles; // Esri Units to use when ignoring ourlying customers.
		private string                  m_storeIDField = "";  // Field Name of the ID field in the stores layer
		/// <summary>
		/// Holds the raw values from the rings multi-value parameter; InitFunction converts each
		/// one to a double.
		/// </summary>
		private ArrayList               m_rings = new ArrayList(); // The list of buffer radii to create.
		private esriHullType            m_analysisType;       // The type of the analysis to perform.
		private bool                    m_useCentroids;       // Should the customers' centroid be used?
		private IWorkspace              m_workspace;          // The datasource in which the final result is written.
        private bool                    m_skip;

		// Initialize all parameters.
		protected override bool InitFunction(IGPMessages messages)
		{
			// Store layer and ID field must be set first, because GetNumberOfStoresToProcess below
			// reads m_storeFL.
			m_storeFL = m_paramsSupport.DecodeFeatureLayer(IN_STORE_LAYER);
			m_storeIDField = m_paramsSupport.GetField(IN_STORE_ID_FLD).Name;
			m_ustFL = m_paramsSupport.DecodeFeatureLayer(IN_CUSTOMER_LAYER);
			m_custLinkField = m_paramsSupport.GetField(IN_CUSTOMER_LINK_FLD).Name;
            m_useSelectedCustomers = m_paramsSupport.GetBoolValue(IN_USE_SELECTED);
			m_weightField = m_paramsSupport.GetField(IN_CUSTOMER_WEIGHT_FIELD).Name;
			m_cutoffDistance = m_paramsSupport.GetDoubleValue(IN_CUTOFF_DISTANCE);
			m_cutoffUnits = m_paramsSupport.GetMeasureUnit(IN_MEASURE_UNITS);
			bool ignoreOutlying = m_paramsSupport.GetBoolValue(IN_EXCLUDE_OUTLYING);
			// A cutoff of -1 is what the builder receives when exclusion is off, whatever the
			// disabled parameter still holds.
			if (!ignoreOutlying)
				m_cutoffDistance = -1;

			m_rings = m_paramsSupport.GetMultiValuesList(IN_RINGS_COLLECTION);
			m_useCentroids = m_paramsSupport.GetBoolValue(IN_USE_CENTROIDS);

			#region "Initialize the Business Object"

			string analysisType = m_paramsSupport.GetStringValue(ANALYSIS_TYPE);
			// One progress step per store per ring; for example 10 stores with 3 rings gives a
			// range of 30.
			ProgressorUtilities.SetRange(m_trackCancel, 0, GetNumberOfStoresToProcess() * m_rings.Count, 1);
			// There is no default branch, so a string outside the four codes leaves m_analysisType
			// at its previous value.
			switch (analysisType)
			{
				case "SIMPLE":
					m_analysisType = esriHullType.esriSimpleHull;
					ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CREATING_CUSTOMER", this));
					break;

				case "AMOEBA":
					m_analysisType = esriHullType.esriAmoebaHull;
					ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CREATING_CUSTOMER", this));
					break;

				case "DETAILED":
					m_analysisType = esriHullType.esriDetailedHull;
					ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CREATING_CUSTOMER", this));
					break;

				case "DETAILED WITH SMOOTHING":
					m_analysisType = esriHullType.esriDetailedSmoothedHull;
					ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CREATING_CUSTOMER", this));
					break;
			}

				try
				{
					// Initialize the Business Object
					m_baboFunction = new ConvexHullBuilderClass();
					((IConvexHullParameters)m_baboFunction).AnalysisType = m_analysisType;
					((IBASelectionParameters)m_baboFunction).AnalysisExtent = Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager);
					((IConvexHullParameters)m_baboFunction).CustomerLayer = m_ustFL;
					((IConvexHullParameters)m_baboFunction).CustomerLinkField = m_custLinkField;
					if ((m_weightField != null) && (m_weightField != "")
						&& (m_weightField != "<none>"))
					{
						((IConvexHullParameters)m_baboFunction).CustomerWeightField = m_weightField;
					}
					((IConvexHullParameters)m_baboFunction).UseSelectedCustomers = m_useSelectedCustomers;

						// ALL and SELECTED clear the single store ID and differ only in
						// UseSelectedFeaturesOnly.
						string all_or_single = m_paramsSupport.GetStringValue("All_Or_Single_Or_Selected");
						if (all_or_single == "ALL")
						{
							((IBASelectionParameters)m_baboFunction).UseSelectedFeaturesOnly = false;
							((IBASelectionParameters)m_baboFunction).SingleStoreID = "";
						}
						else if (all_or_single == "SELECTED")
						{
							((IBASelectionParameters)m_baboFunction).UseSelectedFeaturesOnly = true;
							((IBASelectionParameters)m_baboFunction).SingleStoreID = "";
						}
						else if (all_or_single == "SINGLE")
						{
							((IBASelectionParameters)m_baboFunction).UseSelectedFeaturesOnly = false;
							// The ID finally sent to the builder is the store ID field value of
							// the first feature returned by a cursor over the store layer input,
							// converted to text; it replaces the Single_Site value assigned just
							// before.
							string tmp = m_paramsSupport.GetStringValue("Single_Site");
							((IBASelectionParameters)m_baboFunction).SingleStoreID = m_paramsSupport.GetStringValue("Single_Site");
							int fieldIndex = m_storeFL.FeatureClass.FindField(m_storeIDField);
							IFeatureCursor fc = m_paramsSupport.GetSearchFeatureCursor(new QueryFilterClass(), m_paramsSupport.UnpackGPValue(IN_STORE_LAYER), m_storeIDField);
							IFeature f = fc.NextFeature();
							((IBASelectionParameters)m_baboFunction).SingleStoreID = f.get_Value(fieldIndex).ToString();
						}

					((IConvexHullParameters)m_baboFunction).CutOffDistance = m_cutoffDistance;
					((IConvexHullParameters)m_baboFunction).CutOffUnits = (int)m_cutoffUnits;
					((IConvexHullParameters)m_baboFunction).StoreLayer = m_storeFL;
					((IConvexHullParameters)m_baboFunction).StoreIDField = m_storeIDField;
					((IConvexHullParameters)m_baboFunction).Donut = m_paramsSupport.GetBoolValue(IN_DONUT);

					// Each ring value is converted through its string form; for example ring
					// values 50 and 80 become 50.0 and 80.0 in the array passed as Percentages.
					double[] vals = new double[m_rings.Count];
					for (int i=0; i < m_rings.Count; i++)
					{
						vals[i] = System.Convert.ToDouble(m_rings[i].ToString());
					}
					((IConvexHullParameters)m_baboFunction).Percentages = vals;
					((IConvexHullParameters)m_baboFunction).UseCustomersCentroid = m_useCentroids;
					// Uses the workspace path and type parsed during Validate; the output feature
					// class name set next comes from the same parse.
					m_workspace = this.CreateWorkspace(m_workspacePath, m_wsType);
					((IOutputParameters)m_baboFunction).AnalysisWS = m_workspace;
					((IOutputParameters)m_baboFunction).AnalysisFCName = m_FCName;
					IBA9PropertySet props = BAPropertiesUtilities.GetBAGlobalProperties();
					// Any property value other than exactly "false" turns attribute copying on,
					// including a non-string value, for which the as cast yields null.
					m_attachStoreAttributes = (((props.GetProperty("AttachStoreAttributesToTradeAreas") as string) != "false") ? true : false);
					((ICopyAttributes)m_baboFunction).CopyStoreAttributes = m_attachStoreAttributes;
				}
				catch (CancelException)
				{
					// Cancellation passes through unchanged, while any other failure is wrapped as
					// error 80004 with the tool's display name.
					throw;
				}
				catch (Exception e)
				{
					throw new BAGPException(80004, e, DisplayName);
				}
			#endregion "Initialize the Business Object"
			return true;
		}

		/// <summary>
		/// Runs the configured builder, then opens its output by name in the workspace created
		/// during InitFunction.
		/// </summary>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			try
			{
				try
				{
					// AddOutputItem sits in finally so the builder is registered as an output item
					// even when Start throws.
					m_baboFunction.Start(m_trackCancel);
				}
				finally
				{
					this.AddOutputItem(m_baboFunction);
				}
				ProgressorUtilities.TrackCancel(m_trackCancel);
			}
			catch (COMException e)
			{
				// Only the low 16 bits of the HRESULT are compared; for example 0x80040333 masks
				// to 0x333, which is 819, and is rethrown as user info 80315.
				int errorCode = e.ErrorCode & 0xFFFF;
				if (errorCode == 819)
					throw new BAGPUserInfoException(80315);

				throw e;
			}

			// Create a layer file form the FC and save it on disk for display in RV.
			IFeatureLayer outputFL = new FeatureLayerClass();
			try
			{
				// Create the renderer and symbolize the new feature class.
				IBA9PropertySet props = BAPropertiesUtilities.GetBAGlobalProperties();
				// Transparency is on only when the property is exactly "true", unlike the
				// attribute-copy setting, which is on unless it is "false".
				bool isTransparent = ((props.GetProperty("Analysis Transparent") as string) == "true");
				ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CREATING_RENDERER_AND", this));
				IFeatureWorkspace fw = m_workspace as IFeatureWorkspace;
				IFeatureClass outFC = fw.OpenFeatureClass(m_FCName);
				outputFL.FeatureClass = outFC;
				IGeoFeatureLayer geoFL = outputFL as IGeoFeatureLayer;
				AddOutputItem(geoFL);
				// Ring symbols are built from the AREA_DESC field that the builder writes into the
				// output.
				RendererUtilities.CreateSymbolsRings(geoFL, "AREA_DESC", "%", isTransparent);
				m_renderer = geoFL.Renderer;

				m_metaValues.FeatureClass = outFC;
				// Metadata records the fixed output field names along with the paths and layer
				// names of the store and customer inputs.
				m_metaValues.StoreIDField = m_paramsSupport.GetGPValueAsText(IN_STORE_ID_FLD);
				m_metaValues.RingIDField = "RING";
				m_metaValues.IDField = "AREA_ID";
				m_metaValues.RingDescField = "AREA_DESC";
				m_metaValues.RingDefField = "RING_DEFN";
				m_metaValues.LongDescriptionFieldName = "TA_LONGDES";
				m_metaValues.StoreLayerPath = DBUtilities.GetFeatureClassPath(m_storeFL.FeatureClass);
				MetadataValues metadataValues = new MetadataValues(m_storeFL);
				m_metaValues.StoreLayerName = metadataValues.LayerName;
				m_metaValues.CustomerLayerPath = DBUtilities.GetFeatureClassPath(m_ustFL.FeatureClass);
				metadataValues = new MetadataValues(m_ustFL);
				m_metaValues.CustomerLayerName = metadataValues.LayerName;
			}
			catch (Exception e)
			{
				// Any failure while symbolizing or filling metadata is reported as error 80005.
				throw new BAGPException(80005, e);
			}

			// Now store it on disk as a layer file.
			outputFL.Name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(this.m_layerPath));
			// A failed save raises error 80007 even though the feature class itself has already
			// been written.
			if (!DBUtilities.SaveLayerFile(outputFL, m_layerPath))
			{
				throw new BAGPException(80007);
			}
		}

		/// <summary>
		/// Fully releases the builder's COM object and resets run state; m_useCentroids,
		/// m_cutoffUnits and m_skip keep their values, and InitFunction reassigns the first two on
		/// the next run.
		/// </summary>
		protected override void CleanUpFunction()
		{
			base.CleanUpFunction();

			if (m_baboFunction != null)
				if (Marshal.IsComObject(m_baboFunction)) Marshal.FinalReleaseComObject(m_baboFunction);
			m_baboFunction = null;
			m_ustFL = null;
			m_custLinkField = "";
			m_weightField = "";
			m_cutoffDistance = 0;
			m_useSelectedCustomers = false; 
			m_storeFL = null;
			m_storeIDField = "";
			m_analysisType = esriHullType.esriSimpleHull;
			m_rings = new ArrayList();
			m_workspace = null;
		}

		/// <summary>
		/// Counts stores for progress sizing: all features for ALL, the selection count for
		/// SELECTED, and 1 for SINGLE or any other value.
		/// </summary>
		private int GetNumberOfStoresToProcess()
		{
			int total = 1;
			string all_or_single = m_paramsSupport.GetStringValue("All_Or_Single_Or_Selected");
			if (all_or_single =="ALL")
			{
				total = m_storeFL.FeatureClass.FeatureCount(null);

			}
			else if (all_or_single =="SELECTED")
			{
				IFeatureSelection selLayer = m_storeFL as IFeatureSelection;
				// A store layer that has no selection interface or no selection set counts as zero
				// stores, which makes the progress range zero.
				if ( selLayer == null || selLayer.SelectionSet == null )
					total = 0;
				else
					total = selLayer.SelectionSet.Count;
			}
			return total;
		}

		protected override IFields GetOutputFields()
		{
			// The generator's AttachStoreAttributes value is copied into m_attachStoreAttributes
			// here, separately from the global-property setting InitFunction applies.
			TAFieldsGenerator fieldsGen = new TAFieldsGenerator(true, true);
			this.m_attachStoreAttributes = fieldsGen.AttachStoreAttributes;

			IGPValue storesInput = m_paramsSupport.UnpackGPValue(IN_STORE_LAYER) ;
			IDETable storesTable = m_ipGPUtilities.DecodeDETable(storesInput);
			string idFieldName = m_paramsSupport.GetGPValueAsText(IN_STORE_ID_FLD);
			fieldsGen.StoreDETable = storesTable;
			fieldsGen.StoreIDFieldNameInStoreLayer = idFieldName;

			// The loop body runs at most once and lets the code break out when the customer
			// feature class is missing; in that case, or when m_ustFL is null, no output spatial
			// reference is set.
			while (m_ustFL != null)
			{
				IFeatureClass ffC = m_ustFL.FeatureClass;
				if (ffC == null) break;
				int geomFieldIndex = ffC.FindField(ffC.ShapeFieldName);
				IField custField = ffC.Fields.get_Field(geomFieldIndex);
				// The output takes the spatial reference of the customer layer's shape field.
				fieldsGen.OutSpatialReference = custField.GeometryDef.SpatialReference;
				break;
			}
			return fieldsGen.GenerateFields();
		}

	}

}
