/*
 * Builds a tabbed WinForms options page that loads global, dataset, registry and persisted
 * settings into its controls and writes them back. Init must run first, because it stores
 * m_application, which RestoreStatus, WriteStatus and most handlers pass to the extension and
 * persisted-property helpers. RestoreStatus fills every tab, and WriteStatus saves them; OnLoad
 * prunes the tabs by dataset availability and starts a background worker that fills the country
 * list. The drive-time tab keeps speed templates in m_dtList in base units and converts them to
 * the chosen unit for the grid, with m_cancelEvents separating filling from edits. Networks come
 * from a given path, map layers and data folders, and ValidateStreetSource records whether the
 * chosen network has a hierarchy attribute, which filters the algorithm list.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Data;
using System.Xml;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.CatalogUI;
using System.Runtime.InteropServices;
using BAInterfaces;
using ESRI.ArcGIS.Geodatabase;
using BACommonInterfacesLib;
using System.Collections.Generic;

namespace dalraRa.BAPreferences
{
	/// <summary>
	/// The fixed GUID identifies this page to COM, and ClassInterfaceType.None means no class
	/// interface is generated for it.
	/// </summary>
	[Guid("EEC37A16-6249-4995-9AF2-1371EF6238E5")]
	[ClassInterface(ClassInterfaceType.None)]
	public class PreferencesPage : UserControl
	{
	    #region NESTED_CLASSES
	    /// <summary>
	    /// Combo entry whose equality and hash use only the ID. A string equal to the ID also
	    /// counts as equal.
	    /// </summary>
	    private class ComboItem
		{
			private string text;
			private string id;
			public string Text {get {return text;} set {text = value;}}
			public string ID {get {return id;} set {id = value;}}
			public ComboItem(string text, string id)
			{
				this.text = text;
				this.id = id;
			}

			public override string ToString()
			{
				return text;
			}

			public override bool Equals(object obj)
			{
				if (obj.GetType() == typeof(string))
					return ((string)obj).Equals(id);

				// An exact type match is required, so an instance of a derived type never equals a
				// ComboItem here.
				if (obj.GetType() == this.GetType())
					return ((ComboItem)obj).id.Equals(this.id);

				return false;
			}

			public override int GetHashCode()
			{
				// Hashing only the ID keeps hash codes consistent with Equals; a null ID makes
				// both this method and Equals throw.
				return id.GetHashCode();
			}
		}
	    #endregion NESTED_CLASSES

	    #region Constants
	    /// <summary>
	    /// Property name under which the chosen drive-time speed unit is stored, read from dataset
	    /// properties first and global properties second.
	    /// </summary>
	    const string driveTimeSpeedUnits = "Drive Time Speed Units";
	    const string SOLVER_PROP_NAME = "Solver";
	    const string ALIAS_PROP_NAME = "Alias";
	    #endregion Constants
		
	    #region Fields
        /// <summary>
        /// Set by Init and passed to every extension lookup, persisted-property call and owner
        /// window in this class.
        /// </summary>
        protected IApplication m_application;
		/// <summary>
		/// Holds the repository folder read by RestoreStatus; WriteStatus saves the text box rather
		/// than this field.
		/// </summary>
		private string m_outputFolder ="";
		/// <summary>
		/// Default distance unit read in RestoreStatus and used to preselect cbxDistanceUnits;
		/// miles is the fallback when the lookup fails.
		/// </summary>
		private esriUnits m_distanceUnits = esriUnits.esriMiles;
		private System.Windows.Forms.GroupBox groupBox12;
		private System.Windows.Forms.CheckBox chkAttachStoreAttr;
		/// <summary>
		/// Mirrors the ShowStartup registry value; it starts true, and RestoreStatus sets it false
		/// when the value is missing.
		/// </summary>
		private bool m_showQuickStartDialog = true;
		private System.Windows.Forms.GroupBox groupBox13;
		private System.Windows.Forms.CheckBox chkShowQuickStart;
		private System.Windows.Forms.GroupBox groupBox14;
		private System.Windows.Forms.ComboBox numOfItemsToAnalyzeCombo;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.CheckBox useFirstLineAsFieldNamesCheckBox;
		private System.Windows.Forms.CheckBox showNamedRangesCheckbox;
		private System.Windows.Forms.CheckBox chkGenerateBADefaultOutputPaths;
		/// <summary>
		/// m_datasetID names the dataset whose data components are listed, deleted and stored;
		/// UpdateDataset changes it on every dataset selection.
		/// </summary>
		private string m_datasetID = "";
		/// <summary>
		/// Changes only when a dataset switch actually happens, so the selection handler compares a
		/// new pick against it to tell a real change from reselecting the active dataset.
		/// </summary>
		private string m_CurrentDatasetID = "";

		private System.Windows.Forms.TabPage tabDriveTime;
		/// <summary>
		/// The drive-time grid binds to dataView over dtDataTable; speedDT holds the read-only
		/// category caption and valueDT the speed as a double.
		/// </summary>
		private System.Data.DataSet dataSet;
		private System.Data.DataView dataView;
		private System.Data.DataTable dtDataTable;
		private System.Data.DataColumn speedDT;
		private System.Data.DataColumn valueDT;
		private System.Windows.Forms.TextBox tbPluralCustomerAlias;
		private System.Windows.Forms.TextBox tbPluralStoreAlias;

		/// <summary>
		/// These flags mirror values read in RestoreStatus; WriteStatus reads the controls, not
		/// these fields.
		/// </summary>
		private bool m_useMXDProjectSetting;
		private bool m_fillAnalysisRings;
		/// <summary>
		/// Raised while code fills the drive-time grid or combos, so the row-changed and selection
		/// handlers return at once instead of treating the fill as a user edit.
		/// </summary>
		private bool m_cancelEvents;
		private List<string> m_solverIDs = new List<string>();
		/// <summary>
		/// Maps each algorithm name to its index in cmbDT_AlgType; InitDTAlgComboBox rebuilds it
		/// together with the combo items.
		/// </summary>
		private Hashtable m_solverId2Idx = new Hashtable();
		/// <summary>
		/// Default algorithm name, taken from the solvers factory the first time the algorithm
		/// combo is built and kept after that.
		/// </summary>
		private string m_defaultAlgorithmID = "";
		/// <summary>
		/// ID of the segmentation data layer stored in the dataset properties; empty when none is
		/// stored.
		/// </summary>
		private string m_segmentationLayer = "";
		private bool m_attachStoreAttributes = true;
		private bool m_generateBAScratchWorkspace = true;
		private bool m_updateSR = true;
		private bool m_autoPrjWarining = true;
		private bool m_blShowClouds = true;
		#endregion Fields

	    private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabGeneral;
		private System.Windows.Forms.TabPage tabAnalyses;
		private System.Windows.Forms.GroupBox CustStoreGroup;
		private System.Windows.Forms.GroupBox FolderGroup;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox tbCustomerAlias;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox tbStoreAlias;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.TextBox tbOutputFolder;
		private System.Windows.Forms.Button btnOutputFolder;
		private System.Windows.Forms.FolderBrowserDialog OutputFolderDialog;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label label7;

		private dalraRa.Controls.Controls.LocatorsComboboxCtrl cmbLocators;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.ComboBox cbxDistanceUnits;
		private System.Windows.Forms.Label lblBuildNumber;
		private System.Windows.Forms.GroupBox groupBox4;
		private System.Windows.Forms.ListView lvDataComponents;
		/// <summary>
		/// Start folder for the output-folder dialog when the text box is empty.
		/// </summary>
		private string m_lastSelectedPath = "";
		/// <summary>
		/// Start folder for the data-component dialog when the item's own location does not exist.
		/// </summary>
		private string m_lastSelectedDataComponentPath = "";
		private System.Windows.Forms.ColumnHeader colHName;
		private System.Windows.Forms.ColumnHeader colHLocation;
		private System.Windows.Forms.GroupBox groupBox5;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.ComboBox cmbCurrentDataset;
		private System.Windows.Forms.GroupBox groupBox6;
		private System.Windows.Forms.GroupBox groupBox7;
		private System.Windows.Forms.CheckBox chkFillAnalysisRings;
		private System.Windows.Forms.RadioButton rbDonotUpd;
		private System.Windows.Forms.RadioButton rbUpdatePrjGL;
		private System.Windows.Forms.TextBox tbNameGL;
		private System.Windows.Forms.CheckBox cbAddtoGL;
		private System.Windows.Forms.RadioButton rbUpdateAnGL;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.TabPage tabDataset;
		private System.Windows.Forms.TabPage tabData;
		private System.Windows.Forms.TabPage tabSR;
		/// <summary>
		/// Set by changes that affect drawing, such as data folders, generalized data or spatial
		/// reference; WriteStatus refreshes the active view once and clears it.
		/// </summary>
		private bool m_needToRefreshMap;
		/// <summary>
		/// True only while RestoreStatus runs; the finally block there resets it.
		/// </summary>
		private bool m_insideRestoreStatus;
		private System.Windows.Forms.GroupBox groupBox9;
		private System.Windows.Forms.CheckBox chkApplyBASRToNewDoc;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ComboBox cmbDataFormat;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.ErrorProvider errorProvider1;
		private System.Windows.Forms.GroupBox groupBox10;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.GroupBox groupBox11;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.TextBox tbPenetrationRatiosMultiplier;
		private System.Windows.Forms.GroupBox groupBox17;
		private System.Windows.Forms.ComboBox cmbStreets;
		private System.Windows.Forms.Button btNwOpen;
		private System.Windows.Forms.RadioButton rbBlockApportion;
		private System.Windows.Forms.RadioButton rbCentroid;
		private System.Windows.Forms.RadioButton rbHybrid;
        private System.Windows.Forms.Button btnCascadingTolerance;
		private System.Windows.Forms.GroupBox gbReportSettings;
		private System.Windows.Forms.CheckBox cbCloudsCheck;
		private System.Windows.Forms.GroupBox generalizedDataGB;
		private System.Windows.Forms.CheckBox useGeneralizedGeomChk;
		private System.Windows.Forms.GroupBox groupBox16;
		private System.Windows.Forms.CheckBox cbQSTPlaySound;
		private System.Windows.Forms.TabPage tabSegmentation;
		private System.Windows.Forms.GroupBox gbxAggregation;
		private dalraRa.Controls.GPControls.GPSummationMethodCtrl gpSummationMethodCtrl;
		private System.Windows.Forms.CheckBox checkMXD1;
		private System.Windows.Forms.GroupBox gbxSegDataLayer;
		private System.Windows.Forms.ComboBox cmbSegmentationDataLayer;
		private System.Windows.Forms.GroupBox m_gbSegmentation;
		private System.Windows.Forms.RadioButton uniformRbt;
		private System.Windows.Forms.RadioButton percentPenetrationRbt;
		private System.Windows.Forms.RadioButton percentCompositionRbt;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.CheckBox m_cbFilterOutUnclassified;
		private System.Windows.Forms.CheckBox chkApplyBASRToOpenedDoc;
		private System.Windows.Forms.CheckBox chkAutoProjWarning;
		private System.Windows.Forms.ContextMenuStrip dataItemContextMenu;
		private System.Windows.Forms.ToolStripMenuItem deleteDataItemToolStripMenuItem;
		private System.Windows.Forms.GroupBox groupBox18;
		private System.Windows.Forms.ComboBox cbTolDistUnits;
		private System.Windows.Forms.Label label17;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.TextBox tbMaxTol;
		private System.Windows.Forms.Label label15;
		private System.Windows.Forms.TextBox tbMinTol;
		private System.Windows.Forms.CheckBox chkUpdateSR;
		private System.Windows.Forms.ComboBox reportTemplatesCombo;
		private System.Windows.Forms.Label label18;
		private System.Windows.Forms.GroupBox groupDTAlgorithm;
		private System.Windows.Forms.ComboBox cmbDT_AlgType;

	    #region DRIVE_TIME_CONTROLS
		/// <summary>
		/// Template name to an ArrayList of ListItemDouble speeds keyed by category id, all in base
		/// units with factor 1. SortedList keeps the keys alphabetical, which fixes the template
		/// combo order.
		/// </summary>
		private System.Collections.SortedList m_dtList = null;		
		/// <summary>
		/// Name of the report template last stored for the dataset, used to preselect
		/// reportTemplatesCombo.
		/// </summary>
		private string m_peReportTemplate = "";	
		/// <summary>
		/// Display name read from the drive-time task's Custom property; current speeds that match
		/// no preset and any grid edits are kept under this name.
		/// </summary>
		private string m_custTemplateName = ""; 
		/// <summary>
		/// Unit name and conversion factor pairs read from speedsettings.xml; DTUnits2Factor looks
		/// factors up here by name.
		/// </summary>
		private List<dalraRa.Common.ListItemDouble> m_speedUnits = new List<dalraRa.Common.ListItemDouble>();
		/// <summary>
		/// Category id to the caption and displayed value of each row now in the grid; DTRowsToList
		/// uses it to turn a row caption back into its id.
		/// </summary>
		private Dictionary<string, dalraRa.Common.ListItemDouble> m_speedsTable = new Dictionary<string, dalraRa.Common.ListItemDouble>();
		/// <summary>
		/// Settings of the selected network; RestoreDT creates it only when a network is selected.
		/// </summary>
		private dalraRa.Common.DriveTimeSettings m_dtSettings = null;
		/// <summary>
		/// Whether the last validated network has a hierarchy attribute; InitAlgorithmsList passes
		/// it to the factory when listing algorithms.
		/// </summary>
		private bool m_availableGoodHierarchy = false;
		/// <summary>
		/// Category id to a map of unit name to caption; only categories with at least one caption
		/// for a known unit are kept.
		/// </summary>
		private Dictionary<string, Dictionary<string, string>> m_speedCategories = new Dictionary<string, Dictionary<string, string>>();
	    #endregion DRIVE_TIME_CONTROLS
	    private System.Windows.Forms.CheckBox enableDatumCheckBox;
        private TabPage tabOnline;
        private TextBox loginTextBox;
        private Label passwordLabel;
        private Label loginLabel;
        private GroupBox baoCredentialsGroupBox;
        private TextBox passwordTextBox;
        private Label reportStyleLabel;
        private dalraRa.Controls.ReportStylesComboBox reportStyleComboBox;
        private GroupBox groupBox19;
        private TextBox userNameTextBox;
        private Label userNameLabel;
        private CheckBox showBarriersLayer;
        private Button proxySettingsBtn;
        private GroupBox defaultOnlineDataHierarchyGB;
        private ComboBox defaultOnlineDataHierarchyCB;
        private System.ComponentModel.BackgroundWorker onlineDataBackgroundWorker;
        private Label lbErrorSpeedAccess;
        private Label label19;
        private ComboBox dtSpeedUnitsCbx;
        private DataGrid dtDataGrid;
        private Label label14;
        private ComboBox dtTemplateCbx;
        private DataGridTextBoxColumn DTValue;
        private DataGridTextBoxColumn DTName;
        private CheckedListBox restrictionsCheckedListBox;
        private Label label20;
        private RadioButton awayRadioButton;
        private RadioButton towardRadioButton;
        private ComboBox alternativeAliasesCombobox;
        private CheckBox useAlternativeAliasesCheckbox;
        private GroupBox groupBox15;
        private Button timeOfDayButton;
        private dalraRa.Dialogs.TimeOfDayOptionsForm timeOfDayOptionsForm;
        /// <summary>
        /// Path of the network last chosen in cmbStreets; it survives when the combo selection is
        /// cleared, so key handlers can revalidate it.
        /// </summary>
        private String m_selStreetNetworkDSPath;
	    private Label label21;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        /// <summary>
        /// Set when the country list loads; WriteStatus uses it to decide whether hierarchiesCombo
        /// holds hierarchy objects or dataset id strings.
        /// </summary>
        private bool useHierarchies;
        private Label agoStatusLabel;
        private ComboBox hierarchiesCombo;
        private Label hierarchiesComboLabel;
        private dalraRa.Controls.Controls.SimpleFilterCombobox defaultGECountryCombobox;
        private GroupBox scriptLanguage;
        private RadioButton pythonRB;
        private RadioButton vbScriptRB;
        private CheckBox displayCreditsCheckBox;
        private CheckBox preferOnlineDataCheckBox;
        private LinkLabel fieldsVisibilityLinkLabel;
        private System.ComponentModel.IContainer components = null;

		#region Init
		/// <summary>
		/// The UI culture is set before InitializeComponent so that resources load in that culture.
		/// Rows are indexed by column object, so renaming the columns afterwards does not break
		/// them.
		/// </summary>
		public PreferencesPage()
		{
            dalraRa.Common.Utilities.InitUICulture();
		    
			// This call is required by the Windows Form Designer.
			InitializeComponent();

			speedDT.ColumnName = dalraRa.Common.RMW.GetStrAsIs("IDS_SPEED_NAME_COLUMN_NAME", this);
			valueDT.ColumnName = dalraRa.Common.RMW.GetStrAsIs("IDS_SPEED_VALUE_COLUMN_NAME", this);
		}

		/// <summary>
		/// Lists dataset captions and selects the current dataset by exact caption.
		/// </summary>
		public void Init(IApplication App)
		{
            // Stored before anything else, because the dataset selection below raises a handler
            // that looks up the extension through this application.
            this.m_application = App;

			BACommonInterfacesLib.IDSManager pDSManager = dalraRa.Common.DatasetUtilities.GetDSManager();
				
			if(pDSManager != null)
			{
				// Captions are added in manager order, so a combo index equals the dataset index
				// that the selection handler and WriteStatus pass to get_Dataset.
				for (int i = 0; i < pDSManager.Datasets.Count; i++)
				{
					IDSDataset pDs = pDSManager.Datasets.get_Dataset(i);
					cmbCurrentDataset.Items.Add(pDs.Caption);
				}
			}

			dalraRa.Common.Utilities.GetBAExtension(this.m_application);
			IDSDataset ds = dalraRa.Common.DatasetUtilities.CurrentDataset;

			if (ds != null)
			{
				// Both IDs start equal, and they diverge only after the user picks another dataset
				// and the switch is applied.
				m_datasetID = m_CurrentDatasetID = ds.ID;
				int r = cmbCurrentDataset.FindStringExact(ds.Caption);
				// Setting the index raises cmbCurrentDataset_SelectedIndexChanged, which runs
				// UpdateDataset for this dataset; since its ID equals m_CurrentDatasetID, the
				// handler deletes NewDatasetID and enables the dataset controls.
				if (r!=-1)
					cmbCurrentDataset.SelectedIndex=r;
			}
			
			// The format objects themselves are the items; DisplayName is shown, and RestoreStatus
			// later selects the current format by object through SelectedItem.
			cmbDataFormat.Items.AddRange(new object[]{dalraRa.Common.BAOutputFormatTypes.SHAPEFILE
														 ,dalraRa.Common.BAOutputFormatTypes.PERSONAL_GEODATABASE
														 ,dalraRa.Common.BAOutputFormatTypes.FILE_GEODATABASE});
			cmbDataFormat.DisplayMember = "DisplayName";

			lblBuildNumber.Text = "Build #" + dalraRa.Common.Utilities.BAVersion;

			//Update the checkbox texts with the name of the default projection.
			dalraRa.Common.ProjectionsTask t1=null;
			string projectionsTitle = "";
			try
			{
				// With no current dataset or no projections task this throws, and the title falls
				// back to "Albers".
				t1 = new dalraRa.Common.ProjectionsTask(ds.Tasks.FindTaskByID("Projections"));
				projectionsTitle = t1.SmallScaleProjectionInfo.DisplayName;			
			}
			catch
			{
				projectionsTitle = "";
			}
			// An empty display name is treated the same as a failed lookup, so both fall back to
			// the same title.
			if ("" == projectionsTitle)
				projectionsTitle =  "Albers";
			
			// The localized texts carry a format placeholder that receives the projection title,
			// for both the new-map and opened-map checkboxes.
			string s = dalraRa.Common.RMW.GetStr("IDS_NEW_MAP", this);
			string s1 = string.Format(s, projectionsTitle);
			chkApplyBASRToNewDoc.Text = s1;

			string s2 = dalraRa.Common.RMW.GetStr("IDS_DEFAULT_MAP", this);
			string s3 = string.Format(s2, projectionsTitle);
			chkApplyBASRToOpenedDoc.Text = s3;

            // RestoreDT fills this form's control and timeOfDayButton_Click shows it, so Init must
            // run before RestoreStatus reaches the drive-time tab.
            timeOfDayOptionsForm = new dalraRa.Dialogs.TimeOfDayOptionsForm();
		}
		#endregion Init

		#region Component Designer generated code

		/// <summary>
		/// Creates every control, adds the eight tab pages and wires the event handlers used below;
		/// layout is suspended while controls are added and resumed at the end. Defaults set here
		/// include rbHybrid, towardRadioButton and uniformRbt checked, cbQSTPlaySound on, a
		/// dataView that allows neither new nor deleted rows so the grid only edits existing
		/// speeds, a read-only speedDT column and a double valueDT column. The country worker
		/// supports cancellation, and dtDataTable.RowChanged goes to DTDataTable_RowChanged.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PreferencesPage));
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabGeneral = new System.Windows.Forms.TabPage();
            this.scriptLanguage = new System.Windows.Forms.GroupBox();
            this.pythonRB = new System.Windows.Forms.RadioButton();
            this.vbScriptRB = new System.Windows.Forms.RadioButton();
            this.lblBuildNumber = new System.Windows.Forms.Label();
            this.groupBox13 = new System.Windows.Forms.GroupBox();
            this.chkShowQuickStart = new System.Windows.Forms.CheckBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.cbxDistanceUnits = new System.Windows.Forms.ComboBox();
            this.label8 = new System.Windows.Forms.Label();
            this.FolderGroup = new System.Windows.Forms.GroupBox();
            this.tbOutputFolder = new System.Windows.Forms.TextBox();
            this.btnOutputFolder = new System.Windows.Forms.Button();
            this.checkMXD1 = new System.Windows.Forms.CheckBox();
            this.label5 = new System.Windows.Forms.Label();
            this.CustStoreGroup = new System.Windows.Forms.GroupBox();
            this.tbPluralStoreAlias = new System.Windows.Forms.TextBox();
            this.tbPluralCustomerAlias = new System.Windows.Forms.TextBox();
            this.tbStoreAlias = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.tbCustomerAlias = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.tabDataset = new System.Windows.Forms.TabPage();
            this.groupBox17 = new System.Windows.Forms.GroupBox();
            this.btNwOpen = new System.Windows.Forms.Button();
            this.cmbStreets = new System.Windows.Forms.ComboBox();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.label9 = new System.Windows.Forms.Label();
            this.cmbCurrentDataset = new System.Windows.Forms.ComboBox();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.lvDataComponents = new System.Windows.Forms.ListView();
            this.colHName = new System.Windows.Forms.ColumnHeader();
            this.colHLocation = new System.Windows.Forms.ColumnHeader();
            this.dataItemContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.deleteDataItemToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.cmbLocators = new dalraRa.Controls.Controls.LocatorsComboboxCtrl();
            this.label7 = new System.Windows.Forms.Label();
            this.tabAnalyses = new System.Windows.Forms.TabPage();
            this.groupBox12 = new System.Windows.Forms.GroupBox();
            this.chkGenerateBADefaultOutputPaths = new System.Windows.Forms.CheckBox();
            this.chkAttachStoreAttr = new System.Windows.Forms.CheckBox();
            this.groupBox11 = new System.Windows.Forms.GroupBox();
            this.tbPenetrationRatiosMultiplier = new System.Windows.Forms.TextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.groupBox7 = new System.Windows.Forms.GroupBox();
            this.chkFillAnalysisRings = new System.Windows.Forms.CheckBox();
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.label12 = new System.Windows.Forms.Label();
            this.rbDonotUpd = new System.Windows.Forms.RadioButton();
            this.rbUpdateAnGL = new System.Windows.Forms.RadioButton();
            this.rbUpdatePrjGL = new System.Windows.Forms.RadioButton();
            this.tbNameGL = new System.Windows.Forms.TextBox();
            this.cbAddtoGL = new System.Windows.Forms.CheckBox();
            this.tabSR = new System.Windows.Forms.TabPage();
            this.preferOnlineDataCheckBox = new System.Windows.Forms.CheckBox();
            this.displayCreditsCheckBox = new System.Windows.Forms.CheckBox();
            this.showBarriersLayer = new System.Windows.Forms.CheckBox();
            this.enableDatumCheckBox = new System.Windows.Forms.CheckBox();
            this.groupBox16 = new System.Windows.Forms.GroupBox();
            this.cbQSTPlaySound = new System.Windows.Forms.CheckBox();
            this.chkApplyBASRToNewDoc = new System.Windows.Forms.CheckBox();
            this.chkApplyBASRToOpenedDoc = new System.Windows.Forms.CheckBox();
            this.generalizedDataGB = new System.Windows.Forms.GroupBox();
            this.useGeneralizedGeomChk = new System.Windows.Forms.CheckBox();
            this.gbReportSettings = new System.Windows.Forms.GroupBox();
            this.userNameTextBox = new System.Windows.Forms.TextBox();
            this.userNameLabel = new System.Windows.Forms.Label();
            this.reportStyleComboBox = new dalraRa.Controls.ReportStylesComboBox();
            this.reportStyleLabel = new System.Windows.Forms.Label();
            this.reportTemplatesCombo = new System.Windows.Forms.ComboBox();
            this.label18 = new System.Windows.Forms.Label();
            this.cbCloudsCheck = new System.Windows.Forms.CheckBox();
            this.groupBox9 = new System.Windows.Forms.GroupBox();
            this.chkUpdateSR = new System.Windows.Forms.CheckBox();
            this.chkAutoProjWarning = new System.Windows.Forms.CheckBox();
            this.tabData = new System.Windows.Forms.TabPage();
            this.alternativeAliasesCombobox = new System.Windows.Forms.ComboBox();
            this.useAlternativeAliasesCheckbox = new System.Windows.Forms.CheckBox();
            this.fieldsVisibilityLinkLabel = new System.Windows.Forms.LinkLabel();
            this.groupBox14 = new System.Windows.Forms.GroupBox();
            this.numOfItemsToAnalyzeCombo = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.useFirstLineAsFieldNamesCheckBox = new System.Windows.Forms.CheckBox();
            this.showNamedRangesCheckbox = new System.Windows.Forms.CheckBox();
            this.groupBox10 = new System.Windows.Forms.GroupBox();
            this.btnCascadingTolerance = new System.Windows.Forms.Button();
            this.rbHybrid = new System.Windows.Forms.RadioButton();
            this.rbCentroid = new System.Windows.Forms.RadioButton();
            this.rbBlockApportion = new System.Windows.Forms.RadioButton();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cmbDataFormat = new System.Windows.Forms.ComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.tabDriveTime = new System.Windows.Forms.TabPage();
            this.groupBox15 = new System.Windows.Forms.GroupBox();
            this.awayRadioButton = new System.Windows.Forms.RadioButton();
            this.towardRadioButton = new System.Windows.Forms.RadioButton();
            this.timeOfDayButton = new System.Windows.Forms.Button();
            this.restrictionsCheckedListBox = new System.Windows.Forms.CheckedListBox();
            this.label19 = new System.Windows.Forms.Label();
            this.label20 = new System.Windows.Forms.Label();
            this.dtSpeedUnitsCbx = new System.Windows.Forms.ComboBox();
            this.dtDataGrid = new System.Windows.Forms.DataGrid();
            this.dataView = new System.Data.DataView();
            this.label14 = new System.Windows.Forms.Label();
            this.dtTemplateCbx = new System.Windows.Forms.ComboBox();
            this.groupDTAlgorithm = new System.Windows.Forms.GroupBox();
            this.cmbDT_AlgType = new System.Windows.Forms.ComboBox();
            this.groupBox18 = new System.Windows.Forms.GroupBox();
            this.cbTolDistUnits = new System.Windows.Forms.ComboBox();
            this.label17 = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.tbMaxTol = new System.Windows.Forms.TextBox();
            this.label15 = new System.Windows.Forms.Label();
            this.tbMinTol = new System.Windows.Forms.TextBox();
            this.lbErrorSpeedAccess = new System.Windows.Forms.Label();
            this.tabSegmentation = new System.Windows.Forms.TabPage();
            this.gbxSegDataLayer = new System.Windows.Forms.GroupBox();
            this.cmbSegmentationDataLayer = new System.Windows.Forms.ComboBox();
            this.m_gbSegmentation = new System.Windows.Forms.GroupBox();
            this.uniformRbt = new System.Windows.Forms.RadioButton();
            this.percentPenetrationRbt = new System.Windows.Forms.RadioButton();
            this.percentCompositionRbt = new System.Windows.Forms.RadioButton();
            this.label10 = new System.Windows.Forms.Label();
            this.m_cbFilterOutUnclassified = new System.Windows.Forms.CheckBox();
            this.gbxAggregation = new System.Windows.Forms.GroupBox();
            this.gpSummationMethodCtrl = new dalraRa.Controls.GPControls.GPSummationMethodCtrl();
            this.tabOnline = new System.Windows.Forms.TabPage();
            this.defaultOnlineDataHierarchyGB = new System.Windows.Forms.GroupBox();
            this.defaultOnlineDataHierarchyCB = new System.Windows.Forms.ComboBox();
            this.proxySettingsBtn = new System.Windows.Forms.Button();
            this.groupBox19 = new System.Windows.Forms.GroupBox();
            this.defaultGECountryCombobox = new dalraRa.Controls.Controls.SimpleFilterCombobox();
            this.hierarchiesCombo = new System.Windows.Forms.ComboBox();
            this.label21 = new System.Windows.Forms.Label();
            this.agoStatusLabel = new System.Windows.Forms.Label();
            this.hierarchiesComboLabel = new System.Windows.Forms.Label();
            this.baoCredentialsGroupBox = new System.Windows.Forms.GroupBox();
            this.passwordTextBox = new System.Windows.Forms.TextBox();
            this.loginTextBox = new System.Windows.Forms.TextBox();
            this.passwordLabel = new System.Windows.Forms.Label();
            this.loginLabel = new System.Windows.Forms.Label();
            this.dtDataTable = new System.Data.DataTable();
            this.speedDT = new System.Data.DataColumn();
            this.valueDT = new System.Data.DataColumn();
            this.dataSet = new System.Data.DataSet();
            this.OutputFolderDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.onlineDataBackgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.DTValue = new System.Windows.Forms.DataGridTextBoxColumn();
            this.DTName = new System.Windows.Forms.DataGridTextBoxColumn();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.tabControl1.SuspendLayout();
            this.tabGeneral.SuspendLayout();
            this.scriptLanguage.SuspendLayout();
            this.groupBox13.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.FolderGroup.SuspendLayout();
            this.CustStoreGroup.SuspendLayout();
            this.tabDataset.SuspendLayout();
            this.groupBox17.SuspendLayout();
            this.groupBox5.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.dataItemContextMenu.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.tabAnalyses.SuspendLayout();
            this.groupBox12.SuspendLayout();
            this.groupBox11.SuspendLayout();
            this.groupBox7.SuspendLayout();
            this.groupBox6.SuspendLayout();
            this.tabSR.SuspendLayout();
            this.groupBox16.SuspendLayout();
            this.generalizedDataGB.SuspendLayout();
            this.gbReportSettings.SuspendLayout();
            this.groupBox9.SuspendLayout();
            this.tabData.SuspendLayout();
            this.groupBox14.SuspendLayout();
            this.groupBox10.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.tabDriveTime.SuspendLayout();
            this.groupBox15.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtDataGrid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataView)).BeginInit();
            this.groupDTAlgorithm.SuspendLayout();
            this.groupBox18.SuspendLayout();
            this.tabSegmentation.SuspendLayout();
            this.gbxSegDataLayer.SuspendLayout();
            this.m_gbSegmentation.SuspendLayout();
            this.gbxAggregation.SuspendLayout();
            this.tabOnline.SuspendLayout();
            this.defaultOnlineDataHierarchyGB.SuspendLayout();
            this.groupBox19.SuspendLayout();
            this.baoCredentialsGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtDataTable)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataSet)).BeginInit();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            resources.ApplyResources(this.tabControl1, "tabControl1");
            this.tabControl1.Controls.Add(this.tabGeneral);
            this.tabControl1.Controls.Add(this.tabDataset);
            this.tabControl1.Controls.Add(this.tabAnalyses);
            this.tabControl1.Controls.Add(this.tabSR);
            this.tabControl1.Controls.Add(this.tabData);
            this.tabControl1.Controls.Add(this.tabDriveTime);
            this.tabControl1.Controls.Add(this.tabSegmentation);
            this.tabControl1.Controls.Add(this.tabOnline);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            // 
            // tabGeneral
            // 
            this.tabGeneral.Controls.Add(this.scriptLanguage);
            this.tabGeneral.Controls.Add(this.lblBuildNumber);
            this.tabGeneral.Controls.Add(this.groupBox13);
            this.tabGeneral.Controls.Add(this.groupBox3);
            this.tabGeneral.Controls.Add(this.FolderGroup);
            this.tabGeneral.Controls.Add(this.CustStoreGroup);
            resources.ApplyResources(this.tabGeneral, "tabGeneral");
            this.tabGeneral.Name = "tabGeneral";
            // 
            // scriptLanguage
            // 
            this.scriptLanguage.Controls.Add(this.pythonRB);
            this.scriptLanguage.Controls.Add(this.vbScriptRB);
            resources.ApplyResources(this.scriptLanguage, "scriptLanguage");
            this.scriptLanguage.Name = "scriptLanguage";
            this.scriptLanguage.TabStop = false;
            // 
            // pythonRB
            // 
            resources.ApplyResources(this.pythonRB, "pythonRB");
            this.pythonRB.Name = "pythonRB";
            this.pythonRB.TabStop = true;
            this.pythonRB.UseVisualStyleBackColor = true;
            // 
            // vbScriptRB
            // 
            resources.ApplyResources(this.vbScriptRB, "vbScriptRB");
            this.vbScriptRB.Name = "vbScriptRB";
            this.vbScriptRB.TabStop = true;
            this.vbScriptRB.UseVisualStyleBackColor = true;
            // 
            // lblBuildNumber
            // 
            resources.ApplyResources(this.lblBuildNumber, "lblBuildNumber");
            this.lblBuildNumber.Name = "lblBuildNumber";
            // 
            // groupBox13
            // 
            resources.ApplyResources(this.groupBox13, "groupBox13");
            this.groupBox13.Controls.Add(this.chkShowQuickStart);
            this.groupBox13.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox13.Name = "groupBox13";
            this.groupBox13.TabStop = false;
            // 
            // chkShowQuickStart
            // 
            resources.ApplyResources(this.chkShowQuickStart, "chkShowQuickStart");
            this.chkShowQuickStart.Name = "chkShowQuickStart";
            // 
            // groupBox3
            // 
            resources.ApplyResources(this.groupBox3, "groupBox3");
            this.groupBox3.Controls.Add(this.cbxDistanceUnits);
            this.groupBox3.Controls.Add(this.label8);
            this.groupBox3.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.TabStop = false;
            // 
            // cbxDistanceUnits
            // 
            this.cbxDistanceUnits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.cbxDistanceUnits, "cbxDistanceUnits");
            this.cbxDistanceUnits.Name = "cbxDistanceUnits";
            // 
            // label8
            // 
            resources.ApplyResources(this.label8, "label8");
            this.label8.Name = "label8";
            // 
            // FolderGroup
            // 
            resources.ApplyResources(this.FolderGroup, "FolderGroup");
            this.FolderGroup.Controls.Add(this.tbOutputFolder);
            this.FolderGroup.Controls.Add(this.btnOutputFolder);
            this.FolderGroup.Controls.Add(this.checkMXD1);
            this.FolderGroup.Controls.Add(this.label5);
            this.FolderGroup.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.FolderGroup.Name = "FolderGroup";
            this.FolderGroup.TabStop = false;
            // 
            // tbOutputFolder
            // 
            resources.ApplyResources(this.tbOutputFolder, "tbOutputFolder");
            this.tbOutputFolder.Name = "tbOutputFolder";
            // 
            // btnOutputFolder
            // 
            resources.ApplyResources(this.btnOutputFolder, "btnOutputFolder");
            this.btnOutputFolder.Name = "btnOutputFolder";
            this.btnOutputFolder.Click += new System.EventHandler(this.btnOutputFolder_Click);
            // 
            // checkMXD1
            // 
            resources.ApplyResources(this.checkMXD1, "checkMXD1");
            this.checkMXD1.Name = "checkMXD1";
            this.checkMXD1.UseVisualStyleBackColor = true;
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // CustStoreGroup
            // 
            resources.ApplyResources(this.CustStoreGroup, "CustStoreGroup");
            this.CustStoreGroup.Controls.Add(this.tbPluralStoreAlias);
            this.CustStoreGroup.Controls.Add(this.tbPluralCustomerAlias);
            this.CustStoreGroup.Controls.Add(this.tbStoreAlias);
            this.CustStoreGroup.Controls.Add(this.label4);
            this.CustStoreGroup.Controls.Add(this.tbCustomerAlias);
            this.CustStoreGroup.Controls.Add(this.label2);
            this.CustStoreGroup.Controls.Add(this.label1);
            this.CustStoreGroup.Controls.Add(this.label3);
            this.CustStoreGroup.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.CustStoreGroup.Name = "CustStoreGroup";
            this.CustStoreGroup.TabStop = false;
            // 
            // tbPluralStoreAlias
            // 
            resources.ApplyResources(this.tbPluralStoreAlias, "tbPluralStoreAlias");
            this.tbPluralStoreAlias.Name = "tbPluralStoreAlias";
            // 
            // tbPluralCustomerAlias
            // 
            resources.ApplyResources(this.tbPluralCustomerAlias, "tbPluralCustomerAlias");
            this.tbPluralCustomerAlias.Name = "tbPluralCustomerAlias";
            // 
            // tbStoreAlias
            // 
            resources.ApplyResources(this.tbStoreAlias, "tbStoreAlias");
            this.tbStoreAlias.Name = "tbStoreAlias";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // tbCustomerAlias
            // 
            resources.ApplyResources(this.tbCustomerAlias, "tbCustomerAlias");
            this.tbCustomerAlias.Name = "tbCustomerAlias";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // tabDataset
            // 
            this.tabDataset.Controls.Add(this.groupBox17);
            this.tabDataset.Controls.Add(this.groupBox5);
            this.tabDataset.Controls.Add(this.groupBox4);
            this.tabDataset.Controls.Add(this.groupBox2);
            resources.ApplyResources(this.tabDataset, "tabDataset");
            this.tabDataset.Name = "tabDataset";
            // 
            // groupBox17
            // 
            resources.ApplyResources(this.groupBox17, "groupBox17");
            this.groupBox17.Controls.Add(this.btNwOpen);
            this.groupBox17.Controls.Add(this.cmbStreets);
            this.groupBox17.Name = "groupBox17";
            this.groupBox17.TabStop = false;
            // 
            // btNwOpen
            // 
            resources.ApplyResources(this.btNwOpen, "btNwOpen");
            this.btNwOpen.Name = "btNwOpen";
            this.btNwOpen.Click += new System.EventHandler(this.btNwOpen_Click);
            // 
            // cmbStreets
            // 
            this.cmbStreets.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.cmbStreets, "cmbStreets");
            this.cmbStreets.Name = "cmbStreets";
            this.cmbStreets.SelectedIndexChanged += new System.EventHandler(this.cmbStreets_SelectedIndexChanged);
            this.cmbStreets.KeyDown += new System.Windows.Forms.KeyEventHandler(this.cmbStreets_KeyDown);
            this.cmbStreets.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cmbStreets_KeyPress);
            this.cmbStreets.KeyUp += new System.Windows.Forms.KeyEventHandler(this.cmbStreets_KeyUp);
            this.cmbStreets.MouseLeave += new System.EventHandler(this.cmbStreets_MouseLeave);
            this.cmbStreets.MouseHover += new System.EventHandler(this.cmbStreets_MouseHover);
            // 
            // groupBox5
            // 
            resources.ApplyResources(this.groupBox5, "groupBox5");
            this.groupBox5.Controls.Add(this.label9);
            this.groupBox5.Controls.Add(this.cmbCurrentDataset);
            this.groupBox5.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.TabStop = false;
            // 
            // label9
            // 
            resources.ApplyResources(this.label9, "label9");
            this.label9.Name = "label9";
            // 
            // cmbCurrentDataset
            // 
            this.cmbCurrentDataset.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.cmbCurrentDataset, "cmbCurrentDataset");
            this.cmbCurrentDataset.Name = "cmbCurrentDataset";
            this.cmbCurrentDataset.SelectedIndexChanged += new System.EventHandler(this.cmbCurrentDataset_SelectedIndexChanged);
            // 
            // groupBox4
            // 
            resources.ApplyResources(this.groupBox4, "groupBox4");
            this.groupBox4.Controls.Add(this.lvDataComponents);
            this.groupBox4.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.TabStop = false;
            // 
            // lvDataComponents
            // 
            resources.ApplyResources(this.lvDataComponents, "lvDataComponents");
            this.lvDataComponents.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colHName,
            this.colHLocation});
            this.lvDataComponents.ContextMenuStrip = this.dataItemContextMenu;
            this.lvDataComponents.FullRowSelect = true;
            this.lvDataComponents.GridLines = true;
            this.lvDataComponents.MultiSelect = false;
            this.lvDataComponents.Name = "lvDataComponents";
            this.lvDataComponents.UseCompatibleStateImageBehavior = false;
            this.lvDataComponents.View = System.Windows.Forms.View.Details;
            this.lvDataComponents.DoubleClick += new System.EventHandler(this.lvDataComponents_DoubleClick);
            this.lvDataComponents.MouseLeave += new System.EventHandler(this.lvDataComponents_MouseLeave);
            this.lvDataComponents.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lvDataComponents_MouseMove);
            this.lvDataComponents.Resize += new System.EventHandler(this.lvDataComponents_Resize);
            // 
            // colHName
            // 
            resources.ApplyResources(this.colHName, "colHName");
            // 
            // colHLocation
            // 
            resources.ApplyResources(this.colHLocation, "colHLocation");
            // 
            // dataItemContextMenu
            // 
            this.dataItemContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.deleteDataItemToolStripMenuItem});
            this.dataItemContextMenu.Name = "dataItemContextMenu";
            resources.ApplyResources(this.dataItemContextMenu, "dataItemContextMenu");
            this.dataItemContextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.dataItemContextMenu_Opening);
            // 
            // deleteDataItemToolStripMenuItem
            // 
            this.deleteDataItemToolStripMenuItem.Name = "deleteDataItemToolStripMenuItem";
            resources.ApplyResources(this.deleteDataItemToolStripMenuItem, "deleteDataItemToolStripMenuItem");
            this.deleteDataItemToolStripMenuItem.Click += new System.EventHandler(this.deleteDataItemToolStripMenuItem_Click);
            // 
            // groupBox2
            // 
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Controls.Add(this.cmbLocators);
            this.groupBox2.Controls.Add(this.label7);
            this.groupBox2.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // cmbLocators
            // 
            resources.ApplyResources(this.cmbLocators, "cmbLocators");
            this.cmbLocators.Application = null;
            this.cmbLocators.DatasetName = "";
            this.cmbLocators.Name = "cmbLocators";
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.Name = "label7";
            // 
            // tabAnalyses
            // 
            this.tabAnalyses.Controls.Add(this.groupBox12);
            this.tabAnalyses.Controls.Add(this.groupBox11);
            this.tabAnalyses.Controls.Add(this.groupBox7);
            this.tabAnalyses.Controls.Add(this.groupBox6);
            resources.ApplyResources(this.tabAnalyses, "tabAnalyses");
            this.tabAnalyses.Name = "tabAnalyses";
            // 
            // groupBox12
            // 
            resources.ApplyResources(this.groupBox12, "groupBox12");
            this.groupBox12.Controls.Add(this.chkGenerateBADefaultOutputPaths);
            this.groupBox12.Controls.Add(this.chkAttachStoreAttr);
            this.groupBox12.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox12.Name = "groupBox12";
            this.groupBox12.TabStop = false;
            // 
            // chkGenerateBADefaultOutputPaths
            // 
            resources.ApplyResources(this.chkGenerateBADefaultOutputPaths, "chkGenerateBADefaultOutputPaths");
            this.chkGenerateBADefaultOutputPaths.Name = "chkGenerateBADefaultOutputPaths";
            // 
            // chkAttachStoreAttr
            // 
            resources.ApplyResources(this.chkAttachStoreAttr, "chkAttachStoreAttr");
            this.chkAttachStoreAttr.Name = "chkAttachStoreAttr";
            this.chkAttachStoreAttr.CheckedChanged += new System.EventHandler(this.chkAttachStoreAttr_CheckedChanged);
            // 
            // groupBox11
            // 
            resources.ApplyResources(this.groupBox11, "groupBox11");
            this.groupBox11.Controls.Add(this.tbPenetrationRatiosMultiplier);
            this.groupBox11.Controls.Add(this.label13);
            this.groupBox11.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox11.Name = "groupBox11";
            this.groupBox11.TabStop = false;
            // 
            // tbPenetrationRatiosMultiplier
            // 
            resources.ApplyResources(this.tbPenetrationRatiosMultiplier, "tbPenetrationRatiosMultiplier");
            this.tbPenetrationRatiosMultiplier.Name = "tbPenetrationRatiosMultiplier";
            // 
            // label13
            // 
            resources.ApplyResources(this.label13, "label13");
            this.label13.Name = "label13";
            // 
            // groupBox7
            // 
            resources.ApplyResources(this.groupBox7, "groupBox7");
            this.groupBox7.Controls.Add(this.chkFillAnalysisRings);
            this.groupBox7.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox7.Name = "groupBox7";
            this.groupBox7.TabStop = false;
            // 
            // chkFillAnalysisRings
            // 
            resources.ApplyResources(this.chkFillAnalysisRings, "chkFillAnalysisRings");
            this.chkFillAnalysisRings.Name = "chkFillAnalysisRings";
            // 
            // groupBox6
            // 
            resources.ApplyResources(this.groupBox6, "groupBox6");
            this.groupBox6.Controls.Add(this.label12);
            this.groupBox6.Controls.Add(this.rbDonotUpd);
            this.groupBox6.Controls.Add(this.rbUpdateAnGL);
            this.groupBox6.Controls.Add(this.rbUpdatePrjGL);
            this.groupBox6.Controls.Add(this.tbNameGL);
            this.groupBox6.Controls.Add(this.cbAddtoGL);
            this.groupBox6.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.TabStop = false;
            // 
            // label12
            // 
            resources.ApplyResources(this.label12, "label12");
            this.label12.Name = "label12";
            // 
            // rbDonotUpd
            // 
            resources.ApplyResources(this.rbDonotUpd, "rbDonotUpd");
            this.rbDonotUpd.Name = "rbDonotUpd";
            // 
            // rbUpdateAnGL
            // 
            resources.ApplyResources(this.rbUpdateAnGL, "rbUpdateAnGL");
            this.rbUpdateAnGL.Name = "rbUpdateAnGL";
            // 
            // rbUpdatePrjGL
            // 
            resources.ApplyResources(this.rbUpdatePrjGL, "rbUpdatePrjGL");
            this.rbUpdatePrjGL.Name = "rbUpdatePrjGL";
            // 
            // tbNameGL
            // 
            resources.ApplyResources(this.tbNameGL, "tbNameGL");
            this.tbNameGL.Name = "tbNameGL";
            // 
            // cbAddtoGL
            // 
            resources.ApplyResources(this.cbAddtoGL, "cbAddtoGL");
            this.cbAddtoGL.Name = "cbAddtoGL";
            this.cbAddtoGL.Click += new System.EventHandler(this.cbAddtoGL_Click);
            // 
            // tabSR
            // 
            this.tabSR.Controls.Add(this.preferOnlineDataCheckBox);
            this.tabSR.Controls.Add(this.displayCreditsCheckBox);
            this.tabSR.Controls.Add(this.showBarriersLayer);
            this.tabSR.Controls.Add(this.enableDatumCheckBox);
            this.tabSR.Controls.Add(this.groupBox16);
            this.tabSR.Controls.Add(this.chkApplyBASRToOpenedDoc);
            this.tabSR.Controls.Add(this.generalizedDataGB);
            this.tabSR.Controls.Add(this.gbReportSettings);
            this.tabSR.Controls.Add(this.groupBox9);
            resources.ApplyResources(this.tabSR, "tabSR");
            this.tabSR.Name = "tabSR";
            // 
            // preferOnlineDataCheckBox
            // 
            resources.ApplyResources(this.preferOnlineDataCheckBox, "preferOnlineDataCheckBox");
            this.preferOnlineDataCheckBox.Name = "preferOnlineDataCheckBox";
            this.preferOnlineDataCheckBox.UseVisualStyleBackColor = true;
            // 
            // displayCreditsCheckBox
            // 
            resources.ApplyResources(this.displayCreditsCheckBox, "displayCreditsCheckBox");
            this.displayCreditsCheckBox.Name = "displayCreditsCheckBox";
            // 
            // showBarriersLayer
            // 
            resources.ApplyResources(this.showBarriersLayer, "showBarriersLayer");
            this.showBarriersLayer.Name = "showBarriersLayer";
            // 
            // enableDatumCheckBox
            // 
            resources.ApplyResources(this.enableDatumCheckBox, "enableDatumCheckBox");
            this.enableDatumCheckBox.Name = "enableDatumCheckBox";
            // 
            // groupBox16
            // 
            resources.ApplyResources(this.groupBox16, "groupBox16");
            this.groupBox16.Controls.Add(this.cbQSTPlaySound);
            this.groupBox16.Controls.Add(this.chkApplyBASRToNewDoc);
            this.groupBox16.Name = "groupBox16";
            this.groupBox16.TabStop = false;
            // 
            // cbQSTPlaySound
            // 
            resources.ApplyResources(this.cbQSTPlaySound, "cbQSTPlaySound");
            this.cbQSTPlaySound.Checked = true;
            this.cbQSTPlaySound.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbQSTPlaySound.Name = "cbQSTPlaySound";
            this.cbQSTPlaySound.UseVisualStyleBackColor = true;
            // 
            // chkApplyBASRToNewDoc
            // 
            resources.ApplyResources(this.chkApplyBASRToNewDoc, "chkApplyBASRToNewDoc");
            this.chkApplyBASRToNewDoc.Name = "chkApplyBASRToNewDoc";
            // 
            // chkApplyBASRToOpenedDoc
            // 
            resources.ApplyResources(this.chkApplyBASRToOpenedDoc, "chkApplyBASRToOpenedDoc");
            this.chkApplyBASRToOpenedDoc.Name = "chkApplyBASRToOpenedDoc";
            // 
            // generalizedDataGB
            // 
            resources.ApplyResources(this.generalizedDataGB, "generalizedDataGB");
            this.generalizedDataGB.Controls.Add(this.useGeneralizedGeomChk);
            this.generalizedDataGB.Name = "generalizedDataGB";
            this.generalizedDataGB.TabStop = false;
            // 
            // useGeneralizedGeomChk
            // 
            resources.ApplyResources(this.useGeneralizedGeomChk, "useGeneralizedGeomChk");
            this.useGeneralizedGeomChk.Name = "useGeneralizedGeomChk";
            this.useGeneralizedGeomChk.UseVisualStyleBackColor = true;
            this.useGeneralizedGeomChk.CheckedChanged += new System.EventHandler(this.useGeneralizedGeomChk_CheckedChanged);
            // 
            // gbReportSettings
            // 
            resources.ApplyResources(this.gbReportSettings, "gbReportSettings");
            this.gbReportSettings.Controls.Add(this.userNameTextBox);
            this.gbReportSettings.Controls.Add(this.userNameLabel);
            this.gbReportSettings.Controls.Add(this.reportStyleComboBox);
            this.gbReportSettings.Controls.Add(this.reportStyleLabel);
            this.gbReportSettings.Controls.Add(this.reportTemplatesCombo);
            this.gbReportSettings.Controls.Add(this.label18);
            this.gbReportSettings.Controls.Add(this.cbCloudsCheck);
            this.gbReportSettings.Name = "gbReportSettings";
            this.gbReportSettings.TabStop = false;
            // 
            // userNameTextBox
            // 
            resources.ApplyResources(this.userNameTextBox, "userNameTextBox");
            this.userNameTextBox.Name = "userNameTextBox";
            // 
            // userNameLabel
            // 
            resources.ApplyResources(this.userNameLabel, "userNameLabel");
            this.userNameLabel.Name = "userNameLabel";
            // 
            // reportStyleComboBox
            // 
            this.reportStyleComboBox.DisplayMember = "Alias";
            this.reportStyleComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.reportStyleComboBox.FormattingEnabled = true;
            resources.ApplyResources(this.reportStyleComboBox, "reportStyleComboBox");
            this.reportStyleComboBox.Name = "reportStyleComboBox";
            this.reportStyleComboBox.Selected = null;
            // 
            // reportStyleLabel
            // 
            resources.ApplyResources(this.reportStyleLabel, "reportStyleLabel");
            this.reportStyleLabel.Name = "reportStyleLabel";
            // 
            // reportTemplatesCombo
            // 
            this.reportTemplatesCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.reportTemplatesCombo.FormattingEnabled = true;
            resources.ApplyResources(this.reportTemplatesCombo, "reportTemplatesCombo");
            this.reportTemplatesCombo.Name = "reportTemplatesCombo";
            // 
            // label18
            // 
            resources.ApplyResources(this.label18, "label18");
            this.label18.Name = "label18";
            // 
            // cbCloudsCheck
            // 
            resources.ApplyResources(this.cbCloudsCheck, "cbCloudsCheck");
            this.cbCloudsCheck.Name = "cbCloudsCheck";
            this.cbCloudsCheck.UseVisualStyleBackColor = true;
            // 
            // groupBox9
            // 
            resources.ApplyResources(this.groupBox9, "groupBox9");
            this.groupBox9.Controls.Add(this.chkUpdateSR);
            this.groupBox9.Controls.Add(this.chkAutoProjWarning);
            this.groupBox9.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox9.Name = "groupBox9";
            this.groupBox9.TabStop = false;
            // 
            // chkUpdateSR
            // 
            resources.ApplyResources(this.chkUpdateSR, "chkUpdateSR");
            this.chkUpdateSR.Name = "chkUpdateSR";
            this.chkUpdateSR.CheckedChanged += new System.EventHandler(this.chkUpdateSR_CheckedChanged);
            // 
            // chkAutoProjWarning
            // 
            resources.ApplyResources(this.chkAutoProjWarning, "chkAutoProjWarning");
            this.chkAutoProjWarning.Name = "chkAutoProjWarning";
            // 
            // tabData
            // 
            this.tabData.Controls.Add(this.alternativeAliasesCombobox);
            this.tabData.Controls.Add(this.useAlternativeAliasesCheckbox);
            this.tabData.Controls.Add(this.fieldsVisibilityLinkLabel);
            this.tabData.Controls.Add(this.groupBox14);
            this.tabData.Controls.Add(this.groupBox10);
            this.tabData.Controls.Add(this.groupBox1);
            resources.ApplyResources(this.tabData, "tabData");
            this.tabData.Name = "tabData";
            // 
            // alternativeAliasesCombobox
            // 
            this.alternativeAliasesCombobox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.alternativeAliasesCombobox.FormattingEnabled = true;
            resources.ApplyResources(this.alternativeAliasesCombobox, "alternativeAliasesCombobox");
            this.alternativeAliasesCombobox.Name = "alternativeAliasesCombobox";
            // 
            // useAlternativeAliasesCheckbox
            // 
            resources.ApplyResources(this.useAlternativeAliasesCheckbox, "useAlternativeAliasesCheckbox");
            this.useAlternativeAliasesCheckbox.Name = "useAlternativeAliasesCheckbox";
            this.useAlternativeAliasesCheckbox.UseVisualStyleBackColor = true;
            this.useAlternativeAliasesCheckbox.CheckedChanged += new System.EventHandler(this.useAlternativeAliasesCheckbox_CheckedChanged);
            // 
            // fieldsVisibilityLinkLabel
            // 
            resources.ApplyResources(this.fieldsVisibilityLinkLabel, "fieldsVisibilityLinkLabel");
            this.fieldsVisibilityLinkLabel.Name = "fieldsVisibilityLinkLabel";
            this.fieldsVisibilityLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.fieldsVisibilityLinkLabel_LinkClicked);
            // 
            // groupBox14
            // 
            resources.ApplyResources(this.groupBox14, "groupBox14");
            this.groupBox14.Controls.Add(this.numOfItemsToAnalyzeCombo);
            this.groupBox14.Controls.Add(this.label11);
            this.groupBox14.Controls.Add(this.useFirstLineAsFieldNamesCheckBox);
            this.groupBox14.Controls.Add(this.showNamedRangesCheckbox);
            this.groupBox14.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox14.Name = "groupBox14";
            this.groupBox14.TabStop = false;
            // 
            // numOfItemsToAnalyzeCombo
            // 
            this.numOfItemsToAnalyzeCombo.Items.AddRange(new object[] {
            resources.GetString("numOfItemsToAnalyzeCombo.Items"),
            resources.GetString("numOfItemsToAnalyzeCombo.Items1"),
            resources.GetString("numOfItemsToAnalyzeCombo.Items2"),
            resources.GetString("numOfItemsToAnalyzeCombo.Items3"),
            resources.GetString("numOfItemsToAnalyzeCombo.Items4"),
            resources.GetString("numOfItemsToAnalyzeCombo.Items5"),
            resources.GetString("numOfItemsToAnalyzeCombo.Items6")});
            resources.ApplyResources(this.numOfItemsToAnalyzeCombo, "numOfItemsToAnalyzeCombo");
            this.numOfItemsToAnalyzeCombo.Name = "numOfItemsToAnalyzeCombo";
            this.numOfItemsToAnalyzeCombo.TextChanged += new System.EventHandler(this.numOfItemsToAnalyzeCombo_TextChanged);
            // 
            // label11
            // 
            resources.ApplyResources(this.label11, "label11");
            this.label11.Name = "label11";
            // 
            // useFirstLineAsFieldNamesCheckBox
            // 
            resources.ApplyResources(this.useFirstLineAsFieldNamesCheckBox, "useFirstLineAsFieldNamesCheckBox");
            this.useFirstLineAsFieldNamesCheckBox.Name = "useFirstLineAsFieldNamesCheckBox";
            // 
            // showNamedRangesCheckbox
            // 
            resources.ApplyResources(this.showNamedRangesCheckbox, "showNamedRangesCheckbox");
            this.showNamedRangesCheckbox.Name = "showNamedRangesCheckbox";
            // 
            // groupBox10
            // 
            resources.ApplyResources(this.groupBox10, "groupBox10");
            this.groupBox10.Controls.Add(this.btnCascadingTolerance);
            this.groupBox10.Controls.Add(this.rbHybrid);
            this.groupBox10.Controls.Add(this.rbCentroid);
            this.groupBox10.Controls.Add(this.rbBlockApportion);
            this.groupBox10.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox10.Name = "groupBox10";
            this.groupBox10.TabStop = false;
            // 
            // btnCascadingTolerance
            // 
            resources.ApplyResources(this.btnCascadingTolerance, "btnCascadingTolerance");
            this.btnCascadingTolerance.Name = "btnCascadingTolerance";
            this.btnCascadingTolerance.Click += new System.EventHandler(this.btnCascadingTolerance_Click);
            // 
            // rbHybrid
            // 
            this.rbHybrid.Checked = true;
            resources.ApplyResources(this.rbHybrid, "rbHybrid");
            this.rbHybrid.Name = "rbHybrid";
            this.rbHybrid.TabStop = true;
            // 
            // rbCentroid
            // 
            resources.ApplyResources(this.rbCentroid, "rbCentroid");
            this.rbCentroid.Name = "rbCentroid";
            // 
            // rbBlockApportion
            // 
            resources.ApplyResources(this.rbBlockApportion, "rbBlockApportion");
            this.rbBlockApportion.Name = "rbBlockApportion";
            // 
            // groupBox1
            // 
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Controls.Add(this.cmbDataFormat);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // cmbDataFormat
            // 
            this.cmbDataFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.cmbDataFormat, "cmbDataFormat");
            this.cmbDataFormat.Name = "cmbDataFormat";
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";
            // 
            // tabDriveTime
            // 
            this.tabDriveTime.Controls.Add(this.groupBox15);
            this.tabDriveTime.Controls.Add(this.timeOfDayButton);
            this.tabDriveTime.Controls.Add(this.restrictionsCheckedListBox);
            this.tabDriveTime.Controls.Add(this.label19);
            this.tabDriveTime.Controls.Add(this.label20);
            this.tabDriveTime.Controls.Add(this.dtSpeedUnitsCbx);
            this.tabDriveTime.Controls.Add(this.dtDataGrid);
            this.tabDriveTime.Controls.Add(this.label14);
            this.tabDriveTime.Controls.Add(this.dtTemplateCbx);
            this.tabDriveTime.Controls.Add(this.groupDTAlgorithm);
            this.tabDriveTime.Controls.Add(this.groupBox18);
            this.tabDriveTime.Controls.Add(this.lbErrorSpeedAccess);
            resources.ApplyResources(this.tabDriveTime, "tabDriveTime");
            this.tabDriveTime.Name = "tabDriveTime";
            // 
            // groupBox15
            // 
            this.groupBox15.Controls.Add(this.awayRadioButton);
            this.groupBox15.Controls.Add(this.towardRadioButton);
            resources.ApplyResources(this.groupBox15, "groupBox15");
            this.groupBox15.Name = "groupBox15";
            this.groupBox15.TabStop = false;
            // 
            // awayRadioButton
            // 
            resources.ApplyResources(this.awayRadioButton, "awayRadioButton");
            this.awayRadioButton.Name = "awayRadioButton";
            this.awayRadioButton.UseVisualStyleBackColor = true;
            // 
            // towardRadioButton
            // 
            this.towardRadioButton.Checked = true;
            resources.ApplyResources(this.towardRadioButton, "towardRadioButton");
            this.towardRadioButton.Name = "towardRadioButton";
            this.towardRadioButton.TabStop = true;
            this.towardRadioButton.UseVisualStyleBackColor = true;
            // 
            // timeOfDayButton
            // 
            resources.ApplyResources(this.timeOfDayButton, "timeOfDayButton");
            this.timeOfDayButton.Name = "timeOfDayButton";
            this.timeOfDayButton.UseVisualStyleBackColor = true;
            this.timeOfDayButton.EnabledChanged += new System.EventHandler(this.timeOfDayButton_EnabledChanged);
            this.timeOfDayButton.Click += new System.EventHandler(this.timeOfDayButton_Click);
            // 
            // restrictionsCheckedListBox
            // 
            this.restrictionsCheckedListBox.CheckOnClick = true;
            this.restrictionsCheckedListBox.FormattingEnabled = true;
            resources.ApplyResources(this.restrictionsCheckedListBox, "restrictionsCheckedListBox");
            this.restrictionsCheckedListBox.Name = "restrictionsCheckedListBox";
            this.restrictionsCheckedListBox.MouseUp += new System.Windows.Forms.MouseEventHandler(this.restrictionsCheckedListBox_MouseUp);
            // 
            // label19
            // 
            resources.ApplyResources(this.label19, "label19");
            this.label19.Name = "label19";
            // 
            // label20
            // 
            resources.ApplyResources(this.label20, "label20");
            this.label20.Name = "label20";
            // 
            // dtSpeedUnitsCbx
            // 
            this.dtSpeedUnitsCbx.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.dtSpeedUnitsCbx, "dtSpeedUnitsCbx");
            this.dtSpeedUnitsCbx.Name = "dtSpeedUnitsCbx";
            this.dtSpeedUnitsCbx.SelectedIndexChanged += new System.EventHandler(this.dtSpeedUnitsCbx_SelectedIndexChanged);
            // 
            // dtDataGrid
            // 
            this.dtDataGrid.BackgroundColor = System.Drawing.SystemColors.Window;
            this.dtDataGrid.CaptionVisible = false;
            this.dtDataGrid.DataMember = "";
            this.dtDataGrid.DataSource = this.dataView;
            this.dtDataGrid.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            resources.ApplyResources(this.dtDataGrid, "dtDataGrid");
            this.dtDataGrid.Name = "dtDataGrid";
            this.dtDataGrid.PreferredColumnWidth = 80;
            this.dtDataGrid.RowHeadersVisible = false;
            this.dtDataGrid.RowHeaderWidth = 80;
            // 
            // dataView
            // 
            this.dataView.AllowDelete = false;
            this.dataView.AllowNew = false;
            // 
            // label14
            // 
            resources.ApplyResources(this.label14, "label14");
            this.label14.Name = "label14";
            // 
            // dtTemplateCbx
            // 
            this.dtTemplateCbx.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.dtTemplateCbx, "dtTemplateCbx");
            this.dtTemplateCbx.Name = "dtTemplateCbx";
            this.dtTemplateCbx.SelectedIndexChanged += new System.EventHandler(this.dtTemplateCbx_SelectedIndexChanged);
            // 
            // groupDTAlgorithm
            // 
            resources.ApplyResources(this.groupDTAlgorithm, "groupDTAlgorithm");
            this.groupDTAlgorithm.Controls.Add(this.cmbDT_AlgType);
            this.groupDTAlgorithm.Name = "groupDTAlgorithm";
            this.groupDTAlgorithm.TabStop = false;
            // 
            // cmbDT_AlgType
            // 
            this.cmbDT_AlgType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDT_AlgType.FormattingEnabled = true;
            resources.ApplyResources(this.cmbDT_AlgType, "cmbDT_AlgType");
            this.cmbDT_AlgType.Name = "cmbDT_AlgType";
            this.cmbDT_AlgType.SelectedIndexChanged += new System.EventHandler(this.cmbDT_AlgType_SelectedIndexChanged);
            // 
            // groupBox18
            // 
            resources.ApplyResources(this.groupBox18, "groupBox18");
            this.groupBox18.Controls.Add(this.cbTolDistUnits);
            this.groupBox18.Controls.Add(this.label17);
            this.groupBox18.Controls.Add(this.label16);
            this.groupBox18.Controls.Add(this.tbMaxTol);
            this.groupBox18.Controls.Add(this.label15);
            this.groupBox18.Controls.Add(this.tbMinTol);
            this.groupBox18.Name = "groupBox18";
            this.groupBox18.TabStop = false;
            // 
            // cbTolDistUnits
            // 
            this.cbTolDistUnits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbTolDistUnits.FormattingEnabled = true;
            resources.ApplyResources(this.cbTolDistUnits, "cbTolDistUnits");
            this.cbTolDistUnits.Name = "cbTolDistUnits";
            // 
            // label17
            // 
            resources.ApplyResources(this.label17, "label17");
            this.label17.Name = "label17";
            // 
            // label16
            // 
            resources.ApplyResources(this.label16, "label16");
            this.label16.Name = "label16";
            // 
            // tbMaxTol
            // 
            resources.ApplyResources(this.tbMaxTol, "tbMaxTol");
            this.tbMaxTol.Name = "tbMaxTol";
            this.tbMaxTol.Leave += new System.EventHandler(this.tbMaxTol_Leave);
            // 
            // label15
            // 
            resources.ApplyResources(this.label15, "label15");
            this.label15.Name = "label15";
            // 
            // tbMinTol
            // 
            resources.ApplyResources(this.tbMinTol, "tbMinTol");
            this.tbMinTol.Name = "tbMinTol";
            this.tbMinTol.Leave += new System.EventHandler(this.tbMinTol_Leave);
            // 
            // lbErrorSpeedAccess
            // 
            resources.ApplyResources(this.lbErrorSpeedAccess, "lbErrorSpeedAccess");
            this.lbErrorSpeedAccess.ForeColor = System.Drawing.Color.Black;
            this.lbErrorSpeedAccess.Name = "lbErrorSpeedAccess";
            // 
            // tabSegmentation
            // 
            this.tabSegmentation.BackColor = System.Drawing.SystemColors.Control;
            this.tabSegmentation.Controls.Add(this.gbxSegDataLayer);
            this.tabSegmentation.Controls.Add(this.m_gbSegmentation);
            this.tabSegmentation.Controls.Add(this.gbxAggregation);
            resources.ApplyResources(this.tabSegmentation, "tabSegmentation");
            this.tabSegmentation.Name = "tabSegmentation";
            // 
            // gbxSegDataLayer
            // 
            resources.ApplyResources(this.gbxSegDataLayer, "gbxSegDataLayer");
            this.gbxSegDataLayer.Controls.Add(this.cmbSegmentationDataLayer);
            this.gbxSegDataLayer.Name = "gbxSegDataLayer";
            this.gbxSegDataLayer.TabStop = false;
            // 
            // cmbSegmentationDataLayer
            // 
            this.cmbSegmentationDataLayer.FormattingEnabled = true;
            resources.ApplyResources(this.cmbSegmentationDataLayer, "cmbSegmentationDataLayer");
            this.cmbSegmentationDataLayer.Name = "cmbSegmentationDataLayer";
            // 
            // m_gbSegmentation
            // 
            resources.ApplyResources(this.m_gbSegmentation, "m_gbSegmentation");
            this.m_gbSegmentation.Controls.Add(this.uniformRbt);
            this.m_gbSegmentation.Controls.Add(this.percentPenetrationRbt);
            this.m_gbSegmentation.Controls.Add(this.percentCompositionRbt);
            this.m_gbSegmentation.Controls.Add(this.label10);
            this.m_gbSegmentation.Controls.Add(this.m_cbFilterOutUnclassified);
            this.m_gbSegmentation.Name = "m_gbSegmentation";
            this.m_gbSegmentation.TabStop = false;
            // 
            // uniformRbt
            // 
            resources.ApplyResources(this.uniformRbt, "uniformRbt");
            this.uniformRbt.Checked = true;
            this.uniformRbt.Name = "uniformRbt";
            this.uniformRbt.TabStop = true;
            this.uniformRbt.UseVisualStyleBackColor = true;
            // 
            // percentPenetrationRbt
            // 
            resources.ApplyResources(this.percentPenetrationRbt, "percentPenetrationRbt");
            this.percentPenetrationRbt.Name = "percentPenetrationRbt";
            this.percentPenetrationRbt.UseVisualStyleBackColor = true;
            // 
            // percentCompositionRbt
            // 
            resources.ApplyResources(this.percentCompositionRbt, "percentCompositionRbt");
            this.percentCompositionRbt.Name = "percentCompositionRbt";
            this.percentCompositionRbt.UseVisualStyleBackColor = true;
            // 
            // label10
            // 
            resources.ApplyResources(this.label10, "label10");
            this.label10.Name = "label10";
            // 
            // m_cbFilterOutUnclassified
            // 
            resources.ApplyResources(this.m_cbFilterOutUnclassified, "m_cbFilterOutUnclassified");
            this.m_cbFilterOutUnclassified.Name = "m_cbFilterOutUnclassified";
            this.m_cbFilterOutUnclassified.UseVisualStyleBackColor = true;
            // 
            // gbxAggregation
            // 
            resources.ApplyResources(this.gbxAggregation, "gbxAggregation");
            this.gbxAggregation.Controls.Add(this.gpSummationMethodCtrl);
            this.gbxAggregation.Name = "gbxAggregation";
            this.gbxAggregation.TabStop = false;
            // 
            // gpSummationMethodCtrl
            // 
            this.gpSummationMethodCtrl.CheckedOption = 0;
            resources.ApplyResources(this.gpSummationMethodCtrl, "gpSummationMethodCtrl");
            this.gpSummationMethodCtrl.Name = "gpSummationMethodCtrl";
            // 
            // tabOnline
            // 
            this.tabOnline.BackColor = System.Drawing.SystemColors.Control;
            this.tabOnline.Controls.Add(this.defaultOnlineDataHierarchyGB);
            this.tabOnline.Controls.Add(this.proxySettingsBtn);
            this.tabOnline.Controls.Add(this.groupBox19);
            this.tabOnline.Controls.Add(this.baoCredentialsGroupBox);
            resources.ApplyResources(this.tabOnline, "tabOnline");
            this.tabOnline.Name = "tabOnline";
            // 
            // defaultOnlineDataHierarchyGB
            // 
            this.defaultOnlineDataHierarchyGB.Controls.Add(this.defaultOnlineDataHierarchyCB);
            resources.ApplyResources(this.defaultOnlineDataHierarchyGB, "defaultOnlineDataHierarchyGB");
            this.defaultOnlineDataHierarchyGB.Name = "defaultOnlineDataHierarchyGB";
            this.defaultOnlineDataHierarchyGB.TabStop = false;
            // 
            // defaultOnlineDataHierarchyCB
            // 
            this.defaultOnlineDataHierarchyCB.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.defaultOnlineDataHierarchyCB.FormattingEnabled = true;
            resources.ApplyResources(this.defaultOnlineDataHierarchyCB, "defaultOnlineDataHierarchyCB");
            this.defaultOnlineDataHierarchyCB.Name = "defaultOnlineDataHierarchyCB";
            // 
            // proxySettingsBtn
            // 
            resources.ApplyResources(this.proxySettingsBtn, "proxySettingsBtn");
            this.proxySettingsBtn.Name = "proxySettingsBtn";
            this.proxySettingsBtn.UseVisualStyleBackColor = true;
            this.proxySettingsBtn.Click += new System.EventHandler(this.proxySettingsBtn_Click);
            // 
            // groupBox19
            // 
            this.groupBox19.Controls.Add(this.defaultGECountryCombobox);
            this.groupBox19.Controls.Add(this.hierarchiesCombo);
            this.groupBox19.Controls.Add(this.label21);
            this.groupBox19.Controls.Add(this.agoStatusLabel);
            this.groupBox19.Controls.Add(this.hierarchiesComboLabel);
            resources.ApplyResources(this.groupBox19, "groupBox19");
            this.groupBox19.Name = "groupBox19";
            this.groupBox19.TabStop = false;
            // 
            // defaultGECountryCombobox
            // 
            resources.ApplyResources(this.defaultGECountryCombobox, "defaultGECountryCombobox");
            this.defaultGECountryCombobox.Name = "defaultGECountryCombobox";
            this.defaultGECountryCombobox.SelectedIndex = -1;
            this.defaultGECountryCombobox.SelectedName = "";
            this.defaultGECountryCombobox.OnSelectedItemChanged += new dalraRa.Controls.Controls.SimpleFilterCombobox.SelectedFieldChanged(this.defaultGECountryCombobox_SelectedIndexChanged);
            this.defaultGECountryCombobox.EnabledChanged += new System.EventHandler(this.defaultGECountryCombobox_EnabledChanged);
            // 
            // hierarchiesCombo
            // 
            this.hierarchiesCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.hierarchiesCombo.FormattingEnabled = true;
            resources.ApplyResources(this.hierarchiesCombo, "hierarchiesCombo");
            this.hierarchiesCombo.Name = "hierarchiesCombo";
            // 
            // label21
            // 
            resources.ApplyResources(this.label21, "label21");
            this.label21.Name = "label21";
            // 
            // agoStatusLabel
            // 
            resources.ApplyResources(this.agoStatusLabel, "agoStatusLabel");
            this.agoStatusLabel.Name = "agoStatusLabel";
            // 
            // hierarchiesComboLabel
            // 
            resources.ApplyResources(this.hierarchiesComboLabel, "hierarchiesComboLabel");
            this.hierarchiesComboLabel.Name = "hierarchiesComboLabel";
            // 
            // baoCredentialsGroupBox
            // 
            this.baoCredentialsGroupBox.Controls.Add(this.passwordTextBox);
            this.baoCredentialsGroupBox.Controls.Add(this.loginTextBox);
            this.baoCredentialsGroupBox.Controls.Add(this.passwordLabel);
            this.baoCredentialsGroupBox.Controls.Add(this.loginLabel);
            resources.ApplyResources(this.baoCredentialsGroupBox, "baoCredentialsGroupBox");
            this.baoCredentialsGroupBox.Name = "baoCredentialsGroupBox";
            this.baoCredentialsGroupBox.TabStop = false;
            // 
            // passwordTextBox
            // 
            resources.ApplyResources(this.passwordTextBox, "passwordTextBox");
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.UseSystemPasswordChar = true;
            // 
            // loginTextBox
            // 
            resources.ApplyResources(this.loginTextBox, "loginTextBox");
            this.loginTextBox.Name = "loginTextBox";
            // 
            // passwordLabel
            // 
            resources.ApplyResources(this.passwordLabel, "passwordLabel");
            this.passwordLabel.Name = "passwordLabel";
            // 
            // loginLabel
            // 
            resources.ApplyResources(this.loginLabel, "loginLabel");
            this.loginLabel.Name = "loginLabel";
            // 
            // dtDataTable
            // 
            this.dtDataTable.Columns.AddRange(new System.Data.DataColumn[] {
            this.speedDT,
            this.valueDT});
            this.dtDataTable.TableName = "DtDataTable";
            this.dtDataTable.RowChanged += new System.Data.DataRowChangeEventHandler(this.DTDataTable_RowChanged);
            // 
            // speedDT
            // 
            this.speedDT.ColumnName = "Name";
            this.speedDT.ReadOnly = true;
            // 
            // valueDT
            // 
            this.valueDT.ColumnName = "Value";
            this.valueDT.DataType = typeof(double);
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            resources.ApplyResources(this.errorProvider1, "errorProvider1");
            // 
            // dataSet
            // 
            this.dataSet.DataSetName = "NewDataSet";
            this.dataSet.Locale = new System.Globalization.CultureInfo("ru-RU");
            this.dataSet.Tables.AddRange(new System.Data.DataTable[] {
            this.dtDataTable});
            // 
            // onlineDataBackgroundWorker
            // 
            this.onlineDataBackgroundWorker.WorkerSupportsCancellation = true;
            this.onlineDataBackgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.onlineDataBackgroundWorker_DoWorkForGeoenrichmentCountriesCB);
            this.onlineDataBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.onlineDataBackgroundWorker_RunWorkerCompletedForForGeoenrichmentCountriesCB);
            // 
            // DTValue
            // 
            this.DTValue.Format = "";
            this.DTValue.FormatInfo = null;
            resources.ApplyResources(this.DTValue, "DTValue");
            // 
            // DTName
            // 
            this.DTName.Format = "";
            this.DTName.FormatInfo = null;
            resources.ApplyResources(this.DTName, "DTName");
            this.DTName.ReadOnly = true;
            // 
            // PreferencesPage
            // 
            this.Controls.Add(this.tabControl1);
            this.Name = "PreferencesPage";
            resources.ApplyResources(this, "$this");
            this.Load += new System.EventHandler(this.PreferencesPage_Load);
            this.tabControl1.ResumeLayout(false);
            this.tabGeneral.ResumeLayout(false);
            this.scriptLanguage.ResumeLayout(false);
            this.scriptLanguage.PerformLayout();
            this.groupBox13.ResumeLayout(false);
            this.groupBox13.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.FolderGroup.ResumeLayout(false);
            this.FolderGroup.PerformLayout();
            this.CustStoreGroup.ResumeLayout(false);
            this.CustStoreGroup.PerformLayout();
            this.tabDataset.ResumeLayout(false);
            this.groupBox17.ResumeLayout(false);
            this.groupBox5.ResumeLayout(false);
            this.groupBox4.ResumeLayout(false);
            this.dataItemContextMenu.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.tabAnalyses.ResumeLayout(false);
            this.groupBox12.ResumeLayout(false);
            this.groupBox11.ResumeLayout(false);
            this.groupBox11.PerformLayout();
            this.groupBox7.ResumeLayout(false);
            this.groupBox6.ResumeLayout(false);
            this.groupBox6.PerformLayout();
            this.tabSR.ResumeLayout(false);
            this.tabSR.PerformLayout();
            this.groupBox16.ResumeLayout(false);
            this.groupBox16.PerformLayout();
            this.generalizedDataGB.ResumeLayout(false);
            this.generalizedDataGB.PerformLayout();
            this.gbReportSettings.ResumeLayout(false);
            this.gbReportSettings.PerformLayout();
            this.groupBox9.ResumeLayout(false);
            this.tabData.ResumeLayout(false);
            this.tabData.PerformLayout();
            this.groupBox14.ResumeLayout(false);
            this.groupBox10.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.tabDriveTime.ResumeLayout(false);
            this.tabDriveTime.PerformLayout();
            this.groupBox15.ResumeLayout(false);
            this.groupBox15.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtDataGrid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataView)).EndInit();
            this.groupDTAlgorithm.ResumeLayout(false);
            this.groupBox18.ResumeLayout(false);
            this.groupBox18.PerformLayout();
            this.tabSegmentation.ResumeLayout(false);
            this.gbxSegDataLayer.ResumeLayout(false);
            this.m_gbSegmentation.ResumeLayout(false);
            this.m_gbSegmentation.PerformLayout();
            this.gbxAggregation.ResumeLayout(false);
            this.tabOnline.ResumeLayout(false);
            this.defaultOnlineDataHierarchyGB.ResumeLayout(false);
            this.groupBox19.ResumeLayout(false);
            this.groupBox19.PerformLayout();
            this.baoCredentialsGroupBox.ResumeLayout(false);
            this.baoCredentialsGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtDataTable)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataSet)).EndInit();
            this.ResumeLayout(false);
		}

	    /// <summary>
	    /// Disposing components releases the tooltip, the error provider and the data-item context
	    /// menu, which were created with that container.
	    /// </summary>
	    protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

	    /// <summary>
	    /// The view is bound before base.OnLoad raises Load, so PreferencesPage_Load runs before
	    /// the tabs are pruned below.
	    /// </summary>
	    protected override void OnLoad(EventArgs e)
	    {
	        // Rows added to dtDataTable later appear in dtDataGrid through this view.
	        dataView.Table = dtDataTable;

	        base.OnLoad(e);

            // With a dataset, tabs are only removed; without one, the tab set is rebuilt from a
            // fixed list.
            if (dalraRa.Common.DatasetUtilities.IsDatasetAvailable)
            {                
				// Without the segmentation task the segmentation tab is removed, and RestoreStatus
				// likewise skips the segmentation controls.
				if (!dalraRa.Common.DatasetUtilities.SegmentationTaskExists())
					tabControl1.TabPages.Remove(this.tabSegmentation);
                
                // hide GeneralizedData if value of HideGeneralizedData is "True"
                var ds = dalraRa.Common.DatasetUtilities.CurrentDataset;
                // Only the BAPreferences task can hide the generalized-data group; with no such
                // task or any failure while reading it, the group stays visible.
                var task = ds.Tasks.FindTaskByID("BAPreferences");
                if (task != null)
                {
                    try
                    {
                        var props = task.SimpleProperties;
                        var value = props.GetValueByName("HideGeneralizedData");
                        bool result = false;
                        // An unparsable value leaves the group visible.
                        if (Boolean.TryParse(value, out result))
                        {
                            generalizedDataGB.Visible = !result;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                //The default dataset isn't available.  Filter out controls that require it.

                tabControl1.TabPages.Clear();
                // Without a dataset, the spatial reference and segmentation tabs are left out, and
                // on the data tab the method group and alternative alias controls are hidden.
                tabControl1.TabPages.Add(tabGeneral);
                tabControl1.TabPages.Add(tabDataset);
                tabControl1.TabPages.Add(tabAnalyses);
                tabControl1.TabPages.Add(tabData);
                tabControl1.TabPages.Add(tabDriveTime);

                groupBox10.Visible = false;
                useAlternativeAliasesCheckbox.Visible = false;
                alternativeAliasesCombobox.Visible = false;

                // Added after the others, so the online tab stays last.
                tabControl1.TabPages.Add(tabOnline);
            }
	    }

	    /// <summary>
	    /// Only "true" and "True" count as on. "TRUE", a missing value or a non-string value count
	    /// as off.
	    /// </summary>
	    private bool IsPropertyOn(IBA9PropertySet globalProp, string text)
		{
			string js;
			js = globalProp.GetProperty(text) as string;
			return (js == "true" || js == "True");
		}

		/// <summary>
		/// Fills every control from global, dataset and persisted settings. m_insideRestoreStatus
		/// stays set for the whole call so that WarnAboutStreetHierarchy stays silent. The inner
		/// catch swallows any failure, so controls after the failing step keep their previous
		/// values.
		/// </summary>
		public void RestoreStatus(ESRI.ArcGIS.Framework.AppRef App)
		{  
			// Cleared first, so only changes made after this restore trigger the map refresh in
			// WriteStatus.
			m_needToRefreshMap = false;
			
			// A null App returns before any control is touched and before m_insideRestoreStatus is
			// raised.
			if (null == App)
				return;

            try
            {
              try
              {
                m_insideRestoreStatus = true;

                // Passed to UpdateDataset below; if the extension does not implement
                // IBA9Properties this is null and UpdateDataset returns without changing anything.
                IBA9Properties extension = dalraRa.Common.Utilities.GetBAExtension() as IBA9Properties;

                IBA9PropertySet gProp = dalraRa.Common.BAPropertiesUtilities.GetBAGlobalProperties();
                IBA9PropertySet dsProp = dalraRa.Common.BAPropertiesUtilities.GetCurrentDatasetProperties();

                // The streets network is read from the dataset when one is available and from the
                // global properties otherwise. ValidateStreetSource writes it to the same place.
                string streetsNetwork = (dalraRa.Common.DatasetUtilities.IsDatasetAvailable ? dsProp : gProp).GetProperty("StreetsNetwork") as string;
                
                // Fills cmbStreets; a candidate equal to the stored path is validated and
                // selected, which also runs cmbStreets_SelectedIndexChanged and through it
                // RestoreDT.
                SetAvailNetworks(streetsNetwork);

                if (dalraRa.Common.DatasetUtilities.IsDatasetAvailable)
                {
                    // Runs only with a dataset, because the drive-time sheet reads the current
                    // dataset's drive-time task.
                    this.RestoreDT();
                }

                IApplication app = App as IApplication;			
                this.cmbLocators.Application = app;
                // Pending messages run here while m_insideRestoreStatus is still raised, so
                // handlers they trigger see a restore in progress.
                System.Windows.Forms.Application.DoEvents();

                // Shows the runtime aliases, not the stored properties; WriteStatus stores the raw
                // text and sets these aliases from the trimmed text.
                tbCustomerAlias.Text = dalraRa.Common.RMW.CustomerAlias;
                tbStoreAlias.Text = dalraRa.Common.RMW.StoreAlias;

                tbPluralCustomerAlias.Text = dalraRa.Common.RMW.PluralCustomerAlias;
                tbPluralStoreAlias.Text = dalraRa.Common.RMW.PluralStoreAlias;

                m_outputFolder = gProp.GetProperty("RepositoryFolder") as string;
                // An unset or empty repository folder falls back to a fixed default path.
                if (m_outputFolder == null || "" == m_outputFolder)
                    m_outputFolder = @"C:\My Output Data";
                tbOutputFolder.Text = m_outputFolder;

                // Only the exact string "True" counts as on, which is what WriteStatus writes.
                m_useMXDProjectSetting = (gProp.GetProperty("UseMXDProjectSetting") as string) == "True";
                checkMXD1.Checked = m_useMXDProjectSetting;

                try
                {
                    // Any failure falls back to miles, the field's initial value.
                    m_distanceUnits = dalraRa.Common.WizardUtilities.GetDefaultUnits();
                }
                catch
                {
                    m_distanceUnits = esriUnits.esriMiles;
                }

                // The combo shows the language specific unit names and keeps the esriUnits value of each item.
                try
                {
                    // Binding a copy keeps this combo's selection independent of cbTolDistUnits,
                    // which binds the shared array itself; two combos bound to the same list in
                    // one binding context move together.
                    var distanceUnits = new dalraRa.Common.ListItem[dalraRa.Common.Utilities.DISTANCE_UNITS_WITH_NAMES.Length];
                    dalraRa.Common.Utilities.DISTANCE_UNITS_WITH_NAMES.CopyTo(distanceUnits, 0);

                    cbxDistanceUnits.DataSource = distanceUnits;
                    cbxDistanceUnits.DisplayMember = "Name";
                    cbxDistanceUnits.ValueMember = "Value";
                    // SelectedValue is matched against each item's Value, so the enum is cast to
                    // int; the empty catch leaves the combo as bound when that fails.
                    cbxDistanceUnits.SelectedValue = (int)m_distanceUnits;
                }
                catch
                {
                }

                try
                {
                    object v = dalraRa.Common.BARegistryUtilities.GetValue(
                        dalraRa.Common.RegistryRoots.LocalMachine,
                        @"Software\ESRI\" + ArcGIS.Product + @"\ArcMap\Settings\GettingStarted", "ShowStartup");
                    // A missing registry value turns the quick-start option off. Any positive
                    // value turns it on.
                    if (v == null)
                        m_showQuickStartDialog = false;
                    else
                        m_showQuickStartDialog = ((int)v > 0);
                }
                catch
                {
                }

                // The registry read above is wrapped in a catch, so on failure the checkbox shows
                // the field's previous value.
                chkShowQuickStart.Checked = m_showQuickStartDialog;

                // Anything other than Python selects the VBScript option.
                if (dalraRa.Common.Utilities.DefaultScriptLanguage == BACommonInterfacesLib.esriBAScriptLanguage.escriptPython)
                {
                    pythonRB.Checked = true;
                }
                else
                {
                    vbScriptRB.Checked = true;
                }
     
                if (dalraRa.Common.DatasetUtilities.IsDatasetAvailable)
                {                 
                    // Refreshes m_datasetID, the data-component list and the segmentation layer
                    // items for the current dataset, before the segmentation selection below looks
                    // them up.
                    UpdateDataset(extension, dalraRa.Common.DatasetUtilities.CurrentDataset);

                    // A missing or empty property is normalized to an empty string, which matches
                    // no layer ID.
                    m_segmentationLayer = dsProp.GetProperty("SegmentationDataLayer") as string;
                    if (m_segmentationLayer == null || "" == m_segmentationLayer)
                    {
                        m_segmentationLayer = "";
                    }

					if (dalraRa.Common.DatasetUtilities.SegmentationTaskExists())
					{
						try
						{
							// ComboItem equality uses only the ID, so a throw-away item with empty
							// text finds the stored layer by ID.
							cmbSegmentationDataLayer.SelectedIndex = cmbSegmentationDataLayer.Items.IndexOf(new ComboItem("", m_segmentationLayer));
							// If the stored ID is not listed, IndexOf gives -1, Items[-1] throws,
							// and the catch below picks the first layer.
							cmbSegmentationDataLayer.Text = ((ComboItem)cmbSegmentationDataLayer.Items[cmbSegmentationDataLayer.Items.IndexOf(new ComboItem ("", m_segmentationLayer))]).Text;    							
							
							//Throw exception if it's not the first time and not succeed in indexing. This will put the default value
							if (cmbSegmentationDataLayer.SelectedIndex == -1 && cmbSegmentationDataLayer.Items.Count>0)
								throw new System.Exception();
						}
						catch
						{
							cmbSegmentationDataLayer.SelectedIndex = 0;
							cmbSegmentationDataLayer.Text = ((ComboItem)cmbSegmentationDataLayer.Items[0]).Text;
						}
					}
					
					// The fallback applies when the property is missing or is not an integer.
					int aggregationMethod = 2;	//SUM is the default
					try 
					{
						aggregationMethod = int.Parse((string)gProp.GetProperty("DataAggregationMethod"));
					}
					catch 
					{
					}
					// CheckedOption takes the integer that WriteStatus stores from this same
					// control.
					this.gpSummationMethodCtrl.CheckedOption = aggregationMethod;

					IBA9PropertySet1 methodProp = dalraRa.Common.BAPropertiesUtilities.GetDemoCalcSettings();
					string demoCalcSearchModeStr = (string)methodProp.GetSubProperty("DemoCalcSettings", "MethodSelectionMode");
					// Any value other than the two named modes, including a missing one, selects
					// Hybrid. WriteStatus writes the same three strings.
					if (demoCalcSearchModeStr == "BlockApportionAlways")
						this.rbBlockApportion.Checked = true;
					else if(demoCalcSearchModeStr == "CentroidsInPolygonAlways")
						this.rbCentroid.Checked = true;
					else
						this.rbHybrid.Checked = true;

					try 
					{
						// bool.Parse accepts "True" and "False" in any case, which WriteStatus
						// writes with bool.ToString; a missing or unparsable value turns the
						// option on.
						m_updateSR = bool.Parse((string)gProp.GetProperty("UpdateSpatialReference"));
					} 
					catch 
					{
						m_updateSR = true;
					}

					this.chkUpdateSR.Checked = m_updateSR;

					try 
					{
						m_autoPrjWarining = bool.Parse((string)gProp.GetProperty("ShowAutoProjectionWarning"));
					} 
					catch 
					{
						m_autoPrjWarining = true;
					}

					this.chkAutoProjWarning.Checked = m_autoPrjWarining;

					try
					{
						// Report clouds follow the same rule: a missing or unparsable value shows
						// them.
						m_blShowClouds = bool.Parse((string)gProp.GetProperty("ShowReportClouds"));
					}
					catch
					{
						m_blShowClouds = true;
					}

					this.cbCloudsCheck.Checked = m_blShowClouds;

					// The error mark and enabled state are reset first, so an error from an
					// earlier restore does not stay once a BDS file exists.
					errorProvider1.SetError(reportTemplatesCombo, string.Empty);
					reportTemplatesCombo.Enabled = true;						

					// Result blocks the UI thread until the default BDS lookup completes.
					var bdsReference = new dalraRa.Common.DesktopBdsReference()
					{
						Text = new dalraRa.Common.DesktopBdsService().GetDefaultBds().Result.Text
					};

					var bdsPath = bdsReference.BdsFile;
					// Without an existing BDS file the template combo is disabled. WriteStatus
					// then skips saving the template.
					if (string.IsNullOrEmpty(bdsPath) || !File.Exists(bdsPath))
					{
						reportTemplatesCombo.Enabled = false;
						errorProvider1.SetError(reportTemplatesCombo, dalraRa.Common.RMW.GetStr("IDS_DATA_LAYER_NOT_FOUND", this));
					}
					else
					{   
						//Get previous selected template name
						try
						{
							// If the property is missing and reads as null, ToString throws and
							// the template name from an earlier restore is kept.
							dsProp = dalraRa.Common.BAPropertiesUtilities.GetCurrentDatasetProperties();
							m_peReportTemplate = dsProp.GetProperty("DefaultPEReportTemplate").ToString();
						}
						catch
						{}

						string[] templates = dalraRa.ReportingRuntime.ReportFrameworkUtilities.GetReportTemplates(bdsPath);
						// Clearing resets the selection to -1. A stored name that is not in the
						// list leaves nothing selected, and WriteStatus then saves no template.
						reportTemplatesCombo.Items.Clear();
						foreach (var name in templates)
						{
							reportTemplatesCombo.Items.Add(name);
						}

						if (reportTemplatesCombo.Items.Count > 0)
						{
							try
							{
								reportTemplatesCombo.SelectedItem = m_peReportTemplate;
							}
							catch
							{
								reportTemplatesCombo.SelectedIndex = 0;
							}
						}
						else 
						{
							reportTemplatesCombo.Enabled = false;
							errorProvider1.SetError(reportTemplatesCombo, dalraRa.Common.RMW.GetStr("IDS_NO_REPORT_TEMPLATES_FOUND", this));
						}
					}

					#region Default report style
					// A null style leaves the style combo's current selection unchanged.
					string defaultReportStyle = gProp.GetProperty("DefaultReportStyle") as string;
					if (defaultReportStyle != null)
					{
						reportStyleComboBox.Selected = defaultReportStyle;
					}

					userNameTextBox.Text = gProp.GetProperty("UserName") as string;
					#endregion

					#region SegmentationFilter

					if (dalraRa.Common.DatasetUtilities.SegmentationTaskExists())
					{
						// The enclosing check has confirmed that the segmentation task exists.
						BACommonInterfacesLib.IDSTask segTask = dalraRa.Common.DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation");
						BACommonInterfacesLib.IDSArrayProperty arrProp = segTask.ArrayProperties.GetPropertyByName("Filtered Clusters");
						// With no filtered clusters the filter option is hidden. WriteStatus then
						// saves the filter as off, because it requires the checkbox to be visible.
						if (arrProp == null || arrProp.Count == 0)	//This dataset doesn't have any filtered clusters.
						{
							m_cbFilterOutUnclassified.Visible = false;
							m_gbSegmentation.Visible = false;   //Hide the group box
						}
						else 
						{
							bool useFilter = false;
							try 
							{
								string s = (string)gProp.GetProperty("UseFilterForSegmentation");
								if (s == null || s.Length == 0) 
								{
									// The first read writes an explicit "False" to the global
									// properties, so later reads find a value.
									gProp.SetProperty("UseFilterForSegmentation", false.ToString());	//If this is the first time we put it as a global property and not the dataset's property.
									useFilter = false;
								}
								else
								{
									useFilter = bool.Parse(s);
								}
							} 
							catch 
							{
								useFilter = false;
							}
							m_cbFilterOutUnclassified.Checked = useFilter;
						}

						// An empty value or "Uniform" selects uniform bars, "PercComp" selects
						// composition, and anything else selects penetration. WriteStatus writes
						// "Uniform", "PercPen" or "PercComp".
						string chartBarWidthType = gProp.GetProperty("ChartBarWidthType").ToString();
						if (chartBarWidthType == "" || chartBarWidthType == "Uniform")
							uniformRbt.Checked = true;
						else if (chartBarWidthType == "PercComp")
							percentCompositionRbt.Checked = true;
						else
							percentPenetrationRbt.Checked = true;
					}

					#endregion SegmentationFilter

					#region Load generalized data flag
					
					// Uppercasing makes the check case-insensitive, matching the "True" or "False"
					// that WriteStatus writes with bool.ToString.
					string useGeneralizedStr = gProp.GetProperty("UseGeneralizedData").ToString().ToUpper();
					this.useGeneralizedGeomChk.Checked = (useGeneralizedStr == "TRUE");
					#endregion

                    #region Qualitative Site Testing
		
					// A missing or empty value, or one that bool.Parse rejects, leaves the sound
					// on.
					string strSound = (string)dalraRa.Common.BARegistryUtilities.GetGlobalProperty("QSTPlaySound");
					bool playSound = true;
					if (strSound != null && strSound.Length > 0) 
					{
						try 
						{
							playSound = bool.Parse(strSound);
						} 
						catch 
						{
						}
					}
					cbQSTPlaySound.Checked = playSound;
					#endregion
    
					#region Datum Check

					// Compared after uppercasing, like the generalized-data flag, because
					// WriteStatus stores bool.ToString text.
					string enableDatumCheckStr = gProp.GetProperty("EnableDatumCheck").ToString().ToUpper();
					this.enableDatumCheckBox.Checked = (enableDatumCheckStr == "TRUE");
					#endregion

					#region Network Barrier
                    
                    // The stored flag disables the barriers layer, so the checkbox shows its
                    // inverse. WriteStatus inverts it back.
                    string disableNetworkBarriersGroupLayerStr = gProp.GetProperty("DisableNetworkBarriersGroupLayer").ToString().ToUpper();
                    this.showBarriersLayer.Checked = (disableNetworkBarriersGroupLayerStr != "TRUE");
					#endregion

					#region Excel
					// restore the use of the first line as field names.
					bool use = this.IsPropertyOn(gProp, "ExcelUseFirstLineAsFieldNames");
					this.useFirstLineAsFieldNamesCheckBox.Checked = use;

					// Restore the showing of named ranges.
					bool show = this.IsPropertyOn(gProp, "ExcelShowNamedRanges");
					this.showNamedRangesCheckbox.Checked = show;

					// Restore the number of records to scan for field types.
					int numOfItemsToAnalyze = 100;
					try
					{
						// A missing value reads as null, int.Parse throws, and the count stays
						// 100.
						numOfItemsToAnalyze = int.Parse(gProp.GetProperty("ExcelNumOfRecordsToAnalyze") as string);
					}
					catch
					{
					}

					// Setting the text raises numOfItemsToAnalyzeCombo_TextChanged, which sets or
					// clears the error mark for it.
					this.numOfItemsToAnalyzeCombo.Text = numOfItemsToAnalyze.ToString();
					#endregion	// Excel
				}

                // Read outside the dataset block, so these two options and the data format restore
                // even without a dataset.
                displayCreditsCheckBox.Checked = dalraRa.Common.GlobalProperties.DisplayCreditsConsumption;
                preferOnlineDataCheckBox.Checked = dalraRa.Common.GlobalProperties.PreferOnlineData;

			    // Matches one of the format objects Init added; a format not in that list leaves
			    // no selection.
			    cmbDataFormat.SelectedItem = dalraRa.Common.BAOutputFormatTypes.GetCurrentFormat();

                #region Alternative Aliases

			    var availableAliasSets = dalraRa.Common.UtilitiesDesktop.GetAlternativeAliasSetNames();
                string aliasSetName = dalraRa.Common.GlobalProperties.AlternativeAliasSet;

			    if (availableAliasSets.Length == 0)
			    {
			        // With no alias sets the checkbox is unchecked and disabled, and the handler
			        // call below then disables the combo too.
			        useAlternativeAliasesCheckbox.Checked = false;
			        useAlternativeAliasesCheckbox.Enabled = false;
			    }
			    else
			    {
                    alternativeAliasesCombobox.Items.AddRange(availableAliasSets);

			        if (!string.IsNullOrEmpty(aliasSetName))
			        {
			            useAlternativeAliasesCheckbox.Checked = true;
			            try
			            {
			                alternativeAliasesCombobox.SelectedItem = aliasSetName;
			            }
			            catch
			            {
			                alternativeAliasesCombobox.SelectedIndex = 0;
			            }
			        }
			        else
			        {
			            useAlternativeAliasesCheckbox.Checked = false;
			            // With no stored set, the first set is preselected, but the combo stays
			            // disabled because the checkbox is off.
			            alternativeAliasesCombobox.SelectedIndex = 0;
			        }
			    }

			    // Called directly to sync the combo's enabled state, because setting Checked to
			    // its current value raises no event.
			    useAlternativeAliasesCheckbox_CheckedChanged(null, null);

			    #endregion

                #region Advanced
                // Reads lowercase or capitalized "true" as on, matching the lowercase text
                // WriteStatus writes.
                m_fillAnalysisRings = this.IsPropertyOn(gProp, "Analysis Transparent");
				chkFillAnalysisRings.Checked = m_fillAnalysisRings;

				// Anything other than the exact string "false", including a missing value, counts
				// as on.
				m_attachStoreAttributes = (gProp.GetProperty("AttachStoreAttributesToTradeAreas") as string != "false");
				chkAttachStoreAttr.Checked = m_attachStoreAttributes;

			    // Same rule as the store-attributes option: only the exact string "false" turns it
			    // off.
			    m_generateBAScratchWorkspace = (gProp.GetProperty("Use BA project folders as default output workspace") as string != "false");
			    chkGenerateBADefaultOutputPaths.Checked = m_generateBAScratchWorkspace;

				// The persisted value defaults to "true", and both "true" and "True" count as on.
				bool cbOn = ((string)dalraRa.Common.Utilities.GetPersistProperty(m_application, "AddToGroupLayer", "true") == "true" ||
					(string)dalraRa.Common.Utilities.GetPersistProperty(m_application, "AddToGroupLayer", "true") == "True");
				cbAddtoGL.Checked = cbOn;

				// Each variant has its own fallback group-layer name, used when no name is
				// persisted.
				dalraRa.Common.variantGL varGL = (dalraRa.Common.variantGL)dalraRa.Common.Utilities.GetPersistProperty(m_application, "GroupLayerVariant", dalraRa.Common.variantGL.STANDARD);
				// A variant outside the three cases leaves the radio buttons and the name box as
				// they were.
				switch (varGL) 
				{
					case dalraRa.Common.variantGL.PROJECT:
					{
						tbNameGL.Text = (string)dalraRa.Common.Utilities.GetPersistProperty(m_application, "GroupLayerName", dalraRa.Common.Utilities.GetProjectProperty(m_application));
						rbUpdatePrjGL.Checked = true;
						rbUpdateAnGL.Checked = false;
						rbDonotUpd.Checked = false;
						break;
					}
					case dalraRa.Common.variantGL.ANALYSIS:
					{
						tbNameGL.Text = (string)dalraRa.Common.Utilities.GetPersistProperty(m_application, "GroupLayerName", "Current Extent of Map");
						rbUpdatePrjGL.Checked = false;
						rbUpdateAnGL.Checked = true;
						rbDonotUpd.Checked = false;
						break;
					}
					case dalraRa.Common.variantGL.STANDARD:
					{
						tbNameGL.Text = (string)dalraRa.Common.Utilities.GetPersistProperty(m_application, "GroupLayerName", dalraRa.Common.RMW.GetStr("IDS_DEFAULT_GROUPLAYER", this));
						rbUpdatePrjGL.Checked = false;
						rbUpdateAnGL.Checked = false;
						rbDonotUpd.Checked = true;
						break;
					}
				}
				// Enables the variant radios and the name box only when adding to a group layer;
				// cbAddtoGL_Click does the same for user clicks.
				ChangeActive(cbAddtoGL.Checked);

				string multiplierValue = gProp.GetProperty("MarketPenetrationMultiplier") as string;
				// The fallback is used when the value is missing, not an integer or out of Int32
				// range. It is written with the invariant culture so that WriteStatus parses it
				// back the same way.
				int mVal = 100;
				try
				{
					mVal = int.Parse(multiplierValue);
				}
				catch (ArgumentNullException)
				{
					//MarketPenetrationMultiplier property not found, the default value is used.
				}
				catch (FormatException)
				{
					//Not an integer, the default value is used.
				}
				catch (OverflowException)
				{
					//In case of integer overflow, we use the default value
				}

				tbPenetrationRatiosMultiplier.Text = mVal.ToString(System.Globalization.CultureInfo.InvariantCulture);

		        string value = dalraRa.Common.RMW.GetStr("IDS_AGO_STATUS_OK", this);
                // Not signed in takes precedence over a non-organizational account; otherwise the
                // OK text stays.
                if (!dalraRa.Common.AGOUtilities.SignedIn)
                {
                    value = dalraRa.Common.RMW.GetStr("IDS_AGO_STATUS_NOT_SIGNED_IN", this);
                }
                else if (!dalraRa.Common.AGOUtilities.SignedInWithOrganizationalLevel2Account)
                {
                    value = dalraRa.Common.RMW.GetStr("IDS_MISSING_BAO_CREDENTIALS_NON_ORG", typeof(dalraRa.Common.Utilities));
                }
                bool portal = dalraRa.Common.AGOUtilities.PortalConsumeCredits;
                // The format string chosen depends on PortalConsumeCredits. The status text from
                // above fills its placeholder.
                string agoStatus = portal ? dalraRa.Common.RMW.GetStr("IDS_AGO_STATUS", this) : dalraRa.Common.RMW.GetStr("IDS_PORTAL_STATUS", this);
                agoStatusLabel.Text = string.Format(agoStatus, value);
                #endregion

		        dsProp = null;
		        extension = null;
		        gProp = null;
              }
              catch
              {
              }
            }
            finally
            {
                m_insideRestoreStatus = false;
            }
		}

		/// <summary>
		/// Returns true when DemographyDataDirs lists no folder; the parameter is not read.
		/// </summary>
		private bool noLocalData(IBA9PropertySet datasetProp)
		{
            return !dalraRa.Common.DatasetUtilities.DemographyDataDirs.Any();
		}

        /// <summary>
        /// The algorithm combo must be built first, because RestoreDTAlgType looks up indexes in
        /// m_solverId2Idx.
        /// </summary>
        private void RestoreDT()
        {
            this.InitDTAlgComboBox();
            this.RestoreDTAlgType();

			// Snap tolerances are global properties read through the extension of m_application.
			IBA9PropertySet driveTimeSettings = (dalraRa.Common.Utilities.GetBAExtension(this.m_application) as IBA9Properties).GlobalProperties;
			
			double snapToleranceMin = 0.0;
			try
			{
				snapToleranceMin = Double.Parse(driveTimeSettings.GetProperty("SnapToleranceMin").ToString());			
			}
			catch
			{
				snapToleranceMin = 0.0;
			}		
			this.tbMinTol.Text = snapToleranceMin.ToString();

			double snapToleranceMax = 0.0;
			try
			{
                snapToleranceMax = Double.Parse(driveTimeSettings.GetProperty("SnapToleranceMax").ToString());			
			}
			catch
			{
				// A missing or unparsable maximum falls back to 6; the minimum falls back to 0.
				snapToleranceMax = 6.0;
			}		
			this.tbMaxTol.Text = snapToleranceMax.ToString();
    
			int snapToleranceUnits = 5;
			try
			{
				snapToleranceUnits = Int32.Parse(driveTimeSettings.GetProperty("SnapToleranceUnits").ToString());			
			}
			catch
			{
				snapToleranceUnits = 5;
			}
            this.cbTolDistUnits.DataSource = dalraRa.Common.Utilities.DISTANCE_UNITS_WITH_NAMES;
            this.cbTolDistUnits.DisplayMember = "Name";
            this.cbTolDistUnits.ValueMember = "Value";
			// The units value is matched against the Value of the DISTANCE_UNITS_WITH_NAMES
			// entries. An unmatched value leaves the combo's own default.
			this.cbTolDistUnits.SelectedValue = snapToleranceUnits;

			// Direction is global and is restored even when no network is selected.
			bool direction = dalraRa.Common.GlobalProperties.DirectionTowardsFacility;
			towardRadioButton.Checked = direction;
			awayRadioButton.Checked = !direction;
			

			// With no network selected, the speed editor is hidden and the restrictions and
			// time-of-day values are left as they were.
			if (cmbStreets.SelectedItem == null)
			{
                EnableDriveTimeControls(false);
				return;
			}

			// Settings are loaded for the network path shown in the combo.
			m_dtSettings = new dalraRa.Common.DriveTimeSettings(cmbStreets.SelectedItem.ToString());
			m_dtSettings.LoadSettings();
			// Must follow LoadSettings, because the sheet reads m_dtSettings.Directory and the
			// network's current speeds from this object.
			this.InitDriveTimeSheet();

			// Rebuilt from the network's restrictions, each checked by its stored value;
			// CompleteDriveTime writes the states back by name.
			restrictionsCheckedListBox.Items.Clear();
			for (int i = 0; i < m_dtSettings.RestrictionsCount; i++)
			{
				dalraRa.Common.BANetworkRestriction res = m_dtSettings.GetRestriction(i);
				restrictionsCheckedListBox.Items.Add(res.Name, res.Value);
			}

            if (dalraRa.Common.DatasetUtilities.IsDatasetAvailable)
            {
                // Time-of-day values come from the dataset properties when a dataset exists and
                // from the global ones otherwise, the same places WriteStatus writes them.
                timeOfDayOptionsForm.timeOfDayControl1.Value = dalraRa.Common.TimeOfDayOptions.FromProperties(dalraRa.Common.BAPropertySetWrap.DatasetProperties.GetSubset(dalraRa.Common.TimeOfDayOptions.NamesOfPropeties));
            }
            else
            {
                timeOfDayOptionsForm.timeOfDayControl1.Value = dalraRa.Common.TimeOfDayOptions.FromProperties(dalraRa.Common.BAPropertySetWrap.GlobalProperties.GetSubset(dalraRa.Common.TimeOfDayOptions.NamesOfPropeties));
            }
            // Called directly so that the form's control and the button's visibility follow the
            // current enabled state.
            timeOfDayButton_EnabledChanged(timeOfDayButton, EventArgs.Empty);
        }

        /// <summary>
        /// Selection order: the stored algorithm if it is still listed, then the default algorithm,
        /// then the first entry. An empty list leaves no selection.
        /// </summary>
        private void RestoreDTAlgType()
        {
            string selectedAlgorithm = "";

            try
            {
                IBA9PropertySet globalProp = dalraRa.Common.BAPropertiesUtilities.GetBAGlobalProperties();
                // A missing property throws on ToString and is treated as no stored choice.
                selectedAlgorithm = globalProp.GetProperty("CurrentDriveTimeAlgorithmMethod").ToString();
            }
            catch
            {
                selectedAlgorithm = "";
            }

            //if there is no info of selected serviceAreaSolver, we take the default:
            if (string.IsNullOrEmpty(selectedAlgorithm) || !m_solverId2Idx.ContainsKey(selectedAlgorithm))
            {
                selectedAlgorithm = m_defaultAlgorithmID;
            }

            if (m_solverId2Idx.ContainsKey(selectedAlgorithm))
            {
                // The stored index is the position of the combo item built for this algorithm
                // name.
                cmbDT_AlgType.SelectedIndex = (int)m_solverId2Idx[selectedAlgorithm];
            }
            else if (m_solverId2Idx.Count > 0)
            {
                cmbDT_AlgType.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Writes the list items as numbered pairs starting at 1, in list order. Keys numbered
        /// above the current item count are left untouched.
        /// </summary>
        public void StoreFoldersStatus()
		{
			IBAExtension extension = dalraRa.Common.Utilities.GetBAExtension(this.m_application) as IBAExtension;
			IBA9Properties baExtension = extension as IBA9Properties;

			// m_datasetID follows the dataset selected in cmbCurrentDataset, so paths edited while
			// another dataset is pending are written to that dataset.
			IBA9PropertySet dsProp = baExtension.get_DatasetProperties(m_datasetID);

			int i = 1;					
			foreach (ListViewItem item in lvDataComponents.Items)
			{
				string name = item.Text;
				// Sub-item 1 holds the path shown in the location column.
				string path = item.SubItems[1].Text;

				// Names and paths share a number, matching the keys that FillDataItemsList and the
				// delete handler read.
				dsProp.SetProperty("DemographyDataDirName" + i, name);
				dsProp.SetProperty("DemographyDataDir" + i, path);
				i++;
			}
		}

		/// <summary>
		/// Saves every control back to global, dataset and persisted settings, and applies side
		/// effects such as repository reload, alias switching and group-layer renames.
		/// </summary>
		public void WriteStatus(ESRI.ArcGIS.Framework.AppRef App)
		{			
			if (null == App)
				return;

            dalraRa.Common.LicenseCheckerForRequiredLayers.ResultOfDefaultCheck = dalraRa.Common.LicenseCheckerForRequiredLayers.CheckResult.NeedFix;

            IBA9PropertySet globalProp = dalraRa.Common.BAPropertiesUtilities.GetBAGlobalProperties();
            IBA9PropertySet dsProp = dalraRa.Common.BAPropertiesUtilities.GetCurrentDatasetProperties();

			// An alias is stored only when it differs from the built-in default or is already
			// stored, so an unchanged default never creates an entry. Once stored, it is rewritten
			// on every save.
			if (tbCustomerAlias.Text.Trim() != dalraRa.Common.RMW.Customer || globalProp.GetProperty("CustomerAlias") != null)
				globalProp.SetProperty("CustomerAlias", tbCustomerAlias.Text);
			
			if (tbStoreAlias.Text.Trim() != dalraRa.Common.RMW.Store || globalProp.GetProperty("StoreAlias") != null)
				globalProp.SetProperty("StoreAlias", tbStoreAlias.Text);

			if (tbPluralCustomerAlias.Text.Trim() != dalraRa.Common.RMW.PluralCustomer || globalProp.GetProperty("PluralCustomerAlias") != null)
				globalProp.SetProperty("PluralCustomerAlias", tbPluralCustomerAlias.Text);
			
			if (tbPluralStoreAlias.Text.Trim() != dalraRa.Common.RMW.PluralStore || globalProp.GetProperty("PluralStoreAlias") != null)
				globalProp.SetProperty("PluralStoreAlias", tbPluralStoreAlias.Text);

			// Written as "True" or "False", the exact text RestoreStatus compares against.
			globalProp.SetProperty("UseMXDProjectSetting", checkMXD1.Checked ? "True" : "False");

			#region General

			// The runtime aliases get the trimmed text, while the stored properties above keep the
			// text as typed.
			dalraRa.Common.RMW.CustomerAlias = tbCustomerAlias.Text.Trim();
			dalraRa.Common.RMW.StoreAlias = tbStoreAlias.Text.Trim();

			dalraRa.Common.RMW.PluralCustomerAlias = tbPluralCustomerAlias.Text.Trim();
			dalraRa.Common.RMW.PluralStoreAlias = tbPluralStoreAlias.Text.Trim();

			//m_outputFolder
            globalProp.SetProperty("RepositoryFolder", tbOutputFolder.Text);

            // if output is not on a server repository, reload output repository
		    if (!dalraRa.Common.GlobalProperties.ServerRepository)
		    {
                // Runs right after RepositoryFolder is stored, so the repository, report templates
                // and project tree follow the new folder; a server repository is not reloaded
                // here.
                dalraRa.Repository.BARepository.Default.ReloadRepository();
                dalraRa.Repository.BARepository.Default.Refresh();
                dalraRa.Common.Utilities.CopyReportTemplatesIfNeeded();

                // update segmentation results folder only if a project is open.
                if (dalraRa.Common.DatasetUtilities.IsDatasetAvailable)
                {
                    dalraRa.Common.Utilities.UpdatePredefinedSegmentationItems();
                }

                IProjectExplorer ape = dalraRa.Common.Utilities.GetProjectExplorer();
                if (ape != null)
                {    
                    ape.ReloadTree();
                }
            }

            // Distance units are saved in the dataset properties when a dataset is available, otherwise globally
			if ( cbxDistanceUnits.SelectedValue != null)
				if (dalraRa.Common.DatasetUtilities.IsDatasetAvailable)
				{
                    // The unit value is stored as its text, in the dataset properties when a
                    // dataset is available.
                    dsProp.SetProperty("Distance Units", cbxDistanceUnits.SelectedValue.ToString());
				}
				else
				{
					globalProp.SetProperty("Distance Units", cbxDistanceUnits.SelectedValue.ToString());
				}

			//m_showQuickStartDialog
			dalraRa.Common.BARegistryUtilities.SetValue(dalraRa.Common.RegistryRoots.LocalMachine,
				@"Software\ESRI\" + ArcGIS.Product + @"\ArcMap\Settings\GettingStarted",
				"ShowStartup", chkShowQuickStart.Checked?1:0);

            // Any state other than Python checked stores VBScript.
            if (pythonRB.Checked)
            {
                dalraRa.Common.Utilities.DefaultScriptLanguage = BACommonInterfacesLib.esriBAScriptLanguage.escriptPython;
            }
            else
            {
                dalraRa.Common.Utilities.DefaultScriptLanguage = BACommonInterfacesLib.esriBAScriptLanguage.escriptVBScript;
            }

			dalraRa.Common.BAOutputFormatTypes df;
			
			// The cast gives null when nothing is selected, and the stored format is then left
			// unchanged.
			df = cmbDataFormat.SelectedItem as dalraRa.Common.BAOutputFormatTypes;
			if(df != null)
				globalProp.SetProperty("Data Format", df.Name);

            string currAlternativeAliasSet = dalraRa.Common.GlobalProperties.AlternativeAliasSet;
            string newAlternativeAliasSet = useAlternativeAliasesCheckbox.Checked && alternativeAliasesCombobox.SelectedItem != null
                                                ? alternativeAliasesCombobox.SelectedItem.ToString()
                                                : string.Empty; 
            // The alias set is switched only when it changed, so an unchanged selection does no
            // work.
            if (currAlternativeAliasSet != newAlternativeAliasSet)
            {
                dalraRa.Common.GlobalProperties.AlternativeAliasSet = newAlternativeAliasSet;
                dalraRa.Common.UtilitiesDesktop.SwitchToAlternativeAliasSet(newAlternativeAliasSet);
            }
			#endregion
			#region Analysis
			// These three options are written in lowercase; RestoreStatus reads the first with
			// IsPropertyOn and the other two as not equal to "false".
			globalProp.SetProperty("Analysis Transparent", this.chkFillAnalysisRings.Checked ? "true":"false");
			globalProp.SetProperty("AttachStoreAttributesToTradeAreas", this.chkAttachStoreAttr.Checked ? "true":"false");
		    globalProp.SetProperty("Use BA project folders as default output workspace", this.chkGenerateBADefaultOutputPaths.Checked ? "true" : "false");

			// Persisted with the application rather than in the property sets; RestoreStatus
			// accepts "true" or "True".
			if(cbAddtoGL.Checked) 
			{
                dalraRa.Common.UtilitiesDesktop.SetPersistProperty(m_application, "AddToGroupLayer", "true");
			}
			else 
			{
                dalraRa.Common.UtilitiesDesktop.SetPersistProperty(m_application, "AddToGroupLayer", "false");
			}
			
			if(rbUpdatePrjGL.Checked) 
			{
                dalraRa.Common.UtilitiesDesktop.SetPersistProperty(m_application, "GroupLayerVariant", dalraRa.Common.variantGL.PROJECT);
				// Only the standard branch below persists GroupLayerName; the project and analysis
				// branches rename their layers directly.
				dalraRa.Common.Utilities.RenameProjectGroupLayer(m_application, this.tbNameGL.Text);
			}

			if(rbUpdateAnGL.Checked) 
			{
                dalraRa.Common.UtilitiesDesktop.SetPersistProperty(m_application, "GroupLayerVariant", dalraRa.Common.variantGL.ANALYSIS);
                dalraRa.Common.UtilitiesDesktop.RenameAnalysisGroupLayer(m_application, this.tbNameGL.Text);
			}
			
			if(rbDonotUpd.Checked) 
			{
                dalraRa.Common.UtilitiesDesktop.SetPersistProperty(m_application, "GroupLayerVariant", dalraRa.Common.variantGL.STANDARD);
				// The previous name is read before the new one is persisted, so an existing layer
				// with the old name can be renamed to the new one.
				string oldGLname = dalraRa.Common.Utilities.GetPersistProperty(m_application, "GroupLayerName", "") as string;
				if(dalraRa.Common.UtilitiesDesktop.IsGroupLayerExist(m_application, oldGLname))
				{
					dalraRa.Common.UtilitiesDesktop.RenameGroupLayer(m_application, oldGLname, this.tbNameGL.Text);
				}
				dalraRa.Common.UtilitiesDesktop.SetPersistProperty(m_application, "GroupLayerName", this.tbNameGL.Text);
			}

			int mult = 100;
			// An unusable multiplier is saved as 100, not rejected.
			try
			{
				mult = int.Parse(tbPenetrationRatiosMultiplier.Text);
			} 
			catch (ArgumentNullException)
			{
				//No value, the default value is used.
			}
			catch (FormatException)
			{
				//Not an integer, the default value is used.
			}
			catch (OverflowException)
			{
				//In case of integer overflow, we use the default value
			}
			// Written with the invariant culture, as RestoreStatus writes it, so the text
			// round-trips.
			globalProp.SetProperty("MarketPenetrationMultiplier", mult.ToString(System.Globalization.CultureInfo.InvariantCulture));

			#endregion
			#region Dataset

			if (dalraRa.Common.DatasetUtilities.IsDatasetAvailable)
			{
			    int idx = this.cmbCurrentDataset.SelectedIndex;

				BACommonInterfacesLib.IDSManager pDSManager = dalraRa.Common.DatasetUtilities.GetDSManager();
				pDSManager.Datasets.get_Dataset(idx);

				// Data folder names and paths are written first, into the properties of
				// m_datasetID.
				this.StoreFoldersStatus();

				// The locator goes to the dataset properties here and to the global ones in the
				// branch without a dataset.
				dsProp.SetProperty("Locator", cmbLocators.LocatorPath);
				
				#region SegmentationFilter

				// The layer's ID, not its caption, is stored; RestoreStatus finds it again through
				// ComboItem's ID equality.
				ComboItem item = cmbSegmentationDataLayer.SelectedItem as ComboItem;
				if (item != null)
					dsProp.SetProperty("SegmentationDataLayer", item.ID);				

				// Stored as integer text, which RestoreStatus reads back with int.Parse.
				globalProp.SetProperty("DataAggregationMethod", this.gpSummationMethodCtrl.CheckedOption.ToString());

				IBA9PropertySet1 methodProp = dalraRa.Common.BAPropertiesUtilities.GetDemoCalcSettings();
				if (this.rbBlockApportion.Checked)
					methodProp.SetSubProperty("DemoCalcSettings", "MethodSelectionMode", "BlockApportionAlways");
				else if (this.rbCentroid.Checked)
					methodProp.SetSubProperty("DemoCalcSettings", "MethodSelectionMode", "CentroidsInPolygonAlways");
				else if (this.rbHybrid.Checked)
					methodProp.SetSubProperty("DemoCalcSettings", "MethodSelectionMode", "Hybrid");

				// bool.ToString writes "True" or "False", which RestoreStatus reads with
				// bool.Parse.
				globalProp.SetProperty("UpdateSpatialReference", this.chkUpdateSR.Checked.ToString());

				globalProp.SetProperty("ShowAutoProjectionWarning", this.chkAutoProjWarning.Checked.ToString());

				globalProp.SetProperty("ShowReportClouds", cbCloudsCheck.Checked.ToString());

				if (reportTemplatesCombo.Enabled && reportTemplatesCombo.SelectedIndex >= 0)
				{
					dsProp.SetProperty("DefaultPEReportTemplate", reportTemplatesCombo.SelectedItem.ToString());
				}

				string reportStyle = reportStyleComboBox.Selected;
				if (reportStyle != null)
				{
					globalProp.SetProperty("DefaultReportStyle", reportStyle);
				}

				// The user name is saved as typed, including an empty value.
				globalProp.SetProperty("UserName", userNameTextBox.Text);

				// A hidden filter option is always saved as off, whatever its checked state.
				globalProp.SetProperty("UseFilterForSegmentation", (this.m_cbFilterOutUnclassified.Checked && this.m_cbFilterOutUnclassified.Visible).ToString());

				#endregion SegmentationFilter

				#region Segmentation Chart Bar Width

				// The else branch stores "PercComp" whenever neither uniform nor penetration is
				// checked.
				string barWidthType = "";
				if (uniformRbt.Checked)
					barWidthType = "Uniform";
				else if (percentPenetrationRbt.Checked)
					barWidthType = "PercPen";
				else 
					barWidthType = "PercComp";

				globalProp.SetProperty("ChartBarWidthType", barWidthType);

				#endregion	// Segmentation Chart Bar Width

				#region Load generalized data flag
				// "True" or "False" from bool.ToString reads back through the uppercased
				// comparison in RestoreStatus.
				string useGeneralized = this.useGeneralizedGeomChk.Checked.ToString();
				globalProp.SetProperty("UseGeneralizedData", useGeneralized);
				#endregion


				#region Datum Check

				{
					globalProp.SetProperty("EnableDatumCheck", this.enableDatumCheckBox.Checked.ToString());
				}
				#endregion Datum Check

				#region Network Barrier

                {
                    // The stored flag is the inverse of the checkbox; GetBarrierLayer and
                    // UpdateDatumCheck run after both flags are stored.
                    globalProp.SetProperty("DisableNetworkBarriersGroupLayer", (!this.showBarriersLayer.Checked).ToString());
                    dalraRa.Common.UtilitiesDesktop.GetBarrierLayer(dalraRa.Common.UtilitiesDesktop.GetApplication());
                    
                    dalraRa.Common.UtilitiesDesktop.UpdateDatumCheck();
                }
				#endregion Network Barrier

				#region Qualitative Site Testing

				// Unlike its neighbors, this value is passed as a bool rather than as text.
				globalProp.SetProperty("QSTPlaySound", cbQSTPlaySound.Checked);
				#endregion	// Qualitative Site Testing

				#region Excel

				// Excel flags use lowercase "true" or "false", which IsPropertyOn accepts.
				globalProp.SetProperty("ExcelUseFirstLineAsFieldNames", this.useFirstLineAsFieldNamesCheckBox.Checked ? "true" : "false");
				globalProp.SetProperty("ExcelShowNamedRanges", this.showNamedRangesCheckbox.Checked ? "true" : "false");
				// The combo text is stored as typed, even when the TextChanged handler marked it
				// invalid; RestoreStatus falls back to 100 when it does not parse.
				globalProp.SetProperty("ExcelNumOfRecordsToAnalyze", this.numOfItemsToAnalyzeCombo.Text);
				#endregion	// Excel

				// Everything in this block runs in order and stops at the first failure. Speeds
				// and restrictions, the streets network, time-of-day values and snap tolerances
				// are skipped from the failing step on. The algorithm below is still saved.
				try 
				{
					// With no network ever selected, m_dtSettings is null, this call throws, and
					// the streets network, time-of-day values and tolerances in this block are not
					// saved.
					this.CompleteDriveTime(globalProp);
					if (cmbStreets.Items.Count>0)
					{
						string selText = cmbStreets.SelectedItem.ToString();
						dsProp.SetProperty("StreetsNetwork", selText);

                        // 16470 - need global setting (since dataset props will not be available when creating a new dataset)
                        globalProp.SetProperty("UseStreetHierarchy", UseStreetHierarchy);
					}

                    // The button's enabled state comes from IsTimeOfDayApplicable for the selected
                    // solver and network, set when either the network or the algorithm changes.
                    if (timeOfDayButton.Enabled && timeOfDayOptionsForm.timeOfDayControl1.Value != null)
                    {
                        foreach (var p in timeOfDayOptionsForm.timeOfDayControl1.Value.Properties)
                        {
                            dsProp.SetProperty(p.Key, p.Value);
                        }
                    }

					// Tolerances are parsed in the current culture. The Leave handlers have
					// already rewritten both boxes in that culture.
					globalProp.SetProperty("SnapToleranceMin", double.Parse(tbMinTol.Text));
					globalProp.SetProperty("SnapToleranceMax", double.Parse(tbMaxTol.Text));
					// The units value is stored as a double. RestoreDT reads it back with
					// Int32.Parse of its text, which works for whole values such as 5.
					globalProp.SetProperty("SnapToleranceUnits", double.Parse(this.cbTolDistUnits.SelectedValue.ToString()));
				} 
				catch 
				{
				}
                if (this.cmbDT_AlgType.SelectedItem != null)
                {
                    dalraRa.Common.ListItem<string> selectedAlgorithmItem = (dalraRa.Common.ListItem<string>)this.cmbDT_AlgType.SelectedItem;
                    globalProp.SetProperty("CurrentDriveTimeAlgorithmMethod", selectedAlgorithmItem.Value);
                }

			#endregion	// Dataset
			}
			else //Repository Only mode
			{
			    // Without a dataset, the locator, network, hierarchy flag, time-of-day values and
			    // tolerances all go to the global properties.
			    globalProp.SetProperty("Locator", cmbLocators.LocatorPath);
				try 
				{
					this.CompleteDriveTime(globalProp);
					if (cmbStreets.Items.Count>0)
					{
						string selText = cmbStreets.SelectedItem.ToString();
						globalProp.SetProperty("StreetsNetwork", selText);
                        globalProp.SetProperty("UseStreetHierarchy", UseStreetHierarchy);
					}

                    if (timeOfDayButton.Enabled && timeOfDayOptionsForm.timeOfDayControl1.Value != null)
                    {
                        foreach (var p in timeOfDayOptionsForm.timeOfDayControl1.Value.Properties)
                        {
                            globalProp.SetProperty(p.Key, p.Value);
                        }
                    }

					globalProp.SetProperty("SnapToleranceMin", double.Parse(tbMinTol.Text));
					globalProp.SetProperty("SnapToleranceMax", double.Parse(tbMaxTol.Text));
					globalProp.SetProperty("SnapToleranceUnits", double.Parse(this.cbTolDistUnits.SelectedValue.ToString()));
				} 
				catch
				{
				}
                if (this.cmbDT_AlgType.SelectedItem != null)
                {
                    dalraRa.Common.ListItem<string> selectedAlgorithmItem = (dalraRa.Common.ListItem<string>)this.cmbDT_AlgType.SelectedItem;
                    globalProp.SetProperty("CurrentDriveTimeAlgorithmMethod", selectedAlgorithmItem.Value);
                }
			}

            // Saved whether or not a dataset is available, matching how RestoreStatus reads them.
            dalraRa.Common.GlobalProperties.DisplayCreditsConsumption = displayCreditsCheckBox.Checked;
            dalraRa.Common.GlobalProperties.PreferOnlineData = preferOnlineDataCheckBox.Checked;

            // Only a real country is saved. The loading and error placeholders are plain
            // SimpleFilterComboboxItem objects, and the combo stays disabled until the list loads.
            if (defaultGECountryCombobox.Enabled && defaultGECountryCombobox.SelectedItem is CountryInfoItem)
            {
                dalraRa.Common.GlobalProperties.DefaultGeoenrichmentCountry = (defaultGECountryCombobox.SelectedItem as CountryInfoItem).Country.id;
            }

		    // With hierarchies, the stored value is the hierarchy id; otherwise it is the dataset
		    // id string shown in the combo.
		    if (hierarchiesCombo.Enabled)
		    {
		        if (useHierarchies)
		        {
		            // A selected item that is not a hierarchy gives null and leaves the stored
		            // value unchanged.
		            var selectedHierarchyDataset = hierarchiesCombo.SelectedItem as dalraRa.Common.GEClient.GEHierarchy;
		            if (selectedHierarchyDataset != null)
		            {
		                //set the property to the hierarchy id
		                dalraRa.Common.GlobalProperties.HierarchyForGeoEnrichmentCountry = selectedHierarchyDataset.id;
		            }
		        }
                else
		        {
		            //set the property to the dataset id
		            dalraRa.Common.GlobalProperties.HierarchyForGeoEnrichmentCountry = hierarchiesCombo.SelectedItem as string;
		        }
		    }

		    dsProp = null;
			globalProp = null;
			#region Map

            // The map is refreshed at most once per save, and only after a change that sets
            // m_needToRefreshMap.
            if (m_needToRefreshMap)
            {
                m_needToRefreshMap = false;
                // A document that is not an IMxDocument is skipped without a refresh.
                IMxDocument doc = m_application.Document as IMxDocument;
                if (doc != null)
                {
                    doc.ActiveView.Refresh();
                }
            }
		    #endregion // Map
		}

		#region OutputFolder Events
		/// <summary>
		/// The dialog starts at the current folder, or else at the last picked one. Its result is
		/// not checked, so Cancel writes back the preset path.
		/// </summary>
		private void btnOutputFolder_Click(object sender, System.EventArgs e)
		{
			if (tbOutputFolder.Text != "")
				OutputFolderDialog.SelectedPath = tbOutputFolder.Text;
			else if (m_lastSelectedPath != "")
				OutputFolderDialog.SelectedPath = m_lastSelectedPath;
			OutputFolderDialog.ShowDialog();
			tbOutputFolder.Text = OutputFolderDialog.SelectedPath;
			m_lastSelectedPath = OutputFolderDialog.SelectedPath;
		}
		#endregion

		#region DataComponents Events

		/// <summary>
		/// Lets the user move a data component. The new path is saved at once, and the networks and
		/// algorithms are rebuilt, because networks are also searched inside the data folders.
		/// </summary>
		private void lvDataComponents_DoubleClick(object sender, System.EventArgs e)
		{
			try
			{
				// With no selection, SelectedItems[0] throws and the catch ends the handler with
				// nothing changed.
				ListViewItem item = lvDataComponents.SelectedItems[0];
				string location = item.SubItems[1].Text;

				if(System.IO.Directory.Exists(location))
					OutputFolderDialog.SelectedPath = location;
				else if(m_lastSelectedDataComponentPath != "")
					OutputFolderDialog.SelectedPath = m_lastSelectedDataComponentPath;
				OutputFolderDialog.Description = dalraRa.Common.RMW.GetStr("IDS_SPEC_DATA_LOCATION_FOR", this) + " " + item.Text;
				OutputFolderDialog.ShowDialog();
				// Cancel keeps whatever path was preset, so the item may get a path from an
				// earlier use of this shared dialog.
				item.SubItems[1].Text = OutputFolderDialog.SelectedPath;
				m_lastSelectedDataComponentPath = OutputFolderDialog.SelectedPath;

				StoreFoldersStatus();
                m_needToRefreshMap = true;

                // The current network stays selected; with an empty combo, null lets the
                // drive-time task supply the default.
                if (cmbStreets.Items.Count>0)
                    this.SetAvailNetworks(cmbStreets.SelectedItem.ToString());
                else
                    this.SetAvailNetworks(null);
			    // Rebuilt after SetAvailNetworks, because validating a network updates
			    // m_availableGoodHierarchy, which filters the algorithm list.
			    InitDTAlgComboBox();
			}
			catch
			{
			}
		}

		/// <summary>
		/// The location column gets two thirds of the width and the name column one third, each
		/// less 4 pixels. For example, a width of 300 gives 196 and 96.
		/// </summary>
		private void lvDataComponents_Resize(object sender, System.EventArgs e)
		{
			colHLocation.Width = (2 * lvDataComponents.Width / 3) - 4;
			colHName.Width = lvDataComponents.Width / 3 - 4;
		}

		#endregion
		
		#region Dataset Events
		/// <summary>
		/// Switches the dataset at once only when AllowChangingDatasetOnTheFly parses as true.
		/// Otherwise the choice is stored as NewDatasetID and the dataset controls are locked until
		/// restart. Reselecting the current dataset deletes NewDatasetID and unlocks them.
		/// </summary>
		private void cmbCurrentDataset_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			IDSDataset ds = null;
			int idx = this.cmbCurrentDataset.SelectedIndex;

			BACommonInterfacesLib.IDSManager pDSManager = dalraRa.Common.DatasetUtilities.GetDSManager();
			IDSDataset pDs = pDSManager.Datasets.get_Dataset(idx);
			if (pDs != null)
			{
				IBAExtension extension = dalraRa.Common.Utilities.GetBAExtension(this.m_application) as IBAExtension;
				if (extension != null)
					UpdateDataset(extension as IBA9Properties, pDs);
			}

			ds = pDs;

			if(ds != null && ds.ID != m_CurrentDatasetID )
			{
				// Read from the registry global properties; a missing or unparsable value means
				// the switch waits for a restart.
				string value = dalraRa.Common.BARegistryUtilities.GetGlobalProperty("AllowChangingDatasetOnTheFly") as string;

				bool boolValue = false;
				if (bool.TryParse(value, out boolValue) && boolValue)
				{
					m_CurrentDatasetID = ds.ID;
                    dalraRa.Common.BARegistryUtilities.SetGlobalProperty("Default Dataset ID", ds.ID);
                    dalraRa.Repository.BARepository.ReloadDefaultRepository();
                    dalraRa.Common.Utilities.UpdatePredefinedSegmentationItems();
					cmbLocators.DatasetName = ds.ID;
					// The network list is reset before StreetsNetwork is read so that the new
					// dataset's default can be found. RestoreStatus then reloads every control for
					// that dataset.
					SetAvailNetworks(null);
			
					var propSet = dalraRa.Common.BAPropertiesUtilities.GetCurrentDatasetProperties();
				    var gProp = dalraRa.Common.BAPropertiesUtilities.GetBAGlobalProperties();

					object strNetworkDSPath = (dalraRa.Common.DatasetUtilities.IsDatasetAvailable ? propSet : gProp).GetProperty("StreetsNetwork");
					this.ValidateStreetSource(strNetworkDSPath as string);

					RestoreStatus(m_application as ESRI.ArcGIS.Framework.AppRef);
				}
				else
				{
                    // Stored for the next start; reselecting the active dataset deletes it again
                    // in the branch below.
                    dalraRa.Common.BARegistryUtilities.SetGlobalProperty("NewDatasetID", ds.ID);
					//Warn the user to restart the ArcGIS app
                    dalraRa.Common.MsgUtilities.ShowMessage(this.Handle, dalraRa.Common.RMW.GetStr("IDS_NEED_TO_RESTART_DS_CHANGED", this), 64 /* MB_ICONINFORMATION */);
					// Locked until the user reselects the active dataset, which re-enables them in
					// the branch below.
					lvDataComponents.Enabled = false;
					cmbLocators.Enabled = false;
					cmbStreets.Enabled = false;
					btNwOpen.Enabled = false;
				}
			}
			else
			{
                dalraRa.Common.BARegistryUtilities.DeleteGlobalProperty("NewDatasetID");
				lvDataComponents.Enabled = true;
				cmbLocators.Enabled = true;
				cmbStreets.Enabled = true;
				btNwOpen.Enabled = true;
			}

		}

		private void cbAddtoGL_Click(object sender, System.EventArgs e)
		{
			ChangeActive(cbAddtoGL.Checked);
		}

		/// <summary>
		/// Zero is accepted; only non-integers and negative values get an error mark.
		/// </summary>
		private void numOfItemsToAnalyzeCombo_TextChanged(object sender, System.EventArgs e)
		{
			int docTemp = -1;
			bool isConvert = true;
			try 
			{
				docTemp = int.Parse(numOfItemsToAnalyzeCombo.Text);
			}
			catch 
			{
				isConvert = false;				
			}

			if (!isConvert) // convert problem
			{
                errorProvider1.SetError(numOfItemsToAnalyzeCombo, dalraRa.Common.RMW.GetStr("IDS_ERR_VAL_INT", this));
				return;
			}

			if (docTemp < 0) //  the value too small
			{
                errorProvider1.SetError(numOfItemsToAnalyzeCombo, dalraRa.Common.RMW.GetStr("IDS_ERR_VAL_INT_POSITIVE", this));
                return;
			}
			// An empty error string removes the error mark.
			errorProvider1.SetError(numOfItemsToAnalyzeCombo, "");
		}


		#endregion

		
		private void chkAttachStoreAttr_CheckedChanged(object sender, System.EventArgs e)
		{
		}

		#region StreetsNetwork Events
		/// <summary>
		/// Only Home, End, Left and Right refresh the network here. KeyUp and KeyPress handle the
		/// other keys.
		/// </summary>
		private void cmbStreets_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode != System.Windows.Forms.Keys.Home && 
				e.KeyCode != System.Windows.Forms.Keys.End && 
				e.KeyCode != System.Windows.Forms.Keys.Left && 
				e.KeyCode != System.Windows.Forms.Keys.Right)
				return;
			// Revalidates the remembered path rather than the text shown, then reloads the
			// drive-time tab.
			ValidateStreetSource(m_selStreetNetworkDSPath);
			RestoreDT();
		}

		/// <summary>
		/// ValidateStreetSource can set the selection back to null when the network cannot be
		/// opened. RestoreDT then hides the speed editor.
		/// </summary>
		private void cmbStreets_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// A null selection keeps the previously remembered path, so the last chosen network is
			// the one revalidated.
			if (cmbStreets.SelectedItem != null)
				m_selStreetNetworkDSPath = cmbStreets.SelectedItem.ToString();
			if (m_selStreetNetworkDSPath != null)
				ValidateStreetSource(m_selStreetNetworkDSPath);

            // Time-of-day options depend on both the solver and the network, so the algorithm
            // handler recomputes this too.
            timeOfDayButton.Enabled = dalraRa.Common.Utilities.IsTimeOfDayApplicable(this.SelectedSolver, this.SelectedNetworkDataset);
			RestoreDT();
		}

		private void cmbStreets_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Every key release revalidates and reloads the drive-time tab, whatever the key.
			if (m_selStreetNetworkDSPath != null)
				ValidateStreetSource(m_selStreetNetworkDSPath);
			RestoreDT();
		}

		private void cmbStreets_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Every typed character also revalidates and reloads, in addition to the KeyUp that
			// follows it.
			if (m_selStreetNetworkDSPath != null)
				ValidateStreetSource(m_selStreetNetworkDSPath);
			RestoreDT();
		}

        /// <summary>
        /// The warning shows only for algorithms that use the street hierarchy, and only when the
        /// stored choice is missing or "true". Only OK stores the choice, as the inverse of
        /// DontShowAgain.
        /// </summary>
        private void WarnAboutStreetHierarchy()
        {
            //if we haven't restored state yet, don't show the warning, or if we choose not to display the warning
            if (m_insideRestoreStatus || !UseStreetHierarchy)
            {
                return;
            }
            IBA9PropertySet globalProp = dalraRa.Common.BAPropertiesUtilities.GetBAGlobalProperties();
            // Lowercasing makes "True" and "true" both show the warning, and a missing value shows
            // it too.
            string showWarning = globalProp.GetProperty("ShowStreetHierarchyWarning").ToString().ToLower();
            if (!string.IsNullOrEmpty(showWarning) && showWarning != "true")
            {
                return;
            }

            UseStreetHierarchyWarningDlg dlg = new UseStreetHierarchyWarningDlg();
            if (dlg.ShowDialog(new WindowObject(m_application.hWnd)) == System.Windows.Forms.DialogResult.OK)
            {
                bool dontShow = !dlg.DontShowAgain;
                globalProp.SetProperty("ShowStreetHierarchyWarning", dontShow.ToString());
            }
        }

		private void btnCascadingTolerance_Click(object sender, System.EventArgs e)
		{
			// Block apportionment is used unless centroid or hybrid is checked.
			dalraRa.Common.DemoCalcMethodSearchMode mode = dalraRa.Common.DemoCalcMethodSearchMode.BlockApportionAlways;
			if (rbCentroid.Checked)
				mode = dalraRa.Common.DemoCalcMethodSearchMode.CentroidsInPolygonAlways;
			else if (rbHybrid.Checked)
				mode = dalraRa.Common.DemoCalcMethodSearchMode.Hybrid;

			try 
			{
                dalraRa.Common.DemoCalcSettings settings = new dalraRa.Common.DemoCalcSettings();
				CascadingToleranceForm ctf = new CascadingToleranceForm(mode, settings);
				ctf.Init(m_application);

				ctf.ShowDialog(this);
			} 
			catch(System.Exception ex) 
			{
                // Errors carrying a user-info exception show its message; any other error gets the
                // generic error dialog.
                var uie = dalraRa.Common.BAUserInfoException.GetFromException(ex);
                if (uie != null)
                    dalraRa.Common.MsgUtilities.ShowUserInfoExceptionMessage(Handle, uie);
                else
                    dalraRa.Common.MsgUtilities.ShowErrorDlg(Handle.ToInt32(), ex);
			}
		}
		#endregion
		#region DataComponent menu events
		/// <summary>
		/// Deletes the selected data component by rewriting the numbered registry entries. All
		/// entries are read and deleted up to the first gap, then written back without the selected
		/// one, so later entries move down by one. For example, with 3 entries and the second
		/// selected, entries 1 and 3 become entries 1 and 2.
		/// </summary>
		private void deleteDataItemToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			int selIndex = -1;
			try
			{
				if(this.lvDataComponents.SelectedItems.Count > 0)
					selIndex = this.lvDataComponents.SelectedItems[0].Index;
			}
			catch
			{}

			// The scan reads at most 100 numbered entries into these fixed arrays.
			string[] names = new string[100];
			string[] locations = new string[100];
			bool[]   types = new bool[100];

			int totalItems;
			int item2Remove = -1;
			totalItems = 1;

			// Read data-component's data -> memory.
			while(totalItems <= 100)
			{
				string nameComponentId = string.Format("DemographyDataDir{0}", totalItems);
				string nameIdName = string.Format("DemographyDataDirName{0}", totalItems);
				string nameIdType = string.Format("DemographyDataType{0}", totalItems);

				string strData = string.Empty;
				string strMetadata = strData;
				string strDataType = strData;

				// A read that throws, including a missing property whose ToString fails, leaves
				// the value empty and so ends the scan at this entry.
				try
				{
					strData = dalraRa.Common.BARegistryUtilities.GetDatasetProperty(m_datasetID, nameComponentId).ToString();
				}
				catch
				{}

				try
				{
					strMetadata = dalraRa.Common.BARegistryUtilities.GetDatasetProperty(m_datasetID, nameIdName).ToString();
				}
				catch
				{}

				try
				{
					strDataType = dalraRa.Common.BARegistryUtilities.GetDatasetProperty(m_datasetID, nameIdType).ToString();
				}
				catch
				{}

				// The first entry with no path or no name ends the scan. Its 0-based position is
				// the number of entries read.
				if(strData == string.Empty || strMetadata == string.Empty)
				{
					item2Remove = totalItems -1;
					break;
				}

				names[totalItems - 1] = strData;
				locations[totalItems - 1] = strMetadata;
				// The type is compared without case, so "ADD-ON DATA" and "Add-On Data" written
				// below both read back as add-on data.
				types[totalItems - 1] = (strDataType.ToUpper() == @"ADD-ON DATA");

				try
				{
                    dalraRa.Common.BARegistryUtilities.DeleteDatasetProperty(m_datasetID, nameComponentId);
				}	
				catch
				{}

				try
				{
                    dalraRa.Common.BARegistryUtilities.DeleteDatasetProperty(m_datasetID, nameIdName);
				}	
				catch
				{}

				try
				{
                    dalraRa.Common.BARegistryUtilities.DeleteDatasetProperty(m_datasetID, nameIdType);
				}	
				catch
				{}
				totalItems ++;
			}
			// Write data-component's data back -> registry.
			totalItems = 1;
			// Runs item2Remove - 1 times, one fewer than the entries read, so the selected entry
			// is not written back.
			while(totalItems <= item2Remove - 1)
			{
				string nameComponentId = string.Format("DemographyDataDir{0}", totalItems);
				string nameIdName = string.Format("DemographyDataDirName{0}", totalItems);
				string nameIdType = string.Format("DemographyDataType{0}", totalItems);

				string strData;
				string strMetadata;
				string strDataType;

				if(totalItems <= selIndex)
				{
					strData = names[totalItems - 1];
					strMetadata = locations[totalItems - 1];
					strDataType = (types[totalItems - 1] ? @"ADD-ON DATA" : @"STANDARD DATA");
				}
				else
				{
					strData = names[totalItems];	
					strMetadata = locations[totalItems];
					strDataType = (types[totalItems] ? @"Add-On Data" : @"Standard Data");
				}

				try
				{
                    dalraRa.Common.BARegistryUtilities.SetDatasetProperty(m_datasetID, nameComponentId, strData);
				}	
				catch
				{}
			
				try
				{
                    dalraRa.Common.BARegistryUtilities.SetDatasetProperty(m_datasetID, nameIdName, strMetadata);
				}	
				catch
				{}

				try
				{
                    dalraRa.Common.BARegistryUtilities.SetDatasetProperty(m_datasetID, nameIdType, strDataType);
				}	
				catch
				{}

				totalItems ++;						
			}

			// Reloads the list from the rewritten entries of m_datasetID.
			FillDataItemsList();
		}

		/// <summary>
		/// The delete item is enabled only when the selected entry's stored type is add-on data.
		/// The list index plus 1 gives the entry's registry number.
		/// </summary>
		private void dataItemContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			bool toAllow = false;
			int selIndex = -1;

			// Test if a data component has been selected.
			if(this.lvDataComponents.SelectedItems.Count > 0)			
				selIndex = this.lvDataComponents.SelectedItems[0].Index;
			
			// If not nothing to do.
			if(selIndex == -1)
				toAllow = true;
			// Else check if it's from type of add-on data.
			else
			{
				IBAExtension pBAX = dalraRa.Common.Utilities.GetBAExtension(this.m_application) as IBAExtension;
				IBA9Properties pBA9Props = pBAX as IBA9Properties;

				// Type entries are read from m_datasetID, the dataset whose components are listed.
				IBA9PropertySet ds = pBA9Props.get_DatasetProperties(m_datasetID);

				string strTypeName = string.Format("DemographyDataType{0}", (selIndex + 1).ToString());
				
				object strType = ds.GetProperty(strTypeName);
				
				if(strType == null || strType.ToString().ToUpper() != "ADD-ON DATA")
						toAllow = true;			
			}
			// toAllow is true when deletion must be blocked, so the item's enabled state is its
			// inverse.
			this.deleteDataItemToolStripMenuItem.Enabled = !toAllow;
		}
		#endregion // dataComponent menu events
		#region Tolerance
		/// <summary>
		/// An unparsable value is replaced with 0, and valid text is rewritten in the current
		/// culture so that WriteStatus can parse it.
		/// </summary>
		private void tbMinTol_Leave(object sender, System.EventArgs e)
		{
			double minValue;
			try
			{
				minValue = Double.Parse(tbMinTol.Text);			
			}
			catch
			{
				minValue = 0.0;
			}		
			tbMinTol.Text = minValue.ToString();
		}

		/// <summary>
		/// An unparsable value is replaced with 6, the same fallback RestoreDT uses.
		/// </summary>
		private void tbMaxTol_Leave(object sender, System.EventArgs e)
		{
			double maxValue;
			try
			{
				maxValue = Double.Parse(tbMaxTol.Text);			
			}
			catch
			{
				maxValue = 6.0;
			}		
			tbMaxTol.Text = maxValue.ToString();
		}
		#endregion

		#region Generalized data
		private void useGeneralizedGeomChk_CheckedChanged(object sender, System.EventArgs e)
		{
            // Any toggle, even back to the original state, requests a map refresh on save.
            m_needToRefreshMap = true;
		}
		#endregion

		private void chkUpdateSR_CheckedChanged(object sender, System.EventArgs e)
		{
			// Same rule as for generalized data: any toggle requests a refresh on save.
			m_needToRefreshMap = true;
		}

		/// <summary>
		/// Enables or disables the variant radios and the name box together without changing their
		/// values.
		/// </summary>
		private void ChangeActive(bool active)
		{
			rbDonotUpd.Enabled = active;
			rbUpdateAnGL.Enabled = active;
			rbUpdatePrjGL.Enabled = active;
			tbNameGL.Enabled = active;
		}

		/// <summary>
		/// m_datasetID must be set before FillDataItemsList, which reads it. Segmentation levels
		/// are added with their caption as text and their name as ID.
		/// </summary>
		private void UpdateDataset(IBA9Properties baProp, IDSDataset dsDataset)
		{
            // Without the properties interface nothing changes, not even m_datasetID.
            if (baProp == null) return;
            IBA9PropertySet gProps = baProp.GlobalProperties;

            m_datasetID = dsDataset.ID;
            // A null ID is normalized to an empty string.
            if (m_datasetID == null || "" == m_datasetID)
                m_datasetID = "";

            FillDataItemsList();

            // Cleared before refilling, so the combo never mixes layers from two datasets.
            cmbSegmentationDataLayer.Items.Clear();
            dalraRa.Common.Utilities.GetBAExtension(this.m_application);
            // SegmantatonTaskExists checks the dataset passed in by its ID, which can differ from
            // the current dataset during a pending switch.
            if (dsDataset != null && dalraRa.Common.DatasetUtilities.SegmantatonTaskExists(dsDataset.ID))
            {
                BACommonInterfacesLib.IDSArrayProperty levels = dsDataset.Tasks.FindTaskByID("Segmentation").ArrayProperties.GetPropertyByName("Segmentation Levels");
                for (int i = 0; i < levels.Count; i++)
                {
                    cmbSegmentationDataLayer.Items.Add(new ComboItem(levels.GetProperty(i).Caption, levels.GetProperty(i).Name));
                }
            }
        }

		/// <summary>
		/// Scans entries numbered 1 to 19 and skips gaps and empty names, while the delete handler
		/// stops at the first gap. A missing path shows as empty text.
		/// </summary>
		public void FillDataItemsList ()
		{
			IBAExtension baExtension = dalraRa.Common.Utilities.GetBAExtension(this.m_application) as IBAExtension;
			IBA9Properties pBA = baExtension as IBA9Properties;

			IBA9PropertySet ds = pBA.get_DatasetProperties(m_datasetID);

            lvDataComponents.Items.Clear();
			for (int i=1;i<20; i++)
			{
				// Entries whose name is missing or empty are skipped even when a path is stored.
				string name = ds.GetProperty("DemographyDataDirName" + i) as string;
				string path = ds.GetProperty("DemographyDataDir" + i) as string;
				if (name != null && name != "")
				{
					ListViewItem item = new ListViewItem(name);
					item.SubItems.Add(path != null ? path : "");
					lvDataComponents.Items.Add(item);
				}
			}
		}
	    #region DriveTime Methods 

        private Dictionary<string, BACommonInterfacesLib.IServiceAreaSolverInfo> m_solvers;
        /// <summary>
        /// Built once per page. A repeated SolverID throws in Dictionary.Add.
        /// </summary>
        private void InitSolversList()
        {
            m_solvers = new Dictionary<string, BACommonInterfacesLib.IServiceAreaSolverInfo>();

            // Keyed by SolverID, the key SelectedSolver uses to find the solver an algorithm
            // names.
            foreach (BACommonInterfacesLib.IServiceAreaSolverInfo solver in dalraRa.Common.BAServiceAreaSolversFactory.Solvers)
            {
                m_solvers.Add(solver.SolverID, solver);
            }
        }

        private Dictionary<string, dalraRa.Common.ServiceAreaAlgorithm> m_algorithms;
        /// <summary>
        /// Rebuilt every time, because the list depends on m_availableGoodHierarchy from the last
        /// validated network.
        /// </summary>
        private void InitAlgorithmsList()
        {
            m_algorithms = new Dictionary<string, dalraRa.Common.ServiceAreaAlgorithm>();
            foreach (dalraRa.Common.ServiceAreaAlgorithm algorithm in dalraRa.Common.BAServiceAreaSolversFactory.GetAllAlgorithms(m_availableGoodHierarchy, false))
            {
                // Keyed by algorithm Name, which is also each combo item's Value, so
                // UseStreetHierarchy and SelectedSolver index this dictionary with the selection.
                m_algorithms.Add(algorithm.Name, algorithm);
            }
        }

        /// <summary>
        /// Rebuilds the algorithm combo and m_solverId2Idx, which maps algorithm names to combo
        /// indexes. The default algorithm id is taken once and kept.
        /// </summary>
        private void InitDTAlgComboBox()
        {
            // Both are cleared together so that combo indexes and m_solverId2Idx stay aligned.
            m_solverId2Idx.Clear();
            cmbDT_AlgType.Items.Clear();
            if (m_solvers == null)
            {
                InitSolversList();
            }
            InitAlgorithmsList();
            

            if (String.IsNullOrEmpty(m_defaultAlgorithmID))
            {
                m_defaultAlgorithmID = dalraRa.Common.BAServiceAreaSolversFactory.DefaultAlgorithm;
            }

            int algIndex = -1;
            int currentIndex = 0;
            // Dictionary enumeration order gives the combo order, and currentIndex follows it so
            // each name maps to its item's position.
            foreach (KeyValuePair<string, dalraRa.Common.ServiceAreaAlgorithm> pair in m_algorithms)
            {  
                string showName = null;
                try
                {
                    // An Alias getter that throws falls back to the algorithm name.
                    showName = pair.Value.Alias;
                }
                catch
                {
                    showName = pair.Value.Name;
                }

                cmbDT_AlgType.Items.Add(new dalraRa.Common.ListItem<string>(showName, pair.Value.Name));
                m_solverId2Idx.Add(pair.Value.Name, currentIndex);

                if (pair.Value.Name == m_defaultAlgorithmID)
                {
                    algIndex = currentIndex;
                }
                currentIndex++;
            }
            // Each item's Name is shown and its Value holds the algorithm name.
            this.cmbDT_AlgType.ValueMember = "Value";
            this.cmbDT_AlgType.DisplayMember = "Name";

            // Clearing the items reset the selection, so the default algorithm or else the first
            // entry is chosen here; RestoreDTAlgType may then replace it with the stored choice.
            if (algIndex == -1)
            {
                if (cmbDT_AlgType.Items.Count > 0)
                {
                    cmbDT_AlgType.SelectedIndex = 0;
                }
            }
            else
            {
                cmbDT_AlgType.SelectedIndex = algIndex;
            }
        }

	    /// <summary>
	    /// The item whose location tooltip is showing, or null when none is.
	    /// </summary>
	    private ListViewItem m_oldItem;

	    /// <summary>
	    /// Shows the full location as a tooltip only when it is wider than its column. m_oldItem
	    /// stops the tooltip from being reshown on every mouse move over the same item.
	    /// </summary>
	    private void lvDataComponents_MouseMove(object sender, MouseEventArgs e)
	    {
	        ListViewItem item = lvDataComponents.GetItemAt(e.X, e.Y);
	        if (item != null)
	        {
	            // Only the location column, sub-item 1, gets a tooltip.
	            if (item.SubItems.Count > 1 && item.GetSubItemAt(e.X, e.Y) == item.SubItems[1])
	            {
	                if (item == m_oldItem)
	                {
	                    return;
	                }
	                m_oldItem = item;
	                using (Graphics g = lvDataComponents.CreateGraphics())
	                {
	                    if (g.MeasureString(item.SubItems[1].Text, item.Font).Width
	                        > lvDataComponents.Columns[1].Width)
	                    {
	                        // Placed 3 pixels into the location cell at its top edge.
	                        this.toolTip1.Show(item.SubItems[1].Text, this.lvDataComponents,
	                            item.SubItems[1].Bounds.Left + 3, item.SubItems[1].Bounds.Top);
	                        return;
	                    }
	                }
	            }
	        }
	        // Moving off the location column hides the tooltip and forgets the item, so returning
	        // to it shows the tooltip again.
	        m_oldItem = null;
	        this.toolTip1.Hide(this.lvDataComponents);
	    }

	    private void lvDataComponents_MouseLeave(object sender, EventArgs e)
	    {
	        // Forgetting the item lets the tooltip show again when the mouse comes back over it.
	        m_oldItem = null;
	        this.toolTip1.Hide(this.lvDataComponents);
	    }

		/// <summary>
		/// The tooltip appears only when the path is wider than the combo.
		/// </summary>
		private void cmbStreets_MouseHover(object sender, System.EventArgs e)
		{
			using (Graphics g = this.cmbStreets.CreateGraphics())
			{
				if (g.MeasureString(cmbStreets.Text, cmbStreets.Font).Width 
					>cmbStreets.ClientSize.Width)
				{
					this.toolTip1.Show(cmbStreets.Text, this.cmbStreets, 2, 2);
				}
			}
		}

		private void cmbStreets_MouseLeave(object sender, System.EventArgs e)
		{
			this.toolTip1.Hide(this.cmbStreets);
		}
