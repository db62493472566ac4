using System;
using System.Collections.Generic;
using System.Linq;
using BDSLib;
using dalraRa.ReportTemplates;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.ReportTemplates
{
    /// <summary>The fields of a calculator, found by name.</summary>
    public partial class FieldMetaList<T> : List<T> where T : FieldMeta
    {
        public int IndexOf(string name)
        {
            return FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool Contains(string name)
        {
            return IndexOf(name) >= 0;
        }
    }

    public partial class FieldMeta
    {
        /// <summary>The summarization of the data source the field takes its value from.</summary>
        public string MapTo { get; set; }
    }

    /// <summary>A field calculated from other fields of its calculator.</summary>
    public partial class CalculatedField : FieldMeta
    {
        public List<string> UsedFields { get; } = new List<string>();

        /// <summary>Describes the calculation as a summarization of the data engine.</summary>
        public void ToSummarization(BDSVariableSummarization bds)
        {
            bds.Summarization.Name = Name;
            bds.Summarization.Alias = Alias;
            bds.Summarization.FieldName = UsedFields.FirstOrDefault() ?? Name;
            bds.Summarization.SummaryType = "SUM";
        }
    }

    /// <summary>A calculated field the data engine hands out as a finished summarization.</summary>
    public partial class ReadOnlyCalcField : CalculatedField
    {
        public IBDSSummarization4 ToSummarization()
        {
            var bds = new BDSVariableSummarization(new BDSSummarizationClass());
            ToSummarization(bds);
            return bds.Summarization;
        }
    }

    /// <summary>A summarization of the data engine being described by a calculated field.</summary>
    public partial class BDSVariableSummarization
    {
        public BDSVariableSummarization(BDSSummarizationClass summarization) { Summarization = summarization; }
        public BDSSummarizationClass Summarization { get; private set; }
    }

    /// <summary>A calculator of a data collection that takes its fields from a demographic data source.</summary>
    public partial class DemographicMeta
    {
        public FieldMetaList<FieldMeta> Fields { get; } = new FieldMetaList<FieldMeta>();
        public FieldMetaList<CalculatedField> CalculatedFields { get; } = new FieldMetaList<CalculatedField>();
        /// <summary>The data source; none means the data set's default one.</summary>
        public dalraRa.Common.IBdsReference Data { get; set; }
    }
}

namespace dalraRa.Common
{
    /// <summary>A demographic data source: its text and its business data layer.</summary>
    public partial interface IBdsReference
    {
        string Text { get; }
        IFeatureClass GetFeatureClass();
    }

    public partial class DesktopBdsReference : IBdsReference
    {
        /// <summary>The layer the .bds file stands beside, else the finest level of the data folder.</summary>
        public IFeatureClass GetFeatureClass()
        {
            if (BdsFile != null)
            {
                var ws = (IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(System.IO.Path.GetDirectoryName(BdsFile), 0);
                return ws.OpenFeatureClass(System.IO.Path.GetFileNameWithoutExtension(BdsFile));
            }
            var hierarchy = BDSData.Hierarchy;
            if (hierarchy.LevelCount == 0) throw new BAException(RMW.GetStr("IDS_NO_DEMOGRAPHIC_DATA", typeof(DesktopBdsReference)));
            return hierarchy.GetLevel(0);
        }

        /// <summary>A reference names a file here, not a data set and layer: both come back empty.</summary>
        public static void GetDatasetIdAndLayerID(string baid, out string datasetUuid, out string levelUuid)
        {
            datasetUuid = string.Empty;
            levelUuid = string.Empty;
        }
    }

    public static partial class DataCollectionHelper
    {
        /// <summary>The one data collection of the data set: its demographic variables.</summary>
        public const string DemographicsCollection = "Demographics";

        private static readonly Dictionary<string, FusionReportMeta> s_collections = new Dictionary<string, FusionReportMeta>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The data collection of that name: one demographic calculator over the default data source.</summary>
        public static FusionReportMeta GetDataCollection(string name, object options)
        {
            FusionReportMeta meta;
            lock (s_collections)
            {
                if (!s_collections.TryGetValue(name, out meta))
                {
                    var demographic = new DemographicMeta();
                    demographic.Fields.AddRange(BDSData.Variables.Select(v => new FieldMeta { Name = v.Name, Alias = v.Alias, MapTo = v.Name }));
                    meta = new FusionReportMeta { Title = name };
                    meta.Calculators.Add(demographic);
                    s_collections[name] = meta;
                }
            }
            return meta;
        }

        /// <summary>Drops the data collections read.</summary>
        public static void ClearDataCollections()
        {
            lock (s_collections) s_collections.Clear();
        }

        /// <summary>The field of a variable: its name without the data collection ("Collection.FIELD").</summary>
        public static string GetDataCollectionFieldName(string varName)
        {
            int dot = varName.LastIndexOf('.');
            return dot >= 0 ? varName.Substring(dot + 1) : varName;
        }
    }

    public static partial class DemoCalcMethodExtensions
    {
        /// <summary>Drops the data collections a calculation read, so the next run reads them anew.</summary>
        public static void CleanUpCachedData(this BABusinessObjectsLib.IBADemoCalcMethodGE method)
        {
            DataCollectionHelper.ClearDataCollections();
        }
    }

    public static partial class Utilities
    {
        /// <summary>The value that names no base type or weight variable.</summary>
        public const string BARE_NONE_STRING_UPPERCASED = "NONE";

        /// <summary>The standard geography metadata of a layer; the layers here carry none.</summary>
        public static MetadataValues.StdGeoLevelsMd GetStdGeoMetadata(IFeatureClass featureClass)
        {
            return new MetadataValues.StdGeoLevelsMd();
        }
    }
}

namespace dalraRa.Shared
{
    /// <summary>A data collection and the names of its variables.</summary>
    public partial class MyTuple<T1, T2>
    {
        public MyTuple(T1 dataCollectionName, T2 variables) { DataCollectionName = dataCollectionName; Variables = variables; }
        public T1 DataCollectionName { get; private set; }
        public T2 Variables { get; private set; }
    }
}

namespace dalraRa.ReportingRuntime
{
    public static partial class ReportFrameworkUtilities
    {
        public static object GetSummaryValue(BABusinessObjectsLib.IBADemoCalcSummary summary, string name)
        {
            return summary.get_Value(name);
        }
    }

    public partial class DesktopReportDataSource
    {
        public static dalraRa.ReportingCoreBase.DataType GetDataTypeFromEsriFieldType(esriFieldType type)
        {
            switch (type)
            {
                case esriFieldType.esriFieldTypeSmallInteger: return dalraRa.ReportingCoreBase.DataType.Short;
                case esriFieldType.esriFieldTypeString: return dalraRa.ReportingCoreBase.DataType.STRING;
                case esriFieldType.esriFieldTypeDouble: return dalraRa.ReportingCoreBase.DataType.ESRI_FIELD_TYPE_DOUBLE;
                default: return dalraRa.ReportingCoreBase.DataType.NUMERIC;
            }
        }
    }
}

namespace BABusinessObjectsLib
{
    public enum esriBADemoCalcMethods
    {
        esriBADMGeographyExplorer,
        esriBADemoCalcMethodStdGeoLevelBasedAreas,
    }

    /// <summary>A summary that more values can be added to.</summary>
    public partial interface IBADemoCalcSummary3 : IBADemoCalcSummary
    {
        void AddValue(BDSSummarization summarization, int index, int count);
    }

    public partial class BADemoCalcSummary : IBADemoCalcSummary3
    {
        /// <summary>Adds the summarization's value, taken from the value of its field in this summary.</summary>
        public void AddValue(BDSSummarization summarization, int index, int count)
        {
            var s = (IBDSSummarization)summarization;
            Values[s.Name] = get_Value(s.FieldName);
        }
    }
}
