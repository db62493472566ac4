using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BDSLib;
using dalraRa.Common;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.BAPreferences
{
    /// <summary>
    /// The cascading tolerances of a hierarchy: one row for each level in use, from the coarsest, with the smallest
    /// analysis area (or distance) at which the demographic calculation takes that level. They are kept in the
    /// demographic-calculation settings, group DemoCalcSettings\&lt;hierarchy&gt;\CascadingTolerance: "Units" (the
    /// esriUnits name) and one value for each level ID. A level's default tolerance is in miles (square miles).
    /// </summary>
    public partial class CascadingToleranceGrid : DataGrid
    {
        public delegate void ContentEditedHandler(object sender, EventArgs e);

        /// <summary>Raised when a tolerance or the rows change.</summary>
        public event ContentEditedHandler ContentEdited;

        private readonly DataTable m_table = new DataTable("CascadingTolerance");
        private readonly DataGridTableStyle m_style = new DataGridTableStyle { MappingName = "CascadingTolerance", RowHeadersVisible = false };
        private readonly DataGridTextBoxColumn m_thresholdColumn = new DataGridTextBoxColumn { MappingName = "Threshold", HeaderText = "Threshold", Width = 200 };
        private DemoCalcMethodSearchMode m_searchMode;
        private esriUnits m_units = esriUnits.esriMiles;
        private DemoCalcSettings m_settings;
        private IBDSHierarchy m_hierarchy;
        private bool m_loading;

        public CascadingToleranceGrid()
        {
            m_table.Columns.Add("ID", typeof(string));
            m_table.Columns.Add("Level", typeof(string)).ReadOnly = true;
            m_table.Columns.Add("Threshold", typeof(double));
            m_style.GridColumnStyles.Add(new DataGridTextBoxColumn { MappingName = "Level", HeaderText = "Level", ReadOnly = true, Width = 170 });
            m_style.GridColumnStyles.Add(m_thresholdColumn);
            m_table.RowChanged += (s, e) => Edited();
            m_table.RowDeleted += (s, e) => Edited();
        }

        /// <summary>
        /// The grid's table styles. The framework lets styles without a mapping name stand side by side (they map
        /// no table); Mono refuses a second one, so those are left out here and the others go to the grid.
        /// </summary>
        public new TableStyleList TableStyles { get { return new TableStyleList(this); } }

        public partial class TableStyleList
        {
            private readonly CascadingToleranceGrid m_grid;
            public TableStyleList(CascadingToleranceGrid grid) { m_grid = grid; }

            public void AddRange(DataGridTableStyle[] styles)
            {
                foreach (var style in styles.Where(s => !string.IsNullOrEmpty(s.MappingName)))
                    m_grid.BaseTableStyles.Add(style);
            }
        }

        private GridTableStylesCollection BaseTableStyles { get { return base.TableStyles; } }

        public string DemoCalcSettingProp { get { return "DemoCalcSettings"; } }
        public string CascadingToleranceProp { get { return "CascadingTolerance"; } }
        public string SquaredMeasureUnitsPropName { get { return "Units"; } }

        public esriBAThresholdMeasureType MeasureType
        {
            get { return m_hierarchy == null ? esriBAThresholdMeasureType.esriBAThresholdArea : m_hierarchy.MeasureType; }
        }

        public string ThresholdColumnHeader
        {
            get { return m_thresholdColumn.HeaderText; }
            set { m_thresholdColumn.HeaderText = value; }
        }

        /// <summary>True when the rows were edited since they were loaded or saved.</summary>
        public bool IsDirty { get; private set; }

        /// <summary>Every tolerance is a number of zero or more.</summary>
        public bool IsValid
        {
            get { return m_table.Rows.Cast<DataRow>().All(r => r["Threshold"] is double && (double)r["Threshold"] >= 0); }
        }

        private string Group
        {
            get { return DemoCalcSettingProp + "\\" + m_hierarchy.Name + "\\" + CascadingToleranceProp; }
        }

        private void Edited()
        {
            if (m_loading) return;
            IsDirty = true;
            if (ContentEdited != null) ContentEdited(this, EventArgs.Empty);
        }

        public void Setup(DemoCalcMethodSearchMode searchMode, esriUnits units, DemoCalcSettings settings, IBDSHierarchy hierarchy)
        {
            m_searchMode = searchMode;
            m_units = units;
            m_settings = settings;
            m_hierarchy = hierarchy;
            if (!base.TableStyles.Contains(m_style)) base.TableStyles.Add(m_style);
            DataSource = m_table;
        }

        private IEnumerable<IBDSHierarchyLevel> Levels
        {
            get { return m_hierarchy == null ? new IBDSHierarchyLevel[0] : Enumerable.Range(0, m_hierarchy.LevelCount).Select(i => m_hierarchy.get_Level(i)); }
        }

        private void Fill(IEnumerable<Tuple<IBDSHierarchyLevel, double>> rows)
        {
            m_loading = true;
            m_table.Rows.Clear();
            foreach (var r in rows)
                m_table.Rows.Add(r.Item1.ID, r.Item1.Caption, r.Item2);
            m_loading = false;
            IsDirty = false;
        }

        /// <summary>The stored tolerances of the hierarchy's levels; the defaults when none are stored.</summary>
        public void LoadFromRegistry()
        {
            var settings = BAPropertiesUtilities.GetDemoCalcSettings();
            var rows = new List<Tuple<IBDSHierarchyLevel, double>>();
            foreach (var level in Levels)
            {
                double value;
                var text = settings.GetSubProperty(Group, level.ID) as string;
                if (text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    rows.Add(Tuple.Create(level, value));
            }
            if (rows.Count == 0)
                ResetToDefault();
            else
                Fill(rows);
        }

        /// <summary>Stores the tolerances and units and hands them to the settings the grid was set up with.</summary>
        public void SaveToRegistry()
        {
            if (m_hierarchy == null) return;
            var settings = BAPropertiesUtilities.GetDemoCalcSettings();
            var tolerances = m_table.Rows.Cast<DataRow>().ToDictionary(r => (string)r["ID"], r => (double)r["Threshold"]);
            settings.SetSubProperty(Group, SquaredMeasureUnitsPropName, m_units.ToString());
            foreach (var level in Levels)
                settings.SetSubProperty(Group, level.ID, tolerances.ContainsKey(level.ID) ? tolerances[level.ID].ToString("R", CultureInfo.InvariantCulture) : null);
            if (m_settings != null)
            {
                m_settings.CascadingTolerances[m_hierarchy.Name] = tolerances;
                m_settings.CascadingToleranceUnits[m_hierarchy.Name] = m_units;
            }
            IsDirty = false;
        }

        /// <summary>Every level with its default tolerance, in the grid's units.</summary>
        public void ResetToDefault()
        {
            Fill(Levels.Select(l => Tuple.Create(l, Math.Round(l.DefaultTolerance * Factor(esriUnits.esriMiles, m_units), 6))).ToList());
            Edited();
        }

        /// <summary>Adds the first level of the hierarchy not in use, with its default tolerance.</summary>
        public void AddRow()
        {
            var used = m_table.Rows.Cast<DataRow>().Select(r => (string)r["ID"]).ToList();
            var levels = Levels.ToList();
            var level = levels.FirstOrDefault(l => !used.Contains(l.ID));
            if (level == null) return;
            var row = m_table.NewRow();
            row["ID"] = level.ID;
            row["Level"] = level.Caption;
            row["Threshold"] = Math.Round(level.DefaultTolerance * Factor(esriUnits.esriMiles, m_units), 6);
            int at = m_table.Rows.Cast<DataRow>().Count(r => levels.FindIndex(l => l.ID == (string)r["ID"]) < levels.IndexOf(level));
            m_table.Rows.InsertAt(row, at);
            Edited();
        }

        /// <summary>A row can go while another stays.</summary>
        public bool CanDeleteCurrentRow()
        {
            return m_table.Rows.Count > 1 && CurrentRowIndex >= 0 && CurrentRowIndex < m_table.Rows.Count;
        }

        public void DeleteCurrentRow()
        {
            if (CanDeleteCurrentRow()) m_table.Rows.RemoveAt(CurrentRowIndex);
        }

        public void Clear()
        {
            m_hierarchy = null;
            Fill(new Tuple<IBDSHierarchyLevel, double>[0]);
        }

        /// <summary>The units combo changed: the tolerances are turned into the new units.</summary>
        public void Units_Changed(object sender, EventArgs e)
        {
            var combo = sender as ComboBox;
            if (combo == null || !(combo.SelectedValue is int)) return;
            var units = (esriUnits)(int)combo.SelectedValue;
            if (units == m_units) return;
            var factor = Factor(m_units, units);
            m_loading = true;
            foreach (DataRow r in m_table.Rows)
                if (r["Threshold"] is double) r["Threshold"] = Math.Round((double)r["Threshold"] * factor, 6);
            m_loading = false;
            m_units = units;
            Edited();
        }

        private static double Meters(esriUnits units)
        {
            switch (units)
            {
                case esriUnits.esriKilometers: return 1000;
                case esriUnits.esriFeet: return 0.3048;
                case esriUnits.esriYards: return 0.9144;
                case esriUnits.esriMeters: return 1;
                default: return 1609.344;
            }
        }

        /// <summary>The factor from one unit to another: squared for an area.</summary>
        private double Factor(esriUnits from, esriUnits to)
        {
            var f = Meters(from) / Meters(to);
            return MeasureType == esriBAThresholdMeasureType.esriBAThresholdArea ? f * f : f;
        }
    }
}
