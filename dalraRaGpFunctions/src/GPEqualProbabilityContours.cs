/*
 * Builds equal-probability trade area polygons as a geoprocessing tool, one polygon per store
 * point, from Huff-style attraction values and a distance exponent. ParameterInfo declares the
 * inputs. Validate checks them and either enables the manual coefficients or fills them from a
 * calibrated result folder. InitFunction copies the coefficients into m_HMVariables and checks
 * that the filtered store layer has a feature. ExecuteFunction weights each store, drops stores
 * with a zero weight or a shared location, and writes the polygons that
 * IsoProbabilityContoursBuilder yields, then saves the layer to m_layerPath, which Validate fills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using System.IO;
using BABusinessObjectsLib;
using dalraRa.Common;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// The Guid and ProgId identify this tool class to COM, so any existing registration refers to
    /// these exact values.
    /// </summary>
    [Guid("7E2D2C99-6D6F-4b13-8314-22EBF0797259"),
    ProgId("dalraRa.TradeArea.GPEqualProbabilityContours")]
    public class GPEqualProbabilityContours : BaseGPFunction
    {
        /// <summary>
        /// Parameter names used as keys by ParameterInfo, Validate, InitFunction and
        /// GetOutputFields.
        /// </summary>
        public const string IN_STORE_LAYER = "StoreLayer";
        public const string IN_STORE_ID_FIELD_NAME = "StoreIDField";
        public const string IN_POINTS_FILTER = "PointsFilter";
        public const string IN_PREDICTOR_VARIABLES = "PredictorVariables";
        public const string IN_ATTRACTION_VARIABLES = "AttractionVariables";
        public const string IN_DISTANCE_COEFFICIENT = "DistanceCoefficient";
        public const string IN_HUFF_PARAMETERS_SELECTOR = "IN_HUFF_PARAMETERS_SELECTOR";
        /// <summary>
        /// Store feature class decoded in InitFunction and read by ExecuteFunction and
        /// GetOutputFields; CleanUpFunction sets it back to null.
        /// </summary>
        protected IFeatureClass m_inFeatureClass;
        protected string m_storeIDFld;
        /// <summary>
        /// Index of m_storeIDFld in m_inFeatureClass, set in InitFunction and used to read each
        /// store's ID text, which becomes the site name.
        /// </summary>
        protected int m_storeIDFldIdx;
        protected string m_inPointsFilter;
        protected HuffModelParametersMetadata m_hmMeta;
        /// <summary>
        /// Distance exponent and attraction variables built in InitFunction from the tool
        /// parameters; ExecuteFunction uses them to weight each store.
        /// </summary>
        private HuffModelVariables m_HMVariables;
        /// <summary>
        /// Built once in InitFunction from the store feature class and the environment, so the
        /// store count and both store cursors work on the same filtered set of features.
        /// </summary>
        protected IQueryFilter m_spatialFilter;

        /// <summary>
        /// Sets the tool name, category, localized texts, metadata file and help context; m_name
        /// also prefixes the symbology text written to every output polygon.
        /// </summary>
        public GPEqualProbabilityContours()
		{
            m_name = "EqualProbabilityContours";
            m_displayName = RMW.GetStr("IDS_GP_EQUAL_PROBABILITY_CONTOURS_DNAME", this);
            m_category = "Trade Areas";
            m_description = RMW.GetStr("IDS_GP_EQUAL_PROBABILITY_CONTOURS_DESCR", this);
			m_funcFactory = dalraRa.FunctionFactory.FunctionFactoryClass.Instance;
            m_metadataFile = "EqualProbabilityContours_ba.xml";

			// Set the help context.
            m_helpContext = 15090001;
		}

        /// <summary>
        /// The list is cleared and rebuilt on every read, so the AddParameter calls below give the
        /// order before RearrangeParameters runs; an error is shown in a dialog and whatever was
        /// built so far is still returned.
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    m_paramsSupport.Clear();

                    //Input Pareters

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(GPEqualProbabilityContours.IN_STORE_LAYER,
                                            RMW.GetStr("IDS_STORE_LAYER", this)));
                    // The store ID field choice depends on the store layer and leaves out the OID
                    // field; no field-type domain is passed.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID(
                                                    GPEqualProbabilityContours.IN_STORE_ID_FIELD_NAME,
                                                    RMW.GetStr("IDS_STORE_ID_FIELD", this),
                                                    GPEqualProbabilityContours.IN_STORE_LAYER,
                                                    (IGPFieldDomain)null));
                    // The sites filter comes as three parameters; only the first is made dependent
                    // on the store layer and the store ID field.
                    IGPParameterEdit pe, pe2, pe3;
                    m_paramsSupport.CreateInputSitesFilterParam(out pe, out pe2, out pe3);
                    pe.AddDependency(GPEqualProbabilityContours.IN_STORE_LAYER);
                    pe.AddDependency(GPEqualProbabilityContours.IN_STORE_ID_FIELD_NAME);
                    m_paramsSupport.AddParameter(pe);
                    m_paramsSupport.AddParameter(pe2);
                    m_paramsSupport.AddParameter(pe3);

                    // Two parameters choose how the coefficients are defined; Validate reads them
                    // by the names WayToDefineParams and PathToCalibratedResult.
                    IGPParameterEdit pe4, pe5;
                    m_paramsSupport.CreateInputHPParametersSelectorWayParams(out pe4, out pe5);
                    m_paramsSupport.AddParameter(pe4);
                    m_paramsSupport.AddParameter(pe5);

                    // Distance exponent with a default of -1.5; with that value ExecuteFunction
                    // raises each store's attraction product to -1/-1.5, about 0.667.
                    IGPParameterEdit pe9 = m_paramsSupport.CreateInputParam(IN_DISTANCE_COEFFICIENT,
                                                                            RMW.GetStr("IDS_GP_P_DISTANCE_COEFFICIENT", this), 
                                                                            new GPDoubleTypeClass(),
                                                                            Convert.ToString(-1.5));
                    m_paramsSupport.AddParameter(pe9);

                    // Attraction table: each row pairs a store-layer field with a double exponent;
                    // the two column types go both into the table type and into the empty value
                    // table that becomes the default value.
                    IGPValueTableType valTableType = new GPValueTableTypeClass();
                    IGPParameterEdit pe8 = m_paramsSupport.CreateInputParam(IN_ATTRACTION_VARIABLES, 
                                                                            RMW.GetStr("IDS_GP_P_ATTRACTION_VARIABLES", this), 
                                                                            (IGPDataType)valTableType,
                                                                            "");

                    IGPValueTable valTable = new GPValueTableClass();

                    IGPDataType pVariableType = new FieldTypeClass();
                    valTableType.AddDataType(pVariableType, "Variable", 100, null);

                    IGPDataType pCoeffType = new GPDoubleTypeClass();
                    valTableType.AddDataType(pCoeffType, "Coefficient", 100, null);

                    pe8.AddDependency(GPEqualProbabilityContours.IN_STORE_LAYER);

                    valTable.AddDataType(pVariableType);
                    valTable.AddDataType(pCoeffType);

                    // The field domain admits only small integer, integer, single and double
                    // fields as variables.
                    IGPCompositeDomain predictorsDomain = new GPCompositeDomainClass();
                    IGPFieldDomain fldDomain2 = new GPFieldDomainClass();
                    fldDomain2.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    fldDomain2.AddType(esriFieldType.esriFieldTypeInteger);
                    fldDomain2.AddType(esriFieldType.esriFieldTypeSingle);
                    fldDomain2.AddType(esriFieldType.esriFieldTypeDouble);
                    predictorsDomain.AddDomain((IGPDomain)fldDomain2);
                    predictorsDomain.AddDomain(null);// Adding a null domain means that the predictors table can be not provided at all (optional input)
                    pe8.Domain = (IGPDomain)predictorsDomain;
                    pe8.Value = (IGPValue)valTable;
                    m_paramsSupport.AddParameter(pe8);

                    // Output Parameters

                    IGPParameterEdit pe10 = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass",
                                                                               RMW.GetStr("IDS_OUTPUT_FC", this));
                    // The output parameter depends on the store layer, whose name Validate uses to
                    // generate the default output path.
                    m_paramsSupport.AddParameter(pe10, new string[] { GPEqualProbabilityContours.IN_STORE_LAYER });
                    m_paramsSupport.RearrangeParameters();
                }
                catch (Exception e)
                {
                    MsgUtilities.ShowErrorDlg(e);
                }

                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Runs the tests in a fixed order and passes validationNeeded by reference through them,
        /// so a failure found early keeps the value-dependent checks further down from running.
        /// Errors are shown in a dialog rather than thrown, and the collected parameter messages
        /// are returned.
        /// </summary>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            base.Validate(paramvalues, updateValues, envMgr);
            try
            {
                bool validationNeeded = false;
                bool testAndGetAdFlag = false;
                
                // Get point data
                m_paramsSupport.TestInputDataElementParameter(base.ValidInputParameterType, 
                                            GPEqualProbabilityContours.IN_STORE_LAYER, 
                                            ref validationNeeded, m_checkDerived);
                
                // The store table is decoded before the validity check because the field tests
                // below need it either way.
                IGPValue pGpValue = m_paramsSupport.UnpackGPValue(GPEqualProbabilityContours.IN_STORE_LAYER, out testAndGetAdFlag);
                IDETable store = m_ipGPUtilities.DecodeDETable(pGpValue);

                // A default output path and schema are generated only when the store layer passed,
                // values may be updated, and the output parameter has not been validated yet, so
                // later passes leave an existing output path alone.
                if (!validationNeeded)
                {
                    if (updateValues)
                    {
                        if (!m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
                        {
                            m_paramsSupport.GenerateDefaultOutputPath(GPEqualProbabilityContours.IN_STORE_LAYER,                
                                                                        "OutputFeatureClass", 
                                                                        "");
                            m_paramsSupport.PopulateOutputDataElement(store, "OutputFeatureClass");
                        }
                    }
                }
                
                // Get Store ID field.
                m_paramsSupport.TestFieldParameter(
                                GPEqualProbabilityContours.IN_STORE_ID_FIELD_NAME,
                                ref validationNeeded, 
                                store,
                                testAndGetAdFlag);
                
                // The current flag is passed in and the result ORed back, so this step can set
                // validationNeeded but never clear it.
                validationNeeded |= m_paramsSupport.TestSitesFilterParams(validationNeeded);

                // Get the way to define parameters.
                m_paramsSupport.TestHMParameteresSelectorWay(ref validationNeeded);

                // Only the exact strings MANUALLY and USE_CALIBRATED_RESULT are acted on; any
                // other value just disables both manual parameters.
                string wayToDefineParams = m_paramsSupport.GetStringValue("WayToDefineParams");

                if (wayToDefineParams == "MANUALLY")
                {
                    m_paramsSupport.EnableParameter(GPEqualProbabilityContours.IN_DISTANCE_COEFFICIENT, true);
                    m_paramsSupport.EnableParameter(GPEqualProbabilityContours.IN_ATTRACTION_VARIABLES, true);
                }
                else
                {
                    // Disable manual parameters
                    m_paramsSupport.EnableParameter(GPEqualProbabilityContours.IN_DISTANCE_COEFFICIENT, false);
                    m_paramsSupport.EnableParameter(GPEqualProbabilityContours.IN_ATTRACTION_VARIABLES, false);

                    // In calibrated mode the two manual parameters stay disabled but are
                    // overwritten with the stored values, so InitFunction can read them the same
                    // way in both modes.
                    if (wayToDefineParams == "USE_CALIBRATED_RESULT")
                    {
                        if (updateValues)
                        {
                            {
                                string pathToMetadata = m_paramsSupport.GetGPValueAsText("PathToCalibratedResult");
                                // When the folder does not exist, the current coefficient values
                                // are left as they are and no message is added here.
                                if (Directory.Exists(pathToMetadata))
                                {
                                    HuffModelParametersMetadata md =
                                        HuffModelParametersMetadata.Deserialize(pathToMetadata);
                                    // The variables file is located inside the metadata's folder
                                    // under the file name that the metadata records.
                                    string hmVarFileName = Path.Combine(md.FolderPath, md.HuffModelVariablesFileName);
                                    HuffModelVariables hmVars = HuffModelVariables.Deserialize(hmVarFileName);
                                    m_paramsSupport.SetDoubleValue(GPEqualProbabilityContours.IN_DISTANCE_COEFFICIENT, hmVars.Distance.Exponent);
                                    // A fresh empty table is created from the parameter's own data
                                    // type and given one row per calibrated variable, field name
                                    // then exponent, so it replaces any rows the user had before.
                                    IGPValueTable valTable = (IGPValueTable)m_paramsSupport.Name2Parameter(GPEqualProbabilityContours.IN_ATTRACTION_VARIABLES).DataType.CreateValue("");
                                    ((IGPValue)valTable).SetAsText("");
                                    foreach (HuffModelVariables.AttractionVariable attractVar in hmVars.Attractions)
                                    {
                                        IArray pArray = new ArrayClass();
                                        IGPValue pGPVarFld = new FieldClass();
                                        pGPVarFld.SetAsText(attractVar.Name);
                                        pArray.Add(pGPVarFld);
                                        IGPDouble pGPCoeff = new GPDoubleClass();
                                        pGPCoeff.Value = attractVar.Exponent;
                                        pArray.Add(pGPCoeff);
                                        valTable.AddRecord(pArray);
                                    }
                                    m_paramsSupport.PackGPValue((IGPValue)valTable, IN_ATTRACTION_VARIABLES);
                                }
                            }
                        }
                    }
                }

                // Distance coefficient
                m_paramsSupport.TestRequiredParameter(GPEqualProbabilityContours.IN_DISTANCE_COEFFICIENT,
                                                   ref validationNeeded);
                // Checked only when every earlier test passed; a zero exponent gets a warning
                // because ExecuteFunction divides -1 by this value.
                if (!validationNeeded)
                {
                    double distExp = m_paramsSupport.GetDoubleValue(GPEqualProbabilityContours.IN_DISTANCE_COEFFICIENT);
                    if (distExp == 0.0)
                    {
                        m_paramsSupport.SetWarningParameter(GPEqualProbabilityContours.IN_DISTANCE_COEFFICIENT, 80263);
                    }
                }

                // Predictors
                m_paramsSupport.SetGoodParameter(GPEqualProbabilityContours.IN_ATTRACTION_VARIABLES);
                m_paramsSupport.TestRequiredParameter(GPEqualProbabilityContours.IN_ATTRACTION_VARIABLES, ref validationNeeded);
                if (!validationNeeded)
                {
                    IGPValueTable valTable = (IGPValueTable)m_paramsSupport.UnpackGPValue(GPEqualProbabilityContours.IN_ATTRACTION_VARIABLES);
                    // Each row's field is tested against the store table. dummy is reset for every
                    // row, and that row's zero-exponent warning, which names the variable, is
                    // raised only while dummy is still false after the field test.
                    for (int i = 0; i < valTable.RecordCount; ++i)
                    {
                        IGPValue pFld = valTable.GetValue(i, 0);
                        string varName = pFld.GetAsText();
                        bool dummy = false;
                        m_paramsSupport.TestFieldGPValue(pFld,
                                        GPEqualProbabilityContours.IN_ATTRACTION_VARIABLES, ref dummy, store,
                                        false);

                        IGPDouble coeff = valTable.GetValue(i, 1) as IGPDouble;
                        if (!dummy && coeff.Value == 0.0)
                        {
                            m_paramsSupport.SetWarningParameter(GPEqualProbabilityContours.IN_ATTRACTION_VARIABLES, 80264, varName);
                        }
                    }
                }

                // get output fc
                m_paramsSupport.TestOutputDataElementParameter("OutputFeatureClass", ref validationNeeded);
                // This call fills m_wsType, m_workspacePath, m_FCName and m_layerPath; m_layerPath
                // later names and locates the saved layer in ExecuteFunction.
                IGPValue value = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
                IGPMessages messages = new GPMessagesClass();
                GPFunctionUtilities.ValidateOutputFeatureClass(value, messages, ref m_wsType, ref m_workspacePath,
                                               ref m_FCName, ref m_layerPath);
            }
            catch (Exception err)
            {
                MsgUtilities.ShowErrorDlg(err);
            }
            return m_paramsSupport.ParamMessages;
        }

        /// <summary>
        /// Prepares a run: decodes the store feature class, builds the spatial filter, deletes any
        /// existing output, copies the coefficients into m_HMVariables and sets the progress range.
        /// CancelException passes through unchanged, and any other error is wrapped in
        /// BAGPException 80004 with the display name.
        /// </summary>
        protected override bool InitFunction(IGPMessages messages)
        {
            try
            {
                base.InitFunction(messages);

                IGPFieldInfo pFI1;
                m_inFeatureClass = m_paramsSupport.DecodeFeatureClass(GPEqualProbabilityContours.IN_STORE_LAYER, out pFI1);
                IDataElement pOutFCDataEle = m_paramsSupport.UnpackDataElement("OutputFeatureClass");

                // Create spatial filter
                m_spatialFilter = Utilities.CreateSAGeometryFilter(m_inFeatureClass, m_paramsSupport.EnvManager);

                // Delete output
                DeleteOutput(pOutFCDataEle);

                m_HMVariables = new HuffModelVariables();
                // The coefficients are read from the parameters in both modes, because Validate
                // copies calibrated values into them.
                double distExp = m_paramsSupport.GetDoubleValue(GPEqualProbabilityContours.IN_DISTANCE_COEFFICIENT);
                m_HMVariables.Distance.Exponent = distExp;
                IGPValueTable pVT = (IGPValueTable)m_paramsSupport.UnpackGPValue(IN_ATTRACTION_VARIABLES);
                for (int i = 0; i < pVT.RecordCount; ++i)
                {
                    HuffModelVariables.AttractionVariable var = new HuffModelVariables.AttractionVariable();
                    var.Name = pVT.GetValue(i, 0).GetAsText();
                    var.Exponent = ((IGPDouble)pVT.GetValue(i, 1)).Value;
                    m_HMVariables.Attractions.Add(var);
                }
                // ExecuteFunction reads each attraction value through the variable's IndexInFL, so
                // the variables are matched against this feature class and its field info here,
                // before any store is read.
                m_HMVariables.UpdateIndices(m_inFeatureClass, pFI1);

                m_storeIDFld = m_paramsSupport.GetField(IN_STORE_ID_FIELD_NAME).Name;
                m_storeIDFldIdx = m_inFeatureClass.FindField(m_storeIDFld);

                // Only the first filtered feature is fetched, to prove that at least one store
                // exists; the cursor is released right away because ExecuteFunction opens its own
                // for the full pass.
                IFeatureCursor pStoresCursor = m_paramsSupport.GetSearchFeatureCursor(m_spatialFilter, m_paramsSupport.UnpackGPValue(IN_STORE_LAYER), m_storeIDFld);
                IFeature f = pStoresCursor.NextFeature();
                if (Marshal.IsComObject(pStoresCursor)) Marshal.ReleaseComObject(pStoresCursor);
                if (f == null)
                {
                    throw new BAGPUserInfoException(80021); // No store has been selected.
                }

                int storesCount = m_paramsSupport.GetFeatureCount(m_spatialFilter, GPEqualProbabilityContours.IN_STORE_LAYER);
                // The range is the filtered store count plus 2, so 10 stores give a range from 0
                // to 12 in steps of 1.
                ProgressorUtilities.SetRange(m_trackCancel, 0, storesCount + 2, 1);
            }
            catch (CancelException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new BAGPException(80004, e, DisplayName);
            }

            return true;
        }

        /// <summary>
        /// Works in four stages: weight every filtered store, find stores sharing a location,
        /// report them (and ask for confirmation when run from the wizard), then insert one polygon
        /// per remaining store and save the layer. The progressor is completed in finally whether
        /// or not an exception escapes.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages) // sets output datasets
        {
            try
            {
                // Create output fc
                IFeatureClass outFeatureClass = this.CreateOutputFeatureClass(m_inFeatureClass);
                if (outFeatureClass == null)
                    throw new BAGPException(80012);
                // Get attribute fields and store point attribute fields
                MetadataValues mVal = new MetadataValues(m_inFeatureClass);
                string fldDescOfPts = mVal.LongDescriptionFieldName;
                // -1 stands for no description field; each site then gets an empty long
                // description.
                int descOfPtsFieldIdx = -1;
                int symbologyOfPtsFieldIdx = -1;
                if (fldDescOfPts != null && !fldDescOfPts.Equals(String.Empty))
                {
                    descOfPtsFieldIdx = m_inFeatureClass.FindField(fldDescOfPts);
                }

                // Output field that receives the symbology text, found through the field map's
                // fixed name for TA_DESC.
                symbologyOfPtsFieldIdx = outFeatureClass.FindField(m_fieldMap.OrigName2FixedName("TA_DESC"));
                ProgressorUtilities.DoStep(m_trackCancel);
                ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_MSG_PROCESSING", this));
                IFeatureLayer outFeatureLayer = this.CreateOutputFeatureLayer(outFeatureClass);

                // Create feature cursor.
                IFeatureCursor pInsertCursor = outFeatureClass.Insert(false);
                IFeatureBuffer pFeatureBuffer = outFeatureClass.CreateFeatureBuffer();

                ISpatialReference sr = null;
                // sr is the output's spatial reference; the builder returns polygons in WGS84, and
                // they are projected to sr just before insert.
                IGeoDataset pGDset = outFeatureClass as IGeoDataset;
                if (pGDset != null)
                    sr = pGDset.SpatialReference;

                IFeatureCursor storesFC1 = m_paramsSupport.GetSearchFeatureCursor(m_spatialFilter, m_paramsSupport.UnpackGPValue(IN_STORE_LAYER), m_storeIDFld);
                IFeature f = storesFC1.NextFeature();

                var sites = new ArrayList();
                IFields collFlds = m_inFeatureClass.Fields;
                ProgressorUtilities.TrackCancel(m_trackCancel);
                string problemStores = "";
                // One pass over the filtered stores builds a Site for each store with a nonzero
                // weight and collects the OIDs of the rest in problemStores as a comma-separated
                // list.
                while (f != null)
                {
                    IPoint storeLocation = f.ShapeCopy as IPoint;
                    // The weight starts at 1, is multiplied by value^exponent for each attraction
                    // variable, then raised to -1/distance exponent. Example: one variable with
                    // value 8 and exponent 1, and a distance exponent of -1.5, give 8 to the power
                    // 0.667, which is 4. With no variables the weight stays 1.
                    double weight = 1.0;
                    bool hasNullValue = false;
                    foreach (HuffModelVariables.AttractionVariable attrVar in m_HMVariables.Attractions)
                    {
                        object val = f.get_Value(attrVar.IndexInFL);
                        // A null in any attraction field stops the product and forces the weight
                        // to 0, so that store is listed as a problem and skipped.
                        if (val is System.DBNull)
                        {
                            hasNullValue = true;
                            break;
                        }
                        double valDbl = Convert.ToDouble(val);
                        weight *= Math.Pow(valDbl, attrVar.Exponent);
                    }
                    // A product of 0, for example from an attraction value of 0 with a positive
                    // exponent, stays 0 here while the distance exponent is negative, and that
                    // store is treated the same way as one with a null.
                    weight = hasNullValue ? 0.0 : Math.Pow(weight, -1.0/m_HMVariables.Distance.Exponent);
                    if (weight != 0.0)
                    {
                        // The store ID text becomes the site name shown in the polygon
                        // description.
                        string id = (f.get_Value(m_storeIDFldIdx)).ToString();
                        string dd = "";
                        if (descOfPtsFieldIdx != -1)
                            dd = (f.get_Value(descOfPtsFieldIdx)).ToString();
                        Site site = new Site(storeLocation, weight, id, dd);
                        site.FeatureOID = f.OID;
                        // Every attribute except blob, geometry, OID and raster fields is copied
                        // by field name, with database nulls stored as null, so it can later be
                        // written to a matching output field.
                        for (int i = 0; i < collFlds.FieldCount; ++i)
                        {
                            IField field = collFlds.get_Field(i);
                            if (field.Type != esriFieldType.esriFieldTypeBlob && field.Type != esriFieldType.esriFieldTypeGeometry
                                && field.Type != esriFieldType.esriFieldTypeOID && field.Type != esriFieldType.esriFieldTypeRaster
                                )
                            {
                                if (f.get_Value(i) is System.DBNull)
                                    site.Name2Value[field.Name] = null;
                                else
                                    site.Name2Value[field.Name] = f.get_Value(i);
                            }
                        }
                        sites.Add(site);
                    }
                    else
                    {
                        string prefix = problemStores != "" ? ", " : "";
                        problemStores += prefix + f.OID;
                    }
                    f = storesFC1.NextFeature();
                }
                ProgressorUtilities.TrackCancel(m_trackCancel);

                // The ArrayList is copied into a typed array, which the sorts below reorder in
                // place.
                Site[] sitesArr = new Site[sites.Count];
                sites.CopyTo(sitesArr);

                // Get fields indices for storing calculated values
                int polyIDFldIdx = m_fieldMap.OrigName2FixedIndex("AREA_ID");
                int polyDescFldIdx = m_fieldMap.OrigName2FixedIndex("AREA_DESC");

                // dMax is the larger of the store extent's width and height; with asRatio false
                // the envelope grows by dMax on every side, so a 10 by 4 extent becomes 30 by 24.
                // The builder uses this envelope as its area only when no current analysis extent
                // is set.
                IGeoDataset geodataset = (IGeoDataset)m_inFeatureClass;
                IEnvelope extent = geodataset.Extent;
                double dMax = extent.Width;
                if (dMax < extent.Height) dMax = extent.Height;
                extent.Expand(dMax, dMax, false); // to avoid edge case of error in IsoProbabilityContoursBuilder
                IsoProbabilityContoursBuilder contoursBuilder = new IsoProbabilityContoursBuilder(sitesArr, extent);
                
                ArrayList identicalSites = new ArrayList(sitesArr.Length);
                string errorStr = "";
                // Sorting by X, then Y, then weight places stores at the same location next to
                // each other, lowest weight first.
                Array.Sort(sitesArr, CompareSites);
                var identicalLocs = new List<List<int>>();

                // Each run of equal locations is gathered as a list of indices and skipped by
                // advancing i; for indices 3, 4 and 5 at one point, idxs is [3, 4, 5] and i
                // becomes 5 before ++i moves it to 6. ToList evaluates TakeWhile at once, which
                // matters because the lambda captures i and i changes right after.
                for (int i = 0; i < sitesArr.Length - 1; ++i)
                {
                    if (CompareSitesLocations(sitesArr[i], sitesArr[i + 1]) == 0)
                    {
                        IEnumerable<int> seqStarting = Enumerable.Range(i, sitesArr.Length - i);
                        Func<int, bool> eqFn = x => CompareSitesLocations(sitesArr[i], sitesArr[x]) == 0;
                        IEnumerable<int> indices = seqStarting.TakeWhile(eqFn);
                        var idxs = indices.ToList();
                        identicalLocs.Add(idxs);
                        i += idxs.Count - 1;
                    }
                }

                var combinedStrList = new List<string>();
                // Each run is listed as its OIDs in parentheses, and every OID after the first is
                // marked for removal, so only the lowest-weight site of a run is kept. Runs 5, 9,
                // 12 and 7, 2 give the text (5, 9, 12), (7, 2) and remove 9, 12 and 2.
                foreach (var idxs in identicalLocs)
                {
                    var strList = new List<string>();
                    for (int i = 0; i < idxs.Count; ++i)
                    {
                        strList.Add(sitesArr[idxs[i]].FeatureOID.ToString());
                        if (i > 0) 
                        {
                            identicalSites.Add(sitesArr[idxs[i]].FeatureOID);
                        }
                    }
                    combinedStrList.Add("(" + String.Join(", ", strList.ToArray()) + ")");
                }
                errorStr = String.Join(", ", combinedStrList.ToArray());

                // Both lists go into the tool messages as warnings, whether or not the run came
                // from the wizard.
                if (problemStores != "")
                {
                    MessageManager.AddMessage1Args(esriGPMessageType.esriGPMessageTypeWarning, 80075, problemStores, messages);
                }

                if (errorStr != "")
                {
                    MessageManager.AddMessage1Args(esriGPMessageType.esriGPMessageTypeWarning, 80081, errorStr, messages);
                }

                // From the wizard the same two messages are also shown together in a dialog. Their
                // format strings use %1, %2 or %s placeholders, which are turned into
                // String.Format slots first. Any dialog result other than 1 throws CancelException
                // before any polygon is inserted.
                if (InvokedFromWizard)
                {
                    string message = "";
                    if (problemStores != "")
                    {
                        string fmt = MessageManager.GetMessage(80075);
                        message += String.Format(fmt.Replace("%1", "{0}").Replace("%2", "{1}").Replace("%s", "{0}"),
                                           problemStores);
                        message += Environment.NewLine;
                    }
                    if (errorStr != "")
                    {
                        string fmt = MessageManager.GetMessage(80081);
                        if (!string.IsNullOrEmpty(message))
                        {
                            message += Environment.NewLine;
                        }
                        message += String.Format(fmt.Replace("%s", "{0}"), errorStr + Environment.NewLine);
                    }
                    if (!string.IsNullOrEmpty(message))
                    {
                        message += Environment.NewLine + RMW.GetStr("IDS_EPC_ASK_TO_CONTINUE", this);
                        if (MsgUtilities.ShowMessage(message, 1) != 1)
                        {
                            throw new CancelException();
                        }
                    }
                }

                // Sites marked as duplicates are left out of a new, shorter array; identicalSites
                // holds boxed OIDs, and ArrayList.Contains compares them by value.
                if (identicalSites.Count > 0)
                {
                    var sitesArr2 = new Site[sitesArr.Length - identicalSites.Count];
                    int index2 = 0;
                    for (int i = 0; i < sitesArr.Length; ++i)
                    {
                        if (!identicalSites.Contains(sitesArr[i].FeatureOID))
                            sitesArr2[index2++] = sitesArr[i];
                    }
                    sitesArr = sitesArr2;
                }


                // The builder sorts the array it is given in place by weight, so sitesArr and the
                // builder share one order, and the polygon from step n belongs to sitesArr[n];
                // this is why polyIndex indexes sitesArr.
                IEnumerator enumerator = new IsoProbabilityContoursBuilder(sitesArr, extent);
                enumerator.Reset();
                int polyIndex = 0;
                while (enumerator.MoveNext())
                {
                    ProgressorUtilities.TrackCancel(m_trackCancel);
                    IGeometry poly = (IGeometry)enumerator.Current;
                    IArea area = poly as IArea;
                    double areaSize = -1;
                    if (area != null)
                        areaSize = area.Area;

                    Site s = sitesArr[polyIndex];

                    string polyDesc = RMW.GetStr("IDS_EQUAL_PROBABILITY_CONTOURS_DESCR_TA_FOR_STORE", this) + ": " + s.SiteName;
                    // AREA_ID gets a running number that starts at 0 and follows the ascending
                    // weight order.
                    pFeatureBuffer.set_Value(polyIDFldIdx, polyIndex++);
                    pFeatureBuffer.set_Value(polyDescFldIdx, polyDesc);
                    // Use the name of GPMethod here as it is long, has some description but no the ID of Store (the name of Feature Layer)
                    string symbology = String.Format("{0} : {1} {2}", m_name, 
                                RMW.GetStr("IDS_EQUAL_PROBABILITY_CONTOURS_DESCR_TA_FOR_STORE", this), 
                                s.LongDescription);
                    pFeatureBuffer.set_Value(symbologyOfPtsFieldIdx, symbology);
                    // A copied store attribute is written only when the field map knows an output
                    // index for its name; -1 means the output has no such field.
                    foreach (object k in s.Name2Value.Keys)
                    {
                        int idx = m_fieldMap.OrigName2FixedIndex((string) k, false);
                        if (idx != -1)
                        {
                            IField field = pFeatureBuffer.Fields.get_Field(idx);
                            pFeatureBuffer.set_Value(idx, s.Name2Value[k]);
                        }
                    }
                    SRUtilities.ProjectGeom(poly, sr);
                    pFeatureBuffer.Shape = poly;
                    // Insert the feature using insert cursor.
                    pInsertCursor.InsertFeature(pFeatureBuffer);
                }

                // The display field and metadata values describe the output as a trade area layer
                // keyed on AREA_ID and AREA_DESC and link it back to the store layer and its ID
                // field.
                IGeoFeatureLayer gfLayer = (IGeoFeatureLayer)outFeatureLayer;
                gfLayer.DisplayField = "AREA_ID";
                if (Marshal.IsComObject(storesFC1)) Marshal.ReleaseComObject(storesFC1);
                if (Marshal.IsComObject(pInsertCursor)) Marshal.ReleaseComObject(pInsertCursor);

                m_metaValues.StoreIDField = m_storeIDFld;
                m_metaValues.RingDescField = "AREA_DESC";
                m_metaValues.IDField = "AREA_ID";
                m_metaValues.FeatureLayer = outFeatureLayer;
                m_metaValues.LongDescriptionFieldName = m_fieldMap.OrigName2FixedName("TA_DESC");
                
                m_metaValues.StoreLayerPath = DBUtilities.GetFeatureClassPath(m_inFeatureClass);
                MetadataValues mv = new MetadataValues(m_inFeatureClass);
                this.m_metaValues.StoreLayerName = mv.LayerName;
                m_renderer = CreateRenderer(outFeatureLayer as IGeoFeatureLayer);
                // The layer takes the name of the folder that holds m_layerPath, so for a\b\c.lyr
                // it is named b.
                outFeatureLayer.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));

                // A failed save is reported as BAGPException 80007.
                if (!DBUtilities.SaveLayerFile(outFeatureLayer, m_layerPath))
                    throw new BAGPException(80007);
            }
            finally
            {
                ProgressorUtilities.CompleteProgressor(m_trackCancel);
            }
        }

        #region helper classes and functions

        /// <summary>
        /// One store as the builder sees it: location, weight, ID text, long description, copied
        /// attributes and source OID. The builder projects Location to WGS84 through
        /// SRUtilities.ProjectGeom.
        /// </summary>
        private class Site {
            private IPoint m_pt;
            private double m_weight; // If Huff Model was used for weighting sites, this number is retailer attractiveness measure.
            private string m_siteName;
            private string m_longDesc;
            /// <summary>
            /// Attribute values keyed by store-layer field name; database nulls are kept as null
            /// entries.
            /// </summary>
            Hashtable m_name2value = new Hashtable();
            private int m_featureOID;

            public Site(IPoint pt, double weight, string siteName, string dd)
            {
                m_pt = pt;
                m_weight = weight;
                m_siteName = siteName;
                m_longDesc = dd;
            }

            public string LongDescription { get { return m_longDesc; } set { m_longDesc = value; } }

            public IPoint Location { get { return m_pt; } set { m_pt = value; } }

            public double Weight { get { return m_weight; } set { m_weight = value; } }

            public string SiteName { get { return m_siteName; } set { m_siteName = value; } }

            public Hashtable Name2Value { get { return m_name2value; } }

            public int FeatureOID { get { return m_featureOID; } set { m_featureOID = value; } }
        }

        /// <summary>
        /// Yields one polygon per site in ascending weight order. For the current site it
        /// intersects the regions it wins against every same-or-heavier site, taking an Apollonius
        /// circle for unequal weights and a two-point Thiessen polygon for equal weights. It then
        /// clips that region to the analysis extent and subtracts the running union of earlier
        /// results. Topological operations run in NAD 1983, and results are returned in WGS84.
        /// </summary>
        private class IsoProbabilityContoursBuilder : IEnumerator
        {
            /// <summary>
            /// Orders sites by ascending weight; equal weights compare as 0, and Array.Sort is not
            /// stable, so their order among themselves is not fixed.
            /// </summary>
            private class SitesComparer : IComparer
            {
                #region IComparer Members

                public int Compare(Object lhs, Object rhs)
                {
                    var nlhs = (Site)lhs;
                    var nrhs = (Site)rhs;
                    if (nlhs.Weight < nrhs.Weight)
                        return -1;
                    if (nlhs.Weight > nrhs.Weight)
                        return 1;
                    return 0;
                }
                #endregion
            }


            /// <summary>
            /// This is the same array object the caller passed, so the constructor's sort also
            /// reorders the caller's array.
            /// </summary>
            private Site[] m_sites; // input sites with weights sorted by weight
            /// <summary>
            /// Polygon every result is clipped to: the current analysis extent if one is set,
            /// otherwise the envelope passed to the constructor.
            /// </summary>
            private readonly IGeometry m_analysisExt;
            private readonly ISpatialReference m_nad;
            private readonly ISpatialReference m_wgs;
            private ArrayList m_domRegions = new ArrayList();
            /// <summary>
            /// Union of every polygon returned so far; it is subtracted from each new polygon.
            /// </summary>
            private IGeometry m_dominantsUnion;
            private IGeometry m_result;
            private readonly IWGS84CirclesBuilder m_appoloniousCirclesBuilder = new WGS84CirclesBuilderClass();
            private readonly IBA9ThiessenPolygonsBuilder m_thiessBuilder = new BA9ThiessenPolygonsBuilderClass();
            /// <summary>
            /// -1 before the first MoveNext, so the first call handles index 0.
            /// </summary>
            private int m_currIndex = -1;


            /// <summary>
            /// After the sort, the sites that follow any given site have the same or a greater
            /// weight, which MoveNext relies on.
            /// </summary>
            public IsoProbabilityContoursBuilder(Site[] sites, IEnvelope fcEnv)
            {
                m_sites = sites;
                var c = new SitesComparer();
                Array.Sort(m_sites, c);
                m_nad = SRUtilities.CreateNAD1983SR();
                m_wgs = SRUtilities.CreateWGS84SR();
                m_analysisExt = Utilities.GetCurrentAnalysisExtent();
                if (m_analysisExt == null)
                {
                    m_analysisExt = GeomUtilities.BuildPolygon(fcEnv);
                }
            }

            #region IEnumerator Members

            /// <summary>
            /// Restarts at the first site and drops the accumulated union, so a second enumeration
            /// computes the same polygons again.
            /// </summary>
            public void Reset()
            {
                m_currIndex = -1;
                m_dominantsUnion = null;
                m_result = null;
                m_domRegions.Clear();
            }

            /// <summary>
            /// Null before the first MoveNext and after the last site.
            /// </summary>
            public Object Current
            {
                get { return m_result; }
            }

            public bool MoveNext()
            {
                try
                {
                    m_currIndex++;
                    IGeometry intersection = null;

                    if (m_currIndex >= m_sites.Length)
                    {
                        m_result = null;
                        return false;
                    }

                    Site siteI = m_sites[m_currIndex];
                    SRUtilities.ProjectGeom(siteI.Location, m_wgs);

                    // Only later, same-or-heavier sites are compared, because the lighter ones
                    // have already claimed their area, which is removed below through
                    // m_dominantsUnion.
                    for (int j = m_currIndex + 1; j < m_sites.Length; ++j)
                    {
                        Site siteJ = m_sites[j];
                        SRUtilities.ProjectGeom(siteJ.Location, m_wgs);

                        double weightsDiffAbs = Math.Abs(siteI.Weight - siteJ.Weight);
                        IPolygon apolloniusCircle = null;
                        // Weights that differ by more than Double.Epsilon get a circle built from
                        // the points that divide the line between the two sites in the ratio of
                        // their weights. Equal weights would divide by zero in the outer division
                        // point, so the two-point Thiessen split within the analysis envelope is
                        // used instead.
                        if (weightsDiffAbs > Double.Epsilon)
                        {
                            IPoint pt;
                            double distBetweenPts;
                            CalculateCircleCenterAndRadius(siteI, siteJ, out pt, out distBetweenPts);
                            apolloniusCircle = m_appoloniousCirclesBuilder.BuildCircleWOCaching(pt, distBetweenPts);
                        }
                        else
                        {
                            var mpts = GeomUtilities.MakePointCollection(new IPoint[] {siteI.Location, siteJ.Location}, siteI.Location.SpatialReference);
                            var env = m_analysisExt.Envelope;
                            m_thiessBuilder.BuildPolygons(mpts, env.XMin, env.YMin, env.XMax, env.YMax);
                            // The first polygon from the builder is used as the region of siteI,
                            // the first point passed in.
                            apolloniusCircle = (IPolygon) m_thiessBuilder.GetPolygon(0);
                        }

                        if (intersection == null)
                        {
                            intersection = apolloniusCircle;
                        }
                        else
                        {
                            // Both shapes are projected to NAD 1983 and simplified before
                            // Intersect, and the result is simplified again, so the next pair
                            // starts from a simplified polygon.
                            intersection.Project(m_nad);
                            apolloniusCircle.Project(m_nad);
                            var owner = (ITopologicalOperator2)intersection;
                            owner.IsKnownSimple = false;
                            owner.Simplify();
                            owner = (ITopologicalOperator2) apolloniusCircle;
                            owner.IsKnownSimple = false;
                            owner.Simplify();
                            intersection = owner.Intersect(intersection, esriGeometryDimension.esriGeometry2Dimension);
                            owner = (ITopologicalOperator2)intersection;
                            owner.IsKnownSimple = false;
                            owner.Simplify();
                        }
                    }

                    // With no heavier site, as for the last site or a single site, the whole
                    // analysis extent is the starting region.
                    IGeometry intResult = intersection;
                    if (intResult == null)
                    {
                        intResult = m_analysisExt;
                    }
                    else
                    {
                        intResult.Project(m_nad);
                        m_analysisExt.Project(m_nad);
                        var owner = (ITopologicalOperator2)m_analysisExt;
                        owner.IsKnownSimple = false;
                        owner.Simplify();
                        owner = (ITopologicalOperator2) intResult;
                        owner.IsKnownSimple = false;
                        owner.Simplify();
                        intResult = owner.Intersect(m_analysisExt, esriGeometryDimension.esriGeometry2Dimension);
                    }

                    // Area already given to lighter sites is subtracted, so each result holds only
                    // what they left.
                    if (m_dominantsUnion != null)
                    {
                        m_dominantsUnion.Project(m_nad);
                        intResult.Project(m_nad);
                        var owner = (ITopologicalOperator2) m_dominantsUnion;
                        owner.IsKnownSimple = false;
                        owner.Simplify();
                        owner = (ITopologicalOperator2) intResult;
                        owner.IsKnownSimple = false;
                        owner.Simplify();
                        intResult = owner.Difference(m_dominantsUnion);
                    }

                    // The result is returned in WGS84 and also becomes part of the running union.
                    intResult.Project(m_wgs);
                    var owner2 = (ITopologicalOperator2) intResult;
                    owner2.IsKnownSimple = false;
                    owner2.Simplify();
                    m_result = intResult;

                    // If Union throws, the exception is ignored, the previous union is kept and
                    // enumeration continues.
                    if (m_dominantsUnion == null)
                    {
                        m_dominantsUnion = m_result;
                    }
                    else
                    {
                        m_dominantsUnion.Project(m_nad);
                        m_result.Project(m_nad);
                        var owner = (ITopologicalOperator2)m_dominantsUnion;
                        owner.IsKnownSimple = false;
                        owner.Simplify();
                        owner = (ITopologicalOperator2)m_result;
                        owner.IsKnownSimple = false;
                        owner.Simplify();
                        try
                        {
                            m_dominantsUnion = owner.Union(m_dominantsUnion);
                        }
                        catch { }
                        m_dominantsUnion.Project(m_wgs);
                    }
                }
                finally
                {
                    // Forces a garbage collection every 1000/site-count steps, and at least every
                    // step: 250 sites give every 4th index, 2000 sites every index. This runs in
                    // finally, so it also runs on the call that returns false.
                    int i = 1000/m_sites.Length;
                    i = i == 0 ? 1 : i;
                    if (m_currIndex%i == 0)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }
                return true;
            }

            #endregion

            /// <summary>
            /// x1,y1 divides the line from siteI to siteJ internally in the ratio of their weights
            /// and x2,y2 divides it externally; the circle has these two points as a diameter. On
            /// one axis, siteI at 0 with weight 1 and siteJ at 3 with weight 2 give x1 = 1 and x2 =
            /// -3, so a circle around siteI. The center is their degree midpoint, and the radius is
            /// half their geodesic distance in meters. Equal weights leave radius -1 and center
            /// null.
            /// </summary>
            public void CalculateCircleCenterAndRadius(Site siteI, Site siteJ, out IPoint center, out double radius)
            {
                double weightsDiffAbs = Math.Abs(siteI.Weight - siteJ.Weight);
                radius = -1;
                center = null;
                if (weightsDiffAbs > Double.Epsilon)
                {
                    SRUtilities.ProjectGeom(siteI.Location, m_wgs);
                    SRUtilities.ProjectGeom(siteJ.Location, m_wgs);
                    // engagement circle
                    double x1 = (siteJ.Weight*siteI.Location.X
                                 + siteI.Weight*siteJ.Location.X)
                                /(siteJ.Weight + siteI.Weight);
                    double y1 = (siteJ.Weight*siteI.Location.Y
                                 + siteI.Weight*siteJ.Location.Y)
                                /(siteJ.Weight + siteI.Weight);
                    IPoint pt1 = new PointClass();
                    pt1.SpatialReference = m_wgs;
                    pt1.X = x1;
                    pt1.Y = y1;
                    // disengagement circle
                    double x2 = (siteJ.Weight*siteI.Location.X
                                 - siteI.Weight*siteJ.Location.X)
                                /(siteJ.Weight - siteI.Weight);
                    double y2 = (siteJ.Weight*siteI.Location.Y
                                 - siteI.Weight*siteJ.Location.Y)
                                /(siteJ.Weight - siteI.Weight);
                    IPoint pt2 = new PointClass();
                    pt2.SpatialReference = m_wgs;
                    pt2.X = x2;
                    pt2.Y = y2;

                    radius = Utilities.ComputeGeoDistance(pt1, pt2,
                                                               m_wgs,
                                                               esriUnits.esriDecimalDegrees,
                                                               esriUnits.esriMeters)/2;

                    center = new PointClass();
                    center.SpatialReference = m_wgs;
                    center.X = (x2 + x1)/2;
                    center.Y = (y2 + y1)/2;
                }
            }
        }

        #endregion

        /// <summary>
        /// After the base cleanup, drops the references held between runs.
        /// </summary>
        protected override void CleanUpFunction()
        {
            base.CleanUpFunction();
            m_hmMeta = null;
            m_HMVariables = null;
            m_inFeatureClass = null;
        }

		/// <summary>
		/// Builds the output schema with TAFieldsGenerator, tied to the store table and its ID
		/// field name. m_inFeatureClass is set only by InitFunction; while it is null, no output
		/// spatial reference is given to the generator.
		/// </summary>
		protected override IFields GetOutputFields()
		{
            // Generate fields.
            TAFieldsGenerator flds = new TAFieldsGenerator(true, false);
            // Taken from the generator's setting.
            m_attachStoreAttributes = flds.AttachStoreAttributes;

            IGPValue v = m_paramsSupport.UnpackGPValue(GPEqualProbabilityContours.IN_STORE_LAYER);
            IDETable tbl = m_ipGPUtilities.DecodeDETable(v);
            string pointIDName= m_paramsSupport.GetGPValueAsText(GPEqualProbabilityContours.IN_STORE_ID_FIELD_NAME);
            flds.StoreDETable = tbl;
            flds.StoreIDFieldNameInStoreLayer = pointIDName;
            if (m_inFeatureClass != null)
            {
                int shapeFldIdx = m_inFeatureClass.FindField(m_inFeatureClass.ShapeFieldName);
                IField shapeFld = m_inFeatureClass.Fields.get_Field(shapeFldIdx);
                flds.OutSpatialReference = shapeFld.GeometryDef.SpatialReference;
            }
			return flds.GenerateFields();
		}

		protected IFeatureLayer CreateOutputFeatureLayer(IFeatureClass outFeatureClass)
		{
			IFeatureLayer outFeatureLayer = new FeatureLayerClass();
			outFeatureLayer.FeatureClass = outFeatureClass;
			return outFeatureLayer;
		}

        /// <summary>
        /// Symbols are created per AREA_ID value; a subclass can override this to use other
        /// symbology.
        /// </summary>
        protected virtual IFeatureRenderer CreateRenderer(IGeoFeatureLayer GFL)
        {
            RendererUtilities.CreateSymbolsThiessenPolygons(GFL, "AREA_ID", false);

            return GFL.Renderer;
        }

        /// <summary>
        /// Orders by X, then Y. Double.Epsilon is the smallest positive double, so coordinates
        /// count as equal practically only when they are exactly equal; (1, 2) against (1, 3)
        /// returns -1.
        /// </summary>
        private static int CompareSitesLocations(Site s1, Site s2)
        {
            if (Math.Abs(s1.Location.X - s2.Location.X) > Double.Epsilon)
                return Comparer<double>.Default.Compare(s1.Location.X, s2.Location.X);
            if (Math.Abs(s1.Location.Y - s2.Location.Y) > Double.Epsilon)
                return Comparer<double>.Default.Compare(s1.Location.Y, s2.Location.Y);
            return 0;
        }

        /// <summary>
        /// Ties on location fall back to ascending weight, which lets the duplicate pass in
        /// ExecuteFunction keep the lowest-weight site of each run.
        /// </summary>
        private static int CompareSites(Site s1, Site s2)
        {
            int val = CompareSitesLocations(s1, s2);
            if (val == 0)
                val = Comparer<double>.Default.Compare(s1.Weight, s2.Weight);
            return val;
        }
    }
}
