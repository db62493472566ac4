// Stand-in for the GIS host's output schemas of tool parameters (what a derived or output feature class will hold),
// the message list coclass, a layer's reconnection to its data and values made from any object.
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geoprocessing
{
    public enum esriGPSchemaFieldsType
    {
        esriGPSchemaFieldsNone = 0,
        esriGPSchemaFieldsFirstDependency = 1,
        esriGPSchemaFieldsAll = 2,
    }

    public enum esriGPSchemaFeatureType
    {
        esriGPSchemaFeatureAsSpecified = 0,
        esriGPSchemaFeatureFirstDependency = 1,
    }

    public enum esriGPSchemaExtentType
    {
        esriGPSchemaExtentAsSpecified = 0,
        esriGPSchemaExtentFirstDependency = 1,
    }

    public partial interface IGPSchema
    {
        bool CloneDependency { get; set; }
        bool GenerateOutputCatalogPath { get; set; }
    }

    /// <summary>What an output feature class will be: its geometry and feature type, and the fields added to it.</summary>
    public partial interface IGPFeatureSchema
    {
        esriGeometryType GeometryType { get; set; }
        esriGPSchemaFieldsType FieldsRule { get; set; }
        esriGPSchemaFeatureType FeatureTypeRule { get; set; }
        esriFeatureType FeatureType { get; set; }
        esriGPSchemaExtentType ExtentRule { get; set; }
        IFields AdditionalFields { get; set; }
    }

    public partial class GPFeatureSchemaClass : IGPFeatureSchema, IGPSchema
    {
        public esriGeometryType GeometryType { get; set; }
        public esriGPSchemaFieldsType FieldsRule { get; set; }
        public esriGPSchemaFeatureType FeatureTypeRule { get; set; }
        public esriFeatureType FeatureType { get; set; }
        public esriGPSchemaExtentType ExtentRule { get; set; }
        public IFields AdditionalFields { get; set; }
        public bool CloneDependency { get; set; }
        public bool GenerateOutputCatalogPath { get; set; }
    }

    public partial interface IGPParameter3
    {
        IGPSchema Schema { get; }
    }

    public partial interface IGPParameterEdit3
    {
        IGPSchema Schema { get; set; }
    }

    public partial class GPParameterClass
    {
        public IGPSchema Schema { get; set; }
    }

    /// <summary>The message list coclass as a type.</summary>
    public partial class GPMessages : GPMessagesClass { }

    public static partial class GPDataTypeExtensions
    {
        /// <summary>A value of the type made from an object's text.</summary>
        public static IGPValue CreateValue(this IGPDataType type, object value)
        {
            return type.CreateValue(System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}

namespace ESRI.ArcGIS.Carto
{
    public partial interface IDataLayer2
    {
        bool Connect(IName repairName);
    }

    public partial class FeatureLayerClass
    {
        /// <summary>The layer holds its feature class itself: it stays connected to it.</summary>
        public bool Connect(IName repairName) { return FeatureClass != null; }
    }
}
