/*
 * Checks the SetAnalysisExtent tool. It runs under a child environment manager and stores the
 * first polygon of the input layer, in geographic coordinates, as the BAAnalysisExtentPolygon
 * environment of the root manager. On a layer with no features it reports an error and stores
 * nothing.
 */
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    public class SetAnalysisExtentTests
    {
        [Fact]
        public void FirstPolygonBecomesTheRootExtentInWgs84()
        {
            using (var data = new TestData())
            {
                // The first polygon's four vertices plus the closing point give the five points
                // expected below; its projected corners should come back as about 0 and 1 degree.
                var fc = data.CreateFeatureClass("area", esriGeometryType.esriGeometryPolygon, TestData.SR(3857));
                TestData.Add(fc, TestData.Polygon(TestData.SR(3857), 0, 0, 0, 111325.14, 111319.49, 111325.14, 111319.49, 0));
                // A second, different feature that must not shape the extent.
                TestData.Add(fc, TestData.Polygon(TestData.SR(3857), 5e5, 5e5, 5e5, 6e5, 6e5, 6e5));
                var tool = FunctionFactoryClass.Instance.GetFunction("SetAnalysisExtent");
                var root = new GPEnvironmentManagerClass();
                // The tool runs with the child, but the assertions read the root, so the extent
                // has to reach the top manager rather than stay in the child.
                var child = new GPEnvironmentManagerClass { Parent = root };

                var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("area.shp")), child);

                Assert.Equal("", TestData.Errors(messages));
                var polygon = (IGPPolygon)root.FindEnvironment("BAAnalysisExtentPolygon").Value;
                Assert.Equal(5, polygon.PointCount);
                Assert.Equal(0, polygon.GetPoint(0).X, 6);
                Assert.Equal(1, polygon.GetPoint(1).Y, 4);
                Assert.Equal(1, polygon.GetPoint(2).X, 4);
            }
        }

        [Fact]
        public void AnEmptyLayerIsAnError()
        {
            using (var data = new TestData())
            {
                data.CreateFeatureClass("empty", esriGeometryType.esriGeometryPolygon, TestData.SR(4326));
                var tool = FunctionFactoryClass.Instance.GetFunction("SetAnalysisExtent");
                var root = new GPEnvironmentManagerClass();

                var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("empty.shp")), root);

                Assert.NotEqual("", TestData.Errors(messages));
                // Looking up an environment the root never got throws a COMException, which shows
                // the failed run left no extent behind.
                Assert.Throws<System.Runtime.InteropServices.COMException>(() => root.FindEnvironment("BAAnalysisExtentPolygon"));
            }
        }
    }
}
