/*
 * Exercises two geoprocessing tools from the function factory. GPPCAClasses groups a table's
 * numeric fields into clusters and writes them to a .vcd XML file, along with a tab-separated
 * Demog report and a Stat text; GPPCAComparisonReport compares two such files. DataSet and
 * FollowersDataSet build shapefiles of twelve square units and trade areas in a temporary folder,
 * write variables.csv, and return a RegistryScope that makes that folder the default data set's
 * demography folder; the scope must stay open while the tool runs. Classes and Compare run the
 * tools, ClusterMembers reads clusters back, and Vcd and Cluster write hand-made cluster files.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Microsoft.Win32;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>The principal-component clusters of a table's variables, and the comparison of two cluster files.</summary>
    public class PCATests
    {
        /// <summary>
        /// Base value per unit, indexed by unit number i; every size field scales Size and every
        /// wealth field scales Wealth, so each group rises and falls with its own array.
        /// </summary>
        private static readonly double[] Size = { 1000, 1500, 800, 2200, 1300, 1900, 600, 2500, 1700, 1100, 2000, 900 };
        private static readonly double[] Wealth = { 50, 70, 90, 40, 75, 45, 55, 60, 85, 35, 65, 30 };
        /// <summary>
        /// Relative perturbation of at most 4%, so no field is an exact multiple of another; the
        /// index rotates by unit and field, e.g. POP of unit 0 uses Noise[0] and HH uses Noise[1].
        /// </summary>
        private static readonly double[] Noise = { 0.02, -0.03, 0.01, 0.04, -0.02, 0, 0.03, -0.01, -0.04, 0.02, 0.01, -0.02 };
        private static readonly string[] SizeVariables = { "POP", "HH", "ADULTS", "FAMILIES", "HOUSING", "WORKERS", "CHILDREN" };
        /// <summary>
        /// Paired by position with SizeVariables; POP's share of 1 makes it Size times its noise,
        /// e.g. unit 0 POP = 1000 * 1.02 = 1020.
        /// </summary>
        private static readonly double[] SizeShares = { 1, 0.38, 0.75, 0.26, 0.41, 0.48, 0.22 };
        private static readonly string[] WealthVariables = { "MEDINC", "HOMEVAL", "RENT", "COLLEGE", "PROF", "CARS" };
        /// <summary>
        /// Paired by position with WealthVariables, e.g. unit 0 HOMEVAL = 50 * 5200 * (1 +
        /// Noise[7]) = 50 * 5200 * 0.99 = 257400.
        /// </summary>
        private static readonly double[] WealthFactors = { 1000, 5200, 14, 0.5, 0.33, 0.02 };
        /// <summary>
        /// All fourteen numeric fields, separated by semicolons as the tool's field parameter takes
        /// them; AGE follows neither base array.
        /// </summary>
        private const string AllVariables = "POP;HH;ADULTS;FAMILIES;HOUSING;WORKERS;CHILDREN;MEDINC;HOMEVAL;RENT;COLLEGE;PROF;CARS;AGE";

        /// <summary>
        /// The data set's folder: 12 squares (4 x 3, 0.01 degrees) with seven variables following the
        /// size of a unit, six its wealth and AGE neither; two trade areas of the west and east halves.
        /// </summary>
        private static RegistryScope DataSet(TestData data)
        {
            var sr = TestData.SR(4326);
            // The ID string comes first, then the doubles in the order the values are built below:
            // seven size fields, six wealth fields, AGE.
            var fields = new[] { ("ID", esriFieldType.esriFieldTypeString) }
                .Concat(SizeVariables.Concat(WealthVariables).Concat(new[] { "AGE" }).Select(n => (n, esriFieldType.esriFieldTypeDouble))).ToArray();
            var units = data.CreateFeatureClass("Units", esriGeometryType.esriGeometryPolygon, sr, fields);
            for (int i = 0; i < 12; i++)
            {
                // Unit i sits in column i % 4 and row i / 4, so unit 5 has its lower-left corner
                // at (-117.23, 34.01); columns 0 and 1 fall in the west area and columns 2 and 3
                // in the east.
                double x = -117.24 + 0.01 * (i % 4), y = 34.0 + 0.01 * (i / 4);
                // AGE cycles through 30 to 44 independently of size and wealth, e.g. unit 3 gets
                // 30 + 21 % 15 = 36.
                var values = new object[] { "U" + i }
                    .Concat(SizeShares.Select((k, j) => (object)(Size[i] * k * (1 + Noise[(i + j) % 12]))))
                    .Concat(WealthFactors.Select((k, j) => (object)(Wealth[i] * k * (1 + Noise[(i + 2 * j + 5) % 12]))))
                    .Concat(new object[] { 30.0 + (i * 7) % 15 }).ToArray();
                // A closed ring of five points starting and ending at the lower-left corner.
                TestData.Add(units, TestData.Polygon(sr, x, y, x, y + 0.01, x + 0.01, y + 0.01, x + 0.01, y, x, y), values);
            }
            var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, sr, ("AREA_ID", esriFieldType.esriFieldTypeString), ("AREA_DESC", esriFieldType.esriFieldTypeString));
            // The west area spans x from -117.24 to -117.22 over all three rows, so it holds units
            // 0, 1, 4, 5, 8 and 9.
            TestData.Add(areas, TestData.Polygon(sr, -117.24, 34, -117.24, 34.03, -117.22, 34.03, -117.22, 34, -117.24, 34), "T1", "West");
            TestData.Add(areas, TestData.Polygon(sr, -117.22, 34, -117.22, 34.03, -117.20, 34.03, -117.20, 34, -117.22, 34), "T2", "East");
            DataStore.SaveAll();
            // Size fields are typed SUM and wealth fields and AGE AVG; the ALIAS column is left
            // empty.
            File.WriteAllText(data.PathOf("variables.csv"), "NAME,ALIAS,TYPE\n" + string.Concat(SizeVariables.Select(v => v + ",,SUM\n")) + string.Concat(WealthVariables.Select(v => v + ",,AVG\n")) + "AGE,,AVG\n");
            // The caller disposes the returned scope; while it is open, PCATEST is the default
            // data set and its demography folder is the test folder.
            return new RegistryScope().Set("Properties", "Default Dataset ID", "PCATEST").Set(@"Datasets\PCATEST", "DemographyDataDir1", data.Folder);
        }

        /// <summary>
        /// Runs GPPCAClasses on Units with the given fields and eigenvector count. It writes
        /// units.vcd, the Demog report and the Stat text under the test folder and registers a
        /// field list named listName. Returns the collected error text, which is empty when the run
        /// succeeds.
        /// </summary>
        private static string Classes(TestData data, string fields, string eigenvectors, string listName)
        {
            var tool = FunctionFactoryClass.Instance.GetFunction("GPPCAClasses");
            var parameters = TestData.Values(tool, data.PathOf("Areas.shp"), data.PathOf("Units.shp"), data.PathOf("Units.shp"), fields, eigenvectors, "0.85", "0.85",
                "Demog", "Demographics", "TXT", data.PathOf("Demog"), "true", "Tpl", data.PathOf("Tpl"), "true", listName, "true", data.PathOf("units.vcd"),
                "true", "Stat", "Groups", "TXT", data.PathOf("Stat"));
            return TestData.Errors(TestData.Execute(tool, parameters));
        }

        private static void DeleteFieldList(string name)
        {
            // Passing false makes a missing key no error, so the finally blocks can call this even
            // when the tool failed before registering the list.
            Registry.CurrentUser.DeleteSubKeyTree(FieldListManager.FieldListsKey + "\\" + name, false);
        }

        /// <summary>
        /// Turns each Cluster element into the primary field plus its Variable fields, sorted by
        /// name so that membership compares without regard to order; clusters keep their order in
        /// the file.
        /// </summary>
        private static string[][] ClusterMembers(string vcd)
        {
            return XDocument.Load(vcd).Root.Elements("Cluster")
                .Select(c => new[] { (string)c.Attribute("primaryFieldName") }.Concat(c.Elements("Variable").Select(v => (string)v.Attribute("fieldName"))).OrderBy(n => n).ToArray()).ToArray();
        }

        /// <summary>
        /// On the full data set, the size fields and the wealth fields must form two clusters in
        /// that order, AGE must be in neither, and one summed value in the Demog report must match
        /// the data.
        /// </summary>
        [Fact]
        public void PCAClassesGroupsTheVariablesThatMoveTogetherAndReportsThem()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                // A new name on every run, so a field list left by another run cannot trigger the
                // exists-already refusal.
                string name = "PCA" + Guid.NewGuid().ToString("N");
                try { Assert.Equal("", Classes(data, AllVariables, "10", name)); }
                finally { DeleteFieldList(name); }
                var clusters = ClusterMembers(data.PathOf("units.vcd"));
                Assert.Equal(2, clusters.Length);
                Assert.Equal(SizeVariables.OrderBy(n => n), clusters[0]);
                Assert.Equal(WealthVariables.OrderBy(n => n), clusters[1]);
                string stat = File.ReadAllText(data.PathOf("Stat/Stat.txt"));
                Assert.Contains("GroupCount: 2", stat);
                string[] demog = File.ReadAllLines(data.PathOf("Demog/Demog.txt"));
                // The report is tab-separated; the header row gives each field's column, and the
                // row starting with T1 holds the west area's values.
                string[] header = demog.First(l => l.StartsWith("AREA_ID")).Split('\t');
                string[] west = demog.First(l => l.StartsWith("T1\t")).Split('\t');
                // the west half holds the units of columns 0 and 1: the sum of their values of the first cluster's field
                string first = XDocument.Load(data.PathOf("units.vcd")).Root.Element("Cluster").Attribute("primaryFieldName").Value;
                // The first cluster was just shown to be the size cluster, so its primary field is
                // found in SizeVariables, and j pairs it with SizeShares and the noise rotation
                // used in DataSet.
                int j = Array.IndexOf(SizeVariables, first);
                // For POP (j = 0), units 0, 1, 4, 5, 8 and 9 give 1020 + 1455 + 1274 + 1900 + 1632
                // + 1122 = 8403.
                double expected = Enumerable.Range(0, 12).Where(i => i % 4 < 2).Sum(i => Size[i] * SizeShares[j] * (1 + Noise[(i + j) % 12]));
                // The value is parsed with the invariant culture and may differ by 0.1% either
                // way, e.g. 8394.6 to 8411.4 for POP.
                Assert.InRange(double.Parse(west[Array.IndexOf(header, first)], CultureInfo.InvariantCulture), expected * 0.999, expected * 1.001);
            }
        }

        /// <summary>
        /// An unknown field name added to the list still gives two clusters and no error, and an
        /// eigenvector count of 1 gives a single cluster.
        /// </summary>
        [Theory]
        [InlineData(AllVariables + ";NOPE", "10", 2)]
        [InlineData(AllVariables, "1", 1)]
        public void PCAClassesMakesAClusterForEachOfTheStrongestComponentsAsked(string fields, string eigenvectors, int count)
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                string name = "PCA" + Guid.NewGuid().ToString("N");
                try { Assert.Equal("", Classes(data, fields, eigenvectors, name)); }
                finally { DeleteFieldList(name); }
                Assert.Equal(count, ClusterMembers(data.PathOf("units.vcd")).Length);
            }
        }

        /// <summary>
        /// The units of DataSet with POP following their size and F1 .. F5 following POP, each with an error of its own
        /// (plus or minus 250), so that each matches POP better than any other.
        /// </summary>
        private static RegistryScope FollowersDataSet(TestData data)
        {
            var sr = TestData.SR(4326);
            // One sign string per follower F1 to F5, indexed by unit: '+' adds 250 to the unit's
            // size and '-' subtracts it.
            string[] errors = { "+-++-+--+-+-", "++-+--+--++-", "-++-+--++-+-", "+---+++-++--", "--+++-++---+" };
            var units = data.CreateFeatureClass("Units", esriGeometryType.esriGeometryPolygon, sr,
                new[] { "POP", "F1", "F2", "F3", "F4", "F5" }.Select(n => (n, esriFieldType.esriFieldTypeDouble)).ToArray());
            for (int i = 0; i < 12; i++)
            {
                double x = -117.24 + 0.01 * (i % 4), y = 34.0 + 0.01 * (i / 4);
                // POP is Size[i] itself; e.g. unit 0 gets F1 = 1000 + 250 = 1250 because
                // errors[0][0] is '+'.
                TestData.Add(units, TestData.Polygon(sr, x, y, x, y + 0.01, x + 0.01, y + 0.01, x + 0.01, y, x, y),
                    new object[] { Size[i] }.Concat(errors.Select(e => (object)(Size[i] + (e[i] == '+' ? 250 : -250)))).ToArray());
            }
            var areas = data.CreateFeatureClass("Areas", esriGeometryType.esriGeometryPolygon, sr, ("AREA_ID", esriFieldType.esriFieldTypeString), ("AREA_DESC", esriFieldType.esriFieldTypeString));
            // A single area covering all twelve units.
            TestData.Add(areas, TestData.Polygon(sr, -117.24, 34, -117.24, 34.03, -117.20, 34.03, -117.20, 34, -117.24, 34), "T1", "All");
            DataStore.SaveAll();
            File.WriteAllText(data.PathOf("variables.csv"), "NAME,ALIAS,TYPE\nPOP,,SUM\nF1,,SUM\nF2,,SUM\nF3,,SUM\nF4,,SUM\nF5,,SUM\n");
            return new RegistryScope().Set("Properties", "Default Dataset ID", "PCATEST").Set(@"Datasets\PCATEST", "DemographyDataDir1", data.Folder);
        }

        [Fact]
        public void PCAClassesTakesTheVariableLoadingStrongestAsCentreWhenItMatchesTheOthersBest()
        {
            using (var data = new TestData())
            using (FollowersDataSet(data))
            {
                string name = "PCA" + Guid.NewGuid().ToString("N");
                try { Assert.Equal("", Classes(data, "POP;F1;F2;F3;F4;F5", "10", name)); }
                finally { DeleteFieldList(name); }
                // With the null-conditional, a file without any cluster fails this comparison
                // instead of throwing.
                Assert.Equal("POP", XDocument.Load(data.PathOf("units.vcd")).Root.Element("Cluster")?.Attribute("primaryFieldName").Value);
                // Single also fails if the six fields were split over more than one cluster.
                Assert.Equal(new[] { "F1", "F2", "F3", "F4", "F5", "POP" }, ClusterMembers(data.PathOf("units.vcd")).Single());
            }
        }

        /// <summary>
        /// POP, MEDINC and AGE each follow a different base array, so no cluster may be written and
        /// the group count must be zero.
        /// </summary>
        [Fact]
        public void PCAClassesReportsNoGroupsWhenTooFewVariablesMoveTogether()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                string name = "PCA" + Guid.NewGuid().ToString("N");
                try { Assert.Equal("", Classes(data, "POP;MEDINC;AGE", "10", name)); }
                finally { DeleteFieldList(name); }
                Assert.Empty(ClusterMembers(data.PathOf("units.vcd")));
                Assert.Contains("GroupCount: 0", File.ReadAllText(data.PathOf("Stat/Stat.txt")));
            }
        }

        [Fact]
        public void PCAClassesRefusesTheNameOfAFieldListThatExists()
        {
            using (var data = new TestData())
            using (DataSet(data))
            {
                string name = "PCA" + Guid.NewGuid().ToString("N");
                try
                {
                    // The first run registers the field list under name.
                    Assert.Equal("", Classes(data, AllVariables, "10", name));
                    // Deleted so that the check below shows the refused second run writes no
                    // cluster file.
                    File.Delete(data.PathOf("units.vcd"));
                    Assert.Contains("A field list named " + name + " exists already.", Classes(data, AllVariables, "10", name));
                    Assert.False(File.Exists(data.PathOf("units.vcd")));
                }
                finally { DeleteFieldList(name); }
            }
        }

        /// <summary>
        /// Wraps the given Cluster elements in the AutoVariableClusters root, writes them under the
        /// test folder and returns the path.
        /// </summary>
        private static string Vcd(TestData data, string name, string clusters)
        {
            string path = data.PathOf(name);
            File.WriteAllText(path, "<AutoVariableClusters>" + clusters + "</AutoVariableClusters>");
            return path;
        }

        /// <summary>
        /// Each variable is given as "NAME=coefficient", e.g. "HH=0.97" becomes fieldName HH with
        /// coefficient 0.97. The eigenvalue is written with the invariant culture, so 4.2 stays
        /// "4.2" in any locale.
        /// </summary>
        private static string Cluster(string primary, double eigenValue, params string[] variables)
        {
            return "<Cluster primaryFieldName=\"" + primary + "\" alias=\"\" eigenValue=\"" + eigenValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" vectorIndex=\"0\">"
                + string.Concat(variables.Select(v => "<Variable fieldName=\"" + v.Split('=')[0] + "\" varName=\"\" coefficient=\"" + v.Split('=')[1] + "\"/>")) + "</Cluster>";
        }

        /// <summary>
        /// Runs GPPCAComparisonReport on the two files. It returns the error text through errors,
        /// and returns the report text, or an empty string when no report.txt was written.
        /// </summary>
        private static string Compare(TestData data, string first, string second, out string errors)
        {
            var tool = FunctionFactoryClass.Instance.GetFunction("GPPCAComparisonReport");
            errors = TestData.Errors(TestData.Execute(tool, TestData.Values(tool, first, second, "Cmp", "Comparison", "TXT", data.PathOf("report"))));
            string txt = data.PathOf("report/report.txt");
            return File.Exists(txt) ? File.ReadAllText(txt) : "";
        }

        /// <summary>
        /// Pairing goes by Variable elements only, and a primary field does not count. ADULTS is a
        /// variable in both files; HH and HOMEVAL are variables only in a; POP is a variable only
        /// in b. Each row carries the eigenvalue of the cluster holding the variable, e.g. 4.2 and
        /// 3.9 for ADULTS.
        /// </summary>
        [Fact]
        public void ComparisonReportPairsTheVariablesOfBothFilesAndListsTheOthers()
        {
            using (var data = new TestData())
            {
                string a = Vcd(data, "a.vcd", Cluster("POP", 4.2, "HH=0.97", "ADULTS=0.93") + Cluster("INCOME", 1.8, "HOMEVAL=0.88"));
                string b = Vcd(data, "b.vcd", Cluster("HH", 3.9, "POP=0.95", "ADULTS=0.9"));
                string report = Compare(data, a, b, out string errors);
                Assert.Equal("", errors);
                // Carriage returns are dropped so the match holds whichever line ending the report
                // uses.
                Assert.Contains("[tableBothSets]\nVARNAME\tEIGENVAL1\tEIGENVAL2\tCOEF1\tCOEF2\nADULTS\t4.2\t3.9\t0.93\t0.9\n", report.Replace("\r", ""));
                Assert.Contains("[tableSet1Only]\nVARNAME\tEIGENVAL\tCOEF\nHH\t4.2\t0.97\nHOMEVAL\t1.8\t0.88\n", report.Replace("\r", ""));
                Assert.Contains("[tableSet2Only]\nVARNAME\tEIGENVAL\tCOEF\nPOP\t3.9\t0.95\n", report.Replace("\r", ""));
                Assert.Contains("Vcd1Title: a.vcd", report);
            }
        }

        /// <summary>
        /// When both files are named x.vcd, the titles fall back to numbered labels and the path of
        /// the second file is printed.
        /// </summary>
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

        /// <summary>
        /// Each file lacks or spoils one thing: the root element, the primary field, a numeric
        /// eigenvalue, or a numeric coefficient. The error must name it.
        /// </summary>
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
                // Only the error text matters here; the report text is ignored.
                Compare(data, good, bad, out string errors);
                Assert.Contains(message, errors);
            }
        }
    }
}
