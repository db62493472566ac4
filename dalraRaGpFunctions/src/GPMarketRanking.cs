/*
 * Ranks the features of a point or polygon layer by a primary numeric field, optionally with a
 * percentage field, up to AddNum further fields and a sum of ranks. It writes the ranked list to a
 * new feature class, to a report, or to both. ParameterInfo builds the parameters, and Validate
 * refreshes field domains when the input class changes, enforces the field limit and enables
 * dependent options. InitFunction loads settings into a FeaturesValuesInfoStorage and fills
 * m_selectedValues unless SelectedValuesXMLSerialized set it beforehand. ExecuteFunction writes
 * those entries in order, and CleanUp resets the run state in its finally block.
 */
using System;
using System.Collections;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using dalraRa.Common;
using dalraRa.ReportingRuntime;
using dalraRa.BACommon.Utilities.ProgressHelper;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using BACommonInterfacesLib; // For IDSTasks
using BAInterfaces; // For IReportTemplateMetadata

namespace dalraRa.GpFunctions
{
[Guid("A072D7EF-3C6B-4848-AE10-1CA57C423B02")]
[ProgId("dalraRa.Reports.GPMarketRanking")]
public class GPMarketRanking : BaseReportsGPFunction
{
  /// <summary>
  /// Both strings are resolved from resources once, when the class is first used, and the
  /// constructor copies them into the base descriptor fields.
  /// </summary>
  protected static string DISPLAY_NAME      = RMW.GetStr("IDS_MARKET_RANKING_GP_CAPTION", typeof(GPMarketRanking));
  protected static string DESCRIPTION       = RMW.GetStr("IDS_GENERATES_MARKET_RANKING", typeof(GPMarketRanking));

  protected const string  CATEGORY          = "Reports";
  protected const string  FUNCTION_NAME     = "MarketRankingReport";
  protected const string  METADATA_FILE     = "MarketRankingReport_ba.xml";

  //Parameters
  public const string IS_OUT_FC         = "CreateFeatureClass";
  /// <summary>
  /// IS_OUT_FC and IS_OUT_TO_REPORT name the two output switches; Validate requires at least one of
  /// them to be true and uses them to enable the report and feature-class parameters that depend on
  /// them.
  /// </summary>
  public const string IS_OUT_TO_REPORT  = "CreateReport";

  public const string IS_USE_ALL_FEAT   = "UseAllFeaturesForRanking";

  public const string REPORT_DIR        = "ReportDir";
  public const string REPORT_TITLE      = "ReportTitle";
  
  /// <summary>
  /// Passed to ReportFrameworkUtilities to compute the default report directory shown in ReportDir,
  /// which is also the fallback when Validate checks that directory.
  /// </summary>
  public const string REPORT_FOLDER_NAME = "MarketRanking";
  public const string REPORT_FILE_NAME   = "Report.rpt";

  /// <summary>
  /// Names the sum-of-ranks column in the output feature class and is the key for that column in
  /// the report's rankFieldsMap; its value always comes from the last element of an entry's Values
  /// array.
  /// </summary>
  private const string AVER_RANK_FIELD = "AVER_R";

  /// <summary>
  /// Caps the checked additional fields. Validate warns when the tenth row is checked and unchecks
  /// every later checked row, and InitFunction keeps the checked flag only on the first AddNum rows
  /// of the table.
  /// </summary>
  public const int AddNum = 10;

  //End Parameters
  protected readonly string ERR_EMPTY_PARAM;

  /// <summary>
  /// Per-run field names and report settings, filled by InitFunction and ExecuteFunction; CleanUp
  /// resets several of them to empty, so they hold meaningful values only between InitFunction and
  /// the end of ExecuteFunction.
  /// </summary>
  private string m_rankFld             = "";
  private string m_prcFld              = "";
  private string m_outPrcFld           = "";
  private string m_outRankNuberFld     = "";
  private string m_outRepTitle         = "";
  private string m_outRepDir           = "";
  private string m_outRankField        = "";
  private string m_outNameFld          = "";
  private string m_outName2Fld         = "";
  private string m_outName3Fld         = "";
  private string m_nameFld             = "";
  /// <summary>
  /// Remember which feature class the field domains were last built for; int.MinValue and null mean
  /// none, and since GetFeatureClassKey never returns null, the next Validate with a usable layer
  /// rebuilds the domains.
  /// </summary>
  private int    m_currentFeatureClassID = int.MinValue;
  private string m_currentFeatureClassKey = null;

  /// <summary>
  /// Read in InitFunction; m_useOutFC and m_useOutReport decide which of ExecuteFunction's two
  /// progress steps do work, and m_useSummOfRank decides whether the last element of each value
  /// array is written.
  /// </summary>
  private bool   m_useOutFC;
  private bool   m_useRankPer;
  private bool   m_useOutReport;
  private bool   m_useSummOfRank;
  private string m_defaultReportDir;

  /// <summary>
  /// Set in Validate when domains are rebuilt and again in InitFunction from the storage;
  /// GetOutputFields returns null while it is unset.
  /// </summary>
  private FeatureLayerWrap        m_inRankFL;
  private IFeatureClass           m_outFC;
  private FeaturesValuesInfoStorage m_valuesStor;

  /// <summary>
  /// Entries to write, in output order. When set before InitFunction runs, InitFunction keeps it
  /// and reads neither the quantity, the selection flags nor the OID file.
  /// </summary>
  private FeatureValuesInfo[]     m_selectedValues;

  /// <summary>
  /// Only fills the base descriptors; parameters are created in ParameterInfo and no run state
  /// exists until InitFunction.
  /// </summary>
  public GPMarketRanking()
  {
    m_name          = "MarketRankingReport";
    m_displayName   = DISPLAY_NAME;
    m_category      = CATEGORY;
    m_description   = DESCRIPTION;
    m_funcFactory   = FunctionFactory.FunctionFactoryClass.Instance;
    m_metadataFile  = METADATA_FILE;
    m_helpContext   = 15040004;

    m_attachStoreAttributes = false;
  }

