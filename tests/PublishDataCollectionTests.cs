/*
 * Checks the data collection publishing tool end to end. Each test builds a shapefile in a
 * TestData folder and redirects the portal content setting to a folder there through a
 * RegistryScope. It then runs the tool from the function factory and reads back the .item files
 * and the metadata.xml it writes. The first test follows the chosen variables into the
 * collection's field list. The second uses a layer that lies in the default data set's folder.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>Publishing a layer's variables as a data collection to the portal (kept in a folder of the test).</summary>
    public class PublishDataCollectionTests
    {
        [Fact]
        public void TheLayerIsPublishedAndTheCollectionNamesTheChosenFieldsOfTheService()
        {
            // The usings dispose in reverse order, so the registry setting is put back before the
            // test data goes away.
            using (var data = new TestData())
            using (new RegistryScope().Set("Properties", "PortalContentDir", data.PathOf("portal")))
            {
                // The two doubles can become variables, while the string field NAME is there to
                // show that non-numeric fields are dropped from the collection.
                var fc = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                    ("POP", esriFieldType.esriFieldTypeDouble), ("INCOME", esriFieldType.esriFieldTypeDouble), ("NAME", esriFieldType.esriFieldTypeString));
                // Values follow the field order: POP 100, INCOME 5, NAME "a", on a square 0.1
                // degree wide.
                TestData.Add(fc, TestData.Polygon(TestData.SR(4326), -118.3, 34.0, -118.2, 34.0, -118.2, 34.1, -118.3, 34.1), 100.0, 5.0, "a");
                DataStore.SaveAll();
                var tool = FunctionFactoryClass.Instance.GetFunction("PublishDataCollection");
                // The variable list is semicolon separated, each entry starting with the field and
                // then its alias. "My Areas" is the title, and each "#" leaves that parameter
                // unset.
                var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("Areas.shp"), "#",
                    "POP Population SUM POP NONE NUMERIC COUNT;NAME Name SUM POP NONE STRING COUNT", "true", "#", "My Areas", "#"));
                Assert.Equal("", TestData.Errors(messages));

                // Each item file is read as lines because its settings are key=value lines, and
                // the checks match whole lines.
                var items = Directory.GetFiles(data.PathOf("portal"), "*.item").Select(f => File.ReadAllLines(f)).ToList();
                var service = items.Single(i => i.Contains("type=Feature Service"));
                // The space in the title "My Areas" is stored as an underscore.
                Assert.Contains("title=My_Areas", service);
                Assert.Contains("access=org", service);
                // The search covers every subfolder, and Single fails unless exactly one
                // metadata.xml was written.
                var collection = Directory.GetFiles(data.PathOf("portal"), "metadata.xml", SearchOption.AllDirectories).Single();
                var fields = XDocument.Load(collection).Root.Element("Calculator").Elements("Field").ToList();
                // NAME is no numeric variable of the layer, so it is left out.
                Assert.Equal(new[] { "POP" }, fields.Select(f => (string)f.Attribute("Name")));
                Assert.Equal("Population", (string)fields[0].Attribute("Alias"));
                Assert.EndsWith("/FeatureServer/0", (string)XDocument.Load(collection).Root.Element("Calculator").Attribute("Url"));
                // Replacing the "/FeatureServer/0" tail with "/x" lets GetDirectoryName return the
                // folder that holds FeatureServer, where a copy of the layer named after the title
                // must lie.
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(((string)XDocument.Load(collection).Root.Element("Calculator").Attribute("Url")).Replace("/FeatureServer/0", "/x")), "My_Areas.shp")));
            }
        }

        [Fact]
        public void ALayerOfTheDataFolderIsPublished()
        {
            // The default data set PUBTEST names the test folder itself as its demography folder,
            // so Blocks.shp lies inside the data set.
            using (var data = new TestData())
            using (new RegistryScope().Set("Properties", "PortalContentDir", data.PathOf("portal")).Set("Properties", "Default Dataset ID", "PUBTEST")
                .Set(@"Datasets\PUBTEST", "DemographyDataDir1", data.Folder))
            {
                // The variables file lists POP as a SUM variable, so the layer's only field
                // matches a known variable.
                File.WriteAllLines(data.PathOf("variables.csv"), new[] { "NAME,ALIAS,TYPE", "POP,Population,SUM" });
                var fc = data.CreateFeatureClass("Blocks", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("POP", esriFieldType.esriFieldTypeDouble));
                TestData.Add(fc, TestData.Polygon(TestData.SR(4326), -118.3, 34.0, -118.2, 34.0, -118.2, 34.1, -118.3, 34.1), 100.0);
                DataStore.SaveAll();
                var tool = FunctionFactoryClass.Instance.GetFunction("PublishDataCollection");
                // Only the field name is given in the variable entry, and each "#" part is left
                // unset.
                var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("Blocks.shp"), "#", "POP # # # # NUMERIC COUNT", "true", "#", "Blocks", "#"));
                Assert.Equal("", TestData.Errors(messages));
                // Exactly two item files must be written to the portal folder.
                Assert.Equal(2, Directory.GetFiles(data.PathOf("portal"), "*.item").Length);
            }
        }
    }
}
