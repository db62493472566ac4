/*
 * Tests the thematic mapping tools end to end: helpers build small polygon, point or line feature
 * classes through TestData, wrap them in a feature layer, put that layer in a fresh map on
 * GPUtilitiesClass.Map and fill the tool's parameters. Run then validates, executes and returns
 * the renderer the tool left on the layer, which each test checks for breaks, labels, symbols and
 * colors. Because GPUtilitiesClass.Map is static and replaced by every Parameters call, the map
 * must be set before Validate or Execute, and the last call decides which layer the host holds.
 * The refusal tests stop after validation and only search the joined error text.
 */
using System;
using System.Linq;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The thematic mapping tools on small polygon, point and line layers put in the host's map.</summary>
    public class ThematicMappingTests
    {
        /// <summary>Squares with a value and a divisor for each; REGION repeats.</summary>
        private static IFeatureClass Areas(TestData data, double[] values, double[] divisors = null)
        {
            // Four fields go into every square: geometry, REGION, VAL and DIV, in the order
            // TestData.Add is given them below.
            var fc = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, TestData.SR(4326),
                ("REGION", esriFieldType.esriFieldTypeString), ("VAL", esriFieldType.esriFieldTypeDouble), ("DIV", esriFieldType.esriFieldTypeDouble));
            // Regions cycle with i % 4, so North takes indices 0, 2 and 4 and the unique-value
            // tests see only three distinct values.
            string[] regions = { "North", "South", "North", "East" };
            for (int i = 0; i < values.Length; i++)
            {
                // Each square is 0.02 degrees wide and starts 0.02 to the right of the last, so
                // the squares touch but never overlap.
                double x = -117.2 + 0.02 * i;
                // With no divisors array each DIV is 1.0, so normalization would leave the values
                // unchanged.
                TestData.Add(fc, TestData.Polygon(TestData.SR(4326), x, 34, x, 34.02, x + 0.02, 34.02, x + 0.02, 34, x, 34),
                    regions[i % regions.Length], values[i], divisors == null ? 1.0 : divisors[i]);
            }
            return fc;
        }

        private static IFeatureClass Points(TestData data, params int[] sales)
        {
            var fc = data.CreateFeatureClass("Sites", esriGeometryType.esriGeometryPoint, TestData.SR(4326),
                ("SALES", esriFieldType.esriFieldTypeInteger), ("VISITS", esriFieldType.esriFieldTypeInteger));
            // VISITS is 10 + i, so for three sites it is 10, 11 and 12, which stays below any
            // SALES value the chart test uses.
            for (int i = 0; i < sales.Length; i++) TestData.Add(fc, TestData.Point(-117.2 + 0.01 * i, 34.05), sales[i], 10 + i);
            return fc;
        }

        /// <summary>The host's part: the layer is in the map and is the layer parameter's value; the other values from text.</summary>
        private static IArray Parameters(IGPFunction tool, FeatureLayerClass layer, params string[] rest)
        {
            // A new map replaces the previous one on each call, so only this layer is in the
            // host's map; the pie-chart test relies on this to drop the layer again.
            GPUtilitiesClass.Map = new MapClass();
            GPUtilitiesClass.Map.AddLayer(layer);
            // The "#" stands in the layer slot so that rest lines up with the tool's later
            // parameters.
            var parameters = TestData.Values(tool, new[] { "#" }.Concat(rest).ToArray());
            ((IGPParameterEdit)parameters.get_Element(0)).Value = new GPFeatureLayerClass { Layer = layer, CatalogPath = layer.Name };
            return parameters;
        }

        private static string ValidationErrors(IGPFunction tool, IArray parameters)
        {
            var messages = tool.Validate(parameters, false, new GPEnvironmentManagerClass());
            // Keeps only the messages that are errors and joins their descriptions with newlines,
            // so an empty string means validation passed.
            return string.Join("\n", Enumerable.Range(0, messages.Count).Select(messages.GetMessage).Where(m => m.IsError()).Select(m => m.Description));
        }

        /// <summary>Validates, runs and gives the renderer the tool set on the layer.</summary>
        private static IFeatureRenderer Run(string toolName, IFeatureClass fc, params string[] rest)
        {
            return Run(toolName, new FeatureLayerClass { FeatureClass = fc }, rest);
        }

        private static IFeatureRenderer Run(string toolName, FeatureLayerClass layer, params string[] rest)
        {
            var tool = FunctionFactoryClass.Instance.GetFunction(toolName);
            var parameters = Parameters(tool, layer, rest);
            // Execution only follows a clean validation; any error text makes the test fail here
            // with the messages shown.
            Assert.Equal("", ValidationErrors(tool, parameters));
            // the copied values go to the project's temporary folder: a repository in the test's folder
            using (new RegistryScope().Set("Properties", "RepositoryDir", System.IO.Path.Combine(layer.Workspace.PathName, "repo")))
                Assert.Equal("", TestData.Errors(TestData.Execute(tool, parameters)));
            // The tool's result is read back from the layer, since the tool sets the renderer on
            // it.
            return layer.Renderer;
        }

        private static double[] Breaks(IClassBreaksRenderer r)
        {
            // The minimum break is listed unrounded, followed by each upper break rounded to two
            // decimals, so five classes give six numbers.
            return new[] { r.MinimumBreak }.Concat(Enumerable.Range(0, r.BreakCount).Select(i => Math.Round(r.get_Break(i), 2))).ToArray();
        }

        /// <summary>
        /// Values are grouped in clusters with gaps so that each classification method gives
        /// distinct breaks; their sum is 392 and their mean 39.2.
        /// </summary>
        private static readonly double[] Clusters = { 1, 2, 3, 4, 20, 40, 41, 80, 100, 101 };

        [Fact]
        public void SymbolizeByNumericField_SetsGraduatedColorsOfTheFieldsClasses()
        {
            using (var data = new TestData())
            {
                // The "#" values leave use-selected-features and the normalization field unset.
                var r = (IClassBreaksRenderer)Run("SymbolizeByNumericField", Areas(data, Clusters), "VAL", "Equal Interval", "#", "#", "Yellow to Red");
                Assert.Equal("VAL", r.Field);
                // Equal Interval over 1 to 101 with five classes: the range of 100 split into
                // steps of 20 gives 1, 21, 41, 61, 81, 101.
                Assert.Equal(new double[] { 1, 21, 41, 61, 81, 101 }, Breaks(r));
                Assert.Equal("1 - 21", r.get_Label(0));
                Assert.Equal("#FFFF80", Symbols.Color(((IFillSymbol)r.get_Symbol(0)).Color));
                // The five class symbols must differ in RGB, so the scheme is spread over all
                // classes rather than repeating a color.
                Assert.Equal(5, Enumerable.Range(0, 5).Select(i => ((IFillSymbol)r.get_Symbol(i)).Color.RGB).Distinct().Count());
            }
        }

        [Theory]
        [InlineData("Natural Breaks", new double[] { 1, 4, 20, 41, 80, 101 })]
        [InlineData("Quantile", new double[] { 1, 2, 4, 40, 80, 101 })]
        [InlineData("Standard Deviation", new double[] { 1, 19.87, 58.53, 97.19, 101 })]
        public void ClassificationMethods_GiveTheirBreaks(string method, double[] expected)
        {
            using (var data = new TestData())
            {
                var r = (IClassBreaksRenderer)Run("SymbolizeByNumericField", Areas(data, Clusters), "VAL", method, "#", "#", "Blue to Red");
                Assert.Equal(expected, Breaks(r));
            }
        }

        [Fact]
        public void NormalizationField_DividesTheValuesAndLeavesOutZeroDivisors()
        {
            using (var data = new TestData())
            {
                // The last divisor is 0, so its value 99 is left out; the ratios 1, 3, 5 and 7
                // remain.
                var fc = Areas(data, new double[] { 10, 30, 50, 70, 99 }, new double[] { 10, 10, 10, 10, 0 });
                var r = (IClassBreaksRenderer)Run("SymbolizeByNumericField", fc, "VAL", "Equal Interval", "#", "DIV", "Yellow to Red");
                Assert.Equal("DIV", ((IDataNormalization)r).NormalizationField);
                // Equal Interval over 1 to 7: the range 6 over five classes gives steps of 1.2.
                Assert.Equal(new double[] { 1, 2.2, 3.4, 4.6, 5.8, 7 }, Breaks(r));
            }
        }

        [Fact]
        public void UseSelectedFeatures_ClassifiesTheSelectionOnly()
        {
            using (var data = new TestData())
            {
                var layer = new FeatureLayerClass { FeatureClass = Areas(data, Clusters) };
                // Selection uses the object IDs 0 to 3; the assertions below expect them to hold
                // the values 1 to 4, the first four of Clusters.
                foreach (var oid in new[] { 0, 1, 2, 3 }) layer.SelectionSet.Add(oid);
                // Here "true" fills the use-selected-features slot that the other calls leave as
                // "#".
                var r = (IClassBreaksRenderer)Run("SymbolizeByNumericField", layer, "VAL", "Equal Interval", "true", "#", "Yellow to Red");
                Assert.Equal(1, r.MinimumBreak);
                // The top break being 4 rather than 101 shows that unselected features took no
                // part in the classification.
                Assert.Equal(4, r.get_Break(r.BreakCount - 1));
            }
        }

        [Fact]
        public void SymbolizeByNonNumericField_GivesEachValueOneColorOfTheScheme()
        {
            using (var data = new TestData())
            {
                var r = (IUniqueValueRenderer)Run("SymbolizeByNonNumericField", Areas(data, Clusters.Take(5).ToArray()), "REGION", "#", "White to Black");
                Assert.Equal("REGION", r.get_Field(0));
                // Values keep their order of first appearance among the features, not alphabetical
                // order.
                Assert.Equal(new[] { "North", "South", "East" }, Enumerable.Range(0, r.ValueCount).Select(r.get_Value));
                // The first value takes the scheme's first color, white.
                Assert.Equal("#FFFFFF", Symbols.Color(((IFillSymbol)r.get_Symbol("North")).Color));
                Assert.Equal(3, new[] { "North", "South", "East" }.Select(v => ((IFillSymbol)r.get_Symbol(v)).Color.RGB).Distinct().Count());
            }
        }

        [Fact]
        public void SymbolizeByNonNumericField_SpreadsTheSchemeOverTheValuesNotTheFeatures()
        {
            using (var data = new TestData())
            {
                // 5 features, 3 values: the last value takes the scheme's last colour
                var r = (IUniqueValueRenderer)Run("SymbolizeByNonNumericField", Areas(data, Clusters.Take(5).ToArray()), "REGION", "#", "White to Black");
                // The five features have the regions North, South, North, East, North; with three
                // values the scheme's ends are white and black and the third value, East, takes
                // black.
                Assert.Equal("#000000", Symbols.Color(((IFillSymbol)r.get_Symbol("East")).Color));
            }
        }

        [Fact]
        public void SymbolizeByNonNumericField_TakesAFeatureWithoutAValue()
        {
            using (var data = new TestData())
            {
                var fc = Areas(data, new double[] { 1, 2 });
                // REGION is written as DBNull, with 3.0 for VAL and 1.0 for DIV.
                TestData.Add(fc, TestData.Polygon(TestData.SR(4326), -117, 34, -117, 34.02, -116.98, 34.02, -116.98, 34, -117, 34), DBNull.Value, 3.0, 1.0);
                var r = (IUniqueValueRenderer)Run("SymbolizeByNonNumericField", fc, "REGION", "#", "White to Black");
                // The feature without a region appears as an empty-string value after the two
                // named regions.
                Assert.Equal(new[] { "North", "South", "" }, Enumerable.Range(0, r.ValueCount).Select(r.get_Value));
            }
        }

        [Fact]
        public void SymbolizeByDotDensity_SetsTheDotValueAndColor()
        {
            using (var data = new TestData())
            {
                // The color goes in as a signed integer written as a decimal string; the test
                // expects only its RGB part back.
                var r = (IDotDensityRenderer)Run("SymbolizeByDotDensity", Areas(data, Clusters), "VAL", "25", unchecked((int)0xFF3366CC).ToString());
                Assert.Equal("VAL", ((IRendererFields)r).get_Field(0));
                Assert.Equal(25, r.DotValue);
                Assert.Equal("#3366CC", Symbols.Color(r.DotDensitySymbol.Color));
            }
        }

        [Fact]
        public void SymbolizeByDotDensity_RefusesAPointLayer()
        {
            using (var data = new TestData())
            {
                var tool = FunctionFactoryClass.Instance.GetFunction("SymbolizeByDotDensity");
                var parameters = Parameters(tool, new FeatureLayerClass { FeatureClass = Points(data, 1, 2) }, "SALES", "25", "255");
                // A point layer must fail validation with a message that mentions polygons.
                Assert.Contains("polygon", ValidationErrors(tool, parameters));
            }
        }

        [Fact]
        public void SymbolizeByDotDensity_RefusesATextField()
        {
            using (var data = new TestData())
            {
                var tool = FunctionFactoryClass.Instance.GetFunction("SymbolizeByDotDensity");
                var parameters = Parameters(tool, new FeatureLayerClass { FeatureClass = Areas(data, Clusters) }, "REGION", "25", "255");
                // The dot density field must be numeric; the text field REGION is refused by name.
                Assert.Contains("REGION is not of an accepted type", ValidationErrors(tool, parameters));
            }
        }

        [Fact]
        public void SymbolizeByPointSize_GrowsTheMarkersByClass()
        {
            using (var data = new TestData())
            {
                // Seven integer sales values, classed by Quantile, with the marker color given as
                // a signed integer string.
                var r = (IClassBreaksRenderer)Run("SymbolizeByPointSize", Points(data, 90, 120, 240, 340, 560, 780, 1500), "SALES", "Quantile", "-16776961");
                Assert.Equal(new double[] { 90, 120, 240, 560, 780, 1500 }, Breaks(r));
                // Marker sizes rise by class: 3, 5, 7, 9, with the last class at 10.
                Assert.Equal(new double[] { 3, 5, 7, 9, 10 }, Enumerable.Range(0, 5).Select(i => ((IMarkerSymbol)r.get_Symbol(i)).Size));
                // On this integer field the first label starts at 91, one above the minimum 90,
                // while the double field in the first test labels from its minimum 1.
                Assert.Equal("91 - 120", r.get_Label(0));
                Assert.Equal("#0000FF", Symbols.Color(((IMarkerSymbol)r.get_Symbol(0)).Color));
                // The legend must report graduated symbols so the size classes are drawn as such.
                Assert.True(((ILegendInfo)r).SymbolsAreGraduated);
            }
        }

        [Fact]
        public void SymbolizeByPointSize_RefusesATextField()
        {
            using (var data = new TestData())
            {
                var fc = data.CreateFeatureClass("Sites", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("KIND", esriFieldType.esriFieldTypeString));
                TestData.Add(fc, TestData.Point(-117.2, 34.05), "Mall");
                var tool = FunctionFactoryClass.Instance.GetFunction("SymbolizeByPointSize");
                var parameters = Parameters(tool, new FeatureLayerClass { FeatureClass = fc }, "KIND", "Quantile", "-16776961");
                Assert.Contains("KIND is not of an accepted type", ValidationErrors(tool, parameters));
            }
        }

        [Fact]
        public void SymbolizeByLineThickness_WidensTheLinesByClass()
        {
            using (var data = new TestData())
            {
                var fc = data.CreateFeatureClass("Roads", esriGeometryType.esriGeometryPolyline, TestData.SR(4326), ("TRAFFIC", esriFieldType.esriFieldTypeInteger));
                // Each traffic value is paired with its index, which sets the line's latitude
                // offset.
                foreach (var (t, i) in new[] { 500, 1200, 3000, 8000, 15000 }.Select((t, i) => (t, i)))
                {
                    var line = (IPointCollection)new PolylineClass();
                    line.AddPoint(TestData.Point(-117.2, 34 + 0.01 * i));
                    line.AddPoint(TestData.Point(-117.1, 34 + 0.01 * i));
                    ((IGeometry)line).SpatialReference = TestData.SR(4326);
                    TestData.Add(fc, (IGeometry)line, t);
                }
                var r = (IClassBreaksRenderer)Run("SymbolizeByLineThickness", fc, "TRAFFIC", "Equal Interval", "-65536");
                // Equal Interval over 500 to 15000: the range 14500 in five classes gives steps of
                // 2900.
                Assert.Equal(new double[] { 500, 3400, 6300, 9200, 12100, 15000 }, Breaks(r));
                // Line widths rise by one for each class, from 1 to 5.
                Assert.Equal(new double[] { 1, 2, 3, 4, 5 }, Enumerable.Range(0, 5).Select(i => ((ILineSymbol)r.get_Symbol(i)).Width));
                Assert.Equal("#FF0000", Symbols.Color(((ILineSymbol)r.get_Symbol(0)).Color));
            }
        }

        [Fact]
        public void SymbolizeByLineThickness_RefusesATextField()
        {
            using (var data = new TestData())
            {
                // A class with a text field and no features is enough, since the check fails at
                // validation.
                var fc = data.CreateFeatureClass("Roads", esriGeometryType.esriGeometryPolyline, TestData.SR(4326), ("NAME", esriFieldType.esriFieldTypeString));
                var tool = FunctionFactoryClass.Instance.GetFunction("SymbolizeByLineThickness");
                var parameters = Parameters(tool, new FeatureLayerClass { FeatureClass = fc }, "NAME", "Equal Interval", "-65536");
                Assert.Contains("NAME is not of an accepted type", ValidationErrors(tool, parameters));
            }
        }

        [Fact]
        public void SymbolizeByChart_ScalesTheChartsToTheLargestValue()
        {
            using (var data = new TestData())
            {
                // The chart fields are passed as one semicolon-separated value, SALES;VISITS.
                var r = (IChartRenderer)Run("SymbolizeByChart", Points(data, 90, 1500, 240), "Bar Chart", "SALES;VISITS", "#", "Purple to Orange");
                Assert.Equal(new[] { "SALES", "VISITS" }, Enumerable.Range(0, 2).Select(((IRendererFields)r).get_Field));
                Assert.IsAssignableFrom<IBarChartSymbol>(r.ChartSymbol);
                // MaxValue is 1500, the largest value across both fields, since the VISITS values
                // are only 10 to 12.
                Assert.Equal(1500, r.ChartSymbol.MaxValue);
                var parts = (ISymbolArray)r.ChartSymbol;
                // Two fields take the scheme's two end colors, one for each bar.
                Assert.Equal(new[] { "#5E3C99", "#E66101" }, Enumerable.Range(0, parts.SymbolCount).Select(i => Symbols.Color(((IFillSymbol)parts.get_Symbol(i)).Color)));
            }
        }

        [Fact]
        public void PieChart_NeedsTwoFields_AndTheLayerMustBeInTheMap()
        {
            using (var data = new TestData())
            {
                var tool = FunctionFactoryClass.Instance.GetFunction("SymbolizeByChart");
                var layer = new FeatureLayerClass { FeatureClass = Points(data, 1, 2) };
                var parameters = Parameters(tool, layer, "Pie Chart", "SALES", "#", "Blue to Red");
                // With a single field the pie chart must fail validation with this message number.
                Assert.Contains("80271", ValidationErrors(tool, parameters));
                parameters = Parameters(tool, layer, "Pie Chart", "SALES;VISITS", "#", "Blue to Red");
                // Replacing the static map after the parameters were filled leaves the layer
                // outside the host's map, which must give the second message number.
                GPUtilitiesClass.Map = new MapClass();
                Assert.Contains("80269", ValidationErrors(tool, parameters));
            }
        }
    }
}
