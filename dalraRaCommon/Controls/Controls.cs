using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using dalraRa.Common;

namespace dalraRa.Controls.Controls
{
    /// <summary>The address locators to choose from: the "*.loc" files of the data set's data folders and the stored one.</summary>
    public partial class LocatorsComboboxCtrl : ComboBox
    {
        private ESRI.ArcGIS.Framework.IApplication m_application;

        public LocatorsComboboxCtrl()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
        }

        /// <summary>Setting the application lists the locators.</summary>
        public ESRI.ArcGIS.Framework.IApplication Application
        {
            get { return m_application; }
            set { m_application = value; if (value != null) FillLocators(); }
        }

        public string DatasetName { get; set; }

        /// <summary>The chosen locator's path; empty when none.</summary>
        public string LocatorPath
        {
            get { return SelectedItem as string ?? ""; }
        }

        private void FillLocators()
        {
            var set = DatasetUtilities.IsDatasetAvailable ? BAPropertiesUtilities.GetCurrentDatasetProperties() : BAPropertiesUtilities.GetBAGlobalProperties();
            var stored = set.GetProperty("Locator") as string;
            var locators = DatasetUtilities.DemographyDataDirs.Where(Directory.Exists)
                .SelectMany(d => Directory.GetFiles(d, "*.loc", SearchOption.AllDirectories)).ToList();
            if (!string.IsNullOrEmpty(stored) && !locators.Contains(stored)) locators.Insert(0, stored);
            Items.Clear();
            Items.AddRange(locators.ToArray());
            SelectedItem = stored;
        }
    }

    /// <summary>An item of a SimpleFilterCombobox: a name and the text shown.</summary>
    public partial class SimpleFilterComboboxItem
    {
        public SimpleFilterComboboxItem(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; private set; }
        public string Text { get; private set; }
        public override string ToString() { return Text; }
    }

    /// <summary>A drop-down whose list narrows to the items whose text holds what is typed.</summary>
    public partial class SimpleFilterCombobox : UserControl
    {
        public delegate void SelectedFieldChanged(object sender, EventArgs e);
        public event SelectedFieldChanged OnSelectedItemChanged;

        private readonly ComboBox m_combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
        private SimpleFilterComboboxItem[] m_items = new SimpleFilterComboboxItem[0];
        private bool m_filling;

        public SimpleFilterCombobox()
        {
            Controls.Add(m_combo);
            Height = m_combo.Height;
            m_combo.SelectedIndexChanged += (s, e) => { if (!m_filling && OnSelectedItemChanged != null) OnSelectedItemChanged(this, e); };
            m_combo.TextUpdate += (s, e) => Fill(m_combo.Text);
        }

        /// <summary>All items; null empties the list.</summary>
        public SimpleFilterComboboxItem[] Items
        {
            get { return m_items; }
            set { m_items = value ?? new SimpleFilterComboboxItem[0]; Fill(null); }
        }

        private void Fill(string filter)
        {
            m_filling = true;
            m_combo.Items.Clear();
            m_combo.Items.AddRange(m_items.Where(i => string.IsNullOrEmpty(filter) || i.Text.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0).ToArray());
            m_filling = false;
            if (filter != null) m_combo.Select(m_combo.Text.Length, 0);
        }

        public int SelectedIndex
        {
            get { return m_combo.SelectedIndex; }
            set { m_combo.SelectedIndex = value; }
        }

        public object SelectedItem
        {
            get { return m_combo.SelectedItem; }
        }

        /// <summary>Selects the item of that name (or, failing that, of that text).</summary>
        public string SelectedName
        {
            get { var item = m_combo.SelectedItem as SimpleFilterComboboxItem; return item == null ? "" : item.Name; }
            set
            {
                var item = m_items.FirstOrDefault(i => i.Name == value) ?? m_items.FirstOrDefault(i => i.Text == value);
                m_combo.SelectedItem = item;
                if (item == null) m_combo.Text = "";
            }
        }
    }
}

