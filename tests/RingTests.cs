/*
 * Checks the ring trade area tools on test data and compares areas in square meters. Stores builds
 * three stores, and Demographics builds a grid of tracts of equal population and registers it as
 * the default data set. Run maps the values, which are written in the order each tool adds its
 * parameters, through s_order into the tool's own order, filling missing ones with "#". Of picks
 * one output feature by store and ring, and Near allows a relative tolerance. RegistryScope, at
 * the end, records each setting's previous value and puts them all back in reverse order on
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Microsoft.Win32;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The ring trade area tools on small stores, customers and demographic data made for each test.</summary>
    public class RingTests
    {
        /// <summary>
        /// Meters in one statute mile, used to turn mile radii into areas in square meters.
        /// </summary>
        private const double Mile = 1609.344;

        /// <summary>Stores S1, S2 (about 5 km apart) and S3 (far away) with a radius and a threshold field.</summary>
        private static IFeatureClass Stores(TestData data)
        {
            // S1 and S2 lie 0.05 degree of longitude and 0.02 of latitude apart, so their rings of
            // a few kilometers overlap, while S3 lies far from both.
            var fc = data.CreateFeatureClass("Stores", esriGeometryType.esriGeometryPoint, TestData.SR(4326),
                ("STORE_ID", esriFieldType.esriFieldTypeString), ("NAME", esriFieldType.esriFieldTypeString),
                ("RADIUS", esriFieldType.esriFieldTypeDouble), ("THRESH", esriFieldType.esriFieldTypeDouble));
            // Values follow the field order: ID, name, RADIUS and THRESH.
            TestData.Add(fc, TestData.Point(-118.25, 34.05), "S1", "Downtown", 2.0, 4000.0);
            TestData.Add(fc, TestData.Point(-118.20, 34.07), "S2", "East", 1.0, 9000.0);
            TestData.Add(fc, TestData.Point(-117.60, 34.40), "S3", "Far", 3.0, 1000.0);
            return fc;
        }

        /// <summary>The demographic data: 0.02 degree squares each holding TOTPOP 1000, and the data set naming its folder.</summary>
        private static RegistryScope Demographics(TestData data)
        {
            var dir = data.PathOf("demog");
            Directory.CreateDirectory(dir);
            // Opens the demog folder as a shapefile workspace, so the tracts become a shapefile
            // there.
            var ws = (IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(dir, 0);
            IFieldsEdit fields = new FieldsClass();
            fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPolygon, SpatialReference = TestData.SR(4326) } });
            fields.AddField(new FieldClass { Name = "TOTPOP", Type = esriFieldType.esriFieldTypeDouble });
            fields.AddField(new FieldClass { Name = "MEDINC", Type = esriFieldType.esriFieldTypeDouble });
            // No class or extension IDs are given, and the features are simple.
            var tracts = ws.CreateFeatureClass("Tracts", fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            // 25 columns by 20 rows of 0.02-degree squares, covering longitude -118.50 to -118.00
            // and latitude 33.85 to 34.25. S1 and S2 lie inside that cover, and S3 lies outside
            // it.
            for (int i = 0; i < 25; i++)
                for (int j = 0; j < 20; j++)
                {
                    double x = -118.50 + 0.02 * i, y = 33.85 + 0.02 * j;
                    // MEDINC rises by 1000 per column, so column i holds 40000 + 1000·i.
                    TestData.Add(tracts, TestData.Polygon(TestData.SR(4326), x, y, x, y + 0.02, x + 0.02, y + 0.02, x + 0.02, y, x, y), 1000.0, 40000.0 + 1000 * i);
                }
            DataStore.SaveAll();
            // TOTPOP is summed and MEDINC is averaged over the data the tools take in.
            File.WriteAllLines(Path.Combine(dir, "variables.csv"), new[] { "NAME,ALIAS,TYPE", "TOTPOP,Total Population,SUM", "MEDINC,Median Income,AVG" });
            // The caller must dispose the scope it gets back, which puts the data set settings
            // back.
            return new RegistryScope()
                .Set(@"Properties", "Default Dataset ID", "RINGTEST")
                .Set(@"Datasets\RINGTEST", "DemographyDataDir1", dir)
                .Set(@"Datasets\RINGTEST", "FusionTemplatesDir", dir);
        }

        /// <summary>Equal within the relative tolerance (half a percent unless given).</summary>
        private static void Near(double expected, double actual, double relative = 0.005)
        {
            // The range is expected ± |expected|·relative, so 100 passes between 99.5 and 100.5.
            // Abs keeps the range ordered for negative values, and an expected 0 demands exactly
            // 0.
            Assert.InRange(actual, expected - Math.Abs(expected) * relative, expected + Math.Abs(expected) * relative);
        }

        /// <summary>
        /// For each tool, the place in the values given (the order the tool adds its parameters) of each
        /// parameter in the tool's order (required parameters first).
        /// </summary>
        private static readonly Dictionary<string, int[]> s_order = new Dictionary<string, int[]>
        {
            { "StaticRings", new[] { 0, 1, 2, 5, 6, 7, 8, 9, 3, 4 } },
            { "DataDrivenRings", new[] { 0, 1, 2, 5, 6, 7, 8, 9, 3, 4, 10 } },
            { "ThresholdStaticRing", new[] { 0, 1, 2, 5, 6, 8, 9, 10, 11, 13, 3, 4, 7, 12 } },
            { "ThresholdDataDrivenRing", new[] { 0, 1, 2, 5, 6, 7, 8, 9, 3, 4 } },
            { "RemoveTAOverlap", new[] { 0, 1, 2, 5, 8, 3, 4, 6, 7 } },
            { "CustomerDerivedTA", new[] { 0, 1, 2, 3, 6, 7, 8, 9, 12, 13, 14, 15, 16, 4, 5, 10, 11 } },
            { "Grids", new[] { 0, 3, 4, 8, 9, 1, 2, 5, 6, 7 } },
            { "ThiessenPolygons", new[] { 0, 1, 2, 5, 3, 4 } },
        };

        /// <summary>
        /// Given values shorter than the map leave the trailing parameters at "#". An unknown tool
        /// name throws KeyNotFoundException.
        /// </summary>
        private static IGPMessages Run(string tool, params string[] values)
        {
            var function = FunctionFactoryClass.Instance.GetFunction(tool);
            var ordered = s_order[tool].Select(i => i < values.Length ? values[i] : "#").ToArray();
            return TestData.Execute(function, TestData.Values(function, ordered));
        }

        private static IFeature Of(List<IFeature> features, string storeID, int ring = 1)
        {
            // Ring 0 matches any ring. Single throws unless exactly one feature matches, and
            // STORE_ID must hold a string.
            return features.Single(f => (string)TestData.Value(f, "STORE_ID") == storeID && (ring == 0 || Convert.ToInt32(TestData.Value(f, "RING")) == ring));
        }

        private static double Intersection(IGeometry a, IGeometry b)
        {
            // The area of the two-dimensional overlap, which the tests expect to be under 1 square
            // meter when rings do not overlap.
            return TestData.Area(((ITopologicalOperator)a).Intersect(b, esriGeometryDimension.esriGeometry2Dimension));
        }

        [Fact]
        public void StaticRingsHaveTheRadiiOnTheGroundWithStoreAndRing()
        {
            using (var data = new TestData())
            {
                Stores(data);
                // Radii "1;3" in miles give two rings for each of the three stores. The two
                // "false" values keep full disks, not donuts, and leave overlaps in place.
                var messages = Run("StaticRings", data.PathOf("Stores.shp"), "STORE_ID", "ALL", "#", "#", "1;3", "Miles", data.PathOf("Rings.shp"), "false", "false");

                Assert.Equal("", TestData.Errors(messages));
                var rings = TestData.Features(data.PathOf("Rings.shp"));
                Assert.Equal(6, rings.Count);
                var inner = Of(rings, "S1", 1);
                Assert.Equal(1.0, Convert.ToDouble(TestData.Value(inner, "RING_DEFN")));
                Assert.Equal("S1_1", TestData.Value(inner, "AREA_ID"));
                Assert.Equal("Downtown", TestData.Value(inner, "NAME"));
                // Ring 1 of radius 1 mile should cover π·1609.344² ≈ 8.14 million square meters
                // within half a percent.
                Near(Math.PI * Mile * Mile, TestData.Area(inner.Shape));
                // Ring 2 of S3 is the whole 3-mile disk, π·9 square miles, because donuts are off.
                Near(Math.PI * 9 * Mile * Mile, TestData.Area(Of(rings, "S3", 2).Shape));
                // The output's metadata records which field holds the store ID.
                Assert.Equal("STORE_ID", new MetadataValues(DataStore.OpenPath(data.PathOf("Rings.shp"))).StoreIDField);
                // A layer file is written beside the output shapefile.
                Assert.True(File.Exists(data.PathOf("Rings.lyr")));
            }
        }

        [Fact]
        public void DonutRingsWithOverlapRemovedDoNotOverlap()
        {
            using (var data = new TestData())
            {
                Stores(data);
                // The two "true" values ask for donut rings and for removing the overlap between
                // stores.
                var messages = Run("StaticRings", data.PathOf("Stores.shp"), "STORE_ID", "ALL", "#", "#", "2;5", "Kilometers", data.PathOf("Rings.shp"), "true", "true");

                Assert.Equal("", TestData.Errors(messages));
                var rings = TestData.Features(data.PathOf("Rings.shp"));
                Assert.Equal("2 - 5 Kilometers", TestData.Value(Of(rings, "S1", 2), "AREA_DESC"));
                // S3 has no neighbor, so its ring 2 is the full donut between 2 and 5 km: π·(25e6
                // - 4e6) square meters.
                Near(Math.PI * (25e6 - 4e6), TestData.Area(Of(rings, "S3", 2).Shape));
                // S1's donut loses more than 5 percent of its π·21e6 to the nearby S2.
                Assert.True(TestData.Area(Of(rings, "S1", 2).Shape) < Math.PI * 21e6 * 0.95);
                Assert.True(Intersection(Of(rings, "S1", 2).Shape, Of(rings, "S2", 2).Shape) < 1);
            }
        }

        [Fact]
        public void StaticRingsOfOneStoreAndTheirChecks()
        {
            using (var data = new TestData())
            {
                Stores(data);
                // "SINGLE" with the ID "S2" limits the run to that one store.
                Assert.Equal("", TestData.Errors(Run("StaticRings", data.PathOf("Stores.shp"), "STORE_ID", "SINGLE", "ID", "S2", "1", "Miles", data.PathOf("One.shp"), "false", "false")));
                Assert.Equal("S2", TestData.Value(TestData.Features(data.PathOf("One.shp")).Single(), "STORE_ID"));

                // An ID that no store has is reported by name.
                Assert.Contains("S9", TestData.Errors(Run("StaticRings", data.PathOf("Stores.shp"), "STORE_ID", "SINGLE", "ID", "S9", "1", "Miles", data.PathOf("No.shp"), "false", "false")));
                // A radius of 0.001 miles must be refused with this message code.
                Assert.Contains("80267", TestData.Errors(Run("StaticRings", data.PathOf("Stores.shp"), "STORE_ID", "ALL", "#", "#", "0.001", "Miles", data.PathOf("No.shp"), "false", "false")));
                Assert.Contains("NOFIELD", TestData.Errors(Run("StaticRings", data.PathOf("Stores.shp"), "NOFIELD", "ALL", "#", "#", "1", "Miles", data.PathOf("No.shp"), "false", "false")));
                // None of the three refused runs may leave the output shapefile behind.
                Assert.False(File.Exists(data.PathOf("No.shp")));
            }
        }

        [Fact]
        public void StaticRingsWithoutAnOutputGoToTheProjectRepository()
        {
            // The project repository settings send outputs without a path to repo/P1.
            using (var data = new TestData())
            using (new RegistryScope().Set("Properties", "ServerRepository", "true").Set("Properties", "RepositoryDir", data.PathOf("repo")).Set("Properties", "ActiveProject", "P1"))
            {
                Stores(data);
                // The output "#" lets the tool name the output itself.
                Assert.Equal("", TestData.Errors(Run("StaticRings", data.PathOf("Stores.shp"), "STORE_ID", "ALL", "#", "#", "1", "Miles", "#", "false", "false")));
                Assert.Equal("", TestData.Errors(Run("StaticRings", data.PathOf("Stores.shp"), "STORE_ID", "ALL", "#", "#", "2", "Miles", "#", "false", "false")));

                // The first run writes StaticRings in the project's file geodatabase, one 1-mile
                // ring per store.
                Assert.Equal(3, TestData.Features(data.PathOf("repo/P1/P1.gdb/StaticRings")).Count);
                // The second run's output gets the suffix "_1" and does not overwrite the first.
                Assert.Equal(2.0, Convert.ToDouble(TestData.Value(TestData.Features(data.PathOf("repo/P1/P1.gdb/StaticRings_1"))[0], "RING_DEFN")));
                // The layer file goes into the project's "Trade Areas" folder, and its text names
                // the output's path.
                Assert.Contains("source=" + data.PathOf("repo/P1/P1.gdb/StaticRings_1"), File.ReadAllText(data.PathOf("repo/P1/Trade Areas/StaticRings_1.lyr")));
            }
        }

        [Fact]
        public void DataDrivenRingsTakeEachStoresRadiusFromItsField()
        {
            using (var data = new TestData())
            {
                Stores(data);
                // Each store's radius comes from RADIUS, and "2" is given after the field with
                // units in kilometers.
                var messages = Run("DataDrivenRings", data.PathOf("Stores.shp"), "STORE_ID", "ALL", "#", "#", "RADIUS", "2", "Kilometers", data.PathOf("DD.shp"), "false", "#");

                Assert.Equal("", TestData.Errors(messages));
                var rings = TestData.Features(data.PathOf("DD.shp"));
                Assert.Equal(3, rings.Count);
                // S1's RADIUS 2 gives a 1 km ring, π·1e6 square meters, and S2's 1 gives 0.5 km,
                // π·0.25e6. Each radius comes out as the field value halved.
                Near(Math.PI * 1e6, TestData.Area(Of(rings, "S1").Shape));
                Near(Math.PI * 0.25e6, TestData.Area(Of(rings, "S2").Shape));
                // S3's RADIUS 3 is recorded as 1.5.
                Assert.Equal(1.5, Convert.ToDouble(TestData.Value(Of(rings, "S3"), "RING_DEFN")));
            }
        }

        [Fact]
        public void DataDrivenRingsWithoutOverlapTakeTheExponentRootOfTheValue()
        {
            using (var data = new TestData())
            {
                Stores(data);
                // The factor here is 1, overlap removal is on and the last value, 2, is the
                // exponent.
                var messages = Run("DataDrivenRings", data.PathOf("Stores.shp"), "STORE_ID", "ALL", "#", "#", "RADIUS", "1", "Kilometers", data.PathOf("DD.shp"), "true", "2");

                Assert.Equal("", TestData.Errors(messages));
                // S3 stands alone: RADIUS 3 with exponent 2 gives a ring of sqrt(3) km.
                Near(Math.PI * 3e6, TestData.Area(Of(TestData.Features(data.PathOf("DD.shp")), "S3").Shape));
            }
        }

        [Fact]
        public void ThresholdRingsGrowUntilThePointsHoldTheThreshold()
        {
            using (var data = new TestData())
            {
                Stores(data);
                // Ten POP points of 100 each lie east of S1, one every 0.01 degree.
                var pop = data.CreateFeatureClass("Pop", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("POP", esriFieldType.esriFieldTypeInteger));
                for (int i = 1; i <= 10; i++) TestData.Add(pop, TestData.Point(-118.25 + 0.01 * i, 34.05), 100);

                // Thresholds "250;1000" give two rings, and the points layer and POP supply the
                // values.
                var messages = Run("ThresholdStaticRing", data.PathOf("Stores.shp"), "STORE_ID", "SINGLE", "ID", "S1", data.PathOf("Pop.shp"), "POP", "#", "Miles", "250;1000", data.PathOf("TR.shp"), "false", "#", "false");

                Assert.Equal("", TestData.Errors(messages));
                var rings = TestData.Features(data.PathOf("TR.shp"));
                // Step is the ground distance of 0.01 degree of longitude at S1's latitude, on a
                // sphere of radius 6378137: about 1113.2 m · cos 34.05° ≈ 922 m.
                double step = 0.01 * Math.PI / 180 * 6378137 * Math.Cos(34.05 * Math.PI / 180);
                // Reaching 250 takes three points (300), so ring 1's radius, taken back from its
                // area as √(A/π), is 3 steps.
                Near(3 * step, Math.Sqrt(TestData.Area(Of(rings, "S1", 1).Shape) / Math.PI));
                // Reaching 1000 takes all ten points, so ring 2's radius is 10 steps.
                Near(10 * step, Math.Sqrt(TestData.Area(Of(rings, "S1", 2).Shape) / Math.PI));
                Assert.Equal(1000.0, Convert.ToDouble(TestData.Value(Of(rings, "S1", 2), "RING_DEFN")));

                // A threshold of 5000 exceeds the 1000 all points hold, and the run must report
                // this message code.
                Assert.Contains("80082", TestData.Errors(Run("ThresholdStaticRing", data.PathOf("Stores.shp"), "STORE_ID", "SINGLE", "ID", "S1", data.PathOf("Pop.shp"), "POP", "#", "Miles", "5000", data.PathOf("TR2.shp"), "false", "#", "false")));
            }
        }

        [Fact]
        public void ThresholdRingsFromTheDemographicDataAndOnline()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                Stores(data);
                // The first run reads the tract shapefile directly. The second gives no layer
                // ("#") with the last value "true", which the test name calls online.
                Assert.Equal("", TestData.Errors(Run("ThresholdStaticRing", data.PathOf("Stores.shp"), "STORE_ID", "SINGLE", "ID", "S1", data.PathOf("demog/Tracts.shp"), "TOTPOP", "#", "Miles", "10000", data.PathOf("B.shp"), "false", "#", "false")));
                Assert.Equal("", TestData.Errors(Run("ThresholdStaticRing", data.PathOf("Stores.shp"), "STORE_ID", "SINGLE", "ID", "S1", "#", "TOTPOP", "#", "Miles", "10000", data.PathOf("O.shp"), "false", "#", "true")));

                // The area of one 0.02-degree square around S1's location.
                double tract = TestData.Area(TestData.Polygon(TestData.SR(4326), -118.26, 34.04, -118.26, 34.06, -118.24, 34.06, -118.24, 34.04));
                // With 1000 people in each tract, reaching 10000 takes the area of 10 tracts,
                // checked within half a percent.
                Near(10 * tract, TestData.Area(TestData.Features(data.PathOf("B.shp"))[0].Shape));
                Near(10 * tract, TestData.Area(TestData.Features(data.PathOf("O.shp"))[0].Shape));
                var warning = Run("ThresholdStaticRing", data.PathOf("Stores.shp"), "STORE_ID", "SINGLE", "ID", "S1", data.PathOf("demog/Tracts.shp"), "NOVAR", "#", "Miles", "10000", data.PathOf("N.shp"), "false", "#", "false");
                // A variable the data does not hold is reported by its name.
                Assert.Contains("NOVAR", TestData.Errors(warning));
            }
        }

        [Fact]
        public void ThresholdDataDrivenRingsTakeEachStoresThresholdFromItsField()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                Stores(data);
                // Each store's threshold comes from its THRESH field, summed from TOTPOP in the
                // tracts.
                var messages = Run("ThresholdDataDrivenRing", data.PathOf("Stores.shp"), "STORE_ID", "ALL", "#", "#", data.PathOf("demog/Tracts.shp"), "TOTPOP", "THRESH", data.PathOf("TD.shp"), "false");

                Assert.Equal("", TestData.Errors(messages));
                var rings = TestData.Features(data.PathOf("TD.shp"));
                // S2's 9000 needs 9 tracts and S1's 4000 needs 4, so with uniform density the
                // areas relate as 9 / 4.
                Near(9.0 / 4, TestData.Area(Of(rings, "S2").Shape) / TestData.Area(Of(rings, "S1").Shape));
                Assert.Equal("S1_1", TestData.Value(Of(rings, "S1"), "AREA_ID"));
                Assert.Equal(3, rings.Count);
            }
        }

        [Fact]
        public void RemoveOverlapSplitsTheOverlapByNearnessOrByWeight()
        {
            using (var data = new TestData())
            {
                Stores(data);
                // 3-mile rings of S1 and S2 overlap, since each radius is near 4.8 km and the
                // stores lie about 5 km apart.
                Assert.Equal("", TestData.Errors(Run("StaticRings", data.PathOf("Stores.shp"), "STORE_ID", "ALL", "#", "#", "3", "Miles", data.PathOf("R.shp"), "false", "false")));
                IFeatureClass ta = DataStore.OpenPath(data.PathOf("R.shp"));
                var cursor = ta.Update(null, false);
                // The RADIUS field of each ring becomes a weight: 9 for S1 and 1 for every other
                // store.
                for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature()) { f.set_Value(f.Fields.FindField("RADIUS"), (string)TestData.Value(f, "STORE_ID") == "S1" ? 9.0 : 1.0); cursor.UpdateFeature(f); }

                // The first run splits the overlap with Thiessen polygons around ring centroids.
                // The second uses the store layer and a grid weighted by RADIUS.
                Assert.Equal("", TestData.Errors(Run("RemoveTAOverlap", data.PathOf("R.shp"), "STORE_ID", "USE_CENTROID", "#", "#", "THIESSEN_POLYGONS", "#", "#", data.PathOf("T.shp"))));
                Assert.Equal("", TestData.Errors(Run("RemoveTAOverlap", data.PathOf("R.shp"), "STORE_ID", "USE_STORE_LAYER", data.PathOf("Stores.shp"), "STORE_ID", "GRID", "USE_WEIGHT_FIELD", "RADIUS", data.PathOf("G.shp"))));

                var full = TestData.Area(Of(TestData.Features(data.PathOf("R.shp")), "S1").Shape);
                var thiessen = TestData.Features(data.PathOf("T.shp"));
                var grid = TestData.Features(data.PathOf("G.shp"));
                // Lost is the part of the overlap S1 gives up to the Thiessen split. S2, with the
                // same radius, must give up the same amount.
                double lost = full - TestData.Area(Of(thiessen, "S1").Shape);
                Near(lost, full - TestData.Area(Of(thiessen, "S2").Shape));
                Assert.True(Intersection(Of(thiessen, "S1").Shape, Of(thiessen, "S2").Shape) < 1);
                // S3 overlaps no ring and keeps its full area.
                Near(full, TestData.Area(Of(thiessen, "S3").Shape));
                // Weighted 9 to 1, S1 keeps more than the full area less lost/2. Since lost is
                // half the overlap, S1 keeps over three quarters of it.
                Assert.True(TestData.Area(Of(grid, "S1").Shape) > TestData.Area(Of(thiessen, "S1").Shape) + lost / 2);
                // The description still gives the ring's original range.
                Assert.Equal("0 - 3 Miles", TestData.Value(Of(grid, "S2"), "AREA_DESC"));
            }
        }

        [Fact]
        public void CustomerDerivedAreasHoldTheShareOfNearestCustomers()
        {
            using (var data = new TestData())
            {
                Stores(data);
                var customers = data.CreateFeatureClass("Customers", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("STORE_ID", esriFieldType.esriFieldTypeString), ("SPEND", esriFieldType.esriFieldTypeDouble));
                // Sixteen S1 customers at 0.01 to 0.04 degree in the four directions. Only the
                // outermost four spend 100, and the rest spend 1.
                foreach (var d in new[] { 0.01, 0.02, 0.03, 0.04 })
                    foreach (var (dx, dy) in new[] { (1, 0), (0, 1), (-1, 0), (0, -1) })
                        TestData.Add(customers, TestData.Point(-118.25 + d * dx, 34.05 + d * dy), "S1", d == 0.04 ? 100.0 : 1.0);
                // This customer lies 0.75 degree west of S1, beyond the 20-mile cutoff, so the
                // areas reach only the 0.04 points.
                TestData.Add(customers, TestData.Point(-119.00, 34.05), "S1", 1.0);
                string[] args = { "SIMPLE", data.PathOf("Stores.shp"), "STORE_ID", "ALL", "#", "#", data.PathOf("Customers.shp"), "STORE_ID", "false", "true", "20", "Miles", "<none>", "50;100", data.PathOf("C.shp"), "false", "false" };

                Assert.Equal("", TestData.Errors(Run("CustomerDerivedTA", args)));
                // The same run repeated with SPEND as the weight, one 50 percent area and another
                // output.
                args[12] = "SPEND"; args[13] = "50"; args[14] = data.PathOf("W.shp");
                Assert.Equal("", TestData.Errors(Run("CustomerDerivedTA", args)));

                var areas = TestData.Features(data.PathOf("C.shp"));
                Assert.Equal(2, areas.Count);
                // The diamond through the four 0.04-degree customers, which the 100 percent area
                // must cover.
                double diamond = TestData.Area(TestData.Polygon(TestData.SR(4326), -118.29, 34.05, -118.25, 34.09, -118.21, 34.05, -118.25, 34.01));
                Near(diamond, TestData.Area(Of(areas, "S1", 2).Shape));
                // Half of the 16 customers are the 8 at 0.01 and 0.02 degree, whose diamond has
                // half the width and so a quarter of the area.
                Near(diamond / 4, TestData.Area(Of(areas, "S1", 1).Shape));
                Near(0.75 * diamond, TestData.Area(TestData.Features(data.PathOf("W.shp"))[0].Shape));

                var others = data.CreateFeatureClass("Others", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("STORE_ID", esriFieldType.esriFieldTypeString));
                // A layer whose only customer belongs to a store ID that none of the stores has.
                TestData.Add(others, TestData.Point(-118.25, 34.06), "ZZ");
                args[6] = data.PathOf("Others.shp"); args[12] = "<none>"; args[14] = data.PathOf("X.shp");
                // The run must report this message code.
                Assert.Contains("80315", TestData.Errors(Run("CustomerDerivedTA", args)));
            }
        }

        [Fact]
        public void GridCellsOfTheSizeWithTheSummariesOfTheDataInThem()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                Stores(data);
                // The extent is "xmin ymin xmax ymax": 0.08 by 0.04 degree, cut into 0.02-degree
                // cells, gives 4 × 2 = 8 cells. The cells summarize TOTPOP and MEDINC from the
                // tracts.
                var messages = Run("Grids", "#", "#", "-118.30 34.00 -118.22 34.04", "0.02", "DecimalDegrees", data.PathOf("demog/Tracts.shp"), "TOTPOP", "TOTPOP;MEDINC", data.PathOf("Grid.shp"), "false");
                Assert.Equal("", TestData.Errors(messages));
                // A second grid in 2-kilometer cells, with "#" in place of the data layer.
                Assert.Equal("", TestData.Errors(Run("Grids", "#", "#", "-118.30 34.00 -118.22 34.04", "2", "Kilometers", "#", "TOTPOP", "TOTPOP", data.PathOf("Km.shp"), "false")));

                var cells = TestData.Features(data.PathOf("Grid.shp"));
                Assert.Equal(8, cells.Count);
                // B2 lies between longitude -118.28 and -118.26.
                var b2 = cells.Single(c => (string)TestData.Value(c, "A_AREA_ID") == "B2");
                // Every 0.02-degree square holds 1000 people, so a cell of that size sums to 1000
                // wherever it lies.
                Near(1000.0, Convert.ToDouble(TestData.Value(b2, "TOTPOP")), 1e-6);
                // 51000 is 40000 + 1000·11, the tract column that starts at -118.28, so the letter
                // B names the cell's column.
                Near(51000.0, Convert.ToDouble(TestData.Value(b2, "MEDINC")), 1e-6);
                Assert.Equal(2, Convert.ToInt32(TestData.Value(b2, "ROW_ID")));
                var km = TestData.Features(data.PathOf("Km.shp"));
                Near(4e6, TestData.Area(km[0].Shape));
                // The population scales with area: 4e6 square meters over B2's area, times 1000.
                Near(4e6 / TestData.Area(b2.Shape) * 1000, Convert.ToDouble(TestData.Value(km[0], "TOTPOP")));
                // The stores layer must be refused as data for the grid, with this message.
                Assert.Contains("not a business data layer", TestData.Errors(Run("Grids", "#", "#", "-118.30 34.00 -118.22 34.04", "2", "Kilometers", data.PathOf("Stores.shp"), "TOTPOP", "TOTPOP", data.PathOf("No.shp"), "false")));
            }
        }

        [Fact]
        public void ThiessenPolygonsSplitTheExtentByNearestStore()
        {
            using (var data = new TestData())
            {
                Stores(data);
                // The last value is the output, and "ALL" takes every store.
                var messages = Run("ThiessenPolygons", data.PathOf("Stores.shp"), "STORE_ID", "ALL", "#", "#", data.PathOf("Th.shp"));

                Assert.Equal("", TestData.Errors(messages));
                var polygons = TestData.Features(data.PathOf("Th.shp"));
                Assert.Equal(3, polygons.Count);
                var stores = TestData.Features(data.PathOf("Stores.shp"));
                foreach (var s in stores)
                    Assert.True(((IProximityOperator)Of(polygons, (string)TestData.Value(s, "STORE_ID"), 0).Shape).ReturnDistance(s.Shape) < 1e-6);
                var extent = GeomUtilities.BuildPolygon(((IGeoDataset)DataStore.OpenPath(data.PathOf("Stores.shp"))).Extent);
                // The polygons together fill the rectangle of the stores layer's extent.
                Near(TestData.Area(extent), polygons.Sum(p => TestData.Area(p.Shape)));
                // The description carries the store's name, "Far" for S3.
                Assert.Contains("Far", (string)TestData.Value(Of(polygons, "S3", 0), "AREA_DESC"));
            }
        }

        [Fact]
        public void StaticRingsRefuseAStoreLayerOfPolygons()
        {
            using (var data = new TestData())
            {
                var fc = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("STORE_ID", esriFieldType.esriFieldTypeString));
                // The polygon has only three corners, and the first is not repeated at the end.
                TestData.Add(fc, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 1, 1), "A");
                Assert.Contains("polygon", TestData.Errors(Run("StaticRings", data.PathOf("Areas.shp"), "STORE_ID", "ALL", "#", "#", "1", "Miles", data.PathOf("R.shp"), "false", "false")));
            }
        }
    }

    /// <summary>Product settings set for a test and put back as they were afterwards.</summary>
    internal sealed class RegistryScope : IDisposable
    {
        /// <summary>
        /// One entry for each Set call: the full key path, the value name and the value it held
        /// before, or null when it had none.
        /// </summary>
        private readonly List<(string, string, object)> m_old = new List<(string, string, object)>();

        /// <summary>
        /// Opens or creates the subkey under the product key in the current user's hive. It records
        /// the old value before writing, then returns this so calls can be chained.
        /// </summary>
        public RegistryScope Set(string key, string name, string value)
        {
            var path = BARegistryUtilities.ProductKey + "\\" + key;
            using (var k = Registry.CurrentUser.CreateSubKey(path))
            {
                m_old.Add((path, name, k.GetValue(name)));
                k.SetValue(name, value);
            }
            return this;
        }

        /// <summary>
        /// Entries are restored in reverse order, so a name set twice ends with the value it had
        /// before the first Set. Names that had no value are deleted, and a name already missing is
        /// no error.
        /// </summary>
        public void Dispose()
        {
            foreach (var (path, name, value) in Enumerable.Reverse(m_old))
                using (var k = Registry.CurrentUser.CreateSubKey(path))
                {
                    if (value == null) k.DeleteValue(name, false);
                    else k.SetValue(name, value);
                }
        }
    }
}
