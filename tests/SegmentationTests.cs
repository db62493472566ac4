/*
 * Builds a segmentation data set in a TestData folder and runs the profile, map and target-group
 * tools against it. The tests check the written profile clusters, output columns and validation
 * messages. Setup writes the segment list and a Tracts level, and returns a RegistryScope that
 * names SEGTEST as the default data set with its demography folder, segmentation layer and
 * repository. Each test disposes that scope with the folder. Clusters and Column read results back
 * from a profile folder and from a map shapefile. ProfileByGeocodingWith layers a second data set,
 * SEGLOC, over that setup for the locator tests and removes its keys afterwards.
 */
using System.IO;
using System.Linq;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using dalraRa.GpFunctions;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>
    /// Segmentation profiles and target groups on a data folder of four tracts (segments 1, 2, 3, 1; households of
    /// segments 1 to 4 each) and the segment list 1 Urban Chic, 2 Rustic Outposts, 3 Metro Renters, 4 Senior Styles.
    /// </summary>
    public class SegmentationTests
    {
        private static RegistryScope Setup(TestData d)
        {
            // The demography folder holds the variables list, the segment names by code, and the
            // Tracts level.
            var demog = Directory.CreateDirectory(d.PathOf("demog")).FullName;
            File.WriteAllText(Path.Combine(demog, "variables.csv"), "NAME,ALIAS,TYPE\nTOTPOP,Total Population,SUM\n");
            // Codes 1 to 4 with their names; the target group test shows code 3 coming back as
            // Metro Renters.
            File.WriteAllText(Path.Combine(demog, "segments.csv"), "CODE,NAME\n1,Urban Chic\n2,Rustic Outposts\n3,Metro Renters\n4,Senior Styles\n");
            var ws = (IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(demog, 0);
            IFieldsEdit fields = new FieldsClass();
            fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPolygon, SpatialReference = TestData.SR(4326) } });
            fields.AddField(new FieldClass { Name = "ID", Type = esriFieldType.esriFieldTypeString, Length = 8 });
            fields.AddField(new FieldClass { Name = "NAME", Type = esriFieldType.esriFieldTypeString, Length = 20 });
            // SEGCODE holds a unit's segment, and SEG1 to SEG4 hold its households in segments 1
            // to 4.
            foreach (var name in new[] { "SEGCODE", "SEG1", "SEG2", "SEG3", "SEG4" })
                fields.AddField(new FieldClass { Name = name, Type = esriFieldType.esriFieldTypeInteger });
            var tracts = ws.CreateFeatureClass("Tracts", fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            var sr = TestData.SR(4326);
            // The tracts form a 2 by 2 grid of one-degree squares with closed rings. T1 spans x
            // 0..1 and y 0..1 (segment 1), T2 lies east of it (segment 2), T3 above T1 (segment 3)
            // and T4 above T2 (segment 1).
            TestData.Add(tracts, TestData.Polygon(sr, 0, 0, 0, 1, 1, 1, 1, 0, 0, 0), "T1", "North", 1, 100, 50, 10, 5);
            TestData.Add(tracts, TestData.Polygon(sr, 1, 0, 1, 1, 2, 1, 2, 0, 1, 0), "T2", "Citrus", 2, 20, 200, 30, 10);
            TestData.Add(tracts, TestData.Polygon(sr, 0, 1, 0, 2, 1, 2, 1, 1, 0, 1), "T3", "Orange", 3, 10, 20, 300, 0);
            // Household totals per tract, used by the penetration test: T1 165, T2 260, T3 330, T4
            // 300.
            TestData.Add(tracts, TestData.Polygon(sr, 1, 1, 1, 2, 2, 2, 2, 1, 1, 1), "T4", "Canyon", 1, 150, 40, 10, 100);
            // SEGTEST becomes the default data set, with a repository folder, the demography
            // folder, and Tracts as its segmentation layer.
            return new RegistryScope()
                .Set("Properties", "Default Dataset ID", "SEGTEST")
                .Set("Properties", "RepositoryDir", d.PathOf("repo"))
                .Set(@"Datasets\SEGTEST", "DemographyDataDir1", demog)
                .Set(@"Datasets\SEGTEST", "SegmentationDataLayer", "Tracts");
        }

        private static ProfileDataClass.ClusterDataClass[] Clusters(string profileFolder)
        {
            // Reads the saved profile and returns its clusters in stored order; the assertions
            // treat indexes 0 to 3 as segments 1 to 4.
            return ProfileDataClass.DeserializeProfile(profileFolder).Clusters.Cast<ProfileDataClass.ClusterDataClass>().ToArray();
        }

        [Fact]
        public void ProfileFromCodedTableCountsRowsAndSharesVolumePerSegment()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // Codes "01" and "1" both count as segment 1, and code 9 is not in the list.
                // Segment 1 gets rows 1, 2 and 5 (100 + 50 + 20 = 170), segment 2 gets 200,
                // segment 3 gets 30, and row 6's 5 is left out.
                File.WriteAllText(d.PathOf("coded.csv"), "ID,SEGCODE,SPEND\n1,01,100\n2,1,50\n3,2,200\n4,3,30\n5,1,20\n6,9,5\n");
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateSegProfileFromSegmentationCodedTable");
                var errors = TestData.Errors(TestData.Execute(tool, TestData.Values(tool, d.PathOf("coded.csv"), "SEGCODE", d.PathOf("P"), "SPEND")));
                Assert.Equal("", errors);
                var c = Clusters(d.PathOf("P"));
                Assert.Equal(new long[] { 3, 1, 1, 0 }, c.Select(x => x.Count));
                Assert.Equal(new[] { 170.0, 200, 30, 0 }, c.Select(x => x.VolumeInfo));
                // Weights are percentages of the counted volume of 400: 170 / 400 = 42.5, 200 /
                // 400 = 50 and 30 / 400 = 7.5.
                Assert.Equal(new[] { 42.5, 50, 7.5, 0 }, c.Select(x => x.Weight));
                // The profile's metadata is tagged with the data set's segmentation system, here
                // demog.
                Assert.Equal("demog", SegProfileMetadataClass.Deserialize(d.PathOf("P")).SegmentationSystem);
            }
        }

        [Fact]
        public void ProfileOfAnotherSegmentationSystemIsRefusedWhereAToolNamesIt()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // One row with a known code and no volume field, which is enough for a valid
                // profile.
                File.WriteAllText(d.PathOf("coded.csv"), "ID,SEGCODE\n1,2\n");
                var tool = (BaseGPFunction)FunctionFactoryClass.Instance.GetFunction("CreateSegProfileFromSegmentationCodedTable");
                var values = TestData.Values(tool, d.PathOf("coded.csv"), "SEGCODE", d.PathOf("P"));
                Assert.Equal("", TestData.Errors(TestData.Execute(tool, values)));
                // With the profile just written, the checker accepts the ProfileFolder parameter.
                Assert.True(ProfileSegmSystemTagChecker.ValidateGPValue("ProfileFolder", tool.ParamsSupport, false));

                var meta = SegProfileMetadataClass.Deserialize(d.PathOf("P"));
                // Rewriting the tag to another system makes the same parameter fail.
                meta.SegmentationSystem = "another";
                meta.Serialize(d.PathOf("P"));
                Assert.False(ProfileSegmSystemTagChecker.ValidateGPValue("ProfileFolder", tool.ParamsSupport, false));
            }
        }

        [Fact]
        public void ProfileFromCodedTableWithNoKnownSegmentIsRefused()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // Neither 7 nor 9 is in the segment list.
                File.WriteAllText(d.PathOf("coded.csv"), "ID,SEGCODE\n1,7\n2,9\n");
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateSegProfileFromSegmentationCodedTable");
                var messages = TestData.Execute(tool, TestData.Values(tool, d.PathOf("coded.csv"), "SEGCODE", d.PathOf("P")));
                Assert.NotEqual("", TestData.Errors(messages));
                // No profile.xml is left in the output folder.
                Assert.False(File.Exists(Path.Combine(d.PathOf("P"), "profile.xml")));
            }
        }

        [Fact]
        public void ProfileByLayerCountsCustomersInsideEachUnitUnderItsSegment()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // Customer points: two in T1 (100 and 50) and one each in T2 (200), T3 (30) and T4
                // (20). T4 is also segment 1, so segment 1 counts 3 customers with 170.
                var customers = d.CreateFeatureClass("Customers", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("SPEND", esriFieldType.esriFieldTypeDouble));
                TestData.Add(customers, TestData.Point(0.5, 0.5), 100.0);
                TestData.Add(customers, TestData.Point(0.4, 0.6), 50.0);
                TestData.Add(customers, TestData.Point(1.5, 0.5), 200.0);
                TestData.Add(customers, TestData.Point(0.5, 1.5), 30.0);
                TestData.Add(customers, TestData.Point(1.5, 1.5), 20.0);
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateSegProfileByLayer");
                // Parameters: the customer layer, the base Households, the level Tracts, the
                // profile folder, and the volume field.
                var errors = TestData.Errors(TestData.Execute(tool, TestData.Values(tool, d.PathOf("Customers.shp"), "Households", "Tracts", d.PathOf("P"), "SPEND")));
                Assert.Equal("", errors);
                var c = Clusters(d.PathOf("P"));
                Assert.Equal(new long[] { 3, 1, 1, 0 }, c.Select(x => x.Count));
                // These are the same shares as the coded-table profile: 170, 200 and 30 of 400.
                Assert.Equal(new[] { 42.5, 50, 7.5, 0 }, c.Select(x => x.Weight));
            }
        }

        [Fact]
        public void ProfileByLayerOfNoCustomersGivesItsOwnMessage()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // The customer layer has no features.
                d.CreateFeatureClass("Customers", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("SPEND", esriFieldType.esriFieldTypeDouble));
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateSegProfileByLayer");
                var messages = TestData.Execute(tool, TestData.Values(tool, d.PathOf("Customers.shp"), "Households", "Tracts", d.PathOf("P"), "SPEND"));
                Assert.Equal(80196, messages.GetMessage(messages.Count - 1).ErrorCode);   // not a number of the chart's messages
                Assert.DoesNotContain("chart", TestData.Errors(messages));
            }
        }

        [Fact]
        public void ProfileByGeocodingCountsEachMatchedAddressInItsUnit()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // The reference addresses fall at the centres of T1, T2 and T3.
                File.WriteAllText(d.PathOf("reference.csv"), "Address,X,Y\n1 A St,0.5,0.5\n2 B St,1.5,0.5\n3 C St,0.5,1.5\n");
                // The locator file names the reference table, its address field and its coordinate
                // columns.
                File.WriteAllText(d.PathOf("Streets.loc"), "reference=reference.csv\nfields=Address\nx=X\ny=Y\n");
                // Address 4 is not in the reference table and stays unmatched, so its 10 drops
                // out.
                File.WriteAllText(d.PathOf("addresses.csv"), "ID,STREET,SPEND\n1,1 A St,120\n2,2 B St,50\n3,3 C St,80\n4,9 Z St,10\n");
                // The locator is the default only for this run.
                using (new RegistryScope().Set("Properties", "DefaultLocator", d.PathOf("Streets.loc")))
                {
                    var tool = FunctionFactoryClass.Instance.GetFunction("CreateSegProfileByTableGeocoding");
                    // "Address STREET" maps the locator's Address field to the table's STREET
                    // column.
                    var errors = TestData.Errors(TestData.Execute(tool, TestData.Values(tool, d.PathOf("addresses.csv"), "Address STREET", "Households", d.PathOf("P"), "SPEND", "#", "false")));
                    Assert.Equal("", errors);
                }
                var c = Clusters(d.PathOf("P"));
                Assert.Equal(new long[] { 1, 1, 1, 0 }, c.Select(x => x.Count));
                // These are shares of the matched volume of 250: 120 / 250 = 48, 50 / 250 = 20 and
                // 80 / 250 = 32.
                Assert.Equal(new[] { 48.0, 20, 32, 0 }, c.Select(x => x.Weight));
            }
        }

        [Fact]
        public void ProfileImportedFromTableTakesCountsAndVolumesAsGiven()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // Counts and volumes per code are taken as given; segment 4 has no row.
                File.WriteAllText(d.PathOf("import.csv"), "CODE,CUSTOMERS,VOLUME\n1,30,1000\n2,10,3000\n3,0,0\n");
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateProfileByImportFromTable");
                var errors = TestData.Errors(TestData.Execute(tool, TestData.Values(tool, d.PathOf("import.csv"), "CODE", "CUSTOMERS", d.PathOf("P"), "VOLUME")));
                Assert.Equal("", errors);
                var c = Clusters(d.PathOf("P"));
                Assert.Equal(new long[] { 30, 10, 0, 0 }, c.Select(x => x.Count));
                // Here weights are fractions of the total volume of 4000: 1000 / 4000 = 0.25 and
                // 3000 / 4000 = 0.75.
                Assert.Equal(new[] { 0.25, 0.75, 0, 0 }, c.Select(x => x.Weight));
            }
        }

        private static string[] Column(string folder, string field)
        {
            // Opens the shapefile "map" in the given folder and reads one field from each feature
            // in cursor order. Values are formatted with the invariant culture, so numbers parse
            // back the same way on any machine.
            var fc = ((IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0)).OpenFeatureClass("map");
            int i = fc.FindField(field);
            var values = new System.Collections.Generic.List<string>();
            var cursor = fc.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                values.Add(System.Convert.ToString(f.get_Value(i), System.Globalization.CultureInfo.InvariantCulture));
            return values.ToArray();
        }

        [Fact]
        public void TargetMapMarksUnitsWhoseLeadingSegmentIsATarget()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                var tool = FunctionFactoryClass.Instance.GetFunction("TargetMap");
                // The targets are Urban Chic (1) and Metro Renters (3). T1 and T4 lead with
                // segment 1 and T3 with segment 3, so only T2 (segment 2) is Out.
                var errors = TestData.Errors(TestData.Execute(tool, TestData.Values(tool, "Households", "Urban Chic;Metro Renters", "Tracts", d.PathOf("TM"), "DONT_CREATE_REPORT", "CREATE_OUT_FEATURECLASS")));
                Assert.Equal("", errors);
                // The map shapefile is read from the TM folder inside the output folder.
                Assert.Equal(new[] { "In", "Out", "In", "In" }, Column(d.PathOf(Path.Combine("TM", "TM")), "Result"));
                // The layer file is written to the output folder itself.
                Assert.True(File.Exists(Path.Combine(d.PathOf("TM"), "map.lyr")));
            }
        }

        [Fact]
        public void GamePlanMapGivesEachUnitTheQuadrantOfMostHouseholds()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                var tool = FunctionFactoryClass.Instance.GetFunction("GamePlanMap");
                // The four segment names fill the quadrants in parameter order. In the results,
                // Urban Chic units come out Dominate, Rustic Outposts Maintain and Metro Renters
                // Invest.
                var errors = TestData.Errors(TestData.Execute(tool, TestData.Values(tool, "Households", "Tracts", d.PathOf("GP"), "DONT_CREATE_REPORT", "CREATE_OUT_FEATURECLASS",
                    "Urban Chic", "Metro Renters", "Rustic Outposts", "Senior Styles")));
                Assert.Equal("", errors);
                // Most households: T1 (100) and T4 (150) in Urban Chic, T2 (200) in Rustic
                // Outposts, and T3 (300) in Metro Renters.
                Assert.Equal(new[] { "Dominate", "Maintain", "Invest", "Dominate" }, Column(d.PathOf(Path.Combine("GP", "GP")), "QUAD"));
            }
        }

        [Fact]
        public void GamePlanMapRefusesASegmentInTwoQuadrants()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                var tool = FunctionFactoryClass.Instance.GetFunction("GamePlanMap");
                // Urban Chic fills two quadrants, and validation alone, without a run, must report
                // an error.
                var messages = tool.Validate(TestData.Values(tool, "Households", "Tracts", d.PathOf("GP"), "DONT_CREATE_REPORT", "CREATE_OUT_FEATURECLASS",
                    "Urban Chic", "Urban Chic", "Rustic Outposts", "Senior Styles"), false, new ESRI.ArcGIS.Geoprocessing.GPEnvironmentManagerClass());
                Assert.Contains(Enumerable.Range(0, messages.Count).Select(i => messages.GetMessage(i)), m => m.IsError());
            }
        }

        [Fact]
        public void PenetrationMapGivesTheChosenSegmentsShareOfHouseholds()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                var tool = FunctionFactoryClass.Instance.GetFunction("SegmentationPenetrationMap");
                // The chosen segments are 1 and 4.
                var errors = TestData.Errors(TestData.Execute(tool, TestData.Values(tool, "Households", "Urban Chic;Senior Styles", "Tracts", d.PathOf("PM"), "DONT_CREATE_REPORT", "CREATE_OUT_FEATURECLASS")));
                Assert.Equal("", errors);
                // Penetration is the chosen households over all households, in percent, rounded to
                // two places. T1 is (100 + 5) / 165 = 63.64, T2 is (20 + 10) / 260 = 11.54, T3 is
                // (10 + 0) / 330 = 3.03, and T4 is (150 + 100) / 300 = 83.33.
                var penetration = Column(d.PathOf("PM"), "Penetration").Select(v => System.Math.Round(double.Parse(v, System.Globalization.CultureInfo.InvariantCulture), 2));
                Assert.Equal(new[] { 63.64, 11.54, 3.03, 83.33 }, penetration);
                Assert.Equal(new[] { "North", "Citrus", "Orange", "Canyon" }, TapestryProfileTests.Rows(d.PathOf("PM"), "table1", "NAME").Select(r => r[0]));   // the report names each unit
            }
        }

        [Fact]
        public void TargetGroupKeepsTargetsWithSegmentsAndNamesThem()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // Two targets: Core with cluster 3, and Empty with no clusters. Only Core must
                // remain.
                var list = "<TargetGroupDataClass><Targets><TargetInfo><Name>Core</Name><Clusters><ClusterInfo><ClusterCode>3</ClusterCode></ClusterInfo></Clusters></TargetInfo>" +
                    "<TargetInfo><Name>Empty</Name><Clusters /></TargetInfo></Targets></TargetGroupDataClass>";
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateTargetGroupFromList");
                var errors = TestData.Errors(TestData.Execute(tool, TestData.Values(tool, list, "TG", "#")));
                Assert.Equal("", errors);
                // The group is saved under the repository folder set in Setup, in
                // Default\Segmentation\Target groups, under the given name.
                var meta = TGSegmSystemTagChecker.GetMeta(Path.Combine(d.PathOf("repo"), "Default", "Segmentation", "Target groups", "TG"));
                var target = (TargetGroupDataClass.TargetInfo)meta.TargetGroupData.Targets.Cast<object>().Single();
                Assert.Equal("Core", target.Name);
                // Code 3 is named from the segment list.
                Assert.Equal("Metro Renters", ((TargetGroupDataClass.ClusterInfo)target.Clusters[0]).ClusterName);
                // With the tag set to the data set's system the checker reports no error; with
                // another system it reports one.
                meta.SegmentationSystem = "demog";
                Assert.Null(TGSegmSystemTagChecker.GetError(meta));

                meta.SegmentationSystem = "another";
                Assert.NotNull(TGSegmSystemTagChecker.GetError(meta));
            }
        }

        [Fact]
        public void TargetGroupOfNoSegmentsIsRefused()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateTargetGroupFromList");
                // A target with no Clusters element at all.
                var messages = tool.Validate(TestData.Values(tool, "<TargetGroupDataClass><Targets><TargetInfo><Name>E</Name></TargetInfo></Targets></TargetGroupDataClass>", "TG", "#"), false, new ESRI.ArcGIS.Geoprocessing.GPEnvironmentManagerClass());
                Assert.Contains(Enumerable.Range(0, messages.Count).Select(i => messages.GetMessage(i)), m => m.IsError() && m.ErrorCode == 80236);
            }
        }

        [Fact]
        public void ProfileFromCodedTableCountsARowWithNoVolume()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // Row 2 is in segment 1 with an empty volume. It is counted, so segment 1 has 2
                // rows, but it adds nothing, so the volume stays 100.
                File.WriteAllText(d.PathOf("coded.csv"), "ID,SEGCODE,SPEND\n1,1,100\n2,1,\n3,2,50\n");
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateSegProfileFromSegmentationCodedTable");
                var errors = TestData.Errors(TestData.Execute(tool, TestData.Values(tool, d.PathOf("coded.csv"), "SEGCODE", d.PathOf("P"), "SPEND")));
                Assert.Equal("", errors);
                var c = Clusters(d.PathOf("P"));
                Assert.Equal(new long[] { 2, 1, 0, 0 }, c.Select(x => x.Count));
                Assert.Equal(new[] { 100.0, 50, 0, 0 }, c.Select(x => x.VolumeInfo));
            }
        }

        [Fact]
        public void ProfileImportedFromTableTakesAMissingVolumeAsNone()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // Code 2 has 10 customers but an empty volume, read as none. Code 1's 1000 is then
                // the whole volume and gets weight 1.0.
                File.WriteAllText(d.PathOf("import.csv"), "CODE,CUSTOMERS,VOLUME\n1,30,1000\n2,10,\n3,0,0\n");
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateProfileByImportFromTable");
                var errors = TestData.Errors(TestData.Execute(tool, TestData.Values(tool, d.PathOf("import.csv"), "CODE", "CUSTOMERS", d.PathOf("P"), "VOLUME")));
                Assert.Equal("", errors);
                Assert.Equal(new[] { 1.0, 0, 0, 0 }, Clusters(d.PathOf("P")).Select(x => x.Weight));
            }
        }

        /// <summary>
        /// A profile by geocoding three addresses (one in each of T1, T2, T3; LOC names the sub-locator that found
        /// each, "places" for the third, TRACT its tract) in a data set SEGLOC whose segmentation task holds the
        /// locator settings (key below "SegLocatorSettings", name, value); the errors and the count of each segment.
        /// </summary>
        private static (string, long[]) ProfileByGeocodingWith(TestData d, params (string, string, string)[] locatorSettings)
        {
            // The same reference points as the geocoding test; the address table adds LOC and
            // TRACT columns.
            File.WriteAllText(d.PathOf("reference.csv"), "Address,X,Y\n1 A St,0.5,0.5\n2 B St,1.5,0.5\n3 C St,0.5,1.5\n");
            File.WriteAllText(d.PathOf("Streets.loc"), "reference=reference.csv\nfields=Address\nx=X\ny=Y\n");
            File.WriteAllText(d.PathOf("addresses.csv"), "ID,Address,SPEND,LOC,TRACT\n1,1 A St,120,streets,T1\n2,2 B St,50,streets,T2\n3,3 C St,80,places,T3\n");
            // Registry paths of the SEGLOC segmentation task, its geocoding subtask, and the
            // Tracts ID field settings.
            const string task = @"Datasets\SEGLOC\Tasks\Segmentation", geocoding = task + @"\SubTasks\Segmentation.ProfileByTableGeocoding", idField = geocoding + @"\Arrays\GeoLayersSettings\Tracts\IdField";
            // Describes SEGLOC: the default locator, the demography folder, Tracts as segmentation
            // layer and level, and the Households base with DomCodeField SEGCODE and FieldPrefix
            // SEG. It also sets Tracts as the geocoding level, with ID as its ID field.
            var scope = new RegistryScope().Set("Properties", "Default Dataset ID", "SEGLOC").Set("Properties", "DefaultLocator", d.PathOf("Streets.loc"))
                .Set(@"Datasets\SEGLOC", "DemographyDataDir1", d.PathOf("demog")).Set(@"Datasets\SEGLOC", "SegmentationDataLayer", "Tracts")
                .Set(task, "SegmentationSystem", "demog").Set(task + @"\Arrays\Levels\Tracts", "LayerName", "Tracts")
                .Set(task + @"\Arrays\Bases\Households", "DomCodeField", "SEGCODE").Set(task + @"\Arrays\Bases\Households", "FieldPrefix", "SEG")
                .Set(geocoding + @"\LayersFromBase\Households\Arrays\GeographyLevels\Tracts", "@Order", "1")
                .Set(geocoding + @"\Arrays\GeoLayersSettings\Tracts", "LayerName", "Tracts").Set(idField, "IdFieldName", "ID")
                .Set(idField, "IdFieldLength", "0").Set(idField, "NonZeroDigitsOffset", "0").Set(idField, "NonZeroDigitsLength", "0");
            // Registers clusters 1 to 4 in order.
            foreach (var code in new[] { "1", "2", "3", "4" })
                scope.Set(task + @"\Arrays\Clusters\" + code, "@Order", code);
            // Each caller setting goes below SegLocatorSettings; an empty key puts the value on
            // that key itself.
            foreach (var (key, name, value) in locatorSettings)
                scope.Set(geocoding + @"\SegLocatorSettings" + key, name, value);
            try
            {
                // (the registry keeps key names in lower case: the base's name is "households")
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateSegProfileByTableGeocoding");
                var errors = TestData.Errors(TestData.Execute(tool, TestData.Values(tool, d.PathOf("addresses.csv"), "Address Address", "households", d.PathOf("P"), "SPEND", "#", "false")));
                // Counts are read only when the run reported no errors; otherwise the second item
                // is null.
                return (errors, errors != "" ? null : Clusters(d.PathOf("P")).Select(x => x.Count).ToArray());
            }
            finally
            {
                // The scope is disposed first, then the whole SEGLOC tree is removed so no key of
                // that data set remains for later tests. Passing false keeps a missing tree from
                // throwing.
                scope.Dispose();
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(BARegistryUtilities.ProductKey + @"\Datasets\SEGLOC", false);
            }
        }

        [Fact]
        public void ProfileByGeocodingWithACompositeLocatorLeavesOutAnAddressOfNoSubLocator()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // A composite locator whose sub-locator name comes from LOC. Only streets has
                // settings, so the third address, found by places, has no sub-locator and is left
                // out: counts 1, 1, 0, 0.
                var (errors, counts) = ProfileByGeocodingWith(d, ("", "IsCompositeLocator", "true"), ("", "LocNameFldName", "LOC"),
                    (@"\SubLocators\streets", "UseSpecificLayer", "Tracts"), (@"\SubLocators\streets", "IdFldName", "TRACT"));
                Assert.Equal("", errors);
                Assert.Equal(new long[] { 1, 1, 0, 0 }, counts);
            }
        }

        [Fact]
        public void ProfileByGeocodingWithALocatorOfNoSpecificLayerFindsTheUnitInTheLevels()
        {
            using (var d = new TestData())
            using (Setup(d))
            {
                // Not composite: TRACT is the ID field and the unit is found among the levels, so
                // all three addresses count.
                var (errors, counts) = ProfileByGeocodingWith(d, ("", "IdFldName", "TRACT"));
                Assert.Equal("", errors);
                Assert.Equal(new long[] { 1, 1, 1, 0 }, counts);
            }
        }
    }
}
