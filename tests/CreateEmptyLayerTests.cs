/*
 * Checks the tools that create empty store and customer layers. The execution tests cover the
 * schema built from a field list, the metadata and layer file kept with it, and the shapefile
 * header. The validation tests cover the parameter checks that Validate makes on its own. Each
 * execution test writes into its own TestData folder and reopens the result through DataStore. The
 * validation tests never execute, so their /tmp paths are never created, and the messages they
 * check are read by the index of the parameter they concern.
 */
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    public class CreateEmptyLayerTests
    {
        /// <summary>
        /// Each entry gives a name, a type and a length, and may add further values and an alias;
        /// here SALES adds 2 and the alias Annual sales.
        /// </summary>
        private const string Fields = "STORE_ID,String,12;NAME,String,40;SALES,Double,12,2,Annual sales;VISITS,Integer,9";

        [Fact]
        public void StoreLayerHasTheDefinedFieldsAndItsMetadata()
        {
            using (var data = new TestData())
            {
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateEmptyStoreLayer");
                // The parameters by position are the output path, the field list, the name field
                // and the ID field.
                var values = TestData.Values(tool, data.PathOf("Stores.shp"), Fields, "NAME", "STORE_ID");

                var messages = TestData.Execute(tool, values);

                Assert.Equal("", TestData.Errors(messages));
                var fc = DataStore.OpenPath(data.PathOf("Stores.shp"));
                Assert.Equal(esriGeometryType.esriGeometryPoint, fc.ShapeType);
                Assert.Equal(0, fc.FeatureCount(null));
                var store = fc.Fields.get_Field(fc.FindField("STORE_ID"));
                Assert.Equal(12, store.Length);
                var sales = fc.Fields.get_Field(fc.FindField("SALES"));
                Assert.Equal(esriFieldType.esriFieldTypeDouble, sales.Type);
                Assert.Equal("Annual sales", sales.AliasName);
                // ST_DESC is not in the field list: the store tool adds it as a 255-character
                // field and records it as the long description field.
                Assert.Equal(255, fc.Fields.get_Field(fc.FindField("ST_DESC")).Length);
                var md = new MetadataValues((IFeatureClass)fc);
                Assert.Equal("STORE_ID", md.IDField);
                Assert.Equal("NAME", md.NameField);
                Assert.Equal("ST_DESC", md.LongDescriptionFieldName);
                var layerFile = new LayerFileClass();
                layerFile.Open(data.PathOf("Stores.lyr"));
                // The layer file is written beside the shapefile, and its layer takes the name of
                // the folder that holds it.
                Assert.Equal(System.IO.Path.GetFileName(data.Folder), layerFile.Layer.Name);
                Assert.IsAssignableFrom<ISimpleRenderer>(((IGeoFeatureLayer)layerFile.Layer).Renderer);
            }
        }

        [Fact]
        public void EmptyLayerHeaderGivesTheFileLength()
        {
            using (var data = new TestData())
            {
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateEmptyStoreLayer");
                TestData.Execute(tool, TestData.Values(tool, data.PathOf("Stores.shp"), "STORE_ID,String,12", "STORE_ID", "STORE_ID"));

                foreach (var ext in new[] { ".shp", ".shx" })
                {
                    var bytes = System.IO.File.ReadAllBytes(data.PathOf("Stores" + ext));
                    // Bytes 24 to 27 of a .shp or .shx header hold the file length as a big-endian
                    // count of 16-bit words. With no records each file is just its 100-byte
                    // header, so the value is 50.
                    Assert.Equal(bytes.Length / 2, bytes[24] << 24 | bytes[25] << 16 | bytes[26] << 8 | bytes[27]);
                }
            }
        }

        [Fact]
        public void CustomerLayerInAGeodatabaseHasALinkFieldAndNoDescription()
        {
            using (var data = new TestData())
            {
                var tool = FunctionFactoryClass.Instance.GetFunction("CreateEmptyCustomerLayer");
                // A field may leave out its type, as NAME does here. For the customer tool the
                // fourth value becomes the link field, not an ID field.
                var values = TestData.Values(tool, data.PathOf("c.gdb/Customers"), "CUST_ID,String,10;NAME;STORE_ID,String,12", "NAME", "STORE_ID");

                var messages = TestData.Execute(tool, values);

                Assert.Equal("", TestData.Errors(messages));
                var fc = DataStore.OpenPath(data.PathOf("c.gdb/Customers"));
                Assert.Equal(-1, fc.FindField("ST_DESC"));
                // In a file geodatabase the object ID field is OBJECTID, and no ST_DESC is added.
                Assert.Equal("OBJECTID", fc.OIDFieldName);
                var md = new MetadataValues((IFeatureClass)fc);
                Assert.Equal("STORE_ID", md.LinkField);
                Assert.Equal("", md.IDField);
            }
        }

        [Fact]
        public void NameOrIdFieldOutsideTheCollectionIsRefused()
        {
            var tool = FunctionFactoryClass.Instance.GetFunction("CreateEmptyStoreLayer");
            // NAME is not in the one-field list, so message 2, for the name field, is an error,
            // while message 3, for STORE_ID, is not.
            var values = TestData.Values(tool, "/tmp/x.shp", "STORE_ID,String,12", "NAME", "STORE_ID");

            var messages = tool.Validate(values, true, new GPEnvironmentManagerClass());

            Assert.True(messages.GetMessage(2).IsError());
            Assert.False(messages.GetMessage(3).IsError());
        }

        [Fact]
        public void PictureSymbolNeedsAnExistingImage()
        {
            var tool = FunctionFactoryClass.Instance.GetFunction("CreateEmptyStoreLayer");
            // With the fifth value true and '#' given as the image, message 5, for the image path,
            // is an error.
            var noFile = TestData.Values(tool, "/tmp/x.shp", "STORE_ID", "STORE_ID", "STORE_ID", "true", "#", "16");
            Assert.True(tool.Validate(noFile, true, new GPEnvironmentManagerClass()).GetMessage(5).IsError());

            tool = FunctionFactoryClass.Instance.GetFunction("CreateEmptyStoreLayer");
            var missing = TestData.Values(tool, "/tmp/x.shp", "STORE_ID", "STORE_ID", "STORE_ID", "true", "/nonexistent/logo.png", "16");
            // A path that does not exist is named in the message text.
            Assert.Contains("/nonexistent/logo.png", tool.Validate(missing, true, new GPEnvironmentManagerClass()).GetMessage(5).Description);

            tool = FunctionFactoryClass.Instance.GetFunction("CreateEmptyStoreLayer");
            var off = TestData.Values(tool, "/tmp/x.shp", "STORE_ID", "STORE_ID", "STORE_ID", "false", "#", "16");
            var messages = tool.Validate(off, true, new GPEnvironmentManagerClass());
            Assert.False(messages.GetMessage(5).IsError());
            // With the switch false, the image is not checked and its parameter is disabled.
            Assert.False(((IGPParameter)off.get_Element(5)).Enabled);
        }
    }
}
