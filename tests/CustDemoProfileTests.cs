/*
 * Runs the customer demographic profile over small demography layers made for each test and
 * compares the weighted averages it writes. Data builds the demography folder with its
 * variables.csv, sets the registry entries that make that folder the default data set, and adds a
 * customers shapefile. The caller must dispose the scope that Data returns. Run sets the
 * parameters by name, validates them, and executes only when validation passes. It returns the
 * error text of whichever step ran, so an empty string means success.
 */
using System.IO;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The customer demographic profile runs behind its licence check (Execute called directly).</summary>
    public class CustDemoProfileTests
    {
        /// <summary>
        /// A null value leaves that parameter as the tool made it, so UseSelectedFeatures is set
        /// only when a test passes a value.
        /// </summary>
        private static string Run(TestData d, string customers, string geography, string useSelected = null)
        {
            var tool = FunctionFactoryClass.Instance.GetFunction("CustDemoProfile");
            var parameters = tool.ParameterInfo;
            var all = new[] { ("CustomerLayer", customers), ("UseSelectedFeatures", useSelected), ("InputGeographyLevel", geography),
                ("TitleParameterName", "Report"), ("OutputDirectoryParameterName", d.PathOf("out")), ("ReportFormats", "TXT") };
            // Parameters are matched by name, so the order of the tool's parameters does not
            // matter here.
            for (int i = 0; i < parameters.Count; i++)
            {
                var p = (ESRI.ArcGIS.Geoprocessing.IGPParameterEdit)parameters.get_Element(i);
                foreach (var (name, text) in all)
                    if (p.Name == name && text != null) p.Value = p.DataType.CreateValue(text);
            }
            var messages = tool.Validate(parameters, true, new ESRI.ArcGIS.Geoprocessing.GPEnvironmentManagerClass());
            string invalid = TestData.Errors(messages);
            // Validation errors are returned without executing, so a refused input never writes
            // output.
            return invalid != "" ? invalid : TestData.Errors(TestData.Execute(tool, parameters));
        }

        /// <summary>
        /// The data folder's level "tracts": areas A (TOTPOP 10, TOTHH 4), B (50, 8) and C (1000, 100); 3 customers
        /// in A, 1 in B, none in C. The layer "nohh" lacks TOTHH.
        /// </summary>
        private static RegistryScope Data(TestData d)
        {
            var demog = Directory.CreateDirectory(d.PathOf("demog")).FullName;
            // Both variables are listed with type SUM, and each level must carry these fields.
            File.WriteAllText(Path.Combine(demog, "variables.csv"), "NAME,ALIAS,TYPE\nTOTPOP,Total Population,SUM\nTOTHH,Households,SUM\n");
            var scope = new RegistryScope()
                .Set("Properties", "Default Dataset ID", "CUSTDEMO")
                .Set(@"Datasets\CUSTDEMO", "DemographyDataDir1", demog);
            // Opens the demography folder as a shapefile workspace so the levels are created
            // inside it.
            var ws = (IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(demog, 0);
            var sr = TestData.SR(4326);
            var tracts = Create(ws, "tracts", esriGeometryType.esriGeometryPolygon, sr, "TOTPOP", "TOTHH");
            TestData.Add(tracts, TestData.Polygon(sr, 0, 0, 1, 0, 1, 1, 0, 1), 10.0, 4.0);
            TestData.Add(tracts, TestData.Polygon(sr, 2, 0, 3, 0, 3, 1, 2, 1), 50.0, 8.0);
            // Area C has no customers; its large values would move either average if they were
            // counted.
            TestData.Add(tracts, TestData.Polygon(sr, 5, 0, 6, 0, 6, 1, 5, 1), 1000.0, 100.0);
            // nohh carries only TOTPOP, while the variables file still lists TOTHH.
            var nohh = Create(ws, "nohh", esriGeometryType.esriGeometryPolygon, sr, "TOTPOP");
            TestData.Add(nohh, TestData.Polygon(sr, 0, 0, 1, 0, 1, 1, 0, 1), 10.0);
            // The customers carry no attribute fields; only their positions matter.
            var customers = d.CreateFeatureClass("customers", esriGeometryType.esriGeometryPoint, sr);
            foreach (var (x, y) in new[] { (0.2, 0.5), (0.5, 0.5), (0.8, 0.5), (2.5, 0.5) })
                TestData.Add(customers, TestData.Point(x, y, sr));
            return scope;
        }

        private static IFeatureClass Create(IFeatureWorkspace ws, string name, esriGeometryType type, ISpatialReference sr, params string[] fields)
        {
            var all = new FieldsClass();
            var shape = new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = type, SpatialReference = sr } };
            all.AddField(shape);
            foreach (var f in fields) all.AddField(new FieldClass { Name = f, Type = esriFieldType.esriFieldTypeDouble });
            // Every attribute is a double, which matches the values added in Data.
            return ws.CreateFeatureClass(name, all, null, null, esriFeatureType.esriFTSimple, "Shape", "");
        }

        [Fact]
        public void CustDemoProfile_WritesTheVariablesWeightedByCustomersPerArea()
        {
            using (var d = new TestData())
            using (Data(d))
            {
                // TOTPOP (3 * 10 + 1 * 50) / 4 = 20; TOTHH (3 * 4 + 1 * 8) / 4 = 5; C has no customers
                Assert.Equal("", Run(d, d.PathOf("customers.shp"), d.PathOf("demog/tracts.shp")));
                // Row 0 of the profile table holds TOTPOP and then TOTHH, in the order the columns
                // are asked for.
                Assert.Equal(new object[] { 20.0, 5.0 }, TapestryProfileTests.Rows(d.PathOf("out"), "profile", "TOTPOP", "TOTHH")[0]);
            }
        }

        [Fact]
        public void CustDemoProfile_WeightsOnlyTheSelectedCustomers()
        {
            using (var d = new TestData())
            using (Data(d))
            {
                // one customer selected in A and the one in B: TOTPOP (10 + 50) / 2 = 30; TOTHH (4 + 8) / 2 = 6
                File.WriteAllText(d.PathOf("customers.lyr"), "name=customers\nsource=" + d.PathOf("customers.shp") + "\nselection=0,3\n");
                Assert.Equal("", Run(d, d.PathOf("customers.lyr"), d.PathOf("demog/tracts.shp"), "true"));
                Assert.Equal(new object[] { 30.0, 6.0 }, TapestryProfileTests.Rows(d.PathOf("out"), "profile", "TOTPOP", "TOTHH")[0]);
            }
        }

        [Fact]
        public void CustDemoProfile_RefusesAGeographyLevelWithoutTheTemplatesFields()
        {
            using (var d = new TestData())
            using (Data(d))
                Assert.Contains("TOTHH", Run(d, d.PathOf("customers.shp"), d.PathOf("demog/nohh.shp")));
        }
    }
}
