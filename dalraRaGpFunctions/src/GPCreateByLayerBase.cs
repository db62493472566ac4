/*
 * Turns an existing feature layer into a customer or store layer for a geoprocessing tool; the
 * constructor flag picks which of the two it does. ParameterInfo builds the tool's parameter list.
 * Validate checks the field choices and splits the output value into workspace type, workspace
 * path, class name and layer path. InitFunction reads the chosen values into fields.
 * ExecuteFunction then either copies features into a new feature class or edits the input class in
 * place, applies a renderer, saves a layer file, indexes the link field and records metadata, and
 * CleanUpFunction clears per-run state.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

using DBUtilities = dalraRa.Common.DBUtilities;
using GPFunctionUtilities = dalraRa.Common.GPFunctionUtilities;
using Utilities = dalraRa.Common.Utilities;
using ProgressUtility = dalraRa.Common.ProgressorUtilities;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Kept out of COM registration. The constructor is internal, so subclasses in this assembly
    /// choose customer or store behaviour through isCustomerLayer.
    /// </summary>
    [ComVisible(false)]
    public abstract class GPCreateByLayerBase : GPCustStoreSetupBase
    {
        // Constants
        public const string IN_LAYER = "InputFeatureLayer";
        /// <summary>
        /// Parameter names used as lookup keys in m_paramsSupport. ParameterInfo, Validate,
        /// InitFunction and GetOutputFields must all use these same strings.
        /// </summary>
        public const string IN_NAME_FIELD_NAME = "NameField";
        public const string IN_LINK_FIELD_NAME = "LinkField";
        public const string IN_ID_FIELD_NAME = "StoreIDField";
        /// <summary>
        /// This parameter carries the keyword "CREATE_NEW" or "USE_EXISTING", as declared in
        /// ParameterInfo, and Validate and InitFunction compare against those literal strings.
        /// </summary>
        public const string IN_WAY_TO_SPECIFY_STORE_ID_FIELD = "WayToSpecifyStoreIDField";
        public const string IN_CREATE_NEW_FEATURE_CLASS = "CreateNewFeatureClass";
        /// <summary>
        /// Name of the 255-character text field that receives the "x = ...; y = ..." text built by
        /// GetDescFieldValue for store layers.
        /// </summary>
        public const string LONG_DESCR = "ST_DESC";

        // Class Data
        protected IFeatureLayer m_inFeatureLayer;
        /// <summary>
        /// Name of the chosen name field, read in InitFunction and GetOutputFields and written to
        /// metadata at the end of ExecuteFunction.
        /// </summary>
        protected string m_inNameField;
        /// <summary>
        /// Link field of a customer layer. It drives the unique-value check, the renderer and the
        /// attribute index in ExecuteFunction.
        /// </summary>
        protected string m_inLinkField;
        /// <summary>
        /// Store ID field name typed or picked by the user. When m_createNewStoreIDField is true,
        /// it names the integer field that is added and numbered from 1.
        /// </summary>
        protected string m_inStoreIDField = "";

        /// <summary>
        /// True when the user chose CREATE_NEW. It is only assigned when m_customer is false, so
        /// for customer layers it keeps its default of false.
        /// </summary>
        protected bool m_createNewStoreIDField;
        /// <summary>
        /// Assigned from the same parameter in Validate, InitFunction and GetOutputFields.
        /// ExecuteFunction branches on it: copy into a new class, or edit the input class.
        /// </summary>
        protected bool m_createNewFC;
        /// <summary>
        /// Set true in ExecuteFunction when the input class's metadata names a long description
        /// field; nothing in this class sets it back to false.
        /// </summary>
        protected bool m_needDescField;

        // Constructor
        internal GPCreateByLayerBase(bool isCustomerLayer)
        {
            // Initialize
            m_customer = isCustomerLayer;
        }

        #region "GP functions and properties"

        // GP parameters property
        public override IArray ParameterInfo
        {
            // Rebuilds the whole list on every get, clearing m_paramsSupport first so parameters
            // from an earlier call are not added twice.
            get
            {
                // Any failure is shown in a dialog, and whatever part of the list was built is
                // still returned below.
                try
                {
                    // Make sure we're not re-using this function
                    m_paramsSupport.Clear();

                    // Input Feature Layer
                    String labelName;
                    // Only the label text differs between customer and store layers; the parameter
                    // name stays IN_LAYER.
                    if (m_customer)
                    {
                        labelName = dalraRa.Common.RMW.GetStr("IDS_GPEXISTINGCUSTLAYER", this);
                    }
                    else
                    {
                        labelName = dalraRa.Common.RMW.GetStr("IDS_GPEXISTINGSTORELAYER", this);
                    }
                    // The input layer goes in first because the field and output parameters added
                    // after it name IN_LAYER as their dependency.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_LAYER, labelName));

                    // Name field parameter
                    IGPFieldDomain nameDomain = new GPFieldDomainClass();
                    nameDomain = new GPFieldDomainClass();
                    nameDomain.AddKeyField("<none>");
                    nameDomain.AddType(esriFieldType.esriFieldTypeString);
                    nameDomain.AddType(esriFieldType.esriFieldTypeInteger);
                    nameDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    nameDomain.AddType(esriFieldType.esriFieldTypeSingle);
                    nameDomain.AddType(esriFieldType.esriFieldTypeDouble);
                    if (m_customer)
                    {
                        labelName = dalraRa.Common.RMW.GetStr("IDS_GPCUSTNAMEFIELD", this);
                    }
                    else
                    {
                        labelName = dalraRa.Common.RMW.GetStr("IDS_GPSTORENAMEFIELD", this);
                    }
                    // Depends on IN_LAYER, so its choices come from the selected layer's fields,
                    // filtered by nameDomain.
                    IGPParameterEdit nameParam = m_paramsSupport.CreateInputFieldParam(IN_NAME_FIELD_NAME, labelName, IN_LAYER, nameDomain);
                    m_paramsSupport.AddParameter(nameParam);

                    // Link fld parameter if customer
                    if (m_customer)
                    {
                        // The customer link field reuses nameDomain, so it accepts the same field
                        // types as the name field.
                        IGPParameterEdit linkParam = m_paramsSupport.CreateInputFieldParam(IN_LINK_FIELD_NAME, dalraRa.Common.RMW.GetStr("IDS_GPASSOCIATEDSTOREIDFIELD", this), IN_LAYER, nameDomain);
                        m_paramsSupport.AddParameter(linkParam);
                    }
                    else
                    {
                        // Store ID fld parameter
                        IGPParameterEdit createNewParam = m_paramsSupport.CreateInputBoolParam(IN_WAY_TO_SPECIFY_STORE_ID_FIELD, dalraRa.Common.RMW.GetStr("IDS_GPCREATENEWSTOREIDFIELD", this), "CREATE_NEW", "USE_EXISTING", false);
                        // Boolean shown with the keywords CREATE_NEW / USE_EXISTING and defaulting
                        // to false; Validate and InitFunction read it back as its keyword string.
                        m_paramsSupport.AddParameter(createNewParam);
                        // The store ID string depends on both the layer and the keyword choice, so
                        // Validate can rebuild its domain when either one changes.
                        m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_ID_FIELD_NAME, dalraRa.Common.RMW.GetStr("IDS_GPSTOREIDFIELD", this), ""), new String[] { IN_LAYER, IN_WAY_TO_SPECIFY_STORE_ID_FIELD });
                    }

                    // Create new FC parameter
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_CREATE_NEW_FEATURE_CLASS, dalraRa.Common.RMW.GetStr("IDS_GPCREATENEWFC", this), false));

                    // Output Feature Class
                    IGPParameterEdit outputFCParam = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", dalraRa.Common.RMW.GetStr("IDS_GPPARAMOUTPUTFC", this));
                    // Optional because, when no new class is created, Validate fills it with the
                    // input class's own location.
                    outputFCParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    // Depends on the input layer and the create-new flag; Validate enables it or
                    // disables it from that flag.
                    m_paramsSupport.AddParameter(outputFCParam, new String[] { IN_LAYER, IN_CREATE_NEW_FEATURE_CLASS });

                    // Symbol-to-use Parameters
                    AddPictureSymbolParameters();

                    // Runs once, after every parameter has been added.
                    m_paramsSupport.RearrangeParameters();
                }
                catch (Exception e)
                {
                    dalraRa.Common.MsgUtilities.ShowErrorDlg(e);
                }

                // Returned even when the try block failed part way.
                return m_paramsSupport.Parameters;
            }
        }

        // Validate Method
        public override IGPMessages Validate(IArray paramvalues,
            bool updateValues, IGPEnvironmentManager envMgr)
        {
            // Shows a wait cursor during validation; it is disposed in finally, whatever the
            // outcome.
            dalraRa.Common.WaitCursor wC = new dalraRa.Common.WaitCursor();
            try
            {
                // Get a reference to the default implementation
                base.Validate(paramvalues, updateValues, envMgr);

                // Collects the results of the Test* calls by reference; the messages, not this
                // flag, are what Validate returns.
                bool allOK = false;

                // Check the name field parameter
                if (!((m_paramsSupport.Name2Parameter(GPCreateByLayerBase.IN_NAME_FIELD_NAME)).HasBeenValidated) ||
                    !updateValues)
                {
                    // A field parameter is rechecked when it has not been validated yet or when
                    // updateValues is false; SetGoodParameter clears earlier state before
                    // TestFieldParameter runs.
                    m_paramsSupport.SetGoodParameter(GPCreateByLayerBase.IN_NAME_FIELD_NAME);
                    m_paramsSupport.TestFieldParameter(GPCreateByLayerBase.IN_NAME_FIELD_NAME, ref allOK);
                }

                if (m_customer)
                {
                    // Store ID fld parameter
                    if (!((m_paramsSupport.Name2Parameter(GPCreateByLayerBase.IN_LINK_FIELD_NAME)).HasBeenValidated) ||
                        !updateValues)
                    {
                        m_paramsSupport.SetGoodParameter(GPCreateByLayerBase.IN_LINK_FIELD_NAME);
                        m_paramsSupport.TestFieldParameter(GPCreateByLayerBase.IN_LINK_FIELD_NAME, ref allOK);
                    }
                }
                else
                {
                    // The boolean parameter is read as its keyword string so the switch below can
                    // match "USE_EXISTING" or "CREATE_NEW".
                    string storeIDFieldChoice = m_paramsSupport.GetStringValue(GPCreateByLayerBase.IN_WAY_TO_SPECIFY_STORE_ID_FIELD);

                    if (!((m_paramsSupport.Name2Parameter(GPCreateByLayerBase.IN_ID_FIELD_NAME)).HasBeenValidated) ||
                        !updateValues)
                    {
                        // Check the store ID field parameter
                        IGPValue inLayerValue = m_paramsSupport.UnpackGPValue(IN_LAYER);
                        // detbl is null when the layer value cannot be decoded, and then both
                        // cases below skip their layer-based work.
                        IDETable detbl = m_ipGPUtilities.DecodeDETable(inLayerValue);

                        m_paramsSupport.SetGoodParameter(IN_ID_FIELD_NAME);
                        switch (storeIDFieldChoice)
                        {
                            case "USE_EXISTING":
                                if (detbl != null)
                                {
                                    // For USE_EXISTING, the domain becomes the layer's integer,
                                    // floating and string field names, so only an existing field
                                    // can be picked.
                                    String[] names = dalraRa.Common.DBUtilities.GetFieldNames(detbl.Fields, new esriFieldType[] {esriFieldType.esriFieldTypeSmallInteger,
									esriFieldType.esriFieldTypeInteger, esriFieldType.esriFieldTypeSingle, esriFieldType.esriFieldTypeDouble, esriFieldType.esriFieldTypeString });
                                    IGPCodedValueDomain domain = new GPCodedValueDomainClass();
                                    foreach (String name in names)
                                        domain.AddStringCode(name, name);
                                    m_paramsSupport.SetDomain(IN_ID_FIELD_NAME, (IGPDomain)domain);
                                }
                                break;

                            case "CREATE_NEW":
                                // For CREATE_NEW, the domain is removed so any text is allowed. A
                                // name already in the layer is then rejected: if the layer has
                                // "STORE_ID" and the user types it, FindField returns 0 or more
                                // and the parameter is marked bad.
                                m_paramsSupport.SetDomain(IN_ID_FIELD_NAME, null);

                                if (detbl != null)
                                {
                                    if (detbl.Fields.FindField(m_paramsSupport.GetStringValue(IN_ID_FIELD_NAME)) >= 0)
                                    {
                                        m_paramsSupport.SetBadParameter(IN_ID_FIELD_NAME, 80028);
                                    }
                                }
                                break;
                        }
                        // Runs after the switch, so a bad mark set by the duplicate check is kept.
                        m_paramsSupport.TestStringParameter(GPCreateByLayerBase.IN_ID_FIELD_NAME, ref allOK);
                    }
                }

                // Check the "create new FC" boolean
                m_createNewFC = m_paramsSupport.GetBoolValue(GPCreateByLayerBase.IN_CREATE_NEW_FEATURE_CLASS);

                // Check the "output FC" parameter
                if (!((m_paramsSupport.Name2Parameter("OutputFeatureClass")).HasBeenValidated) || !updateValues)
                {
                    // See if we are supposed to create a new FC
                    IGPValue outFCValue = null;
                    // When creating a new class and updating with a usable layer, a default output
                    // path is generated and its data element filled in.
                    if (m_createNewFC)
                    {
                        // If we're updating, auto-generate a default path
                        if (updateValues && !m_paramsSupport.IsParameterBad(GPCreateByLayerBase.IN_LAYER))
                        {
                            m_paramsSupport.GenerateDefaultOutputPath(GPCreateByLayerBase.IN_LAYER, "OutputFeatureClass", "");
                            m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
                        }

                        // Return the value, or an empty variable
                        outFCValue = (IGPValue)m_paramsSupport.UnpackGPValue("OutputFeatureClass");
                        // Enabled only in this case; the user may edit the generated path.
                        m_paramsSupport.EnableParameter("OutputFeatureClass", true);
                    }
                    else
                    {
                        // Don't create a new FC - use input FC location
                        outFCValue = (IGPValue)m_paramsSupport.UnpackGPValue("OutputFeatureClass");
                        // Otherwise the output is overwritten with the input class's dataset path
                        // on every update, or whenever it is empty, so results are written beside
                        // the input data.
                        if (updateValues || outFCValue.IsEmpty())
                        {
                            outFCValue.Empty();
                            IFeatureClass fc = m_paramsSupport.DecodeFeatureClass(IN_LAYER);
                            outFCValue = m_paramsSupport.Name2Parameter("OutputFeatureClass").DataType.CreateValue(dalraRa.Common.DBUtilities.GetDatasetFilePath(fc as IDataset));
                        }
                        // Disabled so it cannot be edited. The parse that follows fills m_wsType,
                        // m_workspacePath, m_FCName and m_layerPath, which ExecuteFunction depends
                        // on.
                        m_paramsSupport.EnableParameter("OutputFeatureClass", false);
                    }

                    // Then break it down into its components
                    GPFunctionUtilities.ParseOutputDEFeatureClass(outFCValue, m_paramsSupport.EnvManager, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
                }

                // The picture-symbol checks run last and receive the accumulated allOK.
                allOK = ValidatePictureSymbolParams(ref allOK);
            }
            catch (Exception e)
            {
                // Errors are shown in a dialog and do not stop the messages from being returned.
                dalraRa.Common.MsgUtilities.ShowErrorDlg(e);
            }
            finally
            {
                wC.Dispose();
            }

            return m_paramsSupport.ParamMessages;
        }
        #endregion

        #region other function methods

        // Called before ExecuteFunction
        protected override bool InitFunction(IGPMessages messages)
        {
            // Have the default implementation do its job
            try
            {
                // The base runs first; it is expected to set m_trackCancel and the other base
                // fields that the code below uses.
                base.InitFunction(messages);

                // Let our caller know we're about to begin
                ProgressUtility.SetMessage(m_trackCancel,
                    dalraRa.Common.RMW.GetStr("IDS_GPINITIALIZING", this));

                // Get ready to start the progress bar
                m_inFeatureLayer = m_paramsSupport.DecodeFeatureLayer(IN_LAYER);
                // Stores the field's actual name, not the parameter text.
                m_inNameField = m_paramsSupport.GetField(IN_NAME_FIELD_NAME).Name;

                // Check the "create new FC" boolean
                m_createNewFC = m_paramsSupport.GetBoolValue(GPCreateByLayerBase.IN_CREATE_NEW_FEATURE_CLASS);

                // Check linked params if this is for customer layers
                if (m_customer)
                {
                    // Only customer layers read the link field; store layers read the ID choice in
                    // the else branch.
                    m_inLinkField = m_paramsSupport.GetField(IN_LINK_FIELD_NAME).Name;
                }
                else
                {
                    // Is this for store layers?
                    m_createNewStoreIDField = (m_paramsSupport.GetStringValue(IN_WAY_TO_SPECIFY_STORE_ID_FIELD) == "CREATE_NEW");
                    // Either a new field name (CREATE_NEW) or the name of an existing field
                    // (USE_EXISTING).
                    m_inStoreIDField = m_paramsSupport.GetStringValue(IN_ID_FIELD_NAME);
                }

                // Counts every feature with an empty filter and adds one. For example, 40 features
                // give a progress range of 0 to 41 in steps of 1.
                int featureCount = ((IGeoFeatureLayer)m_inFeatureLayer).DisplayFeatureClass.FeatureCount(new QueryFilterClass()) + 1;
                ProgressUtility.SetRange(m_trackCancel, 0, featureCount, 1);

                if (m_createNewFC)
                {
                    // An existing output class is deleted before ExecuteFunction creates it again
                    // under the same name.
                    IDataElement outFC = m_paramsSupport.UnpackDataElement("OutputFeatureClass");
                    base.DeleteOutput(outFC);
                }
            }
            catch (dalraRa.Common.CancelException)
            {
                // Cancellation passes through unchanged, so it is not wrapped as a failure.
                throw;
            }
            catch (Exception e)
            {
                // Any other error is wrapped with code 80004 and the tool name.
                throw new dalraRa.Common.BAGPException(80004, e, this.Name);
            }

            return true;
        }
        // The heart of the GP function
        protected override void ExecuteFunction(IGPMessages messages)
        {
            // Metadata read from the input class. A non-empty LongDescriptionFieldName turns on
            // writing the coordinate description.
            dalraRa.Common.MetadataValues mdValues = new dalraRa.Common.MetadataValues(m_inFeatureLayer.FeatureClass);
            string sOldDescFldName = mdValues.LongDescriptionFieldName;
            if (sOldDescFldName != null && !sOldDescFldName.Equals(String.Empty))
            {
                // if there is a recognized Store Description fld, then pass its value into the
                // new output layer. also need to build new Store Desc that has XY coords
                m_needDescField = true;
            }

            IFeatureClass newFC = null;
            IFeatureLayer newLayer = null;

            if (m_createNewFC)
            {
                // Workspace path and type come from Validate's parse of the output parameter.
                IWorkspace outWS = CreateWorkspace(m_workspacePath, m_wsType);
                // Must come after m_needDescField is set above, because GetOutputFields only
                // appends ST_DESC when that flag is already true.
                IFields outFlds = GetOutputFields();
                IFields outputFields;

                // outputFields returns the fields as created. Field names are then read from it by
                // index and looked up again in newFC to get their real positions.
                IFeatureClass outputFeatureClass = dalraRa.Common.DBUtilities.CreateFeatureClass(outWS as IFeatureWorkspace, m_FCName, outFlds, out outputFields);
                // The workspace is released once the class exists; newFC is used from here on.
                if (Marshal.IsComObject(outWS)) Marshal.ReleaseComObject(outWS);
                newFC = outputFeatureClass;

                // get the index of the descriptionFld if it exists
                int indBasicDescFld = outFlds.FindField(LONG_DESCR);
                // Both stay null and -1 when no ST_DESC was appended, and the description write in
                // the loop is then skipped.
                string sNewDescFldName = null;
                int newIndBasicDescFld = -1;
                if (indBasicDescFld != -1)
                {
                    sNewDescFldName = outputFields.get_Field(indBasicDescFld).Name;
                    newIndBasicDescFld = newFC.Fields.FindField(sNewDescFldName);
                }

                // Maps input field i to its output index. Because outFlds is a clone of the input
                // fields with new fields appended after them, positions below the input field
                // count match.
                int[] outIndices = new int[m_inFeatureLayer.FeatureClass.Fields.FieldCount];
                for (int i = 0; i < outIndices.Length; i++)
                {
                    if ((outFlds.get_Field(i).Type == esriFieldType.esriFieldTypeGeometry) || (outFlds.get_Field(i).Type == esriFieldType.esriFieldTypeOID))
                    {
                        // Geometry and OID fields get -1. The shape is copied separately and the
                        // object ID is assigned on insert.
                        outIndices[i] = -1;
                    }
                    else
                    {
                        string name = outputFields.get_Field(i).Name;
                        outIndices[i] = newFC.Fields.FindField(name);
                    }
                }

                int idIndex = -1;
                // The new ID field is located through outFlds, then its created name is found in
                // newFC.
                if (!m_customer && m_createNewStoreIDField)
                {
                    idIndex = outFlds.FindField(m_inStoreIDField);
                    string name = outputFields.get_Field(idIndex).Name;
                    idIndex = newFC.Fields.FindField(name);
                }

                // A buffered insert cursor with one reused feature buffer. Each loop pass
                // overwrites the buffer's values before InsertFeature.
                IFeatureCursor outputCursor = newFC.Insert(true);
                IFeatureBuffer outputFeatureBuffer = newFC.CreateFeatureBuffer();
                // Reads every input feature with an empty filter, in cursor order.
                IFeatureCursor currentCursor = dalraRa.Common.Utilities.GetFeatureCursor(m_inFeatureLayer as IDataset, false, new QueryFilterClass());
                // IDs start at 1 and rise by one per feature, so the third feature read gets 3.
                int id = 1;
                IFeature feature;
                while ((feature = currentCursor.NextFeature()) != null)
                {
                    // ShapeCopy puts a copy of the geometry into the buffer instead of the input
                    // feature's own shape.
                    outputFeatureBuffer.Shape = feature.ShapeCopy;
                    for (int i = 0; i < outIndices.Length; i++)
                        if (outIndices[i] >= 0)
                        {
                            object vbl = feature.get_Value(i);
                            // For a file geodatabase output, DBNull is passed as null before it is
                            // written to the buffer.
                            if ((m_wsType == dalraRa.Common.DBUtilities.WorkspaceType.esriFileGDB) && (vbl == DBNull.Value)) vbl = null;
                            outputFeatureBuffer.set_Value(outIndices[i], vbl);
                        }
                    if (!m_customer && m_createNewStoreIDField) outputFeatureBuffer.set_Value(idIndex, id);
                    id++;

                    // Only store layers whose metadata names a description field, and only when
                    // ST_DESC exists in the new class.
                    if (!m_customer && m_needDescField && (newIndBasicDescFld != -1))
                    {
                        outputFeatureBuffer.set_Value(newIndBasicDescFld, GetDescFieldValue(feature));
                    }

                    outputCursor.InsertFeature(outputFeatureBuffer);
                }
                // All three cursors and the buffer are released explicitly once the copy loop
                // ends.
                if (Marshal.IsComObject(currentCursor)) Marshal.ReleaseComObject(currentCursor);
                if (Marshal.IsComObject(outputFeatureBuffer)) Marshal.ReleaseComObject(outputFeatureBuffer);
                if (Marshal.IsComObject(outputCursor)) Marshal.ReleaseComObject(outputCursor);

                // An in-memory layer wraps the new class so the renderer and the layer-file save
                // below have a layer to work on.
                newLayer = new FeatureLayerClass();
                newLayer.FeatureClass = newFC;
            }
            else
            {
                // In-place path: new fields are added to the input class itself and then filled
                // through an update cursor.
                if (m_createNewStoreIDField)
                {
                    // Add a store ID field
                    IField newField = new FieldClass();
                    (newField as IFieldEdit).Type = esriFieldType.esriFieldTypeInteger;
                    (newField as IFieldEdit).Name = m_inStoreIDField;

                    // Built up front but added only for store layers with m_needDescField set.
                    IField descField = new FieldClass();
                    (descField as IFieldEdit).Type = esriFieldType.esriFieldTypeString;
                    (descField as IFieldEdit).Name = LONG_DESCR;
                    (descField as IFieldEdit).Length = 255;

                    // Any AddField failure is raised as a user-info exception with code 80011.
                    try
                    {
                        m_inFeatureLayer.FeatureClass.AddField(newField);
                        if (!m_customer && m_needDescField)
                        {
                            m_inFeatureLayer.FeatureClass.AddField(descField);
                        }
                    }
                    catch (Exception e)
                    {
                        throw new dalraRa.Common.BAGPUserInfoException(80011, e);
                    }

                    // Get the ID field index
                    int idIndex = m_inFeatureLayer.FeatureClass.Fields.FindField(m_inStoreIDField);

                    // Get the desc field index
                    int descIndex = m_inFeatureLayer.FeatureClass.Fields.FindField(LONG_DESCR);

                    // Get a cursor on all features
                    IFeatureCursor featureCursor = m_inFeatureLayer.FeatureClass.Update(new QueryFilterClass(), true);
                    // Numbers features from 1 in update-cursor order, replacing nothing that
                    // existed because the field is new.
                    int id = 1;
                    IFeature feature;
                    while ((feature = featureCursor.NextFeature()) != null)
                    {
                        feature.set_Value(idIndex, id);
                        id++;

                        if (!m_customer && m_needDescField)
                        {
                            // descIndex is -1 when ST_DESC was not added and not already present,
                            // and then no description is written.
                            if (descIndex != -1)
                            {
                                feature.set_Value(descIndex, GetDescFieldValue(feature));
                            }
                        }

                        // Each feature is written back, including the new ID value.
                        featureCursor.UpdateFeature(feature);
                    }
                    if (Marshal.IsComObject(featureCursor)) Marshal.ReleaseComObject(featureCursor);
                }
                else
                {
                    // Store layer keeping its existing ID field: only the description field is
                    // handled.
                    if (!m_customer)
                    {
                        // Append a LongDesc fld, and put XY coords in it
                        IField lgDescFld = new FieldClass();
                        (lgDescFld as IFieldEdit).Type = esriFieldType.esriFieldTypeString;
                        (lgDescFld as IFieldEdit).Name = LONG_DESCR;
                        (lgDescFld as IFieldEdit).Length = 255;

                        try
                        {
                            // This path adds ST_DESC to the feature class itself when it is not
                            // already there.
                            // descIndex below then decides whether any values are written.
                            if (m_needDescField)
                            {
                                // Adds ST_DESC only when it is missing, so running the tool again
                                // on the same class does not add it a second time.
                                IFields descIFields = m_inFeatureLayer.FeatureClass.Fields as IFields;
                                if (descIFields.FindField(LONG_DESCR) < 0)
                                    m_inFeatureLayer.FeatureClass.AddField(lgDescFld);
                            }
                        }
                        catch (Exception e)
                        {
                            throw new dalraRa.Common.BAGPUserInfoException(80011, e);
                        }

                        // Get the desc field index
                        int descIndex = m_inFeatureLayer.FeatureClass.Fields.FindField(LONG_DESCR);

                        // Get a cursor on all features
                        IFeatureCursor featureCursor = m_inFeatureLayer.FeatureClass.Update(new QueryFilterClass(), true);
                        IFeature feature;
                        while ((feature = featureCursor.NextFeature()) != null)
                        {
                            // If ST_DESC already exists, it is refilled here even when
                            // m_needDescField is false.
                            if (descIndex != -1)
                            {
                                feature.set_Value(descIndex, GetDescFieldValue(feature));
                            }
                            featureCursor.UpdateFeature(feature);
                        }

                        if (Marshal.IsComObject(featureCursor)) Marshal.ReleaseComObject(featureCursor);
                    }
                }
            }
            // Checks for cancellation before the renderer and save steps.
            ProgressUtility.TrackCancel(m_trackCancel);

            // Save the document and then correct the symbology of the new store layer.
            // This fixes the issue encountered when you create a new store layer from a
            // customer layer that has been in use. This was where the custom symbol was
            // being deleted.
            ProgressUtility.SetMessage(m_trackCancel, dalraRa.Common.RMW.GetStr("IDS_SAVINGNEWLAYER", this));

            // The layer that gets the renderer and is saved: the wrapper for the new class, or the
            // input layer itself.
            IGeoFeatureLayer newGeoLayer;
            if (m_createNewFC)
            {
                newGeoLayer = (IGeoFeatureLayer)newLayer;
            }
            else
            {
                newGeoLayer = (IGeoFeatureLayer)m_inFeatureLayer;
            }

            // For customer layers, the renderer is only applied when the link field
            // has no more than 500 unique values.
            bool doRenderer = true;

            // Any failure in the histogram check is swallowed and leaves doRenderer true.
            try
            {
                if (m_customer)
                {
                    // The link field is looked up on the input class. A new class copies its
                    // fields, so the values are the same.
                    int ifld = m_inFeatureLayer.FeatureClass.FindField(m_inLinkField);
                    if (ifld != -1)
                    {
                        ITableHistogram histo = new BasicTableHistogramClass();
                        histo.Table = m_inFeatureLayer.FeatureClass as ITable;
                        histo.Field = m_inLinkField;

                        object vals, freqs;
                        (histo as IBasicHistogram).GetHistogram(out vals, out freqs);

                        // Values are cast to double[]. With 501 distinct link values the renderer
                        // is skipped; with 500 it is applied.
                        double[] dvals = (double[])vals;
                        if (dvals.Length > 500)
                        {
                            // too many unique values - render by default ArcGIS legends
                            doRenderer = false;
                        }
                    }
                }
            }
            catch { }

            // For store layers m_inLinkField keeps whatever earlier value it had, since only
            // customer runs assign it.
            if (doRenderer)
            {
                // Add a renderer to the new layer:
                CreateRenderer(newGeoLayer, m_inLinkField);
            }

            // The layer is named after the folder that holds the layer file:
            // "C:\\data\\Stores\\Stores.lyr" gives "Stores".
            newGeoLayer.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));

            // A failed save stops the tool with code 80007, before indexing and metadata.
            if (!dalraRa.Common.DBUtilities.SaveLayerFile(newGeoLayer as IFeatureLayer, m_layerPath))
            {
                throw new dalraRa.Common.BAGPException(80007);
            }

            // The document is refreshed only when desktop utilities are available.
            if (null != Utilities.DesktopUtilities)
                Utilities.DesktopUtilities.RefreshDocument(Utilities.GetMxDocumentObject());

            // Attempt to create an index on the linking fld - catch errors for when it does not succeed
            if (m_customer && !String.IsNullOrEmpty(m_inLinkField))
            {
                // The index goes on whichever class holds the customer features: the new one or
                // the input one.
                IFeatureClass fcOut;
                if (m_createNewFC)
                {
                    fcOut = newLayer.FeatureClass;
                }
                else
                {
                    fcOut = m_inFeatureLayer.FeatureClass;
                }

                // The index is created only when one does not already exist on the link field.
                if (!dalraRa.Common.GPFunctionUtilities.AttributeIndexExists(fcOut as ITable, m_inLinkField))
                {
                    dalraRa.Common.GPFunctionUtilities.CreateAttributeIndex(fcOut as ITable, m_inLinkField);
                }
            }

            if (!m_customer && m_createNewStoreIDField)
            {
                // Store metadata
                ProgressUtility.SetMessage(m_trackCancel, "Saving metadata...");
                ProgressUtility.TrackCancel(m_trackCancel);
                // In place, the metadata target is the input layer; otherwise it is the new class.
                if (!m_createNewFC)
                {
                    m_metaValues.FeatureLayer = m_inFeatureLayer;
                }
                else
                {
                    m_metaValues.FeatureClass = newFC;
                }

                if (m_customer)
                {
                    m_metaValues.LinkField = m_inLinkField;
                }
                else
                {
                    m_metaValues.IDField = m_inStoreIDField;
                }

                m_metaValues.NameField = m_inNameField;
                // Without a recognised description field, the old name from the input metadata is
                // kept; otherwise ST_DESC is recorded.
                if (!m_needDescField)
                {
                    m_metaValues.LongDescriptionFieldName = sOldDescFldName;
                }
                else
                {
                    m_metaValues.LongDescriptionFieldName = LONG_DESCR;
                }
            }
        }
        // Called after ExecuteFunction
        protected override void CleanUpFunction()
        {
            // Have the default implementation do its job
            base.CleanUpFunction();
            // Clears per-run input state after the base cleanup, including the layer path that
            // Validate produced.
            m_inFeatureLayer = null;
            m_inNameField = "";
            m_inLinkField = "";
            m_layerPath = "";
        }
        // Returns the output schema
        protected override IFields GetOutputFields()
        {
            // Check the "create new FC" boolean
            m_createNewFC = m_paramsSupport.GetBoolValue(GPCreateByLayerBase.IN_CREATE_NEW_FEATURE_CLASS);
            // When no new class is created, an empty field set is returned and no output schema is
            // described.
            if (!m_createNewFC)
                return new FieldsClass();

            // We need the input layer
            m_inFeatureLayer = m_paramsSupport.DecodeFeatureLayer(IN_LAYER);
            // Also returns an empty set when the layer cannot be decoded.
            if (m_inFeatureLayer == null)
                return new FieldsClass();

            // Get the field information
            m_inNameField = m_paramsSupport.GetField(IN_NAME_FIELD_NAME).Name;

            if (!m_customer)
            {
                // Is this for store layers?
                m_createNewStoreIDField = (m_paramsSupport.GetStringValue(IN_WAY_TO_SPECIFY_STORE_ID_FIELD) == "CREATE_NEW");
                m_inStoreIDField = m_paramsSupport.GetStringValue(IN_ID_FIELD_NAME);
            }

            // Cloning keeps the added fields out of the input class's own field collection.
            IClone iclone = m_inFeatureLayer.FeatureClass.Fields as IClone;
            IFields outFields = iclone.Clone() as IFields;
            // The new integer ID field is appended after the cloned fields, which keeps the input
            // field positions that ExecuteFunction's outIndices relies on.
            if (!m_customer && m_createNewStoreIDField)
            {
                IField newField = new FieldClass();
                (newField as IFieldEdit).Type = esriFieldType.esriFieldTypeInteger;
                (newField as IFieldEdit).Name = m_inStoreIDField;
                (outFields as IFieldsEdit).AddField(newField);
            }
            // ST_DESC is included only if m_needDescField is already true when this runs;
            // ExecuteFunction sets the flag before it calls this method.
            if (!m_customer && m_needDescField)
            {
                IField newField = new FieldClass();
                (newField as IFieldEdit).Type = esriFieldType.esriFieldTypeString;
                (newField as IFieldEdit).Name = LONG_DESCR;
                (newField as IFieldEdit).Length = 255;
                (outFields as IFieldsEdit).AddField(newField);
            }
            return outFields;
        }

        // Computes value for new Long Description field that holds location information
        private static String GetDescFieldValue(IFeature feature)
        {
            // Non-point shapes give a null cast, and null or empty points return an empty string.
            IPoint geometry = feature.ShapeCopy as IPoint;
            if (geometry != null && !geometry.IsEmpty)
            {
                // Uses current-culture number formatting; a point at 12.5, 40 gives "x = 12.5; y =
                // 40".
                return "x = " + geometry.X.ToString() + "; y = " + geometry.Y.ToString();
            }
            return "";
        }
        #endregion
    }
}