  #region IGPFunction Members
  /// <summary>
  /// Rebuilds the whole list on every get: the support object is cleared, the sixteen tool
  /// parameters are added in a fixed order, parameters returned by the base property are appended
  /// and RearrangeParameters regroups them. The rest of the class finds parameters by name, not by
  /// position. An exception is shown in a dialog and whatever was added so far is returned.
  /// </summary>
  public override IArray ParameterInfo
  {
        get
        {
            try
            {
                IArray array = base.ParameterInfo;
                // Overrided in such a way because need to fill the domain / default for several paramenters 

                m_paramsSupport.Clear();

                // 0. "MarketRankingReport_InputFeatureLayer" COS -- Input Feature Layer To Be Ranked
                m_paramsSupport.AddParameter(
                    m_paramsSupport.CreateInputFLParam(
                      "InputFeatureLayer",
                      RMW.GetStr("IDS_MARKET_RANKING2", this)));
                
                // 1. "UseSelectedFeaturesOnly" COS - Use Selected Features Only
                IGPParameterEdit pUseSelectedFeaturesOnly =
                  m_paramsSupport.CreateInputBoolParam("UseSelectedFeaturesOnly",
                    RMW.GetStr("IDS_USE_SELECTED_FEATURES", this), false);
                pUseSelectedFeaturesOnly.AddDependency("InputFeatureLayer");
                m_paramsSupport.AddParameter(pUseSelectedFeaturesOnly);
               
                // 2. "NameField" - The name field to be copied to the output
                m_paramsSupport.AddParameter(
                    m_paramsSupport.CreateInputStringParam(
                      "NameField",
                      RMW.GetStr("IDS_NAME", this), ""));
                
                // 3. "MarketRankingReport_IDField" COS - "ID Field" The primary field for ranking 
                m_paramsSupport.AddParameter(
                    m_paramsSupport.CreateInputStringParam(
                      "IDField",
                      RMW.GetStr("IDS_PRIMARY_FIELD_TO", this), ""));
                
                // 4. "MarketRankingReport_UsePercentages" COS - "Rank Percentages" the check option
                IGPParameterEdit pUsePercentages = 
                  m_paramsSupport.CreateInputBoolParam("UsePercentages",
                   RMW.GetStr("IDS_RANK_PERCENTAGES", this), false);
                pUsePercentages.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(pUsePercentages);

                // 5. "PercentageFieldName" - "Field to compute percentage from"
                IGPParameterEdit pPercentageFieldName =
                  m_paramsSupport.CreateInputStringParam("PercentageFieldName",
                  RMW.GetStr("IDS_FIELD_TO_PERCENTAGE", this), "");
                pPercentageFieldName.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(pPercentageFieldName);

              
                // 6. "MarketRankingReport_UseAdditionalFields" VT -- "Rank After Primary Field"
                IGPValueTableType valueTableType = new GPValueTableTypeClass();
                // Each row has three columns: field name (0), alias (1) and an "add" flag (2).
                // Validate and InitFunction read them by column index, so the order of the
                // AddDataType calls matters; the same types go to the table type and to the empty
                // default value so both agree.
                IGPParameterEdit pRankAfterPrimaryField =
                  m_paramsSupport.CreateInputParam("UseAdditionalFields",
                    RMW.GetStr("IDS_RANKING_ADDITIONAL", this), (IGPDataType)valueTableType, "");
                    
                //Add a field name and alias column to the value table
                IGPValueTable valueTable = new GPValueTableClass();

                IGPDataType dataType1 = new GPStringTypeClass();
                valueTableType.AddDataType(dataType1, RMW.GetStr("IDS_NAME2", this), 100, null);
                valueTable.AddDataType(dataType1);

                IGPDataType dataType2 = new GPStringTypeClass();
                valueTableType.AddDataType(dataType2, RMW.GetStr("IDS_ALIAS", this), 100, null);
                valueTable.AddDataType(dataType2);

                //Add a boolean column to the value table
                IGPDataType dataType3 = new GPBooleanTypeClass();
                valueTableType.AddDataType(dataType3, RMW.GetStr("IDS_ADD_TO", this), 80, null);
                valueTable.AddDataType(dataType3);

                // No domain yet; Validate installs a composite domain whose first member is a
                // coded-value list of the layer's numeric fields once an input layer is known.
                pRankAfterPrimaryField.Domain = null;
                pRankAfterPrimaryField.Value = (IGPValue)valueTable;
                pRankAfterPrimaryField.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(pRankAfterPrimaryField);


                // 7. "MarketRankingReport_UseAllInputFeatures" COS -- "Use all input features for ranking"
                IGPParameterEdit pUseAllInputFeatures =
                  m_paramsSupport.CreateInputBoolParam("UseAllInputFeatures",
                     RMW.GetStr("IDS_USE_ALL_FEATURES_FOR", this), false);
                pUseAllInputFeatures.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(pUseAllInputFeatures);

                // 8. "MarketRankingReport_NumberOfOutputFeatures" Long --  "Number of records for ranking"
                IGPParameterEdit pNumberOfOutputFeatures =
                  m_paramsSupport.CreateInputParam("NumberOfOutputFeatures",
                     RMW.GetStr("IDS_NUMBER_OF_FEATURES_FOR", this), new GPLongTypeClass(), "1000");
                pNumberOfOutputFeatures.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(pNumberOfOutputFeatures);

                // 9. "UseSummOfRank" COS -- "Include Sum of Ranks in Ranking"
                m_paramsSupport.AddParameter(
                  m_paramsSupport.CreateInputBoolParam(
                     "UseSummOfRank",
                     RMW.GetStr("IDS_INCLUDE_SUM_OF_RANKS", this),
                     false));

                // 10. "MarketRankingReport_IDsOfFeaturesForRanking" Output DEFile -- "Features to rank"
                IGPParameterEdit pIDsOfFeaturesForRanking =
                  m_paramsSupport.CreateOutputParam("IDsOfFeaturesForRanking",
                     RMW.GetStr("IDS_FEATURES_TO", this),
                     new DEFileTypeClass(), "");
                pIDsOfFeaturesForRanking.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(pIDsOfFeaturesForRanking);

                // 11. "MarketRankingReport_IsOutToReport" COS -- "CreateReport" 
                IGPParameterEdit pIsOutToReport =
                  m_paramsSupport.CreateInputBoolParam(IS_OUT_TO_REPORT,
                   RMW.GetStr("IDS_CREATE3", this),
                   true);
                pIsOutToReport.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(pIsOutToReport);

                // 12. "MarketRankingReport_ReportTitle" String -- "Report title"
                IGPParameterEdit pReportTitle =
                  m_paramsSupport.CreateInputParam(REPORT_TITLE,
                    RMW.GetStr("IDS_REPORT3", this), new GPStringTypeClass(), RMW.GetStr("IDS_MARKET_RANKING", this));
                pReportTitle.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(pReportTitle, new string[] { IS_OUT_TO_REPORT });

                // 13. "MarketRankingReport_ReportDir" DEDataset  
                m_defaultReportDir = ReportFrameworkUtilities.GetDefaultReportPathWithReportName(REPORT_FOLDER_NAME);
                IGPParameterEdit pReportDir =
                  m_paramsSupport.CreateOutputParam(REPORT_DIR,
                    RMW.GetStr("IDS_REPORT_OUTPUT", this), new DEFolderTypeClass(), m_defaultReportDir);
                pReportDir.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(pReportDir, new string[] { IS_OUT_TO_REPORT });
             
                // 14. "MarketRankingReport_IsOutFC" COS -- "Create Output Feature"
                IGPParameterEdit pIsOutFC =
                  m_paramsSupport.CreateInputBoolParam(IS_OUT_FC,
                    RMW.GetStr("IDS_CREATE_OUTPUT_FEATURE", this),
                    false);
                pIsOutFC.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(pIsOutFC);

                // 15.  OPC" "WorkspacePath" - "Output Feature"
                IGPParameterEdit pOutputFeatureCalss =
                  m_paramsSupport.CreateOutputFCParam(
                        "OutputFeatureClass",
                        RMW.GetStr("IDS_OUTPUT_FEATURE", this));
                pOutputFeatureCalss.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(pOutputFeatureCalss, 
                                  new string[] { "InputFeatureLayer", IS_OUT_FC });


                // Base parameters, when present, follow the tool's own sixteen, and
                // RearrangeParameters then moves grouped parameters into place.
                if (array != null)
                {
                  m_paramsSupport.AddRangeParameters(array);
                }

                // Move all group parameters to the right parts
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
    /// Runs on each validation pass. When values may change it decodes the input layer and, if its
    /// feature class differs from the cached one, refills the field domains. It then checks input
    /// and output elements, sets defaults, limits checked additional fields and enables dependent
    /// parameters. Errors are shown in a dialog and the messages gathered so far are returned.
    /// </summary>
    public override IGPMessages Validate(IArray paramvalues, bool isChangingValuesAllowed, IGPEnvironmentManager envMgr)
    {
        try
        {
            base.Validate(paramvalues, isChangingValuesAllowed, envMgr);

            bool bOutParamError = false;

            // Set the class ID of the Input Feature Layer for domains when 
            // the layer is chenged
            if (isChangingValuesAllowed)
            {
                // The input value is decoded first as a layer and, failing that, as a feature
                // class with a query filter; both decodes swallow exceptions, so an unreadable
                // value simply leaves featureLayer null.
                int indexOfInputParam = m_paramsSupport.Name2Index("InputFeatureLayer");
                IGPValue gpValue = ((IGPParameter)paramvalues.get_Element(indexOfInputParam)).Value;
                IFeatureLayer featureLayer = null;

                if (!gpValue.IsEmpty())
                {
                    try
                    {
                        featureLayer = m_ipGPUtilities.DecodeLayer(gpValue) as IFeatureLayer;
                    }
                    catch
                    {
                    }

                }

                // Get Feature Layer from Feature CLass data element
                if (featureLayer == null)
                {
                    IFeatureClass featureClass = null;
                    IQueryFilter queryFilter = null;

                    if (!gpValue.IsEmpty())
                    {
                        try
                        {
                            m_ipGPUtilities.DecodeFeatureLayer(gpValue, out featureClass, out queryFilter);
                        }
                        catch
                        {
                        }
                    }

                    // A bare feature class is wrapped in a new FeatureLayer named after its alias
                    // so the domain helpers, which take a FeatureLayerWrap, can read its fields.
                    if (featureClass != null)
                    {
                        FeatureLayer fl = new FeatureLayerClass();
                        ((IFeatureLayer)(fl)).Name = featureClass.AliasName;
                        ((IFeatureLayer)(fl)).FeatureClass = featureClass;
  
                        featureLayer = fl;
                    }
                }

                // Clearing the cache when there is no usable layer forces a refill as soon as a
                // valid layer is chosen again, even if it is the same class as before.
                if (featureLayer == null || featureLayer.FeatureClass == null)
                {
                  m_currentFeatureClassID = int.MinValue;
                  m_currentFeatureClassKey = null;
                }

                // Domains are rebuilt only when the feature class ID or its dataset path changes, so repeated
                // validations of the same layer keep the user's choices and skip refilling.
                if (featureLayer != null && featureLayer.FeatureClass != null && 
                    (featureLayer.FeatureClass.FeatureClassID != m_currentFeatureClassID ||
                     GetFeatureClassKey(featureLayer.FeatureClass) != m_currentFeatureClassKey))
                {
                    // m_inRankFL is replaced here, so the additional-field loop later in Validate
                    // checks names against the same layer whose fields fill the domains.
                    m_inRankFL = new FeatureLayerWrap(featureLayer);

                    // Change the domains for several parameters
                    // 2. "NameField" - The name field to be copied to the output
                    m_paramsSupport.SetDomainOfStringParamForField(
                        "NameField",
                        m_inRankFL,
                        null);


                    // 3. "MarketRankingReport_IDField" COS - "ID Field" The primary field for ranking 
                    esriFieldType[] pRankingFieldTypes = new esriFieldType[]
                                                        {
                                                          esriFieldType.esriFieldTypeSmallInteger,
                                                          esriFieldType.esriFieldTypeInteger,
                                                          esriFieldType.esriFieldTypeDouble, 
                                                          esriFieldType.esriFieldTypeSingle
                                                        };

                    // The primary field offers only the four numeric types; the percentage and
                    // additional fields below use the same four, while the name field above passes
                    // null instead of a type list.
                    m_paramsSupport.SetDomainOfStringParamForField(
                      "IDField",
                      m_inRankFL,
                      pRankingFieldTypes);

                    // 5. "PercentageFieldName" - "Field to compute percentage from"
                    esriFieldType[] pPercentageFieldTypes = new esriFieldType[] 
                                                            {
                                                               esriFieldType.esriFieldTypeDouble, 
                                                               esriFieldType.esriFieldTypeSingle,                                                    
                                                               esriFieldType.esriFieldTypeSmallInteger,
                                                               esriFieldType.esriFieldTypeInteger
                                                            };

                    m_paramsSupport.SetDomainOfStringParamForField(
                      "PercentageFieldName",
                      m_inRankFL,
                      pPercentageFieldTypes);

                    // 6. "MarketRankingReport_UseAdditionalFields" VT -- "Rank After Primary Field"
                    esriFieldType[] pRankAfterFieldTypes = new esriFieldType[]
                    {
                      esriFieldType.esriFieldTypeDouble, 
                      esriFieldType.esriFieldTypeSingle,                                                    
                      esriFieldType.esriFieldTypeSmallInteger,
                      esriFieldType.esriFieldTypeInteger
                    };

                    // An existing composite domain is reused with its first coded-value member
                    // emptied and refilled; otherwise a new composite with a new coded-value
                    // member is made. In both cases the parameter's Domain is assigned again at
                    // the end.
                    IGPParameter pRankAfterPrimaryFieldParam = m_paramsSupport.Name2Parameter("UseAdditionalFields");
                    if (pRankAfterPrimaryFieldParam != null)
                    {
                      IGPCompositeDomain pRankAfterFieldCompDom = pRankAfterPrimaryFieldParam.Domain as IGPCompositeDomain;

                      IGPCodedValueDomain pCodeDomainOfFieldField = null;

                      if (pRankAfterFieldCompDom != null)
                      {
                        pCodeDomainOfFieldField = pRankAfterFieldCompDom.get_Domain(0) as IGPCodedValueDomain;
                      }
                      else
                      {
                        pRankAfterFieldCompDom = new GPCompositeDomainClass() as IGPCompositeDomain;
                      }

                      if (pCodeDomainOfFieldField != null)
                      {
                        // Clear Coded Value domain
                        pCodeDomainOfFieldField.Empty();
                      }
                      else
                      {
                        pCodeDomainOfFieldField = new GPCodedValueDomainClass();
                        pRankAfterFieldCompDom.AddDomain((IGPDomain)pCodeDomainOfFieldField);
                      }

                      // Fill the domain with available fields
                      GPFunctionUtilities.FillCodedValueDomainByFieldNames(pCodeDomainOfFieldField, m_inRankFL, pRankAfterFieldTypes);
                      ((IGPParameterEdit)pRankAfterPrimaryFieldParam).Domain = (IGPDomain)pRankAfterFieldCompDom;
                    }

                    // The cache is updated only after every domain is filled; if a fill throws,
                    // the outer catch leaves the old ID and key, so the next validation tries
                    // again.
                    m_currentFeatureClassID = featureLayer.FeatureClass.FeatureClassID;
                    m_currentFeatureClassKey = GetFeatureClassKey(featureLayer.FeatureClass);
                }
            }
        
            // Declare valid input and output types
            //
            m_ValidInputDataElementTypes = new string[1] { GPFunctionUtilities.DE_FEATURE_LAYER };
            m_ValidInputProgIds = new string[1] { GPFunctionUtilities.PROG_ID_FEATURECLASS };
            // Annotation feature classes are rejected and only point and polygon geometries
            // accepted; ValidInputParameterType is passed to TestInputDataElementParameter below.
            m_ExcludedInputFeatureTypes = new esriFeatureType[1] { esriFeatureType.esriFTAnnotation };
            ValidInputParameterType = new esriGeometryType[]
            {
              esriGeometryType.esriGeometryPoint,
              esriGeometryType.esriGeometryPolygon
            };

            m_ValidOutputDataElementTypes = new string[1] { GPFunctionUtilities.DE_FEATURE_CLASS };
            m_ValidOutputProgIds = new string[1] { GPFunctionUtilities.PROG_ID_FEATURECLASS };
            m_CheckDistributedDataset = false;

            // Check the input parameters
            m_paramsSupport.TestInputDataElementParameter(
              ValidInputParameterType, "InputFeatureLayer", ref bOutParamError, m_checkDerived);

            m_paramsSupport.TestUseSelectedOnlyParameter("UseSelectedFeaturesOnly", 
              isChangingValuesAllowed, ref bOutParamError);

            // This functionality set default output only if the input parameter is OK
            if (!bOutParamError && isChangingValuesAllowed && !m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
            {
              // A default output path is generated only when the input passed its checks and
              // OutputFeatureClass reports HasBeenValidated as false, so it is not regenerated on
              // every pass.
              m_paramsSupport.GenerateDefaultOutputPath("InputFeatureLayer", "OutputFeatureClass", "");
              m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
            }

            // Check bool parameter according to the "Rank Percentages" 
            {
              // The percentage field is enabled only when UsePercentages is checked; InitFunction
              // likewise reads it only then.
              var useRankPer = m_paramsSupport.GetBoolValue("UsePercentages");
              ((IGPParameterEdit)m_paramsSupport.Name2Parameter("PercentageFieldName")).Enabled = useRankPer;
            }

            // Count how add items should be added
            int numOfAddChecked = 0;

            // Check unloaded values and set default Boolean values
            IGPValueTable pValueTable =
              (IGPValueTable)m_paramsSupport.UnpackGPValue("UseAdditionalFields");

            try
            {
              // Aliases are refreshed and checked rows counted only when values may change and a
              // layer is known; otherwise numOfAddChecked stays 0, which disables UseSummOfRank
              // further down.
              if (isChangingValuesAllowed && m_inRankFL != null)
              {
                bool useWarning = false; 

                for (int i = 0; i < pValueTable.RecordCount; i++)
                {
                  string name = pValueTable.GetValue(i, 0).GetAsText();
                  int fIndex = m_inRankFL.FindField(name);

                  // Rows naming fields absent from the layer are skipped: their alias and flag
                  // stay as entered and they are not counted. An empty flag defaults to "true", so
                  // a newly added field starts checked.
                  if (fIndex >= 0)
                  {
                    IField field = m_inRankFL.GetField(fIndex, true);
                    pValueTable.GetValue(i, 1).SetAsText(field.AliasName);

                    // Decide whether subsequent fields should be unchecked
                    if (pValueTable.GetValue(i, 2).IsEmpty())
                    {
                      pValueTable.GetValue(i, 2).SetAsText("true");
                    }

                    if (pValueTable.GetValue(i, 2).GetAsText() == "true")
                    {
                      numOfAddChecked++;

                      // With AddNum of 10, the tenth checked row raises warning 80180 on the
                      // table, the eleventh sets useWarning, and from then on every row still
                      // marked "true" becomes "false", so at most ten rows naming layer fields
                      // stay checked. Exceptions from the value table are swallowed by the catch
                      // below.
                      if (numOfAddChecked == AddNum)
                      {
                        m_paramsSupport.SetWarningParameter("UseAdditionalFields", 80180);
                      }

                      if (numOfAddChecked == AddNum + 1)
                      {
                        useWarning = true;
                      }

                      if (useWarning)
                      {
                        pValueTable.GetValue(i, 2).SetAsText("false");
                      }
                    }

                  }
                }
              } // if (changing)
            }
            catch
            {
            }

          // Check where params are properly initialized to its defaults
          // This is because the last validation units use them for decision making
          if (
            m_paramsSupport.GetGPValueAsText("NumberOfOutputFeatures") == "" ||
            m_paramsSupport.GetLongValue("NumberOfOutputFeatures") < 0
          )
          {
            // An empty or negative record count is reset to 1000, the same default ParameterInfo
            // gives.
            m_paramsSupport.SetLongValue("NumberOfOutputFeatures", 1000);
          }

          // Enable/disable the "Use Sum of Ranks in Rankings" option
          // this flag is enabled only if at least one additional field is checked
          var enableSummOfRank = (numOfAddChecked > 0);
          ((IGPParameterEdit)m_paramsSupport.Name2Parameter("UseSummOfRank")).Enabled = enableSummOfRank;

          // Check the feature file

          string sFeatureFile = "";

          try
          {
            sFeatureFile = m_paramsSupport.GetStringValue("IDsOfFeaturesForRanking");
          }
          catch
          {
          }
          
          // A given feature file must exist; an empty value, including one whose read failed
          // above, passes. InitFunction reads this file as a list of object IDs.
          if (sFeatureFile != "" && !File.Exists(sFeatureFile))
          {
            m_paramsSupport.SetBadParameter("IDsOfFeaturesForRanking", 80026);
          }
          else
          {
            m_paramsSupport.SetGoodParameter("IDsOfFeaturesForRanking");
          }

          // Enable/disable the dependent parameters for report generation
          bool isOutToRep = m_paramsSupport.GetBoolValue(IS_OUT_TO_REPORT);
          ((IGPParameterEdit)m_paramsSupport.Name2Parameter(REPORT_TITLE)).Enabled = isOutToRep;
          ((IGPParameterEdit)m_paramsSupport.Name2Parameter(REPORT_DIR)).Enabled = isOutToRep;

          if (isOutToRep)
          {
            bOutParamError |= m_paramsSupport.TestStringParam(REPORT_TITLE, RMW.GetStr("IDS_MARKET_RANKING", this));
            bOutParamError |= m_paramsSupport.TestDirectoryParam(REPORT_DIR, m_defaultReportDir, true);
          }              

          // Enable/disable the dependent parameters for feature class generation
          bool isOutToFC = m_paramsSupport.GetBoolValue(IS_OUT_FC);
          ((IGPParameterEdit)m_paramsSupport.Name2Parameter("OutputFeatureClass")).Enabled = isOutToFC;

          if (isOutToFC)
          {
            // Fills m_wsType, m_workspacePath, m_FCName and m_layerPath from the output value:
            // GetOutputFields opens the workspace from the first two and looks up m_FCName, and
            // ExecuteFunction saves the layer file to m_layerPath. The messages object is local,
            // so its messages are not part of the ones returned here.
            IGPValue gpValue = m_paramsSupport.UnpackGPValue("OutputFeatureClass");

            IGPMessages gpMessage = new GPMessagesClass();

            GPFunctionUtilities.ValidateOutputFeatureClass(gpValue, gpMessage,
                  ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
          }

          // If no outputs
          if (!isOutToFC && !isOutToRep)
          {
            // With both outputs off the run would write nothing, so the error is placed on
            // OutputFeatureClass.
            m_paramsSupport.SetBadParameter("OutputFeatureClass", 80165);
          }

        }
        catch (Exception ex)
        {
            MsgUtilities.ShowErrorDlg(ex);
        }

        return m_paramsSupport.ParamMessages;
    }

    /// <summary>
    /// Loads every parameter into fields and a new FeaturesValuesInfoStorage before execution. The
    /// primary, additional, name and percentage fields are assigned to the storage before
    /// Deserialize or ReadValues is called on it. It ends with the base InitFunction, which
    /// prepares output generation.
    /// </summary>
    protected override bool InitFunction(IGPMessages messages)
    {
      ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_INITIALIZING", this));
      
      m_valuesStor = new FeaturesValuesInfoStorage();
      
      m_valuesStor.RankFL = new FeatureLayerWrap(m_paramsSupport.DecodeFeatureLayer("InputFeatureLayer"));
      // m_inRankFL and the storage share one wrapper, so field indexes found through either apply
      // to both.
      m_inRankFL = m_valuesStor.RankFL;
      
      m_rankFld    = m_paramsSupport.GetStringValue("IDField");
      m_nameFld    = m_paramsSupport.GetStringValue("NameField");
      
      m_useRankPer = m_paramsSupport.GetBoolValue("UsePercentages");
      if (m_useRankPer)
      {
        m_prcFld  = m_paramsSupport.GetStringValue("PercentageFieldName");
      }
      
      m_useOutReport = m_paramsSupport.GetBoolValue(IS_OUT_TO_REPORT);
      if (m_useOutReport)
      {
        m_outRepTitle = m_paramsSupport.GetStringValue(REPORT_TITLE);
        m_outRepDir   = m_paramsSupport.GetGPValueAsText(REPORT_DIR);
      }

      m_useOutFC = m_paramsSupport.GetBoolValue(IS_OUT_FC);

      m_useSummOfRank = m_paramsSupport.GetBoolValue("UseSummOfRank");

      IGPValueTable valTableOfAdditionalFields = (IGPValueTable)m_paramsSupport.UnpackGPValue("UseAdditionalFields");
        
      int primFldInd = m_inRankFL.FindField(m_rankFld);
      // The primary field is stored with its alias and layer index; the alias later labels the
      // PrimaryRank header of the report.
      m_valuesStor.PrimaryField = new FieldInfoBase(m_rankFld, m_inRankFL.GetFieldAlias(primFldInd), primFldInd);

      if (valTableOfAdditionalFields.RecordCount > 0)
      {
        for (int i = 0; i < valTableOfAdditionalFields.RecordCount; i++)
        {
          string name = valTableOfAdditionalFields.GetValue(i, 0).GetAsText();
          int fIndex = m_inRankFL.FindField(name);
          // Every row is added in table order whatever its flag, so each gets an output column and
          // a Values slot. The flag is kept only when the table says "true" and fewer than AddNum
          // rows precede this one; for example, a twelfth row marked "true" is stored unchecked.
          bool bCheckFlag = valTableOfAdditionalFields.GetValue(i, 2).GetAsText() == "true" && m_valuesStor.AdditionalFields.List.Count < AddNum;

          FieldInfoWithCheckedFlag fi = 
             new FieldInfoWithCheckedFlag(name, m_inRankFL.GetFieldAlias(fIndex), fIndex, bCheckFlag);
          m_valuesStor.AdditionalFields.Add(fi);
        }
      }

      m_valuesStor.NameField = m_nameFld;

      if (m_useRankPer)
      {
        m_valuesStor.PrcField = m_prcFld;
      }
      else
      {
        m_valuesStor.PrcField = null;
      }

      // When m_selectedValues was supplied beforehand, the storage receives no quantity, flags or
      // values here.
      if (m_selectedValues == null)
      {
        m_valuesStor.Quantity  = m_paramsSupport.GetLongValue("NumberOfOutputFeatures");           
        m_valuesStor.UseAllFeat = m_paramsSupport.GetBoolValue("UseAllInputFeatures");
        m_valuesStor.UseSelected = m_paramsSupport.GetBoolValue("UseSelectedFeaturesOnly");
        m_valuesStor.UseSum = m_useSummOfRank;

        string featOIDs = "";
        string fileName = m_paramsSupport.GetStringValue("IDsOfFeaturesForRanking");
      
        // The file is flattened into one "|"-joined OID list: tokens are split on '|', ',', ';'
        // and space across all lines, and tokens failing int.Parse, including empty ones between
        // adjacent separators, are dropped. For example, lines "12, 7" and "x;30" give "12|7|30".
        // A literal -1 is dropped too, because -1 marks a failed parse.
        if (fileName != "" && fileName != null)
        {
          using (StreamReader sr = new StreamReader(fileName))
          {
            string line;
            int wordPos = 0;

            while ((line = sr.ReadLine()) != null)
            {
              string[] words = line.Split(new char[] { '|', ',', ';', ' '});

              foreach (string s in words)
              {
                int oid = -1;

                try
                {
                  oid = int.Parse(s);
                }
                catch
                {
                }

                if (oid != -1)
                {
                  if (wordPos == 0)
                  {
                    featOIDs = oid.ToString();
                  }
                  else
                  {
                    featOIDs += "|" + oid.ToString();
                  }
                  wordPos++;
                }
              }
            }

          }

          // Without a file, ReadValues and then Reset are called on the storage instead of
          // Deserialize.
          m_valuesStor.Deserialize(featOIDs);
        }
        else
        {
          m_valuesStor.ReadValues();
          m_valuesStor.Reset();
        }

        // ListSelected is copied into an array, so later changes to the storage list do not alter
        // what ExecuteFunction writes.
        m_selectedValues = new FeatureValuesInfo[m_valuesStor.ListSelected.Count];
        m_valuesStor.ListSelected.CopyTo(m_selectedValues);
      }

      // Initialize to generate output
      return base.InitFunction(messages);
    }

    /// <summary>
    /// Writes m_selectedValues in order to a new feature class and to a report table, each only if
    /// its switch is on, under two progress steps. Each entry's Values array is read by position: 0
    /// primary, 1 percentage, from 2 one slot per additional field in list order, and the last slot
    /// the sum of ranks when used. CleanUp runs in finally whether execution succeeds or throws.
    /// </summary>
    protected override void ExecuteFunction(IGPMessages messages)
    {
      try
      {

        // Fill the Output Names
        if (m_useRankPer)
        {
          m_outPrcFld = "Percentage";
        }

        // Fixes the output names: Name for the name, the primary field keeps its own name, and
        // Rank holds the running number. GetOutputFields names its fields from these members, so
        // they are set before any output class is created; m_outName2Fld stays empty unless the
        // layer is BDS and the dataset gives AddDbField1Name.
        m_outNameFld = "Name";
        m_outName2Fld = "";
        m_outName3Fld = "ST_ABBREV";
        m_outRankField = m_rankFld;
        m_outRankNuberFld = "Rank";

        if (m_inRankFL.IsBDS)
        {
          m_outName2Fld = GetAddFieldFromDataset(m_inRankFL.StandardLayerDatasetID, "AddDbField1Name");
        }

        // Create the progress handler
        ProgressHandler ph = new ProgressHandler(m_trackCancel);

        // Each step weighs 50 when enabled and 1 when skipped, so a skipped step barely moves the
        // bar. The enumerator is advanced once per step below, matching these two actions.
        ph.AddSingleAction(RMW.GetStr("IDS_CREATE_OUTPUT_FEATURE2", this), m_useOutFC ? 50 : 1);    
        ph.AddSingleAction(RMW.GetStr("IDS_CREATE2", this), m_useOutReport ? 50 : 1);

        // End of initialization of progress handler
        ph.FinishInitialize();

        IEnumerator<IAction> iter = ph.Actions.GetEnumerator();

        int inRankInd = m_inRankFL.FindField(m_rankFld);
        int inOIDInd = m_inRankFL.FindField(m_inRankFL.OIDFieldName);

        // Create Output results
        iter.MoveNext();
        iter.Current.Start();

        if (m_useOutFC)
        {
          m_outFC = CreateOutputFeatureClass();
 
          IFeatureCursor fio = m_outFC.Insert(true);

          IFeatureBuffer fb = m_outFC.CreateFeatureBuffer();

          // OrigName2FixedIndex maps a name to its index in the created class; the optional name
          // columns are written only when that index is not -1.
          int outRankInd = m_fieldMap.OrigName2FixedIndex(m_outRankField);
          int outName1Ind = m_fieldMap.OrigName2FixedIndex(m_outNameFld);
          int outName2Ind = m_fieldMap.OrigName2FixedIndex(m_outName2Fld);
          int outName3Ind = m_fieldMap.OrigName2FixedIndex(m_outName3Fld);
          int outPrcInd = -1;
          int outAvRankInd = -1;
          if (m_useRankPer)
          {
            outPrcInd = m_fieldMap.OrigName2FixedIndex(m_outPrcFld);
          }

          if (m_useSummOfRank)
          {
            outAvRankInd = m_fieldMap.OrigName2FixedIndex(AVER_RANK_FIELD);
          }

          int outNumInd = m_fieldMap.OrigName2FixedIndex(m_outRankNuberFld);

          ((iter.Current as ISingleAction)).SetProgress(0.2);

          // Rank fields map
          Hashtable rankFieldsMap = new Hashtable();
          // Every additional field gets an entry, checked or not, because GetOutputFields made a
          // column for each; Hashtable.Add throws if a name repeats.
          foreach (FieldInfoWithCheckedFlag fi in m_valuesStor.AdditionalFields.List)
          {
            rankFieldsMap.Add(fi.Name, m_fieldMap.OrigName2FixedIndex(fi.Name));
          }

          ((iter.Current as ISingleAction)).SetProgress(0.4);

          int _pos = 0, _num = 0;

          IFeatureClass inFC = m_valuesStor.RankFL.FeatureClass_;
          // Only shape and OID are fetched, and the where clause lists every selected OID; for
          // example, OIDs 4, 9 and 2 with an OID field named OBJECTID give "OBJECTID in (4,9,2)".
          // The search may return rows in any order, so shapes are cached by OID and read back in
          // ranking order.
          IQueryFilter queryFilter = new QueryFilterClass();
          queryFilter.SubFields = inFC.ShapeFieldName;
          queryFilter.AddField(inFC.OIDFieldName);

          int ct = 0;
          string whereClause = "";

          foreach (FeatureValuesInfo rVals in m_selectedValues)
          {
            if (ct++ == 0)
            {
              whereClause = inFC.OIDFieldName + " in (" + rVals.OID.ToString();
            }
            else
            {
              whereClause += "," + rVals.OID.ToString();   
            }
          }

          whereClause += ")";
          queryFilter.WhereClause = whereClause;

          IFeature inFeature = null;
          IFeatureCursor fic = inFC.Search(queryFilter, true);

          ((iter.Current as ISingleAction)).SetProgress(0.6);

          Hashtable geomCache = new Hashtable();
          // The search cursor recycles, so ShapeCopy is taken for each feature instead of keeping
          // a geometry the next fetch may reuse.
          while ((inFeature = fic.NextFeature()) != null)
          {
            geomCache.Add(inFeature.OID, inFeature.ShapeCopy);
          }

          foreach (FeatureValuesInfo rVals in m_selectedValues)
          {
            fb.Shape = (IGeometry)geomCache[rVals.OID];
            fb.set_Value(outName1Ind, rVals.Name);
            if (outName2Ind != -1)
            {
              fb.set_Value(outName2Ind, rVals.Name2);
            }
            if (outName3Ind != -1)
            {
              fb.set_Value(outName3Ind, rVals.Name3);
            }
            // Values are copied by position: index 0 to the primary field, 1 to percentage, i+2 to
            // the i-th additional field, and the running number starts at 1.
            fb.set_Value(outRankInd, rVals.Values[0]);


            if (m_useRankPer)
            {
              fb.set_Value(outPrcInd, rVals.Values[1]);
            }

            for (int i = 0; i < m_valuesStor.AdditionalFields.List.Count; i++)
            {
              FieldInfoWithCheckedFlag fi = (FieldInfoWithCheckedFlag)m_valuesStor.AdditionalFields.List[i];
              fb.set_Value((int)rankFieldsMap[fi.Name], rVals.Values[i + 2]);
            }

            if (m_useSummOfRank)
            {
              fb.set_Value(outAvRankInd, rVals.Values[rVals.Values.Length - 1]);
            }

            fb.set_Value(outNumInd, ++_num);
            fio.InsertFeature(fb);

            // An intermediate flush happens when the running number equals 100; the Flush after
            // the loop writes whatever remains buffered.
            _pos = _num;
            if (_pos == 100)
            {
              fio.Flush();
              _pos = 0;
            }
          }
          
          // Flush all the records froum the buffer
          fio.Flush();

          // Create feature layer
          IFeatureLayer fLay = new FeatureLayerClass();
          fLay.FeatureClass = m_outFC;
          
          ((iter.Current as ISingleAction)).SetProgress(0.8);
          ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_SAVE_LAYER", this));

          IGeoFeatureLayer gefLay = (IGeoFeatureLayer)fLay;
      
          // If not Point, use custom symbology - a hollow ring
          if (fLay.FeatureClass.ShapeType != esriGeometryType.esriGeometryPoint)
          {
            RendererUtilities.CreateSymbolDrivenRing(gefLay, false);
          }
          // Save GI renderer before saving the layer
          m_renderer = gefLay.Renderer;
      
          // The layer is named after the folder holding m_layerPath, so a path ending in
          // "Out\Layer.lyr" yields "Out"; a failed save throws BAGPException 80007.
          fLay.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));
      
          if (!DBUtilities.SaveLayerFile(fLay, m_layerPath))
          {
            throw new BAGPException(80007);
          }

          // The insert cursor is released once its final flush is done.
          if (System.Runtime.InteropServices.Marshal.IsComObject(fio)) System.Runtime.InteropServices.Marshal.ReleaseComObject(fio);
        }

        // The first step is finished and the second started even when an output is off, so both
        // progress actions always complete.
        iter.Current.Finish();
        iter.MoveNext();
        iter.Current.Start();

        if (m_useOutReport)
        {
          // 
          // Generate Report
          // The output report template is in the installation folder
          // The metadata file is in the report parent folder
          // 

          string templatesPath = Utilities.GetReportTemplatesFolderPath();
          if (String.IsNullOrEmpty(templatesPath))
          {
            throw new BAGPUserInfoException(80162);
          }

          // The "Market Ranking" template folder supplies the metadata; CreateReportFolder sets up
          // the report in m_outRepDir with the title and returns the metadata used by CreateReport
          // at the end, and the items it lists become outputs.
          string marketRankTemplatePath = Path.Combine(templatesPath, @"Market Ranking");
          ReportTemplateMetadata templateMeta = ReportTemplateMetadata.Deserialize(marketRankTemplatePath);

          List<object> outputItems;
          IReportMetadata mdFile = ReportFrameworkUtilities.CreateReportFolder(templateMeta, m_outRepDir, "report.rpt", m_outRepTitle, out outputItems);
          m_outputItems.AddRange(outputItems);

          // The template must hold a table with prog name market_ranking; every column index below
          // is found through its fields by prog name.
          ReportTemplateMetadata.ReportTableInfo table = templateMeta.GetDataTableByProgName("market_ranking");
          if (table == null)
          {
            throw new BAException("Report template for Market Ranking is invalid: mising table market_ranking");
          }

          ITable outTab = table.ITable;

          ((iter.Current as ISingleAction)).SetProgress(0.25);

          // Get the column indexes
          int nameColX = outTab.FindField(table.GetFieldByProgName("NAMEFLD").Name);
          int name2ColX = outTab.FindField(table.GetFieldByProgName("NAME2").Name);
          int name3ColX = outTab.FindField(table.GetFieldByProgName("NAME3").Name);
          int rankColX = outTab.FindField(table.GetFieldByProgName("RANKFLD").Name);
          int extraCols = outTab.FindField(table.GetFieldByProgName("ENDCOL").Name);

          Hashtable rankFieldsMap = new Hashtable();
          int currRankCol = 0;

          // Rank columns are numbered MRANK0, MRANK1 and so on: percentage first when used, then
          // each checked field, then the sum. For example, percentages on, fields A checked, B
          // unchecked, C checked and sum on give MRANK0 percentage, MRANK1 A, MRANK2 C and MRANK3
          // sum. currRankCol, 0 or 1, is the offset FillHeaderValues uses.
          if (m_useRankPer)
          {
            rankFieldsMap.Add(m_outPrcFld, table.GetFieldByProgName("MRANK0").FieldIndex);
            currRankCol++;
          }

          ((iter.Current as ISingleAction)).SetProgress(0.5);

          int nextRankCol = currRankCol;

          foreach (FieldInfoWithCheckedFlag fi in m_valuesStor.AdditionalFields.List) 
          {
            if (fi.Checked)
            {
              rankFieldsMap.Add(fi.Name, table.GetFieldByProgName("MRANK" + (nextRankCol)).FieldIndex);
              nextRankCol++;
            }
          }

          if (m_useSummOfRank)
          {
            rankFieldsMap.Add(AVER_RANK_FIELD, outTab.FindField(table.GetFieldByProgName("MRANK" + (nextRankCol)).Name));
            nextRankCol++;
          }

          rankFieldsMap.Add(m_outRankNuberFld, outTab.FindField(table.GetFieldByProgName("RANKNUM").Name));

          ((iter.Current as ISingleAction)).SetProgress(0.75);

          // Headers are filled with the same shift as the MRANK numbering; BDS layers may then
          // overwrite the Name2 and Name3 headers with dataset values.
          FillHeaderValues(templateMeta, currRankCol);

          if (m_inRankFL.IsBDS)
          {
            string stringVal0 = GetAddFieldFromDataset(m_inRankFL.StandardLayerDatasetID, "ReportField1Value");
            string stringVal1 = GetAddFieldFromDataset(m_inRankFL.StandardLayerDatasetID, "ReportField2Value");

            if (!string.IsNullOrEmpty(stringVal0))
            {
              FillHeaderValue(templateMeta, "Name2", stringVal0);
            }

            if (!string.IsNullOrEmpty(stringVal1))
            {
              FillHeaderValue(templateMeta, "Name3", stringVal1);
            }
          }

          // Get the Datatable
          ICursor cursor = outTab.Insert(true);
          IRowBuffer row = outTab.CreateRowBuffer();

          int num = 1;
          // Unchecked fields still advance pFVindex, so the n-th field in the list, counting from
          // 1, always reads Values[n+1]; only checked fields are written and counted in currCol.
          foreach (FeatureValuesInfo rVals in m_selectedValues)
          {
            row.set_Value(nameColX, rVals.Name);
            row.set_Value(name2ColX, rVals.Name2);
            row.set_Value(name3ColX, rVals.Name3);
            row.set_Value(rankColX, rVals.Values[0]);

            if (m_useRankPer)
            {
              int outPrcCol = (int)rankFieldsMap[m_outPrcFld];
              row.set_Value(outPrcCol, rVals.Values[1]);
            }
            int pFVindex = 0, currCol = 0;
            foreach (FieldInfoWithCheckedFlag fi in m_valuesStor.AdditionalFields.List) 
            {
              pFVindex++;
              if (fi.Checked)
              {
                row.set_Value((int)rankFieldsMap[fi.Name], rVals.Values[pFVindex + 1]);
                currCol++;
              }
            }

            if (m_useSummOfRank)
            {
              row.set_Value((int)rankFieldsMap[AVER_RANK_FIELD], rVals.Values[rVals.Values.Length - 1]);
              currCol++;
            }

            // RANKNUM gets the row number, and ENDCOL gets checked fields plus sum plus one, then
            // plus one and currRankCol. For example, percentages on, two checked fields and the
            // sum give currCol 4 and ENDCOL 6.
            row.set_Value((int)rankFieldsMap[m_outRankNuberFld], num);
            currCol = currCol + 1;
            row.set_Value(extraCols, currCol + 1 + currRankCol);
            
            cursor.InsertRow(row);
        
            num++;

            // num starts at 1 and grows after each insert, so the buffer is flushed when num
            // reaches each multiple of 1000, after rows 999, 1999 and so on.
            if (num % 1000 == 0)
            {
              cursor.Flush();
            }
          }

          cursor.Flush();
          // The insert cursor and table are released and nulled so no COM reference to them is
          // held when CreateReport runs.
          if (System.Runtime.InteropServices.Marshal.IsComObject(cursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);
          cursor = null;
          if (System.Runtime.InteropServices.Marshal.IsComObject(outTab)) System.Runtime.InteropServices.Marshal.ReleaseComObject(outTab);
          outTab = null;

          // Create Report
          ReportFrameworkUtilities.CreateReport(mdFile, 
                                                templateMeta, 
                                                out outputItems, 
                                                base.ReportFormats);
          m_outputItems.AddRange(outputItems);          
        }

        iter.Current.Finish();
      }
      finally
      {
          CleanUp();
      }
    }

    // Help functions
    private void FillHeaderValues(ReportTemplateMetadata templateMeta, int shift)
    {
      // Labels the report columns. shift is currRankCol, so with percentages on RankText0 reads
      // "Percentage" and checked fields start at RankText1, matching the MRANK columns; the sum
      // label follows the last checked field.
      FillHeaderValue(templateMeta, "Name", "Name");
      FillHeaderValue(templateMeta, "PrimaryRank", m_valuesStor.PrimaryField.Alias);      

      if (m_useRankPer)
      {
        FillHeaderValue(templateMeta, "RankText0", "Percentage");
      }

      int pos = 0;
      foreach (FieldInfoWithCheckedFlag f in m_valuesStor.AdditionalFields.List) 
      {
        if (f.Checked)
        {
          FillHeaderValue(templateMeta, "RankText" + (pos + shift), f.Alias);
          pos++;
        }
      }

      if (m_useSummOfRank)
      {
        FillHeaderValue(templateMeta, "RankText" + (pos + shift), RMW.GetStr("IDS_SUM_OF", this));
        pos++;
      }

    }

    private void FillHeaderValue(ReportTemplateMetadata templateMeta, string name, string value)
    {
      // A name is tried as a text object first and then as a report variable; the template has to
      // define one of the two, since the variable lookup result is used directly.
      ReportTemplateMetadata.TextObjectInfo textObject = templateMeta.TextObjects.GetByName(name);
      
      if (textObject == null)
      {
        ReportTemplateMetadata.ReportVariableInfo pRepVar = templateMeta.ReportVariables.GetByName(name);
        pRepVar.Text = value;
      }
      else
      {
        textObject.Text = value;
      }
    }

    // Identifies a feature class by its workspace path and dataset name.
    private static string GetFeatureClassKey(IFeatureClass featureClass)
    {
      // Yields "workspacePath|datasetName"; Validate compares it together with FeatureClassID,
      // since the ID alone may be the same for classes in different workspaces.
      IDataset ds = (IDataset)featureClass;
      return ds.Workspace.PathName + "|" + ds.Name;
    }

    #endregion // #region IGPFunction implementation

    protected override IFields GetOutputFields()
    {
      // Builds the output schema in order: optional OID, shape, name, primary, optional
      // percentage, additional fields, optional sum, rank number, then BDS extras. An existing
      // class named m_FCName is deleted first; null is returned when the workspace is not a
      // feature workspace, the delete fails, or the name or primary field is not in the layer.
      if (m_inRankFL == null)
      {
        return null;
      }

      // Get the Destination Geodatabase
      IWorkspace outWS = CreateWorkspace(m_workspacePath, m_wsType);
      
      IFeatureWorkspace outFWS =  outWS as IFeatureWorkspace;
      if (outFWS == null)
      {
      		return null;
      }

      // Delete the old FC, if any
      IDataset outDS = null;
      try
      {
        // Opening throws when no such class exists, and the empty catch then leaves nothing to
        // delete.
        outDS = (IDataset)outFWS.OpenFeatureClass(m_FCName);
      }
      catch
      {
      }
      
      if(outDS != null)
      {
        try
        {
          outDS.Delete();
        }
        catch
        {
      		return null;
        }
      }
      outDS = null;
      
      IWorkspace ws = outWS;
      
      IFieldsEdit pFieldsEdit = (IFieldsEdit)new FieldsClass();
      IFieldEdit pFieldEdit = (IFieldEdit)new FieldClass();
      
      // OID field if the workspace requires it
      if (DBUtilities.OIDFieldRequired(ws))
      {
        pFieldEdit.Name_2       = "OID";
        pFieldEdit.Type_2       = esriFieldType.esriFieldTypeOID;
        pFieldEdit.AliasName_2  = "Object ID";
        pFieldEdit.IsNullable_2 = false;
        pFieldsEdit.AddField((IField)pFieldEdit);
      }

      IFieldEdit2 pFieldEdit2 = (IFieldEdit2)new FieldClass();
      
      // Geometry
      IGeometryDef pGeomDef = new GeometryDefClass();
      IGeometryDefEdit pGeomDefEd = (IGeometryDefEdit)pGeomDef;
      
      // Shape type and spatial reference come from the input; one grid of size 10 and no M or Z
      // values are set.
      pGeomDefEd.GeometryType_2 = m_inRankFL.ShapeType;
      pGeomDefEd.GridCount_2 = 1;
      pGeomDefEd.set_GridSize(0, 10);
      pGeomDefEd.AvgNumPoints_2 = 2;
      pGeomDefEd.HasM_2 = false;
      pGeomDefEd.HasZ_2 = false;
      pGeomDefEd.SpatialReference_2 = m_inRankFL.SpatialReference;
      
      // Geometry Field
      string shapeFieldName = m_inRankFL.ShapeFieldName;
      pFieldEdit2.Name_2 = shapeFieldName;
      pFieldEdit2.AliasName_2 = "Geometry";
      pFieldEdit2.Type_2 = esriFieldType.esriFieldTypeGeometry;
      pFieldEdit2.GeometryDef_2 = pGeomDef;
      pFieldsEdit.AddField((IField)pFieldEdit2);
        
      // Name Field
      int nameFldIndex = m_inRankFL.FindField(m_nameFld);
      if (nameFldIndex == -1)
      {
        return null;
      }
      // Cloning keeps the input field's type and length, and the clone is renamed to m_outNameFld.
      IClone cloneField = (IClone)m_inRankFL.GetField(nameFldIndex, true);
      IField nameField = (IField)cloneField.Clone();
      pFieldEdit = (IFieldEdit)nameField;
      pFieldEdit.Name_2 = m_outNameFld;
      pFieldsEdit.AddField(nameField);

      // Rank Field
      // Here we create a field according to the primary field data type
      int rankFldIndex = m_inRankFL.FindField(m_rankFld);
      if (rankFldIndex == -1)
      {
        return null;
      }

      IField outRankField = null;

      // A real field is cloned; a summarization of the layer becomes a new double field carrying
      // the summarization's alias. Both are renamed to m_outRankField, the input field's own name.
      if (m_inRankFL.IsRealField(m_rankFld))
      {
        cloneField = (IClone)m_inRankFL.GetField(rankFldIndex, true);
        outRankField = (IField)cloneField.Clone();
      }
      else
      {
        // It is a summarization field
        int index;
        if (m_inRankFL.IsSummarization(m_rankFld, out index))
        {
          outRankField = new FieldClass();
          pFieldEdit = (IFieldEdit)outRankField;
          pFieldEdit.Type_2 = esriFieldType.esriFieldTypeDouble;
          BDSLib.IBDSSummarization summarization = m_inRankFL.Summarizations[index];
          pFieldEdit.AliasName_2 = summarization.Alias;            
        }
      }
     
      pFieldEdit = (IFieldEdit)outRankField;
      pFieldEdit.Name_2 = m_outRankField;
      pFieldsEdit.AddField(outRankField);


      // Percentage field
      if (m_useRankPer)
      {
        pFieldEdit  = new FieldClass();
        pFieldEdit.Name_2       = m_outPrcFld;
        pFieldEdit.Type_2       = esriFieldType.esriFieldTypeDouble;
        pFieldEdit.AliasName_2  = "Percentage Field";
        pFieldEdit.IsNullable_2 = false;
        pFieldEdit.Length_2     = 15;
        pFieldEdit.Precision_2  = 10;
        pFieldEdit.Scale_2      = 4;

        pFieldsEdit.AddField((IField)pFieldEdit);
      }

      // Rank Fields
      IField pIField = null;
      // Fields already present by name, such as one equal to the primary field, are not added
      // again; others are built like the primary field, cloned or as double summarization fields.
      foreach (FieldInfoWithCheckedFlag fi in m_valuesStor.AdditionalFields.List)
      {
        if (pFieldsEdit.FindField(fi.Name) == -1)
        {
          if (m_inRankFL.IsRealField(fi.Name))
          {
            // Get field index
            int fIndex = m_inRankFL.FindField(fi.Name);

            // Get fieldInfo
            IClone iClone = (IClone)m_inRankFL.GetField(fIndex, true);

            // Clone it into a new IField
            pIField = (IField)iClone.Clone();
          }
          else
          {
            // It is a summarization field
            int index;
            if (m_inRankFL.IsSummarization(fi.Name, out index))
            {
              pIField = new FieldClass();
              pFieldEdit = (IFieldEdit)pIField;
              pFieldEdit.Type_2 = esriFieldType.esriFieldTypeDouble;

              BDSLib.IBDSSummarization summarization = m_inRankFL.Summarizations[index];
              pFieldEdit.AliasName_2 = summarization.Alias;              
            }
          }

          //
          // Fill the field usual parameters
          //
          pFieldEdit = (IFieldEdit)pIField;
          pFieldEdit.Name_2 = fi.Name;
          pFieldsEdit.AddField(pIField); 
        }
      }

      // Avg Rank
      if (m_useSummOfRank)
      {
        // AVER_R is an integer column even though Length, Precision and Scale are set as for the
        // percentage field.
        pFieldEdit = new FieldClass();
        pFieldEdit.Name_2       = AVER_RANK_FIELD;
        pFieldEdit.Type_2       = esriFieldType.esriFieldTypeInteger;
        pFieldEdit.AliasName_2  = "Average Rank";
        pFieldEdit.IsNullable_2 = false;
        pFieldEdit.Length_2     = 15;
        pFieldEdit.Precision_2  = 10;
        pFieldEdit.Scale_2      = 4;

        pFieldsEdit.AddField((IField)pFieldEdit);
      }

      // Rank number
      pFieldEdit = new FieldClass();
      pFieldEdit.Name_2       = m_outRankNuberFld;
      pFieldEdit.Type_2       = esriFieldType.esriFieldTypeInteger;
      pFieldEdit.AliasName_2  = "Rank Number";
      pFieldsEdit.AddField((IField)pFieldEdit);


      // BDS layers get up to two extra string columns named and aliased from the dataset's
      // AddDbField settings; an empty name skips its column, and the first name is the one
      // ExecuteFunction uses as m_outName2Fld.
      if (m_inRankFL.IsBDS)
      {
        // 1. Create Additional Output Fields 
        // Name 2 and Name 3, the fields to be copied from the input layer

        string stringVal0 = GetAddFieldFromDataset(m_inRankFL.StandardLayerDatasetID, "AddDbField1Name");
        string stringVal0Alias = GetAddFieldFromDataset(m_inRankFL.StandardLayerDatasetID, "AddDbField1Alias");

        if (!string.IsNullOrEmpty(stringVal0))
        {
          pFieldEdit = new FieldClass();
          pFieldEdit.Name_2 = stringVal0;
          pFieldEdit.Type_2 = esriFieldType.esriFieldTypeString;
          pFieldEdit.AliasName_2 = stringVal0Alias;
          pFieldsEdit.AddField((IField)pFieldEdit);
        }

        string stringVal1 = GetAddFieldFromDataset(m_inRankFL.StandardLayerDatasetID, "AddDbField2Name");
        string stringVal1Alias = GetAddFieldFromDataset(m_inRankFL.StandardLayerDatasetID, "AddDbField2Alias");

        if (!string.IsNullOrEmpty(stringVal1))
        {
          pFieldEdit = new FieldClass();
          pFieldEdit.Name_2 = stringVal1;
          pFieldEdit.Type_2 = esriFieldType.esriFieldTypeString;
          pFieldEdit.AliasName_2 = stringVal1Alias;
          pFieldsEdit.AddField((IField)pFieldEdit);
        }
      }

      return (IFields)pFieldsEdit;
    }

    private void CleanUp()
    {
      // Runs after each execution so the next run starts from empty state; clearing
      // m_selectedValues makes the next InitFunction rebuild it unless it is set again beforehand.
      // The storage cleans up its own resources before it is dropped.
      m_useOutFC = false;
      m_useRankPer = false;
      m_useOutReport = false;
      
      m_rankFld = "";
      m_prcFld = "";
      m_outPrcFld = "";
      m_outRepTitle = "";
      m_outRepDir = "";

      m_inRankFL = null;
      m_outFC = null;

      if (m_valuesStor != null)
      {
        m_valuesStor.CleanUp();
      }
      m_valuesStor = null;
      m_valuesStor = null;
      
      m_selectedValues = null;
    
      // Call function base implementation.
      base.CleanUpFunction();
    }

    public string GetDefaultReportPath(string folderName, string fileName)
    {
      // Returns a path for fileName inside the next numbered folderName_N folder of the project's
      // reports folder, or empty when the repository, project or folder can't be read. N is one
      // more than the largest numeric suffix found, 0 with no matches, and if listing fails the
      // unnumbered folderName is used; for example, folders _3 and _7 give _8.
      string baseDir = String.Empty;
      try
      {
        BAInterfaces.IBARepository pRep = Utilities.GetRepository();
        object pApp = Utilities.GetApplicationObject();
        string projectName = Utilities.GetProjectProperty(pApp);

        BAInterfaces.IBAProject pProj = pRep.GetProject(projectName);
        BAInterfaces.IBAReportsFolder pRepFolder = pProj.ReportsFolder;
        baseDir = pRepFolder.Path;
      }
      catch
      {
        baseDir = String.Empty;
      }                                

      if (baseDir == String.Empty)
      {
        return String.Empty;
      }

      try
      {
        // Get the next out dir
        //
        int maxN = 0;

        string[] dirs = Directory.GetDirectories(baseDir, folderName + "_*");
        if (dirs.Length == 0)
        {
          return baseDir + @"\" + folderName + "_0" + @"\" + fileName;
        }
        else
        {
          // it has at least one dir
          int pos = baseDir.Length + 1 + folderName.Length;
          int n = 0;

          // GetDirectories returns paths starting with baseDir, so the suffix begins one past the
          // underscore at pos. For example, baseDir "D:\Rep" (6 characters) and folderName
          // "MarketRanking" (13) give pos 20, and "D:\Rep\MarketRanking_3" yields "3"; a suffix
          // that is not an integer counts as 0.
          for (int i = 0; i < dirs.Length; i++)
          {
            try
            {
              n = int.Parse(dirs[i].Substring(pos + 1));
            }
            catch
            {
              n = 0;
            }

            if (maxN < n)
            {
              maxN = n;
            }
          }

          return baseDir + @"\" + folderName + "_" + (maxN + 1).ToString() + @"\" + fileName; ;
        }

      }
      catch
      {
        return baseDir + @"\" + folderName + @"\" + fileName; ;
      }
    }

    // Sets the selected values from their XML serialization

    public string SelectedValuesXMLSerialized
    {
      set
      {
        // The XML must deserialize to a FeatureValuesInfo array; it replaces the entries
        // InitFunction would otherwise build, and CleanUp clears it after execution.
        m_selectedValues = (FeatureValuesInfo[])XMLUtilities.DeserializeFromXml(value, typeof(FeatureValuesInfo[]));
      }
    }

    public static string GetAddFieldFromDataset(string layerID, string dbFieldParam)
    {
      // Walks the current dataset's Reports task, its Reports.MarketRankingReport subtask, the
      // AdditionalFields complex property, the RankingFeatureClasses array and the entry for
      // layerID, then reads the named simple property. A missing level or any exception yields an
      // empty string, which callers test with string.IsNullOrEmpty.
      string esriVal = string.Empty;

      // Nothing to do when not BDS layer
      if (DatasetUtilities.CurrentDataset == null)
      {
        return string.Empty;
      }

      IDSTask pReportsTask = DatasetUtilities.CurrentDataset.Tasks.FindTaskByType(GPMarketRanking.CATEGORY);

      if (pReportsTask != null)
      {
        
        IDSTask pMarketRankingTask = pReportsTask.SubTasks.FindTaskByID("Reports.MarketRankingReport");

        IDSComplexProperty pAdditionalFieldsProp = null;
        try
        {
          pAdditionalFieldsProp = pMarketRankingTask.ComplexProperties.GetPropertyByName("AdditionalFields");
        }
        catch
        {
        }

        if (pAdditionalFieldsProp != null)
        {
          IDSArrayProperty pRankingFeatureClasses = null;
          try
          {
            pRankingFeatureClasses = pAdditionalFieldsProp.ArrayProperties.GetPropertyByName("RankingFeatureClasses");
          }
          catch
          {
          }

          if (pRankingFeatureClasses != null)
          {
            IDSComplexProperty pLayerToAdd = null;
            try
            {
              pLayerToAdd = pRankingFeatureClasses.GetPropertyByName(layerID);
            }
            catch
            {
            }

            if (pLayerToAdd != null)
            {
              try
              {
                esriVal = pLayerToAdd.SimpleProperties.GetValueByName(dbFieldParam);
              }
              catch
              {
              }
            }
          }
        }
      }

      return esriVal;
    }
  }
}
