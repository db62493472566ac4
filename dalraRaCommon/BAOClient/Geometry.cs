using System;
using System.Globalization;
using System.Linq;
using System.Text;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.BAOClient
{
    /// <summary>The spatial reference of a geometry in the online services' JSON: its well-known ID.</summary>
    public partial class JSONSpatialReference
    {
        public int wkid { get; set; }
    }

    /// <summary>A polygon as the online services write it: rings of [x, y] points and the spatial reference.</summary>
    public partial class JSONPolygonGeometry
    {
        public double[][][] rings { get; set; }
        public JSONSpatialReference spatialReference { get; set; }

        /// <summary>The polygon of the rings, in the spatial reference of the WKID (geographic or projected).</summary>
        public static IGeometry CreateIGeometry(JSONPolygonGeometry geometry, int wkid)
        {
            var polygon = new PolygonClass();
            foreach (var ring in geometry.rings ?? new double[0][][])
            {
                var r = new RingClass();
                foreach (var xy in ring)
                    ((IPointCollection)r).AddPoint(new PointClass { X = xy[0], Y = xy[1] });
                ((IGeometryCollection)polygon).AddGeometry(r);
            }
            var factory = new SpatialReferenceEnvironmentClass();
            ISpatialReference sr;
            try { sr = factory.CreateGeographicCoordinateSystem(wkid); }
            catch (ArgumentException) { sr = factory.CreateProjectedCoordinateSystem(wkid); }
            polygon.SpatialReference = sr;
            return polygon;
        }

        /// <summary>The polygon's rings in WGS 1984 (WKID 4326).</summary>
        public static JSONPolygonGeometry FromIGeometry(IGeometry geometry)
        {
            var g = (IGeometry)((ESRI.ArcGIS.esriSystem.IClone)geometry).Clone();
            var wgs = new SpatialReferenceEnvironmentClass().CreateGeographicCoordinateSystem(4326);
            if (g.SpatialReference != null) g.Project(wgs);
            var parts = (IGeometryCollection)g;
            var rings = new double[parts.GeometryCount][][];
            for (int i = 0; i < rings.Length; i++)
            {
                var points = (IPointCollection)parts.get_Geometry(i);
                rings[i] = Enumerable.Range(0, points.PointCount).Select(k => new[] { points.get_Point(k).X, points.get_Point(k).Y }).ToArray();
            }
            return new JSONPolygonGeometry { rings = rings, spatialReference = new JSONSpatialReference { wkid = 4326 } };
        }

        public string ToJson()
        {
            var sb = new StringBuilder("{\"rings\":[");
            sb.Append(string.Join(",", rings.Select(r => "[" + string.Join(",", r.Select(p => string.Format(CultureInfo.InvariantCulture, "[{0:R},{1:R}]", p[0], p[1]))) + "]")));
            sb.Append("],\"spatialReference\":{\"wkid\":").Append(spatialReference.wkid).Append("}}");
            return sb.ToString();
        }
    }

    /// <summary>The study areas of an online request (here one polygon), as the request's JSON.</summary>
    public partial class Boundaries
    {
        /// <param name="geometry">The area.</param>
        /// <param name="generalize">Whether the service may generalize the area; the areas sent here are kept as they are.</param>
        public Boundaries(IGeometry geometry, bool generalize)
        {
            Json = "[{\"geometry\":" + JSONPolygonGeometry.FromIGeometry(geometry).ToJson() + "}]";
        }

        public string Json { get; private set; }
    }
}
