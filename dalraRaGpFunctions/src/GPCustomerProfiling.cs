/*
 * Profiles customers against a polygon geography level and turns the result into a demographic
 * query. InitFunction selects the geography polygons that lie within the analysis boundary
 * (clipped to the customer layer's extent) and sizes per-polygon arrays to that count.
 * ExecuteFunction walks the same cursor, storing each polygon's customer count and field values,
 * then derives customer-weighted averages and standard deviations. Floor/ceiling thresholds are
 * set on each DemoQueryItem, and the query is written to a file unless the caller supplied the
 * DemoQueryDef. CleanUpFunction resets the per-run state, so BoundaryShape and ResultStorage must
 * be set again before each run.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using System.Runtime.InteropServices;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Carto;

using ESRI.ArcGIS.DataSourcesGDB;

using dalraRa.Common;
using dalraRa.FunctionFactory;
using dalraRa.BACommon.Utilities;
using ProgressHelper = dalraRa.BACommon.Utilities.ProgressHelper;
using dalraRa.ReportingRuntime;

using System.Linq;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// COM-registered geoprocessing tool. InitFunction must run before ExecuteFunction, because it
    /// builds the query items, allocates the arrays ExecuteFunction fills and opens the geography
    /// cursor ExecuteFunction consumes.
    /// </summary>
    [Guid("32E9BE6E-4508-4749-9F0B-0016C5C90C78")]
    [ProgId("dalraRa.Analysis.GPCustomerProfiling")]
    public class GPCustomerProfiling :  BaseGPFunction
    {
        #region Parameters Constants

        /// <summary>
        /// Parameter names used as lookup keys in m_paramsSupport; ParameterInfo, Validate and
        /// InitFunction must all use the same strings.
        /// </summary>
        public const string IN_CUSTOMER_LAYER = "CustomerLayer";
        public const string IN_GEOGRAPHY_LEVEL = "InputGeographyLevel";
        public const string IN_BOUNDARY_LAYER = "InputBoundaryLayer";
        public const string IN_FIELDS_TO_PROFILE = "InputFieldsToProfile";
        public const string IN_PROSPECTING_FILLING_OPTIONS = "InputProspectingFillingOptions";
        public const string IN_FILLING_VARIANCE = "InputFillingVariance";
        public const string OUT_DMQ_FILE_PATH = "OutputDMQFilePath";
        public const string IN_USE_SELECTED = "UseSelectedFeatures";
        public const string IN_GEOGRAPHY_LEVEL_ID_FIELD = "InputGeographyLevelIdField";

        #endregion
       #region Fields

        /// <summary>
        /// Wrapper around the geography level layer whose polygons are profiled; InitFunction
        /// creates it from the decoded parameter.
        /// </summary>
        private FeatureLayerWrap m_inGeographyLevel = null;
        private IFeatureLayer m_inCustomerLayer = null;
        private bool m_inUseSelectedCustomers = false;
        private IFeatureLayer m_inBoundaryLayer = null;
        /// <summary>
        /// One of FLOOR_VALUE, CEILING_VALUE or BOTH; ExecuteFunction treats any value other than
        /// the first two as BOTH.
        /// </summary>
        private string m_inFillingOptions;
        /// <summary>
        /// Percentage of each average used as the half-width of the floor/ceiling band.
        /// </summary>
        private double m_inVariance;
        private string m_outDMQFilePath;
       
        /// <summary>
        /// Analysis area, either supplied through BoundaryShape or taken from the boundary layer in
        /// InitFunction; when it is already set, the boundary layer is neither validated nor
        /// decoded.
        /// </summary>
        private IGeometry m_boundaryShape;

        private DemoQueryDef m_demoQueryDef =null;
        
        /// <summary>
        /// True once ResultStorage is assigned; results then go into the caller's DemoQueryDef and
        /// no file is written.
        /// </summary>
        private bool m_demoQuerySetFromOutside = false;

        /// <summary>
        /// Opened in InitFunction, read to the end in ExecuteFunction, released in CleanUpFunction.
        /// </summary>
        private FeatureCursorWrap m_glFeatureCursor = null;
        /// <summary>
        /// Customer count per geography polygon, indexed in cursor order.
        /// </summary>
        private int[] m_customerCounts;
        /// <summary>
        /// m_dataValues[i][j] holds the value of query item j for the i-th polygon returned by the
        /// cursor.
        /// </summary>
        private double[][] m_dataValues; 
        /// <summary>
        /// Customer-weighted mean of each item's values; m_profileAve2 holds the weighted mean of
        /// squared values, and the two together give the standard deviation.
        /// </summary>
        private double[] m_profileAve;
        private double[] m_profileAve2;
        /// <summary>
        /// One calculator per query item; it receives the unweighted per-polygon values.
        /// </summary>
        private StatisticsCalculator[] m_statisticsCalcs = null;
        /// <summary>
        /// Field index of each query item in the geography layer; -1 marks a data-collection
        /// variable that GetFeatureValue calculates from the polygon shape.
        /// </summary>
        private int[] m_profiledFieldIndexes = null;
        /// <summary>
        /// Number of geography polygons matched in InitFunction; it sizes m_customerCounts and
        /// m_dataValues.
        /// </summary>
        private int m_glFeatureCount = 0;
        
        /// <summary>
        /// Created lazily on the first Validate call and reused afterwards to refresh the
        /// fields-to-profile domain.
        /// </summary>
        private GPFieldParamHelper m_gpFieldsToProfileDomainUpdater;
        #endregion
        
        /// <summary>
        /// Sets the tool's name, localized display strings, category, metadata file and help
        /// context.
        /// </summary>
        public GPCustomerProfiling()
        {
            m_name = "CustomerProfiling";
            m_displayName = RMW.GetStr("IDS_CUSTOMER_PROFILING", this);
            m_category = "Analysis";
            m_description = RMW.GetStr("IDS_CUSTOMER_PROFILING2", this);
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "CustomerProfiling_ba.xml";
            m_helpContext = 15010001;
        }
        /// <summary>
        /// Lets a caller supply the analysis polygon directly, so the boundary layer parameter is
        /// skipped in validation and in InitFunction.
        /// </summary>
        public IGeometry BoundaryShape
        {
            set
            {
                this.m_boundaryShape = value;
            }
        }

        /// <summary>
        /// Assigning this, even null, sets m_demoQuerySetFromOutside; a null assignment makes
        /// Validate flag the output path with 80097.
        /// </summary>
        public DemoQueryDef ResultStorage
        {
            set
            {
                this.m_demoQueryDef = value;
                m_demoQuerySetFromOutside = true;
            }
        }

        #region IGPFunction Members
        #region ParameterInfo
        /// <summary>
        /// Rebuilds the whole parameter list on every get by clearing it first. Any exception is
        /// shown in a dialog, and the list built up to that point is returned.
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    m_paramsSupport.Clear();
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_CUSTOMER_LAYER, RMW.GetStr("IDS_CUSTOMER", this)));
                    // The string array lists the parameter this one depends on, here the customer
                    // layer.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_USE_SELECTED, RMW.GetStr("IDS_USE_SELECTED_FEATURES", this), false),
                        new string[] { IN_CUSTOMER_LAYER });
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_BOUNDARY_LAYER, RMW.GetStr("IDS_ANALYSIS2", this)));
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_GEOGRAPHY_LEVEL, RMW.GetStr("IDS_GEOGRAPHY", this)));

                    // Restricts profiled fields to integer, small integer, single and double field
                    // types.
                    IGPFieldDomain fieldDomain = new GPFieldDomainClass();
                    fieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeDouble);

                    IGPParameterEdit fieldsToProfileParam = m_paramsSupport.CreateInputMultiValueParam(IN_FIELDS_TO_PROFILE,
                        RMW.GetStr("IDS_FIELDS_TO", this), new FieldTypeClass());
                    // If the custom list control cannot be created, the error is ignored and the
                    // parameter keeps its default control.
                    try
                    {
                        fieldsToProfileParam.ControlCLSID = m_paramsSupport.CreateUID("esriGeoprocessingUI.MdFieldListCtrl");
                    }
                    catch
                    {
                    }
                    fieldsToProfileParam.Domain = (IGPDomain)fieldDomain;
                    // Depends on the geography level, because the selectable fields come from that
                    // layer.
                    m_paramsSupport.AddParameter(fieldsToProfileParam, new string[] { IN_GEOGRAPHY_LEVEL });

                    // Coded values for the filling option; FLOOR_VALUE is the default.
                    IGPCodedValueDomain fillingOptionsDomain = new GPCodedValueDomainClass();
                    fillingOptionsDomain.AddStringCode("FLOOR_VALUE", "FLOOR_VALUE");
                    fillingOptionsDomain.AddStringCode("CEILING_VALUE", "CEILING_VALUE");
                    fillingOptionsDomain.AddStringCode("BOTH", "BOTH");
                    IGPParameterEdit fillingOptionsParam = m_paramsSupport.CreateInputStringParam(IN_PROSPECTING_FILLING_OPTIONS,
                        RMW.GetStr("IDS_FILLING", this), fillingOptionsDomain, "FLOOR_VALUE");
                    m_paramsSupport.AddParameter(fillingOptionsParam);

                    // Created with an empty default; ExecuteFunction uses it as a percentage, so
                    // 10 means 10% of each average.
                    IGPParameterEdit varianceParam = m_paramsSupport.CreateInputParam(IN_FILLING_VARIANCE,
                        RMW.GetStr("IDS_VARIANCE", this), new GPDoubleTypeClass(), "");
                    m_paramsSupport.AddParameter(varianceParam);

                    IGPParameterEdit dmqFilePathParam = m_paramsSupport.CreateInputStringParam(OUT_DMQ_FILE_PATH,
                        RMW.GetStr("IDS_OUTPUT_DEMOGRAPHIC_QUERY", this), "");
                    try
                    {
                        // As above, a failure to create the file-picker control is ignored.
                        dmqFilePathParam.ControlCLSID = m_paramsSupport.CreateUID("dalraRa.Analysis.GPDMQFileCtrl");
                    }
                    catch
                    {
                    }
                    m_paramsSupport.AddParameter(dmqFilePathParam);

                    m_paramsSupport.RearrangeParameters();
                }
                catch (System.Exception ex)
                {
                    MsgUtilities.ShowErrorDlg(ex);
                }
                return m_paramsSupport.Parameters;
            }
        }
        #endregion

        #region Validate
        /// <summary>
        /// Updates the fields domain twice. The first call passes no extra names; the second call,
        /// after base validation, adds the data-collection variable names so those variables can be
        /// chosen alongside the layer's fields. Exceptions are shown in a dialog and the messages
        /// gathered so far are returned.
        /// </summary>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            using (new WaitCursor())
            {
                try
                {
                    if (m_gpFieldsToProfileDomainUpdater == null)
                    {
                        m_gpFieldsToProfileDomainUpdater = new GPFieldParamHelper(paramvalues, m_paramsSupport, IN_GEOGRAPHY_LEVEL, IN_FIELDS_TO_PROFILE);
                    }
                    m_gpFieldsToProfileDomainUpdater.UpdateDomainIfNeeded(paramvalues, updateValues, null);

                    base.Validate(paramvalues, updateValues, envMgr);

                    var dataCollectionVariables = from variable in DataCollectionHelper.GetVariables()
                                                  select variable.Name;
                    m_gpFieldsToProfileDomainUpdater.UpdateDomainIfNeeded(paramvalues, updateValues, dataCollectionVariables);


                    // Passed by ref to each test helper and OR-ed with the filling-option test;
                    // each helper records its own parameter messages.
                    bool isValidate = false;
                    if (!m_gpFieldsToProfileDomainUpdater.ValidateFieldParamValue())
                    {
                        isValidate = true;
                    }

                    m_paramsSupport.TestGeometryType(IN_CUSTOMER_LAYER, esriGeometryType.esriGeometryPoint, ref isValidate);
                    m_paramsSupport.TestUseSelectedOnlyParameter(IN_USE_SELECTED, updateValues, ref isValidate);
                    m_paramsSupport.TestGeometryType(IN_GEOGRAPHY_LEVEL, esriGeometryType.esriGeometryPolygon, ref isValidate);
                    m_paramsSupport.SetGoodParameter(IN_BOUNDARY_LAYER);
                    // The boundary layer is only tested when no shape was supplied; otherwise it
                    // has already been marked good above.
                    if (this.m_boundaryShape == null)
                    {
                        m_paramsSupport.TestInputDataElementParameter(esriGeometryType.esriGeometryPolygon,
                            IN_BOUNDARY_LAYER, ref isValidate, m_checkDerived);
                    }

                    isValidate |= m_paramsSupport.TestStringParam(IN_PROSPECTING_FILLING_OPTIONS, "FLOOR_VALUE");

                    // Three cases: an external result object set to null is an error (80097); with
                    // no external object a non-empty file path is required (80098); otherwise the
                    // path parameter is not needed and is marked good.
                    if (m_demoQuerySetFromOutside && m_demoQueryDef == null)
                    {
                        m_paramsSupport.SetBadParameter(OUT_DMQ_FILE_PATH, 80097);
                    }
                    else if (!m_demoQuerySetFromOutside)
                    {
                        m_outDMQFilePath = m_paramsSupport.GetGPValueAsText(OUT_DMQ_FILE_PATH);
                        if (m_outDMQFilePath == "")
                        {
                            m_paramsSupport.SetBadParameter(OUT_DMQ_FILE_PATH, 80098);
                        }
                    }
                    else
                    {
                        m_paramsSupport.SetGoodParameter(OUT_DMQ_FILE_PATH);
                    }
                }
                catch (System.Exception ex)
                {
                    MsgUtilities.ShowErrorDlg(ex);
                }
            }

            return m_paramsSupport.ParamMessages;
        }

        #endregion

        #region Execute

        #region InitFunction
        /// <summary>
        /// Decodes the parameters, builds one query item per usable field and sizes the arrays to
        /// that count. It then counts the matching geography polygons and opens the cursor over
        /// them; it always returns true.
        /// </summary>
        protected override bool InitFunction(IGPMessages messages)
        {
            //Parameters (In)
            m_inCustomerLayer = m_paramsSupport.DecodeFeatureLayer(IN_CUSTOMER_LAYER);
            m_inUseSelectedCustomers = m_paramsSupport.GetBoolValue(IN_USE_SELECTED);
            m_inGeographyLevel = new FeatureLayerWrap(m_paramsSupport.DecodeFeatureLayer(IN_GEOGRAPHY_LEVEL));

            if (this.m_boundaryShape == null)
            {
                m_inBoundaryLayer = m_paramsSupport.DecodeFeatureLayer(IN_BOUNDARY_LAYER);
            }

            m_inFillingOptions = m_paramsSupport.GetStringValue(IN_PROSPECTING_FILLING_OPTIONS);
            m_inVariance = m_paramsSupport.GetDoubleValue(IN_FILLING_VARIANCE);
            m_outDMQFilePath = m_paramsSupport.GetGPValueAsText(OUT_DMQ_FILE_PATH);
            // A new DemoQueryDef is created only when none exists and none was supplied by the
            // caller.
            if (!m_demoQuerySetFromOutside && m_demoQueryDef == null)
            {
                m_demoQueryDef = new DemoQueryDef();
            }

            // Names that are neither geography fields nor known data-collection variables are
            // skipped without a message, so QueryItemsCount can be smaller than the selection;
            // every array below is sized by QueryItemsCount.
            ArrayList fieldToProfileArray = m_paramsSupport.GetMultiValuesList(IN_FIELDS_TO_PROFILE);
            string[] fieldsToProfile = new string[fieldToProfileArray.Count];
            fieldToProfileArray.CopyTo(fieldsToProfile);
            for (int i = 0; i < fieldsToProfile.Length; i++)
            {
                string fieldName = fieldsToProfile[i];
                if (!FieldExists(fieldName))
                {
                    continue;
                }
                DemoQueryItem demoQueryItem = new DemoQueryItem();
                demoQueryItem.FieldName = fieldName;
                m_demoQueryDef.AddQueryItem(demoQueryItem);
            }
            m_profileAve = new double[m_demoQueryDef.QueryItemsCount];
            m_profileAve2 = new double[m_demoQueryDef.QueryItemsCount];
            m_statisticsCalcs = new StatisticsCalculator[m_demoQueryDef.QueryItemsCount];
            m_profiledFieldIndexes = new int[m_demoQueryDef.QueryItemsCount];
            for (int i = 0; i < m_demoQueryDef.QueryItemsCount; i++)
            {
                m_profileAve[i] = 0;
                m_profileAve2[i] = 0;
                // When the geography layer is missing, the index keeps its default of 0.
                if (m_inGeographyLevel.FeatureLayer_ != null)
                {
                    m_profiledFieldIndexes[i] = m_inGeographyLevel.FindField(m_demoQueryDef.GetQueryItem(i).FieldName);
                }
                m_statisticsCalcs[i] = new StatisticsCalculator();
            }

            // Falls back to the first feature of the boundary layer.
            if (this.m_boundaryShape == null)
            {
                this.m_boundaryShape = GetBoundaryShape();
            }

            // Contains relation: only geography polygons lying within the clipped boundary are
            // matched.
            ISpatialFilter spatialFilter = new SpatialFilterClass();
            spatialFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelContains;
            spatialFilter.GeometryField = m_inGeographyLevel.ShapeFieldName;

            //intersecting whole boundary with customers extent
            IGeometry wholeBoundary = GetBoundaryIntersectedWithCustomers(
                                          m_boundaryShape, m_inCustomerLayer.FeatureClass, m_inGeographyLevel.SpatialReference);

            spatialFilter.Geometry = wholeBoundary;
            // The count uses the same filter as the cursor opened below, so the arrays sized from
            // it line up with the cursor rows ExecuteFunction reads.
            m_glFeatureCount = m_inGeographyLevel.FeatureClass_.FeatureCount(spatialFilter);


            // Joins the item names with commas, e.g. POP and INCOME give "POP,INCOME".
            string fullSubField = "";
            for ( int i = 0; i < m_demoQueryDef.QueryItemsCount; i++)
            {
                if (fullSubField != "")
                    fullSubField += ",";
                fullSubField += m_demoQueryDef.GetQueryItem(i).FieldName;
            }

            // The shape field is appended unless it is already listed, e.g. "POP,INCOME" becomes
            // "POP,INCOME,Shape"; the shape is needed because ExecuteFunction reads ShapeCopy from
            // every row.
            string tmp = fullSubField;
            //Include shape field
            var requiredShapeFieldName = tmp.Split(',').FirstOrDefault(n => n.Trim() == m_inGeographyLevel.ShapeFieldName);
            if (requiredShapeFieldName == null)
            {
                fullSubField = fullSubField + "," + m_inGeographyLevel.ShapeFieldName;
            } 
            spatialFilter.SubFields = fullSubField;

            // The cursor stays open across the InitFunction/ExecuteFunction boundary.
            m_glFeatureCursor = m_inGeographyLevel.Search(spatialFilter, ShapeValueRequirement.DoNotNeedShapeValue, null);

            m_customerCounts = new int[m_glFeatureCount];
            m_dataValues = new double[m_glFeatureCount][];
            for (int i = 0; i < m_glFeatureCount;i++)
            {
                m_dataValues[i] = new double[m_demoQueryDef.QueryItemsCount];
            }

            IFeatureClass customersFC = m_inCustomerLayer.FeatureClass;
            ISpatialFilter customersCountQF = new SpatialFilterClass();
            customersCountQF.SpatialRel = esriSpatialRelEnum.esriSpatialRelContains;
            customersCountQF.GeometryField = customersFC.ShapeFieldName;
            wholeBoundary = (m_boundaryShape as IClone).Clone() as IGeometry;
            wholeBoundary.Project((customersFC as IGeoDataset).SpatialReference);
            customersCountQF.Geometry = wholeBoundary;
            customersCountQF.SubFields = customersFC.ShapeFieldName;

            return true;
        }
        /// <summary>
        /// Returns true for a geography-layer field. Otherwise the name is checked against the
        /// data-collection variables after stripping single quotes, e.g. 'VAR' is looked up as VAR.
        /// </summary>
        private bool FieldExists(string potentialFieldName)
        {
            if ((m_inGeographyLevel.FeatureLayer_ == null) ||
                (m_inGeographyLevel.FindField(potentialFieldName) == -1))
            {
                return DataCollectionHelper.GetVariablesDict().ContainsKey(potentialFieldName.Trim('\''));
            }
            else return true;
        }
        #endregion

        #region ExecuteFunction
        /// <summary>
        /// Runs in two progress actions, added in this order: an iteration over the geography
        /// polygons, then a single action for statistics and output. The actionEnum.MoveNext calls
        /// must follow the same order.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            ProgressHelper.ProgressHandler executionProgressor = new ProgressHelper.ProgressHandler(m_trackCancel);

            executionProgressor.AddIteration(RMW.GetStr("IDS_EXECUTING_CUSTOMER", this), m_glFeatureCount, 10);
            executionProgressor.AddSingleAction(RMW.GetStr("IDS_EXECUTING_CUSTOMER", this), 0.03);

            executionProgressor.FinishInitialize();

            var actionEnum = executionProgressor.Actions.GetEnumerator();

            actionEnum.MoveNext();
            actionEnum.Current.Start();

            // Only the data-collection variables actually used are passed to the calculation
            // method; its cached data is released by the cleanup handler.
            IEnumerable<Variable> usedVariables = GetUsedVariables();
            DataCollectionDemoCalcMethod demoCalcMethod = new DataCollectionDemoCalcMethod(usedVariables);

            base.AddCleanupHandler(() => demoCalcMethod.CleanUpCachedData());

            IFeatureClass customerFC = m_inCustomerLayer.FeatureClass;
            ISpatialReference customerSR = (customerFC as IGeoDataset).SpatialReference;
            // Counts customer points that lie within each geography polygon.
            ISpatialFilter customersCountFilter = new SpatialFilterClass();
            customersCountFilter.GeometryField = customerFC.ShapeFieldName;
            customersCountFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelContains;
            customersCountFilter.SubFields = customerFC.ShapeFieldName;
            
            FeatureWrap glFeature = m_glFeatureCursor.NextFeature();
            int i = 0;
            while (glFeature != null)
            {
                // ShapeCopy is projected, not the feature's own shape, so the containment test
                // runs in the customer layer's spatial reference.
                IGeometry geoShape = glFeature.ShapeCopy;
                geoShape.Project(customerSR);
                customersCountFilter.Geometry = geoShape;
                int count = GetCustomersCount(customersCountFilter);
                // i follows cursor order and matches the row order used when the arrays were
                // sized.
                m_customerCounts[i] = count;
                for (int j = 0; j < m_profiledFieldIndexes.Length;j++)
                {
                    double featureValue = GetFeatureValue(glFeature, demoCalcMethod, j);

                    m_dataValues[i][j] = featureValue;
                }
                i++;
                glFeature = m_glFeatureCursor.NextFeature();
                (actionEnum.Current as ProgressHelper.IIteration).DoStep();
            }
            actionEnum.Current.Finish();

            actionEnum.MoveNext();
            actionEnum.Current.Start();

            //compute statistics
            int totalCustomersAmount = 0;
            // Total customers across all matched polygons; each polygon's weight is its count
            // divided by this total.
            for (int i1 = 0; i1 < m_glFeatureCount; i1++)
            {
                totalCustomersAmount += m_customerCounts[i1];
            }
            for (int i2 = 0; i2 < m_demoQueryDef.QueryItemsCount; i2++)
            {
                m_profileAve[i2] = 0;
                m_profileAve2[i2] = 0;
            }
            // Worked example: counts 3 and 1 give a total of 4 and weights 0.75 and 0.25; values
            // 10 and 20 give an average of 0.75·10 + 0.25·20 = 12.5 and a squared average of
            // 0.75·100 + 0.25·400 = 175. With a total of 0, double division gives NaN weights, so
            // the averages become NaN.
            for (int j = 0; j < m_glFeatureCount; j++)
            {
                double weight = (double)m_customerCounts[j] / (double)totalCustomersAmount;
                for (int i3 = 0; i3 < m_demoQueryDef.QueryItemsCount; i3++)
                {
                    double d = m_dataValues[j][i3];
                    m_profileAve[i3] += weight * d;
                    m_profileAve2[i3] += weight * d * d;
                    m_statisticsCalcs[i3].Add(d);
                    Logger.Trace(weight.ToString() + " " + d.ToString(), "dalraRa.Analysis", System.Diagnostics.TraceLevel.Verbose);
                }
            }


            // Static and replaced on every run, so it only ever holds the latest run's results.
            FieldToProfileToLastStaticsResults = new Dictionary<string, StatisticsResults>();

            for (int itemIndex = 0; itemIndex < m_demoQueryDef.QueryItemsCount; itemIndex++)
            {
                // Continuing the example, a variance of 10 gives delta = 0.01·10·12.5 = 1.25.
                // FLOOR_VALUE then sets the floor to 11.25 and the ceiling to -infinity;
                // CEILING_VALUE sets the floor to +infinity and the ceiling to 13.75; BOTH sets
                // 11.25 and 13.75.
                double deltaValue = 0.01 * m_inVariance * m_profileAve[itemIndex];

                DemoQueryItem demoQueryItem = m_demoQueryDef.GetQueryItem(itemIndex);
                switch (m_inFillingOptions)
                {
                    case "FLOOR_VALUE":
                        demoQueryItem.FloorValue = m_profileAve[itemIndex] - deltaValue;
                        demoQueryItem.CeilingValue = Double.NegativeInfinity;
                        break;
                    case "CEILING_VALUE":
                        demoQueryItem.FloorValue = Double.PositiveInfinity;
                        demoQueryItem.CeilingValue = m_profileAve[itemIndex] + deltaValue;
                        break;
                    default:
                        demoQueryItem.CeilingValue = m_profileAve[itemIndex] + deltaValue;
                        demoQueryItem.FloorValue = m_profileAve[itemIndex] - deltaValue;
                        break;
                }
                demoQueryItem.Average = m_profileAve[itemIndex];
                // The weighted variance is scaled by n/(n-1), where n is the number of customers.
                // In the example, 175 − 12.5² = 18.75, times 4/3 gives 25, so StdDev is 5; with
                // one customer or none it is 0.
                if (totalCustomersAmount <= 1)
                    demoQueryItem.StdDev = 0;
                else
                {
                    double coef = (double)totalCustomersAmount / ((double)totalCustomersAmount - 1);

                    demoQueryItem.StdDev = Math.Sqrt(coef * (m_profileAve2[itemIndex] - m_profileAve[itemIndex] * m_profileAve[itemIndex]));
                }
                if (FieldToProfileToLastStaticsResults == null)
                {
                    FieldToProfileToLastStaticsResults = new Dictionary<string, StatisticsResults>();
                }
                var results = m_statisticsCalcs[itemIndex].Result;
                // Items sharing a field name overwrite each other, so the last one wins.
                if (!FieldToProfileToLastStaticsResults.ContainsKey(demoQueryItem.FieldName))
                {
                    FieldToProfileToLastStaticsResults.Add(demoQueryItem.FieldName, results);
                }
                else
                {
                    FieldToProfileToLastStaticsResults[demoQueryItem.FieldName] = results;
                }
            }

            // The file is written only when the caller did not supply a DemoQueryDef; any write
            // error is rethrown as user error 80092.
            if (!m_demoQuerySetFromOutside)
            {
                try
                {
                    string s = m_demoQueryDef.GetAsText();

                    StreamWriter sw = new StreamWriter(m_outDMQFilePath);
                    sw.Write(s);
                    sw.Close();
                }
                catch (System.Exception ex)
                {
                    throw new BAGPUserInfoException(80092, ex);
                }
            }
            actionEnum.Current.Finish();
        }

        /// <summary>
        /// The returned sequence is a lazy LINQ query, so the dictionary lookups run only when the
        /// calculation method enumerates it.
        /// </summary>
        private IEnumerable<Variable> GetUsedVariables()
        {
            /**
             * Extract list of used variables
             * to subsequently aim to use it as input to calculation method.
             * If no DataCollection variables found in query item list,
             * in calculation method no additional source will be extracted apart of 
             * what is demonstrated in form. 
             */
            List<string> variableNames = new List<string>();
            for (int i = 0; i < m_demoQueryDef.QueryItemsCount; i++)
            {
                string itemFieldName = m_demoQueryDef.GetQueryItem(i).FieldName;
                if (DataCollectionHelper.IsDataCollectionVariable(itemFieldName))
                {
                    variableNames.Add(itemFieldName);
                } 
            }
            var usedVariables =
                (from vn in variableNames
                 select DataCollectionHelper.GetVariablesDict()[vn]);

            return usedVariables;
        }

        /// <summary>
        /// A field index of -1 means the value is calculated for the polygon's shape by the
        /// data-collection method; the first result is read using the name without single quotes.
        /// Otherwise the attribute is read directly. Either way the value is converted to double.
        /// </summary>
        private double GetFeatureValue(FeatureWrap glFeature, DataCollectionDemoCalcMethod demoCalcMethod, int index)
        {
            //Computing value for variable
            int glFieldIndex = m_profiledFieldIndexes[index];
            double val = 0;
            if (glFieldIndex == -1)
            {
                string dcVariableName = m_demoQueryDef.GetQueryItem(index).FieldName;
                string filteredVariableName = dcVariableName.Trim('\'');
                val = Convert.ToDouble(demoCalcMethod.CalculateGeoms
                             ( new IGeometry[] { glFeature.ShapeCopy },
                              false
                             , false)[0].get_Value(filteredVariableName));
            }
            else
            {
                val = Convert.ToDouble(glFeature.get_Value(glFieldIndex));
            }                        
            return val;
        }
        /// <summary>
        /// Static: shared by all instances and overwritten by each ExecuteFunction call.
        /// </summary>
        public static Dictionary<string, StatisticsResults> FieldToProfileToLastStaticsResults { get; private set; }

        /// <summary>
        /// Intersects whole boundary with maximum extent Customers extent if
        /// Customers layer present.
        /// </summary>
        /// <param name="wholeBoundary">geometry to restrict by Customers extent</param>
        /// <param name="customersFC">Customers layer. Could be null.</param>
        /// <param name="srOfGeoLevelFC"></param>
        /// <returns>Restricted (or unmodified if no Customers layer) geometry by new SR</returns>
        public static IGeometry GetBoundaryIntersectedWithCustomers(IGeometry wholeBoundary, IFeatureClass customersFC,
            ISpatialReference srOfGeoLevelFC)
        {
            // Cloned so that projecting the result does not change the caller's geometry. The
            // customer extent is then turned into a rectangle polygon, both shapes are brought
            // into the geography level's reference, and their intersection is returned.
            IGeometry rv = (wholeBoundary as IClone).Clone() as IGeometry;
            if (customersFC == null)
            {
                return rv;
            }
            IEnvelope envConsumers = (customersFC as IGeoDataset).Extent;
            IPolygon envConsumersPoly = new PolygonClass();
            envConsumersPoly.SpatialReference = envConsumers.SpatialReference;
            ISegmentCollection envConsumersPolyBoundaryPath = envConsumersPoly as ISegmentCollection;
            //making polygon from envelope
            envConsumersPolyBoundaryPath.SetRectangle(envConsumers);

            //transforming these shapes into the same (Geography level's) SR
            rv.Project(srOfGeoLevelFC);
            // At this point rv.SpatialReference is already srOfGeoLevelFC, so both shapes share
            // that reference before Intersect runs.
            envConsumersPoly.Project(rv.SpatialReference);


            //intersecting boundary and customers (using topology operator) envelope
            ITopologicalOperator topoOpEnv = envConsumersPoly as ITopologicalOperator;

            rv = topoOpEnv.Intersect(rv, esriGeometryDimension.esriGeometry2Dimension);
            return rv;
        }
        #endregion
        #endregion
        #region CleanUpFunction

        /// <summary>
        /// Resets per-run state so the next run re-derives the boundary and creates a new query
        /// definition. An external boundary or result object must be set again after this; the
        /// arrays are reallocated by InitFunction.
        /// </summary>
        protected override void CleanUpFunction()
        {
            base.CleanUpFunction();

            this.m_inUseSelectedCustomers = false;
            this.m_demoQuerySetFromOutside = false;
            this.m_demoQueryDef = null;
            this.m_boundaryShape = null;
            if (m_glFeatureCursor != null)
            {
                m_glFeatureCursor.Release();
            }
        }

        #endregion
        #endregion

        #region Helper Methods
        /// <summary>
        /// Returns null when no boundary layer was decoded; otherwise only the first feature of an
        /// unfiltered, recycling search supplies the boundary, and any other features are ignored.
        /// </summary>
        private IGeometry GetBoundaryShape()
        {
            if (m_inBoundaryLayer == null) return null;
            //Getting the Analysis shape
            IFeatureClass boundaryFeatureClass = m_inBoundaryLayer.FeatureClass;
            IFeatureCursor boundaryFeatureCursor = boundaryFeatureClass.Search(new QueryFilter(), true);
            return boundaryFeatureCursor.NextFeature().ShapeCopy;
        }

        private string CheckFieldsToProspect(string fieldsList)
        {
            return "";
        }

        /// <summary>
        /// Works on a clone so that narrowing SubFields to the OID (or shape) field leaves the
        /// caller's filter unchanged. With use-selected on, it counts the matching rows of the
        /// layer's selection set one by one; otherwise it uses FeatureCount on the whole class.
        /// </summary>
        private int GetCustomersCount(IQueryFilter qf)
        {
            int cnt = 0;
            IQueryFilter qfDC = (qf as IClone).Clone() as IQueryFilter;
            if (m_inCustomerLayer.FeatureClass.HasOID)
            {
                qfDC.SubFields = m_inCustomerLayer.FeatureClass.OIDFieldName;
            }
            else
            {
                qfDC.SubFields = m_inCustomerLayer.FeatureClass.ShapeFieldName;
            }
            if (m_inUseSelectedCustomers)
            {
                cnt = 0;
                IFeatureSelection featCons = m_inCustomerLayer as IFeatureSelection;
                if (featCons == null)
                {
                    // A layer that is not a feature selection, or that has no selection set,
                    // raises 80096.
                    throw new BAGPException(80096);
                }
                ISelectionSet selSet = featCons.SelectionSet;
                if (selSet == null)
                {
                    throw new BAGPException(80096);
                }
                ICursor selRowsCursor;
                selSet.Search(qfDC, true, out selRowsCursor);
                IRow tmpRow = selRowsCursor.NextRow();
                while (tmpRow != null)
                {
                    tmpRow = selRowsCursor.NextRow();
                    cnt++;
                }
                // The selection cursor is a COM object and is released here rather than left for
                // garbage collection.
                if (Marshal.IsComObject(selRowsCursor)) Marshal.ReleaseComObject(selRowsCursor);
                tmpRow = null;
                selRowsCursor = null;
            }
            else
            {
                IFeatureClass customersFC = m_inCustomerLayer.FeatureClass;
                cnt = customersFC.FeatureCount(qfDC);
            }
            return cnt;
        }

        #endregion
    }
}