#region DRIVE_TIME_CONTROLS

		/// <summary>
		/// m_cancelEvents suppresses grid and combo events while the sheet is filled. Any failure
		/// hides the speed controls instead of showing a partial grid.
		/// </summary>
		private void InitDriveTimeSheet()
		{
			try
			{
				m_cancelEvents = true;
				// Controls are shown first; ReadExistingSpeedValues hides them again when the
				// network's speeds cannot be read.
				EnableDriveTimeControls(true);
				ReadExistingSpeedValues();
				m_cancelEvents = false;
			}
			catch 
			{
				EnableDriveTimeControls(false);
			}
		}

		/// <summary>
		/// m_dtSettings is set only by RestoreDT when a network is selected. WriteStatus wraps this
		/// call in a catch, so a failure here skips the rest of that drive-time block.
		/// </summary>
		private void CompleteDriveTime(IBA9PropertySet globalProp)
		{
			// Speeds are written only after an edit or a template pick set IsChanged; the template
			// selected in the combo is saved, in base units.
			if (m_dtSettings.IsChanged)
			{
				var speeds = (ArrayList)m_dtList[dtTemplateCbx.SelectedItem.ToString()];
                m_dtSettings.WriteSpeedValues(speeds);
			}

		    // A restriction is on exactly when its name is checked. Names must be unique, because
		    // a repeated checked name throws in Add.
		    var restrictions = new Dictionary<string, bool>();
			foreach (object selection in restrictionsCheckedListBox.CheckedItems)
			{
			    restrictions.Add(selection.ToString(), true);
            }
            for (int i = 0; i < m_dtSettings.RestrictionsCount; i++)
			{
				dalraRa.Common.BANetworkRestriction res = m_dtSettings.GetRestriction(i);
			    res.Value = restrictions.ContainsKey(res.Name);
			}
			// Restrictions are always written, whether or not the speeds changed.
			m_dtSettings.WriteSettings();
			// Direction is written only when everything above succeeds.
			dalraRa.Common.GlobalProperties.DirectionTowardsFacility = towardRadioButton.Checked;
        }
		
        /// <summary>
        /// The error label is shown exactly when the speed controls are hidden. Hiding also clears
        /// the grid rows.
        /// </summary>
        private void EnableDriveTimeControls(bool value)
		{
            lbErrorSpeedAccess.Visible = !value;
            
			dtSpeedUnitsCbx.Enabled = value;
			dtSpeedUnitsCbx.Visible = value;
			dtTemplateCbx.Enabled = value;
		    dtTemplateCbx.Visible = value;
			dtDataGrid.Enabled = value;
		    dtDataGrid.Visible = value;
            
			label14.Visible = value;
			label19.Visible = value;
			if (!value)
                dtDataTable.Rows.Clear();
		}

		/// <summary>
		/// Loads the unit list and the category captions from speedsettings.xml in the drive-time
		/// settings folder, then the presets from the drive-time task. If the file is missing, the
		/// document has no root, the units combo stays disabled, and the grid shows raw key names.
		/// </summary>
		private void ReadExistingSpeedValues()
		{	
			//Reset Data Source for dtSpeedUnitsCbx. Used when a Street Database was changed or empty DB name was set.
			dtSpeedUnitsCbx.DataSource = null;
			// Stays disabled until both units and categories are read; DTListToRows and
			// DTRowsToList treat a disabled combo as no unit conversion.
			dtSpeedUnitsCbx.Enabled = false;

			m_speedCategories.Clear();
			m_speedUnits.Clear();

			//Take the speed units and categories from the local speedsettings.xml file 
			XmlDocument doc = new XmlDocument();
			string filePath =  string.Format(@"{0}\speedsettings.xml", m_dtSettings.Directory);
			if (File.Exists(filePath))
				doc.Load(filePath);

			// An empty culture name gives the invariant culture, so "1.609" parses the same under
			// any user locale.
			CultureInfo provider = new CultureInfo("");

			XmlElement root = doc.DocumentElement;
			if (root != null)
			{
				// Read speed units
				XmlNode speedunits = root.SelectSingleNode("speedunits");
				// A root without a speedunits element throws here. InitDriveTimeSheet turns that
				// into hidden drive-time controls.
				foreach (XmlNode node in speedunits)
				{
					try
					{
						// An entry without a name or value attribute, or with an unparsable value,
						// is skipped.
						m_speedUnits.Add(new dalraRa.Common.ListItemDouble(node.Attributes["name"].Value,
						                                                   double.Parse(node.Attributes["value"].Value, provider)));
					}
					catch
					{ }
				}
				// Read speed categories
				XmlNode speedcategories = root.SelectSingleNode("speedcategories");
				// A root without a speedcategories element throws here, like a missing speedunits
				// element.
				foreach (XmlNode node in speedcategories)
				{
					if (node.Name != "speedcategory")
						continue;

					var speedUnitsCaptions = new Dictionary<string, string>();
				    try
				    {
				        foreach (XmlNode label in node)
				        {
				            if (label.Name != "label")
				                continue;

				            // Labels match unit names by exact string; a second label for the same
				            // unit throws in Add, and the catch drops the whole category.
				            string su = label.Attributes["speedunits"].Value;
				            foreach (dalraRa.Common.ListItemDouble item in m_speedUnits)
				            {
				                if (item.Name != su)
				                    continue;
				                speedUnitsCaptions.Add(su, label.Attributes["caption"].Value);
				                break;
				            }
				        }
				        // A category is kept only if at least one of its labels names a unit
				        // already read. Categories whose labels name unknown units are dropped.
				        if (speedUnitsCaptions.Count <= 0)
				            continue;

				        // A category without an id attribute throws and is skipped; a duplicate id
				        // is dropped the same way.
				        string key = node.Attributes["id"].Value;
				        m_speedCategories.Add(key, speedUnitsCaptions);
				    }
				    catch
				    {
				    }
				}
			}
			// The units combo is bound only when both lists have entries; otherwise it stays
			// disabled and unbound.
			if (m_speedUnits.Count > 0 && m_speedCategories.Count > 0)
			{
				dtSpeedUnitsCbx.DataSource = m_speedUnits;
				dtSpeedUnitsCbx.DisplayMember = "Name";
				dtSpeedUnitsCbx.SelectedIndex = 0;
				dtSpeedUnitsCbx.Enabled = true;

				IBAExtension extension = dalraRa.Common.Utilities.GetBAExtension(this.m_application) as IBAExtension;
				IBA9Properties baExtension = extension as IBA9Properties;
				IBA9PropertySet datasetProp = baExtension.get_DatasetProperties(dalraRa.Common.DatasetUtilities.CurrentDataset.ID);
				// The stored unit is looked up in dataset properties first, then in global
				// properties, and falls back to "MPH". An unmatched name leaves the first unit
				// selected.
				string units = datasetProp.GetProperty(driveTimeSpeedUnits) as string;
				if (units == null || units == "")
				{
					IBA9PropertySet globalProp = baExtension.GlobalProperties;
					units = globalProp.GetProperty(driveTimeSpeedUnits) as string;
					if (units == null || "" == units)
						units = "MPH";
				}
				// Matched by exact name; with no match the first unit selected above stays.
				for (int i=0;i<this.dtSpeedUnitsCbx.Items.Count;i++)
				{
					if (((dalraRa.Common.ListItemDouble)this.dtSpeedUnitsCbx.Items[i]).Name == units)
					{
						this.dtSpeedUnitsCbx.SelectedIndex = i;
						break;
					}
				}
            }
            
			//Read the speed presets of the drive time task of the current dataset.
			BACommonInterfacesLib.IDSTask task = dalraRa.Common.DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("StoreMarketAnalysis").SubTasks.FindTaskByID("StoreMarketAnalysis.DriveTime");

			// Display name used for the custom template in the combo and in m_dtList.
			m_custTemplateName = task.SimpleProperties.GetValueByName("Custom");

			// Preset values in the task are divided by the factor of the task's SpeedUnits, so
			// m_dtList holds every template in the unit whose factor is 1. For example, a preset
			// of 80 with a factor of 1.6 is kept as 50. m_speedUnits must already be filled from
			// speedsettings.xml at this point; otherwise DTUnits2Factor returns 0 and the division
			// yields infinity.
			double unitsFactor = 1.0;
            string mu = task.SimpleProperties.GetValueByName("SpeedUnits");
            if (!string.IsNullOrEmpty(mu))
            {
                unitsFactor = DTUnits2Factor(mu);
            }

            BACommonInterfacesLib.IDSArrayProperty arrProp = task.ArrayProperties.GetPropertyByName("SpeedPresets");
			// A fresh list on each call drops any custom template added earlier.
			m_dtList = new SortedList();
			for (int i = 0; i < arrProp.Count; i++)
			{
				ArrayList list = new ArrayList();
				BACommonInterfacesLib.IDSComplexProperty prop = arrProp.GetProperty(i);
				for (int j = 0; j < prop.SimpleProperties.Count; j ++)
				{
					// Preset values are parsed with the invariant culture, like the values in the
					// XML file.
					double dtime = double.Parse(prop.SimpleProperties.get_PropertyValue(j), provider);
					dtime /= unitsFactor;
					list.Add(new dalraRa.Common.ListItemDouble(prop.SimpleProperties.get_PropertyName(j), dtime));
				}
				// Preset names must be unique; a duplicate throws in Add, and InitDriveTimeSheet
				// then hides the speed controls.
				m_dtList.Add(prop.Name, list);
			}

            // A null result means the network's speeds cannot be read, so the whole speed editor
            // is hidden.
            var currentSpeeds = m_dtSettings.ReadSpeedValues();
            if (currentSpeeds == null)
            {
                EnableDriveTimeControls(false);
				return;
			}

			// Speeds that match no preset are added under the custom template name so that the
			// combo can still show them.
			string profileName = IsValuesAlreadyExist(m_dtList, currentSpeeds);
			if (null == profileName)
			{	
				m_dtList.Add(m_custTemplateName, currentSpeeds);
				profileName = m_custTemplateName;
			}

			// Fills the template combo and the grid, selecting the matched preset or the custom
			// template.
			UpdateDriveTimeCombo(m_dtList, profileName);
		}

		/// <summary>
		/// Returns the key of the first preset, in SortedList key order, whose speeds match
		/// comparVals; returns null when none match. Both sides are sorted by category name before
		/// comparing, so the order of entries in either list does not matter.
		/// </summary>
		private string IsValuesAlreadyExist(SortedList exstVals, ArrayList comparVals)
		{
		    Func<ArrayList, List<dalraRa.Common.ListItemDouble>> sortByCategoryName = inList =>
		    {
                // OrderBy is stable, so entries with equal names keep their input order.
                return inList.Cast<dalraRa.Common.ListItemDouble>().OrderBy(x => x.Name).ToList();
		    };

		    // Two speeds count as equal when they differ by no more than one unit in the last kept
		    // decimal. For example, with DecimalsNumber = 2 the tolerance is 1 / 10^2 = 0.01, so
		    // 49.995 and 50.0 match.
		    var tolerance = 1.0 / Math.Pow(10, dalraRa.Common.DriveTimeSettings.DecimalsNumber);

            var comparSorted = sortByCategoryName(comparVals);
            // Reset for each preset; the first preset that keeps it true is returned.
            bool isValueTheSame = true;
			for (int i = 0; i < exstVals.Count; i++)
			{
				isValueTheSame = true;

                var exstSorted = sortByCategoryName((ArrayList)exstVals.GetByIndex(i));
			    // Lists of different length never match, even when every shared category has the
			    // same value.
			    if (comparVals.Count != exstSorted.Count)
			    {
			        isValueTheSame = false;
			    }
			    else
			    {
			        for (int j = 0; j < comparVals.Count; j++)
			        {
			            var speedValue1 = exstSorted[j];
			            var speedValue2 = comparSorted[j];
			            // After sorting, names must match pair by pair; any mismatch rejects the
			            // preset.
			            if (speedValue1.Name == speedValue2.Name)
			            {
			                if (Math.Abs(speedValue1.Value - speedValue2.Value) > tolerance)
			                {
			                    isValueTheSame = false;
			                    break;
			                }
			            }
			            else
			            {
			                isValueTheSame = false;
			                break;
			            }
			        }
			    }
                
                if (isValueTheSame)
					return (string)exstVals.GetKey(i);
			}

			return null;
		}

		/// <summary>
		/// SortedList keys come out in sorted order, so the custom template appears among the
		/// presets in alphabetical position. An empty profile name selects nothing.
		/// </summary>
		private void UpdateDriveTimeCombo(SortedList list, string selectedProfile)
		{
			dtTemplateCbx.Items.Clear();
			for (int i = 0; i < list.Keys.Count; i++)
			{
				string key = (string)list.GetKey(i);
				dtTemplateCbx.Items.Add(key);

                // Setting SelectedIndex raises dtTemplateCbx_SelectedIndexChanged;
                // InitDriveTimeSheet holds m_cancelEvents, so that handler returns without marking
                // the speeds changed.
                if (selectedProfile != "" && selectedProfile == key)
					dtTemplateCbx.SelectedIndex = i;
			}
			
            this.DTListToRows(selectedProfile);
			dtTemplateCbx.Refresh();
		}

		/// <summary>
		/// Any user edit in the grid moves the values into the custom template and selects it.
		/// m_cancelEvents is raised around the selection change so that
		/// dtTemplateCbx_SelectedIndexChanged does not reload the grid over the edit.
		/// </summary>
		private void DTDataTable_RowChanged(object sender, DataRowChangeEventArgs args)
		{
			if (m_cancelEvents)
				return;

			// When missing, the custom name is appended at the end of the combo rather than at its
			// sorted position.
			if (!dtTemplateCbx.Items.Contains(m_custTemplateName))
				dtTemplateCbx.Items.Add(m_custTemplateName);

            // Grid values are converted from the shown unit back to base units before being stored
            // in the template.
            this.DTRowsToList(m_custTemplateName);

			m_cancelEvents = true;
			dtTemplateCbx.SelectedItem = m_custTemplateName;
			m_cancelEvents = false;
			dtDataGrid.Refresh();
            // Marks the speeds as changed so that CompleteDriveTime writes them on save.
            m_dtSettings.IsChanged = true;
		}

	    /// <summary>
	    /// Returns the factor of the named unit, or 0 when the name is not in m_speedUnits. Callers
	    /// treat 0 as "unknown unit".
	    /// </summary>
	    private double DTUnits2Factor(string unitsSelected)
		{
            foreach (dalraRa.Common.ListItemDouble item in m_speedUnits)
			{
				if (item.Name == unitsSelected)
				    return item.Value;
			}
            return 0;
		}

		/// <summary>
		/// Writes the grid rows back into the named template in base units. Each row value is
		/// divided by the factor of the unit shown, so with a factor of 2 a grid value of 60 is
		/// stored as 30. A factor of 0, or a disabled units combo, stores values unchanged.
		/// </summary>
		private void DTRowsToList(string templateName)
		{
			double convertFactor = 0;
			// The selected item is the unit the grid shows, and its factor converts grid values
			// back.
			if (dtSpeedUnitsCbx.Enabled)
                convertFactor = DTUnits2Factor(((dalraRa.Common.ListItemDouble)dtSpeedUnitsCbx.SelectedItem).Name);
            if (convertFactor == 0)
                convertFactor = 1;

            bool isNewList = !m_dtList.Contains(templateName);
            ArrayList exstRow = isNewList ? new ArrayList() : (ArrayList)m_dtList[templateName];

			for (int i = 0; i < dtDataTable.Rows.Count; i++)
			{
				DataRow row = dtDataTable.Rows[i];
				string name = row[speedDT] as string;
				double val = 0.0;
				try
				{
                    // A value that cannot be converted is stored as 0.
                    if (!dalraRa.Common.Utilities.ObjectToDouble(row[valueDT], out val))
						val = 0;
				}
				catch
				{}
				// m_speedsTable maps a category key to the caption shown in the grid. This lookup
				// turns a row caption back into its key, and rows whose caption is not found are
				// dropped.
				foreach (string key in m_speedsTable.Keys)
				{
                    dalraRa.Common.ListItemDouble currItem = m_speedsTable[key];
					if (name != currItem.Name)
						continue;
                    
					dalraRa.Common.ListItemDouble item = new dalraRa.Common.ListItemDouble(key, val / convertFactor);
					// For a new template, entries are appended in grid row order.
					if (isNewList)
					{
						exstRow.Add(item);
						break;
					}
					
					// Existing entries are replaced at the same index, so the template keeps its
					// original order.
					foreach (dalraRa.Common.ListItemDouble pItem in exstRow)
					{
						if (pItem.Name != key)
							continue;
						int index = exstRow.IndexOf(pItem);
						exstRow.Remove(pItem);
						exstRow.Insert(index, item);
						break;
					}
					break;
				}
			}
			// A new template is added only after every row is converted.
			if (isNewList)
			    m_dtList.Add(templateName, exstRow);
		}

		/// <summary>
		/// Rebuilds the grid from a template. Values are multiplied by the current unit factor and
		/// rounded to DecimalsNumber places. For example, 30 with a factor of 1.609 and 2 decimals
		/// shows as 48.27.
		/// </summary>
		private void DTListToRows(string templateName)
		{
			var exstRow = (ArrayList)m_dtList[templateName];
			
			if (dtSpeedUnitsCbx.Enabled)
			{
				string curSel = ((dalraRa.Common.ListItemDouble)dtSpeedUnitsCbx.SelectedItem).Name;
                double convertFactor = DTUnits2Factor(curSel);

				m_speedsTable.Clear();
				foreach (dalraRa.Common.ListItemDouble item in exstRow)
				{
					// Only categories that have a caption for the selected unit are shown. A
					// template entry with no caption for that unit is hidden from the grid.
					if (!m_speedCategories.ContainsKey(item.Name))
						continue;

                    var unitsCaptions = m_speedCategories[item.Name];
                    if (!unitsCaptions.ContainsKey(curSel))
						continue;

                    var speed = Math.Round(item.Value * convertFactor, dalraRa.Common.DriveTimeSettings.DecimalsNumber);
                    m_speedsTable.Add(item.Name, new dalraRa.Common.ListItemDouble(unitsCaptions[curSel], speed));
				}

				// An unknown unit disables the units combo and clears both lookups. The branch
				// below then shows the raw stored values under their key names.
				if (0 == convertFactor)
				{
					this.dtSpeedUnitsCbx.DataSource = null;
					this.dtSpeedUnitsCbx.Enabled = false;
					m_speedCategories.Clear();
					m_speedUnits.Clear();
				}

			}

			if (!dtSpeedUnitsCbx.Enabled)
			{
				m_speedsTable.Clear();
                foreach (dalraRa.Common.ListItemDouble item in exstRow)
				{
					// Without units, each row shows the category key and the stored base value
					// unconverted.
					m_speedsTable.Add(item.Name, new dalraRa.Common.ListItemDouble(item.Name, item.Value));
				}
			}

			// Clearing and adding rows raises RowChanged. Callers set m_cancelEvents first so that
			// DTDataTable_RowChanged does not treat the rebuild as a user edit.
			dtDataTable.Rows.Clear();
			// Dictionary enumeration order decides the row order in the grid.
			foreach (dalraRa.Common.ListItemDouble item in m_speedsTable.Values)
			{
				DataRow newRow = dtDataTable.NewRow();
				newRow[speedDT] = item.Name;
				newRow[valueDT] = item.Value;
				dtDataTable.Rows.Add(newRow);
			}
		}

		/// <summary>
		/// Picking a template always marks the speeds as changed, even when the same values are
		/// picked again.
		/// </summary>
		private void dtTemplateCbx_SelectedIndexChanged(object sender, EventArgs e)
		{
            if (m_cancelEvents)
				return;

            m_dtSettings.IsChanged = true;
			m_cancelEvents = true;
			DTListToRows(dtTemplateCbx.SelectedItem.ToString());
			m_cancelEvents = false;
		}

		/// <summary>
		/// Unlike most settings, the chosen speed unit is written to the dataset properties at
		/// once, not in WriteStatus.
		/// </summary>
		private void dtSpeedUnitsCbx_SelectedIndexChanged(object sender, EventArgs e)
		{
			dalraRa.Common.Logger.Trace("Enter dtSpeedUnitsCbx_SelectedIndexChanged", "dalraRa.BAPreferences",
                System.Diagnostics.TraceLevel.Verbose);

			// ReadExistingSpeedValues sets the data source and index while m_cancelEvents is
			// raised, so those changes do not write the property.
			if (m_cancelEvents)
				return;

			IBAExtension extension = dalraRa.Common.Utilities.GetBAExtension(m_application) as IBAExtension;
			IBA9Properties baExtension = extension as IBA9Properties;
			IBA9PropertySet datasetProp = baExtension.get_DatasetProperties(dalraRa.Common.DatasetUtilities.CurrentDataset.ID);
			dalraRa.Common.Logger.Trace("dtSpeedUnitsCbx_SelectedIndexChanged Before setting property", "dalraRa.BAPreferences",
                System.Diagnostics.TraceLevel.Verbose);
            datasetProp.SetProperty(driveTimeSpeedUnits, ((dalraRa.Common.ListItemDouble)dtSpeedUnitsCbx.SelectedItem).Name);
			dalraRa.Common.Logger.Trace("dtSpeedUnitsCbx_SelectedIndexChanged After setting property", "dalraRa.BAPreferences",
                System.Diagnostics.TraceLevel.Verbose);

			m_cancelEvents = true;
			dalraRa.Common.Logger.Trace("dtSpeedUnitsCbx_SelectedIndexChanged Before DTListToRows", "dalraRa.BAPreferences",
                System.Diagnostics.TraceLevel.Verbose);
			// The grid is rebuilt in the new unit from the selected template's base values, so
			// switching units back and forth never compounds rounding.
			DTListToRows(dtTemplateCbx.SelectedItem.ToString());
			dalraRa.Common.Logger.Trace("dtSpeedUnitsCbx_SelectedIndexChanged After DTListToRows", "dalraRa.BAPreferences",
                System.Diagnostics.TraceLevel.Verbose);
			m_cancelEvents = false;
		}


