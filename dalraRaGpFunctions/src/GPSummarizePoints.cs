/*
 * Runs a report-style geoprocessing tool that summarizes a point layer against a polygon boundary
 * layer. The tool can save the result as a feature class with a layer file, fill a report
 * template, or both. ParameterInfo builds the dialog parameters. Validate checks them and enables
 * or disables the report and output options. InitFunction copies the chosen values into fields,
 * and ExecuteFunction reads those fields. ExecuteFunction runs the analysis into the user's
 * workspace or into a temporary file geodatabase. It then builds the layer and report, deletes any
 * temporary output and always calls CleanUp. WindRoseDetails is a small count-and-weight holder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;

using BABusinessObjectsLib;
using BACommonInterfacesLib;
using BAInterfaces;

using dalraRa.Common;
using dalraRa.FunctionFactory;
using dalraRa.ReportingRuntime;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Class implementing the GPSummarizePoints geoprocessing function.
	/// </summary>
	[ProgId("dalraRa.Reports.GPSummarizePoints")]
	[Guid("723EB3B7-E941-4c6c-9FEE-A3DC53AF1389")]
	public class GPSummarizePoints : BaseReportsGPFunction
	{
		#region Class constants and Fields
		protected const string CATEGORY							= "Reports";
		protected const string FUNCTION_NAME					= "SummarizePoints";
		protected const string METADATA_FILE					= "SummarizePoints_ba.xml";
        /// <summary>
        /// Name of the output field holding the per-boundary point count; both the layer renderer
        /// and the report's POINTCOUNT column read it.
        /// </summary>
        protected const string COUNT_FIELD_NAME = "POINTCOUNT";
        protected const string GROUP_FIELD_NAME = "GROUPFIELD";
        /// <summary>
        /// Report variable that receives the group field's alias, or its name when the alias is
        /// empty, in the grouped template.
        /// </summary>
        protected const string GROUP_FIELD_ALIAS_VARIABLE = "GROUPFIELDALIAS";

		/// <summary>
		/// Parameter names that ParameterInfo, Validate and InitFunction all look up, so the three
		/// must keep using the same strings.
		/// </summary>
		public const string IS_OUT_FC							= "CreateFeatureClass";
		public const string IS_OUT_TO_REPORT                    = "CreateReport";
		public const string IS_USE_ALL_FEAT						= "UseAllFeaturesForRanking";
		public const string REPORT_DIR							= "ReportFile";
		public const string REPORT_TITLE						= "ReportTitle";

		public const string REPORT_FOLDER_NAME					= "SummarizePoints";
		public const string REPORT_FILE_NAME					= "Report.rpt";

		/// <summary>
		/// Localized strings are read once, when the static fields of the class are first
		/// initialized.
		/// </summary>
		protected static string 		DISPLAY_NAME			= RMW.GetStr("IDS_SUMMARIZE_POINTS_GP_CAPTION",typeof(GPSummarizePoints));
		protected static string 		DESCRIPTION				= RMW.GetStr("IDS_SUMMARIZE_POINTS_DESC",typeof(GPSummarizePoints));
		protected readonly string		ERR_EMPTY_PARAM;

		// Class functional members
		private DBUtilities.WorkspaceType	m_outWSType;
		/// <summary>
		/// Filled by ParseOutputDEFeatureClass in Validate. m_outFCName is overwritten with a fixed
		/// name when ExecuteFunction uses a temporary workspace.
		/// </summary>
		private string						m_outWSPath;
		private string						m_outFCName;
		private string						m_outLayerPath;

		/// <summary>
		/// Copied from the dialog in InitFunction; Validate flags the output parameter when both
		/// are false.
		/// </summary>
		private bool m_useOutFC;
        private bool m_useOutReport;
		/// <summary>
		/// Set by the ParameterInfo getter and reused in Validate as the default when testing the
		/// report folder.
		/// </summary>
		private string m_defaultReportDir;

		private IFeatureLayer m_inPointFL;
		private IFeatureLayer m_inBoundaryFL;
		/// <summary>
		/// Either the user's output workspace or a temporary file geodatabase, depending on
		/// m_useOutFC.
		/// </summary>
		private IWorkspace m_outWS;
		private bool m_inUseSelectedBoundaries;
		private bool m_inUseSelectedPoints;
		/// <summary>
		/// Names of the numeric point fields to carry into the report; their order decides the
		/// SP_FIELDn column and the HEADERn label each one fills.
		/// </summary>
		private string[] m_inFieldsForReport;
		private string m_boundaryNameFld = "";
		private string m_boundaryIDFld = "";
		private string m_outRepDir = "";
		private string m_outRepTitle = "";
		/// <summary>
		/// An empty value means no grouping and selects the ungrouped report template.
		/// </summary>
		private string m_groupFieldName = "";
		#endregion

		#region Constructors
		/// <summary>
		/// Sets the identity the geoprocessing framework shows for the tool: name, caption,
		/// category, description, factory, metadata file and help context.
		/// </summary>
		public GPSummarizePoints() : base()
		{
			m_name			= FUNCTION_NAME;
			m_displayName	= DISPLAY_NAME;
			m_category		= CATEGORY;
			m_description	= DESCRIPTION;
			m_funcFactory	= FunctionFactoryClass.Instance;
			m_metadataFile	= METADATA_FILE;
			m_helpContext	= 15040008;
		}
		#endregion

		#region Properties
		/// <summary>
		/// Returns an array of parameters that define this geoprocessing function interface. The parameters are returned in the
		/// order in which they should appear in the tool dialog.
		/// </summary>
		public override IArray ParameterInfo
		{
			// The getter rebuilds the parameter list on every call by clearing m_paramsSupport.
			// Parameters are added in dialog order. Where AddParameter gets a second argument, it
			// names the parameter or parameters the new one is linked to.
			get
			{
				try
				{
					// Base parameters are fetched first but appended only after this tool's own
					// parameters, just before RearrangeParameters.
					IArray paramArray = base.ParameterInfo;

					// reset parameters array
					m_paramsSupport.Clear();
					// Point layer
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam("InputPointLayer", RMW.GetStr("IDS_POINT_LAYER", this)));
					// Use Selection flag 
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam("UseSelectedFeatures",
						RMW.GetStr("IDS_USE_SELECTED_FEATURES", this), false), "InputPointLayer");

                    // Input Boundary Feature Layer
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam("InputBoundaryLayer", RMW.GetStr("IDS_BOUNDARY_LAYER", this)));
                    // Use selection flag
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam("UseSelectedBoundaries",
                        RMW.GetStr("IDS_USE_SELECTED_FEATURES", this), false), "InputBoundaryLayer");
                    // Select boundary ID field
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID("IDField", RMW.GetStr("IDS_ID_FIELD", this), "InputBoundaryLayer", null));
                    // Select boundary Name field
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam("NameField", RMW.GetStr("IDS_NAME", this), "InputBoundaryLayer", null));
                    // Summarize fields
                    IGPFieldDomain pDomain = new GPFieldDomainClass();
                    // Restricts the summarize-fields list to integer and floating-point fields.
                    pDomain.AddType(esriFieldType.esriFieldTypeInteger);
                    pDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    pDomain.AddType(esriFieldType.esriFieldTypeSingle);
                    pDomain.AddType(esriFieldType.esriFieldTypeDouble);
                    IGPParameterEdit pParam = m_paramsSupport.CreateInputMultiValueParam("SummarizePointsFields",
						RMW.GetStr("IDS_FIELDS_FOR_REPORT", this),(IGPDataType)(new FieldTypeClass()));
                    try
                    {
						// Assigning the custom field list control can throw; the empty catch keeps
						// the default control in that case.
						pParam.ControlCLSID = m_paramsSupport.CreateUID("esriGeoprocessingUI.MdFieldListCtrl");  // throws exception from C#
                    }
                    catch { } // fall back
					pParam.Domain = (IGPDomain)(pDomain);
                    pParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(pParam, "InputPointLayer");

					// output to a report                   
					IGPParameterEdit pUseOutReportParam = m_paramsSupport.CreateInputBoolParam(IS_OUT_TO_REPORT,
						RMW.GetStr("IDS_CREATE3", this), true);
					pUseOutReportParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(pUseOutReportParam);

					// Report title
					IGPParameterEdit pOutReportTitle = m_paramsSupport.CreateInputParam(REPORT_TITLE,
						RMW.GetStr("IDS_REPORT3", this),
						new GPStringTypeClass(),
						RMW.GetStr("IDS_SUMMARIZE_POINTS_REPTITLE", this));
					pOutReportTitle.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(pOutReportTitle);

                    // create folder object parameter instead of regular data element
                    string defaultReportDir = ReportFrameworkUtilities.GetDefaultReportPathWithReportName(FUNCTION_NAME);
                    // The default report folder is the directory part of the framework's default
                    // report path. It is only set when that path is non-empty; otherwise the field
                    // keeps its earlier value.
                    if (!string.IsNullOrEmpty(defaultReportDir))
                        m_defaultReportDir = Path.GetDirectoryName(defaultReportDir);

					IGPParameterEdit pReportFolder = m_paramsSupport.CreateOutputParam(REPORT_DIR,
						RMW.GetStr("IDS_REPORT_OUTPUT", this),
						new DEFolderTypeClass(),
						m_defaultReportDir);
					pReportFolder.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(pReportFolder);
					
					// create output feature class
					IGPParameterEdit pUseOutFC = m_paramsSupport.CreateInputBoolParam(IS_OUT_FC,
						RMW.GetStr("IDS_CREATE_OUTPUT_FEATURE", this), false);
					pUseOutFC.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(pUseOutFC);

					IGPParameterEdit pOutputFC = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass",
						RMW.GetStr("IDS_OUTPUT_FEATURE", this));
					pOutputFC.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					// The output feature class is linked to both the point layer and the
					// create-feature-class flag.
					m_paramsSupport.AddParameter(pOutputFC, new string[] { "InputPointLayer", IS_OUT_FC });

                    // group by
                    IGPParameterEdit pGroupBy = m_paramsSupport.CreateInputFieldParam("GroupBy", RMW.GetStr("IDS_GROUP_BY_PARAMETER", this), "InputPointLayer", null);
                    pGroupBy.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(pGroupBy);

					if (paramArray != null)
						m_paramsSupport.AddRangeParameters(paramArray);

					// Rearrange parameters to support BAReports
					m_paramsSupport.RearrangeParameters();
				}
				catch (System.Exception e)
				{
					// On error the dialog shows the exception, and the getter still returns
					// whatever parameters were added before it.
					MsgUtilities.ShowErrorDlg(e);
				}
				return m_paramsSupport.Parameters;
			}
		}

		public IDictionary<string, string> BoundaryField2OutputField { get; private set; }
		#endregion

		#region IGPFunction Members
		/// <summary>
		/// Method to validate parameters. Called by GP framework.
		/// </summary>
		/// <param name="paramvalues">Parameters values.</param>
		/// <param name="updateValues">Indicates whether to update the values of the parameters. This method is called twice: 1) by [Display]
		/// button; 2) by [OK] button of tool dialog. The parameter is true when this method is called by [OK] button.</param>
		/// <param name="envMgr">GP environment manager.</param>
		/// <returns>Messages.</returns>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			using (new WaitCursor())
			{
				try
				{
					// Base validation runs first. The checks below then accumulate failures into
					// invalid.
					base.Validate(paramvalues, updateValues, envMgr);
					// The point layer is retested, and must contain points, whenever it has not
					// yet been validated or this is the Display pass rather than the OK pass.
					bool invalid = false;
					// test input layer
					if (!m_paramsSupport.Name2Parameter("InputPointLayer").HasBeenValidated || !updateValues)
						m_paramsSupport.TestInputDataElementParameter(new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, "InputPointLayer", ref invalid, m_checkDerived);
					m_paramsSupport.TestUseSelectedOnlyParameter("UseSelectedFeatures", updateValues, ref invalid);
					// A default output path is generated only on the OK pass, only when the point
					// input is valid and only if the output parameter has not yet been validated.
					if (!invalid && updateValues && !m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
					{
						m_paramsSupport.GenerateDefaultOutputPath("InputPointLayer", "OutputFeatureClass");
						m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
					}

                    // The boundary layer must be polygons; its result is tracked separately and
                    // then OR-ed into invalid.
                    bool invalidBoundaryLayer = false;
                    if (!m_paramsSupport.Name2Parameter("InputBoundaryLayer").HasBeenValidated || !updateValues)
                        m_paramsSupport.TestInputDataElementParameter(new esriGeometryType[] { esriGeometryType.esriGeometryPolygon }, "InputBoundaryLayer", ref invalidBoundaryLayer, m_checkDerived);
                    m_paramsSupport.TestUseSelectedOnlyParameter("UseSelectedBoundaries", updateValues, ref invalidBoundaryLayer);
                    invalid |= invalidBoundaryLayer;

                    // Title and folder are enabled only when a report is requested, and they are
                    // only tested in that case.
                    bool useOutReport = m_paramsSupport.GetBoolValue(IS_OUT_TO_REPORT);
                    ((IGPParameterEdit)m_paramsSupport.Name2Parameter(REPORT_TITLE)).Enabled = useOutReport;
					((IGPParameterEdit)m_paramsSupport.Name2Parameter(REPORT_DIR)).Enabled = useOutReport;
					// The non-short-circuit | makes both the title test and the directory test
					// run, so each can flag its own parameter.
					if (useOutReport)
						invalid |= m_paramsSupport.TestStringParam(REPORT_TITLE, RMW.GetStr("IDS_SUMMARIZE_POINTS_REPTITLE", this)) |
							m_paramsSupport.TestDirectoryParam(REPORT_DIR, m_defaultReportDir, false);

					// test output 
					bool useOutFC = m_paramsSupport.GetBoolValue(IS_OUT_FC);
					((IGPParameterEdit)m_paramsSupport.Name2Parameter("OutputFeatureClass")).Enabled = useOutFC;
					// The output is parsed twice. The first parse fills the base fields (m_wsType,
					// m_workspacePath, m_FCName, m_layerPath), which ExecuteFunction uses to open
					// the workspace and save the layer file. The second fills the m_out* fields,
					// including the feature class name.
					if (useOutFC)
					{
						IGPValue outValue = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
						IGPMessages messages = new GPMessagesClass();
						GPFunctionUtilities.ValidateOutputFeatureClass(outValue, messages, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
						GPFunctionUtilities.ParseOutputDEFeatureClass(outValue, m_paramsSupport.EnvManager, ref m_outWSType, ref m_outWSPath, ref m_outFCName, ref m_outLayerPath);
					}
					// Requesting neither a feature class nor a report leaves nothing to produce,
					// so the output parameter is marked bad with message 80165.
					if (!useOutFC && !useOutReport)
					{
						m_paramsSupport.SetBadParameter("OutputFeatureClass", 80165);
					}
				}
				catch (System.Exception e)
				{
					MsgUtilities.ShowErrorDlg(e);
				}
			}
			// Parameter messages are returned even when an exception was shown.
			return m_paramsSupport.ParamMessages;
		}
		#endregion

		#region Abstract BaseGpFunction implementation

		/// <summary>
		/// Copies the dialog values into fields that ExecuteFunction reads, then hands over to the
		/// base initialization.
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{
			m_inPointFL = m_paramsSupport.DecodeFeatureLayer("InputPointLayer");
			m_inBoundaryFL = m_paramsSupport.DecodeFeatureLayer("InputBoundaryLayer");
			// The ID and Name fields are read through GetField(...).Name, so both parameters need
			// a field value here.
			m_boundaryIDFld = m_paramsSupport.GetField("IDField").Name;
			m_boundaryNameFld = m_paramsSupport.GetField("NameField").Name;

			m_inUseSelectedBoundaries = m_paramsSupport.GetBoolValue("UseSelectedBoundaries");
            m_inUseSelectedPoints = m_paramsSupport.GetBoolValue("UseSelectedFeatures");
            // The multi-value list is copied into a string array; CopyTo needs every element to be
            // a string.
            ArrayList l = m_paramsSupport.GetMultiValuesList("SummarizePointsFields");
            m_inFieldsForReport = new String[l.Count];
            l.CopyTo(m_inFieldsForReport);
            m_groupFieldName = m_paramsSupport.GetStringValue("GroupBy");

            m_useOutReport = m_paramsSupport.GetBoolValue(IS_OUT_TO_REPORT);
            // Title and folder are read only when a report is requested; otherwise they keep their
            // empty initial values.
            if (m_useOutReport)
            {
                m_outRepTitle = m_paramsSupport.GetStringValue(REPORT_TITLE);
                m_outRepDir = m_paramsSupport.GetGPValueAsText(REPORT_DIR);
            }

            m_useOutFC = m_paramsSupport.GetBoolValue(IS_OUT_FC);

			// init GP
			return base.InitFunction(messages);
		}

		/// <summary>
		/// Create and execute the BA Business Object function for the specific geoprocessing function.
		/// </summary>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			// The business object is created and cast to its parameter interface; the same object
			// later serves as IBASelectionParameters and IOutputParameters.
			m_baboFunction = new SummarizePointsClass();
			ISummarizePointsParameters2 parameters = m_baboFunction as ISummarizePointsParameters2;

			try
			{
				// Set tool parameters
				ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_PROCESSING", this));
				ProgressorUtilities.DoStep(m_trackCancel);
				parameters.BoundaryLayer = m_inBoundaryFL;
				parameters.PointLayer = m_inPointFL;
				parameters.IDFieldName = m_boundaryIDFld;
				parameters.NameFieldName = m_boundaryNameFld;
				parameters.UseSelectedBoundaries = m_inUseSelectedBoundaries;
                parameters.UseSelectedPoints = m_inUseSelectedPoints;
                parameters.GroupFieldName = m_groupFieldName;
                // Report fields are passed as a field collection that carries only names, one per
                // selected summarize field.
                IFieldsEdit fields = new FieldsClass() as IFieldsEdit;
                for (int i = 0; i < m_inFieldsForReport.Length; i++)
                {
                    IFieldEdit f = new FieldClass() as IFieldEdit;
                    f.Name_2 = m_inFieldsForReport[i];
                    fields.AddField(f);
                }
                parameters.ReportFields = fields as IFields;
                IBASelectionParameters baseParams = parameters as IBASelectionParameters;
				// The analysis extent comes from the geoprocessing environment settings.
				baseParams.AnalysisExtent = Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager);

                //set output parameters
                bool isFCParam = false;
                string tempWorkspaceFolder = string.Empty;
                // The report reads its rows from the analysis feature class, so one is created
                // even when none is wanted. A temporary folder comes from the active project, or
                // else a GUID-named folder under TEMP. The folder gets a file geodatabase
                // batmp.gdb holding feature class basumpoints.
                if (!m_useOutFC)
                {
                    // Marks the output as temporary so the feature class, geodatabase and folder
                    // are deleted after the report is built.
                    isFCParam = true; // tells whether a temporary param is created

                    // create a temporary workspace object
                    IBATemporaryFolder baTempFolder = null;
                    IBAProject project = Utilities.GetActiveProject();
                    if (project != null)
                    {
                        baTempFolder = project.TemporaryFolder;
                        tempWorkspaceFolder = baTempFolder.CreateTemporarySubFolder();
                    }
                    else
                        tempWorkspaceFolder = System.IO.Path.Combine(Environment.GetEnvironmentVariable("TEMP"), Guid.NewGuid().ToString());
					if (!Directory.Exists(tempWorkspaceFolder))
						Directory.CreateDirectory(tempWorkspaceFolder);
                    IBAWorkspaceFactoryProvider wsFactoryProvider = new BAWorkspaceFactoryProviderClass();
                    IWorkspaceFactory workspaceFactory = wsFactoryProvider.GetWorkspaceFactory(esriBAWorkspaceFactoryTypes.esriBAWorkspaceFactoryTypeFileGdb);
                    m_outWS = (workspaceFactory.Create(tempWorkspaceFolder, "batmp.gdb", null, 0) as IName).Open() as IWorkspace;
                    m_outFCName = "basumpoints";
                }
				else
					m_outWS = base.CreateWorkspace(m_workspacePath, m_wsType);
                
				// The analysis writes into m_outWS under m_outFCName, whichever branch set them.
				IOutputParameters outParameters = parameters as IOutputParameters;
                outParameters.AnalysisWS = m_outWS;
                outParameters.AnalysisFCName = m_outFCName;


				ProgressorUtilities.DoStep(m_trackCancel);

				//execute the function
				IFeatureClass outFC = null;
				try
				{
					// Runs the analysis.
					m_baboFunction.Start(null);

                    string[] inputNames;
                    string[] outputNames;
                    // Builds the boundary-field to output-field name map and exposes it as
                    // BoundaryField2OutputField; a repeated input name keeps the last output name.
                    parameters.GetFieldsNamesMap(out inputNames, out outputNames, esriBASummarizePointsAnalysisIndexes.esriBASummaryPointsAnalysisIndexBoundaries);
                    SortedList<String, String> boundaryFieldToOutputField = new SortedList<String, String>();
                    for (int i = 0; i < inputNames.Length; i++)
                    {
                        boundaryFieldToOutputField[inputNames[i]] = outputNames[i];
                    }
                    BoundaryField2OutputField = boundaryFieldToOutputField;
				}
				finally
				{
					// The finally block tries to open the output even if the analysis threw, so
					// partial output is still registered; open failures are ignored and leave
					// outFC null.
					try
					{
						outFC = ((IFeatureWorkspace)m_outWS).OpenFeatureClass(m_outFCName);
					}
					catch { }
					if (outFC != null)
						AddOutputItem(outFC);
				}
				ProgressorUtilities.DoStep(m_trackCancel);

                // create a feature layer
                IFeatureLayer outLayer = null;
                // The layer is named after the folder that holds the layer file; for a path ending
                // in \Result\x.lyr the name is Result.
                if (m_useOutFC)
                {
                    outLayer = new FeatureLayerClass();
                    outLayer.FeatureClass = outFC;
                    AddOutputItem(outLayer);
                    outLayer.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));
                    //setup and save renderer
                    m_renderer = RendererUtilities.CreateSymbolsMarketPenetration(outFC, COUNT_FIELD_NAME, "0");
                    (outLayer as IGeoFeatureLayer).Renderer = m_renderer;
                    // A failed layer-file save aborts the tool with error 80007.
                    if (!DBUtilities.SaveLayerFile(outLayer, m_layerPath))
                        throw new BAGPException(80007);
                }

                // create the report
                if (m_useOutReport)
                {
                    ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CREATE2", this));
                    // get the report template metadata parameter
                    string ReportTemplatesFolder = Utilities.GetReportTemplatesFolderPath();
                    // Without a templates folder no report can be built, so the tool stops with
                    // user message 80162.
                    if (string.IsNullOrEmpty(ReportTemplatesFolder))
                        throw new BAGPUserInfoException(80162);

					// A group-by field selects the grouped template folder; otherwise the plain
					// one is used.
					string templateFolderPath = string.IsNullOrEmpty(m_groupFieldName) ? Path.Combine(ReportTemplatesFolder, "SummarizePoints") 
					: Path.Combine(ReportTemplatesFolder, "SummarizePointsGrouped");
                    ReportTemplateMetadata templateMeta = ReportTemplateMetadata.Deserialize(templateFolderPath);
                    List<Object> outWSObjects;

                    // create the report folder
                    IReportMetadata ReportMetadata = ReportFrameworkUtilities.CreateReportFolder(templateMeta, m_outRepDir, "report.rpt", m_outRepTitle, out outWSObjects);
                    m_outputItems.AddRange(outWSObjects);

                    // create the header and the data tables
                    FillHeaderValues(templateMeta);

                    // fill the data table
                    ReportTemplateMetadata.ReportTableInfo dataTable = templateMeta.GetDataTableByProgName("sp_data");
                    // The sp_data table is looked up by program name; if the template lacks it, no
                    // data rows are written.
                    if (null != dataTable)
                    {
                        ITable dataTableData = dataTable.ITable; // the data table
                        IFields templateFields = dataTableData.Fields; // list of template fields

                        // add new rows to the data table
                        ICursor cursor = dataTableData.Insert(true);
                        IRowBuffer rowData = dataTableData.CreateRowBuffer();

                        //Get the analysis feature class fields
                        IQueryFilter qf = new QueryFilterClass();
                        IFeatureCursor fc = outFC.Search(qf, true);
                        IFeature feature = fc.NextFeature();

						if (!string.IsNullOrEmpty(m_groupFieldName))
						{
							IField fld = m_inPointFL.FeatureClass.Fields.get_Field(m_inPointFL.FeatureClass.Fields.FindField(m_groupFieldName));
							IReportVariableInfo rpvInfo = templateMeta.ReportVariables.GetByName(GROUP_FIELD_ALIAS_VARIABLE);
							if (null != rpvInfo)
								rpvInfo.Text = String.IsNullOrEmpty(fld.AliasName) ? fld.Name : fld.AliasName;
						}

						// get analysis fields indexes
                        IFields analysisFields = outFC.Fields;
                        // Each index starts at -1 and lookup errors are swallowed, so a missing
                        // field is skipped in the row loop instead of stopping the report.
                        int analysisNameFIdx = -1;
                        try { analysisNameFIdx = analysisFields.FindField(m_boundaryNameFld); }
                        catch { }
                        int analysisIDFIdx = -1;
                        try { analysisIDFIdx = analysisFields.FindField(m_boundaryIDFld); }
                        catch { }
                        int analysisCountFld = -1;
                        try { analysisCountFld = analysisFields.FindField(COUNT_FIELD_NAME); }
                        catch { }
						int analysisGroupFld = -1;
						if (!string.IsNullOrEmpty(m_groupFieldName))
						{
							try { analysisGroupFld = analysisFields.FindField(m_groupFieldName); }
							catch { }
						}

                        //Find the field indexes from the input featrure class
                        int[] inFieldsIdx = new int[m_inFieldsForReport.Length];
                        for (int idx = 0; idx < m_inFieldsForReport.Length; idx++)
                        {
                            string fieldName = m_inFieldsForReport[idx];
                            inFieldsIdx[idx] = -1;
                            try { inFieldsIdx[idx] = analysisFields.FindField(fieldName); }
                            catch { }
                        }

                        //Get the report table field indexes 
                        int reportNameFld = -1;
						try { reportNameFld = dataTable.GetFieldByProgName("NAME").FieldIndex; }
						catch { }
                        int reportIdFld = -1;
						try { reportIdFld = dataTable.GetFieldByProgName("ID").FieldIndex; }
						catch { }
                        int reportCountFld = -1;
						try { reportCountFld = dataTable.GetFieldByProgName("POINTCOUNT").FieldIndex; }
						catch { }
						int reportGroupFld = -1;
						if (!string.IsNullOrEmpty(m_groupFieldName))
						{
							try { reportGroupFld = dataTable.GetFieldByProgName("GROUPFIELD").FieldIndex; }
							catch { }
						}

						// Slot i-2 gets the column named SP_FIELD(i-1): i=2 fills slot 0 from
						// SP_FIELD1 and i=3 fills slot 1 from SP_FIELD2. Because the loop starts
						// at 2, the last two slots stay -1.
						int[] reportFieldsIndxs = new int[dataTable.Fields.Count];
						for (int i = 0; i < reportFieldsIndxs.Length; i++)
							reportFieldsIndxs[i] = -1;
						for (int i = 2; i < dataTable.Fields.Count; i++)
						{
							try
							{
								string reportFieldName = "SP_FIELD" + (i - 1);
								reportFieldsIndxs[i - 2] = dataTable.GetFieldByProgName(reportFieldName).FieldIndex;
							}
							catch { }
						}

                        // One row buffer is reused for every feature; each value is written only
                        // when both its source and target indexes were found.
                        int batchCounter = 0;
                        while (feature != null)
                        {
                            if (reportNameFld != -1 && analysisNameFIdx != -1)
                                rowData.set_Value(reportNameFld, feature.get_Value(analysisNameFIdx).ToString());
                            if (reportIdFld != -1 && analysisIDFIdx != -1)
                                rowData.set_Value(reportIdFld, feature.get_Value(analysisIDFIdx).ToString());
                            if (reportCountFld != -1 && analysisCountFld != -1)
                            {
                                // The count is converted through its text form, so a value that
                                // does not read as an integer throws.
                                int val = int.Parse(feature.get_Value(analysisCountFld).ToString());
                                rowData.set_Value(reportCountFld, val);
                            }
							if (reportGroupFld != -1 && analysisGroupFld != -1)
							{
								object val = feature.get_Value(analysisGroupFld);
								rowData.set_Value(reportGroupFld, val.ToString());
							}

                            // The length check stops summarize fields beyond the available report
                            // slots from being written.
                            for (int idx = 0; idx < m_inFieldsForReport.Length; idx++)
                            {
                                if (idx < reportFieldsIndxs.Length && reportFieldsIndxs[idx] != -1 && inFieldsIdx[idx] != -1)
                                    rowData.set_Value(reportFieldsIndxs[idx], feature.get_Value(inFieldsIdx[idx]));
                            }
                            cursor.InsertRow(rowData);
                            batchCounter++;
                            // The counter passes 50 on the 51st row, so rows are flushed in
                            // batches of 51 and the counter restarts at 0.
                            if (batchCounter > 50)
                            {
                                batchCounter = 0;
                                cursor.Flush();
                            }
                            feature = fc.NextFeature();
                        }
                        // Writes the rows left over since the last batch flush.
                        cursor.Flush();
                    }

                    // add report files
                    List<object> reportOutWSObjects;
                    // Renders the report in ReportFormats; the produced files are added to the
                    // outputs.
                    ReportFrameworkUtilities.CreateReport(ReportMetadata, templateMeta, out reportOutWSObjects, ReportFormats);
                    m_outputItems.AddRange(reportOutWSObjects);
                }

				ProgressorUtilities.DoStep(m_trackCancel);

                // remove temporary feature class
                if (isFCParam)
                {
                    // Deletes the temporary feature class, then its geodatabase, then the folder,
                    // ignoring each failure. Directory.Delete without recursion throws on a
                    // non-empty folder, and that error is ignored too.
                    IDataset ds = outFC as IDataset;
                    try
                    {
                        ds.Delete();
                    }
                    catch { }
                    try
                    {
                        (m_outWS as IDataset).Delete();
                    }
                    catch { }
                    try
                    {
						Directory.Delete(tempWorkspaceFolder);
                    }
                    catch { }
                }
			}
			catch
			{
				// Rethrowing keeps the original stack, while the finally block still releases the
				// function and workspaces.
				throw;
			}
			finally
			{
				CleanUp();
			}
		}

		#endregion

		/// <summary>
		/// Fills labels HEADER1 to HEADER20: "Area ID", "Area Name", then the point layer aliases
		/// of the summarize fields, with empty text for the rest. With fields [POP, INC], HEADER3
		/// is POP's alias, HEADER4 is INC's alias and HEADER5 to HEADER20 are empty. The labels go
		/// into one new sp_header row if the template has that table. Otherwise they go into text
		/// objects and report variables of the same names.
		/// </summary>
		private void FillHeaderValues(ReportTemplateMetadata templateMeta)
		{
			ReportTemplateMetadata.ReportTableInfo headerTable = templateMeta.GetHeaderTableByProgName("sp_header");
			IRow headerRowData = null;

			ITable headerTableData = null;
			if (null != headerTable)
			{
				headerTableData = headerTable.ITable; // the header table
				// The row is created up front and committed with Store once all header values are
				// set.
				headerRowData = headerTableData.CreateRow();
				IFields templateFields = headerTableData.Fields; // list of template fields
			}

			//Get the field alias form the input for headers
			ITableFields inFields = m_inPointFL as ITableFields;
			// Only the first 18 summarize fields get a header label.
			for (int i = 1; i <= 20; i++)
			{
				string headerColumnName = "HEADER" + i;
				string theValue = String.Empty;

				//-1- Area ID;  -2- Area name
				if (i == 1)
					theValue = "Area ID";
				else
					if (i == 2)
						theValue = "Area Name";
					else
					{
						if (i - 3 < m_inFieldsForReport.Length)
						{
							string inFieldName = m_inFieldsForReport[i - 3];
							int inFieldIdx = inFields.FindField(inFieldName);
							// A summarize field that the point layer lacks stops the tool with
							// error 80183, naming the field.
							if (inFieldIdx < 0)
								throw new BAGPException(80183, null, inFieldName);
							theValue = inFields.get_FieldInfo(inFieldIdx).Alias;
						}
					}

				if (null != headerTable)
				{
					int headerColumnIndex = -1;
					try
					{
						IReportFieldInfo headerFieldInfo = headerTable.GetFieldByProgName(headerColumnName);
						if (null != headerFieldInfo)
							headerColumnIndex = headerFieldInfo.FieldIndex;
					}
					catch { }
					if (headerColumnIndex != -1)
						headerRowData.set_Value(headerColumnIndex, theValue);
				}
				else
				{
					ITextObjectInfo textInfo = templateMeta.TextObjects.GetByName(headerColumnName);
					if (null != textInfo)
						textInfo.Text = theValue;

					IReportVariableInfo reportVariableInfo = templateMeta.ReportVariables.GetByName(headerColumnName);
					if (null != reportVariableInfo)
						reportVariableInfo.Text = theValue;
				}
			}
			if (null != headerRowData)
				headerRowData.Store();
		}

		#region Additional code
		/// <summary>
		/// Releases the function and its workspaces.
		/// </summary>
		private void CleanUp()
		{
			// Releases the business object function and its input, output and helper workspaces
			// through the base class.
			base.CleanUpFunction();	// release ba function and its input/output workspace, release helper workspaces
		}

		/// <summary>
		/// Get default report path, using the default template path and the form is  <Path>/<folderName>_<number>/<fileName>
		/// </summary>
		/// <param name="folderName">Report folder name.</param>
		/// <param name="fileName">Report file name.</param>
		/// <returns>Output file path.</returns>
		public string GetDefaultReportPath(string folderName, string fileName)
		{
			// Returns <reports folder>\<folderName>_<n+1>\<fileName>, where n is the highest
			// numeric suffix among existing folderName_* folders. It uses _0 when there are none,
			// returns empty text when the project's reports folder cannot be found, and returns a
			// path without a number if listing fails.
			string defPath = string.Empty;

			try
			{
				IBARepository repository = Utilities.GetRepository();
				object hook = Utilities.GetApplicationObject();
				IBAReportsFolder rptFolder = repository.GetProject(Utilities.GetProjectProperty(hook)).ReportsFolder;
				defPath = rptFolder.Path;
			}
			catch
			{
				defPath = string.Empty;
			}
			if (defPath == string.Empty)
			{
				return string.Empty;
			}
			else
			{
				try
				{
					int folderNumber = 0;
					string[] folders = Directory.GetDirectories(defPath, folderName + "_*");
					if (folders.Length == 0)
						return defPath + "\\" + folderName + "_0\\" + fileName;
					// idxStart points at the underscore after the folder name. With defPath
					// C:\Reports (10 characters) and folderName SP (2), idxStart is 13. For
					// C:\Reports\SP_4, Substring(14) is "4", so the next path ends in SP_5.
					int idxStart = defPath.Length + 1 + folderName.Length; //where begins the number
					int num = 0;
					for (int i = 0; i < folders.Length; i++)
					{
						try
						{
							num = int.Parse(folders[i].Substring(idxStart + 1));
						}
						catch
						{
							// A suffix that is not a number counts as 0, so it never raises the
							// result.
							num = 0;
						}
						if (folderNumber < num)
							folderNumber = num;
					}
					return defPath + "\\" + folderName + "_" + (folderNumber + 1).ToString() + "\\" + fileName;
				}
				catch
				{
					return defPath + "\\" + folderName + "\\" + fileName;
				}
			}

		}
		#endregion
	}

    /// <summary>
    /// Plain holder of an integer count and a double weight, hidden from COM.
    /// </summary>
    [ComVisible(false)]
    public class WindRoseDetails
    {
        private int count;
        public int Count 
        {
            get { return count; }
            set { count = value; }
        }

        private double weight;
        public double Weight 
        {
            get { return weight; }
            set { weight = value; }
        }
    }
}
