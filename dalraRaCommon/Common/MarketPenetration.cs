/*
 * Extends shared partial helper classes for market penetration tools. It groups a dependent
 * parameter under a dialog category, offers a layer's numeric fields as coded choices, and wraps a
 * feature class in a property set for demographic settings. It resolves a field's display alias,
 * preferring a business data layer's summarization over the field's own alias. It also adds layer
 * path and name properties to the trade area metadata and a program name to report text objects.
 */
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            /// <summary>Adds a parameter that depends on another to the group (category) of the tool's dialog.</summary>
            public void AddParameter(string group, IGPParameterEdit param, string dependency)
            {
                param.Category = group;
                AddParameter(param, dependency);
            }
        }
    }

    public static partial class GPFunctionUtilities
    {
        /// <summary>Codes for the numeric fields of the layer (name, alias).</summary>
        public static void FillCodedValueDomainByFieldNames(IGPCodedValueDomain domain, FeatureLayerWrap layer, object filter)
        {
            // Only the four numeric field types are offered, so text, date, shape and ID fields
            // are skipped. A field with no alias is listed under its name for both code and label.
            var fields = layer.FeatureLayer_.FeatureClass.Fields;
            for (int i = 0; i < fields.FieldCount; i++)
            {
                var f = fields.get_Field(i);
                if (f.Type == esriFieldType.esriFieldTypeSmallInteger || f.Type == esriFieldType.esriFieldTypeInteger
                    || f.Type == esriFieldType.esriFieldTypeSingle || f.Type == esriFieldType.esriFieldTypeDouble)
                    domain.AddStringCode(f.Name, f.AliasName ?? f.Name);
            }
        }
    }

    public static partial class Utilities
    {
        /// <summary>The settings of demographic calculations on the feature class (its level).</summary>
        public static IPropertySet GetDemoCalcSettings(IFeatureClass featureClass)
        {
            IPropertySet props = new PropertySetClass();
            props.SetProperty("FeatureClass", featureClass);
            return props;
        }

        /// <summary>The alias of the summarization (field) of a business data layer; the name when it has none.</summary>
        public static string GetFieldAliasFromBDS(IFeatureClass featureClass, string name)
        {
            var reader = GetBDSReader(featureClass);
            // Summarizations are matched by name ignoring case, and the first match wins, so a
            // summarization "pop" answers a request for "POP". Without a reader or a match, the
            // lookup falls back to the feature class's fields.
            if (reader != null)
                for (int i = 0; i < reader.Summarizations.Count; i++)
                    if (string.Equals(reader.Summarizations.GetSum(i).Name, name, System.StringComparison.OrdinalIgnoreCase))
                        return reader.Summarizations.GetSum(i).Alias;
            var field = GetField(featureClass, name);
            // An unknown name comes back unchanged rather than as null.
            return field == null ? name : field.AliasName;
        }

        public static IField GetField(IFeatureClass featureClass, string name)
        {
            // FindField gives a negative index for a missing name, which becomes null here.
            int i = featureClass.FindField(name);
            return i < 0 ? null : featureClass.Fields.get_Field(i);
        }

        public static IField GetField(ITableFields tableFields, string name)
        {
            int i = tableFields.FindField(name);
            return i < 0 ? null : tableFields.get_Field(i);
        }
    }

    public static partial class RendererUtilities
    {
        public static IFeatureRenderer CreateSymbolsMarketPenetration(IFeatureClass featureClass, string field)
        {
            return CreateSymbolsMarketPenetration(featureClass, field, null);
        }
    }

    public partial class MetadataValues
    {
        public string TradeAreaLayerPath { get; set; }
        public string TradeAreaLayerName { get; set; }
    }

    public partial class ReportTemplateMetadata
    {
        public partial class TextObjectInfo
        {
            public string ProgName { get; set; }
        }
    }
}
