/*
 * Defines a geoprocessing tool that builds one Thiessen polygon trade area per store point and
 * writes them to a new output feature class with a saved layer file. ParameterInfo and Validate
 * describe and check the inputs: a point store layer, a store ID field, a sites filter and the
 * output. InitFunction then decodes the inputs, builds the shared extent filter and confirms that
 * at least one store exists. ExecuteFunction reuses that filter to read the stores, passes their
 * points to a polygon builder and pairs each resulting polygon with its store's attributes.
 * CleanUpFunction drops the layer reference afterwards.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using dalraRa.Common;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Output;
using dalraRa.FunctionFactory;
using BABusinessObjectsLib;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Summary description for GPThiessenPolygons, implements the ThiessenPolygons geoprocessing function.
    /// </summary>
    [Guid("70685D0C-5F90-41c9-91D9-DC8807ABC74E")]
    [ProgId("dalraRa.TradeArea.GPThiessenPolygons")]
    public class GPThiessenPolygons : BaseGPFunction
    {

        /// <summary>
        /// Parameter names used as keys for every lookup through m_paramsSupport, so the names
        /// given here must match the ones used when reading values back.
        /// </summary>
        public const string IN_STORE_LAYER = "StoreLayer";
        public const string IN_STORE_ID_FIELD_NAME = "StoreIDField";

        /// <summary>
        /// Store layer decoded in InitFunction and read by ExecuteFunction, GetOutputFields and
        /// CompetStoreSearchCursor; CleanUpFunction resets it to null.
        /// </summary>
        protected IFeatureLayer m_storeLayer = null;

        protected string m_storeIDFld = null;
        /// <summary>
        /// Stays 0 until InitFunction looks the field up in the display feature class;
        /// CompetStoreSearchCursor reads the field type at this index.
        /// </summary>
        protected int m_storeIDFldIdx = 0;


        /// <summary>
        /// Null, empty and "All_Sites" all select every store, "Selected_Sites" selects the current
        /// selection, and any other text is treated as a store ID value.
        /// </summary>
        protected string m_inPointsFilter;
        /// <summary>
        /// Built once in InitFunction and reused there for the feature count and in ExecuteFunction
        /// for the store cursor, so both stages see the same set of stores.
        /// </summary>
        protected IQueryFilter m_curExtentSpatialFilter = null;

        #region "Properties & Methods"
        /// <summary>
        /// Class constructor.
        /// </summary>
        public GPThiessenPolygons()
        {
            m_name = "ThiessenPolygons";
            m_displayName = RMW.GetStr("IDS_GP_THIESSEN_POLYGONS_DNAME", this);
            m_category = "Trade Areas";
            m_description = RMW.GetStr("IDS_GP_THIESSEN_POLYGONS_DESCR", this);
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "ThiessenPolygons_ba.xml";
			m_helpContext = 15090009;
        }

        /// <summary>
        /// Return the parameters for the geoprocessing function.  This function
        /// will be placed on the map window so we have to return the parameters
        /// in a special way.
        /// </summary>
        override public IArray ParameterInfo 
        {
            get
            {
                try
                {
                    // The list is cleared and rebuilt on every get, so repeated reads do not pile
                    // up duplicate parameters.
                    m_paramsSupport.Clear();
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_STORE_LAYER, RMW.GetStr("IDS_STORE_LAYER", this)));

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID(IN_STORE_ID_FIELD_NAME, RMW.GetStr("IDS_STORE_ID_FIELD", this), IN_STORE_LAYER, null));
                    
                    IGPParameterEdit inPointsFilter, inPointsSelectedFld, inPointsQueryFlt;
                    m_paramsSupport.CreateInputSitesFilterParam(out inPointsFilter, out inPointsSelectedFld, out inPointsQueryFlt);
                    // The sites filter depends on both the layer and the ID field, so its choices
                    // are refreshed when either of them changes.
                    inPointsFilter.AddDependency(IN_STORE_LAYER);
                    inPointsFilter.AddDependency(IN_STORE_ID_FIELD_NAME);
                    m_paramsSupport.AddParameter(inPointsFilter);
                    m_paramsSupport.AddParameter(inPointsSelectedFld);
                    m_paramsSupport.AddParameter(inPointsQueryFlt);

                    IGPParameterEdit outputParam = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_OUTPUT_FC", this));
                    outputParam.AddDependency(IN_STORE_LAYER);
                    m_paramsSupport.AddParameter(outputParam);


                    // Any exception while building is shown in a dialog, and whatever parameters
                    // were already added are still returned below.
                    m_paramsSupport.RearrangeParameters();
                }
                catch (Exception ex)
                {
                    MsgUtilities.ShowErrorDlg(ex);
                }
                return m_paramsSupport.Parameters;
            }
        }

        override public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            try
            {
                // The base validation runs first; the checks after it add to the same parameter
                // messages.
                base.Validate(paramvalues, updateValues, envMgr);

                bool needValidation = false;

                // Only point layers pass; any other geometry type sets needValidation and skips
                // the default output setup below.
                m_paramsSupport.TestGeometryType(IN_STORE_LAYER, new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, ref needValidation);

                if (!needValidation)
                {
                    if (updateValues)
                    {
                        // The default output path is generated only while the output has not yet
                        // been validated, so a path the user has already set is kept.
                        if (!m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
                        {
                            IGPValue inFCValue = m_paramsSupport.UnpackGPValue(IN_STORE_LAYER);
                            IDETable inTable = m_ipGPUtilities.DecodeDETable(inFCValue);
                            m_paramsSupport.GenerateDefaultOutputPath(IN_STORE_LAYER, "OutputFeatureClass", "");
                            m_paramsSupport.PopulateOutputDataElement(inTable, "OutputFeatureClass");		
                        }
                    }
                }

                // The OR keeps a failure from the geometry test even when the sites filter checks
                // pass.
                needValidation |= m_paramsSupport.TestSitesFilterParams(needValidation);

                //We want to parse the default output layer file path so it's displayed in the metadata property page 
                //when the GP function is still open for editing - its "source description" gets copied to the optional 
                //metadata "TA output description".

                IGPValue outFCValue = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
                // Fills m_wsType, m_workspacePath, m_FCName and m_layerPath; ExecuteFunction later
                // uses m_layerPath to name and save the layer file.
                GPFunctionUtilities.ParseOutputDEFeatureClass(outFCValue, m_paramsSupport.EnvManager, 
                    ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);

            }
            catch (Exception ex)
            {
                MsgUtilities.ShowErrorDlg(ex);
            }
            return m_paramsSupport.ParamMessages;
        }

        override protected bool InitFunction(IGPMessages messages)
        {
            try
            {
                base.InitFunction(messages);

                // Decodes the inputs before anything is deleted, so a bad parameter fails before
                // the old output is removed.
                m_storeLayer = m_paramsSupport.DecodeFeatureLayer(IN_STORE_LAYER);
                m_storeIDFld = m_paramsSupport.GetField(IN_STORE_ID_FIELD_NAME).Name;

                IGeoFeatureLayer gfl = m_storeLayer as IGeoFeatureLayer;

                m_curExtentSpatialFilter = Utilities.CreateSAGeometryFilter(
                    gfl.DisplayFeatureClass, m_paramsSupport.EnvManager);

                // FindField returns -1 when the name is absent; CompetStoreSearchCursor would then
                // read the field at that index.
                m_storeIDFldIdx = gfl.DisplayFeatureClass.FindField(m_storeIDFld);

                // Delete the existing result layers (if any)
                IDataElement outputDE = m_paramsSupport.UnpackDataElement("OutputFeatureClass");
                // The existing output is removed before the new one is created by ExecuteFunction.
                DeleteOutput(outputDE);

                // Cursor and feature
                IFeatureCursor storeCursor = m_paramsSupport.GetSearchFeatureCursor(
                    m_curExtentSpatialFilter, m_paramsSupport.UnpackGPValue(IN_STORE_LAYER), m_storeIDFld);
                // Only the first feature is read, and only to test for an empty result; the cursor
                // is released at once and ExecuteFunction opens its own.
                IFeature storeFeature = storeCursor.NextFeature();
                if (System.Runtime.InteropServices.Marshal.IsComObject(storeCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(storeCursor);

                // Check if any store is available
                if (storeFeature == null)
                {
                    throw new BAGPUserInfoException(80021);
                }

                int featureCount = m_paramsSupport.GetFeatureCount(
                    m_curExtentSpatialFilter, IN_STORE_LAYER);

                // The range is the store count plus two extra steps, for example 10 stores give a
                // range of 0 to 12 in steps of 1.
                ProgressorUtilities.SetRange(m_trackCancel, 0, featureCount + 2, 1);
            }
            catch (CancelException)
            {
                // Cancellation passes through unchanged, while every other error below is wrapped
                // with the tool's display name.
                throw;
            }
            catch (Exception ex)
            {
                throw new BAGPException(80004, ex, DisplayName);
            }
            return true;
        }


        override protected void ExecuteFunction(IGPMessages messages)
        {
            // Created before the try so that the catch block can release it when a step fails.
            BABusinessObjectsLib.IBA9ThiessenPolygonsBuilder tpGenerator = new BABusinessObjectsLib.BA9ThiessenPolygonsBuilderClass();

            try
            {
                IGeoFeatureLayer gfl = m_storeLayer as IGeoFeatureLayer;

                IFeatureClass outFeatureClass = CreateOutputFeatureClass(gfl.DisplayFeatureClass);
                if (outFeatureClass == null)
                {
                    throw new BAGPException(80012);
                }

                ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_MSG_PROCESSING", this));
                IFeatureLayer outputFeatureLayer = CreateOutputFeatureLayer(outFeatureClass);

                // Write Trade Areas
                using (FeatureClassLoadMode outFCLoadMode = new FeatureClassLoadMode(outFeatureClass))
                {
                    // One insert cursor and one reused feature buffer serve every polygon; each
                    // insert overwrites the buffer's values from the current site.
                    IFeatureCursor outCursor = outFeatureClass.Insert(false);
                    IFeatureBuffer outBuffer = outFeatureClass.CreateFeatureBuffer();


                    ISpatialReference outSpatRef = null;
                    IGeoDataset outGeoDataset = outFeatureClass as IGeoDataset;
                    if (outGeoDataset != null)
                    {
                        outSpatRef = outGeoDataset.SpatialReference;
                    }

                    // The site name comes from the layer's display field, not from the store ID
                    // field; a DBNull value becomes an empty string through ToString.
                    int sieUIDFld = gfl.DisplayFeatureClass.FindField(gfl.DisplayField);
                    IFeatureCursor sieCursor = m_paramsSupport.GetSearchFeatureCursor(
                        m_curExtentSpatialFilter, m_paramsSupport.UnpackGPValue(IN_STORE_LAYER), m_storeIDFld);
                    // InitFunction has already thrown when this same filter and layer yield no
                    // store, so sieFeature is expected to be non-null here and below.
                    IFeature sieFeature = sieCursor.NextFeature();
                    ArrayList siteObjArray = new ArrayList();
                    IFields inputFields = gfl.DisplayFeatureClass.Fields;


                    ISpatialReference polySpatRef = null;

                    ProgressorUtilities.TrackCancel(m_trackCancel);

                    object missing = Type.Missing;
                    IPointCollection myMultipoint = new MultipointClass();
                    IGeometry geom = (IGeometry)myMultipoint;
                    IGeometry f1Geom = sieFeature.Shape;

                    // All points share the first store's spatial reference, or a default one when
                    // that store has none, because each store point is projected into it before
                    // being added.
                    if (f1Geom != null)
                        polySpatRef = f1Geom.SpatialReference;
                    if (polySpatRef == null)
                        polySpatRef = SRUtilities.CreateDefaultSR();
                    geom.SpatialReference = polySpatRef;

                    // create the metadata
                    MetadataValues metaValues = new MetadataValues(m_storeLayer);
                    string longDescField = metaValues.LongDescriptionFieldName;
                    int longDescIndex = -1;
                    if (longDescField != null && !longDescField.Equals(string.Empty))
                    {
                        int srcFieldIndex = sieCursor.FindField(longDescField);
                    }
                    // The output TA_DESC field index is found through the field map; -1 means no
                    // long description is written.
                    longDescIndex = outFeatureClass.FindField(m_fieldMap.OrigName2FixedName("TA_DESC"));

                    // Points and sites are appended in the same order, so index i in the
                    // multipoint and index i in siteObjArray refer to the same store.
                    while (sieFeature != null)
                    {
                        IPoint storeShape = sieFeature.ShapeCopy as IPoint;
                        SRUtilities.ProjectGeom((IGeometry)storeShape, polySpatRef);
                        myMultipoint.AddPoint(storeShape, ref missing, ref missing);

                        string storeUID = (sieFeature.get_Value(sieUIDFld)).ToString();
                        Site pSite = new Site(storeUID);

                        for (int j = 0; j < inputFields.FieldCount; j++)
                        {
                            IField inputField = inputFields.get_Field(j);

                            // Blob, geometry, object ID and raster fields are not copied; every
                            // other field value is stored by field name.
                            if (inputField.Type != esriFieldType.esriFieldTypeBlob &&
                                inputField.Type != esriFieldType.esriFieldTypeGeometry &&
                                inputField.Type != esriFieldType.esriFieldTypeOID &&
                                inputField.Type != esriFieldType.esriFieldTypeRaster)
                            {
                                // Database nulls are stored as null, so the value later written to
                                // the output buffer is null rather than DBNull.
                                if (sieFeature.get_Value(j) is System.DBNull)
                                {
                                    pSite.Name2Value[inputField.Name] = null;
                                }
                                else
                                {
                                    pSite.Name2Value[inputField.Name] = sieFeature.get_Value(j);
                                }
                            }
                        }

                        siteObjArray.Add(pSite);
                        sieFeature = sieCursor.NextFeature();
                    }

                    ProgressorUtilities.TrackCancel(m_trackCancel);
                    IGeometry extGeom = Utilities.GetCurrentAnalysisExtent();
                    IEnvelope completeEnv = null;

                    // The clipping area is the current analysis extent when one is set, otherwise
                    // the store layer's full extent turned into a polygon; either way it ends up
                    // in the points' spatial reference.
                    if (extGeom != null)
                    {
                        extGeom.Project(polySpatRef);
                        completeEnv = extGeom.Envelope;
                    }
                    else 
                    {
                        IGeoDataset gds = (IGeoDataset)gfl.DisplayFeatureClass;
                        completeEnv = gds.Extent;
                        completeEnv.Project(polySpatRef);

                        extGeom = GeomUtilities.BuildPolygon(completeEnv);
                    }

                    // The builder gets every store point together with the bounding envelope as
                    // its limits.
                    tpGenerator.BuildPolygons(myMultipoint, completeEnv.XMin, completeEnv.YMin, completeEnv.XMax, completeEnv.YMax);

                    Site[] sites = new Site[siteObjArray.Count];
                    siteObjArray.CopyTo(sites);

                    int ringIndex = m_fieldMap.OrigName2FixedIndex("AREA_ID");
                    int ringDescIndex = m_fieldMap.OrigName2FixedIndex("AREA_DESC");
                    ISpatialReference dest = SRUtilities.CreateNAD1983SR();
                    ISpatialReference dest2 = SRUtilities.CreateWGS84SR();

                    // Polygon i is paired with site i by the shared insertion order; a null
                    // polygon writes no feature and leaves no gap in the numbering of the others.
                    for (int i = 0; i < sites.Length; i++)
                    {
                        ProgressorUtilities.TrackCancel(m_trackCancel);
                        IGeometry polyGeom = tpGenerator.GetPolygon(i);
                        if (polyGeom != null) 
                        {
                            // Both shapes are projected into the NAD 1983 reference before the
                            // intersection; extGeom is projected again on each pass, which has no
                            // effect once it already uses that reference.
                            polyGeom.Project(dest);
                            extGeom.Project(dest);

                            ITopologicalOperator2 geomTopOp = (ITopologicalOperator2)polyGeom;
                            geomTopOp.IsKnownSimple = false;
                            // Both shapes are marked as not known to be simple and simplified
                            // before the intersection.
                            geomTopOp.Simplify();
                            geomTopOp = (ITopologicalOperator2)extGeom;
                            geomTopOp.IsKnownSimple = false;
                            geomTopOp.Simplify();

                            IGeometry newGeom = geomTopOp.Intersect(polyGeom, esriGeometryDimension.esriGeometry2Dimension);
                            IArea a = newGeom as IArea;
                            // The clipped shape is used only when it has a non-zero area, and only
                            // then is it projected to WGS 1984; otherwise the unclipped polygon
                            // stays in NAD 1983.
                            if (a != null && a.Area != 0)
                            {
                                polyGeom = newGeom;
                                polyGeom.Project(dest2);
                            }

                            Site curSite = sites[i];
                            string curRingDesc = RMW.GetStr("IDS_THIENSSEN_POLYGONS_DESCR_TA_FOR_STORE", this)
                                + " " + curSite.SiteName;
                            string curShortRingDesc;
                            // Descriptions over 100 characters are cut to 97 characters plus
                            // "...", for example 130 characters become exactly 100.
                            if (curRingDesc.Length > 100)
                            {
                                curShortRingDesc = curRingDesc.Substring(0, 97) + "...";
                            }
                            else
                            {
                                curShortRingDesc = curRingDesc;
                            }

                            // AREA_ID gets the zero-based site index, so the first store's polygon
                            // has AREA_ID 0.
                            outBuffer.set_Value(ringIndex, i);
                            outBuffer.set_Value(ringDescIndex, curShortRingDesc);

                            foreach (object key in curSite.Name2Value.Keys)
                            {
                                // Only store fields that the field map knows are copied; a lookup
                                // result of -1 means the output has no such field.
                                int outFieldIndex = m_fieldMap.OrigName2FixedIndex((string)key, false);

                                if (outFieldIndex != -1)
                                {
                                    outBuffer.set_Value(outFieldIndex, curSite.Name2Value[key]);
                                }
                            }

                            if (longDescIndex != -1)
                            {
                                // The long description is the tool name plus the full, untruncated
                                // text, as in "ThiessenPolygons: " followed by the description.
                                string longDescVal = string.Format("{0}: {1}", m_name, curRingDesc);
                                outBuffer.set_Value(longDescIndex, longDescVal);
                            }

                            // The shape is projected into the output feature class's own reference
                            // just before it is inserted.
                            SRUtilities.ProjectGeom(polyGeom, outSpatRef);
                            outBuffer.Shape = polyGeom;
                            outCursor.InsertFeature(outBuffer);
                        }
                    }

                    if (System.Runtime.InteropServices.Marshal.IsComObject(sieCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(sieCursor);
                    if (System.Runtime.InteropServices.Marshal.IsComObject(outCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(outCursor);
                }

                // Save layer file
                m_metaValues.StoreIDField = m_storeIDFld;
                // The metadata records the output's ID and description fields, the store ID field
                // and the store layer path and name with the saved layer.
                m_metaValues.RingDescField = "AREA_DESC";
                m_metaValues.IDField = "AREA_ID";
                m_metaValues.FeatureLayer = outputFeatureLayer;
                m_metaValues.LongDescriptionFieldName = m_fieldMap.OrigName2FixedName("TA_DESC");
                m_metaValues.StoreLayerPath = DBUtilities.GetFeatureClassPath(m_storeLayer.FeatureClass);

                MetadataValues values = new MetadataValues(m_storeLayer);
                m_metaValues.StoreLayerName = values.LayerName;

                m_renderer = CreateRenderer(outputFeatureLayer as IGeoFeatureLayer);
                // The layer is named after the folder that holds the layer file, for example a
                // path ending in TA1\out.lyr gives the name TA1.
                outputFeatureLayer.Name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(m_layerPath));

                if (!DBUtilities.SaveLayerFile(outputFeatureLayer, m_layerPath))
                {
                    throw new BAGPException(80007);
                }

            }
            catch (Exception)
            {
                // On failure the builder COM object is released before the exception is rethrown
                // unchanged; the finally block completes the progressor whether or not the run
                // succeeded.
                if (System.Runtime.InteropServices.Marshal.IsComObject(tpGenerator)) System.Runtime.InteropServices.Marshal.ReleaseComObject(tpGenerator);
                throw;
            }
            finally
            {
                ProgressorUtilities.CompleteProgressor(m_trackCancel);
            }
        }

        override protected void CleanUpFunction()
        {
            // After the base cleanup the store layer reference is dropped, so a later run must
            // pass through InitFunction again.
            base.CleanUpFunction();
            m_storeLayer = null;
        }

        override protected IFields GetOutputFields()
        {
            // The store ID field is read here as text from the parameter, since this can run
            // without InitFunction having set m_storeIDFld.
            TAFieldsGenerator fieldsGenerator = new TAFieldsGenerator(true, false);
            m_attachStoreAttributes = fieldsGenerator.AttachStoreAttributes;

            IGPValue storeLayerValue = m_paramsSupport.UnpackGPValue(IN_STORE_LAYER);
            IDETable storeDETable = m_ipGPUtilities.DecodeDETable(storeLayerValue);
            string storeIDFld = m_paramsSupport.GetGPValueAsText(IN_STORE_ID_FIELD_NAME);

            fieldsGenerator.StoreDETable = storeDETable;
            fieldsGenerator.StoreIDFieldNameInStoreLayer = storeIDFld;

            IFeatureClass inFeatureClass = null;
            // The loop runs at most once and acts as a guarded if; when there is no layer or
            // feature class the generator's output spatial reference is left unset.
            while (m_storeLayer != null)
            {
                inFeatureClass = m_storeLayer.FeatureClass;
                if (inFeatureClass == null)
                {
                    break;
                }

                int shapeFldNum = inFeatureClass.FindField(inFeatureClass.ShapeFieldName);
                IField shapeFld = inFeatureClass.Fields.get_Field(shapeFldNum);
                fieldsGenerator.OutSpatialReference = shapeFld.GeometryDef.SpatialReference;
                break;
            }

            return fieldsGenerator.GenerateFields();

        }

        protected IFeatureLayer CreateOutputFeatureLayer(IFeatureClass outFeatureClass)
        {
            // The new layer wraps the output feature class and is added to the tool's output
            // items, which ExecuteFunction later names, renders and saves.
            IFeatureLayer fl = new FeatureLayerClass();
            fl.FeatureClass = outFeatureClass;
            AddOutputItem(fl);
            return fl;
        }

        protected IFeatureCursor CompetStoreSearchCursor(ISpatialFilter filter)
        {
            IFeatureCursor retVal = null;
            IGeoFeatureLayer sieGFL = m_storeLayer as IGeoFeatureLayer;
            IFeatureSelection ifc = sieGFL as IFeatureSelection;

            int selFeaturesCount = 0;
            if (ifc != null && ifc.SelectionSet != null)
            {
                selFeaturesCount = ifc.SelectionSet.Count;
            }

            // Null, empty and "All_Sites" all mean no filtering, so every display feature that
            // matches the spatial filter is returned.
            if (m_inPointsFilter == "All_Sites" || m_inPointsFilter == null || m_inPointsFilter == string.Empty)
            {
                retVal = sieGFL.SearchDisplayFeatures(filter, true);
            }
            else if (m_inPointsFilter == "Selected_Sites")
            {
                // An empty selection is treated like "All_Sites" instead of returning no stores.
                if (selFeaturesCount > 0)
                {
                    
                    ISelectionSet selSet = ifc.SelectionSet;
                    ICursor result;

                    selSet.Search(filter, true, out result);
                    retVal = result as IFeatureCursor;
                }
                else
                {
                    retVal = sieGFL.SearchDisplayFeatures(filter, true);
                }
            }
            else
            {
                // group id filter
                esriFieldType fieldType = sieGFL.DisplayFeatureClass.Fields.get_Field(m_storeIDFldIdx).Type;
                // The where clause is written onto the filter that was passed in, so the caller's
                // filter keeps it afterwards.
                if (fieldType == esriFieldType.esriFieldTypeString)
                {
                    //the value is a string, so format the query value with quotes ()
                    filter.WhereClause = m_storeIDFld + "='" + m_inPointsFilter.Replace("'", "''") + "'";
                }
                else
                {
                    decimal numericValue;
                    // Numeric IDs are parsed and written back with the invariant culture, so
                    // "12.5" gives StoreID=12.5 whatever the machine's locale.
                    if (decimal.TryParse(m_inPointsFilter, NumberStyles.Float, CultureInfo.InvariantCulture, out numericValue))
                    {
                        filter.WhereClause = m_storeIDFld + "=" + numericValue.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // An unparsable value yields the always-false clause "1=0", so the search
                        // returns no stores rather than failing.
                        filter.WhereClause = "1=0";
                    }
                }
                retVal = sieGFL.SearchDisplayFeatures(filter, true);
            }

            return retVal;
        }


        /// <summary>
        /// Create renderer in subsequent classes.
        /// </summary>
        protected virtual IFeatureRenderer CreateRenderer(IGeoFeatureLayer GFL)
        {
            // Symbolizes the output by AREA_ID; subclasses can override this to supply a different
            // renderer.
            RendererUtilities.CreateSymbolsThiessenPolygons(GFL, "AREA_ID", false);
            return GFL.Renderer;
        }
        #endregion

        /// <summary>
        /// Store  
        /// </summary>
        private class Site
        {
            private string m_siteName;
            /// <summary>
            /// Maps each copied input field name to its value, with null standing for a database
            /// null.
            /// </summary>
            private Hashtable m_name2value = new Hashtable();

            public Site(string siteName)
            {
                m_siteName = siteName;
            }

            public string SiteName
            {
                get
                {
                    return m_siteName;
                }

                set
                {
                    m_siteName = value;
                }
            }

            public Hashtable Name2Value
            {
                get
                {
                    return m_name2value;
                }
            }
        }


    }
}
