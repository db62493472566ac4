/*
 * Makes the geographic WGS 1984 and NAD 1983 spatial references and moves a geometry into a given
 * one.
 */
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    public static partial class SRUtilities
    {
        public static ISpatialReference CreateWGS84SR()
        {
            return new SpatialReferenceEnvironmentClass().CreateGeographicCoordinateSystem((int)esriSRGeoCSType.esriSRGeoCS_WGS1984);
        }

        public static ISpatialReference CreateNAD1983SR()
        {
            return new SpatialReferenceEnvironmentClass().CreateGeographicCoordinateSystem((int)esriSRGeoCSType.esriSRGeoCS_NAD1983);
        }

        /// <summary>Projects the geometry to the spatial reference, when both are known.</summary>
        public static void ProjectGeom(IGeometry geometry, ISpatialReference sr)
        {
            if (geometry == null || sr == null) return;
            // A geometry without a spatial reference cannot be projected, so it is taken to be in
            // sr already and is only tagged with it.
            if (geometry.SpatialReference == null) geometry.SpatialReference = sr;
            else geometry.Project(sr);
        }
    }
}
