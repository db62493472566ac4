/*
 * Runs an original Huff gravity model as a geoprocessing tool: for each sales potential polygon
 * within a radius of a proposed store, it estimates the share of that polygon's potential sales
 * the store would win against nearby weighted competitor points. ParameterInfo and Validate
 * describe and check the inputs. InitFunction reads them, locates the new site, and through
 * SelectSales and SelectCompetitors configures one shared spatial filter and opens the sales
 * cursor. ExecuteFunction then calls StartProcessing, which creates the output feature class and
 * loads the competitors, and repeats ProcessingStep until the sales cursor is empty, writing
 * GM_PROB and GM_TOTAL per polygon and summing predicted sales. A rendered layer file is saved
 * last, and CleanUpFunction releases cursors and resets state.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;

using BACommonInterfacesLib;
using BAInterfaces;
using dalraRa.Common;
using dalraRa.FunctionFactory;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Implementation of Huff Model ( original ) function
	/// </summary>
	[Guid("3BB4CC0C-9DD4-4b95-9734-67D2B8286D29")]
	[ProgId("dalraRa.Modeling.GPGravityModel")]
	public class GPGravityModel : BaseGPFunction
	{
		/// <summary>
		/// Parameter names that ParameterInfo registers and that Validate and InitFunction look up
		/// again by the same strings, so renaming one means changing every lookup that uses it.
		/// </summary>
		public const string IN_BLOCKGROUP_LAYER					= "SalesPotentialLayer";
		public const string IN_POTEN_SALES_FIELD_NAME			= "PotentialSalesFldName";

		public const string IN_COMPETITIVE_STORE_LAYER			= "StoreLayer";
		public const string IN_COMPETITIVE_ATTRACTIVENESS_FIELD_NAME		= "AttractivenessField";

		public const string OUT_PREDICTED_SALES					= "PredictedSales";

		public const string EXPONENT							= "DistanceCoefficient";
		public const string DISTANCE							= "RadiusOfCovering";
		public const string IN_DISTANCE_UNIT					= "MeasureUnits";

		public const string ATTRACTIVENESS						= "Attractiveness";
		


		public const int LimitSales = 2000;
		public const int LimitCompetitors = 20;
		/// <summary>
		/// Factor applied to a search radius on each retry in InitFunction; a 5-unit radius becomes
		/// 4.75, then about 4.51.
		/// </summary>
		public const double StepDecr = 0.95;

		private FeatureLayerWrap m_salesPotentialFC;
		private string m_spSalesFieldName;
		private string m_spIDFieldName;

		private IFeatureClass m_competitorsFC; // competitors feature class
		private string m_competitorsAttractivenessField; // THE FIELD WITH CUSTOMER TRIP ATTRACTIVENESS

		/// <summary>
		/// Used as the power of distance in ProcessingStep; with -1.5 a point 1 unit away is
		/// weighted 1 and a point 4 units away 0.125.
		/// </summary>
		private double m_exponent; // coefficient b
		private double m_distance; // distance
		/// <summary>
		/// Search radii for the sales and competitor selections; both start at m_distance in
		/// InitFunction and are shrunk independently by StepDecr.
		/// </summary>
		private double m_distanceSales;
		private double m_distanceCompetitors;
		private esriUnits m_distanceUnit;
		/// <summary>
		/// Weight of the new site's own term in the Huff sum.
		/// </summary>
		private double m_attractiveness;

		/// <summary>
		/// GravityPoint entries (WGS84 point plus non-zero weight) filled by StartProcessing and
		/// read for every sales polygon in ProcessingStep.
		/// </summary>
		private ArrayList m_competitorsArray = new ArrayList();

		/// <summary>
		/// Set by SelectSales from the filtered count and used as the progressor range in
		/// ExecuteFunction.
		/// </summary>
		private int m_SalesPotentialFeatureCount;

		private int m_spSalesFieldIndex;
		private int m_spIDFieldIndex;

		private int m_nWeightFieldID;
		/// <summary>
		/// One filter shared by both selections: SelectSales sets it and opens the sales cursor,
		/// then SelectCompetitors overwrites it, and StartProcessing searches competitors with it.
		/// </summary>
		private ISpatialFilter m_pQFilt;
		private PotentialSiteSelectorModel m_siteSelectorModel;
		private IPoint m_pNewSitePoint;

		/// <summary>
		/// Opened in SelectSales, advanced one feature per ProcessingStep, released in
		/// CleanUpFunction.
		/// </summary>
		private FeatureCursorWrap m_pPotentialSalesFCursor;

		private int m_nProbFld;
		private int m_nTotalFld;

		private int m_outIDFieldIndex;
		private IFeatureCursor m_pAnalysisFCursor;
		private IFeatureClass m_pAFeatureClass;
		private IFeatureBuffer m_pFB;

		/// <summary>
		/// Set to WGS84 in StartProcessing; competitor points, the new site and each polygon
		/// centroid are projected into it so ComputeDistance can treat them as sharing one spatial
		/// reference.
		/// </summary>
		private ISpatialReference m_auxiliaryDistanceSR; // for usage when m_outputDistanceUnits are set
		private esriUnits m_outputDistanceUnits;

		/// <summary>
		/// Created lazily on the first Validate call, then reused to refresh the sales field list
		/// when the sales layer changes.
		/// </summary>
		private GPFieldParamHelper m_gpPotentialSalesFieldsDomainUpdater;

		//----------------------------------------------------------
		// CONSTRUCTOR
		//----------------------------------------------------------
		public GPGravityModel()
		{
			// The internal name matches the metadata file name below; the display strings come
			// from resources.
			m_name = "HuffModelOriginal";
			m_displayName = RMW.GetStr("IDS_GRAVITYMODEL_CAPTION", this);
			m_category = "Modeling";
			m_description = RMW.GetStr("IDS_BUILDS_ORIGINAL_HUFF", this);
			m_funcFactory = FunctionFactoryClass.Instance;
			m_metadataFile = "HuffModelOriginal_ba.xml ";
			m_helpContext = 15030005;
		}


		//--------------------------------------
		// ParameterInfo GET property
		//--------------------------------------
		public override IArray ParameterInfo
		{
			// Rebuilds the whole parameter list on every get, so m_paramsSupport is cleared first
			// to avoid adding duplicates.
			get
			{
				try
				{
					m_paramsSupport.Clear();

					string categoryName1 = RMW.GetStr("IDS_1_SALES_POTENTIAL", this);
					IGPParameterEdit inputLayerParam = m_paramsSupport.CreateInputFLParam(IN_BLOCKGROUP_LAYER, RMW.GetStr("IDS_SALES_POTENTIAL", this));
					inputLayerParam.Category = categoryName1;
					m_paramsSupport.AddParameter(inputLayerParam);

					IGPFieldDomain pFld = new GPFieldDomain();
					pFld.AddType(esriFieldType.esriFieldTypeSmallInteger);
					pFld.AddType(esriFieldType.esriFieldTypeInteger);
					pFld.AddType(esriFieldType.esriFieldTypeSingle);
					pFld.AddType(esriFieldType.esriFieldTypeDouble);
					IGPParameterEdit gpFldPotenSales = m_paramsSupport.CreateInputFieldParam(IN_POTEN_SALES_FIELD_NAME,
						RMW.GetStr("IDS_POTENTIAL_SALES", this), IN_BLOCKGROUP_LAYER, pFld);
					gpFldPotenSales.Category = categoryName1;
					m_paramsSupport.AddParameter(gpFldPotenSales);

					string categoryName2 = RMW.GetStr("IDS_2_COMPETITIVE", this);
					IGPParameterEdit InputCompetitStoreParam = m_paramsSupport.CreateInputFLParam(IN_COMPETITIVE_STORE_LAYER, RMW.GetStr("IDS_COMPETITIVE_STORE", this));
					InputCompetitStoreParam.Category = categoryName2;
					m_paramsSupport.AddParameter(InputCompetitStoreParam);

					pFld = new GPFieldDomain();
					pFld.AddType(esriFieldType.esriFieldTypeSmallInteger);
					pFld.AddType(esriFieldType.esriFieldTypeInteger);
					pFld.AddType(esriFieldType.esriFieldTypeSingle);
					pFld.AddType(esriFieldType.esriFieldTypeDouble);
					IGPParameterEdit gpFldAttract = m_paramsSupport.CreateInputFieldParam(IN_COMPETITIVE_ATTRACTIVENESS_FIELD_NAME,
						RMW.GetStr("IDS_ATTRACTIVENESS", this), IN_COMPETITIVE_STORE_LAYER, pFld);
					gpFldAttract.Category = categoryName2;
					m_paramsSupport.AddParameter(gpFldAttract);

					string categoryName3 = RMW.GetStr("IDS_3_POTENTIAL_STORE", this);
					IGPParameterEdit inStoreLayerParam, inLatitudeParam, inLongitudeParam, inWayToDefineParam, inOIDParam;
					m_paramsSupport.CreateInputPotentialStoreLocationParams(out inStoreLayerParam, out inLatitudeParam, out inLongitudeParam, out inWayToDefineParam, out inOIDParam);

					inStoreLayerParam.Category = categoryName3;
					inLatitudeParam.Category = categoryName3;
					inLongitudeParam.Category = categoryName3;
					inWayToDefineParam.Category = categoryName3;
					inOIDParam.Category = categoryName3;

					m_paramsSupport.AddParameter(inStoreLayerParam);
					m_paramsSupport.AddParameter(inLongitudeParam); // this provides the less chances for correct ordering of parameters
					m_paramsSupport.AddParameter(inLatitudeParam);
					m_paramsSupport.AddParameter(inWayToDefineParam);
					m_paramsSupport.AddParameter(inOIDParam);

					// Default model radius is 5, read in InitFunction and measured in the unit
					// chosen by the next parameter.
					IGPParameterEdit inDistanceParam = m_paramsSupport.CreateInputParam(DISTANCE,
						RMW.GetStr("IDS_RADIUS_OF_MODEL", this), new GPDoubleType(), Convert.ToString(5));
					inDistanceParam.Category = categoryName3;
					m_paramsSupport.AddParameter(inDistanceParam);

					IGPParameterEdit inDistanceUnitParam = m_paramsSupport.CreateInputMeasureUnitParam(IN_DISTANCE_UNIT, RMW.GetStr("IDS_MEASURE", this));
					inDistanceUnitParam.Category = categoryName3;
					m_paramsSupport.AddParameter(inDistanceUnitParam);


					string categoryName4 = RMW.GetStr("IDS_4_HUFF_MODEL_PARAMETERS", this);
					// Default exponent -1.5 makes attraction fall with distance; Validate warns
					// when it is 0.
					IGPParameterEdit inExponentParam = m_paramsSupport.CreateInputParam(EXPONENT,
						RMW.GetStr("IDS_DISTANCE_COEFFICIENT", this), new GPDoubleType(), Convert.ToString(-1.5));
					inExponentParam.Category = categoryName4;
					m_paramsSupport.AddParameter(inExponentParam);

					// The default of 0 triggers a Validate warning because a zero site
					// attractiveness gives the new site no share.
					IGPParameterEdit inAttractivenessParam = m_paramsSupport.CreateInputParam(ATTRACTIVENESS,
						RMW.GetStr("IDS_ATTRACTIVENESS_VALUE_OF", this), new GPDoubleType(), Convert.ToString(0));
					inAttractivenessParam.Category = categoryName4;
					m_paramsSupport.AddParameter(inAttractivenessParam);

					IGPParameterEdit outParam = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass",
						RMW.GetStr("IDS_OUTPUT_FEATURE", this));
					outParam.Category = RMW.GetStr("IDS_5_OUTPUT", this);
					m_paramsSupport.AddParameter(outParam, IN_BLOCKGROUP_LAYER); // so default path is the same as input path

					IGPParameterEdit targetParam = m_paramsSupport.CreateOutputParam(OUT_PREDICTED_SALES,
						RMW.GetStr("IDS_PREDICTED", this), new GPDoubleType(), "0");
					targetParam.Category = RMW.GetStr("IDS_5_OUTPUT", this);
					// Derived output: the tool fills it with the summed predicted sales at the end
					// of ExecuteFunction.
					targetParam.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
					m_paramsSupport.AddParameter(targetParam);

					// Runs after every AddParameter call, so it orders the complete set.
					m_paramsSupport.RearrangeParameters();
				}
				catch (Exception ex)
				{
					// An error shows a dialog, and the list built up to that point is still
					// returned.
					MsgUtilities.ShowErrorDlg(ex);
				}
				return m_paramsSupport.Parameters;
			}
		}

		//--------------------------------------
		// Validate
		//--------------------------------------
		public override IGPMessages Validate(IArray paramvalues, bool updateValues,
			IGPEnvironmentManager envMgr)
		{
			using (new WaitCursor())
			{
				try
				{
					// The helper is bound to the sales layer and field parameters once, then
					// reused across Validate calls.
					if (m_gpPotentialSalesFieldsDomainUpdater == null)
					{
						m_gpPotentialSalesFieldsDomainUpdater = new GPFieldParamHelper(paramvalues, m_paramsSupport,
							IN_BLOCKGROUP_LAYER, IN_POTEN_SALES_FIELD_NAME);
					}
					// The field domain is refreshed before base validation so the sales field list
					// follows the currently chosen layer.
					m_gpPotentialSalesFieldsDomainUpdater.UpdateDomainIfNeeded(paramvalues, updateValues, null);


					//import input feature classNames
					base.Validate(paramvalues, updateValues, envMgr);

					bool bParamError = false;

					if (!m_gpPotentialSalesFieldsDomainUpdater.ValidateFieldParamValue())
					{
						bParamError = true;
					}

					m_paramsSupport.TestGeometryType(IN_BLOCKGROUP_LAYER,
						new esriGeometryType[] {esriGeometryType.esriGeometryPolygon},
						ref bParamError);

					if (!bParamError)
					{
						// The default output path is generated only while values may be updated
						// and the output has not been validated yet, so a path the user already
						// accepted is not overwritten.
						if (updateValues && !m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
						{
							IGPValue iGPValue =
								m_paramsSupport.UnpackGPValue(IN_BLOCKGROUP_LAYER);
							IDETable inputDataElement = m_ipGPUtilities.DecodeDETable(iGPValue);
							m_paramsSupport.GenerateDefaultOutputPath(IN_BLOCKGROUP_LAYER, "OutputFeatureClass", "");
							m_paramsSupport.PopulateOutputDataElement(inputDataElement, "OutputFeatureClass");
						}
					}

					m_paramsSupport.TestGeometryType(IN_COMPETITIVE_STORE_LAYER,
						new esriGeometryType[] {esriGeometryType.esriGeometryPoint},
						ref bParamError);

					// Checks the potential store inputs, either a layer with an OID or a longitude
					// and latitude pair.
					m_paramsSupport.TestPotentialStoreLocationParams(true, ref bParamError);

					if (!m_paramsSupport.IsParameterBad(EXPONENT))
					{
						double exponent = m_paramsSupport.GetDoubleValue(EXPONENT);
						// An exponent of 0 makes every distance term 1, so distance has no effect
						// on the shares.
						if (exponent == 0)
						{
							m_paramsSupport.SetWarningParameter(EXPONENT, 80144);
						}
					}

					if (!m_paramsSupport.IsParameterBad(ATTRACTIVENESS))
					{
						double attractiveness = m_paramsSupport.GetDoubleValue(ATTRACTIVENESS);
						// With zero attractiveness the new site's term is 0, so every polygon gets
						// a probability of 0 whenever competitors contribute.
						if (attractiveness == 0)
						{
							m_paramsSupport.SetWarningParameter(ATTRACTIVENESS, 80145);
						}
					}

					// Fills the workspace type, path, feature class name and layer path from the
					// output parameter; ExecuteFunction later uses m_layerPath to name and save
					// the layer file.
					GPFunctionUtilities.ParseOutputDEFeatureClass(m_paramsSupport.UnpackGPValue("OutputFeatureClass"), 
						m_paramsSupport.EnvManager,
						ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
				}
				catch (Exception caught)
				{
					MsgUtilities.ShowErrorDlg(caught);
				}
			}

			return m_paramsSupport.ParamMessages;
		}

		//--------------------------------------
		// InitFunction
		//--------------------------------------
		protected override bool InitFunction(IGPMessages messages)
		{
			try
			{
				base.InitFunction(messages);

				// The input feature class is wrapped in a fresh layer, so selections and
				// definitions on the user's layer are not carried over.
				m_salesPotentialFC = new FeatureLayerWrap(new FeatureLayerClass { FeatureClass = m_paramsSupport.DecodeFeatureClass(IN_BLOCKGROUP_LAYER) });
				m_spSalesFieldName = m_paramsSupport.GetField(IN_POTEN_SALES_FIELD_NAME).Name;
				m_spIDFieldName = Utilities.GetIDFieldName(m_salesPotentialFC.FeatureLayer_);

				m_competitorsFC = m_paramsSupport.DecodeFeatureClass(IN_COMPETITIVE_STORE_LAYER);

				m_siteSelectorModel = new PotentialSiteSelectorModel();
				// Either a store feature taken by OID from a layer, or a point built from
				// coordinates; the chosen model supplies the new site location.
				if (m_paramsSupport.GetStringValue("WayToDefineStoreLocation") == "FROM_LAYER") // see PotentialStoreWayToDefineDomain enum to get these strings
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
				// This point object is later projected in place to WGS84 by StartProcessing, so
				// both selections here use it in its original spatial reference.
				m_pNewSitePoint = m_siteSelectorModel.SiteModel.Location;

				m_competitorsAttractivenessField = m_paramsSupport.GetField(IN_COMPETITIVE_ATTRACTIVENESS_FIELD_NAME).Name;

				m_exponent = m_paramsSupport.GetDoubleValue(EXPONENT);
				m_distance = m_paramsSupport.GetDoubleValue(DISTANCE);
				// Both radii start at the user distance and are reduced separately by the loops
				// below.
				m_distanceSales = m_distance;
				m_distanceCompetitors = m_distance;
				m_distanceUnit = m_paramsSupport.GetMeasureUnit(IN_DISTANCE_UNIT);
				m_attractiveness = m_paramsSupport.GetDoubleValue(ATTRACTIVENESS);

				m_pQFilt = new SpatialFilter();

				// Each pass that returns true checks for cancellation and shrinks the sales radius
				// by StepDecr before trying again; the loop stops as soon as SelectSales returns
				// false.
				while (SelectSales())
				{
					ProgressorUtilities.CheckCancel(m_trackCancel); // to avoid infinity loop
					//lets decrease our zone and try again
					m_distanceSales *= StepDecr;
				}

				// Must follow the sales loop, because it overwrites the shared filter that
				// StartProcessing then uses to search competitors.
				while (SelectCompetitors())
				{
					ProgressorUtilities.CheckCancel(m_trackCancel); // to avoid infinity loop
					//lets decrease our zone and try again
					m_distanceCompetitors *= StepDecr;
				}

			}
			catch (CancelException)
			{
                // Cancellation passes through unchanged; any other failure is wrapped in error
                // 80004 with the tool's display name.
                throw;
			}
			catch (Exception ex)
			{
                throw new BAGPException(80004, ex, DisplayName);
			}

			return true;
		}

        //--------------------------------------
		// ExecuteFunction
		//--------------------------------------
		protected override void ExecuteFunction(IGPMessages messages)
		{
			base.ExecuteFunction(messages);

			// The range equals the selected polygon count, so each ProcessingStep advances the
			// progressor by one.
			ProgressorUtilities.SetRange(m_trackCancel, 0, m_SalesPotentialFeatureCount, 1);
			ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CALCULATE_PROBABILITIES", this));

			// Must run before the loop: it creates the insert cursor, the feature buffer, the
			// field indices and the competitor list that ProcessingStep relies on.
			StartProcessing();

			double totalPredictedSales = 0;
			// Each call handles one sales polygon and adds its predicted sales to the total; it
			// returns false once the cursor is exhausted.
			while (ProcessingStep(ref totalPredictedSales))
			{
				ProgressorUtilities.DoStep(m_trackCancel);
				ProgressorUtilities.CheckCancel(m_trackCancel);
			}

			// Publishes the summed predicted sales through the derived output parameter.
			m_paramsSupport.SetDoubleValue(OUT_PREDICTED_SALES, totalPredictedSales);

			m_metaValues.FeatureClass = m_pAFeatureClass;

			ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CREATING_RENDERER_AND", this));

			//create output feature layer that will be created in TOC
			IFeatureLayer pFLayerForRendering = CreateOutputFeatureLayer(m_pAFeatureClass);

			// The renderer below classifies by the GM_TOTAL field of the new output class.
			IGeoFeatureLayer pGeoLayer = pFLayerForRendering as IGeoFeatureLayer;

			//----------------------------------
			// now lets create renderer
			//----------------------------------
			RendererUtilities.CreateSymbolsGravityModel(pGeoLayer, pGeoLayer.FeatureClass.Fields.FindField("GM_TOTAL"));

			//prepare the renderer to be exported to AO
			m_renderer = pGeoLayer.Renderer; // done above
			// The layer is named after the folder that holds the layer file, so a path ending in
			// Results\out.lyr gives the name Results.
			var layerName = Path.GetFileName ( Path.GetDirectoryName ( m_layerPath ) );
			pFLayerForRendering.Name = layerName;
			// A failed save is reported as error 80007.
			if ( !DBUtilities.SaveLayerFile ( pFLayerForRendering, m_layerPath ) )
				throw new BAGPException ( 80007 );
		}

		//--------------------------------------
		// CleanUpFunction
		//--------------------------------------
		protected override void CleanUpFunction()
		{
			// Releases the two cursors held across InitFunction and ExecuteFunction and resets the
			// model inputs so a later run starts fresh.
			base.CleanUpFunction();

			m_salesPotentialFC = null;
			m_spSalesFieldName = null;

			m_competitorsFC = null;
			m_competitorsAttractivenessField = null;

			m_distanceUnit = esriUnits.esriUnknownUnits;
			m_distance = 0;
			m_attractiveness = 0;
			m_exponent = 0;

			m_pAFeatureClass = null;
			if (m_pAnalysisFCursor != null)
			{
				if (Marshal.IsComObject(m_pAnalysisFCursor)) Marshal.ReleaseComObject(m_pAnalysisFCursor);
				m_pAnalysisFCursor = null;
			}
			m_pFB = null;

			if (m_pPotentialSalesFCursor != null)
			{
				m_pPotentialSalesFCursor.Release();
				m_pPotentialSalesFCursor = null;
			}
		}

		//--------------------------------------
		// implementation accesory functions
		//--------------------------------------

		/// <summary>
		/// Retrieves the output spatial reference
		/// </summary>
		/// <returns>It has the same spatial reference as the input sales potential feature class.</returns>
		private ISpatialReference GetOutputSR()
		{
			// Falls back to a default spatial reference when the sales wrapper does not expose
			// IGeoDataset.
			IGeoDataset geodataSet = m_salesPotentialFC as IGeoDataset;
			if (geodataSet == null)
				return SRUtilities.CreateDefaultSR();

			return geodataSet.SpatialReference;
		}

		//The site's trade areas are defined by pNewSitePoint geometry.
		// SelectSales selects all sales potential polygons from the m_salesPotentialFC 
		// by polygon gickMap.
		bool SelectSales()
		{
			// The circle is built around the site in the sales class's spatial reference and
			// clipped to the analysis extent when one is set.
			IPolygon clickMap = GetCirclePolygon(m_pNewSitePoint, m_distanceSales, m_distanceUnit, ((IGeoDataset)m_salesPotentialFC.FeatureClass_).SpatialReference);

			m_pQFilt.Geometry = clickMap;
			m_pQFilt.GeometryField = m_salesPotentialFC.ShapeFieldName;
			m_pQFilt.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
			// Fetches only the OID, shape, sales field and optional ID field, the fields
			// ProcessingStep and the output use.
			m_pQFilt.SubFields = m_salesPotentialFC.OIDFieldName;
			m_pQFilt.AddField(m_salesPotentialFC.ShapeFieldName);
			m_pQFilt.AddField(m_spSalesFieldName);
			// The ID field is added only when it is named and differs from the sales field and the
			// OID field, so no field is requested twice.
			if (m_spIDFieldName != null &&
				!string.Equals(m_spIDFieldName, string.Empty, StringComparison.Ordinal) &&
				!string.Equals(m_spIDFieldName, m_spSalesFieldName, StringComparison.Ordinal) &&
				!string.Equals(m_spIDFieldName, m_salesPotentialFC.OIDFieldName, StringComparison.Ordinal)
			)
			{
				m_pQFilt.AddField(m_spIDFieldName);
			}

			// The count fixes the progressor range and guards against an empty selection.
			int featureCount = m_salesPotentialFC.FeatureCount(m_pQFilt); // BugTrackerNet #484

			// No polygon inside the radius stops the tool with user message 80143.
			if (featureCount == 0)
				throw new BAGPUserInfoException(80143);


			m_SalesPotentialFeatureCount = featureCount;

			// The cursor stays open for ProcessingStep; the shape is still fetched because the
			// shape field was added to the subfields.
			m_pPotentialSalesFCursor =
				m_salesPotentialFC.Search(m_pQFilt, ShapeValueRequirement.svrNone, null);

			// Returning false ends the radius-shrinking loop in InitFunction after this pass.
			return false;
		}

		bool SelectCompetitors()
		{
			// Same circle logic, but in the competitor class's spatial reference and with the
			// competitor radius.
			IPolygon clickMap = GetCirclePolygon(m_pNewSitePoint, m_distanceCompetitors, m_distanceUnit, ((IGeoDataset)m_competitorsFC).SpatialReference);

			m_pQFilt.Geometry = clickMap;
			m_pQFilt.GeometryField = m_competitorsFC.ShapeFieldName;
			m_pQFilt.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
			// All competitor fields are requested, including the attractiveness field that
			// StartProcessing reads by index.
			m_pQFilt.SubFields = "*";

			return false;
		}

		//call this function before processing any features.
		void StartProcessing()
		{
			// Cleared so competitors from an earlier run in the same instance are not counted
			// twice.
			m_competitorsArray.Clear();

			// Built from the fields GetOutputFields defines; the indices below are then resolved
			// through m_fieldMap by those original names.
			m_pAFeatureClass = CreateOutputFeatureClass();

			m_nProbFld = m_fieldMap.OrigName2FixedIndex("GM_PROB");
			m_nTotalFld = m_fieldMap.OrigName2FixedIndex("GM_TOTAL");
			m_outIDFieldIndex = m_fieldMap.OrigName2FixedIndex("ID");

			m_nWeightFieldID = m_competitorsFC.FindField(this.m_competitorsAttractivenessField);
			m_spSalesFieldIndex = m_salesPotentialFC.FindField(m_spSalesFieldName);
			// An empty or missing ID field name sets the index to -1, which ProcessingStep treats
			// as no ID to copy.
			if (m_spIDFieldName != string.Empty && m_spIDFieldName != null)
			{
				m_spIDFieldIndex = m_salesPotentialFC.FindField(m_spIDFieldName);
			}
			else
				m_spIDFieldIndex = -1;

			// One buffer is reused for every inserted feature; ProcessingStep overwrites its shape
			// and values each time.
			m_pAnalysisFCursor = m_pAFeatureClass.Insert(false);
			m_pFB = m_pAFeatureClass.CreateFeatureBuffer();

			#region CREATE COMPETITOR ARRAY
			
			// When the new site comes from a layer, that same feature is excluded from the
			// competitors so the store does not compete with itself.
			int sameFeatStoreOID = -1;
			IFeatureClass sameFeatStoreFC = null;
			if (m_siteSelectorModel.Type == PotentialSiteSelectorModel.SiteSelectorType.FromLayer)
			{
				sameFeatStoreOID = ((FromLayerModel)m_siteSelectorModel.SiteModel).StoreOID;
				sameFeatStoreFC = ((FromLayerModel)m_siteSelectorModel.SiteModel).PotentialStoreFC;
			}

			m_auxiliaryDistanceSR = SRUtilities.CreateWGS84SR();

			IFeature pFNext;
			IPoint Gi;
			double Wj;

			// Uses the shared filter as last set by SelectCompetitors, so only stores inside the
			// competitor circle are read.
			IFeatureCursor pSCursor = m_competitorsFC.Search(m_pQFilt, true);
			while ((pFNext = pSCursor.NextFeature()) != null)
			{
				// The OID alone is not enough; the store is skipped only when the competitor class
				// is the same dataset as the potential store layer.
				if (sameFeatStoreOID >= 0 && pFNext.OID == sameFeatStoreOID &&
					DBUtilities.IsSameDataset(m_competitorsFC as IDataset, sameFeatStoreFC as IDataset))
					continue; //so our store will not be included into competitors array

				// ShapeCopy gives a separate point, so projecting it below leaves the feature
				// untouched.
				Gi = (IPoint)pFNext.ShapeCopy;
				object weightValue = pFNext.get_Value(m_nWeightFieldID);
				// Null or DBNull weights count as 0, so such stores are dropped by the check
				// below.
				Wj = (weightValue == DBNull.Value || weightValue == null) ? 0 : Convert.ToDouble(weightValue);

				// BugTrackerNet #495 Some of competitive stores may have weight = 0.
				if (Wj == 0)
					continue;

				// Projected to WGS84 so every distance is measured in one spatial reference.
				SRUtilities.ProjectGeom(Gi, m_auxiliaryDistanceSR);

				GravityPoint mi = new GravityPoint(Gi, Wj);
				m_competitorsArray.Add(mi);
			} // while 

			// Projects the site point in place; from here on all distance inputs share the WGS84
			// reference.
			SRUtilities.ProjectGeom(m_pNewSitePoint, m_auxiliaryDistanceSR);
		
			#endregion


			// The distance unit ComputeDistance reports in; it only scales all distances alike.
			m_outputDistanceUnits = WizardUtilities.GetDefaultUnits();

			if (Marshal.IsComObject(pSCursor)) Marshal.ReleaseComObject(pSCursor);
		}

		bool ProcessingStep(ref double totalPredictedSales)
		{
			// A null feature means every selected polygon is done and ends the loop in
			// ExecuteFunction.
			FeatureWrap pNextFSPot = m_pPotentialSalesFCursor.NextFeature();
			if (pNextFSPot == null)
				return false;

			// The output keeps the original polygon shape; only the centroid is used for
			// distances.
			m_pFB.Shape = pNextFSPot.ShapeCopy;

			//get geomerty
			IPoint Gi = GetCenterPoint(pNextFSPot.Shape);
			// Cloned so projecting it below does not alter the geometry the centroid came from.
			Gi = (IPoint)Utilities.Clone(Gi);

			SRUtilities.ProjectGeom(Gi, m_auxiliaryDistanceSR);

			//attractive of the new site
			double dij = ComputeDistance(Gi, m_pNewSitePoint);
			// Example: attractiveness 10, distance 2, exponent -1.5 gives 10 × 0.354 = 3.54; one
			// competitor of weight 20 at distance 4 adds 2.5, so the share is 3.54 / 6.04 ≈ 0.586.
			double Aj = m_attractiveness * Math.Pow(dij, m_exponent);
			double sum = Aj;
			for (int j = 0; j < m_competitorsArray.Count; j++)
			{
				GravityPoint competitorPoint = (GravityPoint)m_competitorsArray[j];
				IPoint competitorGeometry = competitorPoint.Geometry;

				IPoint clone = (IPoint)Utilities.Clone(Gi);

				double dij_0 = ComputeDistance(clone, competitorGeometry);

				double Aj_0 = competitorPoint.Weight * Math.Pow(dij_0, m_exponent);
				sum += Aj_0;
			}
			// The probability is the new site's term divided by the sum of its term and every
			// competitor term.
			double pij = Aj / sum;

			double spField = 0;

			object potSalesObj = pNextFSPot.get_Value(m_spSalesFieldIndex);
			// A null potential sales value counts as 0, so that polygon adds nothing to the total.
			if (potSalesObj != DBNull.Value)
				spField = Convert.ToDouble(potSalesObj);

			// Example: 1000 in potential sales with a probability of 0.586 predicts about 586.
			double totalPredicted = spField * pij;
			totalPredictedSales += totalPredicted;

			// write extra fields
			m_pFB.set_Value(m_nProbFld, pij);
			m_pFB.set_Value(m_nTotalFld, totalPredicted);

			//BugTrackerNet #386 Output shapefile's ID contains zeros only. 
			//wrong index name was used. Now fixed
			if ((m_spIDFieldIndex != -1) && (m_outIDFieldIndex != -1))
			{
				// The source ID is copied only when both the input ID field and the output ID
				// field exist.
				m_pFB.set_Value(m_outIDFieldIndex, pNextFSPot.get_Value(m_spIDFieldIndex));
			}


			// write output 
			m_pAnalysisFCursor.InsertFeature(m_pFB);

			// Returning true tells ExecuteFunction to step the progressor and call again.
			return true;
		}

		/// <summary>
		/// Computes the distance between two points.
		/// </summary>
		/// <param name="pPoint1">The first point.</param>
		/// <param name="pPoint2">The second point.</param>
		/// <returns>The distance between pPoint1 and pPoint2 in the output distance units.</returns>
		private double ComputeDistance( IPoint pPoint1, IPoint pPoint2 )
		{
			// Both points must already share a spatial reference, which StartProcessing and
			// ProcessingStep ensure by projecting to WGS84.
			return HuffModelUtilities.GetDistance( esriDistanceCalcType.distcalcSameSR, 
				pPoint1, pPoint2, false, false, m_outputDistanceUnits );
		}

		/// <summary>
		/// Intersect two geometries regardless of whether they have the same
		/// spatial reference.
		/// </summary>
		/// <param name="pGeom1"></param>
		/// <param name="pGeom2"></param>
		/// <returns>resulting geometry</returns>
		private static IGeometry IntersectGeometries(IGeometry pGeom1, IGeometry pGeom2)
		{
			// A null first geometry returns the second one unchanged.
			if (pGeom1 == null)
				return pGeom2;

			// Project geometry1 to geometry2's SR
			pGeom1.Project(pGeom2.SpatialReference);

			// intersect geometry1 with geometry2
			ITopologicalOperator2 pTopoOp = (ITopologicalOperator2)pGeom1;
			// Both inputs and the result are simplified, since Intersect expects simple
			// geometries.
			pTopoOp.IsKnownSimple = false;
			pTopoOp.Simplify();

			pTopoOp = (ITopologicalOperator2)pGeom2;
			pTopoOp.IsKnownSimple = false;
			pTopoOp.Simplify();

			pTopoOp = (ITopologicalOperator2)pGeom1;
			// Intersects as areas, so the result is a polygon.
			IGeometry pResultGeom = pTopoOp.Intersect(pGeom2, esriGeometryDimension.esriGeometry2Dimension);
			pTopoOp = (ITopologicalOperator2)pResultGeom;
			pTopoOp.IsKnownSimple = false;
			pTopoOp.Simplify();

			return pResultGeom;
		}

		private IFeatureLayer CreateOutputFeatureLayer(IFeatureClass outFeatureClass)
		{
			// A plain layer over the new output class, used for rendering and for the saved layer
			// file.
			IFeatureLayer pFLayer = new FeatureLayerClass();
			pFLayer.FeatureClass = outFeatureClass;

			return pFLayer;
		}

		private IPoint GetCenterPoint(IGeometry geometry)
		{
			// The geometry must be an area, which holds because Validate requires the sales layer
			// to be polygons.
			IArea area = (IArea)geometry;
			IPoint cp = area.Centroid;
			// An empty centroid leads to one simplify-and-retry; a geometry that is still empty
			// returns an empty point.
			if (cp.IsEmpty)
			{
				ITopologicalOperator2 topo = area as ITopologicalOperator2; //just in case input shapefile geometry is self-intersected
				topo.IsKnownSimple = false;
				topo.Simplify();
				cp = area.Centroid;
			}

			return cp;
		}

		/// <summary>
		/// Creates a projected polygon circle and intersects it with the analysis extent, if set.
		/// </summary>
		/// <param name="center"></param>
		/// <param name="radiusDistance"></param>
		/// <param name="radiusUnit"></param>
		/// <param name="sr">Spatial reference into which the analysis extent geometry is projected so that
		/// it matches the other geometries, for example the feature geometries in a FeatureCursor.</param>
		/// <returns></returns>
		public static IPolygon GetCirclePolygon(IPoint center, double radiusDistance, esriUnits radiusUnit, ISpatialReference sr)
		{
			UnitConverter unitConverter = new UnitConverterClass();
			// The circle is built in metres; a radius of 5 kilometres becomes 5000.
			double dMeters = unitConverter.ConvertUnits(radiusDistance, radiusUnit, esriUnits.esriMeters);
			// points here are either in sales potential SR or already in their own SR

			var circle = Utilities.CreateCircle(center, dMeters);

			// intersect circle (click map) with AoI (analysis extent) 
			// note that AoI can have different SR
			BAInterfaces.IBAExtension baExtension = (BAInterfaces.IBAExtension)Utilities.GetBAExtension();
			// Without an analysis extent the circle is returned unclipped.
			if (baExtension != null && baExtension.AnalysisExtent != null)
			{
				var aoi = baExtension.AnalysisExtent;
				// Both shapes are projected into the caller's spatial reference before
				// intersecting, so the result matches the features searched with it.
				aoi.Project ( sr );
				circle.Project ( sr );
				circle = (IPolygon)IntersectGeometries ( aoi, circle );
			}


			return circle;
		}

		#region IBARendereable

		protected override ESRI.ArcGIS.Geodatabase.IFields GetOutputFields ()
		{
            // Defines the output schema: two non-null double results, an optional ID field and the
            // sales geometry field.
            IFieldsEdit pOutputFields = (IFieldsEdit)new Fields();
            IFieldEdit pFld = (IFieldEdit)new Field();

			// Gravity Model probability
			pFld = new FieldClass();
			// The probability of each polygon, between 0 and 1 whenever all terms are positive.
			pFld.Name_2 = "GM_PROB";
			pFld.DomainFixed_2 = true;
			pFld.Editable_2 = true;
            pFld.IsNullable_2 = false;
			// Precision 19 and scale 8 hold values with eight decimal places.
			pFld.Precision_2 = 19;
			pFld.Scale_2 = 8;
			pFld.Type_2 = esriFieldType.esriFieldTypeDouble;
			pOutputFields.AddField((IField)pFld);

			// Gravity Model total
			pFld = new FieldClass();
			pFld.Name_2 = "GM_TOTAL";
			pFld.DomainFixed_2 = true;
			pFld.Editable_2 = true;
			pFld.IsNullable_2 = false;
			pFld.Precision_2 = 19;
			pFld.Scale_2 = 8;
			pFld.Type_2 = esriFieldType.esriFieldTypeDouble;
			pOutputFields.AddField((IField)pFld);

            // ID field if provided
            if (m_spIDFieldName != string.Empty && m_spIDFieldName != null && m_salesPotentialFC != null)
            {
                IField pFldTmp = m_salesPotentialFC.GetRealFieldOrSumm(m_spIDFieldName);
                // The source field is cloned unless it is an OID field, which is replaced by a
                // non-null integer so the copied IDs can be written to it.
                if (pFldTmp.Type != esriFieldType.esriFieldTypeOID)
                {
                    pFld = ((IClone)pFldTmp).Clone() as IFieldEdit;
                }
                else
                {
                    pFld = new FieldClass();
                    pFld.Type_2 = esriFieldType.esriFieldTypeInteger;
                    pFld.IsNullable_2 = false;
                }
                pFld.Name_2 = "ID";
                pFld.AliasName_2 = "ID";
                pOutputFields.AddField((IField)pFld);
            }

            // Include CDU Shape (geometry) field
            if (m_salesPotentialFC != null && m_salesPotentialFC.FeatureLayer_ != null)
            {
                // The shape field is cloned from the wrapped sales class when it is loaded,
                // keeping its geometry definition.
                int iSP_ShapeField = m_salesPotentialFC.FindField(m_salesPotentialFC.ShapeFieldName);
                IField frShapeFld = m_salesPotentialFC.GetField(iSP_ShapeField, true);
                pFld = (IFieldEdit)Utilities.CloneField(frShapeFld);
                pOutputFields.AddField((IField)pFld);
            }
            else
            {
                // Before InitFunction has run the wrapper is null, so the geometry field is read
                // from the input parameter's data element instead.
                IGPValue iGPValue = m_paramsSupport.UnpackGPValue(IN_BLOCKGROUP_LAYER);
                IDETable pIDETablei = m_ipGPUtilities.DecodeDETable(iGPValue);
                if (pIDETablei != null)
                {
                    for (int i = 0; i < pIDETablei.Fields.FieldCount; i++)
                    {
                        IField shapeFld = pIDETablei.Fields.get_Field(i);
                        if (shapeFld.Type == esriFieldType.esriFieldTypeGeometry)
                        {
                            pFld = (IFieldEdit)Utilities.CloneField(shapeFld);
                            pOutputFields.AddField((IField)pFld);
                            break; // single geometry field expected per feature class/layer
                        }
                    }
                }
            }

			// StartProcessing later finds GM_PROB, GM_TOTAL and ID by these names through
			// m_fieldMap.
			return pOutputFields;
		}

		#endregion
	}
}
