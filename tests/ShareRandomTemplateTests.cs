/*
 * Checks the GPShareRandomTemplate tool against a data set built on disk. DataSet writes a
 * variables file and one template.xml per template id, then points the registry's default data set
 * and portal content folder at them for the length of a using block. Template assembles each
 * template's XML, and Share runs the tool with its default values, returning the shared item's id
 * and name. The tests then inspect the item files in the portal folder and the texts of all
 * messages.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>A report template made of random sections of the portal's standard templates, shared to the portal stand-in.</summary>
    public class ShareRandomTemplateTests
    {
        /// <summary>
        /// Writes demog/variables.csv, where TOTPOP is a SUM variable and MEDINC an AVG one, and
        /// demog/ReportTemplates/&lt;id&gt;/template.xml for each template; the registry then names
        /// SHARETEST as default data set, its demography folder and the portal folder, which is not
        /// created here.
        /// </summary>
        private static RegistryScope DataSet(TestData data, params (string id, string xml)[] templates)
        {
            var demog = Directory.CreateDirectory(data.PathOf("demog")).FullName;
            File.WriteAllLines(Path.Combine(demog, "variables.csv"), new[] { "NAME,ALIAS,TYPE", "TOTPOP,Total Population,SUM", "MEDINC,Median Income,AVG" });
            foreach (var t in templates)
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(demog, "ReportTemplates", t.id)).FullName, "template.xml"), t.xml);
            return new RegistryScope().Set("Properties", "Default Dataset ID", "SHARETEST").Set(@"Datasets\SHARETEST", "DemographyDataDir1", demog)
                .Set("Properties", "PortalContentDir", data.PathOf("portal"));
        }

        /// <summary>
        /// Every template gets a PageHeader section with a text-only Title table ahead of the given
        /// sections, and the keyword 'demo', which the shared copy is expected to replace.
        /// </summary>
        private static string Template(string title, string calculator, string sections)
        {
            return "<ReportTemplate Title='" + title + "'><Metadata Keywords='demo'/>" + calculator + "<Section Type='PageHeader'><Table Name='Title'><Cell Id='t' Text='Title'/></Table></Section>" + sections + "</ReportTemplate>";
        }

        /// <summary>
        /// Of these fields only TOTPOP is a variable of the data set: AVGINC is not in
        /// variables.csv, and neither is USPOP, which the script of IDX uses.
        /// </summary>
        private const string Demographics = "<Calculator Type='DataCollections' Name='demographics'><Field Name='TOTPOP' MapTo='TOTPOP'/>"
            + "<Field Name='AVGINC' MapTo='AVGINC'/><ScriptField Name='IDX' Script='TOTPOP / USPOP'/></Calculator>";

        private static (IGPMessages, string, string) Share()
        {
            var tool = FunctionFactoryClass.Instance.GetFunction("GPShareRandomTemplate");
            var parameters = TestData.Values(tool);
            var messages = TestData.Execute(tool, parameters);
            // Parameter 0 holds the id of the shared item and 1 its name; an unset value reads as
            // an empty string, so a run that shares nothing yields "" rather than null.
            System.Func<int, string> output = i => ((IGPParameter)parameters.get_Element(i)).Value == null ? "" : ((IGPParameter)parameters.get_Element(i)).Value.GetAsText();
            return (messages, output(0), output(1));
        }

        private static string Text(IGPMessages messages)
        {
            // All messages, whatever their type, are joined so one Contains can find a warning as
            // well as an error.
            return string.Join("\n", Enumerable.Range(0, messages.Count).Select(i => messages.GetMessage(i).Description));
        }

        [Fact]
        public void TheSectionOfTheStandardTemplateIsSharedWithTheFieldsItShows()
        {
            using (var data = new TestData())
            using (DataSet(data, ("Pop", Template("Population", Demographics, "<Section Type='DetailsArea'><Table Name='People'><Cell Id='c' Field='TOTPOP'/></Table></Section>"))))
            {
                var (messages, id, name) = Share();
                Assert.StartsWith("Random Global ", name);
                var item = File.ReadAllLines(data.PathOf(Path.Combine("portal", id + ".item")));
                Assert.Contains("title=" + name, item);
                Assert.Contains("type=Report Template", item);
                var root = XDocument.Load(data.PathOf(Path.Combine("portal", id, "template.xml"))).Root;
                Assert.Equal("RandomTestTemplate", (string)root.Element("Metadata").Attribute("Keywords"));
                Assert.Equal("LangCSharp", (string)root.Attribute("ScriptLanguage"));
                // Only the People table is in the shared template: the page header and its Title
                // table are not carried over.
                Assert.Equal(new[] { "People" }, root.Elements("Section").Select(s => (string)s.Element("Table").Attribute("Name")));
                // The calculator keeps only the field the People cell shows; AVGINC and the script
                // field IDX are left out.
                Assert.Equal(new[] { "TOTPOP" }, root.Element("Calculator").Elements().Select(f => (string)f.Attribute("Name")));
                // The calculator's field AVGINC maps to no variable of the data and its script uses a name it has not.
                Assert.Contains("The following non-existing fields are maped to in Population: AVGINC", Text(messages));
                Assert.Contains("The following used fields are missing in Population.IDX: USPOP", Text(messages));
            }
        }

        [Fact]
        public void TemplatesThatGiveNoFieldsAreNotShared()
        {
            // A's group section shows no field, B shows TOTPOP but has no calculator to merge
            // from, and C has no details or group section, so no template gives a section with
            // fields.
            using (var data = new TestData())
            using (DataSet(data,
                ("A", Template("No fields shown", Demographics, "<Section Type='GroupSection'><Table Name='Empty'><Cell Id='t' Text='No fields'/></Table></Section>")),
                ("B", Template("No calculator", "", "<Section Type='DetailsArea'><Table Name='People'><Cell Id='c' Field='TOTPOP'/></Table></Section>")),
                ("C", Template("No sections to take", Demographics, ""))))
            {
                var (messages, id, name) = Share();
                var text = Text(messages);
                Assert.Contains("Merging section from No calculator failed.", text);
                Assert.Contains("No details/group sections in No sections to take", text);
                Assert.Contains("Failed to create non-empty report", text);
                // With nothing shared, the id output stays unset and no .item file may exist in
                // the portal folder, whether or not that folder was created.
                Assert.Equal("", id);
                Assert.False(Directory.Exists(data.PathOf("portal")) && Directory.GetFiles(data.PathOf("portal"), "*.item").Any());
            }
        }

        [Fact]
        public void ARunThatSharesNothingReportsAnError()
        {
            using (var data = new TestData())
            using (DataSet(data, ("A", Template("No sections to take", Demographics, ""))))
            {
                var (messages, _, _) = Share();
                // When the only template gives nothing, the failure must be an error, not just a
                // message.
                Assert.Contains("Failed to create non-empty report", TestData.Errors(messages));
            }
        }
    }
}
