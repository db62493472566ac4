/*
 * Removes the overlap between polygon trade areas and writes the reshaped polygons to a new
 * feature class with the input attributes. ParameterInfo declares the inputs, and Validate
 * switches the dependent parameters on or off as the center, approach and weight choices change.
 * InitFunction reads every trade area into m_geoms and a matching center point into m_centers at
 * the same index. In GRID mode that point's M value carries the weight. ExecuteFunction passes
 * both collections to the overlapping remover, pairs the returned geometries with the input rows
 * by position, then copies metadata and the input renderer and saves a layer file. CleanUpFunction
 * empties the two shared collections so the next run starts empty.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.DataSourcesFile;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;

using dalraRa.Common;
using dalraRa.FunctionFactory;

namespace dalraRa.GpFunctions
{
  /// <summary>
  /// This geoprocessing function removes the overlap between trade areas
  /// </summary>
  [Guid("CFE6AF6C-573C-465a-90BB-1FF20C24B38C")]
  [ProgId("dalraRa.TradeArea.GPRemoveOverlapping")]
  public class GPRemoveOverlapping : BaseGPFunction
  {
    /// <summary>
    /// Builds the error strings, the shared geometry bag and multipoint, the polygon-only input
    /// rule and the tool metadata. The bag and multipoint are made once per instance and are only
    /// emptied between runs, never replaced.
    /// </summary>
    public GPRemoveOverlapping()
    {
      ERR_INVALID_TRADEAREA = RMW.GetStr("IDS_TRADE_AREA_LAYER_IS_NOT", typeof(GPRemoveOverlapping));
      ERR_TRADEAREA_ENTER_NAME = RMW.GetStr("IDS_ENTER_NAME_OF_TRADE_AREA", typeof(GPRemoveOverlapping));
      m_geoms = new GeometryBagClass();
      m_centers = new MultipointClass();
      ValidInputParameterType = new esriGeometryType[] { esriGeometryType.esriGeometryPolygon };

      // meta
      m_name = "RemoveTAOverlap";
      m_displayName = RMW.GetStr("IDS_REMOVE_TRADE_AREA", this);
      m_category = "Trade Areas";
      m_description = RMW.GetStr("IDS_REMOVE_OVERLAP_BETWEEN", this);
      m_funcFactory = FunctionFactoryClass.Instance;
      m_metadataFile = "RemoveTAOverlap_ba.xml";
      m_helpContext = 15090007;
    }

    // parameters
    public const string IN_TRADEAREA_FEATURE_LAYER = "InputFeatureLayer";

    public const string IN_STORE_LAYER = "StoreLayer";

    public const string IN_ASSOCIATED_STOREID_FIELD = "AssociatedStoreID";

    public const string IN_STOREID_FIELD = "StoreIDField";

    /// <summary>
    /// Parameter names are the keys for every m_paramsSupport lookup below, so a rename must be
    /// made everywhere they are used.
    /// </summary>
    public const string IN_CENTER_OF_TA = "CenterOfTA";

    /// <summary>
    /// The values THIESSEN_POLYGONS and GRID are compared as literal strings in Validate,
    /// InitFunction and ExecuteFunction.
    /// </summary>
    public const string IN_APPROACH = "ApproachToRemoveOverlap";

    public const string IN_WAY_TO_DEFINE_WEIGHTS = "WayToDefineWeights";

    public const string IN_ATTRACTIVENESS_OF_TA = "WeightField";

    public const string IN_BOUNDERIES = "BounderiesBetweenTAs";

    protected readonly string ERR_INVALID_TRADEAREA;

    protected readonly string ERR_TRADEAREA_ENTER_NAME;

    /// <summary>
    /// Set in InitFunction and read by ExecuteFunction and GetOutputFields; cleared in
    /// CleanUpFunction.
    /// </summary>
    private IFeatureClass m_taFeatureClass;

    private IFeatureClass m_storeFeatureClass;

    /// <summary>
    /// Holds one copied polygon per trade area, in the order the InitFunction cursor returned them.
    /// </summary>
    private IGeometryCollection m_geoms;

    /// <summary>
    /// Holds one center per trade area at the same index as m_geoms; in GRID mode each point's M
    /// holds that area's weight.
    /// </summary>
    private IPointCollection m_centers;

    private string m_StoreIDFldNameInTALayer;

    private string m_StoreIDFldNameInStoreLayer;

    private string m_approachToUseOverlap;

    /// <summary>
    /// Null when the run has no track cancel; the ProgressorUtilities calls below receive it either
    /// way.
    /// </summary>
    private ITrackCancel m_partialTC;

    /// <summary>
    /// see base class for documentation
    /// </summary>
    /// <returns>array of IGPParameter</returns>
    public override IArray ParameterInfo
    {
      get
      {
        try
        {
          // The getter rebuilds the whole list on each call, so it is cleared first; without this
          // the parameters would pile up across calls.
          m_paramsSupport.Clear();

          // IN_TRADEAREA
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_TRADEAREA_FEATURE_LAYER, RMW.GetStr("IDS_TRADE_AREA", this)));

          // IN_ASSOCIATED_STOREID_FIELD
          IGPFieldDomain fieldDomain = new GPFieldDomainClass();
          fieldDomain.AddKeyField("<none>");
          fieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
          fieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
          fieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
          fieldDomain.AddType(esriFieldType.esriFieldTypeDouble);
          fieldDomain.AddType(esriFieldType.esriFieldTypeString);

          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(
              IN_ASSOCIATED_STOREID_FIELD, RMW.GetStr("IDS_ASSOCIATED_STORE_ID", this),
              IN_TRADEAREA_FEATURE_LAYER, fieldDomain));

          // IN_CENTER_OF_TA
          IGPParameterEdit centerOfTA = (IGPParameterEdit)m_paramsSupport.CreateInputParam(
            IN_CENTER_OF_TA,
            RMW.GetStr("IDS_DEFINE_CENTER_OF_TRADE", this),
            new GPStringTypeClass(), "USE_CENTROID");

          IGPCodedValueDomain domainCenterOfTA = new GPCodedValueDomainClass();
          domainCenterOfTA.AddStringCode("USE_CENTROID", "USE_CENTROID");
          domainCenterOfTA.AddStringCode("USE_STORE_LAYER", "USE_STORE_LAYER");
          centerOfTA.Domain = (IGPDomain)domainCenterOfTA;
          m_paramsSupport.AddParameter(centerOfTA);

          // IN_STORELAYER
          IGPParameterEdit storelayer = (IGPParameterEdit)m_paramsSupport.CreateInputFLParam(IN_STORE_LAYER, RMW.GetStr("IDS_STORE", this));
          storelayer.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;    // must be optional, if not selected
          m_paramsSupport.AddParameter(storelayer);

          // IN_STOREID_FIELD
          IGPParameterEdit storeidField = m_paramsSupport.CreateInputFieldParamWithoutOID(IN_STOREID_FIELD, RMW.GetStr("IDS_STORE_ID", this), IN_STORE_LAYER, null);
          storeidField.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;  // must be optional, if not selected
          m_paramsSupport.AddParameter(storeidField);

          // IN_APPROACH
          IGPParameterEdit approach = (IGPParameterEdit)m_paramsSupport.CreateInputParam(
            IN_APPROACH,
            RMW.GetStr("IDS_REMOVE_OVERLAP", this),
            new GPStringTypeClass(), "THIESSEN_POLYGONS");

          IGPCodedValueDomain approachDom = new GPCodedValueDomainClass();
          approachDom.AddStringCode("THIESSEN_POLYGONS", "THIESSEN_POLYGONS");
          approachDom.AddStringCode("GRID", "GRID");
          approach.Domain = (IGPDomain)approachDom;
          m_paramsSupport.AddParameter(approach);

          // IN_WAY_TO_DEFINE_WEIGHTS
          IGPParameterEdit weightDefinition = (IGPParameterEdit)m_paramsSupport.CreateInputParam(
            IN_WAY_TO_DEFINE_WEIGHTS,
            RMW.GetStr("IDS_WEIGHT_DEFINITION", this),
            new GPStringTypeClass(), "USE_AREA_OF_TA");
          // Weights only matter for the GRID approach, and Validate disables this parameter
          // otherwise.
          weightDefinition.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

          IGPCodedValueDomain weightDefDom = new GPCodedValueDomainClass();
          weightDefDom.AddStringCode("USE_AREA_OF_TA", "USE_AREA_OF_TA");
          weightDefDom.AddStringCode("USE_WEIGHT_FIELD", "USE_WEIGHT_FIELD");
          weightDefDom.AddStringCode("EQUAL_WEIGHTS", "EQUAL_WEIGHTS");
          weightDefinition.Domain = (IGPDomain)weightDefDom;
          m_paramsSupport.AddParameter(weightDefinition);

          // IN_ATTRACTIVENESS_OF_TA
          fieldDomain = new GPFieldDomainClass();
          fieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
          fieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
          fieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
          fieldDomain.AddType(esriFieldType.esriFieldTypeDouble);

          IGPParameterEdit ATweightField = (IGPParameterEdit)m_paramsSupport.CreateInputFieldParam(
              IN_ATTRACTIVENESS_OF_TA, RMW.GetStr("IDS_WEIGHT", this),
              IN_TRADEAREA_FEATURE_LAYER, fieldDomain);
          ATweightField.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(ATweightField);

          // OutputFeatureClass
          m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_OUTPUT_FEATURE", this)), new string[] { IN_TRADEAREA_FEATURE_LAYER });

          m_paramsSupport.RearrangeParameters();
        }
        catch (Exception ex)
        {
          // On failure the error is shown and whatever list was built so far is still returned.
          MsgUtilities.ShowErrorDlg(ex);
        }

        return m_paramsSupport.Parameters;
      }
    }

    /// <summary>
    /// see base class for documentation
    /// </summary>
    /// <param name="paramvalues">parameters for validation</param>
    /// <param name="updateValues">TRUE if the values of the parameters need to be updated</param>
    /// <param name="envMgr">environment manager</param>
    /// <returns>returns warning and error messages</returns>
    public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
    {
      // Base validation runs first, then each block below adds its own checks and enable states.
      base.Validate(paramvalues, updateValues, envMgr);

      using (new WaitCursor())
      {
        try
        {
          bool cancel = false;
          bool taFeatureLayerHasError = false;
          bool storeFeatureLayerHasError = false;

          // IN_TRADEAREA
          m_paramsSupport.TestGeometryType(IN_TRADEAREA_FEATURE_LAYER, new esriGeometryType[] { esriGeometryType.esriGeometryPolygon }, ref cancel);
          // The error flag from unpacking is passed to every field test against the trade-area
          // table.
          IGPValue inputTAValue = m_paramsSupport.UnpackGPValue(IN_TRADEAREA_FEATURE_LAYER, out taFeatureLayerHasError);
          IDETable taInputTable = m_ipGPUtilities.DecodeDETable(inputTAValue);

          if (!cancel)
          {
            // A default output path is made only while values are being updated and the output has
            // not yet been validated, so a path the user typed is kept.
            if (updateValues && !m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
            {
              m_paramsSupport.GenerateDefaultOutputPath(IN_TRADEAREA_FEATURE_LAYER, "OutputFeatureClass");
              m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
            }
          }

          // IN_ASSOCIATED_STOREID_FIELD
          m_paramsSupport.SetGoodParameter(IN_ASSOCIATED_STOREID_FIELD);
          bool storeIDTest = false;
          // The test sets storeIDTest to true when the field fails; the flag is reused and reset
          // before each later test.
          m_paramsSupport.TestFieldParameter(IN_ASSOCIATED_STOREID_FIELD, ref storeIDTest, taInputTable, taFeatureLayerHasError);

          if (storeIDTest) cancel = storeIDTest;
          else if (!m_paramsSupport.Name2Parameter(IN_ASSOCIATED_STOREID_FIELD).HasBeenValidated)
          {
            string name2 = m_paramsSupport.GetField(IN_ASSOCIATED_STOREID_FIELD).Name;

            IGPCodedValueDomain domainCenterOfTA = new GPCodedValueDomainClass();
            IGPParameterEdit centerOfTA = (IGPParameterEdit)m_paramsSupport.Name2Parameter(IN_CENTER_OF_TA);

            if (name2 == "<none>")
            {
              domainCenterOfTA.AddStringCode("USE_CENTROID", "USE_CENTROID");
            }
            else
            {
              domainCenterOfTA.AddStringCode("USE_CENTROID", "USE_CENTROID");
              domainCenterOfTA.AddStringCode("USE_STORE_LAYER", "USE_STORE_LAYER");
            }

            centerOfTA.Altered = false;
            centerOfTA.Domain = (IGPDomain)domainCenterOfTA;
          }

          // IN_CENTER_OF_TA
          storeIDTest = false;
          m_paramsSupport.TestStringParameter(IN_CENTER_OF_TA, ref storeIDTest);

          if (storeIDTest) cancel = storeIDTest;
          else
          {
            string name2InputType = m_paramsSupport.GetStringValue(IN_CENTER_OF_TA);
            // Choosing the store layer enables its two parameters and requires a non-empty point
            // layer and a valid ID field; any other choice disables them.
            if (name2InputType == "USE_STORE_LAYER")
            {
              m_paramsSupport.EnableParameter(IN_STORE_LAYER, true);
              m_paramsSupport.EnableParameter(IN_STOREID_FIELD, true);

              // IN_STORE_LAYER
              m_paramsSupport.TestInputDataElementParameter(new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, IN_STORE_LAYER, ref cancel, m_checkDerived);
              m_paramsSupport.TestEmptiness(IN_STORE_LAYER, ref cancel);

              IGPValue inputStoreValue = m_paramsSupport.UnpackGPValue(IN_STORE_LAYER, out storeFeatureLayerHasError);
              IDETable storeInputTable = m_ipGPUtilities.DecodeDETable(inputStoreValue);

              m_paramsSupport.TestFieldParameter(IN_STOREID_FIELD, ref storeIDTest, storeInputTable, storeFeatureLayerHasError);
            }
            else
            {
              m_paramsSupport.EnableParameter(IN_STORE_LAYER, false);
              m_paramsSupport.EnableParameter(IN_STOREID_FIELD, false);
            }
          }

          // IN_APPROACH
          storeIDTest = false;
          m_paramsSupport.TestStringParameter(IN_APPROACH, ref storeIDTest);
          if (storeIDTest) cancel = storeIDTest;
          else
          {
            string getApproachType = m_paramsSupport.GetStringValue(IN_APPROACH);
            // GRID enables the weight choice, and the weight field is enabled and tested only for
            // USE_WEIGHT_FIELD; Thiessen polygons disable both.
            if (getApproachType == "GRID")
            {
              m_paramsSupport.EnableParameter(IN_WAY_TO_DEFINE_WEIGHTS, true);
              storeIDTest = false;
              m_paramsSupport.TestStringParameter(IN_WAY_TO_DEFINE_WEIGHTS, ref storeIDTest);

              if (storeIDTest)
              {
                cancel = storeIDTest;
                m_paramsSupport.EnableParameter(IN_ATTRACTIVENESS_OF_TA, false);
              }
              else
              {
                string useWayOfWeight = m_paramsSupport.GetStringValue(IN_WAY_TO_DEFINE_WEIGHTS);
                if (useWayOfWeight == "USE_WEIGHT_FIELD")
                {
                  m_paramsSupport.EnableParameter(IN_ATTRACTIVENESS_OF_TA, true);
                  // A failed weight field test sets cancel directly through the ref argument.
                  m_paramsSupport.TestFieldParameter(IN_ATTRACTIVENESS_OF_TA, ref cancel, taInputTable, taFeatureLayerHasError);
                }
                else
                {
                  m_paramsSupport.EnableParameter(IN_ATTRACTIVENESS_OF_TA, false);
                }
              }
            }
            else
            {
              m_paramsSupport.EnableParameter(IN_WAY_TO_DEFINE_WEIGHTS, false);
              m_paramsSupport.EnableParameter(IN_ATTRACTIVENESS_OF_TA, false);
            }
          }

          // OutputFeatureClass
          m_paramsSupport.TestOutputDataElementParameter("OutputFeatureClass", ref cancel);
          // The output checks fill m_wsType, m_workspacePath, m_FCName and m_layerPath by ref;
          // m_layerPath is used later to name and save the layer. The messages from this call are
          // discarded.
          IGPValue outputGPVal = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
          IGPMessages tempMsgs = new GPMessagesClass();
          GPFunctionUtilities.ValidateOutputFeatureClass(outputGPVal, tempMsgs, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
        }
        catch (Exception ex)
        {
          MsgUtilities.ShowErrorDlg(ex);
        }
      }

      // The parameter messages are returned even when a step above threw.
      return m_paramsSupport.ParamMessages;
    }

    /// <summary>
    /// see base class for documentation
    /// </summary>
    /// <param name="messages">object to store messages</param>
    /// <returns>True if init went well, otherwise false</returns>
    protected override bool InitFunction(IGPMessages messages)
    {
      try
      {	
        #region Initialize Trackcancel & Progress Bar Style
        // The overall bar runs 0 to 1000 and is split into phases: 0–50 here, 51–950 for the
        // removal and 951–1000 for writing the output.
        ProgressorUtilities.SetRange(this.m_trackCancel, 0, 1000);

        // IPartialProgressor is used to fill IPartialTrackCancel-Information for a designated progress bar
        if (m_trackCancel != null)
        {
          // The partial progressor is attached to m_trackCancel so each phase maps its own range
          // onto a slice of the main bar.
          m_partialTC = new BABusinessObjectsLib.PartialProgressorClass() as ITrackCancel;
          BACommonInterfacesLib.IPartialProgressor ipartialProgressor = m_partialTC as BACommonInterfacesLib.IPartialProgressor;
          ipartialProgressor.Init(m_trackCancel);

          ipartialProgressor.MasterMaxRange = 50;
          ipartialProgressor.MasterMinRange = 0;
          ipartialProgressor.StartPhase();
        }
        else m_partialTC = null;

        ProgressorUtilities.SetMessage(m_partialTC, RMW.GetStr("IDS_INITIALIZING", this)); ;
        #endregion

        #region Read Input Table of Trade Ares
        m_taFeatureClass = m_paramsSupport.DecodeFeatureClass(IN_TRADEAREA_FEATURE_LAYER);
        string taInputShape = m_taFeatureClass.ShapeFieldName;
        int taInputShapeIndex = m_taFeatureClass.FindField(taInputShape);
        m_StoreIDFldNameInTALayer = m_paramsSupport.GetField(IN_ASSOCIATED_STOREID_FIELD).Name;

        // An index of -1 means no store ID field, which turns off the store lookup in the loop
        // below.
        int storeidIndex = -1;
        // Integer is the default, so the store query uses an unquoted value unless the store
        // layer's ID field proves to be a string.
        esriFieldType storeIDType = esriFieldType.esriFieldTypeInteger;

        if (m_StoreIDFldNameInTALayer != "<none>")
        {
          storeidIndex = m_taFeatureClass.FindField(m_StoreIDFldNameInTALayer);
        }

        IDataElement outputTable = m_paramsSupport.UnpackDataElement("OutputFeatureClass");
        // Any existing output is deleted before the run writes a new one.
        DeleteOutput(outputTable);

        // approach which is to be used
        m_approachToUseOverlap = m_paramsSupport.GetStringValue(IN_APPROACH);

        // way to define weights within the approach as Grid
        string getWayOfDefiningWeights = m_paramsSupport.GetStringValue(IN_WAY_TO_DEFINE_WEIGHTS);
        // The weight field name is read whatever the approach, and is added to the fetched fields
        // only when it is not empty.
        string getAttractivenessOfTA = m_paramsSupport.GetField(IN_ATTRACTIVENESS_OF_TA).Name;

        IQueryFilter queryFilter = new QueryFilterClass();
        // SubFields limits the fetch to the shape plus the optional store ID and weight fields
        // that the loop reads.
        queryFilter.SubFields = m_taFeatureClass.ShapeFieldName;
        if (storeidIndex >= 0) queryFilter.AddField(m_StoreIDFldNameInTALayer);
        if (!string.IsNullOrEmpty(getAttractivenessOfTA)) queryFilter.AddField(getAttractivenessOfTA);

        // The range uses the same filter's count, with one step per feature.
        ProgressorUtilities.SetRange(m_partialTC, 0, m_taFeatureClass.FeatureCount(queryFilter), 1);
        IFeatureCursor taCursor = m_taFeatureClass.Search(queryFilter, false);
        IFeature taFeature = taCursor.NextFeature();

        // does next lines just for setting spatial references of geometries
        if (taFeature != null)
        {
          // The first feature's spatial reference is given to the bag and the multipoint so the
          // collected geometries share it; on an empty layer this is skipped and the loop below
          // does nothing.
          IGeometry g1 = taFeature.get_Value(taInputShapeIndex) as IGeometry;
          IGeometry temp_g3 = m_geoms as IGeometry;

          temp_g3.SpatialReference = g1.SpatialReference;

          temp_g3 = m_centers as IGeometry;
          temp_g3.SpatialReference = g1.SpatialReference;
        }
        #endregion

        #region Read Input Table of Stores; if exists
        string StoreInputShape = null;

        // when input center option is based on Store
        if (m_paramsSupport.GetStringValue(IN_CENTER_OF_TA) == "USE_STORE_LAYER")
        {
          m_storeFeatureClass = m_paramsSupport.DecodeFeatureClass(IN_STORE_LAYER);
          m_StoreIDFldNameInStoreLayer = m_paramsSupport.GetField(IN_STOREID_FIELD).Name;
          StoreInputShape = m_storeFeatureClass.ShapeFieldName;
          int storeInputShapeIndex = m_storeFeatureClass.FindField(StoreInputShape);

          int storeInputStoreIDIndex = m_storeFeatureClass.FindField(m_StoreIDFldNameInStoreLayer);
          // The store layer's ID field type decides whether the where clause quotes the value.
          if (storeInputStoreIDIndex != -1) storeIDType = m_storeFeatureClass.Fields.get_Field(storeInputStoreIDIndex).Type;
        }
        // when input center option is set as Centroid
        else
        {
          // Centroid mode clears the store state so the loop never queries a store layer.
          m_storeFeatureClass = null;
          m_StoreIDFldNameInStoreLayer = "";
        }
        #endregion

        #region Read Each Trade Area Geometry and Build Geometry Bag of Trade Areas
        while (taFeature != null)
        {
          // ShapeCopy puts a separate geometry in the bag rather than the feature's own shape.
          IGeometry taGeometry = taFeature.ShapeCopy;

          // add new geometry at the back (params = index, before, after, ...)
          object o = Type.Missing;
          m_geoms.AddGeometry(taGeometry, ref o, ref o);

          IGeometry temp_g = taGeometry as IGeometry;
          IArea taGeometryArea = temp_g as IArea;

          // The centroid is the default center and is replaced only when a matching store is
          // found; if several match, the first row the cursor returns wins, and if none match the
          // centroid stays.
          IPoint taCenter = taGeometryArea.Centroid;
          if (m_storeFeatureClass != null && storeidIndex != -1)
          {
            queryFilter = new QueryFilterClass();
            // String IDs are quoted with inner quotes doubled, so A'1 becomes 'A''1'; numeric IDs
            // go in bare, as in StoreID = 17.
            if (storeIDType == esriFieldType.esriFieldTypeString) queryFilter.WhereClause = string.Format("{0} = '{1}'", m_StoreIDFldNameInStoreLayer, taFeature.get_Value(storeidIndex).ToString().Replace("'", "''"));
            else queryFilter.WhereClause = string.Format("{0} = {1}", m_StoreIDFldNameInStoreLayer, taFeature.get_Value(storeidIndex));

            IFeatureCursor storeCursor = m_storeFeatureClass.Search(queryFilter, false);
            IFeature storeFeature = storeCursor.NextFeature();
            if (storeFeature != null)
            {
              taCenter = storeFeature.ShapeCopy as IPoint;
            }
          }

          // M weights are set only in GRID mode; for Thiessen polygons the centers carry no
          // weight.
          if (m_approachToUseOverlap == "GRID")
          {
            // below codes use grid but weights
            if (getWayOfDefiningWeights == "USE_WEIGHT_FIELD")
            {
              // below code try/catch block tests invalid values.
              // if invalid, the weight of the TA is left unchanged
              try
              {
                double attractvnssOfTA = Convert.ToDouble(taFeature.get_Value(m_taFeatureClass.FindField(getAttractivenessOfTA)));
                taCenter.M = attractvnssOfTA;
              }
              catch
              {
              }
            }
            else if (getWayOfDefiningWeights == "USE_AREA_OF_TA")
            {
              // The weight is the polygon's area in the units of its spatial reference, so a 2000
              // square-unit area gives M = 2000.
              taCenter.M = taGeometryArea.Area;
            }
            else if (getWayOfDefiningWeights == "EQUAL_WEIGHTS")
            {
              taCenter.M = 1;
            }
          }

          // add center of this trade area in Multipoint
          m_centers.AddPoint(taCenter, ref o, ref o);

          taFeature = taCursor.NextFeature();

          // One step per trade area, and a cancel check after each.
          ProgressorUtilities.DoStep(m_partialTC);
          ProgressorUtilities.TrackCancel(m_partialTC);
        }
        #endregion

        // release cursor
        if (System.Runtime.InteropServices.Marshal.IsComObject(taCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(taCursor);
      }
      catch (BAException) { throw; }
      catch (Exception ex)
      {
        // BAException passes through unchanged; anything else is wrapped with code 80004 and the
        // component caption.
        throw new BAGPException(80004, ex, RMW.GetStr("IDS_REMOVEOVERLAPPING_COMPONENT_CAPTION", this));
      }

      return true;
    }

    /// <summary>
    /// executes function (updates output parameter tables)
    /// </summary>
    /// <param name="messages">object to store messages</param>
    protected override void ExecuteFunction(IGPMessages messages)
    {
      try
      {
        #region BAOverlappingRemover Processing
        // IPartialProgressor is used to fill IPartialTrackCancel-Information for a designated progress bar
        BACommonInterfacesLib.IPartialProgressor ipartialProgressor = m_partialTC as BACommonInterfacesLib.IPartialProgressor;
        if (ipartialProgressor != null)
        {
          // The removal phase fills 51–950 of the overall bar.
          ipartialProgressor.MasterMaxRange = 950;
          ipartialProgressor.MasterMinRange = 51;

          ipartialProgressor.StartPhase();
        }

        ProgressorUtilities.SetMessage(m_partialTC, RMW.GetStr("IDS_PROCESSING", this));

        IFeatureLayer outputFeatureLayer = new FeatureLayerClass();
        
        BABusinessObjectsLib.IBAOverlappingRemover2 ORobject = new BABusinessObjectsLib.OverlappingRemoverClass();
        ORobject.TrackCancel = m_partialTC;
        // Init receives the centers and polygons built in InitFunction; an empty run passes two
        // empty collections.
        ORobject.Init(m_centers, m_geoms);

        IGeometryCollection outputGeometries = null;

        // Any approach other than THIESSEN_POLYGONS uses the grid method.
        if (m_approachToUseOverlap == "THIESSEN_POLYGONS")
        {
          outputGeometries = ORobject.RemoveOverlapping(BABusinessObjectsLib.ba9RemoveOverlappingMethod.ba9RemoveOverlappingMethodThiessenPolygons);
        }
        else
        {
          outputGeometries = ORobject.RemoveOverlapping(BABusinessObjectsLib.ba9RemoveOverlappingMethod.ba9RemoveOverlappingMethodGrid);
        }
        #endregion

        #region New FeatureClass from Changed Trade Areas
        // A null class is reported as error 80012 before any row is written.
        IFeatureClass newFC = CreateOutputFeatureClass(m_taFeatureClass);

        if (newFC == null) throw new BAGPException(80012);
        outputFeatureLayer.FeatureClass = newFC;

        IFeatureCursor newFCInsertCursor = newFC.Insert(false);
        IFeatureBuffer newFeatureBuffer = newFC.CreateFeatureBuffer();

        IFields taInputFields = m_taFeatureClass.Fields;

        // The field map gives the output index of the input shape field, since output field
        // positions can differ from the input's.
        int newShapeIndex = m_fieldMap.OrigName2FixedIndex(m_taFeatureClass.ShapeFieldName);

        // now write out new shape of trade areas
        IQueryFilter queryFilter = new QueryFilterClass();
        // An empty filter reads every row with all fields for the attribute copy. Pairing by ctr
        // rests on this cursor returning rows in the same order and number as the one in
        // InitFunction.
        IFeatureCursor taCursor = m_taFeatureClass.Search(queryFilter, false);
        IFeature taFeature = taCursor.NextFeature();

        int ctr = 0;

        if (ipartialProgressor != null)
        {
          // Writing the output fills the last slice, 951–1000.
          ipartialProgressor.MasterMaxRange = 1000;
          ipartialProgressor.MasterMinRange = 951;

          ipartialProgressor.StartPhase();
        }

        ProgressorUtilities.SetMessage(m_partialTC, RMW.GetStr("IDS_CREATINGOUTPUTFEATURECLASS", this));
        ProgressorUtilities.SetRange(m_partialTC, 0, outputGeometries.GeometryCount);
        ProgressorUtilities.SetPosition(m_partialTC, 0);

        while (taFeature != null)
        {
          // One buffer is reused for every insert: attributes are overwritten first, then the
          // shape is replaced with the geometry at the same index.
          TransferFeatureAttributes(taFeature, newFeatureBuffer);
          newFeatureBuffer.set_Value(newShapeIndex, outputGeometries.get_Geometry(ctr));
          newFCInsertCursor.InsertFeature(newFeatureBuffer);

          taFeature = taCursor.NextFeature();
          ctr++;

          ProgressorUtilities.DoStep(m_partialTC);
          ProgressorUtilities.TrackCancel(m_partialTC);
        }

        if (System.Runtime.InteropServices.Marshal.IsComObject(taCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(taCursor);

        #region Build Metadata information
        // Ring, area and store-layer metadata are copied from the input dataset, while the store
        // ID field comes from this run's choice.
        MetadataValues mdValsTADataSet = new MetadataValues(m_taFeatureClass);

        m_metaValues.FeatureClass = newFC;
        m_metaValues.StoreIDField = m_StoreIDFldNameInTALayer;
        m_metaValues.RingIDField = mdValsTADataSet.RingIDField;
        m_metaValues.AreaIDField = mdValsTADataSet.AreaIDField;
        m_metaValues.IDField = mdValsTADataSet.IDField;
        m_metaValues.RingDescField = mdValsTADataSet.RingDescField;
        m_metaValues.RingDefField = mdValsTADataSet.RingDefField;
        m_metaValues.StoreLayerPath = mdValsTADataSet.StoreLayerPath;
        m_metaValues.StoreLayerName = mdValsTADataSet.StoreLayerName;
        #endregion
        #endregion

        #region Renderer
        try
        {
          // The output layer gets a copy of the input renderer and, when both layers support
          // effects, its transparency.
          m_renderer = CreateRenderer();
          IGeoFeatureLayer geoFeatureLayer = outputFeatureLayer as IGeoFeatureLayer;
          geoFeatureLayer.Renderer = m_renderer;

          ILayerEffects inTALayerEffects = m_paramsSupport.DecodeFeatureLayer(IN_TRADEAREA_FEATURE_LAYER) as ILayerEffects;
          ILayerEffects outTALayerEffects = geoFeatureLayer as ILayerEffects;
          if (inTALayerEffects != null && outTALayerEffects != null) outTALayerEffects.Transparency = inTALayerEffects.Transparency;
        }
        catch (Exception ex)
        {
          throw new BAGPException(80006, ex);
        }
        #endregion

        #region Save Layer File
        // The layer name is the folder that holds the layer file, so a path ending in Ring\out.lyr
        // names the layer Ring.
        outputFeatureLayer.Name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(m_layerPath));

        if (!DBUtilities.SaveLayerFile(outputFeatureLayer, m_layerPath))
        {
          throw new BAGPException(80007);
        }
        #endregion
      }
      catch (System.Runtime.InteropServices.COMException ex)
      {
        // Only the low 16 bits of the HRESULT are compared; 0x80040112, for example, gives 0x0112
        // = 274, which is raised as a cancel.
        int code = (0xFFFF & ex.ErrorCode);
        if (code == 274) throw new CancelException();
        else throw ex;
      }
      catch (Exception ex)
      {
        // Any other failure hides the progressor before being rethrown.
        ProgressorUtilities.HideProgressor(m_trackCancel);
        throw ex;
      }
    }

    /// <summary>
    /// clean up for things which can only be discarded when function has been used
    /// </summary>
    protected override void CleanUpFunction()
    {
      // The collections are emptied rather than replaced, because the constructor makes them only
      // once per instance.
      base.CleanUpFunction();

      // clean members
      m_taFeatureClass = null;
      m_storeFeatureClass = null;
      m_geoms.RemoveGeometries(0, m_geoms.GeometryCount);
      m_centers.RemovePoints(0, m_centers.PointCount);
    }

    /// <summary>
    /// returns fields for output class
    /// </summary>
    /// <returns>Fields</returns>
    protected override IFields GetOutputFields()
    {
      // Only the input shape field is put in this list; when no trade-area class is set, the list
      // is empty.
      IFieldsEdit fields = new FieldsClass() as IFieldsEdit;

      if (m_taFeatureClass != null)
      {
        string taInputShape = m_taFeatureClass.ShapeFieldName;
        int taInputShapeIndex = m_taFeatureClass.FindField(taInputShape);
        IField field = m_taFeatureClass.Fields.get_Field(taInputShapeIndex);

        // copy needed to avoid problems if taFeatureClass is deleted
        fields.AddField(Utilities.Clone(field) as IField);
      }

      return fields;
    }

    /// <summary>
    /// Copies the input layer's renderer by a persist round trip: it reads the renderer's class ID,
    /// makes a new instance, saves the source to an XML stream and loads it into the new object. A
    /// renderer without IPersistStream is returned as the same object the input layer uses, and a
    /// non-geo layer gives null.
    /// </summary>
    protected virtual IFeatureRenderer CreateRenderer()
    {
      IGeoFeatureLayer geoFeatureLayer = m_paramsSupport.DecodeFeatureLayer(IN_TRADEAREA_FEATURE_LAYER) as IGeoFeatureLayer;

      if (geoFeatureLayer != null)
      {
        IFeatureRenderer source = geoFeatureLayer.Renderer;
        IFeatureRenderer target = source;
        IPersistStream persistStream = source as IPersistStream;

        if (persistStream != null)
        {
          Guid classid;
          persistStream.GetClassID(out classid);

          Type t = Type.GetTypeFromCLSID(classid);
          target = Activator.CreateInstance(t) as IFeatureRenderer;

          IPersistStream persistStreamTarget = target as IPersistStream;
          IXMLStream xmlStream = new XMLStreamClass();

          persistStream.Save(xmlStream as IStream, 0);
          // Reset rewinds the stream so Load reads from the start of what Save wrote.
          xmlStream.Reset();
          persistStreamTarget.Load(xmlStream as IStream);
        }

        return target;
      }

      return null;
    }
  }
}
