/*
 * Checks the tools that set up store and customer layers from XY tables, existing layers, address
 * tables and typed addresses. Most tests go through Run, which executes a tool from positional
 * values, requires an empty error text and opens the feature class named by the OutputFeatureClass
 * parameter. Column then reads one field in cursor order. The address tests geocode against a
 * small file locator that Locator writes with three reference addresses. Results are checked both
 * in feature values and in the ID, name and link fields the tools record as metadata. The last
 * test checks the errors and validation messages that wrong inputs give.
 */
using System.IO;
using System.Linq;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    public class CustomerStoreSetupTests
    {
        /// <summary>
        /// A tool error fails the test inside Run, so callers only ever get a successful output;
        /// First throws if the tool has no parameter named OutputFeatureClass.
        /// </summary>
        private static IFeatureClass Run(string tool, params string[] values)
        {
            var f = FunctionFactoryClass.Instance.GetFunction(tool);
            var parameters = TestData.Values(f, values);
            var messages = TestData.Execute(f, parameters);
            Assert.Equal("", TestData.Errors(messages));
            var output = Enumerable.Range(0, parameters.Count).Select(i => (IGPParameter)parameters.get_Element(i)).First(p => p.Name == "OutputFeatureClass");
            return DataStore.OpenPath(output.Value.GetAsText());
        }

        /// <summary>
        /// Returns the field's values for all features in the order the search cursor gives them,
        /// which the tests compare with the input row order.
        /// </summary>
        private static object[] Column(IFeatureClass fc, string field)
        {
            int i = fc.FindField(field);
            var cursor = fc.Search(null, false);
            var values = new System.Collections.Generic.List<object>();
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature()) values.Add(f.get_Value(i));
            return values.ToArray();
        }

        /// <summary>A locator over three reference addresses.</summary>
        private static string Locator(TestData data)
        {
            // Only these three addresses can match: 100 Main St, 15 Citrus Ave and 9 Oak Rd; any
            // other address stays unmatched.
            File.WriteAllText(data.PathOf("reference.csv"), "Address,City,X,Y\n100 Main St,Redlands,-117.18,34.05\n15 Citrus Ave,Redlands,-117.17,34.06\n9 Oak Rd,Yucaipa,-117.04,34.03\n");
            // The locator file names the reference table, the fields matched on and the X and Y
            // columns that give each match its point.
            File.WriteAllText(data.PathOf("Streets.loc"), "reference=reference.csv\nfields=Address,City\nx=X\ny=Y\n");
            return data.PathOf("Streets.loc");
        }

        [Fact]
        public void StoresAndCustomersFromXYTables()
        {
            using (var data = new TestData())
            {
                File.WriteAllText(data.PathOf("stores.csv"), "SID,NAME,LON,LAT\n7,North,-117.1,34.2\n8,South,-117.2,34.0\n");
                File.WriteAllText(data.PathOf("cust.csv"), "NAME,LON,LAT,STORE\nAnn,-117.15,34.1,7\n");

                // The positional values are: table, latitude and longitude fields, name field, ID
                // mode, ID field and output. CREATE_NEW numbers the stores 1 and 2 in row order,
                // apart from the table's SID values 7 and 8.
                var stores = Run("SetupStoreByXYData", data.PathOf("stores.csv"), "LAT", "LON", "NAME", "CREATE_NEW", "STORE_ID", data.PathOf("Stores.shp"));
                // STORE is given as the customers' link field, which the metadata check below
                // reads back.
                var customers = Run("SetupCustomersByXYData", data.PathOf("cust.csv"), "LAT", "LON", "NAME", "STORE", data.PathOf("c.gdb/Customers"));

                var shapes = Column(stores, "Shape").Cast<IPoint>().ToArray();
                Assert.Equal(new[] { -117.1, -117.2 }, shapes.Select(p => p.X));
                Assert.Equal(new object[] { 1, 2 }, Column(stores, "STORE_ID"));
                // The store description is built from the coordinates, so the first store's text
                // begins with its longitude.
                Assert.StartsWith("lon = -117.1", (string)Column(stores, "ST_DESC")[0]);
                Assert.Equal("STORE_ID", new MetadataValues(stores).IDField);
                Assert.Equal(1, customers.FeatureCount(null));
                Assert.Equal("STORE", new MetadataValues(customers).LinkField);
            }
        }

        [Fact]
        public void StoreLayerFromAnExistingLayerGetsNewIds()
        {
            using (var data = new TestData())
            {
                // Two points titled A and B; TITLE becomes the name field and SID gets new IDs 1
                // and 2.
                var fc = data.CreateFeatureClass("points", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("TITLE", esriFieldType.esriFieldTypeString));
                TestData.Add(fc, TestData.Point(-117, 34), "A");
                TestData.Add(fc, TestData.Point(-116, 35), "B");

                var stores = Run("SetupStoreByExistingData", data.PathOf("points.shp"), "TITLE", "CREATE_NEW", "SID", "true", data.PathOf("Stores.shp"));

                Assert.Equal(new object[] { 1, 2 }, Column(stores, "SID"));
                Assert.Equal(new object[] { "A", "B" }, Column(stores, "TITLE"));
                var md = new MetadataValues(stores);
                Assert.Equal("SID", md.IDField);
                Assert.Equal("TITLE", md.NameField);
            }
        }

        [Fact]
        public void CustomerLayerFromAnExistingLayerKeepsItsData()
        {
            using (var data = new TestData())
            {
                var fc = data.CreateFeatureClass("cust", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("CNAME", esriFieldType.esriFieldTypeString), ("STORE", esriFieldType.esriFieldTypeString));
                TestData.Add(fc, TestData.Point(-117, 34), "Ann", "7");
                // Run is not used here: the checks below are on the input shapefile itself. It
                // keeps its one feature, gains an attribute index on STORE, and gets a layer file
                // cust.lyr beside it that is rendered by unique STORE values.
                var tool = FunctionFactoryClass.Instance.GetFunction("SetupCustomersByExistingData");

                var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("cust.shp"), "CNAME", "STORE", "false"));

                Assert.Equal("", TestData.Errors(messages));
                Assert.Equal(1, fc.FeatureCount(null));
                Assert.True(GPFunctionUtilities.AttributeIndexExists((ITable)fc, "STORE"));
                var layerFile = new ESRI.ArcGIS.Carto.LayerFileClass();
                layerFile.Open(data.PathOf("cust.lyr"));
                var renderer = (ESRI.ArcGIS.Carto.IUniqueValueRenderer)((ESRI.ArcGIS.Carto.IGeoFeatureLayer)layerFile.Layer).Renderer;
                Assert.Equal("STORE", renderer.get_Field(0));
            }
        }

        [Fact]
        public void TablesOfAddressesAreGeocodedAndUnmatchedRowsMarked()
        {
            using (var data = new TestData())
            {
                var locator = Locator(data);
                // Store 1's street is in upper case with a trailing period and must still match
                // 100 Main St; store 2's address, 1 Nowhere, matches nothing.
                File.WriteAllText(data.PathOf("stores.csv"), "ID,NAME,STREET,TOWN\n1,Main,100 MAIN ST.,Redlands\n2,Lost,1 Nowhere,Redlands\n");
                File.WriteAllText(data.PathOf("cust.csv"), "NAME,ADDR,TOWN,STORE\nAnn,9 Oak Rd,Yucaipa,1\n");

                // The field map pairs each locator field with a table column, separated by
                // semicolons; USE_EXISTING keeps the table's ID column.
                var stores = Run("SetupStoreByTable", data.PathOf("stores.csv"), locator, "Address STREET;City TOWN", "NAME", "USE_EXISTING", "ID", data.PathOf("Stores.shp"));
                // A # leaves an optional parameter unset, as in geoprocessing value strings.
                var customers = Run("SetupCustomersByTable", data.PathOf("cust.csv"), locator, "Address ADDR;City TOWN", "NAME", "false", "false", "#", data.PathOf("Customers.shp"), "STORE");

                // Status is M for the matched row and U for the unmatched one, which is still
                // written. The matched store's X equals the reference point's -117.18 to six
                // decimals, and ST_DESC takes the matched reference address.
                Assert.Equal(new object[] { "M", "U" }, Column(stores, "Status"));
                var p = (IPoint)Column(stores, "Shape")[0];
                Assert.Equal(-117.18, p.X, 6);
                Assert.Equal("100 Main St, Redlands", Column(stores, "ST_DESC")[0]);
                Assert.Equal("ID", new MetadataValues(stores).IDField);
                Assert.Equal(-117.04, ((IPoint)Column(customers, "Shape")[0]).X, 6);
                Assert.Equal("STORE", new MetadataValues(customers).LinkField);
            }
        }

        [Fact]
        public void ATableOfStoresWithADescriptionColumnIsGeocoded()
        {
            using (var data = new TestData())
            {
                var locator = Locator(data);
                // The input already has an ST_DESC column holding the text old; the run must still
                // succeed and match the row.
                File.WriteAllText(data.PathOf("stores.csv"), "ID,NAME,STREET,TOWN,ST_DESC\n1,Main,100 Main St,Redlands,old\n");

                var stores = Run("SetupStoreByTable", data.PathOf("stores.csv"), locator, "Address STREET;City TOWN", "NAME", "USE_EXISTING", "ID", data.PathOf("Stores.shp"));

                Assert.Equal(new object[] { "M" }, Column(stores, "Status"));
            }
        }

        [Fact]
        public void TypedAddressesBecomePointsAndUnmatchedOnesAreLeftOut()
        {
            using (var data = new TestData())
            {
                var locator = Locator(data);

                // Records are separated by semicolons and fields by vertical bars, as Name=Value.
                // 77 Gone St is not in the reference table, so only Flagship at 15 Citrus Ave,
                // with X -117.17, is written.
                var stores = Run("CreateStoreWithAddressData", locator, "SiteName=Flagship|Address=15 Citrus Ave;Address=77 Gone St", data.PathOf("Stores.shp"));
                var customers = Run("CreateCustomerWithAddressData", locator, "Address=100 Main St|City=Redlands", data.PathOf("Cust.shp"));

                Assert.Equal(1, stores.FeatureCount(null));
                Assert.Equal(new object[] { "Flagship" }, Column(stores, "SiteName"));
                Assert.Equal(-117.17, ((IPoint)Column(stores, "Shape")[0]).X, 6);
                // The one customer gets ADDRESS_ID 1, and the link field is STORE even though no
                // store was given.
                Assert.Equal(new object[] { 1 }, Column(customers, "ADDRESS_ID"));
                Assert.Equal("STORE", new MetadataValues(customers).LinkField);
            }
        }

        [Fact]
        public void WrongInputsGiveTheToolsMessages()
        {
            using (var data = new TestData())
            {
                var locator = Locator(data);
                File.WriteAllText(data.PathOf("t.csv"), "ID,NAME,STREET,LAT,LON\n1,A,100 Main St,34,-117\n");
                var env = new GPEnvironmentManagerClass();

                var xy = FunctionFactoryClass.Instance.GetFunction("SetupStoreByXYData");
                // The message at index 1 matches the position of the latitude field among the
                // values; that field, LATITUDE, is not a column of t.csv.
                var noField = xy.Validate(TestData.Values(xy, data.PathOf("t.csv"), "LATITUDE", "LON", "NAME", "CREATE_NEW", "SID", data.PathOf("o.shp")), false, env);
                Assert.Contains("LATITUDE", noField.GetMessage(1).Description);

                var table = FunctionFactoryClass.Instance.GetFunction("SetupStoreByTable");
                // CREATE_NEW with an ID field that t.csv already has must fail; 80004 is looked
                // for both in the error text and in each message's error code.
                var takenName = TestData.Execute(table, TestData.Values(table, data.PathOf("t.csv"), locator, "Address STREET", "NAME", "CREATE_NEW", "ID", data.PathOf("o2.shp")));
                Assert.Contains("80004", TestData.Errors(takenName) + string.Join(",", Enumerable.Range(0, takenName.Count).Select(i => takenName.GetMessage(i).ErrorCode)));

                var address = FunctionFactoryClass.Instance.GetFunction("CreateStoreWithAddressData");
                // A locator path that does not exist must give an error and must leave no output
                // shapefile behind.
                var noLocator = TestData.Execute(address, TestData.Values(address, data.PathOf("none.loc"), "Address=100 Main St", data.PathOf("o3.shp")));
                Assert.NotEqual("", TestData.Errors(noLocator));
                Assert.False(File.Exists(data.PathOf("o3.shp")));

                var profile = FunctionFactoryClass.Instance.GetFunction("SetupCustomersByTable");
                // With true as the sixth value and P1 as the tenth, the customer table tool must
                // report an error.
                var noCreator = TestData.Execute(profile, TestData.Values(profile, data.PathOf("t.csv"), locator, "Address STREET", "NAME", "false", "true", "#", data.PathOf("o4.shp"), "#", "P1"));
                Assert.NotEqual("", TestData.Errors(noCreator));
            }
        }
    }
}
