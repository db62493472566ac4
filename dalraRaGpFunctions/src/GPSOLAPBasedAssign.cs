/*
 * Assigns point customers to stores with a user-supplied VBScript that is scored against the SOLAP
 * split dimensions stored in the customer feature class's metadata. ParameterInfo declares the
 * tool's parameters. Validate reads the customer layer, builds coded-value domains for the store
 * dimension, hierarchy levels and link field, and resolves where the output goes. ExecuteFunction
 * runs the script once per customer for each eligible store member and ranks the positive scores.
 * It writes the winning store alias, or every positive one, into a string link field, either in
 * place or as copies in a new feature class. m_IN_FeatureClass is set only by Validate, so
 * Validate must run before ExecuteFunction and GetOutputFields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;

using dalraRa.Common;
using dalraRa.BACommon.Utilities.ProgressHelper;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Implements SOLAP Based Assign function
    /// </summary>
    [Guid("BA61AD0A-8BCC-49B9-B86A-1FF19BA70E77")]
    [ProgId("dalraRa.AssignCS.GPSOLAPBasedAssign")]
    public class GPSOLAPBasedAssign : BaseGPFunction
    {
        /// <summary>
        /// Parameter names shared by ParameterInfo, Validate and ExecuteFunction; a lookup by name
        /// only works if these match the names the parameters were created with.
        /// </summary>
        public const string IN_CREATE_NEW_FEATURE_CLASS = "CreateNewFeatureClass";
        public const string IN_VBS_SCRIPT_STRING = "VBSScriptString";     
        public const string IN_STORE_DIMENSION = "InStoreDimension";
        public const string IN_ASSIGN_TO_ONE_STORE = "InAssignToOneStore";
        public const string IN_SELECTED_HIERARCHY_LEVELS = "InSelectedHierarchyLevels";

        // security levels to all functions to set bad not-editable parameters
        enum SafetyLevel
        {
            /// <summary>
            /// Validate's verdict on the store dimension: Warning when the layer has no SOLAP split
            /// dimensions, Error when the chosen dimension fails its domain test or is empty, and
            /// Correct when the hierarchy-level checks may run.
            /// </summary>
            Warning = 0,
            Error,
            Correct
        }		             
        
        /// <summary>
        /// Customer feature class taken from the CustomerLayer parameter during Validate. It is
        /// never overwritten with null, so it keeps the last layer that decoded successfully.
        /// </summary>
        private IFeatureClass m_IN_FeatureClass;

        /// <summary>
        /// Identity values that the base class reads. m_metadataFile and m_helpContext point at the
        /// tool's help.
        /// </summary>
        public GPSOLAPBasedAssign() 
        {
            m_name = "AssignCustomersBySOLAP";
            m_displayName = "Assign Customers by SOLAP Data";
            m_category = "Customer Setup";
            m_description = "Assign customers to stores by SOLAP data";
            m_funcFactory = dalraRa.FunctionFactory.FunctionFactoryClass.Instance;
            m_metadataFile = "AssignCustomersBySOLAP_ba.xml";
            m_helpContext = 15020004;
        }

        /// <summary>
        /// Builds the full parameter list again on every get. ExecuteFunction and Validate later
        /// read these parameters by name.
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // Clearing first keeps repeated gets from adding each parameter twice.
                    m_paramsSupport.Clear();

                    // Customer layer
                    IGPParameterEdit paramCustomerLayer = m_paramsSupport.CreateInputFLParam("CustomerLayer", RMW.GetStr("IDS_CUSTOMERS", this));
                    m_paramsSupport.AddParameter(paramCustomerLayer);

                    // Dimension for store
                    IGPParameterEdit paramDimension = m_paramsSupport.CreateInputStringParam(IN_STORE_DIMENSION, RMW.GetStr("IDS_STORE_DIMENSION", this), string.Empty);
                    // The extra argument names CustomerLayer, which this parameter is tied to;
                    // Validate fills its domain from that layer's split dimensions.
                    m_paramsSupport.AddParameter(paramDimension, "CustomerLayer");

                    // Hierarchy levels to process
                    IGPParameterEdit paramHierarchyLevel = m_paramsSupport.CreateInputMultiValueParam(IN_SELECTED_HIERARCHY_LEVELS, RMW.GetStr("IDS_HIERARCHY_LEVELS_TO_PROCESS", this), new GPStringTypeClass());
                    m_paramsSupport.AddParameter(paramHierarchyLevel);

                    // Way to define Store ID Link: create new or use existing
                    IGPParameterEdit wayToDefineLinkField = m_paramsSupport.CreateInputBoolParam("WayToDefineLinkField", RMW.GetStr("IDS_CREATE_NEW_STORE_ID", this),
                                                                                                "CREATE_NEW", "USE_EXISTING", false);
                    // Validate compares against the keywords CREATE_NEW and USE_EXISTING to decide
                    // whether LinkField gets a list of existing fields or accepts a free-text
                    // name.
                    wayToDefineLinkField.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                    m_paramsSupport.AddParameter(wayToDefineLinkField);

                    // Link field: create name or select from existing
                    IGPParameterEdit linkField = m_paramsSupport.CreateInputStringParam("LinkField", RMW.GetStr("IDS_STORE_ID_LINK", this), string.Empty);
                    m_paramsSupport.AddParameter(linkField);

                    // Custom VBS script
                    IGPParameterEdit paramScript = m_paramsSupport.CreateInputStringParam(IN_VBS_SCRIPT_STRING, RMW.GetStr("IDS_CUSTOM_VBS_SCRIPT", this), string.Empty);
                    // ExecuteFunction registers this text as a VBScript sub named "Try" and casts
                    // each return value to double, so the script must return a number.
                    paramScript.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                    m_paramsSupport.AddParameter(paramScript);

                    // Assign to the main store
                    IGPParameterEdit paramAssignToOneStore = m_paramsSupport.CreateInputBoolParam(IN_ASSIGN_TO_ONE_STORE, RMW.GetStr("IDS_ASSIGN_CUSTOMERS_TO_THE_MAIN_STORE", this), true);
                    m_paramsSupport.AddParameter(paramAssignToOneStore);

                    // Create new feature class?
                    IGPParameterEdit newFCFlag = m_paramsSupport.CreateInputBoolParam(IN_CREATE_NEW_FEATURE_CLASS, RMW.GetStr("IDS_CREATE_NEW_FEATURE", this), false);
                    m_paramsSupport.AddParameter(newFCFlag);
                    
                    // Out Customer layer
                    IGPParameterEdit paramOutCustomerLayer = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_OUTPUT_FEATURE", this));
                    // Optional because Validate enables it only when IN_CREATE_NEW_FEATURE_CLASS
                    // is true; otherwise results go back into the customer layer.
                    paramOutCustomerLayer.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    // Listed with both CustomerLayer and IN_CREATE_NEW_FEATURE_CLASS, the two
                    // values Validate uses to enable this parameter and fill in its default path.
                    m_paramsSupport.AddParameter(paramOutCustomerLayer, new []{ "CustomerLayer", IN_CREATE_NEW_FEATURE_CLASS });
                }
                catch (Exception ex)
                {
                    // Errors are shown in a dialog, and whatever part of the list was built is
                    // still returned.
                    MsgUtilities.ShowErrorDlg(ex);
                }
                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Returns null for a null feature class, so callers must check for null before using the
        /// reader; otherwise the reader is bound to fc.
        /// </summary>
        private BABusinessObjectsLib.ISOLAPMetadataReader get_MetadataReader(IFeatureClass fc)
        {
            BABusinessObjectsLib.ISOLAPMetadataReader reader = new BABusinessObjectsLib.SOLAPMetadataReader();

            if (fc == null)
                reader = null;
            else
                reader.FeatureClass = fc;

            return reader;
        }

        /// <summary>
        /// Runs on every parameter change. The store dimension decides the hierarchy-level domain
        /// and checks; the link-field mode decides the LinkField domain; the create-new flag
        /// decides the output location, which ParseOutputDEFeatureClass stores in the base-class
        /// fields ExecuteFunction uses.
        /// </summary>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            try
            {
                // The base validation runs first so that the decoded parameter values below are
                // current.
                base.Validate(paramvalues, updateValues, envMgr);

                IFeatureLayer paramCustomerLayer = m_paramsSupport.DecodeFeatureLayer("CustomerLayer");
                IFeatureClass customerFC = paramCustomerLayer != null ? paramCustomerLayer.FeatureClass : null;
                // A missing or undecodable layer leaves customerFC null. The checks below then see
                // no metadata and fall into the Warning branch.
                if (customerFC != null)
                    m_IN_FeatureClass = customerFC;

                bool bad = false;
                // The same bad flag is passed to TestDomain below. Its value after this geometry
                // test is what that call receives.
                m_paramsSupport.TestGeometryType("CustomerLayer", new[] { esriGeometryType.esriGeometryPoint }, ref bad);

                SafetyLevel ok = SafetyLevel.Correct;

                List<string> dimensionCodes = new List<string>();
                if (IsMetadataContainsDimensions(customerFC, ref dimensionCodes))
                    ok = SafetyLevel.Correct;
                else
                {
                    ok = SafetyLevel.Warning;
                    // Error code 80048 is set when the reader is null, has no SOLAP metadata, or
                    // has no split dimensions.
                    m_paramsSupport.SetBadParameter("CustomerLayer", 80048);
                }

                IGPValue paramStoreDimension = m_paramsSupport.UnpackGPValue(IN_STORE_DIMENSION);
                switch (ok)
                {
                    case SafetyLevel.Correct:
                        // The domain offers exactly the split-dimension names read from metadata,
                        // each name used as both code and value.
                        IGPCodedValueDomain customerDimensionsDomain = new GPCodedValueDomain();
                        foreach (string nameDimension in dimensionCodes)
                            customerDimensionsDomain.AddStringCode(nameDimension, nameDimension);
                        ((IGPParameterEdit)m_paramsSupport.Name2Parameter(IN_STORE_DIMENSION)).Domain = (IGPDomain)customerDimensionsDomain;

                        m_paramsSupport.TestDomain(IN_STORE_DIMENSION, ref bad);
                        if (bad)
                            ok = SafetyLevel.Error;

                        // An empty choice counts as Error even when the domain test passes, so the
                        // level checks below are skipped until a dimension is picked.
                        if (paramStoreDimension.GetAsText() == string.Empty)
                            ok = SafetyLevel.Error;
                        break;
                    case SafetyLevel.Warning:
                        // Removing the domain stops a stale list from an earlier layer from
                        // rejecting the value while the layer has no dimensions.
                        m_paramsSupport.SetDomain(IN_STORE_DIMENSION, null);
                        break;
                }

                switch (ok)
                {
                    case SafetyLevel.Correct:
                        BABusinessObjectsLib.ISOLAPMetadataReader mReader = get_MetadataReader(customerFC);
                        int storeDimensionIndex = mReader.SplitDimensions.FindDimension(paramStoreDimension.GetAsText());
                        BABusinessObjectsLib.ISOLAPDimension storeDimension = mReader.SplitDimensions.get_Dimension(storeDimensionIndex);

                        // Only a dimension with hierarchy levels gets a level domain and a member
                        // check. Otherwise the level parameter is left as it was.
                        if (storeDimension.HierarchyLevelsCount != 0 && storeDimension != null)
                        {
                            List<int> depth = new List<int>();
                            // Builds the level domain and, in the same pass, the depths of the
                            // levels the user picked. Example: levels Region (depth 1) and Store
                            // (depth 2) with "Store" selected give depth = {2}.
                            ArrayList listValue = m_paramsSupport.GetMultiValuesList(IN_SELECTED_HIERARCHY_LEVELS);

                            IGPCodedValueDomain fieldDomainStoreHierarchyLevels = new GPCodedValueDomain();
                            for (int i = 0; i < storeDimension.HierarchyLevelsCount; i++)
                            {
                                BABusinessObjectsLib.SOLAPHierarchyLevel hierarchyLevel = storeDimension.HierarchyLevel[i];
                                fieldDomainStoreHierarchyLevels.AddStringCode(hierarchyLevel.LevelName, hierarchyLevel.LevelName);
                                if (listValue.Contains(hierarchyLevel.LevelName))
                                    depth.Add(hierarchyLevel.LevelDepth);
                            }
                            m_paramsSupport.SetDomain(IN_SELECTED_HIERARCHY_LEVELS, (IGPDomain)fieldDomainStoreHierarchyLevels);

                            // The member check below runs only when no earlier test and no
                            // duplicate level names have set bad.
                            m_paramsSupport.TestDuplicatesInMultiValueParam(IN_SELECTED_HIERARCHY_LEVELS, ref bad);

                            if (!bad)
                            {
                                // Error 80172 is raised when no member of the dimension lies at a
                                // selected depth. An empty selection leaves depth empty, so it
                                // triggers the error too.
                                bool goodMember = false;
                                for (int i = 0; i < storeDimension.MemberCount && !goodMember; i++)
                                    if (depth.Contains(storeDimension.Member[i].Depth))
                                        goodMember = true;
                                if (!goodMember)
                                    m_paramsSupport.SetBadParameter(IN_SELECTED_HIERARCHY_LEVELS, 80172);
                            }
                        }
                        break;
                    case SafetyLevel.Error:
                        // When the dimension is unusable, any earlier level error is cleared so
                        // that only the dimension problem is reported.
                        m_paramsSupport.SetGoodParameter(IN_SELECTED_HIERARCHY_LEVELS);
                        break;
                    case SafetyLevel.Warning:
                        m_paramsSupport.SetGoodParameter(IN_SELECTED_HIERARCHY_LEVELS);
                        break;
                }

                // LinkField is reset before its domain is rebuilt, so an error from the previous
                // mode does not stay on it.
                m_paramsSupport.SetGoodParameter("LinkField");

                string val = m_paramsSupport.GetStringValue("WayToDefineLinkField");

                // In USE_EXISTING mode the user may only pick a numeric or string field of the
                // customer table. ExecuteFunction writes store aliases into it.
                if (val == "USE_EXISTING")
                {
                    IGPValue paramValue = m_paramsSupport.UnpackGPValue("CustomerLayer");
                    IDETable table = m_ipGPUtilities.DecodeDETable(paramValue);
                    if (table != null)
                    {
                        esriFieldType[] fieldTypes = new[] { esriFieldType.esriFieldTypeSmallInteger,
                                                                       esriFieldType.esriFieldTypeInteger,
                                                                       esriFieldType.esriFieldTypeSingle,
                                                                       esriFieldType.esriFieldTypeDouble,
                                                                       esriFieldType.esriFieldTypeString 
                                                           };
                        string[] fieldNames = DBUtilities.GetFieldNames(table.Fields, fieldTypes);

                        IGPCodedValueDomain fieldDomain = new GPCodedValueDomain();
                        foreach (string fieldName in fieldNames)
                            fieldDomain.AddStringCode(fieldName, fieldName);
                        m_paramsSupport.SetDomain("LinkField", (IGPDomain)fieldDomain);
                    }
                }
                else if (val == "CREATE_NEW")
                {
                    // In CREATE_NEW mode the name is free text. ExecuteFunction adds a string
                    // field with that name if none exists.
                    m_paramsSupport.SetDomain("LinkField", null);
                }

                m_paramsSupport.TestStringParameter("LinkField", ref bad);

                bool createNewFC = m_paramsSupport.GetBoolValue(IN_CREATE_NEW_FEATURE_CLASS);
                // The output settings are refreshed until the output parameter has been validated
                // once, and always on a final check where updateValues is false.
                if (!m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated || !updateValues)
                {
                    IGPValue outFC = null;
                    // The output parameter is enabled only when a new feature class is requested.
                    m_paramsSupport.EnableParameter("OutputFeatureClass", createNewFC);
                    if (createNewFC)
                    {
                        if (updateValues && !m_paramsSupport.IsParameterBad("CustomerLayer"))
                        {
                            // A default output path is generated only during interactive updates
                            // and only while the customer layer is valid.
                            m_paramsSupport.GenerateDefaultOutputPath("CustomerLayer", "OutputFeatureClass", string.Empty);
                            m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
                        }
                        outFC = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
                    }
                    else if (paramCustomerLayer != null)
                    {
                        // When writing in place, the output value is built from the customer
                        // dataset's own path and the visible text is cleared. Parsing then
                        // resolves the workspace and layer path to the input data.
                        outFC = m_paramsSupport.Name2Parameter("OutputFeatureClass").DataType.CreateValue(DBUtilities.GetDatasetFilePath(customerFC as IDataset));
                        m_paramsSupport.SetValueAsText("OutputFeatureClass", "");
                        m_paramsSupport.SetGoodParameter("OutputFeatureClass");
                    }
                    // Fills m_wsType, m_workspacePath, m_FCName and m_layerPath. ExecuteFunction
                    // later uses m_layerPath to save the layer file.
                    GPFunctionUtilities.ParseOutputDEFeatureClass(outFC, m_paramsSupport.EnvManager, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
                }
            }
            catch (Exception vex)
            {
                // Errors are shown instead of thrown, and the messages gathered so far are still
                // returned.
                MsgUtilities.ShowErrorDlg(vex);
            }
            return m_paramsSupport.ParamMessages;
        }

        /// <summary>
        /// Executes the GP-function.
        /// </summary>
        /// <param name="messages">A collection of messages used by geoprocessing to exchange messages with the user interface.</param>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            // Runs five progress phases in a fixed order: add link field, initialize, score
            // customers, delete originals, finalize. The action enumerator advances once per
            // phase, so the MoveNext calls must stay in step with the AddSingleAction and
            // AddIteration calls.
            base.ExecuteFunction(messages);

            try
            {
                string linkField = m_paramsSupport.GetStringValue("LinkField");
                bool assignToOneStore = m_paramsSupport.GetBoolValue(IN_ASSIGN_TO_ONE_STORE);
                bool createNewFC = m_paramsSupport.GetBoolValue(IN_CREATE_NEW_FEATURE_CLASS);

                // Counted before any inserts. It sizes the progress iterations and sets how many
                // features the deletion phase removes.
                int inputFeatureCount = m_IN_FeatureClass.FeatureCount(new QueryFilterClass());
                // The output is a new feature class, or the customer layer itself when writing in
                // place. In the in-place case, custLinkIndex from the output is also valid on
                // customer rows.
                IFeatureLayer outputFL = CreateOutputFeatureLayer(createNewFC);
                IFeatureClass outputFC = outputFL.FeatureClass;

                ProgressHandler handler = new ProgressHandler(m_trackCancel);
                // The field-creation phase gets weight 0.1 only when the link field is missing,
                // because only then is there work to do.
                handler.AddSingleAction(RMW.GetStr("IDS_PB_MESSAGE_CREATING_OUTPUT_FIELD", this), outputFL.FeatureClass.Fields.FindField(linkField) < 0 ? 0.1 : 0);
                handler.AddSingleAction(RMW.GetStr("IDS_PB_MESSAGE_INITIALIZING", this), 0.05);
                handler.AddIteration(RMW.GetStr("IDS_PB_MESSAGE_PROCESSING", this), inputFeatureCount, 5);
                // Removal carries weight only in the mode that inserts copies into the input and
                // then deletes the originals, when neither assigning one store nor creating a new
                // feature class.
                handler.AddIteration(RMW.GetStr("IDS_PB_MESSAGE_REMOVING_OBSOLETE_FEATURES", this), inputFeatureCount, assignToOneStore || createNewFC ? 0 : 1);
                handler.AddSingleAction(RMW.GetStr("IDS_PB_MESSAGE_FINALIZING", this), 0.05);
                handler.FinishInitialize();
                IEnumerator<IAction> actions = handler.Actions.GetEnumerator();

                actions.MoveNext();   
                actions.Current.Start();   
                AddStringFieldInFeatureClass(outputFC, linkField);
                actions.Current.Finish();            

                actions.MoveNext();
                actions.Current.Start();   
                // A buffered insert cursor, with one feature buffer reused for every inserted
                // copy.
                IFeatureCursor outFeatureCursor = outputFC.Insert(true);
                IFeatureBuffer outFeatureBuffer = outputFC.CreateFeatureBuffer();
                // The field-index cache is cleared because a different output feature class can
                // have its indices at other positions.
                name2index.Clear();
                int custLinkIndex = outputFC.FindField(linkField);

                BDSLib.IBAScriptExecutor scriptExecutor = new BDSLib.BAVBSExecutorClass();
                string scriptBody = m_paramsSupport.GetStringValue(IN_VBS_SCRIPT_STRING);
                // The script body becomes the sub "Try", which is run once for each customer and
                // eligible store member pair.
                scriptExecutor.AddSub("Try", scriptBody);

                BABusinessObjectsLib.SOLAPMetadataReader mReader = new BABusinessObjectsLib.SOLAPMetadataReader();
                mReader.FeatureClass = m_IN_FeatureClass;
                string storeSplitName = m_paramsSupport.GetStringValue(IN_STORE_DIMENSION);            
                int storeSplitIndex = mReader.SplitDimensions.FindDimension(storeSplitName);
                BABusinessObjectsLib.ISOLAPDimension storeDim = mReader.SplitDimensions.get_Dimension(storeSplitIndex);

                BABusinessObjectsLib.ISOLAPDataProvider dProvider = new BABusinessObjectsLib.SOLAPDataProviderClass();
                // The data provider is initialized with the chosen store dimension and gives the
                // script the SOLAP values for whichever customer and store were set last.
                dProvider.Init(mReader, storeSplitName);
                scriptExecutor.DataProvider = (BDSLib.IBADataProvider)dProvider;

                // Init comes after the sub and the data provider are in place.
                scriptExecutor.Init();

                ArrayList hierarchyLevelList = m_paramsSupport.GetMultiValuesList(IN_SELECTED_HIERARCHY_LEVELS);
                // Depths of the selected hierarchy levels. An empty list lets every store member
                // be scored (see the check in the loop).
                List<int> depthList = new List<int>();
                for (int i = 0; i < storeDim.HierarchyLevelsCount; i++)
                {
                    BABusinessObjectsLib.SOLAPHierarchyLevel hierarchyLevel = storeDim.HierarchyLevel[i];
                    if (hierarchyLevelList.Contains(hierarchyLevel.LevelName))
                        depthList.Add(hierarchyLevel.LevelDepth);
                }

                List<KeyValuePair<int, double>> scriptResultsPerCust = new List<KeyValuePair<int, double>>();
                // Customer OID mapped to its top store alias. It is filled only in the in-place
                // multi-store mode and applied in the final phase.
                Dictionary<int, string> notLinkedCustomers = new Dictionary<int, string>();

                // A read-only search cursor is used whenever rows are inserted. An update cursor
                // is used only for in-place single-store assignment, where each customer row is
                // rewritten.
                var cursor = createNewFC || !assignToOneStore ? m_IN_FeatureClass.Search(new QueryFilterClass(), false) : m_IN_FeatureClass.Update(new QueryFilterClass(), false);

                // using hashset while one custromer can linked to several stores
                HashSet<string> storesIDs = new HashSet<string>(StringComparer.Ordinal);
                // Returns the member's alias and records it in storesIDs. That set later drives
                // symbol creation, one class per assigned store.
                Func<int, string> getAliasFromIndex = delegate(int index)
                {
                    var value = storeDim.Member[index].Alias;
                    if (!storesIDs.Contains(value))
                        storesIDs.Add(value);
                    return value;
                };
                
                IFeature custFeat = null;
                // Reads custFeat when called, not when defined, so it always copies the customer
                // the loop is on. It copies attributes, the link alias and a copy of the shape
                // into the shared buffer, then inserts it.
                Action<string> insertNewFeature = delegate (string mainStore)
                {
                    this.TransferAttributes(custFeat, outFeatureBuffer);                    
                    outFeatureBuffer.set_Value(custLinkIndex, mainStore);
                    outFeatureBuffer.Shape = custFeat.ShapeCopy;
                    outFeatureCursor.InsertFeature(outFeatureBuffer);
                };

                actions.Current.Finish();            
                actions.MoveNext();
                actions.Current.Start();   

                while ((custFeat = cursor.NextFeature()) != null)
                {
                    scriptResultsPerCust.Clear();

                    //  constantly recalculate possible targets
                    dProvider.SetFeature(custFeat);
                    
                    for (int sMemberIndex = 0; sMemberIndex < storeDim.MemberCount; sMemberIndex++)
                    {
                        int dimLevel = storeDim.Member[sMemberIndex].Depth; // get dimension level for current store
                                            
                        // A member is scored only if its depth is among the selected levels, or
                        // when no levels are selected.
                        if (depthList.Count == 0 || depthList.Contains(dimLevel))
                        {
                            string storeMember = storeDim.Member[sMemberIndex].MemberName;
                            dProvider.SetStoreID(storeMember);
                            object ret = scriptExecutor.ExecuteSub("Try");
                            // An unboxing cast: the script must return a value boxed as a double.
                            // Any other type throws, and the run ends as error 80012.
                            double retVal = (double)ret;

                            // Only positive scores make a store a candidate; zero or negative
                            // results are dropped.
                            if (retVal > 0)
                                scriptResultsPerCust.Add(new KeyValuePair<int, double>(sMemberIndex, retVal));
                        }
                    }
                    // Sorts by descending score. List.Sort is not stable, so the order of tied
                    // stores is not guaranteed.
                    scriptResultsPerCust.Sort(new ValuesComparer());

                    // Picks the top store, or member 0 when no store scored above zero. Example:
                    // candidates (3, 0.4) and (7, 0.9) sort to [(7, 0.9), (3, 0.4)], so index = 7.
                    int index = scriptResultsPerCust.Count > 0 ? scriptResultsPerCust[0].Key : 0;
                    if (assignToOneStore)
                    {
                        string storeAlias = getAliasFromIndex.Invoke(index);
                        if (createNewFC)
                            insertNewFeature.Invoke(storeAlias);
                        else
                        {
                            // In place: the alias is written into the customer row through the
                            // update cursor.
                            custFeat.set_Value(custLinkIndex, storeAlias);
                            cursor.UpdateFeature(custFeat);
                        }
                    }
                    else
                    {
                        if (!createNewFC)
                            notLinkedCustomers.Add(custFeat.OID, storeDim.Member[index].Alias);

                        // With no candidates, one copy is still inserted using the fallback
                        // member, so every customer yields at least one feature.
                        if (scriptResultsPerCust.Count == 0)
                            scriptResultsPerCust.Add(new KeyValuePair<int, double>(index, 0));
                        // One copy per positive store, best first. Example: three positive stores
                        // give three features, each with one alias.
                        foreach (var kvp in scriptResultsPerCust)
                            insertNewFeature.Invoke(getAliasFromIndex.Invoke(kvp.Key));
                    }
                    ((actions.Current) as IIteration).DoStep();
                }

                actions.MoveNext();
                actions.Current.Start();
                // Deletes exactly inputFeatureCount features in update-cursor order, using the
                // count taken before any copies were inserted.
                if (!assignToOneStore && !createNewFC)
                {
                    int indt = inputFeatureCount;
                    cursor = m_IN_FeatureClass.Update(new QueryFilterClass(), false);

                    while (--indt >= 0)
                    {
                        cursor.NextFeature().Delete();
                        ((actions.Current) as IIteration).DoStep();
                    }               
                }
                actions.Current.Finish();            

                actions.MoveNext();
                actions.Current.Start();   
                if (createNewFC)
                {
                    // The insert cursor and buffer are released only when a new feature class was
                    // written.
                    if (Marshal.IsComObject(outFeatureCursor)) Marshal.ReleaseComObject(outFeatureCursor);
                    if (Marshal.IsComObject(outFeatureBuffer)) Marshal.ReleaseComObject(outFeatureBuffer);
                }

                if (!createNewFC && !assignToOneStore)
                {
                    if (Marshal.IsComObject(cursor)) Marshal.ReleaseComObject(cursor);

                    // A fresh update cursor walks the remaining features and sets the link field
                    // on those whose OID was recorded during scoring.
                    cursor = m_IN_FeatureClass.Update(new QueryFilterClass(), false);

                    while ((custFeat = cursor.NextFeature()) != null)
                    {
                        if (notLinkedCustomers.ContainsKey(custFeat.OID))
                        {
                            custFeat.set_Value(custLinkIndex, notLinkedCustomers[custFeat.OID]);
                            cursor.UpdateFeature(custFeat);
                        }
                    }
                }
                if (Marshal.IsComObject(cursor)) Marshal.ReleaseComObject(cursor);

                // Builds symbols on the link field from the set of store aliases assigned in this
                // run.
                GPFunctionUtilities.CreateSymbols(outputFL as IGeoFeatureLayer, linkField, storesIDs);
                
                string layerPath = m_layerPath != string.Empty ? m_layerPath : DBUtilities.GetDatasetFilePath(outputFL.FeatureClass as IDataset);
                // The layer is named after the folder that holds the path. Example: a path ending
                // in "Stores\out.lyr" gives the name "Stores".
                outputFL.Name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(layerPath));

                // This exception is thrown inside the try block, so the catch below wraps it as
                // 80012, with 80007 as the inner exception.
                if (!DBUtilities.SaveLayerFile(outputFL, m_layerPath))
                    throw new BAGPException(80007);
                GPFunctionUtilities.CreateAttributeIndex(outputFL.FeatureClass as ITable, linkField);

                BaseClass.SaveToMetadata(outputFL, linkField);
          
                // The output renderer is kept in m_renderer.
                m_renderer = ((IGeoFeatureLayer)outputFL).Renderer; 
                // The desktop document is refreshed only when desktop utilities are available.
                if (Utilities.DesktopUtilities != null)
                    Utilities.DesktopUtilities.RefreshDocument(Utilities.GetMxDocumentObject());

                actions.Current.Finish();            
            }
            catch (Exception ex)
            {
                // Any failure in the run, including a 80011 from adding the field, is rethrown as
                // 80012 with the original as its inner exception.
                throw new BAGPException(80012, ex);
            }
        }
        /// <summary>
        /// Appends every split-dimension name to dimensionCodes without clearing the list first.
        /// Returns false when fc is null, has no SOLAP metadata, or has no split dimensions.
        /// </summary>
        private bool IsMetadataContainsDimensions(IFeatureClass fc, ref List<string> dimensionCodes)
        {
            bool status = false;
            // get splits dimensions
            BABusinessObjectsLib.ISOLAPMetadataReader mReader = get_MetadataReader(fc);

            if (mReader != null && mReader.HasSOLAPMetadata && mReader.SplitDimensions.DimensionCount != 0)
            {
                for (int i = 0; i < mReader.SplitDimensions.DimensionCount; i++)
                    dimensionCodes.Add(mReader.SplitDimensions.get_Dimension(i).DimensionName);
                status = true;
            }
            return status;
        }

        /// <summary>
        /// Returns two parallel arrays for the given split dimension, where the alias at index i
        /// belongs to the name at index i. custFL must hold a feature class.
        /// </summary>
        public void GetFields(IFeatureLayer custFL, string splitDim, out string[] logicalFieldNames, out string[] logicalFieldAliases)
        {
            BABusinessObjectsLib.ISOLAPMetadataReader mReader = new BABusinessObjectsLib.SOLAPMetadataReader();
            mReader.FeatureClass = custFL.FeatureClass;

            List<string> names = new List<string>();
            List<string> aliases = new List<string>();

            BABusinessObjectsLib.ISOLAPLogicalFields logicalFields = mReader.GetLogicalFields(splitDim);
            for (int i = 0; i < logicalFields.LogicalFieldCount; i++)
            {
                BABusinessObjectsLib.ISOLAPLogicalField logField = logicalFields.get_LogicalField(i);
                names.Add(logField.LogicalFieldName);
                aliases.Add(logField.Alias);
            }
            logicalFieldNames = names.ToArray();
            logicalFieldAliases = aliases.ToArray();
        }

        /// <summary>
        /// Returns an empty field set when Validate has not captured a customer class. Otherwise it
        /// returns a point "Shape" field in the input's spatial reference, then a clone of each
        /// input field that is neither geometry nor OID.
        /// </summary>
        protected override IFields GetOutputFields()
        {
            IFieldsEdit fields = (IFieldsEdit)new FieldsClass();

            if (m_IN_FeatureClass == null)
                return fields;

            IGeoDataset dataset = (IGeoDataset)m_IN_FeatureClass;
            ISpatialReference sp = dataset.SpatialReference;

            IFieldEdit field = (IFieldEdit)new FieldClass();

            IGeometryDefEdit geometryDef = (IGeometryDefEdit)new GeometryDefClass();
            geometryDef.GeometryType_2 = esriGeometryType.esriGeometryPoint;
            geometryDef.GridCount_2 = 1;
            geometryDef.set_GridSize(0, 10);   // it doesn't matter - don't diagram
            geometryDef.AvgNumPoints_2 = 2;
            geometryDef.HasM_2 = false;
            geometryDef.HasZ_2 = false;
            geometryDef.SpatialReference_2 = sp;

            field = (IFieldEdit)new FieldClass();
            field.Name_2 = "Shape";
            field.AliasName_2 = "geometry";
            field.Type_2 = esriFieldType.esriFieldTypeGeometry;
            field.GeometryDef_2 = geometryDef;
            fields.AddField(field);

            IFields inFields = m_IN_FeatureClass.Fields;

            // The input's own geometry and OID fields are skipped because the output defines its
            // own Shape field.
            for (int i = 0; i < inFields.FieldCount; i++)
                if (inFields.get_Field(i).Type != esriFieldType.esriFieldTypeGeometry && inFields.get_Field(i).Type != esriFieldType.esriFieldTypeOID)
                {
                    IClone cloneField = inFields.get_Field(i) as IClone;
                    IField clField = cloneField.Clone() as IField;
                    fields.AddField(clField);
                }
            return fields as IFields;
        }

        /// <summary>
        /// Output field indices are cached by name for one run and reused across every
        /// transferred feature.
        /// </summary>
        Dictionary<string, int> name2index = new Dictionary<string, int>();
        /// <summary>
        /// Copies each editable, non-geometry, non-OID value into the field with the same name in
        /// the output buffer. Each name is looked up once. A missing field is cached as -1 and
        /// skipped, and a value that fails to set is ignored, leaving that buffer field unchanged.
        /// </summary>
        protected void TransferAttributes(IFeature inFeature, IFeatureBuffer outFeatureBuffer)
        {
            IFields inFields = inFeature.Fields;
           
            for (int idx = 0; idx < inFields.FieldCount; idx++)
            {
                IField fld = inFields.get_Field(idx);

                if (fld.Type != esriFieldType.esriFieldTypeGeometry && fld.Type != esriFieldType.esriFieldTypeOID && fld.Editable)
                {
                    string nameFld = fld.Name;
                    if(!name2index.ContainsKey(nameFld))
                        name2index[nameFld] = outFeatureBuffer.Fields.FindField(nameFld);

                   int index = name2index[nameFld];
                    if (index != -1)
                    {
                        try
                        {
                            outFeatureBuffer.set_Value(index, inFeature.get_Value(idx));
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Wraps a new feature class in a fresh layer, or returns the customer layer. When the
        /// decoded layer has no feature class, a new layer is wrapped around m_IN_FeatureClass
        /// instead.
        /// </summary>
        private IFeatureLayer CreateOutputFeatureLayer(bool createNewFC)
        {
            IFeatureLayer sourceFL;
            if (createNewFC)
            {
                sourceFL = new FeatureLayerClass();
                sourceFL.FeatureClass = CreateOutputFeatureClass();   
            }
            else
            {
                IFeatureLayer paramCustomerLayer = m_paramsSupport.DecodeFeatureLayer("CustomerLayer");
                if (paramCustomerLayer.FeatureClass == null)
                {
                    sourceFL = new FeatureLayerClass();
                    sourceFL.FeatureClass = m_IN_FeatureClass;
                }
                else
                {
                    sourceFL = paramCustomerLayer;
                }
            }
            return sourceFL;
        }             

        /// <summary>
        /// Adds a non-nullable string field with an empty default, only when no field of that name
        /// exists. A failure is rethrown as user error 80011.
        /// </summary>
        private static void AddStringFieldInFeatureClass(IFeatureClass featureClass, string fieldName)
        {
            if (featureClass.Fields.FindField(fieldName) < 0)
            {
                try
                {
                    IFieldEdit field = new FieldClass();
                    field.Name_2 = fieldName;
                    field.Type_2 = esriFieldType.esriFieldTypeString;
                    field.IsNullable_2 = false;
                    field.DefaultValue_2 = string.Empty;

                    featureClass.AddField(field);
                }
                catch (Exception ex)
                {
                    throw new BAGPUserInfoException(80011, ex);
                }
            }
        }

        /// <summary>
        /// Compares y to x to reverse the default order, so the highest score sorts first. Example:
        /// 0.9 comes before 0.4.
        /// </summary>
        private class ValuesComparer : IComparer<KeyValuePair<int, double>>
        {
            public int Compare(KeyValuePair<int, double> x, KeyValuePair<int, double> y)
            {
                return Comparer<double>.Default.Compare(y.Value, x.Value);
            }
        }
    }
}
