using System.IO;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The customer profile report runs behind its licence check (Execute called directly).</summary>
    public class CustomerProfileReportTests
    {
        [Fact]
        public void CustomerProfileReport_WritesTheSegmentOfTheHighestIndex()
        {
            using (var d = new TestData())
            {
                var demog = Directory.CreateDirectory(d.PathOf("demog")).FullName;
                File.WriteAllText(Path.Combine(demog, "variables.csv"), "NAME,ALIAS,TYPE\nTOTPOP,Total Population,SUM\n");
                File.WriteAllText(Path.Combine(demog, "segments.csv"), "CODE,NAME\n1,Urban Chic\n2,Rustic Outposts\n3,Metro Renters\n4,Senior Styles\n");
                TapestryProfileTests.Profile(d.PathOf("Base"), 100, 200, 300, 400);
                TapestryProfileTests.Profile(d.PathOf("Customers"), 10, 30, 5, 5);
                using (new RegistryScope().Set("Properties", "Default Dataset ID", "CUSTPROF").Set("Properties", "RepositoryDir", d.PathOf("repo"))
                    .Set(@"Datasets\CUSTPROF", "DemographyDataDir1", demog).Set(@"Datasets\CUSTPROF", "SegmentationSegmentsImagesFolder", demog))
                {
                    var sr = TestData.SR(4326);
                    var customers = d.CreateFeatureClass("customers", esriGeometryType.esriGeometryPoint, sr);
                    TestData.Add(customers, TestData.Point(0.5, 0.5, sr));
                    var tool = FunctionFactoryClass.Instance.GetFunction("CustomerProfileReport");
                    var parameters = tool.ParameterInfo;
                    var all = new[] { ("CustomerLayer", d.PathOf("customers.shp")), ("BaseProfile", d.PathOf("Base/profile.xml")),
                        ("TargetProfile", d.PathOf("Customers/profile.xml")), ("TitleParameterName", "Report"),
                        ("OutputDirectoryParameterName", d.PathOf("out")), ("ReportFormats", "TXT") };
                    for (int i = 0; i < parameters.Count; i++)
                    {
                        var p = (ESRI.ArcGIS.Geoprocessing.IGPParameterEdit)parameters.get_Element(i);
                        foreach (var (name, text) in all)
                            if (p.Name == name) p.Value = p.DataType.CreateValue(text);
                    }
                    tool.Validate(parameters, true, new ESRI.ArcGIS.Geoprocessing.GPEnvironmentManagerClass());
                    string errors = TestData.Errors(TestData.Execute(tool, parameters));
                    Assert.True(errors == "", errors);
                    // target shares 20, 60, 10, 10 %; base shares 10, 20, 30, 40 %: "Rustic Outposts" has the highest index, 300
                    Assert.Equal(new object[] { "2", "Rustic Outposts", 30, 200, 60.0, 20.0, 300.0 },
                        TapestryProfileTests.Rows(d.PathOf("out"), "data", "ID", "NAME", "TARGET", "BASE", "TARGETP", "BASEP", "TINDEX")[0]);
                }
            }
        }
    }
}
