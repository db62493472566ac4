/*
 * Checks the customer profile report tool, which each test runs through Run. Each test writes
 * segment profiles for a base and a target, runs the tool, and reads back the first row of the
 * report's data table. Run builds a demography folder, sets the dataset's registry values and
 * makes a one-point customer layer. It then fills the tool's parameters by name, validates them
 * and executes. The expected numbers come from each segment's share of its profile's total and the
 * index of target share over base share.
 */
using System.IO;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The customer profile report runs behind its licence check (Execute called directly).</summary>
    public class CustomerProfileReportTests
    {
        /// <summary>Segments 1 to 4 from the data engine's folder, one customer; runs the report with the profile files given (null: none).</summary>
        private static string Run(TestData d, string baseProfile, string targetProfile)
        {
            // The demography folder serves as both the variables folder and the segment images
            // folder in the registry values below; segments.csv gives codes 1 to 4 their names.
            var demog = Directory.CreateDirectory(d.PathOf("demog")).FullName;
            File.WriteAllText(Path.Combine(demog, "variables.csv"), "NAME,ALIAS,TYPE\nTOTPOP,Total Population,SUM\n");
            File.WriteAllText(Path.Combine(demog, "segments.csv"), "CODE,NAME\n1,Urban Chic\n2,Rustic Outposts\n3,Metro Renters\n4,Senior Styles\n");
            using (new RegistryScope().Set("Properties", "Default Dataset ID", "CUSTPROF").Set("Properties", "RepositoryDir", d.PathOf("repo"))
                .Set(@"Datasets\CUSTPROF", "DemographyDataDir1", demog).Set(@"Datasets\CUSTPROF", "SegmentationSegmentsImagesFolder", demog))
            {
                var sr = TestData.SR(4326);
                // The layer is made only once per test folder, because the second test calls Run
                // twice with the same TestData.
                if (!File.Exists(d.PathOf("customers.shp")))
                    TestData.Add(d.CreateFeatureClass("customers", esriGeometryType.esriGeometryPoint, sr), TestData.Point(0.5, 0.5, sr));
                var tool = FunctionFactoryClass.Instance.GetFunction("CustomerProfileReport");
                var parameters = tool.ParameterInfo;
                var all = new[] { ("CustomerLayer", d.PathOf("customers.shp")), ("BaseProfile", baseProfile), ("TargetProfile", targetProfile),
                    ("TitleParameterName", "Report"), ("OutputDirectoryParameterName", d.PathOf("out")), ("ReportFormats", "TXT") };
                // Parameters are matched by name, not by position, and a null text leaves that
                // parameter unset; that is how the second test gets the project's default base
                // profile.
                for (int i = 0; i < parameters.Count; i++)
                {
                    var p = (ESRI.ArcGIS.Geoprocessing.IGPParameterEdit)parameters.get_Element(i);
                    foreach (var (name, text) in all)
                        if (p.Name == name && text != null) p.Value = p.DataType.CreateValue(text);
                }
                // Validate runs before Execute, as in a geoprocessing run; the error text Run
                // returns is empty when the tool succeeds.
                tool.Validate(parameters, true, new ESRI.ArcGIS.Geoprocessing.GPEnvironmentManagerClass());
                return TestData.Errors(TestData.Execute(tool, parameters));
            }
        }

        private static object[] TopSegment(TestData d)
        {
            // The tests rely on row 0 being the segment with the highest index; the columns read
            // are ID, name, both counts, both shares and the index.
            return TapestryProfileTests.Rows(d.PathOf("out"), "data", "ID", "NAME", "TARGET", "BASE", "TARGETP", "BASEP", "TINDEX")[0];
        }

        [Fact]
        public void CustomerProfileReport_WritesTheSegmentOfTheHighestIndex()
        {
            using (var d = new TestData())
            {
                // The base counts 100 to 400 sum to 1000 and the target counts 10, 30, 5, 5 sum to
                // 50; each share is a count over its profile's sum.
                TapestryProfileTests.Profile(d.PathOf("Base"), 100, 200, 300, 400);
                TapestryProfileTests.Profile(d.PathOf("Customers"), 10, 30, 5, 5);
                // The index is target share over base share times 100: segment 2 gives 60 / 20 ×
                // 100 = 300 and segment 1 gives 20 / 10 × 100 = 200.
                Assert.Equal("", Run(d, d.PathOf("Base/profile.xml"), d.PathOf("Customers/profile.xml")));
                // target shares 20, 60, 10, 10 %; base shares 10, 20, 30, 40 %: "Rustic Outposts" has the highest index, 300
                Assert.Equal(new object[] { "2", "Rustic Outposts", 30, 200, 60.0, 20.0, 300.0 }, TopSegment(d));
            }
        }

        [Fact]
        public void CustomerProfileReport_TakesTheProjectsBaseProfileWhenNoneIsGivenAndRefusesAnEmptyTarget()
        {
            using (var d = new TestData())
            {
                // the project's profile "Base" (the data set's DefaultBaseProfile): shares 40, 30, 20, 10 %
                TapestryProfileTests.Profile(d.PathOf("repo/Default/Segmentation/Profiles/Base"), 400, 300, 200, 100);
                TapestryProfileTests.Profile(d.PathOf("Customers"), 10, 30, 5, 5);
                // No base profile is given, so the base counts 400 to 100 must come from the
                // profile under repo/Default; segment 2 gives 60 / 30 × 100 = 200.
                Assert.Equal("", Run(d, null, d.PathOf("Customers/profile.xml")));
                // indexes 50, 200, 50, 100
                Assert.Equal(new object[] { "2", "Rustic Outposts", 30, 300, 60.0, 30.0, 200.0 }, TopSegment(d));

                TapestryProfileTests.Profile(d.PathOf("Empty"), 0, 0, 0, 0);
                string refused = Run(d, null, d.PathOf("Empty/profile.xml"));
                // A target whose counts are all zero has no shares to compare, and the run must
                // fail with a message containing 80252.
                Assert.True(refused.Contains("80252"), refused);
            }
        }
    }
}
