// Stand-in for the GIS host's feature layer coclass interface and composite domain access.
namespace ESRI.ArcGIS.Carto
{
    /// <summary>The feature layer coclass as a type.</summary>
    public partial interface FeatureLayer : IFeatureLayer { }

    public partial class FeatureLayerClass : FeatureLayer { }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPCompositeDomain
    {
        ESRI.ArcGIS.Geodatabase.IGPDomain get_Domain(int index);
        int DomainCount { get; }
    }

    public partial class GPCompositeDomainClass
    {
        public ESRI.ArcGIS.Geodatabase.IGPDomain get_Domain(int index) { return m_domains[index]; }
    }
}
