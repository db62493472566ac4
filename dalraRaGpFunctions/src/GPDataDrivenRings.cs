/*
 * Builds one trade-area ring per input site, with each radius read from a numeric field on the
 * site's feature. ParameterInfo declares the tool's inputs, and Validate corrects the exponent.
 * InitFunction reads the parameters, checks that at least one site matches the filter and prepares
 * the output. ExecuteFunction then picks one of three paths. Drive-time rings are built when the
 * unit is unknown; otherwise it builds plain circles or non-overlapping circles. It then fills the
 * metadata, applies a renderer and saves a layer file. Each radius is derived as |fieldValue /
 * ValuePerUnit| raised to 1/ExpValue.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geoprocessor;
using ESRI.ArcGIS.esriSystem;
using BABusinessObjectsLib;
using BACommonInterfacesLib;
using BAInterfaces;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// A COM-visible geoprocessing function that reuses the ring-building machinery of GPSimpleRing
	/// but takes a per-site radius instead of a fixed list of radii.
	/// </summary>
	[Guid("E9ECC514-AFDD-4d16-9B66-5BD5CC733A30")]
	[ProgId("dalraRa.TradeArea.GPDataDrivenRings")]
	public class GPDataDrivenRings : GPSimpleRing
	{
		#region Data members

		/// <summary>
		/// Parameter names used to look up values in m_paramsSupport; they must match the names
		/// registered in ParameterInfo.
		/// </summary>
		public const string	IN_RADIUS_FIELD_NAME	= "RadiusFieldName";
		public const string	IN_VALUE_PER_UNIT	= "ValuePerUnit";
		public const string IN_EXP_VALUE = "ExpValue";

		/// <summary>
		/// Name of the field holding each site's radius value, resolved in InitFunction and read by
		/// all three building paths.
		/// </summary>
		protected String	m_inFieldNameForDataDrivenRings;

		/// <summary>
		/// Divisor applied to the raw field value before the exponent root; a value of 0 skips the
		/// division.
		/// </summary>
		protected double m_inValuePerUnit	= 1.0;
		/// <summary>
		/// The radius is the (1 / m_inExpVal)-th root of the scaled value, so 1 leaves it linear
		/// and 2 takes a square root. Validate keeps it within (0, 2].
		/// </summary>
		protected double m_inExpVal = 1.0;
		
		#endregion

		#region constructor
		/// <summary>
		/// Sets only the tool's identity, help and metadata values; parameters are built later in
		/// ParameterInfo.
		/// </summary>
		public GPDataDrivenRings()
		{
			m_name					= "DataDrivenRings";
			m_displayName			= "Data Driven Rings";
			m_category = "Trade Areas";    
			m_description			= "Builds Data Driven Rings";
			m_funcFactory			= FunctionFactoryClass.Instance;
			m_metadataFile			= "DataDrivenRings_ba.xml";
			m_helpContext			= 15090003;
		}
		#endregion

		#region IGPFunction Members

		/// <summary>
		/// Rebuilds the parameter list on every get, so it clears the support object first to avoid
		/// registering parameters twice.
		/// </summary>
		public override IArray ParameterInfo
		{
			get
			{
				try
				{
          m_paramsSupport.Clear();
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_FEATURE_LAYER, RMW.GetStr("IDS_STORE_LAYER", this)));
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID
              (IN_ID_FIELD_NAME, RMW.GetStr("IDS_STORE_ID_FIELD", this), IN_FEATURE_LAYER, null));

          IGPParameterEdit pGPParam;
          IGPParameterEdit pGPParam2;
          IGPParameterEdit pGPParam3;
          // The three site-filter parameters depend on the layer and ID field, so those two must
          // already be added above.
          m_paramsSupport.CreateInputSitesFilterParam(out pGPParam, out pGPParam2, out pGPParam3);
          pGPParam.AddDependency(IN_FEATURE_LAYER);
          pGPParam.AddDependency(IN_ID_FIELD_NAME);

          m_paramsSupport.AddParameter(pGPParam);
          m_paramsSupport.AddParameter(pGPParam2);
          m_paramsSupport.AddParameter(pGPParam3);


          // Restricts the radius field to numeric types, so the text parse in the builders
          // normally sees a number.
          IGPFieldDomain valDomain = new GPFieldDomain();
          valDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
          valDomain.AddType(esriFieldType.esriFieldTypeInteger);
          valDomain.AddType(esriFieldType.esriFieldTypeSingle);
          valDomain.AddType(esriFieldType.esriFieldTypeDouble);
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(IN_RADIUS_FIELD_NAME, RMW.GetStr("IDS_FIELD_CONTAINING_RADIUS", this), IN_FEATURE_LAYER, valDomain));
				
          double defValue = 1.0 ;

          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(IN_VALUE_PER_UNIT, RMW.GetStr("IDS_VALUE_PER_UNIT", this), 
              new GPDoubleType(), defValue.ToString()));
          // The unit choice also decides the algorithm: an unknown unit sends ExecuteFunction to
          // the drive-time builder.
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputDriveTimeMeasureUnitParam(IN_DISTANCE_UNIT, RMW.GetStr("IDS_MEASURE_UNITS", this), false));
          m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_OUTPUT_FC", this)));
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_REMOVE_OVERLAP, RMW.GetStr("IDS_REMOVE_OVERLAP", this), false));

          // The exponent is optional with default 1, which gives a linear radius.
          IGPParameterEdit pParam = m_paramsSupport.CreateInputParam(IN_EXP_VALUE, RMW.GetStr("IDS_EXP_VALUE", this), new GPDoubleType(), 1.ToString());
          pParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(pParam);

          m_paramsSupport.RearrangeParameters();
				}
				catch(Exception e)
				{					
					// Errors are shown in a dialog, and whatever parameters were added so far are
					// still returned.
					MsgUtilities.ShowErrorDlg(e);
				}

				return m_paramsSupport.Parameters;
			}
		}


		/// <summary>
		/// Runs the base validation and then applies the rules specific to this tool.
		/// </summary>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			base.Validate(paramvalues, updateValues, envMgr);

			esriUnits distUnit	= m_paramsSupport.GetMeasureUnit(IN_DISTANCE_UNIT);

      // Overlap removal only applies to geometric circles, so it is disabled when the unit is
      // unknown (drive time).
      m_paramsSupport.EnableParameter(IN_REMOVE_OVERLAP, distUnit != esriUnits.esriUnknownUnits);

      try
      {
        // An unreadable or missing exponent falls back to 1.
        m_inExpVal = m_paramsSupport.GetDoubleValue(IN_EXP_VALUE);
      }
      catch
      {
        m_inExpVal = 1.0; 
      }

      // Out-of-range exponents reset to 1; for example 3 or -0.5 become 1, while 0.5 and 2 are
      // kept.
      if(m_inExpVal <=0 || m_inExpVal > 2)
      {
        m_inExpVal = 1.0; 
      }
      // Writes the corrected value back so the dialog shows what will actually be used.
      m_paramsSupport.SetDoubleValue(IN_EXP_VALUE, m_inExpVal);
      
      return m_paramsSupport.ParamMessages;
	
		}


		#endregion

		#region Function methods

		/// <summary>
		/// Reads and checks all parameters before ExecuteFunction runs; failures other than
		/// cancellation are wrapped as error 80004.
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{	
			try
			{
          ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_MSG_INITIALIZING", this));

          m_inFeatureClass = m_paramsSupport.DecodeFeatureClass(IN_FEATURE_LAYER);

          //Gets the full path and name of the out FC
          IDataElement dataElement = m_paramsSupport.UnpackDataElement("OutputFeatureClass");
          
          // The chosen filter is stored in a field and reused by every later cursor over the
          // sites.
          if (PointsSelectionMethod == PointsSelectionMethodEnum.BySelection)
          {
            m_spatialFilter = Utilities.CreateSAGeometryFilter(m_inFeatureClass, m_paramsSupport.EnvManager);
          }
          else
          {
            m_spatialFilter = new QueryFilter();
          }

          // Removes any existing output before a new one is created.
          base.DeleteOutput(dataElement);

          m_inIDFldOfPoint = m_paramsSupport.GetField(IN_ID_FIELD_NAME).Name;

          // Opens a cursor only to test whether any site passes the filter, then releases it
          // straight away.
          IFeatureCursor cur = m_paramsSupport.GetSearchFeatureCursor(m_spatialFilter,
              m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER), m_inIDFldOfPoint);
          IFeature firstFeature = cur.NextFeature();
          if (Marshal.IsComObject(cur)) Marshal.ReleaseComObject(cur);
          cur = null;

          if (firstFeature == null)
          {
            // An empty selection stops the tool with a user-facing message instead of producing an
            // empty output.
            throw new BAGPUserInfoException(80021); // Do not have sites to process
          }

          m_inFieldNameForDataDrivenRings = m_paramsSupport.GetField(IN_RADIUS_FIELD_NAME).Name;

          m_inValuePerUnit = m_paramsSupport.GetDoubleValue(IN_VALUE_PER_UNIT);

          m_sDistanceUnit = m_paramsSupport.GetStringValue(IN_DISTANCE_UNIT);
          m_inDistanceUnit = m_paramsSupport.GetMeasureUnit(IN_DISTANCE_UNIT);
          // m_dRatio scales user units to the circle builders' distance; decimal degrees keep a
          // ratio of 1 because those circles are built in angular units.
          m_dRatio = m_inDistanceUnit == esriUnits.esriDecimalDegrees ? 1.0 : m_paramsSupport.MetersPerUnit(m_inDistanceUnit);
          m_removeOverlap = m_paramsSupport.GetBoolValue(IN_REMOVE_OVERLAP);

          // BuildNonOverlappingRings walks the sites twice and steps the progressor on each pass,
          // so the range is doubled when overlap removal is on.
          int progRatio = m_removeOverlap ? 2 : 1;

          ProgressorUtilities.SetRange(m_trackCancel, 0, ((int)m_inFeatureClass.FeatureCount(m_spatialFilter) * progRatio), 1);
          // Only geometric rings need the output class and layer created here; the drive-time path
          // gets its layer from the builder.
          if (m_inDistanceUnit != esriUnits.esriUnknownUnits)
          {

            IFeatureClass outFC = CreateOutputFeatureClass(m_inFeatureClass);

            if (outFC == null)
            {
              // Reports error 80012 through the messages object.
              MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80012, messages);
            }

            m_outFeatureLayer = (IFeatureLayer)CreateOutputFeatureLayer(outFC);
          }

          // Rereads the exponent directly from the parameter.
          m_inExpVal = m_paramsSupport.GetDoubleValue(IN_EXP_VALUE);
      }
			catch (CancelException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new BAGPException(80004, e, DisplayName); 
			}
			
			return true;
		}

		/// <summary>
		/// Builds drive-time areas for all sites with a positive radius. It configures the
		/// builder's store layer, ID field, network and output workspace, then solves either with
		/// per-store breaks or one store at a time.
		/// </summary>
		private void BuildDriveTimeRings()
		{
			m_baboFunction = new DriveTimeBuilderClass();
			IDriveTimeParameters3 solverParams = m_baboFunction as IDriveTimeParameters3;
			
			IFeatureCursor curWGS84 = null;

      try
      {
        IOutputParameters oParams = solverParams as IOutputParameters;

        IGeometry extent = Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager);

        // The analysis extent is passed on only when the environment defines one and
        // m_IsExtentNeeded is set.
        if (extent != null && m_IsExtentNeeded)
        {
          (oParams as IBASelectionParameters).AnalysisExtent = extent;
        }

        solverParams.StoreLayer = m_paramsSupport.DecodeFeatureLayer(IN_FEATURE_LAYER);
        solverParams.StoreIDField = m_inIDFldOfPoint;

        IServiceAreaSolver pSolver = BAServiceAreaSolversFactory.GetSolver(BAServiceAreaSolversFactory.DefaultSolverID);

        solverParams.DistanceUnit = 15;

        INetworkDataset netDataset = null;

        solverParams.UseNetworkHierarchy = Utilities.UseStreetsHierarchy();
        // A solver other than "Network Analyst" is handed to the builder as an external solver.
        if (pSolver != null && (pSolver as IServiceAreaSolverInfo).SolverID != "Network Analyst")
        {
          solverParams.ExternalServiceAreaSolver = pSolver;
        }

        {
          netDataset = OpenNetworkDataset();

          if ((pSolver as IBAServiceAreaSolver2) != null)
          {
            (pSolver as IBAServiceAreaSolver2).Network = netDataset;
          }


          solverParams.Network = netDataset;
        }

        IGPValue gpv = m_paramsSupport.UnpackGPValue("OutputFeatureClass");

        // Splits the output path into workspace type, workspace path, class name and layer path,
        // which the builder and the layer naming use.
        GPFunctionUtilities.ParseOutputDEFeatureClass(gpv, m_paramsSupport.EnvManager, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
        oParams.AnalysisFCName = m_FCName;

        IWorkspace ws = CreateWorkspace(m_workspacePath, m_wsType);

        oParams.AnalysisWS = ws;

        curWGS84 = m_paramsSupport.GetSearchFeatureCursor(m_spatialFilter,
                                  m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER), m_inIDFldOfPoint);
        int IDField = curWGS84.FindField(m_inIDFldOfPoint);
        int radiusField = curWGS84.FindField(m_inFieldNameForDataDrivenRings);

        List<object> IDList = new List<object>();
        List<double> radiusList = new List<double>();

        try
        {
          IFeature feature = curWGS84.NextFeature();

          while (feature != null)
          {
            double radius = GetRadius(feature, radiusField);
            // Sites with a zero or negative radius are skipped. IDList and radiusList are appended
            // together, so equal indexes refer to the same site.
            if (radius > 0)
            {
              radiusList.Add(radius);
              IDList.Add(feature.Value[IDField]);
            }

            feature = curWGS84.NextFeature();
          }
        }
        finally
        {
          if (curWGS84 != null)
            if (Marshal.IsComObject(curWGS84)) Marshal.ReleaseComObject(curWGS84);
        }

        // When the solver supports breaks, each store gets its own break value and one Start call
        // solves them all.
        if (pSolver is IServiceAreaSolver3 && (pSolver as IServiceAreaSolver3).SupportBreaks)
        {
          for (int i = 0; i < IDList.Count; i++)
          {

            solverParams.SetBreak(IDList[i], radiusList[i]);
          }

          (solverParams as IBABusinessObject).Start(m_trackCancel);

        }
        else
        {
          // Otherwise stores are solved one by one: BuildFirst must come first and BuildNext
          // follows for each remaining store, each with a single radius.
          solverParams.Radii = new double[] { radiusList[0] };
          (solverParams as IBASelectionParameters).SingleStoreID = IDList[0].ToString();
          (solverParams as IDriveTimeBuilder).BuildFirst(m_trackCancel);

          for (int i = 1; i < IDList.Count; i++)
          {
            solverParams.Radii = new double[] { radiusList[i] };
            (solverParams as IBASelectionParameters).SingleStoreID = IDList[i].ToString();
            (solverParams as IDriveTimeBuilder).BuildNext(m_trackCancel);
          }
        }

        // The output layer wraps the feature class the builder wrote, replacing any layer set
        // earlier.
        m_outFeatureLayer = CreateOutputFeatureLayer(((IOutputParameters)m_baboFunction).AnalysisFL.FeatureClass);

        // The layer takes the name of the folder holding the layer file; for a path ending in
        // Rings/Out.lyr it is named Rings.
        m_outFeatureLayer.Name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(m_layerPath));
      }
      finally
      {
        // Releases the COM builder even if solving throws.
        if (solverParams != null) if (Marshal.IsComObject(solverParams)) Marshal.ReleaseComObject(solverParams);
        solverParams = null;
      }

    }

    /// <summary>
    /// Converts one feature's radius field value to a drive-time radius. A null value becomes 0 and
    /// is later skipped. For example, a value of 200 with 100 per unit and exponent 2 gives sqrt(2)
    /// ≈ 1.414.
    /// </summary>
    private double GetRadius(IFeature feature, int weightIndex)
    {
      object value = feature.get_Value(weightIndex);

      string strValue = (value ?? 0).ToString();

      double radius = 0;

      if (double.TryParse(strValue, out radius) && m_inValuePerUnit !=0)
      {
        radius = Math.Pow(Math.Abs(radius / m_inValuePerUnit), 1/m_inExpVal);
      }

      return radius;
    }

		protected override void ExecuteFunction(IGPMessages messages)
		{
			try
			{
				
				ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_MSG_BUILDING_RINGS", this));


				MetadataValues metaValues = new MetadataValues(m_inFeatureClass);
				string inLongDescFieldName = metaValues.LongDescriptionFieldName;

				// The long-description field index is -1 when the site metadata names no such
				// field.
				if (inLongDescFieldName != null && !inLongDescFieldName.Equals(string.Empty))
				{
					storeDescFieldIndex = m_inFeatureClass.FindField(inLongDescFieldName);
				}
				else
				{
					storeDescFieldIndex = -1;
				}

				// startDescTA and finishDescTA frame the description written for each ring.
				startDescTA = "DataDrivenRing: ";

 
				finishDescTA = " ";

				// Joins the inherited m_radiiColl values with ';' and appends the unit; radii 1
				// and 2 with unit Miles give " 1;2 Miles".
				for (int i = 0; i < m_radiiColl.Count; i++)
				{
					if (i != m_radiiColl.Count - 1)
					{
						finishDescTA +=  m_radiiColl[i].ToString() + ";";
					}
					else
					{
						finishDescTA +=  m_radiiColl[i].ToString()+ " ";
					}
				}
				finishDescTA += m_sDistanceUnit;

				// An unknown unit means drive time, which builds its own output and does not use
				// the description field index.
				if (m_inDistanceUnit == esriUnits.esriUnknownUnits)
				{
					BuildDriveTimeRings();
				}
				else
				{
					// Field names go through m_fieldMap because the output class may have renamed
					// them.
					taDescFieldIndex = m_outFeatureLayer.FeatureClass.FindField
						(m_fieldMap.OrigName2FixedName("TA_DESC"));
					if (!m_removeOverlap)
					{
						BuildOverlappingRings();
					}
					else
					{
						BuildNonOverlappingRings();
					}
				}

				// Records which output fields hold the store ID, ring, area ID, description and
				// definition, for later use of the output as a trade-area layer.
				m_metaValues.StoreIDField = m_inIDFldOfPoint;
				m_metaValues.RingIDField = "RING";
				m_metaValues.IDField = "AREA_ID";
				m_metaValues.RingDescField = "AREA_DESC";
				m_metaValues.RingDefField = "RING_DEFN";
				m_metaValues.FeatureLayer = m_outFeatureLayer;
				m_metaValues.LongDescriptionFieldName = m_fieldMap.OrigName2FixedName("TA_DESC");

				m_metaValues.StoreLayerPath = DBUtilities.GetFeatureClassPath(m_inFeatureClass);
				MetadataValues mvObj = new MetadataValues(m_inFeatureClass);
 
				m_metaValues.StoreLayerName = mvObj.LayerName;

      // Falls back to "NAME" when the site metadata names no name field.
      if (!string.IsNullOrEmpty(mvObj.NameField))
      {
        m_metaValues.NameField = mvObj.NameField;
      }
      else
      {
        m_metaValues.NameField = "NAME";
      }

			}
			catch (CancelException)
			{
				throw;
			}
			catch (Exception exc)
			{
				throw new BAGPException(80256, exc);
			}

			// Rendering and saving happen after the geometry is built, and each has its own error
			// code.
			ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_MSG_CREATING_RENDERER_SAVE_LYR", this));

			try
			{
				m_renderer = CreateRenderer(m_outFeatureLayer as IGeoFeatureLayer);
			}
			catch (Exception exc)
			{
				throw new BAGPException(80006, exc);
			}

			m_outFeatureLayer.Name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(m_layerPath));

			// A failed save of the layer file ends the tool with error 80007.
			if (!DBUtilities.SaveLayerFile((ILayer)m_outFeatureLayer, m_layerPath))
				throw new BAGPException(80007);

		}


		protected override void CleanUpFunction()
		{
			base.CleanUpFunction();
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Styles the output for data-driven rings; transparency is on only when the global
		/// property is exactly the string "true".
		/// </summary>
		protected override IFeatureRenderer CreateRenderer(IGeoFeatureLayer GFL)
		{
			IBA9PropertySet BASet = BAPropertiesUtilities.GetBAGlobalProperties();
			bool bTransparent = ((BASet.GetProperty("Analysis Transparent") as string) == "true");
			RendererUtilities.CreateSymbolDrivenRing(GFL, bTransparent);
			return GFL.Renderer;
		}

		/// <summary>
		/// Uses two passes over the same site query. The first stores each site as a WGS84 point
		/// whose Z holds its scaled radius. The builder is then initialised with all the points,
		/// and the second pass builds each ring by index. This relies on both cursors returning
		/// features in the same order.
		/// </summary>
		protected override void BuildNonOverlappingRings()
		{
			IPointCollection multiPoint = new Multipoint() as IPointCollection;
			ISpatialReference spatialRef = SRUtilities.CreateWGS84SR();
			(multiPoint as IGeometry).SpatialReference = spatialRef;
			object missing = Missing.Value;
			IFeatureCursor curWGS84 = m_paramsSupport.GetSearchFeatureCursor(m_spatialFilter,
                                  m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER), m_inIDFldOfPoint);
			ISpatialReferenceFactory spatRefFactory = new SpatialReferenceEnvironmentClass();
			IGeographicCoordinateSystem geogCS = 
					spatRefFactory.CreateGeographicCoordinateSystem((int)esriSRGeoCSType.esriSRGeoCS_WGS1984);

			IFeature inFeature = curWGS84.NextFeature();
			while (inFeature != null)
			{
				// If the radius field is not found, Z keeps whatever the copied shape holds.
				IPoint geo3Point = inFeature.ShapeCopy as IPoint;

				int radiusIndex = inFeature.Fields.FindField(m_inFieldNameForDataDrivenRings);
				if (radiusIndex >= 0)
				{
					object value = inFeature.Value[radiusIndex];

					double radius = 0;

					if (value != null)
					{
						try
						{
							string strValue = value.ToString();
							// A value that cannot be parsed leaves the radius at 0.
							radius = double.Parse(strValue);
						}
						catch
						{
						}
					}

					if (m_inValuePerUnit != 0)
					{
						radius = radius / m_inValuePerUnit;
					}

					radius = Math.Abs(radius);

					// Z carries this store's radius into the builder. Here the distance is
					// converted with m_dRatio after the exponent root. For example, value 9, 1
					// per unit, exponent 2 and ratio 1000 give sqrt(9) * 1000 = 3000.
					geo3Point.Z = Math.Pow(radius, 1 / m_inExpVal) * m_dRatio;
				}

				// Projected after Z is set, so all points reach the builder in WGS84.
				geo3Point.Project(geogCS);

				multiPoint.AddPoint(geo3Point, ref missing, ref missing);
				inFeature = curWGS84.NextFeature();
				ProgressorUtilities.TrackCancel(m_trackCancel);
				ProgressorUtilities.DoStep(m_trackCancel);
			}
			if (Marshal.IsComObject(curWGS84)) Marshal.ReleaseComObject(curWGS84);

			INonOverlappedWGS84CirclesBulder circlesBulder = new WGS84CirclesBuilder() as INonOverlappedWGS84CirclesBulder;
			// The builder receives every site at once so that each circle can be trimmed against
			// its neighbours.
			circlesBulder.Init(multiPoint, (int)m_inDistanceUnit);
			curWGS84 = m_paramsSupport.GetSearchFeatureCursor(m_spatialFilter,
          m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER), m_inIDFldOfPoint);
			inFeature = curWGS84.NextFeature();
			int index = 0;

			while (inFeature != null)
			{				
				// The running index ties each feature from the second cursor to the point added
				// for it in the first pass.
				IPoint inPoint = multiPoint.get_Point(index);
				double opticalRadius = inPoint.Z;

				BuildSingleNonOverlappingRing(multiPoint, inFeature, opticalRadius, index, 0, circlesBulder, true);

				inFeature = curWGS84.NextFeature();
				ProgressorUtilities.TrackCancel(m_trackCancel);
				ProgressorUtilities.DoStep(m_trackCancel);
				++index;
			}			

			if (Marshal.IsComObject(curWGS84)) Marshal.ReleaseComObject(curWGS84);
		}

		/// <summary>
		/// Asks the builder for the circle at featureIndex and projects it back to the site's
		/// spatial reference. The stored radius is divided back by m_dRatio, so 3000 with ratio
		/// 1000 is recorded as 3.
		/// </summary>
		protected override void BuildSingleNonOverlappingRing(IPointCollection ptCollection, IFeature feature,
			double radius, int featureIndex, int circleIndex, INonOverlappedWGS84CirclesBulder nonOverlappedBuilder, bool dataDriven)
		{
			IPolygon poly = nonOverlappedBuilder.BuildNonOverlappedCircle(featureIndex, -1);
			IPoint centroid = feature.ShapeCopy as IPoint;
			ISpatialReference spatialRef = centroid.SpatialReference;
 
			poly.Project(spatialRef);

			SetFeatureBufferValues(feature, circleIndex, radius / m_dRatio, poly);

			m_outFeatureCursor.InsertFeature(m_outFeatureBuffer);

		}
		/// <summary>
		/// Builds one plain circle per site whose scaled radius is positive. The exponent root is
		/// applied here, and the unit ratio is applied in BuildSingleOverlappingRing.
		/// </summary>
		protected override void BuildOverlappingRings()
		{
			IFeatureCursor featCursor = m_paramsSupport.GetSearchFeatureCursor(m_spatialFilter,
          m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER), m_inIDFldOfPoint);

			IFeature inFeature = featCursor.NextFeature();
			
			while (inFeature != null)
			{
				IPoint centralPoint = (IPoint)inFeature.ShapeCopy;

				int radiusIndex = inFeature.Fields.FindField(m_inFieldNameForDataDrivenRings);
				if (radiusIndex >= 0)
				{
					object value = inFeature.Value[radiusIndex];

					double radius = 0;

					if (value != null)
					{
						try
						{
							string strValue = value.ToString();
							radius = double.Parse(strValue);
						}
						catch
						{

						}
					}

					if (m_inValuePerUnit != 0)
					{
						radius = radius / m_inValuePerUnit;
					}

					radius = Math.Abs(radius);

					if (radius > 0)
					{
						// Value 16 with 4 per unit and exponent 2 gives sqrt(4) = 2 in user units.
						BuildSingleOverlappingRing(inFeature, centralPoint, Math.Pow(radius,1/m_inExpVal), 0);
					}

				}
			
				inFeature = featCursor.NextFeature();
				ProgressorUtilities.TrackCancel(m_trackCancel);
				ProgressorUtilities.DoStep(m_trackCancel);
			}

			if (Marshal.IsComObject(featCursor)) Marshal.ReleaseComObject(featCursor);
		}

		/// <summary>
		/// Builds and inserts one circle. The radius is multiplied by m_dRatio for linear units and
		/// used as is for decimal degrees. A site with an empty point still gets a row with an
		/// empty polygon.
		/// </summary>
		protected override void BuildSingleOverlappingRing(IFeature feature, IPoint centralPoint, double radius, int circleIndex)
		{
			IPolygon polygon = null;

			if (!centralPoint.IsEmpty)
			{
				if (m_inDistanceUnit != esriUnits.esriDecimalDegrees)
				{
					polygon = Utilities.CreateCircle(centralPoint, radius * m_dRatio);
				}
				else
				{
					polygon = Utilities.CreateAngularUnitsCircle(centralPoint, radius);	
				}
			}
			else
			{
				polygon = new PolygonClass();
			}

			// Output geometry is projected to m_spatialRef, the spatial reference set up for the
			// output feature class.
			polygon.Project(m_spatialRef);

			// The radius is recorded in user units, before the m_dRatio scaling.
			SetFeatureBufferValues(feature, circleIndex, radius, polygon);

			m_outFeatureCursor.InsertFeature(m_outFeatureBuffer);
		}
    /// <summary>
    /// Gets the shared network dataset and turns any failure into user-facing error 80259.
    /// </summary>
    private INetworkDataset OpenNetworkDataset()
    {
      INetworkDataset netDataset;
      try
      {
        netDataset = NWDataset.Instance().NetworkDataset;
      }
      catch (Exception exc)
      {
        throw new BAGPUserInfoException(80259, exc);
      }

      return netDataset;
    }
  }
		#endregion
}
