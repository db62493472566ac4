// Stand-in for the online enrichment service's standard geographies: the units of a level of the data engine's folder
// (its polygon layers) that meet an extent, each with its own values of the variables, its ID and its name.
using System;
using System.Collections.Generic;
using System.Linq;
using BDSLib;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common.GEClient
{
    public static partial class GeoenrichmentDemoCalc
    {
        /// <summary>
        /// The units of the level (a layer of the data folder, by name) that intersect the extent (all of them without one):
        /// the shape, the variables' values of the unit and "StdGeographyID", "StdGeographyName".
        /// </summary>
        public static IEnumerable<OnlineDemocalcFeature> GetStandardGeographiesByExtent(IGeometry extent, string layerID, IEnumerable<Variable> variables)
        {
            var level = StandardGeographyLevel(layerID);
            var reader = new BDSReaderClass(level);
            int id = level.FindField(reader.IDFieldName), name = level.FindField(reader.NameFieldName);
            var vars = variables.Select(v => new KeyValuePair<string, int>(v.Name, level.FindField(v.Name))).ToList();
            IQueryFilter filter = null;
            if (extent != null && !extent.IsEmpty)
            {
                var area = (IGeometry)((IClone)extent).Clone();
                var levelSR = ((IGeoDataset)level).SpatialReference;
                if (levelSR != null && area.SpatialReference != null) area.Project(levelSR);
                filter = new SpatialFilterClass { Geometry = area, SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects };
            }
            var result = new List<OnlineDemocalcFeature>();
            var cursor = level.Search(filter, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                var summary = new OnlineDemocalcSummary();
                foreach (var v in vars) summary.Values[v.Key] = v.Value < 0 || f.get_Value(v.Value) is DBNull ? 0.0 : Convert.ToDouble(f.get_Value(v.Value));
                summary.Values["StdGeographyID"] = id < 0 ? null : Convert.ToString(f.get_Value(id));
                if (name >= 0) summary.Values["StdGeographyName"] = Convert.ToString(f.get_Value(name));
                result.Add(new OnlineDemocalcFeature { Geometry = f.ShapeCopy, Summary = summary });
            }
            return result;
        }
    }
}
