/*
 * Runs the customer geographic summary report and checks both the per-level tables and the text
 * report it writes into the report folder. Data builds four levels of two squares each, plus the
 * customers, in a shapefile folder. It returns a registry scope that makes that folder the default
 * data set and holds the report's text templates, with one item per level for the first layers
 * levels. The tables are named layers0, layers1 and so on, following @Order. Run gives Report.rpt
 * as the report path, and the text report appears beside it as Report.txt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>
    /// The customer geographic summary over four geography levels of the data set (each two squares, A and B)
    /// for five customers: three in A, one in B, one in neither. The report shows the top one of each level
    /// (the levels in the order the data set's items give, their "@Order").
    /// </summary>
    public class CustomerGeographicSummaryTests
    {
        // lower case: the registry on Mono keeps the names of keys (the layers' items) in lower case
        private static readonly string[] Levels = { "states", "counties", "zips", "cbsa" };
        private static RegistryScope Data(TestData data, int layers)
        {
            // The data set ID includes the level count, so each variant writes its own registry
            // keys.
            string id = "GEOSUMTEST" + layers;
            string TaskKey = @"Datasets\" + id + @"\Tasks\Reports\SubTasks\Reports.CustomerGeographicSummaryReport";
            var dir = data.PathOf("demog");
            Directory.CreateDirectory(dir);
            var ws = (IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(dir, 0);
            foreach (var level in Levels)
            {
                IFieldsEdit fields = new FieldsClass();
                fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPolygon, SpatialReference = TestData.SR(4326) } });
                fields.AddField(new FieldClass { Name = "ID", Type = esriFieldType.esriFieldTypeString, Length = 10 });
                fields.AddField(new FieldClass { Name = "NAME", Type = esriFieldType.esriFieldTypeString, Length = 30 });
                var fc = ws.CreateFeatureClass(level, fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
                // Square A spans 0 to 0.1 on both axes, and B lies just east of it; NAME holds
                // values such as "states A".
                TestData.Add(fc, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 0.1, 0.1, 0.1, 0.1, 0, 0, 0), "A", level + " A");
                TestData.Add(fc, TestData.Polygon(TestData.SR(4326), 0.1, 0, 0.1, 0.1, 0.2, 0.1, 0.2, 0, 0.1, 0), "B", level + " B");
            }
            var customers = data.CreateFeatureClass("Customers", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("CUST", esriFieldType.esriFieldTypeString));
            // The point at (0.5, 0.5) lies outside both squares of every level.
            foreach (var (x, y) in new[] { (0.02, 0.05), (0.05, 0.05), (0.08, 0.05), (0.15, 0.05), (0.5, 0.5) })
                TestData.Add(customers, TestData.Point(x, y), "C");
            DataStore.SaveAll();
            // variables.csv holds only its header row.
            File.WriteAllLines(Path.Combine(dir, "variables.csv"), new[] { "NAME,ALIAS,TYPE" });
            // The section texts use COUNT, PRC and NAME as placeholders that the report fills in,
            // which gives lines such as "3 customers (60.00 %) in".
            var scope = new RegistryScope().Set("Properties", "Default Dataset ID", id).Set(@"Datasets\" + id, "DemographyDataDir1", dir)
                .Set(TaskKey, "Desc.Heading", "Where the customers are")
                .Set(TaskKey, "A.Section", "COUNT customers (PRC %) in NAME")
                .Set(TaskKey, "B.Section", "B").Set(TaskKey, "C.Section", "C").Set(TaskKey, "D.Section", "D").Set(TaskKey, "E.Section", "E").Set(TaskKey, "F.Section", "F")
                .Set(TaskKey, "Abs.NamesTables", "Tables").Set(TaskKey, "Abs.HighestState", "NAME has PRC %").Set(TaskKey, "Abs.MASName", "NAME").Set(TaskKey, "Abs.StateProp", "NAME");
            foreach (var level in Levels.Take(layers))
            {
                string item = TaskKey + @"\Arrays\Layers\" + level;
                // @Order is the level's position in Levels plus one (1 to 4), and the template
                // NAME (ID) gives names such as "states A (A)".
                scope.Set(item, "@Caption", level).Set(item, "@Order", (Array.IndexOf(Levels, level) + 1).ToString()).Set(item, "Template", "NAME (ID)").Set(item, "Other", "Other").Set(item, "None", "None").Set(item, "NotesCount", "1")
                    .Set(item + @"\Fields", "ID", "ID").Set(item + @"\Fields", "NAME", "NAME").Set(item + @"\Fields", "ABBR", "");
            }
            return scope;
        }

        private static IGPMessages Run(TestData data)
        {
            var tool = FunctionFactoryClass.Instance.GetFunction("GeographicCustomerSummaryReport");
            return TestData.Execute(tool, TestData.Values(tool, data.PathOf("Customers.shp"), "false", data.PathOf("report/Report.rpt"), "Customers by place", "TXT"));
        }

        [Fact]
        public void CustomerGeographicSummaryCountsTheCustomersOfTheTopPlaces()
        {
            using (var data = new TestData())
            using (Data(data, 4))
            {
                Assert.Equal("", TestData.Errors(Run(data)));
                var table = ((IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(data.PathOf("report"), 0)).OpenTable("layers0");
                // The first row of layers0 is the top place of the first level.
                var row = table.Search(null, false).NextRow();
                Assert.EndsWith(" A (A)", Convert.ToString(row.get_Value(table.FindField("NAME"))));
                Assert.Equal(3, Convert.ToInt32(row.get_Value(table.FindField("_COUNT_"))));
                // 3 of the 5 customers is 60 %.
                Assert.Equal(60.0, Convert.ToDouble(row.get_Value(table.FindField("_PERCENT_"))), 6);
                var report = File.ReadAllText(data.PathOf("report/Report.txt"));
                // the other place (B) and the customers in none
                Assert.Contains("OtherStatesCount: 1", report);
                // 1 of the 5 customers is 20.00 %.
                Assert.Contains("NonStatesPercent: 20.00", report);
                Assert.Contains("3 customers (60.00 %) in ", report);
            }
        }

        [Fact]
        public void EachSectionShowsTheLevelTheDataSetPutsThere()
        {
            using (var data = new TestData())
            using (Data(data, 4))
            {
                Assert.Equal("", TestData.Errors(Run(data)));
                var ws = (IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(data.PathOf("report"), 0);
                for (int i = 0; i < Levels.Length; i++)
                {
                    var table = ws.OpenTable("layers" + i);
                    // Trim drops any padding in the stored text.
                    Assert.Equal(Levels[i] + " A (A)", Convert.ToString(table.Search(null, false).NextRow().get_Value(table.FindField("NAME"))).Trim());
                }
            }
        }

        [Fact]
        public void CustomerGeographicSummaryNeedsTheLevelsOfTheDataSet()
        {
            using (var data = new TestData())
            using (Data(data, 0))
            {
                // With no level items, the run fails with 80170 and writes no text report.
                Assert.Contains("80170", TestData.Errors(Run(data)));
                Assert.False(File.Exists(data.PathOf("report/Report.txt")));
            }
        }
    }
}
