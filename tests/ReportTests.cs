/*
 * Checks the report tools on data built for each test: areas with points for SummarizePoints and
 * ExportReports, a store with customers for the wind rose and locator reports, and small area
 * layers for market ranking. Each tool comes from the function factory and is run through
 * TestData. Outputs are read back as tab-separated report lines, or as feature rows through Rows,
 * which sorts them so feature order does not matter. Validation checks refresh the parameters the
 * way the tool dialog would. The last test of refusals only looks for the message text or code
 * each tool reports.
 */
using System.IO;
using System.Linq;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The summary and site report tools on small boundaries and points made for each test.</summary>
    public class ReportTests
    {
        /// <summary>Two square areas A and B side by side, and points: three in A (SPEND 10, 20, 30, kinds x, x, y), one in B, one outside both.</summary>
        private static void AreasAndPoints(TestData data)
        {
            // The polygons list their rings closed, ending on the starting corner. A spans x 0 to
            // 1 and B spans 1 to 2, sharing the edge x = 1.
            var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                ("AREA_ID", esriFieldType.esriFieldTypeString), ("AREA_NAME", esriFieldType.esriFieldTypeString));
            TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 1, 1, 1, 0, 0, 0), "A", "Area A");
            TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 1, 0, 1, 1, 2, 1, 2, 0, 1, 0), "B", "Area B");
            var points = data.CreateFeatureClass("Points", esriGeometryType.esriGeometryPoint, TestData.SR(4326),
                ("SPEND", esriFieldType.esriFieldTypeDouble), ("KIND", esriFieldType.esriFieldTypeString));
            // The first three points fall inside A: 0.2, 0.5 and 0.7 all lie between 0 and 1.
            TestData.Add(points, TestData.Point(0.2, 0.2), 10.0, "x");
            TestData.Add(points, TestData.Point(0.5, 0.5), 20.0, "x");
            TestData.Add(points, TestData.Point(0.7, 0.3), 30.0, "y");
            TestData.Add(points, TestData.Point(1.5, 0.5), 5.0, "x");
            // The point at (3, 3) lies in neither square, so no summary row may count its 99.
            TestData.Add(points, TestData.Point(3.0, 3.0), 99.0, "x");
            DataStore.SaveAll();
        }

        /// <summary>
        /// groupBy "#" means no grouping field, and formats defaults to a text report.
        /// </summary>
        private static IGPMessages SummarizePoints(TestData data, string groupBy, string formats = "TXT")
        {
            var tool = FunctionFactoryClass.Instance.GetFunction("SummarizePoints");
            // The "true" values after SPEND and after the reports folder ask for the report and
            // for the Summary feature class. The refusal test sets both to "false".
            return TestData.Execute(tool, TestData.Values(tool, data.PathOf("Points.shp"), "false", data.PathOf("Areas.shp"), "false",
                "AREA_ID", "AREA_NAME", "SPEND", "true", "Points", data.PathOf("reports"), "true", data.PathOf("Summary.shp"), groupBy, formats));
        }

        [Fact]
        public void SummarizePointsCountsAndSumsThePointsOfEachArea()
        {
            using (var data = new TestData())
            {
                AreasAndPoints(data);
                Assert.Equal("", TestData.Errors(SummarizePoints(data, "#")));
                var fc = DataStore.OpenPath(data.PathOf("Summary.shp"));
                // Rows turns each feature into "AREA_ID POINTCOUNT SPEND" joined by spaces,
                // sorted.
                var rows = Rows(fc, "AREA_ID", "POINTCOUNT", "SPEND");
                // A counts 3 points with SPEND 10 + 20 + 30 = 60, and B counts 1 with 5. The
                // outside point adds no row.
                Assert.Equal(new[] { "A 3 60", "B 1 5" }, rows);
                // Trailing tabs are trimmed because report lines may end in empty cells.
                var report = File.ReadAllLines(Path.Combine(data.PathOf("reports"), "report.txt")).Select(l => l.TrimEnd('\t')).ToArray();
                Assert.Contains("A\tArea A\t3\t60", report);
                // The header uses the captions "Area ID" and "Area Name" in place of the field
                // names.
                Assert.Contains("Area ID\tArea Name\tSPEND", report);
            }
        }

        [Fact]
        public void SummarizePointsGroupsByTheGroupField()
        {
            using (var data = new TestData())
            {
                AreasAndPoints(data);
                Assert.Equal("", TestData.Errors(SummarizePoints(data, "KIND", "HTML")));
                var fc = DataStore.OpenPath(data.PathOf("Summary.shp"));
                // Grouped by KIND, A splits into x (10 + 20 = 30 over 2 points) and y (30 over 1),
                // and B keeps x (5 over 1).
                Assert.Equal(new[] { "A x 2 30", "A y 1 30", "B x 1 5" }, Rows(fc, "AREA_ID", "KIND", "POINTCOUNT", "SPEND"));
                Assert.Contains("<td>A</td><td>Area A</td><td>y</td><td>1</td><td>30</td>", File.ReadAllText(Path.Combine(data.PathOf("reports"), "report.html")));
            }
        }

        [Fact]
        public void ExportReportsWritesTheReportInTheChosenFormat()
        {
            using (var data = new TestData())
            {
                AreasAndPoints(data);
                // The report is first written as HTML, so the text file checked below can only
                // come from exporting report.rpt.
                Assert.Equal("", TestData.Errors(SummarizePoints(data, "#", "HTML")));
                var tool = FunctionFactoryClass.Instance.GetFunction("ExportReports");
                // The values are the report.rpt the summary wrote beside its HTML report, the
                // target format and the export folder.
                var parameters = TestData.Values(tool, Path.Combine(data.PathOf("reports"), "report.rpt"), "TXT", data.PathOf("export"));
                // Validate runs before Execute, so its messages are checked separately from those
                // of the run.
                Assert.Equal("", TestData.Errors(tool.Validate(parameters, true, new GPEnvironmentManagerClass())));
                Assert.Equal("", TestData.Errors(TestData.Execute(tool, parameters)));
                Assert.Contains("B\tArea B\t1\t5", File.ReadAllLines(Path.Combine(data.PathOf("export"), "report.txt")).Select(l => l.TrimEnd('\t')));
            }
        }

        /// <summary>The points' report copied into each folder, the copies listed in a file and exported as text into "export".</summary>
        private static string ExportList(TestData data, params string[] folders)
        {
            // Each copy is a report.rpt of the HTML summary, and list.txt names the copies one
            // path per line.
            AreasAndPoints(data);
            Assert.Equal("", TestData.Errors(SummarizePoints(data, "#", "HTML")));
            foreach (string folder in folders)
            {
                Directory.CreateDirectory(data.PathOf(folder));
                File.Copy(Path.Combine(data.PathOf("reports"), "report.rpt"), Path.Combine(data.PathOf(folder), "report.rpt"));
            }
            File.WriteAllLines(data.PathOf("list.txt"), folders.Select(f => Path.Combine(data.PathOf(f), "report.rpt")));
            var tool = FunctionFactoryClass.Instance.GetFunction("ExportReports");
            // The error messages of the export run are returned, empty when it succeeded.
            return TestData.Errors(TestData.Execute(tool, TestData.Values(tool, data.PathOf("list.txt"), "TXT", data.PathOf("export"))));
        }

        [Fact]
        public void ExportReportsFindsListedReportsWithCapitalsInTheirPaths()
        {
            using (var data = new TestData())
            {
                Assert.Equal("", ExportList(data, "Sales"));
                // The exported file is named after the folder that holds the report, with the
                // folder's capitals kept.
                Assert.True(File.Exists(data.PathOf("export/Sales.txt")));
            }
        }

        [Fact]
        public void ExportReportsWritesListedReportsOfSameNamedFoldersToTwoFiles()
        {
            using (var data = new TestData())
            {
                Assert.Equal("", ExportList(data, "one/sales", "two/sales"));
                // Both reports sit in folders named "sales", so the second export gets the suffix
                // "_1" and does not overwrite the first.
                Assert.Equal(new[] { "sales.txt", "sales_1.txt" }, Directory.GetFiles(data.PathOf("export")).Select(Path.GetFileName).OrderBy(f => f));
            }
        }

        /// <summary>A store S1 at the origin and its customers: north (weight 2), north-east (3), east (4), and one of another store.</summary>
        private static void StoreAndCustomers(TestData data)
        {
            // S1 sits at the origin, and each customer lies 0.01 degree from it.
            var stores = data.CreateFeatureClass("Stores", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("STORE_ID", esriFieldType.esriFieldTypeString));
            TestData.Add(stores, TestData.Point(0, 0), "S1");
            var customers = data.CreateFeatureClass("Customers", esriGeometryType.esriGeometryPoint, TestData.SR(4326),
                ("STORE_ID", esriFieldType.esriFieldTypeString), ("W", esriFieldType.esriFieldTypeDouble));
            TestData.Add(customers, TestData.Point(0, 0.01), "S1", 2.0);
            TestData.Add(customers, TestData.Point(0.01, 0.01), "S1", 3.0);
            TestData.Add(customers, TestData.Point(0.01, 0), "S1", 4.0);
            // This customer carries STORE_ID S2, which no store in the layer has.
            TestData.Add(customers, TestData.Point(-0.01, 0), "S2", 9.0);
            DataStore.SaveAll();
        }

        /// <summary>Runs the wind rose report of S1's customers by weight W in four sectors with the cutoff given; gives the report's S1 rows.</summary>
        private static string[] WindRose(TestData data, string cutoff, string cutoffUnits)
        {
            // The TEMP variable is set for this process only, to the path Path.GetTempPath
            // returns.
            System.Environment.SetEnvironmentVariable("TEMP", Path.GetTempPath());
            Directory.CreateDirectory(data.PathOf("out"));
            var tool = FunctionFactoryClass.Instance.GetFunction("WindRoseReport");
            // The customers are joined to stores by STORE_ID, W is the weight, "4" asks for four
            // sectors and "WR" is the output subfolder. The cutoff and its units come next, and
            // the report is written as TXT.
            var parameters = TestData.Values(tool, data.PathOf("Stores.shp"), "STORE_ID", "ALL", data.PathOf("Customers.shp"), "STORE_ID", "false", "false", "W", "4",
                "WR", "Wind", data.PathOf("out"), "#", "#", cutoff, cutoffUnits, "TXT");
            Assert.Equal("", TestData.Errors(TestData.Execute(tool, parameters)));
            // Only S1's rows are kept. Each reads store, sector, customer count and weight,
            // separated by tabs.
            return File.ReadAllLines(Path.Combine(data.PathOf("out"), "WR", "WindRose.txt")).Where(l => l.StartsWith("S1")).ToArray();
        }

        [Fact]
        public void WindRoseCountsAndWeighsCustomersBySectorClockwiseFromNorth()
        {
            using (var data = new TestData())
            {
                StoreAndCustomers(data);
                // Sector 1 holds the north (0 degrees) and north-east (45) customers, so count 2
                // and weight 2 + 3 = 5. The east customer at exactly 90 degrees lands in sector 2
                // with weight 4, and sectors 3 and 4 stay empty.
                Assert.Equal(new[] { "S1\t1\t2\t5", "S1\t2\t1\t4", "S1\t3\t0\t0", "S1\t4\t0\t0" }, WindRose(data, "#", "#"));
                // The chart for the first store is written as an image beside the text report.
                Assert.True(File.Exists(Path.Combine(data.PathOf("out"), "WR", "WindRose1.jpg")));
            }
        }

        [Fact]
        public void WindRoseKeepsOutlyingCustomersWhenNotAskedToExcludeThem()
        {
            using (var data = new TestData())
            {
                StoreAndCustomers(data);
                // a cutoff of 0.5 miles is left typed in, but exclude outlying customers is off
                Assert.Equal(new[] { "S1\t1\t2\t5", "S1\t2\t1\t4", "S1\t3\t0\t0", "S1\t4\t0\t0" }, WindRose(data, "0.5", "Miles"));
            }
        }

        [Fact]
        public void WindRoseCountsACustomerWithoutWeightAndAddsNoWeight()
        {
            using (var data = new TestData())
            {
                StoreAndCustomers(data);
                // The new customer lies due north at 0.02 degree and has no W value.
                TestData.Add(DataStore.OpenPath(data.PathOf("Customers.shp")), TestData.Point(0, 0.02), "S1", System.DBNull.Value);
                DataStore.SaveAll();
                // Sector 1 now counts 3 customers while its weight stays 2 + 3 = 5.
                Assert.Equal("S1\t1\t3\t5", WindRose(data, "#", "#").First());
            }
        }

        [Fact]
        public void MarketRankingRanksTheAreasByThePrimaryFieldAndKeepsTheTopOnes()
        {
            using (var data = new TestData())
            {
                var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                    ("NAME", esriFieldType.esriFieldTypeString), ("POP", esriFieldType.esriFieldTypeDouble));
                // POP values are A 10, B 30 and C 20.
                TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 1, 1, 1, 0, 0, 0), "A", 10.0);
                TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 1, 0, 1, 1, 2, 1, 2, 0, 1, 0), "B", 30.0);
                TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 2, 0, 2, 1, 3, 1, 3, 0, 2, 0), "C", 20.0);
                DataStore.SaveAll();
                var tool = FunctionFactoryClass.Instance.GetFunction("MarketRankingReport");
                // "2" keeps the top two areas, and the "true" values ask for both the report and
                // Rank.shp.
                var parameters = TestData.Values(tool, data.PathOf("Areas.shp"), "false", "NAME", "POP", "false", "#", "#", "#", "#", "2", "#",
                    "true", "Ranking", data.PathOf("report"), "true", data.PathOf("Rank.shp"), "TXT");
                Assert.Equal("", TestData.Errors(tool.Validate(parameters, true, new GPEnvironmentManagerClass())));
                Assert.Equal("", TestData.Errors(TestData.Execute(tool, parameters)));
                // Ranked rows are the report lines that start with a digit. Their first five tab
                // cells, empty ones dropped, are joined by spaces.
                var report = File.ReadAllLines(Path.Combine(data.PathOf("report"), "report.txt")).Where(l => l.Length > 0 && char.IsDigit(l[0])).Select(l => string.Join(" ", l.Split('\t').Take(5).Where(v => v != ""))).ToArray();
                // By POP, B (30) ranks 1 and C (20) ranks 2, and A (10) falls outside the top two.
                Assert.Equal(new[] { "1 B 30", "2 C 20" }, report);
            }
        }

        [Fact]
        public void MarketRankingOfALayerOfTheDataFolderAddsTheFieldsTheDataSetNames()
        {
            using (var data = new TestData())
            {
                var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("NAME", esriFieldType.esriFieldTypeString), ("POP", esriFieldType.esriFieldTypeDouble));
                TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 1, 1, 1, 0, 0, 0), "A", 10.0);
                DataStore.SaveAll();
                // The variables file sits in the test folder, which the registry settings below
                // name as the data set's demography folder.
                File.WriteAllLines(data.PathOf("variables.csv"), new[] { "NAME,ALIAS,TYPE", "POP,Population,SUM" });
                // The registry key under which the additional fields for ranking this data set's
                // layers are set.
                string item = @"Datasets\RANKTEST\Tasks\Reports\SubTasks\Reports.MarketRankingReport\AdditionalFields\Arrays\RankingFeatureClasses\RANKTEST";
                // The existing field NAME is matched twice, to the added fields AREA and
                // ST_ABBREV, and the report caption "Area" is set.
                using (new RegistryScope().Set("Properties", "Default Dataset ID", "RANKTEST").Set(@"Datasets\RANKTEST", "DemographyDataDir1", data.Folder)
                    .Set(@"Datasets\RANKTEST\Tasks\Reports", "@Type", "Reports").Set(item, "ExistFCField1", "NAME").Set(item, "ExistFCField2", "NAME")
                    .Set(item, "AddDbField1Name", "AREA").Set(item, "AddDbField2Name", "ST_ABBREV").Set(item, "ReportField1Value", "Area"))
                {
                    var tool = FunctionFactoryClass.Instance.GetFunction("MarketRankingReport");
                    Assert.Equal("", TestData.Errors(TestData.Execute(tool, TestData.Values(tool, data.PathOf("Areas.shp"), "false", "NAME", "POP", "false", "#", "#", "#", "#", "1", "#",
                        "true", "Ranking", data.PathOf("report"), "true", data.PathOf("Rank.shp"), "TXT"))));
                    // Both added fields take the value of NAME in the one area, "A".
                    Assert.Equal(new[] { "A A" }, Rows(DataStore.OpenPath(data.PathOf("Rank.shp")), "AREA", "ST_ABBREV"));
                    // The caption set in the registry appears in the report text.
                    Assert.Contains("Name2: Area", File.ReadAllText(Path.Combine(data.PathOf("report"), "report.txt")));
                }
            }
        }

        [Fact]
        public void LocatorReportListsTheNearestBusinessesOfEachStoreWithDistanceAndDirection()
        {
            using (var data = new TestData())
            {
                StoreAndCustomers(data);
                var tool = FunctionFactoryClass.Instance.GetFunction("LocatorReport");
                // "2" limits each store to its two nearest locations by straight-line distance.
                // The output goes to the report folder and Loc.shp in TXT.
                var parameters = TestData.Values(tool, data.PathOf("Stores.shp"), "STORE_ID", "STORE_ID", data.PathOf("Customers.shp"), "PORTRAIT", "Weight=W",
                    "DONT_ADD_DISTANCE", "#", "CREATE_REPORT", "CREATE_OUT_FEATURECLASS", "ALL", "#", "#", "LIMIT_TO_NEAREST_LOCATIONS", "#", "2",
                    "STRAIGHT_LINE_DISTANCE", "#", "Nearest", data.PathOf("report"), data.PathOf("Loc.shp"), "#", "TXT");
                Assert.Equal("", TestData.Errors(TestData.Execute(tool, parameters)));
                // the two nearest of S1: north 0.01 degree (0.69 miles) and east (0.69 miles), then the other store's customer is not nearer
                var rows = File.ReadAllLines(Path.Combine(data.PathOf("report"), "report.txt")).Where(l => l.StartsWith("S1\t")).Select(l => l.Split('\t')).ToArray();
                // Only two of S1's three customers may be listed, since the north-east customer,
                // at the diagonal, lies farther away.
                Assert.Equal(2, rows.Length);
                // The ninth cell holds the direction and the tenth the distance. Sorting
                // descending gives "N" before "E" whatever the report order.
                Assert.Equal(new[] { "N", "E" }, rows.Select(r => r[8]).OrderByDescending(d => d).ToArray());
                Assert.All(rows, r => Assert.Equal("0.69", r[9]));
                // Rows sorts its results, so "S1 E" comes before "S1 N".
                Assert.Equal(new[] { "S1 E", "S1 N" }, Rows(DataStore.OpenPath(data.PathOf("Loc.shp")), "STORE_ID_1", "DIRECTION"));
            }
        }

        [Fact]
        public void ReportToolsRefuseWrongInputWithTheirOwnMessages()
        {
            using (var data = new TestData())
            {
                AreasAndPoints(data);
                // neither a report nor a feature class asked for
                var tool = FunctionFactoryClass.Instance.GetFunction("SummarizePoints");
                var parameters = TestData.Values(tool, data.PathOf("Points.shp"), "false", data.PathOf("Areas.shp"), "false",
                    "AREA_ID", "AREA_NAME", "SPEND", "false", "#", "#", "false");
                // Validation must report a message containing this code.
                Assert.Contains("80165", TestData.Errors(tool.Validate(parameters, true, new GPEnvironmentManagerClass())));
                // polygons given as the points
                parameters = TestData.Values(tool, data.PathOf("Areas.shp"), "false", data.PathOf("Areas.shp"), "false", "AREA_ID", "AREA_NAME");
                // No particular message is expected, only that validation reports some error.
                Assert.NotEqual("", TestData.Errors(tool.Validate(parameters, true, new GPEnvironmentManagerClass())));
                // a list of reports naming one that is missing
                File.WriteAllLines(data.PathOf("list.txt"), new[] { data.PathOf("none.rpt") });
                var export = FunctionFactoryClass.Instance.GetFunction("ExportReports");
                parameters = TestData.Values(export, data.PathOf("list.txt"), "TXT", data.PathOf("export"));
                Assert.Contains("File not found", TestData.Errors(export.Validate(parameters, true, new GPEnvironmentManagerClass())));
            }
        }

        /// <summary>
        /// Reads every feature of fc through a non-recycling cursor. The named fields' values are
        /// turned into text with the invariant culture, so the double 60.0 prints as "60" and
        /// decimals use a point. Each feature becomes one space-joined string, and the strings are
        /// returned sorted.
        /// </summary>
        internal static string[] Rows(IFeatureClass fc, params string[] fields)
        {
            var result = new System.Collections.Generic.List<string>();
            var cursor = fc.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                result.Add(string.Join(" ", fields.Select(n => System.Convert.ToString(f.get_Value(fc.FindField(n)), System.Globalization.CultureInfo.InvariantCulture))));
            return result.OrderBy(r => r).ToArray();
        }

        [Fact]
        public void MarketRankingBySumOfRanksRanksTheFeaturesOfTheIDFileThatTheLayerHolds()
        {
            using (var data = new TestData())
            {
                var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                    ("NAME", esriFieldType.esriFieldTypeString), ("POP", esriFieldType.esriFieldTypeDouble), ("SALES", esriFieldType.esriFieldTypeDouble));
                // The features added to A and C are kept so their object IDs can go into the ID
                // file.
                var a = TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 1, 1, 1, 0, 0, 0), "A", 10.0, 5.0);
                TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 1, 0, 1, 1, 2, 1, 2, 0, 1, 0), "B", 30.0, 1.0);
                var c = TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 2, 0, 2, 1, 3, 1, 3, 0, 2, 0), "C", 20.0, 2.0);
                DataStore.SaveAll();
                // an ID the layer no longer holds comes first
                File.WriteAllText(data.PathOf("ids.txt"), "99|" + a.OID + "|" + c.OID);
                var tool = FunctionFactoryClass.Instance.GetFunction("MarketRankingReport");
                // The "true" after POP and the "SALES # true" entry rank by the sum of ranks over
                // POP and SALES, limited to the features of the ID file.
                var parameters = TestData.Values(tool, data.PathOf("Areas.shp"), "false", "NAME", "POP", "true", "#", "#", "SALES # true", "#", "#", data.PathOf("ids.txt"),
                    "true", "Ranking", data.PathOf("report"), "true", data.PathOf("Rank.shp"), "TXT");
                Assert.Equal("", TestData.Errors(TestData.Execute(tool, parameters)));
                var report = File.ReadAllLines(Path.Combine(data.PathOf("report"), "report.txt")).Where(l => l.Length > 0 && char.IsDigit(l[0])).Select(l => string.Join(" ", l.Split('\t').Take(7).Where(v => v != ""))).ToArray();
                // Whichever way each field is ranked, A and C take ranks 1 and 2 in POP (20 above
                // 10) and in SALES (5 above 2) in opposite order. So each sums to 3, shown as 1.5
                // over the two fields, with A listed first.
                Assert.Equal(new[] { "1 A 10 5 1.5", "2 C 20 2 1.5" }, report);
            }
        }

        [Fact]
        public void MarketRankingOffersTheFieldsOfAnotherShapefileChosenAfterTheFirst()
        {
            using (var data = new TestData())
            {
                var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                    ("NAME", esriFieldType.esriFieldTypeString), ("POP", esriFieldType.esriFieldTypeDouble));
                TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 1, 1, 1, 0, 0, 0), "A", 10.0);
                var zips = data.CreateFeatureClass("Zips", esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                    ("ZIP", esriFieldType.esriFieldTypeString), ("HH", esriFieldType.esriFieldTypeDouble));
                TestData.Add(zips, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 1, 1, 1, 0, 0, 0), "92373", 40.0);
                DataStore.SaveAll();
                var tool = FunctionFactoryClass.Instance.GetFunction("MarketRankingReport");
                var parameters = TestData.Values(tool, data.PathOf("Areas.shp"), "false", "NAME", "POP", "false", "#", "#", "#", "#", "1", "#",
                    "true", "Ranking", data.PathOf("report"), "true", data.PathOf("Rank.shp"), "TXT");
                Assert.Equal("", TestData.Errors(tool.Validate(parameters, true, new GPEnvironmentManagerClass())));
                // the user then chooses another shapefile, and then fields of it
                foreach (var (index, text) in new[] { (0, data.PathOf("Zips.shp")), (2, "ZIP"), (3, "HH") })
                {
                    var parameter = (IGPParameterEdit)parameters.get_Element(index);
                    parameter.Value = parameter.DataType.CreateValue(text);
                    // Validate runs after each change, as the tool dialog would, so the field
                    // parameters can follow the new shapefile before the next one is set.
                    tool.Validate(parameters, true, new GPEnvironmentManagerClass());
                }
                // After the switch the Zips fields ZIP and HH must validate without errors.
                Assert.Equal("", TestData.Errors(tool.Validate(parameters, true, new GPEnvironmentManagerClass())));
            }
        }
    }
}
