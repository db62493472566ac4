/*
 * Re-symbolizes a point, multipoint, polygon or polyline feature layer so that each distinct text
 * value of a chosen string field gets its own colour. ParameterInfo defines four parameters: the
 * layer, a string field of that layer, a use-selected-features flag and an optional colour ramp.
 * Validate rechecks them as the user edits. InitFunction copies the chosen values into member
 * fields, and ExecuteFunction relies on those members being set first. ExecuteFunction builds a
 * dataset carrying only the chosen field, creates a unique-value renderer over it, assigns that
 * renderer to the original layer and refreshes the map document.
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
using ESRI.ArcGIS.DataSourcesFile;


//Summary:
//    This is the code behind dalraRa.BA9ThematicMapping.GPThematicMappingColorByNonNumericField GP function.
namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Summary description for GPThematicMappingColorByNonNumericField.
    /// </summary>
    [Guid("1D6A3D02-EC54-4300-BD01-6654CAB93D28")]
    [ProgId("dalraRa.BA9ThematicMapping.GPThematicMappingColorByNonNumericField")]
    public class GPThematicMappingColorByNonNumericField : Common.BaseGPFunction, IGPToolBackground
    {
        #region Class Constructor

        readonly string colorSchemeParameterError = "";
        readonly string DESCRIPTION = "";
        readonly string DISPLAY_NAME = "";
        readonly string fieldParameterNumericError = "",
            fieldParameterError = "",
            layerParameterError = "";

        /// <summary>
        /// Loads the localized description and display name through Common.RMW, then fills the
        /// inherited descriptor members that identify the tool; NAME stays a fixed, unlocalized
        /// internal name.
        /// </summary>
        public GPThematicMappingColorByNonNumericField()
        {
            colorSchemeParameterError = Common.RMW.GetStr("IDS_THERE_ARE_SOME_ERROR3", this);
            DESCRIPTION = Common.RMW.GetStr("IDS_SYMBOLIZE_BY_NONNUM", this);
            DISPLAY_NAME = Common.RMW.GetStr("IDS_SYMBOLIZE_BY_NONNUM", this);
            fieldParameterNumericError = Common.RMW.GetStr("IDS_FIELD_PARAMETER_IS_N", this);
            fieldParameterError = Common.RMW.GetStr("IDS_THERE_ARE_SOME_ERROR2", this);
            layerParameterError = Common.RMW.GetStr("IDS_THERE_ARE_SOME_ERROR", this);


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
        /// The parameter names below are the keys passed to m_paramsSupport in ParameterInfo,
        /// Validate and InitFunction, so a name must stay identical in all three places.
        /// </summary>
        public const string IN_LAYER = "InputFeatureLayer";
        private const int layerParameterErrorCode = 1;
        public const string IN_FIELD = "Field";
        private const int fieldParameterErrorCode = 2;
        private const int fieldParameterNumericErrorCode = 3;
        public const string featuresFilterParameterName = "FeaturesFilterParameterName";
        public const string IN_COLOR_SCHEME = "ColorSchemeParameterName";
        private const int colorSchemeParameterErrorCode = 4;

        /// <summary>
        /// Filled by InitFunction from the validated parameter values and read by ExecuteFunction;
        /// they carry no value before InitFunction has run.
        /// </summary>
        private IFeatureLayer m_FeatureLayer;
        private string m_FieldName;
        private bool m_UseOnlySelectedFeatures;
        private string m_ColorScheme;

        private const int HELP_CONTEXT = 15080001;
        private const string METADATA_FILE = "SymbolizeByNonNumericField_ba.xml";
        private const string CATEGORY = "Thematic Mapping";
        private const string NAME = "SymbolizeByNonNumericField";

        #endregion

        #region IGPFunction2 Members

        #region Properties

        /// <summary>
        /// Gets the parameter info.
        /// </summary>
        /// <value>The parameter info.</value>
        public override IArray ParameterInfo
        {
            // The parameter list is rebuilt from scratch on every read of this property.
            get
            {
                try
                {
                    // Clearing first keeps repeated reads of the property from appending a second
                    // copy of each parameter.
                    m_paramsSupport.Clear();

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(
                        IN_LAYER, Common.RMW.GetStr("IDS_INPUT_LAYER", this)));

                    // Only string fields are offered, which is what limits this tool to
                    // non-numeric values.
                    IGPFieldDomain fieldDomain = new GPFieldDomainClass();
                    fieldDomain.AddType(esriFieldType.esriFieldTypeString);
                    // Passing IN_LAYER as the dependency makes the field list come from whichever
                    // layer is chosen in the first parameter.
                    IGPParameterEdit fieldParam = m_paramsSupport.CreateInputFieldParam(
                        IN_FIELD, Common.RMW.GetStr("IDS_FIELD_TO_SYMBOLIZE", this), IN_LAYER, fieldDomain);
                    m_paramsSupport.AddParameter(fieldParam);


                    // The flag is tied to IN_LAYER so that it is re-evaluated whenever the layer
                    // changes.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(
                        "UseSelectedFeatures",
                        Common.RMW.GetStr("IDS_USE_SELECTED_FEATURE", this), false),
                        new string[] { IN_LAYER }
                        );

                    IGPParameterEdit colorSchemeParam = m_paramsSupport.CreateInputStringParam(
                        IN_COLOR_SCHEME,Common.RMW.GetStr("IDS_COLOR_RAMP", this),"");
                    // If the custom colour-ramp control cannot be created, the exception is
                    // swallowed and the parameter is still added, just without that control.
                    try
                    {
                        colorSchemeParam.ControlCLSID = m_paramsSupport.CreateUID("dalraRa.Controls.GPControls.GPColorRampCtrl");
                    }
                    catch { }
                    // Optional with an empty default, so the tool can run without a ramp and an
                    // empty scheme name is passed on to the renderer.
                    colorSchemeParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    // Each style-gallery item name becomes both the code and the value of the
                    // domain; an empty gallery list gives an empty domain.
                    ArrayList schemeList = ThematicMappingUtilities.GetStyleGaleryItems(Common.Utilities.GetApplicationObject());
                    IGPCodedValueDomain schemeDomain = new GPCodedValueDomainClass();
                    foreach (string name in schemeList)
                    {
                        schemeDomain.AddStringCode(name, name);
                    }
                    colorSchemeParam.Domain = schemeDomain as IGPDomain; ;
                    m_paramsSupport.AddParameter(colorSchemeParam);
                }
                catch (Exception ex)
                {
                    // After an error the dialog is shown and whatever parameters were added before
                    // the failure are still returned.
                    Common.MsgUtilities.ShowErrorDlg(ex);
                }
                return m_paramsSupport.Parameters;
            }
        }
      #endregion

        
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
            // The wait cursor is disposed when the using block exits, including when validation
            // throws.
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
                        m_paramsSupport.TestGeometryType(IN_LAYER,
                            new esriGeometryType[] {
                    esriGeometryType.esriGeometryPoint,
                    esriGeometryType.esriGeometryMultipoint,
                    esriGeometryType.esriGeometryPolygon,
                    esriGeometryType.esriGeometryPolyline }, ref errorInParameters);

                        IFeatureLayer featureLayer = m_paramsSupport.DecodeFeatureLayer(IN_LAYER);
                        // The layer must be found in the map under its own name; a layer that
                        // cannot be found this way is marked bad.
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

                    // Resetting the field parameter to good before testing it keeps a message from
                    // an earlier validation pass from lingering.
                    m_paramsSupport.SetGoodParameter(IN_FIELD);

                    //test field parameter
                    m_paramsSupport.TestFieldParameter(IN_FIELD, ref errorInParameters);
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

            //field parameter
            m_FieldName = m_paramsSupport.GetField(IN_FIELD).Name;

            return true;
        }
        /// <summary>
        /// The copy dataset holds only the chosen field, and the renderer is built over that copy
        /// but assigned to the original layer.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            try
            {
                // Check if parameters are valid.
                base.ExecuteFunction(messages);

                //Get layer fields                
                IFields fields = (m_FeatureLayer as IGeoFeatureLayer).DisplayFeatureClass.Fields;

                //Create fields collection for all features feature class             
                IFieldsEdit layerFields = new FieldsClass();
                // layerFields holds just this one field definition, so only that attribute is
                // copied into the new dataset.
                layerFields.AddField(fields.get_Field(fields.FindField(m_FieldName)));

                IFeatureLayer layer = null;
                IFields resultFields = null;
                object theApp = Common.Utilities.GetApplicationObject();

                // Only the features in the layer's selection are copied when the flag is set;
                // otherwise all features are copied. resultFields describes the fields of the new
                // dataset.
                if (m_UseOnlySelectedFeatures)
                {
                    layer = ThematicMappingUtilities.CreateSelectedFeaturesDataset(
                        theApp, m_FeatureLayer as IDataset, layerFields, out resultFields) as IFeatureLayer;
                }
                else
                {
                    layer = ThematicMappingUtilities.CreateAllFeaturesDataset(
                        theApp, m_FeatureLayer as IDataset, layerFields, out resultFields) as IFeatureLayer;
                }

                //Create new unique renderer 
                IUniqueValueRenderer rendr = (IUniqueValueRenderer)ThematicMappingUtilities.CreatePointColorUniqueValueRenderer(
                    theApp, layer,
                    (m_FeatureLayer as ITableFields).get_FieldInfo(fields.FindField(m_FieldName)).Alias,
                    m_FieldName, m_ColorScheme,
                    resultFields.get_Field(layerFields.FindField(m_FieldName)).Name);

                //Inizialize new renderer
                rendr.ColorScheme = m_ColorScheme;
                // Marks the renderer's first field (index 0) as a string field, which matches the
                // string-only field domain.
                rendr.set_FieldType(0, true);

                //Set new renderer for the layer
                (m_FeatureLayer as IGeoFeatureLayer).Renderer = rendr as IFeatureRenderer;

                // Makes the symbolized field the layer's display field as well.
                m_FeatureLayer.DisplayField = m_FieldName;
                (m_FeatureLayer as IGeoFeatureLayer).RendererPropertyPageClassID = Common.RendererUtilities.s_uniqueValuePropertyPageClassUID;

                // Redraws the map document so that the new symbology appears.
                ThematicMappingUtilities.RefreshDocument(Common.Utilities.GetMxDocumentObject(theApp));
            }
            catch (Exception ex)
            {
                // Errors are reported in a dialog rather than rethrown, so the run ends without
                // passing an exception to the caller.
                Common.MsgUtilities.ShowErrorDlg(ex);
            }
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
