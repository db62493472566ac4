// Stand-in for the online standard-geography service: its geography levels are the polygon layers of the demographic
// data engine's folder (a level's ID is the layer's name), a unit is a polygon of such a layer (its "ID" and "NAME"
// fields), and a unit's shape is handed as JSON rings in WGS 1984, as the service does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BDSLib;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Nts = NetTopologySuite.Geometries;

namespace dalraRa.Common.GEClient
{
    public static partial class Geoenrichment
    {
        /// <summary>A geography level of the service.</summary>
        public partial class GeoLevelDescription
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>The levels of a country's data set.</summary>
        public partial class GeographyLevelsInfo
        {
            public string countryID { get; set; }
            public string datasetID { get; set; }
            public GeoLevelDescription[] levels { get; set; }
        }

        public partial class StandardGeographyLevelsResult
        {
            public GeographyLevelsInfo[] GeographyLevels { get; set; }
        }

        /// <summary>The country of the user's setting and the data set of the service (the data folder's name).</summary>
        public static void DefaultCountryAndDataset(out string country, out string dataset)
        {
            country = DefaultCountryInfo.id;
            dataset = DefaultCountryInfo.defaultDatasetID ?? (BDSData.Folder == null ? "" : Path.GetFileName(BDSData.Folder.TrimEnd('/', '\\')));
        }

        public static StandardGeographyLevelsResult GetStandardGeographyLevels(string country, string dataset)
        {
            return new StandardGeographyLevelsResult
            {
                GeographyLevels = new[] { new GeographyLevelsInfo { countryID = country, datasetID = dataset, levels = Levels().ToArray() } },
            };
        }

        public static IEnumerable<GeoLevelDescription> GetLevels(GeographyLevelsInfo info)
        {
            return info.levels ?? new GeoLevelDescription[0];
        }

        /// <summary>The levels the user can take units of (all of them: the service has no limits), and their hierarchy.</summary>
        public static IEnumerable<GeoLevelDescription> GetUsableLevels(out GEHierarchy hierarchy, CountryInfo country, string datasetID)
        {
            hierarchy = GetCountryDefaultHierarchy(country ?? DefaultCountryInfo);
            return Levels().ToList();
        }

        private static IEnumerable<GeoLevelDescription> Levels()
        {
            var hierarchy = BDSData.Hierarchy;
            for (int i = 0; i < hierarchy.LevelCount; i++)
            {
                var level = hierarchy.get_Level(i);
                yield return new GeoLevelDescription { Id = level.ID, Name = level.Caption };
            }
        }

        /// <summary>What a standard geography query asks for: the units of a level by their IDs.</summary>
        public partial class StandardGeographyQueryParameters
        {
            public string LayerID { get; set; }
            public string[] IDs { get; set; }

            public static StandardGeographyQueryParameters StandardGeometriesParameters(string layerID, IEnumerable<string> ids)
            {
                return new StandardGeographyQueryParameters { LayerID = layerID, IDs = ids.ToArray() };
            }
        }

        public partial class FeatureAttributes
        {
            public string AreaID { get; set; }
            public string AreaName { get; set; }
            public string DataLayerID { get; set; }
        }

        /// <summary>A unit the service returns: its attributes and its shape.</summary>
        public partial class FeatureAttributesWrapper
        {
            public FeatureAttributes Attributes { get; set; }
            public JSONPolygon geometry { get; set; }
        }

        /// <summary>The units of the level whose IDs are asked for; an unknown level is an error of the service.</summary>
        public static IEnumerable<FeatureAttributesWrapper> StandardGeographyQuery(StandardGeographyQueryParameters parameters)
        {
            var level = StandardGeographyLevel(parameters.LayerID);
            var reader = new BDSReaderClass(level);
            int id = level.FindField(reader.IDFieldName), name = level.FindField(reader.NameFieldName);
            var wanted = new HashSet<string>(parameters.IDs);
            var result = new List<FeatureAttributesWrapper>();
            var cursor = level.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                var areaID = id < 0 ? null : Convert.ToString(f.get_Value(id));
                if (areaID == null || !wanted.Contains(areaID)) continue;
                result.Add(new FeatureAttributesWrapper
                {
                    Attributes = new FeatureAttributes { AreaID = areaID, AreaName = name < 0 ? null : Convert.ToString(f.get_Value(name)), DataLayerID = parameters.LayerID },
                    geometry = JSONPolygon.FromGeometry(f.ShapeCopy),
                });
            }
            return result;
        }

