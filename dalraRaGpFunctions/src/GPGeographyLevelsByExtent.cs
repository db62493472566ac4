/*
 * Builds a geoprocessing tool that writes the polygons of one standard geography level, limited to
 * an extent, into a new feature class with the chosen variable fields plus ID and NAME text
 * fields. ParameterInfo declares the parameters. The layer IDs come either from the online
 * geoenrichment service or from the local BDS list, depending on UseOnline. UpdateParameters
 * offers the variables as field choices and stores the picked names in m_selectedVariables, which
 * AddAdditionalFields reads to shape the output schema. ExecuteFunction reads the selection again,
 * creates the output, streams features from a data provider into it, and then publishes the final
 * field names through three derived parameters.
 */
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using dalraRa.Common;
using ESRI.ArcGIS.Geometry;
using BACommonInterfacesLib;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using dalraRa.Common.GEClient;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// COM registration: geoprocessing locates this tool through the ProgId and Guid, so changing
    /// either makes it a different COM class.
    /// </summary>
    [ComVisible(true), ProgId("dalraRa.Analysis.GPGeographyLevelsByExtent")]
    [Guid("E541EE7D-6584-43FA-A9B8-9AC1395533AD")]
    public class GPGeographyLevelsByExtent : BaseGPFunction, IGPFunction2
    {
        /// <summary>
        /// Name of the geography-level parameter; the output feature class parameter is also added
        /// with a dependency on it.
        /// </summary>
        const string IN_LAYER_ID = "LAYER_ID";

        /// <summary>
        /// Name of the multi-value parameter listing the variable names whose values are copied
        /// into the output.
        /// </summary>
        const string IN_SELECTED_SUMMARIZATIONS = "SelectedSummarizations";
        /// <summary>
        /// Optional feature layer; the shape of its first feature becomes the selection extent.
        /// </summary>
        const string IN_EXTENT_FC = "Extent";

        /// <summary>
        /// Base name of the output ID field; ExecuteFunction passes it through
        /// m_fieldMap.OrigName2FixedName before looking up the field or reporting it.
        /// </summary>
        const string OUTPUT_ID_FIELD_NAME = "ID";
        /// <summary>
        /// Selected variable names, written by UpdateParameters and ExecuteFunction and read by
        /// AddAdditionalFields; while null, the schema gets only ID and NAME. CleanUpFunction
        /// resets it to null.
        /// </summary>
        private string[] m_selectedVariables;

        const string OUTPUT_NAME_FIELD_NAME = "NAME";

        /// <summary>
        /// Names of the three derived outputs, which ExecuteFunction fills with the mapped field
        /// names once the features are written.
        /// </summary>
        const string OUT_SELECTED_SUMMARIZATIONS = "OutputSummarizations";
        const string OUT_ID_FIELD = "OutputIDFieldName";
        const string OUT_NAME_FIELD = "OutputNameFieldName";

        /// <summary>
        /// Coded-value domain of valid layer IDs. Online it is rebuilt on every ParameterInfo call;
        /// offline it is built only while m_layerID2BDSPath is null.
        /// </summary>
        private IGPCodedValueDomain m_layerIDsDomain;

        /// <summary>
        /// Offline map from layer ID to BDS file path, also used as the "already loaded" flag. The
        /// online branch sets it back to null so that a later offline call reloads the list.
        /// </summary>
        private Dictionary<string, string> m_layerID2BDSPath = null;

        /// <summary>
        /// Static counterpart of m_layerID2BDSPath, filled only by GetLayerIDsDomain.
        /// </summary>
        private static Dictionary<string, string> s_layerID2BDSPath = null;

        /// <summary>
        /// Sets the model name, the localized caption and description, the toolbox category and the
        /// shared function factory.
        /// </summary>
        public GPGeographyLevelsByExtent()
        {
            m_name = "GeographyLevelsByExtent"; // function's name used by the model
            // the GP function display name in Geoprocessing pane
            m_displayName = RMW.GetStr("IDS_GEOLEVELSBYEXTENT_GP_CAPTION", this);
            m_category = "Analysis";        // the tool box category
            m_description = RMW.GetStr("IDS_GEOLEVELSBYEXTENT_DESCRIPTION", this);
            m_funcFactory = FunctionFactoryClass.Instance;
        }

        /// <summary>
        /// Declares the parameters in order: layer ID, selected fields, optional extent layer,
        /// output feature class, then the derived ID, NAME and selected-fields outputs. Any
        /// exception is shown in an error dialog, and whatever has been added so far is still
        /// returned.
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // The getter can run more than once, so the list is cleared before anything is
                    // appended.
                    m_paramsSupport.Clear();

                    if (UseOnline)
                    {
                        m_layerID2BDSPath = null;

                        string country;
                        string dataset;
                        // Online: asks for the standard geography levels of the default country
                        // and dataset, and uses only the first GeographyLevels entry; each level's
                        // Id serves as both code and display name.
                        Geoenrichment.DefaultCountryAndDataset(out country, out dataset);
                        var result = Geoenrichment.GetStandardGeographyLevels(country, dataset);

                        m_layerIDsDomain = new GPCodedValueDomainClass();
                        foreach (var geolevel in Geoenrichment.GetLevels(result.GeographyLevels[0]))
                        {
                            m_layerIDsDomain.AddStringCode(geolevel.Id, geolevel.Id);
                        }
                    }
                    else
                    {
                        if (m_layerID2BDSPath == null)
                        {
                            var bdsService = new DesktopBdsService();
                            m_layerID2BDSPath = new Dictionary<string, string>();
                            m_layerIDsDomain = new GPCodedValueDomainClass();
                            // Reading .Result blocks until the asynchronous BDS listing finishes.
                            // Each entry contributes its Text as the layer ID and its BdsFile as
                            // the path, and a later duplicate Text overwrites the earlier path.
                            foreach (var bdsRef in bdsService.GetAllStdBds().Result)
                            {
                                var layerId = bdsRef.Text;
                                var path = bdsRef.BdsFile;

                                m_layerIDsDomain.AddStringCode(layerId, layerId);
                                m_layerID2BDSPath[layerId] = path;
                            }
                        }
                    }

                    //input parameters
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_LAYER_ID, RMW.GetStr("IDS_GEOLEVELSBYEXTENT_LAYERID", this), m_layerIDsDomain, string.Empty));
                    // Multi-value field parameter shown in a field-list control; its domain is
                    // filled later by UpdateParameters.
                    IGPParameterEdit pInMultiVal = m_paramsSupport.CreateInputMultiValueParam(IN_SELECTED_SUMMARIZATIONS, RMW.GetStr("IDS_GPPARAMSELECTEDSUMM", this), (IGPDataType)new FieldTypeClass());
                    // Any failure while setting the control or the dependency is swallowed, so the
                    // parameter is still added without them.
                    try
                    {
                        pInMultiVal.ControlCLSID =  m_paramsSupport.CreateUID("esriGeoprocessingUI.MdFieldListCtrl");
                        //dependency on the output featureclass so that the selected columns may be exported to the output fc
                        pInMultiVal.AddDependency("OutputFeatureClass");
                    }
                    catch
                    {
                    }
                    m_paramsSupport.AddParameter(pInMultiVal);

                    // Marked optional; when no layer is given, ExecuteFunction falls back to the
                    // analysis extent.
                    IGPParameterEdit pInParam = m_paramsSupport.CreateInputFLParam(IN_EXTENT_FC, RMW.GetStr("IDS_GEOLEVELSBYEXTENT_EXTENT", this));
                    pInParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(pInParam);


                    // Output schema: simple polygon features, no fields carried over from inputs,
                    // and only the fields built by AddAdditionalFields.
                    var pOutParam = (IGPParameterEdit3)m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_GPPARAMOUTPUTFC", this));
                    IGPFeatureSchema paramSchemaEdit = new GPFeatureSchemaClass();
                    paramSchemaEdit.GeometryType = esriGeometryType.esriGeometryPolygon;
                    paramSchemaEdit.FieldsRule = esriGPSchemaFieldsType.esriGPSchemaFieldsNone;
                    paramSchemaEdit.GeometryType = esriGeometryType.esriGeometryPolygon;
                    paramSchemaEdit.FeatureTypeRule = esriGPSchemaFeatureType.esriGPSchemaFeatureAsSpecified;
                    paramSchemaEdit.FeatureType = esriFeatureType.esriFTSimple;

                    paramSchemaEdit.ExtentRule = esriGPSchemaExtentType.esriGPSchemaExtentAsSpecified;

                    // At this point m_selectedVariables is usually still null, so only ID and NAME
                    // are added; ReinitSchema replaces these fields once variables are picked.
                    IFieldsEdit fieldsEdit = new FieldsClass();
                    AddAdditionalFields(fieldsEdit);
                    paramSchemaEdit.AdditionalFields = (IFields)fieldsEdit;

                    (paramSchemaEdit as IGPSchema).CloneDependency = false;
                    (paramSchemaEdit as IGPSchema).GenerateOutputCatalogPath = true;
                    pOutParam.Schema = (IGPSchema)paramSchemaEdit;

                    m_paramsSupport.AddParameter((IGPParameterEdit)pOutParam, IN_LAYER_ID);

                    //out params
                    IGPParameterEdit pOutREParam = new GPParameterClass();

                    IGPDataType pOutFt = new FieldTypeClass();
                    pOutREParam.DataType = pOutFt;
                    pOutREParam.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                    pOutREParam.Name = OUT_ID_FIELD;
                    pOutREParam.DisplayName = OUT_ID_FIELD;
                    pOutREParam.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                    pOutREParam.Value = pOutFt.CreateValue((object)OUTPUT_ID_FIELD_NAME);
                    m_paramsSupport.AddParameter(pOutREParam);

                    // Same pattern for the NAME field.
                    IGPParameterEdit pOutREParamName = new GPParameterClass();

                    IGPDataType pOutFtName = new FieldTypeClass();
                    pOutREParamName.DataType = pOutFtName;
                    pOutREParamName.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                    pOutREParamName.Name = OUT_NAME_FIELD;
                    pOutREParamName.DisplayName = OUT_NAME_FIELD;
                    pOutREParamName.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                    pOutREParamName.Value = pOutFtName.CreateValue((object)OUTPUT_NAME_FIELD_NAME);
                    m_paramsSupport.AddParameter(pOutREParamName);

                    // Derived multi-value output; it starts empty and later receives the
                    // comma-joined mapped variable names.
                    IGPParameterEdit pOutREParamSelectedVars = new GPParameterClass();
                    IGPMultiValueType multiValType = new GPMultiValueTypeClass();
                    multiValType.MemberDataType = (IGPDataType)new FieldTypeClass();

                    pOutREParamSelectedVars.DataType = (IGPDataType)multiValType;
                    pOutREParamSelectedVars.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                    pOutREParamSelectedVars.Name = OUT_SELECTED_SUMMARIZATIONS;
                    pOutREParamSelectedVars.DisplayName = OUT_SELECTED_SUMMARIZATIONS;
                    pOutREParamSelectedVars.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                    pOutREParamSelectedVars.Value = ((IGPDataType)multiValType).CreateValue("");
                    m_paramsSupport.AddParameter(pOutREParamSelectedVars);

                    m_paramsSupport.RearrangeParameters();
                }
                catch (Exception ex)
                {
                    MsgUtilities.ShowErrorDlg(ex);
                }
                return m_paramsSupport.Parameters;
            }
        }

        #region IGPFunction2 Members

        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
        }
        /// <summary>
        /// Runs on parameter edits. It rebinds the values, refreshes the field domain when the
        /// layer ID changed, and rebuilds the output schema when the selection changed. Exceptions
        /// are only logged at error trace level.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            try
            {
                m_paramsSupport.Parameters = paramvalues;
                // Work is done only when the layer ID has not yet been validated, that is, when it
                // has just changed.
                if (!m_paramsSupport.Name2Parameter(IN_LAYER_ID).HasBeenValidated)
                {
                    bool me = false;
                    m_paramsSupport.TestEmptiness(IN_LAYER_ID, ref me);
                    if (!me)
                    {
                        //filter the fields
                        IGPFieldDomain filterType = new GPFieldDomainClass();
                        filterType.AddType(esriFieldType.esriFieldTypeString);
                        filterType.AddType(esriFieldType.esriFieldTypeSmallInteger);
                        filterType.AddType(esriFieldType.esriFieldTypeInteger);
                        filterType.AddType(esriFieldType.esriFieldTypeDouble);
                        filterType.AddType(esriFieldType.esriFieldTypeSingle);

                        foreach (var variable in GetAllVariables())
                        {
                            filterType.AddKeyField(variable.Name);
                        }
                        m_paramsSupport.SetDomain(IN_SELECTED_SUMMARIZATIONS, filterType as IGPDomain);

                        if (!UseOnline)
                        {
                            IGPFieldDomain overlayDomain = new GPFieldDomainClass();
                            overlayDomain.AddType(esriFieldType.esriFieldTypeString);
                            overlayDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                            overlayDomain.AddType(esriFieldType.esriFieldTypeInteger);
                            overlayDomain.AddType(esriFieldType.esriFieldTypeDouble);
                            overlayDomain.AddType(esriFieldType.esriFieldTypeSingle);
                        }
                    }
                    else
                    {
                        // When the emptiness test on the layer ID comes back true, the field
                        // choices are removed.
                        m_paramsSupport.SetDomain(IN_SELECTED_SUMMARIZATIONS, null as IGPDomain);
                    }
                }

                if (!m_paramsSupport.Name2Parameter(IN_SELECTED_SUMMARIZATIONS).HasBeenValidated)
                {


                    // An empty or null selection leaves m_selectedVariables and the schema as they
                    // were.
                    var selFields = m_paramsSupport.GetMultiValuesList(IN_SELECTED_SUMMARIZATIONS);
                    selFields = m_paramsSupport.GetMultiValuesList(IN_SELECTED_SUMMARIZATIONS);
                    if (selFields != null && selFields.Count > 0)
                    {
                        m_selectedVariables = selFields.Cast<string>().ToArray();

                        // ReinitSchema must run after m_selectedVariables is assigned, because
                        // AddAdditionalFields reads it.
                        ReinitSchema();
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Trace(ex.ToString(), this.GetType().Name, TraceLevel.Error);
            }

        }

        /// <summary>
        /// Lazily maps field names to Variable objects. The dictionary is fetched only when
        /// enumeration starts, and a null input yields an empty sequence.
        /// </summary>
        private IEnumerable<Variable> GetVariables(IEnumerable<string> fields)
        {
            if (fields != null)
            {
                var allVars = UseOnline ? Geoenrichment.GetDefaultSummarizations() : DataCollectionHelper.GetVariablesDict();
                foreach (var field in fields)
                {
                    yield return allVars[field];
                }
            }
        }

        /// <summary>
        /// Yields every variable from the online default summarizations or from the local variables
        /// dictionary.
        /// </summary>
        private IEnumerable<Variable> GetAllVariables()
        {
            var allVars = UseOnline ? Geoenrichment.GetDefaultSummarizations() : DataCollectionHelper.GetVariablesDict();
            foreach (var var in allVars.Values)
                yield return var;
        }

        /// <summary>
        /// Replaces the additional fields on the output parameter's schema with a fresh set built
        /// from the current selection; if the schema is not a feature schema, nothing changes.
        /// </summary>
        private void ReinitSchema()
        {
            IGPParameter3 outparam = m_paramsSupport.Name2Parameter("OutputFeatureClass") as IGPParameter3;

            IGPFeatureSchema paramSchemaEdit = outparam.Schema as IGPFeatureSchema;
            if (paramSchemaEdit != null)
            {
                IFieldsEdit fieldsEdit = new FieldsClass();
                AddAdditionalFields(fieldsEdit);
                paramSchemaEdit.AdditionalFields = (IFields)fieldsEdit;
            }
        }

        //Add the output fields (if any)
        private void AddAdditionalFields(IFieldsEdit fieldsEdit)
        {
            // Field order: one field per selected variable, then ID and NAME, both strings of
            // length 50.
            string idFldName = OUTPUT_ID_FIELD_NAME;
            string nameFldName = OUTPUT_NAME_FIELD_NAME;

            IFieldEdit newFld = null;

            foreach (var var in GetVariables(m_selectedVariables))
            {
                fieldsEdit.AddField(Var2Field(var));
            }

            newFld = (IFieldEdit)new FieldClass();
            newFld.Name_2 = idFldName;
            newFld.Type_2 = esriFieldType.esriFieldTypeString;
            newFld.Length_2 = 50;
            fieldsEdit.AddField((IField)newFld);

            newFld = (IFieldEdit)new FieldClass();
            newFld.Name_2 = nameFldName;
            newFld.Type_2 = esriFieldType.esriFieldTypeString;
            newFld.Length_2 = 50;
            fieldsEdit.AddField((IField)newFld);
        }

        /// <summary>
        /// Builds the complete field set: a polygon SHAPE field first, then the additional fields.
        /// Offline, the spatial reference is taken from the level's local feature class, and the
        /// method returns null when that class cannot be opened. Online, or when no reference is
        /// found, the default spatial reference is used.
        /// </summary>
        protected IFields GetOutputFields(string layerID)
        {
            ISpatialReference sr = null;

            if (!UseOnline)
            {
                var layer = GetDemoLayer(layerID);
                if (layer == null)
                    return null;

                int geomFldIndx = layer.FindField(layer.ShapeFieldName);
                IField geomFld = layer.Fields.get_Field(geomFldIndx);
                sr = geomFld.GeometryDef.SpatialReference;
            }
            if (sr == null)
                sr = SRUtilities.CreateDefaultSR();

            IFieldsEdit fieldsEdit = new FieldsClass();

            IGeometryDefEdit geomDefEdit = new GeometryDefClass() as IGeometryDefEdit;
            geomDefEdit.GeometryType_2 = esriGeometryType.esriGeometryPolygon;
            // One spatial grid level of size 10, with no M or Z values.
            geomDefEdit.GridCount_2 = 1;
            geomDefEdit.set_GridSize(0, 10.0);
            geomDefEdit.AvgNumPoints_2 = 2;
            geomDefEdit.HasM_2 = false;
            geomDefEdit.HasZ_2 = false;
            geomDefEdit.SpatialReference_2 = sr;

            IFieldEdit shapeFld = new FieldClass();
            shapeFld.Name_2 = "SHAPE";
            shapeFld.AliasName_2 = "Shape";
            shapeFld.Type_2 = esriFieldType.esriFieldTypeGeometry;
            shapeFld.GeometryDef_2 = (IGeometryDef)geomDefEdit;

            fieldsEdit.AddField((IField)shapeFld);

            AddAdditionalFields(fieldsEdit);

            return (IFields)fieldsEdit;
        }


        /// <summary>
        /// Turns a variable into an output field, using the name as alias when the alias is empty.
        /// String variables stay strings; every other type becomes a double of length 16, precision
        /// 15 and scale 2, so an integer variable is written as a double.
        /// </summary>
        private IField Var2Field(Variable var)
        {
            IFieldEdit field = new FieldClass();
            string fldAlias = var.Alias;
            field.Name_2 = var.Name;
            field.AliasName_2 = string.IsNullOrEmpty(fldAlias) ? var.Name : fldAlias;
            if (var.FieldType == esriFieldType.esriFieldTypeString)
            {
                field.Type_2 = esriFieldType.esriFieldTypeString;
            }
            else
            {
                field.Type_2 = esriFieldType.esriFieldTypeDouble;
                field.Length_2 = 16;
                field.Precision_2 = 15;
                field.Scale_2 = 2;
            }

            return (IField)field;
        }

        #endregion

        #region Override

        /// <summary>
        /// Adds no checks beyond the base initialization.
        /// </summary>
        protected override bool InitFunction(IGPMessages messages)
        {
            if (!base.InitFunction(messages))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The selection is read again from the parameter here rather than taken from the value
        /// cached in UpdateParameters.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            m_selectedVariables = m_paramsSupport.GetMultiValuesList(IN_SELECTED_SUMMARIZATIONS).Cast<string>().ToArray();

            IGPValue outputVal = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
            // Fills m_wsType, m_workspacePath, m_FCName and m_layerPath from the output value and
            // the environment.
            GPFunctionUtilities.ParseOutputDEFeatureClass(outputVal, m_paramsSupport.EnvManager,
                ref m_wsType,
                ref m_workspacePath,
                ref m_FCName,
                ref m_layerPath);

            string layerID = m_paramsSupport.GetStringValue(IN_LAYER_ID);

            IFields fields = GetOutputFields(layerID);
            IFeatureClass olayer = CreateOutputFeatureClass(fields);

            IGeometry outExtent = null;
            IFeatureLayer aoiLayer = m_paramsSupport.DecodeFeatureLayer(IN_EXTENT_FC);
            if (aoiLayer != null)
            {
                // The cursor is a recycling cursor, so ShapeCopy is taken to keep a geometry that
                // does not change as the cursor moves.
                using (var cursor = new FeatureCursorWrapper(aoiLayer.Search(null, true)))
                {
                    var feature = cursor.FirstOrDefault();
                    outExtent = feature != null ? feature.ShapeCopy : null;
                }
            }

            // If there is no extent layer, it has no features, or the shape is empty, the analysis
            // extent from the environment is used.
            if (outExtent == null || outExtent.IsEmpty)
            {
                outExtent = Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager);
            }

            // An extent without a spatial reference gets the default one, the same default
            // GetOutputFields uses.
            if (outExtent != null && outExtent.SpatialReference == null)
            {
                outExtent.SpatialReference = SRUtilities.CreateDefaultSR();
            }

            // Buffered insert cursor: the loop flushes every 100 inserts and once more at the end.
            // For example, 250 features are flushed at 100 and 200, and the final flush writes the
            // last 50.
            using (var fcCur = new FeatureCursorWrapper(olayer.Insert(useBuffering: true)))
            {
                IFeatureBuffer outFeatureBuffer = olayer.CreateFeatureBuffer();
                // Maps each original field name to its index in the output class.
                FieldIndices flds = new FieldIndices();

                m_metaValues.FeatureClass = olayer;

                // any var might not exist in the dataset
                foreach (string rvar in m_selectedVariables)
                {
                    // Variables whose mapped name is empty get no entry in flds.
                    string fixedVarNm = m_fieldMap.OrigName2FixedName(rvar);
                    if (!string.IsNullOrEmpty(fixedVarNm))
                        flds[rvar] = olayer.FindField(m_fieldMap.OrigName2FixedName(rvar));
                }
                flds[OUTPUT_ID_FIELD_NAME] = olayer.FindField(m_fieldMap.OrigName2FixedName(OUTPUT_ID_FIELD_NAME));
                flds[OUTPUT_NAME_FIELD_NAME] = olayer.FindField(m_fieldMap.OrigName2FixedName(OUTPUT_NAME_FIELD_NAME));

                using (FeatureClassLoadMode fclm = new FeatureClassLoadMode(olayer))
                {
                    // The provider selects features of the chosen level inside outExtent and
                    // supplies values for the selected variables.
                    var dataProvider = GetDataProvider(layerID, outExtent, m_selectedVariables.ToArray());
                    int idx = 0;
                    foreach (var feat in dataProvider.GetFeatures())
                    {
                        // One feature buffer is reused for every row; each loop overwrites the
                        // shape and all mapped fields before inserting.
                        outFeatureBuffer.Shape = feat.ShapeCopy;
                        foreach (var varName in m_selectedVariables)
                        {
                            outFeatureBuffer.set_Value(flds[varName], feat.Values[varName]);
                        }
                        // ID and Name are written as text to match the two string fields.
                        outFeatureBuffer.set_Value(flds[OUTPUT_ID_FIELD_NAME], feat.ID.ToString());
                        outFeatureBuffer.set_Value(flds[OUTPUT_NAME_FIELD_NAME], feat.Name.ToString());

                        fcCur.Cursor.InsertFeature(outFeatureBuffer);
                        idx++;
                        if (idx % 100 == 0)
                            fcCur.Cursor.Flush();
                    }
                    fcCur.Cursor.Flush();
                }
            }

            // For example, selected variables A and B that map unchanged produce "A,B".
            var valStr = string.Join(",", m_selectedVariables.Select(x => m_fieldMap.OrigName2FixedName(x)));
            SetGPValue(OUT_SELECTED_SUMMARIZATIONS, valStr);
            SetGPValue(OUT_ID_FIELD, m_fieldMap.OrigName2FixedName(OUTPUT_ID_FIELD_NAME));
            SetGPValue(OUT_NAME_FIELD, m_fieldMap.OrigName2FixedName(OUTPUT_NAME_FIELD_NAME));
        }

        /// <summary>
        /// Writes a text value into the unpacked value of the named derived parameter.
        /// </summary>
        private void SetGPValue(string paramName, string valStr)
        {
            IGPValue outGpVal = m_paramsSupport.UnpackGPValue(paramName);
            outGpVal.SetAsText(valStr);
        }

        static GPGeographyLevelsByExtent()
        {
        }

        /// <summary>
        /// Opens the feature class for the layer ID within the current dataset through the BA data
        /// query.
        /// </summary>
        private IFeatureClass GetDemoLayer(string layerID)
        {
            IDataQuery bdsDataQuery = DatasetUtilities.GetBADataQuery();

            return bdsDataQuery.get_FeatureClass(layerID, DatasetUtilities.CurrentDatasetID);
        }

        /// <summary>
        /// Chooses the online provider, or the local one built on the level's feature class, using
        /// the same UseOnline test as the rest of the class.
        /// </summary>
        private StdGeoDataProvider GetDataProvider(string layerID, IGeometry extentGeom, string[] fields)
        {
            if (UseOnline)
            {
                return new StdGeoDataProviderOnline(layerID, extentGeom, fields);
            }
            else
            {
                var olayer = GetDemoLayer(layerID);
                return new StdGeoDataProviderLocal(olayer, extentGeom, fields);
            }
        }

        protected override void CleanUpFunction()
        {
            // Cleared so that the next run's schema does not start from this run's selection.
            m_selectedVariables = null;

            base.CleanUpFunction();
        }
        #endregion

        /// <summary>
        /// True only when online data is preferred and the user is signed in with an organizational
        /// level 2 account. It is read again at every use, so its value can differ between
        /// ParameterInfo, UpdateParameters and execution.
        /// </summary>
        public static bool UseOnline
        {
            get
            {
                return GlobalProperties.PreferOnlineData && AGOUtilities.SignedInWithOrganizationalLevel2Account;
            }
        }

        /// <summary>
        /// Static version of the layer-ID domain logic from ParameterInfo. It builds a new domain
        /// on every call, and offline it waits on the BDS task explicitly and refills
        /// s_layerID2BDSPath.
        /// </summary>
        public static IGPCodedValueDomain GetLayerIDsDomain()
        {
            IGPCodedValueDomain result = new GPCodedValueDomainClass();
            if (UseOnline)
            {
                s_layerID2BDSPath = null;

                string country;
                string dataset;
                Geoenrichment.DefaultCountryAndDataset(out country, out dataset);
                var geoSrcResult = Geoenrichment.GetStandardGeographyLevels(country, dataset);

                foreach (var geolevel in Geoenrichment.GetLevels(geoSrcResult.GeographyLevels[0]))
                {
                    result.AddStringCode(geolevel.Id, geolevel.Id);
                }
            }
            else
            {
                var bdsService = new DesktopBdsService();
                s_layerID2BDSPath = new Dictionary<string, string>();
                var taskage = bdsService.GetAllStdBds();
                taskage.Wait();
                foreach (var bdsRef in taskage.Result)
                {
                    var layerId = bdsRef.Text;
                    var path = bdsRef.BdsFile;

                    result.AddStringCode(layerId, layerId);
                    s_layerID2BDSPath[layerId] = path;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the field-map name for an original field name.
        /// </summary>
        private string df(string x)
        {
            return m_fieldMap.OrigName2FixedName(x);
        }
    }
}
