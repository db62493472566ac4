/*
 * Checks the project publishing tool against a portal kept in a test folder. MapDocument writes
 * the Areas shapefile and a plain text file with the .mxd extension that lists it, and Portal
 * points the portal content and install settings at test locations. Publish runs the tool and
 * reads the new item's ID from its output parameter. The first test follows that ID to the item
 * file, the copied shapefile and the FeatureServer.json layer and relationship IDs. The second
 * checks the errors reported, and the files left behind, when the map is empty and when the group
 * already exists.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>Publishing the layers of a map document as a project to the portal (kept in a folder of the test).</summary>
    public class PublishProjectTests
    {
        /// <summary>
        /// Always creates the Areas shapefile, so a later run can reuse it. Without a layer the map
        /// file is left empty, which is the failing case.
        /// </summary>
        private static string MapDocument(TestData data, bool withLayer)
        {
            var fc = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("NAME", esriFieldType.esriFieldTypeString));
            TestData.Add(fc, TestData.Polygon(TestData.SR(4326), -118.3, 34.0, -118.2, 34.0, -118.2, 34.1, -118.3, 34.1), "a");
            DataStore.SaveAll();
            // Each map line reads name|folder|dataset, separated by pipes.
            File.WriteAllText(data.PathOf("Project.mxd"), withLayer ? "Areas|" + data.Folder + "|Areas\n" : "");
            return data.PathOf("Project.mxd");
        }

        /// <summary>The portal in a folder of the test; the product installed where the tests run (the tests may run from a copy).</summary>
        private static RegistryScope Portal(TestData data)
        {
            // The install directory is the AppDomain base directory, which is the folder the test
            // assembly runs from.
            return new RegistryScope().Set("Properties", "PortalContentDir", data.PathOf("portal"))
                .Set("Properties", "InstallDir", System.AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// The values given are the map, the "Stores" owner folder, "My Hosted Services", the
        /// service name "StoresService" and the title "Stores project".
        /// </summary>
        private static IGPMessages Publish(string map, out string itemID)
        {
            var tool = FunctionFactoryClass.Instance.GetFunction("GPPublishProjectFromMap");
            var parameters = TestData.Values(tool, map, "Stores", "My Hosted Services", "StoresService", "Stores project");
            var messages = TestData.Execute(tool, parameters);
            // The item ID comes back in the sixth parameter, index 5, which follows the five
            // values given.
            var output = ((IGPParameter)parameters.get_Element(5)).Value;
            // A failed run leaves no value, so itemID becomes "" and the failure test can compare
            // it.
            itemID = output == null ? "" : output.GetAsText();
            return messages;
        }

        [Fact]
        public void TheMapIsPublishedAsTheProjectServiceWithTheProjectLayersAndTheirRelationships()
        {
            using (var data = new TestData())
            using (Portal(data))
            {
                string itemID;
                Assert.Equal("", TestData.Errors(Publish(MapDocument(data, true), out itemID)));

                var portal = data.PathOf("portal");
                // Exactly one group file must exist, and its name without extension is the ID that
                // the item's groups line refers to.
                var group = Directory.GetFiles(portal, "*.group").Single();
                var item = File.ReadAllLines(Path.Combine(portal, itemID + ".item"));
                Assert.Contains("title=Stores project", item);
                Assert.Contains("ownerFolder=Stores", item);
                Assert.Contains("groups=" + Path.GetFileNameWithoutExtension(group), item);
                Assert.Contains("access=private", item);
                Assert.True(File.Exists(Path.Combine(portal, itemID, "Areas.shp")));

                // JavaScriptSerializer yields Dictionary<string, object> for JSON objects,
                // object[] for arrays and boxed int for whole numbers, hence the casts and the int
                // 10000.
                var definition = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(portal, itemID, "FeatureServer.json")));
                Assert.Equal(10000, definition["maxRecordCount"]);
                // The service holds Sites and Trade Areas layers as well as Areas, although the
                // map lists only Areas.
                var layers = ((object[])definition["layers"]).Cast<Dictionary<string, object>>().ToDictionary(l => (string)l["name"]);
                var table = ((object[])definition["tables"]).Cast<Dictionary<string, object>>().Single();
                // Areas, Sites and Trade Areas take IDs 0, 1 and 2, and the table follows as 3.
                Assert.Equal(new object[] { 0, 1, 2 }, new[] { layers["Areas"]["id"], layers["Sites"]["id"], layers["Trade Areas"]["id"] });
                Assert.Equal(3, table["id"]);
                // The positional references of the relationships name the IDs the service gave the added layers.
                var related = ((object[])layers["Sites"]["relationships"]).Cast<Dictionary<string, object>>().Select(r => r["relatedTableId"]);
                // Sites relates to Trade Areas (2) and to the table (3), and the table relates
                // back to Sites (1).
                Assert.Equal(new object[] { 2, 3 }, related);
                Assert.Equal(1, ((object[])table["relationships"]).Cast<Dictionary<string, object>>().Single()["relatedTableId"]);
            }
        }

        [Fact]
        public void AFailedPublishOrAnExistingProjectGroupIsReportedAndWhatWasMadeIsRemoved()
        {
            using (var data = new TestData())
            using (Portal(data))
            {
                string itemID;
                // The map holds no layers: the publishing tool fails and the project group is deleted again.
                var messages = Publish(MapDocument(data, false), out itemID);
                Assert.Equal("The map has no layers to publish\n", TestData.Errors(messages));
                // GetFiles looks only at the top folder: neither a group file nor an item file may
                // remain there.
                Assert.Empty(Directory.GetFiles(data.PathOf("portal")));
                Assert.Equal("", itemID);

                // The map is rewritten with the Areas layer, and the shapefile written by
                // MapDocument is reused.
                File.WriteAllText(data.PathOf("Project.mxd"), "Areas|" + data.Folder + "|Areas\n");
                Assert.Equal("", TestData.Errors(Publish(data.PathOf("Project.mxd"), out itemID)));
                // A second publish with the same names meets the group made by the first run and
                // fails. Only the first run's item file remains.
                Assert.Equal("Failed to create Stores group\n", TestData.Errors(Publish(data.PathOf("Project.mxd"), out itemID)));
                Assert.Single(Directory.GetFiles(data.PathOf("portal"), "*.item"));
            }
        }
    }
}
