using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BACommon;
using BACommonInterfacesLib;
using BABusinessObjectsLib;
using BackGroundGPLib;
using BAInterfaces;
using dalraRa.BackGroundGP;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// This geoprocessing function is the back-end logic for the Draw Simple Rings GP tool. It is used to create
	/// basic trade areas around points.
	/// </summary>
	[Guid("4F28572A-EE75-499b-81A1-5226152417CE")]
	[ProgId("dalraRa.TradeArea.GPSimpleRing")]
	public class GPSimpleRing : ServerRepositoryGPFunction, IGPFunctionParams
	{
		#region Locals

		protected readonly string ERR_ID_FIELD;
		protected readonly string ERR_RING_COLLECTION;
		protected readonly string ERR_RING_PROP_FIELD;
		protected readonly string ERR_RING_PROP_VALUE;

		/// <summary>
		/// The input feature layer
		/// The parameter value for this is passed to the BO
		/// </summary>
		protected IFeatureClass m_inFeatureClass;

		/// <summary>
		/// The field
		/// </summary>
		protected string m_inIDFldOfPoint;
		protected int m_inNumIDFldOfPoint;

		/// <summary>
		/// The in ring collection
		/// </summary>
		protected ArrayList m_radiiColl = new ArrayList();

		/// <summary>
		/// The in distance unit
		/// </summary>
		protected esriUnits m_inDistanceUnit = esriUnits.esriUnknownUnits;
		protected string m_sDistanceUnit;

		/// <summary>
		/// used for translation meters - ? user units
		/// </summary>
		protected double m_dRatio = 1;

		public const string IN_FEATURE_LAYER = "InputFeatureLayer";
		public const string IN_ID_FIELD_NAME = "IDField";
		public const string IN_POINTS_FILTER = "PointsFilter";
		public const string IN_RINGS_COLLECTION = "RingsCollection";
		public const string IN_DISTANCE_UNIT = "MeasureUnits";
		public const string IN_REMOVE_OVERLAP = "RemoveOverlap";
		public const string IN_DONUT = "Donut";

		protected bool m_removeOverlap = false;
		protected bool m_donut = false;

		public bool m_IsExtentNeeded = true;

		protected IQueryFilter m_spatialFilter;

		protected ISpatialReference m_spatialRef;

		protected IFeatureLayer m_outFeatureLayer;

		/// <summary>
		/// The feature cursor
		/// </summary>
		protected IFeatureCursor m_inFeatureCursor;

		protected int m_nPointIDFld = -1;

		protected IFeatureBuffer m_outFeatureBuffer;

		protected IFeatureCursor m_outFeatureCursor;

		protected int m_nRingFld;

		protected int m_nRingDefnFld;

		protected int m_nAreaIDFld;

		protected int m_nAreaDescFld;

		protected int taDescFieldIndex = -1;
		protected int storeDescFieldIndex = -1;

		private IWorkspace m_workspace;
		protected string startDescTA;
		protected string finishDescTA;
		private PointsSelectionMethodEnum m_PointsSelectionMethod = PointsSelectionMethodEnum.Neares_k_Points_From_Point;
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="GPSimpleRing"/> class.
		/// </summary>
		public GPSimpleRing()
		{
			ERR_ID_FIELD = RMW.GetStr("IDS_ERR_ID_FIELD", this);
			ERR_RING_COLLECTION = RMW.GetStr("IDS_ERR_RING_COLLECTION", this);
			ERR_RING_PROP_FIELD = RMW.GetStr("IDS_ERR_RING_PROP_FIELD", this);
			ERR_RING_PROP_VALUE = RMW.GetStr("IDS_ERR_RING_PROP_VALUE", this);
			m_name = "StaticRings"; // this name is used to create the Macro for this function
			m_displayName = RMW.GetStr("IDS_GP_SIMPLE_RING_DNAME", this);
			m_category = "Trade Areas";
			m_description = RMW.GetStr("IDS_GP_SIMPLE_RING_DESCR", this);
			m_funcFactory = FunctionFactoryClass.Instance;
			m_metadataFile = "StaticRings_ba.xml";
			m_helpContext = 15090008;
		}
		#endregion Constructors

		#region Overidden Methods

		/// <summary>
		/// Route the validation of the parameters to the GP utilities class
		/// Route the definition of the parameters to the GP utilities class
		/// </summary>
		public override IArray ParameterInfo
		{
			get
			{
				try
				{
					m_paramsSupport.Clear();

					// create the points as the first parameter
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_FEATURE_LAYER, RMW.GetStr("IDS_STORE_LAYER", this)));

					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID(IN_ID_FIELD_NAME, RMW.GetStr("IDS_STORE_ID_FIELD", this), IN_FEATURE_LAYER, null));

					//Points Filter:
					IGPParameterEdit pointsFilterParam, pointsSelectMethodParam, pointsCountParam;
					m_paramsSupport.CreateInputSitesFilterParam(out pointsFilterParam, out pointsSelectMethodParam, out pointsCountParam);
					// points filter
					pointsFilterParam.AddDependency(IN_FEATURE_LAYER);
					// ID field
					pointsFilterParam.AddDependency(IN_ID_FIELD_NAME);
					m_paramsSupport.AddParameter(pointsFilterParam);
					m_paramsSupport.AddParameter(pointsSelectMethodParam);
					m_paramsSupport.AddParameter(pointsCountParam);

					// create the TA as another point collection parameter
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputMultiValueParam(IN_RINGS_COLLECTION, RMW.GetStr("IDS_GP_P_RADII", this), new GPDoubleTypeClass()));

					// add the Measure Units parameter
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputMeasureUnitParam(IN_DISTANCE_UNIT, RMW.GetStr("IDS_GP_P_MEASURE_UNITS", this)));

					// create the output feature class as the output parameter
					m_paramsSupport.AddParameter(
						m_paramsSupport.CreateOutputFCParam(
							"OutputFeatureClass",
							RMW.GetStr("IDS_OUTPUT_FC", this)),
							new string[] { IN_FEATURE_LAYER });

					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_REMOVE_OVERLAP, RMW.GetStr("IDS_REMOVE_OVERLAP", this), false));
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_DONUT, RMW.GetStr("IDS_GP_P_CREATE_DONUT", this), false));
					m_paramsSupport.RearrangeParameters();
				}
				catch (Exception ex)
				{
					MsgUtilities.ShowErrorDlg(ex);
				}
				return m_paramsSupport.Parameters;
			}
		}

		/// <summary>
		/// Validate the GP function parameters
		/// </summary>
		/// <param name="paramvalues"></param>
		/// <param name="updateValues"></param>
		/// <param name="envMgr"></param>
		/// <returns></returns>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			try
			{
				base.Validate(paramvalues, updateValues, envMgr);
				// check that the input feature class holds points
				bool bRes = false;

				m_paramsSupport.TestGeometryType(IN_FEATURE_LAYER, new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, ref bRes);

				if (!bRes)
				{
					// The default output path is filled in only once, before the output parameter
					// has been validated, so a path the user typed later is not replaced.
					if (updateValues && !m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
					{
						IGPValue inputValue = (m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER));
						IDETable inputDET = m_ipGPUtilities.DecodeDETable(inputValue);

						// the default location for output is the applications folder in the MyDocuments folder
						if (m_paramsSupport.GetGPValueAsText("OutputFeatureClass") == "" && !GlobalProperties.ServerRepository)
						{
							m_paramsSupport.GenerateDefaultOutputPath(IN_FEATURE_LAYER, "OutputFeatureClass", "");
						}

						m_paramsSupport.PopulateOutputDataElement(inputDET, "OutputFeatureClass");
					}
				}

				//Points Filter:
				bRes |= m_paramsSupport.TestSitesFilterParams(bRes);

				// check that all valid points are smaller than 25,000,000 (earth radius) and bigger than 10 
				// (The minimal distance in ArcGIS)
				while (m_paramsSupport.Name2Index(IN_RINGS_COLLECTION) >= 0 &&
					m_paramsSupport.Name2Index(IN_DISTANCE_UNIT) >= 0 &&
					!m_paramsSupport.IsParameterBad(IN_RINGS_COLLECTION) &&
					!m_paramsSupport.IsParameterBad(IN_DISTANCE_UNIT))
				{
					esriUnits un = m_paramsSupport.GetMeasureUnit(IN_DISTANCE_UNIT);
					// With no usable unit there is no meters factor, so the radii are left
					// unchecked here.
					if (un == esriUnits.esriUnknownUnits)
						break;
					double mPerUn = m_paramsSupport.MetersPerUnit(un);
					ArrayList valsColl = m_paramsSupport.GetMultiValuesList(IN_RINGS_COLLECTION);
					foreach (string sVal in valsColl)
					{
						try
						{
							// The radius is converted to meters before the range check, so the
							// limits apply in meters whatever unit was chosen; e.g. 2 miles gives
							// about 3218.7 and passes.
							double d = mPerUn * double.Parse(sVal);
							//10 is the minimum radius that can be set in ArcGIS

							if (!(10 <= d))
							{
								m_paramsSupport.SetBadParameter(IN_RINGS_COLLECTION, 80267 /*ERR_RING_TO_SMALL*/);
								// Only the first out-of-range value is reported; the remaining
								// values are not examined.
								break;
							}

							if (!(d <= 25000000))
							{
								m_paramsSupport.SetBadParameter(IN_RINGS_COLLECTION, 80266 /*ERR_RING_TO_BIG*/);
								break;
							}
						}
						catch
						{
							// A value that does not parse is flagged but the loop keeps going, so
							// a later value can overwrite this error with a range error.
							m_paramsSupport.SetBadParameter(IN_RINGS_COLLECTION, 80265 /*ERR_RING_VALUE*/);
						}
					}
					// The while loop runs at most once; it is used so that the unknown-unit case
					// can leave through break.
					break;
				}
				IGPValue outValue = (m_paramsSupport.UnpackGPValue("OutputFeatureClass"));
				// The output location is parsed on every validation so the workspace type, path
				// and feature class name follow the current output value.
				Common.GPFunctionUtilities.ParseOutputDEFeatureClass(outValue, m_paramsSupport.EnvManager, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);

			}
			catch (Exception ex)
			{
				MsgUtilities.ShowErrorDlg(ex);
			}
			return m_paramsSupport.ParamMessages;
		}

		/// <summary>
		/// Initialize the function, prepare parameters for inner BO.
		/// </summary>
		/// <param name="messages">GPMessages for returning errors</param>
		/// <returns>true if the function can be executed, false</returns>
		protected override bool InitFunction(IGPMessages messages)
		{
			try
			{
				base.InitFunction(messages);

				// check the point ID field
				m_inIDFldOfPoint = m_paramsSupport.GetField(IN_ID_FIELD_NAME).Name;

				// set the correct messages to pass to the progessor
				ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_MSG_BUILDING_RINGS", this));

				// create the correct business object
				m_baboFunction = new BABusinessObjectsLib.SimpleRingBuilderClass();

				IFeatureLayer STFL = m_paramsSupport.DecodeFeatureLayer(IN_FEATURE_LAYER);
				m_inFeatureClass = STFL.FeatureClass;
				((ISimpleRingParameters)m_baboFunction).StoreLayer = STFL;

				//Within the framework of GPSimpleRing, the value of the IDField is taken directly from the
				//input parameter provided by the user. 
				((ISimpleRingParameters)m_baboFunction).StoreIDField = m_inIDFldOfPoint;

				//the range rings, measure units and the extent
				// save the measure units as integer
				((ISimpleRingParameters)m_baboFunction).DistanceUnit = (int)m_paramsSupport.GetMeasureUnit(IN_DISTANCE_UNIT);

				//get the radii collection
				ArrayList valsColl = m_paramsSupport.GetMultiValuesList(IN_RINGS_COLLECTION);
				double[] radii = new double[valsColl.Count];
				for (int i = 0; i < valsColl.Count; ++i)
				{
					// Radii are passed in the user's unit; conversion to meters is left to the
					// business object through DistanceUnit.
					radii[i] = double.Parse(valsColl[i].ToString());
				}

				// pass the radii collection
				((ISimpleRingParameters)m_baboFunction).Radii = radii; // (Array) double

				// pass the AnalysisExtent
				if (Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager) is IGeometry extent && m_IsExtentNeeded)
				{
					((IBASelectionParameters)m_baboFunction).AnalysisExtent = extent;
				}

				// pass the OnlySelectedFeatures parameter
				string sRes = m_paramsSupport.GetStringValue("All_Or_Single_Or_Selected");

				// Any selection value other than the three listed leaves the selection options at
				// whatever the business object holds.
				if (sRes == "ALL")
				{
					((IBASelectionParameters)m_baboFunction).UseSelectedFeaturesOnly = false;
				}
				else if (sRes == "SELECTED")
				{
					((IBASelectionParameters)m_baboFunction).UseSelectedFeaturesOnly = true;
				}

				else if (sRes == "SINGLE")
				{
					// the single ID
					if (m_paramsSupport.GetStringValue("ByID_Or_ByName") == "ID")
					{
						((IBASelectionParameters)m_baboFunction).SingleStoreID = m_paramsSupport.GetStringValue("Single_Site");
					}

					else
					{
						// the single site name 
						IFeatureLayer STL = m_paramsSupport.DecodeFeatureLayer(IN_FEATURE_LAYER);

						// The name lookup takes the ID of the first feature the cursor returns; an
						// empty result leaves the feature null and the call fails into the outer
						// catch.
						int iIndx = STL.FeatureClass.FindField(m_inIDFldOfPoint);

						IFeatureCursor ifcur = m_paramsSupport.GetSearchFeatureCursor(new QueryFilterClass(), m_paramsSupport.UnpackGPValue("InputFeatureLayer"), m_inIDFldOfPoint);

						IFeature selF = ifcur.NextFeature();

						((IBASelectionParameters)m_baboFunction).SingleStoreID = selF.get_Value(iIndx).ToString();
					}
				}
				((ISimpleRingParameters)m_baboFunction).Donut = m_paramsSupport.GetBoolValue(IN_DONUT);
				((ISimpleRingParameters)m_baboFunction).RemoveOverlap = m_paramsSupport.GetBoolValue(IN_REMOVE_OVERLAP);

				// On the server repository the output goes through SetOutputParameters; otherwise
				// the workspace and class name are taken from the output path.
				if (GlobalProperties.ServerRepository)
				{
					SetOutputParameters();
				}
				else
				{
					// must separate for parameters - workspacepath and FCName
					IGPValue outValue = (m_paramsSupport.UnpackGPValue("OutputFeatureClass"));
					Common.GPFunctionUtilities.ParseOutputDEFeatureClass(outValue, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
					m_workspace = CreateWorkspace(m_workspacePath, m_wsType);
					((IOutputParameters)m_baboFunction).AnalysisWS = m_workspace;
					((IOutputParameters)m_baboFunction).AnalysisFCName = m_FCName;
				}

				((ICopyAttributes)m_baboFunction).CopyStoreAttributes = WizardUtilities.AttachStoreAttributes();

				IStyleGallery styleGallery = RendererUtilities.GetBAStyleGallery(null /*empty filters*/);
				((ISymbolizationParameters)m_baboFunction).StyleGallery = styleGallery;
				// The gallery is released right after being handed over, so the business object
				// must keep its own reference.
				if (Marshal.IsComObject(styleGallery)) Marshal.ReleaseComObject(styleGallery);
			}
			catch (CancelException)
			{
				// Cancellation is rethrown unchanged so it is not reported as a failure with error
				// 80004.
				throw;
			}
			catch (Exception ex)
			{
				throw new BAGPException(80004, ex, DisplayName);
			}
			return true;
		}

		/// <summary>
		/// Execute the function, and deliver any error messages
		/// </summary>
		/// <param name="messages">GPMessages for returning errors</param>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			try
			{
				try
				{
					// AddOutputItem runs in finally so the output is registered even when Start
					// throws or is cancelled.
					m_baboFunction.Start(m_trackCancel);
				}
				finally
				{
					AddOutputItem(m_baboFunction);
				}
				// set out metadata name and short desc.
				m_metaValues.StoreIDField = m_inIDFldOfPoint;
				m_metaValues.RingIDField = "RING";
				m_metaValues.RingDescField = "AREA_DESC";
				m_metaValues.RingDefField = "RING_DEFN";
				m_metaValues.IDField = "AREA_ID";
				m_outFeatureLayer = ((IOutputParameters)m_baboFunction).AnalysisFL;
				// The layer is named after the folder holding the layer file, e.g. a layer path of
				// C:\TA\Rings\a.lyr gives the name Rings.
				m_outFeatureLayer.Name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(m_layerPath));
				m_metaValues.FeatureLayer = m_outFeatureLayer;

				m_metaValues.LongDescriptionFieldName = m_fieldMap.OrigName2FixedName("TA_DESC");
				m_metaValues.StoreLayerPath = DBUtilities.GetFeatureClassPath(m_inFeatureClass);
				MetadataValues storesClassMDV = new MetadataValues(m_inFeatureClass);
				m_metaValues.StoreLayerName = storesClassMDV.LayerName;
				// When the store layer metadata has no name field, NAME is used.
				if (!string.IsNullOrEmpty(storesClassMDV.NameField))
				{
					m_metaValues.NameField = storesClassMDV.NameField;
				}
				else
				{
					m_metaValues.NameField = "NAME";
				}

			}
			catch (Exception ex)
			{
				throw new BAGPException(80256, ex);
			}

			ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_MSG_CREATING_RENDERER_SAVE_LYR", this));
			try
			{
				CreateRenderer(m_outFeatureLayer as IGeoFeatureLayer);
			}
			catch (Exception ex)
			{
				throw new BAGPException(80006, ex);
			}
			// A layer file is saved only outside the server repository, where a layer path was
			// parsed.
			if (!GlobalProperties.ServerRepository)
			{
				if (!DBUtilities.SaveLayerFile(m_outFeatureLayer, m_layerPath))
					throw new BAGPException(80007);
			}
			// release the output feature class
			if (Marshal.IsComObject(m_outFeatureLayer)) Marshal.ReleaseComObject(m_outFeatureLayer);
			m_outFeatureLayer = null;
		}

		/// <summary>
		/// Cleanup the function
		/// Be sure to call Marshal.ReleaseComObject on any non-stored, cached local interface pointers
		/// </summary>
		protected override void CleanUpFunction()
		{
			base.CleanUpFunction();

			m_inFeatureClass = null;
			m_inIDFldOfPoint = null;
			m_radiiColl = new ArrayList();
			// The unit is reset to miles here, while the field starts as unknown units.
			m_inDistanceUnit = esriUnits.esriMiles;
			m_sDistanceUnit = "";
			m_dRatio = 1;
			m_spatialFilter = null;
			m_spatialRef = null;

			// The input cursor is released before the field is cleared so the COM object is not
			// left to the finalizer.
			if (m_inFeatureCursor != null)
			{
				if (Marshal.IsComObject(m_inFeatureCursor)) Marshal.ReleaseComObject(m_inFeatureCursor);
			}
			m_inFeatureCursor = null;
			m_outFeatureBuffer = null;
			m_outFeatureCursor = null;
			m_PointsSelectionMethod = PointsSelectionMethodEnum.Neares_k_Points_From_Point;
		}
		#endregion

		#region Protected Members
		/// <summary>
		/// Called by the Base Class on Init time to get the output fields
		/// </summary>
		/// <returns></returns>
		protected override IFields GetOutputFields()
		{
			TAFieldsGenerator genFields = new TAFieldsGenerator(true, true);
			m_attachStoreAttributes = genFields.AttachStoreAttributes;

			IGPValue sitesCount = (m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER));
			IDETable storesDET = m_ipGPUtilities.DecodeDETable(sitesCount);
			string storeIDFieldNameInStoreLayer = m_paramsSupport.GetGPValueAsText(IN_ID_FIELD_NAME);
			
			genFields.StoreDETable = storesDET;
			genFields.StoreIDFieldNameInStoreLayer = storeIDFieldNameInStoreLayer;
			if (m_inFeatureClass != null)
			{
				// The output takes the spatial reference of the input shape field, when the input
				// class is already known.
				int nShapeFieldIndx = m_inFeatureClass.FindField(m_inFeatureClass.ShapeFieldName);
				IField shapefld = m_inFeatureClass.Fields.get_Field(nShapeFieldIndx);
				genFields.OutSpatialReference = shapefld.GeometryDef.SpatialReference;
			}
			IFields rings = genFields.GenerateFields();

			// save the SpatialReference becaouse the output geometry have to ne created with it
			m_spatialRef = genFields.OutSpatialReference;
			return rings;
		}

		protected override string OutputFolderType => "Trade Areas";

		protected virtual IFeatureRenderer CreateRenderer(IGeoFeatureLayer GFL)
		{
			IBA9PropertySet BAPS = BAPropertiesUtilities.GetBAGlobalProperties(); //Get from BA

			bool bTransp = ((BAPS.GetProperty("Analysis Transparent") as string) == "true");
			RendererUtilities.CreateSymbolsRings(GFL, "RING_DEFN", m_sDistanceUnit, bTransp);

			return GFL.Renderer;
		}

		protected virtual IFeatureLayer CreateOutputFeatureLayer(IFeatureClass outFeatureClass)
		{
			IFeatureLayer outlayer = new FeatureLayerClass();
			outlayer.FeatureClass = outFeatureClass;
			// The insert cursor is opened without buffering; every ring built later inserts
			// through this cursor and this single buffer.
			m_outFeatureCursor = outFeatureClass.Insert(false);
			m_outFeatureBuffer = outFeatureClass.CreateFeatureBuffer();

			m_nRingFld = m_fieldMap.OrigName2FixedIndex("RING");
			m_nRingDefnFld = m_fieldMap.OrigName2FixedIndex("RING_DEFN");
			m_nAreaDescFld = m_fieldMap.OrigName2FixedIndex("AREA_DESC");
			m_nAreaIDFld = m_fieldMap.OrigName2FixedIndex("AREA_ID");
			// The field indexes come from the field map, so they point to the output names after
			// any renaming.
			m_nPointIDFld = m_fieldMap.OrigName2FixedIndex(m_inIDFldOfPoint);
			return outlayer;
		}

		protected virtual void BuildNonOverlappingRings()
		{
			// calc the precision parameters:
			// Make a collection of the points for the building algorythm
			IPointCollection pointsCollection = new MultipointClass();
			// Points are gathered in WGS84 so the builder can clip circles against all sites at
			// once.
			ISpatialReference inputsitsSR = SRUtilities.CreateWGS84SR();
			IGeometry geomet = pointsCollection as IGeometry;
			geomet.SpatialReference = inputsitsSR;

			// other
			object missing = Type.Missing;
			IFeatureCursor inputcur = m_paramsSupport.GetSearchFeatureCursor(m_spatialFilter, m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER), m_inIDFldOfPoint);
			IFeature f = inputcur.NextFeature();
			while (f != null)
			{
				IPoint p = f.ShapeCopy as IPoint;
				pointsCollection.AddPoint(p, ref missing, ref missing);
				f = inputcur.NextFeature();

				ProgressorUtilities.TrackCancel(m_trackCancel);
				ProgressorUtilities.DoStep(m_trackCancel);
			}
			if (Marshal.IsComObject(inputcur)) Marshal.ReleaseComObject(inputcur);

			// A second cursor is opened because the first one was used up collecting the points;
			// both use the same filter, so feature order and the index k match the points in the
			// collection.
			inputcur = m_paramsSupport.GetSearchFeatureCursor(m_spatialFilter, m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER), m_inIDFldOfPoint);

			INonOverlappedWGS84CirclesBulder noverlBuilder = new WGS84CirclesBuilderClass();
			noverlBuilder.Init(pointsCollection, (int)m_inDistanceUnit);

			f = inputcur.NextFeature();
			int k = 0;
			while (f != null)
			{
				// Radii are written from largest to smallest for each store.
				for (int i = (m_radiiColl.Count - 1); i >= 0; --i)
				{
					double d = double.Parse(m_radiiColl[i].ToString());
					BuildSingleNonOverlappingRing(pointsCollection, f, d, k, i, noverlBuilder, false);
				}
				f = inputcur.NextFeature();
				k++;

				ProgressorUtilities.TrackCancel(m_trackCancel);
				ProgressorUtilities.DoStep(m_trackCancel);
			}
			if (Marshal.IsComObject(inputcur)) Marshal.ReleaseComObject(inputcur);

		}

		protected virtual void BuildSingleNonOverlappingRing(
			IPointCollection ptCollection,
			IFeature feature,
			double radius,
			int featureIndex,
			int circleIndex,
			INonOverlappedWGS84CirclesBulder nonOverlappedBuilder,
			bool dataDriven)
		{
			// The radius is converted to meters with m_dRatio; featureIndex must match the point's
			// position in the collection passed to Init.
			IPolygon pPoly = nonOverlappedBuilder.BuildNonOverlappedCircle(
				featureIndex, radius * m_dRatio);

			// convert it back in LL_DD
			IPoint featurePoint = feature.ShapeCopy as IPoint;
			ISpatialReference featureSR = featurePoint.SpatialReference;
			// The built polygon is projected back to the reference of the store point.
			pPoly.Project(featureSR);

			SetFeatureBufferValues(feature, circleIndex, radius, pPoly);

			m_outFeatureCursor.InsertFeature(m_outFeatureBuffer);
		}

		protected virtual void BuildOverlappingRings()
		{
			// other
			IFeatureCursor inputcur = m_paramsSupport.GetSearchFeatureCursor(m_spatialFilter, m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER), m_inIDFldOfPoint);

			IFeature feature = inputcur.NextFeature();
			while (feature != null)
			{
				IPoint centralPoint = (IPoint)feature.ShapeCopy;

				for (int i = (m_radiiColl.Count - 1); i >= 0; --i)
				{
					double d = double.Parse(m_radiiColl[i].ToString());
					BuildSingleOverlappingRing(feature, centralPoint, d, i);
				}

				feature = inputcur.NextFeature();
				ProgressorUtilities.TrackCancel(m_trackCancel);
				ProgressorUtilities.DoStep(m_trackCancel);
			}
			if (Marshal.IsComObject(inputcur)) Marshal.ReleaseComObject(inputcur);
		}

		protected virtual void BuildSingleOverlappingRing(
			IFeature feature, IPoint centralPoint, double radius, int circleIndex)
		{
			IPolygon pPoly = null;
			// An empty store point produces an empty polygon, so the row is still written with its
			// ring attributes.
			if (!(centralPoint.IsEmpty))
			{
				// in non Angulat units!
				if (m_inDistanceUnit != esriUnits.esriDecimalDegrees)
				{
					pPoly = Utilities.CreateCircle(centralPoint, radius * m_dRatio);
				}
				else
				{
					pPoly = Utilities.CreateAngularUnitsCircle(centralPoint, radius);
				}
			}
			else
			{
				pPoly = new PolygonClass();
			}

			// convert it back in LL_DD
			pPoly.Project(m_spatialRef);

			SetFeatureBufferValues(feature, circleIndex, radius, pPoly);

			m_outFeatureCursor.InsertFeature(m_outFeatureBuffer);
		}

		protected virtual void SetFeatureBufferValues(IFeature feature, int circleIndex, double radius, IPolygon pPoly)
		{
			// write out the values for it
			m_outFeatureBuffer.Shape = pPoly;

			// circleIndex from 1 to X, friendly to the user
			m_outFeatureBuffer.set_Value(m_nRingFld, circleIndex + 1);
			m_outFeatureBuffer.set_Value(m_nRingDefnFld, radius);

			// Description text is written only when a TA description field index has been set.
			if (taDescFieldIndex != -1)
			{
				string ID = "";
				if (storeDescFieldIndex != -1)
					ID = feature.get_Value(storeDescFieldIndex) as string;

				string radDescr = string.Format("{0} {1} {2:F2} {3}",
					startDescTA, ID, radius, m_sDistanceUnit);

				m_outFeatureBuffer.set_Value(taDescFieldIndex, radDescr);
			}

			String strOutput;

			//check if donut is checked
			if (m_donut)
			{
				//the rest of the donut
				if (circleIndex > 0)
				{
					strOutput = m_radiiColl[circleIndex - 1].ToString() + "-"
						+ Math.Round(radius, 2) + " " + m_sDistanceUnit.ToString();
					// Area descriptions are cut to 100 characters to fit the field.
					m_outFeatureBuffer.set_Value(m_nAreaDescFld, FitStringInFieldLength(strOutput, 100));
				}
				//first donut ring has 0 as inner ring
				else
				{
					strOutput = "0-" + Math.Round(radius, 2) + " " + m_sDistanceUnit.ToString();
					m_outFeatureBuffer.set_Value(m_nAreaDescFld, FitStringInFieldLength(strOutput, 100));
				}
			}
			else
			{
				//draw the ring
				strOutput = "0-" + Math.Round(radius, 2) + " " + m_sDistanceUnit.ToString();
				m_outFeatureBuffer.set_Value(m_nAreaDescFld, FitStringInFieldLength(strOutput, 100));
			}

			// Area IDs join the store value and the one-based ring number, e.g. store 17 ring 2
			// gives 17_2, cut to 20 characters.
			if (m_nAreaIDFld != -1)
			{
				strOutput = feature.get_Value(m_inNumIDFldOfPoint).ToString()
					+ "_" + (circleIndex + 1).ToString();
				m_outFeatureBuffer.set_Value(m_nAreaIDFld, FitStringInFieldLength(strOutput, 20));
			}

			// copy the store attributes to the output feature
			TransferFeatureAttributes(feature, m_outFeatureBuffer);
		}
		#endregion
		#region Static Members
		/// <summary>
		/// This method makes the parameter val equal to none longer string then length
		/// </summary>
		/// <param name="val">the string to be cut</param>
		/// <param name="length">the length of the resulting string</param>
		internal static string FitStringInFieldLength(string val, int length)
		{
			// Shorter strings come back unchanged; a null string throws.
			if (val.Length > length)
			{
				val = val.Substring(0, length);
			}
			return val;
		}
		#region properities
		public PointsSelectionMethodEnum PointsSelectionMethod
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
		#endregion
		#endregion			
	}
}
