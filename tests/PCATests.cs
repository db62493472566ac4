using System.IO;
using System.Linq;
using dalraRa.FunctionFactory;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The principal-component clusters of a table's variables, and the comparison of two cluster files.</summary>
    public class PCATests
    {
        private static string Vcd(TestData data, string name, string clusters)
        {
            string path = data.PathOf(name);
            File.WriteAllText(path, "<AutoVariableClusters>" + clusters + "</AutoVariableClusters>");
            return path;
        }

        private static string Cluster(string primary, double eigenValue, params string[] variables)
        {
            return "<Cluster primaryFieldName=\"" + primary + "\" alias=\"\" eigenValue=\"" + eigenValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" vectorIndex=\"0\">"
                + string.Concat(variables.Select(v => "<Variable fieldName=\"" + v.Split('=')[0] + "\" varName=\"\" coefficient=\"" + v.Split('=')[1] + "\"/>")) + "</Cluster>";
        }

        private static string Compare(TestData data, string first, string second, out string errors)
        {
            var tool = FunctionFactoryClass.Instance.GetFunction("GPPCAComparisonReport");
            errors = TestData.Errors(TestData.Execute(tool, TestData.Values(tool, first, second, "Cmp", "Comparison", "TXT", data.PathOf("report"))));
            string txt = data.PathOf("report/report.txt");
            return File.Exists(txt) ? File.ReadAllText(txt) : "";
        }

        [Fact]
        public void ComparisonReportPairsTheVariablesOfBothFilesAndListsTheOthers()
        {
            using (var data = new TestData())
            {
                string a = Vcd(data, "a.vcd", Cluster("POP", 4.2, "HH=0.97", "ADULTS=0.93") + Cluster("INCOME", 1.8, "HOMEVAL=0.88"));
                string b = Vcd(data, "b.vcd", Cluster("HH", 3.9, "POP=0.95", "ADULTS=0.9"));
                string report = Compare(data, a, b, out string errors);
                Assert.Equal("", errors);
                Assert.Contains("[tableBothSets]\nVARNAME\tEIGENVAL1\tEIGENVAL2\tCOEF1\tCOEF2\nADULTS\t4.2\t3.9\t0.93\t0.9\n", report.Replace("\r", ""));
                Assert.Contains("[tableSet1Only]\nVARNAME\tEIGENVAL\tCOEF\nHH\t4.2\t0.97\nHOMEVAL\t1.8\t0.88\n", report.Replace("\r", ""));
                Assert.Contains("[tableSet2Only]\nVARNAME\tEIGENVAL\tCOEF\nPOP\t3.9\t0.95\n", report.Replace("\r", ""));
                Assert.Contains("Vcd1Title: a.vcd", report);
            }
        }

        [Fact]
        public void ComparisonOfTwoFilesOfTheSameNameShowsTheirPaths()
        {
            using (var data = new TestData())
            {
                Directory.CreateDirectory(data.PathOf("one"));
                Directory.CreateDirectory(data.PathOf("two"));
                string a = Vcd(data, "one/x.vcd", Cluster("POP", 2, "HH=0.9"));
                string b = Vcd(data, "two/x.vcd", Cluster("POP", 2, "HH=0.8"));
                string report = Compare(data, a, b, out string errors);
                Assert.Equal("", errors);
                Assert.Contains("Vcd1Title: vcd #1", report);
                Assert.Contains("Vcd2FileNameOrPathIfNamesAreEqual: " + b, report);
            }
        }

        [Theory]
        [InlineData("<Clusters/>", "no node AutoVariableClusters")]
        [InlineData("<AutoVariableClusters><Cluster alias=\"\" eigenValue=\"1\"/></AutoVariableClusters>", "no attribute primaryFieldName")]
        [InlineData("<AutoVariableClusters><Cluster primaryFieldName=\"P\" alias=\"\" eigenValue=\"big\"/></AutoVariableClusters>", "\"big\" of the attribute eigenValue")]
        [InlineData("<AutoVariableClusters><Cluster primaryFieldName=\"P\" alias=\"\" eigenValue=\"1\"><Variable fieldName=\"V\" varName=\"\" coefficient=\"x\"/></Cluster></AutoVariableClusters>", "\"x\" of the attribute coefficient of the variable V")]
        public void ComparisonRefusesAClusterFileItCannotRead(string xml, string message)
        {
            using (var data = new TestData())
            {
                string good = Vcd(data, "good.vcd", Cluster("POP", 2, "HH=0.9"));
                string bad = data.PathOf("bad.vcd");
                File.WriteAllText(bad, xml);
                Compare(data, good, bad, out string errors);
                Assert.Contains(message, errors);
            }
        }
    }
}
