/*
 * Publishes a statistical data collection to the signed-in portal as a geoprocessing tool, built
 * either on an existing feature service URL or on a local feature layer that is first published as
 * a hosted feature service. ParameterInfo declares the inputs. UpdateParameters fills the
 * field-settings grid's pick lists and blank cells from the input's numeric fields and, for BDS
 * layers, from its summarizations. ExecuteFunction reads the grid back, optionally publishes the
 * layer through a supporting toolbox tool, writes the collection's metadata XML, uploads it as a
 * portal item, moves and shares it, and returns both item IDs. Each portal item it creates pushes
 * a delete onto an undo stack, which is replayed if a later step throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BDSLib;
using dalraRa.Common;
using dalraRa.Common.GEClient;
using dalraRa.Common.Portal;
using dalraRa.Common.Portal.CommonAuxiliaryClasses;
using dalraRa.Common.Portal.YourOwnServices;
using dalraRa.FunctionFactory;
using dalraRa.ReportingCoreBase;
using dalraRa.ReportTemplates;
using dalraRa.Shared;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geoprocessor;

namespace dalraRa.GpFunctions
{
    using FeatureServiceLayerField = dalraRa.Common.Portal.YourOwnServices.FeatureService.FeatureServiceLayerInfo.FeatureServiceLayerField;

    /// <summary>
    /// The GUID and ProgId identify this class to COM, which is how ArcGIS creates the function, so
    /// they must stay unique among registered classes.
    /// </summary>
    [Guid("27CD66C7-7A68-4816-B020-3021B6A4CC18")]
    [ProgId("dalraRa.TradeArea.GPPublishDataCollection")]
    [ComVisible(true)]
    public class GPPublishDataCollection : BaseGPFunction, IGPFunction2
    {
        /// <summary>
        /// Keys under which ParameterInfo creates each parameter and under which the other methods
        /// fetch it through Name2Parameter and the Get*Value helpers. IN_FEATURE_SERVICE_URL also
        /// serves as the resource key for its own label.
        /// </summary>
        private const string IN_USE_LOCAL_DATASET = "IN_USE_LOCAL_DATASET";
        private const string IN_FEATURE_SERVICE_URL = "IN_FEATURE_SERVICE_URL";
        private const string IN_FEATURE_CLASS = "IN_FEATURE_CLASS";
        private const string IN_FIELDS_INFOS = "IN_FIELDS_INFOS";
        private const string IN_SERVER_CONNECTION = "IN_SERVER_CONNECTION";
        private const string IN_SHARE_WITH_ORGANIZATION = "IN_SHARE_WITH_ORGANIZATION";
        private const string IN_SHARE_GROUPS_IDS = "IN_SHARE_GROUPS_IDS";
        private const string IN_SDC_NAME = "IN_SDC_NAME";
        private const string OUT_DATACOLLECTION_ITEM_ID = "OUT_DATACOLLECTION_ITEM_ID";
        private const string OUT_FEATURESERVICE_ITEM_ID = "OUT_FEATURESERVICE_ITEM_ID";

        /// <summary>
        /// Column indices into the IN_FIELDS_INFOS value table. They must match the order in which
        /// ParameterInfo adds its seven string columns and CreateFieldInfoDomain adds its seven
        /// sub-domains.
        /// </summary>
        private const int NAME_COLUMN = 0;
        private const int ALIAS_COLUMN = 1;
        private const int SUMMARYTYPE_COLUMN = 2;
        private const int BASETYPE_COLUMN = 3;
        private const int WEIGHTFIELD_COLUMN = 4;
        private const int TYPE_COLUMN = 5;
        private const int UNITS_COLUMN = 6;

        /// <summary>
        /// Case-insensitive map from variable name to its default settings, rebuilt whenever the
        /// feature class or URL input changes. While it is null, UpdateParameters leaves grid rows
        /// untouched.
        /// </summary>
        private Dictionary<string, DataCollectionVariableInfo> m_nameToDefaultVariableInfo;

		/// <summary>
		/// Static, so the groups pick list is shared by every instance of the tool. The timestamp
		/// marks when the cache was last cleared, and CreateGroupsDomain clears it again once five
		/// seconds have passed.
		/// </summary>
		private static DateTime s_cacheTime = DateTime.Now;
		private static IGPDomain s_cachedGroupsDomain = null;

        #region [ Public Constructors ]

        /// <summary>
        /// Initializes a new instance of the <see cref="GPPublishDataCollection"/> class.
        /// </summary>
        public GPPublishDataCollection()
        {
            // m_name is the internal tool name. The display name and the description read the same
            // resource key, so both show the same text.
            m_name = "PublishDataCollection";
            m_displayName = RMW.GetStr("IDS_GPPUBLISHDATACOLLECTION_DESCRIPTION", this);
            m_category = "Trade Areas";
            m_description = RMW.GetStr("IDS_GPPUBLISHDATACOLLECTION_DESCRIPTION", this);
            m_funcFactory = FunctionFactoryClass.Instance;
        }

        #endregion
        #region [ Public Methods ]

        #region [ IGPFunction members ]

        /// <summary>
        /// Gets the parameter info.
        /// </summary>
        /// <value>The parameter info.</value>
        public override IArray ParameterInfo
        {
            // Rebuilds the whole parameter list on every read: Clear drops the earlier list, and
            // parameters are then added in display order. Any exception is shown in an error
            // dialog, and the partly built list is still returned.
            get
            {
                try
                {
                    m_paramsSupport.Clear();
                    IGPParameterEdit parm = m_paramsSupport.CreateInputFLParam(IN_FEATURE_CLASS, RMW.GetStr("IDS_IN_FEATURE_CLASS", this));
                    parm.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(parm);
                    parm = m_paramsSupport.CreateInputStringParam(IN_FEATURE_SERVICE_URL, RMW.GetStr(IN_FEATURE_SERVICE_URL, this), "");
                    parm.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(parm);

                    // The field-settings grid is a value-table type with seven string columns,
                    // plus an empty table of the same layout used as its default value.
                    // NAME_COLUMN through UNITS_COLUMN index into this column order.
                    IGPValueTableType fieldInfoType = new GPValueTableTypeClass();
                    IGPValueTable fieldInfoDefault = new GPValueTableClass();
                    {
                        IGPDataType tempType = new GPStringTypeClass();
                        fieldInfoType.AddDataType(tempType, RMW.GetStr("IDS_VARIABLE_NAME", this), 100, null);
                        fieldInfoDefault.AddDataType(tempType);
                    }
                    {
                        IGPDataType tempType = new GPStringTypeClass();
                        fieldInfoType.AddDataType(tempType, RMW.GetStr("IDS_VARIABLE_ALIAS", this), 100, null);
                        fieldInfoDefault.AddDataType(tempType);
                    }
                    {
                        IGPDataType tempType = new GPStringTypeClass();
                        fieldInfoType.AddDataType(tempType, RMW.GetStr("IDS_SUMMATY_TYPE", this), 100, null);
                        fieldInfoDefault.AddDataType(tempType);
                    }
                    {
                        IGPDataType tempType = new GPStringTypeClass();
                        fieldInfoType.AddDataType(tempType, RMW.GetStr("IDS_APPORTIONMENT_METHOD", this), 100, null);
                        fieldInfoDefault.AddDataType(tempType);
                    }
                    {
                        IGPDataType tempType = new GPStringTypeClass();
                        fieldInfoType.AddDataType(tempType, RMW.GetStr("IDS_WEIGHT_VARIABLE", this), 100, null);
                        fieldInfoDefault.AddDataType(tempType);
                    }
                    {
                        IGPDataType tempType = new GPStringTypeClass();
                        fieldInfoType.AddDataType(tempType, RMW.GetStr("IDS_TYPE", this), 100, null);
                        fieldInfoDefault.AddDataType(tempType);
                    }
                    {
                        IGPDataType tempType = new GPStringTypeClass();
                        fieldInfoType.AddDataType(tempType, RMW.GetStr("IDS_UNITS", this), 100, null);
                        fieldInfoDefault.AddDataType(tempType);
                    }

                    parm = m_paramsSupport.CreateInputParam(IN_FIELDS_INFOS, RMW.GetStr("IDS_IN_FIELDS_INFOS", this), (IGPDataType)fieldInfoType, null, "");
                    parm.Value = (IGPValue)fieldInfoDefault;
                    // The grid is added with the feature class and URL parameters as its
                    // dependencies. Its pick lists are attached later by UpdateParameters, once
                    // one of those inputs has a value.
                    m_paramsSupport.AddParameter(parm, new string[] { IN_FEATURE_CLASS, IN_FEATURE_SERVICE_URL });

                    // Sharing with the organization defaults to true.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_SHARE_WITH_ORGANIZATION, RMW.GetStr("IDS_IN_SHARE_WITH_ORGANIZATION", this), true));
                    parm = m_paramsSupport.CreateInputMultiValueParam(IN_SHARE_GROUPS_IDS, RMW.GetStr("IDS_IN_SHARE_GROUPS_IDS", this), new GPStringTypeClass());
                    // Creating the multi-select list control UID may fail. The exception is
                    // ignored, and the parameter keeps its default control.
                    try
                    {
                        parm.ControlCLSID = m_paramsSupport.CreateUID("esriGeoprocessingUI.MdListCtrl");
                    }
                    catch{}
                    parm.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    // Null when no one is signed in, so the group list then has no pick list.
                    parm.Domain = CreateGroupsDomain();
                    m_paramsSupport.AddParameter(parm);

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_SDC_NAME, RMW.GetStr("IDS_IN_SDC_NAME", this), ""));

                    // The server connection is optional. ExecuteFunction falls back to "My Hosted
                    // Services" when it is empty.
                    IGPDataType paramType = new DEServerConnectionTypeClass() as IGPDataType;
                    parm = m_paramsSupport.CreateInputParam(IN_SERVER_CONNECTION, RMW.GetStr("IDS_IN_SERVER_CONNECTION", this), paramType, "");
                    parm.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(parm);

                    // Both outputs are derived: they start empty and are filled at the end of
                    // ExecuteFunction with the feature service and data collection item IDs.
                    parm = m_paramsSupport.CreateOutputParam(OUT_FEATURESERVICE_ITEM_ID, "Feature Service Item ID", new GPStringTypeClass(), string.Empty);
                    parm.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                    m_paramsSupport.AddParameter(parm);
                    parm = m_paramsSupport.CreateOutputParam(OUT_DATACOLLECTION_ITEM_ID, "Data Collection Item ID", new GPStringTypeClass(), string.Empty);
                    parm.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                    m_paramsSupport.AddParameter(parm);
                }
                catch (Exception exc)
                {
                    MsgUtilities.ShowErrorDlg(exc);
                }
                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Builds a coded-value domain of the signed-in user's portal groups, with ID as the code
        /// and title as the label, by blocking on the portal's self call. Returns null without
        /// touching the cache when nobody is signed in. The cache is cleared once five seconds have
        /// passed since the last clear: calls at 1 s and 3 s share one query, while a call at 6 s
        /// clears the cache and queries again.
        /// </summary>
        private IGPDomain CreateGroupsDomain()
        {
            if (!AGOUtilities.SignedIn)
                return null;

			if (DateTime.Now - s_cacheTime >= TimeSpan.FromSeconds(5))
			{
				s_cachedGroupsDomain = null;
				s_cacheTime = DateTime.Now;
			}

			if (s_cachedGroupsDomain == null)
			{
				var gpDomain = new GPCodedValueDomainClass();
				var selfRes = ManagingYourOrganization.Community.SelfAsync().Result;
				foreach (var pug in selfRes.groups)
				{
					gpDomain.AddStringCode(pug.id, pug.title);
				}
				s_cachedGroupsDomain = gpDomain;
			}
			return s_cachedGroupsDomain;
        }

        /// <summary>
        /// Builds the grid's composite domain with one sub-domain per column, added in column
        /// order: variable names, nothing for the alias, summary types, base types, weight
        /// variables, data types and units. The weight list starts with NONE, POP WEIGHT and GEOM
        /// AREA and then offers every current variable, so any numeric variable can weight another.
        /// </summary>
        private IGPDomain CreateFieldInfoDomain()
        {
            IGPCompositeDomain gpDomain = new GPCompositeDomainClass();
            IGPCodedValueDomain codeDomain = new GPCodedValueDomainClass();
            {
                var fieldTypeDomain = new GPCodedValueDomainClass();
                fieldTypeDomain.AddStringCode("NONE", "NONE");
                fieldTypeDomain.AddStringCode("POP WEIGHT", "POP WEIGHT");
                fieldTypeDomain.AddStringCode("GEOM AREA", "GEOM AREA");

                // Uses the same variable list that UpdateParameters turns into defaults. For BDS
                // layers this list includes summarizations, so their names appear in both the name
                // list and the weight list.
                var infos = GetDataCollectionVariableInfos();
                foreach (var info in infos)
                {
                    codeDomain.AddStringCode(info.VariableName, info.Alias);
                    fieldTypeDomain.AddStringCode(info.VariableName, info.Alias);
                }

                gpDomain.AddDomain((IGPDomain)codeDomain);
                // Null leaves the alias column without a pick list, so any text may be typed.
                gpDomain.AddDomain(null);
                {
                    IGPCodedValueDomain domain1 = new GPCodedValueDomainClass();
                    domain1.AddStringCode("NONE", "NONE");
                    domain1.AddStringCode("SUM", "SUM");
                    domain1.AddStringCode("AVE", "AVE");
                    domain1.AddStringCode("MAX", "MAX");
                    domain1.AddStringCode("MIN", "MIN");

                    gpDomain.AddDomain((IGPDomain)domain1);
                }
                {
                    IGPCodedValueDomain domain1 = new GPCodedValueDomainClass();
                    domain1.AddStringCode("NONE", "NONE");
                    domain1.AddStringCode("POP", "POP");
                    domain1.AddStringCode("GEOM", "GEOM");

                    gpDomain.AddDomain((IGPDomain)domain1);

                    gpDomain.AddDomain(fieldTypeDomain);
                }
                {
                    IGPCodedValueDomain domain1 = new GPCodedValueDomainClass();
                    // Only STRING and NUMERIC are offered, by their enum names.
                    // ReadFieldInfosFromParameter parses this text back with Enum.Parse.
                    var t = DataType.STRING.ToString();
                    var v = DataType.NUMERIC.ToString();
                    domain1.AddStringCode(t, t);
                    domain1.AddStringCode(v, v);

                    gpDomain.AddDomain((IGPDomain)domain1);
                }
                {
                    IGPCodedValueDomain domain1 = new GPCodedValueDomainClass();
                    domain1.AddStringCode("COUNT", "COUNT");
                    domain1.AddStringCode("PCT", "PCT");
                    domain1.AddStringCode("CURRENCY", "CURRENCY");

                    gpDomain.AddDomain((IGPDomain)domain1);
                }
            }
            return (IGPDomain)gpDomain;
        }

        /// <summary>
        /// Updates the messages.
        /// </summary>
        /// <param name="paramvalues">The paramvalues.</param>
        /// <param name="pEnvMgr">The p env MGR.</param>
        /// <param name="Messages">The messages.</param>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
        }

        /// <summary>
        /// Updates the parameters.
        /// </summary>
        /// <param name="paramvalues">The paramvalues.</param>
        /// <param name="pEnvMgr">The p env MGR.</param>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            // Takes the current values first, so every later lookup reads them. Each block below
            // runs only for a parameter whose HasBeenValidated is false, which is how a changed
            // input is detected.
            m_paramsSupport.Parameters = paramvalues;
            if (!m_paramsSupport.Name2Parameter(IN_FEATURE_CLASS).HasBeenValidated
                && !m_paramsSupport.IsParameterEmpty(IN_FEATURE_CLASS)
                && !m_paramsSupport.IsParameterBad(IN_FEATURE_CLASS))
            {
                IFeatureLayer fc = m_paramsSupport.DecodeFeatureLayer(IN_FEATURE_CLASS);
                IGPParameterEdit paramFieldInfos = (IGPParameterEdit)m_paramsSupport.Name2Parameter(IN_FIELDS_INFOS);
                // A new layer replaces the grid's pick lists and the default-settings map. Two
                // variable names that differ only in case make ToDictionary throw.
                paramFieldInfos.Domain = CreateFieldInfoDomain();

                var varInfos = GetDataCollectionVariableInfos();
                m_nameToDefaultVariableInfo = varInfos.ToDictionary(x => x.VariableName, StringComparer.InvariantCultureIgnoreCase);
            }
            if (!m_paramsSupport.Name2Parameter(IN_FEATURE_SERVICE_URL).HasBeenValidated
                && !m_paramsSupport.IsParameterEmpty(IN_FEATURE_SERVICE_URL)
                && !m_paramsSupport.IsParameterBad(IN_FEATURE_SERVICE_URL))
            {
                var url = m_paramsSupport.GetStringValue(IN_FEATURE_SERVICE_URL);
                IGPParameterEdit paramFieldInfos = (IGPParameterEdit)m_paramsSupport.Name2Parameter(IN_FIELDS_INFOS);
                // Same rebuild as for a layer, except that GetDataCollectionVariableInfos reads
                // the variables from the service's field list.
                paramFieldInfos.Domain = CreateFieldInfoDomain();

                var varInfos = GetDataCollectionVariableInfos();
                m_nameToDefaultVariableInfo = varInfos.ToDictionary(x => x.VariableName, StringComparer.InvariantCultureIgnoreCase);
            }
            // Fills the blank cells of each grid row whose name matches a known variable with that
            // variable's defaults. Rows with unknown names and cells that are already filled stay
            // as they are.
            if (!m_paramsSupport.Name2Parameter(IN_FIELDS_INFOS).HasBeenValidated
                && m_nameToDefaultVariableInfo != null)
            {
                IGPValue paramFieldInfos = m_paramsSupport.UnpackGPValue(IN_FIELDS_INFOS);
                for (int i = 0; i < ((IGPValueTable)paramFieldInfos).RecordCount; i++)
                {
                    var cell = ((IGPValueTable)paramFieldInfos).GetValue(i, NAME_COLUMN);
                    string fieldName = cell.GetAsText();
                    DataCollectionVariableInfo defaultRow;
                    if (m_nameToDefaultVariableInfo.TryGetValue(fieldName, out defaultRow))
                    {
                        var aliasCell = ((IGPValueTable)paramFieldInfos).GetValue(i, ALIAS_COLUMN);
                        if (aliasCell.IsEmpty())
                            aliasCell.SetAsText(defaultRow.Alias);
                        // Semicolons are replaced with spaces in every matched alias, whether
                        // filled in or typed, e.g. "Pop;2020" becomes "Pop 2020".
                        aliasCell.SetAsText(aliasCell.GetAsText().Replace(';', ' '));
                        
                        var summaryTypeCell = ((IGPValueTable)paramFieldInfos).GetValue(i, SUMMARYTYPE_COLUMN);
                        if (summaryTypeCell.IsEmpty())
                            summaryTypeCell.SetAsText(defaultRow.SummaryType);

                        var baseTypeCell = ((IGPValueTable)paramFieldInfos).GetValue(i, BASETYPE_COLUMN);
                        if (baseTypeCell.IsEmpty())
                            baseTypeCell.SetAsText(defaultRow.BaseType);

                        var weightFieldCell = ((IGPValueTable)paramFieldInfos).GetValue(i, WEIGHTFIELD_COLUMN);
                        if (weightFieldCell.IsEmpty())
                            weightFieldCell.SetAsText(defaultRow.WeightVariable);

                        var typeCell = ((IGPValueTable)paramFieldInfos).GetValue(i, TYPE_COLUMN);
                        if (typeCell.IsEmpty())
                            typeCell.SetAsText(defaultRow.Type.ToString());
                    
                        var unitsCell = ((IGPValueTable)paramFieldInfos).GetValue(i, UNITS_COLUMN);
                        if (unitsCell.IsEmpty())
                            unitsCell.SetAsText(defaultRow.Units);
                    }
                }
            }
        }

        /// <summary>
        /// Executes the function.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            // All inputs are read before any portal call. In the collection name, dots and spaces
            // become underscores, e.g. "Sales 2.0" becomes "Sales_2_0"; that name is used for the
            // map file, the published service and the collection.
            bool shareWithOrganization = m_paramsSupport.GetBoolValue(IN_SHARE_WITH_ORGANIZATION);
            IFeatureLayer fl = m_paramsSupport.DecodeFeatureLayer(IN_FEATURE_CLASS);
            string featureServiceUrl = m_paramsSupport.GetStringValue(IN_FEATURE_SERVICE_URL);
            var shareGroupsIds = m_paramsSupport.GetMultiValuesList(IN_SHARE_GROUPS_IDS).Cast<string>().ToArray();
            string sdcName = m_paramsSupport.GetGPValueAsText(IN_SDC_NAME).Replace('.', '_').Replace(" ", "_");
            var gridRows = ReadFieldInfosFromParameter();

            // A feature service is published only when no URL was given; otherwise the given
            // service is used as it is.
            var publishFeatureService = string.IsNullOrEmpty(featureServiceUrl);
            
            string dcItemID = string.Empty;
			string featureServiceID = string.Empty;

            // Each portal item created below pushes a delete onto this stack. On any exception the
            // stack is enumerated newest first, and each delete is attempted with its own failure
            // ignored. The original exception is then rethrown.
            Stack<Func<bool>> undoStack = new Stack<Func<bool>>();
            // This Geoprocessor only adds and removes the supporting toolbox; a second instance
            // runs the publish tool.
            Geoprocessor gp = new Geoprocessor();
            try
            {
                // The publish tool comes from this toolbox, so the toolbox must be added before
                // that tool is executed.
                AddBASupportingToolbox(gp);

                ShareParameters share = new ShareParameters(
                    groupIds: shareGroupsIds,
                    shareWithOrganization: shareWithOrganization);

                if (publishFeatureService)
                {
                    string serverConnection = m_paramsSupport.GetGPValueAsText(IN_SERVER_CONNECTION);
                    if (string.IsNullOrEmpty(serverConnection))
                        serverConnection = "My Hosted Services";

                    // The map file lives in a temporary directory, which is removed once the
                    // publish tool has returned.
                    using (TempDirectory tmp = new TempDirectory())
                    {
                        var executer = new ESRI.ArcGIS.Geoprocessor.Geoprocessor();
                        var mapFile = Path.Combine(tmp.Path, sdcName + ".mxd");
                        CreateBDSMxd(mapFile, fl.FeatureClass, sdcName);
                        var pParam = new VarArrayClass();
                        pParam.Add(mapFile);
                        pParam.Add(serverConnection);
                        pParam.Add(sdcName);
                        // The tool takes the map path, the server connection and the service name,
                        // in that order; m_trackCancel lets the run be cancelled.
                        var gpResult = executer.Execute("BAPublishMXDAsFeatureServiceDC", pParam, m_trackCancel) as IGeoProcessorResult;

                        if (gpResult.Status == esriJobStatus.esriJobSucceeded)
						{
							// Output 0 is the new item's ID. Its delete is pushed before sharing,
							// so a sharing failure still removes the item.
							featureServiceID = gpResult.GetOutput(0).GetAsText();
                            undoStack.Push(() => ManagingYourOrganization.Content.DeleteItemAsync(featureServiceID, string.Empty).Result.success);
                            ShareItem(featureServiceID, share);

                            var featureServiceUserItem = ManagingYourOrganization.Content.ItemAsync(featureServiceID).Result;
                            // "/0" addresses the first layer of the service, which is the only
                            // layer the generated map holds.
                            featureServiceUrl = featureServiceUserItem.url + "/0";
						}
                    }
                }
                // Runs on both paths, with either the supplied URL or the one just taken from the
                // published service.
                dcItemID = CreateAndShareStatisticalDC(sdcName, gridRows, featureServiceUrl, share, undoStack);
            }
            catch
            {
                foreach (var undo in undoStack)
                    try { undo(); } catch { }
                throw;
            }
            finally
            {
                // Runs on success and on failure alike.
                RemoveBASupportingToolbox(gp);
            }
            // The feature service ID stays empty when an existing URL was used.
            m_paramsSupport.SetStringValue(OUT_FEATURESERVICE_ITEM_ID, featureServiceID);
            m_paramsSupport.SetStringValue(OUT_DATACOLLECTION_ITEM_ID, dcItemID);
        }

        protected override void CompleteExecution()
        {
        }

        /// <summary>
        /// Lists the numeric fields of a feature layer as variables. For a BDS layer, its
        /// summarizations are added too, and a field with the same name as a summarization is
        /// dropped in favour of it: fields A and B with summarizations B and C give A, then B and C
        /// from the summarizations.
        /// </summary>
        static public IEnumerable<DataCollectionVariableInfo> GetDataCollectionVariableInfos(ILayer layer)
        {
            var fl = layer as IFeatureLayer;
            var flds = fl.FeatureClass.Fields;

            var numericOnly = flds
                .AsEnumerable()
                .Where(@field => Utilities.FieldTypeIsNumeric(@field.Type));

            var variablesFromFlds = numericOnly.Select(f => new DataCollectionVariableInfo(f, true));

            if (Utilities.IsLayerBDS(layer))
            {
                var gridSource = Utilities.GetBDSReader(layer);
                var summs = gridSource.Summarizations;

                var gridRowsFromSumms = Utilities.MakeSequence<BDSSummarization>(summs.GetSum, summs.Count)
                    .Select(s => new DataCollectionVariableInfo((IBDSSummarization7)s, true));

                var variablesFromBds =
                    from gr in variablesFromFlds
                    where !(from grs in gridRowsFromSumms
                            where grs.VariableName == gr.VariableName
                            select gr)
                           .Any()
                    select gr;
                variablesFromFlds = Utilities.Concat(
                    new IEnumerable<DataCollectionVariableInfo>[] { variablesFromBds, gridRowsFromSumms });

                Utilities.GetDefaultBDSHierarchy(layer as IDataset);

                var valuableBaseTypes = DataCollectionVariableInfo.BaseTypes;
                if (valuableBaseTypes != null && valuableBaseTypes.Any())
                {
                    // When DataCollectionVariableInfo.BaseTypes is non-empty, every BDS variable
                    // whose base type is outside that list gets "POP". Select is deferred, so
                    // FixBaseType runs again on each enumeration of the result.
                    return variablesFromFlds.Select(item => FixBaseType(item, valuableBaseTypes));
                }
                else
                {
                    return variablesFromFlds;
                }
            }
            return variablesFromFlds;
        }

        /// <summary>
        /// The feature class wins when both inputs are given, and the result is null when both are
        /// empty. The service branch blocks while it fetches the layer's field list, then builds
        /// each variable with three empty string settings and a Type from GetFieldType.
        /// </summary>
        private IEnumerable<DataCollectionVariableInfo> GetDataCollectionVariableInfos()
        {
            if (!m_paramsSupport.IsParameterEmpty(IN_FEATURE_CLASS))
            {
                var fl = m_paramsSupport.DecodeFeatureLayer(IN_FEATURE_CLASS);
                return GetDataCollectionVariableInfos(fl);
            }
            else if (!m_paramsSupport.IsParameterEmpty(IN_FEATURE_SERVICE_URL))
            {
                var url = m_paramsSupport.GetStringValue(IN_FEATURE_SERVICE_URL);
                var flds = FeatureService.LayerAsync(url).Result.fields;

                var numericOnly = flds
                    .Where(@field => Utilities.FieldTypeIsNumeric(@field.type));

                var variablesFromFlds = numericOnly.Select(f => 
                    new DataCollectionVariableInfo(f.name, f.alias, string.Empty, string.Empty, string.Empty, true) 
                    { Type = GetFieldType(f) });
                return variablesFromFlds;
            }
            return null;
        }

        /// <summary>
        /// Maps the service's double, single, integer and small-integer field types to NUMERIC. Any
        /// other type throws a localized error naming the field and its type.
        /// </summary>
        private DataType GetFieldType(FeatureServiceLayerField f)
        {
            switch (f.type)
            {
                case "esriFieldTypeDouble":
                case "esriFieldTypeSingle":
                    return DataType.NUMERIC;
                case "esriFieldTypeInteger":
                case "esriFieldTypeSmallInteger":
                    return DataType.NUMERIC;
                default:
                    break;
            }
            throw new Exception(string.Format(
                RMW.GetStr("IDS_PUBLISHDATACOLLECTION_INCORRECTFIELDTYPE", this), f.name, f.type));
        }

		/// <summary>
		/// Changes and returns the same instance, so every holder of the object sees the new base
		/// type; e.g. base type "X", if not in the list, becomes "POP".
		/// </summary>
		private static DataCollectionVariableInfo FixBaseType(DataCollectionVariableInfo item, IEnumerable<string> baseTypes)
		{
			if (!baseTypes.Contains(item.BaseType))
			{
				item.BaseType = "POP";
			}
			return item;
		}

        /// <summary>
        /// Does nothing when IsSharingRequired is false; otherwise it blocks until the portal
        /// answers the share request.
        /// </summary>
        private void ShareItem(string itemID, ShareParameters shareParams)
        {
            if (shareParams.IsSharingRequired)
            {
                var res = ManagingYourOrganization.Content.ShareItemAsItemOwnerAsync(itemID, shareParams).Result;
            }
        }

        /// <summary>
        /// Splits the grid into plain and scripted fields, writes the collection's metadata.xml
        /// into a temporary directory, uploads it and shares the new item. Upload happens inside
        /// the using block because the file must still exist when it is attached as a resource.
        /// </summary>
        private string CreateAndShareStatisticalDC(string bdsName, IEnumerable<DataCollectionVariableInfo> gridRows, string url, ShareParameters share, Stack<Func<bool>> undoStack)
        {
            List<FieldMeta> fields = GetSummarizationFields(gridRows, url);
            IEnumerable<ScriptField> scriptFields = GetScriptFields(gridRows);

            var itemId = string.Empty;
            using (TempDirectory tmp = new TempDirectory())
            {
                var sdcPath = Path.Combine(tmp.Path, "metadata.xml");
                DataCollectionHelper.CreateStatisticalDataCollection(sdcPath, bdsName, fields, scriptFields, url);
                itemId = UploadStatisticalDataCollection(undoStack, sdcPath);
                this.ShareItem(itemId, share);
            }
            return itemId;
        }

        /// <summary>
        /// Rows whose SummaryType is "CALC" become script fields that carry the script and its
        /// language. GetSummarizationFields takes every other row, so each row lands in exactly one
        /// of the two lists; in both, Units goes to ValueType.
        /// </summary>
        public static IEnumerable<ScriptField> GetScriptFields(IEnumerable<DataCollectionVariableInfo> gridRows)
        {
            var scriptFields = gridRows
                .Where(gr => gr.SummaryType == "CALC")
                .Select(r => 
                    new ScriptField
                    {
                        Name = r.VariableName,
                        Alias = r.Alias,
                        BaseType = r.BaseType,
                        SummaryType = r.SummaryType,
                        WeightField = r.WeightVariable,
                        MapTo = r.VariableName,
                        Script = r.SummarizationScript,
                        ScriptLanguage = r.ScriptLanguage.ToString(),
                        Type = r.Type,
                        ValueType = r.Units,
                    });
            return scriptFields;
        }

		/// <summary>
		/// Builds a FieldMeta for each non-CALC row and ties it to a field of the feature service
		/// at url, first by name ignoring case and then by exact alias. A match replaces Name and
		/// MapTo with the service field's name: row "TOTPOP" matches service field "totpop", and
		/// both become "totpop". Rows without a match are dropped. The service is queried
		/// synchronously.
		/// </summary>
		public static List<FieldMeta> GetSummarizationFields(IEnumerable<DataCollectionVariableInfo> gridRows, string url)
        {
            // A weight equal to Utilities.BARE_NONE_STRING_UPPERCASED becomes null, so that field
            // carries no weight field.
            Func<DataCollectionVariableInfo, string> getWeightFieldValue = (r) =>
                r.WeightVariable == Utilities.BARE_NONE_STRING_UPPERCASED ? null : r.WeightVariable;
            var fields = new List<FieldMeta>(
                gridRows
                .Where(gr => gr.SummaryType != "CALC")
                .Select(r => 
                    new FieldMeta
                    {
                        Name = r.VariableName,
                        Alias = r.Alias,
                        BaseType = r.BaseType,
                        SummaryType = r.SummaryType,
                        WeightField = getWeightFieldValue(r),
                        MapTo = r.VariableName,
                        Type = r.Type,
                        ValueType = r.Units,
                    }));

            var flds = FeatureService.LayerAsync(url).Result.fields;

            foreach (var field in fields)
            {
                var service_fld =
                    flds.FirstOrDefault(a => a.name.ToLower() == field.Name.ToLower()) ??
                    flds.FirstOrDefault(
                        a => a.alias == field.Alias);
                if (service_fld == null)
                {
                    // Null marks the field for removal by the filter below.
                    field.Name = null;
                }
                else
                {
                    field.MapTo = service_fld.name;
                    field.Name = service_fld.name;
                }
            }

            fields = new List<FieldMeta>(
                fields.Where(a => a.Name != null));

            return fields;
        }

        /// <summary>
        /// Reads the written metadata back and adds a portal item of type "Statistical Data
        /// Collection" with title, description, JSON properties and tags. It then moves the item
        /// into the custom data folder and attaches the metadata file as a resource. A delete is
        /// pushed after creation and another after the move; on failure the later one runs first
        /// and deletes from the item's current owner folder.
        /// </summary>
        private static string UploadStatisticalDataCollection(Stack<Func<bool>> undoStack, string sdcPath)
        {
            FusionReportMeta dataCollection = FusionReportMeta.Deserialize(sdcPath);
            var content = new NameValueCollection();
            content.Add("title", dataCollection.Title);
            content.Add("type", "Statistical Data Collection");
            content.Add("typeKeywords", "BADatacollection");
            content.Add("description", dataCollection.Metadata.ShortDescription);
            content.Add("properties", PortalUtilities.DCMetadataToSimpleJSON(dataCollection, Geoenrichment.GetCountryHierarchy));
            // Tags join the non-empty author and keywords with a comma, e.g. author "A" with empty
            // keywords gives "A".
            content.Add("tag", string.Join(",", new[]{
                dataCollection.Metadata.Author,
                dataCollection.Metadata.Keywords,
                }.Where(x => !string.IsNullOrEmpty(x))) ?? "");

            var response = ManagingYourOrganization.Content.AddItemAsync(content).Result;
            var itemID = response.id;
            undoStack.Push(() => ManagingYourOrganization.Content.DeleteItemAsync(itemID, string.Empty).Result.success);

            var folderID = PortalUtilities.GetCustomDataFolderIDAsync().Result;
            var moveRes = ManagingYourOrganization.Content.MoveItemAsync(itemID, folderID).Result;
            undoStack.Push(() => {
                var itemDesc = ManagingYourOrganization.Content.ItemAsync(itemID).Result;
                return ManagingYourOrganization.Content.DeleteItemAsync(itemID, itemDesc.ownerFolder).Result.success;
            });

            var res = ManagingYourOrganization.Content.AddResourcesAsync(sdcPath, false, itemID).Result;
            return itemID;
        }

        /// <summary>
        /// Returns the feature service with the given ID among those shared by the signed-in user,
        /// or null when there is none.
        /// </summary>
        private UserItem GetFeatureService(string serviceID)
        {
            var userFSs = PortalUtilities.GetSharedFeatureServicesAsync(new SearchParameters(AGOUtilities.AGOUserName)).Result;
            return userFSs.FirstOrDefault(x => x.id == serviceID);
        }

        /// <summary>
        /// Writes a new map document holding one layer, named featureLayerName, over the given
        /// feature class. The document is saved and closed, so the publish tool can read it from
        /// disk.
        /// </summary>
        private void CreateBDSMxd(string mapFile, IFeatureClass bds, string featureLayerName)
        {
            var mapDoc = new MapDocumentClass();
            mapDoc.New(mapFile);

            IMap map = mapDoc.get_Map(0);
            map.Name = "BDS";
            map.Description = "BA BDS";
            mapDoc.Comments = "BA BDS";

            IFeatureLayer fl = new FeatureLayerClass();
            fl.FeatureClass = bds;
            fl.Name = featureLayerName;
            map.AddLayer(fl);

            mapDoc.Save(false, false);
            mapDoc.Close();
        }

		/// <summary>
		/// Turns the grid back into variable infos. Each row whose name matches a current variable,
		/// ignoring case, overwrites that variable's settings with the row's cell texts, while rows
		/// with unknown names are skipped. The result keeps grid order. A type text that is not a
		/// DataType name, an empty cell included, makes Enum.Parse throw.
		/// </summary>
		private List<DataCollectionVariableInfo> ReadFieldInfosFromParameter()
		{
			var gridRows = new List<DataCollectionVariableInfo>();
			var infos = GetDataCollectionVariableInfos();
			var nameToInfo = infos.ToDictionary(x => x.VariableName, StringComparer.InvariantCultureIgnoreCase);
			IGPValue paramFieldInfos = m_paramsSupport.UnpackGPValue(IN_FIELDS_INFOS);
			for (int i = 0; i < ((IGPValueTable)paramFieldInfos).RecordCount; i++)
			{
				var cell = ((IGPValueTable)paramFieldInfos).GetValue(i, NAME_COLUMN);
				string fieldName = cell.GetAsText();
				DataCollectionVariableInfo defaultRow;
				if (nameToInfo.TryGetValue(fieldName, out defaultRow))
				{
                    defaultRow.Alias = ((IGPValueTable)paramFieldInfos).GetValue(i, ALIAS_COLUMN).GetAsText();
                    defaultRow.SummaryType = ((IGPValueTable)paramFieldInfos).GetValue(i, SUMMARYTYPE_COLUMN).GetAsText();
                    defaultRow.BaseType = ((IGPValueTable)paramFieldInfos).GetValue(i, BASETYPE_COLUMN).GetAsText();
                    defaultRow.WeightVariable = ((IGPValueTable)paramFieldInfos).GetValue(i, WEIGHTFIELD_COLUMN).GetAsText();
                    string typeText = ((IGPValueTable)paramFieldInfos).GetValue(i, TYPE_COLUMN).GetAsText();
                    defaultRow.Type = Enum.Parse(typeof(dalraRa.ReportingCoreBase.DataType), typeText) as DataType?;
                    defaultRow.Units = ((IGPValueTable)paramFieldInfos).GetValue(i, UNITS_COLUMN).GetAsText();
					gridRows.Add(defaultRow);
				}
			}
			return gridRows;
		}

        /// <summary>
        /// Adds the supporting toolbox only when ListToolboxes finds none by that name.
        /// </summary>
        private void AddBASupportingToolbox(Geoprocessor gp)
        {
            var enums = gp.ListToolboxes(Utilities.BASupportingToolboxName);
            if (string.IsNullOrEmpty(enums.Next()))
            {
                gp.AddToolbox(Utilities.BASupportingToolboxPath);
            }
        }

        /// <summary>
        /// Removes the toolbox whenever ListToolboxes still lists it by that name.
        /// </summary>
        private void RemoveBASupportingToolbox(Geoprocessor gp)
        {
            var enums = gp.ListToolboxes(Utilities.BASupportingToolboxName);
            if (!string.IsNullOrEmpty(enums.Next()))
            {
                gp.RemoveToolbox(Utilities.BASupportingToolboxPath);
            }
        }

        #endregion
        #endregion
        #region [ Private Methods ]

        #region [ Private Static ]

        #endregion
        #endregion
    }
}
