// Stand-in for the online enrichment service's standard geography search: a level is a polygon layer of the data
// engine's folder (by its name), a unit one of its polygons, named by its "ID" and "NAME" fields.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BDSLib;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common.GEClient
{
    public static partial class GeoenrichmentDemoCalc
    {
        /// <summary>The polygon layer of the data folder that the level ID names.</summary>
        public static IFeatureClass StandardGeographyLevel(string levelID)
        {
            var hierarchy = BDSData.Hierarchy;
            for (int i = 0; i < hierarchy.LevelCount; i++)
                if (string.Equals(((IDataset)hierarchy.GetLevel(i)).Name, levelID, StringComparison.OrdinalIgnoreCase))
                    return hierarchy.GetLevel(i);
            throw new ArgumentException("The data has no geography level " + levelID + ".");
        }

        /// <summary>
        /// For each study area of the request (JSON: [{"geometry":{"rings":[[[x,y],...]],"spatialReference":{"wkid":n}}},...]),
        /// the IDs of the level's units in the given relation to it; a single empty ID when there is none.
        /// </summary>
        public static string[][] GetIntersectingFeaturesIDs(string studyAreasJson, string levelID, esriSpatialRelEnum spatialRel)
        {
            var level = StandardGeographyLevel(levelID);
            int idField = level.FindField("ID");
            var result = new List<string[]>();
            foreach (Match area in Regex.Matches(studyAreasJson, @"""rings""\s*:\s*(\[\s*\[\s*\[.*?\]\s*\]\s*\])\s*,\s*""spatialReference""\s*:\s*\{\s*""wkid""\s*:\s*(\d+)", RegexOptions.Singleline))
            {
                var filter = new SpatialFilterClass { Geometry = Polygon(area.Groups[1].Value, int.Parse(area.Groups[2].Value, CultureInfo.InvariantCulture)), SpatialRel = spatialRel };
                var ids = new List<string>();
                var cursor = level.Search(filter, false);
                for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                    ids.Add(Convert.ToString(f.get_Value(idField), CultureInfo.InvariantCulture));
                result.Add(ids.Count == 0 ? new[] { "" } : ids.ToArray());
            }
            return result.ToArray();
        }

        private static IGeometry Polygon(string rings, int wkid)
        {
            var polygon = new PolygonClass();
            foreach (Match ring in Regex.Matches(rings, @"\[\s*(\[[^\[\]]*\]\s*,?\s*)+\]"))
            {
                var r = new RingClass();
                foreach (Match p in Regex.Matches(ring.Value, @"\[\s*([-+0-9.eE]+)\s*,\s*([-+0-9.eE]+)\s*\]"))
                    ((IPointCollection)r).AddPoint(new PointClass { X = double.Parse(p.Groups[1].Value, CultureInfo.InvariantCulture), Y = double.Parse(p.Groups[2].Value, CultureInfo.InvariantCulture) });
                ((IGeometryCollection)polygon).AddGeometry(r);
            }
            var factory = new SpatialReferenceEnvironmentClass();
            polygon.SpatialReference = wkid == 4326 || wkid == 4269 ? (ISpatialReference)factory.CreateGeographicCoordinateSystem(wkid) : factory.CreateProjectedCoordinateSystem(wkid);
            return polygon;
        }
    }
}
