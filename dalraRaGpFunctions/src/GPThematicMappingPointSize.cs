/*
 * Geoprocessing tool that restyles a point feature layer already in the map with a graduated
 * point-size renderer built from one numeric field, optionally normalized by a second. The
 * constructor fills the base class's name, category, description, metadata and help members, with
 * the category text loaded from resources. ParameterInfo rebuilds the parameter list in
 * m_paramsSupport, and Validate and InitFunction read it back under the same keys. InitFunction
 * copies the chosen values into private fields for ExecuteFunction. ExecuteFunction copies the
 * chosen fields into a new dataset, builds a renderer against it, assigns that renderer to the
 * original input layer and refreshes the map document.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using System.Windows.Forms;
using dalraRa.Common;
using dalraRa.FunctionFactory;

namespace dalraRa.GpFunctions
{
    [Guid("C831D8A1-15F9-42d2-B57B-58C25B34C16B")]
    [ProgId("dalraRa.BA9ThematicMapping.GPThematicMappingPointSize")]
    public class GPThematicMappingPointSize : BaseGPFunction, IGPToolBackground
    {
        /// <summary>
        /// Each parameter is stored and found in m_paramsSupport under one of these key strings, so
        /// ParameterInfo, Validate and InitFunction must all use the same key for a given
        /// parameter.
        /// </summary>
        public const string IN_LAYER = "InputFeatureLayer";
        public const string IN_FIELD = "Field";
        private const int fieldParameterErrorCode = 2;
        private const int fieldParameterNonNumericErrorCode = 3;
        public const string featuresFilterParameterName = "FeaturesFilterParameterName";
        public const string IN_COLOR = "ColorParameterName";
        public const string IN_CLASSIFICATION_SCHEME = "ClassificationSchemeParameterName";
        private const int classificationSchemeParameterErrorCode = 5;
        /// <summary>
        /// The normalization field is stored under the key "NameField"; lookups depend on this
        /// value, not on the constant's name.
        /// </summary>
        public const string IN_NORMALIZATION_FIELD = "NameField";
        private const int normalizationFieldParameterErrorCode = 6;
        private const int normalizationFieldParameterNonNumericErrorCode = 7;
        private const int HELP_CONTEXT = 15080005;
        private const string METADATA_FILE = "SymbolizeByPointSize_ba.xml";
        /// <summary>
        /// CATEGORY, DESCRIPTION, DISPLAY_NAME and the message texts are readonly fields rather
        /// than constants because the constructor loads their text from resources.
        /// </summary>
        private readonly string CATEGORY = "";
        private readonly string DESCRIPTION = "";
        private const string NAME = "SymbolizeByPointSize";
        private readonly string DISPLAY_NAME = "";
        private readonly string normalizationFieldParameterNonNumericError = "";
        private readonly string normalizationFieldParameterError = "";
        private readonly string classificationSchemeParameterError = "";
        private readonly string fieldParameterNonNumericError = "";
        private readonly string fieldParameterError = "";

        public GPThematicMappingPointSize()
            : base()
        {
            CATEGORY = RMW.GetStr("IDS_THEMATIC_MAPPING", this);
            // Description and display name are loaded from the same resource string.
            DESCRIPTION = RMW.GetStr("IDS_SYMBOLIZE_BY_POINT_S", this);
            DISPLAY_NAME = RMW.GetStr("IDS_SYMBOLIZE_BY_POINT_S", this);
            normalizationFieldParameterNonNumericError = RMW.GetStr("IDS_NORMALIZATION_FIELD_", this);
            normalizationFieldParameterError = RMW.GetStr("IDS_THERE_ARE_SOME_ERROR5", this);
            classificationSchemeParameterError = RMW.GetStr("IDS_THERE_ARE_SOME_ERROR4", this);
            fieldParameterNonNumericError = RMW.GetStr("IDS_FIELD_IS_NOT_NUMERIC", this);
            fieldParameterError = RMW.GetStr("IDS_THERE_ARE_SOME_ERROR2", this);
            // Name
            m_name = NAME;
            // Display name
            m_displayName = DISPLAY_NAME;
            // Category
            m_category = CATEGORY;
            m_description = DESCRIPTION;
            //Facotry object
            m_funcFactory = FunctionFactory.FunctionFactoryClass.Instance;
            // Gives the base class the metadata document name and the help context number for this
            // tool.
            m_metadataFile = METADATA_FILE;
            m_helpContext = HELP_CONTEXT;
        }

        #region Parameters

        /// <summary>
        /// Rebuilds the whole list on every read: the manager is cleared, the six parameters are
        /// added in order, and then the list is rearranged and returned. If a step throws, a dialog
        /// shows the error, and whatever was added is still rearranged and returned.
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    //STEP1: Clear parameters manager (Init)
                    m_paramsSupport.Clear();

                    //STEP2: fill the parameters manager
                    // load feature layer
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_LAYER, RMW.GetStr("IDS_INPUT_LAYER", this)));
                    // load field to symbolize
                    IGPFieldDomain fieldDomain = new GPFieldDomain() as IGPFieldDomain;
                    // Only double, small integer, integer and single fields are accepted for the
                    // field to symbolize.
                    fieldDomain.AddType(esriFieldType.esriFieldTypeDouble);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
                    // Passing IN_LAYER links the field parameter to the input layer parameter.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(IN_FIELD,
                        RMW.GetStr("IDS_FIELD_TO_SYMBOLIZE", this), IN_LAYER, fieldDomain));
                    IGPFieldDomain fieldDomain1 = new GPFieldDomain() as IGPFieldDomain;
                    fieldDomain1.AddType(esriFieldType.esriFieldTypeDouble);
                    fieldDomain1.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    fieldDomain1.AddType(esriFieldType.esriFieldTypeInteger);
                    fieldDomain1.AddType(esriFieldType.esriFieldTypeSingle);
                    IGPParameterEdit normalizationParameter = m_paramsSupport.CreateInputFieldParam(IN_NORMALIZATION_FIELD, RMW.GetStr("IDS_NORMALIZATION_FIELD", this), IN_LAYER, fieldDomain1);
                    normalizationParameter.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(normalizationParameter);

                    // classification method
                    IGPCodedValueDomain methodCodedValDom = new GPCodedValueDomain() as IGPCodedValueDomain;
                    // Each code equals its display text, so GetStringValue later returns one of
                    // these labels, and GetClassificationSchemeCode maps it to a scheme. "Natural
                    // Breaks" is the default.
                    methodCodedValDom.AddStringCode("Natural Breaks", "Natural Breaks");
                    methodCodedValDom.AddStringCode("Standard Deviation", "Standard Deviation");
                    methodCodedValDom.AddStringCode("Equal Interval", "Equal Interval");
                    methodCodedValDom.AddStringCode("Quantile", "Quantile");
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_CLASSIFICATION_SCHEME,
                        RMW.GetStr("IDS_CLASSIFICATION_METHO", this), methodCodedValDom, "Natural Breaks"));
                    // color
                    IGPParameterEdit colorParam = m_paramsSupport.CreateInputParam(IN_COLOR, RMW.GetStr("IDS_POINT_COLOR", this), new GPLongType() as IGPDataType, "");
                    // The custom color control is attached only if its UID can be created. If
                    // creation throws, the exception is discarded and the parameter is added with
                    // its default control.
                    try
                    {
                        colorParam.ControlCLSID = m_paramsSupport.CreateUID("dalraRa.Controls.GPControls.GPSelectColorCtrl");
                    }
                    catch { ;}
                    m_paramsSupport.AddParameter(colorParam);

                    // The boolean defaults to false and is registered with IN_LAYER as the
                    // parameter it depends on.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam("UseSelectedFeatures", RMW.GetStr("IDS_USE_SELECTED_FEATURE", this), false),
                        new string[] { IN_LAYER });
                }
                catch (System.Exception ex)
                {
                    MsgUtilities.ShowErrorDlg(ex);
                }
                m_paramsSupport.RearrangeParameters();

                return m_paramsSupport.Parameters;
            }
        }
        #endregion

        #region Validate
        /// <summary>
        /// Runs base validation and then the layer, selected-features and scheme checks while a
        /// wait cursor is shown. Findings are recorded in m_paramsSupport and returned through
        /// ParamMessages, even after an exception has been shown in a dialog.
        /// </summary>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            using (WaitCursor wait = new WaitCursor())
            {
                try
                {
                    base.Validate(paramvalues, updateValues, envMgr);
                    // check input feature layer
                    bool bValError = false;
                    // The layer checks run when the layer has not yet been validated or when
                    // values are not being updated. For example, updateValues true on an already
                    // validated layer skips them.
                    if (!m_paramsSupport.Name2Parameter(IN_LAYER).HasBeenValidated || !updateValues)
                    {
                        // Only point layers pass the geometry test.
                        esriGeometryType[] geomTypeArr = { esriGeometryType.esriGeometryPoint };
                        m_paramsSupport.TestGeometryType(IN_LAYER, geomTypeArr, ref bValError);
                        IFeatureLayer ipFeatureLayer = m_paramsSupport.DecodeFeatureLayer(IN_LAYER);
                        if (ipFeatureLayer != null)
                        {
                            // If no map layer has the decoded layer's name, the parameter is
                            // marked bad with message code 80269.
                            if (m_ipGPUtilities.FindMapLayer(ipFeatureLayer.Name) == null)
                            {
                                m_paramsSupport.SetBadParameter(IN_LAYER, 80269);
                            }
                        }
                    }
                    m_paramsSupport.TestUseSelectedOnlyParameter("UseSelectedFeatures", updateValues, ref bValError);
                    bValError |= m_paramsSupport.TestStringParam(IN_CLASSIFICATION_SCHEME, "Natural Breaks");
                }
                catch (System.Exception ex)
                {
                    MsgUtilities.ShowErrorDlg(ex);
                }
            }
            return m_paramsSupport.ParamMessages;
        }
        #endregion

        // Function hook helper.
        protected override bool InitFunction(IGPMessages messages)
        {
            // If base initialization fails, this returns false before any parameter is read, so
            // the private fields keep their previous values.
            if (!base.InitFunction(messages))
            {
                return false;
            }

            // From here on, parameter values are copied into the private fields that
            // ExecuteFunction reads.
            m_FeatureLayer = m_paramsSupport.DecodeFeatureLayer(IN_LAYER);
            m_UseOnlySelectedFeatures = m_paramsSupport.GetBoolValue("UseSelectedFeatures");
            m_FieldName = m_paramsSupport.GetField(IN_FIELD).Name;
            m_NormalizationFieldName = m_paramsSupport.GetField(IN_NORMALIZATION_FIELD).Name;
            if (m_NormalizationFieldName == "<none>") m_NormalizationFieldName = "";
            m_ClassificationScheme = m_paramsSupport.GetStringValue(IN_CLASSIFICATION_SCHEME);
            m_ColorARGB = m_paramsSupport.GetLongValue(IN_COLOR);
            return true;
        }

        // Function hook helper.
        protected override void ExecuteFunction(IGPMessages messages)
        {
            base.ExecuteFunction(messages);
            // Field definitions are taken from the layer's display feature class, found by name
            // with FindField.
            IFields fields = (m_FeatureLayer as IGeoFeatureLayer).DisplayFeatureClass.Fields;
            IFieldsEdit outFields = new FieldsClass() as IFieldsEdit;
            // outFields lists the symbolized field first and the normalization field second when
            // one is set. For example, field SALES with normalization AREA gives [SALES, AREA],
            // and with no normalization it gives [SALES].
            outFields.AddField(fields.get_Field(fields.FindField(m_FieldName)));
            if (m_NormalizationFieldName != "")
                outFields.AddField(fields.get_Field(fields.FindField(m_NormalizationFieldName)));
            object application = Utilities.GetApplicationObject();
            IGeoFeatureLayer featureLayer;
            IFields outputFields;
            // The selection flag decides whether the new dataset receives only the selected
            // features or all features. Either call returns the new dataset's fields through
            // outputFields.
            if (m_UseOnlySelectedFeatures)
                featureLayer = ThematicMappingUtilities.CreateSelectedFeaturesDataset(application, (m_FeatureLayer as IDataset), outFields, out outputFields) as IGeoFeatureLayer;
            else
                featureLayer = ThematicMappingUtilities.CreateAllFeaturesDataset(application, (m_FeatureLayer as IDataset), outFields, out outputFields) as IGeoFeatureLayer;
            IRgbColor color = new RgbColor();
            // The stored long value goes through ChangeRedAndBlueColor before it becomes the RGB
            // value of the color.
            color.RGB = ThematicMappingUtilities.ChangeRedAndBlueColor(m_ColorARGB);
            // The renderer is built against the new dataset layer and labeled with the input
            // layer's field alias. Here the color comes before the scheme code. Output field names
            // are read from the same position in outputFields that the field holds in outFields,
            // so the code relies on both lists keeping one order.
            IFeatureRenderer featureRenderer = ThematicMappingUtilities.CreatePointSizeRenderer(featureLayer, (m_FeatureLayer as ITableFields).get_FieldInfo(fields.FindField(m_FieldName)).Alias,
                m_FieldName, 5, color, ThematicMappingUtilities.GetClassificationSchemeCode(m_ClassificationScheme), m_NormalizationFieldName,
                outputFields.get_Field(outFields.FindField(m_FieldName)).Name,
                m_NormalizationFieldName != "" ? outputFields.get_Field(outFields.FindField(m_NormalizationFieldName)).Name : "");
            // A null renderer ends the tool unchanged. Otherwise the legend is marked graduated,
            // and the renderer and the graduated-symbol property page go to the original input
            // layer, not to the new dataset layer.
            if (featureRenderer == null)
                return;
            (featureRenderer as ILegendInfo).SymbolsAreGraduated = true;
            (m_FeatureLayer as IGeoFeatureLayer).Renderer = featureRenderer;
            (m_FeatureLayer as IGeoFeatureLayer).RendererPropertyPageClassID = RendererUtilities.s_graduatedSymbolPropertyPageClassUID;
            // The application object is fetched again to reach the map document, which is then
            // refreshed so the new symbols show.
            object mxDocument = Utilities.GetMxDocumentObject(Utilities.GetApplicationObject());
            ThematicMappingUtilities.RefreshDocument(mxDocument);
        }
        #region IGPToolBackground Members

        /// <summary>
        /// The getter always returns false and the setter ignores assigned values, so the tool
        /// always reports that it cannot run in the background.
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

        /// <summary>
        /// Completes the progressor tied to m_trackCancel before the base cleanup runs.
        /// </summary>
        protected override void CleanUpFunction()
        {
            ProgressorUtilities.CompleteProgressor(m_trackCancel);
            base.CleanUpFunction();
        }

        #endregion

        #region Class Members
        /// <summary>
        /// Filled by InitFunction and read by ExecuteFunction, so the fields hold the values of the
        /// most recent run.
        /// </summary>
        IFeatureLayer m_FeatureLayer;
        string m_FieldName;
        bool m_UseOnlySelectedFeatures;
        int m_ColorARGB;
        string m_ClassificationScheme;
        string m_NormalizationFieldName;
        #endregion
    }
}
