/*
 * Drives the preferences page and its dialogs the way the host's options dialog would, and checks
 * that settings round-trip through the registry and the .bds file. PreferencesData makes a data
 * set with a block-group layer and a .bds current, and snapshots two registry keys; its Dispose
 * puts them back and removes the data set's key. RegistrySnapshot does that save and restore by
 * copying a key tree into memory. The tests reach the page's controls through Field, and WhileOpen
 * lets a dialog opened by a click be worked from a timer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using dalraRa.BAPreferences;
using dalraRa.Common;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geometry;
using Microsoft.Win32;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>
    /// A data set "PrefsTest" made current, whose data folder holds a block-group layer with its .bds (a hierarchy of
    /// three levels, two fields), shown in the application's map; the global and persisted settings are put back afterwards.
    /// </summary>
    public sealed class PreferencesData : IDisposable
    {
        /// <summary>
        /// The snapshots are taken while fields initialise, before the constructor body changes the
        /// default data set, so Dispose restores the values from before this object existed.
        /// </summary>
        private readonly TestData m_data = new TestData();
        private readonly RegistrySnapshot m_globals = new RegistrySnapshot(Registry.CurrentUser, BARegistryUtilities.ProductKey + @"\Properties");
        private readonly RegistrySnapshot m_persisted = new RegistrySnapshot(Registry.CurrentUser, BARegistryUtilities.ProductKey + @"\Persist");

        public AppRefClass App { get; } = new AppRefClass();
        public string Bds { get { return m_data.PathOf("blockgroups.bds"); } }

        public PreferencesData()
        {
            var fc = m_data.CreateFeatureClass("blockgroups", esriGeometryType.esriGeometryPolygon, TestData.SR(4326));
            TestData.Add(fc, TestData.Polygon(TestData.SR(4326), 0, 0, 0, 1, 1, 1));
            // Three levels with tolerances 5000, 100 and 0, and two fields, which the tolerance
            // and field dialogs list.
            File.WriteAllText(Bds, "<bds><hierarchy name=\"USA\" measure=\"Area\">" +
                "<level id=\"ST\" caption=\"States\" tolerance=\"5000\"/><level id=\"CY\" caption=\"Counties\" tolerance=\"100\"/>" +
                "<level id=\"BG\" caption=\"Block Groups\" tolerance=\"0\"/></hierarchy>" +
                "<fields><field name=\"TOTPOP\" alias=\"Total Population\"/><field name=\"MEDHINC\" alias=\"Median Household Income\"/></fields></bds>");
            ((IMxDocument)App.Document).FocusMap.AddLayer(new FeatureLayerClass { FeatureClass = fc });
            // The data set's caption and demography component name appear on the page; the global
            // setting makes PrefsTest the current data set.
            BARegistryUtilities.SetDatasetProperty("PrefsTest", "Caption", "Test data");
            BARegistryUtilities.SetDatasetProperty("PrefsTest", "DemographyDataDirName1", "Demographics");
            BARegistryUtilities.SetDatasetProperty("PrefsTest", "DemographyDataDir1", m_data.Folder);
            BARegistryUtilities.SetGlobalProperty("Default Dataset ID", "PrefsTest");
        }

        /// <summary>A page as the host's options dialog shows it: initialised, restored, in a shown window.</summary>
        public PreferencesPage OpenPage(Form host)
        {
            var page = new PreferencesPage { Dock = DockStyle.Fill };
            host.Controls.Add(page);
            // Reading Handle creates the host's window, so the page can get the window handle
            // through App before Init runs.
            App.hWnd = host.Handle.ToInt32();
            page.Init(App);
            // Init comes first; RestoreStatus then fills the controls from the stored settings.
            page.RestoreStatus(App);
            host.Show();
            return page;
        }

        public void Dispose()
        {
            m_globals.Dispose();
            m_persisted.Dispose();
            // The data set's key lies outside the two snapshotted keys, so it is deleted directly.
            Registry.CurrentUser.DeleteSubKeyTree(BARegistryUtilities.ProductKey + @"\Datasets\PrefsTest", false);
            m_data.Dispose();
        }
    }

    /// <summary>Keeps a registry key with all below it and puts it back as it was.</summary>
    public sealed class RegistrySnapshot : IDisposable
    {
        /// <summary>
        /// In-memory copy of one key: its values with their registry kinds, and its subkeys by
        /// name.
        /// </summary>
        private class Node
        {
            public readonly Dictionary<string, Tuple<object, RegistryValueKind>> Values = new Dictionary<string, Tuple<object, RegistryValueKind>>();
            public readonly Dictionary<string, Node> Keys = new Dictionary<string, Node>();
        }

        private readonly RegistryKey m_root;
        private readonly string m_path;
        private readonly Node m_node;

        public RegistrySnapshot(RegistryKey root, string path)
        {
            m_root = root;
            m_path = path;
            // A key that does not exist leaves m_node null, and Dispose then only deletes whatever
            // was created since.
            using (var k = root.OpenSubKey(path)) m_node = k == null ? null : Read(k);
        }

        private static Node Read(RegistryKey k)
        {
            var n = new Node();
            // The kind is kept so that Write sets each value back with its original registry type.
            foreach (var v in k.GetValueNames()) n.Values[v] = Tuple.Create(k.GetValue(v), k.GetValueKind(v));
            foreach (var s in k.GetSubKeyNames())
                using (var sk = k.OpenSubKey(s)) n.Keys[s] = Read(sk);
            return n;
        }

        /// <summary>
        /// Creates subkeys as needed and sets the stored values; it does not remove values absent
        /// from the node, so Dispose deletes the tree first.
        /// </summary>
        private static void Write(RegistryKey k, Node n)
        {
            foreach (var v in n.Values) k.SetValue(v.Key, v.Value.Item1, v.Value.Item2);
            foreach (var s in n.Keys)
                using (var sk = k.CreateSubKey(s.Key)) Write(sk, s.Value);
        }

        public void Dispose()
        {
            // Everything added since the snapshot goes with the tree; false makes a missing key no
            // error.
            m_root.DeleteSubKeyTree(m_path, false);
            if (m_node != null)
                using (var k = m_root.CreateSubKey(m_path)) Write(k, m_node);
        }
    }

    public class PreferencesTests
    {
        /// <summary>
        /// Reads an instance field, public or private, declared on the owner's runtime type;
        /// private fields of base classes are not found. An unknown name makes GetField return null
        /// and GetValue throw NullReferenceException.
        /// </summary>
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        /// <summary>Runs the action while the dialog its click opens is up, until the dialog is closed.</summary>
        private static void WhileOpen(string dialogType, Action click, Action<Form> inDialog)
        {
            bool done = false;
            Exception failure = null;
            // A Windows Forms timer ticks on the UI thread only while a message loop runs, so
            // ticks arrive during click only if it runs one, as a modal dialog does.
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == dialogType);
                    // done keeps inDialog to a single run, even though ticks go on until the
                    // dialog closes.
                    if (dialog != null && !done)
                    {
                        done = true;
                        // A failure is kept and the dialog closed so that click can return; the
                        // failure is rethrown once the timer is gone.
                        try { inDialog(dialog); }
                        catch (Exception ex) { failure = ex; dialog.Close(); }
                    }
                    // a message box the dialog shows on OK is answered
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
                        box.Close();
                };
                timer.Start();
                // Returns when the dialog closes; the using block then disposes the timer.
                click();
            }
            // Fails if no open form with that type name was ever found while click ran.
            Assert.True(done, dialogType + " did not open");
            if (failure != null) throw new Exception("in " + dialogType, failure);
        }

        /// <summary>
        /// Values stored before the page opens appear in its controls. WriteStatus stores the
        /// changed controls, and a second page shows the changes.
        /// </summary>
        [Fact]
        public void TheSettingsAPageWritesAreReadBackByANewPage()
        {
            using (var data = new PreferencesData())
            using (var host = new Form())
            using (var host2 = new Form())
            {
                var gProps = BAPropertiesUtilities.GetBAGlobalProperties();
                gProps.SetProperty("MarketPenetrationMultiplier", "250");
                // As the asserts below show, this setting drives chkFillAnalysisRings.
                gProps.SetProperty("Analysis Transparent", "true");
                BAPropertiesUtilities.GetDemoCalcSettings().SetSubProperty("DemoCalcSettings", "MethodSelectionMode", "CentroidsInPolygonAlways");

                var page = data.OpenPage(host);

                Assert.Equal("250", Field<TextBox>(page, "tbPenetrationRatiosMultiplier").Text);
                Assert.True(Field<CheckBox>(page, "chkFillAnalysisRings").Checked);
                Assert.True(Field<RadioButton>(page, "rbCentroid").Checked);
                Assert.Equal("Test data", Field<ComboBox>(page, "cmbCurrentDataset").Text);
                Assert.Equal("Demographics", Field<ListView>(page, "lvDataComponents").Items[0].Text);

                Field<TextBox>(page, "tbPenetrationRatiosMultiplier").Text = "300";
                Field<CheckBox>(page, "chkFillAnalysisRings").Checked = false;
                Field<RadioButton>(page, "rbBlockApportion").Checked = true;
                Field<TextBox>(page, "tbOutputFolder").Text = "/data/output";
                Field<TextBox>(page, "tbCustomerAlias").Text = "Client";
                page.WriteStatus(data.App);

                Assert.Equal("300", gProps.GetProperty("MarketPenetrationMultiplier"));
                Assert.Equal("Client", BARegistryUtilities.GetGlobalProperty("CustomerAlias"));
                // A second form, because the first page already fills host.
                var again = data.OpenPage(host2);
                Assert.Equal("300", Field<TextBox>(again, "tbPenetrationRatiosMultiplier").Text);
                Assert.False(Field<CheckBox>(again, "chkFillAnalysisRings").Checked);
                Assert.True(Field<RadioButton>(again, "rbBlockApportion").Checked);
                Assert.Equal("/data/output", Field<TextBox>(again, "tbOutputFolder").Text);
                Assert.Equal("Client", Field<TextBox>(again, "tbCustomerAlias").Text);
            }
        }

        [Fact]
        public void TheToleranceDialogListsTheLevelsAndStoresTheChangedTolerance()
        {
            using (var data = new PreferencesData())
            using (var host = new Form())
            {
                var page = data.OpenPage(host);
                // The Data tab is selected before its button is clicked.
                Field<TabControl>(page, "tabControl1").SelectedTab = Field<TabPage>(page, "tabData");
                // Set inside the dialog callback and checked only after the dialog has closed.
                int levels = 0;

                WhileOpen("CascadingToleranceForm", () => Field<Button>(page, "btnCascadingTolerance").PerformClick(), dialog =>
                {
                    var grid = Field<CascadingToleranceGrid>(dialog, "cascadingToleranceGrid1");
                    var table = (DataTable)grid.DataSource;
                    levels = table.Rows.Count;
                    Assert.Equal("Counties", table.Rows[1]["Level"]);
                    // Row 1 is the middle level, CY.
                    table.Rows[1]["Threshold"] = 7.5;
                    Field<Button>(dialog, "btnOK").PerformClick();
                });

                Assert.Equal(3, levels);
                var settings = BAPropertiesUtilities.GetDemoCalcSettings();
                // Only CY gets the changed value; ST keeps 5000 from the .bds, and the units are
                // stored as esriMiles.
                Assert.Equal("7.5", settings.GetSubProperty(@"DemoCalcSettings\USA\CascadingTolerance", "CY"));
                Assert.Equal("5000", settings.GetSubProperty(@"DemoCalcSettings\USA\CascadingTolerance", "ST"));
                Assert.Equal("esriMiles", settings.GetSubProperty(@"DemoCalcSettings\USA\CascadingTolerance", "Units"));
            }
        }

        [Fact]
        public void TheFieldsDialogListsTheDataFieldsAndStoresTheChoice()
        {
            using (var data = new PreferencesData())
            using (var host = new Form())
            {
                var page = data.OpenPage(host);
                Field<TabControl>(page, "tabControl1").SelectedTab = Field<TabPage>(page, "tabData");
                var link = Field<LinkLabel>(page, "fieldsVisibilityLinkLabel");
                // OnLinkClicked is protected, so it is invoked by reflection with the first link,
                // as a click on that link would.
                var onClicked = typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic);
                string[] listed = null;

                WhileOpen("FieldsVisibilityForm", () => onClicked.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }), dialog =>
                {
                    var control = Field<dalraRa.Controls.FieldsVisibilityControl>(dialog, "fieldsVisibilityControl");
                    // Each field as "name=visible", in the order of the .bds.
                    listed = control.Fields.Select(f => f.Key + "=" + f.Value).ToArray();
                    control.SetFieldVisible("TOTPOP", false);
                    // clicked once this tick is over, so that the next ticks answer the notice OK shows
                    dialog.BeginInvoke((Action)(() => Field<Button>(dialog, "okButton").PerformClick()));
                });

                Assert.Equal(new[] { "TOTPOP=True", "MEDHINC=True" }, listed);
                // Item3 of each field read back from the .bds holds its visibility: TOTPOP is now
                // hidden and MEDHINC still shown.
                var stored = new BDSLib.BDSReaderClass(data.Bds).ReadFields();
                Assert.False(stored[0].Item3);
                Assert.True(stored[1].Item3);
            }
        }

        [Fact]
        public void AMissingDataFolderOrAWrongRecordCountGetsItsMessage()
        {
            using (var data = new PreferencesData())
            using (var host = new Form())
            {
                // Points the demography folder at a directory that does not exist, before the page
                // opens.
                BARegistryUtilities.SetDatasetProperty("PrefsTest", "DemographyDataDir1", Path.Combine(Path.GetDirectoryName(data.Bds), "missing"));
                var page = data.OpenPage(host);
                var errors = Field<ErrorProvider>(page, "errorProvider1");
                var records = Field<ComboBox>(page, "numOfItemsToAnalyzeCombo");

                // The page sets resource identifiers as error texts, so they are compared as such.
                Assert.Equal("IDS_DATA_LAYER_NOT_FOUND", errors.GetError(Field<ComboBox>(page, "reportTemplatesCombo")));
                // Setting Text alone runs the validation: -5 is an integer but not positive,
                // "many" is not an integer, and 200 clears the error.
                records.Text = "-5";
                Assert.Equal("IDS_ERR_VAL_INT_POSITIVE", errors.GetError(records));
                records.Text = "many";
                Assert.Equal("IDS_ERR_VAL_INT", errors.GetError(records));
                records.Text = "200";
                Assert.Equal("", errors.GetError(records));
            }
        }

        /// <summary>
        /// The Excel import choices and the record count must survive WriteStatus and show up on a
        /// new page.
        /// </summary>
        [Fact]
        public void TheExcelChoicesAreWrittenAndReadBack()
        {
            using (var data = new PreferencesData())
            using (var host = new Form())
            using (var host2 = new Form())
            {
                var page = data.OpenPage(host);
                Field<CheckBox>(page, "useFirstLineAsFieldNamesCheckBox").Checked = true;
                Field<CheckBox>(page, "showNamedRangesCheckbox").Checked = true;
                Field<ComboBox>(page, "numOfItemsToAnalyzeCombo").Text = "500";
                page.WriteStatus(data.App);

                var again = data.OpenPage(host2);
                Assert.True(Field<CheckBox>(again, "useFirstLineAsFieldNamesCheckBox").Checked);
                Assert.True(Field<CheckBox>(again, "showNamedRangesCheckbox").Checked);
                Assert.Equal("500", Field<ComboBox>(again, "numOfItemsToAnalyzeCombo").Text);
            }
        }
    }
}