namespace dalraRa.Controls
{
    /// <summary>
    /// The fields of a demographic data source (.bds) with a check for each field shown to the user; Apply keeps the
    /// choice in the file.
    /// </summary>
    public partial class FieldsVisibilityControl : UserControl
    {
        private readonly CheckedListBox m_list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        private readonly Button m_apply = new Button { Dock = DockStyle.Bottom, Text = "Apply" };
        private string m_bdsFile;

        public FieldsVisibilityControl()
        {
            Controls.Add(m_list);
            Controls.Add(m_apply);
            m_apply.Click += (s, e) => Apply();
        }

        /// <summary>Whether the control offers its own Apply button (a dialog applies on its OK instead).</summary>
        public bool CanApply
        {
            get { return m_apply.Visible; }
            set { m_apply.Visible = value; }
        }

        /// <summary>Setting the file lists its fields: "alias (name)", checked when shown.</summary>
        public string BdsFile
        {
            get { return m_bdsFile; }
            set
            {
                m_bdsFile = value;
                m_list.Items.Clear();
                if (string.IsNullOrEmpty(value)) return;
                foreach (var f in new BDSLib.BDSReaderClass(value).ReadFields())
                    m_list.Items.Add(new ListItem(f.Item2 + " (" + f.Item1 + ")", f.Item1), f.Item3);
            }
        }

        /// <summary>The fields by name, each with whether it is checked.</summary>
        public IEnumerable<KeyValuePair<string, bool>> Fields
        {
            get
            {
                for (int i = 0; i < m_list.Items.Count; i++)
                    yield return new KeyValuePair<string, bool>((string)((ListItem)m_list.Items[i]).Value, m_list.GetItemChecked(i));
            }
        }

        public void SetFieldVisible(string name, bool visible)
        {
            for (int i = 0; i < m_list.Items.Count; i++)
                if ((string)((ListItem)m_list.Items[i]).Value == name) m_list.SetItemChecked(i, visible);
        }

        public void Apply()
        {
            if (string.IsNullOrEmpty(m_bdsFile)) return;
            new BDSLib.BDSReaderClass(m_bdsFile).WriteFieldsVisibility(Fields.Where(f => f.Value).Select(f => f.Key).ToList());
        }
    }

    /// <summary>The report styles installed with the product (the folders in "Report Styles"), by name.</summary>
    public partial class ReportStylesComboBox : ComboBox
    {
        public partial class Style
        {
            public string Name { get; set; }
            public string Alias { get; set; }
        }

        public ReportStylesComboBox()
        {
            var folder = Path.Combine(GlobalProperties.InstallDir, "Report Styles");
            if (Directory.Exists(folder))
                foreach (var dir in Directory.GetDirectories(folder).OrderBy(d => d))
                    Items.Add(new Style { Name = Path.GetFileName(dir), Alias = Path.GetFileName(dir) });
        }

        /// <summary>The chosen style's name; null when none.</summary>
        public string Selected
        {
            get { var s = SelectedItem as Style; return s == null ? null : s.Name; }
            set { SelectedItem = Items.Cast<Style>().FirstOrDefault(s => s.Name == value); }
        }
    }
}

namespace dalraRa.Controls.GPControls
{
    /// <summary>How values of several features are summed up into one: by the mean, the median or the sum.</summary>
    public partial class GPSummationMethodCtrl : UserControl
    {
        private readonly RadioButton[] m_options;

        public GPSummationMethodCtrl()
        {
            m_options = new[] { "Mean", "Median", "Sum" }
                .Select((t, i) => new RadioButton { Text = t, AutoSize = true, Location = new Point(4, 4 + 22 * i) }).ToArray();
            Controls.AddRange(m_options);
        }

        /// <summary>The index of the chosen method (0 mean, 1 median, 2 sum).</summary>
        public int CheckedOption
        {
            get { return Array.FindIndex(m_options, o => o.Checked); }
            set { if (value >= 0 && value < m_options.Length) m_options[value].Checked = true; }
        }
    }
}