        /// <summary>The level layer of the data folder of that ID.</summary>
        public static IFeatureClass StandardGeographyLevel(string layerID)
        {
            var hierarchy = BDSData.Hierarchy;
            for (int i = 0; i < hierarchy.LevelCount; i++)
                if (string.Equals(hierarchy.get_Level(i).ID, layerID, StringComparison.OrdinalIgnoreCase)) return hierarchy.GetLevel(i);
            throw new BAUserInfoException("The standard geography service has no level '" + layerID + "'.");
        }
    }

    public partial class JSONSpatialReference
    {
        public int wkid { get; set; }
    }

    /// <summary>A polygon as the service writes it: rings of x, y pairs (outer rings clockwise, holes counter-clockwise).</summary>
    public partial class JSONPolygon
    {
        public double[][][] rings { get; set; }
        public JSONSpatialReference spatialReference { get; set; }

        /// <summary>The shape in WGS 1984.</summary>
        public static JSONPolygon FromGeometry(IGeometry shape)
        {
            var g = (IGeometry)((ESRI.ArcGIS.esriSystem.IClone)shape).Clone();
            g.Project(new SpatialReferenceEnvironmentClass().CreateGeographicCoordinateSystem((int)esriSRGeoCSType.esriSRGeoCS_WGS1984));
            var rings = new List<double[][]>();
            var nts = ((GeometryBase)g).ToNts();
            for (int i = 0; i < nts.NumGeometries; i++)
            {
                var poly = nts.GetGeometryN(i) as Nts.Polygon;
                if (poly == null || poly.IsEmpty) continue;
                rings.Add(Ring(poly.ExteriorRing.Coordinates, false));
                rings.AddRange(poly.InteriorRings.Select(h => Ring(h.Coordinates, true)));
            }
            return new JSONPolygon { rings = rings.ToArray(), spatialReference = new JSONSpatialReference { wkid = 4326 } };
        }

        private static double[][] Ring(Nts.Coordinate[] coords, bool ccw)
        {
            var c = NetTopologySuite.Algorithm.Orientation.IsCCW(coords) == ccw ? coords : Enumerable.Reverse(coords).ToArray();
            return c.Select(p => new[] { p.X, p.Y }).ToArray();
        }
    }

    public static partial class JSONPolygonGeometry
    {
        /// <summary>The polygon of the rings: a clockwise ring starts a polygon, a counter-clockwise one is a hole of the polygon holding it.</summary>
        public static IGeometry CreateIGeometry(JSONPolygon polygon, int wkid)
        {
            var factory = new Nts.GeometryFactory();
            var shells = new List<Nts.LinearRing>();
            var holes = new List<Nts.LinearRing>();
            foreach (var ring in polygon.rings ?? new double[0][][])
            {
                var r = factory.CreateLinearRing(ring.Select(p => new Nts.Coordinate(p[0], p[1])).ToArray());
                (NetTopologySuite.Algorithm.Orientation.IsCCW(r.Coordinates) ? holes : shells).Add(r);
            }
            var polys = shells.Select(s => factory.CreatePolygon(s, holes.Where(h => factory.CreatePolygon(s).Contains(factory.CreatePolygon(h))).ToArray())).ToArray();
            var env = new SpatialReferenceEnvironmentClass();
            ISpatialReference sr = wkid == 4326 ? (ISpatialReference)env.CreateGeographicCoordinateSystem(wkid) : env.CreateProjectedCoordinateSystem(wkid);
            return GeometryBase.FromNts(factory.CreateMultiPolygon(polys), sr, esriGeometryType.esriGeometryPolygon);
        }
    }
}
