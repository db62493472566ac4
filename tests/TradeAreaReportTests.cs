/*
 * Tests the cannibalization, trade area change and market penetration tools on small geographic
 * squares and points built in each test's own folder. Each test creates shapefiles through
 * TestData and runs a tool with positional parameter text, where '#' keeps a default. It then
 * either looks for an expected message code in the error text, or opens the output shapefile
 * through DataStore and compares field values within 0.01. Two tests cancel the run with a tracker
 * that stops at its second check. The change tests keep a RegistryScope open that names the data
 * set and its folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The overlap of trade areas (cannibalization) and the change of trade areas, on squares made for each test.</summary>
    public class TradeAreaReportTests
    {
        /// <summary>A layer of square trade areas (ID, NAME), each given by its centre and side in degrees.</summary>
        private static void Squares(TestData data, string name, params (string id, double x, double y, double side)[] squares)
        {
            var fc = data.CreateFeatureClass(name, esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                ("ID", esriFieldType.esriFieldTypeString), ("NAME", esriFieldType.esriFieldTypeString));
            foreach (var s in squares)
            {
                // Each square runs from centre − side/2 to centre + side/2 on both axes. The ring
                // goes from the lower left corner up, right and down, and repeats that corner to
                // close. For example, centre -118, 34 with side 0.02 spans -118.01 to -117.99 and
                // 33.99 to 34.01.
                double h = s.side / 2;
                // The name field gets "Store " followed by the ID, so names are unique only when
                // IDs are.
                TestData.Add(fc, TestData.Polygon(TestData.SR(4326), s.x - h, s.y - h, s.x - h, s.y + h, s.x + h, s.y + h, s.x + h, s.y - h, s.x - h, s.y - h), s.id, "Store " + s.id);
            }
            DataStore.SaveAll();
        }

        private static IGPMessages Run(string tool, params string[] values)
        {
            var function = FunctionFactoryClass.Instance.GetFunction(tool);
            // Values are matched to the tool's parameters by position, so their order must follow
            // the tool's parameter order; any trailing parameters keep their defaults.
            return TestData.Execute(function, TestData.Values(function, values));
        }

        private static List<Dictionary<string, object>> Rows(ITable table)
        {
            var rows = new List<Dictionary<string, object>>();
            var cursor = table.Search(null, false);
            for (var r = cursor.NextRow(); r != null; r = cursor.NextRow())
            {
                var row = new Dictionary<string, object>();
                // Keys are the field names the output table reports, so lookups use exact names
                // such as ID1 or BA_MKT_P.
                for (int i = 0; i < r.Fields.FieldCount; i++) row[r.Fields.get_Field(i).Name] = r.get_Value(i);
                rows.Add(row);
            }
            return rows;
        }

        private static void Near(double expected, object actual)
        {
            // Allows 0.01 either side in the field's own units, which for the percentage fields is
            // a hundredth of a percentage point.
            Assert.InRange(Convert.ToDouble(actual), expected - 0.01, expected + 0.01);
        }

        [Fact]
        public void CannibalizationGivesTheOverlapOfEachTwoOverlappingAreasWithItsSharesAndReport()
        {
            using (var data = new TestData())
            {
                // A and B overlap on a quarter of A (B is four times A); C overlaps neither
                Squares(data, "Areas", ("A", -118.00, 34.00, 0.02), ("B", -117.98, 34.02, 0.04), ("C", -117.50, 34.50, 0.02));
                // In order: the layer, its ID and name fields, a false flag, the overlap
                // shapefile, the report name, the report title, the report folder and the format.
                var messages = Run("MeasureCannibalization", data.PathOf("Areas.shp"), "ID", "NAME", "false", data.PathOf("Overlap.shp"),
                    "Cannib", "Overlap of A and B", data.PathOf("report"), "TXT");

                Assert.Equal("", TestData.Errors(messages));
                var rows = Rows((ITable)DataStore.OpenPath(data.PathOf("Overlap.shp")));
                // C overlaps nothing, so only the A and B pair gives a row.
                var row = Assert.Single(rows);
                Assert.Equal("A", row["ID1"]);
                Assert.Equal("B", row["ID2"]);
                // With A as 1, B is 4, the overlap is 0.25 and the union is 1 + 4 − 0.25 = 4.75,
                // each share expressed in percent.
                Near(25, row["A1"]);            // area A / area B
                Near(0.25 / 4.75 * 100, row["A2"]);  // overlap / union
                Near(25, row["A3"]);            // overlap / A
                Near(6.25, row["A4"]);          // overlap / B
                // The report is expected in the report folder as Cannib.txt, from the report name
                // and the TXT format passed.
                var report = File.ReadAllText(data.PathOf(Path.Combine("report", "Cannib.txt")));
                Assert.Contains("A vs. B", report);
                Assert.Contains("Overlap of A and B", report);
            }
        }

        [Fact]
        public void CannibalizationRefusesRepeatedIDsAndAreasThatDoNotOverlap()
        {
            using (var data = new TestData())
            {
                // Both squares carry ID A and overlap. Only five values are given, so the report
                // parameters keep their defaults, and the error text must contain 80150.
                Squares(data, "Twice", ("A", -118.00, 34.00, 0.02), ("A", -117.99, 34.00, 0.02));
                Assert.Contains("80150", TestData.Errors(Run("MeasureCannibalization", data.PathOf("Twice.shp"), "ID", "NAME", "false", data.PathOf("O1.shp"))));

                // These squares lie a degree apart and share no area; the run must report 80147
                // instead.
                Squares(data, "Apart", ("A", -118.00, 34.00, 0.02), ("B", -117.00, 34.00, 0.02));
                Assert.Contains("80147", TestData.Errors(Run("MeasureCannibalization", data.PathOf("Apart.shp"), "ID", "NAME", "false", data.PathOf("O2.shp"))));
            }
        }

        /// <summary>A user who cancels the run at its second check.</summary>
        internal class CancelAtSecondCheck : ESRI.ArcGIS.esriSystem.ITrackCancel
        {
            /// <summary>
            /// Counts calls to Continue; Reset and Cancel leave the count alone, so it only grows.
            /// </summary>
            private int m_checks;
            public ESRI.ArcGIS.esriSystem.IProgressor Progressor { get; set; }
            public bool CancelOnClick { get; set; }
            public bool CancelOnKeyPress { get; set; }
            public bool ProcessMessages { get; set; }
            /// <summary>
            /// The first call raises the count to 1 and returns true; the second and every later
            /// call return false.
            /// </summary>
            public bool Continue() { return ++m_checks < 2; }
            public void Cancel() { }
            public void Reset() { }
        }

        [Fact]
        public void ACancelledCannibalizationKeepsTheFilesOfAnExistingReportFolder()
        {
            using (var data = new TestData())
            {
                Squares(data, "Areas", ("A", -118.00, 34.00, 0.02), ("B", -117.98, 34.02, 0.04));
                // An existing folder holding an unrelated file serves as the report folder, so the
                // test can check whether the cancelled run leaves that file in place.
                Directory.CreateDirectory(data.PathOf("mine"));
                File.WriteAllText(data.PathOf(Path.Combine("mine", "notes.txt")), "kept");
                var function = FunctionFactoryClass.Instance.GetFunction("MeasureCannibalization");
                // The tool is executed directly so the cancelling tracker takes the place of the
                // one TestData.Execute would pass; the title '#' keeps its default, and the
                // messages are not checked.
                function.Execute(TestData.Values(function, data.PathOf("Areas.shp"), "ID", "NAME", "false", data.PathOf("Overlap.shp"), "Cannib", "#", data.PathOf("mine"), "TXT"),
                    new CancelAtSecondCheck(), new GPEnvironmentManagerClass(), new GPMessagesClass());
                // Only the survival of notes.txt is asserted, not what the tool wrote or reported.
                Assert.True(File.Exists(data.PathOf(Path.Combine("mine", "notes.txt"))));
            }
        }

        /// <summary>The data set the report of the change needs (any folder).</summary>
        private static RegistryScope DataSet(TestData data)
        {
            // Sets TACHANGE as the default data set with the test folder as its demography folder;
            // the caller disposes the scope after the run.
            return new RegistryScope()
                .Set(@"Properties", "Default Dataset ID", "TACHANGE")
                .Set(@"Datasets\TACHANGE", "DemographyDataDir1", data.Folder);
        }

        [Fact]
        public void TradeAreaChangeComparesEachAreaWithTheAreaOfItsIDInTheSecondPeriod()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                Squares(data, "Before", ("A", -118.00, 34.00, 0.02), ("B", -117.00, 34.00, 0.02));
                // A keeps its centre and grows from 0.02 to 0.03 per side, so the old square lies
                // inside the new one. B moves 0.1 degree east, well past its own 0.02 width.
                Squares(data, "After", ("A", -118.00, 34.00, 0.03), ("B", -116.90, 34.00, 0.02));
                // In order: the first layer with its ID and name fields, the second layer with its
                // fields, the report name, the title, the report folder and the output shapefile.
                var messages = Run("MonitorTradeAreaChange", data.PathOf("Before.shp"), "ID", "NAME", data.PathOf("After.shp"), "ID", "NAME",
                    "Change", "Change of areas", data.PathOf("report"), data.PathOf("Change.shp"));

                Assert.Equal("", TestData.Errors(messages));
                var row = Assert.Single(Rows((ITable)DataStore.OpenPath(data.PathOf("Change.shp"))));   // B moved away: no overlap
                // For A, the old area of 0.0004 against the new 0.0009 square degrees gives 44.44
                // %. Since the old square lies inside the new, overlap / union and overlap / new
                // are also 44.44, and overlap / old is 100.
                Near(44.44, row["A1"]);
                Near(44.44, row["A2"]);
                Near(100, row["A3"]);
                Near(44.44, row["A4"]);
                Near(0.2, row["U"]);            // the rays from the centre: 2 against 3 in each direction
                // ID1 holds more than the bare ID: it begins with A followed by an opening
                // bracket.
                Assert.StartsWith("A (", (string)row["ID1"]);
                // The test expects Report.rpt in the report folder, even though the report name
                // passed is Change.
                Assert.Contains("Change of areas", File.ReadAllText(data.PathOf(Path.Combine("report", "Report.rpt"))));
            }
        }

        [Fact]
        public void TradeAreaChangeRefusesAnEmptySecondLayer()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                Squares(data, "Before", ("A", -118.00, 34.00, 0.02));
                // Squares with no entries still creates the After layer with its ID and NAME
                // fields, but no features.
                Squares(data, "After");
                var messages = Run("MonitorTradeAreaChange", data.PathOf("Before.shp"), "ID", "NAME", data.PathOf("After.shp"), "ID", "NAME",
                    "Change", "Change", data.PathOf("report"), data.PathOf("Change.shp"));
                // An empty second layer must give an error containing 80152.
                Assert.Contains("80152", TestData.Errors(messages));
            }
        }

        [Fact]
        public void ACancelledTradeAreaChangeKeepsTheFilesOfAnExistingReportFolder()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                Squares(data, "Before", ("A", -118.00, 34.00, 0.02), ("B", -117.00, 34.00, 0.02));
                // These are the same layers as in the change test, so only the tracker and the
                // report folder differ.
                Squares(data, "After", ("A", -118.00, 34.00, 0.03), ("B", -116.90, 34.00, 0.02));
                Directory.CreateDirectory(data.PathOf("mine"));
                File.WriteAllText(data.PathOf(Path.Combine("mine", "notes.txt")), "kept");
                var function = FunctionFactoryClass.Instance.GetFunction("MonitorTradeAreaChange");
                // The prepared mine folder is passed as the report folder, and the tracker stops
                // the run at its second check.
                function.Execute(TestData.Values(function, data.PathOf("Before.shp"), "ID", "NAME", data.PathOf("After.shp"), "ID", "NAME",
                    "Change", "Change", data.PathOf("mine"), data.PathOf("Change.shp")), new CancelAtSecondCheck(), new GPEnvironmentManagerClass(), new GPMessagesClass());
                Assert.True(File.Exists(data.PathOf(Path.Combine("mine", "notes.txt"))));
            }
        }

        /// <summary>Two square areas (ID, NAME, BASE 200 and 400) and five customers with their store (STORE) and spending (SPEND).</summary>
        private static void Market(TestData data)
        {
            var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                ("ID", esriFieldType.esriFieldTypeString), ("NAME", esriFieldType.esriFieldTypeString), ("BASE", esriFieldType.esriFieldTypeDouble));
            var sr = TestData.SR(4326);
            // Area A spans -118.02 to -117.98 and 33.98 to 34.02 around -118, 34; B is the same
            // size around -117, 34.
            TestData.Add(areas, TestData.Polygon(sr, -118.02, 33.98, -118.02, 34.02, -117.98, 34.02, -117.98, 33.98, -118.02, 33.98), "A", "Area A", 200.0);
            TestData.Add(areas, TestData.Polygon(sr, -117.02, 33.98, -117.02, 34.02, -116.98, 34.02, -116.98, 33.98, -117.02, 33.98), "B", "Area B", 400.0);
            var customers = data.CreateFeatureClass("Customers", esriGeometryType.esriGeometryPoint, TestData.SR(4326),
                ("STORE", esriFieldType.esriFieldTypeString), ("SPEND", esriFieldType.esriFieldTypeDouble));
            // Store A's three customers weigh 10 + 30 + 60 = 100 in all, of which 40 lie inside
            // area A; B's customers weigh 50 inside A and 20 inside B.
            TestData.Add(customers, TestData.Point(-118.00, 34.00), "A", 10.0);
            TestData.Add(customers, TestData.Point(-118.01, 34.01), "A", 30.0);
            TestData.Add(customers, TestData.Point(-118.01, 33.99), "B", 50.0);   // in A, a customer of B
            TestData.Add(customers, TestData.Point(-117.50, 34.00), "A", 60.0);   // outside both
            TestData.Add(customers, TestData.Point(-117.00, 34.00), "B", 20.0);
            DataStore.SaveAll();
        }

        private static string[] Penetration(TestData data, string output, string type, string storeField, string weight, string link, string baseField, string level, string variable)
        {
            // Eighteen positional values: the areas layer and a false flag, the area ID and name
            // fields, the customers layer and a false flag, the base type, the output, then the
            // store field, weight, link, base field, geography level and its variable. Three
            // defaults and a final false close the list.
            return new[] { data.PathOf("Areas.shp"), "false", "ID", "NAME", data.PathOf("Customers.shp"), "false", type, data.PathOf(output),
                storeField, weight, link, baseField, level, variable, "#", "#", "#", "false" };
        }

        [Fact]
        public void MarketPenetrationCountsTheLinkedCustomersInEachAreaAgainstItsBase()
        {
            using (var data = new TestData())
            {
                Market(data);
                // With ID as the store field and STORE as the link, the test expects only
                // customers whose STORE matches the area's ID to be counted.
                var messages = Run("MarketPenetration", Penetration(data, "MP.shp", "In the layer attribute table", "ID", "SPEND", "STORE", "BASE", "#", "#"));

                Assert.Equal("", TestData.Errors(messages));
                var rows = Rows((ITable)DataStore.OpenPath(data.PathOf("MP.shp"))).ToDictionary(r => (string)r["AREA_ID"]);
                Assert.Equal(2, Convert.ToInt32(rows["A"]["BA_CUST"]));      // the customer of B inside A is not counted
                // 3 is every customer of store A, including the one outside both areas.
                Assert.Equal(3, Convert.ToInt32(rows["A"]["BA_TCUST"]));
                Near(40, rows["A"]["BA_CUSTW"]);
                // 40 of store A's total weight of 100 lies inside A, giving 40 %.
                Near(40.0 / 100 * 100, rows["A"]["BA_PCUSTW"]);
                Near(200, rows["A"]["BA_BASEVAL"]);
                Near(40.0 / 200 * 100, rows["A"]["BA_MKT_P"]);              // the weight against the base, x 100
                // Inside B only B's own customer, of weight 20, counts; against a base of 400 that
                // gives 5.
                Near(20.0 / 400 * 100, rows["B"]["BA_MKT_P"]);
                Assert.Equal("Area A", rows["A"]["AREA_DESC"]);
            }
        }

        [Fact]
        public void MarketPenetrationTakesTheBaseFromTheGeographyLevelByShareOfArea()
        {
            using (var data = new TestData())
            {
                Market(data);
                // one level polygon of 1000 people: its left half covers area A
                var level = data.CreateFeatureClass("Level", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("POP", esriFieldType.esriFieldTypeDouble));
                // The level polygon spans -118.02 to -117.94, twice A's width over the same
                // latitudes. A covers its western half, about 500 of the 1000 people, and B lies
                // outside it.
                TestData.Add(level, TestData.Polygon(TestData.SR(4326), -118.02, 33.98, -118.02, 34.02, -117.94, 34.02, -117.94, 33.98, -118.02, 33.98), 1000.0);
                DataStore.SaveAll();
                var messages = Run("MarketPenetration", Penetration(data, "MP.shp", "Calculate using Geography Level", "#", "#", "#", "#", data.PathOf("Level.shp"), "POP"));

                Assert.Equal("", TestData.Errors(messages));
                var rows = Rows((ITable)DataStore.OpenPath(data.PathOf("MP.shp"))).ToDictionary(r => (string)r["AREA_ID"]);
                Assert.InRange(Convert.ToDouble(rows["A"]["BA_BASEVAL"]), 495, 505);
                Assert.Equal(3, Convert.ToInt32(rows["A"]["BA_CUST"]));      // no link: every customer inside
                // 3 of the 5 customers in all gives 60.
                Near(3.0 / 5 * 100, rows["A"]["BA_PCUST"]);
                // The range 0.59 to 0.61 matches 3 customers over a base near 500, times 100.
                Assert.InRange(Convert.ToDouble(rows["A"]["BA_MKT_P"]), 0.59, 0.61);
                // The level polygon does not reach B, so B's base is 0.
                Near(0, rows["B"]["BA_BASEVAL"]);
            }
        }

        [Fact]
        public void MarketPenetrationOverSelectedAreasWritesThoseOnly()
        {
            using (var data = new TestData())
            {
                Market(data);
                // Writes a small text layer file naming Areas and pointing at Areas.shp with a
                // selection line; only area B is expected in the output.
                File.WriteAllText(data.PathOf("Areas.lyr"), "name=Areas\nsource=" + data.PathOf("Areas.shp") + "\nselection=1\n");
                var values = Penetration(data, "MP.shp", "In the layer attribute table", "#", "#", "#", "BASE", "#", "#");
                // The layer file replaces the shapefile as input, and the flag after it is set to
                // true.
                values[0] = data.PathOf("Areas.lyr");
                values[1] = "true";
                Assert.Equal("", TestData.Errors(Run("MarketPenetration", values)));
                Assert.Equal(new[] { "B" }, Rows((ITable)DataStore.OpenPath(data.PathOf("MP.shp"))).Select(r => (string)r["AREA_ID"]));
            }
        }

        [Fact]
        public void MarketPenetrationWantsTheStoreIDOfTheAreasWhenCustomersAreLinked()
        {
            using (var data = new TestData())
            {
                Market(data);
                // A link field without a store ID field must give an error containing 80090.
                var messages = Run("MarketPenetration", Penetration(data, "MP.shp", "In the layer attribute table", "#", "#", "STORE", "BASE", "#", "#"));
                Assert.Contains("80090", TestData.Errors(messages));
            }
        }

        [Fact]
        public void TradeAreaChangeKeepsNumericIDsAndNames()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                foreach (var (name, side) in new[] { ("NBefore", 0.02), ("NAfter", 0.03) })
                {
                    // ID and NAME are integer fields here, unlike the string fields that Squares
                    // makes.
                    var fc = data.CreateFeatureClass(name, esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                        ("ID", esriFieldType.esriFieldTypeInteger), ("NAME", esriFieldType.esriFieldTypeInteger));
                    double h = side / 2;
                    // Each period holds one square at -118, 34 with ID 7 and NAME 70, growing from
                    // 0.02 to 0.03 per side.
                    TestData.Add(fc, TestData.Polygon(TestData.SR(4326), -118 - h, 34 - h, -118 - h, 34 + h, -118 + h, 34 + h, -118 + h, 34 - h, -118 - h, 34 - h), 7, 70);
                }
                DataStore.SaveAll();
                var messages = Run("MonitorTradeAreaChange", data.PathOf("NBefore.shp"), "ID", "NAME", data.PathOf("NAfter.shp"), "ID", "NAME",
                    "Change", "Change of areas", data.PathOf("report"), data.PathOf("Change.shp"));

                Assert.Equal("", TestData.Errors(messages));
                var row = Assert.Single(Rows((ITable)DataStore.OpenPath(data.PathOf("Change.shp"))));
                // ID1 and NAME2 must both convert back to the integers 7 and 70.
                Assert.Equal(7, Convert.ToInt32(row["ID1"]));
                Assert.Equal(70, Convert.ToInt32(row["NAME2"]));
            }
        }
    }
}