#endregion	// DriveTime Events

		#region StreetSource

		private bool AreMapsEmpty(IMaps maps)
		{
			bool layersExist = false;
			for (int i=0;i<maps.Count;i++)
			{
				if (maps.get_Item(i).LayerCount > 0)
				{
					layersExist = true;
					break;
				}
			}
			return !layersExist;
		}

		/// <summary>
		/// Collects the network dataset paths of network layers in every map, with ".rs" appended,
		/// without duplicates. Returns null when there are none or on any failure.
		/// </summary>
		private string[] GetFilesFromMap()
		{
			string[] paths = null;
			try
			{
				IMxDocument pMXDoc = (IMxDocument)m_application.Document;
				IMaps pMaps = pMXDoc.Maps;

				UID uid = new UIDClass();
				// Layers are enumerated through group layers with this UID filter, and each one is
				// still checked for INetworkLayer.
				uid.Value = "{6CA416B1-E160-11d2-9F4E-00C04F6BC78E}";

				IEnumLayer pEnumLayer = null;
				Hashtable htable = null;
				for (int i=0;i<pMaps.Count;i++)
				{
					pEnumLayer = null;
					IMap pMap = pMaps.get_Item(i);

					try
					{
						// A map that cannot enumerate its layers is skipped.
						pEnumLayer = pMap.get_Layers(uid, true);
					}
					catch
					{}

					if (pEnumLayer != null)
					{
						ILayer pLayer;
						while ((pLayer = pEnumLayer.Next()) != null)
						{
							if (pLayer is INetworkLayer)
							{
								IDataset ds = (IDataset)((INetworkLayer)pLayer).NetworkDataset;
								if (htable == null)
									htable = new Hashtable();
								// Built with a backslash separator, so it can match paths found on
								// disk and merge with them in SetAvailNetworks' table.
								string pth = (ds.Workspace.PathName + @"\" + ds.Name) + ".rs";
								if (!htable.Contains(pth))
								{
									htable.Add(pth, 0);
								}
							}
						}
					}
				}

				if (htable != null)
				{
					if (htable.Count > 0)
					{
						paths = new string[htable.Count];
						// Keys are copied in Hashtable order, so the returned order is
						// unspecified.
						htable.Keys.CopyTo(paths, 0);
					}
				}
			}
			catch
			{}
			return paths;
		}

		/// <summary>
		/// Subfolders are searched only when the folder itself has no match, so a folder with
		/// matches stops the descent below it.
		/// </summary>
		private void FindFilesByExtensions (ref Hashtable filesTable, string dirPath, string extension)
		{
			string[] files;
			files = Directory.GetFiles(dirPath, "*." + extension);

			if (files.Length == 0)
			{
				string[] dirs = Directory.GetDirectories(dirPath);
				foreach(string dir in dirs)
					FindFilesByExtensions (ref filesTable, dir, extension);
			}

			if (files.Length > 0)
			{
				if (filesTable == null)
					filesTable = new Hashtable();

				foreach(string fl in files)
				{
					// The table removes duplicates across both extension passes.
					if (!filesTable.Contains(fl))
						filesTable.Add(fl, 0);
				}
			}
		}

		/// <summary>
		/// A file path is reduced to its folder before searching. Returns null when nothing is
		/// found.
		/// </summary>
		private string[] GetFiles(string inPath)
		{
			string path;
			DirectoryInfo dirInfo;
			if (!File.Exists(inPath))
			{
				dirInfo = new DirectoryInfo(inPath);
			}
			else
			{
				// The folder is everything before the last backslash.
				dirInfo = new DirectoryInfo(inPath.Substring(0, inPath.LastIndexOf(@"\")));
			}
			path = dirInfo.FullName;

			Hashtable filesTable = null;
			// Both .rs and .nd files are collected into one table, and each pass searches the
			// whole tree under the folder.
			FindFilesByExtensions(ref filesTable, path, @"rs");
			FindFilesByExtensions(ref filesTable, path, @"nd");
			
			string[] files = null;

			if (filesTable != null && filesTable.Keys.Count > 0)
			{
				files = new string[filesTable.Keys.Count];
				filesTable.Keys.CopyTo(files, 0);
			}
			return files;
		}

	    /// <summary>
	    /// Candidates come from the given path, the maps' network layers, then the data folders.
	    /// Hashtable order is unspecified, so the combo order can change between runs. With no
	    /// given path, the drive-time task's DTLayer supplies the default selection.
	    /// </summary>
	    private void SetAvailNetworks(string path)
		{
			try
			{
				Hashtable htable = new Hashtable();
				string pth = path;
				if (!string.IsNullOrEmpty(pth))
				{
					htable.Add(path, 0);
				}

				string[] paths = GetFilesFromMap();
				if (paths != null && paths.Length > 0)
				{
					foreach (string p in paths)
					{
						if (!htable.Contains(p))
							htable.Add(p, 0);
					}
				}


                // Blank data-folder entries are skipped.
                foreach (string dataDir in dalraRa.Common.DatasetUtilities.DemographyDataDirs.Where(s=>!string.IsNullOrWhiteSpace(s)))
				{
					DirectoryInfo dirInfo = new DirectoryInfo(dataDir);
					pth = dirInfo.FullName;

					paths = GetFiles(pth);
					if (paths != null)
					{
						foreach (string p in paths)
						{
							if (!htable.Contains(p))
								htable.Add(p, 0);
						}
					}
				}

				if (htable != null && htable.Keys.Count > 0)
				{
                    //Get value of StreetsNetwork prop of the current dataset 
                    string val = path;                    

					if (val == null || val =="")
					{
                        IBAExtension extension = dalraRa.Common.Utilities.GetBAExtension(this.m_application) as IBAExtension;
                        BACommonInterfacesLib.IDSTask task = extension.CurrentDataset.Tasks.FindTaskByID("StoreMarketAnalysis").SubTasks.FindTaskByID("StoreMarketAnalysis.DriveTime");
						string  driveTimeLayerId = task.SimpleProperties.GetValueByName("DTLayer");
                        BACommonInterfacesLib.IDataQuery dataQuery = dalraRa.Common.DatasetUtilities.GetBADataQuery();
						// The DTLayer id is resolved to a full path through the data query for the
						// current dataset.
						val = dataQuery.get_FullPath(driveTimeLayerId, extension.CurrentDataset.ID);
                    }

					// Cleared only when candidates exist, so an empty search keeps the old list.
					cmbStreets.Items.Clear();
					foreach (string p in htable.Keys)
					{
						cmbStreets.Items.Add(p);
						// Only a candidate equal to the default path is validated and selected; a
						// default not among the candidates leaves no selection.
						if (val == p)
						{
							m_selStreetNetworkDSPath = val;
							ValidateStreetSource(val);
						}
					}
				}
			}
			catch
			{}
		}
		#endregion	// StreetSource

		/// <summary>
		/// The path is written to the properties before the network is opened, so the choice is
		/// stored even when the network fails to open.
		/// </summary>
		private void ValidateStreetSource(string path)
        {
            IBA9PropertySet datasetProp = dalraRa.Common.BAPropertiesUtilities.GetCurrentDatasetProperties();
            IBA9PropertySet globalProp = dalraRa.Common.BAPropertiesUtilities.GetBAGlobalProperties();

            // Save network path in appropriate place
            (dalraRa.Common.DatasetUtilities.IsDatasetAvailable ? datasetProp : globalProp).SetProperty("StreetsNetwork", path);
            INetworkDataset pND = null;

			try
			{
                pND = dalraRa.Common.NWDataset.Instance().NetworkDataset;
			}
			catch 
			{
			}
			if (pND == null)
			{
				cmbStreets.SelectedItem = null;
			}
			else
			{
				// A selection change here raises cmbStreets_SelectedIndexChanged, which calls this
				// method and RestoreDT again.
				cmbStreets.SelectedItem = path;
			}

		    bool availableGoodHierarchy = false;
            try
            {
                // A null or unreadable network throws here and counts as having no hierarchy.
                int iAttrCount = pND.AttributeCount;
                for (int j = 0; j < iAttrCount; j++)
                {
                    INetworkAttribute nativeAttr = pND.get_Attribute(j);
                    if (nativeAttr.UsageType == esriNetworkAttributeUsageType.esriNAUTHierarchy)
                    {
                        availableGoodHierarchy = true;
                        break;
                    }
                }
            }
            catch
            {
                availableGoodHierarchy = false;
            }
		    // InitAlgorithmsList reads this the next time the algorithm combo is built.
		    m_availableGoodHierarchy = availableGoodHierarchy;
		}

		#endregion // DriveTime Methods 
		
		/// <summary>
		/// Cancel changes nothing. A chosen dataset is added and selected, and the algorithms are
		/// rebuilt because hierarchy support may differ.
		/// </summary>
		private void btNwOpen_Click(object sender, System.EventArgs e)
		{
			try
			{
				IGxDialog pNDs = new GxDialogClass();

				pNDs.AllowMultiSelect = false;
				pNDs.Title = "Specify Network Dataset";
				IGxObjectFilterCollection pFilterCol = (IGxObjectFilterCollection)pNDs;
				IGxObjectFilter filter = new GxFilterNetworkDatasetsClass();
				// Only network datasets are offered by this filter.
				pFilterCol.AddFilter(filter, true);
				IEnumGxObject pEnum;
				if (pNDs.DoModalOpen(this.Handle.ToInt32(), out pEnum) == true)
				{
					IGxObject obj = pEnum.Next();
                    if (obj == null)
                    {
                        // An empty pick rebuilds the list with the drive-time task's default
                        // network.
                        SetAvailNetworks(null);
                    }
                    else
                    {
                        SetAvailNetworks(obj.FullName);
                    }
                    // Rebuilt because the newly validated network may change
                    // m_availableGoodHierarchy.
                    InitDTAlgComboBox();
				}
			}
			catch
			{
			}
		}


	    #region UseHierachyWarning dialog

	    /// <summary>
	    /// Returns false before the algorithms are loaded. After that, a selected algorithm is
	    /// required.
	    /// </summary>
	    private bool UseStreetHierarchy
	    {
	        get
	        {
	            if (m_algorithms == null)
	            {
	                return false;
	            }
	            var algorithmName = ((dalraRa.Common.ListItem<string>)this.cmbDT_AlgType.SelectedItem).Value;
                // Reads the UseStreetHierarchy flag of the selected algorithm from m_algorithms.
                return m_algorithms[algorithmName].UseStreetHierarchy;
	        }
	    }

	    #endregion

        /// <summary>
        /// Unchecking the proxy option saves empty strings, which clears the stored proxy.
        /// </summary>
        private void proxySettingsBtn_Click(object sender, EventArgs e)
        {
            var proxySettingsForm = new ProxySettingsForm();
            string p1, p2, p3;
            dalraRa.Common.GEClient.ArcGISOnline.LoadProxySettings(out p1, out p2, out p3);
            proxySettingsForm.ProxyURL = p1;
            proxySettingsForm.ProxyLogin = p2;
            proxySettingsForm.ProxyPassword = p3;
            // The proxy counts as in use when a URL is stored.
            proxySettingsForm.UseProxySettings = !string.IsNullOrEmpty(p1);
            // The form is owned by the application's main window.
            var owner = new WindowObject(m_application.hWnd);
            var result = proxySettingsForm.ShowDialog(owner);

            if (result == DialogResult.OK)
            {
                if (proxySettingsForm.UseProxySettings)
                {
                    dalraRa.Common.GEClient.ArcGISOnline.SaveProxySettings(proxySettingsForm.ProxyURL, proxySettingsForm.ProxyLogin, proxySettingsForm.ProxyPassword);
                }
                else
                {
                    dalraRa.Common.GEClient.ArcGISOnline.SaveProxySettings("", "", "");
                }
            }
        }

        private void standardRepositoryRadioButton_CheckedChanged(object sender, EventArgs e)
        {   
        }

        #region Geoenrichment Countries CB

        /// <summary>
        /// Combo item for one country: the base item gets the country id and name, and Country
        /// keeps the full record for saving and hierarchy lookup.
        /// </summary>
        public class CountryInfoItem : dalraRa.Controls.Controls.SimpleFilterComboboxItem
        {
            public dalraRa.Common.GEClient.CountryInfo Country { get; set; }
            public CountryInfoItem(dalraRa.Common.GEClient.CountryInfo info) : base(info.id, info.name)
            {
                Country = info;
            }
        }

        /// <summary>
        /// Runs on a worker thread. An exception here reaches the completed handler as e.Error.
        /// </summary>
        private void onlineDataBackgroundWorker_DoWorkForGeoenrichmentCountriesCB(object sender, DoWorkEventArgs e)
        {
            var info = (dalraRa.Common.GEClient.ArcGISOnline.ArcGISOnlineInfo) e.Argument;
            // An exception captured when the argument was built is rethrown so it reaches the
            // completed handler as e.Error.
            if (info.Exception != null) throw info.Exception;
            // The country array becomes e.Result for the completed handler.
            e.Result = dalraRa.Common.GEClient.Geoenrichment.GetCountriesEx(info);
        }

        /// <summary>
        /// Cancelling leaves the combo empty and disabled. An error shows its message as the only
        /// item and also leaves the combo disabled.
        /// </summary>
        private void onlineDataBackgroundWorker_RunWorkerCompletedForForGeoenrichmentCountriesCB(object sender, RunWorkerCompletedEventArgs e)
        {
            //Reset the items source for the countries combo
            defaultGECountryCombobox.Items = null;

            if (e.Cancelled)
            {
                return;
            }

            if (e.Error != null)
            {
                var errorMessage = e.Error.Message;
                var errorItem = new dalraRa.Controls.Controls.SimpleFilterComboboxItem("error", errorMessage);
                defaultGECountryCombobox.Items = new dalraRa.Controls.Controls.SimpleFilterComboboxItem[] { errorItem };
                defaultGECountryCombobox.SelectedName = errorMessage;
                return;
            }

            var countries = (dalraRa.Common.GEClient.CountryInfo[])e.Result;

            if (countries != null)
            {
                var countriesList = new List<dalraRa.Controls.Controls.SimpleFilterComboboxItem>();
                // The US and Canada come first when present, and the rest follow sorted by name.
                var usCountry = countries.FirstOrDefault(x => x.id == "US");
                if (usCountry != null)
                {
                    countriesList.Add(new CountryInfoItem(usCountry));
                }
                var canadaCountry = countries.FirstOrDefault(x => x.id == "CA");
                if (canadaCountry != null)
                {
                    countriesList.Add(new CountryInfoItem(canadaCountry));
                }
                // Except removes the two countries already added, and since it returns distinct
                // elements it also drops repeated entries.
                var sortedCountries = countries.Except(new[] { usCountry, canadaCountry }).OrderBy(x => x.name).Select(x => new CountryInfoItem(x)).ToArray();
                countriesList.AddRange(sortedCountries);                
                defaultGECountryCombobox.Items = countriesList.ToArray();
                
            }

            //Update the selected value for the countries combo
            var selCountry = dalraRa.Common.GEClient.Geoenrichment.DefaultCountryInfo;
            // The Global default selects the first item in the list.
            defaultGECountryCombobox.SelectedName = (object)selCountry == dalraRa.Common.GEClient.Geoenrichment.Global
                                                        ? (defaultGECountryCombobox.Items != null && defaultGECountryCombobox.Items.Any() ? defaultGECountryCombobox.Items[0].Name : string.Empty)
                                                        : selCountry.id;
            // Enabling the combo raises EnabledChanged, which enables hierarchiesCombo too.
            defaultGECountryCombobox.Enabled = true;

            // Stored last; WriteStatus reads it to decide how to save the hierarchy selection.
            useHierarchies = dalraRa.Common.GEClient.Geoenrichment.UseHierarchies;
        }
        #endregion

        /// <summary>
        /// Requests cancellation of the country worker; the completed handler returns early when
        /// the result reports cancellation.
        /// </summary>
        internal void Cancel()
        {
            //if we are working, cancel the task
            this.onlineDataBackgroundWorker.CancelAsync();
        }

	    /// <summary>
	    /// Shows a loading placeholder and keeps both online combos disabled until the worker
	    /// completes.
	    /// </summary>
	    private void PreferencesPage_Load(object sender, EventArgs e)
	    {
            var loadingString = dalraRa.Common.RMW.GetStr("IDS_LOADING", this);
            var loadingItem = new dalraRa.Controls.Controls.SimpleFilterComboboxItem("loading",loadingString);
            defaultGECountryCombobox.Items = new dalraRa.Controls.Controls.SimpleFilterComboboxItem[] { loadingItem };
            defaultGECountryCombobox.SelectedName = loadingString;
            defaultGECountryCombobox.Enabled = false;
            hierarchiesCombo.Enabled = false;

		    //Resize the tabs accordingly to text size on tab pages.		    
		    var graphics = this.CreateGraphics();
	        // Tab heights are recomputed only above 96 DPI; at 96 DPI the sizes from the designer
	        // stay.
	        if (graphics.DpiY > 96)
	        {

		        this.tabControl1.SizeMode = TabSizeMode.Normal;
		        
		        foreach (TabPage page in this.tabControl1.TabPages)
		        {
			        graphics = page.CreateGraphics();
			        var size = TextRenderer.MeasureText(page.Text, page.Font);
			        // Tab height is scaled by DPI. For example, a text height of 15 at 144 DPI
			        // gives 15 * 1.5 = 22.5, which is truncated to 22.
			        this.tabControl1.ItemSize = new Size(0, (int)(size.Height * (graphics.DpiY / 96d)));
		        }
	        }
			//Start loading the countries
            var glArgument = new dalraRa.Common.GEClient.ArcGISOnline.ArcGISOnlineInfo();
            // The worker is started only if it is not already running.
            if (!onlineDataBackgroundWorker.IsBusy)
				onlineDataBackgroundWorker.RunWorkerAsync(glArgument);            
	    }

	    /// <summary>
	    /// With Ctrl held, the clicked item's new check state is copied to all selected items, or
	    /// to every item when only one is selected.
	    /// </summary>
	    private void restrictionsCheckedListBox_MouseUp(object sender, MouseEventArgs e)
	    {
	        // Requires Ctrl alone; combinations with Shift or Alt do not match.
	        if (ModifierKeys == Keys.Control)
	        {
	            if (restrictionsCheckedListBox.SelectedIndex >= 0)
	            {
	                // The selected item's state, already toggled by CheckOnClick, is the one
	                // copied.
	                bool check = restrictionsCheckedListBox.GetItemChecked(restrictionsCheckedListBox.SelectedIndex);
                    if (restrictionsCheckedListBox.SelectedIndices.Count > 1)
                    {
                        foreach (int i in restrictionsCheckedListBox.SelectedIndices)
                        {
                            restrictionsCheckedListBox.SetItemChecked(i, check);
                        }
                    }
                    else
                    {
						for (int i = 0; i < restrictionsCheckedListBox.Items.Count; i++)
						{
							restrictionsCheckedListBox.SetItemChecked(i, check);
						}
					}
	            }
	        }
	    }

	    private void useAlternativeAliasesCheckbox_CheckedChanged(object sender, EventArgs e)
	    {
	        // RestoreStatus also calls this with null arguments, which are not read.
	        alternativeAliasesCombobox.Enabled = useAlternativeAliasesCheckbox.Checked;
	    }

        /// <summary>
        /// The form is reused and shown without blocking, placed under the button in screen
        /// coordinates.
        /// </summary>
        private void timeOfDayButton_Click(object sender, EventArgs e)
        {
            Point location = timeOfDayButton.Parent.PointToScreen(new Point(timeOfDayButton.Left, timeOfDayButton.Bottom));
            timeOfDayOptionsForm.Top = location.Y;
            timeOfDayOptionsForm.Left = location.X;
            // Shown modeless, and the same instance is reused, so values in its control persist
            // between openings until WriteStatus reads them.
            timeOfDayOptionsForm.Show();
            timeOfDayOptionsForm.Activate();
        }

	    private void cmbDT_AlgType_SelectedIndexChanged(object sender, EventArgs e)
	    {
            // Changing the enabled state also shows or hides the button through its EnabledChanged
            // handler.
            timeOfDayButton.Enabled = dalraRa.Common.Utilities.IsTimeOfDayApplicable(this.SelectedSolver, this.SelectedNetworkDataset);
	    }

        /// <summary>
        /// Returns null on any failure. Any solver ID containing that digit sequence is looked up
        /// under the "Network Analyst" key.
        /// </summary>
        public BACommonInterfacesLib.IServiceAreaSolver SelectedSolver
        {
            get
            {
                BACommonInterfacesLib.IServiceAreaSolver solver = null;
                try
                {
                    string algID = ((dalraRa.Common.ListItem<string>)this.cmbDT_AlgType.SelectedItem).Value;
                    // The algorithm's SolverID links it to a solver in m_solvers.
                    string solverID = this.m_algorithms[algID].SolverID;
                    if (solverID.Contains("35965"))
				    {
					    solverID = "Network Analyst";
				    }
                    

                    if (!string.IsNullOrEmpty(solverID))
                    {
                        try
                        {	
                            // A solver ID not in m_solvers throws and leaves the result null.
                            solver = this.m_solvers[solverID] as BACommonInterfacesLib.IServiceAreaSolver;
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {   
                }
                return solver;
            }
        }

        /// <summary>
        /// The dataset name is the file name without its extension. Returns null on any failure.
        /// </summary>
        public ESRI.ArcGIS.Geodatabase.INetworkDataset SelectedNetworkDataset
        {
            get
            {
                ESRI.ArcGIS.Geodatabase.INetworkDataset networkDataset = null;
                try
                {
                    string pth = null;
                    if (this.cmbStreets.SelectedItem != null)
                    {
                        pth = this.cmbStreets.SelectedItem.ToString();
                        dalraRa.Common.NWDataset nwr = dalraRa.Common.NWDataset.Instance();
                        if (nwr != null)
                        {
                            string ndName = System.IO.Path.GetFileNameWithoutExtension(pth);
                            // For example, a path ending in Streets.nd is opened with the name
                            // Streets.
                            networkDataset = dalraRa.Common.NWDataset.Instance().OpenNADatasetByPath(pth, ndName);
                        }
                    }
                }
                catch
                {
                }
                return networkDataset;
            }
        }

        /// <summary>
        /// The button is visible exactly when it is enabled, and the form's control follows it.
        /// </summary>
        private void timeOfDayButton_EnabledChanged(object sender, EventArgs e)
        {
            if (timeOfDayOptionsForm != null)
            {
                timeOfDayOptionsForm.timeOfDayControl1.Enabled = timeOfDayButton.Enabled;
            }
	        timeOfDayButton.Visible = timeOfDayButton.Enabled;

        }

        private void fieldsVisibilityLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string bdsPath = BdsFilePathForFieldsVisibilityForm;
            // With no .bds file in any data folder the link does nothing.
            if (string.IsNullOrEmpty(bdsPath))
            {
                return;
            }
            new FieldsVisibilityForm() { BdsFile = bdsPath }.ShowDialog();
        }

        /// <summary>
        /// Returns the first .bds file found in any data folder, searched with all subfolders, or
        /// null.
        /// </summary>
        private string BdsFilePathForFieldsVisibilityForm
        {
            get
            {
                string bdsPath = null;

                foreach (string dir in dalraRa.Common.DatasetUtilities.DemographyDataDirs)
                {
                    // EnumerateFiles is lazy, so FirstOrDefault stops at the first match instead
                    // of listing the whole tree.
                    bdsPath = System.IO.Directory.EnumerateFiles(dir, "*.bds", System.IO.SearchOption.AllDirectories).FirstOrDefault();
                    if (bdsPath != null)
                    {
                        break;
                    }
                }
                return bdsPath;
            }
        }

        private void useGEcheckbox_CheckedChanged(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Hierarchies are filled only for organizational level 2 accounts. The stored id is
        /// selected if the country still offers it; otherwise the country's default is used.
        /// </summary>
        private void defaultGECountryCombobox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (dalraRa.Common.AGOUtilities.SignedInWithOrganizationalLevel2Account)
            {
                // Filled first, so the selection below finds this country's hierarchies or
                // datasets among the combo items.
                FillHierarchiesCombo();
                var selectedCountryItem = defaultGECountryCombobox.SelectedItem as CountryInfoItem;
                if (selectedCountryItem != null)
                {
                    var selectedCountry = selectedCountryItem.Country;
                    var defaultDatasetIDInRegistry = dalraRa.Common.GlobalProperties.HierarchyForGeoEnrichmentCountry;

                    if (dalraRa.Common.GEClient.Geoenrichment.UseHierarchies)
                    {
                        var existingHierarchies = selectedCountry.Hierarchies;
                        var selectedHierarchy = existingHierarchies.FirstOrDefault(x => x.id == defaultDatasetIDInRegistry);
                        if (selectedHierarchy == null)
                        {
                            selectedHierarchy = dalraRa.Common.GEClient.Geoenrichment.GetCountryDefaultHierarchy(selectedCountry);
                        }
                        hierarchiesCombo.SelectedItem = selectedHierarchy;
                    }
                    else
                    {
                        var firstDataset = selectedCountry.datasets;
                        var registryDatasetExists = firstDataset.Contains(defaultDatasetIDInRegistry);
                        hierarchiesCombo.SelectedItem = registryDatasetExists ? defaultDatasetIDInRegistry : selectedCountry.defaultDatasetID;
                    }
                }
            }
        }

        /// <summary>
        /// The hierarchy combo and its label are hidden when there is no more than one choice.
        /// </summary>
        private void FillHierarchiesCombo()
        {
            var selectedCountryItem = defaultGECountryCombobox.SelectedItem as CountryInfoItem;
            if (selectedCountryItem != null)
            {
                var selectedCountry = selectedCountryItem.Country;
                if (selectedCountry != null)
                {
                    // Copied into a List so it can be used as the combo's DataSource.
                    List<dalraRa.Common.GEClient.GEHierarchy> hierarchies = new List<dalraRa.Common.GEClient.GEHierarchy>(dalraRa.Common.GEClient.Geoenrichment.GetCountryHierarchies(selectedCountry));
                    if (hierarchies != null && hierarchies.Count() > 0)
                    {
                        // Hierarchies show their Caption; the dataset fallback holds plain id
                        // strings, so DisplayMember is cleared there.
                        hierarchiesCombo.DataSource = hierarchies;
                        hierarchiesCombo.DisplayMember = "Caption";
                        hierarchiesComboLabel.Text = dalraRa.Common.RMW.GetStr("IDS_HIERARCHY", typeof(PreferencesPage));
                    }
                    else
                    {
                        hierarchiesCombo.DataSource = dalraRa.Common.GEClient.Geoenrichment.GetCountryDatasets(selectedCountry);
                        hierarchiesCombo.DisplayMember = "";
                        hierarchiesComboLabel.Text = dalraRa.Common.RMW.GetStr("IDS_DATASET", typeof(PreferencesPage));
                    }
                }
                hierarchiesCombo.Visible = hierarchiesCombo.Items.Count > 1;
                hierarchiesComboLabel.Visible = hierarchiesCombo.Items.Count > 1;
            }
        }

        private void defaultGECountryCombobox_EnabledChanged(object sender, EventArgs e)
        {
            // Keeps the hierarchy combo's enabled state tied to the country combo, which stays
            // disabled until countries load; WriteStatus saves the hierarchy only while it is
            // enabled.
            hierarchiesCombo.Enabled = defaultGECountryCombobox.Enabled;
        }

    }
}
