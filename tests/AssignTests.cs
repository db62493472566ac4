/*
 * Tests for the customer assignment tools. Each test builds small point or polygon shapefiles in a
 * fresh TestData workspace, runs a tool on them, then opens the output by path to check which
 * store each customer got. Tools run by name through the shared function factory instance, or as a
 * GPSOLAPBasedAssign made directly. Every parameter is passed as a string in the tool's parameter
 * order. Links and TestData.Features read the result back, keyed by the CUST field.
 * DataStore.SaveAll runs after rows or metadata are added and before a tool or layer file reads
 * the shapefile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The customer assignment tools on small stores, trade areas and customers made for each test.</summary>
    public class AssignTests
    {
        /// <summary>
        /// Three stores in WGS 1984 (code 4326), with ids S1, S2 and S3 in STORE_ID; their spacing
        /// decides the nearest-store answers the tests expect.
        /// </summary>
        private static IFeatureClass Stores(TestData data)
        {
            var fc = data.CreateFeatureClass("Stores", esriGeometryType.esriGeometryPoint, TestData.SR(4326),
                ("STORE_ID", esriFieldType.esriFieldTypeString));
            TestData.Add(fc, TestData.Point(-118.25, 34.05), "S1");
            TestData.Add(fc, TestData.Point(-118.20, 34.07), "S2");
            TestData.Add(fc, TestData.Point(-118.35, 34.10), "S3");
            return fc;
        }

        /// <summary>Customers C1 .. C4 with the store they shop at in SHOP.</summary>
        private static IFeatureClass Customers(TestData data)
        {
            var fc = data.CreateFeatureClass("Customers", esriGeometryType.esriGeometryPoint, TestData.SR(4326),
                ("CUST", esriFieldType.esriFieldTypeString), ("SHOP", esriFieldType.esriFieldTypeString));
            // SHOP deliberately disagrees with the nearest store for C2, C3 and C4, so the tests
            // can tell location-based links from copied ones. For example, C4 is 0.0235 degrees of
            // longitude from S1 and 0.0265 from S2, at the same 0.01 of latitude, so S1 is nearer
            // although SHOP says S2.
            TestData.Add(fc, TestData.Point(-118.26, 34.05), "C1", "S1");
            TestData.Add(fc, TestData.Point(-118.22, 34.068), "C2", "S1");
            TestData.Add(fc, TestData.Point(-118.60, 34.30), "C3", "S2");
            TestData.Add(fc, TestData.Point(-118.2265, 34.06), "C4", "S2");
            return fc;
        }

        /// <summary>
        /// TestData.Values turns the strings into the tool's parameter values in declaration order,
        /// and the messages returned are checked with TestData.Errors.
        /// </summary>
        private static IGPMessages Run(string tool, params string[] values)
        {
            var function = FunctionFactoryClass.Instance.GetFunction(tool);
            return TestData.Execute(function, TestData.Values(function, values));
        }

        /// <summary>The value of the field for each customer, by its CUST.</summary>
        private static Dictionary<string, object> Links(string path, string field)
        {
            // Reads every row, since the filter is null. Rows sharing a CUST overwrite each other,
            // so only the last one's value is kept.
            IFeatureClass fc = DataStore.OpenPath(path);
            var result = new Dictionary<string, object>();
            var cursor = fc.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                result[(string)f.get_Value(fc.FindField("CUST"))] = f.get_Value(fc.FindField(field));
            return result;
        }

        [Fact]
        public void ByLocationWritesTheNearestStoreIntoANewFeatureClass()
        {
            using (var data = new TestData())
            {
                Stores(data);
                Customers(data);
                // Arguments are stores, their id field, customers, the selection flag, CREATE_NEW,
                // the link field name, the write-to-new-class flag and the output path.
                var messages = Run("AssignCustomersByLocation", data.PathOf("Stores.shp"), "STORE_ID", data.PathOf("Customers.shp"),
                    "false", "CREATE_NEW", "NEAREST", "true", data.PathOf("Out.shp"));

                Assert.Equal("", TestData.Errors(messages));
                var links = Links(data.PathOf("Out.shp"), "NEAREST");
                // C2 gets S2 and C4 gets S1, unlike their SHOP values, which shows the link comes
                // from position.
                Assert.Equal(new object[] { "S1", "S2", "S3", "S1" }, new[] { "C1", "C2", "C3", "C4" }.Select(c => links[c]));
                // The output's metadata records which field holds the link.
                Assert.Equal("NEAREST", new MetadataValues(DataStore.OpenPath(data.PathOf("Out.shp"))).LinkField);
                Assert.False(Links(data.PathOf("Customers.shp"), "SHOP").ContainsKey("NEAREST"));
            }
        }

        [Fact]
        public void ByLocationInPlaceReplacesAFieldOfTheLinkName()
        {
            using (var data = new TestData())
            {
                Stores(data);
                Customers(data);
                // With the new-class flag false and output "#", the tool writes into Customers.shp
                // itself, overwriting the existing SHOP field.
                var messages = Run("AssignCustomersByLocation", data.PathOf("Stores.shp"), "STORE_ID", data.PathOf("Customers.shp"),
                    "false", "CREATE_NEW", "SHOP", "false", "#");

                Assert.Equal("", TestData.Errors(messages));
                var links = Links(data.PathOf("Customers.shp"), "SHOP");
                Assert.Equal(new object[] { "S1", "S2", "S3", "S1" }, new[] { "C1", "C2", "C3", "C4" }.Select(c => links[c]));
            }
        }

        [Fact]
        public void ByTradeAreaTakesTheHoldingAreaOfTheNearestCentroidAndLeavesOthersEmpty()
        {
            using (var data = new TestData())
            {
                var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                    ("STORE_ID", esriFieldType.esriFieldTypeString));
                var sr = TestData.SR(4326);
                // S1's square spans longitude -118.28 to -118.22 and latitude 34.03 to 34.07, so
                // its centroid is (-118.25, 34.05). S2's spans -118.23 to -118.17 and 34.05 to
                // 34.09, so its centroid is (-118.20, 34.07). They overlap between -118.23 and
                // -118.22.
                TestData.Add(areas, TestData.Polygon(sr, -118.28, 34.03, -118.28, 34.07, -118.22, 34.07, -118.22, 34.03, -118.28, 34.03), "S1");
                TestData.Add(areas, TestData.Polygon(sr, -118.23, 34.05, -118.23, 34.09, -118.17, 34.09, -118.17, 34.05, -118.23, 34.05), "S2");
                Customers(data);
                var messages = Run("AssignCustomersByTA", data.PathOf("Areas.shp"), "STORE_ID", data.PathOf("Customers.shp"),
                    "false", "CREATE_NEW", "TA_ID", "true", data.PathOf("Out.shp"));

                Assert.Equal("", TestData.Errors(messages));
                var links = Links(data.PathOf("Out.shp"), "TA_ID");
                Assert.Equal("S1", links["C1"]);
                Assert.Equal("S2", links["C2"]);   // in both areas, nearer the centroid of S2's
                Assert.Equal("S1", links["C4"]);   // in both areas, nearer the centroid of S1's
                // C3 lies outside both squares, so its link may come back as null, DBNull or an
                // empty string.
                Assert.True(links["C3"] == null || links["C3"] is DBNull || (string)links["C3"] == "");
            }
        }

        [Fact]
        public void ByIDDrawsTheCustomersByTheirLinkField()
        {
            using (var data = new TestData())
            {
                Customers(data);
                // Arguments are customers, the link field, the write-to-new-class flag and the
                // output. The test expects a layer file Out.lyr beside Out.shp.
                var messages = Run("AssignCustomersByID", data.PathOf("Customers.shp"), "SHOP", "true", data.PathOf("Out.shp"));

                Assert.Equal("", TestData.Errors(messages));
                var layerFile = new ESRI.ArcGIS.Carto.LayerFileClass();
                layerFile.Open(data.PathOf("Out.lyr"));
                var renderer = (ESRI.ArcGIS.Carto.IUniqueValueRenderer)((ESRI.ArcGIS.Carto.IGeoFeatureLayer)layerFile.Layer).Renderer;
                Assert.Equal("SHOP", renderer.get_Field(0));
                // SHOP holds only S1 and S2, giving two unique values in the renderer.
                Assert.Equal(2, renderer.ValueCount);
                Assert.Equal("SHOP", new MetadataValues(DataStore.OpenPath(data.PathOf("Out.shp"))).LinkField);
                // All four customers are copied to the output.
                Assert.Equal(4, Links(data.PathOf("Out.shp"), "SHOP").Count);
            }
        }

        /// <summary>Customers whose spending is split by store (SPEND_S1, SPEND_S2), with the SOLAP metadata saying so.</summary>
        private static IFeatureClass SplitCustomers(TestData data, bool withMetadata = true)
        {
            var fc = data.CreateFeatureClass("Split", esriGeometryType.esriGeometryPoint, TestData.SR(4326),
                ("CUST", esriFieldType.esriFieldTypeString), ("SPEND_S1", esriFieldType.esriFieldTypeDouble), ("SPEND_S2", esriFieldType.esriFieldTypeDouble));
            TestData.Add(fc, TestData.Point(-118.26, 34.05), "C1", 40.0, 5.0);
            TestData.Add(fc, TestData.Point(-118.21, 34.07), "C2", 10.0, 25.0);
            TestData.Add(fc, TestData.Point(-118.30, 34.09), "C3", 0.0, 0.0);
            if (withMetadata)
            {
                // The SOLAP entry defines a Stores dimension with a Chain level at depth 0 and a
                // Store level at depth 1. Its members are ALL (alias CHAIN) at depth 0, and S1 and
                // S2 at depth 1. The SPEND field lies on that dimension, matching the SPEND_S1 and
                // SPEND_S2 columns.
                var md = (IMetadata)fc;
                var p = md.Metadata;
                p.SetProperty("Esri/BusinessAnalyst/SOLAP", "<solap><dimension name=\"Stores\"><level name=\"Chain\" depth=\"0\"/><level name=\"Store\" depth=\"1\"/>"
                    + "<member name=\"ALL\" alias=\"CHAIN\" depth=\"0\"/><member name=\"S1\" alias=\"Store 1\" depth=\"1\"/><member name=\"S2\" alias=\"Store 2\" depth=\"1\"/></dimension>"
                    + "<field name=\"SPEND\" alias=\"Spend\" dimension=\"Stores\"/></solap>");
                // The changed property set is written back through the Metadata setter.
                md.Metadata = p;
            }
            DataStore.SaveAll();
            return fc;
        }

        [Fact]
        public void BySOLAPAssignsTheStoreOfTheHighestScoreAndTheFirstMemberWhenNoneScores()
        {
            using (var data = new TestData())
            {
                SplitCustomers(data);
                // The first "true" asks for one store per customer. For C1, Try gives 40*2-10 = 70
                // for S1 and 5*2-10 = 0 for S2, so Store 1. For C2 it gives 10 and 40, so Store 2.
                // For C3 both are -10, so no store scores and the first member's alias, CHAIN, is
                // used. Outputs use member aliases.
                var messages = Run("AssignCustomersBySOLAP", data.PathOf("Split.shp"), "Stores", "Store", "CREATE_NEW", "MAIN",
                    "Try = SPEND * 2 - 10", "true", "true", data.PathOf("Out.shp"));

                Assert.Equal("", TestData.Errors(messages));
                var links = Links(data.PathOf("Out.shp"), "MAIN");
                Assert.Equal(new object[] { "Store 1", "Store 2", "CHAIN" }, new[] { "C1", "C2", "C3" }.Select(c => links[c]));
            }
        }

        [Fact]
        public void BySOLAPToSeveralStoresGivesOneCustomerRowForEachScoringStoreBestFirst()
        {
            using (var data = new TestData())
            {
                SplitCustomers(data);
                // With one store each set to "false", every store with a positive score gets its
                // own row, best first. C1 scores 34 and -1, giving Store 1 only. C2 scores 4 and
                // 19, giving Store 2, then Store 1. C3 scores -6 twice and falls back to CHAIN.
                var messages = Run("AssignCustomersBySOLAP", data.PathOf("Split.shp"), "Stores", "Store", "CREATE_NEW", "MAIN",
                    "x = SPEND - 6\nTry = x", "false", "true", data.PathOf("Out.shp"));

                Assert.Equal("", TestData.Errors(messages));
                IFeatureClass fc = DataStore.OpenPath(data.PathOf("Out.shp"));
                var rows = new List<string>();
                var cursor = fc.Search(null, false);
                for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                    rows.Add(f.get_Value(fc.FindField("CUST")) + ":" + f.get_Value(fc.FindField("MAIN")));
                Assert.Equal(new[] { "C1:Store 1", "C2:Store 2", "C2:Store 1", "C3:CHAIN" }, rows);
            }
        }

        [Fact]
        public void BySOLAPRefusesCustomersWithoutSOLAPMetadataAndLevelsWithoutStores()
        {
            using (var data = new TestData())
            {
                SplitCustomers(data, withMetadata: false);
                var messages = Run("AssignCustomersBySOLAP", data.PathOf("Split.shp"), "Stores", "Store", "CREATE_NEW", "MAIN",
                    "Try = SPEND", "true", "true", data.PathOf("Out.shp"));
                // Without the SOLAP metadata the tool reports message code 80048.
                Assert.Contains("80048", TestData.Errors(messages));
            }
            using (var data = new TestData())
            {
                SplitCustomers(data);
                var messages = Run("AssignCustomersBySOLAP", data.PathOf("Split.shp"), "Stores", "Region", "CREATE_NEW", "MAIN",
                    "Try = SPEND", "true", "true", data.PathOf("Out.shp"));
                // Region is no level of the Stores dimension, and the tool reports code 80172.
                Assert.Contains("80172", TestData.Errors(messages));
            }
        }

        [Fact]
        public void WrongInputsGiveTheToolsMessages()
        {
            using (var data = new TestData())
            {
                Stores(data);
                Customers(data);
                // A missing link field is named in the error text.
                var missing = Run("AssignCustomersByID", data.PathOf("Customers.shp"), "NOPE", "true", data.PathOf("Out.shp"));
                Assert.Contains("NOPE", TestData.Errors(missing));

                // Point stores passed as trade areas are refused with a message mentioning
                // polygon.
                var areasArePoints = Run("AssignCustomersByTA", data.PathOf("Stores.shp"), "STORE_ID", data.PathOf("Customers.shp"),
                    "false", "CREATE_NEW", "TA_ID", "true", data.PathOf("Out.shp"));
                Assert.Contains("polygon", TestData.Errors(areasArePoints));
            }
        }

        [Fact]
        public void ByLocationInPlaceOverTheSelectionAssignsTheSelectedCustomersOnly()
        {
            using (var data = new TestData())
            {
                Stores(data);
                Customers(data);
                DataStore.SaveAll();
                // The layer file is plain text giving name, source and selected feature ids. The
                // ids 1 and 3 pick C2 and C4, the second and fourth rows, as the assertions below
                // show.
                System.IO.File.WriteAllText(data.PathOf("Customers.lyr"), "name=Customers\nsource=" + data.PathOf("Customers.shp") + "\nselection=1,3\n");
                // The selection flag is "true", so only the layer's selected customers are
                // assigned, in place, into a new NEAREST field.
                var messages = Run("AssignCustomersByLocation", data.PathOf("Stores.shp"), "STORE_ID", data.PathOf("Customers.lyr"),
                    "true", "CREATE_NEW", "NEAREST", "false", "#");

                Assert.Equal("", TestData.Errors(messages));
                var links = Links(data.PathOf("Customers.shp"), "NEAREST");
                Assert.Equal(new object[] { "S2", "S1" }, new[] { "C2", "C4" }.Select(c => links[c]));
                // Unselected customers are left with an empty NEAREST value.
                Assert.True(new[] { "C1", "C3" }.All(c => links[c] == null || links[c] is DBNull || (string)links[c] == ""));
            }
        }

        /// <summary>Customers C1 (spend 40, 5) and C2 (10, 25) with Split's SOLAP metadata, in a class whose fields come in the order given ("Shape" the point).</summary>
        private static string Reordered(TestData data, string name, params string[] order)
        {
            // Fields are added in the order given, so the shape column's position can be moved.
            // CUST is a string of length 50, and every other non-Shape name is a double.
            IFieldsEdit fields = new FieldsClass();
            foreach (var n in order)
                fields.AddField(n == "Shape" ? new FieldClass { Name = n, Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPoint, SpatialReference = TestData.SR(4326) } }
                    : new FieldClass { Name = n, Type = n == "CUST" ? esriFieldType.esriFieldTypeString : esriFieldType.esriFieldTypeDouble, Length = n == "CUST" ? 50 : 0 });
            var fc = data.Workspace.CreateFeatureClass(name, fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            ((IMetadata)fc).Metadata = ((IMetadata)SplitCustomers(data)).Metadata;
            var values = new Dictionary<string, object[]> { { "CUST", new object[] { "C1", "C2" } }, { "SPEND_S1", new object[] { 40.0, 10.0 } }, { "SPEND_S2", new object[] { 5.0, 25.0 } } };
            for (int c = 0; c < 2; c++)
                TestData.Add(fc, TestData.Point(-118.26 + c * 0.05, 34.05), order.Where(n => n != "Shape").Select(n => values[n][c]).ToArray());
            DataStore.SaveAll();
            return data.PathOf(name + ".shp");
        }

        /// <summary>Runs the SOLAP tool (one store each, score SPEND) into a new class; its rows as CUST:SPEND_S1:SPEND_S2:MAIN.</summary>
        private static IEnumerable<string> BySOLAP(IGPFunction tool, string input, string output)
        {
            // The arguments ask for one store per customer, scored by SPEND, written to a new
            // class with link field MAIN.
            Assert.Equal("", TestData.Errors(TestData.Execute(tool, TestData.Values(tool, input, "Stores", "Store", "CREATE_NEW", "MAIN", "Try = SPEND", "true", "true", output))));
            // Each output row is joined by field name, so a field written under the wrong name or
            // position shows as a mismatched value.
            return TestData.Features(output).Select(f => string.Join(":", new[] { "CUST", "SPEND_S1", "SPEND_S2", "MAIN" }.Select(n => TestData.Value(f, n))));
        }

        [Fact]
        public void BySOLAPIntoANewFeatureClassKeepsEachFieldWhenTheCustomersHaveTheirShapeLast()
        {
            using (var data = new TestData())
            {
                var input = Reordered(data, "Last", "CUST", "SPEND_S1", "SPEND_S2", "Shape");
                // With Shape last, each attribute must still land under its own name; C1 scores 40
                // against 5 and gets Store 1.
                Assert.Equal(new[] { "C1:40:5:Store 1", "C2:10:25:Store 2" }, BySOLAP(new dalraRa.GpFunctions.GPSOLAPBasedAssign(), input, data.PathOf("Out.shp")));
            }
        }

        [Fact]
        public void BySOLAPRunAgainOnCustomersWithTheirFieldsInAnotherOrderKeepsEachField()
        {
            using (var data = new TestData())
            {
                var input = Reordered(data, "Other", "Shape", "SPEND_S1", "SPEND_S2", "CUST");
                var tool = new dalraRa.GpFunctions.GPSOLAPBasedAssign();
                // The same tool instance runs twice: first on Split.shp, then on the reordered
                // Other class. The second output must follow the new input's field layout, not the
                // first run's.
                BySOLAP(tool, data.PathOf("Split.shp"), data.PathOf("Out1.shp"));
                Assert.Equal(new[] { "C1:40:5:Store 1", "C2:10:25:Store 2" }, BySOLAP(tool, input, data.PathOf("Out2.shp")));
            }
        }
    }
}
