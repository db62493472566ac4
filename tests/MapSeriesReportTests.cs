/*
 * Checks the MapSeriesReport tool, which takes a long positional argument list ending in the
 * report format. Each test builds an areas shapefile, then either registers a new AppRefClass map
 * holding it with BAExtension.Instance or runs GpHost. It then inspects the page images, pictures
 * or HTML written to the output folders. Tests that register an application clear it in finally,
 * because the extension's Application is shared. The last test starts GpHost in a child process
 * without DISPLAY and checks the picture size.
 */
using System.Drawing;
using System.IO;
using System.Linq;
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
    public class MapSeriesReportTests
    {
        [Fact]
        public void MapSeriesReportDrawsOnePagePerFeatureOfTheIndexLayer()
        {
            using (var data = new TestData())
            {
                try
                {
                    // a square (A) and a wide rectangle (B) far from it, in the map of a new desktop application
                    var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("AREA_ID", esriFieldType.esriFieldTypeString));
                    TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 1, 1, 1, 0, 0, 0), "A");
                    // B lies four units to the right of A and is four units wide instead of one,
                    // so pages zoomed to each are expected to differ.
                    TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 5, 0, 5, 1, 9, 1, 9, 0, 5, 0), "B");
                    DataStore.SaveAll();
                    var app = new AppRefClass();
                    ((IMxDocument)app.Document).FocusMap.AddLayer(new FeatureLayerClass { FeatureClass = areas, Name = "Areas" });
                    BAExtension.Instance.Application = app;

                    var tool = FunctionFactoryClass.Instance.GetFunction("MapSeriesReport");
                    // "#" leaves a parameter at its default, and the last value, HTML, selects the
                    // format of Report.html.
                    var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("Areas.shp"), "ALL", "#", "#", "AREA_ID", "AREA_ID '#'",
                        "true", "true", "Two areas", data.PathOf("series"), "false", "#", "#", "#", "false", "HTML"));

                    Assert.Equal("", TestData.Errors(messages));
                    // The pages are sorted by file name, so the two bitmaps are compared in a
                    // fixed order.
                    var pages = Directory.GetFiles(data.PathOf("series"), "MapImage*.Tif").OrderBy(f => f).ToArray();
                    Assert.Equal(2, pages.Length);
                    string html = File.ReadAllText(data.PathOf("series/Report.html"));
                    Assert.Contains("<td>A</td>", html);
                    Assert.Contains("<td>B</td>", html);
                    // each page is zoomed to its own feature: the feature fills the middle of its page, and the pages differ
                    using (var a = new Bitmap(pages[0]))
                    using (var b = new Bitmap(pages[1]))
                    {
                        // On each page the centre pixel is expected to fall inside the feature
                        // that page is zoomed to.
                        Assert.NotEqual(Color.White.ToArgb(), a.GetPixel(a.Width / 2, a.Height / 2).ToArgb());
                        Assert.NotEqual(Color.White.ToArgb(), b.GetPixel(b.Width / 2, b.Height / 2).ToArgb());
                        // The two page files must differ byte for byte, showing that each was
                        // drawn for its own feature.
                        Assert.NotEqual(File.ReadAllBytes(pages[0]), File.ReadAllBytes(pages[1]));
                    }
                }
                finally
                {
                    BAExtension.Instance.Application = null;
                }
            }
        }

        [Fact]
        public void MapSeriesReportWithTwoHeaderRowsFindsItsTemplate()
        {
            using (var data = new TestData())
            {
                // REGION is a second header field next to AREA_ID; this test registers no
                // application at all.
                var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("AREA_ID", esriFieldType.esriFieldTypeString), ("REGION", esriFieldType.esriFieldTypeString));
                TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 1, 1, 1, 0, 0, 0), "A", "East");
                DataStore.SaveAll();

                var tool = FunctionFactoryClass.Instance.GetFunction("MapSeriesReport");
                // The semicolon in the field list separates two entries, each with its own "#"
                // value, and the test expects them to give two header rows.
                var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("Areas.shp"), "ALL", "#", "#", "AREA_ID", "AREA_ID '#';REGION '#'",
                    "true", "true", "Two rows", data.PathOf("series"), "false", "#", "#", "#", "false", "HTML"));

                Assert.Equal("", TestData.Errors(messages));
                // The REGION value "East" has to appear as a table cell, which proves the second
                // header row was written.
                Assert.Contains("<td>East</td>", File.ReadAllText(data.PathOf("series/Report.html")));
            }
        }

        [Fact]
        public void MapSeriesReportPicturesWithAMapDocumentShowTheArea()
        {
            using (var data = new TestData())
            {
                try
                {
                    var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("AREA_ID", esriFieldType.esriFieldTypeString));
                    TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 1, 1, 1, 0, 0, 0), "A");
                    DataStore.SaveAll();
                    var app = new AppRefClass();
                    ((IMxDocument)app.Document).FocusMap.AddLayer(new FeatureLayerClass { FeatureClass = areas, Name = "Areas" });
                    BAExtension.Instance.Application = app;

                    var tool = FunctionFactoryClass.Instance.GetFunction("MapSeriesReport");
                    // Unlike the first test, this run turns pictures on, chooses PNG and names a
                    // pictures folder, and A.PNG is expected for the feature A.
                    var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("Areas.shp"), "ALL", "#", "#", "AREA_ID", "AREA_ID '#'",
                        "true", "false", "#", "#", "true", "PNG", "#", data.PathOf("pictures"), "false", "HTML"));

                    Assert.Equal("", TestData.Errors(messages));
                    using (var a = new Bitmap(data.PathOf("pictures/A.PNG")))
                        Assert.NotEqual(Color.White.ToArgb(), a.GetPixel(a.Width / 2, a.Height / 2).ToArgb());
                }
                finally
                {
                    BAExtension.Instance.Application = null;
                }
            }
        }

        [Fact]
        public void MapSeriesReportFromGpHostHidesTheInactiveAreasOfTheDocumentsLayer()
        {
            using (var data = new TestData())
            {
                try
                {
                    // A and B side by side: A's page, zoomed to A, reaches into B
                    var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("AREA_ID", esriFieldType.esriFieldTypeString));
                    TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 1, 1, 1, 0, 0, 0), "A");
                    TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 1, 0, 1, 1, 2, 1, 2, 0, 1, 0), "B");
                    DataStore.SaveAll();

                    // GpHost runs in this process with no application registered; the extra final
                    // argument repeats Areas.shp, and Main must return 0.
                    Assert.Equal(0, GpHost.Program.Main(new[] { "MapSeriesReport", data.PathOf("Areas.shp"), "ALL", "#", "#", "AREA_ID", "AREA_ID '#'",
                        "true", "false", "#", "#", "true", "PNG", "#", data.PathOf("pictures"), "false", "HTML", data.PathOf("Areas.shp") }));

                    using (var a = new Bitmap(data.PathOf("pictures/A.PNG")))
                        Assert.Equal(Color.White.ToArgb(), a.GetPixel(a.Width - 5, a.Height / 2).ToArgb());
                }
                finally
                {
                    // Cleared in case the host run left an application registered.
                    BAExtension.Instance.Application = null;
                }
            }
        }

        [Fact]
        public void MapSeriesReportWithoutADisplayExportsAtTheDefaultResolution()
        {
            using (var data = new TestData())
            {
                var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("AREA_ID", esriFieldType.esriFieldTypeString));
                TestData.Add(areas, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 1, 1, 1, 0, 0, 0), "A");
                DataStore.SaveAll();

                // GpHost in a process of its own, with no display to read the screen from
                var start = new System.Diagnostics.ProcessStartInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName,
                    "\"" + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "GpHost.exe") + "\" MapSeriesReport " + data.PathOf("Areas.shp") + " ALL # # AREA_ID \"AREA_ID '#'\" true false # # true PNG # " + data.PathOf("pictures") + " false HTML")
                    { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                // Only the child's environment loses DISPLAY; this process keeps its own.
                start.EnvironmentVariables.Remove("DISPLAY");
                using (var host = System.Diagnostics.Process.Start(start))
                {
                    // Standard output is read and discarded. Standard error is kept as the failure
                    // message if the exit code is not 0.
                    host.StandardOutput.ReadToEnd();
                    var err = host.StandardError.ReadToEnd();
                    host.WaitForExit();
                    Assert.True(host.ExitCode == 0, err);
                }
                using (var a = new Bitmap(data.PathOf("pictures/A.PNG")))
                    Assert.Equal(new Size(1024, 768), a.Size);
            }
        }
    }
}
