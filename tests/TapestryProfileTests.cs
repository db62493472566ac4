/*
 * Tests two segment profile tools end to end. Each test builds a demography folder with a segment
 * list and two target group definitions, and serializes the base, customer and spend profiles. It
 * points the settings at these through a RegistryScope, runs the tool with parameters set by name,
 * and reads the written tables back from the output folder. The segment rows are read from data2
 * and the target group rows from data and data1. Numeric columns are compared as doubles within
 * 0.001, after the two leading text columns are skipped.
 */
using System.Collections.Generic;
using System.IO;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>
    /// The customer segment profile report on a data set whose segmentation task names two predefined target groups,
    /// a base profile of 100, 200, 300, 400 households in segments 1 to 4 and a target profile of 30, 10, 5, 5 customers.
    /// </summary>
    public class TapestryProfileTests
    {
        /// <summary>
        /// The returned scope holds the settings that name TAPTEST, its repository and its
        /// demography folder, and each test keeps it open around the tool run. Spend is written
        /// twice. Profile first creates its clusters, then Volumes reloads that same profile and
        /// sets a volume on each cluster, so the two calls must come in this order.
        /// </summary>
        private static RegistryScope Setup(TestData d)
        {
            var demog = Directory.CreateDirectory(d.PathOf("demog")).FullName;
            // One summed variable and the four segment codes with their names; codes 1 to 4 match
            // the IDs that Profile gives its clusters.
            File.WriteAllText(Path.Combine(demog, "variables.csv"), "NAME,ALIAS,TYPE\nTOTPOP,Total Population,SUM\n");
            File.WriteAllText(Path.Combine(demog, "segments.csv"), "CODE,NAME\n1,Urban Chic\n2,Rustic Outposts\n3,Metro Renters\n4,Senior Styles\n");
            // The folder names lifemode and urban are the keys under the Predefined TGs settings
            // below, which map them to the short names LifeMode and Urban that the test expects in
            // the first column of the group rows.
            TargetGroup(Path.Combine(demog, "Target groups", "lifemode"), ("High", new[] { "1", "2" }), ("Low", new[] { "3", "4" }));
            TargetGroup(Path.Combine(demog, "Target groups", "urban"), ("City", new[] { "1", "3" }), ("Country", new[] { "2", "4" }));
            Profile(d.PathOf("Base"), 100, 200, 300, 400);
            Profile(d.PathOf("Customers"), 30, 10, 5, 5);
            // Spend repeats the customer counts so that the volume test divides by the same 50
            // customers: 500 of total volume over 50 gives an overall average of 10.
            Profile(d.PathOf("Spend"), 30, 10, 5, 5);
            Volumes(d.PathOf("Spend"), 300, 50, 50, 100);
            const string tgs = @"Datasets\TAPTEST\Tasks\Segmentation\Arrays\CustomerTapestryProfileReport\Predefined TGs\";
            return new RegistryScope()
                .Set("Properties", "Default Dataset ID", "TAPTEST")
                .Set("Properties", "RepositoryDir", d.PathOf("repo"))
                .Set(@"Datasets\TAPTEST", "DemographyDataDir1", demog)
                .Set(@"Datasets\TAPTEST\Tasks\Segmentation", "SegmentationSystem", "demog")
                .Set(tgs + "lifemode", "ShortName", "LifeMode")
                .Set(tgs + "urban", "ShortName", "Urban");
        }

        /// <summary>
        /// Each (name, codes) pair becomes one target listing those segment codes in the given
        /// order; the folder is created if absent, and the metadata is serialized into it.
        /// </summary>
        internal static void TargetGroup(string folder, params (string name, string[] codes)[] targets)
        {
            var tg = new TargetGroupMetadataClass("demog");
            foreach (var (name, codes) in targets)
            {
                var target = new TargetGroupDataClass.TargetInfo { Name = name };
                foreach (var code in codes) target.Clusters.Add(new TargetGroupDataClass.ClusterInfo { ClusterCode = code });
                tg.TargetGroupData.Targets.Add(target);
            }
            tg.Serialize(Directory.CreateDirectory(folder).FullName);
        }

        /// <summary>
        /// The i-th count goes to segment ID i + 1 with the i-th of four fixed names, so counts may
        /// hold at most four values.
        /// </summary>
        internal static void Profile(string folder, params long[] counts)
        {
            var p = new SegProfileMetadataClass("demog");
            string[] names = { "Urban Chic", "Rustic Outposts", "Metro Renters", "Senior Styles" };
            for (int i = 0; i < counts.Length; i++)
                p.ProfileData.Clusters.Add(new ProfileDataClass.ClusterDataClass { ID = (i + 1).ToString(), Name = names[i], Count = counts[i] });
            p.Serialize(Directory.CreateDirectory(folder).FullName);
        }

        /// <summary>
        /// Requires a profile already serialized in folder, with at least as many clusters as
        /// volumes. Each volume is set on the cluster at the same index, and the volumetric flag is
        /// set before the profile is written back.
        /// </summary>
        private static void Volumes(string folder, params double[] volumes)
        {
            var p = SegProfileMetadataClass.Deserialize(folder);
            p.ProfileData.HasVolumetricData = true;
            for (int i = 0; i < volumes.Length; i++) ((ProfileDataClass.ClusterDataClass)p.ProfileData.Clusters[i]).VolumeInfo = volumes[i];
            p.Serialize(folder);
        }

        /// <summary>
        /// Parameters are matched by name, not position. The dictionary holds the shared values,
        /// pairs in more override or add entries, and any parameter whose name is absent keeps its
        /// default. Only error text is returned, so an empty string means no error was reported.
        /// </summary>
        private static string Run(TestData d, string toolName, string target, params (string, string)[] more)
        {
            var tool = FunctionFactoryClass.Instance.GetFunction(toolName);
            IArray parameters = tool.ParameterInfo;
            var values = new Dictionary<string, string>
            {
                { "BaseProfile", d.PathOf("Base") }, { "TargetProfile", d.PathOf(target) },
                { "SelectedBaseProfileResult", "All households" }, { "SelectedTargetProfileResult", target },
                { "TitleParameterName", "Profile" }, { "OutputDirectoryParameterName", d.PathOf("out") },
                { "ReportFormats", "TXT" },
            };
            foreach (var (name, value) in more) values[name] = value;
            for (int i = 0; i < parameters.Count; i++)
            {
                var p = (IGPParameterEdit)parameters.get_Element(i);
                if (values.TryGetValue(p.Name, out string text)) p.Value = p.DataType.CreateValue(text);
            }
            return TestData.Errors(TestData.Execute(tool, parameters));
        }

        internal static List<object[]> Rows(string folder, string table, params string[] fields)
        {
            // The table name is given without extension (data, data1, data2) and opened from the
            // shapefile workspace on folder.
            var t = ((IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0)).OpenTable(table);
            var rows = new List<object[]>();
            ICursor cursor = t.Search(null, false);
            for (IRow row = cursor.NextRow(); row != null; row = cursor.NextRow())
            {
                var values = new List<object>();
                // Without field names, the eight report columns are read in this order, so index 1
                // is DESCR and Numbers starts at TARGET.
                foreach (var name in fields.Length > 0 ? fields : new[] { "GROUP", "DESCR", "TARGET", "BASE", "TARGETP", "BASEP", "PEN", "TINDEX" })
                    values.Add(row.get_Value(row.Fields.FindField(name)));
                rows.Add(values.ToArray());
            }
            return rows;
        }

        [Fact]
        public void CustTapestryProfile_WritesSharesAndIndexOfEachSegmentAndTarget()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                Assert.Equal("", Run(d, "CustTapestryProfile", "Customers"));

                // data2 holds one row per segment in segment order, so index 0 is segment 1.
                var segments = Rows(d.PathOf("out"), "data2");
                Assert.Equal(4, segments.Count);
                // segment 1: 30 of 50 customers (60 %), 100 of 1000 households (10 %), 30 per 100, index 600
                Assert.Equal("1 Urban Chic", segments[0][1]);
                Assert.Equal(new[] { 30.0, 100, 60, 10, 30, 600 }, Numbers(segments[0]), new Near());
                // the two target groups fill data and data1 (in the order the settings list them)
                var groups = Rows(d.PathOf("out"), "data");
                // The two group tables are merged because rows are then found by target name, not
                // by which table holds which group.
                groups.AddRange(Rows(d.PathOf("out"), "data1"));
                var high = groups.Find(r => (string)r[1] == "High");
                Assert.Equal("LifeMode", high[0]);
                // High (segments 1, 2): 40 of 50, 300 of 1000; index 80 / 30 * 100
                Assert.Equal(new[] { 40.0, 300, 80, 30, 40.0 / 3, 800.0 / 3 }, Numbers(high), new Near());
                var city = groups.Find(r => (string)r[1] == "City");
                Assert.Equal("Urban", city[0]);
                // City covers segments 1 and 3: 35 of 50 customers is 70 % against 400 of 1000
                // households, or 40 %, so the index in column 7 (TINDEX) is 70 / 40 × 100 = 175.
                Assert.Equal(175, System.Convert.ToDouble(city[7]), 3);
                // Two target groups with two targets each give four rows in all.
                Assert.Equal(4, groups.Count);
            }
        }

        [Fact]
        public void TapestryProfileVolume_WritesAverageVolumeAndVolumeIndex()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // The extra pair adds VolumeType, which the customer profile run leaves unset.
                Assert.Equal("", Run(d, "TapestryProfileVolume", "Spend", ("VolumeType", "Spend")));

                // 500 spent by 50 customers, 10 each: segment 4 spends 100 by 5 customers, 20 each, index 200
                var fields = new[] { "DESCR", "VOLTYPE", "TOTVOL", "AVGVOL", "VOLIDX" };
                // With this field list, Numbers skips DESCR and VOLTYPE and compares TOTVOL,
                // AVGVOL and VOLIDX.
                var segments = Rows(d.PathOf("out"), "data2", fields);
                Assert.Equal(new object[] { "4 Senior Styles", "Spend" }, new[] { segments[3][0], segments[3][1] });
                Assert.Equal(new[] { 100.0, 20, 200 }, Numbers(segments[3]), new Near());
                var groups = Rows(d.PathOf("out"), "data", fields);
                // High's average is 350 / 40 = 8.75 per customer; against the overall 10 that
                // gives an index of 87.5.
                groups.AddRange(Rows(d.PathOf("out"), "data1", fields));
                // High (segments 1, 2): 350 by 40 customers
                Assert.Equal(new[] { 350.0, 8.75, 87.5 }, Numbers(groups.Find(r => (string)r[0] == "High")), new Near());
            }
        }

        private static double[] Numbers(object[] row)
        {
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Skip(row, 2), System.Convert.ToDouble));
        }

        /// <summary>
        /// Treats doubles less than 0.001 apart as equal. GetHashCode returns a constant, so values
        /// that compare equal never hash apart, as the IEqualityComparer contract requires.
        /// </summary>
        private class Near : IEqualityComparer<double>
        {
            public bool Equals(double x, double y) { return System.Math.Abs(x - y) < 1e-3; }
            public int GetHashCode(double x) { return 0; }
        }
    }
}
