/*
 * Geoprocessing tool whose output features receive enrichment variables chosen from built-in and
 * portal-shared data collections, plus a two-letter country field and an aggregation-method value.
 * ParameterInfo declares the parameters. Validate fills the collection and variable choice lists,
 * which depend on the current collection selection and on sign-in. InitFunction turns the chosen
 * names into Variable objects, and GetDemoCalcResults sends them, with all input features in one
 * chunk, to a retrying enrichment client. Built-in variables are held in static state shared by
 * all instances and rebuilt when the signed-in user or default country changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;


using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;

using esriGPMessageType = ESRI.ArcGIS.Geodatabase.esriGPMessageType;

using ReportTemplates = dalraRa.ReportTemplates;

using dalraRa.Common;
using dalraRa.Common.GEClient;
using dalraRa.ReportingRuntime;

using dalraRa.FunctionFactory;

using dalraRa.Portal;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Find polygons from an input layer that overlap polygons from the specified area;
    /// add to the output dataset variables from the overlaid area.
    /// The output layer is a copy of the specified polygon overla ID, with the 
    /// selected variables added to it.
    /// </summary>
    [Guid("C6B38314-D2C3-4db6-982E-563AB0129B56")]
    [ProgId("dalraRa.Analysis.GPSpatialOverlayOnline")]
    [ComVisible(true)]
    public partial class GPSpatialOverlayOnline : GPSpatialOverlayBase
    {
        /// <summary>
        /// These record the user and default country the cached built-in data was built for;
        /// StandardData compares them on every access.
        /// </summary>
        private static string s_agoUser = "";
        private static string s_defaultcountryID = "";
        private static DamoCalcDataHolder s_standardData = null;
        /// <summary>
        /// Holds built-in variables keyed by name, ignoring case, and one entry for each data
        /// collection those variables belong to.
        /// </summary>
        class DamoCalcDataHolder
        {
            public Dictionary<string, Variable> AvailableVariables;
            public Dictionary<string, DataCollectionInfo> AvailableDataCollections;

            /// <summary>
            /// A later variable with the same name, ignoring case, replaces an earlier one. A
            /// collection's title is the Category of its first remaining variable, so two variables
            /// in collection "A" give a single entry for "A".
            /// </summary>
            public static DamoCalcDataHolder CreateFromVariables(IEnumerable<Variable> variables)
            {
                DamoCalcDataHolder d = new DamoCalcDataHolder();
                d.AvailableVariables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
                foreach (Variable v in variables)
                    d.AvailableVariables[v.Name.ToLower()] = v;

                var groups = d.AvailableVariables.Values.GroupBy(x => x.DataCollection).Select(group => group.First());

                d.AvailableDataCollections = groups.Select(x => new DataCollectionInfo() { id = x.DataCollection, title = x.Category }).ToDictionary(x => x.id, x => x);

                return d;
            }
        }
        public GPSpatialOverlayOnline()
        {
            base.m_name = "SpatialOverlayOnline";
            base.m_displayName = RMW.GetStr("IDS_GPSPATIALOVERLAY_ONLINE_CAPTION", this);
            base.m_category = "Analysis";
            base.m_description = RMW.GetStr("IDS_GPSO_ONLINE_DESC", this);
            base.m_funcFactory = FunctionFactoryClass.Instance;
            base.m_metadataFile = "SpatialOverlayOnline_ba.xml";
            base.m_helpContext = 15010009;
        }


        /// <summary>
        /// Gets the parameter information.
        /// </summary>
        /// <value>The parameter information.</value>
        public override ESRI.ArcGIS.esriSystem.IArray ParameterInfo
        {
            // Rebuilds the parameter list from scratch on every read. Any exception is shown in a
            // dialog, and the parameters added so far are still returned.
            get
            {
                try
                {
                    m_paramsSupport.Clear();

                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputFLParam(
                        IN_OVERLAY_LAYER,
                        RMW.GetStr("IDS_GPPARAMOVERLAYLAYER", this)
                        ));

                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputBoolParam(
                        IN_APPEND_DATA,
                        RMW.GetStr("IDS_GPPARAMAPPENDDATA", this), false));

                    // The selected-features option and the output below are both tied to the
                    // overlay layer parameter.
                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputBoolParam(
                        IN_SELECTED_FEATURES,
                        RMW.GetStr("IDS_SELECTED_FEATURE_ONLY", this),
                        false), new string[] { IN_OVERLAY_LAYER });

                    IGPParameterEdit summarizationsParameter = m_paramsSupport.CreateInputMultiValueParam(
                        IN_SELECTED_SUMMARIZATIONS,
                        RMW.GetStr("IDS_GPPARAMSELECTEDSUMM", this),
                        new GPStringTypeClass());

                    // If the multi-value list control can't be created, the parameter keeps its
                    // default control.
                    try
                    {
                        summarizationsParameter.ControlCLSID = m_paramsSupport.CreateUID(
                            "esriGeoprocessingUI.MdListCtrl");
                    }
                    catch
                    {
                    }

                    m_paramsSupport.AddParameter(summarizationsParameter);

                    IGPParameterEdit output = m_paramsSupport.CreateOutputFCParam(
                        "OutputFeatureClass",
                        RMW.GetStr("IDS_GPPARAMOUTPUTFC", this));

                    m_paramsSupport.AddParameter(output, new string[] { IN_OVERLAY_LAYER });

                    IGPParameterEdit standardSummarizationsParameter = m_paramsSupport.CreateInputMultiValueParam(
                        IN_SELECTED_DATA_COLLECTIONS,
                        RMW.GetStr("IDS_GPPARAMSELECTEDDCS", this),
                        new GPStringTypeClass());

                    try
                    {
                        standardSummarizationsParameter.ControlCLSID = m_paramsSupport.CreateUID(
                            "esriGeoprocessingUI.MdListCtrl");
                    }
                    catch
                    {
                    }

                    // Optional: with no collections selected, GetAvailableSummarizations falls
                    // back to every built-in variable.
                    standardSummarizationsParameter.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

                    m_paramsSupport.AddParameter(standardSummarizationsParameter);

                    m_paramsSupport.RearrangeParameters();

                    // Set after RearrangeParameters so the collection list appears before the
                    // variable list whose choices it drives, with the output last.
                    standardSummarizationsParameter.DisplayOrder = 4;
                    summarizationsParameter.DisplayOrder = 5;
                    output.DisplayOrder = 6;
                }
                catch (Exception ex)
                {
                    MsgUtilities.ShowErrorDlg(ex);
                }

                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Rebuilds when nothing is cached, or when the signed-in user or default country differs
        /// from what it was built for. On failure the cache is cleared so the next access retries,
        /// and the exception is passed on.
        /// </summary>
        static DamoCalcDataHolder StandardData
        {
            get
            {
                if (s_standardData == null || s_agoUser!=AGOUtilities.AGOUserName || s_defaultcountryID!=Geoenrichment.DefaultCountryInfo.id)
                    try
                    {
                        s_standardData = DamoCalcDataHolder.CreateFromVariables(Geoenrichment.GetAllCountrySummarizations(Geoenrichment.DefaultCountryInfo));
                        
                        // The user and country stamps are updated only after a successful build.
                        s_agoUser = AGOUtilities.AGOUserName;
                        s_defaultcountryID = Geoenrichment.DefaultCountryInfo.id;
                    }
                    catch
                    {
                        s_standardData = null;
                        throw;
                    }
                return s_standardData;
            }
        }

        private IEnumerable<DataCollectionInfo> GetAvailableDataCollections()
        {
            // The cast picks the single-owner overload, since a bare null would match both
            // overloads. Portal collections are listed before built-in ones.
            foreach (DataCollectionInfo dc in GetSharedDataCollections((string)null))
                yield return dc;
            foreach (DataCollectionInfo dc in StandardData.AvailableDataCollections.Values)
                yield return dc;
        }

        public override IGPMessages Validate(
            ESRI.ArcGIS.esriSystem.IArray paramvalues,
            bool updateValues,
            IGPEnvironmentManager envMgr)
        {
            base.Validate(paramvalues, updateValues, envMgr);

            // Sign-in is attempted before the domains are filled, because portal collections are
            // listed only when signed in.
            if (!AGOUtilities.SignedIn)
                AGOUtilities.AttemptSignIn(null, false);
            try
            {
                try
                {
                    IGPCodedValueDomain standardSummarizationsDomain = new GPCodedValueDomainClass();
                    foreach (DataCollectionInfo dc in GetAvailableDataCollections())
                        standardSummarizationsDomain.AddStringCode(dc.id, dc.title);
                    m_paramsSupport.SetDomain(IN_SELECTED_DATA_COLLECTIONS, standardSummarizationsDomain);

                    // Variable choices come from GetAvailableSummarizations, so they follow the
                    // collections currently selected.
                    IGPCodedValueDomain summarizationsDomain = new GPCodedValueDomainClass();
                    foreach (string summ in GetAvailableSummarizations().Keys)
                        summarizationsDomain.AddStringCode(summ, summ);
                    // A disabled variable parameter means an earlier validation took the error
                    // path below. Its error text is cleared and the parameter re-enabled.
                    if (!m_paramsSupport.Name2Parameter(IN_SELECTED_SUMMARIZATIONS).Enabled)
                    {
                        m_paramsSupport.SetValueAsText(IN_SELECTED_SUMMARIZATIONS, string.Empty);
                        m_paramsSupport.EnableParameter(IN_SELECTED_SUMMARIZATIONS, true);
                    }

                    m_paramsSupport.SetDomain(IN_SELECTED_SUMMARIZATIONS, summarizationsDomain);
                }
                catch (Exception ex)
                {
                    // On failure, the formatted message becomes the only choice and the value of
                    // the variable parameter. The parameter is disabled until a later validation
                    // succeeds, and the exception goes on to the outer handlers.
                    string summsGrothError = RMW.GetStr("IDS_ERROR_FORMAT_LINE", this);
                    summsGrothError = string.Format(summsGrothError, ex.Message);
                    IGPCodedValueDomain summarizationsGrothErrorDomain = new GPCodedValueDomainClass();
                    summarizationsGrothErrorDomain.AddStringCode(summsGrothError, summsGrothError);
                    m_paramsSupport.SetDomain(IN_SELECTED_SUMMARIZATIONS, summarizationsGrothErrorDomain);
                    m_paramsSupport.SetValueAsText(IN_SELECTED_SUMMARIZATIONS, summsGrothError);
                    m_paramsSupport.EnableParameter(IN_SELECTED_SUMMARIZATIONS, false);

                    throw;
                }

                // Base validation runs again now that both domains reflect the current selection.
                base.Validate(paramvalues, updateValues, envMgr);
            }
            catch (BAUserInfoException ex)
            {
                // User-facing errors are attached to the data-collection parameter instead of
                // opening a dialog.
                m_paramsSupport.SetBadParameterText(IN_SELECTED_DATA_COLLECTIONS, ex.Message, ex.ID);
            }
            catch (Exception ex)
            {
                MsgUtilities.ShowErrorDlg(ex);
            }

            return m_paramsSupport.ParamMessages;
        }

        /// <summary>
        /// Name of the optional parameter listing selected data collection IDs.
        /// </summary>
        public const string IN_SELECTED_DATA_COLLECTIONS = "SelectedDCs";

        /// <summary>
        /// Every selected name must be a key of the available map, or the indexer throws
        /// KeyNotFoundException. The list keeps the order of the selection.
        /// </summary>
        protected override bool InitFunction(IGPMessages messages)
        {
            bool fResult = base.InitFunction(messages);

            var names = GetAvailableSummarizations();
            m_selectedVariables = new List<Variable>(m_SelectedSummarizations.Count);
            foreach (string s in m_SelectedSummarizations)
                m_selectedVariables.Add(names[s]);
            return fResult;
        }
        /// <summary>
        /// Filled by InitFunction and passed to the enrichment client by GetDemoCalcResults.
        /// </summary>
        List<Variable> m_selectedVariables;

        protected override string GetSummarizationAlias(string summarization)
        {
            Variable field;
            // Looks the name up in the current available map; an unknown name is returned as its
            // own alias.
            if (GetAvailableSummarizations().TryGetValue(
                summarization.ToLower(),
                out field))
                return field.Alias;

            return summarization;
        }

        /// <summary>
        /// The empty body replaces the base step, so nothing runs here.
        /// </summary>
        protected override void PrepareDataSource()
        {
        }

        /// <summary>
        /// Builds an output field from the variable's type, precision and length, or uses the
        /// default summarization layout when it has no type. Returns null for names that are not
        /// available.
        /// </summary>
        protected override ESRI.ArcGIS.Geodatabase.IField GetFieldByName(string fieldName)
        {
            Variable field;
            if (GetAvailableSummarizations().TryGetValue(fieldName, out field))
            {
                IFieldEdit newField = new FieldClass() as IFieldEdit;

                newField.Name = field.Name;
                newField.AliasName = field.Alias;
                if (field.FieldType.HasValue)
                {
                    newField.Type = field.FieldType.Value;
                    if (field.Precision.HasValue)
                        newField.Precision = field.Precision.Value;
                }
                else
                    InitDefaultSummarizationField(newField);

                // A string variable with no length is given 50. This writes to the Variable object
                // itself, so the length stays on the cached variable.
                if (field.FieldType == esriFieldType.esriFieldTypeString &&
                    field.Length == null)
                    field.Length = 50; //coded value domain is not set at this moment as well as default value
                if (field.Length != null)
                    newField.Length = field.Length.Value;
                return newField;
            }

            return null;
        }

        protected override void SetCorrectFieldScale(IFieldEdit field, string summarizationName)
        {
        }

        protected override void ValidateInputLayer()
        {
        }

        private string countryIDFieldName = "CountryID";

        /// <summary>
        /// Appends a two-letter string country field. The name returned by FindFreeFieldName is
        /// kept in countryIDFieldName, so SetAdditionFieldsValuesForSummary writes to the same
        /// field.
        /// </summary>
        protected override void AddAdditionalFields(ESRI.ArcGIS.Geodatabase.IFieldsEdit Fields)
        {
            base.AddAdditionalFields(Fields);

            IFieldEdit countryFieldEdit = new FieldClass();
            countryIDFieldName = FindFreeFieldName(Fields, countryIDFieldName, m_wsType);
            countryFieldEdit.Name = countryIDFieldName;
            countryFieldEdit.AliasName = RMW.GetStr("IDS_COUNTRY_FIELD_ALIAS", this);
            countryFieldEdit.Type = esriFieldType.esriFieldTypeString;
            countryFieldEdit.Length = 2;
            Fields.AddField(countryFieldEdit);
        }

        /// <summary>
        /// Only SimpleDemoCalcSummary results are handled; any other summary leaves the extra
        /// fields unset. Fields missing from the buffer are skipped.
        /// </summary>
        protected override void SetAdditionFieldsValuesForSummary(IFeatureBuffer featureBuffer, BABusinessObjectsLib.IBADemoCalcSummary summary)
        {
            SimpleDemoCalcSummary democalcsummary = summary as SimpleDemoCalcSummary;
            if (democalcsummary == null) return;
            object sc = democalcsummary.Values["sourceCountry"];
            int countryFieldIndex = featureBuffer.Fields.FindField(countryIDFieldName);
            if (countryFieldIndex >= 0)
                featureBuffer.set_Value(countryFieldIndex, sc);
            object method;
            if (democalcsummary.Values.TryGetValue("aggregationMethod", out method))
            {
                int dcMethodInfoFieldIndex = featureBuffer.Fields.FindField(dcMethodInfoFieldName);
                if (dcMethodInfoFieldIndex >= 0)
                {
                    IField d = featureBuffer.Fields.get_Field(dcMethodInfoFieldIndex);
                    // The value is cut to the field length, e.g. a 12-character method in a
                    // 10-character field keeps its first 10 characters.
                    string methodstr = (string)method;
                    featureBuffer.set_Value(dcMethodInfoFieldIndex, methodstr.Substring(0, Math.Min(d.Length,methodstr.Length)));
                }
            }
        }

        protected override Func<IEnumerable<IFeature>, IEnumerable<DemocalcResult>> GetDemoCalcMethod()
        {
            return this.GetDemoCalcResults;
        }

        /// <summary>
        /// All input features form one chunk, so the enrichment client receives them in a single
        /// call.
        /// </summary>
        protected override IEnumerable<IEnumerable<IFeature>> EnumChunksOfFeatures(ClonableCursorProvider<IFeatureCursor> cursorProvider)
        {
            yield return GetAllInputFeatures(cursorProvider);
        }

        /// <summary>
        /// Fixed buffer size of 100.
        /// </summary>
        protected override int GetPreferredBufferSize()
        {
            return 100;
        }

        /// <summary>
        /// Wraps the enrichment call in a retrying client that reports through the tool's GP
        /// messages, passing NumberOfFeatures and the variables resolved by InitFunction.
        /// </summary>
        protected override IEnumerable<DemocalcResult> GetDemoCalcResults(IEnumerable<IFeature> featuresFromOverlayLayer)
        {
            var damo = new Common.GERetries.GeoenrichmentDemoCalcWithRetries(new Common.GERetries.DisplayOfGPMessages(m_messages));
            return damo.CalculateFeatures(featuresFromOverlayLayer, NumberOfFeatures, m_selectedVariables, false);
        }

    }
}
