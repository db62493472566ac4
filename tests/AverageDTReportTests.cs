/*
 * Runs the average drive time report on one square trade area around its store and checks what it
 * writes. Run builds the area and store shapefiles in the test folder, saves them, and then
 * executes the tool with the given units. Each test then reads report.txt or the messages the tool
 * returns. The last test points the data set's street network at a file that is never created.
 */
using System.IO;
using System.Linq;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The average drive time report on a square trade area around its store.</summary>
    public class AverageDTReportTests
    {
        /// <summary>Area A_1, a square 0.02 degrees wide on the equator around store A; area X_1 links to no store.</summary>
        private static IGPMessages Run(TestData data, string units)
        {
            // Areas link to stores through STORE_ID, and X_1 names store X, which the store layer
            // does not have.
            var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                ("STORE_ID", esriFieldType.esriFieldTypeString), ("AREA_DESC", esriFieldType.esriFieldTypeString), ("AREA_ID", esriFieldType.esriFieldTypeString));
            TestData.Add(areas, TestData.Polygon(TestData.SR(4326), -0.01, -0.01, -0.01, 0.01, 0.01, 0.01, 0.01, -0.01, -0.01, -0.01), "A", "Square A", "A_1");
            TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 1, 0, 1, 1, 2, 1, 2, 0, 1, 0), "X", "No store", "X_1");
            var stores = data.CreateFeatureClass("Stores", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("STORE_ID", esriFieldType.esriFieldTypeString));
            TestData.Add(stores, TestData.Point(0, 0), "A");
            // Writes the new features to disk before the tool opens the shapefiles by path.
            DataStore.SaveAll();
            var tool = FunctionFactoryClass.Instance.GetFunction("AverageDTReports");
            return TestData.Execute(tool, TestData.Values(tool, data.PathOf("Areas.shp"), "STORE_ID", "AREA_DESC", "false", units,
                data.PathOf("report"), data.PathOf("Stores.shp"), "STORE_ID", "Average", "TXT"));
        }

        [Fact]
        public void AverageDTReportGivesTheAverageDistanceOfTheAreaToItsStore()
        {
            using (var data = new TestData())
            {
                Assert.Equal("", TestData.Errors(Run(data, "Kilometers")));
                // Keeps only the two areas' rows, so Single below also shows that X_1, which has
                // no store, gets no row.
                var rows = File.ReadAllLines(Path.Combine(data.PathOf("report"), "report.txt")).Where(l => l.Contains("\tSquare A\t") || l.Contains("\tNo store\t")).ToArray();
                // the mean distance from the centre of a square of side s to its points is 0.3826 s (s = 2.224 km here)
                var values = rows.Single().Split('\t');
                Assert.Equal("Square A", values[1]);
                // Parsing with the invariant culture expects a period as the decimal mark: 0.3826
                // × 2.224 ≈ 0.851 km.
                Assert.InRange(double.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture), 0.84, 0.86);
                // This range holds the half diagonal of the square, 2.224 × √2 / 2 ≈ 1.573 km,
                // which is the distance from the store to a corner.
                Assert.InRange(double.Parse(values[3], System.Globalization.CultureInfo.InvariantCulture), 1.5, 1.58);
            }
        }

        [Fact]
        public void AverageDTReportNamesEachAreaByItsAreaID()
        {
            using (var data = new TestData())
            {
                Assert.Equal("", TestData.Errors(Run(data, "Miles")));
                // Whatever the units, the first column holds the area ID and the second the
                // description.
                Assert.Contains(File.ReadAllLines(Path.Combine(data.PathOf("report"), "report.txt")), l => l.StartsWith("A_1\tSquare A\t"));
            }
        }

        [Fact]
        public void AverageDriveTimeNeedsTheStreetNetwork()
        {
            // The scope sets a default data set whose StreetsNetwork is none.nd, which is never
            // created, so the run must fail with an error containing 80029.
            using (var data = new TestData())
            using (new RegistryScope().Set("Properties", "Default Dataset ID", "AVGDTTEST").Set(@"Datasets\AVGDTTEST", "StreetsNetwork", data.PathOf("none.nd")))
                Assert.Contains("80029", TestData.Errors(Run(data, "Minutes")));
        }
    }
}
