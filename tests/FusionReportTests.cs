/*
 * Checks that a template folder under the dataset's FusionTemplatesDir becomes a tool. The test
 * writes a template.xml into a folder whose name has a leading number and punctuation. It points
 * the current user's registry at that folder through a fresh dataset ID. It then finds the tool
 * SiteSummary by name, runs it and reads its text report. The registry entries are removed in
 * finally whatever the outcome.
 */
using System;
using System.IO;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geoprocessing;
using Microsoft.Win32;
using Xunit;

namespace dalraRa.Tests
{
    public class FusionReportTests
    {
        private const string Key = @"Software\dalraRa\BusinessAnalyst";

        [Fact]
        public void TemplatesOfTheDatasetFolderBecomeTools()
        {
            using (var data = new TestData())
            {
                // The test expects the folder name "12 Site-Summary!" to give the tool name
                // SiteSummary, with the number, space and punctuation dropped.
                var folder = Directory.CreateDirectory(data.PathOf("templates/12 Site-Summary!")).FullName;
                File.WriteAllText(Path.Combine(folder, "template.xml"),
                    "<FusionReport Type=\"Fusion\" Title=\"Site summary\">" +
                    "<Parameter Kind=\"Bool\" Name=\"ShowMap\" Value=\"false\"/>" +
                    "<Parameter Kind=\"Text\" Name=\"Secret\" Visibility=\"Hidden\" Value=\"x\"/></FusionReport>");
                // A new GUID keeps this test's dataset key apart from any dataset already in the
                // registry.
                var id = "test-" + Guid.NewGuid().ToString("N");
                Registry.CurrentUser.CreateSubKey(Key + @"\Properties").SetValue("Default Dataset ID", id);
                Registry.CurrentUser.CreateSubKey(Key + @"\Datasets\" + id).SetValue("FusionTemplatesDir", data.PathOf("templates"));
                try
                {
                    var factory = FunctionFactoryClass.Instance;
                    var names = factory.GetFunctionNames();
                    names.Reset();
                    IGPName fusion = null;
                    for (var n = names.Next(); n != null; n = names.Next()) if (n.Name == "SiteSummary") fusion = n;
                    Assert.NotNull(fusion);
                    Assert.Equal("Site summary", fusion.DisplayName);

                    var tool = factory.GetFunction("SiteSummary");
                    var values = TestData.Values(tool, "true", data.PathOf("out"));
                    // There are only two values: ShowMap and the output folder. The hidden Secret
                    // parameter is expected to get no value of its own.
                    Assert.Equal(2, values.Count);
                    var messages = TestData.Execute(tool, values);

                    Assert.Equal("", TestData.Errors(messages));
                    var report = File.ReadAllText(data.PathOf("out/Site summary.txt"));
                    Assert.Contains("ShowMap: True", report);
                }
                finally
                {
                    Registry.CurrentUser.DeleteSubKeyTree(Key + @"\Datasets\" + id);
                    // Only the value is deleted, not the Properties key, which can hold other
                    // settings.
                    Registry.CurrentUser.OpenSubKey(Key + @"\Properties", true).DeleteValue("Default Dataset ID");
                }
            }
        }
    }
}
