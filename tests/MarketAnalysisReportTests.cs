/*
 * Runs the gap, market potential and market potential volume reports against one fixture and
 * checks their output tables and messages. Setup writes the demography files, a base profile, a
 * customer profile given volumes, and the areas and customer layers. It returns a registry scope
 * that points the default dataset at that fixture, and each test keeps the scope open while it
 * runs. Run sets the tool's parameters by name, validates and executes it, and Rep reads the
 * report table back from the output folder.
 */
using System.Collections.Generic;
using System.IO;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>
    /// The market analysis reports (gap, market potential and its volume) behind their licence check (Execute called
    /// directly), on segments 1 to 4 with a base profile of 100, 200, 300, 400 households, a target profile of
    /// 30, 10, 5, 5 customers (volumes 300, 50, 50, 100) and two areas: A (100 households of segment 1, 100 of
    /// segment 2) and B (300 of segment 3, 400 of segment 4).
    /// </summary>
    public class MarketAnalysisReportTests
    {
        /// <summary>
        /// Builds everything a report reads and returns the registry scope the caller disposes
        /// after the run. totalField names the areas' total-households column; any name but
        /// SEGTOTAL leaves the layer without a SEGTOTAL column.
        /// </summary>
        private static RegistryScope Setup(TestData d, string totalField = "SEGTOTAL")
        {
            var demog = Directory.CreateDirectory(d.PathOf("demog")).FullName;
            File.WriteAllText(Path.Combine(demog, "variables.csv"), "NAME,ALIAS,TYPE\nTOTPOP,Total Population,SUM\n");
            File.WriteAllText(Path.Combine(demog, "segments.csv"), "CODE,NAME\n1,Urban Chic\n2,Rustic Outposts\n3,Metro Renters\n4,Senior Styles\n");
            TapestryProfileTests.Profile(d.PathOf("Base"), 100, 200, 300, 400);
            TapestryProfileTests.Profile(d.PathOf("Customers"), 30, 10, 5, 5);
            // The customer profile is reloaded after it is written so its four clusters can be
            // given volumes (500 in all) and saved again to the same path.
            var p = dalraRa.Common.SegProfileMetadataClass.Deserialize(d.PathOf("Customers"));
            p.ProfileData.HasVolumetricData = true;
            double[] volumes = { 300, 50, 50, 100 };
            for (int i = 0; i < 4; i++) ((dalraRa.Common.ProfileDataClass.ClusterDataClass)p.ProfileData.Clusters[i]).VolumeInfo = volumes[i];
            p.Serialize(d.PathOf("Customers"));

            var sr = TestData.SR(4326);
            var areas = d.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, sr,
                ("ID", esriFieldType.esriFieldTypeString), ("NAME", esriFieldType.esriFieldTypeString), ("State_std", esriFieldType.esriFieldTypeString),
                ("SEG1", esriFieldType.esriFieldTypeInteger), ("SEG2", esriFieldType.esriFieldTypeInteger), ("SEG3", esriFieldType.esriFieldTypeInteger),
                ("SEG4", esriFieldType.esriFieldTypeInteger), (totalField, esriFieldType.esriFieldTypeInteger));
            // The two unit squares sit side by side without overlap, and each total is the sum of
            // its segments: 100 + 100 = 200, 300 + 400 = 700.
            TestData.Add(areas, TestData.Polygon(sr, 0, 0, 1, 0, 1, 1, 0, 1), "A", "Area A", "CA", 100, 100, 0, 0, 200);
            TestData.Add(areas, TestData.Polygon(sr, 1, 0, 2, 0, 2, 1, 1, 1), "B", "Area B", "NV", 0, 0, 300, 400, 700);
            var customers = d.CreateFeatureClass("Custs", esriGeometryType.esriGeometryPoint, sr, ("State_std", esriFieldType.esriFieldTypeString));
            // All three customer points lie inside A's square at y 0.5, so A has 3 actual
            // customers and B has none.
            foreach (var x in new[] { 0.2, 0.5, 0.8 }) TestData.Add(customers, TestData.Point(x, 0.5, sr), "CA");

            // The default dataset id MARKET names the Datasets\MARKET key, under which the
            // demography folder written above is set.
            return new RegistryScope()
                .Set("Properties", "Default Dataset ID", "MARKET")
                .Set("Properties", "RepositoryDir", d.PathOf("repo"))
                .Set(@"Datasets\MARKET", "DemographyDataDir1", demog);
        }

        /// <summary>
        /// Each tool parameter whose name matches a pair gets that value, from the caller's pairs
        /// first and then the shared defaults. A caller pair with the same name as a default would
        /// be overwritten by it. Unmatched names are ignored, and the error text returned is empty
        /// when the run succeeds.
        /// </summary>
        private static string Run(TestData d, string toolName, params (string, string)[] values)
        {
            var tool = FunctionFactoryClass.Instance.GetFunction(toolName);
            var parameters = tool.ParameterInfo;
            var all = new List<(string, string)>(values)
            {
                ("BaseProfile", d.PathOf("Base")), ("TargetProfile", d.PathOf("Customers")), ("InputGeographyLevel", d.PathOf("Areas.shp")),
                ("TitleParameterName", "Report"), ("OutputDirectoryParameterName", d.PathOf("out")), ("ReportFormats", "TXT"),
            };
            for (int i = 0; i < parameters.Count; i++)
            {
                var p = (ESRI.ArcGIS.Geoprocessing.IGPParameterEdit)parameters.get_Element(i);
                foreach (var (name, text) in all)
                    if (p.Name == name) p.Value = p.DataType.CreateValue(text);
            }
            tool.Validate(parameters, true, new ESRI.ArcGIS.Geoprocessing.GPEnvironmentManagerClass());
            return TestData.Errors(TestData.Execute(tool, parameters));
        }

        /// <summary>
        /// Reads the named columns of every row of the Rep table in the output folder, one object
        /// array per row.
        /// </summary>
        private static List<object[]> Rep(TestData d, params string[] fields)
        {
            return TapestryProfileTests.Rows(d.PathOf("out"), "Rep", fields);
        }

        [Fact]
        public void GapAnalysisReport_ComparesTheCustomersOfEachAreaWithThoseExpected()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // core segment 1 (index 600, penetration 30), developmental segment 2; only area A holds customers
                Assert.Equal("", Run(d, "GapAnalysisReport", ("CustomerLayer", d.PathOf("Custs.shp")), ("SegmentMethod", "Use Threshold Values"),
                    ("IndexThreshold", "110"), ("PenetrationThreshold", "15")));
                // COREHHS and DEVHHS come out as percentages of A's households: 100 of 200 is 50.0
                // for each. EXPECTED 35 is 30% of 100 plus 5% (10 of 200) of 100, set against 3
                // actual points.
                var rows = Rep(d, "GEOID", "STATE", "TOTALHHS", "COREHHS", "DEVHHS", "ACTCUSTHHS", "EXPECTED");
                Assert.Single(rows);
                Assert.Equal(new object[] { "A", "CA", 200, 50.0, 50.0, 3, 35 }, rows[0]);
            }
        }

        [Fact]
        public void MarketPotentialReport_ExpectsTheProfilesPenetrationInEachArea()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // 50 of 1000: index base 5; A expects 30 + 5 of 200, B 5 + 5 of 700
                Assert.Equal("", Run(d, "MarketPotentialReport"));
                // PEN is 35 / 200 = 17.5%. INDEXFIELD divides it by the profile's 5% (50 of 1000):
                // 17.5 / 5 * 100 = 350. For B, 10 / 700 = 1.4286% gives an index of 28.571.
                var rows = Rep(d, "GEOID", "TOTALHHS", "EXPECTED", "PEN", "INDEXFIELD");
                Assert.Equal(new object[] { "A", 200, 35, 17.5, 350.0 }, rows[0]);
                Assert.Equal(new object[] { "B", 700, 10 }, new[] { rows[1][0], rows[1][1], rows[1][2] });
                Assert.Equal(28.571, (double)rows[1][4], 3);
            }
        }

        [Fact]
        public void MarketPotentialVolumeReport_ComparesTheExpectedVolumePerCustomer()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // 500 over 50 customers: 10 a customer; A 30 * 10 + 5 * 5 over 35, B 5 * 10 + 5 * 20 over 10
                Assert.Equal("", Run(d, "MarketPotentialVolumeReport"));
                // Volume per customer by segment is 300/30 = 10, 50/10 = 5, 50/5 = 10 and 100/5 =
                // 20. A: 325 / 35 = 9.2857 against 10 gives 92.857, stored as the integer 92. B:
                // 150 / 10 = 15 gives 150.
                var rows = Rep(d, "GEOID", "EXPVOL", "AVGVOL", "VOLINDEX");
                Assert.Equal(new object[] { "A", 325.0 }, new[] { rows[0][0], rows[0][1] });
                Assert.Equal(9.2857, (double)rows[0][2], 3);
                Assert.Equal(92, rows[0][3]);
                Assert.Equal(new object[] { "B", 150.0, 15.0, 150 }, rows[1]);
            }
        }

        [Fact]
        public void MarketPotentialReport_WritesTheThematicMapsLayer()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // the map's output (named after the report and the map field in the output folder) and its layer file
                Assert.Equal("", Run(d, "MarketPotentialReport", ("CreateThematicMap", "true")));
                Assert.Contains("source=" + d.PathOf("out/MarketPotentialReport_EXPECTED"), File.ReadAllText(d.PathOf("out/MarketPotentialReport_EXPECTED.lyr")));
                // Map features come in the areas' order, A then B, and carry the report's EXPECTED
                // values.
                var map = TestData.Features(d.PathOf("out/MarketPotentialReport_EXPECTED.shp"));
                Assert.Equal(new object[] { "A", 35, "B", 10 }, new[] { TestData.Value(map[0], "GEOID"), TestData.Value(map[0], "EXPECTED"), TestData.Value(map[1], "GEOID"), TestData.Value(map[1], "EXPECTED") });
            }
        }

        [Fact]
        public void MarketPotentialReport_NeedsTheBasesFieldsInTheGeographyLevel()
        {
            // With the total column named TOTAL, the run fails and its message names the missing
            // SEGTOTAL field.
            using (var d = new TestData())
            using (Setup(d, "TOTAL"))
                Assert.Contains("SEGTOTAL", Run(d, "MarketPotentialReport"));
        }

        [Fact]
        public void MarketPotentialReport_StopsAtAnAreaExpectingCustomersButHoldingNoHouseholds()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // area C: 100 households of segment 1 (30 expected) but a total of 0
                var sr = TestData.SR(4326);
                // C is added through the open workspace after Setup, so the layer the run reads
                // holds three areas, and the run must fail on C instead of reporting it.
                TestData.Add(d.Workspace.OpenFeatureClass("Areas"), TestData.Polygon(sr, 2, 0, 3, 0, 3, 1, 2, 1), "C", "Area C", "NV", 100, 0, 0, 0, 0);
                Assert.Contains("more expected customers", Run(d, "MarketPotentialReport"));
            }
        }
    }
}
