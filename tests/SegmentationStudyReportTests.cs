using System.IO;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The segmentation study reports run behind their licence check (Execute called directly).</summary>
    public class SegmentationStudyReportTests
    {
        /// <summary>Runs the tool with the values given by parameter name, a title, the output folder "out" and a text report.</summary>
        private static string Run(TestData d, string toolName, params (string, string)[] values)
        {
            var tool = FunctionFactoryClass.Instance.GetFunction(toolName);
            var parameters = tool.ParameterInfo;
            var all = new System.Collections.Generic.List<(string, string)>(values)
                { ("TitleParameterName", "Report"), ("OutputDirectoryParameterName", d.PathOf("out")), ("ReportFormats", "TXT") };
            for (int i = 0; i < parameters.Count; i++)
            {
                var p = (ESRI.ArcGIS.Geoprocessing.IGPParameterEdit)parameters.get_Element(i);
                foreach (var (name, text) in all)
                    if (p.Name == name) p.Value = p.DataType.CreateValue(text);
            }
            return TestData.Errors(TestData.Execute(tool, parameters));
        }

        private static string MatchLevel(TestData d, string field, params string[] levels)
        {
            var fc = d.CreateFeatureClass("Geocoded", esriGeometryType.esriGeometryPoint, TestData.SR(4326), (field, esriFieldType.esriFieldTypeString));
            for (int i = 0; i < levels.Length; i++) TestData.Add(fc, TestData.Point(-117 + i * 0.01, 34), levels[i]);
            return Run(d, "MatchLevelSR", ("CustomerLayer", d.PathOf("Geocoded.shp")), ("CustomerLayerDescr", "My customers"));
        }

        [Fact]
        public void MatchLevelSR_CountsTheCustomersOfEachMatchLevel()
        {
            using (var d = new TestData())
            {
                Assert.Equal("", MatchLevel(d, "Loc_name", "Address", "ZIP", "Address", "City", "Address"));
                var rows = TapestryProfileTests.Rows(d.PathOf("out"), "data", "LEVEL", "COUNT", "PERCENT");
                Assert.Equal(new object[] { "Address", 3, 60.0 }, rows[0]);
                Assert.Equal(3, rows.Count);
                Assert.Contains("Total: 5", File.ReadAllText(d.PathOf("out/MatchLevelSR.txt")));
            }
        }

        [Fact]
        public void MatchLevelSR_NeedsTheMatchCodeField()
        {
            using (var d = new TestData())
                Assert.Contains("Loc_name", MatchLevel(d, "LEVEL", "Address"));
        }
    }
}
