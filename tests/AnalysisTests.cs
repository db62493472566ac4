using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The analysis tools (spatial overlay, desire lines, ...) on small data made for each test.</summary>
    public class AnalysisTests
    {
        /// <summary>
        /// The demographic data: two squares of 0.1 degree side, TOTPOP 1000 and 3000, MEDINC 10000 and
        /// 30000; the data set names its folder.
        /// </summary>
        private static RegistryScope Demographics(TestData data)
        {
            var dir = data.PathOf("demog");
            Directory.CreateDirectory(dir);
            var ws = (IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(dir, 0);
            IFieldsEdit fields = new FieldsClass();
            fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPolygon, SpatialReference = TestData.SR(4326) } });
            fields.AddField(new FieldClass { Name = "TOTPOP", Type = esriFieldType.esriFieldTypeDouble });
            fields.AddField(new FieldClass { Name = "MEDINC", Type = esriFieldType.esriFieldTypeDouble });
            var tracts = ws.CreateFeatureClass("Tracts", fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            TestData.Add(tracts, Square(0, 0, 0.1), 1000.0, 10000.0);
            TestData.Add(tracts, Square(0.1, 0, 0.1), 3000.0, 30000.0);
            DataStore.SaveAll();
            File.WriteAllLines(Path.Combine(dir, "variables.csv"), new[] { "NAME,ALIAS,TYPE", "TOTPOP,Total Population,SUM", "MEDINC,Median Income,AVG" });
            return new RegistryScope()
                .Set(@"Properties", "Default Dataset ID", "ANALYSISTEST")
                .Set(@"Datasets\ANALYSISTEST", "DemographyDataDir1", dir)
                .Set(@"Datasets\ANALYSISTEST", "FusionTemplatesDir", dir);
        }

        private static IPolygon Square(double x, double y, double side)
        {
            return TestData.Polygon(TestData.SR(4326), x, y, x, y + side, x + side, y + side, x + side, y, x, y);
        }

        /// <summary>Two areas: the whole first square, and a box over half of each square.</summary>
        private static IFeatureClass Areas(TestData data)
        {
            var fc = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326), ("AREA_ID", esriFieldType.esriFieldTypeString));
            TestData.Add(fc, Square(0, 0, 0.1), "A");
            TestData.Add(fc, TestData.Polygon(TestData.SR(4326), 0.05, 0, 0.05, 0.1, 0.15, 0.1, 0.15, 0, 0.05, 0), "B");
            DataStore.SaveAll();
            return fc;
        }

        private static IGPMessages Run(string tool, params string[] values)
        {
            var function = FunctionFactoryClass.Instance.GetFunction(tool);
            return TestData.Execute(function, TestData.Values(function, values));
        }

        private static Dictionary<string, IFeature> ByField(string path, string field)
        {
            IFeatureClass fc = DataStore.OpenPath(path);
            var result = new Dictionary<string, IFeature>();
            var cursor = fc.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature()) result[Convert.ToString(f.get_Value(fc.FindField(field)))] = f;
            return result;
        }

        private static double Number(IFeature f, string field) { return Convert.ToDouble(f.get_Value(f.Fields.FindField(field))); }

        [Fact]
        public void SpatialOverlayApportionsTheLayersVariablesIntoEachArea()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                Areas(data);
                var messages = Run("SpatialOverlay", data.PathOf("demog/Tracts.shp"), data.PathOf("Areas.shp"), "false", "false", "TOTPOP;MEDINC", data.PathOf("Out.shp"));

                Assert.Equal("", TestData.Errors(messages));
                var areas = ByField(data.PathOf("Out.shp"), "AREA_ID");
                Assert.Equal(1000, Number(areas["A"], "TOTPOP"), 3);
                Assert.Equal(10000, Number(areas["A"], "MEDINC"), 3);
                // Half of each square: half of each sum, the average of the two incomes by the area taken.
                Assert.Equal(2000, Number(areas["B"], "TOTPOP"), 3);
                Assert.Equal(20000, Number(areas["B"], "MEDINC"), 3);
            }
        }

        [Fact]
        public void SpatialOverlayWithoutInputLayerTakesTheDataCollectionAndAppendsToTheOverlay()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                Areas(data);
                var messages = Run("SpatialOverlay", "#", data.PathOf("Areas.shp"), "true", "false", "TOTPOP", "#");

                Assert.Equal("", TestData.Errors(messages));
                var areas = ByField(data.PathOf("Areas.shp"), "AREA_ID");
                Assert.Equal(2000, Number(areas["B"], "TOTPOP"), 3);
            }
        }

        [Fact]
        public void SpatialOverlayRefusesALayerWithoutDataAndAnUnknownVariable()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                Areas(data);
                var notData = Run("SpatialOverlay", data.PathOf("Areas.shp"), data.PathOf("Areas.shp"), "false", "false", "TOTPOP", data.PathOf("Out.shp"));
                Assert.Contains("not a business data layer", TestData.Errors(notData));

                var unknown = Run("SpatialOverlay", data.PathOf("demog/Tracts.shp"), data.PathOf("Areas.shp"), "false", "false", "FOO", data.PathOf("Out.shp"));
                Assert.Contains("\"FOO\"", TestData.Errors(unknown));
                Assert.False(File.Exists(data.PathOf("Out.shp")));
            }
        }
    
        [Fact]
        public void SpatialOverlayOnlineTakesTheVariablesOfTheDataCollectionFromTheService()
        {
            using (var data = new TestData())
            using (Demographics(data))
            {
                Areas(data);
                var messages = Run("SpatialOverlayOnline", data.PathOf("Areas.shp"), "false", "false", "TOTPOP;MEDINC", data.PathOf("Online.shp"), "demog");

                Assert.Equal("", TestData.Errors(messages));
                var areas = ByField(data.PathOf("Online.shp"), "AREA_ID");
                Assert.Equal(2000, Number(areas["B"], "TOTPOP"), 3);
                Assert.Equal(20000, Number(areas["B"], "MEDINC"), 3);
                Assert.Equal("BlockApportionment:Tracts", areas["A"].get_Value(areas["A"].Fields.FindField("DC_METHOD")));

                var unknown = Run("SpatialOverlayOnline", data.PathOf("Areas.shp"), "false", "false", "FOO", data.PathOf("Online2.shp"), "demog");
                Assert.Contains("not a member of TOTPOP", TestData.Errors(unknown));
            }
        }
    }
}
