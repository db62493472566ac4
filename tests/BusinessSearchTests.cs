/*
 * Builds a small business data folder (point listings, a places table of states, cities and ZIP
 * codes, a busmetadata.xml naming them, two area polygons) and drives the BusinessSearch tool
 * through it. Search validates the values first and, on the first validation error, returns its
 * text without executing. Otherwise it executes and reads back the company names from the output
 * in written order. The tests cover searches within polygons, chosen places and the map extent,
 * the lists validation fills for the places table, and the errors for missing inputs. Each test
 * calls MakeBusinessData first inside its own TestData scope.
 */
using System.Collections.Generic;
using System.IO;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    public class BusinessSearchTests
    {
        /// <summary>
        /// Location type values: search within the features of a polygon layer, or within places
        /// picked from the places table.
        /// </summary>
        private const string Polygons = "IDS_BS_GP_LOCATION_TYPE_POLYGONAL_LAYER";
        private const string Places = "IDS_BS_GP_LOCATION_TYPE_GEO_LOCATIONS";

        /// <summary>A business data folder: listings, their places and the metadata naming them; a polygon around Redlands.</summary>
        private static void MakeBusinessData(TestData data)
        {
            var sr = TestData.SR(4326);
            // Three listings lie in Redlands, two of them coffee shops; Bean There is in Riverside
            // and Desert Coffee in Phoenix.
            var fc = data.CreateFeatureClass("listings", esriGeometryType.esriGeometryPoint, sr,
                ("CONAME", esriFieldType.esriFieldTypeString), ("NAICS_DESC", esriFieldType.esriFieldTypeString),
                ("STATE", esriFieldType.esriFieldTypeString), ("CITY", esriFieldType.esriFieldTypeString), ("ZIP", esriFieldType.esriFieldTypeString));
            TestData.Add(fc, TestData.Point(-117.18, 34.06), "Citrus Coffee", "Coffee Shops", "CA", "Redlands", "92373");
            TestData.Add(fc, TestData.Point(-117.16, 34.08), "Coffee", "Coffee Shops", "CA", "Redlands", "92374");
            TestData.Add(fc, TestData.Point(-117.17, 34.07), "Mesa Hardware", "Hardware Stores", "CA", "Redlands", "92373");
            TestData.Add(fc, TestData.Point(-117.36, 33.97), "Bean There", "Coffee Shops", "CA", "Riverside", "92501");
            TestData.Add(fc, TestData.Point(-112.07, 33.45), "Desert Coffee", "Coffee Shops", "AZ", "Phoenix", "85001");

            IFieldsEdit fields = new FieldsClass();
            foreach (var name in new[] { "STATE", "CITY", "ZIP" })
                fields.AddField(new FieldClass { Name = name, Type = esriFieldType.esriFieldTypeString, Length = 40 });
            // The places table is created in the test's workspace, and the metadata refers to it
            // as places.dbf.
            var places = data.Workspace.CreateTable("places", fields, null, null, "");
            // Each entry is STATE|CITY|ZIP. Cities carry their state's suffix, as in Redlands, CA,
            // which is how a places value names a city.
            foreach (var place in new[] { "CA|Redlands, CA|92373", "CA|Redlands, CA|92374", "CA|Riverside, CA|92501", "AZ|Phoenix, AZ|85001" })
            {
                var row = places.CreateRow();
                var values = place.Split('|');
                // Column i of the entry goes to field i of the same STATE, CITY, ZIP list.
                for (int i = 0; i < 3; i++) row.set_Value(row.Fields.FindField(new[] { "STATE", "CITY", "ZIP" }[i]), values[i]);
                row.Store();
            }

            // Every level points at the same places table and its three columns.
            var table = "table=\"places.dbf\" state=\"STATE\" city=\"CITY\" zip=\"ZIP\"";
            // The metadata names listings.shp as the businesses and CONAME as the company name
            // field. STATE, CITY and ZIP are the Geography, ABL and Household levels.
            File.WriteAllText(data.PathOf("busmetadata.xml"),
                "<busmetadata businesses=\"listings.shp\" companyName=\"CONAME\"><field name=\"CONAME\"/><field name=\"NAICS_DESC\"/>" +
                "<field name=\"STATE\" location=\"Geography\" " + table + "/><field name=\"CITY\" location=\"ABL\" " + table + "/>" +
                "<field name=\"ZIP\" location=\"Household\" " + table + "/></busmetadata>");

            var area = data.CreateFeatureClass("area", esriGeometryType.esriGeometryPolygon, sr);
            // The first polygon spans −117.2 to −117.15 and 34.05 to 34.1, holding the three
            // Redlands listings. The second spans −117.4 to −117.3 and 33.95 to 34.0, holding Bean
            // There.
            TestData.Add(area, TestData.Polygon(sr, -117.2, 34.05, -117.2, 34.1, -117.15, 34.1, -117.15, 34.05));
            TestData.Add(area, TestData.Polygon(sr, -117.4, 33.95, -117.4, 34.0, -117.3, 34.0, -117.3, 33.95));
            // A layer file over the area shapefile with selection=1; searched with selected
            // features only, it yields just the Riverside listing.
            File.WriteAllText(data.PathOf("riverside.lyr"), "name=area\nsource=" + data.PathOf("area.shp") + "\nselection=1\n");
            DataStore.SaveAll();
        }

        /// <summary>Runs the tool on the values (in parameter order) and gives the errors and the company names written.</summary>
        private static (string, List<string>) Search(TestData data, string folder, params string[] values)
        {
            // Parameters are filled in the order given, and values[5] is the output path read back
            // afterwards.
            var tool = FunctionFactoryClass.Instance.GetFunction("BusinessSearch");
            var parameters = TestData.Values(tool, values);
            var validation = tool.Validate(parameters, true, new GPEnvironmentManagerClass());
            // Only the first validation error is returned, with null names, and the tool is then
            // not executed.
            for (int i = 0; i < validation.Count; i++)
                if (validation.GetMessage(i).IsError()) return (validation.GetMessage(i).Description, null);
            var messages = TestData.Execute(tool, parameters);
            var names = new List<string>();
            // When OpenPath gives null, no cursor is made and names stays empty.
            var output = (IFeatureClass)DataStore.OpenPath(values[5]);
            var cursor = output == null ? null : output.Search(null, false);
            for (var f = cursor == null ? null : cursor.NextFeature(); f != null; f = cursor.NextFeature())
                names.Add((string)f.get_Value(f.Fields.FindField("CONAME")));
            // The errors of the run itself, empty on success, together with the names written.
            return (TestData.Errors(messages), names);
        }

        [Fact]
        public void FindsTheCompaniesNamedInThePolygonsOrTheSelectedOnesUpToTheLimit()
        {
            using (var data = new TestData())
            {
                MakeBusinessData(data);

                // Citrus Coffee and Coffee are the listings inside the polygons whose names
                // contain Coffee. Mesa Hardware and Bean There lie inside but do not match, and
                // Desert Coffee lies outside both polygons.
                var (errors, names) = Search(data, data.Folder, "false", "true", "10", Polygons, "false", data.PathOf("found.shp"), "Coffee", data.PathOf("area.shp"), "#", data.Folder);
                Assert.Equal("", errors);
                Assert.Equal(new[] { "Citrus Coffee", "Coffee" }, names);

                (errors, names) = Search(data, data.Folder, "false", "true", "1", Polygons, "false", data.PathOf("found.shp"), "Coffee", data.PathOf("area.shp"), "#", data.Folder);
                // A limit of 1 keeps only the first of the two.
                Assert.Equal(new[] { "Citrus Coffee" }, names);

                (errors, names) = Search(data, data.Folder, "false", "false", "10", Polygons, "true", data.PathOf("found.shp"), "Coffee", data.PathOf("riverside.lyr"), "#", data.Folder);
                // Only the layer file's selected Riverside polygon is searched. With the second
                // value false, Bean There matches through its Coffee Shops type although its name
                // lacks Coffee.
                Assert.Equal(new[] { "Bean There" }, names);
            }
        }

        [Fact]
        public void FindsTheBusinessesOfTheChosenPlacesByNameOrTypeOrExactly()
        {
            using (var data = new TestData())
            {
                MakeBusinessData(data);

                // a ZIP code of a state, and a city given with its state's suffix; the type also matches when not company names only
                var (errors, names) = Search(data, data.Folder, "false", "false", "10", Places, "false", data.PathOf("found.shp"), "coffee", "#", "CA # 92374;# 'Riverside, CA' #", data.Folder);
                Assert.Equal("", errors);
                // Coffee comes from ZIP 92374 and Bean There from Riverside, found through the
                // lowercase coffee; Citrus Coffee, at 92373, is left out.
                Assert.Equal(new[] { "Coffee", "Bean There" }, names);

                (errors, names) = Search(data, data.Folder, "true", "true", "10", Places, "false", data.PathOf("found.shp"), "Coffee", "#", "CA # #;AZ # #", data.Folder);
                // With the first two values true only the exact name Coffee matches, so Desert
                // Coffee is left out although AZ is chosen.
                Assert.Equal(new[] { "Coffee" }, names);
            }
        }

        [Fact]
        public void AMissingOutputFolderOrGeodatabaseIsCreated()
        {
            using (var data = new TestData())
            {
                MakeBusinessData(data);
                // A folder and a file geodatabase that do not yet exist; each gets created before
                // the output is written.
                foreach (var output in new[] { data.PathOf("new/found.shp"), data.PathOf("new.gdb/found") })
                {
                    var (errors, names) = Search(data, data.Folder, "false", "true", "10", Polygons, "false", output, "Coffee", data.PathOf("area.shp"), "#", data.Folder);
                    Assert.Equal("", errors);
                    Assert.Equal(new[] { "Citrus Coffee", "Coffee" }, names);
                }
            }
        }

        [Fact]
        public void ValidationFillsTheLevelListsFromTheMetadataAndResetsACityNotInTheState()
        {
            using (var data = new TestData())
            {
                MakeBusinessData(data);
                var tool = FunctionFactoryClass.Instance.GetFunction("BusinessSearch");
                // Row 0 pairs AZ with Redlands, a city found only under CA in the places table;
                // row 1 is CA Redlands.
                var parameters = TestData.Values(tool, "false", "false", "10", Places, "false", data.PathOf("found.shp"), "Coffee", "#", "AZ Redlands #;CA Redlands #", data.Folder);

                tool.Validate(parameters, true, new GPEnvironmentManagerClass());

                // Parameter 8 is the places table, and its domain is a composite of one domain per
                // column.
                var table = (IGPParameter)parameters.get_Element(8);
                var levels = (GPCompositeDomainClass)table.Domain;
                var states = (IGPCodedValueDomain)levels.Domain(0);
                // The state list comes back sorted with - first, though the places table lists CA
                // before AZ.
                Assert.Equal(new[] { "-", "AZ", "CA" }, new[] { states.get_Name(0), states.get_Name(1), states.get_Name(2) });
                // Column 1's domain holds one city list per row; Domain(1) is row 1's, the cities
                // of CA.
                var citiesOfCA = (IGPCodedValueDomain)((GPCompositeDomainClass)levels.Domain(1)).Domain(1);
                Assert.NotNull(citiesOfCA.FindValue("Redlands"));
                Assert.NotNull(citiesOfCA.FindValue("Riverside"));
                // Row 1's ZIP list holds only Redlands codes, not Riverside's 92501.
                var zipsOfRedlands = (IGPCodedValueDomain)((GPCompositeDomainClass)levels.Domain(2)).Domain(1);
                Assert.NotNull(zipsOfRedlands.FindValue("92374"));
                Assert.Null(zipsOfRedlands.FindValue("92501"));
                var vt = (IGPValueTable)table.Value;
                // Row 0's city is reset to - because Redlands is not in AZ, while row 1 keeps it.
                Assert.Equal("-", vt.GetValue(0, 1).GetAsText());
                Assert.Equal("Redlands", vt.GetValue(1, 1).GetAsText());
            }
        }

        [Fact]
        public void ValidatingThreeRowsAtOnceResetsACityNotInTheStateOfTheThirdRow()
        {
            using (var data = new TestData())
            {
                MakeBusinessData(data);
                // a new tool, so its per-row cache is empty (the factory's one keeps the rows of earlier validations)
                var tool = new GpFunctions.GPBusinessSearch();
                // Only the third row, AZ Redlands, is invalid; the first two name CA cities.
                var parameters = TestData.Values(tool, "false", "false", "10", Places, "false", data.PathOf("found.shp"), "Coffee", "#", "CA Redlands #;CA Riverside #;AZ Redlands #", data.Folder);

                tool.Validate(parameters, true, new GPEnvironmentManagerClass());

                var vt = (IGPValueTable)((IGPParameter)parameters.get_Element(8)).Value;
                Assert.Equal("-", vt.GetValue(2, 1).GetAsText());
            }
        }

        [Fact]
        public void FindsTheBusinessesOfAZipCodeWhenTheMetadataHasNoCityLevel()
        {
            using (var data = new TestData())
            {
                MakeBusinessData(data);
                var metadata = data.PathOf("busmetadata.xml");
                // Dropping the CITY field's location attribute leaves only the Geography and
                // Household levels.
                File.WriteAllText(metadata, File.ReadAllText(metadata).Replace("location=\"ABL\" ", ""));

                // A state and ZIP without a city still find Coffee at 92374.
                var (errors, names) = Search(data, data.Folder, "false", "true", "10", Places, "false", data.PathOf("found.shp"), "Coffee", "#", "CA # 92374", data.Folder);
                Assert.Equal("", errors);
                Assert.Equal(new[] { "Coffee" }, names);
            }
        }

        [Fact]
        public void AMissingLocationOrMetadataFileIsAnErrorAndTheSettingGivesTheDefaultFolder()
        {
            using (var data = new TestData())
            {
                MakeBusinessData(data);

                // Places as location type, but no places given.
                var (errors, _) = Search(data, data.Folder, "false", "false", "10", Places, "false", data.PathOf("found.shp"), "Coffee", "#", "#", data.Folder);
                Assert.Equal("IDS_BS_GP_ERR_GEO_LOCATION_REQUIRED", errors);

                (errors, _) = Search(data, data.Folder, "false", "false", "10", Polygons, "false", data.PathOf("found.shp"), "Coffee", "#", "#", data.Folder);
                Assert.Equal("IDS_BS_GP_ERR_POLYGONAL_LAYER_IS_REQUIRED", errors);

                (errors, _) = Search(data, data.Folder, "false", "false", "10", Polygons, "false", data.PathOf("found.shp"), "Coffee", data.PathOf("area.shp"), "#", Path.GetTempPath());
                Assert.Equal("The business data folder holds no busmetadata.xml.", errors);

                using (new RegistryScope().Set("Properties", "Default Dataset ID", "BUSTEST").Set(@"Datasets\BUSTEST", "DemographyDataDir1", data.Folder))
                {
                    List<string> names;
                    (errors, names) = Search(data, data.Folder, "false", "true", "10", Polygons, "false", data.PathOf("found.shp"), "Hardware", data.PathOf("area.shp"));
                    Assert.Equal("", errors);
                    Assert.Equal(new[] { "Mesa Hardware" }, names);
                }
            }
        }

        /// <summary>A map document shown in page layout view: its active view is the page layout, not its map.</summary>
        private class LayoutViewDocument : ESRI.ArcGIS.ArcMapUI.IMxDocument
        {
            /// <summary>
            /// Every member forwards to a real MxDocumentClass except ActiveView, which returns the
            /// page layout, so a map extent cannot be read from the active view.
            /// </summary>
            private readonly ESRI.ArcGIS.ArcMapUI.MxDocumentClass m_doc = new ESRI.ArcGIS.ArcMapUI.MxDocumentClass();
            public ESRI.ArcGIS.Carto.IMap FocusMap { get { return m_doc.FocusMap; } }
            public ESRI.ArcGIS.Carto.IMaps Maps { get { return m_doc.Maps; } }
            public ESRI.ArcGIS.Carto.IPageLayout PageLayout { get { return m_doc.PageLayout; } }
            public ESRI.ArcGIS.Carto.IActiveView ActiveView { get { return (ESRI.ArcGIS.Carto.IActiveView)m_doc.PageLayout; } }
        }

        [Fact]
        public void TheCurrentMapExtentIsTheFocusMapsInPageLayoutView()
        {
            using (var data = new TestData())
            {
                MakeBusinessData(data);
                // The application's document is the layout view wrapper, and the area layer goes
                // into its focus map.
                var app = new ESRI.ArcGIS.Framework.AppRefClass { Document = new LayoutViewDocument() };
                ((ESRI.ArcGIS.ArcMapUI.IMxDocument)app.Document).FocusMap.AddLayer(new ESRI.ArcGIS.Carto.FeatureLayerClass { FeatureClass = (IFeatureClass)DataStore.OpenPath(data.PathOf("area.shp")), Name = "area" });
                // The extension's application is shared state, so it is cleared in finally.
                dalraRa.Common.BAExtension.Instance.Application = app;
                try
                {
                    // the host's extent environment, left at its default
                    var envs = new GPEnvironmentManagerClass();
                    envs.AddEnvironment(new GPEnvironmentClass { Name = "Extent" });
                    var tool = FunctionFactoryClass.Instance.GetFunction("BusinessSearch");
                    // IDS_FILTER_MAPEXTENT as location type, with no polygon layer or places.
                    var parameters = TestData.Values(tool, "false", "true", "10", "IDS_FILTER_MAPEXTENT", "false", data.PathOf("found.shp"), "Coffee", "#", "#", data.Folder);
                    tool.Validate(parameters, true, envs);
                    Assert.Equal("", TestData.Errors(TestData.Execute(tool, parameters, envs)));
                    // The same names as the polygon search; Desert Coffee in Phoenix is not found.
                    Assert.Equal(new[] { "Citrus Coffee", "Coffee" }, TestData.Features(data.PathOf("found.shp")).ConvertAll(f => (string)f.get_Value(f.Fields.FindField("CONAME"))));
                }
                finally
                {
                    dalraRa.Common.BAExtension.Instance.Application = null;
                }
            }
        }
    }
}
