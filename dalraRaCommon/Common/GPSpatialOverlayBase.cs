/*
 * Base for geoprocessing tools that compute chosen variables for each polygon of an overlay layer
 * and write them either into a new feature class or back into the overlay class. Validate checks
 * the parameters, and InitFunction stores the layer, the chosen summarizations and the output
 * location before ExecuteFunction runs. ExecuteFunction counts the features, asks the tool for a
 * source field per summarization, and builds the matching output columns. It then passes the
 * features to the tool's calculation chunk by chunk and writes one row per DemocalcResult. A
 * ClonableCursorProvider lets the count and the chunking each read the features from the start
 * with a fresh cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BABusinessObjectsLib;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    /// <summary>
    /// Base of the spatial overlay tools: the chosen variables are calculated for each polygon of the
    /// overlay layer and written to a copy of that layer (or, with "append data", into the overlay
    /// layer itself). A tool says where the variables come from (its demographic calculation, the
    /// fields and aliases of the variables) and how the overlay features are handed to it in chunks.
    /// </summary>
    public abstract class GPSpatialOverlayBase : BaseGPFunction
    {
        /// <summary>
        /// Names of the tool's parameters as looked up through m_paramsSupport; OUT_FEATURE_CLASS
        /// is enabled only while append data is off.
        /// </summary>
        public const string IN_OVERLAY_LAYER = "OverlayLayer";
        public const string IN_APPEND_DATA = "AppendData";
        public const string IN_SELECTED_FEATURES = "UseSelectedFeatures";
        public const string IN_SELECTED_SUMMARIZATIONS = "SelectedSummarizations";
        private const string OUT_FEATURE_CLASS = "OutputFeatureClass";

        /// <summary>
        /// Set by InitFunction and cleared by CleanUpFunction; ExecuteFunction and OverlayCursor
        /// need it non-null.
        /// </summary>
        protected IFeatureLayer m_OverlayLayer;
        /// <summary>
        /// Filled by InitFunction in the parameter's order, which fixes the order of summaryFields
        /// and outIndex in ExecuteFunction.
        /// </summary>
        protected List<string> m_SelectedSummarizations = new List<string>();
        /// <summary>
        /// Kept from InitFunction so a tool can report to it during the run; cleared in
        /// CleanUpFunction.
        /// </summary>
        protected IGPMessages m_messages;
        /// <summary>The field that tells how the demographic calculation took each area's values.</summary>
        protected string dcMethodInfoFieldName = "DC_METHOD";

        /// <summary>The number of overlay features the run calculates.</summary>
        protected int NumberOfFeatures { get; private set; }

        /// <summary>
        /// Only polygon overlay layers pass the geometry test in Validate.
        /// </summary>
        protected GPSpatialOverlayBase()
        {
            ValidInputParameterType = new[] { esriGeometryType.esriGeometryPolygon };
        }

        #region what a tool gives
        /// <summary>Checks the input of the variables and fills the choices of summarizations.</summary>
        protected abstract void ValidateInputLayer();
        /// <summary>
        /// Called once per run, after the feature count is known to be nonzero and before any
        /// GetFieldByName call.
        /// </summary>
        protected abstract void PrepareDataSource();
        /// <summary>The field a summarization is written to (its type and alias), or null when there is no such summarization.</summary>
        protected abstract IField GetFieldByName(string fieldName);
        /// <summary>
        /// Receives the cloned summarization field and the name from GetSummarizationName, after
        /// nullability is already set.
        /// </summary>
        protected abstract void SetCorrectFieldScale(IFieldEdit field, string summarizationName);
        /// <summary>
        /// ExecuteFunction calls this delegate once per chunk; each result it yields becomes one
        /// written row, and a null Summary writes DBNull to every summarization field.
        /// </summary>
        protected abstract Func<IEnumerable<IFeature>, IEnumerable<DemocalcResult>> GetDemoCalcMethod();
        protected abstract IEnumerable<DemocalcResult> GetDemoCalcResults(IEnumerable<IFeature> featuresFromOverlayLayer);
        /// <summary>
        /// Receives the same provider used for counting, so the tool can open its own fresh cursor
        /// over the same features.
        /// </summary>
        protected abstract IEnumerable<IEnumerable<IFeature>> EnumChunksOfFeatures(ClonableCursorProvider<IFeatureCursor> cursorProvider);
        protected abstract int GetPreferredBufferSize();

        /// <summary>The name the calculation gives a summarization's value.</summary>
        protected virtual string GetSummarizationName(string srcFieldName) { return srcFieldName; }
        /// <summary>
        /// Called with the name from GetSummarizationName, not the raw summarization.
        /// </summary>
        protected virtual string GetSummarizationAlias(string summarization) { return summarization; }

        /// <summary>The fields besides the summarizations: how the calculation took the values.</summary>
        protected virtual void AddAdditionalFields(IFieldsEdit Fields)
        {
            IFieldEdit field = new FieldClass();
            // The name actually used is stored back in dcMethodInfoFieldName, so values written
            // later go to the field that was created.
            dcMethodInfoFieldName = FindFreeFieldName(Fields, dcMethodInfoFieldName, m_wsType);
            field.Name = dcMethodInfoFieldName;
            field.AliasName = RMW.GetStr("IDS_DC_METHOD_FIELD_ALIAS", typeof(GPSpatialOverlayBase));
            field.Type = esriFieldType.esriFieldTypeString;
            field.Length = 50;
            Fields.AddField(field);
        }

        /// <summary>
        /// Called for every result after the summarization values are set and before the row is
        /// stored or inserted; when appending, the buffer is the overlay feature itself.
        /// </summary>
        protected virtual void SetAdditionFieldsValuesForSummary(IFeatureBuffer featureBuffer, IBADemoCalcSummary summary) { }
        #endregion

        #region helpers for the tools
        /// <summary>A summarization field as the calculation gives it: a double.</summary>
        protected void InitDefaultSummarizationField(IFieldEdit field)
        {
            // Nullable because rows without a summary get DBNull.
            field.Type = esriFieldType.esriFieldTypeDouble;
            field.IsNullable = true;
        }

        /// <summary>The name, or the name with a number after it, that no field of the list has.</summary>
        protected static string FindFreeFieldName(IFieldsEdit fields, string name, DBUtilities.WorkspaceType wsType)
        {
            // Shapefile field names are limited to 10 characters, others to 64. Example:
            // "POPULATION_DENSITY" in a shapefile starts as "POPULATION"; if that is taken, "_1"
            // does not fit after 18 characters, so the candidate is "POPULATI_1".
            int maxLength = wsType == DBUtilities.WorkspaceType.Shapefile ? 10 : 64;
            string candidate = name.Length > maxLength ? name.Substring(0, maxLength) : name;
            // The suffix number grows until FindField reports no field with the candidate name.
            for (int i = 1; ((IFields)fields).FindField(candidate) >= 0; i++)
            {
                string suffix = "_" + i;
                candidate = (name.Length + suffix.Length > maxLength ? name.Substring(0, maxLength - suffix.Length) : name) + suffix;
            }
            return candidate;
        }

        /// <summary>All the features of a new cursor of the provider.</summary>
        protected IEnumerable<IFeature> GetAllInputFeatures(ClonableCursorProvider<IFeatureCursor> cursorProvider)
        {
            // Every feature is held in memory; ExecuteFunction uses this only for the count.
            var features = new List<IFeature>();
            var cursor = cursorProvider.CloneCursor();
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                features.Add(f);
            return features;
        }
        #endregion

        #region validation
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // Base validation runs first, then the tool's own input check, then the checks of this
            // class.
            m_paramsSupport.Validate(paramvalues, updateValues, envMgr);
            bool bad = false;
            ValidateInputLayer();
            m_paramsSupport.TestGeometryType(IN_OVERLAY_LAYER, ValidInputParameterType, ref bad);
            m_paramsSupport.TestBoolParameter(IN_APPEND_DATA, ref bad);
            m_paramsSupport.TestBoolParameter(IN_SELECTED_FEATURES, ref bad);

            var summParam = m_paramsSupport.Name2Parameter(IN_SELECTED_SUMMARIZATIONS);
            // Skipped when the parameter is disabled or already bad, so an earlier message is not
            // replaced.
            if (summParam != null && summParam.Enabled && !m_paramsSupport.IsParameterBad(IN_SELECTED_SUMMARIZATIONS))
            {
                if (m_paramsSupport.IsParameterEmpty(IN_SELECTED_SUMMARIZATIONS))
                    m_paramsSupport.ParameterEmpty(IN_SELECTED_SUMMARIZATIONS);
                else if (summParam.Domain is IGPCodedValueDomain domain)
                {
                    // Each chosen value is checked against the coded domain; the first one not in
                    // it marks the parameter bad and ends the loop, so only one message is shown.
                    var mv = (IGPMultiValue)summParam.Value;
                    for (int i = 0; i < mv.Count; i++)
                        if (domain.MemberOf(mv.get_Value(i)).IsError())
                        {
                            m_paramsSupport.SetBadParameterText(IN_SELECTED_SUMMARIZATIONS, 0,
                                string.Format(RMW.GetStr("IDS_GP_VALUE_NOT_IN_DOMAIN", typeof(GPSpatialOverlayBase)), mv.get_Value(i).GetAsText()));
                            break;
                        }
                }
            }

            // Appended data goes into the overlay layer itself, so no output is needed then.
            bool append = AppendData;
            m_paramsSupport.EnableParameter(OUT_FEATURE_CLASS, !append);
            if (append) m_paramsSupport.SetGoodParameter(OUT_FEATURE_CLASS);
            // An empty output is reported only when the output is needed and has no other error.
            if (!append && !m_paramsSupport.IsParameterBad(OUT_FEATURE_CLASS) && m_paramsSupport.IsParameterEmpty(OUT_FEATURE_CLASS))
                m_paramsSupport.ParameterEmpty(OUT_FEATURE_CLASS);
            return m_paramsSupport.ParamMessages;
        }

        private bool AppendData
        {
            get
            {
                bool append;
                // Empty or unparsable text counts as false.
                return bool.TryParse(m_paramsSupport.GetGPValueAsText(IN_APPEND_DATA), out append) && append;
            }
        }
        #endregion

        #region run
        protected override bool InitFunction(IGPMessages messages)
        {
            m_messages = messages;
            m_OverlayLayer = m_paramsSupport.DecodeFeatureLayer(IN_OVERLAY_LAYER);
            m_SelectedSummarizations = m_paramsSupport.GetMultiValuesList(IN_SELECTED_SUMMARIZATIONS).Cast<string>().ToList();
            // The output location is parsed only when not appending; it fills m_wsType,
            // m_workspacePath, m_FCName and m_layerPath for field naming and output creation.
            if (!AppendData)
                GPFunctionUtilities.ParseOutputDEFeatureClass(m_paramsSupport.UnpackGPValue(OUT_FEATURE_CLASS), m_paramsSupport.EnvManager,
                    ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
            // A false result is returned when the layer could not be decoded.
            return m_OverlayLayer != null;
        }

        protected override void ExecuteFunction(IGPMessages messages)
        {
            bool append = AppendData;
            IFeatureClass overlayFC = m_OverlayLayer.FeatureClass;
            // The factory calls OverlayCursor each time, so every cursor uses the selection as it
            // stands then.
            var provider = new ClonableCursorProvider<IFeatureCursor>(() => OverlayCursor(overlayFC));
            // With no features, error 80310 is reported and nothing is created or changed.
            NumberOfFeatures = GetAllInputFeatures(provider).Count();
            if (NumberOfFeatures == 0)
            {
                messages.AddError(80310, MessageManager.GetMessage(80310));
                return;
            }

            PrepareDataSource();

            // The summarization fields: one for each chosen variable, named and typed as its source.
            var summaryFields = new List<KeyValuePair<string, IField>>();
            foreach (string summarization in m_SelectedSummarizations)
            {
                IField source = GetFieldByName(summarization);
                // An unknown summarization stops the run before any field is added or any output
                // is created.
                if (source == null)
                {
                    messages.AddError(80311, MessageManager.FormatMessage(80311, summarization));
                    return;
                }
                // The clone is edited so the tool's own field stays unchanged; the key keeps the
                // summarization name used to read values from the summary.
                IFieldEdit field = (IFieldEdit)((IClone)source).Clone();
                string name = GetSummarizationName(summarization);
                field.AliasName = GetSummarizationAlias(name);
                field.IsNullable = true;
                SetCorrectFieldScale(field, name);
                summaryFields.Add(new KeyValuePair<string, IField>(name, field));
            }

            IFeatureClass outFC;
            var outIndex = new int[summaryFields.Count];
            // When appending, a field of the same name in the overlay class is reused and
            // overwritten; missing fields are added to that class.
            if (append)
            {
                outFC = overlayFC;
                IFieldsEdit added = new FieldsClass();
                for (int i = 0; i < summaryFields.Count; i++)
                {
                    outIndex[i] = outFC.FindField(summaryFields[i].Value.Name);
                    if (outIndex[i] < 0)
                    {
                        outFC.AddField(summaryFields[i].Value);
                        outIndex[i] = outFC.FindField(summaryFields[i].Value.Name);
                    }
                }
            }
            else
            {
                // Names are made free against a copy of the overlay fields, so a summarization
                // that clashes with an overlay field gets a numbered suffix.
                IFieldsEdit fields = (IFieldsEdit)((IClone)overlayFC.Fields).Clone();
                var names = new string[summaryFields.Count];
                for (int i = 0; i < summaryFields.Count; i++)
                {
                    var field = (IFieldEdit)summaryFields[i].Value;
                    names[i] = FindFreeFieldName(fields, field.Name, m_wsType);
                    field.Name = names[i];
                    fields.AddField(field);
                }
                AddAdditionalFields(fields);
                outFC = CreateOutputFeatureClass((IFields)fields);
                for (int i = 0; i < names.Length; i++)
                    outIndex[i] = m_fieldMap.OrigName2FixedIndex(names[i]);
            }

            var calculate = GetDemoCalcMethod();
            ProgressorUtilities.SetRange(m_trackCancel, 0, NumberOfFeatures, 1);
            // An insert cursor is used only for a new output; appended rows are stored feature by
            // feature.
            IFeatureCursor insert = append ? null : outFC.Insert(true);
            foreach (var chunk in EnumChunksOfFeatures(provider))
            {
                foreach (var result in calculate(chunk))
                {
                    ProgressorUtilities.TrackCancel(m_trackCancel);
                    IFeatureBuffer buffer = append ? (IFeatureBuffer)result.Feature : outFC.CreateFeatureBuffer();
                    if (!append)
                    {
                        buffer.Shape = result.Feature.ShapeCopy;
                        TransferFeatureAttributes(result.Feature, buffer);
                    }
                    for (int i = 0; i < summaryFields.Count; i++)
                    {
                        // Values are looked up by the summarization name; a missing summary or a
                        // null value becomes DBNull.
                        object value = result.Summary == null ? null : result.Summary.get_Value(summaryFields[i].Key);
                        // A field whose index could not be found is skipped rather than written.
                        if (outIndex[i] >= 0) buffer.set_Value(outIndex[i], value ?? DBNull.Value);
                    }
                    SetAdditionFieldsValuesForSummary(buffer, result.Summary);
                    if (append) ((IFeature)buffer).Store();
                    else insert.InsertFeature(buffer);
                    ProgressorUtilities.DoStep(m_trackCancel);
                }
            }
            // Inserted rows are flushed only after all chunks are done.
            if (insert != null) insert.Flush();

            if (!append)
            {
                // The new output becomes a layer named after the output class, is saved as a layer
                // file when a path was given, and is added as an output.
                IFeatureLayer layer = new FeatureLayerClass { FeatureClass = outFC, Name = m_FCName };
                if (!string.IsNullOrEmpty(m_layerPath)) DBUtilities.SaveLayerFile(layer, m_layerPath);
                AddOutputItem(layer);
            }
        }

        /// <summary>The overlay features the run takes: the selected ones when asked (all when none is selected).</summary>
        private IFeatureCursor OverlayCursor(IFeatureClass overlayFC)
        {
            bool selectedOnly;
            bool.TryParse(m_paramsSupport.GetGPValueAsText(IN_SELECTED_FEATURES), out selectedOnly);
            var selection = m_OverlayLayer as IFeatureSelection;
            // Example: with UseSelectedFeatures true but nothing selected, the whole layer is
            // read.
            if (selectedOnly && selection != null && selection.SelectionSet.Count > 0)
            {
                ICursor cursor;
                selection.SelectionSet.Search(null, false, out cursor);
                return (IFeatureCursor)cursor;
            }
            return m_OverlayLayer.Search(null, false);
        }

        protected override void CleanUpFunction()
        {
            // Layer and messages are released before the base cleanup.
            m_OverlayLayer = null;
            m_messages = null;
            base.CleanUpFunction();
        }
        #endregion
    }

    /// <summary>Gives a new cursor over the same rows each time it is asked.</summary>
    public class ClonableCursorProvider<T>
    {
        /// <summary>
        /// The factory runs on each CloneCursor call, so every caller gets its own cursor from the
        /// start.
        /// </summary>
        private readonly Func<T> m_create;
        public ClonableCursorProvider(Func<T> create) { m_create = create; }
        public T CloneCursor() { return m_create(); }
    }

    /// <summary>A feature and the values of the variables calculated in it.</summary>
    public class DemocalcResult
    {
        /// <summary>
        /// Feature is the overlay feature the result belongs to; when appending, its values are
        /// overwritten and stored.
        /// </summary>
        public DemocalcResult(IFeature feature, IBADemoCalcSummary summary)
        {
            Feature = feature;
            Summary = summary;
        }

        public IFeature Feature { get; private set; }
        public IBADemoCalcSummary Summary { get; private set; }
    }
}
