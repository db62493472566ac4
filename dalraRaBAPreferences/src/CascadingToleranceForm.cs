/*
 * Runs a modal dialog that lists the hierarchies and polygon feature classes found among the focus
 * map's layers, edits cascading tolerance rows for a selected hierarchy, and builds or rebuilds a
 * calculation index for the selection. Init scans the layers, fills hierarchyCombo, and hands the
 * first item to SelectValue, which restores the stored units into cmbUnits and loads the grid.
 * SelectValue records the committed item in currentValue, and UpdateBuildButtonAndState derives
 * from its type whether the tolerance panel and build button are enabled. Changing the selection
 * with unsaved grid edits asks Yes/No/Cancel, and OK calls the grid's SaveToRegistry.
 */
using System;
using System.Windows.Forms;
using BDSLib;
using dalraRa.Common;
using dalraRa.GpFunctions;
using System.Collections;

namespace dalraRa.BAPreferences
{
    /// <summary>
    /// Summary description for CascadingToleranceForm.
    /// </summary>
    public class CascadingToleranceForm : System.Windows.Forms.Form
    {
		/// <summary>
		/// Passed unchanged, together with m_demoCalcSettings, to the grid's Setup each time a
		/// hierarchy is selected.
		/// </summary>
		private dalraRa.Common.DemoCalcMethodSearchMode m_searchMode;
		private dalraRa.Common.DemoCalcSettings m_demoCalcSettings;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Label calcMethodLabel;
        private System.Windows.Forms.ComboBox cmbUnits;
        private System.Windows.Forms.Label unitsLabel;
        private System.Windows.Forms.ToolBar toolBar1;
        private System.Windows.Forms.ToolBarButton toolBarButton1;
        private System.Windows.Forms.ToolBarButton toolBarButton2;
        private System.Windows.Forms.ImageList imageList1;
        private dalraRa.BAPreferences.CascadingToleranceGrid cascadingToleranceGrid1;
        private System.Windows.Forms.DataGridTableStyle dataGridTableStyle2;
        private System.Windows.Forms.Button btnReset;
        private System.Windows.Forms.DataGridTableStyle dataGridTableStyle3;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox hierarchyCombo;
        private System.Windows.Forms.DataGridTableStyle dataGridTableStyle4;
        private System.Windows.Forms.DataGridTableStyle dataGridTableStyle5;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.DataGridTableStyle dataGridTableStyle6;
        private System.Windows.Forms.DataGridTableStyle dataGridTableStyle7;
        private System.Windows.Forms.DataGridTableStyle dataGridTableStyle8;
        private System.Windows.Forms.DataGridTableStyle dataGridTableStyle9;
        private System.Windows.Forms.DataGridTableStyle dataGridTableStyle1;
        private System.Windows.Forms.DataGridTableStyle dataGridTableStyle10;
        private System.Windows.Forms.Button buildIndexButton;

        /// <summary>
        /// Reentrancy guard: restoring hierarchyCombo.SelectedValue on Cancel raises
        /// SelectedIndexChanged again, and this flag makes that nested call return at once.
        /// </summary>
        private bool m_disableEvent;

        /// <summary>
        /// The item last committed by SelectValue: an IBDSHierarchy, an IFeatureClass, or null when
        /// the combo is empty; the build handler and button state read it.
        /// </summary>
        private object currentValue;
		private System.Windows.Forms.DataGridTableStyle dataGridTableStyle11;
        private System.Windows.Forms.Panel panelToleranceSettings;
        private System.Windows.Forms.DataGridTableStyle dataGridTableStyle12;
        private System.Windows.Forms.DataGridTableStyle dataGridTableStyle13;
        /// <summary>
        /// Lets a hierarchy enable the build button; stays false when the global property is
        /// missing or does not parse as a bool.
        /// </summary>
        private bool isBuildForStandardBDS;

        /// <summary>
        /// Uses the all-methods search mode and a fresh settings object.
        /// </summary>
        public CascadingToleranceForm()
            : this(DemoCalcMethodSearchMode.dmcmsmAll, new DemoCalcSettings())
        {
        }

