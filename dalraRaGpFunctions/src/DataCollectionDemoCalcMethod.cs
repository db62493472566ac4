using System;
using System.Collections.Generic;
using System.Linq;
using BABusinessObjectsLib;
using dalraRa.Common;
using dalraRa.ReportingRuntime;
using dalraRa.ReportTemplates;
using dalraRa.Shared;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using BDSLib;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// See interface description BADemoCalcMethodGE.cs
    /// </summary>
    public class DataCollectionDemoCalcMethod : IBADemoCalcMethodGE
    {
        /// <summary>
        /// Keyed by data collection name; each inner map groups the requested variables by the
        /// calculator that holds their field, so each calculator's data source is queried once per
        /// data collection.
        /// </summary>
        private Dictionary<string, Dictionary<DemographicMeta, List<string>>> m_dc2vars; // the first level contains DCs, the second level represents the calculators and contains a list of the variables that this calculator must execute (so that the data source does not have to be used multiple times.)
        /// <summary>
        /// Maps the full variable name, including its data collection prefix, to the field found
        /// for it; when several calculators hold the field, the last one searched wins.
        /// </summary>
        private Dictionary<string, FieldMeta> m_varName2Field;
        private IFeatureClass m_boundaryFC;
        /// <summary>
        /// Filled by CalculateFeatures for its own call and indexed in step with the geometry
        /// array; a direct CalculateGeoms call finds it null and calculates by shape.
        /// </summary>
        private int[] m_boundaryOIDs;

        /// <summary>
        /// A variable whose field no calculator of its data collection holds is dropped silently
        /// and never appears in any result.
        /// </summary>
        public DataCollectionDemoCalcMethod(IEnumerable<Variable> dcVariables)
        {
            m_dc2vars = new Dictionary<string, Dictionary<DemographicMeta, List<string>>>();
            m_varName2Field = new Dictionary<string, FieldMeta>();

            //loop through all data collections containing the variables.
            var groups = from var in dcVariables
                         group var.Name by var.DataCollection into g //<- group all needed variables by their data collection
                         //temporarily store them as arrays since the query results are lazy enumerables, otherwise they would have to be requeried for every concurrent calculation
                         select new MyTuple<string, string[]>(g.Key, g.ToArray());

            // Add throws on a duplicate key, but the grouping yields each data collection name
            // only once.
            foreach (MyTuple<string, string[]> dcEntry in groups)
            {
                FusionReportMeta fusionReportMeta = DataCollectionHelper.GetDataCollection(dcEntry.DataCollectionName, null);
                Dictionary<DemographicMeta, List<string>> variableLists = new Dictionary<DemographicMeta, List<string>>();

                foreach (string varName in dcEntry.Variables)
                {
                    //remove Data Collection name of the variable.
                    string dcfieldName = DataCollectionHelper.GetDataCollectionFieldName(varName);
                    foreach (DemographicMeta demographic in fusionReportMeta.Calculators.OfType<DemographicMeta>())
                    {
                        // A variable is added to every calculator that holds its field, so it may
                        // be calculated more than once, with the last run's value kept.
                        FieldMeta field = FindDemocalcField(demographic, dcfieldName);
                        if (field != null)
                        {
                            //found the demographic that has the field for the current variable!
                            m_varName2Field[varName] = field; // remember how to map the data collection field to the demographic field.

                            List<string> variables = null;
                            if (!variableLists.TryGetValue(demographic, out variables))
                            {
                                variables = new List<string>();
                                variableLists[demographic] = variables;
                            }
                            variables.Add(varName);
                        }
                    }
                }

                m_dc2vars.Add(dcEntry.DataCollectionName, variableLists);
            }
        }

        /// <summary>
        /// Plain fields are searched before calculated fields, so a plain field wins when both
        /// share a name; null means neither list holds the name.
        /// </summary>
        private FieldMeta FindDemocalcField(DemographicMeta demographic, string dcFieldName)
        {
            //Look for normal fields
            int index = demographic.Fields.IndexOf(dcFieldName);
            if (index >= 0)
            {
                return demographic.Fields[index];
            }

            // Looks for calculated fields
            index = demographic.CalculatedFields.IndexOf(dcFieldName);
            if (index >= 0)
            {
                return demographic.CalculatedFields[index];
            }

            return null;
        }


        /// <summary>
        /// Calculates the attributes for many features by doing a spatial overlay and then, after that, a group-by operation
        /// </summary>
        public IBADemoCalcSummary[] CalculateFeatures(IFeature[] features, bool recycling, bool useCheapRequest)
        {
            // Assumes a non-empty array whose features all come from one feature class; an empty
            // array throws here.
            var bdsFC = features.First().Table as IFeatureClass;
            
            Utilities.GetStdGeoMetadata(bdsFC);

            // Must be set before CalculateGeoms runs, since ExecuteDemoCalc reads the boundary
            // class and OIDs from these fields.
            m_boundaryFC = bdsFC;
            //Store the OIDs of all features to use them later for the std geo calcs
            m_boundaryOIDs = new int[features.Length];
            // OIDs are stored in the same order as the shapes passed on, so index i of the results
            // matches feature i.
            for (int i = 0; i < features.Length; i++)
            {
                m_boundaryOIDs[i] = features[i].OID;
            }

            try
            {
                return CalculateGeoms(features.Select(x => x.Shape).ToArray(), recycling, useCheapRequest);
            }
            finally
            {
                // A later direct CalculateGeoms call has no boundary features of its own.
                m_boundaryFC = null;
                m_boundaryOIDs = null;
            }
        }

        /// <summary>
        /// Results are merged per geometry across all data collections and calculators; a variable
        /// computed by two calculators keeps the value from the last one.
        /// </summary>
        public IBADemoCalcSummary[] CalculateGeoms(IGeometry[] geoms, bool recycling, bool useCheapRequest)
        {
            IBADemoCalcSummary[] results = new IBADemoCalcSummary[geoms.Length];

            foreach (var dataCollection in m_dc2vars)
            {
                string dcName = dataCollection.Key;
                var demographics = dataCollection.Value;

                DataCollectionHelper.GetDataCollection(dcName, null);

                foreach (KeyValuePair<DemographicMeta, List<string>> item in demographics)
                {
                    DemographicMeta demographic = item.Key;
                    List<string> variables = item.Value;

                    var dcCaculationResults = ExecuteDemoCalc(demographic, variables, geoms);
                    //check that all results are of the proper type
                    for (int i = 0; i < results.Length; i++)
                    {
                        // A slot already holding a different summary type would be replaced,
                        // losing the values transferred into it before.
                        var result = results[i] as SimpleDemoCalcSummary;
                        if (result == null)
                        {
                            result = new SimpleDemoCalcSummary();
                            results[i] = result;
                        }

                        //transfer the values to the requested result
                        foreach (string varName in variables)
                        {
                            result.Values[varName] = dcCaculationResults[i].Values[varName];
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Returns one summary per geometry, in the order of geoms, holding only the values named
        /// in varNames.
        /// </summary>
        private SimpleDemoCalcSummary[] ExecuteDemoCalc(DemographicMeta demographic, List<string> varNames, IGeometry[] geoms)
        {
            HashSet<string> fieldsToLoad = new HashSet<string>();
            var calculatedFields = demographic.CalculatedFields;
            IBdsReference desktopBds = demographic.Data;
            IFeatureClass stdGeoFC = null;
            // A missing or empty reference falls back to the default dataset; .Result blocks until
            // that lookup finishes.
            if (desktopBds == null || String.IsNullOrEmpty(desktopBds.Text))
            {
                //If the bds is empty use the default bds
                DesktopBdsService bdsService = new DesktopBdsService();
                stdGeoFC = bdsService.GetDefaultBds().Result.GetFeatureClass();
            }
            else
            {
                stdGeoFC = desktopBds.GetFeatureClass();
            }
            
            string datasetUuid;
            string levelUuid;
            // An empty id is passed when no reference is set; the parsed UUIDs are not used
            // further in this method.
            string baid = desktopBds != null ? desktopBds.Text : string.Empty;
            DesktopBdsReference.GetDatasetIdAndLayerID(baid, out datasetUuid, out levelUuid);

            foreach (string name in varNames)
            {
                FieldMeta field = m_varName2Field[name];

                if (field is CalculatedField)
                {
                    // Calculated fields load their source fields instead; sources that are
                    // themselves calculated fields are left out because the calculation
                    // synthesizes them.
                    foreach (string usedName in (field as CalculatedField).UsedFields)
                    {
                        if (!calculatedFields.Contains(usedName))
                            fieldsToLoad.Add(usedName);
                    }
                }
                else
                {
                    // MapTo takes precedence over Name, both for loading and for reading the
                    // value later.
                    string fieldName = field.MapTo ?? field.Name;
                    fieldsToLoad.Add(fieldName);
                }
            }

            DataSourceInfo datasourceInfo = GPSpatialOverlay.PrepareDataSource(stdGeoFC, m_boundaryFC, fieldsToLoad.ToList(), null);

            var summary = new SimpleDemoCalcSummary[geoms.Length];
            for (int i = 0; i < geoms.Length; i++)
            {
                IBADemoCalcSummary3 methodSummary = null;

                IGeometry geom = geoms[i];
                // Standard geography levels are calculated by boundary OID rather than by shape,
                // which needs m_boundaryOIDs from CalculateFeatures; without them, by shape.
                if (datasourceInfo.isStdGeoLevelArea && m_boundaryOIDs != null)
                {
                    int boundaryOID = m_boundaryOIDs[i];

                    //Retrieve StdGeoLevel UUIDs
                    datasourceInfo.baEnumIDs.InitFromMetadata(m_boundaryFC as IMetadata, boundaryOID, datasourceInfo.stdGeoFC);
                    methodSummary = (IBADemoCalcSummary3)datasourceInfo.baStdGeoMethod.CalculateByOIDs(datasourceInfo.baEnumIDs as IEnumIDs, datasourceInfo.stdGeoFC, true);
                }
                else
                {
                    IBADemoCalcMethod method = datasourceInfo.methodSelector.FindBestMethod(geom, datasourceInfo.demoCalcProps);
                    methodSummary = (IBADemoCalcSummary3)method.CalculateGeom(geom, true);
                }

                // data collection also calculates the calculated variables
                // but BATMP only asks for the needed variables. Therefore, synthesize the calculations here.
                AddCalculatedFields(methodSummary, varNames);

                SimpleDemoCalcSummary result = new SimpleDemoCalcSummary(varNames.Count);
                summary[i] = result;   // remember for later
                foreach (string name in varNames)
                {
                    object value = null;
                    FieldMeta field = m_varName2Field[name];
                    if (field is CalculatedField)
                    {
                        value = ReportFrameworkUtilities.GetSummaryValue(methodSummary, (field as CalculatedField).Name);
                    }
                    else
                    {
                        value = ReportFrameworkUtilities.GetSummaryValue(methodSummary, field.MapTo ?? field.Name);
                    }

                    result.Values[name] = value;
                }
            }

            return summary;
        }

        /// <summary>
        /// Each requested calculated field is appended to the summary as its own summarization.
        /// </summary>
        private void AddCalculatedFields(IBADemoCalcSummary3 summary, List<string> varNames)
        {
            foreach (var calculatedField in varNames
                .Where(name => m_varName2Field[name] is CalculatedField)
                .Select(name => m_varName2Field[name] as CalculatedField))
            {
                IBDSSummarization4 summarization;
                //The normal field (which the calculated field uses to do its calculation) has to be available for the calculations at this point, in order to prepare, append the new fields before the calculations start.
                // variable summarization lets us do calculations here
                if (calculatedField is ReadOnlyCalcField)
                {
                    summarization = ((ReadOnlyCalcField)calculatedField).ToSummarization();
                }
                else
                {
                    var bds = new BDSVariableSummarization(new BDSLib.BDSSummarizationClass());
                    calculatedField.ToSummarization(bds);
                    summarization = bds.Summarization as IBDSSummarization4;
                }

                // Both branches must produce the IBDSSummarization4 form; a failed cast in the
                // else branch leaves null here.
                summary.AddValue((BDSLib.BDSSummarization)summarization, 0, 1);
            }
        }

        /// <summary>
        /// Only names are set; the created fields carry no type or length.
        /// </summary>
        internal static IFields FieldNames2Fields(IEnumerable<string> fieldNames)
        {
            IFieldsEdit result = new Fields();
            foreach (string fieldName in fieldNames)
            {
                IFieldEdit field = new Field();
                field.Name = fieldName;
                result.AddField(field);
            }
            return result;
        }

        public int MaxFeaturesCount
        {
            // Largest batch this method accepts, equal to Int16.MaxValue.
            get { return 32767; }
        }

        public ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel
        {
            // Cancellation is ignored; assigned trackers are discarded.
            set {}
        }

        public esriBADemoCalcMethods Type
        {
            get { return esriBADemoCalcMethods.esriBADMGeographyExplorer; }
        }
    }
}
