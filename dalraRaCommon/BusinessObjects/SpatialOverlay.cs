using System;
using System.Collections.Generic;
using System.Linq;
using BABusinessObjectsLib;
using BDSLib;
using dalraRa.Common;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace BABusinessObjectsLib
{
    /// <summary>A way to calculate the variables of a data source in an area.</summary>
    public partial interface IBADemoCalcMethod
    {
        IBADemoCalcSummary CalculateGeom(IGeometry geometry, bool recycling);
        IBADemoCalcSummary CalculateFeature(IFeature feature, bool recycling);
    }

    public partial interface IBADemoCalcMethodSelector
    {
        /// <summary>The method that suits the area best under the settings.</summary>
        IBADemoCalcMethod FindBestMethod(IGeometry geometry, IPropertySet demoCalcSettings);
    }

    /// <summary>A summary that tells how its values were taken.</summary>
    public partial interface IBADemoCalcSummary7 : IBADemoCalcSummary
    {
        string AggregationMethod { get; }
    }

    /// <summary>The IDs of standard geography units an area is made of.</summary>
    public partial interface IBAEnumIDs
    {
        void InitFromMetadata(IMetadata metadata, int oid, IFeatureClass stdGeoFC);
    }

    /// <summary>Calculates areas made of standard geography units from the units' own values.</summary>
    public partial interface IBAStdGeoLevelBasedAreasMethod
    {
        IBADemoCalcSummary CalculateByOIDs(IEnumIDs ids, IFeatureClass stdGeoFC, bool recycling);
    }

    /// <summary>
    /// Block apportionment over the polygons of a business data layer: each polygon counts by the share
    /// of its area inside the area (a sum adds the shares of its values, an average weighs them).
    /// </summary>
    public partial class BAApportionmentDemoCalcMethod : IBADemoCalcMethod
    {
        private readonly IFeatureClass m_level;
        private readonly List<IBDSSummarization> m_sums;

        public BAApportionmentDemoCalcMethod(IFeatureClass level, IEnumerable<IBDSSummarization> sums)
        {
            m_level = level;
            m_sums = sums.ToList();
        }

        public IBADemoCalcSummary CalculateGeom(IGeometry geometry, bool recycling)
        {
            var values = BDSData.Summarize(m_level, geometry, m_sums);
            var summary = new BADemoCalcSummary { AggregationMethod = "BlockApportionment:" + ((IDataset)m_level).Name };
            for (int i = 0; i < m_sums.Count; i++) summary.Values[m_sums[i].Name] = values[i];
            return summary;
        }

        public IBADemoCalcSummary CalculateFeature(IFeature feature, bool recycling)
        {
            return CalculateGeom(feature.ShapeCopy, recycling);
        }
    }

    /// <summary>The values of variables in one area by name, and how they were taken.</summary>
    public partial class BADemoCalcSummary : IBADemoCalcSummary7
    {
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public string AggregationMethod { get; set; }
        public object get_Value(string name) { object v; return Values.TryGetValue(name, out v) ? v : null; }
    }

    /// <summary>Picks the calculation of an area: here always block apportionment over the data layer.</summary>
    public partial class BADemoCalcMethodSelectorClass : IBADemoCalcMethodSelector
    {
        private IBADemoCalcMethod m_method;

        public void Init(IFeatureClass dataFC, IEnumerable<IBDSSummarization> sums)
        {
            m_method = new BAApportionmentDemoCalcMethod(dataFC, sums);
        }

        public IBADemoCalcMethod FindBestMethod(IGeometry geometry, IPropertySet demoCalcSettings)
        {
            return m_method;
        }
    }
}

namespace dalraRa.ReportingRuntime
{
    /// <summary>
    /// What the demographic calculation of an overlay needs: the method (or the selector that picks one
    /// for each area) and its settings; for standard geography overlays also the standard geography
    /// layer, its metadata and the method that takes the units' values.
    /// </summary>
    public partial class DataSourceInfo
    {
        public IBADemoCalcMethod demoCalcMethod;
        public IBADemoCalcMethodSelector methodSelector;
        public bool isStdGeoLevelArea;
        public IBAStdGeoLevelBasedAreasMethod baStdGeoMethod;
        public IFeatureClass stdGeoFC;
        public MetadataValues.StdGeoLevelsMd stdGeoMetadata;
        public IBAEnumIDs baEnumIDs;
        public IPropertySet demoCalcProps;

