using BACommonInterfacesLib;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    /// <summary>Spatial references of the product: its data and results are in WGS 1984.</summary>
    public static partial class SRUtilities
    {
        public static ISpatialReference CreateDefaultSR()
        {
            ISpatialReferenceFactory factory = new SpatialReferenceEnvironmentClass();
            return factory.CreateGeographicCoordinateSystem((int)esriSRGeoCSType.esriSRGeoCS_WGS1984);
        }

        public static ISpatialReference CreateDefaultSR(IDSDataset dataset)
        {
            return CreateDefaultSR();
        }
    }
}
