/*
 * Wraps a location-allocation business object as an ArcGIS geoprocessing tool. ParameterInfo
 * builds the tool's parameter list every time it is read. Validate refills the measurement-unit
 * choices and enables or resets the competitor and distance-impact inputs to match the chosen
 * problem type. ExecuteFunction copies the parameter values into a fresh location-allocation
 * builder, runs it through Start, and then turns each requested output feature class into a named,
 * symbolized layer file. The renderers built there are kept in four fields so that GetRenderer can
 * hand them back per output parameter; until a run produces an output, its renderer stays null.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessor;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.NetworkAnalyst;
using ESRI.ArcGIS.Output;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Carto;

using dalraRa.GpFunctions;
using dalraRa.Common;
using dalraRa.Common.GEClient;
using dalraRa.FunctionFactory;

using BACommonLib;
using BACommonInterfacesLib;
using BABusinessObjectsLib;
using BABackgroundGPLib;

namespace dalraRa.GpFunctions
{
  /// <summary>
  /// The fixed Guid and ProgId give the class a stable COM identity, so it can be registered and
  /// created by that ProgId string.
  /// </summary>
  [Guid("41BAFB6E-A43E-4f74-8030-9C70B8A564D6")]
  [ProgId("dalraRa.Modeling.GPLocationAllocation")]
  public class GPLocationAllocation : BaseGPFunction
  {

    #region "Constant Definitions"

    /// <summary>
    /// Location-Allocation Type Enumeration
    /// </summary>
    public enum Location_AllocationType : int
    {
      /// <summary>
      /// Maximize Attendance
      /// </summary>
      MaximizeAttendance = 0,

      /// <summary>
      /// Maximize Market Share
      /// </summary>
      MaximizeMarketShare = 1,

      /// <summary>
      /// Target Market Share
      /// </summary>
      TargetMarketShare = 2
    }

    /// <summary>
    /// static class holding parameters names
    /// </summary>
    public static class ParamNames
    {
      /// <summary>
      ///  input parameter name for location-allocation problem type
      /// </summary>
      public const string IN_PROBLEM_TYPE = "ProblemType";

      /// <summary>
      ///  input parameter name for location-allocation number of candidate stores to locate
      /// </summary>
      public const string IN_NUBER_OF_FACILITIES_TO_LOCATE = "NumberOfFacilitiesToLocate";

      /// <summary>
      /// input parameter name for location-allocation distance cutoff
      /// </summary>
      public const string IN_DISTANCE_CUTOFF = "DistanceCutoff";

      /// <summary>
      /// input parameter name for location-allocation target market share
      /// </summary>
      public const string IN_TARGET_MARKET_SHARE = "TargetMarketShare";

      /// <summary>
      /// input parameter name for candidate stores feature layer
      /// </summary>
      public const string IN_CANDIDATE_STORES_LAYER = "CandidateStoresLayer";

      /// <summary>
      /// input parameter name for if use only selected candidate store features
      /// </summary>
      public const string IN_USE_SELECTED_CANDIDATES_ONLY = "UseSelectedCandidatesFeaturesOnly";

      /// <summary>
      /// input parameter name for candidate stores ID field
      /// </summary>
      public const string IN_CANDIDATE_ID_FIELD = "CandidateIDField";

      /// <summary>
      /// input parameter name for candidate stores weight field
      /// </summary>
      public const string IN_CANDIDATE_WEIGHT_FIELD = "CandidateWeightField";

      // or sales/attendance field

      /// <summary>
      /// input parameter name for existing stores feature layer
      /// </summary>
      public const string IN_EXISTING_STORES_LAYER = "ExistingStoresLayer";

      /// <summary>
      /// input parameter name for if use only selected existing store features
      /// </summary>
      public const string IN_USE_SELECTED_EXISTING_STORES_ONLY = "UseSelectedExistingStoresFeaturesOnly";

      /// <summary>
      /// input parameter name for existing stores weight field
      /// </summary>
      public const string IN_EXISTING_STORES_WEIGHT_FIELD = "ExistingStoresWeightField";

      // or sales/attendance field

      /// <summary>
      /// input parameter name for competitor stores feature layer
      /// </summary>
      public const string IN_COMPETITOR_STORES_LAYER = "CompetitorStoresLayer";

      /// <summary>
      /// input parameter name for if use only selected competitors features
      /// </summary>
      public const string IN_USE_SELECTED_COMPETITORS_ONLY = "UseSelectedCompetitorsOnly";

      /// <summary>
      /// input parameter name for competitors weight field
      /// </summary>
      public const string IN_COMPETITORS_WEIGHT_FIELD = "CompetitorsWeightField";

      /// <summary>
      /// input parameter name for demand points feature layer
      /// </summary>
      public const string IN_DEMANDS_LAYER = "DemandLayer";

      /// <summary>
      ///  input parameter name for if use only selected demand features
      /// </summary>
      public const string IN_USE_SELECTED_DEMANDS_ONLY = "UseSelectedDemandFeaturesOnly";

      /// <summary>
      /// input parameter name for demand points ID field
      /// </summary>
      public const string IN_DEMAND_ID_FIELD = "DemandLayerIDField";

      /// <summary>
      /// input parameter name for demand points weight field
      /// </summary>
      public const string IN_DEMAND_WEIGHT_FIELD = "DemandLayerWeightField";

      /// <summary>
      /// input parameter name for if use distance impact factor
      /// </summary>
      public const string IN_USE_DISTANCE_IMPACT = "IN_USE_DISTANCE_IMPACT";

      /// <summary>
      /// input parameter name for distance impact factor
      /// </summary>
      public const string IN_DISTANCE_IMPACT = "InDistanceImpactFactor";

      /// <summary>
      /// input parameter name for distance unit
      /// </summary>
      public const string IN_DISTANCE_UNIT = "MeasureUnits";

      /// <summary>
      /// output parameter name for demands
      /// </summary>
      public const string OUT_DEMANDS = "OutputDemandsLayer";

      /// <summary>
      /// output parameter name for facilities
      /// </summary>
      public const string OUT_FACILITIES = "OutputChosenFacilities";

      /// <summary>
      /// output parameter name for trade area
      /// </summary>
      public const string OUT_TRADE_AREA = "OutputTradeAreas";

      /// <summary>
      /// output parameter name for spider diagram
      /// </summary>
      public const string OUT_SPIDER = "OutputSpiderDiagram";

      /// <summary>
      /// input parameter name for if using online data
      /// </summary>
      public const string IN_USE_ONLINE_DATA = "UseOnlineData";
    }

    /// <summary>
    /// static class holding default values
    /// </summary>
    public static class DefaultValues
    {
      /// <summary>
      /// default value for distance cutoff
      /// </summary>
      public const double DISTANCE_THRESHOLD = 5.0;

      /// <summary>
      /// default value for distance impact
      /// </summary>
      public const double DISTANCE_IMPACT = 2.0; // from 0.1 to 3.0

      /// <summary>
      /// default value for distance impact min
      /// </summary>
      public const double DISTANCE_IMPACT_MIN = 0.1;

      /// <summary>
      /// default value for distance impact max
      /// </summary>
      public const double DISTANCE_IMPACT_MAX = 3.0;

      /// <summary>
      /// default value for market share
      /// </summary>
      public const double MARKET_SHARE = 15.0;

      /// <summary>
      /// default value for candidate stores to locate number
      /// </summary>
      public const int CANDIDATE_STORES_NUMBER = 1;

      /// <summary>
      /// default value for location-allocation type
      /// </summary>
      public const GPLocationAllocation.Location_AllocationType LAType = GPLocationAllocation.Location_AllocationType.MaximizeAttendance;
    }

    #endregion

    /// <summary>
    /// Set only inside ExecuteFunction, after the solve, and read back by GetRenderer; each one
    /// stays null until a run produces the matching output feature class.
    /// </summary>
    IFeatureRenderer m_facilitiesRenderer;
    IFeatureRenderer m_demandsRenderer;
    /// <summary>
    /// Unlike the other three, the trade-area renderer is read back from the layer after
    /// CreateSymbolsRings has assigned it, rather than taken from a return value.
    /// </summary>
    IFeatureRenderer m_taRenderer;
    IFeatureRenderer m_spiderRenderer;

    /// <summary>
    /// Fills the base-class identity fields. The display name and description are looked up through
    /// RMW with this instance as context, while the internal name "LocationAllocation" and the
    /// category stay literal.
    /// </summary>
    public GPLocationAllocation()
    {
      m_name = "LocationAllocation";
      m_displayName = RMW.GetStr("IDS_LA_NAME", this);
      m_category = "Modeling";
      m_description = RMW.GetStr("IDS_LA_DESCRIPTION", this);

      // Every instance takes the shared FunctionFactoryClass.Instance rather than creating its own
      // factory.
      m_funcFactory = FunctionFactoryClass.Instance;

      // The metadata file and help context are left empty and zero.
      m_metadataFile = "";
      m_helpContext = 0;
    }

    #region "Parameters Definition Function"

    /// <summary>
    /// This property stores the tool's parameters info.
    /// </summary>
    /// <value>IArray object</value>
    /// <remarks>
    /// Array with tool's parameters information used by ArcGIS.
    /// </remarks>
    public override IArray ParameterInfo
    {
      // The whole list is rebuilt on each read, so the order of the AddParameter calls below sets
      // the order ArcGIS sees, before RearrangeParameters runs.
      get
      {
        try
        {
          // Clear comes first so that a second read of the property does not append a duplicate
          // set of parameters.
          m_paramsSupport.Clear();

          // create enumerated value domain structure
          // which contains tool's problem type options
          IGPCodedValueDomain pCVDomainProblemType = new GPCodedValueDomainClass();
          // The enum member names serve as both codes and labels. ExecuteFunction and Validate
          // turn the chosen string back into the enum with Enum.Parse, so renaming a member
          // changes which strings are accepted.
          foreach (string sLocAlocType in Enum.GetNames(typeof(Location_AllocationType)))
          {
            pCVDomainProblemType.AddStringCode(sLocAlocType, sLocAlocType);
          }

          // The default is the string "MaximizeAttendance", which also makes the competitor inputs
          // start out disabled in Validate.
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(ParamNames.IN_PROBLEM_TYPE, RMW.GetStr("IDS_GP_PARAM_LA_TYPE", this), pCVDomainProblemType, Enum.GetName(typeof(Location_AllocationType), Location_AllocationType.MaximizeAttendance)));
          // A long-integer parameter whose range domain has a lower bound of 1 and no upper bound.
          // Its default is DefaultValues.CANDIDATE_STORES_NUMBER turned into the text "1".
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(ParamNames.IN_NUBER_OF_FACILITIES_TO_LOCATE,
            RMW.GetStr("IDS_GP_PARAM_LA_CANDIDATE_STORES_NUM", this), new GPLongTypeClass(), new GPRangeDomainClass { MinValue = 1, MaxValue = Double.PositiveInfinity }, DefaultValues.CANDIDATE_STORES_NUMBER.ToString()));
          // The cutoff default is DISTANCE_THRESHOLD (5.0) passed as text. Its unit comes from
          // whatever measurement-unit choice is made later.
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputNumericParam(ParamNames.IN_DISTANCE_CUTOFF, RMW.GetStr("IDS_GP_PARAM_LA_DISTANCE_THRESHOLD", this), DefaultValues.DISTANCE_THRESHOLD.ToString(), 0.0));
          // A percentage kept between 0 and 100 by the range domain, with a default of 15.
          // ExecuteFunction reads it only for the TargetMarketShare problem type.
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(ParamNames.IN_TARGET_MARKET_SHARE,
            RMW.GetStr("IDS_GP_PARAM_LA_MARKET_SHARE", this), new GPDoubleTypeClass(), new GPRangeDomainClass { MinValue = 0, MaxValue = 100 }, DefaultValues.MARKET_SHARE.ToString()));

          //Measurement units parameter
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(ParamNames.IN_DISTANCE_UNIT,
            RMW.GetStr("IDS_GP_P_MEASURE_UNITS", typeof(GPDriveTime)), null));

          // Add online parameter
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(ParamNames.IN_USE_ONLINE_DATA,
            RMW.GetStr("IDS_USE_ONLINE_DATA", typeof(GPDriveTime)), false));

          // Add candidate stores layer
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(ParamNames.IN_CANDIDATE_STORES_LAYER, RMW.GetStr("IDS_GP_PARAM_LA_CANDIDATE_STORES", this)));

          // Each "use selected only" flag carries a dependency on its own layer parameter; the
          // same pattern is repeated for existing stores, competitors and demands.
          IGPParameterEdit pParamSelectedCandidates = m_paramsSupport.CreateInputBoolParam(ParamNames.IN_USE_SELECTED_CANDIDATES_ONLY,
            RMW.GetStr("IDS_GP_PARAM_LA_SELECTED_CANDIDATES_ONLY", this), false);
          pParamSelectedCandidates.AddDependency(ParamNames.IN_CANDIDATE_STORES_LAYER);
          m_paramsSupport.AddParameter(pParamSelectedCandidates);

          // build candidate stores ID field domain
          IGPFieldDomain pFieldDomainFacilitiesID = new GPFieldDomainClass();
          //can be interpret as short/int
          pFieldDomainFacilitiesID.AddType(esriFieldType.esriFieldTypeString);
          // Together with the string type added just above, the candidate ID field may be text or
          // any of the four numeric types.
          pFieldDomainFacilitiesID.AddType(esriFieldType.esriFieldTypeSmallInteger);
          pFieldDomainFacilitiesID.AddType(esriFieldType.esriFieldTypeInteger);
          pFieldDomainFacilitiesID.AddType(esriFieldType.esriFieldTypeSingle);
          pFieldDomainFacilitiesID.AddType(esriFieldType.esriFieldTypeDouble);

          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID(ParamNames.IN_CANDIDATE_ID_FIELD,
            RMW.GetStr("IDS_GP_PARAM_LA_CANDIDATES_ID", this), ParamNames.IN_CANDIDATE_STORES_LAYER, pFieldDomainFacilitiesID));

          //The required field types for the weight field are esriFieldTypeSmallInteger, esriFieldTypeInteger, esriFieldTypeSingle, esriFieldTypeDouble.            
          IGPFieldDomain pFieldDomainDemand = new GPFieldDomainClass();
          // This numeric-only domain is shared by the candidate, existing-store and competitor
          // weight fields.
          pFieldDomainDemand.AddType(esriFieldType.esriFieldTypeSmallInteger);
          pFieldDomainDemand.AddType(esriFieldType.esriFieldTypeInteger);
          pFieldDomainDemand.AddType(esriFieldType.esriFieldTypeSingle);
          pFieldDomainDemand.AddType(esriFieldType.esriFieldTypeDouble);

          // The candidate weight field is optional, so the candidate layer can be used without an
          // attractiveness value.
          IGPParameterEdit pParamCandidatesWeightField =
            m_paramsSupport.CreateInputFieldParamWithoutOID(ParamNames.IN_CANDIDATE_WEIGHT_FIELD,
              RMW.GetStr("IDS_GP_PARAM_LA_CANDIDATES_ATTRACTIVENESS", this),
                ParamNames.IN_CANDIDATE_STORES_LAYER, pFieldDomainDemand);
          pParamCandidatesWeightField.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(pParamCandidatesWeightField);

          // Add existing stores layer
          IGPParameterEdit pParamExisitngStoresLayer =
            m_paramsSupport.CreateInputFLParam(ParamNames.IN_EXISTING_STORES_LAYER, RMW.GetStr("IDS_GP_PARAM_LA_EXISTING_STORES", this));
          // The whole existing-stores group is optional. ExecuteFunction still decodes this layer
          // and passes it to SetExistingStores on every run.
          pParamExisitngStoresLayer.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(pParamExisitngStoresLayer);

          // The same selected-only pattern as for candidates, this time tied to the
          // existing-stores layer.
          IGPParameterEdit pParamSelectedExisting = m_paramsSupport.CreateInputBoolParam(ParamNames.IN_USE_SELECTED_EXISTING_STORES_ONLY,
            RMW.GetStr("IDS_GP_PARAM_LA_SELECTED_EXISTING_ONLY", this), false);
          pParamSelectedExisting.AddDependency(ParamNames.IN_EXISTING_STORES_LAYER);
          m_paramsSupport.AddParameter(pParamSelectedExisting);

          // The existing-store weight field depends on the existing-stores layer and uses the
          // shared numeric domain.
          IGPParameterEdit pParamExistingWeightField =
            m_paramsSupport.CreateInputFieldParamWithoutOID(ParamNames.IN_EXISTING_STORES_WEIGHT_FIELD,
              RMW.GetStr("IDS_GP_PARAM_LA_EXISTING_ATTRACTIVENESS", this),
                ParamNames.IN_EXISTING_STORES_LAYER, pFieldDomainDemand);
          pParamExistingWeightField.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(pParamExistingWeightField);

          // Add competitors stores layer
          IGPParameterEdit pParamCompetitorsLayer =
            m_paramsSupport.CreateInputFLParam(ParamNames.IN_COMPETITOR_STORES_LAYER, RMW.GetStr("IDS_GP_PARAM_LA_COMPETITORS_STORES", this));
          // Competitors are optional here. Validate also disables all three competitor parameters
          // when the problem type is MaximizeAttendance.
          pParamCompetitorsLayer.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(pParamCompetitorsLayer);

          IGPParameterEdit pParamSelectedCompetitors = m_paramsSupport.CreateInputBoolParam(ParamNames.IN_USE_SELECTED_COMPETITORS_ONLY,
            RMW.GetStr("IDS_GP_PARAM_LA_SELECTED_COMPETITORS_ONLY", this), false);
          pParamSelectedCompetitors.AddDependency(ParamNames.IN_COMPETITOR_STORES_LAYER);
          m_paramsSupport.AddParameter(pParamSelectedCompetitors);

          // The competitor weight field depends on the competitor layer and uses the shared
          // numeric domain.
          IGPParameterEdit pParamCompetitorsWeightField =
            m_paramsSupport.CreateInputFieldParamWithoutOID(ParamNames.IN_COMPETITORS_WEIGHT_FIELD,
              RMW.GetStr("IDS_GP_PARAM_LA_COMPETITORS_ATTRACTIVENESS", this),
                ParamNames.IN_COMPETITOR_STORES_LAYER, pFieldDomainDemand);
          pParamCompetitorsWeightField.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(pParamCompetitorsWeightField);

          // The demand layer is never marked optional, unlike the store layers that follow the
          // candidates.
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(ParamNames.IN_DEMANDS_LAYER, RMW.GetStr("IDS_GP_PARAM_LA_DEMANDS_LAYER", this)));

          IGPParameterEdit pParamSelectedDemands = m_paramsSupport.CreateInputBoolParam(ParamNames.IN_USE_SELECTED_DEMANDS_ONLY,
            RMW.GetStr("IDS_GP_PARAM_LA_SELECTED_DEMANDS_ONLY", this), false);
          pParamSelectedDemands.AddDependency(ParamNames.IN_DEMANDS_LAYER);
          m_paramsSupport.AddParameter(pParamSelectedDemands);

          // A null domain is passed for the demand ID field, so no field-type list is supplied for
          // it, unlike the candidate ID field.
          IGPParameterEdit pParamDemandsIDField = m_paramsSupport.CreateInputFieldParamWithoutOID(ParamNames.IN_DEMAND_ID_FIELD,
            RMW.GetStr("IDS_GP_PARAM_LA_DEMAND_ID_FIELD", this), ParamNames.IN_DEMANDS_LAYER, null);
          pParamDemandsIDField.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(pParamDemandsIDField);

          // Demand layer weight field added, because is possible that
          // som 0 gravity modeling would be done
          IGPParameterEdit pParamDemandWeightField =
            m_paramsSupport.CreateInputFieldParamWithoutOID(ParamNames.IN_DEMAND_WEIGHT_FIELD,
              RMW.GetStr("IDS_GP_PARAM_LA_DEMAND_WEIGHT_FIELD", this), ParamNames.IN_DEMANDS_LAYER, null);
          // The demand weight field is also optional and has no type domain.
          pParamDemandWeightField.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(pParamDemandWeightField);

          // The flag defaults to false. Validate enables IN_DISTANCE_IMPACT only while this flag
          // is true.
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(ParamNames.IN_USE_DISTANCE_IMPACT,
            RMW.GetStr("IDS_GP_PARAM_LA_USE_DISTANCE_IMPACT", this), false));

          // The exponent is limited to the 0.1–3.0 range with a default of 2.0. It is used only
          // when the flag above is set; otherwise ExecuteFunction uses 1.0 with a linear
          // transformation.
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(ParamNames.IN_DISTANCE_IMPACT,
            RMW.GetStr("IDS_GP_PARAM_LA_DISTANCE_IMPACT", this), new GPDoubleTypeClass(),
              new GPRangeDomainClass { MinValue = DefaultValues.DISTANCE_IMPACT_MIN, MaxValue = DefaultValues.DISTANCE_IMPACT_MAX },
                DefaultValues.DISTANCE_IMPACT.ToString()));

          // The chosen-facilities output is the only required output. The dependency array ties it
          // to the candidate layer, which Validate also uses to build its default path.
          m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputFCParam(ParamNames.OUT_FACILITIES, RMW.GetStr("IDS_GP_PARAM_LA_OUTPUT_FACILITIES", this)),
            new string[] { ParamNames.IN_CANDIDATE_STORES_LAYER });

          IGPParameterEdit pParamOutputSpider = m_paramsSupport.CreateOutputFCParam(ParamNames.OUT_SPIDER, RMW.GetStr("IDS_GP_PARAM_LA_OUTPUT_SPIDER", this));
          // Optional output: if it is left empty, GetFeatureClassNameObject is expected to give
          // null in ExecuteFunction, and the spider post-processing block is skipped.
          pParamOutputSpider.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(pParamOutputSpider, new string[] { ParamNames.IN_CANDIDATE_STORES_LAYER });

          // The demand output is optional and handled the same way; demands are assigned to
          // facilities by the solve.
          IGPParameterEdit pParamDemands = m_paramsSupport.CreateOutputFCParam(ParamNames.OUT_DEMANDS, RMW.GetStr("IDS_GP_PARAM_LA_OUTPUT_DEMAND_POINTS", this));
          pParamDemands.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(pParamDemands, new string[] { ParamNames.IN_CANDIDATE_STORES_LAYER });

          // The trade-area output is optional. When present, it gets ring symbology plus
          // serialized metadata after the run.
          IGPParameterEdit pParamTradeAreas = m_paramsSupport.CreateOutputFCParam(ParamNames.OUT_TRADE_AREA, RMW.GetStr("IDS_GP_PARAM_LA_OUTPUT_RINGS", this));
          pParamTradeAreas.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(pParamTradeAreas, new string[] { ParamNames.IN_CANDIDATE_STORES_LAYER });

          m_paramsSupport.RearrangeParameters();
        }
        catch (Exception error)
        {
          // Any failure while building is shown in a dialog and not rethrown, so the getter still
          // returns whatever parameters were added before the error.
          MsgUtilities.ShowErrorDlg(error);
        }

        return m_paramsSupport.Parameters;
      }
    }

    #endregion

    #region "Other Function Overrides"

    /// <summary>
    /// Matches the output parameter by name to one of the stored renderers. Input parameters, and
    /// outputs not produced by a run on this instance, get null.
    /// </summary>
    public override object GetRenderer(IGPParameter param)
    {
      if (param.Name == ParamNames.OUT_DEMANDS)
        return m_demandsRenderer;

      if (param.Name == ParamNames.OUT_FACILITIES)
        return m_facilitiesRenderer;

      if (param.Name == ParamNames.OUT_TRADE_AREA)
        return m_taRenderer;

      if (param.Name == ParamNames.OUT_SPIDER)
        return m_spiderRenderer;

      return null;
    }

    #endregion

    /// <summary>
    /// Order matters here: all builder inputs are set before Start, and the output feature classes
    /// are opened only after Start has written them. Each requested output then gets a layer name,
    /// a renderer and a saved layer file, and a failed save throws BAGPException(80007).
    /// </summary>
    protected override void ExecuteFunction(IGPMessages messages)
    {
      // A new builder is created on every run and kept in m_baboFunction, because Start is later
      // called through that field.
      m_baboFunction = new BALocationAllocationBuilder() as IBABusinessObject;
      IBALocationAllocationBuilder baBuilder = (IBALocationAllocationBuilder)m_baboFunction;

      bool bUseOnline = m_paramsSupport.GetBoolValue(ParamNames.IN_USE_ONLINE_DATA);
      // With online data the builder's solver is replaced, and no network dataset is assigned
      // below. Otherwise the builder keeps whatever solver it starts with and gets the local
      // network further down.
      if (bUseOnline)
      {
        baBuilder.BASolver = new AGOLocationAllocationSolver();
      }

      // Location-Allocation type
      string strProblemType = m_paramsSupport.GetStringValue(ParamNames.IN_PROBLEM_TYPE);
      // Enum.Parse is case-sensitive and throws on a string that is not a member name. The
      // coded-value domain built in ParameterInfo limits the choices to the three names.
      Location_AllocationType laType = (Location_AllocationType)Enum.Parse(typeof(Location_AllocationType), strProblemType);

      // The initial value covers MaximizeAttendance, so the switch only changes it for the two
      // market-share types; each enum member maps to the network-analysis problem type of the same
      // name.
      esriNALocationAllocationProblemType problemType = esriNALocationAllocationProblemType.esriNALocationAllocationProblemMaximizeAttendance;
      switch (laType)
      {
        case Location_AllocationType.MaximizeAttendance:
          problemType = esriNALocationAllocationProblemType.esriNALocationAllocationProblemMaximizeAttendance;
          break;
        case Location_AllocationType.MaximizeMarketShare:
          problemType = esriNALocationAllocationProblemType.esriNALocationAllocationProblemMaximizeMarketShare;
          break;
        case Location_AllocationType.TargetMarketShare:
          problemType = esriNALocationAllocationProblemType.esriNALocationAllocationProblemTargetMarketShare;
          break;
      }

      baBuilder.ProblemType = problemType;

      // number of candidate facilities to locate
      baBuilder.NumberFacilitiesToLocate = m_paramsSupport.GetLongValue(ParamNames.IN_NUBER_OF_FACILITIES_TO_LOCATE);

      // Demand input layer
      IFeatureLayer inDemandsFeatureLayer = m_paramsSupport.DecodeFeatureLayer(ParamNames.IN_DEMANDS_LAYER);
      // The weight and ID field names are read as strings and handed straight to the builder;
      // sWeightField is reused for each layer, so it must be read again before every Set call.
      string sWeightField = m_paramsSupport.GetStringValue(ParamNames.IN_DEMAND_WEIGHT_FIELD);
      string sIDField = m_paramsSupport.GetStringValue(ParamNames.IN_DEMAND_ID_FIELD);

      // The demand layer is set with its ID field, weight field and the demand selected-only flag.
      baBuilder.SetDemandLayer(inDemandsFeatureLayer,
        sIDField, sWeightField,
        m_paramsSupport.GetBoolValue(ParamNames.IN_USE_SELECTED_DEMANDS_ONLY));

      // input candidate stores layer
      IFeatureLayer inCandidateFeatureLayer = m_paramsSupport.DecodeFeatureLayer(ParamNames.IN_CANDIDATE_STORES_LAYER);
      // sWeightField is overwritten here with the candidate weight field before SetCandidateStores
      // uses it.
      sWeightField = m_paramsSupport.GetStringValue(ParamNames.IN_CANDIDATE_WEIGHT_FIELD);
      string sCandidateIDField = m_paramsSupport.GetStringValue(ParamNames.IN_CANDIDATE_ID_FIELD);

      baBuilder.SetCandidateStores(inCandidateFeatureLayer,
        sCandidateIDField,
        sWeightField,
        m_paramsSupport.GetBoolValue(ParamNames.IN_USE_SELECTED_CANDIDATES_ONLY));

      // existing stores layer, if set
      IFeatureLayer inExistingFeatureLayer = m_paramsSupport.DecodeFeatureLayer(ParamNames.IN_EXISTING_STORES_LAYER);
      // The existing-store weight field now replaces the candidate one in sWeightField.
      sWeightField = m_paramsSupport.GetStringValue(ParamNames.IN_EXISTING_STORES_WEIGHT_FIELD);

      // Existing stores are passed with an empty string for the ID field; only the layer, weight
      // field and selection flag come from parameters.
      baBuilder.SetExistingStores(inExistingFeatureLayer,
        "", //no ID
        sWeightField,
        m_paramsSupport.GetBoolValue(ParamNames.IN_USE_SELECTED_EXISTING_STORES_ONLY));

      // input competitor stores layer if set
      if (laType != Location_AllocationType.MaximizeAttendance)
      {
        // Competitors are read only for the two market-share problem types, which matches Validate
        // disabling these inputs for MaximizeAttendance. For attendance problems,
        // SetCompetitorStores is never called.
        IFeatureLayer inCompetitorsFeatureLayer = m_paramsSupport.DecodeFeatureLayer(ParamNames.IN_COMPETITOR_STORES_LAYER);
        sWeightField = m_paramsSupport.GetStringValue(ParamNames.IN_COMPETITORS_WEIGHT_FIELD);

        baBuilder.SetCompetitorStores(inCompetitorsFeatureLayer,
          "", // no ID
          sWeightField,
          m_paramsSupport.GetBoolValue(ParamNames.IN_USE_SELECTED_COMPETITORS_ONLY));
      }

      // distance cutoff
      double dDCutoff = m_paramsSupport.GetDoubleValue(ParamNames.IN_DISTANCE_CUTOFF);

      // use distance impact factor
      esriNAImpedanceTransformationType pImpedanceType = esriNAImpedanceTransformationType.esriNAImpedanceTransformationLinear;

      // Without the distance-impact flag, the impedance uses a linear transformation with factor
      // 1.0. With it, a power transformation is used with the user's exponent; for example, the
      // default of 2.0 gives Power with 2.0.
      double dDImpact = 1.0;
      if (m_paramsSupport.GetBoolValue(ParamNames.IN_USE_DISTANCE_IMPACT))
      {
        dDImpact = m_paramsSupport.GetDoubleValue(ParamNames.IN_DISTANCE_IMPACT);
        pImpedanceType = esriNAImpedanceTransformationType.esriNAImpedanceTransformationPower;
      }

      // This string is whichever code Validate placed in the unit domain: a network cost attribute
      // name locally, or an entry name from AGOLocationAllocationSolver.DistanceUnits online.
      string sDistMeasUnit = m_paramsSupport.GetStringValue(ParamNames.IN_DISTANCE_UNIT);

      // put it into pBuilder
      baBuilder.PutImpedanceOptions(sDistMeasUnit, dDCutoff, pImpedanceType, dDImpact);

      // The target percentage is passed only for TargetMarketShare; for the other types, the
      // parameter value is ignored.
      if (laType == Location_AllocationType.TargetMarketShare)
      {
        baBuilder.TargetMarketSharePercentage = m_paramsSupport.GetDoubleValue(ParamNames.IN_TARGET_MARKET_SHARE);
      }

      // output
      baBuilder.TravelDirection = esriNATravelDirection.esriNATravelDirectionToFacility;

      // Each output has its own workspace string, filled through the out parameter. That string is
      // used later both for the layer name and as the location for SaveLayerFile.
      string sWorkspace = "";
      // An unrequested output is expected to yield a null name, which is assigned to the builder
      // as is and later skips that output's post-processing block.
      IFeatureClassName outDemandsFeatureClass = GetFeatureClassNameObject(ParamNames.OUT_DEMANDS, out sWorkspace);
      baBuilder.OutputDemandsFCName = outDemandsFeatureClass;

      string sWorkspaceFacilities = "";
      IFeatureClassName outFacilitiesFeatureClass = GetFeatureClassNameObject(ParamNames.OUT_FACILITIES, out sWorkspaceFacilities);
      baBuilder.OutputChosenFacilitiesFCName = outFacilitiesFeatureClass;

      string sTAWorkspace = "";
      IFeatureClassName outTradeAreasFeatureClass = GetFeatureClassNameObject(ParamNames.OUT_TRADE_AREA, out sTAWorkspace);
      baBuilder.OutputTradeAreasFCName = outTradeAreasFeatureClass;

      string sSpiderWorkspace = "";
      IFeatureClassName outSpiderFeatureClass = GetFeatureClassNameObject(ParamNames.OUT_SPIDER, out sSpiderWorkspace);
      baBuilder.OutputSpiderDiagramFCName = outSpiderFeatureClass;

      // use selection parameters
      IGeometry gSelectedExtent = Utilities.GetAnalysisExtentFromBAExtension(true);

      ((IBASelectionParameters)baBuilder).AnalysisExtent = gSelectedExtent;

      // The local network dataset is attached only when the online solver was not chosen above.
      if (!bUseOnline)
      {
        baBuilder.Network = NWDataset.Instance().NetworkDataset;
      }

      // The snap tolerance range and its unit come from shared properties and are passed to the
      // builder's snapping options.
      double dMinNetworkDist, dMaxNetworkDist;
      esriUnits unit;
      BAPropertiesUtilities.GetSnapToleranceProperties(out dMinNetworkDist, out dMaxNetworkDist, out unit);
      baBuilder.SetSnappingOptions(dMinNetworkDist, dMaxNetworkDist, unit, true);

      // overwrite driveTimeRoads properties in builders
      IDriveTimeRoadsSettings driveTimeRoadsSettings = baBuilder as IDriveTimeRoadsSettings;
      // The drive-time roads settings are passed only if the builder implements
      // IDriveTimeRoadsSettings; otherwise that step is skipped.
      if (driveTimeRoadsSettings != null)
      {
        GPFunctionUtilities.PassDriveTimeRoadsSettings(driveTimeRoadsSettings);
      }

      // Start runs the solve with the base class's cancel tracker. Everything after this line
      // reads the output feature classes that the run has written.
      m_baboFunction.Start(m_trackCancel);

      // create renderers outside a function to add them to the map is BFST Location-Allocation UI
      if (outDemandsFeatureClass != null)
      {
        // The output is reopened through IName so that a layer can be built over the feature class
        // that the solve created.
        IFeatureClass outDemandsFC = ((IName)outDemandsFeatureClass).Open() as IFeatureClass;

        IFeatureLayer pFLDemand = new FeatureLayerClass();
        pFLDemand.FeatureClass = outDemandsFC;
        // The layer name is the last folder of the workspace's parent path plus a localized
        // suffix. For example, a workspace "D:\Runs\Test\out.gdb" gives GetDirectoryName
        // "D:\Runs\Test", then GetFileName "Test", so the name becomes "Test - " followed by the
        // demands label.
        pFLDemand.Name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(sWorkspace)) + " - " + RMW.GetStr("IDS_DEMANDS_LAYER_NAME", this);

        // Point demands are colored by the facility ID field of the solver actually used. Polygon
        // demands get no renderer here; instead, metadata is written that names the demand ID
        // field as both ID and store ID.
        if (outDemandsFC.ShapeType == esriGeometryType.esriGeometryPoint)
        {
          m_demandsRenderer = RendererUtilities.CreateSymbolsByAssignField((pFLDemand as IGeoFeatureLayer), baBuilder.BASolver.FacilityIDFieldName);
          (pFLDemand as IGeoFeatureLayer).Renderer = m_demandsRenderer;
        }
        else
        {
          MetadataValues metadata = new MetadataValues
          {
            FeatureClass = outDemandsFC,
            IDField = sIDField,
            StoreIDField = sIDField,
            RingIDField = "",
            RingDescField = "",
            RingDefField = "",
            LongDescriptionFieldName = "",
            StoreLayerName = "",
            LayerType = MetadataValues.LayerTypes.ToolOutput
          };

          metadata.Serialize(outDemandsFC);
        }

        // next save as layer file and add to general groups
        if (!DBUtilities.SaveLayerFile(pFLDemand, sWorkspace))
        {
          throw new BAGPException(80007);
        }
      }

      if (outFacilitiesFeatureClass != null)
      {
        // The facilities output always gets the store-setup symbology, whatever the problem type.
        IFeatureClass outFacilitiesFC = ((IName)outFacilitiesFeatureClass).Open() as IFeatureClass;

        IFeatureLayer pFL = new FeatureLayerClass();
        pFL.FeatureClass = outFacilitiesFC;
        pFL.Name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(sWorkspaceFacilities)) + " - " + RMW.GetStr("IDS_FACILITIES_LAYER_NAME", this);

        m_facilitiesRenderer = RendererUtilities.CreateSymbolsStoreSetup();
        (pFL as IGeoFeatureLayer).Renderer = m_facilitiesRenderer;

        //Save it as layer file
        if (!DBUtilities.SaveLayerFile(pFL, sWorkspaceFacilities))
        {
          // The same save failure error as for demands, raised before the trade-area and spider
          // outputs are touched.
          throw new BAGPException(80007);
        }
      }

      if (outTradeAreasFeatureClass != null)
      {
        // These field names appear only in the trade-area metadata; the renderer call below
        // repeats "AREA_DESC" as a literal, which must stay equal to sRingDescField.
        const string sRingIDField = "RING";
        const string sRingDescField = "AREA_DESC";
        const string sRingDefField = "RING_DEFN";
        const string sOutIDField = "AREA_ID";

        IFeatureClass outFC = ((IName)outTradeAreasFeatureClass).Open() as IFeatureClass;

        IFeatureLayer pFL = new FeatureLayerClass();
        pFL.FeatureClass = outFC;
        pFL.Name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(sTAWorkspace)) + " - " + RMW.GetStr("IDS_TA_LAYER_NAME", this);
        // Transparency is on only when the global property is exactly the string "true". A missing
        // value or a non-string value turns into null through "as" and gives false.
        bool favoriteTrans = Utilities.GetGlobalProperty("Analysis Transparent") as string == "true";

        IGeoFeatureLayer geoLayer = pFL as IGeoFeatureLayer;
        // CreateSymbolsRings labels by AREA_DESC with a "%" suffix argument and sets the renderer
        // on the layer itself, which is why it is read back on the next line.
        RendererUtilities.CreateSymbolsRings(geoLayer, "AREA_DESC", "%", favoriteTrans);
        m_taRenderer = geoLayer.Renderer;

        // next save as layer file and add to general groups
        if (!DBUtilities.SaveLayerFile(pFL, sTAWorkspace))
        {
          throw new BAGPException(80007);
        }

        // serialize metadata
        MetadataValues metadata = new MetadataValues
        {
          FeatureClass = outFC,
          StoreIDField = "FCLTY_ID",
          RingIDField = sRingIDField,
          RingDescField = sRingDescField,
          RingDefField = sRingDefField,
          IDField = sOutIDField,
          StoreLayerName = "",
          LayerType = MetadataValues.LayerTypes.ToolOutput
        };

        metadata.Serialize(outFC);
      }

      if (outSpiderFeatureClass != null)
      {
        // Spider lines are symbolized as desire lines grouped by the solver's facility ID field,
        // so each link takes the style of its facility.
        IFeatureClass outFC = ((IName)outSpiderFeatureClass).Open() as IFeatureClass;

        IFeatureLayer pFL = new FeatureLayerClass();
        pFL.FeatureClass = outFC;
        pFL.Name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(sSpiderWorkspace)) + " - " + RMW.GetStr("IDS_SPIDER_LAYER_NAME", this);

        IGeoFeatureLayer geoLayer = pFL as IGeoFeatureLayer;

        string sLinkedIDField = baBuilder.BASolver.FacilityIDFieldName;

        m_spiderRenderer = RendererUtilities.CreateSymbolDesireLines(geoLayer, sLinkedIDField);

        //Save it as layer file
        if (!DBUtilities.SaveLayerFile(pFL, sSpiderWorkspace))
        {
          // A failed save of the spider layer file raises the same error code as the other
          // outputs.
          throw new BAGPException(80007);
        }
      }
    }

    /// <summary>
    /// Runs the base validation first and then adds checks for this tool. Every test shares the
    /// bAreError flag by reference, and the default output path is generated only when none of them
    /// set it.
    /// </summary>
    public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
    {
      base.Validate(paramvalues, updateValues, envMgr);

      bool bAreError = false;

      // The measurement-unit domain is rebuilt only on passes that may update values, and the
      // choice between the online and local lists follows the current online flag.
      if (updateValues)
      {
        bool bUseOnline = m_paramsSupport.GetBoolValue(ParamNames.IN_USE_ONLINE_DATA);
        IGPParameter disUnits = m_paramsSupport.Name2Parameter(ParamNames.IN_DISTANCE_UNIT);

        // A fresh domain is built on every update pass and then assigned to the unit parameter, so
        // switching the online flag replaces the whole list of choices.
        IGPCodedValueDomain pCVDomain = new GPCodedValueDomainClass();
        if (bUseOnline)
        {
          // Online units use each entry's Name as the stored code and its Description as the
          // visible label.
          for (int i = 0; i < AGOLocationAllocationSolver.DistanceUnits.Length; i++)
          {
            pCVDomain.AddStringCode(AGOLocationAllocationSolver.DistanceUnits[i].Name, AGOLocationAllocationSolver.DistanceUnits[i].Description);
          }
        }
        else
        {
          // For local data, only the network attributes whose usage type is cost are offered, with
          // the attribute name as both code and label. ExecuteFunction passes that name to
          // PutImpedanceOptions.
          INetworkDataset pND = NWDataset.Instance().NetworkDataset;

          string defaultValue = "";

          for (int i = 0; i < pND.AttributeCount; i++)
          {
            INetworkAttribute networkAttribute = pND.get_Attribute(i);

            if (networkAttribute.UsageType == esriNetworkAttributeUsageType.esriNAUTCost)
            {
              if (string.IsNullOrEmpty(defaultValue))
                defaultValue = networkAttribute.Name;

              pCVDomain.AddStringCode(networkAttribute.Name, networkAttribute.Name);
            }
          }
        }
        (disUnits as IGPParameterEdit).Domain = pCVDomain as IGPDomain;
      }

      // TestGeometryType check presence and geometry type of mandatory layers
      m_paramsSupport.TestGeometryType(ParamNames.IN_CANDIDATE_STORES_LAYER, new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, ref bAreError);
      // Each layer test is paired with a check of its selected-only flag, which receives
      // updateValues as well.
      m_paramsSupport.TestUseSelectedOnlyParameter(ParamNames.IN_USE_SELECTED_CANDIDATES_ONLY, updateValues, ref bAreError);

      // Existing stores are held to point geometry just like candidates.
      m_paramsSupport.TestGeometryType(ParamNames.IN_EXISTING_STORES_LAYER, new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, ref bAreError);
      m_paramsSupport.TestUseSelectedOnlyParameter(ParamNames.IN_USE_SELECTED_EXISTING_STORES_ONLY, updateValues, ref bAreError);

      string strProblemType = m_paramsSupport.GetStringValue(ParamNames.IN_PROBLEM_TYPE);
      // The problem type is parsed the same way as in ExecuteFunction, so an unknown string throws
      // here too.
      Location_AllocationType laType = (Location_AllocationType)Enum.Parse(typeof(Location_AllocationType), strProblemType);

      // Competitors matter only for the two market-share types, so all three competitor parameters
      // are enabled or disabled together.
      bool bAttendanceType = (laType == Location_AllocationType.MaximizeAttendance);
      m_paramsSupport.EnableParameter(ParamNames.IN_COMPETITOR_STORES_LAYER, !bAttendanceType);
      m_paramsSupport.EnableParameter(ParamNames.IN_USE_SELECTED_COMPETITORS_ONLY, !bAttendanceType);
      m_paramsSupport.EnableParameter(ParamNames.IN_COMPETITORS_WEIGHT_FIELD, !bAttendanceType);
      if (!bAttendanceType)
      {
        m_paramsSupport.TestGeometryType(ParamNames.IN_COMPETITOR_STORES_LAYER, new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, ref bAreError);
        m_paramsSupport.TestUseSelectedOnlyParameter(ParamNames.IN_USE_SELECTED_COMPETITORS_ONLY, updateValues, ref bAreError);
      }
      else
      {
        // While disabled, the competitor layer and weight field are reset with SetGoodParameter,
        // so values they still hold are not tested here.
        m_paramsSupport.SetGoodParameter(ParamNames.IN_COMPETITOR_STORES_LAYER);
        m_paramsSupport.SetGoodParameter(ParamNames.IN_COMPETITORS_WEIGHT_FIELD);
      }

      // Demands may be points or polygons, which is why ExecuteFunction has separate point and
      // polygon branches for the demand output.
      m_paramsSupport.TestGeometryType(ParamNames.IN_DEMANDS_LAYER,
        new esriGeometryType[] { esriGeometryType.esriGeometryPoint, esriGeometryType.esriGeometryPolygon }, ref bAreError);
      m_paramsSupport.TestUseSelectedOnlyParameter(ParamNames.IN_USE_SELECTED_DEMANDS_ONLY, updateValues, ref bAreError);

      bool bUseImpact = m_paramsSupport.GetBoolValue(ParamNames.IN_USE_DISTANCE_IMPACT);
      // The impact exponent is editable only while the flag is on. When it is off, the parameter
      // is reset with SetGoodParameter, just as for the competitors.
      m_paramsSupport.EnableParameter(ParamNames.IN_DISTANCE_IMPACT, bUseImpact);
      if (!bUseImpact)
      {
        m_paramsSupport.SetGoodParameter(ParamNames.IN_DISTANCE_IMPACT);
      }

      // postprocess outputs

      if (!bAreError)
      {
        // Only on update passes with no errors so far, and only while the facilities output has
        // not yet been validated, a default path is built from the candidate layer under the name
        // "ChosenFacilities".
        if (updateValues)
        {
          // should be after checkout of output facilities because
          // create default output GDB name from its path by dependencies
          if (!m_paramsSupport.Name2Parameter(ParamNames.OUT_FACILITIES).HasBeenValidated)
          {
            // get path from input featureclass
            m_paramsSupport.GenerateDefaultOutputPath(ParamNames.IN_CANDIDATE_STORES_LAYER, ParamNames.OUT_FACILITIES, "", "ChosenFacilities");
            // After the default path is generated, PopulateOutputDataElement is called for the
            // facilities output with a null first argument.
            m_paramsSupport.PopulateOutputDataElement(null, ParamNames.OUT_FACILITIES);
          }
        }
      }

      // The collected parameter messages are returned; they include whatever errors the tests
      // above reported.
      return m_paramsSupport.ParamMessages;
    }
  }
}
