/*
 * Runs the trade-area and geography-level tools on a small scratch data set and checks the
 * shapefiles and messages they produce. Each test opens a TestData scratch folder and the
 * RegistryScope that DataSet returns. That scope makes the folder's demography directory the
 * default data set, and both are disposed when the using blocks end. Tools come from
 * FunctionFactoryClass.Instance by name, take positional values through TestData.Values and run
 * through TestData.Execute. The tests then read the outputs with TestData.Features and
 * TestData.Value. Several tests add their own levels or tables to the same folder after DataSet
 * has run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using dalraRa.FunctionFactory;
using dalraRa.GpFunctions;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>Trade areas made of standard geography units (picked by ID from a table), and the units of a level in an extent.</summary>
    public class GeographyLevelsTests
    {
        /// <summary>A data folder with one level, "Zips": three squares of 0.1 degrees in a row (Z1 A, Z2 B, Z3 C).</summary>
        private static RegistryScope DataSet(TestData data)
        {
            // The level and the variables list go in the folder that the returned scope registers
            // as the data set's first demography directory.
            var dir = data.PathOf("demog");
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, "variables.csv"), new[] { "NAME,ALIAS,TYPE", "TOTPOP,Total Population,SUM" });
            // Opening the folder as a shapefile workspace writes the level as Zips.shp, the path
            // the tests pass to the tools.
            var ws = (IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(dir, 0);
            IFieldsEdit fields = new FieldsClass();
            // The shape field holds polygons in WGS 1984, the same spatial reference the test
            // polygons are built in.
            fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPolygon, SpatialReference = TestData.SR(4326) } });
            fields.AddField(new FieldClass { Name = "ID", Type = esriFieldType.esriFieldTypeString, Length = 10 });
            fields.AddField(new FieldClass { Name = "NAME", Type = esriFieldType.esriFieldTypeString, Length = 10 });
            fields.AddField(new FieldClass { Name = "TOTPOP", Type = esriFieldType.esriFieldTypeDouble });
            var zips = ws.CreateFeatureClass("Zips", fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            for (int i = 0; i < 3; i++)
            {
                // Worked: i = 0 gives x = -118.3, a square from -118.3 to -118.2 with ID Z1, NAME
                // A and TOTPOP 1000; i = 2 gives Z3, C and 3000, spanning -118.1 to -118.0.
                // Neighbouring squares share an edge.
                double x = -118.3 + 0.1 * i;
                TestData.Add(zips, TestData.Polygon(TestData.SR(4326), x, 34.0, x, 34.1, x + 0.1, 34.1, x + 0.1, 34.0), "Z" + (i + 1), "ABC".Substring(i, 1), 1000.0 * (i + 1));
            }
            // Saved before any tool reads the level.
            DataStore.SaveAll();
            // Sales per store and unit: S1 covers Z1 and Z2, and S2 covers Z2 and Z3. S2 names Z3
            // twice (40 and 5), which the first-feature and summing tests rely on.
            File.WriteAllLines(data.PathOf("units.csv"), new[] { "STORE,UNIT,SALES", "S1,Z1,10", "S1,Z2,20", "S2,Z2,30", "S2,Z3,40", "S2,Z3,5" });
            // GEOTEST becomes the default data set, with the folder above as its first demography
            // directory; the caller disposes the scope together with the TestData.
            return new RegistryScope().Set("Properties", "Default Dataset ID", "GEOTEST").Set(@"Datasets\GEOTEST", "DemographyDataDir1", dir);
        }

        [Fact]
        public void CreateTAFromGeographyLevelsMakesAnAreaOfEachUnitOfEachStore()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateTAFromGeographyLevels");
                // Parameters in order: the level, its ID field, the units table, its unit field,
                // how repeated rows are treated, the output, a flag, the store ID field, and
                // whether to dissolve each store's units.
                var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("demog/Zips.shp"), "ID", data.PathOf("units.csv"), "UNIT",
                    "USE_FIRST_FEATURE", data.PathOf("TA.shp"), "true", "STORE", "false"));
                Assert.Equal("", TestData.Errors(messages));
                // Each area is reduced to store, unit, name and sales, then sorted, so the check
                // does not depend on the order of the output features.
                var areas = TestData.Features(data.PathOf("TA.shp"))
                    .Select(f => TestData.Value(f, "STORE") + " " + TestData.Value(f, "UNIT") + " " + TestData.Value(f, "NAMES") + " " + TestData.Value(f, "SALES"))
                    .OrderBy(s => s).ToArray();
                // Z3 of S2 stands twice in the table: its first row is taken.
                Assert.Equal(new[] { "S1 Z1 A 10", "S1 Z2 B 20", "S2 Z2 B 30", "S2 Z3 C 40" }, areas);
            }
        }

        [Fact]
        public void DissolvedUnitsMakeOneAreaAStoreWithTheSummedValues()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateTAFromGeographyLevels");
                // SUMMARIZE_FIELDS with the last flag true merges each store's units into one
                // feature and adds up its rows, the repeated Z3 row included: S1 is 10 + 20 = 30
                // and S2 is 30 + 40 + 5 = 75.
                var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("demog/Zips.shp"), "ID", data.PathOf("units.csv"), "UNIT",
                    "SUMMARIZE_FIELDS", data.PathOf("TAD.shp"), "true", "STORE", "true"));
                Assert.Equal("", TestData.Errors(messages));
                // Sorted by store, so index 0 is S1, whose shape is Z1 and Z2 together.
                var areas = TestData.Features(data.PathOf("TAD.shp")).OrderBy(f => (string)TestData.Value(f, "STORE")).ToList();
                Assert.Equal(new object[] { "S1", "S2" }, areas.Select(f => TestData.Value(f, "STORE")));
                Assert.Equal(new[] { 30.0, 75.0 }, areas.Select(f => Convert.ToDouble(TestData.Value(f, "SALES"))));
                // two units of 0.1 x 0.1 degrees each: one area of twice a unit's size
                var unit = TestData.Area(TestData.Polygon(TestData.SR(4326), -118.3, 34.0, -118.3, 34.1, -118.2, 34.1, -118.2, 34.0));
                // The allowed difference is 1% of the expected area.
                Assert.Equal(2 * unit, TestData.Area(areas[0].Shape), 2 * unit * 0.01);
            }
        }

        [Fact]
        public void DissolvedNumericUnitIDsKeepTheFirstUnit()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                // A level whose IDs are digits held in a text field, kept outside the data set's
                // folder.
                var level = data.CreateFeatureClass("Nums", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("ID", esriFieldType.esriFieldTypeString));
                TestData.Add(level, TestData.Polygon(TestData.SR(4326), -118.3, 34.0, -118.3, 34.1, -118.2, 34.1, -118.2, 34.0), "101");
                TestData.Add(level, TestData.Polygon(TestData.SR(4326), -118.2, 34.0, -118.2, 34.1, -118.1, 34.1, -118.1, 34.0), "103");
                DataStore.SaveAll();
                File.WriteAllLines(data.PathOf("nums.csv"), new[] { "STORE,UNIT,SALES", "S1,101,10", "S1,103,20" });
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateTAFromGeographyLevels");
                var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("Nums.shp"), "ID", data.PathOf("nums.csv"), "UNIT",
                    "SUMMARIZE_FIELDS", data.PathOf("NTA.shp"), "true", "STORE", "true"));
                Assert.Equal("", TestData.Errors(messages));
                var area = TestData.Features(data.PathOf("NTA.shp")).Single();
                // The dissolved area keeps 101, the first of its unit IDs, in UNIT, and sales of
                // 10 + 20 = 30. Both values are converted to numbers, so a text or a numeric field
                // passes.
                Assert.Equal(new[] { 101.0, 30.0 }, new[] { "UNIT", "SALES" }.Select(n => Convert.ToDouble(TestData.Value(area, n))));
            }
        }

        [Fact]
        public void AnEmptyUnitsTableOrLevelStopsTheRunWithTheToolsError()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                // A units table with a header and no rows.
                File.WriteAllLines(data.PathOf("none.csv"), new[] { "STORE,UNIT,SALES" });
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateTAFromGeographyLevels");
                var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("demog/Zips.shp"), "ID", data.PathOf("none.csv"), "UNIT",
                    "USE_FIRST_FEATURE", data.PathOf("E1.shp"), "true", "STORE", "false"));
                // The run fails with the tool's error and writes no output.
                Assert.Contains("80127", TestData.Errors(messages));
                Assert.False(File.Exists(data.PathOf("E1.shp")));

                // Second case: a level with no features, run against the full units table, which
                // must fail with a different error code.
                var empty = data.CreateFeatureClass("Empty", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("ID", esriFieldType.esriFieldTypeString));
                DataStore.SaveAll();
                tool = FunctionFactoryClass.Instance.GetFunction("CreateTAFromGeographyLevels");
                messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("Empty.shp"), "ID", data.PathOf("units.csv"), "UNIT",
                    "USE_FIRST_FEATURE", data.PathOf("E2.shp"), "true", "STORE", "false"));
                Assert.Contains("80126", TestData.Errors(messages));
            }
        }

        [Fact]
        public void OnlineStandardGeographyLevelsGiveTheServicesUnitsAndRefuseAnUnknownLevel()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                // The online variant takes a level name where the other tool takes a level path
                // and ID field; the remaining values follow in the same order.
                var tool = FunctionFactoryClass.Instance.GetFunction("GPCreateTAFromOnlineStandardGeographyLevels");
                var messages = TestData.Execute(tool, TestData.Values(tool, "Zips", data.PathOf("units.csv"), "UNIT", "USE_FIRST_FEATURE",
                    data.PathOf("OTA.shp"), "true", "STORE", "false"));
                Assert.Equal("", TestData.Errors(messages));
                // Sorted by store and unit (S1 Z1, S1 Z2, S2 Z2, S2 Z3), so the names read A, B,
                // B, C and areas[3] is S2's Z3.
                var areas = TestData.Features(data.PathOf("OTA.shp")).OrderBy(f => TestData.Value(f, "STORE") + " " + TestData.Value(f, "UNIT")).ToList();
                Assert.Equal(new object[] { "A", "B", "B", "C" }, areas.Select(f => TestData.Value(f, "NAMES")));
                // the unit's shape as the service hands it (WGS 1984 rings): Z3 runs from -118.1 to -118.0
                var env = areas[3].Shape.Envelope;
                Assert.Equal(-118.1, env.XMin, 6);
                Assert.Equal(-118.0, env.XMax, 6);

                // without a store ID field each unit is one area, of the first row naming it
                tool = FunctionFactoryClass.Instance.GetFunction("GPCreateTAFromOnlineStandardGeographyLevels");
                // "#" leaves the store ID field empty. Traced: Z1 first appears in an S1 row, Z2
                // in the S1 row with 20, and Z3 in the S2 row with 40, so three areas come out.
                messages = TestData.Execute(tool, TestData.Values(tool, "Zips", data.PathOf("units.csv"), "UNIT", "USE_FIRST_FEATURE", data.PathOf("OTA1.shp"), "true", "#", "false"));
                Assert.Equal("", TestData.Errors(messages));
                Assert.Equal(new[] { "S1 Z1", "S1 Z2", "S2 Z3" }, TestData.Features(data.PathOf("OTA1.shp")).Select(f => TestData.Value(f, "STORE") + " " + TestData.Value(f, "UNIT")).OrderBy(x => x));

                tool = FunctionFactoryClass.Instance.GetFunction("GPCreateTAFromOnlineStandardGeographyLevels");
                // the host validates first: the levels of the service become the parameter's domain
                var parameters = TestData.Values(tool, "Tracts", data.PathOf("units.csv"), "UNIT", "USE_FIRST_FEATURE", data.PathOf("OTA2.shp"), "true", "STORE", "false");
                tool.Validate(parameters, false, new ESRI.ArcGIS.Geoprocessing.GPEnvironmentManagerClass());
                messages = TestData.Execute(tool, parameters);
                // Tracts is not among the service's levels, so the run stops with the domain error
                // and writes nothing.
                Assert.Contains("not a member of Zips", TestData.Errors(messages));
                Assert.False(File.Exists(data.PathOf("OTA2.shp")));
            }
        }

        [Fact]
        public void GeographyLevelsByExtentWritesTheUnitsMeetingTheExtentWithTheirValues()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                // The extent runs from -118.25 to -118.15 and from 34.02 to 34.08. It overlaps Z1
                // (-118.3 to -118.2) and Z2 (-118.2 to -118.1) but stops short of Z3, which starts
                // at -118.1.
                var extent = data.CreateFeatureClass("Extent", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("NAME", esriFieldType.esriFieldTypeString));
                TestData.Add(extent, TestData.Polygon(TestData.SR(4326), -118.25, 34.02, -118.25, 34.08, -118.15, 34.08, -118.15, 34.02), "x");
                DataStore.SaveAll();
                var tool = FunctionFactoryClass.Instance.GetFunction("GeographyLevelsByExtent");
                // Parameters: the level name, the variable to report, the output, three values
                // left empty with "#", and the extent layer.
                var messages = TestData.Execute(tool, TestData.Values(tool, "Zips", "TOTPOP", data.PathOf("GL.shp"), "#", "#", "#", data.PathOf("Extent.shp")));
                Assert.Equal("", TestData.Errors(messages));
                // Each written unit carries its ID, its NAME and its TOTPOP value from the level.
                var units = TestData.Features(data.PathOf("GL.shp")).Select(f => TestData.Value(f, "ID") + " " + TestData.Value(f, "NAME") + " " + Convert.ToDouble(TestData.Value(f, "TOTPOP"))).OrderBy(s => s);
                Assert.Equal(new[] { "Z1 A 1000", "Z2 B 2000" }, units);
            }
        }

        [Fact]
        public void GpHostRefusesAVariableTheToolDoesNotOffer()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                var error = new StringWriter();
                // Console.Error is swapped for a StringWriter to capture the host's message, and
                // restored in the finally block so that later output in the same process reaches
                // the real error stream.
                var oldError = Console.Error;
                Console.SetError(error);
                int exit;
                // The host gets the tool name, the level, a variable the tool does not offer, and
                // the output, and must answer with exit code 1.
                try { exit = GpHost.Program.Main(new[] { "GeographyLevelsByExtent", "Zips", "POPX", data.PathOf("GL.shp") }); }
                finally { Console.SetError(oldError); }
                Assert.Equal(1, exit);
                // The message names the refused parameter and field.
                Assert.Contains("ERROR SelectedSummarizations: Field POPX", error.ToString());
                // the factory keeps the tool, and with it the variables given last: give it one it offers
                var tool = FunctionFactoryClass.Instance.GetFunction("GeographyLevelsByExtent");
                ((ESRI.ArcGIS.Geoprocessing.IGPFunction2)tool).UpdateParameters(TestData.Values(tool, "Zips", "TOTPOP"), null);
            }
        }

        [Fact]
        public void SummedDuplicatesLeaveOutAnEmptyValue()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                // Three rows for S1 Z1: 10, an empty value and 5. The sum is 15, so the empty cell
                // adds nothing and does not fail the run.
                File.WriteAllLines(data.PathOf("gaps.csv"), new[] { "STORE,UNIT,SALES", "S1,Z1,10", "S1,Z1,", "S1,Z1,5" });
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateTAFromGeographyLevels");
                // Dissolve is off, yet with SUMMARIZE_FIELDS the repeated rows still collapse into
                // a single area.
                var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("demog/Zips.shp"), "ID", data.PathOf("gaps.csv"), "UNIT",
                    "SUMMARIZE_FIELDS", data.PathOf("GTA.shp"), "true", "STORE", "false"));
                Assert.Equal("", TestData.Errors(messages));
                Assert.Equal(15.0, Convert.ToDouble(TestData.Value(TestData.Features(data.PathOf("GTA.shp")).Single(), "SALES")));
            }
        }

        [Fact]
        public void AUnitIDWithAnApostropheMakesItsArea()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                var level = data.CreateFeatureClass("Quoted", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("ID", esriFieldType.esriFieldTypeString), ("NAME", esriFieldType.esriFieldTypeString));
                // The ID contains a single quote; the tool must still find the unit and write the
                // ID unchanged.
                TestData.Add(level, TestData.Polygon(TestData.SR(4326), -118.3, 34.0, -118.3, 34.1, -118.2, 34.1, -118.2, 34.0), "O'Hare", "Airport");
                DataStore.SaveAll();
                File.WriteAllLines(data.PathOf("quoted.csv"), new[] { "STORE,UNIT,SALES", "S1,O'Hare,10" });
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateTAFromGeographyLevels");
                var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("Quoted.shp"), "ID", data.PathOf("quoted.csv"), "UNIT",
                    "USE_FIRST_FEATURE", data.PathOf("QTA.shp"), "true", "STORE", "false"));
                Assert.Equal("", TestData.Errors(messages));
                Assert.Equal("O'Hare", TestData.Value(TestData.Features(data.PathOf("QTA.shp")).Single(), "UNIT"));
            }
        }

        [Fact]
        public void EachAreaOfALevelWithADataOIDListKeepsItsUnitsInTheMetadata()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                // The same three squares as the Zips level, with IDs only, saved as a separate
                // shapefile.
                var level = data.CreateFeatureClass("Lvl", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("ID", esriFieldType.esriFieldTypeString));
                for (int i = 0; i < 3; i++)
                    TestData.Add(level, TestData.Polygon(TestData.SR(4326), -118.3 + 0.1 * i, 34.0, -118.3 + 0.1 * i, 34.1, -118.2 + 0.1 * i, 34.1, -118.2 + 0.1 * i, 34.0), "Z" + (i + 1));
                DataStore.SaveAll();
                // a second data folder holds the level as a layer file; the data set's standard geography lists its data OIDs
                Directory.CreateDirectory(data.PathOf("lvl"));
                // The layer file is plain key=value text naming the layer and its source
                // shapefile.
                File.WriteAllLines(data.PathOf("lvl/LVL.lyr"), new[] { "name=LVL", "source=" + data.PathOf("Lvl.shp") });
                // Registry path of the LVL level under the GEOLIST data set's standard geography
                // task.
                const string task = @"Datasets\GEOLIST\Tasks\StandardGeography\Arrays\GeographyLevelLayers\LVL";
                // The inner scope switches the default data set to GEOLIST, with demog as the
                // first folder and lvl as the second. It links LVL to its data layer and the OID
                // list, and is disposed before the outer scope.
                using (new RegistryScope().Set("Properties", "Default Dataset ID", "GEOLIST").Set(@"Datasets\GEOLIST", "DemographyDataDir1", data.PathOf("demog"))
                    .Set(@"Datasets\GEOLIST", "DemographyDataDir2", data.PathOf("lvl")).Set(task, "LevelID", "LVL")
                    .Set(task + @"\DataFeatureLayer", "LayerID", "LVL").Set(task + @"\DataFeatureLayer", "ListOfOIDs", "7-Z1,8-Z2,9-Z3"))
                {
                    var tool = FunctionFactoryClass.Instance.GetFunction("CreateTAFromGeographyLevels");
                    var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("lvl/LVL.lyr"), "ID", data.PathOf("units.csv"), "UNIT",
                        "USE_FIRST_FEATURE", data.PathOf("LTA.shp"), "true", "STORE", "false"));
                    Assert.Equal("", TestData.Errors(messages));
                    // The builder is a private field of the tool, read by reflection to reach the
                    // metadata it collected during the run.
                    var builder = (CreateTAFromGeographyLevelsBuilder)tool.GetType().GetField("builder", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tool);
                    // each of the four areas keeps the list's units
                    Assert.Equal(4, TestData.Features(data.PathOf("LTA.shp")).Count());
                    // Distinct first items of the pairs are counted, so repeated pairs for one
                    // area do not raise the number.
                    Assert.Equal(4, builder.StdGeoLevelsMetadata.Pairs.Select(p => p.Item1).Distinct().Count());
                }
            }
        }
    }
}
