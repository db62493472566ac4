/*
 * Computes a Huff gravity model: for each feature of a sales-potential layer, it finds the share
 * of patronage a proposed store would win against competitor stores, and writes that probability
 * and the predicted sales to a new feature class. The total predicted sales goes to a derived
 * output. ParameterInfo and Validate define and check the inputs. InitFunction caches the layers,
 * exponents, filters and any precalculated distance table in fields. ExecuteFunction then makes
 * two passes over the same filtered customers: first building a store-by-customer distance matrix,
 * then scoring each customer with ProcessCustomer. Both passes rely on customers and competitor
 * stores coming back in the same order.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using dalraRa.GpFunctions;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BACommonInterfacesLib;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Geoprocessing tool class; all per-run state lives in the protected fields below and is
	/// dropped again in CleanUpFunction.
	/// </summary>
	[Guid("8B58A0DE-B438-4898-847B-F8BBC897F35C")]
	[ProgId("dalraRa.Modeling.GPHuffModel")]
	public class GPHuffModel : BaseGPFunction
	{
		/// <summary>
		/// The string values, not the constant names, are the keys under which parameters are
		/// registered and looked up through m_paramsSupport, so changing a value renames the tool
		/// parameter.
		/// </summary>
		public const string IN_BLOCKGROUP_LAYER = "SalesPotentialLayer";
		public const string IN_BLOCKGROUP_ID_FIELD_NAME = "SalesPotentialLayerIDFIeldName";
		public const string IN_CUSTOMER_POTEN_SALES_FIELD_NAME = "PotentialSalesFldName";
		public const string IN_COMPETITIVE_STORE_LAYER = "StoreLayer";
		public const string IN_COMPETITIVE_STORE_ID_FIELD_NAME = "StoreIDField";
		public const string IN_POTENTIAL_STORE_LOCATION = "PotentialStoreLocation";
		public const string IN_HUFF_PARAMETERS_SELECTOR = "HuffModelParametersSelector";
		public const string IN_ATTRACTION_VARIABLES = "AttractionVariables";
		public const string IN_DISTANCE_COEFFICIENT = "DistanceCoefficient";
		public const string IN_TRAVEL_TIME = "DistanceCalculationMethod";
		public const string IN_PREDICTOR_VARIABLES = "PredictorVariables";
		public const string OUT_PREDICTED_SALES = "PredictedSales";
		/// <summary>
		/// Wrapper over the sales-potential feature class, set at the start of InitFunction;
		/// CreateCustomersFilter reads it, so it must be assigned before that call.
		/// </summary>
		protected FeatureLayerWrap m_customerFC;
		protected string m_customerIDFld;
		/// <summary>
		/// Column index of the customer ID field, found with FindField; this is -1 when the field
		/// is missing.
		/// </summary>
		protected int m_customerIDFldIdx;
		protected string m_customerSalesFld;
		protected int m_customerSalesFldIdx;
		protected IFeatureClass m_competitiveStoreFC;
		protected string m_competStoreIDFld;
		protected int m_competStoreIDFldIdx;
		/// <summary>
		/// Set only when the store ID field was found; GetSingleDistanceFromPreCalculatedTable uses
		/// it to decide whether store IDs need their quotes doubled.
		/// </summary>
		protected esriFieldType m_competStoreIDFldType;
		/// <summary>
		/// Built once in InitFunction and reused for every competitor-store cursor, so each cursor
		/// in a run walks the same stores.
		/// </summary>
		protected IQueryFilter m_curExtentSpatialFilter;
		protected HuffModelParametersMetadata m_hmMeta;
		protected esriDistanceCalcType m_travelTimeType;
		/// <summary>
		/// Distance table taken from a calibrated result; it stays null when no calibrated result
		/// is used or the table lacks the CustID, StoreID or Dist field.
		/// </summary>
		protected ITable m_precalculatedDistances;
		/// <summary>
		/// Where-clause format with {0} for the customer ID and {1} for the store ID; each is
		/// quoted only if its column is a string field.
		/// </summary>
		protected string m_searchFilterInDTTable;
		protected int m_distFldIdxInDTTable;
		PotentialSiteSelectorModel m_siteSelectorModel;
		HuffModelVariables m_HMVariables;
		/// <summary>
		/// The three output indexes below are resolved in ExecuteFunction through m_fieldMap from
		/// the names created in GetOutputFields.
		/// </summary>
		protected int m_probFldIdx;
		protected int m_predSalesFldIdx;
		protected int m_areaIDFldIdx;
		/// <summary>
		/// Created on the first Validate call and kept for later calls.
		/// </summary>
		private GPFieldParamHelper m_gpCustPotentialFieldDomainUpdater;
		/// <summary>
		/// Created lazily by CalculateDistances for the chosen travel type and cleared in
		/// CleanUpFunction, so each run gets a fresh solver.
		/// </summary>
		protected IExternalODMatrixSolver distanceSolver;

		/// <summary>
		/// Sets only the tool's identity, metadata file and help context; the parameters are built
		/// in ParameterInfo.
		/// </summary>
		public GPHuffModel()
		{
			m_name = "HuffModelAdvanced";
			m_displayName = RMW.GetStr("IDS_ADVANCED_HUFF", this);
			m_category = "Modeling";
			m_description = RMW.GetStr("IDS_BUILDS_ADVANCED_HUFF", this);
			m_funcFactory = FunctionFactoryClass.Instance;
			m_metadataFile = "HuffModelAdvanced_ba.xml";
			m_helpContext = 15030001;
		}

		/// <summary>
		/// Rebuilds the full parameter list on every read, grouped by localized category captions.
		/// If any step throws, the error is shown in a dialog and the parameters added so far are
		/// returned.
		/// </summary>
		public override IArray ParameterInfo
		{
			get
			{
				try
				{
					// Clearing first keeps repeated reads of this property from adding the same
					// parameters twice.
					m_paramsSupport.Clear();
					string str = RMW.GetStr("IDS_1_SALES_POTENTIAL", this);
					var param = m_paramsSupport.CreateInputFLParam(GPHuffModel.IN_BLOCKGROUP_LAYER, RMW.GetStr("IDS_SALES_POTENTIAL", this));// 0
					param.Category = str;
					m_paramsSupport.AddParameter(param);
					var param2 = m_paramsSupport.CreateInputFLParam("ExtentSourceLayer", RMW.GetStr("IDS_EXTENT", this));
					param2.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					param2.Category = str;
					m_paramsSupport.AddParameter(param2);
					var param3 = m_paramsSupport.CreateInputFieldParam(IN_BLOCKGROUP_ID_FIELD_NAME, RMW.GetStr("IDS_SALES_POTENTIAL_LAYER_ID", this), IN_BLOCKGROUP_LAYER);
					param3.Category = str;
					m_paramsSupport.AddParameter(param3);
					// Restricts the potential-sales field to the four numeric field types.
					var domain = new GPFieldDomainClass();
					domain.AddType(esriFieldType.esriFieldTypeSmallInteger);
					domain.AddType(esriFieldType.esriFieldTypeInteger);
					domain.AddType(esriFieldType.esriFieldTypeSingle);
					domain.AddType(esriFieldType.esriFieldTypeDouble);
					var param4 = m_paramsSupport.CreateInputFieldParam(IN_CUSTOMER_POTEN_SALES_FIELD_NAME, RMW.GetStr("IDS_POTENTIAL_SALES", this), IN_BLOCKGROUP_LAYER, domain);
					param4.Category = str;
					m_paramsSupport.AddParameter(param4);
					str = RMW.GetStr("IDS_2_COMPETITIVE", this);
					var param5 = m_paramsSupport.CreateInputFLParam(IN_COMPETITIVE_STORE_LAYER, RMW.GetStr("IDS_COMPETITIVE_STORE", this));
					param5.Category = str;
					m_paramsSupport.AddParameter(param5);
					var param6 = m_paramsSupport.CreateInputFieldParamWithoutOID(IN_COMPETITIVE_STORE_ID_FIELD_NAME, RMW.GetStr("IDS_COMPETITIVE_STORE_ID", this), IN_COMPETITIVE_STORE_LAYER);
					param6.Category = str;
					m_paramsSupport.AddParameter(param6);

					str = RMW.GetStr("IDS_3_POTENTIAL_STORE", this);
					m_paramsSupport.CreateInputPotentialStoreLocationParams(out var param7, out var param8, out var param9, out var param10, out var param11);
					param7.Category = str;
					param8.Category = str;
					param9.Category = str;
					param10.Category = str;
					param11.Category = str;

					// The parameters are added in a different order from the one in which the
					// helper returned them; keep this order when inserting new ones here.
					m_paramsSupport.AddParameter(param7);
					m_paramsSupport.AddParameter(param9);
					m_paramsSupport.AddParameter(param8);
					m_paramsSupport.AddParameter(param10);
					m_paramsSupport.AddParameter(param11);

					str = RMW.GetStr("IDS_4_HUFF_MODEL_PARAMETERS", this);
					m_paramsSupport.CreateInputHPParametersSelectorWayParams(out var param12, out var param13);
					param12.Category = str;
					param13.Category = str;
					m_paramsSupport.AddParameter(param12);
					m_paramsSupport.AddParameter(param13);

					// This overload takes the category as an argument, so no Category is set on
					// the parameter itself.
					var param20 = m_paramsSupport.CreateInputTravelTimeOptionsParam(IN_TRAVEL_TIME, RMW.GetStr("IDS_TRAVEL_TIME_CALCULATION", this), false);
					m_paramsSupport.AddParameter(str, param20);

					// The default coefficient of -1.5 makes pull fall with distance; for example,
					// a distance of 4 gives 4^-1.5 = 0.125.
					var param21 = m_paramsSupport.CreateInputParam(IN_DISTANCE_COEFFICIENT, RMW.GetStr("IDS_DISTANCE_COEFFICIENT", this), new GPDoubleTypeClass() as IGPDataType, (-1.5).ToString());
					param21.Category = str;
					m_paramsSupport.AddParameter(param21);

					// Value table with three columns: an attribute field of the competitor store
					// layer, its value for the proposed store, and its exponent. InitFunction
					// reads these columns by position as 0, 1 and 2.
					var gpValueTableType = new GPValueTableTypeClass();
					var param23 = m_paramsSupport.CreateInputParam(IN_ATTRACTION_VARIABLES, RMW.GetStr("IDS_ATTRACTION_VARIABLES", this), gpValueTableType, "");
					param23.Category = str;
					var valueTable2 = new GPValueTableClass();
					ESRI.ArcGIS.Geodatabase.IGPDataType dataType = new FieldTypeClass();
					gpValueTableType.AddDataType(dataType, "Variable", 100);
					ESRI.ArcGIS.Geodatabase.IGPDataType type2 = new GPDoubleTypeClass() as IGPDataType;
					gpValueTableType.AddDataType(type2, RMW.GetStr("IDS_POTENTIAL_STORE", this), 100);
					ESRI.ArcGIS.Geodatabase.IGPDataType type3 = new GPDoubleTypeClass() as IGPDataType;
					gpValueTableType.AddDataType(type3, "Coefficient", 100);
					// The dependency lets the field column list the fields of the competitor store
					// layer.
					param23.AddDependency(GPHuffModel.IN_COMPETITIVE_STORE_LAYER);
					valueTable2.AddDataType(dataType);
					valueTable2.AddDataType(type2);
					valueTable2.AddDataType(type3);
					// Composite domain with one entry per column: numeric field types for the
					// field column, and no restriction on the two double columns.
					var domain2 = new GPCompositeDomainClass();
					IGPFieldDomain domain3 = new GPFieldDomainClass();
					domain3.AddType(esriFieldType.esriFieldTypeSmallInteger);
					domain3.AddType(esriFieldType.esriFieldTypeInteger);
					domain3.AddType(esriFieldType.esriFieldTypeSingle);
					domain3.AddType(esriFieldType.esriFieldTypeDouble);
					domain2.AddDomain((IGPDomain)domain3);
					domain2.AddDomain(null);
					domain2.AddDomain(null);
					param23.Domain = domain2;
					param23.Value = valueTable2;
					m_paramsSupport.AddParameter(param23);

					var outputFeatureParam = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_OUTPUT_FEATURE", this));
					outputFeatureParam.Category = RMW.GetStr("IDS_5_OUTPUT", this);
					// The output feature class is tied to the sales-potential layer.
					m_paramsSupport.AddParameter(outputFeatureParam, new string[] { GPHuffModel.IN_BLOCKGROUP_LAYER });
					// Derived output; ExecuteFunction writes the summed predicted sales into it.
					var param26 = m_paramsSupport.CreateOutputParam(OUT_PREDICTED_SALES, RMW.GetStr("IDS_PREDICTED", this), new GPDoubleTypeClass() as IGPDataType, "0");
					param26.Category = RMW.GetStr("IDS_5_OUTPUT", this);
					param26.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
					m_paramsSupport.AddParameter(param26);//5

					m_paramsSupport.RearrangeParameters();
				}
				catch (Exception exception)
				{
					MsgUtilities.ShowErrorDlg(exception);
				}
				return m_paramsSupport.Parameters;
			}
		}

		/// <summary>
		/// Validates under a wait cursor and collects errors in isBad. Later checks add to it, and
		/// the default output path is only generated while no earlier check has failed. Exceptions
		/// are shown in a dialog rather than thrown, and the parameter messages are returned in
		/// every case.
		/// </summary>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			// The helper is bound to the potential-sales field of the sales-potential layer and
			// keeps that field's domain in step with the chosen layer.
			if (m_gpCustPotentialFieldDomainUpdater == null)
			{
				m_gpCustPotentialFieldDomainUpdater = new GPFieldParamHelper(paramvalues, m_paramsSupport, IN_BLOCKGROUP_LAYER, IN_CUSTOMER_POTEN_SALES_FIELD_NAME);
			}
			m_gpCustPotentialFieldDomainUpdater.UpdateDomainIfNeeded(paramvalues, updateValues);

			using (IDisposable wc = new WaitCursor())
			{
				base.Validate(paramvalues, updateValues, envMgr);
				try
				{
                        bool isBad = false;
					if (!m_gpCustPotentialFieldDomainUpdater.ValidateFieldParamValue())
                        {
						isBad = true;
					}
					m_paramsSupport.TestGeometryType(IN_BLOCKGROUP_LAYER, new[] { esriGeometryType.esriGeometryPoint, esriGeometryType.esriGeometryPolygon }, ref isBad);

					if (!isBad)
					{
						// A default output path is generated only while values may be updated and
						// the output has not yet been validated, so a path the user has already
						// set is kept.
						if (updateValues && !m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
						{
							var geoProcessorValue = m_paramsSupport.UnpackGPValue(IN_BLOCKGROUP_LAYER);
							IDETable inputDataElement = m_ipGPUtilities.DecodeDETable(geoProcessorValue);
							m_paramsSupport.GenerateDefaultOutputPath(IN_BLOCKGROUP_LAYER, "OutputFeatureClass");
							m_paramsSupport.PopulateOutputDataElement(inputDataElement, "OutputFeatureClass");
						}
					}

					// The competitor layer's geometry is rechecked when it is new or when values
					// are not being updated.
					if ((!m_paramsSupport.Name2Parameter(IN_COMPETITIVE_STORE_LAYER).HasBeenValidated) || !updateValues)
					{
						m_paramsSupport.TestGeometryType(IN_COMPETITIVE_STORE_LAYER, new[] { esriGeometryType.esriGeometryPoint }, ref isBad);
					}
					var inputDataElement2 = m_ipGPUtilities.DecodeDETable(m_paramsSupport.UnpackGPValue(IN_COMPETITIVE_STORE_LAYER));
					m_paramsSupport.TestPotentialStoreLocationParams(true, ref isBad);

					m_paramsSupport.TestHMParameteresSelectorWay(ref isBad);

					// TestStringParam returns its result instead of using a ref flag, so it is
					// combined with OR.
					isBad |= m_paramsSupport.TestStringParam(IN_TRAVEL_TIME, "STRAIGHT_LINE_DISTANCE");

					m_paramsSupport.TestHMPredictorVariables(inputDataElement2, updateValues, ref isBad);

					// Fills m_wsType, m_workspacePath, m_FCName and m_layerPath; ExecuteFunction
					// later names and saves the layer file from m_layerPath.
					GPFunctionUtilities.ParseOutputDEFeatureClass(m_paramsSupport.UnpackGPValue("OutputFeatureClass"), m_paramsSupport.EnvManager, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
				}
				catch (Exception exception)
				{
					MsgUtilities.ShowErrorDlg(exception);
				}
			}// using wc
			return m_paramsSupport.ParamMessages;
		}

		/// <summary>
		/// Decodes every input into fields before ExecuteFunction runs: the customer layer,
		/// competitor stores, the proposed site, the exponents, the store filter, the ID and sales
		/// field indexes, and an optional distance table. CancelException passes through unchanged;
		/// any other failure is wrapped as BAGPException 80004.
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{
			try
			{
				base.InitFunction(messages);

				IFeatureLayer aoi = new FeatureLayerClass();
				aoi.FeatureClass = m_paramsSupport.DecodeFeatureClass(IN_BLOCKGROUP_LAYER);
				m_customerFC = new FeatureLayerWrap(aoi);
				IQueryFilter custFilter = CreateCustomersFilter();
				// Counting needs no attributes, so only one field is fetched: the OID if there is
				// one, otherwise the shape.
				if (m_customerFC.FeatureClass_.HasOID)
				{
					custFilter.SubFields = m_customerFC.OIDFieldName;
				}
				else
				{
					custFilter.SubFields = m_customerFC.ShapeFieldName;
				}
				// The customer count sets the progress range, plus three steps.
				int estimatedProgressorRange = m_customerFC.FeatureCount(custFilter);

				// Progressor Range = Number of features
				ProgressorUtilities.SetRange(m_trackCancel, 0, estimatedProgressorRange + 3);
				ProgressorUtilities.TrackCancel(m_trackCancel);

				// Competetitve stores
				IGPFieldInfo compStoreIDFldInfo;
				m_competitiveStoreFC = m_paramsSupport.DecodeFeatureClass(IN_COMPETITIVE_STORE_LAYER, out compStoreIDFldInfo);

				m_siteSelectorModel = new PotentialSiteSelectorModel();
				// FROM_LAYER chooses an existing feature by OID from a layer; any other value
				// places the proposed site by longitude and latitude.
				if (m_paramsSupport.GetStringValue("WayToDefineStoreLocation") == "FROM_LAYER")
				{
					m_siteSelectorModel.Type = PotentialSiteSelectorModel.SiteSelectorType.FromLayer;
					((FromLayerModel)m_siteSelectorModel.SiteModel).PotentialStoreFC = m_paramsSupport.DecodeFeatureClass("PotentialStoreLayer");
					((FromLayerModel)m_siteSelectorModel.SiteModel).StoreOID = m_paramsSupport.GetLongValue("PotentialStoreOID");
				}
				else
				{
					m_siteSelectorModel.Type = PotentialSiteSelectorModel.SiteSelectorType.ByCoordinates;
					((FromCoordinatesModel)m_siteSelectorModel.SiteModel).Longtitude = m_paramsSupport.GetDoubleValue("Longitude");
					((FromCoordinatesModel)m_siteSelectorModel.SiteModel).Latitude = m_paramsSupport.GetDoubleValue("Latitude");
				}

				// The distance exponent entered by the user is set first; a calibrated result may
				// replace it below.
				m_HMVariables = new HuffModelVariables();
				double distanceCoefficient = m_paramsSupport.GetDoubleValue(IN_DISTANCE_COEFFICIENT);
				m_HMVariables.Distance.Exponent = distanceCoefficient;
				// Attractiveness variables
				var attractionVariables = (IGPValueTable)m_paramsSupport.UnpackGPValue(IN_ATTRACTION_VARIABLES);
				// Each table row becomes one attraction variable made of a field name, the
				// proposed store's value and an exponent.
				for (var i = 0; i < attractionVariables.RecordCount; i++)
				{
					var attractiveness = new HuffModelVariables.AttractionVariable
					{
						Name = attractionVariables.GetValue(i, 0).GetAsText(),
						PotentialSiteValue = ((IGPDouble)attractionVariables.GetValue(i, 1)).Value,
						Exponent = ((IGPDouble)attractionVariables.GetValue(i, 2)).Value
					};
					m_HMVariables.Attractions.Add(attractiveness);
				}
				// A calibrated model gives the exponents: the distance's and that of each variable it calibrated.
				if (m_paramsSupport.GetStringValue("WayToDefineParams") == "USE_CALIBRATED_RESULT")
				{
					var calibration = HuffModelParametersMetadata.Deserialize(m_paramsSupport.GetGPValueAsText("PathToCalibratedResult"));
					var calibrated = HuffModelVariables.Deserialize(Path.Combine(calibration.FolderPath, calibration.HuffModelVariablesFileName));
					m_HMVariables.Distance.Exponent = calibrated.Distance.Exponent;
					foreach (var attraction in m_HMVariables.Attractions)
						attraction.Exponent = calibrated.Attractions.Find(a => string.Equals(a.Name, attraction.Name, StringComparison.OrdinalIgnoreCase))?.Exponent ?? attraction.Exponent;
				}
				// Runs once all exponents are final and before ExecuteFunction, whose
				// ProcessCustomer reads each attraction's IndexInFL.
				m_HMVariables.UpdateIndices(m_competitiveStoreFC, compStoreIDFldInfo);

				ProgressorUtilities.TrackCancel(m_trackCancel);

				IDataElement dataElement = m_paramsSupport.UnpackDataElement("OutputFeatureClass");
				// Removes any existing output so that CreateOutputFeatureClass can create it
				// again.
				DeleteOutput(dataElement);

				m_curExtentSpatialFilter = Utilities.CreateSAGeometryFilter(m_competitiveStoreFC, m_paramsSupport.EnvManager);

				m_competStoreIDFld = m_paramsSupport.GetField(IN_COMPETITIVE_STORE_ID_FIELD_NAME).Name;
				m_competStoreIDFldIdx = m_competitiveStoreFC.FindField(m_competStoreIDFld);
				if (m_competStoreIDFldIdx >= 0)
				{
					m_competStoreIDFldType = m_competitiveStoreFC.Fields.get_Field(m_competStoreIDFldIdx).Type;
				}

				m_customerIDFld = m_paramsSupport.GetField(IN_BLOCKGROUP_ID_FIELD_NAME).Name;
				m_customerIDFldIdx = m_customerFC.FindField(m_customerIDFld);
				m_customerSalesFld = m_paramsSupport.GetField(IN_CUSTOMER_POTEN_SALES_FIELD_NAME).Name;
				m_customerSalesFldIdx = m_customerFC.FindField(m_customerSalesFld);

				// This cursor only confirms that at least one competitor store passes the filter;
				// if none does, a user-info exception stops the run.
				IFeatureCursor pointsCursor = m_paramsSupport.GetSearchFeatureCursor(m_curExtentSpatialFilter, m_paramsSupport.UnpackGPValue(IN_COMPETITIVE_STORE_LAYER), m_competStoreIDFld);
				ProgressorUtilities.TrackCancel(m_trackCancel);

				IFeature feature = pointsCursor.NextFeature();
				if (feature == null)
				{
					throw new BAGPUserInfoException(80154);
				}

				m_travelTimeType = m_paramsSupport.GetTravelTimeType(IN_TRAVEL_TIME);

				// Any method other than straight-line distance needs the Network Analyst
				// extension.
				if (m_travelTimeType != esriDistanceCalcType.esriStraightLineDistance)
				{
					Utilities.CheckNetworkAnalystExtension();
				}

				// For a calibrated result, distances already stored with it are reused. A missing
				// table or missing field leaves m_precalculatedDistances null. Errors while
				// opening it are only traced, and the run goes on with solver distances.
				if (m_paramsSupport.GetStringValue("WayToDefineParams") == "USE_CALIBRATED_RESULT")
				{
					string resultPath = m_paramsSupport.GetGPValueAsText("PathToCalibratedResult");

					try
					{
						var resultMeta = HuffModelParametersMetadata.Deserialize(resultPath);

						m_precalculatedDistances = resultMeta.OpenDriveTimeTable();
						if (m_precalculatedDistances != null)
						{
							int customerIDFldIdx = m_precalculatedDistances.FindField("CustID");
							int competitiveStoreIDFldIdx = m_precalculatedDistances.FindField("StoreID");
							m_distFldIdxInDTTable = m_precalculatedDistances.FindField("Dist");
							if (customerIDFldIdx != -1 && competitiveStoreIDFldIdx != -1 && m_distFldIdxInDTTable != -1)
							{
								esriFieldType customerFldType = m_precalculatedDistances.Fields.get_Field(customerIDFldIdx).Type;
								esriFieldType competitiveStorFldType = m_precalculatedDistances.Fields.get_Field(competitiveStoreIDFldIdx).Type;
								// A string CustID and a numeric StoreID, for example, give "CustID
								// = '{0}' AND StoreID = {1}".
								if (customerFldType == esriFieldType.esriFieldTypeString)
								{
									m_searchFilterInDTTable = "CustID = '{0}' AND ";
								}
								else
								{
									m_searchFilterInDTTable = "CustID = {0} AND ";
								}
								if (competitiveStorFldType == esriFieldType.esriFieldTypeString)
								{
									m_searchFilterInDTTable += "StoreID = '{1}'";
								}
								else
								{
									m_searchFilterInDTTable += "StoreID = {1}";
								}
							}
							else
							{
								m_precalculatedDistances = null;
							}
						}
					}
					catch (Exception ex)
					{
						Logger.Trace(ex.ToString());
					}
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
			return true;
		}

		/// <summary>
		/// Builds the customer filter used both for counting in InitFunction and for both passes in
		/// ExecuteFunction, so all of them see the same features. An extent layer overrides the
		/// environment extent.
		/// </summary>
		private IQueryFilter CreateCustomersFilter()
		{
			IQueryFilter custFilter;
			var areaFL = m_paramsSupport.DecodeFeatureLayer("ExtentSourceLayer");
			if (areaFL != null)
			{
				// The envelope is cloned, so that setting its spatial reference and projecting it
				// below leave the layer's own area of interest unchanged.
				var clone = areaFL.AreaOfInterest as IClone;
				var extent = (IEnvelope)clone.Clone();
			    if (extent.SpatialReference == null)
			    {
			        // An extent without a spatial reference is taken to be WGS84.
			        extent.SpatialReference = SRUtilities.CreateWGS84SR();
			    }
				// An empty extent or one with zero height or width would select nothing, so the
				// user is told instead.
				if (extent.IsEmpty || extent.Height == 0 || extent.Width == 0)
				{
					throw new BAGPUserInfoException(80156);
				}
				// Projected into the customer layer's coordinate system, so the intersect test
				// compares like with like.
				extent.Project(((IGeoDataset) m_customerFC.FeatureClass_).SpatialReference);
				var spatialFilter = new SpatialFilterClass();
				spatialFilter.GeometryField = m_customerFC.ShapeFieldName;
				spatialFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
				spatialFilter.Geometry = extent;
				custFilter = spatialFilter;
			}
			else
			{
				custFilter = Utilities.CreateSAGeometryFilter(m_customerFC.FeatureClass_, m_paramsSupport.EnvManager);
			}
			return custFilter;
		}

		/// <summary>
		/// Creates the output, builds the distance matrix on a first pass over the customers, then
		/// scores and inserts every customer on a second pass while summing predicted sales.
		/// Finally it sets the renderer and saves the layer file; the progressor is completed
		/// whatever happens.
		/// </summary>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			try
			{
				var potenSiteLocation = m_siteSelectorModel.SiteModel.Location;
				// Create output
				IFeatureClass outFeatureClass = CreateOutputFeatureClass();

				if (outFeatureClass == null)
				{
					throw new BAGPException(80012);
				}

				ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CALCULATE_PROBABILITIES", this));
				// These names match the fields made in GetOutputFields, and the customer ID keeps
				// its source name.
				m_probFldIdx = m_fieldMap.OrigName2FixedIndex("HM_PROB");
				m_predSalesFldIdx = m_fieldMap.OrigName2FixedIndex("HM_TOTAL");
				m_areaIDFldIdx = m_fieldMap.OrigName2FixedIndex(m_customerIDFld);

				IFeatureLayer outFeatureLayer = CreateOutputFeatureLayer(outFeatureClass);

				// One insert cursor and one reused buffer serve every customer row.
				IFeatureCursor outFeatureCursor = outFeatureClass.Insert(false);
				IFeatureBuffer outFeatureBuffer = outFeatureClass.CreateFeatureBuffer();

				IQueryFilter custFilter = CreateCustomersFilter();
				// Only shape, customer ID and potential sales are read, and these are the only
				// fields ProcessCustomer uses.
				custFilter.SubFields = m_customerFC.ShapeFieldName;
				custFilter.AddField(m_customerIDFld);
				custFilter.AddField(m_customerSalesFld);

				var custFCur = m_customerFC.Search(custFilter, ShapeValueRequirement.Points);
				double[][] storeDists;
				double[] potSiteDist;
				GetDistancesForStores(custFCur, potenSiteLocation, out storeDists, out potSiteDist);
				// The first cursor was used up by GetDistancesForStores; the same filter is
				// searched again, so customer idx here is the same customer as column idx in
				// storeDists and potSiteDist.
				custFCur = m_customerFC.Search(custFilter, ShapeValueRequirement.Points);
				FeatureWrap custFeature;
				double totalOutPred = 0.0;
				int idx = 0;
				while ((custFeature = custFCur.NextFeature()) != null)
				{
					ProgressorUtilities.TrackCancel(m_trackCancel);
					// The post-increment passes the current index, then advances it for the next
					// customer.
					totalOutPred += ProcessCustomer(custFeature, potenSiteLocation, outFeatureCursor, outFeatureBuffer, potSiteDist[idx], storeDists, idx++);
				}
				custFCur.Release();

				m_paramsSupport.SetDoubleValue(OUT_PREDICTED_SALES, totalOutPred);
				m_metaValues.FeatureClass = outFeatureClass;

				// Display a progress message to indicate that you are creating the renderer
				ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CREATING_RENDERER_AND", this));

				IGeoFeatureLayer geoLayer = outFeatureLayer as IGeoFeatureLayer;
				// Symbols are drawn from the HM_PROB field.
				RendererUtilities.CreateSymbolsGravityModel(geoLayer, m_probFldIdx);
				m_renderer = geoLayer.Renderer;

				// The layer is named after the folder holding the layer file; for example,
				// "Run1\\Huff.lyr" gives "Run1".
				outFeatureLayer.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));

				if (!DBUtilities.SaveLayerFile(outFeatureLayer, m_layerPath))
				{
					throw new BAGPException(80007);
				}
			}
			finally
			{
				// Make sure to remove the progressor before exiting the 'ExecuteFunction'
				ProgressorUtilities.CompleteProgressor(m_trackCancel);
			}
		}

		protected override void CleanUpFunction()
		{
			// Drops the per-run state, so the next run rebuilds the solver and reopens the
			// distance table.
			base.CleanUpFunction();
			m_hmMeta = null;
			m_siteSelectorModel = null;
			m_HMVariables = null;
			m_customerFC = null;
			m_competitiveStoreFC = null;
			m_precalculatedDistances = null;
			distanceSolver = null;
		}

		/// <summary>
		/// Output schema: the non-nullable doubles HM_PROB and HM_TOTAL (precision 19, scale 8),
		/// then the input's first geometry field and its customer ID field. If the input cannot be
		/// decoded, only the two doubles are returned.
		/// </summary>
		protected override IFields GetOutputFields()
		{
			IFieldsEdit fieldsEdit = new FieldsClass();
			IFieldEdit fieldEdit = new FieldClass();
			// Add common fields
			fieldEdit = new FieldClass();
			fieldEdit.Name_2 = "HM_PROB";
			fieldEdit.DomainFixed_2 = true;
			fieldEdit.Editable_2 = true;
			fieldEdit.IsNullable_2 = false;
			fieldEdit.Precision_2 = 19;
			fieldEdit.Scale_2 = 8;
			fieldEdit.Type_2 = esriFieldType.esriFieldTypeDouble;
			fieldsEdit.AddField(fieldEdit);
			fieldEdit = new FieldClass();
			fieldEdit.Name_2 = "HM_TOTAL";
			fieldEdit.DomainFixed_2 = true;
			fieldEdit.Editable_2 = true;
			fieldEdit.IsNullable_2 = false;
			fieldEdit.Precision_2 = 19;
			fieldEdit.Scale_2 = 8;
			fieldEdit.Type_2 = esriFieldType.esriFieldTypeDouble;
			fieldsEdit.AddField(fieldEdit);

			IGPValue geoProcessorValue = m_paramsSupport.UnpackGPValue(IN_BLOCKGROUP_LAYER);
			IDETable inputDataElement = m_ipGPUtilities.DecodeDETable(geoProcessorValue);
			// Add source fields
			if (inputDataElement != null)
			{
				string custIdName = m_paramsSupport.GetGPValueAsText(IN_BLOCKGROUP_ID_FIELD_NAME);

				// Add shape field if any
				for (int i = 0; i < inputDataElement.Fields.FieldCount; i++)
				{
					IField field = inputDataElement.Fields.get_Field(i);
					if (field.Type == esriFieldType.esriFieldTypeGeometry)
					{
						fieldEdit = Utilities.CloneField(field) as IFieldEdit;
						fieldsEdit.AddField(fieldEdit);
						break;
					}
				}

				// Add customer ID field
				int custIdx = inputDataElement.Fields.FindField(custIdName);
				// The ID field is added only when it exists in the input; ExecuteFunction finds it
				// by this name.
				if (custIdx != -1)
				{
					fieldEdit = Utilities.CloneField(inputDataElement.Fields.get_Field(custIdx)) as IFieldEdit;
					fieldsEdit.AddField(fieldEdit);
				}
			}
			return fieldsEdit;
		}

		protected IFeatureLayer CreateOutputFeatureLayer(IFeatureClass outFeatureClass)
		{
			IFeatureLayer outFeatureLayer = new FeatureLayerClass();
			outFeatureLayer.FeatureClass = outFeatureClass;
			return outFeatureLayer;
		}

		/// <summary>
		/// Distance data for one origin store: its point, distances looked up per customer in the
		/// precalculated table (0 where there is none), and the merged distances that
		/// CalculateDistances fills in, indexed by customer.
		/// </summary>
		private class DistansesInfoForStore
		{
			public IPoint StoreLocation;
			public double[] PreCalculatedDistancesToCustomers;
			public double[] ResultDistances;

			public DistansesInfoForStore(IPoint storeLocation, double[] preCalculatedDistancesToCustomers)
			{
				StoreLocation = storeLocation;
				PreCalculatedDistancesToCustomers = preCalculatedDistancesToCustomers;
				ResultDistances = null;
			}
		}

		/// <summary>
		/// Fills ResultDistances for each store, in list order, against the customer points. A null
		/// point collection returns at once and leaves ResultDistances null.
		/// </summary>
		private void CalculateDistances(List<DistansesInfoForStore> distansesInfoForStores, IPointCollection customersLocations)
		{
		    if (customersLocations == null)
		    {
		        return;
		    }

			if (distanceSolver == null)
			{
				distanceSolver = HuffModelUtilities.GetODMSolver(m_travelTimeType);
			}
			
			// A solver that supports several origins is solved once, with every store as an origin
			// in list order; its results are then read back by origin index i.
			if (distanceSolver is IExternalODMatrixSolver2 solver && solver.MultipleOriginsSupported)
			{
				solver.SetDestinations(customersLocations);
				ISpatialReference sr = ((IGeoDataset)m_competitiveStoreFC).SpatialReference;
				IPointCollection originPoints = GeomUtilities.MakePointCollection(distansesInfoForStores.Select(di => di.StoreLocation), sr);
				solver.SetOrigins(originPoints);
				solver.Solve();
			}

			for (int i = 0; i < distansesInfoForStores.Count; i++)
			{
				DistansesInfoForStore dist = distansesInfoForStores[i];
				if (distanceSolver is IExternalODMatrixSolver2 solver2 && solver2.MultipleOriginsSupported)
				{
					dist.ResultDistances = (double[])solver2.GetDistancesForOrigin(i);
				}
				else
				{
					// Otherwise distances are computed one store at a time.
					dist.ResultDistances = (double[])distanceSolver.CalculateDistances(dist.StoreLocation, customersLocations);
				}

				double[] preCalculatedValues = dist.PreCalculatedDistancesToCustomers;
				double[] resultValues = dist.ResultDistances;
				double[] valuesToStore = new double[customersLocations.PointCount];
				// Precalculated and customer arrays come from the same customer loop, so they have
				// the same length. A nonzero precalculated value wins; otherwise the solver's
				// value is used. For example, precalculated [0, 3.2] with solver [1.5, 4.0] gives
				// [1.5, 3.2].
				for (int cusIdx = 0; cusIdx < preCalculatedValues.Length; cusIdx++)
				{
					if (preCalculatedValues[cusIdx] != 0.0)
					{
						valuesToStore[cusIdx] = preCalculatedValues[cusIdx];
					}
					else
					{
						valuesToStore[cusIdx] = resultValues[cusIdx];
						// An unreachable pair (-1) becomes 0, which ProcessCustomer treats as no
						// valid distance.
						if (valuesToStore[cusIdx] == -1.0)
						{
							valuesToStore[cusIdx] = 0.0; // (closest Customer-Store pair) is not reachable
						}
					}
				}
				dist.ResultDistances = valuesToStore;
			}
		}

		/// <summary>
		/// Walks competitor stores with the same filter that ProcessCustomer uses, so the order of
		/// the array matches its storeIndex. It skips the proposed site when that site is a feature
		/// of the competitor dataset, and runs one table lookup per customer-store pair.
		/// </summary>
		private DistansesInfoForStore[] GetDistansesInfoForCompetitorStores(int potenSiteOID, IFeatureClass potenSiteFC, ArrayList customerIDs)
		{
			IFeatureCursor storeCursor = m_paramsSupport.GetSearchFeatureCursor(m_curExtentSpatialFilter, m_paramsSupport.UnpackGPValue(IN_COMPETITIVE_STORE_LAYER), m_competStoreIDFld);
			bool sameOID = (potenSiteOID >= 0) && DBUtilities.IsSameDataset(m_competitiveStoreFC as IDataset, potenSiteFC as IDataset);
			var distForStores = new List<DistansesInfoForStore>();
			IFeature storeFeature = null;
			while ((storeFeature = storeCursor.NextFeature()) != null)
			{
				if (sameOID)
				{
					if (storeFeature.OID == potenSiteOID)
					{
						continue;
					}
				}

				var outDistances = new List<double>();
				IPoint storeLocation = HuffModelUtilities.GetCentroid(storeFeature.Shape);
				for (int i = 0; i < customerIDs.Count; i++)
				{
					double value = GetSingleDistanceFromPreCalculatedTable((string)customerIDs[i], storeFeature);
					outDistances.Add(value);
				}
				// A cloned centroid is kept, independent of the cursor's feature.
				distForStores.Add(new DistansesInfoForStore((IPoint)Utilities.Clone(storeLocation), outDistances.ToArray()));
			}
			return distForStores.ToArray();
		}

		/// <summary>
		/// First pass over the customers. It collects their centroids and IDs, then returns a
		/// matrix of competitor-store distances indexed [store][customer] and the proposed site's
		/// distances per customer. The proposed site is appended after the competitors, so it is
		/// the last solver origin.
		/// </summary>
		private void GetDistancesForStores(FeatureCursorWrap custFCursor, IPoint potentialSite,
			out double[][] competitorStoresDistances, out double[] potentialStoreDistances)
		{
			int potSiteOID = -1;
			IFeatureClass potSiteFC = null;
			List<double> potSiteDistances = new List<double>();
			FeatureWrap custFeature = null;
			bool sameOID = false;
			if (m_siteSelectorModel.Type == PotentialSiteSelectorModel.SiteSelectorType.FromLayer)
			{
				potSiteOID = ((FromLayerModel)m_siteSelectorModel.SiteModel).StoreOID;
				potSiteFC = ((FromLayerModel)m_siteSelectorModel.SiteModel).PotentialStoreFC;
				// Precalculated lookups for the proposed site are possible only when it is a
				// feature, by OID, of the competitor dataset itself.
				sameOID = (potSiteOID >= 0) && DBUtilities.IsSameDataset(m_competitiveStoreFC as IDataset, potSiteFC as IDataset);
			}
			IFeature potSiteFeature = null;
			if (sameOID)
			{
				potSiteFeature = potSiteFC.GetFeature(potSiteOID);
			}
			IPointCollection customersLocations = new MultipointClass();
			ArrayList customerIDs = new ArrayList();
			IPointCollection preCalculatedPointCollection = null;

			while ((custFeature = (custFCursor.NextFeature())) != null)
			{
				IPoint custCentroid = HuffModelUtilities.GetCentroid(custFeature.Shape);
				HuffModelUtilities.AddToPointCollection(ref customersLocations, custCentroid);
				customerIDs.Add(custFeature.get_Value(m_customerIDFldIdx).ToString());
				double val = 0.0;
				// Otherwise 0 is stored, which makes CalculateDistances use the solver value.
				if (sameOID)
				{
					val = GetSingleDistanceFromPreCalculatedTable(custFeature, potSiteFeature);
				}
				// Only this collection reaches CalculateDistances. With no customers it stays
				// null, both outputs then hold null arrays, and ExecuteFunction's second pass
				// never indexes them.
				HuffModelUtilities.AddToPointCollection(ref preCalculatedPointCollection, custCentroid);

				potSiteDistances.Add(val);
			}

			List<DistansesInfoForStore> distansesInfoForStores = new List<DistansesInfoForStore>();

			var storeDistances = new List<DistansesInfoForStore>(GetDistansesInfoForCompetitorStores(potSiteOID, potSiteFC, customerIDs));
			distansesInfoForStores.AddRange(storeDistances);

			// A site chosen from the competitor dataset uses that feature's centroid; otherwise
			// the location from the site model is used.
			var potSiteLocation = potSiteFeature != null ? HuffModelUtilities.GetCentroid(potSiteFeature.Shape) : potentialSite;
			var potSitePointsInfo = new DistansesInfoForStore(potSiteLocation, potSiteDistances.ToArray());
			distansesInfoForStores.Add(potSitePointsInfo);

			CalculateDistances(distansesInfoForStores, preCalculatedPointCollection);

			competitorStoresDistances = storeDistances.Select(p => p.ResultDistances).ToArray();
			potentialStoreDistances = potSitePointsInfo.ResultDistances;
		}

		/// <summary>
		/// Huff probability for one customer: the proposed site's term is distance^β times each
		/// value^α. The denominator adds the same term for every valid competitor. For example,
		/// with β = -1.5, a site at distance 4 and value 100 (α = 1) gives 12.5; a competitor at
		/// distance 1 with value 50 gives 50; prob is 12.5/62.5 = 0.2, and sales of 1000 give 200.
		/// </summary>
		protected double ProcessCustomer(FeatureWrap custFeature, IPoint potentialSite,
			IFeatureCursor outFeatureCursor, IFeatureBuffer outFeatureBuffer, double potenSiteDist, double[][] storeDists, int custIndex)
		{
			object custOID_ = custFeature.get_Value(m_customerIDFldIdx);
			int potSiteOID = -1;
			IFeatureClass potSiteFC = null;
			if (m_siteSelectorModel.Type == PotentialSiteSelectorModel.SiteSelectorType.FromLayer)
			{
				potSiteOID = ((FromLayerModel)m_siteSelectorModel.SiteModel).StoreOID;
				potSiteFC = ((FromLayerModel)m_siteSelectorModel.SiteModel).PotentialStoreFC;
			}

			HuffModelVariables.DistanceVariable distanceVar = m_HMVariables.Distance;
			bool badFlag = false;
			double rsum = 1.0;

			if (potenSiteDist > 0)
			{
				rsum *= Math.Pow(potenSiteDist, distanceVar.Exponent);
			}
			else
			{
				// A non-positive site distance or site value makes the result invalid, so prob and
				// predicted sales are written as -1.
				badFlag = true;
			}

			foreach (HuffModelVariables.AttractionVariable attraction in m_HMVariables.Attractions)
			{
				if (attraction.PotentialSiteValue > 0.0)
				{
					rsum *= Math.Pow(attraction.PotentialSiteValue, attraction.Exponent);
				}
				else
				{
					badFlag = true;
				}
			}

			double denom = rsum;
			IFeatureCursor storeCursor = m_paramsSupport.GetSearchFeatureCursor
				(m_curExtentSpatialFilter, m_paramsSupport.UnpackGPValue(IN_COMPETITIVE_STORE_LAYER), m_competStoreIDFld);

			IFeature storeFeature = storeCursor.NextFeature();
			int storeIndex = 0;
			while (storeFeature != null)
			{
				// The skipped site does not advance storeIndex, matching
				// GetDistansesInfoForCompetitorStores, so storeDists rows stay aligned with the
				// stores.
				if ((potSiteOID >= 0) && (storeFeature.OID == potSiteOID) && DBUtilities.IsSameDataset(m_competitiveStoreFC as IDataset, potSiteFC as IDataset))
				{
					storeFeature = storeCursor.NextFeature();
					continue;
				}
				double distance = storeDists[storeIndex++][custIndex];
				bool infsum = false;
				double tempsum = 1.0;
				if (distance > 0.0)
				{
					tempsum *= Math.Pow(distance, distanceVar.Exponent);
				}
				else
				{
					infsum = true;
				}
				foreach (HuffModelVariables.AttractionVariable attraction in m_HMVariables.Attractions)
				{
					object attractionValue = storeFeature.get_Value(attraction.IndexInFL);
					// A null attribute counts as 0.
					double val = Convert.IsDBNull(attractionValue) ? 0.0 : Convert.ToDouble(attractionValue);
					// A zero value with a negative exponent would give an infinite term, so that
					// variable is left out and the store still counts.
					if ((val == 0.0) && (attraction.Exponent < 0.0))
					{
						continue;
					}
					if (val > 0.0)
					{
						tempsum *= Math.Pow(val, attraction.Exponent);
					}
					else
					{
						infsum = true;
					}
				}
				// A store with a non-positive distance or attribute value is left out of the
				// denominator instead of invalidating the customer.
				if (!infsum)
				{
					denom += tempsum;
				}
				storeFeature = storeCursor.NextFeature();
			}

			if (Marshal.IsComObject(storeCursor)) Marshal.ReleaseComObject(storeCursor);
			double prob = -1;
			double predSales = -1;
			if (!badFlag)
			{
				prob = rsum / denom;
				object custSales_ = custFeature.get_Value(m_customerSalesFldIdx);
				// Null potential sales count as 0, which gives a predicted sale of 0.
				double custSales = (Convert.IsDBNull(custSales_)) ? 0.0 : Convert.ToDouble(custSales_);
				predSales = prob * custSales;
			}
			// The shared buffer is overwritten in full for each customer before insertion.
			outFeatureBuffer.set_Value(m_probFldIdx, prob);
			outFeatureBuffer.set_Value(m_predSalesFldIdx, predSales);
			outFeatureBuffer.set_Value(m_areaIDFldIdx, custOID_);
			outFeatureBuffer.Shape = custFeature.ShapeCopy;
			outFeatureCursor.InsertFeature(outFeatureBuffer);
			return predSales;
		}

		// Utilities
		private double GetSingleDistanceFromPreCalculatedTable(FeatureWrap custFeature, IFeature storeFeature)
		{
			// A null feature means no lookup is possible, so it returns 0, which
			// CalculateDistances treats as "use the solver".
			if ((custFeature == null) || (storeFeature == null))
			{
				return 0;
			}
			return GetSingleDistanceFromPreCalculatedTable(custFeature.get_Value(m_customerIDFldIdx).ToString(), storeFeature);
		}

		private double GetSingleDistanceFromPreCalculatedTable(string customerID, IFeature storeFeature)
		{
			// Returns the Dist value of the first matching row, or 0 when there is no table, no
			// row, or an error (errors are only traced). Single quotes are doubled before
			// formatting, so "A'1" becomes "A''1".
			double distance = 0.0;
			if (m_precalculatedDistances != null)
			{
				try
				{
					IQueryFilter filter = new QueryFilterClass();
					string storeID = storeFeature.get_Value(m_competStoreIDFldIdx).ToString();
					if (m_competStoreIDFldType == esriFieldType.esriFieldTypeString)
					{
						storeID = storeID.Replace("'", "''");
					}
					string safeCustomerID = customerID?.Replace("'", "''");
					filter.WhereClause = string.Format(m_searchFilterInDTTable, safeCustomerID, storeID);
					ICursor distCursor = m_precalculatedDistances.Search(filter, false);
					IRow distRow = distCursor.NextRow();
					if (distRow != null)
					{
						distance = Convert.ToDouble(distRow.get_Value(m_distFldIdxInDTTable));
					}
					if (Marshal.IsComObject(distCursor)) Marshal.ReleaseComObject(distCursor);
				}
				catch (Exception ex)
				{
					Logger.Trace(ex.ToString());
				}
			}
			return distance;
		}
	}
}
