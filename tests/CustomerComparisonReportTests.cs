/*
 * Runs the customer demographic comparison report between customer layers, over the tracts set up
 * by FindSimilarTests.Tracts and inside a square boundary. Customers writes a point layer from
 * coordinate pairs and adds two points just outside the data's corners. Boundary writes the
 * square. The first test checks the TOTPOP row of the text report, and the second checks two
 * refused inputs.
 */
using System.IO;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The customer demographic comparison report on small customers made for each test.</summary>
    public class CustomerComparisonReportTests
    {
        private static string Customers(TestData data, string name, params double[] xy)
        {
            var fc = data.CreateFeatureClass(name, esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("ID", esriFieldType.esriFieldTypeInteger));
            // The coordinates are read two at a time. Each point's ID is the index of its pair's
            // first value, so the IDs run 0, 2, 4 and so on.
            for (int i = 0; i < xy.Length; i += 2) TestData.Add(fc, TestData.Point(xy[i], xy[i + 1]), i);
            // just beyond the corners of the data: the boundary is cut to the customers' extent, and these lie in no unit
            TestData.Add(fc, TestData.Point(-0.001, -0.001), -1);
            TestData.Add(fc, TestData.Point(0.201, 0.101), -2);
            // Writes the features to disk before the tool opens the layer by path.
            DataStore.SaveAll();
            return data.PathOf(name + ".shp");
        }

        private static string Boundary(TestData data)
        {
            var boundary = data.CreateFeatureClass("Boundary", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("NAME", esriFieldType.esriFieldTypeString));
            TestData.Add(boundary, FindSimilarTests.Square(-0.1, -0.1, 0.4), "B");
            DataStore.SaveAll();
            return data.PathOf("Boundary.shp");
        }

        [Fact]
        public void TheReportComparesTheDemographicProfilesOfTwoCustomerLayers()
        {
            using (var data = new TestData())
            using (FindSimilarTests.Tracts(data))
            {
                // First has two customers in each unit. Second has three at x 0.15, in the unit
                // counted as 3000, and one at x 0.05, in the unit counted as 1000.
                string first = Customers(data, "First", 0.02, 0.02, 0.05, 0.05, 0.15, 0.05, 0.18, 0.08);
                string second = Customers(data, "Second", 0.15, 0.02, 0.15, 0.05, 0.15, 0.08, 0.05, 0.05);
                var tool = FunctionFactoryClass.Instance.GetFunction("CustomerDemographicComparisonReport");
                var messages = TestData.Execute(tool, TestData.Values(tool, first, "true", "false", second, "false", Boundary(data),
                    data.PathOf("demog/Tracts.shp"), "TOTPOP", "Two layers", data.PathOf("Report"), "TXT"));
                Assert.Equal("", TestData.Errors(messages));
                string report = File.ReadAllText(data.PathOf("Report/report.txt"));
                // each unit counts by its share of the customers: (2 x 1000 + 2 x 3000) / 4 and (1000 + 3 x 3000) / 4
                Assert.Contains("This report compares the customers of First with the customers of Second.", report);
                // The row gives 2000 and 2500, their difference of -500, and -500 / 2000 = -25 %.
                // The unescaped dot matches any character, so both 2.000 and 2,000 pass.
                Assert.Matches(@"TOTPOP\t[^\t]*\t2.000\t2.500\t-500\t-25\b", report);
            }
        }

        [Fact]
        public void OneLayerNeedsASelectionAndTwoLayersOtherFeatureClasses()
        {
            using (var data = new TestData())
            using (FindSimilarTests.Tracts(data))
            {
                string customers = Customers(data, "Customers", 0.02, 0.02, 0.15, 0.05);
                string boundary = Boundary(data);
                var tool = FunctionFactoryClass.Instance.GetFunction("CustomerDemographicComparisonReport");
                // This run gives no second layer ('#') and false as the second value, and must
                // fail with 80101.
                var messages = TestData.Execute(tool, TestData.Values(tool, customers, "false", "false", "#", "false", boundary,
                    data.PathOf("demog/Tracts.shp"), "TOTPOP", "No selection", data.PathOf("R1"), "TXT"));
                Assert.Contains("80101", TestData.Errors(messages));

                tool = FunctionFactoryClass.Instance.GetFunction("CustomerDemographicComparisonReport");
                // This run passes the same path as both layers.
                messages = TestData.Execute(tool, TestData.Values(tool, customers, "true", "false", customers, "false", boundary,
                    data.PathOf("demog/Tracts.shp"), "TOTPOP", "Same layer", data.PathOf("R2"), "TXT"));
                Assert.Contains("80100", TestData.Errors(messages));
                // Both runs must fail before any report folder is created.
                Assert.False(Directory.Exists(data.PathOf("R1")) || Directory.Exists(data.PathOf("R2")));
            }
        }
    }
}
