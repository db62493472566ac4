/*
 * Assigns point customers to stores through an existing store ID field, then symbolizes the
 * customer layer by that field and saves it as a layer file. ParameterInfo declares four
 * parameters: the customer layer, the ID field, a create-new flag and an optional output feature
 * class. Validate checks these and parses the output location into base-class fields such as
 * m_layerPath. InitFunction then captures the customer layer and field name in m_custFL and
 * m_custLinkName, which ExecuteFunction reads. When the flag is set, ExecuteFunction copies every
 * customer into a new feature class. Otherwise it renders and saves the input layer itself, and
 * CleanUpFunction clears the per-run state afterwards.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Output;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

using dalraRa.Common;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Geoprocessing tool that assigns customers to stores by an existing store ID field.
    /// </summary>
    [Guid("9aecdfe0-fd34-41b5-9eaf-f017a4492c4f")]
    [ProgId("dalraRa.AssignCS.GPExistingAssign")]
    public class GPExistingAssign : BaseGPFunction
    {
        #region Required by Metadata/GP Dialog
        private readonly string MSG_FIELDCUSTOMERCTOREID = "";
        private readonly string MSG_PARAMETRNULL = "";

        /// <summary>
        /// Only the tool name is a compile-time constant; the other names are readonly so the
        /// constructor can fill them, mostly from RMW.GetStr.
        /// </summary>
        private const string GPNAME_NAME = "AssignCustomersByID";
        private readonly string GPNAME_CATEGORY = "";
        private readonly string GPNAME_DESCRIPTION = "";
        private readonly string GPNAME_DISPLAYNAME = "";

        /// <summary>
        /// Constructor
        /// </summary>
        public GPExistingAssign()
        {
            // The localized strings are loaded first because the base-class fields assigned below
            // copy these values.
            MSG_FIELDCUSTOMERCTOREID = RMW.GetStr("IDS_SPECIFY_THE_FIELD3", this);
            MSG_PARAMETRNULL = RMW.GetStr("IDS_PARAMETR_IS", this);
            GPNAME_CATEGORY = "Customer Setup";
            GPNAME_DESCRIPTION = RMW.GetStr("IDS_ASSIGN_CUSTOMERS_TO3", this);
            GPNAME_DISPLAYNAME = RMW.GetStr("IDS_ASSIGN_CUSTOMERS_BY", this);

            // Per-run state starts from the same values that CleanUpFunction restores after each
            // run.
            m_custFL = null;
            m_custLinkName = "";
            m_chain = true;
            m_TrackCancel = null;

            m_name = GPNAME_NAME;
            m_displayName = GPNAME_DISPLAYNAME;
            m_category = GPNAME_CATEGORY;
            m_description = GPNAME_DESCRIPTION;
            m_funcFactory = FunctionFactory.FunctionFactoryClass.Instance;

            m_metadataFile = "AssignCustomersByID_ba.xml";
            m_helpContext = 15020002;
        }

        /// <summary>
        /// Get parameter information
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // Each read rebuilds the list from scratch; clearing first keeps repeated
                    // reads from appending the same four parameters again.
                    m_paramsSupport.Clear();

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam("CustomerLayer", RMW.GetStr("IDS_CUSTOMERS", this)));

                    // The domain restricts the link field to short or long integer, float, double
                    // or text columns of the layer named by "CustomerLayer".
                    IGPFieldDomain fieldDomain = new GPFieldDomainClass();
                    fieldDomain.AddKeyField("<none>");
                    fieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeDouble);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeString);
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam("LinkField", RMW.GetStr("IDS_ASSOCIATED_STORE_ID", this), "CustomerLayer", fieldDomain));

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_CREATE_NEW_FEATURE_CLASS, RMW.GetStr("IDS_CREATE_NEW_FEATURE2", this), false));

                    // The output is optional and lists the customer layer and the create flag as
                    // dependencies, so a change to either affects its value.
                    IGPParameterEdit param = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_OUTPUT_FEATURE", this));
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(param, new string[] { "CustomerLayer", GPExistingAssign.IN_CREATE_NEW_FEATURE_CLASS });
                }
                catch (Exception err)
                {
                    // On failure the dialog is shown and the getter still returns whatever
                    // parameters were added before the exception.
                    MsgUtilities.ShowErrorDlg(err);
                }
                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Validate function parameters.
        /// </summary>
        /// <param name="paramValues"></param>
        /// <param name="updateValues"></param>
        /// <param name="envMgr"></param>
        /// <returns></returns>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // The wait cursor is disposed in the finally block, so it is restored even when
            // validation throws.
            WaitCursor cur = new WaitCursor();
            try
            {
                base.Validate(paramvalues, updateValues, envMgr);

                // The Test calls below share this flag by reference, so any failed check leaves it
                // set.
                bool badFlag = false;

                // Only point geometry is accepted for customers.
                m_paramsSupport.TestGeometryType("CustomerLayer", new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, ref badFlag);

                m_paramsSupport.SetGoodParameter("LinkField");
                m_paramsSupport.TestFieldParameter("LinkField", ref badFlag);

                bool createNewFCFlag = m_paramsSupport.GetBoolValue(GPExistingAssign.IN_CREATE_NEW_FEATURE_CLASS);
                // The block runs if the output has not been validated, if only checking, or if
                // creation is off. For example, with create on, updateValues true and the output
                // already validated, it is skipped, so a path the user chose is not overwritten.
                if (m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated == false || updateValues == false || createNewFCFlag == false)
                {
                    IGPValue outElementvalue = null;
                    if (createNewFCFlag == true)
                    {
                        m_paramsSupport.EnableParameter("OutputFeatureClass", true);
                        // A default output path is generated only while updating and only from a
                        // customer layer that passed its checks.
                        if (updateValues == true && m_paramsSupport.IsParameterBad("CustomerLayer") == false)
                        {
                            m_paramsSupport.GenerateDefaultOutputPath("CustomerLayer", "OutputFeatureClass", "");
                            m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
                        }

                        outElementvalue = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
                    }
                    else
                    {
                        // Without creation, the output value points at the customer feature class
                        // itself, so the parsed fields below describe the input dataset. m_custFC
                        // is cached as a fallback for ExecuteFunction.
                        IFeatureLayer custFL = m_paramsSupport.DecodeFeatureLayer("CustomerLayer");
                        if (custFL != null)
                        {
                            IFeatureClass custFC = custFL.FeatureClass;
                            if (custFC != null) m_custFC = custFC;
                            outElementvalue = m_paramsSupport.Name2Parameter("OutputFeatureClass").DataType.CreateValue(DBUtilities.GetDatasetFilePath(custFC as IDataset));
                        }
                        
                        // The visible output parameter is cleared, disabled and marked good so
                        // that a disabled, empty value raises no error.
                        m_paramsSupport.SetValueAsText("OutputFeatureClass", "");
                        m_paramsSupport.EnableParameter("OutputFeatureClass", false);
                        m_paramsSupport.SetGoodParameter("OutputFeatureClass");
                    }
                    if (outElementvalue != null)
                    {
                        // Fills the base-class workspace type, workspace path, class name and
                        // layer path; ExecuteFunction later reads m_layerPath.
                        GPFunctionUtilities.ParseOutputDEFeatureClass(outElementvalue, m_paramsSupport.EnvManager, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
                    }
                }
            }
            catch (Exception err)
            {
                MsgUtilities.ShowErrorDlg(err);
            }
            finally
            {
                cur.Dispose();
            }
            // Messages are returned even after a caught exception, carrying whatever state was set
            // before it.
            return m_paramsSupport.ParamMessages as IGPMessages;
        }

        /// <summary>
        /// Function initialization
        /// </summary>
        /// <param name="messages"></param>
        /// <returns></returns>
        protected override bool InitFunction(IGPMessages messages)
        {
            bool result = base.InitFunction(messages);

            // set progress bar messages, initialize progress bar steps
            ProgressorUtilities.SetMessage(m_TrackCancel, RMW.GetStr("IDS_ASSIGN_CUSTOMERS_TO2", this));
            // The range has three steps: one here, two in ExecuteFunction, then CompleteProgressor
            // finishes it.
            ProgressorUtilities.SetRange(m_TrackCancel, 0, 3, 1);
            ProgressorUtilities.DoStep(m_TrackCancel);

            IFeatureLayer custFL = m_paramsSupport.DecodeFeatureLayer("CustomerLayer");

            // A decoded layer with a feature class always wins. A layer without one is kept only
            // when nothing was stored, so an earlier usable layer is not replaced by an empty one.
            if (custFL.FeatureClass != null)
            {
                m_custFL = custFL;
            }
            else if (m_custFL == null)
            {
                m_custFL = custFL;
            }

            // Only the field name is stored; symbols, the attribute index and metadata all use it.
            m_custLinkName = m_paramsSupport.GetField("LinkField").Name;

            return result;
        }

        /// <summary>
        /// Main function execution
        /// </summary>
        /// <param name="messages"></param>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            base.ExecuteFunction(messages);

            bool createFlag = m_paramsSupport.GetBoolValue(GPExistingAssign.IN_CREATE_NEW_FEATURE_CLASS);

            IFeatureLayer pFL = m_custFL;

            // With creation, pFL becomes a new layer over the copied class; without it, pFL is the
            // input layer, so renaming and rendering act on it directly.
            if (createFlag)
            {
                IFeatureClass featureClass = CreateOutputFeatureClass();
                pFL = CreateOutputFeatureLayer(featureClass);

                //Create and insert the new customer points.
                IFeatureCursor featureCursor = featureClass.Insert(false);
                IFeatureBuffer featureBuffer = featureClass.CreateFeatureBuffer();

                // An empty query filter selects every customer feature.
                IFeatureCursor oldFC = m_paramsSupport.GetSearchFeatureCursor(new QueryFilterClass(), "CustomerLayer", false);
                IFeature oldCusFeature = null;
                while ((oldCusFeature = oldFC.NextFeature()) != null) 
                {
                    TransferFeatureAttributes(oldCusFeature, featureBuffer);
                    // ShapeCopy gives the inserted feature its own geometry rather than the source
                    // feature's shape object.
                    featureBuffer.Shape = oldCusFeature.ShapeCopy;
                    featureCursor.InsertFeature(featureBuffer);
                }

                // The insert cursor and buffer are released explicitly so their COM references end
                // here rather than at garbage collection.
                if (System.Runtime.InteropServices.Marshal.IsComObject(featureCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(featureCursor);
                if (System.Runtime.InteropServices.Marshal.IsComObject(featureBuffer)) System.Runtime.InteropServices.Marshal.ReleaseComObject(featureBuffer);
            }

            ProgressorUtilities.DoStep(m_TrackCancel);
            ProgressorUtilities.SetMessage(m_TrackCancel, RMW.GetStr("IDS_CREATE", this));

            // Falls back to the feature class cached by Validate when the layer carries none.
            if (pFL.FeatureClass == null)
            {
                pFL.FeatureClass = m_custFC;
            }
            // Renders the layer by the link field, and the resulting renderer is kept in
            // m_renderer.
            GPFunctionUtilities.CreateSymbols(pFL as IGeoFeatureLayer, m_custLinkName, null);
            m_renderer = (pFL as IGeoFeatureLayer).Renderer;

            // Save the output.
            ProgressorUtilities.DoStep(m_TrackCancel);
            ProgressorUtilities.SetMessage(m_TrackCancel, RMW.GetStr("IDS_SAVING", this));

            // The layer is named after the folder that holds the path. For example,
            // "D:\work\Area1\cust.lyr" gives GetDirectoryName "D:\work\Area1" and then the name
            // "Area1".
            if (m_layerPath == "")
            {
                String path = DBUtilities.GetDatasetFilePath(pFL.FeatureClass as IDataset);
                pFL.Name = Path.GetFileName(Path.GetDirectoryName(path));
            }
            else
            {
                pFL.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));
            }
            
            // A failed save throws before the index, metadata and refresh steps run.
            if (DBUtilities.SaveLayerFile(pFL, m_layerPath, true) == false)
            {
                throw new BAGPException(80007);
            }

            // The index is built on the link field of whichever class the layer now shows, new or
            // original.
            GPFunctionUtilities.CreateAttributeIndex(pFL.FeatureClass as ITable, m_custLinkName);

            BaseClass.SaveToMetadata(pFL, m_custLinkName);

            // refresh the document
            if (Utilities.DesktopUtilities != null)
            {
                Utilities.DesktopUtilities.RefreshDocument(Utilities.GetMxDocumentObject());
            }

            ProgressorUtilities.CompleteProgressor(m_TrackCancel);
        }

        /// <summary>
        /// Function cleanup
        /// </summary>
        protected override void CleanUpFunction()
        {
            // Per-run fields return to their constructor values; m_custFC is not reset, so
            // Validate's cached class survives between runs.
            base.CleanUpFunction();
            m_custFL = null;
            m_custLinkName = "";
            m_chain = true;
            m_TrackCancel = null;
        }
        #endregion

        #region class members
        /// <summary>
        /// Public so that ParameterInfo, Validate and ExecuteFunction all use the same parameter
        /// name.
        /// </summary>
        public const string IN_CREATE_NEW_FEATURE_CLASS = "CreateNewFeatureClass";

        private IFeatureLayer m_custFL;
        private IFeatureClass m_custFC;
        private string m_custLinkName;
        private ITrackCancel m_TrackCancel;

        /// <summary>
        /// Returns an empty field set when no customer class is known. Otherwise it places a point
        /// Shape field in the input spatial reference first, then clones of every field that is
        /// neither geometry nor object ID. For example, OBJECTID, Shape, NAME, STORE_ID become
        /// Shape, NAME, STORE_ID.
        /// </summary>
        protected override IFields GetOutputFields()
        {
            IFieldsEdit outFields = new FieldsClass() as IFieldsEdit;

            if (m_custFL == null || m_custFL.FeatureClass == null) return outFields;

            IGeoDataset inGeoDataset = m_custFL.FeatureClass as IGeoDataset;
            ISpatialReference sr = inGeoDataset.SpatialReference;

            IFieldEdit pFieldEdit = new FieldClass() as IFieldEdit;

            IGeometryDefEdit pGeoDef = new GeometryDefClass();
            pGeoDef.GeometryType_2 = esriGeometryType.esriGeometryPoint;
            //Set up a simple spatial index grid
            pGeoDef.GridCount_2 = 1;
            // A single-level spatial grid with cell size 10 in the units of the spatial reference.
            pGeoDef.set_GridSize(0, 10);

            pGeoDef.AvgNumPoints_2 = 2;
            pGeoDef.HasM_2 = false;
            pGeoDef.HasZ_2 = false;
            pGeoDef.SpatialReference_2 = sr;
            pFieldEdit = new FieldClass() as IFieldEdit;
            pFieldEdit.Name_2 = "Shape";
            pFieldEdit.AliasName_2 = "geometry";
            pFieldEdit.Type_2 = esriFieldType.esriFieldTypeGeometry;
            pFieldEdit.GeometryDef_2 = (IGeometryDef)pGeoDef;
            outFields.AddField((IField)pFieldEdit);

            IFields inFields = m_custFL.FeatureClass.Fields;

            for (int i = 0; i < inFields.FieldCount; i++)
            {
                if (inFields.get_Field(i).Type != esriFieldType.esriFieldTypeGeometry && inFields.get_Field(i).Type != esriFieldType.esriFieldTypeOID)
                {
                    IClone inFieldClone = (inFields.get_Field(i) as IClone);
                    IField outField = inFieldClone.Clone() as IField;
                    outFields.AddField(outField);
                }
            }

            return outFields;
        }

        /// <summary>
        /// Wraps the class in a fresh layer with no name or renderer; ExecuteFunction sets both
        /// afterwards.
        /// </summary>
        public IFeatureLayer CreateOutputFeatureLayer(IFeatureClass outFeatureClass)
        {
            IFeatureLayer outFeatureLayer = new FeatureLayerClass();
            outFeatureLayer.FeatureClass = outFeatureClass;
            return outFeatureLayer;
        }

        #endregion

    }
}
