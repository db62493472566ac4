/*
 * Builds a small demographic data set and a trade area layer, runs the BenchmarkReport tool on
 * them through the function factory, and checks the rows it writes to a Benchmark table and, in
 * one test, an Excel workbook. Demographics writes the files and points the registry's default
 * data set at them. Its RegistryScope is disposed by each test's using block. Run puts the data
 * layer, variable and trade area values every test shares in front of the caller's values, so
 * callers pass the rest in parameter order. The expected numbers follow from areas holding 1000,
 * 3000 and 1750 people.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>
    /// The benchmark report over three areas of a data layer of two squares (TOTPOP 1000 and 3000):
    /// A the first square (1000), B the second (3000), C a quarter of the first and half of the second (250 + 1500).
    /// </summary>
    public class BenchmarkReportTests
    {
        /// <summary>
        /// Writes the Tracts shapefile and a variables.csv in a demog folder, creates the Areas
        /// layer with AREA_ID and SIZE, and returns a registry scope whose default data set is that
        /// folder; the caller must dispose it.
        /// </summary>
        private static RegistryScope Demographics(TestData data)
        {
            var dir = data.PathOf("demog");
            Directory.CreateDirectory(dir);
            var ws = (IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(dir, 0);
            IFieldsEdit fields = new FieldsClass();
            fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPolygon, SpatialReference = TestData.SR(4326) } });
            fields.AddField(new FieldClass { Name = "TOTPOP", Type = esriFieldType.esriFieldTypeDouble });
            var tracts = ws.CreateFeatureClass("Tracts", fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            // Two squares 0.1 degree wide, side by side, so the second starts where the first ends
            // at x = 0.1.
            TestData.Add(tracts, Box(0, 0, 0.1, 0.1), 1000.0);
            TestData.Add(tracts, Box(0.1, 0, 0.2, 0.1), 3000.0);
            var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("AREA_ID", esriFieldType.esriFieldTypeString), ("SIZE", esriFieldType.esriFieldTypeDouble));
            // C spans x 0.075 to 0.15. That is a quarter of the first tract (0.025 of 0.1) and
            // half of the second (0.05 of 0.1), so 250 + 1500 = 1750. SIZE 1, 2 and 3 serve as the
            // area field used for sorting.
            TestData.Add(areas, Box(0, 0, 0.1, 0.1), "A", 1.0);
            TestData.Add(areas, Box(0.1, 0, 0.2, 0.1), "B", 2.0);
            TestData.Add(areas, Box(0.075, 0, 0.15, 0.1), "C", 3.0);
            // The features are saved before the tool opens the shapefiles from disk.
            DataStore.SaveAll();
            // A header row and one variable, TOTPOP, of type SUM; an area's total is the sum of
            // its shares of the tracts it covers.
            File.WriteAllLines(Path.Combine(dir, "variables.csv"), new[] { "NAME,ALIAS,TYPE", "TOTPOP,Total Population,SUM" });
            // BENCHTEST becomes the default data set, and its DemographyDataDir1 is the demog
            // folder.
            return new RegistryScope().Set("Properties", "Default Dataset ID", "BENCHTEST").Set(@"Datasets\BENCHTEST", "DemographyDataDir1", dir);
        }

        private static IPolygon Box(double x0, double y0, double x1, double y1)
        {
            // Five points, starting and ending at the lower left corner and going up, across and
            // down: a closed rectangle from (x0, y0) to (x1, y1).
            return TestData.Polygon(TestData.SR(4326), x0, y0, x0, y1, x1, y1, x1, y0, x0, y0);
        }

        /// <summary>Values: data layer, variables, trade areas, sort, report, Excel, table, area fields, benchmark, master area, layout, sort field, descending, folder.</summary>
        private static IGPMessages Run(TestData data, params string[] values)
        {
            var tool = FunctionFactoryClass.Instance.GetFunction("BenchmarkReport");
            // The trade area value is the layer path, its AREA_ID field, ALL and # for the unset
            // columns; the caller's values are appended after these three.
            var all = new[] { data.PathOf("demog/Tracts.shp"), "TOTPOP", data.PathOf("Areas.shp") + " AREA_ID # # ALL #" }.Concat(values).ToArray();
            return TestData.Execute(tool, TestData.Values(tool, all));
        }

        /// <summary>The rows of the benchmark table: the area column, then the numbers.</summary>
        private static List<string[]> TableRows(string folder)
        {
            // The table is opened by name from a shapefile workspace on the output folder, where
            // the tool writes it.
            var table = ((IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0)).OpenTable("Benchmark");
            var rows = new List<string[]>();
            var cursor = table.Search(null, false);
            // Rows are read in table order. The OID column is skipped, so index 0 is the name
            // column. Values become invariant-culture text, so a null or DBNull turns into an
            // empty string, as the benchmark row's ID does.
            for (var row = cursor.NextRow(); row != null; row = cursor.NextRow())
                rows.Add(Enumerable.Range(0, row.Fields.FieldCount).Where(i => row.Fields.get_Field(i).Type != esriFieldType.esriFieldTypeOID)
                    .Select(i => Convert.ToString(row.get_Value(i), CultureInfo.InvariantCulture)).ToArray());
            return rows;
        }

        [Fact]
        public void BenchmarkReportComparesEachAreaWithTheAverage()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                string folder = data.PathOf("out");
                // Sort and report off, Excel and table on, the average of all areas as benchmark
                // and no master area; an empty error text means the run succeeded.
                Assert.Equal("", TestData.Errors(Run(data, "false", "false", "true", "true", "#", "USE_AVERAGE", "#", "VARIABLES_IN_COLUMNS", "#", "#", folder)));
                // name, ID, store, description, TOTPOP, difference, percent, index (of the average 1916.67)
                var rows = TableRows(folder).ToDictionary(r => r[1] == "" ? "average" : r[1]);
                Assert.Equal("Master Benchmark (Average)", rows["average"][0]);
                // The average is (1000 + 3000 + 1750) / 3 = 1916.67, shown rounded to 1917.
                Assert.Equal("1917", rows["average"][4]);
                // A's difference: 1000 − 1916.67 = −916.67.
                Assert.Equal(-916.67, double.Parse(rows["A"][5], CultureInfo.InvariantCulture), 2);
                // B's percent difference: (3000 − 1916.67) / 1916.67 × 100 = 56.52.
                Assert.Equal(56.52, double.Parse(rows["B"][6], CultureInfo.InvariantCulture), 2);
                // C's index: 1750 / 1916.67 × 100 = 91.30.
                Assert.Equal(91.30, double.Parse(rows["C"][7], CultureInfo.InvariantCulture), 2);
                using (var book = SpreadsheetDocument.Open(Path.Combine(folder, "Benchmark.xlsx"), false))
                {
                    // Cell references such as A2 map to their stored text; Single fails if the
                    // workbook holds more than one worksheet.
                    var cells = book.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Cell>().ToDictionary(c => c.CellReference.Value, c => c.CellValue.Text);
                    Assert.Equal("Master Benchmark (Average)", cells["A2"]);
                    // Row 2 holds the benchmark, and F3 is A's difference rounded to −917.
                    Assert.Equal("-917", cells["F3"]);
                }
            }
        }

        [Fact]
        public void BenchmarkReportSortsByTheIndexAgainstAMasterAreaOrTheMedian()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                string folder = data.PathOf("master");
                // Sorted descending by the TOTPOP index against area C: A 1000 / 1750 = 57.14, B
                // 3000 / 1750 = 171.43, C 100, hence B, C, A.
                Assert.Equal("", TestData.Errors(Run(data, "true", "false", "false", "true", "SIZE", "USE_TRADE_AREA", "Areas : C", "VARIABLES_IN_COLUMNS", "TOTPOP (IDS_BM_CALC_INDEX)", "true", folder)));
                var rows = TableRows(folder);
                Assert.Equal(new[] { "B", "C", "A" }, rows.Select(r => r[1]));
                // The master area keeps its own ID and is named after its layer.
                Assert.Equal("Master Benchmark (Areas)", rows[1][0]);
                // B leads with an index of 171.43.
                Assert.Equal(171.43, double.Parse(rows[0][7], CultureInfo.InvariantCulture), 2);

                // the median of 1000, 1750 and 3000 is C's (and of SIZE 1, 2, 3 B's); sorted by SIZE, ascending, the median row before B
                folder = data.PathOf("median");
                // The median serves as benchmark and rows sort ascending by SIZE: A (1), the
                // median row (2), B (2), C (3).
                Assert.Equal("", TestData.Errors(Run(data, "true", "false", "false", "true", "SIZE", "USE_MEDIAN", "#", "VARIABLES_IN_COLUMNS", "SIZE", "false", folder)));
                rows = TableRows(folder);
                Assert.Equal(new[] { "A", "", "B", "C" }, rows.Select(r => r[1]));
                // Index 4 is TOTPOP and index 8 the SIZE area field, both holding the median's
                // values.
                Assert.Equal("1750", rows[1][4]);
                Assert.Equal(2.0, double.Parse(rows[1][8], CultureInfo.InvariantCulture), 6);
            }
        }

        [Fact]
        public void AMasterAreaNotInTheListIsRefused()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                var tool = FunctionFactoryClass.Instance.GetFunction("BenchmarkReport");
                var values = TestData.Values(tool, data.PathOf("demog/Tracts.shp"), "TOTPOP", data.PathOf("Areas.shp") + " AREA_ID # # ALL #", "false", "false", "false", "true", "#", "USE_TRADE_AREA", "Other : C", "VARIABLES_IN_COLUMNS", "#", "#", data.PathOf("out"));
                // Validate runs before Execute, and the master value names a layer, Other, that is
                // not among the trade area layers.
                tool.Validate(values, true, new GPEnvironmentManagerClass());
                // The message quotes Areas : A, the form in which master area values are written.
                Assert.Contains("Value is not a member of Areas : A", TestData.Errors(TestData.Execute(tool, values)));
            }
        }

        [Fact]
        public void AMasterAreaOfTheFirstOfTwoAreaLayersIsTaken()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                // A second area layer, More, whose one area D covers both tracts.
                var more = data.CreateFeatureClass("More", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("AREA_ID", esriFieldType.esriFieldTypeString));
                TestData.Add(more, Box(0, 0, 0.2, 0.1), "D");
                DataStore.SaveAll();
                var tool = FunctionFactoryClass.Instance.GetFunction("BenchmarkReport");
                // The two trade area layers are joined by a semicolon, and the master value Areas
                // : A names a feature of the first.
                var values = TestData.Values(tool, data.PathOf("demog/Tracts.shp"), "TOTPOP", data.PathOf("Areas.shp") + " AREA_ID # # ALL #;" + data.PathOf("More.shp") + " AREA_ID # # ALL #", "false", "false", "false", "true", "#", "USE_TRADE_AREA", "Areas : A", "VARIABLES_IN_COLUMNS", "#", "#", data.PathOf("out"));
                tool.Validate(values, true, new GPEnvironmentManagerClass());
                Assert.Equal("", TestData.Errors(TestData.Execute(tool, values)));
                // Single fails unless exactly one row has ID A; that row carries the master name.
                Assert.Equal("Master Benchmark (Areas)", TableRows(data.PathOf("out")).Single(r => r[1] == "A")[0]);
            }
        }

        [Fact]
        public void BenchmarkReportRefusesNoOutputAndPointAreas()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                // Sort, report, Excel and table all false: with no output chosen the run gives
                // error 80289.
                Assert.Contains("80289", TestData.Errors(Run(data, "false", "false", "false", "false", "#", "USE_AVERAGE", "#", "VARIABLES_IN_COLUMNS", "#", "#", data.PathOf("none"))));
                var points = data.CreateFeatureClass("Points", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("AREA_ID", esriFieldType.esriFieldTypeString));
                TestData.Add(points, TestData.Point(0.05, 0.05), "P");
                DataStore.SaveAll();
                var tool = FunctionFactoryClass.Instance.GetFunction("BenchmarkReport");
                // Point areas, passing only the first seven values; the tool expects polygon trade
                // areas.
                var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("demog/Tracts.shp"), "TOTPOP", data.PathOf("Points.shp") + " AREA_ID # # ALL #", "false", "false", "false", "true"));
                Assert.Contains("esriGeometryPolygon features are expected", TestData.Errors(messages));
                // The first, refused run created no output folder.
                Assert.False(Directory.Exists(data.PathOf("none")));
            }
        }
    }
}
