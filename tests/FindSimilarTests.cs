/*
 * Builds site layers and, for one test, a demographic data set, then runs the FindSimilar tool
 * through the function factory. It checks the order, ranks and totals of the output features and
 * the tool's error codes. Sites places each site as a small square along the x axis, with the
 * first meant as the master, named by values such as 0: Master. Ranked turns the output into name,
 * rank and total strings to compare. Tracts sets the default data set in the registry, so its
 * returned scope must be disposed by the test.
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
    /// <summary>Find similar on small sites made for each test.</summary>
    public class FindSimilarTests
    {
        /// <summary>The demographic data: two squares of 0.1 degree side, TOTPOP 1000 and 3000; the data set names its folder.</summary>
        internal static RegistryScope Tracts(TestData data)
        {
            // A demog folder holding the Tracts shapefile and variables.csv; the FSTEST data set
            // is the default for the scope's lifetime.
            var dir = data.PathOf("demog");
            Directory.CreateDirectory(dir);
            var ws = (IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(dir, 0);
            IFieldsEdit fields = new FieldsClass();
            fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPolygon, SpatialReference = TestData.SR(4326) } });
            fields.AddField(new FieldClass { Name = "TOTPOP", Type = esriFieldType.esriFieldTypeDouble });
            var tracts = ws.CreateFeatureClass("Tracts", fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            // Squares of side 0.1 degree at x 0 and x 0.1, meeting at x = 0.1.
            TestData.Add(tracts, Square(0, 0, 0.1), 1000.0);
            TestData.Add(tracts, Square(0.1, 0, 0.1), 3000.0);
            DataStore.SaveAll();
            File.WriteAllLines(Path.Combine(dir, "variables.csv"), new[] { "NAME,ALIAS,TYPE", "TOTPOP,Total Population,SUM" });
            return new RegistryScope().Set("Properties", "Default Dataset ID", "FSTEST").Set(@"Datasets\FSTEST", "DemographyDataDir1", dir);
        }

        internal static IPolygon Square(double x, double y, double side)
        {
            // A closed five-point ring of the square whose lower left corner is (x, y).
            return TestData.Polygon(TestData.SR(4326), x, y, x, y + side, x + side, y + side, x + side, y, x, y);
        }

        /// <summary>Polygon sites with NAME, SALES and SQFT; the first is the master site.</summary>
        private static string Sites(TestData data, params (string, double, double)[] sites)
        {
            // Each tuple gives NAME, SALES and SQFT.
            var fc = data.CreateFeatureClass("Sites", esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                ("NAME", esriFieldType.esriFieldTypeString), ("SALES", esriFieldType.esriFieldTypeDouble), ("SQFT", esriFieldType.esriFieldTypeDouble));
            for (int i = 0; i < sites.Length; i++)
                TestData.Add(fc, Square(0.01 * i, 0, 0.005), sites[i].Item1, sites[i].Item2, sites[i].Item3);
            DataStore.SaveAll();
            return data.PathOf("Sites.shp");
        }

        /// <summary>
        /// Each call asks the factory for the tool again.
        /// </summary>
        private static IGPFunction Tool() { return FunctionFactoryClass.Instance.GetFunction("FindSimilar"); }

        /// <summary>The NAME, RANK and TOTAL (when there is one) of each output feature, in its order.</summary>
        private static string[] Ranked(string path)
        {
            // TOTAL is added only when the output has that field, as conventional matching's
            // output does.
            return TestData.Features(path).Select(f => TestData.Value(f, "NAME") + " " + TestData.Value(f, "RANK")
                + (f.Fields.FindField("TOTAL") >= 0 ? " " + TestData.Value(f, "TOTAL") : "")).ToArray();
        }

        [Fact]
        public void FindSimilarRanksTheSitesByTheirDistanceToTheMasterOverThePrincipalComponents()
        {
            using (var data = new TestData())
            {
                string sites = Sites(data, ("Master", 100, 100), ("Far", 300, 400), ("Near", 102, 101), ("Mid", 150, 160), ("Close", 120, 115));
                // Master site 0, output Out.shp, no radius, units or analysis layer, conventional
                // matching off, SALES and SQFT as variables.
                var messages = TestData.Execute(Tool(), TestData.Values(Tool(), sites, "0: Master", data.PathOf("Out.shp"), "#", "#", "#", "false", "#",
                    sites + " SALES #;" + sites + " SQFT #", "1", "3"));
                Assert.Equal("", TestData.Errors(messages));
                // three features ranked: the master and the two nearest
                Assert.Equal(new[] { "Master 1", "Near 2", "Close 3" }, Ranked(data.PathOf("Out.shp")));
            }
        }

        [Fact]
        public void ConventionalMatchingCountsTheVariablesWithinThePercentageAndRanksByThatTotal()
        {
            using (var data = new TestData())
            {
                // At 10 % the master's ranges are SALES 900 to 1100 and SQFT 4500 to 5500. Both
                // and Both2 fall in both ranges, One only in SQFT (1200 is outside), and None in
                // neither.
                string sites = Sites(data, ("Master", 1000, 5000), ("None", 500, 100), ("Both", 1050, 5400), ("One", 1200, 5100), ("Both2", 950, 4600));
                var tool = Tool();
                var messages = TestData.Execute(tool, TestData.Values(tool, sites, "0: Master", data.PathOf("Out.shp"), "#", "#", "#", "true",
                    sites + " SALES 10 #;" + sites + " SQFT 10 #"));
                Assert.Equal("", TestData.Errors(messages));
                // Sites with the same total share a rank, and the next total takes the next rank:
                // totals 2, 1, 0 give ranks 1, 2, 3.
                Assert.Equal(new[] { "Master 1 2", "Both 1 2", "Both2 1 2", "One 2 1", "None 3 0" }, Ranked(data.PathOf("Out.shp")));
            }
        }

        [Fact]
        public void PointSitesTakeTheDemographicValuesOfTheCircleAroundThemFromTheAnalysisDataLayer()
        {
            using (var data = new TestData())
            {
                // Point stores: West and West2 inside the first tract, East inside the second.
                var stores = data.CreateFeatureClass("Stores", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("NAME", esriFieldType.esriFieldTypeString));
                TestData.Add(stores, TestData.Point(0.05, 0.05), "West");
                TestData.Add(stores, TestData.Point(0.15, 0.05), "East");
                TestData.Add(stores, TestData.Point(0.04, 0.06), "West2");
                DataStore.SaveAll();
                using (Tracts(data))
                {
                    var tool = Tool();
                    string tractsPath = data.PathOf("demog/Tracts.shp");
                    // A one-mile circle around each store, the tracts as analysis layer, TOTPOP as
                    // the one variable.
                    var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("Stores.shp"), "0: West", data.PathOf("Out.shp"), "1", "Miles",
                        tractsPath, "false", "#", tractsPath + " TOTPOP #", "0", "3"));
                    Assert.Equal("", TestData.Errors(messages));
                    var output = TestData.Features(data.PathOf("Out.shp"));
                    // West2's circle lies in the same 1000 tract as West's, so it ranks next;
                    // East's lies in the 3000 tract.
                    Assert.Equal(new[] { "West", "West2", "East" }, output.Select(f => (string)TestData.Value(f, "NAME")).ToArray());
                    // a circle of one mile inside a square of 0.1 degree: its share of the square's people
                    double circle = Math.PI * 1609.344 * 1609.344 / TestData.Area(Square(0, 0, 0.1));
                    // The output feature is the circle, not the point.
                    Assert.Equal(esriGeometryType.esriGeometryPolygon, output[0].Shape.GeometryType);
                    // The expected TOTPOP is the tract's population times the circle's share of
                    // the square, compared to the nearest whole number.
                    Assert.Equal(1000 * circle, Convert.ToDouble(TestData.Value(output[0], "TOTPOP")), 0);
                    Assert.Equal(3000 * circle, Convert.ToDouble(TestData.Value(output[2], "TOTPOP")), 0);
                }
            }
        }

        [Fact]
        public void AMasterSiteOfTheListValidatesWithUpdatedValues()
        {
            using (var data = new TestData())
            {
                string sites = Sites(data, ("Master", 1000, 5000), ("Other", 900, 4000));
                var tool = Tool();
                var validation = tool.Validate(TestData.Values(tool, sites, "1: Other", data.PathOf("A.shp"), "#", "#", "#", "false", "#", sites + " SALES #"), true, new GPEnvironmentManagerClass());
                // Message 1 belongs to the master site; 1: Other is the layer's second site and
                // raises no error.
                Assert.False(validation.GetMessage(1).IsError(), validation.GetMessage(1).Description);
            }
        }

        [Fact]
        public void ASiteWithNoValueOfAFieldVariableEndsWithTheToolsErrorInsteadOfCountingAsZero()
        {
            using (var data = new TestData())
            {
                string sites = Sites(data, ("Master", 100, 100), ("Near", 102, 101), ("Blank", 0, 100));
                IFeature blank = TestData.Features(sites)[2];
                // The third site's SALES is set to null and saved before the run.
                blank.set_Value(blank.Fields.FindField("SALES"), DBNull.Value);
                blank.Store();
                DataStore.SaveAll();
                var tool = Tool();
                var messages = TestData.Execute(tool, TestData.Values(tool, sites, "0: Master", data.PathOf("Out.shp"), "#", "#", "#", "false", "#",
                    sites + " SALES #;" + sites + " SQFT #", "1", "3"));
                // The run ends with 80034 rather than counting the null as zero.
                Assert.Contains("80034", TestData.Errors(messages));
            }
        }

        [Fact]
        public void WrongInputsGiveTheToolsMessages()
        {
            using (var data = new TestData())
            {
                string sites = Sites(data, ("Master", 1000, 5000), ("Other", 900, 4000));
                // conventional matching takes five variables at most
                var tool = Tool();
                string six = string.Join(";", Enumerable.Repeat(sites + " SALES 10 #", 6));
                var validation = tool.Validate(TestData.Values(tool, sites, "0: Master", data.PathOf("A.shp"), "#", "#", "#", "true", six), false, new GPEnvironmentManagerClass());
                // The error may sit among several validation messages, so every error description
                // is searched.
                Assert.Contains("80036", Enumerable.Range(0, validation.Count).Select(i => validation.GetMessage(i)).Where(m => m.IsError()).Select(m => m.Description));

                // the master site must be one of the layer's sites
                tool = Tool();
                // Index 7 and the name Nowhere match no site, so message 1 is an error.
                validation = tool.Validate(TestData.Values(tool, sites, "7: Nowhere", data.PathOf("B.shp"), "#", "#", "#", "false", "#", sites + " SALES #"), true, new GPEnvironmentManagerClass());
                Assert.True(validation.GetMessage(1).IsError());

                // a master site layer of another geometry than the sites
                var points = data.CreateFeatureClass("Points", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("NAME", esriFieldType.esriFieldTypeString), ("SALES", esriFieldType.esriFieldTypeDouble));
                TestData.Add(points, TestData.Point(0, 0), "P", 1000.0);
                DataStore.SaveAll();
                tool = Tool();
                var messages = TestData.Execute(tool, TestData.Values(tool, sites, "0: P", data.PathOf("C.shp"), "#", "#", "#", "false", "#", sites + " SALES #",
                    "#", "#", "true", data.PathOf("Points.shp")));
                Assert.Contains("80030", TestData.Errors(messages));
                // The run gives 80030 and writes no output shapefile.
                Assert.False(File.Exists(data.PathOf("C.shp")));
            }
        }
    }
}