        public CascadingToleranceForm(dalraRa.Common.DemoCalcMethodSearchMode searchMode, dalraRa.Common.DemoCalcSettings demoCalcSettings)
		{
            m_searchMode = searchMode;
            m_demoCalcSettings = demoCalcSettings;
            dalraRa.Common.Utilities.InitUICulture();
			InitializeComponent();

            cmbUnits.DataSource = dalraRa.Common.Utilities.DISTANCE_UNITS_WITH_NAMES;
            cmbUnits.DisplayMember = "Name";
            cmbUnits.ValueMember = "Value";
            // Subscribed after DataSource is assigned, so the selection made during binding is not
            // forwarded to the grid; later unit changes go straight to the grid.
            cmbUnits.SelectedIndexChanged += cascadingToleranceGrid1.Units_Changed;

            bool buildIndexForStandardBDS;
            object oBuildIndexForStandardBDS = BARegistryUtilities.GetGlobalProperty("BuildIndexForStandardBDS");
            // For example, a stored "True" sets the field to true, while "yes" fails TryParse and
            // leaves it false.
            if (oBuildIndexForStandardBDS != null && bool.TryParse(oBuildIndexForStandardBDS.ToString(), out buildIndexForStandardBDS))
            {
                isBuildForStandardBDS = buildIndexForStandardBDS;
            }
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CascadingToleranceForm));
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.calcMethodLabel = new System.Windows.Forms.Label();
            this.cmbUnits = new System.Windows.Forms.ComboBox();
            this.unitsLabel = new System.Windows.Forms.Label();
            this.toolBar1 = new System.Windows.Forms.ToolBar();
            this.toolBarButton1 = new System.Windows.Forms.ToolBarButton();
            this.toolBarButton2 = new System.Windows.Forms.ToolBarButton();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.btnReset = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.hierarchyCombo = new System.Windows.Forms.ComboBox();
            this.buildIndexButton = new System.Windows.Forms.Button();
            this.panelToleranceSettings = new System.Windows.Forms.Panel();
            this.cascadingToleranceGrid1 = new dalraRa.BAPreferences.CascadingToleranceGrid();
            this.dataGridTableStyle1 = new System.Windows.Forms.DataGridTableStyle();
            this.dataGridTableStyle13 = new System.Windows.Forms.DataGridTableStyle();
            this.dataGridTableStyle12 = new System.Windows.Forms.DataGridTableStyle();
            this.dataGridTableStyle11 = new System.Windows.Forms.DataGridTableStyle();
            this.dataGridTableStyle10 = new System.Windows.Forms.DataGridTableStyle();
            this.dataGridTableStyle9 = new System.Windows.Forms.DataGridTableStyle();
            this.dataGridTableStyle8 = new System.Windows.Forms.DataGridTableStyle();
            this.dataGridTableStyle7 = new System.Windows.Forms.DataGridTableStyle();
            this.dataGridTableStyle6 = new System.Windows.Forms.DataGridTableStyle();
            this.dataGridTableStyle5 = new System.Windows.Forms.DataGridTableStyle();
            this.dataGridTableStyle4 = new System.Windows.Forms.DataGridTableStyle();
            this.dataGridTableStyle3 = new System.Windows.Forms.DataGridTableStyle();
            this.dataGridTableStyle2 = new System.Windows.Forms.DataGridTableStyle();
            this.panelToleranceSettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cascadingToleranceGrid1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            // 
            // btnOK
            // 
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Name = "btnOK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // calcMethodLabel
            // 
            resources.ApplyResources(this.calcMethodLabel, "calcMethodLabel");
            this.calcMethodLabel.Name = "calcMethodLabel";
            // 
            // cmbUnits
            // 
            resources.ApplyResources(this.cmbUnits, "cmbUnits");
            this.cmbUnits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbUnits.Name = "cmbUnits";
            // 
            // unitsLabel
            // 
            resources.ApplyResources(this.unitsLabel, "unitsLabel");
            this.unitsLabel.Name = "unitsLabel";
            // 
            // toolBar1
            // 
            this.toolBar1.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
            this.toolBarButton1,
            this.toolBarButton2});
            resources.ApplyResources(this.toolBar1, "toolBar1");
            this.toolBar1.Divider = false;
            this.toolBar1.ImageList = this.imageList1;
            this.toolBar1.Name = "toolBar1";
            this.toolBar1.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
            // 
            // toolBarButton1
            // 
            resources.ApplyResources(this.toolBarButton1, "toolBarButton1");
            this.toolBarButton1.Name = "toolBarButton1";
            // 
            // toolBarButton2
            // 
            resources.ApplyResources(this.toolBarButton2, "toolBarButton2");
            this.toolBarButton2.Name = "toolBarButton2";
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Magenta;
            this.imageList1.Images.SetKeyName(0, "");
            this.imageList1.Images.SetKeyName(1, "");
            // 
            // btnReset
            // 
            resources.ApplyResources(this.btnReset, "btnReset");
            this.btnReset.Name = "btnReset";
            this.btnReset.UseVisualStyleBackColor = true;
            this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // hierarchyCombo
            // 
            this.hierarchyCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.hierarchyCombo.FormattingEnabled = true;
            resources.ApplyResources(this.hierarchyCombo, "hierarchyCombo");
            this.hierarchyCombo.Name = "hierarchyCombo";
            this.hierarchyCombo.SelectedIndexChanged += new System.EventHandler(this.hierarchyCombo_SelectedIndexChanged);
            // 
            // buildIndexButton
            // 
            resources.ApplyResources(this.buildIndexButton, "buildIndexButton");
            this.buildIndexButton.Name = "buildIndexButton";
            this.buildIndexButton.UseVisualStyleBackColor = true;
            this.buildIndexButton.Click += new System.EventHandler(this.buildIndexButton_Click);
            // 
            // panelToleranceSettings
            // 
            this.panelToleranceSettings.Controls.Add(this.btnReset);
            this.panelToleranceSettings.Controls.Add(this.cascadingToleranceGrid1);
            this.panelToleranceSettings.Controls.Add(this.toolBar1);
            this.panelToleranceSettings.Controls.Add(this.unitsLabel);
            this.panelToleranceSettings.Controls.Add(this.cmbUnits);
            this.panelToleranceSettings.Controls.Add(this.calcMethodLabel);
            this.panelToleranceSettings.Controls.Add(this.btnOK);
            this.panelToleranceSettings.Controls.Add(this.btnCancel);
            resources.ApplyResources(this.panelToleranceSettings, "panelToleranceSettings");
            this.panelToleranceSettings.Name = "panelToleranceSettings";
            // 
            // cascadingToleranceGrid1
            // 
            this.cascadingToleranceGrid1.BackgroundColor = System.Drawing.SystemColors.Window;
            this.cascadingToleranceGrid1.CaptionVisible = false;
            this.cascadingToleranceGrid1.DataMember = "";
            this.cascadingToleranceGrid1.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            resources.ApplyResources(this.cascadingToleranceGrid1, "cascadingToleranceGrid1");
            this.cascadingToleranceGrid1.Name = "cascadingToleranceGrid1";
            this.cascadingToleranceGrid1.PreferredRowHeight = 22;
            this.cascadingToleranceGrid1.TableStyles.AddRange(new System.Windows.Forms.DataGridTableStyle[] {
            this.dataGridTableStyle13,
            this.dataGridTableStyle12,
            this.dataGridTableStyle11,
            this.dataGridTableStyle10,
            this.dataGridTableStyle1,
            this.dataGridTableStyle9,
            this.dataGridTableStyle8,
            this.dataGridTableStyle7,
            this.dataGridTableStyle6,
            this.dataGridTableStyle5,
            this.dataGridTableStyle4,
            this.dataGridTableStyle3,
            this.dataGridTableStyle2});
            this.cascadingToleranceGrid1.ContentEdited += new dalraRa.BAPreferences.CascadingToleranceGrid.ContentEditedHandler(this.cascadingToleranceGrid1_ContentEdited);
            // 
            // dataGridTableStyle1
            // 
            this.dataGridTableStyle1.DataGrid = this.cascadingToleranceGrid1;
            this.dataGridTableStyle1.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGridTableStyle1.RowHeadersVisible = false;
            // 
            // dataGridTableStyle13
            // 
            this.dataGridTableStyle13.DataGrid = this.cascadingToleranceGrid1;
            this.dataGridTableStyle13.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGridTableStyle13.RowHeadersVisible = false;
            // 
            // dataGridTableStyle12
            // 
            this.dataGridTableStyle12.DataGrid = this.cascadingToleranceGrid1;
            this.dataGridTableStyle12.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGridTableStyle12.RowHeadersVisible = false;
            // 
            // dataGridTableStyle11
            // 
            this.dataGridTableStyle11.DataGrid = this.cascadingToleranceGrid1;
            this.dataGridTableStyle11.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGridTableStyle11.RowHeadersVisible = false;
            // 
            // dataGridTableStyle10
            // 
            this.dataGridTableStyle10.DataGrid = this.cascadingToleranceGrid1;
            this.dataGridTableStyle10.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGridTableStyle10.RowHeadersVisible = false;
            // 
            // dataGridTableStyle9
            // 
            this.dataGridTableStyle9.DataGrid = this.cascadingToleranceGrid1;
            this.dataGridTableStyle9.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGridTableStyle9.RowHeadersVisible = false;
            // 
            // dataGridTableStyle8
            // 
            this.dataGridTableStyle8.DataGrid = this.cascadingToleranceGrid1;
            this.dataGridTableStyle8.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGridTableStyle8.RowHeadersVisible = false;
            // 
            // dataGridTableStyle7
            // 
            this.dataGridTableStyle7.DataGrid = this.cascadingToleranceGrid1;
            this.dataGridTableStyle7.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGridTableStyle7.RowHeadersVisible = false;
            // 
            // dataGridTableStyle6
            // 
            this.dataGridTableStyle6.DataGrid = this.cascadingToleranceGrid1;
            this.dataGridTableStyle6.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGridTableStyle6.RowHeadersVisible = false;
            // 
            // dataGridTableStyle5
            // 
            this.dataGridTableStyle5.DataGrid = this.cascadingToleranceGrid1;
            this.dataGridTableStyle5.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGridTableStyle5.RowHeadersVisible = false;
            // 
            // dataGridTableStyle4
            // 
            this.dataGridTableStyle4.DataGrid = this.cascadingToleranceGrid1;
            this.dataGridTableStyle4.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGridTableStyle4.RowHeadersVisible = false;
            // 
            // dataGridTableStyle3
            // 
            this.dataGridTableStyle3.DataGrid = this.cascadingToleranceGrid1;
            this.dataGridTableStyle3.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGridTableStyle3.RowHeadersVisible = false;
            // 
            // dataGridTableStyle2
            // 
            this.dataGridTableStyle2.DataGrid = this.cascadingToleranceGrid1;
            this.dataGridTableStyle2.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGridTableStyle2.RowHeadersVisible = false;
            // 
            // CascadingToleranceForm
            // 
            this.AcceptButton = this.btnOK;
            resources.ApplyResources(this, "$this");
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.panelToleranceSettings);
            this.Controls.Add(this.buildIndexButton);
            this.Controls.Add(this.hierarchyCombo);
            this.Controls.Add(this.label3);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CascadingToleranceForm";
            this.ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.CascadingToleranceForm_Load);
            this.panelToleranceSettings.ResumeLayout(false);
            this.panelToleranceSettings.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cascadingToleranceGrid1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

        /// <summary>
        /// toolBarButton1 adds a row and toolBarButton2 deletes the current row; any other button
        /// only refreshes the delete state.
        /// </summary>
        private void toolBar1_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
        {
            if (e.Button == toolBarButton1)
            {
                cascadingToleranceGrid1.AddRow();
            }
            else if (e.Button == toolBarButton2)
            {
                cascadingToleranceGrid1.DeleteCurrentRow();
            }

            UpdateButtonsState();
        }

        private void UpdateButtonsState()
        {
            // Delete is enabled only when rows are visible and the grid allows removing the
            // current row.
            toolBarButton2.Enabled = cascadingToleranceGrid1.VisibleRowCount > 0
                && cascadingToleranceGrid1.CanDeleteCurrentRow();
        }

        private void btnOK_Click(object sender, System.EventArgs e)
        {
            // btnOK carries DialogResult.OK, so the form closes after this handler has saved.
            cascadingToleranceGrid1.SaveToRegistry();
        }

        private void CascadingToleranceForm_Load(object sender, System.EventArgs e)
        {
            UpdateButtonsState();
        }

        private void btnReset_Click(object sender, System.EventArgs e)
        {
            cascadingToleranceGrid1.ResetToDefault();
        }

        /// <summary>
        /// Expects app.Document to be an IMxDocument; must be called after construction for
        /// hierarchyCombo to be filled.
        /// </summary>
        public void Init(ESRI.ArcGIS.Framework.IApplication app)
        {
            ESRI.ArcGIS.ArcMapUI.IMxDocument pMxDoc = (app.Document as ESRI.ArcGIS.ArcMapUI.IMxDocument);
            ESRI.ArcGIS.Carto.IMap map = pMxDoc.FocusMap;
            ESRI.ArcGIS.Carto.IEnumLayer layerEnum = null;
            try
            {
                // A null UID with recursion lists every layer, including those inside group
                // layers; any failure is swallowed and leaves layerEnum null.
                layerEnum = map.get_Layers(null, true);
            }
            catch
            {
            }

            // With no layer list, the toolbar buttons and every top-level control are disabled and
            // btnCancel is re-enabled before returning.
            if (layerEnum == null)
            {
                foreach (ToolBarButton button in toolBar1.Buttons)
                {
                    button.Enabled = false;
                }
                foreach (System.Windows.Forms.Control c in Controls)
                {
                    c.Enabled = false;
                }
                this.btnCancel.Enabled = true;

                return;
            }

            // Keyed by name: a hierarchy keeps its first entry, while a feature class overwrites
            // by dataset name, so two layers of hierarchy "X" give one entry and a later polygon
            // class named "X" replaces it.
            Hashtable hashtable = new Hashtable();

            ESRI.ArcGIS.Carto.ILayer layer = layerEnum.Next();
            while ( layer != null )
            {
                if (Utilities.IsLayerBDS(layer))
                {
                    // If the reader is not an IBDSReader2 the cast yields null, reading Hierarchy
                    // then throws, the catch swallows it, and the layer falls through to the
                    // feature class branch.
                    BDSLib.IBDSReader2 bdsReader = Utilities.GetBDSReader(layer) as IBDSReader2;
                    BDSLib.IBDSHierarchy hier = null;
                    try
                    {
                        hier = bdsReader.Hierarchy;
                    }
                    catch
                    {
                    }

                    if (hier != null)
                    {
                        string name = hier.Name;
                        if (!hashtable.Contains(name))
                        {
                            hashtable.Add(name, hier);
                        }
                    }
                    else
                    {
                        // A BDS layer without a hierarchy is listed only when its feature class
                        // holds polygons.
                        ESRI.ArcGIS.Geodatabase.IFeatureClass fc = (layer as ESRI.ArcGIS.Carto.IFeatureLayer).FeatureClass;
                        if (fc.ShapeType == ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPolygon)
                        {
                            hashtable[(fc as ESRI.ArcGIS.Geodatabase.IDataset).Name] = fc;
                        }
                    }
                }
                layer = layerEnum.Next();
            }

            // Hashtable enumeration order is unspecified, so the combo's order is neither sorted
            // nor guaranteed to follow layer order.
            ArrayList items = new ArrayList();
            foreach (object key in hashtable.Keys)
            {
                string name = key.ToString();
                object val = hashtable[name];
                ListBoxItem item = new ListBoxItem(name, val);
                items.Add(item);
            }

            hierarchyCombo.Items.Clear();
            hierarchyCombo.DataSource = null;
            hierarchyCombo.DataSource = items;
            hierarchyCombo.DisplayMember = "Name";
            try
            {
                // A failure to set ValueMember is ignored.
                hierarchyCombo.ValueMember = "Value";
            }
            catch
            {
            }
            if (hierarchyCombo.Items.Count > 0)
            {
                hierarchyCombo.SelectedIndex = 0;
            }

            // Called directly so the grid and buttons reflect the first item even without a change
            // event; with an empty list SelectedValue is null, currentValue becomes null, and the
            // panel is disabled and the grid cleared.
            SelectValue(hierarchyCombo.SelectedValue);

            UpdateButtonsState();
        }

        /// <summary>
        /// Only a hierarchy loads units and grid rows; a feature class or null just becomes
        /// currentValue and refreshes the buttons.
        /// </summary>
        private void SelectValue(object curVal)
        {
            IBDSHierarchy bdsHier = curVal as IBDSHierarchy;
            if (bdsHier != null)
            {
                // Builds the property path DemoCalcSettingProp\<hierarchy
                // name>\CascadingToleranceProp, e.g. "S\H1\T" for setting prop "S", hierarchy "H1"
                // and tolerance prop "T".
                string prop = this.cascadingToleranceGrid1.DemoCalcSettingProp;
                if (bdsHier != null)
                {
                    prop += "\\" + bdsHier.Name;
                }
                prop += "\\" + this.cascadingToleranceGrid1.CascadingToleranceProp;

                dalraRa.BAInterfaces.IBA9PropertySet1 pds = BAPropertiesUtilities.GetDemoCalcSettings();
                try
                {
                    // Matches the stored units string against each unit's enum name; with no match
                    // the current units stay selected, and any exception is logged and loading
                    // continues.
                    string sVal = pds.GetSubProperty(prop, this.cascadingToleranceGrid1.SquaredMeasureUnitsPropName) as string;
                    foreach (dalraRa.Common.ListItem val in dalraRa.Common.Utilities.DISTANCE_UNITS_WITH_NAMES)
                    {
                        if (((ESRI.ArcGIS.esriSystem.esriUnits)val.Value).ToString() == sVal)
                        {
                            cmbUnits.SelectedItem = val;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    Logger.Trace(e.ToString());
                }

                // Setup receives the units just restored, then LoadFromRegistry reads the rows,
                // and the labels follow the grid's MeasureType afterwards.
                this.cascadingToleranceGrid1.Setup(m_searchMode, (ESRI.ArcGIS.esriSystem.esriUnits)cmbUnits.SelectedValue, m_demoCalcSettings, bdsHier);

                this.cascadingToleranceGrid1.LoadFromRegistry();
                UpdateLabels(this.cascadingToleranceGrid1.MeasureType);
            }

            this.currentValue = curVal;

            UpdateBuildButtonAndState();
        }

        private void UpdateLabels(BDSLib.esriBAThresholdMeasureType measureType)
        {
            // Area measures get the area texts; any other measure type gets the size and distance
            // texts.
            if (measureType == esriBAThresholdMeasureType.esriBAThresholdArea)
            {
                calcMethodLabel.Text = RMW.GetStr("IDS_SPECIFY_CALC_METHOD_AREA", this);
                unitsLabel.Text = RMW.GetStr("IDS_MEASURE_AREA", this);
                cascadingToleranceGrid1.ThresholdColumnHeader = RMW.GetStr("IDS_THRESHOLD_AREA", this);
            }
            else
            {
                calcMethodLabel.Text = RMW.GetStr("IDS_SPECIRY_CALC_METHOD_SIZE", this);
                unitsLabel.Text = RMW.GetStr("IDS_MEASURE_SIZE", this);
                cascadingToleranceGrid1.ThresholdColumnHeader = RMW.GetStr("IDS_THRESHOLD_DIST", this);
            }
        }

        private void hierarchyCombo_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (m_disableEvent) return;
            m_disableEvent = true;

            object val = hierarchyCombo.SelectedValue;
            bool bSave = true;
            IBDSHierarchy bdsHier = currentValue as IBDSHierarchy;
            // Prompts only when leaving a hierarchy with unsaved edits; leaving a feature class
            // never prompts.
            if (bdsHier != null && cascadingToleranceGrid1.IsDirty)
            {
                string sMsg = RMW.GetStr("IDS_CONFIRM_SAVE", this);
                // Turns literal backslash-n sequences in the resource text into line breaks, then
                // fills {0} with the hierarchy name.
                sMsg = sMsg.Replace("\\n", "\n");
                sMsg = string.Format(sMsg, bdsHier.Name);
                int okCancel = Win32.MessageBox(this.Handle, sMsg, RMW.GetStr("IDS_BA", this), Win32.MB_YESNOCANCEL);
                // Yes saves and then switches, No switches and discards the edits by reloading,
                // and Cancel or any other result restores the previous selection.
                switch (okCancel)
                {
                    case Win32.IDYES:
                        cascadingToleranceGrid1.SaveToRegistry();
                        bSave = true;
                        break;
                    case Win32.IDNO:
                        bSave = true;
                        break;
                    default:
                        bSave = false;
                        break;
                }
            }
            if (bSave)
            {
                SelectValue(val);
            }
            else
            {
                hierarchyCombo.SelectedValue = currentValue;
            }
            // Also covers the cancel path, where SelectValue is not called.
            UpdateBuildButtonAndState();

            m_disableEvent = false;
        }

        /// <summary>
        /// A feature class is indexed through BuildIndexForCustomBDS; anything else is treated as a
        /// hierarchy, checked, optionally confirmed, then indexed with BuildIndex.
        /// </summary>
        private void buildIndexButton_Click(object sender, System.EventArgs e)
        {
            ESRI.ArcGIS.esriSystem.ITrackCancel tc = null;
            ESRI.ArcGIS.Framework.IProgressDialogFactory progressDialogFactory = null;
            Exception exception = null;
            try
            {
                ESRI.ArcGIS.Geodatabase.IFeatureClass fc = this.currentValue as ESRI.ArcGIS.Geodatabase.IFeatureClass;
                if (fc != null)
                {
                    progressDialogFactory = new ESRI.ArcGIS.Framework.ProgressDialogFactoryClass();
                    tc = new ESRI.ArcGIS.Display.CancelTrackerClass();
                    // The dialog is tied to the cancel tracker, which is how the finally block
                    // finds it again through tc.Progressor to hide it.
                    ESRI.ArcGIS.Framework.IProgressDialog2 p1 = progressDialogFactory.Create(tc, Handle.ToInt32()) as ESRI.ArcGIS.Framework.IProgressDialog2;
                    p1.Title = RMW.GetStr("IDS_WORKING", typeof(GPSimpleRing));
                    
                    DemoCalcIndexManager.BuildIndexForCustomBDS(fc, tc);
                }
                else
                {
                    BDSLib.IBDSHierarchy bdsh = this.currentValue as BDSLib.IBDSHierarchy;

                    string reasonMsg;
                    // A failed check shows the reason and returns before tc is created, so the
                    // finally block hides nothing.
                    bool succ = DemoCalcIndexManager.CheckHierarchy(bdsh, out reasonMsg);
                    if (!succ)
                    {
                        Win32.MessageBox(this.Handle, reasonMsg, RMW.GetStr("IDS_BA", this), Win32.MB_OK);
                        return;
                    }

                    // When TimeToBuild is positive it fills {0} of the confirmation, e.g. 5
                    // produces a message showing 5; zero or less skips the question.
                    int tm = ((BDSLib.IBDSIndexingParameters)bdsh).TimeToBuild;
                    if (tm > 0)
                    {
                        string msg = RMW.GetStr("IDS_BUILD_INDEX_CONFIRM", this);
                        msg = string.Format(msg, tm);
                        // Only an explicit No aborts the build.
                        if (Win32.MessageBox(this.Handle, msg, RMW.GetStr("IDS_BA", this), Win32.MB_YESNO) == Win32.IDNO)
                        {
                            return;
                        }
                    }

                    progressDialogFactory = new ESRI.ArcGIS.Framework.ProgressDialogFactoryClass();
                    tc = new ESRI.ArcGIS.Display.CancelTrackerClass();
                    ESRI.ArcGIS.Framework.IProgressDialog2 p1 = progressDialogFactory.Create(tc, Handle.ToInt32()) as ESRI.ArcGIS.Framework.IProgressDialog2;
                    p1.Title = RMW.GetStr("IDS_WORKING", typeof(GPSimpleRing));
                    DemoCalcIndexManager.BuildIndex(bdsh, tc);
                }
            }
            catch (Exception ex)
            {
                // The exception is held so its message appears only after the progress dialog has
                // been hidden.
                exception = ex;
            }
            finally
            {
                if (tc != null)
                {
                    ESRI.ArcGIS.Framework.IProgressDialog2 pdlg = tc.Progressor as ESRI.ArcGIS.Framework.IProgressDialog2;
                    if (pdlg != null)
                    {
                        pdlg.HideDialog();
                    }
                    else
                    {
                        tc.Progressor.Hide();
                    }
                    // Refreshes the button so its text changes from Build to Rebuild once an index
                    // exists; runs only when a tracker was created.
                    UpdateBuildButtonAndState();
                }
            }
            if(exception != null)
            {
                // User-information exceptions get their own message; every other exception goes to
                // the error dialog.
                if (exception is BAUserInfoException)
                {
                    MsgUtilities.ShowUserInfoExceptionMessage(this.Handle, exception as BAUserInfoException);
                }
                else
                {
                    MsgUtilities.ShowErrorDlg(this.Handle.ToInt32(), exception);
                }
                return;
            }
            // Reached only when the build finished without an exception.
            MsgUtilities.ShowMessage(this.Handle, RMW.GetStr("IDS_INDEXES_FINISHED_SUCCESS", this), 64);
        }

        private void UpdateBuildButtonAndState()
        {
            // The tolerance panel is usable only for a hierarchy; otherwise the grid is cleared so
            // no rows from the previous hierarchy remain.
            panelToleranceSettings.Enabled = currentValue is IBDSHierarchy;
            if (!panelToleranceSettings.Enabled)
            {
                cascadingToleranceGrid1.Clear();
            }
            bool bdsHierarchy = currentValue is IBDSHierarchy;
            // A feature class enables the button when CanBuildIndex allows it, a hierarchy only
            // when isBuildForStandardBDS is true, and null never does, since && skips the
            // CanBuildIndex call.
            bool buildIndexForBDS = currentValue is ESRI.ArcGIS.Geodatabase.IFeatureClass || 
                                    isBuildForStandardBDS && bdsHierarchy;
            if (!bdsHierarchy)
            {
                buildIndexForBDS = buildIndexForBDS && DemoCalcIndexManager.CanBuildIndex(currentValue as ESRI.ArcGIS.Geodatabase.IFeatureClass);
            }
            buildIndexButton.Enabled = buildIndexForBDS;

            // One of the two casts is always null; the button reads Rebuild when either check
            // finds an index.
            if (DemoCalcIndexManager.IndexExists(currentValue as IBDSHierarchy) ||
                DemoCalcIndexManager.IndexExists(currentValue as ESRI.ArcGIS.Geodatabase.IFeatureClass))
            {
                buildIndexButton.Text = RMW.GetStr("IDS_REBUILD", this);
            }
            else
            {
                buildIndexButton.Text = RMW.GetStr("IDS_BUILD", this);
            }
        }

        /// <summary>
        /// Each grid edit re-evaluates whether OK may be pressed.
        /// </summary>
        private void cascadingToleranceGrid1_ContentEdited(object sender, System.EventArgs e)
        {
            UpdateControls();
        }

        private void UpdateControls()
        {
            // OK stays disabled while the grid reports invalid content.
            btnOK.Enabled = cascadingToleranceGrid1.IsValid;
        }

        /// <summary>
        /// Read-only name/value pair bound to hierarchyCombo through DisplayMember "Name" and
        /// ValueMember "Value"; the value is an IBDSHierarchy or an IFeatureClass.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        public class ListBoxItem
		{
			private string m_name = null;
			private object m_value = null;
			public string Name
			{
				get
				{
					return m_name;
				}
			}
			public object Value
			{
				get
				{
					return m_value;
				}
			}
			public ListBoxItem(string name, object value)
			{
				m_name = name;
				m_value = value;
			}
		}
    }
}
