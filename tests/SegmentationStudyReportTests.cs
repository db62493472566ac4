/*
 * Runs the study report tools directly. Segments writes a data set whose demography folder holds
 * the segments and the counts and indexes of each characteristic per segment. It also writes a
 * base profile, a target profile and the target group, then returns the registry scope. Run sets
 * the named values plus a title, the output folder and a text format, and returns only the errors
 * of Execute. Results are read back as rows of the output tables or as report text, while the
 * match level tests build a point layer instead of a data set.
 */
using System.IO;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The segmentation study reports run behind their licence check (Execute called directly).</summary>
    public class SegmentationStudyReportTests
    {
        /// <summary>Validates (as the host does) and runs the tool with the values given by parameter name, a title, the output folder "out" and a text report.</summary>
        private static string Run(TestData d, string toolName, params (string, string)[] values)
        {
            var tool = FunctionFactoryClass.Instance.GetFunction(toolName);
            var parameters = tool.ParameterInfo;
            // The values given come first and the three fixed ones follow. When a name is given
            // twice it is set twice, and the later value stays.
            var all = new System.Collections.Generic.List<(string, string)>(values)
                { ("TitleParameterName", "Report"), ("OutputDirectoryParameterName", d.PathOf("out")), ("ReportFormats", "TXT") };
            for (int i = 0; i < parameters.Count; i++)
            {
                var p = (ESRI.ArcGIS.Geoprocessing.IGPParameterEdit)parameters.get_Element(i);
                foreach (var (name, text) in all)
                    if (p.Name == name) p.Value = p.DataType.CreateValue(text);
            }
            // The result of Validate is dropped, so only the errors of Execute are returned.
            tool.Validate(parameters, true, new ESRI.ArcGIS.Geoprocessing.GPEnvironmentManagerClass());
            return TestData.Errors(TestData.Execute(tool, parameters));
        }

        /// <summary>
        /// A data set whose segments (1 to 4) come from the data engine's folder, with the target group "lifemode"
        /// (High: 1, 2; Low: 3, 4), a base profile of 100, 200, 300, 400 and a target profile of 30, 10, 5, 5.
        /// </summary>
        private static RegistryScope Segments(TestData d)
        {
            var demog = Directory.CreateDirectory(d.PathOf("demog")).FullName;
            File.WriteAllText(Path.Combine(demog, "variables.csv"), "NAME,ALIAS,TYPE\nTOTPOP,Total Population,SUM\n");
            File.WriteAllText(Path.Combine(demog, "segments.csv"), "CODE,NAME\n1,Urban Chic\n2,Rustic Outposts\n3,Metro Renters\n4,Senior Styles\n");
            // Play golf and Go fishing have a row for each of the four segments. Cruise and Radio
            // have a row only for segment 1, each in a group of its own.
            File.WriteAllText(Path.Combine(demog, "mri.csv"), "GROUP,CODE,DESCRIPTION,SEGMENT,COUNT,INDEX\n"
                + "Sports,101,Play golf,1,50,200\nSports,101,Play golf,2,40,100\nSports,101,Play golf,3,60,50\nSports,101,Play golf,4,20,25\n"
                + "Sports,102,Go fishing,1,10,40\nSports,102,Go fishing,2,100,120\nSports,102,Go fishing,3,120,130\nSports,102,Go fishing,4,240,140\n"
                + "Travel,201,Cruise,1,5,90\nMedia,301,Radio,1,5,110\n");
            TapestryProfileTests.Profile(d.PathOf("Base"), 100, 200, 300, 400);
            TapestryProfileTests.Profile(d.PathOf("Customers"), 30, 10, 5, 5);
            // The scope is set after the profiles are written and before the target group, whose
            // folder is looked up while this repository is in place.
            var scope = new RegistryScope()
                .Set("Properties", "Default Dataset ID", "SEGSTUDY")
                .Set("Properties", "RepositoryDir", d.PathOf("repo"))
                .Set(@"Datasets\SEGSTUDY", "DemographyDataDir1", demog);
            TapestryProfileTests.TargetGroup(Path.Combine(dalraRa.GpFunctions.SegTGsUtilities.GetTargetGroupsFolderPath(), "lifemode"), ("High", new[] { "1", "2" }), ("Low", new[] { "3", "4" }));
            return scope;
        }

        /// <summary>
        /// The DESCR column of every row of the table, in table order.
        /// </summary>
        private static string[] Descriptions(TestData d, string table)
        {
            return TapestryProfileTests.Rows(d.PathOf("out"), table, "DESCR").ConvertAll(r => (string)r[0]).ToArray();
        }

        [Fact]
        public void CoreDevelopmentalSegments_SplitsTheSegmentsByThresholdsOrByTargets()
        {
            using (var d = new TestData())
            using (Segments(d))
            {
                // target shares 60, 20, 10, 10 %; base shares 10, 20, 30, 40 %; indexes 600, 100, 33.3, 25
                Assert.Equal("", Run(d, "CoreDevelopmentalSegments", ("BaseProfile", d.PathOf("Base")), ("TargetProfile", d.PathOf("Customers")),
                    ("SegmentMethod", "Use Threshold Values"), ("IndexThreshold", "110"), ("PenetrationThreshold", "15"), ("TargetGroup", "lifemode")));
                var core = TapestryProfileTests.Rows(d.PathOf("out"), "core_table");
                // Segment 1 has 30 targets and 100 in the base, shares of 60 % and 10 %,
                // penetration 30 / 100 = 30 % and index 600, so it clears both 110 and 15.
                Assert.Equal(new object[] { "Core", "1 Urban Chic", 30.0, 100.0, 60.0, 10.0, 30.0, 600.0 }, core[0]);
                // No other segment clears both thresholds; segment 2, for one, has index 100 and
                // penetration 10 / 200 = 5 %.
                Assert.Single(core);
                // Segments 3 and 4 appear in neither table.
                Assert.Equal(new[] { "2 Rustic Outposts" }, Descriptions(d, "dev_table"));

                // With the target group method, the tables follow the group's members and no
                // thresholds are given. Core takes the Low codes 3 and 4, and developmental takes
                // the High codes 1 and 2.
                Assert.Equal("", Run(d, "CoreDevelopmentalSegments", ("BaseProfile", d.PathOf("Base")), ("TargetProfile", d.PathOf("Customers")),
                    ("SegmentMethod", "Use Target Group"), ("TargetGroup", "lifemode"), ("CoreTarget", "Low"), ("DevelopmentalTarget", "High")));
                Assert.Equal(new[] { "3 Metro Renters", "4 Senior Styles" }, Descriptions(d, "core_table"));
                Assert.Equal(new[] { "1 Urban Chic", "2 Rustic Outposts" }, Descriptions(d, "dev_table"));
            }
        }

        [Fact]
        public void UnderstandingMarketReport_GivesExpectedTargetsAndIndexOfEachCharacteristic()
        {
            using (var d = new TestData())
            using (Segments(d))
            {
                // Only the Sports group is requested, sorted by the second sort field in ascending
                // order.
                Assert.Equal("", Run(d, "UnderstandingMarketReport", ("BaseProfile", d.PathOf("Base")), ("TargetProfile", d.PathOf("Customers")),
                    ("SSAdditionalGroup", "Sports"), ("SSSortSegments", "true"), ("SSSortField", "IDS_SEG_GP_SORT_FIELD2"), ("SSSortWay", "0")));
                // sorted by index, ascending; golf: 15 + 2 + 1 + 0 of 50 targets expected (36 %), index 0.6 * 200 + 0.2 * 100 + 0.1 * 50 + 0.1 * 25
                var rows = TapestryProfileTests.Rows(d.PathOf("out"), "Prods", "PRODCODE", "PRODDESCR", "EXPNUMBER", "INDX", "PERCNT");
                // Fishing scores 0.6 × 40 + 0.2 × 120 + 0.1 × 130 + 0.1 × 140 = 75, below golf's
                // 147.5, so it comes first; 13 expected of 50 targets is 26 %.
                Assert.Equal(new object[] { "102", "Go fishing", 13, 75.0, 26.0 }, rows[0]);
                Assert.Equal(new object[] { "101", "Play golf", 18, 147.5, 36.0 }, rows[1]);
            }
        }

        [Fact]
        public void MRISegmentationReport_IndexesEachCharacteristicForCoreDevelopmentalAndAllSegments()
        {
            using (var d = new TestData())
            using (Segments(d))
            {
                // The thresholds match the core and developmental test, so core is segment 1 and
                // developmental is segment 2. Three groups are requested, and the customers are
                // called Shoppers.
                Assert.Equal("", Run(d, "MRISegmentationReport", ("BaseProfile", d.PathOf("Base")), ("TargetProfile", d.PathOf("Customers")),
                    ("SegmentMethod", "Use Threshold Values"), ("IndexThreshold", "110"), ("PenetrationThreshold", "15"),
                    ("SSAdditionalGroup", "Sports;Travel;Media"), ("CustomerAlias", "Shoppers")));
                // core: segment 1; developmental: segment 2; all: the four weighted by their targets 30, 10, 5, 5
                var rows = TapestryProfileTests.Rows(d.PathOf("out"), "Groups", "GROUP", "DESCR", "CORE", "DEV", "ALL");
                // The core and developmental columns are the mri.csv indexes of segments 1 and 2.
                // The all column is the mix weighted by the targets, the same 147.5 and 75 as in
                // the market report.
                Assert.Equal(new object[] { "Sports", "Play golf", 200.0, 100.0, 147.5 }, rows[0]);
                Assert.Equal(new object[] { "Sports", "Go fishing", 40.0, 120.0, 75.0 }, rows[1]);
                // Cruise and Radio have data only for segment 1, so only their group names are
                // checked.
                Assert.Equal(new[] { "Travel", "Media" }, new[] { rows[2][0], rows[3][0] });
                // The alias given appears in the text report, which is named after the title.
                Assert.Contains("CUSTOMER_ALIAS: Shoppers", File.ReadAllText(d.PathOf("out/Report.txt")));
            }
        }

        [Fact]
        public void GamePlanChart_DrawsTheProfilesIntoTheReport()
        {
            using (var d = new TestData())
            using (Segments(d))
            {
                // the tool looks for its template among the data set's segmentation report templates
                var templates = Directory.CreateDirectory(Path.Combine(d.PathOf("demog"), "Segmentation Report Templates", "GamePlanChart")).FullName;
                // The shipped GamePlanChart metadata is copied into that folder before the run.
                File.Copy(Path.Combine(dalraRa.Common.ReportTemplateMetadata.ShippedTemplatesFolder, "GamePlanChart", "metadata.xml"), Path.Combine(templates, "metadata.xml"));
                Assert.Equal("", Run(d, "GamePlanChart", ("BaseProfileParameterName", d.PathOf("Base")), ("TargetProfileParameterName", d.PathOf("Customers")),
                    ("IndexThreshold", "110"), ("PenetrationThreshold", "15"), ("TargetGroup", "lifemode")));
                // the chart data: the target normalized by the base, with the target group
                var chart = File.ReadAllText(d.PathOf("out/chartMetadata.xml"));
                // The chart metadata carries the names of the target group's targets, here High.
                Assert.Contains("<Name>High</Name>", chart);
                Assert.True(new FileInfo(d.PathOf("out/image.jpg")).Length > 0);
                // The text report names the image at the same path it was written to.
                Assert.Contains("Image: " + d.PathOf("out/image.jpg"), File.ReadAllText(d.PathOf("out/GamePlanChart.txt")));
            }
        }

        private static string MatchLevel(TestData d, string field, params string[] levels)
        {
            // Builds a point layer in WGS 84 with one text field of the given name. Each customer
            // is a point 0.01 degrees east of the one before, carrying its level.
            var fc = d.CreateFeatureClass("Geocoded", esriGeometryType.esriGeometryPoint, TestData.SR(4326), (field, esriFieldType.esriFieldTypeString));
            for (int i = 0; i < levels.Length; i++) TestData.Add(fc, TestData.Point(-117 + i * 0.01, 34), levels[i]);
            // The tool reads the shapefile written above, and no data set is needed.
            return Run(d, "MatchLevelSR", ("CustomerLayer", d.PathOf("Geocoded.shp")), ("CustomerLayerDescr", "My customers"));
        }

        [Fact]
        public void MatchLevelSR_CountsTheCustomersOfEachMatchLevel()
        {
            using (var d = new TestData())
            {
                Assert.Equal("", MatchLevel(d, "Loc_name", "Address", "ZIP", "Address", "City", "Address"));
                var rows = TapestryProfileTests.Rows(d.PathOf("out"), "data", "LEVEL", "COUNT", "PERCENT");
                // Address covers 3 of 5 customers, which is 60 %, and the three distinct levels
                // give three rows.
                Assert.Equal(new object[] { "Address", 3, 60.0 }, rows[0]);
                Assert.Equal(3, rows.Count);
                // The total counts every customer.
                Assert.Contains("Total: 5", File.ReadAllText(d.PathOf("out/MatchLevelSR.txt")));
            }
        }

        [Fact]
        public void MatchLevelSR_NeedsTheMatchCodeField()
        {
            using (var d = new TestData())
                Assert.Contains("Loc_name", MatchLevel(d, "LEVEL", "Address"));
        }

        [Fact]
        public void GamePlanChart_RefusesATargetProfileOfAnotherSegmentationSystem()
        {
            using (var d = new TestData())
            using (Segments(d))
            {
                // A profile folder holding only metadata that names the segmentation system
                // "other".
                new dalraRa.Common.SegProfileMetadataClass("other").Serialize(Directory.CreateDirectory(d.PathOf("Other")).FullName);
                // The target profile is refused because of its segmentation system tag.
                Assert.Contains("IDS_INCORRECT_SEGM_SYSTEM_TAG_OF_SEGM_PROFILE", Run(d, "GamePlanChart", ("BaseProfileParameterName", d.PathOf("Base")),
                    ("TargetProfileParameterName", d.PathOf("Other")), ("IndexThreshold", "110"), ("PenetrationThreshold", "15"), ("TargetGroup", "lifemode")));
            }
        }
    }
}
