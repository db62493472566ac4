/*
 * Builds a geoprocessing tool that writes a report comparing the variables of two Vector Component
 * Data files. The ParameterInfo getter defines six parameters: two input files, the report name,
 * the title, the output formats and the output folder. It also creates the validation helper that
 * Validate relies on. ExecuteFunction reads the parameters and calls CreateComparisonReport, which
 * loads the "PCA Comparison Report" template and adds one file output per format. It then saves
 * metadata and fills three template tables with the rows that FillReportsData builds from the
 * comparator's three sorted sequences, before running the builder and listing the files it
 * produced.
 */
using System; 
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;
using dalraRa.GpFunctions;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using dalraRa.ReportingRuntime;
using dalraRa.ReportingCoreBase;
using dalraRa.ReportTemplates;
using dalraRa.ReportingCore;
using ESRI.ArcGIS.Output;
using RMW = dalraRa.Common.RMW;
using UT = dalraRa.Common.Utilities;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// This GP function creates a report comparing two Vector Component Data files 
	/// </summary>
	[ProgId("dalraRa.Analysis.GPPCAComparisonReport")]
	[Guid("04E13CB5-837C-45b4-BC2C-60F398810738")]
	public class GPPCAComparisonReport : BaseGPFunction
    {
		#region Nested type: FieldNames

		/// <summary>
		/// Column names shared by the table-creation helpers and the row builders; they must match
		/// the column names of the template's data tables, or FindColumnIndex throws.
		/// </summary>
		public struct FieldNames
        {
            public const string VARNAME = "VARNAME";
            public const string EIGENVAL = "EIGENVAL";
            public const string COEF = "COEF";
            public const string EIGENVAL1 = "EIGENVAL1";
            public const string EIGENVAL2 = "EIGENVAL2";
            public const string COEF1 = "COEF1";
            public const string COEF2 = "COEF2";
		} 

		#endregion

		/// <summary>
		/// Assigned only inside the ParameterInfo getter, so that getter must have run before
		/// Validate dereferences it.
		/// </summary>
		private GPParametersValidationHelper m_validationHelper;

		public GPPCAComparisonReport()
        {
            m_name = "GPPCAComparisonReport";
            m_displayName = RMW.GetStr("IDS_PCA_COMPARISON_REPORT_GPFUN_DISPLAY_NAME", this);
            m_category = "Analysis";
            m_description = RMW.GetStr("IDS_PCA_COMPARISON_REPORT_GPFUN_DESCRIPTION", this);
			m_funcFactory = FunctionFactoryClass.Instance;
		}

		public override IArray ParameterInfo
		{
			get
			{
				// Clearing first makes each read of ParameterInfo rebuild the same six parameters
				// instead of adding them again.
				m_paramsSupport.Clear();

				IGPParameterEdit paramFirstInputVcdFilePath = m_paramsSupport.CreateInputParam(
					"PCA_ComparisonReport_FirstVcdPath", 
					RMW.GetStr("IDS_GP_PARAM_PCA_COMPARISON_REPORT_FIRST_VCD_FILE_PATH", this),
					new DEFileTypeClass(), ""); 
				m_paramsSupport.AddParameter(paramFirstInputVcdFilePath);

				IGPParameterEdit paramSecondInputVcdFilePath = m_paramsSupport.CreateInputParam(
					"PCA_ComparisonReport_SecondVcdPath",
					RMW.GetStr("IDS_GP_PARAM_PCA_COMPARISON_REPORT_SECOND_VCD_FILE_PATH", this),
					new DEFileTypeClass(), "");
				m_paramsSupport.AddParameter(paramSecondInputVcdFilePath);

				string strDefaultReportName = RMW.GetStr("IDS_PCA_DEFAULT_COMPARISON_REPORT_NAME", this);

				string strReportsRootFolderPath = ReportFrameworkUtilities.GetReportFolderPath();
				// The resulting name serves as the default report name and as the last segment of
				// the default output folder, which keeps the default clear of the existing-folder
				// check in Validate.
				string strDefaultFreeReportName = IOUtilities.GetFreeFilenameWithoutPath(strReportsRootFolderPath, strDefaultReportName, " ");

				IGPParameterEdit paramReportName = m_paramsSupport.CreateInputStringParam(
					"PCA_ComparisonReportName", 
					RMW.GetStr("IDS_GP_PARAM_PCA_COMPARISON_REPORT_NAME", this),
					strDefaultFreeReportName);
				m_paramsSupport.AddParameter(paramReportName);

				// The title defaults to the plain default name, not the adjusted one used for the
				// report name and folder.
				IGPParameterEdit paramReportTitle = m_paramsSupport.CreateInputStringParam(
					"PCA_ComparisonReportTitle",
					RMW.GetStr("IDS_GP_PARAM_PCA_COMPARISON_REPORT_TITLE", this),
					strDefaultReportName);
				paramReportTitle.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				m_paramsSupport.AddParameter(paramReportTitle);

				// The codes stored are each format's HtmlExtType and only the display names are
				// shown, so ExecuteFunction receives these codes and passes them on as FileOutput
				// extensions.
				GPCodedValueDomainClass domainFormats = new GPCodedValueDomainClass();
				foreach (FormatDescription formatDescription in ReportFormatDescriptions.SupportedFormats)
				{
					domainFormats.AddStringCode(formatDescription.HtmlExtType, formatDescription.DisplayName);
				}

				var defaultValuesForReportFormats = new System.Collections.ArrayList();

				foreach (string formatName in ReportFormatDescriptions.DefaultReportFormats)
				{
					defaultValuesForReportFormats.Add(formatName);
				}

				IGPParameterEdit paramReportFormats = m_paramsSupport.CreateInputMultiValueParam(
					"PCA_ComparisonReportFormats",
					RMW.GetStr("IDS_GP_PARAM_PCA_COMPARISON_REPORT_FORMATS", this),
					new GPStringTypeClass());
				paramReportFormats.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				m_paramsSupport.AddParameter(paramReportFormats);

				paramReportFormats.Domain = domainFormats;

				// The defaults are applied after the domain is attached, by parameter name.
				m_paramsSupport.SetMultiValue("PCA_ComparisonReportFormats", new GPStringTypeClass(), defaultValuesForReportFormats);

				string outputFolderPath = Path.Combine(strReportsRootFolderPath, strDefaultFreeReportName);

				IGPParameterEdit paramOutputFolder = m_paramsSupport.CreateOutputParam(
					"PCAComparisonReport_Folder",
					RMW.GetStr("IDS_GP_PARAM_PCA_COMPARISON_REPORT_FOLDER", this),
					new DEFolderTypeClass(),
					outputFolderPath);
				m_paramsSupport.AddParameter(paramOutputFolder);
                
                // A new helper is made on every read of ParameterInfo, bound to the parameters
                // just built.
                m_validationHelper = new GPParametersValidationHelper(this);
                
				return m_paramsSupport.Parameters;
			}
		}

		/// <summary>
		/// The main function to execute</summary>
		/// <param name="messages">A reference to the <see cref="IGPMessages">messages</see> that will get returned from the tool.</param>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			string firstVcdFilePath = m_paramsSupport.GetStringValue("PCA_ComparisonReport_FirstVcdPath");
			string secondVcdFilePath = m_paramsSupport.GetStringValue("PCA_ComparisonReport_SecondVcdPath");
			string reportName = m_paramsSupport.GetStringValue("PCA_ComparisonReportName");
			string reportTitle = m_paramsSupport.GetStringValue("PCA_ComparisonReportTitle");
			// The multivalue parameter comes back as one string with values separated by ';',
			// which is split below.
			string strReportFormats = m_paramsSupport.GetStringValue("PCA_ComparisonReportFormats");
			string reportFolder = m_paramsSupport.GetStringValue("PCAComparisonReport_Folder");

            // A null value gives an empty array, so no outputs are added, but the metadata is
            // still serialized and the builder still runs.
            string[] reportFormats = (strReportFormats != null) ? strReportFormats.Split(';') : new string[0];

			List<string> createdFiles;
            CreateComparisonReport(firstVcdFilePath, secondVcdFilePath, reportName, reportTitle, reportFormats, reportFolder, out createdFiles);

            CreatedFiles = createdFiles;
		}

		/// <summary>
		/// Stays null until ExecuteFunction has completed.
		/// </summary>
		public IEnumerable<string> CreatedFiles { get; private set; }

		public void CreateComparisonReport(string firstVcdFilePath, string secondVcdFilePath, 
			string reportName, string reportTitle, string[] reportFormats, string reportFolder, out List<string> createdFiles)
		{
			// Only a folder created here is recorded in m_outputItems; an existing folder is
			// reused without being recorded, although Validate flags an existing folder as an
			// error.
			if (!Directory.Exists(reportFolder))
			{
				Directory.CreateDirectory(reportFolder);
				m_outputItems.Add(reportFolder);
			}

			var reportBuilder = new ReportBuilder();

			string templatesFolder = dalraRa.Common.Utilities.GetReportTemplatesFolderPath();

			string templateFolderPath = Path.Combine(templatesFolder, "PCA Comparison Report");

			// Template metadata and its data source come from a fixed subfolder of the templates
			// folder, and the data source is then pointed at the report folder so its data is kept
			// with the outputs.
			var metadata = ReportTemplateMetadata.Deserialize(templateFolderPath);
			var dataSource = DesktopReportDataSource.FromReportTemplateMetadata(metadata);
			var templateInput = new ReportInput();
			templateInput.Initialize(templateFolderPath, dataSource);
			templateInput.DataSource.SetLocation(reportFolder);
			reportBuilder.Templates.Add(templateInput);

			// Get report outputs:

			var reportMetadata = new ReportMetadata();
			// Title and FileName are overwritten on every pass, so the metadata keeps the file
			// name of the last format; with no formats neither is assigned here.
			foreach (string reportFormatExtension in reportFormats)
			{
				FileOutput output = FileOutput.Create(reportFolder, reportFormatExtension, reportBuilder.ReportStyle);
				reportBuilder.Outputs.Add(output);

				// The metadata title is the folder's last path segment, not the reportTitle
				// parameter.
				reportMetadata.Report.Title = Path.GetFileName(reportFolder);
				reportMetadata.Report.FileName = Path.GetFileName(output.Path);
			}

			//Persist metadata information
			reportMetadata.Serialize(reportFolder);

			// Rows and variables must be filled before Save and Run so the builder renders them.
			FillReportsData(firstVcdFilePath, secondVcdFilePath, templateInput.DataSource);

			// The chained assignment gives Title, Subtitle and Subtitle2 the same text.
			templateInput.DataSource.Title = templateInput.DataSource.Subtitle = templateInput.DataSource.Subtitle2 = reportTitle;

			templateInput.DataSource.Save();

			reportBuilder.Run();

			createdFiles = new List<string>();

			foreach (FileOutput outputFile in reportBuilder.Outputs)
			{
				createdFiles.Add(outputFile.Path);
			}

			// The metadata file is listed by joining the folder with a fixed name, not by a path
			// returned from Serialize.
			createdFiles.Add(Path.Combine(reportFolder, "metadata.xml"));
		}

		/// <summary>
		/// A length is set only when positive; the two-argument overload passes -1 so the field
		/// keeps its default length.
		/// </summary>
		public static IField CreateField(esriFieldType fieldType, string name, int length)
		{
			IFieldEdit fieldEdit = new FieldClass();
			fieldEdit.Type = fieldType;
			fieldEdit.Name = name;
			if (length > 0)
			{
				fieldEdit.Length = length;
			}
			return fieldEdit;
		}

		public static IField CreateField(esriFieldType fieldType, string name)
		{
			return CreateField(fieldType, name, -1);
		}

		/// <summary>
		/// Five-column layout that mirrors tableBothSets: the variable name plus an eigenvalue and
		/// a coefficient from each set.
		/// </summary>
		public ITable CreateEmptyTableForVariablesInBothSets(string tableName, string workspaceFolder, DBUtilities.WorkspaceType workspaceType)
		{
			var ws = DBUtilities.OpenWorkspace(workspaceFolder, workspaceType);

			var fieldList = new List<IField>();

			fieldList.Add(CreateField(esriFieldType.esriFieldTypeString, FieldNames.VARNAME));
			fieldList.Add(CreateField(esriFieldType.esriFieldTypeDouble, FieldNames.EIGENVAL1));
			fieldList.Add(CreateField(esriFieldType.esriFieldTypeDouble, FieldNames.EIGENVAL2));
			fieldList.Add(CreateField(esriFieldType.esriFieldTypeDouble, FieldNames.COEF1));
			fieldList.Add(CreateField(esriFieldType.esriFieldTypeDouble, FieldNames.COEF2));
			
			return DBUtilities.CreateTable(ws, tableName, fieldList, true);
		}

		/// <summary>
		/// Three-column layout that mirrors the single-set tables.
		/// </summary>
		public ITable CreateEmptyTableForVariablesInOneSetOnly(string tableName, string workspaceFolder, DBUtilities.WorkspaceType workspaceType)
		{
			var ws = DBUtilities.OpenWorkspace(workspaceFolder, workspaceType);

			var fieldList = new List<IField>();

			fieldList.Add(CreateField(esriFieldType.esriFieldTypeString, FieldNames.VARNAME));
			fieldList.Add(CreateField(esriFieldType.esriFieldTypeDouble, FieldNames.EIGENVAL));
			fieldList.Add(CreateField(esriFieldType.esriFieldTypeDouble, FieldNames.COEF));

			return DBUtilities.CreateTable(ws, tableName, fieldList, true);
		}

		public void FillReportsData(string firstVcdFilePath, string secondVcdFilePath, DesktopReportDataSource dataSource)
		{
			// The comparator splits the variables into those present in both files and those found
			// in only the first or only the second, each already sorted.
			var comparator = new ComparatorOfTwoSetsOfClusters(firstVcdFilePath, secondVcdFilePath);

			IEnumerable<VariableExistingInBothSets> sortedVariablesInBothSets;
			IEnumerable<VariableInfo> sortedVariablesInSet1Only, sortedVariablesInSet2Only;

			comparator.Compare(out sortedVariablesInBothSets, out sortedVariablesInSet1Only, out sortedVariablesInSet2Only);

			// GetTable throws if the template lacks this table, so a misnamed table stops the
			// report before any rows are written.
			ReportDataTable tableForBothSets = GetTable(dataSource, "tableBothSets");
			// The row builders are iterators, so their FindColumnIndex lookups run only when
			// FillReportTable starts enumerating.
			FillReportTable(tableForBothSets, GetValuesOfRowsForTableOfVariablesInBothSets(tableForBothSets, sortedVariablesInBothSets));

			ReportDataTable tableForSet1Only = GetTable(dataSource, "tableSet1Only");
			FillReportTable(tableForSet1Only, GetValuesOfRowsForTableOfVariablesInOneSetOnly(tableForSet1Only, sortedVariablesInSet1Only));

			ReportDataTable tableForSet2Only = GetTable(dataSource, "tableSet2Only");
			FillReportTable(tableForSet2Only, GetValuesOfRowsForTableOfVariablesInOneSetOnly(tableForSet2Only, sortedVariablesInSet2Only));

			string vcd1Title = null, vcd2Title = null;
			string vcd1FileNameOrPathIfNamesAreEqual = null, vcd2FileNameOrPathIfNamesAreEqual = null;

			// The check compares file names only, case-sensitively. For C:\a\pca.vcd and
			// C:\b\pca.vcd it chooses "vcd #1"/"vcd #2" with the full paths. For a.vcd and b.vcd
			// it uses the two names for both title and label. PCA.vcd and pca.vcd count as
			// different.
			if (Path.GetFileName(firstVcdFilePath) != Path.GetFileName(secondVcdFilePath))
			{
				vcd1Title = vcd1FileNameOrPathIfNamesAreEqual = Path.GetFileName(firstVcdFilePath);
				vcd2Title = vcd2FileNameOrPathIfNamesAreEqual = Path.GetFileName(secondVcdFilePath);
			}
			else
			{
				vcd1Title = "vcd #1";
				vcd1FileNameOrPathIfNamesAreEqual = firstVcdFilePath;

				vcd2Title = "vcd #2";
				vcd2FileNameOrPathIfNamesAreEqual = secondVcdFilePath;
			}

			// These variable names are what the template refers to; names and full paths are
			// published in every case, alongside the chosen titles and labels.
			dataSource.Variables["Vcd1Title"] = vcd1Title;
			dataSource.Variables["Vcd2Title"] = vcd2Title;
			
			dataSource.Variables["Vcd1FileName"] = Path.GetFileName(firstVcdFilePath);
			dataSource.Variables["Vcd2FileName"] = Path.GetFileName(secondVcdFilePath);

			dataSource.Variables["Vcd1FilePath"] = firstVcdFilePath;
			dataSource.Variables["Vcd2FilePath"] = secondVcdFilePath;

			dataSource.Variables["Vcd1FileNameOrPathIfNamesAreEqual"] = vcd1FileNameOrPathIfNamesAreEqual;
			dataSource.Variables["Vcd2FileNameOrPathIfNamesAreEqual"] = vcd2FileNameOrPathIfNamesAreEqual;
			
		}

		private ReportDataTable GetTable(DesktopReportDataSource dataSource, string tableName)
		{
			ReportDataTable reportDataTable = null;

			// A missing table becomes a localized error carrying the table name, with the same
			// code 80292 used by the other checks here.
			if (!dataSource.Tables.TryGetValue(tableName, out reportDataTable))
			{
				string strErrMsg = RMW.GetStr("IDS_ERR_PCA_CR_CANNOT_FIND_TABLE_IN_DATASOURCE", typeof(GPPCAComparisonReport));
				string strMsg = string.Format(strErrMsg, tableName);
				throw new BAGPException(80292, null, strMsg);
			}

			return reportDataTable;
		}

		private void FillReportTable(ReportDataTable reportDataTable, IEnumerable<object[]> valuesOfRows)
		{
			// Values are matched to columns by position, so an index from FindColumnIndex names
			// the same column here because both walk Columns in the same order.
			ReportDataColumn[] columns = reportDataTable.Columns.ToArray();

			foreach (object[] valuesOfRow in valuesOfRows)
			{
				ReportDataRow newRow = reportDataTable.NewRow();

				// Each row array is sized to the column count, so index i never exceeds the
				// columns array.
				for (int i = 0; i < valuesOfRow.Length; i++)
				{
					newRow.SetValue(columns[i].Name, valuesOfRow[i]);
				}

				// A row is persisted only when Store is called; values set without it are not
				// kept.
				newRow.Store();
			}
		}

		public static int FindColumnIndex(ReportDataTable table, string name)
		{
			// A null table is rejected before Columns is touched.
			if (table == null)
			{
				string strErrMsg = RMW.GetStr("IDS_ERR_MSG_ARGUMENT_IS_NULL", typeof(GPPCAComparisonReport));
				string strMsg = string.Format(strErrMsg, "table");
				throw new BAGPException(80292, null, strMsg);
			}

			// Linear search using exact, case-sensitive comparison; the first matching column
			// wins.
			int index = -1;
			ReportDataColumn[] columns = table.Columns.ToArray();

			for (int i = 0; i < columns.Length; i++)
			{
				if (columns[i].Name == name)
				{
					index = i;
					break;
				}
			}

			// A missing column raises an error that names both the column and the table.
			if (index < 0)
			{
				string strErrMsg = RMW.GetStr("IDS_ERR_PCA_CR_CANNOT_FIND_COLUMN_IN_REPORT_TABLE", typeof(GPPCAComparisonReport));
				string strMsg = string.Format(strErrMsg, name, table.Name);
				throw new BAGPException(80292, null, strMsg);
			}

			return index;
		}

		private IEnumerable<object[]> GetValuesOfRowsForTableOfVariablesInBothSets(ReportDataTable tableForBothSets, IEnumerable<VariableExistingInBothSets> sortedVariablesInBothSets)
		{
			int fieldNameFieldIndex = FindColumnIndex(tableForBothSets, FieldNames.VARNAME);
			int eigenval1FieldIndex = FindColumnIndex(tableForBothSets, FieldNames.EIGENVAL1);
			int eigenval2FieldIndex = FindColumnIndex(tableForBothSets, FieldNames.EIGENVAL2);
			int coef1FieldIndex = FindColumnIndex(tableForBothSets, FieldNames.COEF1);
			int coef2FieldIndex = FindColumnIndex(tableForBothSets, FieldNames.COEF2);

			// One array is reused for every row and overwritten on each iteration, so a consumer
			// must copy each array's values before asking for the next. Columns not listed above
			// stay null.
			object[] values = new object[tableForBothSets.Columns.Count];

			foreach (var variable in sortedVariablesInBothSets)
			{
				values[fieldNameFieldIndex] = variable.FieldName;
				// Each side's eigenvalue comes from the cluster the variable belongs to in that
				// set, while the coefficient is the variable's own.
				values[eigenval1FieldIndex] = variable.VariableInSet1.Cluster.EigenValue;
				values[eigenval2FieldIndex] = variable.VariableInSet2.Cluster.EigenValue;
				values[coef1FieldIndex] = variable.VariableInSet1.Coefficient;
				values[coef2FieldIndex] = variable.VariableInSet2.Coefficient;

				yield return values;
			}
		}

		private IEnumerable<object[]> GetValuesOfRowsForTableOfVariablesInOneSetOnly(ReportDataTable tableForOneSetOnly, IEnumerable<VariableInfo> sortedVariablesInOneSetOnly)
		{
			int fieldNameFieldIndex = FindColumnIndex(tableForOneSetOnly, FieldNames.VARNAME);
			int eigenvalFieldIndex = FindColumnIndex(tableForOneSetOnly, FieldNames.EIGENVAL);
			int coefFieldIndex = FindColumnIndex(tableForOneSetOnly, FieldNames.COEF);
			
			// The same single-array reuse applies here, so each row must be consumed before the
			// next is produced.
			object[] values = new object[tableForOneSetOnly.Columns.Count];

			foreach (var variable in sortedVariablesInOneSetOnly)
			{
				values[fieldNameFieldIndex] = variable.FieldName;
				values[eigenvalFieldIndex] = variable.Cluster.EigenValue;
				values[coefFieldIndex] = variable.Coefficient;
				
				yield return values;
			}
		}

        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
			// The base validation runs first, then the helper adds errors to the same parameter
			// messages that are returned.
			base.Validate(paramvalues, updateValues, envMgr);

            // Both input paths must name existing files.
            m_validationHelper.SetErrorIfFileDoesNotExist("PCA_ComparisonReport_FirstVcdPath");
            m_validationHelper.SetErrorIfFileDoesNotExist("PCA_ComparisonReport_SecondVcdPath");

			m_validationHelper.SetErrorIfParameterIsEmpty("PCA_ComparisonReportName");
			m_validationHelper.SetErrorIfParameterIsEmpty("PCA_ComparisonReportTitle");
			m_validationHelper.SetErrorIfParameterIsEmpty("PCA_ComparisonReportFormats");
			// The output folder must not already exist, which keeps a run from writing over an
			// earlier report.
			m_validationHelper.SetErrorIfDirectoryExists("PCAComparisonReport_Folder");
            
            return m_paramsSupport.ParamMessages;
        }
    }
}
