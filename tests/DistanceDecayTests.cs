/*
 * Checks the distance decay tools on one store at the origin, with five customers spread along the
 * equator and one population tract. Data writes the store, customer and tract layers, a variables
 * list and a street network file with a speed of 60. It returns the registry scope that points the
 * dataset at them, and each test disposes that scope in its using block. Run executes a tool from
 * positional values, and Rows reads the report's trade table keyed by area ID. The ring tests and
 * the drive-time test expect the same counts and shares, because the drive distances are chosen to
 * split the customers in the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>
    /// Distance decay around one store on the equator: five of its customers, three within 1 mile
    /// (SPEND 10 each), one between 1 and 2 miles (20) and one farther (50); one tract of TOTPOP 10000
    /// around them, the base of the penetration.
    /// </summary>
    public class DistanceDecayTests
    {
        private static RegistryScope Data(TestData data)
        {
            var stores = data.CreateFeatureClass("Stores", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("STORE_ID", esriFieldType.esriFieldTypeString));
            TestData.Add(stores, TestData.Point(0, 0), "S1");
            var customers = data.CreateFeatureClass("Customers", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("STORE_ID", esriFieldType.esriFieldTypeString), ("SPEND", esriFieldType.esriFieldTypeDouble));
            // At the equator 0.01 degree of longitude is about 1113 m, so the customers lie about
            // 556, 556, 1113, 2226 and 5566 m from the store; a mile is 1609.344 m.
            foreach (var (x, spend) in new[] { (0.005, 10.0), (-0.005, 10.0), (0.01, 10.0), (0.02, 20.0), (0.05, 50.0) })
                TestData.Add(customers, TestData.Point(x, 0), "S1", spend);
            var dir = data.PathOf("demog");
            Directory.CreateDirectory(dir);
            // The tracts are created directly in a shapefile workspace in the demography folder,
            // with a double TOTPOP field and one square tract spanning 0.1 degree each way.
            var ws = (IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(dir, 0);
            IFieldsEdit fields = new FieldsClass();
            fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPolygon, SpatialReference = TestData.SR(4326) } });
            fields.AddField(new FieldClass { Name = "TOTPOP", Type = esriFieldType.esriFieldTypeDouble });
            var tracts = ws.CreateFeatureClass("Tracts", fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            TestData.Add(tracts, TestData.Polygon(TestData.SR(4326), -0.1, -0.1, -0.1, 0.1, 0.1, 0.1, 0.1, -0.1, -0.1, -0.1), 10000.0);
            // SaveAll is called once all features are added, before any tool reads them.
            DataStore.SaveAll();
            File.WriteAllLines(Path.Combine(dir, "variables.csv"), new[] { "NAME,ALIAS,TYPE", "TOTPOP,Total Population,SUM" });
            // The network file lists its cost attributes and a speed of 60, which the drive-time
            // test needs to turn minutes into distance.
            File.WriteAllLines(data.PathOf("Streets.nd"), new[] { "Minutes,Cost", "Meters,Cost", "speed=60" });
            // The scope is returned undisposed, so the dataset settings last for the caller's
            // using block; the error test chains one more Set on it.
            return new RegistryScope().Set("Properties", "Default Dataset ID", "DECAYTEST").Set(@"Datasets\DECAYTEST", "DemographyDataDir1", dir)
                .Set(@"Datasets\DECAYTEST", "StreetsNetwork", data.PathOf("Streets.nd"));
        }

        private static IGPMessages Run(string tool, params string[] values)
        {
            var function = FunctionFactoryClass.Instance.GetFunction(tool);
            return TestData.Execute(function, TestData.Values(function, values));
        }

        /// <summary>The rows of a dBASE table by AREA_ID: customers, their share and the penetration.</summary>
        private static Dictionary<string, double[]> Rows(string folder, string name)
        {
            // The table is opened in a shapefile workspace on the report folder; a repeated
            // AREA_ID keeps the last row read.
            var table = ((IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0)).OpenTable(name);
            var rows = new Dictionary<string, double[]>();
            var cursor = table.Search(null, false);
            for (var row = cursor.NextRow(); row != null; row = cursor.NextRow())
                rows[Convert.ToString(row.get_Value(table.FindField("AREA_ID")))] = new[] { "BA_CUST", "BA_PCUST", "BA_MKT_P" }
                    .Select(f => Convert.ToDouble(row.get_Value(table.FindField(f)), CultureInfo.InvariantCulture)).ToArray();
            return rows;
        }

        [Fact]
        public void DistanceDecayReportGivesTheCustomersShareOfEachRing()
        {
            using (var data = new TestData())
            using (Data(data))
            {
                // The values give the store layer and ID field, all stores, simple rings of 1 and
                // 2 miles, then the customer layer and its fields, and the tract layer with
                // TOTPOP; each # leaves a value unset.
                Assert.Equal("", TestData.Errors(Run("DistanceDecayReport", data.PathOf("Stores.shp"), "STORE_ID", "ALL", "Simple Ring Areas", "1;2", "Miles", "true", "false", "false",
                    data.PathOf("Customers.shp"), "false", "Calculate using Geography Level", "Decay", data.PathOf("report"), "#", "#", "ID", "#", "STORE_ID", "SPEND", "STORE_ID", "#",
                    data.PathOf("demog/Tracts.shp"), "TOTPOP", "TXT", "true")));
                // The 0 - 1 mile ring holds the customers at 556, 556 and 1113 m, and the 1 - 2
                // mile ring holds only the one at 2226 m; the customer at 5566 m is in no ring.
                var rows = Rows(data.PathOf("report"), "trade");
                // 0 - 1 Miles: 3 of 5 customers, SPEND 30 over the ring's share of the tract's 10000 people
                Assert.Equal(new[] { 3.0, 60.0 }, rows["S1_1"].Take(2));
                // One customer out of five is 20 %.
                Assert.Equal(new[] { 1.0, 20.0 }, rows["S1_2"].Take(2));
                // This is ring 1's population if the tract's people are spread evenly. The
                // circle's area, about 8.14 million m², over the tract's 0.2 by 0.2 degree square,
                // about 492 million m², times 10000 gives about 165 people.
                double ring1 = Math.PI * 1609.344 * 1609.344 / (0.2 * 111319.49 * 0.2 * 110574.4) * 10000;
                // Penetration is 30 / 165 × 100, about 18, allowed within 2 % either way.
                Assert.InRange(rows["S1_1"][2], 30 / ring1 * 100 * 0.98, 30 / ring1 * 100 * 1.02);
                Assert.True(File.Exists(Path.Combine(data.PathOf("report"), "Report.txt")));
            }
        }

        [Fact]
        public void DistanceDecayByRingWritesTheRingsWithTheirShares()
        {
            using (var data = new TestData())
            using (Data(data))
            {
                Assert.Equal("", TestData.Errors(Run("DistanceDecayByRing", data.PathOf("Stores.shp"), "STORE_ID", "ALL", "1;2", "Miles", data.PathOf("Rings.shp"), "false", "true",
                    data.PathOf("Customers.shp"), "false", "Calculate using Geography Level", data.PathOf("Decay.shp"), "ID", "#", "STORE_ID", "SPEND", "STORE_ID", "#",
                    data.PathOf("demog/Tracts.shp"), "TOTPOP", "Decay", data.PathOf("report"), "TXT", "true")));
                // Here the decay output is a shapefile of ring features keyed by AREA_ID, each
                // carrying its ring number and its customer share.
                var rings = TestData.Features(data.PathOf("Decay.shp")).ToDictionary(f => Convert.ToString(TestData.Value(f, "AREA_ID")));
                Assert.Equal(2, Convert.ToInt32(TestData.Value(rings["S1_2"], "RING")));
                Assert.Equal(60.0, Convert.ToDouble(TestData.Value(rings["S1_1"], "BA_PCUST")), 6);
                Assert.Equal(20.0, Convert.ToDouble(TestData.Value(rings["S1_2"], "BA_PCUST")), 6);
            }
        }

        [Fact]
        public void DistanceDecayByDriveTimeTakesTheDriveTimeRings()
        {
            using (var data = new TestData())
            using (Data(data))
            {
                // at 60 km/h: 1.2 minutes is 1.2 km, 2.4 minutes 2.4 km
                Assert.Equal("", TestData.Errors(Run("DistanceDecayByDriveTime", data.PathOf("Stores.shp"), "STORE_ID", "ALL", "1.2;2.4", "Minutes", data.PathOf("DT.shp"), "true", "false", "false", "false",
                    data.PathOf("Customers.shp"), "false", "Calculate using Geography Level", data.PathOf("Decay.shp"), "ID", "#", "#", "#", "#", "STORE_ID", "SPEND", "STORE_ID", "#",
                    data.PathOf("demog/Tracts.shp"), "TOTPOP", "Decay", data.PathOf("report"), "TXT", "true")));
                // At 1.2 and 2.4 km the split matches the mile rings: 556, 556 and 1113 m fall
                // within 1.2 km and 2226 m within 2.4 km, so the rows equal the first test's.
                var rows = Rows(data.PathOf("report"), "trade");
                Assert.Equal(new[] { 3.0, 60.0 }, rows["S1_1"].Take(2));
                Assert.Equal(new[] { 1.0, 20.0 }, rows["S1_2"].Take(2));
            }
        }

        [Fact]
        public void DistanceDecayByDriveTimeStopsWithTheDriveTimeToolsError()
        {
            using (var data = new TestData())
            using (Data(data).Set(@"Datasets\DECAYTEST", "StreetsNetwork", data.PathOf("none.nd")))
            {
                var messages = Run("DistanceDecayByDriveTime", data.PathOf("Stores.shp"), "STORE_ID", "ALL", "1.2;2.4", "Minutes", data.PathOf("DT.shp"), "true", "false", "false", "false",
                    data.PathOf("Customers.shp"), "false", "Calculate using Geography Level", data.PathOf("Decay.shp"), "ID", "#", "#", "#", "#", "STORE_ID", "SPEND", "STORE_ID", "#",
                    data.PathOf("demog/Tracts.shp"), "TOTPOP", "Decay", data.PathOf("report"), "TXT", "true");
                // The error text must contain message 80259's text from the message manager, the
                // same text the drive time tests expect for a missing network.
                Assert.Contains(MessageManager.GetMessage(80259), TestData.Errors(messages));
            }
        }

        [Fact]
        public void DistanceDecayReportRefusesAreasAsStoresAndNoRings()
        {
            using (var data = new TestData())
            using (Data(data))
            {
                // The values after the rings stay the same for both runs below.
                var tail = new[] { data.PathOf("Customers.shp"), "false", "Calculate using Geography Level", "Decay", data.PathOf("report"), "#", "#", "ID", "#", "STORE_ID", "SPEND", "STORE_ID", "#",
                    data.PathOf("demog/Tracts.shp"), "TOTPOP", "TXT", "true" };
                // The tract polygons are passed as the store layer, so the tool's error must begin
                // with the IDS_STORE_LAYER key.
                var messages = Run("DistanceDecayReport", new[] { data.PathOf("demog/Tracts.shp"), "TOTPOP", "ALL", "Simple Ring Areas", "1;2", "Miles", "true", "false", "false" }.Concat(tail).ToArray());
                Assert.StartsWith("IDS_STORE_LAYER:", TestData.Errors(messages));
                // With the ring sizes left unset, the run must fail before the report folder is
                // created.
                messages = Run("DistanceDecayReport", new[] { data.PathOf("Stores.shp"), "STORE_ID", "ALL", "Simple Ring Areas", "#", "Miles", "true", "false", "false" }.Concat(tail).ToArray());
                Assert.NotEqual("", TestData.Errors(messages));
                Assert.False(Directory.Exists(data.PathOf("report")));
            }
        }
    }
}
