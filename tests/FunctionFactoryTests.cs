/*
 * Checks the tool factory and the GpHost command-line entry point. The first test walks the
 * factory's name enumeration and requires two known tools with no duplicate names. It also checks
 * that a created tool and its name object report the expected name, category and owning factory.
 * The second test runs GpHost.Program.Main twice with the console captured and compares the exit
 * codes and error text.
 */
using System.Collections.Generic;
using System.IO;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    public class FunctionFactoryTests
    {
        [Fact]
        public void ListsCreatesAndNamesTheToolsInTheBuild()
        {
            var factory = FunctionFactoryClass.Instance;
            var names = new List<string>();
            var e = factory.GetFunctionNames();
            // Reset puts the enumeration before its first name, and Next returns null after the
            // last one, which ends the loop.
            e.Reset();
            for (var n = e.Next(); n != null; n = e.Next()) names.Add(n.Name);

            Assert.Contains("SetAnalysisExtent", names);
            Assert.Contains("CreateEmptyStoreLayer", names);
            // A HashSet drops duplicates, so equal counts mean each tool name appears only once.
            Assert.Equal(names.Count, new HashSet<string>(names).Count);
            Assert.Equal("CreateEmptyStoreLayer", factory.GetFunction("CreateEmptyStoreLayer").Name);
            var name = factory.GetFunctionName("SetAnalysisExtent");
            Assert.Equal("Analysis", name.Category);
            Assert.Same(factory, name.Factory);
        }

        [Fact]
        public void GpHostRunsAToolAndFailsOnAMissingInput()
        {
            using (var data = new TestData())
            {
                var output = new StringWriter();
                var error = new StringWriter();
                var oldOut = System.Console.Out;
                var oldError = System.Console.Error;
                // The console is redirected so the host's error text can be searched; the finally
                // block restores the original writers even if Main throws.
                System.Console.SetOut(output);
                System.Console.SetError(error);
                int ok, bad;
                try
                {
                    ok = GpHost.Program.Main(new[] { "CreateEmptyStoreLayer", data.PathOf("S.shp"), "STORE_ID;NAME", "NAME", "STORE_ID" });
                    // This input shapefile is never created, so Main is expected to return 1 and
                    // name the file on standard error.
                    bad = GpHost.Program.Main(new[] { "SetAnalysisExtent", data.PathOf("missing.shp") });
                }
                finally
                {
                    System.Console.SetOut(oldOut);
                    System.Console.SetError(oldError);
                }

                Assert.Equal(0, ok);
                Assert.True(File.Exists(data.PathOf("S.shp")));
                Assert.Equal(1, bad);
                Assert.Contains("missing.shp", error.ToString());
            }
        }
    }
}
