// Stand-in for the desktop GIS host: the class names the modeling tools create a spatial filter and a unit converter by.
namespace ESRI.ArcGIS.Geodatabase
{
    public partial class SpatialFilter : SpatialFilterClass { }
}

namespace ESRI.ArcGIS.esriSystem
{
    public partial interface UnitConverter : IUnitConverter { }
    public partial class UnitConverterClass : UnitConverter { }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPUtilities
    {
        ESRI.ArcGIS.DataSourcesFile.IGPLayer MakeGPLayerFromLayer(ESRI.ArcGIS.Carto.ILayer layer);
    }

    public partial class GPUtilitiesClass
    {
        /// <summary>The layer as a tool value.</summary>
        public ESRI.ArcGIS.DataSourcesFile.IGPLayer MakeGPLayerFromLayer(ESRI.ArcGIS.Carto.ILayer layer)
        {
            return (ESRI.ArcGIS.DataSourcesFile.IGPLayer)MakeGPValueFromObject(layer);
        }
    }
}
