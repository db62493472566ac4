/*
 * Replaces a feature layer's renderer with a pie or bar chart renderer built from chosen numeric
 * fields. ParameterInfo declares the layer, chart type, field list, selected-only flag and color
 * ramp parameters. Validate checks them while the user edits, and InitFunction copies the final
 * values into the m_ fields that every later step reads. ExecuteFunction then adds each field to a
 * ChartRenderer, takes the chart's maximum value from a statistics dataset built from the layer,
 * gives each field one fill color from the ramp, and refreshes the document. TMChartType supplies
 * the two chart-type names, which serve as the coded-value domain and also decide between pie and
 * bar symbols.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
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
    /// The GPThematicMappingChart class.
    /// </summary>
    [Guid("50452891-D57D-4d3f-9C07-1782BEEA9C39"), ProgId("dalraRa.BA9ThematicMapping.GPThematicMappingChart")]
    public class GPThematicMappingChart: BaseGPFunction, IGPToolBackground
    {
        /// <summary>
        /// The IN_LAYER
        /// </summary>
        public const string IN_LAYER = "InputFeatureLayer";

        /// <summary>
        /// The IN_FIELDS
        /// </summary>
        public const string IN_FIELDS = "SelectedFields";

        private const int fieldsParameterErrorCode = 2;

        /// <summary>
        /// The features filter parameter name
        /// </summary>
        public const string featuresFilterParameterName = "FeaturesFilterParameterName";

        /// <summary>
        /// The IN_COLOR_SCHEME
        /// </summary>
        public const string IN_COLOR_SCHEME = "ColorScheme";

        private const int colorSchemeParameterErrorCode = 4;

        /// <summary>
        /// The IN_CHART_TYPE
        /// </summary>
        public const string IN_CHART_TYPE = "ChartType";

        private const int chartTypeParameterErrorCode = 5;

        private const int HELP_CONTEXT = 15080003;

        private const string METADATA_FILE = "SymbolizeByChart_ba.xml";
        private const string CATEGORY = "Thematic Mapping";
        /// <summary>
        /// These readonly strings get their text in the constructor from RMW.GetStr; readonly
        /// allows assignment only at the declaration or in a constructor.
        /// </summary>
        private readonly string DESCRIPTION = "";
        private readonly string DISPLAY_NAME = "";

        private readonly string chartTypeParameterError = "";
        private readonly string colorSchemeParameterError = "";
        private readonly string fieldsParameterError = "";
        private readonly string NAME = "SymbolizeByChart";
        /// <summary>
        /// Host application object captured in InitFunction and passed to the dataset-creation and
        /// color-ramp helpers.
        /// </summary>
        private object m_Application;

        /// <summary>
        /// These five fields hold the parameter values copied in InitFunction. The chart-building
        /// methods read these fields rather than the parameter array, so they hold meaningful
        /// values only after InitFunction has returned true.
        /// </summary>
        private IFeatureLayer m_FeatureLayer;
        private string[] m_FieldsNames;
        private bool m_UseOnlySelectedFeatures;
        private string m_ColorScheme;
        private string m_ChartType;

        /// <summary>
        /// Initializes a new instance of the <see cref="GPThematicMappingChart"/> class.
        /// </summary>
        public GPThematicMappingChart()
        {
            // Description and display name use the same resource key, so both show the same text.
            DESCRIPTION = RMW.GetStr("IDS_SYMBOLIZE_BY_CHART", this);
            DISPLAY_NAME = RMW.GetStr("IDS_SYMBOLIZE_BY_CHART", this);
            chartTypeParameterError = RMW.GetStr("IDS_THERE_ARE_SOME_ERROR", this);
            colorSchemeParameterError = RMW.GetStr("IDS_THERE_ARE_SOME_ERROR", this);
            fieldsParameterError = RMW.GetStr("IDS_THERE_ARE_SOME_ERROR", this);
            // Hands the tool's identity, category, metadata file and help context to the
            // base-class fields.
            m_name = NAME;
            m_displayName = DISPLAY_NAME;
            m_category = CATEGORY;
            m_description = DESCRIPTION;
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = METADATA_FILE;
            m_helpContext = HELP_CONTEXT;
        }

        /// <summary>
        /// Gets the parameter info.
        /// </summary>
        /// <value>The parameter info.</value>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // The getter rebuilds the whole list on every access, so it clears first;
                    // without this, parameters would pile up across calls.
                    m_paramsSupport.Clear();
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam
                                                     (IN_LAYER, RMW.GetStr("IDS_INPUT_LAYER", this)));
                    // The domain limits the chart type to the two TMChartType entries. Name is the
                    // stored code and DisplayName is the label shown; Validate and
                    // CreateChartSymbol compare against Name.
                    IGPCodedValueDomain chartTypeDomain = new GPCodedValueDomainClass();
                    chartTypeDomain.AddStringCode(TMChartType.PieChart.Name, TMChartType.PieChart.DisplayName);
                    chartTypeDomain.AddStringCode(TMChartType.BarChart.Name, TMChartType.BarChart.DisplayName);

                    // "Chart Type"
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam
                                                     (IN_CHART_TYPE, "Chart Type", chartTypeDomain,
                                                      TMChartType.PieChart.Name));
                    // Only integer, small integer, single, double and OID fields may be picked, so
                    // every charted value is numeric.
                    IGPFieldDomain chartFieldsTypes = new GPFieldDomainClass();
                    chartFieldsTypes.AddType(esriFieldType.esriFieldTypeInteger);
                    chartFieldsTypes.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    chartFieldsTypes.AddType(esriFieldType.esriFieldTypeSingle);
                    chartFieldsTypes.AddType(esriFieldType.esriFieldTypeDouble);
                    chartFieldsTypes.AddType(esriFieldType.esriFieldTypeOID);
                    IGPParameterEdit par = m_paramsSupport.CreateInputMultiValueParam
                        (IN_FIELDS, RMW.GetStr("IDS_CHART_FIELDS", this), new FieldTypeClass());
                    // If creating the control UID throws, the empty catch keeps the default
                    // control, and the parameter is still added below.
                    try
                    {
                        par.ControlCLSID = m_paramsSupport.CreateUID
                            ("esriGeoprocessingUI.MdFieldListCtrl");
                    }
                    catch { ;}
                    par.Domain = (IGPDomain)chartFieldsTypes;
                    // The array names IN_LAYER as the parameter this one is tied to, so the list
                    // of fields comes from the chosen layer.
                    m_paramsSupport.AddParameter(par, new[] {IN_LAYER});
                    // "Use only selected features"
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam
                                                     ("UseSelectedFeatures",
                                                      RMW.GetStr("IDS_USE_SELECTED_FEATURE", this), false),
                                                 new[] {IN_LAYER});
                    IGPParameterEdit colorCtrlPar = m_paramsSupport.CreateInputStringParam
                        (IN_COLOR_SCHEME, RMW.GetStr("IDS_COLOR_RAMP", this), "");
                    try
                    {
                        colorCtrlPar.ControlCLSID = m_paramsSupport.CreateUID
                                                         ("dalraRa.Controls.GPControls.GPColorRampCtrl");
                    }
                    catch { ;}
                    // Marked optional, so an empty ramp name is accepted; FillChartSymbol still
                    // passes m_ColorScheme to the color lookup.
                    colorCtrlPar.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    ArrayList stylesList = ThematicMappingUtilities.GetStyleGaleryItems
                        (Utilities.GetApplicationObject());
                    // The chartTypeDomain variable is reused for a new domain that lists the style
                    // gallery items, with each value used as both code and label.
                    chartTypeDomain = new GPCodedValueDomainClass();
                    foreach (string val in stylesList)
                    {
                        chartTypeDomain.AddStringCode(val, val);
                    }
                    colorCtrlPar.Domain = (IGPDomain)chartTypeDomain;
                    m_paramsSupport.AddParameter(colorCtrlPar);
                }
                catch (Exception exception)
                {
                    // After a failure the dialog is shown, and the getter still returns whatever
                    // parameters were added before the exception.
                    MsgUtilities.ShowErrorDlg(exception);
                }
                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Validates the specified paramvalues.
        /// </summary>
        /// <param name="paramvalues">The paramvalues.</param>
        /// <param name="updateValues">if set to <c>true</c> [update values].</param>
        /// <param name="envMgr">The env mgr.</param>
        /// <returns>IGPMessages.</returns>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            using (new WaitCursor())
            {
                try
                {
                    base.Validate(paramvalues, updateValues, envMgr);
                    // flags is passed by ref to the Test helpers and ORed with the result of
                    // TestStringParam.
                    bool flags = false;
                    // The layer checks run when the layer parameter has not yet been validated or
                    // when updateValues is false, so an already validated layer is not tested
                    // again during updates.
                    if (!m_paramsSupport.Name2Parameter(IN_LAYER).HasBeenValidated ||
                        !updateValues)
                    {
                        // Only point, multipoint and polygon layers are accepted.
                        m_paramsSupport.TestGeometryType(IN_LAYER, new[]
                                                                       {
                                                                           esriGeometryType.esriGeometryPoint,
                                                                           esriGeometryType.esriGeometryMultipoint,
                                                                           esriGeometryType.esriGeometryPolygon
                                                                       }, ref flags);
                        IFeatureLayer fclass = m_paramsSupport.DecodeFeatureLayer
                            (IN_LAYER);
                        // A layer that decodes but that FindMapLayer cannot find by name in the
                        // map is marked bad; a null decode skips this check.
                        if (fclass != null &&
                            m_ipGPUtilities.FindMapLayer(fclass.Name) == null)
                        {
                            //The selected layer is not part of the Arcmap map document
                            m_paramsSupport.SetBadParameter(IN_LAYER, 80269);
                        }
                    }
                    m_paramsSupport.TestUseSelectedOnlyParameter
                        ("UseSelectedFeatures", updateValues, ref flags);
                    flags |= m_paramsSupport.TestStringParam(IN_CHART_TYPE, TMChartType.PieChart.Name);
                    ArrayList fieldsNames = m_paramsSupport.GetMultiValuesList
                        (IN_FIELDS);
                    // The chart type is read here so the field-count rule follows the current
                    // choice: pie needs two or more fields, anything else needs one or more. For
                    // example, one field with Pie Chart is flagged, while the same field with Bar
                    // Chart passes.
                    m_ChartType = m_paramsSupport.GetStringValue(IN_CHART_TYPE);
                    if (m_ChartType == TMChartType.PieChart.Name)
                    {
                        if (fieldsNames.Count < 2)
                        {
                            //"You must include at least two fields when you create a pie chart."
                            m_paramsSupport.SetBadParameter(IN_FIELDS, 80271);
                        }
                    }
                    else if (fieldsNames.Count < 1)
                    {
                        //"You must include at least one field when you create a bar chart."
                        m_paramsSupport.SetBadParameter(IN_FIELDS, 80270);
                    }
                }
                catch (Exception exception)
                {
                    // Exceptions go to an error dialog, and the messages gathered so far are still
                    // returned.
                    MsgUtilities.ShowErrorDlg(exception);
                }
            }
            return m_paramsSupport.ParamMessages;
        }

        /// <summary>
        /// Initializes the function.
        /// </summary>
        /// <param name="messages">The messages.</param>
        /// <returns><c>true</c> if the function was initialized, <c>false</c> otherwise.</returns>
        protected override bool InitFunction(IGPMessages messages)
        {
            // If base initialization fails, it returns false without reading any parameters.
            if (!base.InitFunction(messages))
                return false;

            m_FeatureLayer = m_paramsSupport.DecodeFeatureLayer(IN_LAYER);
            m_UseOnlySelectedFeatures = m_paramsSupport.GetBoolValue("UseSelectedFeatures");
            m_ChartType = m_paramsSupport.GetStringValue(IN_CHART_TYPE);
            m_ColorScheme = m_paramsSupport.GetStringValue(IN_COLOR_SCHEME);

            ArrayList fieldsList = m_paramsSupport.GetMultiValuesList(IN_FIELDS);
            // CopyTo into a string array throws if any item in the list is not a string.
            m_FieldsNames = new string[fieldsList.Count];
            fieldsList.CopyTo(m_FieldsNames);

            m_Application = Utilities.GetApplicationObject();

            return true;
        }

        /// <summary>
        /// Does the main processing of the GP function.
        /// </summary>
        /// <param name="messages"></param>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            base.ExecuteFunction(messages);
            // Setting the renderer needs the IGeoFeatureLayer interface of the layer decoded in
            // InitFunction.
            IGeoFeatureLayer featureLayer = m_FeatureLayer as IGeoFeatureLayer;
            // CreateChartRenderer does all the work, including the statistics pass for the chart
            // maximum, before the renderer is assigned.
            featureLayer.Renderer = CreateChartRenderer();
            featureLayer.RendererPropertyPageClassID = RendererUtilities.s_graduatedColorPropertyPageClassUID;
            // Refreshing the document makes the new symbology visible.
            ThematicMappingUtilities.RefreshDocument(Utilities.GetMxDocumentObject());
        }

        /// <summary>
        /// Cleans up function.
        /// </summary>
        protected override void CleanUpFunction()
        {
            // Completes the progressor before the base cleanup runs.
            ProgressorUtilities.CompleteProgressor(m_trackCancel);
            base.CleanUpFunction();
        }

        /// <summary>
        /// Builds a new field collection from the layer's field objects, looked up by name in the
        /// display feature class in m_FieldsNames order. GetNewFieldName relies on these positions
        /// to map each name onto the statistics dataset's fields.
        /// </summary>
        private IFieldsEdit GetSelectedFields()
        {
            var fields = (IFieldsEdit) new FieldsClass();
            var geoFeatureLayer = m_FeatureLayer as IGeoFeatureLayer;
            IFields tableFields = geoFeatureLayer.DisplayFeatureClass.Fields;
            foreach (string t in m_FieldsNames)
                fields.AddField(tableFields.get_Field(tableFields.FindField(t)));
            return fields;
        }

        private IChartSymbol CreatePieChartSymbol()
        {
            IPieChartSymbol pieChartSymbol = new PieChartSymbolClass();
            pieChartSymbol.UseOutline = false;
            return (IChartSymbol)pieChartSymbol;
        }

        private IChartSymbol CreateBarChartSymbol()
        {
            IBarChartSymbol barChartSymbol = new BarChartSymbolClass();
            barChartSymbol.Width = 6.0;
            return (IChartSymbol)barChartSymbol;
        }

        /// <summary>
        /// Any chart type other than the Pie Chart name, null included, yields a bar symbol.
        /// </summary>
        private IChartSymbol CreateChartSymbol()
        {
            IChartSymbol chartSymbol;
            if (m_ChartType == TMChartType.PieChart.Name)
            {
                chartSymbol = CreatePieChartSymbol();
            }
            else
            {
                chartSymbol = CreateBarChartSymbol();
            }
            return chartSymbol;
        }

        /// <summary>
        /// Lazily yields the maximum of each chosen field in m_FieldsNames order; no work happens
        /// until the caller enumerates. It first counts the features to size the first progress
        /// stage, then builds the statistics layer, then opens one cursor per field.
        /// </summary>
        private IEnumerable<double> GetStatisticsArrayList(IFields fields)
        {
            int tabCount = 0;
            // With selected-only, the count is the layer's display selection. Otherwise the
            // features that pass the spatial filter are selected into the default scratch
            // workspace, and only the count of that set is used.
            if (m_UseOnlySelectedFeatures)
            {
                tabCount = ((IDisplayTable)m_FeatureLayer).DisplaySelectionSet.Count;
            }
            else
            {
                var featureClass = (m_FeatureLayer as IGeoFeatureLayer).DisplayFeatureClass;
                IQueryFilter queryFilter = Utilities.CreateSAGeometryFilter(featureClass);
                IScratchWorkspaceFactory scratchWorkspaceFactory = new FileGDBScratchWorkspaceFactoryClass();
                IWorkspace defaultScratchWorkspace = scratchWorkspaceFactory.DefaultScratchWorkspace;
                ISelectionSet selectionSet = (m_FeatureLayer as IGeoFeatureLayer).DisplayFeatureClass.Select
                    (queryFilter, esriSelectionType.esriSelectionTypeIDSet,
                     esriSelectionOption.esriSelectionOptionNormal, defaultScratchWorkspace);
                tabCount = selectionSet.Count;
            }
            // Registers two progress stages: building the statistics layer, sized by tabCount, and
            // computing results, with one step per field.
            var progrHandler = 
                new BACommon.Utilities.ProgressHelper.ProgressHandler(m_trackCancel);
            progrHandler.AddIteration(RMW.GetStr("IDS_CREATING_STATISTICS_LAYER", this),
                tabCount, 1);
            progrHandler.AddIteration(RMW.GetStr("IDS_CALCULATING_STATISTICS_RESULTS", this), m_FieldsNames.Length, 10);
            progrHandler.FinishInitialize();
            // The actions enumerator is moved by hand so that each stage starts and finishes
            // around its own work. The MoveNext order must match the order in which AddIteration
            // registered the stages.
            IEnumerator<BACommon.Utilities.ProgressHelper.IAction> actions = progrHandler.Actions.GetEnumerator();
            actions.MoveNext();
            actions.Current.Start();
            // fixedFields receives the field list of the created dataset, which GetNewFieldName
            // uses to translate names.
            IGeoFeatureLayer statisticsLayer = GetStatisticsLayer(fields, out IFields fixedFields);
            actions.Current.Finish();
            actions.MoveNext();
            actions.Current.Start();
            for (int i = 0; i < m_FieldsNames.Length; i++)
            {
                // A new cursor is opened for each field because each statistics pass reads its
                // cursor forward; the cursor is released right after use.
                ICursor statisticsCursor = (ICursor)statisticsLayer.FeatureClass.Search(new QueryFilterClass(), true);
                double results = GetStatisticsResultsInFeatures(statisticsCursor,
                                                                     GetNewFieldName(fields, fixedFields,
                                                                                             m_FieldsNames[i]));
                if (System.Runtime.InteropServices.Marshal.IsComObject(statisticsCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(statisticsCursor);
                (actions.Current as BACommon.Utilities.ProgressHelper.IIteration).DoStep();
                // The second stage is finished on the last field, before that field's value is
                // yielded.
                if (i == m_FieldsNames.Length - 1)
                    actions.Current.Finish();
                yield return results;
            }
        }

        /// <summary>
        /// Starts at double.MinValue, so an empty sequence returns double.MinValue. For example,
        /// field maxima 12, 40 and 7 give 40, which FillChartSymbol sets as the chart's MaxValue.
        /// </summary>
        private double CalculateMaximumInStatisticsArrayList()
        {
            double result = double.MinValue;
            IFieldsEdit fields = GetSelectedFields();
            var list = GetStatisticsArrayList(fields);
            foreach (double item in list)
            {
                double num2 = item;
                result = Math.Max(result, num2);
            }
            return result;
        }

        /// <summary>
        /// Picks which helper builds the statistics dataset, one for selected features only and one
        /// for all features. Both return the dataset layer and, through fixedFields, the field list
        /// the dataset ended up with.
        /// </summary>
        private IGeoFeatureLayer GetStatisticsLayer(IFields fields, out IFields fixedFields)
        {
            IGeoFeatureLayer result;
            fixedFields = null;
            if (m_UseOnlySelectedFeatures)
            {
                result = (IGeoFeatureLayer)ThematicMappingUtilities.CreateSelectedFeaturesDataset(m_Application,
                                                                                            (IDataset)m_FeatureLayer,
                                                                                            (IFieldsEdit)fields,
                                                                                            m_trackCancel,
                                                                                    out fixedFields);
            }
            else
            {
                result = (IGeoFeatureLayer)ThematicMappingUtilities.CreateAllFeaturesDataset(m_Application,
                                                                                       (IDataset)m_FeatureLayer,
                                                                                       (IFieldsEdit)fields,
                                                                                       m_trackCancel,
                                                                               out fixedFields);
            }
            return result;
        }

        /// <summary>
        /// Returns the maximum of the named field over the cursor's rows, as computed by
        /// DataStatistics.
        /// </summary>
        private double GetStatisticsResultsInFeatures(ICursor cursor, string fieldName)
        {
            IDataStatistics dataStatistics = new DataStatisticsClass();
            dataStatistics.Cursor = cursor;
            dataStatistics.Field = fieldName;
            IStatisticsResults results = dataStatistics.Statistics;
            return results.Maximum;
        }

        /// <summary>
        /// Translates by position: it finds the name's index in the original list and reads the
        /// field at that index in the new list. For example, if POP is at index 2 in oldFields and
        /// the dataset holds POP_1 there, it returns POP_1.
        /// </summary>
        private string GetNewFieldName(IFields oldFields, IFields newFields, string oldFieldName)
        {
            return newFields.get_Field(oldFields.FindField(oldFieldName)).Name;
        }

        /// <summary>
        /// Sets the chart type from m_ChartType, MaxValue from the statistics pass and size to 30,
        /// then adds one solid fill per field. The ramp is asked for one color per field, so
        /// colors[i] lines up with m_FieldsNames[i] and with the renderer's fields.
        /// </summary>
        private IChartSymbol FillChartSymbol()
        {
            IChartSymbol chartSymbol = CreateChartSymbol();
            chartSymbol.MaxValue = CalculateMaximumInStatisticsArrayList();
            ((IMarkerSymbol)chartSymbol).Size = 30.0;
            ArrayList colors = ThematicMappingUtilities.GetColorCollectionByCRName(m_Application, m_ColorScheme,
                m_FieldsNames.Length);
            for (int i = 0; i < m_FieldsNames.Length; i++)
            {
                IFillSymbol fillSymbol = new SimpleFillSymbolClass();
                fillSymbol.Color = (IColor)colors[i];
                ((ISymbolArray)chartSymbol).AddSymbol((ISymbol)fillSymbol);
            }
            return chartSymbol;
        }

        /// <summary>
        /// Fields are added in m_FieldsNames order with the layer's alias, which matches the order
        /// of the fill symbols added in FillChartSymbol.
        /// </summary>
        private IFeatureRenderer CreateChartRenderer()
        {
            var chartRenderer = new ChartRendererClass();
            for (int i = 0; i < m_FieldsNames.Length; i++)
            {
                int index = (m_FeatureLayer as IGeoFeatureLayer).DisplayFeatureClass.FindField(m_FieldsNames[i]);
                chartRenderer.AddField(m_FieldsNames[i], (m_FeatureLayer as ITableFields).get_FieldInfo(index).Alias);
            }
            chartRenderer.ChartSymbol = FillChartSymbol();
            // If the current renderer is simple and uses a fill symbol, that fill becomes the base
            // symbol under the charts. For any other renderer, the last chart fill is used. A
            // simple renderer whose symbol is not a fill leaves no base symbol.
            if ((m_FeatureLayer as IGeoFeatureLayer).Renderer is ISimpleRenderer)
            {
                var simpleRenderer = (m_FeatureLayer as IGeoFeatureLayer).Renderer as ISimpleRenderer;
                if (simpleRenderer.Symbol is IFillSymbol)
                {
                    chartRenderer.BaseSymbol = simpleRenderer.Symbol;
                }
            }
            else
            {
                ISymbolArray symbolArray = (ISymbolArray)chartRenderer.ChartSymbol;
                if (symbolArray.SymbolCount > 0)
                {
                    chartRenderer.BaseSymbol = ((ISymbolArray)chartRenderer.ChartSymbol).get_Symbol(
                        symbolArray.SymbolCount - 1);
                }
            }
            // With the overposter off, charts are drawn at their own positions without overlap
            // avoidance.
            chartRenderer.UseOverposter = false;
            chartRenderer.CreateLegend();
            ((ILegendInfo)chartRenderer).SymbolsAreGraduated = true;
            // Stores the ramp name on the renderer.
            chartRenderer.ColorScheme = m_ColorScheme;
            return chartRenderer;
        }

        #region IGPToolBackground Members

        /// <summary>
        /// Gets a value indicating whether [can run in background]; always <c>false</c>.
        /// </summary>
        /// <value>Always <c>false</c>.</value>
        public bool CanRunInBackground
        {
            // Always reports false, and the setter ignores assignments.
            get { return false; }
            set { }
        }

        #endregion
    }

    /// <summary>
    /// Symbolize by chart type data.
    /// </summary>
    public sealed class TMChartType
    {
        /// <summary>
        /// SynbolType: Pie Chart
        /// </summary>
        public static readonly TMChartType PieChart;

        /// <summary>
        /// SynbolType: Bar Chart
        /// </summary>
        public static readonly TMChartType BarChart;

        /// <summary>
        /// The DisplayMemberName
        /// </summary>
        public const string DisplayMemberName = "DisplayName";

        /// <summary>
        /// The private constructor leaves PieChart and BarChart as the only instances.
        /// </summary>
        TMChartType()
        {
        }

        /// <summary>
        /// Name is a fixed string used as the coded value and for comparisons; DisplayName is
        /// localized.
        /// </summary>
        static TMChartType()
        {
            PieChart = new TMChartType(){Name = "Pie Chart", DisplayName = RMW.GetStr ("IDS_PIECHART_DISPLAYNAME", typeof(TMChartType))};
            BarChart = new TMChartType(){Name = "Bar Chart", DisplayName = RMW.GetStr("IDS_BARCHART_DISPLAYNAME", typeof(TMChartType))};
        }

        /// <summary>
        /// Converts the string representation of the enumeration name to the equivalent enumeration object. A return value specifies whether the operation succeeded.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="result">The result.</param>
        /// <returns><c>true</c> if the value was recognized, <c>false</c> otherwise.</returns>
        public static bool TryParse(string value, out TMChartType result)
        {
            // Matching on Name is exact and case-sensitive; any other value, null included,
            // returns false and leaves result null.
            result = null;
            if (value == PieChart.Name)
            {
                result = PieChart;
            }
            else if (value == BarChart.Name)
            {
                result = BarChart;
            }
            return result != null;
        }

        /// <summary>
        /// Gets the SynbolType of chart
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the displayed name of chart
        /// </summary>
        /// <value>The name of the display.</value>
        public string DisplayName { get; private set; }
    }
}
