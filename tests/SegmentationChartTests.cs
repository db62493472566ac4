/*
 * Drives the SegmentationCharts tool from the function factory in the way a host would. DataSet
 * writes a demography folder, three profiles and the target group, then returns the registry scope
 * that each test's using block disposes. Values fills the tool's parameters by name, and Run
 * validates before it executes. The chart data is read back from chartdata.xml and the report from
 * seg_chart.rpt in the output folder. Each test builds its data afresh in its own TestData.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using dalraRa.FunctionFactory;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The segmentation charts: the chart data of the profiles against the base profile, drawn and put in a report.</summary>
    public class SegmentationChartTests
    {
        /// <summary>Base 100, 200, 300, 400; profile A 30, 10, 5, 5; profile B 10, 10, 10, 10; target group "lifemode" (High: 1, 2; Low: 3, 4).</summary>
        private static RegistryScope DataSet(TestData d)
        {
            // The folder becomes DemographyDataDir1 of the data set SEGCHART below. It holds one
            // SUM variable and the four segment codes, 1 to 4, that the profiles and the target
            // group refer to.
            var demog = Directory.CreateDirectory(d.PathOf("demog")).FullName;
            File.WriteAllText(Path.Combine(demog, "variables.csv"), "NAME,ALIAS,TYPE\nTOTPOP,Total Population,SUM\n");
            File.WriteAllText(Path.Combine(demog, "segments.csv"), "CODE,NAME\n1,Urban Chic\n2,Rustic Outposts\n3,Metro Renters\n4,Senior Styles\n");
            TapestryProfileTests.Profile(d.PathOf("Base"), 100, 200, 300, 400);
            TapestryProfileTests.Profile(d.PathOf("A"), 30, 10, 5, 5);
            TapestryProfileTests.Profile(d.PathOf("B"), 10, 10, 10, 10);
            // The scope is handed back undisposed, so the registry values last for the caller's
            // using block and no longer.
            var scope = new RegistryScope()
                .Set("Properties", "Default Dataset ID", "SEGCHART")
                .Set("Properties", "RepositoryDir", d.PathOf("repo"))
                .Set(@"Datasets\SEGCHART", "DemographyDataDir1", demog);
            // This is written only after the scope sets RepositoryDir, so the target groups folder
            // is looked up while this test's repository is in place.
            TapestryProfileTests.TargetGroup(Path.Combine(dalraRa.GpFunctions.SegTGsUtilities.GetTargetGroupsFolderPath(), "lifemode"), ("High", new[] { "1", "2" }), ("Low", new[] { "3", "4" }));
            return scope;
        }

        /// <summary>Validates and, when that finds no error, runs the chart; gives the errors of either.</summary>
        private static string Run(TestData d, string chartType, string baseProfile, params string[] profiles)
        {
            // Run gives "" only when both steps report no error. Validation errors return before
            // Execute, so a refused input never reaches the run.
            var tool = FunctionFactoryClass.Instance.GetFunction("SegmentationCharts");
            var parameters = Values(tool, d, chartType, baseProfile, profiles);
            string errors = TestData.Errors(tool.Validate(parameters, true, new ESRI.ArcGIS.Geoprocessing.GPEnvironmentManagerClass()));
            return errors != "" ? errors : TestData.Errors(TestData.Execute(tool, parameters));
        }

        /// <summary>
        /// Each of the six named values goes to the parameter with that name, converted from text
        /// by that parameter's own data type; parameters not named keep their defaults. Several
        /// profiles become one text joined by ";", for example "A;B" for the multi-profile chart.
        /// </summary>
        private static ESRI.ArcGIS.esriSystem.IArray Values(ESRI.ArcGIS.Geoprocessing.IGPFunction tool, TestData d, string chartType, string baseProfile, string[] profiles)
        {
            var parameters = tool.ParameterInfo;
            var values = new (string, string)[] { ("ChartType", chartType), ("BaseSegmentationProfile", baseProfile),
                ("SegmentationProfiles", string.Join(";", profiles)), ("TargetGroup", "lifemode"), ("OutputDirectory", d.PathOf("out")), ("ReportFormats", "TXT") };
            for (int i = 0; i < parameters.Count; i++)
            {
                var p = (ESRI.ArcGIS.Geoprocessing.IGPParameterEdit)parameters.get_Element(i);
                foreach (var (name, text) in values)
                    if (p.Name == name) p.Value = p.DataType.CreateValue(text);
            }
            // The same ParameterInfo array is returned with its values edited, ready for Validate
            // or Execute.
            return parameters;
        }

        [Fact]
        public void SegmentationCharts_CancelledKeepsTheFilesOfAnExistingOutputFolder()
        {
            using (var d = new TestData())
            using (DataSet(d))
            {
                // The output folder already exists, holding a file of its own, before the run
                // starts.
                Directory.CreateDirectory(d.PathOf("out"));
                File.WriteAllText(d.PathOf("out/notes.txt"), "kept");
                var tool = FunctionFactoryClass.Instance.GetFunction("SegmentationCharts");
                // Execute is called without validation and with the tracker that cancels at its
                // second check, so the run stops part way.
                tool.Execute(Values(tool, d, "GAME_PLAN_CHART", d.PathOf("Base"), new[] { d.PathOf("A") }), new TradeAreaReportTests.CancelAtSecondCheck(),
                    new ESRI.ArcGIS.Geoprocessing.GPEnvironmentManagerClass(), new ESRI.ArcGIS.Geodatabase.GPMessagesClass());
                Assert.True(File.Exists(d.PathOf("out/notes.txt")));
            }
        }

        /// <summary>
        /// Takes every ChartPoint element in document order, so the tests can pick points by
        /// position.
        /// </summary>
        private static XElement[] Points(TestData d)
        {
            return XDocument.Load(d.PathOf("out/chartdata.xml")).Descendants("ChartPoint").ToArray();
        }

        [Fact]
        public void SegmentationCharts_ChartsTheProfileAgainstTheBaseInAReport()
        {
            using (var d = new TestData())
            using (DataSet(d))
            {
                Assert.Equal("", Run(d, "GAME_PLAN_CHART", d.PathOf("Base"), d.PathOf("A")));
                // segment 1: 60 % of A, 10 % of the base, index 600; segment 4: 10 %, 40 %, index 25
                var points = Points(d);
                // One point for each of the four segments of the single profile A.
                Assert.Equal(4, points.Length);
                // The totals behind the shares in the comment above are 50 for A and 1000 for the
                // base. Segment 1 falls in the target "High" of "lifemode" and segment 4 in "Low".
                Assert.Equal(new[] { "60", "600", "High" }, new[] { (string)points[0].Attribute("Percent"), (string)points[0].Attribute("Index"), (string)points[0].Element("Target") });
                Assert.Equal(new[] { "10", "25", "Low" }, new[] { (string)points[3].Attribute("Percent"), (string)points[3].Attribute("Index"), (string)points[3].Element("Target") });
                // The report is XML whose root names the template used; SegmentationCharts1 goes
                // with the game plan chart.
                var report = XDocument.Load(d.PathOf("out/seg_chart.rpt")).Root;
                Assert.Equal("SegmentationCharts1", (string)report.Attribute("Template"));
                string image = (string)report.Element("Image").Attribute("FileName");
                // The image is stored under its full path, so it is compared with GetFullPath of
                // the expected file.
                Assert.Equal(Path.GetFullPath(d.PathOf("out/image.jpg")), image);
                Assert.True(new FileInfo(image).Length > 0);
            }
        }

        [Fact]
        public void SegmentationCharts_TakesProfileFoldersAndOneProfileButForTheMultiProfileChart()
        {
            using (var d = new TestData())
            using (DataSet(d))
            {
                // The demography folder holds no profile, so it is refused both as the base and as
                // a profile.
                Assert.Contains("not a profile data folder", Run(d, "GAME_PLAN_CHART", d.PathOf("demog"), d.PathOf("A")));
                Assert.Contains("not a profile data folder", Run(d, "PROFILE_COMPARISON_CHART", d.PathOf("Base"), d.PathOf("demog")));
                // The profile comparison chart refuses a second profile.
                Assert.Contains("one segmentation profile at most", Run(d, "PROFILE_COMPARISON_CHART", d.PathOf("Base"), d.PathOf("A"), d.PathOf("B")));

                Assert.Equal("", Run(d, "MULTI_PROFILE_CHART", d.PathOf("Base"), d.PathOf("A"), d.PathOf("B")));
                var points = Points(d);
                // 8 = 4 segments × 2 profiles; point 4 is the first point of the second profile.
                Assert.Equal(8, points.Length);
                // B: 25 % of each segment, index 250 for segment 1
                Assert.Equal(new[] { "2", "25", "250" }, new[] { (string)points[4].Element("Profile"), (string)points[4].Attribute("Percent"), (string)points[4].Attribute("Index") });
                // The multi-profile chart uses a template of its own.
                Assert.Equal("SegmentationCharts3", (string)XDocument.Load(d.PathOf("out/seg_chart.rpt")).Root.Attribute("Template"));
            }
        }

        [Fact]
        public void SegmentationCharts_ChecksTheTargetGroupOfTheCurrentRepository()
        {
            // each data set has a repository of its own, so the target group's name leads to another folder each time
            foreach (var system in new[] { "demog", "another" })
                using (var d = new TestData())
                using (DataSet(d))
                {
                    // The target group's metadata is read, its segmentation system is replaced,
                    // and it is written back before the run.
                    string folder = Path.Combine(dalraRa.GpFunctions.SegTGsUtilities.GetTargetGroupsFolderPath(), "lifemode");
                    var tg = dalraRa.Common.TargetGroupMetadataClass.Deserialize(folder);
                    tg.SegmentationSystem = system;
                    tg.Serialize(folder);
                    // Only the system "another" draws the error tag; "demog" passes the check.
                    Assert.Equal(system == "another", Run(d, "GAME_PLAN_CHART", d.PathOf("Base"), d.PathOf("A")).Contains("IDS_INCORRECT_SEGM_SYSTEM_TAG_OF_TG"));
                }
        }
    }
}
