// Stand-in for the online standard geography query service: it answers from the data engine's folder, a level being
// one of its polygon layers and a unit one of its polygons ("ID" and "NAME" fields), its shape given in WGS 1984.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using dalraRa.BAOClient;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common.GEClient
{
    public static partial class Geoenrichment
    {
        /// <summary>What a standard geography query asks for: the units of a level by their IDs.</summary>
        public partial class StandardGeographyQueryParameters
        {
            public string LayerID { get; set; }
            public string[] IDs { get; set; }

            /// <summary>The shapes of the level's units with the given IDs.</summary>
            public static StandardGeographyQueryParameters StandardGeometriesParameters(string layerID, IEnumerable<string> ids)
            {
                return new StandardGeographyQueryParameters { LayerID = layerID, IDs = ids.ToArray() };
            }
        }

        public partial class FeatureAttributes
        {
            public string AreaID { get; set; }
            public string AreaName { get; set; }
        }

        /// <summary>A unit the query found: its ID, name and shape.</summary>
        public partial class FeatureAttributesWrapper
        {
            public FeatureAttributes Attributes { get; set; }
            public JSONPolygonGeometry geometry { get; set; }
        }

        /// <summary>The units of the level whose IDs the parameters list.</summary>
        public static IEnumerable<FeatureAttributesWrapper> StandardGeographyQuery(StandardGeographyQueryParameters parameters)
        {
            var level = GeoenrichmentDemoCalc.StandardGeographyLevel(parameters.LayerID);
            int idField = level.FindField("ID"), nameField = level.FindField("NAME");
            var wanted = new HashSet<string>(parameters.IDs);
            var result = new List<FeatureAttributesWrapper>();
            var cursor = level.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                var id = Convert.ToString(f.get_Value(idField), CultureInfo.InvariantCulture);
                if (!wanted.Contains(id)) continue;
                result.Add(new FeatureAttributesWrapper
                {
                    Attributes = new FeatureAttributes { AreaID = id, AreaName = nameField < 0 ? "" : Convert.ToString(f.get_Value(nameField), CultureInfo.InvariantCulture) },
                    geometry = JSONPolygonGeometry.FromIGeometry(f.ShapeCopy),
                });
            }
            return result;
        }
    }
}
