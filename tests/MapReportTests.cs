/*
 * Checks the MapLayoutReport and fusion report tools against data built for each test.
 * AreasInTheMap adds two adjacent unit squares as a layer to the map of a new AppRefClass and
 * registers that application with BAExtension.Instance. Because that extension is shared, the test
 * that registers it clears it again in finally. The fusion test builds a demography folder, a
 * template and registry settings, then checks the per-area sums in the tab-separated report.
 */
using System.Drawing;
using System.IO;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The map reports (the map of a desktop application holding a layer made for each test) and the fusion reports.</summary>
    public class MapReportTests
    {
        /// <summary>Two squares side by side (ID A and B), in the map of a new desktop application.</summary>
        private static IFeatureLayer AreasInTheMap(TestData data)
        {
            // AREA_ID is the only attribute field, and both squares use WGS 84 (4326).
            var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("AREA_ID", esriFieldType.esriFieldTypeString));
            // Square A spans x 0 to 1 and square B spans x 1 to 2, both from y 0 to 1, so they
            // share one edge.
            TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 1, 1, 1, 0, 0, 0), "A");
            TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 1, 0, 1, 1, 2, 1, 2, 0, 1, 0), "B");
            DataStore.SaveAll();
            var app = new AppRefClass();
            var layer = new FeatureLayerClass { FeatureClass = areas, Name = "Areas" };
            ((IMxDocument)app.Document).FocusMap.AddLayer(layer);
            // The report tools read the map from this shared application; the no-document test
            // sets it to null instead.
            BAExtension.Instance.Application = app;
            return layer;
        }

        [Fact]
        public void MapLayoutReportDrawsTheMapsLayersIntoTheReportImage()
        {
            using (var data = new TestData())
            {
                try
                {
                    AreasInTheMap(data);
                    var tool = FunctionFactoryClass.Instance.GetFunction("MapLayoutReport");
                    // The arguments are the title, the output folder and the format TXT, and the
                    // title must then appear in Report.txt.
                    var messages = TestData.Execute(tool, TestData.Values(tool, "Two areas", data.PathOf("layout"), "TXT"));

                    Assert.Equal("", TestData.Errors(messages));
                    Assert.Contains("Two areas", File.ReadAllText(data.PathOf("layout/Report.txt")));
                    using (var image = new Bitmap(data.PathOf("layout/image.bmp")))
                    {
                        // the two squares fill a band across the middle of the picture; above and below it stays white
                        Assert.NotEqual(Color.White.ToArgb(), image.GetPixel(image.Width / 4, image.Height / 2).ToArgb());
                        Assert.NotEqual(Color.White.ToArgb(), image.GetPixel(3 * image.Width / 4, image.Height / 2).ToArgb());
                        Assert.Equal(Color.White.ToArgb(), image.GetPixel(image.Width / 2, 2).ToArgb());
                    }
                }
                finally
                {
                    // Cleared so later tests do not see this test's application.
                    BAExtension.Instance.Application = null;
                }
            }
        }

        [Fact]
        public void MapLayoutReportWithoutAMapDocumentFailsAndLeavesNoFolder()
        {
            using (var data = new TestData())
            {
                // Set to null explicitly, so the tool runs with no map document even if an earlier
                // test left one registered.
                BAExtension.Instance.Application = null;
                var tool = FunctionFactoryClass.Instance.GetFunction("MapLayoutReport");
                var messages = TestData.Execute(tool, TestData.Values(tool, "No map", data.PathOf("layout"), "TXT"));

                Assert.NotEqual("", TestData.Errors(messages));
                // A failed run must not leave the output folder behind.
                Assert.False(Directory.Exists(data.PathOf("layout")));
            }
        }

        [Fact]
        public void FusionReportSummarizesTheDataInEachAreaOfItsAreasLayer()
        {
            using (var data = new TestData())
            {
                var demog = Directory.CreateDirectory(data.PathOf("demog")).FullName;
                // The demography data is a shapefile built directly in its own folder, with a
                // polygon Shape field and a double TOTPOP field.
                var ws = (IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(demog, 0);
                IFieldsEdit fields = new FieldsClass();
                fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPolygon, SpatialReference = TestData.SR(4326) } });
                fields.AddField(new FieldClass { Name = "TOTPOP", Type = esriFieldType.esriFieldTypeDouble });
                var tracts = ws.CreateFeatureClass("Tracts", fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
                // One tract two units wide and one unit tall, holding a population of 1000.
                TestData.Add(tracts, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 2, 1, 2, 0, 0, 0), 1000.0);
                // variables.csv lists TOTPOP with the SUM type, which is the value the report
                // totals per area.
                File.WriteAllLines(Path.Combine(demog, "variables.csv"), new[] { "NAME,ALIAS,TYPE", "TOTPOP,Total Population,SUM" });
                // areas A (the whole tract) and B (its left half)
                var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("AREA_ID", esriFieldType.esriFieldTypeString));
                TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 2, 1, 2, 0, 0, 0), "A");
                // Area B covers half of the tract, so the expected sum is 1000 * 0.5 = 500, while
                // A, covering all of it, gets 1000.
                TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 1, 1, 1, 0, 0, 0), "B");
                DataStore.SaveAll();
                var template = Directory.CreateDirectory(data.PathOf("templates/Area Summary")).FullName;
                File.WriteAllText(Path.Combine(template, "template.xml"),
                    "<FusionReport Type=\"Fusion\" Title=\"Area summary\"><Parameter Kind=\"Layer\" Name=\"Areas\"/></FusionReport>");
                // These settings make FUSIONTEST the default dataset and point it at both the
                // demography and the template folders.
                using (new RegistryScope()
                    .Set("Properties", "Default Dataset ID", "FUSIONTEST")
                    .Set(@"Datasets\FUSIONTEST", "DemographyDataDir1", demog)
                    .Set(@"Datasets\FUSIONTEST", "FusionTemplatesDir", data.PathOf("templates")))
                {
                    var tool = FunctionFactoryClass.Instance.GetFunction("AreaSummary");
                    var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("Areas.shp"), data.PathOf("out")));

                    Assert.Equal("", TestData.Errors(messages));
                    var report = File.ReadAllLines(data.PathOf("out/Area summary.txt"));
                    // Report lines are tab separated into FID, AREA_ID and the summed variable.
                    Assert.Contains("FID\tAREA_ID\tTOTPOP", report);
                    Assert.Contains("0\tA\t1000", report);
                    Assert.Contains("1\tB\t500", report);
                }
            }
        }
    }
}
