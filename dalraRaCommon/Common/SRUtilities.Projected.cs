using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    public static partial class SRUtilities
    {
        /// <summary>The projected coordinate system of the code (such as 3857, Web Mercator).</summary>
        public static ISpatialReference CreateProjectedCoordinateSystem(int code)
        {
            ISpatialReferenceFactory factory = new SpatialReferenceEnvironmentClass();
            return factory.CreateProjectedCoordinateSystem(code);
        }
    }
}
