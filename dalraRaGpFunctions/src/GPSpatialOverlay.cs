/*
 * Calculates demographic summaries for each feature of an overlay layer, taking variables from a
 * BDS service layer given as the input layer or, when that parameter is empty, from the data
 * collection variables. ValidateInputLayer fills the summarization picklist from whichever source
 * applies, and InitFunction resets the per-run caches and checks the selected summarizations.
 * PrepareDataSource then stores the calculation objects returned by DataSourceInfo.Prepare, and
 * GetDemoCalcMethod picks either a data collection calculator or a per-feature calculation built
 * on those objects. The field helpers name, alias, type and scale output fields from the same
 * source. ExecuteFunction and CleanUpFunction release or clear the prepared state so that each run
 * starts fresh.
 */
using System.Collections.Generic;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.DataSourcesGDB;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using dalraRa.Common;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// The Geoprocessor function GPSpatialOverlay.
    /// Overlay boundaries, which define polygons by which to summarize demographic
    /// data, on another layer nested within those polygons, which can then be used
    /// to produce reports (GP tool) and charts and thematic maps (ArcMap front-end).
    /// </summary>
    [
    Guid("A8B879BE-BD5E-4fcf-8F33-F76A1DCBAA5F"),
    ProgId("dalraRa.Analysis.GPSpatialOverlay"),
    ComVisible(true)
    ]
    public class GPSpatialOverlay : GPSpatialOverlayBase
    {
        /// <summary>
        /// Name of the optional parameter that switches the tool between a BDS service layer and
        /// the data collection variables.
        /// </summary>
        public const string IN_INPUT_LAYER = "InputFeatureLayer";

        #region Member Variables
        private BDSLib.IBDSReader m_BDSReader;
        private IFeatureLayer m_InputLayer;
        /// <summary>
        /// Released and set to null in ExecuteFunction after the base execution.
        /// </summary>
        private BABusinessObjectsLib.IBADemoCalcDataSource m_demoCalcDatasource;
        private IFeatureClass m_stdGeoFC;
        /// <summary>
        /// Set by PrepareDataSource; when true, GetDemoCalcResult calculates from standard
        /// geography records instead of from the overlay geometry.
        /// </summary>
        private bool m_stdGeoLevelArea;
        private dalraRa.Common.MetadataValues.StdGeoLevelsMd m_stdGeoMetadata;
        private BABusinessObjectsLib.IBADemoCalcMethod m_demoCalcMethod;
        private BABusinessObjectsLib.IBAEnumIDs m_baEnumIDs;
        private BABusinessObjectsLib.IBAStdGeoLevelBasedAreasMethod m_baStdGeoMethod;
        private IPropertySet m_demoCalcProps;
        private BABusinessObjectsLib.IBADemoCalcMethodSelector m_methodSelector;

        /// <summary>
        /// Lazily filled by TryGetDecimals and reset in InitFunction, so each run reads the
        /// summarizations from the layer again.
        /// </summary>
        private BDSLib.IBDSSummarizations m_summarizations;
		/// <summary>
		/// Cache for GetDataCollectionVariables, cleared in InitFunction and CleanUpFunction so
		/// that a later run reloads the variable list.
		/// </summary>
		private Dictionary<string, dalraRa.Common.Variable> m_dataCollectionVariables;

		/// <summary>
		/// Text of the input layer value at the last validation; ValidateInputLayer rebuilds the
		/// summarization domain only when the current text differs from it.
		/// </summary>
		private string m_validatedInputLayerValueAsText;
        #endregion

        #region Class Constructor
        public GPSpatialOverlay()
        {
            // Polygon and point geometries are both accepted as valid input parameter types.
            ValidInputParameterType = 
                new ESRI.ArcGIS.Geometry.esriGeometryType[] { esriGeometryType.esriGeometryPolygon, esriGeometryType.esriGeometryPoint };
            m_name = "SpatialOverlay";
            m_displayName = RMW.GetStr("IDS_GPSPATIALOVERLAYCAPTION", this);
            m_category = "Analysis";
            m_description = RMW.GetStr("IDS_GPSODESC", this);

            m_funcFactory = FunctionFactory.FunctionFactoryClass.Instance;
            m_metadataFile = "SpatialOverlay_ba.xml";

            m_helpContext = 15010007;
        }
        #endregion

        #region Properties

        #region ParameterInfo
        /// <summary>
        /// Get GPParameters of GPOverlay
        /// </summary>
        public override ESRI.ArcGIS.esriSystem.IArray ParameterInfo
        {
            get
            {
                try
                {
                    // Clear parameters first
                    m_paramsSupport.Clear();

                    // The parameter list is cleared and rebuilt on every read of this property, in
                    // this order: input layer, overlay layer, append flag, selected-features flag,
                    // summarizations, output feature class.
                    IGPParameterEdit inLayerParam = m_paramsSupport.CreateInputFLParam(IN_INPUT_LAYER, RMW.GetStr("IDS_GPPARAMINPUTLAYER", this));
                    m_paramsSupport.AddParameter(inLayerParam);
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_OVERLAY_LAYER, RMW.GetStr("IDS_GPPARAMOVERLAYLAYER", this)));
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_APPEND_DATA, RMW.GetStr("IDS_GPPARAMAPPENDDATA", this), false));
                    // The selected-features flag is added together with the overlay layer
                    // parameter name.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_SELECTED_FEATURES, RMW.GetStr("IDS_SELECTED_FEATURE_ONLY", this), false),
                        IN_OVERLAY_LAYER);

                    IGPParameterEdit summParam = m_paramsSupport.CreateInputMultiValueParam(IN_SELECTED_SUMMARIZATIONS,
                        RMW.GetStr("IDS_GPPARAMSELECTEDSUMM", this), new ESRI.ArcGIS.Geoprocessing.GPStringTypeClass());
                    // If the list control class cannot be created, the exception is swallowed and
                    // the parameter keeps its default control.
                    try
                    {
                        summParam.ControlCLSID = m_paramsSupport.CreateUID("esriGeoprocessingUI.MdListCtrl");
                    }
                    catch
                    {
                        // ignore exceptions here
                    }

                    // The summarization parameter is added together with both layer parameter
                    // names, because its choices come from the input layer and ValidateInputLayer
                    // sets its domain.
                    m_paramsSupport.AddParameter(summParam, IN_INPUT_LAYER, IN_OVERLAY_LAYER);

                    IGPParameterEdit outputFCParam = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_GPPARAMOUTPUTFC", this));
                    m_paramsSupport.AddParameter(outputFCParam, IN_OVERLAY_LAYER);

                    m_paramsSupport.RearrangeParameters();
                }
                catch (Exception ex)
                {
                    // On error the dialog is shown and whatever parameters were added before the
                    // failure are still returned below.
                    MsgUtilities.ShowErrorDlg(ex);
                }
                return m_paramsSupport.Parameters;
            }
        }

        #endregion //ParameterInfo

        #endregion

        #region Protected Members
        protected override bool InitFunction(IGPMessages messages)
        {
            // Per-run caches are cleared first so that variables and summarizations are read again
            // for this run.
            m_summarizations = null;
            m_dataCollectionVariables = null;
            IGPValue inputFL = m_paramsSupport.UnpackGPValue(IN_INPUT_LAYER);
            // With no input layer the data collection variables are used, so there is no BDS
            // reader and only the base initialization applies.
            if (inputFL.IsEmpty())
            {
                m_BDSReader = null;
                return base.InitFunction(messages);
            }

            // validate bds input layer
            m_InputLayer = m_paramsSupport.DecodeFeatureLayer(IN_INPUT_LAYER);

            m_BDSReader = dalraRa.Common.Utilities.GetBDSReader(m_InputLayer);

            // The BDS reader is obtained before base initialization, so the base validation runs
            // with the reader already set.
            bool baseValid = base.InitFunction(messages);

            if (!baseValid)
            {
                return false;
            }

            if (!dalraRa.Common.DatasetUtilities.IsDatasetAvailable)
            {
                // if we have no active dataset then we can not use variables from service layers with no base type (they come from ba_data.dbo.vars table).
                // Note: service layers wich contain data based on STDGEOLEVEL has base type STDGEOLEVEL and data provider calls DCGetDemographicData with a variable list directly
                //  if the a STDGEOLEVEL is a polygon than it's all right because it knows where to find the values. 
                //  if the STDGEOLEVEL is point based it doesn't know and reports a meassage to the user.
                // So the function checks only non-stdgeolevel layers
                for (int i = 0; i < m_BDSReader.Summarizations.Count; i++)
                {
                    BDSLib.IBDSSummarization bdsSummarization = m_BDSReader.Summarizations.GetSum(i);
                    int index = m_SelectedSummarizations.IndexOf(bdsSummarization.Name);
                    // An error is added for each summarization that is selected and whose base
                    // type is set to something other than GEOM or NONE; for example, a base type
                    // of GEOM passes, while any other non-empty value produces message 80309.
                    if ((index >= 0) && (bdsSummarization.BaseType != BASE_TYPE_GEOM && bdsSummarization.BaseType != BASE_TYPE_NONE && !string.IsNullOrEmpty(bdsSummarization.BaseType)))
                    {
                        MessageManager.AddMessage2Args(esriGPMessageType.esriGPMessageTypeError, 80309,
                                bdsSummarization.Name, // smname
                                bdsSummarization.BaseType, // basetype
                                messages);
                    }
                }
            }

            // The messages added in the loop do not change this return value.
            return true;
        }

        protected override void ExecuteFunction(IGPMessages messages)
        {
            // The COM objects below are released only after the base execution has finished using
            // them, and the fields are nulled so they are not released twice.
            base.ExecuteFunction(messages);

            if (m_demoCalcMethod != null)
            {
                if (Marshal.IsComObject(m_demoCalcMethod)) Marshal.ReleaseComObject(m_demoCalcMethod);
                m_demoCalcMethod = null;
            }

            if (m_demoCalcDatasource != null)
            {
                if (Marshal.IsComObject(m_demoCalcDatasource)) Marshal.ReleaseComObject(m_demoCalcDatasource);
                m_demoCalcDatasource = null;
            }
        }

        protected override void CleanUpFunction()
        {
            // Clears the objects stored by PrepareDataSource and the variable cache before the
            // base cleanup runs.
            m_stdGeoFC = null;
            m_stdGeoMetadata = null;
            m_demoCalcMethod = null;
            m_baEnumIDs = null;
            m_baStdGeoMethod = null;
            m_methodSelector = null;
            m_dataCollectionVariables = null;
            base.CleanUpFunction();
        }

        protected override IEnumerable<IEnumerable<IFeature>> EnumChunksOfFeatures(dalraRa.Common.ClonableCursorProvider<IFeatureCursor> cursorProvider)
        {
            // Features are grouped into lists of up to bufferSize; for example, with a size of 3
            // and seven features, the chunks hold 3, 3 and 1 feature. This class uses a size of 1,
            // so each chunk holds a single feature.
            int bufferSize = GetPreferredBufferSize();
            // The same list is yielded and then cleared, so a consumer must finish with each chunk
            // before it asks for the next one.
            var features = new List<IFeature>(bufferSize);

            // A cloned cursor is used, so this enumeration keeps its own position in the cursor
            // provider's results.
            IFeatureCursor cursor = cursorProvider.CloneCursor();
            
            IFeature feature = null;
            while ((feature = cursor.NextFeature()) != null)
            {
                if (features.Count == bufferSize)
                {
                    yield return features;
                    features.Clear();
                }

                features.Add(feature);
            }

            // Yields the final partial chunk; nothing is yielded when the cursor returns no
            // features.
            if (features.Count > 0)
            {
                yield return features;
            }

            // The cursor is released after the last chunk, once the enumeration has run to its
            // end.
            if (Marshal.IsComObject(cursor)) Marshal.ReleaseComObject(cursor);
        }

        protected BABusinessObjectsLib.IBADemoCalcSummary GetDemoCalcResult(IFeature featureFromOverlayLayer)
        {
            BABusinessObjectsLib.IBADemoCalcSummary summary = null;

            if (m_stdGeoLevelArea)
            {
                // Version compares numerically by component, so metadata version "9.10" counts as
                // at least "9.2" and takes the path by object ID, while "9.1" or an empty version
                // falls back to calculating from the feature itself.
                if (!string.IsNullOrEmpty(m_stdGeoMetadata.MetadataVersion) 
                    && new Version(m_stdGeoMetadata.MetadataVersion) >= new Version("9.2"))
                {
                    // The enumerator of IDs is reinitialized from the overlay class metadata for
                    // this feature's object ID, then the standard geography method sums those
                    // records.
                    m_baEnumIDs.InitFromMetadata(((IFeatureClass)m_OverlayLayer.FeatureClass) as IMetadata, featureFromOverlayLayer.OID, m_stdGeoFC);
                    summary = m_baStdGeoMethod.CalculateByOIDs(m_baEnumIDs as IEnumIDs, m_stdGeoFC, true);
                }
                else
                {
                    summary = m_demoCalcMethod.CalculateFeature(featureFromOverlayLayer, true);
                }
            }
            else
            {
                // Set before every calculation so the method selector sees whether a dataset is
                // currently available.
                m_demoCalcProps.SetProperty("IsNoActiveDataset", !dalraRa.Common.DatasetUtilities.IsDatasetAvailable);

                // ShapeCopy gives a geometry owned by this method, so it is released once the
                // calculation has returned.
                IGeometry queryGeom = featureFromOverlayLayer.ShapeCopy;
                summary = RunDemographyCalculator(m_methodSelector, m_demoCalcMethod, m_demoCalcProps, queryGeom);
                if (Marshal.IsComObject(queryGeom)) Marshal.ReleaseComObject(queryGeom);
            }
            
            return summary;
        }

        protected override string GetSummarizationName(string srcFieldName)
        {
            string sumName = srcFieldName;
            // With a BDS reader, the output field name already is the summarization name.
            if (m_BDSReader != null)
            {
                return sumName;
            }

            // dc helper detects if variable is stdgeolevel or non-stdgeolevel
            dalraRa.Common.DataCollectionHelper.DCVariableInfo variable = new dalraRa.Common.DataCollectionHelper.DCVariableInfo(srcFieldName);
            return variable.VariableName;
        }

        /// <summary>
        /// Returns the alias from the BDS summarizations or from the data collection variables;
        /// when the name is not found, the variable name itself is returned.
        /// </summary>
        protected override string GetSummarizationAlias(string variableName)
        {
            string sumName = variableName;
            if (m_BDSReader != null)
            {
                int i = m_BDSReader.Summarizations.FindSummarization(variableName);
                
                if (i != -1)
                {
                    sumName = m_BDSReader.Summarizations.GetSum(i).Alias;
                }
            }
            else
            {
                Dictionary<string, dalraRa.Common.Variable> variables = GetDataCollectionVariables();
                dalraRa.Common.Variable variable;
                
                if (variables.TryGetValue(variableName, out variable))
                {
                    sumName = variable.Alias;
                }
            }

            return sumName;
        }

        protected override void PrepareDataSource()
        {
            // With no input layer, the data collection calculator from GetDemoCalcMethod is used
            // and none of these objects are needed.
            if (m_paramsSupport.IsParameterEmpty(IN_INPUT_LAYER))
            {
                return;
            }

            var di = dalraRa.ReportingRuntime.DataSourceInfo.Prepare(
                m_InputLayer.FeatureClass,
                m_OverlayLayer.FeatureClass,
                m_SelectedSummarizations, m_trackCancel);
            m_demoCalcMethod = di.demoCalcMethod;
            m_methodSelector = di.methodSelector;
            m_stdGeoLevelArea = di.isStdGeoLevelArea;
            m_baStdGeoMethod = di.baStdGeoMethod;
            m_stdGeoFC = di.stdGeoFC;
            m_stdGeoMetadata = di.stdGeoMetadata;
            m_baEnumIDs = di.baEnumIDs;
            m_demoCalcProps = di.demoCalcProps;
        }

        /// <summary>
        /// Gives other callers the same preparation without creating this tool.
        /// </summary>
        public static dalraRa.ReportingRuntime.DataSourceInfo PrepareDataSource(IFeatureClass inputFC, IFeatureClass overlayFC, List<string> summarizations, ITrackCancel trackCancel)
        {
            return dalraRa.ReportingRuntime.DataSourceInfo.Prepare(inputFC, overlayFC, summarizations, trackCancel);
        }
        #endregion

        private BABusinessObjectsLib.IBADemoCalcSummary RunDemographyCalculator(
            BABusinessObjectsLib.IBADemoCalcMethodSelector methodSelector,
            BABusinessObjectsLib.IBADemoCalcMethod method,
            IPropertySet demoCalcProps, IGeometry geometry)
        {
            // When no fixed method was prepared, the selector chooses one for this geometry and
            // properties. The choice is kept in the local parameter only, so m_demoCalcMethod
            // stays null and a method is chosen again for each geometry.
            if (method == null)
            {
                method = methodSelector.FindBestMethod(geometry, demoCalcProps);
            }

            return method.CalculateGeom(geometry, true);
        }

        /// <summary>
        /// Builds a field definition for a summarization, either from data collection metadata or
        /// from the input layer's display feature class; null means the name is unknown.
        /// </summary>
        protected override IField GetFieldByName(string fieldName)
        {
            if (m_paramsSupport.IsParameterEmpty(IN_INPUT_LAYER))
            {
                // read info from DC
                var dcInfo = new dalraRa.Common.DataCollectionHelper.DCVariableInfo(fieldName);

                if (!dcInfo.VariableExists)
                {
                    return null;
                }

                var mdField = dcInfo.CalculatorField;

                IFieldEdit dcField = new FieldClass();
                InitDefaultSummarizationField(dcField);

                dcField.Name = mdField.Name;
                dcField.AliasName = mdField.Alias;
                
                // When the metadata gives no type, the field defaults to double.
                var dataType = mdField.Type.HasValue ? mdField.Type.Value : dalraRa.ReportingCoreBase.DataType.ESRI_FIELD_TYPE_DOUBLE;
                var dcType = dalraRa.Common.EsriTypeConvert.GetEsriType(dataType);
                dcField.Type = dcType;

                // String fields get the default length from the shared constants.
                if (dcType == esriFieldType.esriFieldTypeString)
                {
                    dcField.Length = dalraRa.Common.Constants.DEFAULT_STRING_FIELD_LENGTH;
                }

                return dcField;
            }

            var inputFC = ((IGeoFeatureLayer)m_InputLayer).DisplayFeatureClass;
            var Fields = inputFC.Fields;
            int idx = Fields.FindField(fieldName);

            if (idx < 0)
            {
                return null;
            }

            return Fields.get_Field(idx);
        }

        /// <summary>
        /// Leaves the field unchanged when no decimal count is known for the summarization.
        /// </summary>
        protected override void SetCorrectFieldScale(IFieldEdit field, string summarizationName)
        {
            int decimals = 0;

            // try to get Decimals value for variable from current connected service layer
            // or try to look for message in DC (if dataset is not connected)
            if (!TryGetDecimals(summarizationName, out decimals))
                return;

            // small fix for SQL Server Settings. In this place Scale < 0
            // throw exception. We should change it to 0. If we set zero
            // ArcGIS will convert this field into integer.
            if (decimals < 0 && m_wsType == dalraRa.Common.DBUtilities.WorkspaceType.SQL_SERVER)
                decimals = 0;

            field.Scale = decimals;

            // On SQL Server, a double with zero decimals gets precision 0; otherwise a field with
            // decimals and no precision gets precision 20. For example, 2 decimals with precision
            // 0 gives scale 2 and precision 20.
            if (decimals == 0 && field.Type == esriFieldType.esriFieldTypeDouble && m_wsType == dalraRa.Common.DBUtilities.WorkspaceType.SQL_SERVER)
            {
                field.Precision = 0;
            }
            else if (decimals > 0 && field.Precision == 0)
            {
                field.Precision = 20;
            }
        }

        private bool TryGetDecimals(string variableName, out int decimals)
        {
            // A null input layer means data collection mode; a name missing from the dictionary
            // throws, and the catch turns that into false with 0 decimals.
            if (m_InputLayer == null)
            {
                // try to read decimals from DataCollection
                try
                {
                    var dcVars = GetDataCollectionVariables();
                    var variable = dcVars[variableName];
                    decimals = variable.Decimals;
                }
                catch
                {
                    decimals = 0;
                    return false;
                }
                return true;
            }

            // try to read Decimals property from service layer
            if (m_summarizations == null)
            {
                m_summarizations = dalraRa.Common.DBUtilities.GetBDSSummarizations(m_InputLayer.FeatureClass);
            }

            // The summarizations can still be null after the lookup, in which case the method
            // returns false with 0 decimals.
            if (m_summarizations != null)
            {
                int sumId = m_summarizations.FindSummarization(variableName);

                if (sumId >= 0)
                {
                    BDSLib.BDSSummarization sum = m_summarizations.GetSum(sumId);
                    // The decimal count comes from the summarization's default decimal places.
                    decimals = ((BDSLib.IBDSSummarizationDefaults)sum).DefaultDecimalPlaces;
                    return true;
                }
            }
                        
            decimals = 0;
            return false;
        }

        /// <summary>
        /// Clears any previous error on the input layer, then rebuilds the summarization domain
        /// only when the parameter has not been validated or its text has changed since the last
        /// rebuild.
        /// </summary>
        protected override void ValidateInputLayer()
        {
            // validate bds input layer
            m_paramsSupport.SetGoodParameter(IN_INPUT_LAYER);
            IGPParameter inputParam = m_paramsSupport.Name2Parameter(IN_INPUT_LAYER);
            
            if (!inputParam.HasBeenValidated ||
                inputParam.Value.GetAsText() != m_validatedInputLayerValueAsText)
            {
                IEnumerable<string> summaryNames = null;

                // With an empty input layer, the domain lists every data collection variable and
                // m_InputLayer is cleared, which TryGetDecimals relies on to select data
                // collection mode.
                if (m_paramsSupport.IsParameterEmpty(IN_INPUT_LAYER))
                {
                    // get data collection variables
                    summaryNames = dalraRa.Common.DataCollectionHelper.GetVariables().Select(x => x.Name);
                    m_InputLayer = null;
                }
                else
                {
                    m_InputLayer = m_paramsSupport.DecodeFeatureLayer(IN_INPUT_LAYER);

                    // A layer that is not BDS marks the parameter bad, which leads to the domain
                    // being cleared in the else branch.
                    if (!dalraRa.Common.Utilities.IsLayerBDS(m_InputLayer))
                    {
                        m_paramsSupport.SetBadParameter(IN_INPUT_LAYER, dalraRa.Common.RMW.IDS_GP_INVALID_INPUT_LAYER_METHOD);
                    }

                    if (m_InputLayer != null && !m_paramsSupport.IsParameterBad(IN_INPUT_LAYER))
                    {
                        var bdsreaderSum = dalraRa.Common.DBUtilities.GetBDSSummarizations(m_InputLayer.FeatureClass);

                        // Builds the sequence of summarization names by index from 0 to Count - 1.
                        summaryNames = dalraRa.Common.Utilities.MakeSequence(i => bdsreaderSum.GetSum(i), bdsreaderSum.Count)
                            .Select(sum => sum.Name);
                    }
                    else
                    {
                        m_paramsSupport.SetDomain(IN_SELECTED_SUMMARIZATIONS, null);
                    }
                }

                if (summaryNames != null)
                {
                    // Each name is used as both the code and the displayed value.
                    var domain = new GPCodedValueDomain();

                    foreach (string name in summaryNames)
                    {
                        domain.AddStringCode(name, name);
                    }

                    m_paramsSupport.SetDomain(IN_SELECTED_SUMMARIZATIONS, (IGPDomain)domain);
                }
                // Recorded after a rebuild, so validating again with the same input layer text
                // skips all of this work.
                m_validatedInputLayerValueAsText = inputParam.Value.GetAsText();
            }
        }

        protected override void AddAdditionalFields(IFieldsEdit Fields)
        {
            base.AddAdditionalFields(Fields);
        }

        /// <summary>
        /// Writes the aggregation method only when the summary supports IBADemoCalcSummary7, the
        /// method is not null and the output has the method info field; otherwise the buffer is
        /// left untouched.
        /// </summary>
        protected override void SetAdditionFieldsValuesForSummary(IFeatureBuffer featureBuffer, BABusinessObjectsLib.IBADemoCalcSummary summary)
        {
            var baDemoCalcSummary = summary as BABusinessObjectsLib.IBADemoCalcSummary7;
            if (baDemoCalcSummary != null && baDemoCalcSummary.AggregationMethod != null)
            {
                int iDCMethodInfoIndex = featureBuffer.Fields.FindField(dcMethodInfoFieldName);
                if (iDCMethodInfoIndex >= 0)
                {
                    featureBuffer.set_Value(iDCMethodInfoIndex, baDemoCalcSummary.AggregationMethod);
                }
            }
        }

        protected override Func<IEnumerable<IFeature>, IEnumerable<dalraRa.Common.DemocalcResult>> GetDemoCalcMethod()
        {
            Func<IEnumerable<IFeature>, IEnumerable<dalraRa.Common.DemocalcResult>> method;
            var inputFL = m_paramsSupport.UnpackGPValue(IN_INPUT_LAYER);
            
            // Data collection mode: a variable name missing from the dictionary throws when the
            // selected variables are enumerated.
            if (inputFL.IsEmpty())
            {
                var variables = GetDataCollectionVariables();

                // create list of selected variables
                var selectedVariables = m_SelectedSummarizations.Select(varName => variables[varName]);

                var demoMethod = new dalraRa.ReportingRuntime.DataCollectionDemoCalcMethod(selectedVariables);
                // The calculator's cached data is cleared through the cleanup handler registered
                // here.
                AddCleanupHandler(() => demoMethod.CleanUpCachedData());

                method = features =>
                {
                    // The chunk is turned into an array so the same features can be passed to the
                    // calculator and then paired with its summaries by position; a null chunk
                    // becomes an empty array.
                    IFeature[] featureArray = features != null ? features.ToArray() : new IFeature[0];
                    // Zip pairs the features and summaries in order and stops at the end of the
                    // shorter sequence.
                    return featureArray.Zip(
                        (IEnumerable<BABusinessObjectsLib.IBADemoCalcSummary>)demoMethod.CalculateFeatures(featureArray, false, false),
                        (f, sum) => new dalraRa.Common.DemocalcResult(f, sum));
                };
            }
            else
            {
                // Service layer mode: each feature is calculated on its own through
                // GetDemoCalcResult.
                method = GetDemoCalcResults;
            }

            return method;
        }

        /// <summary>
        /// Lazily yields one result per feature, so each calculation runs only when the caller asks
        /// for the next result.
        /// </summary>
        protected override IEnumerable<dalraRa.Common.DemocalcResult> GetDemoCalcResults(IEnumerable<IFeature> featureFromOverlayLayer)
        {
            foreach (var feature in featureFromOverlayLayer) // no need to compare with null
            {
                yield return new dalraRa.Common.DemocalcResult(feature, GetDemoCalcResult(feature));
            }
        }

        protected override int GetPreferredBufferSize()
        {
            // A size of 1 makes EnumChunksOfFeatures yield one feature per chunk.
            return 1;
        }

		protected Dictionary<string, dalraRa.Common.Variable> GetDataCollectionVariables()
		{
			// The dictionary is loaded once and reused until InitFunction or CleanUpFunction
			// clears it.
			if (m_dataCollectionVariables == null)
			{
				m_dataCollectionVariables = dalraRa.Common.DataCollectionHelper.GetVariablesDict();
			}
			return m_dataCollectionVariables;
		}

        /// <summary>
        /// InitFunction uses this and BASE_TYPE_NONE as the base types that need no active dataset.
        /// </summary>
        public static string BASE_TYPE_GEOM = "GEOM";

        public static string BASE_TYPE_NONE = "NONE";
    }

	/// <summary>
	/// Holds an id, title, modified value and owner as public fields, with no behavior of its own.
	/// </summary>
	public class DataCollectionInfo
	{
		public string id;
		public string title;
		public long modified;
		public string owner;
	}
}
