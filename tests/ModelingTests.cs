/*
 * Exercises the Huff model tools (original and advanced), their calibration by survey and by real
 * data, dissolve by attribute range and location-allocation through the function factory. Each
 * test builds a 3 x 3 grid of areas, three stores and, where needed, three candidate sites in its
 * own TestData folder. Expected results are recomputed independently: Center and Dist give
 * haversine distances from each area's centre, and a site's Huff share is its attraction term over
 * the sum of the terms of all sites. Run and the other helpers pass parameters by position, so
 * their argument order must follow each tool's parameter list. ByArea and Value read the outputs
 * back, keyed by an id field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The Huff models, their calibration and the dissolve by attribute range, on small areas and stores made for each test.</summary>
    public class ModelingTests
    {
        /// <summary>Stores: ID, square feet, parking places.</summary>
        private static readonly (string Id, double X, double Y, double Sqft, double Parking)[] s_stores =
        {
            ("S1", -118.275, 34.035, 20000, 100), ("S2", -118.245, 34.055, 10000, 50), ("S3", -118.285, 34.058, 15000, 80),
        };

        /// <summary>3 x 3 squares of 0.02 degrees from (-118.30, 34.00): AREA_ID A1..C3, SALES 1000..9000, BAND 5, 10 or 15 outwards.</summary>
        private static void Areas(TestData data)
        {
            var fc = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                ("AREA_ID", esriFieldType.esriFieldTypeString), ("SALES", esriFieldType.esriFieldTypeDouble), ("BAND", esriFieldType.esriFieldTypeDouble));
            // Rows are j (letters A to C) and columns i (numbers 1 to 3), so area index k = 3j +
            // i, as Center and AreaId assume. n counts up before use, giving area k SALES of
            // 1000(k + 1); B2 (k 4) gets 5000. BAND is 5(1 + max(i, j)): A1 5; A2, B1 and B2 10;
            // the other five 15.
            int n = 0;
            for (int j = 0; j < 3; j++)
                for (int i = 0; i < 3; i++)
                {
                    // Rounding each corner to six decimals keeps floating-point drift out of the
                    // grid, so neighbouring squares meet at the same coordinates. The ring runs
                    // up, right, down and back to its start.
                    double x = Math.Round(-118.30 + 0.02 * i, 6), y = Math.Round(34.00 + 0.02 * j, 6), x2 = Math.Round(x + 0.02, 6), y2 = Math.Round(y + 0.02, 6);
                    TestData.Add(fc, TestData.Polygon(TestData.SR(4326), x, y, x, y2, x2, y2, x2, y, x, y), "" + (char)('A' + j) + (i + 1), 1000.0 * ++n, 5.0 * (1 + Math.Max(i, j)));
                }
        }

        private static void Stores(TestData data)
        {
            // Store S1 lies in area B2, S2 in C3 and S3 in C1, so every store lies inside the
            // grid.
            var fc = data.CreateFeatureClass("Stores", esriGeometryType.esriGeometryPoint, TestData.SR(4326),
                ("STORE_ID", esriFieldType.esriFieldTypeString), ("SQFT", esriFieldType.esriFieldTypeDouble), ("PARKING", esriFieldType.esriFieldTypeDouble));
            foreach (var s in s_stores) TestData.Add(fc, TestData.Point(s.X, s.Y), s.Id, s.Sqft, s.Parking);
        }

        /// <summary>The centre of area index (0..8).</summary>
        private static (double X, double Y) Center(int k) { return (Math.Round(-118.30 + 0.02 * (k % 3), 6) + 0.01, Math.Round(34.00 + 0.02 * (k / 3), 6) + 0.01); }

        /// <summary>
        /// Inverse of the loop in Areas: k 5 gives row B (5 / 3 = 1) and number 3 (5 % 3 + 1),
        /// "B3".
        /// </summary>
        private static string AreaId(int k) { return "" + (char)('A' + k / 3) + (k % 3 + 1); }

        /// <summary>Great-circle distance (any unit serves: the probabilities do not depend on it).</summary>
        private static double Dist((double X, double Y) a, double x, double y)
        {
            // Haversine on a sphere of radius 6371008.8 m, so the result is in metres, the unit
            // the location-allocation checks compare with their 3000 m cutoff.
            double la1 = a.Y * Math.PI / 180, la2 = y * Math.PI / 180, dla = la2 - la1, dlo = (x - a.X) * Math.PI / 180;
            double h = Math.Sin(dla / 2) * Math.Sin(dla / 2) + Math.Cos(la1) * Math.Cos(la2) * Math.Sin(dlo / 2) * Math.Sin(dlo / 2);
            return 2 * 6371008.8 * Math.Asin(Math.Sqrt(h));
        }

        /// <summary>The Huff shares of the stores for area k with SQFT^a and distance^b.</summary>
        private static double[] Shares(int k, double a, double b)
        {
            // u holds each store's attraction term; dividing by their sum makes the shares add to
            // 1, so terms 2, 1 and 1 give 0.5, 0.25 and 0.25.
            var u = s_stores.Select(s => Math.Pow(s.Sqft, a) * Math.Pow(Dist(Center(k), s.X, s.Y), b)).ToArray();
            return u.Select(v => v / u.Sum()).ToArray();
        }

        /// <summary>
        /// Fills the tool's parameters in order from values and executes it, returning the messages
        /// for TestData.Errors to inspect.
        /// </summary>
        private static IGPMessages Run(string tool, params string[] values)
        {
            var function = FunctionFactoryClass.Instance.GetFunction(tool);
            return TestData.Execute(function, TestData.Values(function, values));
        }

        private static Dictionary<string, IFeature> ByArea(string path, string idField)
        {
            var result = new Dictionary<string, IFeature>();
            // Reads every feature of the output and keys it by the id field's invariant text; a
            // repeated id keeps the last feature.
            IFeatureClass fc = DataStore.OpenPath(path);
            var cursor = fc.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                result[Convert.ToString(f.get_Value(f.Fields.FindField(idField)), CultureInfo.InvariantCulture)] = f;
            return result;
        }

        private static double Value(IFeature f, string field) { return Convert.ToDouble(f.get_Value(f.Fields.FindField(field))); }

        [Fact]
        public void HuffModelOriginalGivesTheNewSiteShareOfEachAreaAndItsSales()
        {
            using (var data = new TestData())
            {
                Areas(data);
                Stores(data);
                var function = FunctionFactoryClass.Instance.GetFunction("HuffModelOriginal");
                // The new site at (-118.26, 34.01) sits on the edge between A2 and A3, with
                // attraction 12000, distance exponent -1.5 and a 5-mile radius. That radius takes
                // in the whole grid, which is under 7 km across.
                var parameters = TestData.Values(function, data.PathOf("Areas.shp"), "SALES", data.PathOf("Stores.shp"), "SQFT", "BY_COORDINATES",
                    "5", "Miles", "-1.5", "12000", data.PathOf("Huff.shp"), "#", "#", "-118.26", "34.01");
                var messages = TestData.Execute(function, parameters);

                Assert.Equal("", TestData.Errors(messages));
                var rows = ByArea(data.PathOf("Huff.shp"), "ID").Values.ToList();
                Assert.Equal(9, rows.Count);
                double total = 0;
                for (int k = 0; k < 9; k++)
                {
                    // The expected share is the site's term over itself plus the three stores'
                    // SQFT x distance^-1.5.
                    double site = 12000 * Math.Pow(Dist(Center(k), -118.26, 34.01), -1.5);
                    double expected = site / (site + s_stores.Sum(s => s.Sqft * Math.Pow(Dist(Center(k), s.X, s.Y), -1.5)));
                    // Rows are matched to areas through their sales: GM_TOTAL / GM_PROB gives back
                    // SALES, 1000(k + 1), which differs for each area.
                    var row = rows.Single(r => Math.Abs(Value(r, "GM_TOTAL") / Value(r, "GM_PROB") - 1000.0 * (k + 1)) < 1e-3);
                    Assert.Equal(expected, Value(row, "GM_PROB"), 6);
                    total += expected * 1000 * (k + 1);
                }
                // PredictedSales is read back from the parameter array after Execute and must
                // equal the sum of share x sales over the nine areas.
                var predicted = (IGPParameter)Enumerable.Range(0, parameters.Count).Select(parameters.get_Element).Cast<IGPParameter>().Single(p => p.Name == "PredictedSales");
                Assert.Equal(total, double.Parse(predicted.Value.GetAsText(), CultureInfo.InvariantCulture), 3);
                Assert.True(File.Exists(data.PathOf("Huff.lyr")));
            }
        }

        [Fact]
        public void HuffModelOriginalWithNoAreaWithinTheRadiusSaysSo()
        {
            using (var data = new TestData())
            {
                Areas(data);
                Stores(data);
                // Longitude -100 puts the site far beyond the 5-mile radius of every area, and the
                // run must report message 80143.
                var messages = Run("HuffModelOriginal", data.PathOf("Areas.shp"), "SALES", data.PathOf("Stores.shp"), "SQFT", "BY_COORDINATES",
                    "5", "Miles", "-1.5", "12000", data.PathOf("Huff.shp"), "#", "#", "-100", "34.01");

                Assert.Contains("80143", TestData.Errors(messages));
            }
        }

        [Fact]
        public void HuffModelAdvancedMultipliesTheAttractionVariables()
        {
            using (var data = new TestData())
            {
                Areas(data);
                Stores(data);
                // Each attraction entry is field, new-site value and exponent: SQFT 12000 to the
                // power 1 times PARKING 60 to the power 0.5, with distance to the power -2.
                var messages = Run("HuffModelAdvanced", data.PathOf("Areas.shp"), "AREA_ID", "SALES", data.PathOf("Stores.shp"), "STORE_ID",
                    "BY_COORDINATES", "MANUALLY", "STRAIGHT_LINE_DISTANCE", "-2", "SQFT 12000 1;PARKING 60 0.5", data.PathOf("Adv.shp"),
                    "#", "#", "#", "-118.26", "34.01");

                Assert.Equal("", TestData.Errors(messages));
                var rows = ByArea(data.PathOf("Adv.shp"), "AREA_ID");
                Assert.Equal(9, rows.Count);
                for (int k = 0; k < 9; k++)
                {
                    double site = 12000 * Math.Sqrt(60) * Math.Pow(Dist(Center(k), -118.26, 34.01), -2);
                    double expected = site / (site + s_stores.Sum(s => s.Sqft * Math.Sqrt(s.Parking) * Math.Pow(Dist(Center(k), s.X, s.Y), -2)));
                    Assert.Equal(expected, Value(rows[AreaId(k)], "HM_PROB"), 6);
                    // HM_TOTAL is the share times the area's SALES, 1000(k + 1).
                    Assert.Equal(expected * 1000 * (k + 1), Value(rows[AreaId(k)], "HM_TOTAL"), 3);
                }
            }
        }

        [Fact]
        public void HuffModelAdvancedLeavesOutAStoreWithoutAttractionValue()
        {
            using (var data = new TestData())
            {
                Areas(data);
                var stores = data.CreateFeatureClass("Stores", esriGeometryType.esriGeometryPoint, TestData.SR(4326),
                    ("STORE_ID", esriFieldType.esriFieldTypeString), ("SQFT", esriFieldType.esriFieldTypeDouble));
                // S3 gets a null SQFT, and the expectation drops S3 from the denominator, so a
                // store without a value adds nothing to the competition.
                foreach (var s in s_stores) TestData.Add(stores, TestData.Point(s.X, s.Y), s.Id, s.Id == "S3" ? (object)DBNull.Value : s.Sqft);
                var messages = Run("HuffModelAdvanced", data.PathOf("Areas.shp"), "AREA_ID", "SALES", data.PathOf("Stores.shp"), "STORE_ID",
                    "BY_COORDINATES", "MANUALLY", "STRAIGHT_LINE_DISTANCE", "-2", "SQFT 12000 1", data.PathOf("Adv.shp"), "#", "#", "#", "-118.26", "34.01");

                Assert.Equal("", TestData.Errors(messages));
                double site = 12000 * Math.Pow(Dist(Center(0), -118.26, 34.01), -2);
                double expected = site / (site + s_stores.Where(s => s.Id != "S3").Sum(s => s.Sqft * Math.Pow(Dist(Center(0), s.X, s.Y), -2)));
                Assert.Equal(expected, Value(ByArea(data.PathOf("Adv.shp"), "AREA_ID")["A1"], "HM_PROB"), 6);
            }
        }

        [Fact]
        public void HuffModelAdvancedWithACalibratedResultTakesItsExponents()
        {
            using (var data = new TestData())
            {
                Areas(data);
                Stores(data);
                Directory.CreateDirectory(data.PathOf("Model"));
                // The parameters file names the variables file, which holds distance -2, SQFT 1
                // and PARKING 0.5.
                File.WriteAllText(data.PathOf("Model/HuffModelParameters.xml"), "<HuffModelParameters><HuffModelVariablesFileName>HuffModelVariables.hmd</HuffModelVariablesFileName></HuffModelParameters>");
                File.WriteAllText(data.PathOf("Model/HuffModelVariables.hmd"), "<HuffModelVariables><Distance Exponent=\"-2\" /><Attraction Name=\"SQFT\" Exponent=\"1\" /><Attraction Name=\"PARKING\" Exponent=\"0.5\" /></HuffModelVariables>");
                // With USE_CALIBRATED_RESULT, the exponents passed here (-1.5, 1.7 and 0.2) must
                // give way to those in the Model folder, while the new site's values 12000 and 60
                // still come from the argument. The expectation below therefore uses -2, 1 and
                // 0.5.
                var messages = Run("HuffModelAdvanced", data.PathOf("Areas.shp"), "AREA_ID", "SALES", data.PathOf("Stores.shp"), "STORE_ID",
                    "BY_COORDINATES", "USE_CALIBRATED_RESULT", "STRAIGHT_LINE_DISTANCE", "-1.5", "SQFT 12000 1.7;PARKING 60 0.2", data.PathOf("Adv.shp"),
                    "#", "#", "#", "-118.26", "34.01", "#", data.PathOf("Model"));

                Assert.Equal("", TestData.Errors(messages));
                double site = 12000 * Math.Sqrt(60) * Math.Pow(Dist(Center(0), -118.26, 34.01), -2);
                double expected = site / (site + s_stores.Sum(s => s.Sqft * Math.Sqrt(s.Parking) * Math.Pow(Dist(Center(0), s.X, s.Y), -2)));
                Assert.Equal(expected, Value(ByArea(data.PathOf("Adv.shp"), "AREA_ID")["A1"], "HM_PROB"), 6);
            }
        }

        [Fact]
        public void HuffModelAdvancedByDriveTimeNeedsTheNetworkAndTakesItsTimes()
        {
            using (var data = new TestData())
            {
                Areas(data);
                Stores(data);
                // The two runs differ only in their output name and in the network that the
                // registry scope names for the HUFFTEST dataset.
                Func<string, IGPMessages> run = output => Run("HuffModelAdvanced", data.PathOf("Areas.shp"), "AREA_ID", "SALES", data.PathOf("Stores.shp"), "STORE_ID",
                    "BY_COORDINATES", "MANUALLY", "DRIVE_TIME", "-2", "SQFT 12000 1", data.PathOf(output), "#", "#", "#", "-118.26", "34.01");
                // The network path points at a file that does not exist, so the run must fail with
                // message 80029.
                using (new RegistryScope().Set("Properties", "Default Dataset ID", "HUFFTEST").Set(@"Datasets\HUFFTEST", "StreetsNetwork", data.PathOf("none.nd")))
                    Assert.Contains("80029", TestData.Errors(run("NoNetwork.shp")));

                File.WriteAllText(data.PathOf("Streets.nd"), "Minutes,Cost\nspeed=30\n");
                using (new RegistryScope().Set("Properties", "Default Dataset ID", "HUFFTEST").Set(@"Datasets\HUFFTEST", "StreetsNetwork", data.PathOf("Streets.nd")))
                    Assert.Equal("", TestData.Errors(run("DT.shp")));
                var rows = ByArea(data.PathOf("DT.shp"), "AREA_ID");
                for (int k = 0; k < 9; k++)
                {
                    // The reference is the straight-line share with exponent -2. Times
                    // proportional to distance scale every term by the same factor, which cancels
                    // in the share, and the 2% band leaves room for times that are not exactly
                    // proportional.
                    double site = 12000 * Math.Pow(Dist(Center(k), -118.26, 34.01), -2);
                    double expected = site / (site + s_stores.Sum(s => s.Sqft * Math.Pow(Dist(Center(k), s.X, s.Y), -2)));
                    Assert.InRange(Value(rows[AreaId(k)], "HM_PROB"), expected * 0.98, expected * 1.02);
                }
            }
        }

        [Theory]
        [InlineData(false, 1, 4, 9)]
        [InlineData(true, 1, 3, 5)]
        public void DissolveByAttributeRangeJoinsTheAreasOfEachRange(bool donut, int first, int second, int third)
        {
            using (var data = new TestData())
            {
                Areas(data);
                // Positional values: the layer, the BAND field, false, break values 5, 10 and 15,
                // the output and the donut flag from the theory data.
                var messages = Run("DissolveByAttributeRange", data.PathOf("Areas.shp"), "BAND", "false", "5;10;15", data.PathOf("Bands.shp"), donut ? "true" : "false");

                Assert.Equal("", TestData.Errors(messages));
                var rows = ByArea(data.PathOf("Bands.shp"), "ID");
                Assert.Equal(new[] { 5.0, 10.0, 15.0 }, new[] { "1", "2", "3" }.Select(id => Value(rows[id], "Radius")));
                // Areas are counted in grid squares of 0.02 x 0.02 = 0.0004 square degrees.
                // Without donuts each range is cumulative: up to 5 covers 1 square, up to 10 four,
                // up to 15 all nine. With donuts each range holds only its own band: 1, 3 and 5.
                Assert.Equal(new[] { first, second, third }, new[] { "1", "2", "3" }.Select(id => (int)Math.Round(((IArea)rows[id].Shape).Area / 0.0004)));
                // The five squares of band 15 (A3, B3, C1, C2 and C3) meet along edges in an L, so
                // they dissolve into a single part.
                Assert.Equal(1, ((IGeometryCollection)rows["3"].Shape).GeometryCount);
            }
        }

        [Fact]
        public void DissolveByAttributeRangeRefusesPoints()
        {
            using (var data = new TestData())
            {
                Stores(data);
                var function = FunctionFactoryClass.Instance.GetFunction("DissolveByAttributeRange");
                var parameters = TestData.Values(function, data.PathOf("Stores.shp"), "SQFT", "false", "5;10", data.PathOf("Bands.shp"), "false");
                // Only Validate is called: the point layer must be rejected before anything runs.
                var messages = function.Validate(parameters, true, new GPEnvironmentManagerClass());

                Assert.Contains("point features", TestData.Errors(messages));
            }
        }

        /// <summary>The survey in each layout: visits (or shares) of each area to each store, from the model SQFT^1, distance^-1.5.</summary>
        private static string Survey(TestData data, string layout)
        {
            // The header and row shape follow the layout: one row per area and store holding a
            // visit count or a percentage, or one row per area with a column per store.
            var lines = new List<string>();
            switch (layout)
            {
                case "SEVERAL_LINES_PER_CUSTOMER": lines.Add("AREA_ID,STORE_ID,VISITS"); break;
                case "ONE_LINE_PER_GEOUNIT": lines.Add("AREA_ID,STORE_ID,PCT"); break;
                default: lines.Add("AREA_ID,V_S1,V_S2,V_S3"); break;
            }
            for (int k = 0; k < 9; k++)
            {
                var shares = Shares(k, 1, -1.5);
                // Visit counts scale each share by a million and round, so they keep the shares to
                // about six digits. Percentages use the round-trip "R" format to keep every digit.
                if (layout == "ONE_LINE_PER_CUSTOMER")
                    lines.Add(AreaId(k) + "," + string.Join(",", shares.Select(s => Math.Round(s * 1000000).ToString(CultureInfo.InvariantCulture))));
                else
                    for (int j = 0; j < 3; j++)
                        lines.Add(AreaId(k) + "," + s_stores[j].Id + "," + (layout == "ONE_LINE_PER_GEOUNIT"
                            ? (100 * shares[j]).ToString("R", CultureInfo.InvariantCulture) : Math.Round(shares[j] * 1000000).ToString(CultureInfo.InvariantCulture)));
            }
            File.WriteAllLines(data.PathOf("Survey.csv"), lines);
            return data.PathOf("Survey.csv");
        }

        private static (double Sqft, double Distance) Exponents(string folder)
        {
            // Element returns the first Attraction, here SQFT, the only attraction field the
            // calibrations are given.
            var root = XElement.Load(Path.Combine(folder, "HuffModelVariables.hmd"));
            return ((double)root.Element("Attraction").Attribute("Exponent"), (double)root.Element("Distance").Attribute("Exponent"));
        }

        [Theory]
        [InlineData("SEVERAL_LINES_PER_CUSTOMER", "\"AREA_ID;STORE_ID;VISITS\"")]
        [InlineData("ONE_LINE_PER_GEOUNIT", "\"AREA_ID;STORE_ID;PCT\"")]
        [InlineData("ONE_LINE_PER_CUSTOMER", "\"AREA_ID;S1:V_S1;S2:V_S2;S3:V_S3\"")]
        public void CalibrationBySurveyFindsTheExponentsOfTheSurvey(string layout, string fields)
        {
            using (var data = new TestData())
            {
                Areas(data);
                Stores(data);
                // The survey comes from SQFT^1 x distance^-1.5, so the calibration must give back
                // those exponents. fields names the survey columns for each layout, with
                // store:column pairs when there is one column per store.
                var messages = Run("HuffModelCalibrationBySurveyData", data.PathOf("Areas.shp"), "AREA_ID", data.PathOf("Stores.shp"), "STORE_ID", "SQFT",
                    Survey(data, layout), layout, fields, "STRAIGHT_LINE_DISTANCE", data.PathOf("Model"), "true", "Survey", data.PathOf("Report/CalibrationReport.rpt"));

                Assert.Equal("", TestData.Errors(messages));
                var (sqft, distance) = Exponents(data.PathOf("Model"));
                Assert.Equal(1.0, sqft, 4);
                Assert.Equal(-1.5, distance, 4);
                // The search runs through every subfolder of Report, so the report is found
                // wherever below it the tool writes it.
                Assert.Single(Directory.GetFiles(data.PathOf("Report"), "CalibrationReport.rpt", SearchOption.AllDirectories));
                Assert.True(File.Exists(Path.Combine(data.PathOf("Model"), "HuffModelParameters.xml")));
            }
        }

        [Fact]
        public void CalibrationBySurveyOfStoresNotInTheLayerFails()
        {
            using (var data = new TestData())
            {
                Areas(data);
                Stores(data);
                // Both survey rows name stores X1 and X2, which are absent from the Stores layer.
                File.WriteAllLines(data.PathOf("Survey.csv"), new[] { "AREA_ID,STORE_ID,VISITS", "A1,X1,3", "A1,X2,1" });
                var messages = Run("HuffModelCalibrationBySurveyData", data.PathOf("Areas.shp"), "AREA_ID", data.PathOf("Stores.shp"), "STORE_ID", "SQFT",
                    data.PathOf("Survey.csv"), "SEVERAL_LINES_PER_CUSTOMER", "\"AREA_ID;STORE_ID;VISITS\"", "STRAIGHT_LINE_DISTANCE", data.PathOf("Model"), "false");

                Assert.NotEqual("", TestData.Errors(messages));
                // A failed calibration must leave no variables file behind.
                Assert.False(File.Exists(Path.Combine(data.PathOf("Model"), "HuffModelVariables.hmd")));
            }
        }

        /// <summary>
        /// 400 customers in each area, shared among the stores as the model gives them (SQFT exponent 1, distance
        /// exponent -1.5), as points or as small squares; runs the calibration by real data on them.
        /// </summary>
        private static IGPMessages CalibrateByRealData(TestData data, esriGeometryType customerType)
        {
            // Every customer of area k sits at one spot, 0.005 degrees left of and above the
            // area's centre, well inside its square. As polygons they are 0.001-degree squares
            // with that spot as a corner, so their centroids stay in the same area.
            var customers = data.CreateFeatureClass("Customers", customerType, TestData.SR(4326), ("STORE_ID", esriFieldType.esriFieldTypeString));
            for (int k = 0; k < 9; k++)
            {
                var shares = Shares(k, 1, -1.5);
                double x = Center(k).X - 0.005, y = Center(k).Y + 0.005;
                for (int j = 0; j < 3; j++)
                    for (int c = 0; c < (int)Math.Round(shares[j] * 400); c++)
                        TestData.Add(customers, customerType == esriGeometryType.esriGeometryPoint ? (IGeometry)TestData.Point(x, y)
                            : TestData.Polygon(TestData.SR(4326), x, y, x, y + 0.001, x + 0.001, y + 0.001, x + 0.001, y, x, y), s_stores[j].Id);
            }
            return Run("HuffModelCalibrationByRealData", data.PathOf("Areas.shp"), "AREA_ID", data.PathOf("Customers.shp"), "STORE_ID", "false", "false",
                data.PathOf("Stores.shp"), "STORE_ID", "SQFT", "STRAIGHT_LINE_DISTANCE", data.PathOf("Model"), "false");
        }

        [Fact]
        public void CalibrationByRealDataFindsTheExponentsOfTheCustomersStores()
        {
            using (var data = new TestData())
            {
                Areas(data);
                Stores(data);
                var messages = CalibrateByRealData(data, esriGeometryType.esriGeometryPoint);

                Assert.Equal("", TestData.Errors(messages));
                var (sqft, distance) = Exponents(data.PathOf("Model"));
                Assert.Equal(1.0, sqft, 1);
                Assert.Equal(-1.5, distance, 1);
            }
        }

        [Fact]
        public void CalibrationByRealDataTakesPolygonCustomersByTheirCentroids()
        {
            using (var data = new TestData())
            {
                Areas(data);
                Stores(data);
                var messages = CalibrateByRealData(data, esriGeometryType.esriGeometryPolygon);

                Assert.Equal("", TestData.Errors(messages));
                var (sqft, distance) = Exponents(data.PathOf("Model"));
                Assert.Equal(1.0, sqft, 1);
                Assert.Equal(-1.5, distance, 1);
            }
        }

        [Fact]
        public void CalibrationByRealDataCountsAStoreWithoutAttractionValueAsZero()
        {
            using (var data = new TestData())
            {
                Areas(data);
                var stores = data.CreateFeatureClass("Stores", esriGeometryType.esriGeometryPoint, TestData.SR(4326),
                    ("STORE_ID", esriFieldType.esriFieldTypeString), ("SQFT", esriFieldType.esriFieldTypeDouble));
                // CalibrateByRealData still spreads customers by the three-store shares, S3
                // included, so S3's customers remain in the data while its attraction is null.
                foreach (var s in s_stores) TestData.Add(stores, TestData.Point(s.X, s.Y), s.Id, s.Id == "S3" ? (object)DBNull.Value : s.Sqft);
                var messages = CalibrateByRealData(data, esriGeometryType.esriGeometryPoint);

                // S3 takes no part; S1 and S2 alone still give the model's exponents
                Assert.Equal("", TestData.Errors(messages));
                var (sqft, distance) = Exponents(data.PathOf("Model"));
                Assert.Equal(1.0, sqft, 1);
                Assert.Equal(-1.5, distance, 1);
            }
        }

        /// <summary>Candidates K1 (west of the areas), K2 (east), K4 (far away), each of SIZE 1.</summary>
        private static void Candidates(TestData data)
        {
            var fc = data.CreateFeatureClass("Candidates", esriGeometryType.esriGeometryPoint, TestData.SR(4326),
                ("CAND_ID", esriFieldType.esriFieldTypeString), ("SIZE", esriFieldType.esriFieldTypeDouble));
            // K1 lies in area B1 and K2 in B3, both among the demand, while K4 is far outside the
            // grid.
            TestData.Add(fc, TestData.Point(-118.285, 34.025), "K1", 1.0);
            TestData.Add(fc, TestData.Point(-118.255, 34.035), "K2", 1.0);
            TestData.Add(fc, TestData.Point(-117.50, 34.50), "K4", 1.0);
        }

        private static IGPMessages LocationAllocation(TestData data, string problem, int count, string cutoff, string competitors)
        {
            // Parameters go in the tool's order; without competitors, both the competitor layer
            // and its attraction field are passed as "#". The last four paths receive the chosen
            // facilities, spider lines, demand points and dissolved areas.
            return Run("LocationAllocation", problem, count.ToString(CultureInfo.InvariantCulture), cutoff, "50", "Meters", "false",
                data.PathOf("Candidates.shp"), "false", "CAND_ID", "false", "false", data.PathOf("Areas.shp"), "false", "false", "2",
                data.PathOf("Chosen.shp"), "SIZE", "#", "#", competitors == null ? "#" : data.PathOf(competitors), competitors == null ? "#" : "SQFT",
                "AREA_ID", "SALES", data.PathOf("Spider.shp"), data.PathOf("Demands.shp"), data.PathOf("Areas2.shp"));
        }

        [Fact]
        public void LocationAllocationChoosesTheCandidatesNearTheDemand()
        {
            using (var data = new TestData())
            {
                Areas(data);
                Candidates(data);
                var messages = LocationAllocation(data, "MaximizeAttendance", 1, "3000", null);

                Assert.Equal("", TestData.Errors(messages));
                var chosen = ByArea(data.PathOf("Chosen.shp"), "FCLTY_ID");
                Assert.Equal(new[] { "K2" }, chosen.Keys.ToArray());
                var demands = ByArea(data.PathOf("Demands.shp"), "DEMAND_ID");
                double total = 0;
                int reached = 0;
                for (int k = 0; k < 9; k++)
                {
                    // A reached area's allocated weight falls linearly with distance, SALES x (1 -
                    // d / 3000), and the checked range widens d by 0.5% each way. Areas beyond
                    // 3000 m get nothing and an empty FCLTY_ID.
                    double d = Dist(Center(k), -118.255, 34.035);
                    double expected = d <= 3000 ? 1000.0 * (k + 1) * (1 - d / 3000) : 0;
                    if (d <= 3000)
                        Assert.InRange(Value(demands[AreaId(k)], "ALLOC_WT"), 1000.0 * (k + 1) * (1 - d * 1.005 / 3000), 1000.0 * (k + 1) * (1 - d * 0.995 / 3000));
                    Assert.Equal(d <= 3000 ? "K2" : "", demands[AreaId(k)].get_Value(demands[AreaId(k)].Fields.FindField("FCLTY_ID")));
                    total += expected;
                    if (d <= 3000) reached++;
                }
                // DEMANDCNT counts the reached areas and DEMANDWT sums their weights to within 3%.
                // There is one spider line per reached area, and K2's dissolved area covers
                // exactly the reached squares.
                Assert.Equal(reached, (int)Value(chosen["K2"], "DEMANDCNT"));
                Assert.InRange(Value(chosen["K2"], "DEMANDWT"), total * 0.97, total * 1.03);
                Assert.Equal(reached, ByArea(data.PathOf("Spider.shp"), "DEMAND_ID").Count);
                Assert.Equal(reached, ((IArea)ByArea(data.PathOf("Areas2.shp"), "FCLTY_ID")["K2"].Shape).Area / 0.0004, 6);
                Assert.True(File.Exists(data.PathOf("Chosen.lyr")) && File.Exists(data.PathOf("Spider.lyr")));
            }
        }

        [Fact]
        public void LocationAllocationForMarketShareCountsTheCompetitors()
        {
            using (var data = new TestData())
            {
                Areas(data);
                Stores(data);
                Candidates(data);
                // Cutoff 0, with the Stores layer as competitors weighted by SQFT.
                var messages = LocationAllocation(data, "MaximizeMarketShare", 1, "0", "Stores.shp");

                Assert.Equal("", TestData.Errors(messages));
                var demands = ByArea(data.PathOf("Demands.shp"), "DEMAND_ID");
                for (int k = 0; k < 9; k++)
                {
                    // Pull is weight over distance, so the expected allocation is SALES times K2's
                    // pull over K2's pull plus every store's. Using K2's position assumes K2 is
                    // the site chosen.
                    double Pull(double x, double y, double w) => w / Dist(Center(k), x, y);
                    double mine = Pull(-118.255, 34.035, 1);
                    double expected = 1000.0 * (k + 1) * mine / (mine + s_stores.Sum(s => Pull(s.X, s.Y, s.Sqft)));
                    Assert.InRange(Value(demands[AreaId(k)], "ALLOC_WT"), expected * 0.995, expected * 1.005);
                }
            }
        }
    }
}
