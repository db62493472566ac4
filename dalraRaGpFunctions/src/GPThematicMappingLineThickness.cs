/*
 * Geoprocessing tool that restyles a polyline feature layer already in the map with a graduated
 * class-breaks renderer built from one numeric field, optionally normalized by a second. The
 * constructor fills the base class's name, category, description, metadata and help members.
 * ParameterInfo rebuilds the parameter list in m_paramsSupport, and Validate and InitFunction read
 * it back under the same keys. InitFunction copies the chosen values into private fields, and
 * ExecuteFunction reads only those fields. ExecuteFunction copies the chosen fields into a new
 * dataset, builds a renderer against that dataset, assigns it to the original input layer and
 * refreshes the map document.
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
    /// <summary>
    /// Summary description for GpThematicMappingLineThickness.
    /// </summary>
    [Guid("2967A047-5AFD-4b99-AA4D-5C4B96449FF6")]
    [ProgId("dalraRa.BA9ThematicMapping.GPThematicMappingLineThickness")]
    public class GPThematicMappingLineThickness : BaseGPFunction, IGPToolBackground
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
        /// <summary>
        /// The color parameter is stored under this key as a long value, which InitFunction reads
        /// with GetLongValue.
        /// </summary>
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
        private const int HELP_CONTEXT = 15080006;
        private const string METADATA_FILE = "SymbolizeByLineThickness_ba.xml";
        /// <summary>
        /// Description, display name and message texts are readonly instance fields rather than
        /// constants because the constructor loads their text from resources.
        /// </summary>
        private readonly string DESCRIPTION = "";
        private const string CATEGORY = "Thematic Mapping";
        private const string NAME = "SymbolizeByLineThickness";
        private readonly string DISPLAY_NAME = "";
        private readonly string normalizationFieldParameterNonNumericError = "";
        private readonly string normalizationFieldParameterError = "";
        private readonly string classificationSchemeParameterError = "";
        private readonly string fieldParameterNonNumericError = "";
        private readonly string fieldParameterError = "";

        public GPThematicMappingLineThickness()
            : base()
        {

            // Description and display name are loaded from the same resource string.
            DESCRIPTION = RMW.GetStr("IDS_SYMBOLIZE_BY_LINE_TH", this);
            DISPLAY_NAME = RMW.GetStr("IDS_SYMBOLIZE_BY_LINE_TH", this);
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
        /// added in order, and then the list is rearranged and returned. If a step throws, the
        /// error is shown in a dialog, and the parameters added up to that point are still
        /// rearranged and returned.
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
                    // The normalization field gets its own domain object with the same four
                    // numeric types instead of reusing fieldDomain.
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
                    // these four labels, and GetClassificationSchemeCode maps that label to the
                    // scheme passed to the renderer. "Natural Breaks" is the default.
                    methodCodedValDom.AddStringCode("Natural Breaks", "Natural Breaks");
                    methodCodedValDom.AddStringCode("Standard Deviation", "Standard Deviation");
                    methodCodedValDom.AddStringCode("Equal Interval", "Equal Interval");
                    methodCodedValDom.AddStringCode("Quantile", "Quantile");
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_CLASSIFICATION_SCHEME,
                        RMW.GetStr("IDS_CLASSIFICATION_METHO", this), methodCodedValDom, "Natural Breaks"));
                    // color
                    IGPParameterEdit colorParam = m_paramsSupport.CreateInputParam(IN_COLOR, RMW.GetStr("IDS_LINE_COLOR", this), new GPLongType() as IGPDataType, "");
                    // The custom color control is attached only if its UID can be created. If
                    // creation throws, the exception is discarded and the parameter is still added
                    // with its default control.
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
                    // Errors are reported in a dialog instead of being rethrown, so the getter
                    // still returns a list.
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
        /// wait cursor is shown. Each check records its findings in m_paramsSupport, and
        /// ParamMessages returns them, even after an exception has been shown in a dialog.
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
                    // values are not being updated. For example, a call with updateValues true on
                    // an already validated layer skips them.
                    if (!m_paramsSupport.Name2Parameter(IN_LAYER).HasBeenValidated || !updateValues)
                    {
                        // Only polyline layers pass the geometry test.
                        esriGeometryType[] geomTypeArr = { esriGeometryType.esriGeometryPolyline };
                        m_paramsSupport.TestGeometryType(IN_LAYER, geomTypeArr, ref bValError);
                        IFeatureLayer ipFeatureLayer = m_paramsSupport.DecodeFeatureLayer(IN_LAYER);
                        if (ipFeatureLayer != null)
                        {
                            // The decoded layer must also be found in the map by its name. If no
                            // map layer has that name, the parameter is marked bad with message
                            // code 80269.
                            if (m_ipGPUtilities.FindMapLayer(ipFeatureLayer.Name) == null)
                            {
                                m_paramsSupport.SetBadParameter(IN_LAYER, 80269);
                            }
                        }
                    }
                    m_paramsSupport.TestUseSelectedOnlyParameter("UseSelectedFeatures", updateValues, ref bValError);
                    // The scheme parameter is tested with "Natural Breaks" as the value given for
                    // it.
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

           // From here on, parameter values are copied into private fields. ExecuteFunction reads
           // these fields and never the parameters.
           m_FeatureLayer = m_paramsSupport.DecodeFeatureLayer(IN_LAYER);
           m_UseOnlySelectedFeatures = m_paramsSupport.GetBoolValue("UseSelectedFeatures");
           m_FieldName= m_paramsSupport.GetField(IN_FIELD).Name;
           m_NormalizationFieldName = m_paramsSupport.GetField(IN_NORMALIZATION_FIELD).Name;
           if (m_NormalizationFieldName == "<none>") m_NormalizationFieldName = "";
           m_ClassificationScheme = m_paramsSupport.GetStringValue(IN_CLASSIFICATION_SCHEME);
           // The color stays in the parameter's long form here and is converted only in
           // ExecuteFunction.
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
            // outFields lists the symbolized field first and the normalization field second when
            // one is set. For example, field POP with normalization AREA gives [POP, AREA], and
            // with no normalization it gives [POP].
            IFieldsEdit outFields = new FieldsClass() as IFieldsEdit;
            outFields.AddField(fields.get_Field(fields.FindField(m_FieldName)));
            if (m_NormalizationFieldName != "")
                outFields.AddField(fields.get_Field(fields.FindField(m_NormalizationFieldName)));
            object application = Utilities.GetApplicationObject();
            IGeoFeatureLayer featureLayer;
            IFields outputFields;
            // The selection flag decides whether the new dataset receives only the selected
            // features or all features. Either call returns, through outputFields, the fields of
            // the dataset it created.
            if (m_UseOnlySelectedFeatures)
                featureLayer = ThematicMappingUtilities.CreateSelectedFeaturesDataset(application, (m_FeatureLayer as IDataset), outFields, out outputFields) as IGeoFeatureLayer;
            else
                featureLayer = ThematicMappingUtilities.CreateAllFeaturesDataset(application, (m_FeatureLayer as IDataset), outFields, out outputFields) as IGeoFeatureLayer;
            // If no layer is returned, the tool ends and the input layer's renderer is left
            // unchanged.
            if (featureLayer == null)
                return;
            IRgbColor color = new RgbColor();
            // The stored long value goes through ChangeRedAndBlueColor before it becomes the RGB
            // value of the color.
            color.RGB = ThematicMappingUtilities.ChangeRedAndBlueColor(m_ColorARGB);
            // The renderer is built against the new dataset layer. Its label is the field alias
            // from the input layer, and it also receives the fixed value 5, the scheme code and
            // the color. Each output field name comes from the same position in outputFields that
            // the field holds in outFields, so the code relies on both lists keeping one order.
            IFeatureRenderer featureRenderer =
                ThematicMappingUtilities.CreateClassBreaksRendererThickness(featureLayer, (m_FeatureLayer as ITableFields).get_FieldInfo(fields.FindField(m_FieldName)).Alias, m_FieldName, 5, 
                ThematicMappingUtilities.GetClassificationSchemeCode(m_ClassificationScheme), color,
                m_NormalizationFieldName, outputFields.get_Field(outFields.FindField(m_FieldName)).Name, 
                m_NormalizationFieldName != "" ? outputFields.get_Field(outFields.FindField(m_NormalizationFieldName)).Name : "");
            // A null renderer ends the tool unchanged. Otherwise the legend is marked graduated,
            // and the renderer and the graduated-symbol property page are set on the original
            // input layer, not on the new dataset layer.
            if (featureRenderer == null)
                return;
            (featureRenderer as ILegendInfo).SymbolsAreGraduated = true;
            (m_FeatureLayer as IGeoFeatureLayer).Renderer = featureRenderer;
            (m_FeatureLayer as IGeoFeatureLayer).RendererPropertyPageClassID = RendererUtilities.s_graduatedSymbolPropertyPageClassUID;
            // Refreshing the map document makes the new symbols visible.
            object mxDocument = Utilities.GetMxDocumentObject(application);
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
