/*
 * Checks the CreateTAFromSubgeography tool with four ZIP squares and two trade areas that Areas
 * builds near the point (X, Y). Run passes the trade layer, its STORE_ID field, "ALL", the ZIP
 * layer with its ZIP and NAME fields, the output shapefile, a ratio option and a spatial
 * relationship. Units and Ratio then read Out.shp back. Blocks adds a finer layer and registers
 * the test folder as a data set, which the all-ratios tests need; the remaining tests expect a
 * message code for an empty input layer or for trade areas that meet no ZIP area.
 */
using System;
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
    /// <summary>Trade areas made of the subgeography units (ZIP areas) that lie in each boundary area.</summary>
    public class SubgeographyTests
    {
        /// <summary>
        /// Every shape is built relative to this point, in degrees.
        /// </summary>
        private const double X = -118.4, Y = 34.0;

        private static IPolygon Square(double x0, double y0, double x1, double y1)
        {
            // Five points: the four corners in order and the first again, closing the ring.
            return TestData.Polygon(TestData.SR(4326), X + x0, Y + y0, X + x0, Y + y1, X + x1, Y + y1, X + x1, Y + y0, X + x0, Y + y0);
        }

        /// <summary>
        /// Four 0.1 degree ZIP squares Z1 (south-west), Z2, Z3, Z4 (north-east), and two trade areas: T1 over parts of
        /// Z1 (0.36 of it) and Z2 (0.24), T2 holding Z4 whole and corners of the others (Z1 0.01, Z2 and Z3 0.1).
        /// </summary>
        private static void Areas(TestData data, bool withTrades = true, bool withZips = true)
        {
            var zips = data.CreateFeatureClass("Zips", esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                ("ZIP", esriFieldType.esriFieldTypeString), ("NAME", esriFieldType.esriFieldTypeString));
            // The flags leave a layer empty, but it is still created with its fields, so the tool
            // gets a valid input without features.
            if (withZips)
            {
                TestData.Add(zips, Square(0, 0, 0.1, 0.1), "Z1", "South West");
                TestData.Add(zips, Square(0.1, 0, 0.2, 0.1), "Z2", "South East");
                TestData.Add(zips, Square(0, 0.1, 0.1, 0.2), "Z3", "North West");
                TestData.Add(zips, Square(0.1, 0.1, 0.2, 0.2), "Z4", "North East");
            }
            var trades = data.CreateFeatureClass("Trade", esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                ("STORE_ID", esriFieldType.esriFieldTypeString));
            if (withTrades)
            {
                // T1 spans x 0.04 to 0.14 and y 0.02 to 0.08: its overlap with Z1 is 0.06 by 0.06,
                // 0.0036 of Z1's 0.01, and with Z2 it is 0.04 by 0.06.
                TestData.Add(trades, Square(0.04, 0.02, 0.14, 0.08), "T1");
                // T2 spans 0.09 to 0.21 both ways, so it overlaps Z1 by 0.01 by 0.01, and Z2 and
                // Z3 each by a 0.1 by 0.01 strip.
                TestData.Add(trades, Square(0.09, 0.09, 0.21, 0.21), "T2");
            }
            // Called after all features are added and before any tool run reads the shapefiles.
            DataStore.SaveAll();
        }

        private static IGPMessages Run(TestData data, string ratios, string relation)
        {
            var tool = FunctionFactoryClass.Instance.GetFunction("CreateTAFromSubgeography");
            return TestData.Execute(tool, TestData.Values(tool, data.PathOf("Trade.shp"), "STORE_ID", "ALL", data.PathOf("Zips.shp"),
                "ZIP", "NAME", data.PathOf("Out.shp"), ratios, relation));
        }

        private static string[] Units(TestData data)
        {
            // One "STORE_ID ZIP" text per output feature, sorted so the comparison does not depend
            // on output order.
            return TestData.Features(data.PathOf("Out.shp")).Select(f => TestData.Value(f, "STORE_ID") + " " + TestData.Value(f, "ZIP")).OrderBy(s => s).ToArray();
        }

        private static double Ratio(TestData data, string storeID, string zip, string field = "Ratio")
        {
            // Single fails the test if the pair is missing or appears more than once.
            var f = TestData.Features(data.PathOf("Out.shp")).Single(o => (string)TestData.Value(o, "STORE_ID") == storeID && (string)TestData.Value(o, "ZIP") == zip);
            return Convert.ToDouble(TestData.Value(f, field));
        }

        [Fact]
        public void EachTradeAreaGetsTheZipAreasItTouchesWithTheirShareInside()
        {
            using (var data = new TestData())
            {
                Areas(data);
                var messages = Run(data, "CALC_RATIOS_AREA", "SPATIAL_RSHIP_INTERSECT");

                Assert.Equal("", TestData.Errors(messages));
                // Intersection takes any overlap, however small, so T2 gets all four ZIP areas,
                // including Z1's 0.01 corner.
                Assert.Equal(new[] { "T1 Z1", "T1 Z2", "T2 Z1", "T2 Z2", "T2 Z3", "T2 Z4" }, Units(data));
                Assert.Equal(0.36, Ratio(data, "T1", "Z1"), 6);
                Assert.Equal(0.24, Ratio(data, "T1", "Z2"), 6);
                Assert.Equal(0.01, Ratio(data, "T2", "Z1"), 6);
                Assert.Equal(1.0, Ratio(data, "T2", "Z4"), 6);
                var z4 = TestData.Features(data.PathOf("Out.shp")).First(f => (string)TestData.Value(f, "ZIP") == "Z4");
                Assert.Equal("North East", TestData.Value(z4, "NAME"));
                // The output feature for Z4 has the area of the whole 0.1 by 0.1 square.
                Assert.Equal(0.01, ((IArea)z4.Shape).Area, 9);
                // A layer file is expected next to the output shapefile.
                Assert.True(File.Exists(data.PathOf("Out.lyr")));
            }
        }

        [Theory]
        [InlineData("SPATIAL_RSHIP_CENTROIDWITHIN", new[] { "T1 Z1", "T2 Z4" })]
        [InlineData("SPATIAL_RSHIP_FULLYWITHIN", new[] { "T2 Z4" })]
        public void TheSpatialRelationshipChoosesTheUnits(string relation, string[] expected)
        {
            using (var data = new TestData())
            {
                Areas(data);
                var messages = Run(data, "CALC_RATIOS_NONE", relation);

                Assert.Equal("", TestData.Errors(messages));
                Assert.Equal(expected, Units(data));
            }
        }

        /// <summary>
        /// All ratios, the ZIP areas being a level of the data folder: each base type of the data (its SUM variables) over
        /// the blocks layer (the folder's finest level), whole values of the blocks touching the overlap over those touching the unit.
        /// </summary>
        [Fact]
        public void AllRatiosTakeTheBaseTypesFromTheBlocksOfTheDataFolder()
        {
            using (var data = new TestData())
            {
                Areas(data);
                // All 16 blocks hold TOTPOP 100, so a ratio is the number of blocks touching the
                // overlap over the number touching the unit.
                using (Blocks(data, (i, j) => 100.0))
                {
                    var messages = Run(data, "CALC_RATIOS_ALL", "SPATIAL_RSHIP_INTERSECT");

                    Assert.Equal("", TestData.Errors(messages));
                    // Z1 touches 9 blocks; the overlap with T1 touches 6 of them.
                    Assert.Equal(600.0 / 900.0, Ratio(data, "T1", "Z1", "TOTPOP"), 6);
                    // T2 holds Z4 whole, so the overlap touches the same blocks as Z4 and the
                    // ratio is 1.
                    Assert.Equal(1.0, Ratio(data, "T2", "Z4", "TOTPOP"), 6);
                    // The area ratio is still written next to the base type ratio.
                    Assert.Equal(0.36, Ratio(data, "T1", "Z1"), 6);
                }
            }
        }

        [Theory]
        [InlineData(false, true, "80138")]
        [InlineData(true, false, "80139")]
        public void AnEmptyLayerEndsTheRunWithItsMessage(bool withTrades, bool withZips, string code)
        {
            using (var data = new TestData())
            {
                Areas(data, withTrades, withZips);
                var messages = Run(data, "#", "#");

                Assert.Contains(code, TestData.Errors(messages));
            }
        }

        [Fact]
        public void NoUnitInAnyTradeAreaEndsWithItsMessage()
        {
            using (var data = new TestData())
            {
                Areas(data);
                // Every trade area moves to a square about a degree north-east of (X, Y), far from
                // all ZIP squares, so no unit meets any trade area.
                IFeatureClass trades = DataStore.OpenPath(data.PathOf("Trade.shp"));
                var far = trades.Search(null, false);
                for (var f = far.NextFeature(); f != null; f = far.NextFeature())
                {
                    f.Shape = Square(1, 1, 1.1, 1.1);
                    f.Store();
                }
                DataStore.SaveAll();
                var messages = Run(data, "#", "#");

                Assert.Contains("80135", TestData.Errors(messages));
            }
        }

        /// <summary>
        /// Blocks of the data folder: 4 by 4 squares of 0.05 degrees, TOTPOP of column i and row j given; the data set
        /// names the folder.
        /// </summary>
        private static RegistryScope Blocks(TestData data, Func<int, int, double> totpop)
        {
            IFieldsEdit fields = new FieldsClass();
            fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPolygon, SpatialReference = TestData.SR(4326) } });
            fields.AddField(new FieldClass { Name = "TOTPOP", Type = esriFieldType.esriFieldTypeDouble });
            var blocks = data.Workspace.CreateFeatureClass("Blocks", fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            // Block (i, j) covers x from 0.05 i to 0.05 (i + 1), and y likewise for j, so the 4 by
            // 4 grid covers the four ZIP squares exactly.
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    TestData.Add(blocks, Square(0.05 * i, 0.05 * j, 0.05 * (i + 1), 0.05 * (j + 1)), totpop(i, j));
            DataStore.SaveAll();
            // variables.csv lists TOTPOP as a SUM variable, and data.Folder is registered as the
            // SUBGEOTEST data set's demography folder.
            File.WriteAllLines(Path.Combine(data.Folder, "variables.csv"), new[] { "NAME,ALIAS,TYPE", "TOTPOP,Total Population,SUM" });
            return new RegistryScope().Set("Properties", "Default Dataset ID", "SUBGEOTEST").Set(@"Datasets\SUBGEOTEST", "DemographyDataDir1", data.Folder);
        }

        /// <summary>All ratios over sparse blocks: Z1's one person inside T1 of its three is a third.</summary>
        [Fact]
        public void AllRatiosDivideSmallBlockValuesToo()
        {
            using (var data = new TestData())
            {
                Areas(data);
                // Only block (0, 0) holds 1 and block (0, 2) holds 2: Z1 touches rows 0 to 2 of
                // column 0, so 3 in all, while the T1 overlap touches rows 0 and 1, so only the 1.
                using (Blocks(data, (i, j) => i == 0 && j == 0 ? 1.0 : i == 0 && j == 2 ? 2.0 : 0.0))
                {
                    Assert.Equal("", TestData.Errors(Run(data, "CALC_RATIOS_ALL", "SPATIAL_RSHIP_INTERSECT")));
                    Assert.Equal(1.0 / 3.0, Ratio(data, "T1", "Z1", "TOTPOP"), 6);
                }
            }
        }
    }
}
