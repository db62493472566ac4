/*
 * Checks the drive time tool, the tools that share its solver, and the drive time wizard
 * component, all on a network file whose speed of 60 km/h turns each minute into one kilometre.
 * Stores writes three stores, two close together and one far away, each with a size in minutes.
 * Network writes the network file and points the dataset's registry value at it or at a missing
 * file. Areas are checked against circles of the expected reach through Near, which allows 0.5 %
 * either way. The wizard tests initialize the component on a new application and feed it the
 * answers its pages would give. They then check the project folder under RepositoryDir:
 * geodatabase features, item files, task files and the map's layers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>Drive time trade areas on a street network file (60 km/h) and stores made for each test.</summary>
    public class DriveTimeTests
    {
        private static void Stores(TestData data)
        {
            // S1 and S2 are about 5.1 km apart, close enough for areas of 5 km to overlap, while
            // S3 lies far from both; MINUTES gives each store its own size for data-driven rings.
            var fc = data.CreateFeatureClass("Stores", esriGeometryType.esriGeometryPoint, TestData.SR(4326),
                ("STORE_ID", esriFieldType.esriFieldTypeString), ("NAME", esriFieldType.esriFieldTypeString), ("MINUTES", esriFieldType.esriFieldTypeDouble));
            TestData.Add(fc, TestData.Point(-118.25, 34.05), "S1", "Downtown", 2.0);
            TestData.Add(fc, TestData.Point(-118.20, 34.07), "S2", "East", 4.0);
            TestData.Add(fc, TestData.Point(-117.60, 34.40), "S3", "Far", 3.0);
            DataStore.SaveAll();
        }

        /// <summary>The data set names the network (when given) of the speed (none when null).</summary>
        private static RegistryScope Network(TestData data, string speed, bool named = true)
        {
            var nd = data.PathOf("Streets.nd");
            // Without a speed the file has only its two cost lines; with one it also gets a
            // speed=value line.
            File.WriteAllLines(nd, new[] { "Minutes,Cost", "Meters,Cost" }.Concat(speed == null ? new string[0] : new[] { "speed=" + speed }));
            return new RegistryScope()
                .Set(@"Properties", "Default Dataset ID", "DTTEST")
                .Set(@"Datasets\DTTEST", "StreetsNetwork", named ? nd : data.PathOf("none.nd"));
        }

        private static IGPMessages Run(params string[] values)
        {
            var function = FunctionFactoryClass.Instance.GetFunction("DriveTime");
            return TestData.Execute(function, TestData.Values(function, values));
        }

        /// <summary>
        /// Single throws unless exactly one area has the ID, so a duplicate or missing area fails
        /// the test here.
        /// </summary>
        private static IFeature Of(List<IFeature> features, string id) { return features.Single(f => (string)TestData.Value(f, "AREA_ID") == id); }

        private static void Near(double expected, double actual)
        {
            // The bounds are 0.5 % of the expected value each way; for a 5 km circle of 78.54
            // million m² that is about 0.39 million m².
            Assert.InRange(actual, expected * 0.995, expected * 1.005);
        }

        [Fact]
        public void DriveTimeAreasReachAsFarAsTheNetworkSpeedGoes()
        {
            using (var data = new TestData())
            using (Network(data, "60"))
            {
                Stores(data);
                // Rings of 5 and 10 minutes become 5 and 10 km at 60 km/h; three stores with two
                // rings each give six areas, each with an AREA_ID of store ID, underscore and ring
                // number.
                var messages = Run(data.PathOf("Stores.shp"), "STORE_ID", "ALL", "5;10", "Minutes", data.PathOf("DT.shp"));

                Assert.Equal("", TestData.Errors(messages));
                var areas = TestData.Features(data.PathOf("DT.shp"));
                Assert.Equal(6, areas.Count);
                var s1 = Of(areas, "S1_1");
                Assert.Equal("0 - 5 Minutes", TestData.Value(s1, "AREA_DESC"));
                Assert.Equal(5.0, Convert.ToDouble(TestData.Value(s1, "RING_DEFN")));
                Assert.Equal("Downtown", TestData.Value(s1, "NAME"));
                // The area of S1's first ring must match a 5 km circle, π × 5000² ≈ 78.5 million
                // m², and the second ring of the far store S3 a 10 km circle.
                Near(Math.PI * 5000 * 5000, TestData.Area(s1.Shape));
                Near(Math.PI * 10000 * 10000, TestData.Area(Of(areas, "S3_2").Shape));
                Assert.True(File.Exists(data.PathOf("DT.lyr")));
            }
        }

        [Fact]
        public void DonutDriveDistancesWithoutOverlapAndStoreSizes()
        {
            using (var data = new TestData())
            using (Network(data, "60"))
            {
                Stores(data);
                // Drive distances of 2 and 5 kilometres, run with the three flags this test
                // passes; the results below expect donut rings without overlap.
                var messages = Run(data.PathOf("Stores.shp"), "STORE_ID", "ALL", "2;5", "Kilometers", data.PathOf("DD.shp"), "true", "false", "true");

                Assert.Equal("", TestData.Errors(messages));
                var areas = TestData.Features(data.PathOf("DD.shp"));
                Assert.Equal("2 - 5 Kilometers", TestData.Value(Of(areas, "S1_2"), "AREA_DESC"));
                // S3, far from the others, keeps its full 2 - 5 km donut: π × (5000² − 2000²) = π
                // × 21 million m².
                Near(Math.PI * (25e6 - 4e6), TestData.Area(Of(areas, "S3_2").Shape));
                // S1's donut must lose more than 5 % of that area, because S1 and S2 are only
                // about 5.1 km apart and the overlap between them is removed.
                Assert.True(TestData.Area(Of(areas, "S1_2").Shape) < Math.PI * 21e6 * 0.95);
                var overlap = ((ITopologicalOperator)Of(areas, "S1_2").Shape).Intersect(Of(areas, "S2_2").Shape, esriGeometryDimension.esriGeometry2Dimension);
                // An intersection under 1 m² counts as no overlap, allowing for rounding along the
                // shared border.
                Assert.True(overlap.IsEmpty || TestData.Area(overlap) < 1);

                // The data-driven rings' "Minutes" take each store's size through the same solver.
                var rings = FunctionFactoryClass.Instance.GetFunction("DataDrivenRings");
                // Store sizes come from the MINUTES field; S2 has a size of 4, so its area must
                // match a 4 km circle.
                var values = new[] { data.PathOf("Stores.shp"), "STORE_ID", "ALL", "MINUTES", "1", "Minutes", data.PathOf("DDR.shp"), "false" };
                Assert.Equal("", TestData.Errors(TestData.Execute(rings, TestData.Values(rings, values))));
                Near(Math.PI * 4000 * 4000, TestData.Area(TestData.Features(data.PathOf("DDR.shp")).Single(f => (string)TestData.Value(f, "STORE_ID") == "S2").Shape));
            }
        }

        [Fact]
        public void ThresholdDriveTimesReachTheThresholdThroughTheSameSolver()
        {
            using (var data = new TestData())
            using (Network(data, "60"))
            {
                var stores = data.CreateFeatureClass("One", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("STORE_ID", esriFieldType.esriFieldTypeString));
                TestData.Add(stores, TestData.Point(-118.25, 34.05), "S1");
                var people = data.CreateFeatureClass("People", esriGeometryType.esriGeometryPoint, TestData.SR(4326), ("POP", esriFieldType.esriFieldTypeDouble));
                // One person is placed 2000 m north and one 4000 m south of the store, at about
                // 111000 m per degree of latitude; each has POP 1000.
                TestData.Add(people, TestData.Point(-118.25, 34.05 + 2000 / 111000.0), 1000.0);
                TestData.Add(people, TestData.Point(-118.25, 34.05 - 4000 / 111000.0), 1000.0);
                DataStore.SaveAll();
                var tool = FunctionFactoryClass.Instance.GetFunction("ThresholdStaticRing");
                // With a threshold of 1500, the person at 2 km gives only 1000, so the area must
                // grow until the person at 4 km brings the total to 2000.
                var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("One.shp"), "STORE_ID", "ALL", data.PathOf("People.shp"), "POP", "Minutes", "1500",
                    data.PathOf("TD.shp"), "false", "false", "#", "#", "Use Threshold Drive Times"));

                Assert.Equal("", TestData.Errors(messages));
                var area = TestData.Features(data.PathOf("TD.shp")).Single();
                // Both people are reached first at about 4 km: 4 minutes at 60 km/h.
                Assert.StartsWith("S1: POP 1500 within 4", (string)TestData.Value(area, "TA_DESC"));
                Assert.EndsWith("Minutes", (string)TestData.Value(area, "TA_DESC"));
                // The area must lie between circles of 3990 and 4010 m.
                Assert.InRange(TestData.Area(area.Shape), Math.PI * 3990 * 3990, Math.PI * 4010 * 4010);
            }
        }

        [Fact]
        public void DriveTimesNeedANetworkWithASpeed()
        {
            using (var data = new TestData())
            {
                Stores(data);
                using (Network(data, null))
                {
                    // A drive time in minutes needs the speed line, so the error text must mention
                    // speed.
                    var messages = Run(data.PathOf("Stores.shp"), "STORE_ID", "ALL", "5", "Minutes", data.PathOf("A.shp"));
                    Assert.Contains("speed", TestData.Errors(messages));
                    // A drive distance needs no speed.
                    messages = Run(data.PathOf("Stores.shp"), "STORE_ID", "ALL", "3", "Miles", data.PathOf("B.shp"));
                    Assert.Equal("", TestData.Errors(messages));
                }
                using (Network(data, "60", false))
                {
                    var messages = Run(data.PathOf("Stores.shp"), "STORE_ID", "ALL", "5", "Minutes", data.PathOf("C.shp"));
                    // With the dataset pointing at a missing network, the error must contain
                    // message 80259's text and no output may be written.
                    Assert.Contains(MessageManager.GetMessage(80259), TestData.Errors(messages));
                    Assert.False(File.Exists(data.PathOf("C.shp")));
                }
            }
        }

        /// <summary>The answers of the wizard's pages: every store, drive times of 2 and 4 minutes, the item's name.</summary>
        private static IPropertySet Answers(TestData data, string name)
        {
            // The keys are what the component reads from its pages' answers; the item name also
            // names the output feature class and the item files checked below.
            IPropertySet result = new PropertySetClass();
            result.SetProperty("StoresLayer", new ESRI.ArcGIS.Carto.FeatureLayerClass { FeatureClass = DataStore.OpenPath(data.PathOf("Stores.shp")) });
            // Solver_ID takes the default algorithm of the service area solvers factory.
            result.SetProperties(new[] { "StoresIDField", "StoresWay", "StoresIDValue", "ItemName", "Solver_ID", "TravelMode" },
                new[] { "STORE_ID", "ALL", "", name, BAServiceAreaSolversFactory.DefaultAlgorithm, "" });
            result.SetProperties(new[] { "DONUT", "REMOVE_OVERLAP", "DriveTimeBorderShape", "CreateTraversed", "JoinAttribute" }, new object[] { false, false, false, false, false });
            // Drive times of 2 and 4 minutes become areas of 2 and 4 km.
            result.SetProperty("RingsDefinition", new dalraRa.Controls.GPControls.DriveTimeInfo { RingSize = "2;4", SelectedUnit = "Minutes" });
            return result;
        }

        /// <summary>The component, initialized on a new application, with the data set's network and a repository in the test's folder.</summary>
        private static dalraRa.TradeArea.DriveTimeComponent Component(TestData data, out ESRI.ArcGIS.Framework.AppRefClass application)
        {
            // Stores are written here, so tests that use Component need not call Stores
            // themselves.
            Stores(data);
            application = new ESRI.ArcGIS.Framework.AppRefClass();
            var component = new dalraRa.TradeArea.DriveTimeComponent();
            // Init gets the new application and an empty property set; the network and
            // RepositoryDir come from the registry values each test sets.
            component.Init(application, new PropertySetClass());
            return component;
        }

        /// <summary>
        /// Item files are read from the repository's Default project, in its Trade Areas folder,
        /// one file per item name.
        /// </summary>
        private static string ItemFile(TestData data, string name) { return File.ReadAllText(Path.Combine(data.PathOf("projects"), "Default", "Trade Areas", name + ".item")); }

        [Fact]
        public void WizardItemOfAForegroundRunHasItsCategoryAndType()
        {
            using (var data = new TestData())
            using (Network(data, "60").Set("Properties", "RepositoryDir", data.PathOf("projects")))
            {
                Component(data, out var application).ExecuteInForeground(Answers(data, "Fore"), new PropertySetClass());
                // The expected lines are joined with Environment.NewLine, so the check follows the
                // platform's line ending.
                Assert.Contains("category=Popular Trade Areas" + Environment.NewLine + "type=Drivetime / Drive-distance", ItemFile(data, "Fore"));
            }
        }

        [Fact]
        public void WizardItemKeepsTheWizardsParameters()
        {
            using (var data = new TestData())
            using (Network(data, "60").Set("Properties", "RepositoryDir", data.PathOf("projects")))
            {
                // Maps the answer key RingsDefinition to the page that gave it; the item must
                // record this as a parameter line.
                IPropertySet steps = new PropertySetClass();
                steps.SetProperty("RingsDefinition", "DriveTimeRadiusPage");
                Component(data, out var application).ExecuteInForeground(Answers(data, "Steps"), steps);
                Assert.Contains("parameter RingsDefinition=DriveTimeRadiusPage", ItemFile(data, "Steps"));
            }
        }

        [Fact]
        public void WizardComponentRunsInTheBackgroundAndAddsItsLayerWhenDone()
        {
            using (var data = new TestData())
            using (Network(data, "60").Set("Properties", "RepositoryDir", data.PathOf("projects")))
            {
                Component(data, out var application).ExecuteInBackground(Answers(data, "Back"), new PropertySetClass());
                // Three stores times two drive times give six features in the project geodatabase,
                // and the new layer, named after the item, is at the top of the focus map.
                Assert.Equal(6, TestData.Features(Path.Combine(data.PathOf("projects"), "Default", "Default.gdb", "Back")).Count);
                Assert.Equal("Back", ((ESRI.ArcGIS.ArcMapUI.IMxDocument)application.Document).FocusMap.get_Layer(0).Name);
            }
        }

        [Fact]
        public void WizardComponentInTheBackgroundKeepsToTheAnalysisExtent()
        {
            using (var data = new TestData())
            using (Network(data, "60").Set("Properties", "RepositoryDir", data.PathOf("projects")))
            {
                // The extent covers longitudes −118.3 to −118.1 and latitudes 34.0 to 34.1. S1 and
                // S2 lie inside it and S3, at −117.60, 34.40, lies outside, so only S1 and S2 get
                // areas.
                BAExtension.Instance.AnalysisExtent = TestData.Polygon(TestData.SR(4326), -118.3, 34.0, -118.1, 34.0, -118.1, 34.1, -118.3, 34.1);
                try { Component(data, out var application).ExecuteInBackground(Answers(data, "Extent"), new PropertySetClass()); }
                finally { BAExtension.Instance.AnalysisExtent = null; }
                var areas = TestData.Features(Path.Combine(data.PathOf("projects"), "Default", "Default.gdb", "Extent"));
                Assert.Equal(new[] { "S1_1", "S1_2", "S2_1", "S2_2" }, areas.Select(f => (string)TestData.Value(f, "AREA_ID")).OrderBy(x => x));
            }
        }

        [Fact]
        public void WizardComponentDeferredKeepsTheDriveTimeToolInATask()
        {
            using (var data = new TestData())
            using (Network(data, "60").Set("Properties", "RepositoryDir", data.PathOf("projects")))
            {
                var component = Component(data, out var application);
                var result = Answers(data, "Later");
                // With Defer set, the run must write a task file named after the item.
                result.SetProperty("Defer", true);
                component.ExecuteInForeground(result, new PropertySetClass());
                var task = File.ReadAllText(Path.Combine(data.PathOf("projects"), "Default", "Trade Areas", "Later.task"));
                // The tool line gives the stores path without its .shp extension, followed by the
                // values in parameter order, separated by vertical bars.
                Assert.StartsWith("tool CommonFunctionTool DriveTime " + data.PathOf("Stores") + "|STORE_ID|ALL|2;4|Minutes|", task);
                Assert.Contains("display CommonFunctionTool OutputFeatureClass", task);
            }
        }

        [Fact]
        public void WizardComponentDeferredWithReportsKeepsTheReportsToolLinkedToTheAreas()
        {
            using (var data = new TestData())
            using (Network(data, "60").Set("Properties", "RepositoryDir", data.PathOf("projects")))
            {
                var component = Component(data, out var application);
                var result = Answers(data, "Rep");
                // With reports asked for, the task must also hold a reports tool on the areas'
                // geodatabase path and a link that feeds the drive time output into the reports
                // input.
                result.SetProperties(new[] { "Defer", "CreateReports", "ReportTemplates" }, new object[] { true, true, "Demographic Summary" });
                component.ExecuteInForeground(result, new PropertySetClass());
                var task = File.ReadAllText(Path.Combine(data.PathOf("projects"), "Default", "Trade Areas", "Rep.task"));
                var areas = Path.Combine(data.PathOf("projects"), "Default", "Default.gdb", "Rep");
                Assert.Contains("tool ReportsTool QuickReports " + areas + "|#|'Demographic Summary'|", task);
                Assert.Contains("display ReportsTool OutputReportsList" + Environment.NewLine + "link CommonFunctionTool.OutputFeatureClass ReportsTool.InputFeatureLayer", task);
            }
        }

        [Fact]
        public void WizardComponentRunsTheDriveTimeToolIntoTheProject()
        {
            using (var data = new TestData())
            using (Network(data, "60").Set("Properties", "RepositoryDir", data.PathOf("projects")))
            {
                Stores(data);
                var application = new ESRI.ArcGIS.Framework.AppRefClass();
                var component = new dalraRa.TradeArea.DriveTimeComponent();
                component.Init(application, new PropertySetClass());
                // Enabled is true while the dataset names an existing network; the last block
                // shows it false for a missing one.
                Assert.True(component.Enabled);
                // The wizard's pages, in order: store layer, drive time sizes and name.
                Assert.Equal(new[] { typeof(dalraRa.CommonPages.StoreLayerPage), typeof(dalraRa.TradeArea.DriveTimeRadiusPage), typeof(dalraRa.TradeArea.TANamePage) },
                    component.Pages.Select(p => p.PageType));

                IPropertySet result = new PropertySetClass();
                result.SetProperty("StoresLayer", new ESRI.ArcGIS.Carto.FeatureLayerClass { FeatureClass = DataStore.OpenPath(data.PathOf("Stores.shp")) });
                result.SetProperty("StoresIDField", "STORE_ID");
                // SINGLE with S2 limits the run to that one store.
                result.SetProperty("StoresWay", "SINGLE");
                result.SetProperty("StoresIDValue", "S2");
                result.SetProperty("RingsDefinition", new dalraRa.Controls.GPControls.DriveTimeInfo { RingSize = "2;4", SelectedUnit = "Minutes" });
                result.SetProperty("ItemName", "Wizard");
                // DONUT makes the second area the 2 - 4 km ring: π × (4000² − 2000²) = π × 12
                // million m².
                result.SetProperty("DONUT", true);
                result.SetProperty("REMOVE_OVERLAP", false);
                result.SetProperty("DriveTimeBorderShape", false);
                result.SetProperty("CreateTraversed", false);
                result.SetProperty("JoinAttribute", false);
                result.SetProperty("Solver_ID", BAServiceAreaSolversFactory.DefaultAlgorithm);
                result.SetProperty("TravelMode", "");
                component.ExecuteInForeground(result, new PropertySetClass());

                var areas = TestData.Features(Path.Combine(data.PathOf("projects"), "Default", "Default.gdb", "Wizard"));
                Assert.Equal(new[] { "S2_1", "S2_2" }, areas.Select(f => (string)TestData.Value(f, "AREA_ID")).OrderBy(x => x));
                Near(Math.PI * (16e6 - 4e6), TestData.Area(Of(areas, "S2_2").Shape));
                // Exactly one layer must be added to the focus map.
                Assert.Equal(1, ((ESRI.ArcGIS.ArcMapUI.IMxDocument)application.Document).FocusMap.LayerCount);
            }
            // A fresh folder and a missing network, used only to check that the component is
            // disabled.
            using (var data = new TestData())
            using (Network(data, "60", false))
                Assert.False(new dalraRa.TradeArea.DriveTimeComponent().Enabled);
        }
    }
}