        /// <summary>
        /// Prepares the calculation of the named summarizations of the data layer in the overlay's
        /// areas. The data here has no standard geography levels, so areas are apportioned.
        /// </summary>
        public static DataSourceInfo Prepare(IFeatureClass dataFC, IFeatureClass overlayFC, IList<string> summarizations, ITrackCancel trackCancel)
        {
            var reader = Utilities.GetBDSReader(dataFC);
            var all = reader.Summarizations;
            var sums = summarizations.Select(all.FindSummarization).Where(i => i >= 0).Select(all.GetSum).ToList();
            var selector = new BADemoCalcMethodSelectorClass();
            selector.Init(dataFC, sums);
            return new DataSourceInfo
            {
                methodSelector = selector,
                stdGeoMetadata = new MetadataValues.StdGeoLevelsMd(),
                demoCalcProps = new DemoCalcSettings().GetPropertySet(((IBDSReader2)reader).Hierarchy),
            };
        }
    }
}

namespace dalraRa.ReportingCoreBase
{
    /// <summary>The type of a report or data collection field.</summary>
    public enum DataType
    {
        Short,
        NUMERIC,
        STRING,
        ESRI_FIELD_TYPE_DOUBLE,
    }
}

namespace dalraRa.Common
{
    public partial class MetadataValues
    {
        /// <summary>What a layer made of standard geography units records: the units' layer and the metadata version.</summary>
        public partial class StdGeoLevelsMd
        {
            public string DSLayerID { get; set; }
            public bool UseDataFC { get; set; }
            public string MetadataVersion { get; set; }
            public bool IsLocal { get; set; }
        }
    }

    public static partial class EsriTypeConvert
    {
        public static esriFieldType GetEsriType(dalraRa.ReportingCoreBase.DataType type)
        {
            switch (type)
            {
                case dalraRa.ReportingCoreBase.DataType.Short: return esriFieldType.esriFieldTypeSmallInteger;
                case dalraRa.ReportingCoreBase.DataType.STRING: return esriFieldType.esriFieldTypeString;
                default: return esriFieldType.esriFieldTypeDouble;
            }
        }
    }

    public static partial class Constants
    {
        public const int DEFAULT_STRING_FIELD_LENGTH = 50;
    }

    public static partial class RMW
    {
        /// <summary>The message of an input layer that is not a business data layer.</summary>
        public const int IDS_GP_INVALID_INPUT_LAYER_METHOD = 80013;
    }

    public partial class MessageManager
    {
        public static void AddMessage2Args(esriGPMessageType type, int code, object arg1, object arg2, IGPMessages messages)
        {
            AddMessageText(type, code, FormatMessage(code, arg1, arg2), messages);
        }
    }

    public static partial class Utilities
    {
        /// <summary>The items the function gives for 0 .. count - 1.</summary>
        public static IEnumerable<T> MakeSequence<T>(Func<int, T> item, int count)
        {
            for (int i = 0; i < count; i++) yield return item(i);
        }
    }

    public static partial class DataCollectionHelper
    {
        public static IEnumerable<Variable> GetVariables()
        {
            return GetVariablesDict().Values;
        }

        /// <summary>A variable of the data collection named by a field: whether it exists and its field.</summary>
        public partial class DCVariableInfo
        {
            public partial class Field
            {
                public string Name { get; set; }
                public string Alias { get; set; }
                public dalraRa.ReportingCoreBase.DataType? Type { get; set; }
            }

            public DCVariableInfo(string fieldName)
            {
                VariableName = fieldName;
                Variable variable;
                if (GetVariablesDict().TryGetValue(fieldName, out variable))
                    CalculatorField = new Field { Name = variable.Name, Alias = variable.Alias };
            }

            public string VariableName { get; private set; }
            public bool VariableExists { get { return CalculatorField != null; } }
            public Field CalculatorField { get; private set; }
        }
    }
}

namespace dalraRa.ReportingRuntime
{
    public partial class DataCollectionDemoCalcMethod
    {
        /// <summary>The summaries of the features' shapes, in their order.</summary>
        public IBADemoCalcSummary[] CalculateFeatures(IFeature[] features, bool recycling, bool useCheapRequest)
        {
            return CalculateGeoms(features.Select(f => f.ShapeCopy).ToArray(), recycling, useCheapRequest);
        }
    }
}
