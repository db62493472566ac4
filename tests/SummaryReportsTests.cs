/*
 * Checks QuickReports, BusinessReports and BatchReports writing TXT reports. Setup builds a data
 * folder with two blocks and registers it as the default data set, and adds an Areas layer with A1
 * and A2 and an Empty layer without features. Rows reads back the data table of a report.txt. A2
 * covers half of each block, so its values mix both blocks, which lets the tests tell how the
 * reports combine values.
 */
using System;
using System.IO;
using System.Linq;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>Quick, business and batch reports over two areas on the equator.</summary>
    public class SummaryReportsTests
    {
        /// <summary>
        /// The data folder (variables.csv, Blocks: B1 the square 0..0.02, TOTPOP 1000, MEDINC 50000; B2 the square
        /// 0.02..0.04, 3000 and 30000) set up as the data set, and the areas A1 (= B1) and A2 (half of B1, half of B2).
        /// </summary>
        private static RegistryScope Setup(TestData data)
        {
            Directory.CreateDirectory(data.PathOf("demog"));
            File.WriteAllText(data.PathOf("demog/variables.csv"), "NAME,ALIAS,TYPE\nTOTPOP,Total Population,SUM\nMEDINC,Median Income,AVG\n");
            var sr = TestData.SR(4326);
            IFieldsEdit fields = new FieldsClass();
            fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPolygon, SpatialReference = sr } });
            fields.AddField(new FieldClass { Name = "TOTPOP", Type = esriFieldType.esriFieldTypeDouble });
            fields.AddField(new FieldClass { Name = "MEDINC", Type = esriFieldType.esriFieldTypeDouble });
            // Blocks is written into demog, the folder registered as the data set, rather than
            // into the test folder.
            var ws = (IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(data.PathOf("demog"), 0);
            var blocks = ws.CreateFeatureClass("Blocks", fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            TestData.Add(blocks, Square(0, 0.02), 1000.0, 50000.0);
            TestData.Add(blocks, Square(0.02, 0.04), 3000.0, 30000.0);
            // A1 matches B1 exactly, and A2, x 0.01 to 0.03, takes the east half of B1 and the
            // west half of B2.
            var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, sr, ("AREA_ID", esriFieldType.esriFieldTypeString),
                ("STORE_ID", esriFieldType.esriFieldTypeString), ("AREA_DESC", esriFieldType.esriFieldTypeString));
            TestData.Add(areas, Square(0, 0.02), "A1", "S1", "first");
            TestData.Add(areas, Square(0.01, 0.03), "A2", "S2", "second");
            data.CreateFeatureClass("Empty", esriGeometryType.esriGeometryPolygon, sr, ("AREA_ID", esriFieldType.esriFieldTypeString));
            DataStore.SaveAll();
            return new RegistryScope().Set("Properties", "Default Dataset ID", "SUMTEST").Set(@"Datasets\SUMTEST", "DemographyDataDir1", data.PathOf("demog"));
        }

        private static IGeometry Square(double x0, double x1)
        {
            // Every square spans y 0 to 0.02 at the equator and differs only in its x range; the
            // fifth point closes the ring.
            return TestData.Polygon(TestData.SR(4326), x0, 0, x0, 0.02, x1, 0.02, x1, 0, x0, 0);
        }

        /// <summary>The rows of the report's data table, each split in its values.</summary>
        private static string[][] Rows(string folder)
        {
            var lines = File.ReadAllLines(Path.Combine(folder, "report.txt"));
            // The line ending with "_data]" heads the table; the line after it is skipped as
            // column headers, and rows run up to the first empty line.
            int start = Array.FindIndex(lines, l => l.EndsWith("_data]"));
            return lines.Skip(start + 2).TakeWhile(l => l.Length > 0).Select(l => l.Split('\t')).ToArray();
        }

        /// <summary>
        /// The invariant culture reads '.' as the decimal point whatever the culture of the machine
        /// running the tests.
        /// </summary>
        private static double Number(string text) { return double.Parse(text, System.Globalization.CultureInfo.InvariantCulture); }

        private static IGPMessages Quick(TestData data, string boundary, string dataLayer, string template)
        {
            var tool = FunctionFactoryClass.Instance.GetFunction("QuickReports");
            // Boundary, data layer, template and output folder come first, then six parameters
            // left at default with "#", then the TXT format.
            return TestData.Execute(tool, TestData.Values(tool, data.PathOf(boundary), data.PathOf(dataLayer), template, data.Folder,
                "#", "#", "#", "#", "#", "#", "TXT"));
        }

        [Fact]
        public void QuickReportsSummarizeTheVariablesInEachArea()
        {
            using (var data = new TestData())
            using (Setup(data))
            {
                Assert.Equal("", TestData.Errors(Quick(data, "Areas.shp", "demog/Blocks.shp", "Demographic Summary")));
                // The report goes to a folder named "<template> - <boundary layer>" in the output
                // folder.
                var rows = Rows(data.PathOf("Demographic Summary - Areas"));
                Assert.Equal(new[] { "A1", "A2" }, rows.Select(r => r[0]));
                Assert.Equal("first", rows[0][1]);
                Assert.InRange(Number(rows[0][3]), 999, 1001);
                // A2 gets half of B1's 1000 and half of B2's 3000, 2000 in all.
                Assert.InRange(Number(rows[1][3]), 1995, 2005);
                // MEDINC for A2 is the even mean of 50000 and 30000; weighting by A2's 500 and
                // 1500 people would give 35000, which is outside this range.
                Assert.InRange(Number(rows[1][4]), 39900, 40100);
            }
        }

        [Fact]
        public void QuickReportsRefuseWhatTheyCannotReportOn()
        {
            using (var data = new TestData())
            using (Setup(data))
            {
                // Each run must fail with its own error: the Areas layer as the data layer, the
                // Business Summary template over block data, and a boundary layer without
                // features.
                Assert.Contains("not a business data layer", TestData.Errors(Quick(data, "Areas.shp", "Areas.shp", "Demographic Summary")));
                Assert.Contains("Business Summary is not available", TestData.Errors(Quick(data, "Areas.shp", "demog/Blocks.shp", "Business Summary")));
                Assert.Contains("no features", TestData.Errors(Quick(data, "Empty.shp", "demog/Blocks.shp", "Demographic Summary")));
            }
        }

        [Fact]
        public void BusinessReportsCountAndSumTheBusinessesInEachArea()
        {
            using (var data = new TestData())
            using (Setup(data))
            {
                var sr = TestData.SR(4326);
                var shops = data.CreateFeatureClass("Shops", esriGeometryType.esriGeometryPoint, sr, ("SALES", esriFieldType.esriFieldTypeDouble), ("EMPLOYEES", esriFieldType.esriFieldTypeDouble));
                // x 0.005 lies only in A1 (0 to 0.02), x 0.015 in both A1 and A2 (0.01 to 0.03),
                // and x 0.035 in neither.
                TestData.Add(shops, TestData.Point(0.005, 0.01), 100.0, 2.0);
                TestData.Add(shops, TestData.Point(0.015, 0.01), 200.0, 3.0);
                TestData.Add(shops, TestData.Point(0.035, 0.01), 400.0, 5.0);
                var bare = data.CreateFeatureClass("Bare", esriGeometryType.esriGeometryPoint, sr, ("NAME", esriFieldType.esriFieldTypeString));
                TestData.Add(bare, TestData.Point(0.005, 0.01), "x");
                DataStore.SaveAll();
                var tool = FunctionFactoryClass.Instance.GetFunction("BusinessReports");
                var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("Shops.shp"), data.Folder, "Business Summary", data.PathOf("Areas.shp"),
                    "#", "#", "#", "#", "#", "#", "#", "#", "#", "#", "#", "#", "TXT"));
                Assert.Equal("", TestData.Errors(messages));
                var rows = Rows(data.PathOf("Business Summary - Areas"));
                Assert.Equal(new[] { "A1", "A2" }, rows.Select(r => r[0]));
                // After the first three columns come the count of businesses, the sum of SALES and
                // the sum of EMPLOYEES: for A1, 2, then 100 + 200, then 2 + 3.
                Assert.Equal(new[] { 2.0, 300, 5 }, rows[0].Skip(3).Select(Number));
                Assert.Equal(new[] { 1.0, 200, 3 }, rows[1].Skip(3).Select(Number));
                // a business layer without the template's fields: the template is not offered for it
                messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("Bare.shp"), data.Folder, "Business Summary"));
                Assert.Contains("Business Summary is not available", TestData.Errors(messages));
            }
        }

        [Fact]
        public void BatchReportsSummarizeTheWholeLayerWhenAsked()
        {
            using (var data = new TestData())
            using (Setup(data))
            {
                var tool = FunctionFactoryClass.Instance.GetFunction("BatchReports");
                // Two entries separated by ';', each giving the layer path, AREA_ID and STORE_ID
                // fields and options: the first reports on the layer as a whole, the second on
                // each feature.
                var boundaries = data.PathOf("Areas.shp") + " AREA_ID STORE_ID # false WHOLE_LAYER #;" + data.PathOf("Areas.shp") + " AREA_ID STORE_ID # false INDIVIDUAL_FEATURES #";
                var messages = TestData.Execute(tool, TestData.Values(tool, boundaries, data.PathOf("demog/Blocks.shp"), "Demographic Summary", data.Folder, "#", "false", "#", "TXT"));
                Assert.Equal("", TestData.Errors(messages));
                var whole = Rows(data.PathOf("Demographic Summary - Areas"));
                Assert.Equal("Areas", whole.Single()[0]);
                // The whole layer counts the union of A1 and A2, x 0 to 0.03: B1's 1000 plus half
                // of B2's 3000 make 2500, not the 3000 from adding A1's 1000 and A2's 2000.
                Assert.InRange(Number(whole[0][3]), 2495, 2505);
                // The second entry's report lands in a folder with "_1" added to the same name and
                // holds one row each for A1 and A2.
                Assert.Equal(2, Rows(data.PathOf("Demographic Summary - Areas_1")).Length);
            }
        }
    }
}
