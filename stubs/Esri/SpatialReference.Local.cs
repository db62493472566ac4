// Stand-in for the desktop GIS host's spatial references: a projected system made from parameters
// (a transverse Mercator centred on a place), for measuring and buffering in metres near it.
using System.Collections.Generic;
using ProjNet.CoordinateSystems;

namespace ESRI.ArcGIS.Geometry
{
    public partial class SpatialReferenceBase
    {
        /// <summary>A transverse Mercator on WGS 1984 in metres whose origin is the given longitude and latitude.</summary>
        public static IProjectedCoordinateSystem CreateLocalProjection(double longitude, double latitude)
        {
            var factory = new CoordinateSystemFactory();
            var parameters = new List<ProjectionParameter>
            {
                new ProjectionParameter("latitude_of_origin", latitude),
                new ProjectionParameter("central_meridian", longitude),
                new ProjectionParameter("scale_factor", 1),
                new ProjectionParameter("false_easting", 0),
                new ProjectionParameter("false_northing", 0),
            };
            var projection = factory.CreateProjection("Transverse_Mercator", "Transverse_Mercator", parameters);
            var cs = factory.CreateProjectedCoordinateSystem("Local_Transverse_Mercator", ProjNet.CoordinateSystems.GeographicCoordinateSystem.WGS84,
                projection, LinearUnit.Metre, new AxisInfo("East", AxisOrientationEnum.East), new AxisInfo("North", AxisOrientationEnum.North));
            return new SpatialReferenceBase { CS = cs };
        }
    }
}
