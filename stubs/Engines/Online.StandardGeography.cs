// Stand-in for the online standard-geography service's levels: the polygon layers of the demographic data engine's
// folder (a level's ID is the layer's name), all usable (the service has no limits).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BDSLib;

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
    }
}
