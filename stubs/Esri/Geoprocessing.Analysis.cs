// Stand-in for the desktop GIS host's geoprocessing framework: the feature layer data type under its coclass name and
// the model variable (a value that a model hands on from tool to tool).
namespace ESRI.ArcGIS.Geoprocessing
{
    public partial class GPFeatureLayerType : ESRI.ArcGIS.Carto.GPFeatureLayerTypeClass { }

    /// <summary>A variable of a model; no model runs the tools here.</summary>
    public partial interface IMdVariable { }
}
