/*
 * Builds a polygon feature class from a table of geography units, writing one feature for each
 * unique store/geography key whose geography ID the FeaturesProvider returns a shape for. It can
 * then dissolve those features by store. ExecuteFunction runs the steps in order.
 * CreateAdditionalFields chooses the input columns, and CreateOutputFeatureClass builds the schema
 * and fills m_fieldMap. A cursor pass groups the input rows into a dictionary keyed by store and
 * ID. WriteFieldValuesCollectionToOutFC then inserts the features in batches and records
 * geography-level pairs, and the optional dissolve replaces the output under the same name.
 * FillMetadata must run afterwards, because it reads the field map, the metadata object and the
 * fingerprints that ExecuteFunction sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BACommonInterfacesLib;
using dalraRa.BACommon.Utilities;
using ProgressHelper = dalraRa.BACommon.Utilities.ProgressHelper;
using FieldMapUtils = dalraRa.Common.FieldMapUtils;
using dalraRa.Common;
using static dalraRa.Common.BaseGPFunction;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using StdGeoLevelsMd = dalraRa.Common.MetadataValues.StdGeoLevelsMd;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Callers set the input properties, call ExecuteFunction, then read AnalysisFL and call
    /// FillMetadata; the instance keeps the field map and fingerprints between those calls.
    /// </summary>
    public class CreateTAFromGeographyLevelsBuilder : IOutputParameters
    {
        /// <summary>
        /// Size of the key groups that Partition produces; each group becomes one
        /// FeaturesProvider.GetFeatures request, so the provider never receives more IDs than this
        /// at once.
        /// </summary>
        protected const int GEOGRAPHY_UNITS_BATCH_COUNT = 500;
        /// <summary>
        /// Cap on copied input columns when AppendFields2ResultFC is set; a field count exactly
        /// equal to this triggers warning 80128 in ExecuteFunction.
        /// </summary>
        protected const int MAX_FIELDS_TO_APPEND = 250;
        protected const string AREA_DESC_FIELD_NAME = "AREA_DESC";
        /// <summary>
        /// Width of AREA_DESC; the geography ID written there is passed through
        /// GPSimpleRing.FitStringInFieldLength with this length.
        /// </summary>
        protected const int AREA_DESC_FIELD_LENGTH = 100;
        public const string LONG_DESCR = "TA_DESC";
        public const string BDS_FIELD_NAME = "NAMES";
        public const string GEO_LEVEL_ID_FIELD_NAME = "GL_ID";

        /// <summary>
        /// Translates the names given to GetOutputFields into the names and indexes of the created
        /// feature class; CreateOutputFeatureClass fills it, and every later lookup of an output
        /// field goes through it.
        /// </summary>
        private FieldMapUtils m_fieldMap = new FieldMapUtils();
        /// <summary>
        /// Set at the end of ExecuteFunction from whichever feature class the output layer finally
        /// holds, and handed on unchanged by FillMetadata.
        /// </summary>
        private ulong m_outputFingerprints;

        public ITable InGeographyUnitsTable { get; set; }
        public string InGeographyUnitsIdFieldName { get; set; }
        public IField InGeographyUnitsStoreIdField { get; set; }
        public string AnalysisFCName { protected get; set; }
        public IWorkspace AnalysisWS { protected get; set; }
        public ISpatialReference OutputSpatialReference { protected get; set; }
        /// <summary>
        /// Set early in ExecuteFunction to a new layer over the output class; after a dissolve it
        /// holds the dissolved class, renamed to AnalysisFCName.
        /// </summary>
        public IFeatureLayer AnalysisFL { get; protected set; }

        public bool AppendFields2ResultFC { get; set; }

        public IGPMessageManager MessageManager { get; set; }
        public ITrackCancel m_trackCancel { get; set; }
        public bool SummarizeFields { get; set; }
        public bool Dissolve { get; set; }
        /// <summary>
        /// Comma-separated "number-geoID" entries such as "12-A01,15-B07"; when non-empty and
        /// Dissolve is off, each inserted feature gets one metadata pair per entry instead of its
        /// own geography pair.
        /// </summary>
        public string ListOfDataFCOIDs { get; set; }
        public bool UseDataFC { get; set; }
        public GPCreateTAFromSubgeography.IFeaturesCollection FeaturesProvider { get; set; }
        public string DSLayerID { get; set; }

        /// <summary>
        /// Stays null until ExecuteFunction reaches the end of its try block; FillMetadata reads
        /// DSLayerID from it, so FillMetadata cannot run first.
        /// </summary>
        public StdGeoLevelsMd StdGeoLevelsMetadata { get; protected set; }

        /// <summary>
        /// Chooses the input columns that travel to the output. Their order matters: tableFieldIdx
        /// and each value list are filled by position, so item i of a value list belongs to field i
        /// here. Without AppendFields2ResultFC, only the ID field and, if set, the store ID field
        /// are cloned, in that order. With it, every non-OID, non-geometry column is cloned, up to
        /// the cap.
        /// </summary>
        protected IFields CreateAdditionalFields()
        {
            // With no input table, an empty set is returned, so the output holds only the shape
            // and fixed description fields.
            if (InGeographyUnitsTable == null)
            {
                return new FieldsClass();
            }
            IFieldsEdit fieldsClass = new FieldsClass();

            if (!AppendFields2ResultFC)
            {
                if (InGeographyUnitsTable != null && !string.IsNullOrEmpty(InGeographyUnitsIdFieldName))
                {
                    var idxFld = InGeographyUnitsTable.FindField(InGeographyUnitsIdFieldName);
                    var ingeoIDFld = InGeographyUnitsTable.Fields.Field[idxFld];
                    fieldsClass.AddField((IField)Utilities.Clone(ingeoIDFld));

                }
                if (InGeographyUnitsStoreIdField != null && !string.IsNullOrEmpty(InGeographyUnitsStoreIdField.Name))
                {
                    fieldsClass.AddField((IField)Utilities.Clone(InGeographyUnitsStoreIdField));
                }
            }
            else
            {
                var fields = InGeographyUnitsTable.Fields;
                // The cap is applied to the filtered sequence; with 300 columns, OID and shape are
                // dropped first and then the first 250 of the remaining 298 are taken.
                var fieldsCount = Math.Min(fields.FieldCount, MAX_FIELDS_TO_APPEND);
                var fieldsEnum = fields.AsEnumerable().Where(field => field.Type != esriFieldType.esriFieldTypeOID && field.Type != esriFieldType.esriFieldTypeGeometry).Take(fieldsCount);
 
                foreach (var fld in fieldsEnum)
                {
                    fieldsClass.AddField((IField)Utilities.Clone(fld));
                }
            }
            return fieldsClass;
        }

        /// <summary>
        /// Builds the output schema in a fixed order: polygon shape, the appended fields,
        /// AREA_DESC, TA_DESC, NAMES and, only when Dissolve is set, GL_ID. GL_ID receives each
        /// geography feature's OID, which WriteDissolvedGeoLevels2Metadata reads back, so the field
        /// is needed only on the dissolve path.
        /// </summary>
        protected IFields GetOutputFields(IFields m_fieldsToAppend)
        {
            ISpatialReference spatialRefOutCoord = OutputSpatialReference;

            IFieldsEdit fieldsClass = new FieldsClass();
            IFieldEdit fieldEdit = new FieldClass();
            IGeometryDefEdit geoDefEd = new GeometryDefClass();

            // Create the shape field.
            geoDefEd.GeometryType = esriGeometryType.esriGeometryPolygon;
            geoDefEd.GridCount = 1;
            geoDefEd.set_GridSize(0, 10.0);
            geoDefEd.AvgNumPoints = 2;
            geoDefEd.HasM = false;
            geoDefEd.HasZ = false;
            geoDefEd.SpatialReference = spatialRefOutCoord;
            fieldEdit = new FieldClass();
            fieldEdit.Name = "shape";
            fieldEdit.AliasName = "geometry";
            fieldEdit.Type = esriFieldType.esriFieldTypeGeometry;
            fieldEdit.GeometryDef = geoDefEd;
            fieldsClass.AddField(fieldEdit);
            if (m_fieldsToAppend != null)
            {
                for (int i = 0; i < m_fieldsToAppend.FieldCount; i++)
                {
                    // When summarizing, integer and single columns are widened to double, matching
                    // the double sums that ExecuteFunction accumulates for repeated keys.
                    if (SummarizeFields)
                    {
                        fieldsClass.AddField(ConverToCorrectFieldType(m_fieldsToAppend.Field[i]));
                    }
                    else
                    {
                        fieldsClass.AddField(m_fieldsToAppend.Field[i]);
                    }
                }
            }

            IFieldEdit fldAreaDescr = new FieldClass();
            fldAreaDescr.Type = esriFieldType.esriFieldTypeString;
            fldAreaDescr.Name = AREA_DESC_FIELD_NAME;
            fldAreaDescr.Length = AREA_DESC_FIELD_LENGTH;
            fieldsClass.AddField(fldAreaDescr);

            IFieldEdit fldLongDescr = new FieldClass();
            fldLongDescr.Type = esriFieldType.esriFieldTypeString;
            fldLongDescr.Name = LONG_DESCR;
            fldLongDescr.Length = 255;
            fieldsClass.AddField(fldLongDescr);

            IFieldEdit fldBDS = new FieldClass();
            fldBDS.Type = esriFieldType.esriFieldTypeString;
            fldBDS.Name = BDS_FIELD_NAME;
            fldBDS.Length = 255;
            fieldsClass.AddField(fldBDS);

            // WriteFieldValuesCollectionToOutFC looks GL_ID up only under Dissolve, so without it
            // geoLevelIndex stays -1 and nothing is written there.
            if (Dissolve)
            {
                IFieldEdit fldGeoLevelID = new FieldClass();
                fldGeoLevelID.Type = esriFieldType.esriFieldTypeInteger;
                fldGeoLevelID.Name = GEO_LEVEL_ID_FIELD_NAME;
                fldGeoLevelID.Length = 7;
                fieldsClass.AddField(fldGeoLevelID);
            }

            return fieldsClass;
        }

        /// <summary>
        /// Creates a Field object with the appropriate type based on the original <paramref name="field"/>
        /// 
        /// The following types are mapped to Double Fields:
        /// 1) esriFieldTypeSmallInteger
        /// 2) esriFieldTypeInteger
        /// 3) esriFieldTypeSingle
        /// 
        /// All other types are cloned from the original <paramref name="field"/>
        /// </summary>
        /// <param name="field">The original field</param>
        /// <returns>A new field with the appropriate data types</returns>
        protected IField ConverToCorrectFieldType(IField field)
        {
            // Make a new field that's a clone of the current field
            IField retField =
                (((IClone) field).Clone() as IField);
            // Only these three types change, to double with precision 20 and scale 3; Double,
            // String and every other type come back as an unchanged clone, so their values are
            // written as read.
            switch (field.Type)
            {
                case esriFieldType.esriFieldTypeSmallInteger:
                case esriFieldType.esriFieldTypeInteger:
                case esriFieldType.esriFieldTypeSingle:
                    {
                        // then switch the type to double
                        ((IFieldEdit)retField).Type = esriFieldType.esriFieldTypeDouble;
                        ((IFieldEdit)retField).Precision = 20;
                        ((IFieldEdit)retField).Scale = 3;
                        break;
                    }
            }
            return retField;
        }

        /// <summary>
        /// Creates AnalysisFCName in AnalysisWS, which must be a feature workspace, and records the
        /// original-to-created name mapping in m_fieldMap; it has to run before any
        /// OrigName2FixedName lookup.
        /// </summary>
        private IFeatureClass CreateOutputFeatureClass(IFields fieldsToAppend)
        {
            var resultFW = AnalysisWS as IFeatureWorkspace;
            IFields shapeToOutputFieldsMap;
            var outputFields = GetOutputFields(fieldsToAppend);
            var featureClass = DBUtilities.CreateFeatureClass(resultFW, AnalysisFCName, outputFields, out shapeToOutputFieldsMap);

            m_fieldMap.Parse(featureClass, outputFields, shapeToOutputFieldsMap);

            return featureClass;
        }
        /// <summary>
        /// Runs the whole build in three progress phases weighted 5, 85 and 0.1: grouping the input
        /// rows, writing the features, and the optional dissolve plus saving. The input cursor is
        /// released and garbage collection is forced in finally, even when a phase throws.
        /// </summary>
        public void ExecuteFunction(IGPMessages messages)
        {
            var inRowsCount = InGeographyUnitsTable.RowCount(null);
            var progressHandler = new ProgressHelper.ProgressHandler(m_trackCancel);

            progressHandler.AddIteration(
                RMW.GetStr("IDS_CREATING_TRADE", this),
                inRowsCount,
                5);
            progressHandler.AddIteration(
                RMW.GetStr("IDS_WRITE_OUTPUT_FEATURES", this),
                inRowsCount,
                85);
            progressHandler.AddSingleAction(
                RMW.GetStr("IDS_SAVING_LAYER", this),
                0.1);
            progressHandler.FinishInitialize();
            var progressActionsEnumerator = progressHandler.Actions.GetEnumerator();
            // The enumerator walks the three actions in the order they were added; each MoveNext
            // below has to line up with the next phase, and Current is cast to IIteration only in
            // the two iteration phases.
            progressActionsEnumerator.MoveNext();
            progressActionsEnumerator.Current.Start();

            var additionalFields = CreateAdditionalFields();
            var additionalFieldsIdx = new FieldsIndexes(additionalFields);
            var analysisFC = CreateOutputFeatureClass(additionalFields);

            // The layer is published right away; the dissolve branch later swaps its feature class
            // in place.
            var analysisFL = new FeatureLayerClass();
            analysisFL.FeatureClass = analysisFC;
            AnalysisFL = analysisFL;

            IFeatureClass dissolveFC = null;

            // tableFieldIdx[i] is the input table column of additionalFields field i, so row
            // values can be read by output position; a name missing from the table gives -1.
            var tableFieldIdx = new int[additionalFields.FieldCount];
            for (var i = 0; i < additionalFields.FieldCount; i++)
            {
                tableFieldIdx[i] = InGeographyUnitsTable.Fields.FindField(additionalFields.Field[i].Name);
            }

            // Hitting the cap exactly is taken as a sign that columns may have been dropped; a
            // table with 251 usable columns and one with exactly 250 both produce the warning.
            if (AppendFields2ResultFC && additionalFields.FieldCount == MAX_FIELDS_TO_APPEND)
            {
                MessageManager.AddMessage2Args(
                                esriGPMessageType.esriGPMessageTypeWarning,
                                80128,
                                additionalFields.FieldCount.ToString(),
                                MAX_FIELDS_TO_APPEND.ToString(),
                                messages);
            }

            ICursor geoUnitsTableCursor = null;
            // Counters for the report logged after writing; Nullify resets them before counting
            // starts.
            var processingResults = new GPCreateTAFromGeographyLevels.ProcessingStatistics();
            processingResults.Nullify();
            
            try
            {
                var stdGeoLevelsMetadata = new StdGeoLevelsMd { DSLayerID = DSLayerID, UseDataFC = UseDataFC };

                // Maps each "store_&_id" key to the field values of the first row with that key,
                // later updated in place by summation.
                var htGeographyUnitIdsToFieldValuesCollection = new Dictionary<string, List<GluTableFieldValue>>();
                                
                geoUnitsTableCursor = InGeographyUnitsTable.Search(null, false);
                var idxCurrIdFieldName = InGeographyUnitsTable.FindField(InGeographyUnitsIdFieldName);
                // -1 means there is no store field; the key then starts with an empty string.
                var idxCurrStoreIdFieldName = InGeographyUnitsStoreIdField == null ? -1 : InGeographyUnitsTable.FindField(InGeographyUnitsStoreIdField.Name);
                IRow geoUnitRow;
                while ((geoUnitRow = geoUnitsTableCursor.NextRow()) != null)
                {
                    var currIdFldValue = geoUnitRow.Value[idxCurrIdFieldName];
                    // Rows with a null geography ID are skipped entirely and not counted in
                    // GeometryUnitsTableRecordCount.
                    if (currIdFldValue == DBNull.Value)
                    {
                        continue;
                    }
                    var currStoreIdFieldValue = idxCurrStoreIdFieldName == -1 ? null : geoUnitRow.Value[idxCurrStoreIdFieldName];
                                   
                    // Store 42 and ID "06001" give "42_&_06001"; without a store field, the null
                    // value concatenates as empty, giving "_&_06001".
                    // WriteFieldValuesCollectionToOutFC rebuilds this key from the store list and
                    // poly.ID, so both places must use the same separator.
                    var storeIdIdStr = currStoreIdFieldValue + "_&_"+ currIdFldValue;
                    // For a repeated key, only summation happens; without SummarizeFields, later
                    // rows are dropped and the first row's values are kept.
                    if (htGeographyUnitIdsToFieldValuesCollection.ContainsKey(storeIdIdStr))
                    {
                      
                        if (SummarizeFields)
                        {
                            var fieldsColl = htGeographyUnitIdsToFieldValuesCollection[storeIdIdStr];
                            // Adds the current row into the stored value: a first row of 100
                            // followed by 50 leaves 150. A null in the current row is skipped, and
                            // a stored null counts as 0, so a stored null followed by 40 leaves
                            // 40.
                            foreach (var val in fieldsColl.Where(x => x.UsedFromSummarization))
                            {
                                var indexOfField = additionalFieldsIdx[val.GluTableFieldName];
                                var indexOfFieldInTable = tableFieldIdx[indexOfField];
                                var rowValue = geoUnitRow.Value[indexOfFieldInTable];
                                if (rowValue == DBNull.Value)
                                {
                                    continue;
                                }
                                var valAlreadyInColl = Convert.ToDouble(rowValue);
                                var valToAppend = val.Value == DBNull.Value ? 0 : Convert.ToDouble(val.Value);
                                val.Value = valAlreadyInColl + valToAppend;
                            }
                        }
                    }
                    else
                    {
                        // The progress step is taken only for new keys, so this iteration can end
                        // short of inRowsCount when rows repeat or have null IDs.
                        processingResults.GluTableUniqueIdCount++;

                        List<GluTableFieldValue> newFieldValues;
                        GetFieldValuesCollection(geoUnitRow, additionalFields, tableFieldIdx, out newFieldValues);
                        (progressActionsEnumerator.Current as ProgressHelper.IIteration).DoStep();
                        htGeographyUnitIdsToFieldValuesCollection.Add(storeIdIdStr, newFieldValues);
                    }
                    // Counts every row with a non-null ID, duplicates included.
                    processingResults.GeometryUnitsTableRecordCount++;
                }
                progressActionsEnumerator.Current.Finish();

                progressActionsEnumerator.MoveNext();
                progressActionsEnumerator.Current.Start();

                // write to the analysisFC
                int nCoincidentID;
                // These are positions in additionalFields and so in every value list; without
                // AppendFields2ResultFC the ID is at 0 and the store ID at 1.
                var currStoreIdFieldIdx = InGeographyUnitsStoreIdField != null ?
                    additionalFieldsIdx[InGeographyUnitsStoreIdField.Name] : -1;
                var currIdFieldIdx = additionalFieldsIdx[InGeographyUnitsIdFieldName];
                WriteFieldValuesCollectionToOutFC(htGeographyUnitIdsToFieldValuesCollection, currIdFieldIdx, currStoreIdFieldIdx,
                     stdGeoLevelsMetadata, analysisFC, out nCoincidentID, progressActionsEnumerator.Current as ProgressHelper.IIteration);
                // Receives the number of features actually inserted, not the number of dictionary
                // keys.
                processingResults.CoincidentIdCount = nCoincidentID;

                // write results to log
                var strPR = "*******************\nProcessing results:\n";
                strPR += processingResults.GetStatReport();
                strPR += "*******************\n";
                messages.AddMessage(strPR);

                progressActionsEnumerator.Current.Finish();

                progressActionsEnumerator.MoveNext();
                progressActionsEnumerator.Current.Start();
                // Merges the output features that share a store ID. The other appended fields plus
                // TA_DESC and NAMES are transfer fields, and the names of the summed fields are
                // passed for summarizing. This branch dereferences InGeographyUnitsStoreIdField,
                // so it needs a store field.
                if (Dissolve)
                {
                    var dissolveFieldsFields = new FieldsClass();
                    dissolveFieldsFields.AddField(InGeographyUnitsStoreIdField);
                    var outputDissolveFields = new FieldsClass();
                    for (var i = 0; i < additionalFields.FieldCount; i++)
                    {
                        if (InGeographyUnitsStoreIdField.Name != additionalFields.Field[i].Name)
                        {
                            outputDissolveFields.AddField(additionalFields.Field[i]);
                        }
                    }
                    // Output names are translated through m_fieldMap because the created class may
                    // use different names; a field that is not found is left out of the transfer
                    // list.
                    var longDescrfldIdx = analysisFL.FeatureClass.FindField(m_fieldMap.OrigName2FixedName(LONG_DESCR));
                    var bdsFldIdx = analysisFL.FeatureClass.FindField(m_fieldMap.OrigName2FixedName(BDS_FIELD_NAME));
                    if (longDescrfldIdx != -1)
                    {
                        outputDissolveFields.AddField(analysisFL.FeatureClass.Fields.Field[longDescrfldIdx]);
                    }
                    if (bdsFldIdx != -1)
                    {
                        outputDissolveFields.AddField(analysisFL.FeatureClass.Fields.Field[bdsFldIdx]);
                    }

                    // set transfer Fields here
                    dissolveFC = GPFunctionUtilities.RunGPDissolve(analysisFL.FeatureClass,
                        dissolveFieldsFields, //inputFields,
                        outputDissolveFields, //transferFields,
                        htGeographyUnitIdsToFieldValuesCollection.Values.SelectMany(v => v).Where(v => v.UsedFromSummarization).Select(v => v.GluTableFieldName).ToList());

                    // Must run before the Delete below, because it queries the undissolved
                    // features for their geography IDs and GL_ID values.
                    WriteDissolvedGeoLevels2Metadata(dissolveFC, analysisFL.FeatureClass,
                        stdGeoLevelsMetadata, analysisFC);

                    // The name is captured so the dissolved class can take over the deleted
                    // output's name; the layer is disconnected before the swap and reconnected
                    // after it, and failures of either are ignored.
                    var fcName = AnalysisFCName;
                    (analysisFL.FeatureClass as IDataset).Delete();
                    if (analysisFL.FeatureClass != null)
                    {
                        if (Marshal.IsComObject(analysisFL.FeatureClass)) Marshal.ReleaseComObject(analysisFL.FeatureClass);
                    }
                    try
                    {
                        (analysisFL as IDataLayer2).Disconnect();
                    }
                    catch { }
                    (dissolveFC as IDataset).Rename(fcName);
                    analysisFL.FeatureClass = dissolveFC;
                    try
                    {
                        (analysisFL as IDataLayer2).Connect(null);
                    }
                    catch { }
                }

                // Published whether or not a dissolve ran; FillMetadata decides whether to pass it
                // on.
                StdGeoLevelsMetadata = stdGeoLevelsMetadata;

                // Fingerprints come from whatever class the layer holds now, the dissolved one
                // when Dissolve is set.
                m_outputFingerprints = Utilities.GetFCFingerprints(analysisFL.FeatureClass);

                progressActionsEnumerator.Current.Finish();

            }
            finally
            {
                if (geoUnitsTableCursor != null)
                {
                    if (Marshal.IsComObject(geoUnitsTableCursor)) Marshal.ReleaseComObject(geoUnitsTableCursor);
                }
                // Forces collection twice around the finalizer wait so that COM wrappers still
                // unreleased are finalized before returning.
                GC.Collect(); //trying to release all com objects
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        /// <summary>
        /// Copies the results into metaValues and relies on ExecuteFunction having run; IDField and
        /// AreaIDField both receive the output-side name of the geography ID field.
        /// </summary>
        public void FillMetadata(MetadataValues metaValues)
        {
            metaValues.IDField = m_fieldMap.OrigName2FixedName(InGeographyUnitsIdFieldName);
            metaValues.AreaIDField = m_fieldMap.OrigName2FixedName(InGeographyUnitsIdFieldName);
            metaValues.FeatureLayer = AnalysisFL;
            // Geography-level pairs are handed on only when DSLayerID is non-empty and no dissolve
            // ran; otherwise null is set, so pairs written on the dissolve path do not reach
            // metaValues here.
            if (StdGeoLevelsMetadata.DSLayerID != "" && !Dissolve)
            {
                metaValues.StdGeoLevelMetadata = StdGeoLevelsMetadata;
            }
            else
            {
                metaValues.StdGeoLevelMetadata = null;
            }
            metaValues.LongDescriptionFieldName = m_fieldMap.OrigName2FixedName(LONG_DESCR);
            metaValues.Fingerprints = m_outputFingerprints;
        }


        /// <summary>
        /// Writes OID-s of original geography units into the metadata
        /// </summary>
        /// <param name="dissolvedFC"></param>
        /// <param name="sourceFC"></param>
        /// <param name="stdGeoLevelsMetadata"></param>
        protected void WriteDissolvedGeoLevels2Metadata(
            IFeatureClass dissolvedFC,
            IFeatureClass sourceFC,
            StdGeoLevelsMd stdGeoLevelsMetadata,
            IFeatureClass outFeatureClass)
        {
            // No dissolved FC or no ingeo layer?  nothing to do
            if (dissolvedFC == null || sourceFC == null)
            {
                return;
            }

            // Ingeo store ID not found?  nothing to do (everything will be in dissolved FC anyway)
            var sourceStoreIDIndex = InGeographyUnitsStoreIdField == null ?
                -1 : dissolvedFC.FindField(InGeographyUnitsStoreIdField.Name);
            if (sourceStoreIDIndex == -1)
            {
                return;
            }

            // Ingeo ID not fount?  nothing to do - should mean that dissolve failed.
            var sourceIDIndex = sourceFC.FindField(InGeographyUnitsIdFieldName);
            if (sourceIDIndex == -1)
            {
                return;
            }

            // find geo level ID field
            var geoLevelIDFieldName = m_fieldMap.OrigName2FixedName(GEO_LEVEL_ID_FIELD_NAME);
            // GL_ID is looked up on outFeatureClass, but the index is used on sourceFC features;
            // ExecuteFunction passes the same class for both.
            var geoLevelIDIndex = outFeatureClass.FindField(geoLevelIDFieldName);
            if (geoLevelIDIndex == -1)
            {                
                return;
            }

            // We need to filter our sourceFC
            //we get dissolved fature, and build a string from all values 
            IFeatureCursor dissolvedFeatureCursor = dissolvedFC.Search(new QueryFilterClass(), true);
            IFeature dissolvedFeature = null;
            while ((dissolvedFeature = dissolvedFeatureCursor.NextFeature()) != null)
            {
                // Each dissolved feature carries one store ID; every source feature with that
                // store ID is one of the units merged into it.
                string dissolveStoreIDValue = Convert.ToString(dissolvedFeature.Value[sourceStoreIDIndex]);

                var storeIdDissolvedID = dissolvedFeature.OID;

                //we build a filter string to get source features only based on stringID
                IQueryFilter sourceFilter = new QueryFilterClass();
                var fieldType = dissolvedFC.Fields.Field[sourceStoreIDIndex].Type;
                // String store IDs are quoted with doubled apostrophes, so O'Hare becomes
                // StoreField='O''Hare'; values of other types are inserted bare.
                if (fieldType == esriFieldType.esriFieldTypeString)
                {
                    sourceFilter.WhereClause = InGeographyUnitsStoreIdField.Name + "='" + dissolveStoreIDValue.Replace("'", "''") + "'";
                }
                else
                {
                    sourceFilter.WhereClause = InGeographyUnitsStoreIdField.Name + "=" + dissolveStoreIDValue;
                }

                // find geo level ID field
                sourceFilter.SubFields = InGeographyUnitsIdFieldName + "," + geoLevelIDFieldName;

                // Each matching source feature adds one pair (dissolved OID, GL_ID value,
                // geography ID); dissolved feature 3 built from two units therefore gives two
                // pairs keyed "3".
                IFeatureCursor sourceFeatureCursor = sourceFC.Search(sourceFilter, true);
                IFeature sourceFeature = null;
                while ((sourceFeature = sourceFeatureCursor.NextFeature()) != null)
                {
                    var sourceStreingID = Convert.ToString(sourceFeature.Value[sourceIDIndex]);

                    var geoLevelValue = Convert.ToInt32(sourceFeature.Value[geoLevelIDIndex]);

                    stdGeoLevelsMetadata.AddPair(storeIdDissolvedID.ToString(), geoLevelValue, sourceStreingID);
                }
                // Each per-feature source cursor is released before the next dissolved feature is
                // read.
                if (Marshal.IsComObject(sourceFeatureCursor)) Marshal.ReleaseComObject(sourceFeatureCursor);
            }
            if (Marshal.IsComObject(dissolvedFeatureCursor)) Marshal.ReleaseComObject(dissolvedFeatureCursor);
        }

        /// <summary>
        /// Collects all fields in original geography layer that we need to appsend to output
        /// layer along with all field values
        /// </summary>
        /// <param name="tableRow"></param>
        /// <param name="m_fieldsToAppend"></param>
        /// <param name="idxFieldToAppendInTable"></param>
        /// <param name="newFieldValuesCollection"></param>
        private void GetFieldValuesCollection(IRow tableRow,
            IFields m_fieldsToAppend,
            int[] idxFieldToAppendInTable, out List<GluTableFieldValue> newFieldValuesCollection)
        {
            // Builds one value per additional field, in the same order as the fields, and marks
            // which values are summed for repeated keys.
            newFieldValuesCollection = new List<GluTableFieldValue>();
            var currStoreIdFieldName = InGeographyUnitsStoreIdField != null ? InGeographyUnitsStoreIdField.Name : string.Empty;
            for (int i = 0; i < idxFieldToAppendInTable.Length; i++)
            {
                IField field = m_fieldsToAppend.Field[i];
                GluTableFieldValue fldVal = new GluTableFieldValue();
                fldVal.GluTableFieldName = field.Name;
                // Numeric fields are marked for summation only when SummarizeFields is set, and
                // never for the geography ID or store ID fields, because those form the key.
                if (DBUtilities.IsFieldNumeric(field) && SummarizeFields)
                {
                    if (InGeographyUnitsIdFieldName != field.Name && currStoreIdFieldName != field.Name)
                    {
                        fldVal.UsedFromSummarization = true;
                    }
                    else
                    {
                        fldVal.UsedFromSummarization = false;
                    }
                }
                else
                {
                    fldVal.UsedFromSummarization = false;
                }
                // Stored as read, which may be DBNull; the summation loop and
                // ConvertToCorrectNumericDatatype deal with that later.
                fldVal.Value = tableRow.Value[idxFieldToAppendInTable[i]];
                newFieldValuesCollection.Add(fldVal);
            }
        }

        /// <summary>
        /// Inserts the features in load mode, one batch of keys at a time. For each geography ID in
        /// the batch it asks the provider for shapes, then writes one feature per store that shares
        /// the returned shape. totalCOincidentID receives the number of inserted features, and the
        /// progress iteration advances once per returned polygon.
        /// </summary>
        private void WriteFieldValuesCollectionToOutFC(Dictionary<string,
            List<GluTableFieldValue>> htOutRecords,
            int nCurrIdFieldValIdx,
            int nCurrStoreIdFieldValIdx,
            StdGeoLevelsMd stdGeoLevelsMetadata,
            IFeatureClass outFeatureClass,
            out int totalCOincidentID,
            ProgressHelper.IIteration progressIteration)
        {
            totalCOincidentID = 0;
            // The buffer and insert cursor are released by the AutoCleanup scopes on exit,
            // including when an insert throws.
            using (new FeatureClassLoadMode(outFeatureClass))
            {
                var m_outFeatureBuffer = outFeatureClass.CreateFeatureBuffer();
                var m_outFeatureCursor = outFeatureClass.Insert(false);
                using (new AutoCleanup(() => { if (Marshal.IsComObject(m_outFeatureBuffer)) Marshal.ReleaseComObject(m_outFeatureBuffer); }))
                using (new AutoCleanup(() => { if (Marshal.IsComObject(m_outFeatureCursor)) Marshal.ReleaseComObject(m_outFeatureCursor); }))
                {
                    var totalProcessedPolys = 0;

                    // Output indexes are resolved once through m_fieldMap; -1 means the field is
                    // absent and its write is skipped.
                    var longDescrfldIdx = m_outFeatureCursor.FindField(m_fieldMap.OrigName2FixedName(LONG_DESCR));
                    var areaDescrFldIdx = m_outFeatureCursor.FindField(m_fieldMap.OrigName2FixedName(AREA_DESC_FIELD_NAME));
                    var bdsFldIdx = m_outFeatureCursor.FindField(m_fieldMap.OrigName2FixedName(BDS_FIELD_NAME));
                    int geoLevelIndex = -1;
                    if (Dissolve)
                    {
                        geoLevelIndex = m_outFeatureCursor.FindField(m_fieldMap.OrigName2FixedName(GEO_LEVEL_ID_FIELD_NAME));
                    }

                    ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_WRITE_OUTPUT_FEATURES", this));
                    foreach (var keysBatch in htOutRecords.Keys.Partition(GEOGRAPHY_UNITS_BATCH_COUNT))
                    {
                        // Maps each geography ID in the batch to every store ID that shares it, so
                        // one returned polygon is written once per store; keys "A_&_06001" and
                        // "B_&_06001" give 06001 mapped to [A, B].
                        var polysStoresIdsCollection =
                            new Dictionary<string, List<string>>();
                        var geoUnitsIdsList = new List<string>(GEOGRAPHY_UNITS_BATCH_COUNT);
                        foreach (var top in keysBatch)
                        {
                            var val = htOutRecords[top];
                            var curFVID = val[nCurrIdFieldValIdx];
                            // The ID goes into the request list as it is; the provider quotes it for
                            // its own query. The returned poly.ID then finds its stores below.
                            string curFVIDStr = Convert.ToString(curFVID.Value);
                            geoUnitsIdsList.Add(curFVIDStr);
                            if (polysStoresIdsCollection.ContainsKey(curFVIDStr))
                            {
                                if (nCurrStoreIdFieldValIdx == -1)
                                {
                                    // An empty string stands for "no store field", matching the
                                    // empty prefix of keys built in ExecuteFunction.
                                    polysStoresIdsCollection[curFVIDStr].Add(string.Empty);
                                }
                                else
                                {
                                    var fldVal = val[nCurrStoreIdFieldValIdx];
                                    polysStoresIdsCollection[curFVIDStr].Add(Convert.ToString(fldVal.Value));
                                }
                                
                            }
                            else
                            {
                                var newStoresCollection = new List<string>();
                                if (nCurrStoreIdFieldValIdx == -1)
                                {
                                    newStoresCollection.Add(string.Empty);
                                }
                                else
                                {
                                    var fldVal = val[nCurrStoreIdFieldValIdx];
                                    newStoresCollection.Add(Convert.ToString(fldVal.Value));
                                }
                                polysStoresIdsCollection.Add(curFVIDStr, newStoresCollection);
                            }
                        }

                        // Returned features are matched by poly.ID against the string form of the
                        // requested IDs; an ID absent from polysStoresIdsCollection or a rebuilt
                        // key absent from htOutRecords makes the indexer throw
                        // KeyNotFoundException.
                        var features = FeaturesProvider.GetFeatures(geoUnitsIdsList);
                        foreach (GPCreateTAFromSubgeography.FeatureData poly in features)
                        {
                            foreach (var storeID in polysStoresIdsCollection[poly.ID])
                            {
                                var storeIdFldValue = storeID;
                                var key = storeIdFldValue + "_&_" + poly.ID;
                                var val = htOutRecords[key];
                                var geoRing = poly.ShapeCopy;
                                m_outFeatureBuffer.Shape = geoRing;
                                totalProcessedPolys++;
                                // TA_DESC reads, for example, "TA from geography Layer : 06001".
                                var longDescrVal = string.Format("{0} : {1}", "TA from geography Layer", poly.ID);
                                foreach (var fldVal in val)
                                {
                                    // Values whose field has no output counterpart give a negative
                                    // index and are skipped.
                                    var idxInFeatureBuffer = m_fieldMap.OrigName2FixedIndex(fldVal.GluTableFieldName);
                                    if (idxInFeatureBuffer >= 0)
                                    {
                                        // Summed values are converted to the output column's
                                        // numeric type; other values are assigned as is, and a
                                        // rejected value is logged and rethrown as BAGPException
                                        // 80125.
                                        if (fldVal.UsedFromSummarization)
                                        {
                                            var numVal = ConvertToCorrectNumericDatatype(
                                                m_outFeatureBuffer.Fields.Field[idxInFeatureBuffer], fldVal.Value);
                                            m_outFeatureBuffer.Value[idxInFeatureBuffer] = numVal;
                                        }
                                        else
                                        {
                                            try
                                            {
                                                m_outFeatureBuffer.Value[idxInFeatureBuffer] = fldVal.Value;
                                            }
                                            catch(Exception ex)
                                            {
                                                Logger.Trace("Failed to set value `" +
                                                    fldVal.Value + " to field `" +
                                                    fldVal.GluTableFieldName + "` [" +
                                                    m_outFeatureBuffer.Fields.Field[idxInFeatureBuffer].Type + "]");
                                                throw new BAGPException(80125, ex);
                                            }
                                        }
                                    
                                        // The description fields are set inside the per-value
                                        // loop, so they are written only when at least one value
                                        // maps to an output field.
                                        if (longDescrfldIdx != -1)
                                        {
                                            m_outFeatureBuffer.Value[longDescrfldIdx] = longDescrVal;
                                        }
                                        if (areaDescrFldIdx != -1)
                                        {
                                            // AREA_DESC holds the geography ID fitted to 100
                                            // characters.
                                            m_outFeatureBuffer.Value[areaDescrFldIdx] = 
                                                GPSimpleRing.FitStringInFieldLength(poly.ID, AREA_DESC_FIELD_LENGTH);
                                        }
                                        if (bdsFldIdx != -1)
                                        {
                                            m_outFeatureBuffer.Value[bdsFldIdx] = poly.Name;
                                        }

                                        if (geoLevelIndex != -1)
                                        {
                                            // GL_ID receives the geography feature's OID, which
                                            // WriteDissolvedGeoLevels2Metadata reads back after
                                            // the dissolve.
                                            m_outFeatureBuffer.Value[geoLevelIndex] = poly.OID;
                                        }
                                    }
                                }
                                object oid = m_outFeatureCursor.InsertFeature(m_outFeatureBuffer);
                                // Without a dissolve, the pairs link each new output OID to its
                                // source; with one, they are built later from the dissolved
                                // features.
                                if (!Dissolve)
                                {
                                    if (string.IsNullOrEmpty(ListOfDataFCOIDs))
                                    {
                                        // With a single data source the pair is (output OID,
                                        // geography OID, geography ID).
                                        stdGeoLevelsMetadata.AddPair(oid.ToString(), poly.OID, poly.ID);
                                    }
                                    else
                                    {
                                        // this is when we have more then one data fc; cleared
                                        // once, at the first feature (UseDataFC is turned off
                                        // below), so the pairs of the features before stay
                                        if (stdGeoLevelsMetadata.UseDataFC)
                                            stdGeoLevelsMetadata.Clear();
                                        // An entry such as "12-A01" gives the pair (output OID,
                                        // 12, "A01"). An entry without '-' throws FormatException,
                                        // and one with a non-numeric prefix is skipped. Every
                                        // inserted feature receives the full list of pairs.
                                        string[] oids = ListOfDataFCOIDs.Split(",".ToCharArray());

                                        foreach (var removable in oids)
                                        {
                                            int n = removable.IndexOf('-');
                                            if (n < 0)
                                                throw new System.FormatException("ListOfDataFCOIDs string has invalid format");
                                            string strDataFCOID = removable.Substring(0, n);
                                            string geoID = removable.Substring(n + 1);
                                            int dataFCOID = -1;
                                            if (int.TryParse(strDataFCOID, out dataFCOID))
                                            {

                                                stdGeoLevelsMetadata.AddPair(oid.ToString(), dataFCOID, geoID);
                                            }
                                        }

                                        stdGeoLevelsMetadata.UseDataFC = false;
                                    }
                                }
                            }
                            // One step per returned polygon, however many stores share it.
                            progressIteration.DoStep();
                        }
                    }
                    // Adds the number of features inserted across all batches.
                    totalCOincidentID += totalProcessedPolys;
                }
            }
        }

        /// <summary>
        /// Converts a summed value to the output column's numeric type, turning 150.0 into 150 for
        /// an Integer column; Convert.ToInt32 rounds half to even, so 2.5 becomes 2. Column types
        /// outside these four yield null.
        /// </summary>
        protected object ConvertToCorrectNumericDatatype(IField field, object obj)
        {
            object retObj = null;
            switch (field.Type)
            {
                case esriFieldType.esriFieldTypeSmallInteger:
                    {
                        retObj = Convert.ToInt32(obj);
                        break;
                    }
                case esriFieldType.esriFieldTypeInteger:
                    {
                        retObj = Convert.ToInt32(obj);
                        break;
                    }
                case esriFieldType.esriFieldTypeSingle:
                    {
                        retObj = Convert.ToSingle(obj);
                        break;
                    }
                case esriFieldType.esriFieldTypeDouble:
                    {
                        retObj = Convert.ToDouble(obj);
                        break;
                    }
            }
            return retObj;
        }
    }
}
