/*
 * Runs the trade area analysis tools by name through the function factory, on small shapefiles
 * that each test builds in its own TestData folder, then reads the outputs back by a key field and
 * checks values worked out by hand from the inputs. Demographics makes a two-tract data collection
 * whose variables.csv sums TOTPOP and averages MEDINC, and it sets the registry values that point
 * the tools at it; a using block holds its RegistryScope for the length of the test. Areas,
 * StoresAndCustomers and DesireLineValues build the shared inputs and argument lists, while Run,
 * ByField and Number wrap execution and reading back. Tool arguments are positional strings, with
 * "#" where a test leaves a place unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The analysis tools (spatial overlay, desire lines, ...) on small data made for each test.</summary>
    public class AnalysisTests
    {
        /// <summary>
        /// The demographic data: two squares of 0.1 degree side, TOTPOP 1000 and 3000, MEDINC 10000 and
        /// 30000; the data set names its folder.
        /// </summary>
        private static RegistryScope Demographics(TestData data)
        {
            // One folder holds both Tracts.shp and variables.csv, and the registry entries below
            // name it both as the first demography directory and as the templates directory.
            var dir = data.PathOf("demog");
            Directory.CreateDirectory(dir);
            // Opening the folder as a shapefile workspace puts the feature class created below on
            // disk as demog/Tracts.shp, the path the tests pass to the tools.
            var ws = (IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(dir, 0);
            IFieldsEdit fields = new FieldsClass();
            fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPolygon, SpatialReference = TestData.SR(4326) } });
            fields.AddField(new FieldClass { Name = "TOTPOP", Type = esriFieldType.esriFieldTypeDouble });
            fields.AddField(new FieldClass { Name = "MEDINC", Type = esriFieldType.esriFieldTypeDouble });
            var tracts = ws.CreateFeatureClass("Tracts", fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            // Tract 1 spans x 0 to 0.1 and tract 2 spans x 0.1 to 0.2, both over y 0 to 0.1, so
            // the two share the edge at x = 0.1 and have equal areas, which keeps the apportioned
            // numbers easy to check.
            TestData.Add(tracts, Square(0, 0, 0.1), 1000.0, 10000.0);
            TestData.Add(tracts, Square(0.1, 0, 0.1), 3000.0, 30000.0);
            DataStore.SaveAll();
            // Each row gives a field, its display alias and its type; SUM and AVG are why the
            // overlay tests expect a split total for TOTPOP and an area-weighted mean for MEDINC.
            File.WriteAllLines(Path.Combine(dir, "variables.csv"), new[] { "NAME,ALIAS,TYPE", "TOTPOP,Total Population,SUM", "MEDINC,Median Income,AVG" });
            // The returned scope carries these registry values, and callers hold it in a using
            // statement so it lasts exactly as long as the test's data.
            return new RegistryScope()
                .Set(@"Properties", "Default Dataset ID", "ANALYSISTEST")
                .Set(@"Datasets\ANALYSISTEST", "DemographyDataDir1", dir)
                .Set(@"Datasets\ANALYSISTEST", "FusionTemplatesDir", dir);
        }

        private static IPolygon Square(double x, double y, double side)
        {
            // The fifth point repeats the first and closes the ring, which runs clockwise from the
            // lower-left corner, the order Esri uses for outer rings.
            return TestData.Polygon(TestData.SR(4326), x, y, x, y + side, x + side, y + side, x + side, y, x, y);
        }

        /// <summary>Two areas: the whole first square, and a box over half of each square.</summary>
        private static IFeatureClass Areas(TestData data)
        {
            var fc = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("AREA_ID", esriFieldType.esriFieldTypeString));
            TestData.Add(fc, Square(0, 0, 0.1), "A");
            // Box B runs from x 0.05 to 0.15, so it takes the right half of tract 1 and the left
            // half of tract 2.
            TestData.Add(fc, TestData.Polygon(TestData.SR(4326), 0.05, 0, 0.05, 0.1, 0.15, 0.1, 0.15, 0, 0.05, 0), "B");
            DataStore.SaveAll();
            return fc;
        }

        private static IGPMessages Run(string tool, params string[] values)
        {
            // The tool is looked up by name, TestData.Values turns the strings into the function's
            // parameter values in order, and the returned messages carry any errors.
            var function = FunctionFactoryClass.Instance.GetFunction(tool);
            return TestData.Execute(function, TestData.Values(function, values));
        }

        private static Dictionary<string, IFeature> ByField(string path, string field)
        {
            IFeatureClass fc = DataStore.OpenPath(path);
            var result = new Dictionary<string, IFeature>();
            var cursor = fc.Search(null, false);
            // Keys are the field's value as text, so an integer CUST_ID of 3 is looked up as "3";
            // when a value repeats, the last feature read wins.
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature()) result[Convert.ToString(f.get_Value(fc.FindField(field)))] = f;
            return result;
        }

        private static double Number(IFeature f, string field) { return Convert.ToDouble(f.get_Value(f.Fields.FindField(field))); }

        [Fact]
        public void SpatialOverlayApportionsTheLayersVariablesIntoEachArea()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                Areas(data);
                // The arguments are the input tracts, the areas, two flags set to false, the
                // variables joined by a semicolon, and a new output path.
                var messages = Run("SpatialOverlay", data.PathOf("demog/Tracts.shp"), data.PathOf("Areas.shp"), "false", "false", "TOTPOP;MEDINC", data.PathOf("Out.shp"));

                Assert.Equal("", TestData.Errors(messages));
                var areas = ByField(data.PathOf("Out.shp"), "AREA_ID");
                // Area A is exactly tract 1, so it keeps tract 1's 1000 people and 10000 income
                // unchanged.
                Assert.Equal(1000, Number(areas["A"], "TOTPOP"), 3);
                Assert.Equal(10000, Number(areas["A"], "MEDINC"), 3);
                // Half of each square: half of each sum, the average of the two incomes by the area taken.
                Assert.Equal(2000, Number(areas["B"], "TOTPOP"), 3);
                // Worked: 1000 × 0.5 + 3000 × 0.5 = 2000 people, and (10000 × 0.5 + 30000 × 0.5) /
                // 1 = 20000 for income.
                Assert.Equal(20000, Number(areas["B"], "MEDINC"), 3);
            }
        }

        [Fact]
        public void SpatialOverlayWithoutInputLayerTakesTheDataCollectionAndAppendsToTheOverlay()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                Areas(data);
                // Both the input layer and the output are "#" and the third value is true, so the
                // result is read back from Areas.shp itself rather than from a new file.
                var messages = Run("SpatialOverlay", "#", data.PathOf("Areas.shp"), "true", "false", "TOTPOP", "#");

                Assert.Equal("", TestData.Errors(messages));
                var areas = ByField(data.PathOf("Areas.shp"), "AREA_ID");
                // Only TOTPOP was asked for, and box B gets 500 + 1500 from the data collection
                // that the registry names.
                Assert.Equal(2000, Number(areas["B"], "TOTPOP"), 3);
            }
        }

        [Fact]
        public void SpatialOverlayRefusesALayerWithoutDataAndAnUnknownVariable()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                Areas(data);
                // Areas.shp is used as the input layer, but it lies outside the folder that holds
                // variables.csv, and the tool has to report it as not a business data layer.
                var notData = Run("SpatialOverlay", data.PathOf("Areas.shp"), data.PathOf("Areas.shp"), "false", "false", "TOTPOP", data.PathOf("Out.shp"));
                Assert.Contains("not a business data layer", TestData.Errors(notData));

                var unknown = Run("SpatialOverlay", data.PathOf("demog/Tracts.shp"), data.PathOf("Areas.shp"), "false", "false", "FOO", data.PathOf("Out.shp"));
                // The error quotes the unknown variable, and the next check shows that the tool
                // stops before any output file is written.
                Assert.Contains("\"FOO\"", TestData.Errors(unknown));
                Assert.False(File.Exists(data.PathOf("Out.shp")));
            }
        }
    
        [Fact]
        public void SpatialOverlayOnlineTakesTheVariablesOfTheDataCollectionFromTheService()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                Areas(data);
                // The last value, demog, names the data collection's folder, so the variables come
                // from there and no input layer is given.
                var messages = Run("SpatialOverlayOnline", data.PathOf("Areas.shp"), "false", "false", "TOTPOP;MEDINC", data.PathOf("Online.shp"), "demog");

                Assert.Equal("", TestData.Errors(messages));
                var areas = ByField(data.PathOf("Online.shp"), "AREA_ID");
                Assert.Equal(2000, Number(areas["B"], "TOTPOP"), 3);
                Assert.Equal(20000, Number(areas["B"], "MEDINC"), 3);
                // The method field records the apportionment together with the layer the values
                // came from.
                Assert.Equal("BlockApportionment:Tracts", areas["A"].get_Value(areas["A"].Fields.FindField("DC_METHOD")));

                var unknown = Run("SpatialOverlayOnline", data.PathOf("Areas.shp"), "false", "false", "FOO", data.PathOf("Online2.shp"), "demog");
                // The message names the variables that FOO is not among, starting with TOTPOP.
                Assert.Contains("not a member of TOTPOP", TestData.Errors(unknown));
            }
        }

        /// <summary>Stores S1 at (0, 0) and S2 at (1, 0); customers 1 and 2 of S1 (0.01 and 0.1 degrees north), 3 of S2, 4 of an unknown store.</summary>
        private static void StoresAndCustomers(TestData data)
        {
            // Both layers carry STORE_ID, the key that joins each customer to its store, and NAME
            // supplies the store name that the lines carry as STORE_NAME.
            var stores = data.CreateFeatureClass("Stores", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("STORE_ID", esriFieldType.esriFieldTypeString), ("NAME", esriFieldType.esriFieldTypeString));
            TestData.Add(stores, TestData.Point(0, 0), "S1", "First");
            TestData.Add(stores, TestData.Point(1, 0), "S2", "Second");
            var customers = data.CreateFeatureClass("Customers", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("CUST_ID", esriFieldType.esriFieldTypeInteger), ("STORE_ID", esriFieldType.esriFieldTypeString));
            TestData.Add(customers, TestData.Point(0, 0.01), 1, "S1");
            TestData.Add(customers, TestData.Point(0, 0.1), 2, "S1");
            // Customer 3 sits 0.01 degree north of S2, so its line runs from (1, 0) to (1, 0.01).
            TestData.Add(customers, TestData.Point(1, 0.01), 3, "S2");
            DataStore.SaveAll();
        }

        private static string[] DesireLineValues(TestData data, string output, bool addBack = false, string cutoff = "#")
        {
            // The positions matter: 0 and 1 are the store layer and its key, 2 picks ALL or
            // SINGLE, 3 and 4 are the customers and their store field, 6 turns the cutoff on only
            // when one is given, 9 is the output, 10 turns on writing the distance back, 12 and 13
            // pick a single store, 14 and 15 are the cutoff and its units, 16 is the field written
            // back and 17 is the store name field; the tests overwrite entries by these indices.
            return new[] { data.PathOf("Stores.shp"), "STORE_ID", "ALL", data.PathOf("Customers.shp"), "STORE_ID", "false", cutoff == "#" ? "false" : "true",
                "STRAIGHT_LINE_DISTANCE", "Kilometers", data.PathOf(output), addBack ? "true" : "false", "CREATE_NEW", "#", "#", cutoff, "Kilometers", addBack ? "DIST" : "#", "NAME" };
        }

        [Fact]
        public void DesireLinesLeadFromEachCustomersStoreWithTheDistance()
        {
            using (var data = new TestData())
            {
                StoresAndCustomers(data);
                var messages = Run("DesireLines", DesireLineValues(data, "Lines.shp"));

                Assert.Equal("", TestData.Errors(messages));
                var lines = ByField(data.PathOf("Lines.shp"), "CUST_ID");
                Assert.Equal(3, lines.Count);
                // Customer 2 is 0.1 degree of latitude from S1, which the tool gives as about
                // 11.12 km to two decimals.
                Assert.Equal(11.12, Number(lines["2"], "SLDISTANCE"), 2);
                Assert.Equal("Second", lines["3"].get_Value(lines["3"].Fields.FindField("STORE_NAME")));
                var line = (IPointCollection)lines["3"].Shape;
                // The line starts at the store (x = 1) and ends at the customer (y = 0.01).
                Assert.Equal(1.0, line.get_Point(0).X, 6);
                Assert.Equal(0.01, line.get_Point(1).Y, 6);
            }
        }

        [Fact]
        public void DesireLinesLeaveOutOutlyingCustomersAndWriteTheDistanceBack()
        {
            using (var data = new TestData())
            {
                StoresAndCustomers(data);
                var messages = Run("DesireLines", DesireLineValues(data, "Lines.shp", true, "5"));

                Assert.Equal("", TestData.Errors(messages));
                // Customer 2, about 11.12 km away, lies beyond the 5 km cutoff and gets no line.
                Assert.False(ByField(data.PathOf("Lines.shp"), "CUST_ID").ContainsKey("2"));
                var customers = ByField(data.PathOf("Customers.shp"), "CUST_ID");
                // Customer 1 lies 0.01 degree north of S1, about 1.11 km, and that distance is
                // written into the DIST field of the customers layer itself.
                Assert.Equal(1.11, Number(customers["1"], "DIST"), 2);
            }
        }

        [Fact]
        public void DesireLinesTellOfCustomersWithoutTheirStore()
        {
            using (var data = new TestData())
            {
                StoresAndCustomers(data);
                // Customer 4 names S9, which no store has, so the run reports it but still draws
                // the three matched lines.
                TestData.Add(DataStore.OpenPath(data.PathOf("Customers.shp")), TestData.Point(0.5, 0.5), 4, "S9");
                DataStore.SaveAll();
                var some = Run("DesireLines", DesireLineValues(data, "Lines.shp"));
                Assert.Contains("linked to no store", TestData.Errors(some));
                Assert.Equal(3, ByField(data.PathOf("Lines.shp"), "CUST_ID").Count);

                var values = DesireLineValues(data, "None.shp");
                // With the customers standing in as the store layer keyed on CUST_ID, no
                // customer's STORE_ID text matches any key; the name field is set to "#" because
                // Customers has no NAME field.
                values[0] = data.PathOf("Customers.shp");
                values[1] = "CUST_ID";
                values[17] = "#";
                var none = Run("DesireLines", values);
                Assert.Contains("No customer is linked", TestData.Errors(none));
            }
        }

        [Fact]
        public void DesireLinesOfASingleStoreLeaveTheOtherStoresCustomersOut()
        {
            using (var data = new TestData())
            {
                StoresAndCustomers(data);
                var values = DesireLineValues(data, "Lines.shp");
                // SINGLE, with ID and S2 in positions 12 and 13, picks store S2, so customer 3 is
                // the only one left.
                values[2] = "SINGLE";
                values[12] = "ID";
                values[13] = "S2";
                Assert.Equal("", TestData.Errors(Run("DesireLines", values)));
                Assert.Equal(new[] { "3" }, ByField(data.PathOf("Lines.shp"), "CUST_ID").Keys);
            }
        }

        [Fact]
        public void DemoCustomerProspectingWritesTheUnitsInTheBoundaryThatMeetTheQuery()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                var boundary = data.CreateFeatureClass("Boundary", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("NAME", esriFieldType.esriFieldTypeString));
                // The boundary runs from 0.02 to 0.18 in both x and y, so it covers part of each
                // tract.
                TestData.Add(boundary, Square(0.02, 0.02, 0.16), "B");
                DataStore.SaveAll();
                // The query sets a floor of 2000 on TOTPOP and no ceiling, so tract 1 (1000) falls
                // short and tract 2 (3000) passes.
                File.WriteAllText(data.PathOf("Query.dmq"), "<CPDMQFile type=\"Standard\"><Targets><Target floor=\"2000\" ceiling=\"\" fieldname=\"TOTPOP\"/></Targets></CPDMQFile>");

                var messages = Run("DemoCustomerProspecting", data.PathOf("Boundary.shp"), data.PathOf("demog/Tracts.shp"), data.PathOf("Out.shp"), "USE_DMQ_FILE", data.PathOf("Query.dmq"));
                Assert.Equal("", TestData.Errors(messages));
                var units = ByField(data.PathOf("Out.shp"), "AREA_ID");
                Assert.Single(units);
                // The one unit kept carries tract 2's 3000 people.
                Assert.Equal(3000, Number(units["1"], "TOTPOP"));

                // Here the query is edited in place rather than read from a file, and TOTPOP >
                // 5000 matches neither tract, so the tool reports that no unit is found.
                var none = Run("DemoCustomerProspecting", data.PathOf("Boundary.shp"), data.PathOf("demog/Tracts.shp"), data.PathOf("None.shp"), "EDIT_QUERY_IN_PLACE", "#", "TOTPOP > 5000");
                Assert.Contains("No geography unit", TestData.Errors(none));
            }
        }

        [Fact]
        public void MeanStoreCenterIsTheWeightedMeanOfEachStoresCustomersOrOfEachCluster()
        {
            using (var data = new TestData())
            {
                var customers = data.CreateFeatureClass("Customers", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("STORE_ID", esriFieldType.esriFieldTypeString), ("SPEND", esriFieldType.esriFieldTypeDouble));
                TestData.Add(customers, TestData.Point(0, 0), "S1", 1.0);
                // S1's weighted mean x is (0 × 1 + 1 × 3) / 4 = 0.75; S2's mean y is (10 × 2 + 11
                // × 2) / 4 = 10.5, and its WEIGHT is 2 + 2 = 4.
                TestData.Add(customers, TestData.Point(1, 0), "S1", 3.0);
                TestData.Add(customers, TestData.Point(10, 10), "S2", 2.0);
                TestData.Add(customers, TestData.Point(10, 11), "S2", 2.0);
                DataStore.SaveAll();

                var messages = Run("MeanStoreCenter", data.PathOf("Customers.shp"), "STORE_ID", "SPEND", "false", data.PathOf("Centers.shp"));
                Assert.Equal("", TestData.Errors(messages));
                var centers = ByField(data.PathOf("Centers.shp"), "CENTROID");
                Assert.Equal(0.75, ((IPoint)centers["S1"].Shape).X, 6);
                Assert.Equal(10.5, ((IPoint)centers["S2"].Shape).Y, 6);
                Assert.Equal(4, Number(centers["S2"], "WEIGHT"));

                // With no store or weight field and clustering on for 2 clusters, the points split
                // into the pair near the origin (mean x 0.5) and the pair at x = 10.
                var clusters = Run("MeanStoreCenter", data.PathOf("Customers.shp"), "<none>", "<none>", "false", data.PathOf("Clusters.shp"), "#", "#", "#", "#", "#", "#", "#", "true", "2");
                Assert.Equal("", TestData.Errors(clusters));
                var found = ByField(data.PathOf("Clusters.shp"), "CENTROID").Values.Select(f => ((IPoint)f.Shape).X).OrderBy(x => x).ToArray();
                Assert.Equal(new[] { 0.5, 10.0 }, found);

                var stores = data.CreateFeatureClass("Stores", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("STORE_ID", esriFieldType.esriFieldTypeString));
                TestData.Add(stores, TestData.Point(0.75, 1), "S1");
                DataStore.SaveAll();
                // A report against a store layer that lacks S2 has to fail and name the missing
                // store.
                var mismatch = Run("MeanStoreCenter", data.PathOf("Customers.shp"), "STORE_ID", "SPEND", "false", data.PathOf("Centers3.shp"), "true", data.PathOf("Stores.shp"), "STORE_ID",
                    "STRAIGHT_LINE_DISTANCE", "Kilometers", "Centers", data.PathOf("Report3/MSC.rpt"), "#", "#", "TXT");
                Assert.Contains("not in the store layer: S2", TestData.Errors(mismatch));
                TestData.Add(stores, TestData.Point(10, 10.5), "S2");
                DataStore.SaveAll();
                // Once S2 exists, the report is written in TXT form, and MSC.txt is read from
                // beside the .rpt path given.
                var report = Run("MeanStoreCenter", data.PathOf("Customers.shp"), "STORE_ID", "SPEND", "false", data.PathOf("Centers2.shp"), "true", data.PathOf("Stores.shp"), "STORE_ID",
                    "STRAIGHT_LINE_DISTANCE", "Kilometers", "Centers", data.PathOf("Report/MSC.rpt"), "#", "#", "TXT");
                Assert.Equal("", TestData.Errors(report));
                var row = File.ReadAllLines(data.PathOf("Report/MSC.txt")).Single(l => l.StartsWith("S1"));
                // S1's store at (0.75, 1) is 1 degree of latitude north of its center at (0.75,
                // 0), about 111.2 km, found in the row's second tab-separated column.
                Assert.Equal(111.2, double.Parse(row.Split('\t')[1], System.Globalization.CultureInfo.InvariantCulture), 1);

                // Giving a store field together with clustering makes the run fail; the test
                // checks only that some error is reported.
                var both = Run("MeanStoreCenter", data.PathOf("Customers.shp"), "STORE_ID", "<none>", "false", data.PathOf("No.shp"), "#", "#", "#", "#", "#", "#", "#", "true", "2");
                Assert.NotEqual("", TestData.Errors(both));
            }
        }

        [Fact]
        public void CustomerProfilingWeighsTheUnitsValuesByTheirCustomersIntoAQueryFile()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                var customers = data.CreateFeatureClass("Customers", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("ID", esriFieldType.esriFieldTypeInteger));
                TestData.Add(customers, TestData.Point(0.05, 0.05), 1);
                // This adds one customer in tract 1 and three in tract 2.
                foreach (var y in new[] { 0.02, 0.05, 0.08 }) TestData.Add(customers, TestData.Point(0.15, y), 2);
                // Just beyond the corners of the data: they widen the customers' extent (the boundary is cut to it) and lie in no unit.
                TestData.Add(customers, TestData.Point(-0.001, -0.001), 3);
                TestData.Add(customers, TestData.Point(0.201, 0.101), 4);
                var boundary = data.CreateFeatureClass("Boundary", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("NAME", esriFieldType.esriFieldTypeString));
                TestData.Add(boundary, Square(-0.1, -0.1, 0.4), "B");
                DataStore.SaveAll();

                var messages = Run("CustomerProfiling", data.PathOf("Customers.shp"), "false", data.PathOf("Boundary.shp"), data.PathOf("demog/Tracts.shp"), "TOTPOP", "FLOOR_VALUE", "10", data.PathOf("Profile.dmq"));
                Assert.Equal("", TestData.Errors(messages));
                var target = System.Xml.Linq.XDocument.Load(data.PathOf("Profile.dmq")).Descendants("Target").Single();
                // The average weighs each unit by its customers: (1 × 1000 + 3 × 3000) / 4 = 2500,
                // and the two customers outside the tracts add nothing.
                Assert.Equal(2500, double.Parse((string)target.Attribute("average"), System.Globalization.CultureInfo.InvariantCulture), 6);
                // FLOOR_VALUE 10 sets the floor 10 percent below the average: 2500 × 0.9 = 2250.
                Assert.Equal(2250, double.Parse((string)target.Attribute("floor"), System.Globalization.CultureInfo.InvariantCulture), 6);

                var unknown = Run("CustomerProfiling", data.PathOf("Customers.shp"), "false", data.PathOf("Boundary.shp"), data.PathOf("demog/Tracts.shp"), "FOO", "FLOOR_VALUE", "10", data.PathOf("No.dmq"));
                // An unknown variable makes the error name it.
                Assert.Contains("FOO", TestData.Errors(unknown));
            }
        }
    }
}
