/*
 * Assigns each customer point to the store ID of the trade-area polygon that contains it, and
 * writes that ID into a new field on the customers. ParameterInfo declares the tool's inputs.
 * Validate checks the geometry types, offers existing customer fields when USE_EXISTING is chosen,
 * and parses the output location into m_wsType, m_workspacePath, m_FCName and m_layerPath.
 * ExecuteFunction reads those fields later, so it depends on Validate having run first.
 * ExecuteFunction works either in place or on a row-by-row copy, recreates the link field, and
 * picks the trade area with the nearest centroid when several contain a customer. It then
 * symbolizes the layer, saves the layer file, indexes the field and records metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using dalraRa.Common;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using System.Data;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Output;
using ESRI.ArcGIS.DataSourcesFile;
using System.IO;
using dalraRa.FunctionFactory;
using System.Windows.Forms;
using dalraRa.Common.RetailOutput;
using dalraRa.Common.Layers;

namespace dalraRa.GpFunctions
{
    #region AssignByTradeArea
    /// <summary>
    /// The GUID and ProgId identify this class to COM, so changing them breaks existing
    /// registrations of the tool.
    /// </summary>
    [Guid("18BEE3B3-DD52-42d2-96FD-FAE5D84EE705")]
    [ProgId("dalraRa.AssignCS.GPTradeAreaAssign")]
    public class GPTradeAreaAssign : BaseGPFunction
    {
        /// <summary>
        /// ParameterInfo, Validate and ExecuteFunction all refer to the parameter through this
        /// shared name, so they stay in step.
        /// </summary>
        public const string IN_CREATE_NEW_FEATURE_CLASS = "CreateNewFeatureClass";

        /// <summary>
        /// Fills the base class's identity fields: the name, category and metadata file are fixed
        /// strings, while the display name and description come from the resource lookup.
        /// </summary>
        public GPTradeAreaAssign()
        {
            m_chain = true;
            m_name = "AssignCustomersByTA";
            m_displayName = RMW.GetStr("IDS_ASSIGN_BY_TRADE", this);
            m_category = "Customer Setup";
            m_description = RMW.GetStr("IDS_BUSINESS_ANALYST_ASSIGN2", this);
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "AssignCustomersByTA_ba.xml";
            m_helpContext = 15020003;
        }

        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // The list is rebuilt from scratch on every read, so repeated reads never add
                    // duplicate parameters.
                    m_paramsSupport.Clear();

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam("InputFeatureLayer", RMW.GetStr("IDS_TRADE_AREAS", this)));

                    // The store ID may be a numeric or string field; Validate offers the same five
                    // types for an existing link field, so the two lists should change together.
                    IGPFieldDomain domain1 = new GPFieldDomainClass();
                    domain1.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    domain1.AddType(esriFieldType.esriFieldTypeInteger);
                    domain1.AddType(esriFieldType.esriFieldTypeSingle);
                    domain1.AddType(esriFieldType.esriFieldTypeDouble);
                    domain1.AddType(esriFieldType.esriFieldTypeString);
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam("IDField", RMW.GetStr("IDS_ASSOCIATED_STORE_ID", this), "InputFeatureLayer", domain1));

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam("CustomerLayer", RMW.GetStr("IDS_CUSTOMERS", this)));
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam("UseSelectedFeatures", RMW.GetStr("IDS_USE_SELECTED_FEATURES", this), false), "CustomerLayer");

                    // The boolean maps to the keywords CREATE_NEW and USE_EXISTING, and Validate
                    // compares against these exact strings.
                    IGPParameterEdit param = m_paramsSupport.CreateInputBoolParam("WayToDefineLinkField", RMW.GetStr("IDS_CREATE_NEW_STORE_ID", this), "CREATE_NEW", "USE_EXISTING", false);
                    m_paramsSupport.AddParameter(param);
                    // The link field starts empty; Validate gives it a domain of customer field
                    // names only when USE_EXISTING is chosen.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam("LinkField", RMW.GetStr("IDS_STORE_ID_LINK2", this), ""));

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_CREATE_NEW_FEATURE_CLASS, RMW.GetStr("IDS_CREATE_NEW_FEATURE2", this), false));
                    IGPParameterEdit param11 = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_OUTPUT_FEATURE", this));
                    // Optional because it is only used when a new feature class is requested;
                    // otherwise Validate blanks and disables it.
                    param11.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(param11, "CustomerLayer", IN_CREATE_NEW_FEATURE_CLASS);

                    m_paramsSupport.RearrangeParameters();
                }
                catch (Exception e)
                {
                    // On failure the dialog is shown and any parameters already added are still
                    // returned.
                    MsgUtilities.ShowErrorDlg(e);
                }

                return m_paramsSupport.Parameters;
            }
        } //ParameterInfo

        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            bool bFlagsSet = false;

            base.Validate(paramvalues, updateValues, envMgr);

            bool IsGood = false; //Prevent this function from turning a parameter good, since other things could make it bad.
            m_paramsSupport.TestGeometryType("InputFeatureLayer", esriGeometryType.esriGeometryPolygon, ref IsGood);

            bFlagsSet = false;
            m_paramsSupport.TestGeometryType("CustomerLayer", esriGeometryType.esriGeometryPoint, ref bFlagsSet);

            //Since each function only gets one shot at validation, we may
            //as well do everything that depends on the customer layer.
            m_paramsSupport.TestUseSelectedOnlyParameter("UseSelectedFeatures", updateValues, ref bFlagsSet);
            IsGood |= bFlagsSet;

            // Marked good first so that TestStringParameter, after the domain changes below, alone
            // decides the final state of LinkField.
            m_paramsSupport.SetGoodParameter("LinkField");
            string linkOption = m_paramsSupport.GetStringValue("WayToDefineLinkField");
            if (linkOption == "USE_EXISTING")
            {
                //Use IDField's domain
                IGPValue clayer = m_paramsSupport.UnpackGPValue("CustomerLayer");
                IDETable detable = m_ipGPUtilities.DecodeDETable(clayer);
                // When the customer layer cannot be decoded, the LinkField domain is left as it
                // was.
                if (detable != null)
                {
                    // we now allow Store IDs to be in any string, smallint, int, float or double field.
                    esriFieldType[] filterTypes = new esriFieldType[] { esriFieldType.esriFieldTypeSmallInteger, esriFieldType.esriFieldTypeInteger, esriFieldType.esriFieldTypeSingle, esriFieldType.esriFieldTypeDouble, esriFieldType.esriFieldTypeString };
                    string[] fieldnames = DBUtilities.GetFieldNames(detable.Fields, filterTypes);

                    //Create a IGPCodedValueDomain dynamically
                    IGPCodedValueDomain domain = new GPCodedValueDomainClass();

                    // Each eligible field becomes both code and value. For example, customer
                    // fields NAME (string), SALES (double) and SHAPE (geometry) yield the choices
                    // NAME and SALES.
                    foreach (string s in fieldnames)
                    {
                        domain.AddStringCode(s, s);
                    } //foreach

                    m_paramsSupport.SetDomain("LinkField", (IGPDomain)domain);
                }
            } //if using an existing linkfield
            else if (linkOption == "CREATE_NEW")
            {
                // With no domain, any text is accepted as the name of the field to create.
                m_paramsSupport.SetDomain("LinkField", null);
            }
            m_paramsSupport.TestStringParameter("LinkField", ref IsGood);


            #region OutputLayerNameRules
            bool bCreateNew = m_paramsSupport.GetBoolValue(IN_CREATE_NEW_FEATURE_CLASS);
            // The output rules run when the output parameter has not been validated yet, or when
            // values are not being updated.
            if (!m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated || !updateValues)
            {
                IGPValue vOutput = null;
                if (bCreateNew)
                {
                    m_paramsSupport.EnableParameter("OutputFeatureClass", true);

                    //If the output parameter isn't set, set up a default.
                    if (updateValues && !m_paramsSupport.IsParameterBad("CustomerLayer"))
                    {
                        m_paramsSupport.GenerateDefaultOutputPath("CustomerLayer", "OutputFeatureClass", "");
                        m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
                    }

                    vOutput = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
                } //if creating a new feature class
                else
                {
                    m_paramsSupport.EnableParameter("OutputFeatureClass", false);
                    m_paramsSupport.SetValueAsText("OutputFeatureClass", ""); //blank the output on purpose              
                    //because we skip all validation, explicitly say that the parameter is good.
                    m_paramsSupport.SetGoodParameter("OutputFeatureClass");

                    // When editing in place, the output value is built from the customer dataset's
                    // path, so the parse below describes the customer data's own workspace.
                    IFeatureLayer customerLayer = m_paramsSupport.DecodeFeatureLayer("CustomerLayer");
                    if (customerLayer != null)
                        vOutput = m_paramsSupport.Name2Parameter("OutputFeatureClass").DataType.CreateValue(DBUtilities.GetDatasetFilePath(customerLayer.FeatureClass as IDataset));
                }//if creating over the input feature class

                // The parse fills m_wsType, m_workspacePath, m_FCName and m_layerPath;
                // ExecuteFunction uses m_wsType to choose schema locking and m_layerPath to save
                // the layer file.
                if (vOutput != null)
                    GPFunctionUtilities.ParseOutputDEFeatureClass(vOutput, m_paramsSupport.EnvManager, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
            }//if this function isn't validated        
            #endregion

            return m_paramsSupport.ParamMessages;
        } //Validate

        protected override void ExecuteFunction(IGPMessages messages)
        {
            base.ExecuteFunction(messages);

            string linkField = m_paramsSupport.GetStringValue("LinkField");
            // The field is created and deleted under removedPrefixField, while the user's
            // linkField text becomes the field's alias.
            string removedPrefixField = BaseClass.RemovePrefix(linkField);

            IFeatureLayer customerLayer = m_paramsSupport.DecodeFeatureLayer("CustomerLayer");
            // By default the customer layer itself is edited; a new feature class replaces it
            // below when requested.
            IFeatureLayer outputLayer = customerLayer;

            //Create the output (if necessary)
            bool bCreateNew = m_paramsSupport.GetBoolValue(IN_CREATE_NEW_FEATURE_CLASS);
            try
            {
                if (bCreateNew)
                {
                    //GPUtilities.CopyFeatures() does not support esriFeatureLayerDefinition settings... so we have to copy at the row level.
                    IFeatureClass outputFeatureClass = CreateOutputFeatureClass();
                    outputLayer = CreateOutputFeatureLayer(outputFeatureClass);

                    // A single buffer is reused for every inserted row; each pass overwrites its
                    // attributes and shape before InsertFeature.
                    IFeatureCursor insertCursor = outputFeatureClass.Insert(false);
                    IFeatureBuffer insertBuffer = outputFeatureClass.CreateFeatureBuffer();
                    IFeatureCursor customerCursor = null;
                    bool useSelectedFeatures = m_paramsSupport.GetBoolValue("UseSelectedFeatures");
                    // With the selection option, only the selected customers are copied, so the
                    // copy holds just those rows.
                    if (useSelectedFeatures)
                    {
                        ISelectionSet selectionSet = ((IFeatureSelection)customerLayer).SelectionSet;
                        ICursor tempCursor = null;
                        selectionSet.Search(new QueryFilterClass(), true, out tempCursor);
                        customerCursor = tempCursor as IFeatureCursor;
                    }
                    else
                    {
                        customerCursor = m_paramsSupport.GetSearchFeatureCursor(new QueryFilterClass(), "CustomerLayer", false);
                    }
                    IFeature feature = null;
                    while ((feature = customerCursor.NextFeature()) != null)
                    {
                        TransferFeatureAttributes(feature, insertBuffer);
                        // ShapeCopy gives each inserted row its own geometry instead of the
                        // cursor's shared feature shape.
                        insertBuffer.Shape = feature.ShapeCopy;
                        insertCursor.InsertFeature(insertBuffer);
                    }
                    // The insert cursor and buffer are released explicitly so their COM resources
                    // are not left waiting for garbage collection.
                    if (System.Runtime.InteropServices.Marshal.IsComObject(insertCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(insertCursor);
                    if (System.Runtime.InteropServices.Marshal.IsComObject(insertBuffer)) System.Runtime.InteropServices.Marshal.ReleaseComObject(insertBuffer);
                } //if creating a new feature class
            }
            catch (Exception e)
            {
                // Any failure while creating or filling the copy is reported through one wrapped
                // error.
                throw new BAGPException(80012, e);
            }


            //The custumer layer is where we operate (we may operate on the copy we just made)
            IFeatureClass custFClass = outputLayer.FeatureClass;


            // removes the field if it already exists
            ISchemaLock custSLock = null; // schema bug, need lock to remove after inserting
            // A schema lock is used only for SDE and personal geodatabase workspaces; in every
            // other case custSLock stays null and no lock changes are made.
            if (m_wsType == DBUtilities.WorkspaceType.SDE_WS ||
                m_wsType == DBUtilities.WorkspaceType.PGDB_WS)
                custSLock = custFClass as ISchemaLock; // schema bug, need lock to remove after inserting
            try
            {
                // A field left by an earlier run is deleted so AddField can recreate it, which
                // makes running the tool again replace the previous assignment.
                int index = custFClass.Fields.FindField(removedPrefixField);
                if (index != -1)
                {
                    IField fld = custFClass.Fields.get_Field(index);
                    // The lock is raised to exclusive only for the delete, and the finally block
                    // restores shared even if DeleteField throws.
                    if (custSLock != null)
                        custSLock.ChangeSchemaLock(esriSchemaLock.esriExclusiveSchemaLock);
                    try
                    {  custFClass.DeleteField(fld); }
                    finally {
                        if (custSLock != null)
                            custSLock.ChangeSchemaLock(esriSchemaLock.esriSharedSchemaLock);
                    }
                }
            }
            catch (Exception e)
            {
                // The error differs by workspace type; only the non-personal-geodatabase error
                // carries the field name.
                if (m_wsType == DBUtilities.WorkspaceType.PGDB_WS)
                    throw new BAGPException(80045, e);
                else
                    throw new BAGPException(80046, e, removedPrefixField);
            }
             
            // get the trade area feature class
            IFeatureLayer areaLayer = m_paramsSupport.DecodeFeatureLayer("InputFeatureLayer");
            IFeatureClass areaFClass = (areaLayer as IGeoFeatureLayer).DisplayFeatureClass;
            string storeIdFieldName = m_paramsSupport.GetField("IDField").Name;

            // get field being used as the store Id.  We need to clone it for our new field.
            int storeIndex = areaFClass.Fields.FindField(storeIdFieldName);
            IField storeIdField = areaFClass.Fields.get_Field(storeIndex);
            IClone clone = (IClone)storeIdField;
            // Cloning keeps the store ID field's type and size, so IDs are written into a field of
            // the same kind; it is forced editable and nullable so customers outside every trade
            // area can stay empty.
            IFieldEdit newField = (IFieldEdit)clone.Clone();
            newField.AliasName_2 = linkField;
            newField.Editable_2 = true;
            newField.IsNullable_2 = true;
            newField.Name_2 = removedPrefixField.ToUpper(); // Normalized to uppercase


            try
            {
                if (custSLock != null) // testing to see if the problem is the first field insert AddField
                    custSLock.ChangeSchemaLock(esriSchemaLock.esriExclusiveSchemaLock);
                try
                {
                    custFClass.AddField(newField);

                    // Changes the fields on the DET for the Data Manager
                    string custName = m_paramsSupport.GetStringValue("CustomerLayer");
                    ILayer mapLayer;
                    IGPLayer gpLayer = m_ipGPUtilities.FindMapLayer2(custName, out mapLayer);
                    // When no map layer matches the name, the data element update is skipped.
                    if ((gpLayer as IGPLayer) != null)
                    {
                        IDETable detLayer = gpLayer.DataElement as IDETable;
                        detLayer.Fields = custFClass.Fields;
                    }
                }
                finally
                {
                    if (custSLock != null)
                        custSLock.ChangeSchemaLock(esriSchemaLock.esriSharedSchemaLock);
                }
            }
            catch (Exception e)
            {
                throw new BAGPException(80011, e);
            }


            // Now fill in store ID values
            int newFieldIndex = custFClass.Fields.FindField(removedPrefixField.ToUpper());
            if (newFieldIndex == -1)
            {
                newFieldIndex = custFClass.Fields.FieldCount - 1;
            }
            // When no prefix was removed, linkField is replaced by the stored name, for example
            // "StoreId" becomes "STOREID", so the symbols and index use the real field name.
            if (linkField == removedPrefixField)
            {
                linkField = (outputLayer as ITableFields).get_Field(newFieldIndex).Name;
            }

            // Loads all the trade areas with their store IDs
            ISpatialFilter spatialFilter = new SpatialFilterClass();
            // Only trade areas intersecting the output layer's area of interest are loaded, and
            // only their ID and shape fields are fetched.
            spatialFilter.Geometry = outputLayer.AreaOfInterest;
            spatialFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
            spatialFilter.GeometryField = areaFClass.ShapeFieldName;
            spatialFilter.SubFields = storeIdFieldName;
            spatialFilter.AddField(areaFClass.ShapeFieldName);

            List<TradeAreaInfo> tradeAreas = new List<TradeAreaInfo>();

            // Each trade area is projected into the customers' spatial reference, so the Within
            // tests compare geometries in one coordinate system.
            var custSR = (custFClass as IGeoDataset).SpatialReference;
            // A recycling cursor is acceptable here because TradeAreaInfo copies the shape and
            // reads the ID before the next row replaces the feature.
            using (var cursor = new FeatureCursorWrapper(areaFClass.Search(spatialFilter, true)))
                tradeAreas.AddRange(cursor.Select(x => new TradeAreaInfo(x, storeIndex, custSR)));

            ProgressorUtilities.DoStep(m_trackCancel);
            ProgressorUtilities.TrackCancel(m_trackCancel);

            // lists of store IDs we will be symbolizing, uses ordinal comparer for string matching
            var storeIDs = new HashSet<string>(StringComparer.Ordinal);

            // The geodesic distances are measured in a kilometre unit defined as 1000 metres per
            // unit. Only the ordering matters for MinBy, so the unit does not change which area
            // wins.
            IGeometryServer3 geomServer = new GeometryServerClass() as IGeometryServer3;
            ILinearUnit unit = new LinearUnitClass();
            object unitName = "km";
            object unitAlias = "km";
            object unitAbbreviation = "km";
            object unitRemarks = "km";
            object metersPerUnit = 1000;
            (unit as ILinearUnitEdit).Define(ref unitName, ref unitAlias, ref unitAbbreviation, ref unitRemarks, ref metersPerUnit);

            // Loads all customers
            QueryFilter qf = new QueryFilterClass
            {
                WhereClause = (outputLayer as IFeatureLayerDefinition).DefinitionExpression,
                SubFields = "*"
            };
            // Selection IDs belong to the customer layer and match custFClass only in place; a new
            // copy already holds just the selected rows, so no filter is needed there.
            IQueryFilter qfForWrapper = qf;
            // When editing in place with the selected-features option, only selected customers are updated.
            HashSet<int> selectedIds = !bCreateNew && m_paramsSupport.GetBoolValue("UseSelectedFeatures")
                ? new HashSet<int>(((IFeatureSelection)customerLayer).SelectionSet.IDs.AsEnumerable()) : null;
            using (var cursor = new FeatureCursorWrapper(custFClass.Update(qfForWrapper, true)))
            {
                // Customers with empty shapes are skipped and keep an empty field.
                foreach (var customer in cursor.Where(x => !x.Shape.IsEmpty && (selectedIds == null || selectedIds.Contains(x.OID))))
                {
                    // Overlapping trade areas are resolved by the nearest centroid. For example, a
                    // customer inside A (centroid 2 km away) and B (5 km away) gets A's ID. When
                    // no area contains the customer, smallestDist is null and the row is not
                    // updated.
                    var smallestDist = tradeAreas.Where(x => (customer.Shape as IRelationalOperator).Within(x.shape))
                        .MinBy(x => geomServer.GetDistanceGeodesic(custSR, x.centroid, customer.Shape, unit));

                    if (smallestDist != null)
                    {
                        // A null trade-area ID is written as an empty string, and every written ID
                        // is collected for symbolization.
                        string id = (smallestDist.tradeAreaID ?? "").ToString();
                        storeIDs.Add(id);
                        customer.set_Value(newFieldIndex, id);
                        // The update goes through the wrapper's underlying cursor, which is the
                        // cursor that produced this row.
                        cursor.Cursor.UpdateFeature(customer);
                    }
                    // Progress advances and cancellation is checked once per processed customer.
                    ProgressorUtilities.DoStep(m_trackCancel);
                    ProgressorUtilities.TrackCancel(m_trackCancel);
                }
            }

            ProgressorUtilities.TrackCancel(m_trackCancel);
            ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CREATE", this));
            ProgressorUtilities.DoStep(m_trackCancel);

            // calls uses the passed field to create unique symbols for each store Id.
            GPFunctionUtilities.CreateSymbols(outputLayer as IGeoFeatureLayer, linkField, storeIDs);

            ProgressorUtilities.DoStep(m_trackCancel);
            ProgressorUtilities.DoStep(m_trackCancel);

            // Save any changes to the renderers on the FC to the module level structure
            // This will allow a subsequent func to save to the layer file
            m_renderer = (outputLayer as IGeoFeatureLayer).Renderer;

            ProgressorUtilities.DoStep(m_trackCancel);

            ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_SAVING", this));

            // A newly created layer has no name, so it is named after the folder that holds the
            // dataset or layer file. For example, "proj/Run1/Customers.lyr" gives "Run1".
            if (String.IsNullOrEmpty(outputLayer.Name))
            {
                if (m_layerPath == "")
                {
                    string pathname = DBUtilities.GetDatasetFilePath(outputLayer.FeatureClass as IDataset);
                    outputLayer.Name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(pathname));
                }
                else
                    outputLayer.Name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(m_layerPath));
            } // if no layer name
            // A failed save of the layer file ends the run with an error.
            if (!DBUtilities.SaveLayerFile(outputLayer, m_layerPath, true))
            {
                throw new BAGPException(80007);
            }

            // The link field is indexed after all values are written.
            GPFunctionUtilities.CreateAttributeIndex(custFClass as ITable, linkField);

            BaseClass.SaveToMetadata(outputLayer, linkField);

            // The document is refreshed only when desktop utilities are available.
            if (Utilities.DesktopUtilities != null)
                Utilities.DesktopUtilities.RefreshDocument(Utilities.GetMxDocumentObject());

        }//ExecuteFunction()

        /// <summary>
        /// Builds the schema for a new customer copy: a point Shape field in the customer layer's
        /// spatial reference, followed by clones of every input field that is neither geometry nor
        /// OID. If the customer layer or its class is missing, an empty collection is returned.
        /// </summary>
        protected override IFields GetOutputFields()
        {
            //Get the Input Layer
            IFeatureLayer pInLayer = m_paramsSupport.DecodeFeatureLayer("CustomerLayer");
            IFieldsEdit pFldsEdt = new FieldsClass() as IFieldsEdit;
            if (pInLayer == null || pInLayer.FeatureClass == null)
                return pFldsEdt; //el blanko

            IGeoDataset pGeoDS = pInLayer.FeatureClass as IGeoDataset;
            ISpatialReference pSpatRef = pGeoDS.SpatialReference;

            //Create a fields collection for the output
            IFieldEdit pNewFldEdt = new FieldClass();

            IGeometryDef pGeoDef = new GeometryDefClass();
            IGeometryDefEdit pGeoDefEdt = pGeoDef as IGeometryDefEdit;
            // The geometry definition is fixed to points without M or Z values, matching the point
            // type that Validate requires of the customer layer.
            pGeoDefEdt.GeometryType_2 = esriGeometryType.esriGeometryPoint;
            pGeoDefEdt.GridCount_2 = 1;
            pGeoDefEdt.set_GridSize(0, 10);
            pGeoDefEdt.AvgNumPoints_2 = 2;
            pGeoDefEdt.HasM_2 = false;
            pGeoDefEdt.HasZ_2 = false;
            pGeoDefEdt.SpatialReference_2 = pSpatRef;

            pNewFldEdt = new FieldClass();
            pNewFldEdt.Name_2 = "Shape";
            pNewFldEdt.AliasName_2 = "geometry";
            pNewFldEdt.Type_2 = esriFieldType.esriFieldTypeGeometry;
            pNewFldEdt.GeometryDef_2 = pGeoDef;
            pFldsEdt.AddField(pNewFldEdt);
            //Add it to our outputs

            //Cycle through all input fields (other than OID and Shape) 
            //and add to the collection
            IFields pInFlds = pInLayer.FeatureClass.Fields;
            // For example, input fields OBJECTID (OID), SHAPE (geometry), NAME and SALES give the
            // output fields Shape, NAME and SALES.
            for (int i = 0; i < pInFlds.FieldCount; i++)
            {
                if (pInFlds.get_Field(i).Type != esriFieldType.esriFieldTypeGeometry && pInFlds.get_Field(i).Type != esriFieldType.esriFieldTypeOID)
                {
                    IClone fldCln;
                    IField fld;

                    fldCln = pInFlds.get_Field(i) as IClone;
                    fld = fldCln.Clone() as IField;
                    pFldsEdt.AddField(fld);
                }
            }

            return pFldsEdt;

        } //GetOutputFields()

        /// <summary>
        /// Wraps the class in a new, unnamed layer, which is why ExecuteFunction names it before
        /// saving the layer file.
        /// </summary>
        public IFeatureLayer CreateOutputFeatureLayer(IFeatureClass outFeatureClass)
        {
            IFeatureLayer outputFeatureLayer = new FeatureLayerClass();
            outputFeatureLayer.FeatureClass = outFeatureClass;
            return outputFeatureLayer;
        }

        /// <summary>
        /// Holds one trade area: a simplified copy of its polygon projected to the customers'
        /// spatial reference, and its raw store ID value.
        /// </summary>
        private class TradeAreaInfo
        {
            public IGeometry shape;
            public object tradeAreaID;
            public TradeAreaInfo(IFeature feature, int idIndex, ISpatialReference spRef)
            {
                shape = feature.ShapeCopy;
                (shape as ITopologicalOperator2).IsKnownSimple = false;
                (shape as ITopologicalOperator2).Simplify();
                shape.Project(spRef);
                tradeAreaID = feature.get_Value(idIndex);
            }

            /// <summary>
            /// The centroid is recomputed on every read, which happens once for each containing
            /// trade area per customer in the distance comparison.
            /// </summary>
            public IPoint centroid { get { return (shape as IArea).Centroid; } }
        }
    }
    #endregion
}
