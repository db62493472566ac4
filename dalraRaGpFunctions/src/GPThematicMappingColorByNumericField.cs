/*
 * Re-symbolizes a feature layer with graduated colours, splitting a numeric field into five
 * classes, optionally divided by a normalization field. ParameterInfo defines the layer, value
 * field, optional normalization field, classification method, use-selected flag and optional
 * colour ramp. InitFunction reads these values and, for a layer backed by an existing .bds file,
 * may switch class labels to a currency format. ExecuteFunction counts the features for the
 * progressor range, copies the value and normalization fields into a new dataset while advancing
 * the progressor, builds a class-breaks renderer over that dataset, assigns it to the original
 * layer and refreshes the document.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Windows.Forms;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.DataSourcesGDB;
using BACommon;
using BAAlgorithms;
using System.IO;
using ESRI.ArcGIS.DataSourcesFile;

//Summary:
//    This is the code behind dalraRa.BA9ThematicMapping.GPThematicMappingColorByNumericField GP function.
namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Summary description for GPThematicMappingColorByNumericField.
    /// </summary>
    [Guid("00AA028A-F995-4ff8-BF23-EDB581967F7D")]
    [ProgId("dalraRa.BA9ThematicMapping.GPThematicMappingColorByNumericField")]
    public class GPThematicMappingColorByNumericField : Common.BaseGPFunction, IGPToolBackground
    {
        #region Class Constructor

        readonly string DESCRIPTION = "";
        readonly string DISPLAY_NAME = "";

        /// <summary>
        /// Loads the localized description and display name, which use the same resource key, then
        /// fills the inherited descriptor members that identify the tool.
        /// </summary>
        public GPThematicMappingColorByNumericField()
        {
            DESCRIPTION = Common.RMW.GetStr("IDS_SYMBOLIZE_BY_NUMERIC", this);
            DISPLAY_NAME = Common.RMW.GetStr("IDS_SYMBOLIZE_BY_NUMERIC", this);

            m_name = NAME;
            m_displayName = DISPLAY_NAME;
            m_category = CATEGORY;
            ///Other example tools might have more than one Metadata file.
            m_description = DESCRIPTION;
            //All BA9 GP functions should implement a FunctionFactory.
            m_funcFactory = FunctionFactory.FunctionFactoryClass.Instance;
            m_metadataFile = METADATA_FILE;
            m_helpContext = HELP_CONTEXT;
        }
        #endregion

        #region Public members
        /// <summary>
        /// These constants are the parameter keys shared by ParameterInfo, Validate and
        /// InitFunction; IN_FIELD and IN_NORMALIZATION_FIELD both list the fields of the IN_LAYER
        /// layer.
        /// </summary>
        public const string IN_LAYER = "InputFeatureLayer";
        public const string IN_FIELD = "Field";

        public const string featuresFilterParameterName = "FeaturesFilterParameterName";

        public const string IN_COLOR_SCHEME = "ColorSchemeParameterName";

        public const string IN_CLASSIFICATION_SCHEME = "ClassificationSchemeParameterName";
        public const string IN_NORMALIZATION_FIELD = "NameField";

        /// <summary>
        /// Set by InitFunction and consumed by getLabelsFormat and ExecuteFunction.
        /// </summary>
        private IFeatureLayer m_FeatureLayer;

        private string m_FieldName;
        private bool m_UseOnlySelectedFeatures;
        private string m_ColorScheme;

        private string m_ClassificationScheme;

        private string m_NormalizationFieldName;
        /// <summary>
        /// A composite format string passed to the renderer for class labels. The default "{0}"
        /// prints a value as-is, for example 1234.5, while the currency format "{0:C0}" rounds to
        /// no decimals in the current culture, for example $1,235 under en-US.
        /// </summary>
        private string m_LabelFormat = "{0}";
        private const int HELP_CONTEXT = 15080002;
        private const string METADATA_FILE = "SymbolizeByNumericField_ba.xml";
        private const string CATEGORY = "Thematic Mapping";
        private const string NAME = "SymbolizeByNumericField";

        #endregion

        #region IGPFunction2 Members

        #region Properties

        /// <summary>
        /// Gets the parameter info.
        /// </summary>
        /// <value>The parameter info.</value>
        public override IArray ParameterInfo
        {
            // Rebuilds the whole parameter list on every read.
            get
            {
                try
                {
                    // Clearing first keeps repeated reads of the property from duplicating
                    // parameters.
                    m_paramsSupport.Clear();

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(
                        IN_LAYER, Common.RMW.GetStr("IDS_INPUT_LAYER", this)));

                    // The value field accepts integer, small integer, single, double and object-ID
                    // fields.
                    IGPFieldDomain fieldDomain = new GPFieldDomainClass();
                    fieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeDouble);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeOID);
                    IGPParameterEdit fieldParam = m_paramsSupport.CreateInputFieldParam(IN_FIELD,
                        Common.RMW.GetStr("IDS_FIELD_TO_SYMBOLIZE", this), IN_LAYER, fieldDomain);
                    m_paramsSupport.AddParameter(fieldParam);


                    // The normalization domain takes the same numeric types except object ID.
                    IGPFieldDomain normalizationFieldDomain = new GPFieldDomainClass();
                    normalizationFieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
                    normalizationFieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    normalizationFieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
                    normalizationFieldDomain.AddType(esriFieldType.esriFieldTypeDouble);
                    IGPParameterEdit fieldNorImgParam = m_paramsSupport.CreateInputFieldParam(IN_NORMALIZATION_FIELD,
                        Common.RMW.GetStr("IDS_NORMALIZATION_FIELD", this), IN_LAYER, normalizationFieldDomain);
                    fieldNorImgParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(fieldNorImgParam);


                    // Each method name is both code and value, and the chosen string is later
                    // turned into a scheme code by GetClassificationSchemeCode; "Natural Breaks"
                    // is the default.
                    IGPCodedValueDomain classificationDomain = new GPCodedValueDomainClass();
                    classificationDomain.AddStringCode("Natural Breaks", "Natural Breaks");
                    classificationDomain.AddStringCode("Standard Deviation", "Standard Deviation");
                    classificationDomain.AddStringCode("Equal Interval", "Equal Interval");
                    classificationDomain.AddStringCode("Quantile", "Quantile");
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(
                        IN_CLASSIFICATION_SCHEME,
                        Common.RMW.GetStr("IDS_CLASSIFICATION_METHO", this),
                        classificationDomain,"Natural Breaks"
                        ));

                    // The use-selected flag depends on IN_LAYER so that it is re-evaluated when
                    // the layer changes.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(
                        "UseSelectedFeatures",
                        Common.RMW.GetStr("IDS_USE_SELECTED_FEATURE", this), false),
                        new string[]{IN_LAYER}
                        );

                    IGPParameterEdit colorSchemeParam = m_paramsSupport.CreateInputStringParam(
                        IN_COLOR_SCHEME,Common.RMW.GetStr("IDS_COLOR_RAMP", this),"");
                    // If the colour-ramp control cannot be created, the error is swallowed and the
                    // parameter is still added without it.
                    try
                    {
                        colorSchemeParam.ControlCLSID = m_paramsSupport.CreateUID("dalraRa.Controls.GPControls.GPColorRampCtrl");
                    }
                    catch { }
                    colorSchemeParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    ArrayList schemeList = ThematicMappingUtilities.GetStyleGaleryItems(Common.Utilities.GetApplicationObject());
                    // The variable is reassigned to a new domain object for the colour schemes;
                    // the classification parameter created above still holds the earlier domain
                    // with the four methods.
                    classificationDomain = new GPCodedValueDomainClass();
                    foreach (string name in schemeList)
                    {
                        classificationDomain.AddStringCode(name, name);
                    }
                    colorSchemeParam.Domain = classificationDomain as IGPDomain; ;
                    m_paramsSupport.AddParameter(colorSchemeParam);
                }
                catch (Exception ex)
                {
                    Common.MsgUtilities.ShowErrorDlg(ex);
                }
                // This runs outside the try block, so the parameters are rearranged even when
                // building stopped part-way through.
                m_paramsSupport.RearrangeParameters();
                return m_paramsSupport.Parameters;
            }
        }
        #endregion // Properties end

        /// <summary>
        /// Validates the specified paramvalues.
        /// </summary>
        /// <param name="paramvalues">The paramvalues.</param>
        /// <param name="updateValues">if set to <c>true</c> [update values].</param>
        /// <param name="envMgr">The env MGR.</param>
        /// <returns></returns>
        public override IGPMessages Validate(IArray paramvalues,
            bool updateValues, IGPEnvironmentManager envMgr)
        {
            using (Common.WaitCursor wait = new Common.WaitCursor())
            {
                try
                {
                    base.Validate(paramvalues, updateValues, envMgr);

                    //Here code is added for adding file's type
                    bool errorInParameters = false;
                    // The geometry and map-layer checks run only when the layer parameter has not
                    // been validated yet or when updateValues is false.
                    if (!m_paramsSupport.Name2Parameter(
                        IN_LAYER).HasBeenValidated || !(updateValues))
                    {
                        m_paramsSupport.TestGeometryType(IN_LAYER, new esriGeometryType[] {
                    esriGeometryType.esriGeometryPoint,
                    esriGeometryType.esriGeometryMultipoint,
                    esriGeometryType.esriGeometryPolygon,
                    esriGeometryType.esriGeometryPolyline }, ref errorInParameters);

                        // A decoded layer that cannot be found in the map under its own name is
                        // marked bad.
                        IFeatureLayer featureLayer = m_paramsSupport.DecodeFeatureLayer(IN_LAYER);
                        if (featureLayer != null
                            && m_ipGPUtilities.FindMapLayer(featureLayer.Name) == null)
                        {
                            m_paramsSupport.SetBadParameter(IN_LAYER,
                              80269); //Invalid catalog path. Try saving the layer under another name.
                        }
                    }

                    //UseSelectedFeatures
                    m_paramsSupport.TestUseSelectedOnlyParameter("UseSelectedFeatures", updateValues,
                        ref errorInParameters);
                    // The classification parameter is checked against its default "Natural
                    // Breaks", and the result is OR-ed into the error flag.
                    errorInParameters |= m_paramsSupport.TestStringParam(IN_CLASSIFICATION_SCHEME, "Natural Breaks");
               }
                catch (Exception ex)
                {
                    Common.MsgUtilities.ShowErrorDlg(ex);
                }
            }
            return m_paramsSupport.ParamMessages;
        }
        #endregion

        #region IGPFunction2 Members

        /// <summary>
        /// If base initialization fails, false is returned before any parameter value is read.
        /// </summary>
        protected override bool InitFunction(IGPMessages messages)
        {
            if (!base.InitFunction(messages))
                return false;

            m_FeatureLayer = m_paramsSupport.DecodeFeatureLayer(IN_LAYER);
            m_UseOnlySelectedFeatures = m_paramsSupport.GetBoolValue("UseSelectedFeatures");
            m_ColorScheme = m_paramsSupport.GetStringValue(IN_COLOR_SCHEME);

            m_FieldName = m_paramsSupport.GetField(IN_FIELD).Name;

            m_NormalizationFieldName = m_paramsSupport.GetField(IN_NORMALIZATION_FIELD).Name;
            if (m_NormalizationFieldName == "<none>")
                m_NormalizationFieldName = "";

            m_ClassificationScheme = m_paramsSupport.GetStringValue(IN_CLASSIFICATION_SCHEME);
            // Must run after m_FeatureLayer and m_FieldName are set, because it reads both to find
            // the field's summarization.
            getLabelsFormat();
            return true;
        }

        /// <summary>
        /// Switches m_LabelFormat to currency only when the layer's feature class is a dataset
        /// named *.bds (case-insensitive), the file exists at workspace path plus dataset name, it
        /// has a summarization for the value field, and that summarization's default value type is
        /// currency. Every other case, and any exception, leaves the current format unchanged.
        /// </summary>
        private void getLabelsFormat()
        {
            try
            {
                //Dot metadata file
                IDataset ds = m_FeatureLayer.FeatureClass as IDataset;
                if (ds == null)
                    return;

                if (!ds.Name.EndsWith(".bds", StringComparison.InvariantCultureIgnoreCase))
                    return;

                // The file path is the workspace directory joined with the dataset name, for
                // example a folder path plus "sales.bds".
                string file = System.IO.Path.Combine(ds.Workspace.PathName, ds.Name);
                if (!File.Exists(file))
                    return;

                //Get metadata
                BDSLib.IBDSReader reader = new BDSLib.BDSReaderClass();
                reader.Load(file);

                //Calculate index
                int indx = (reader.Summarizations as BDSLib.IBDSSummarizations).FindSummarization(m_FieldName);
                // A negative index means the field has no summarization, so the default format is
                // kept.
                if (indx < 0)
                    return;

                //Check type
                BDSLib.IBDSSummarizationDefaults sudf = (reader.Summarizations as BDSLib.IBDSSummarizations).GetSum(indx) as
                    BDSLib.IBDSSummarizationDefaults;

                // Summarizations that do not expose default-value information are skipped.
                if (sudf == null)
                    return;


                if (sudf.DefaultValueType == BDSLib.esriCalculationValueType.esriCalculationValueTypeCurrency)
                    m_LabelFormat = "{0:C0}";
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a class-breaks renderer with five classes, the chosen scheme code and the
        /// optional normalization field, then assigns it to the original layer with the
        /// graduated-colour property page. Unlike the non-numeric tool, exceptions here are not
        /// caught and propagate to the caller.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            // Check if parameters are valid.
            base.ExecuteFunction(messages);

            //Get layer fields                
            IFields fields = (m_FeatureLayer as IGeoFeatureLayer).DisplayFeatureClass.Fields;

            //Create fields collection for all features feature class             
            IFieldsEdit layerFields = new FieldsClass();
            // The value field is added first and the normalization field, if any, second; the
            // result field names are later looked up by these positions.
            layerFields.AddField(fields.get_Field(fields.FindField(m_FieldName)));

            //Normalization field
            if (m_NormalizationFieldName != "")
            {
                layerFields.AddField(fields.get_Field(fields.FindField(m_NormalizationFieldName)));
            }

            IFeatureLayer layer = null;
            IFields resultFields = null;


            object theApp = Common.Utilities.GetApplicationObject();
            // The number of features to copy, used as the upper bound of the progressor.
            int maximum = 0;

            if (m_UseOnlySelectedFeatures)
            {
                // When only selected features are used, the count is the size of the layer's
                // display selection.
                maximum = (m_FeatureLayer as IDisplayTable).DisplaySelectionSet.Count;
            }
            else
            {
                IFeatureClass fc = (m_FeatureLayer as IGeoFeatureLayer).DisplayFeatureClass;
                // Otherwise the features are counted by selecting them as an ID set, written to
                // the default scratch workspace, using the filter built by CreateSAGeometryFilter.
                IQueryFilter ftFilter = Common.Utilities.CreateSAGeometryFilter(fc);
                IScratchWorkspaceFactory scratchFactory = new ScratchWorkspaceFactoryClass();
                IWorkspace workSpace = scratchFactory.DefaultScratchWorkspace;
                maximum = (m_FeatureLayer as IGeoFeatureLayer).DisplayFeatureClass.Select(ftFilter,
                    esriSelectionType.esriSelectionTypeIDSet, esriSelectionOption.esriSelectionOptionNormal, workSpace).Count;
            }


            // The range runs from 0 to the feature count in steps of 1; the dataset helpers
            // receive m_trackCancel so they can advance it while copying.
            Common.ProgressorUtilities.SetRange(m_trackCancel, 0, maximum, 1);
            //update progressor label
            Common.ProgressorUtilities.SetProgressorLabel(m_trackCancel, "Recalculating values");

            // resultFields describes the new dataset, and the renderer reads field names from it
            // by position rather than reusing m_FieldName.
            if (m_UseOnlySelectedFeatures)
            {
                layer = ThematicMappingUtilities.CreateSelectedFeaturesDataset(
                    theApp, m_FeatureLayer as IDataset, layerFields, m_trackCancel, out resultFields) as IFeatureLayer;
            }
            else
            {
                layer = ThematicMappingUtilities.CreateAllFeaturesDataset(
                    theApp, m_FeatureLayer as IDataset, layerFields, m_trackCancel, out resultFields) as IFeatureLayer;
            }

            //Create new renderer 
            IClassBreaksRenderer rendr = ThematicMappingUtilities.CreateClassBreaksRenderer(theApp, layer,
                (m_FeatureLayer as ITableFields).get_FieldInfo(fields.FindField(m_FieldName)).Alias,
                m_FieldName, m_ColorScheme, 5,
                ThematicMappingUtilities.GetClassificationSchemeCode(
                    m_ClassificationScheme), m_NormalizationFieldName,
                resultFields.get_Field(layerFields.FindField(m_FieldName)).Name,
                (m_NormalizationFieldName != "")
                ? resultFields.get_Field(layerFields.FindField(m_NormalizationFieldName)).Name
                : "",
                m_LabelFormat
                );

            //Set renderer
            (m_FeatureLayer as IGeoFeatureLayer).Renderer = rendr as IFeatureRenderer;
            (m_FeatureLayer as IGeoFeatureLayer).RendererPropertyPageClassID = Common.RendererUtilities.s_graduatedColorPropertyPageClassUID;
            //refresh cartography
            ThematicMappingUtilities.RefreshDocument(Common.Utilities.GetMxDocumentObject(theApp));
        }
        #endregion

        #region Background members

        /// <summary>
        /// clean up and complete progressor
        /// you should add this function call to your code to clean up and complete
        /// progressor. This code has to be added when calling this function in the end.
        /// Should also be called if function is exited abnormally .
        /// </summary>
        protected override void CleanUpFunction()
        {
            // The progressor is completed before the base cleanup runs.
            Common.ProgressorUtilities.CompleteProgressor(m_trackCancel);

            base.CleanUpFunction();
        }
        #endregion

        #region IGPToolBackground Members

        /// <summary>
        /// Background execution is always reported as unavailable, and the setter discards any
        /// value assigned.
        /// </summary>
        public bool CanRunInBackground
        {
            get
            {
                return false;
            }
            set
            {
            }
        }
        #endregion
    }
}
