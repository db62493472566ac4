/*
 * Builds a core/developmental segmentation report from a base profile and a target profile.
 * InitFunction reads the tool parameters and loads both profiles, normalizing the target by the
 * base. It passes cluster IDs, names and counts to a CoreDevelopSegments business object, together
 * with the core and developmental cluster names taken from a target-group file and the threshold
 * settings. ExecuteFunction prepares the report folder and fills the description variables; when
 * an output directory is set, it creates a temporary table through SetFields and starts the
 * business object with that table as its output. The resulting rows are split by their GROUP value
 * into the template's core_table and dev_table, the temporary table and its workspace are deleted,
 * and the report is rendered, so InitFunction must run before ExecuteFunction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;

using BACommonInterfacesLib;
using BABusinessObjectsLib;
using BAInterfaces;
using dalraRa.Common;
using TransactionWrappers;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.GpFunctions {
	[ProgId("dalraRa.BA9Segmentation.GPCoreDevelopmentalSegments")]
	[Guid("88F4170F-8B26-4f14-AA8E-2B824C5D62D6")]
	public class GPCoreDevelopmentalSegments : GPProfileComparisonBase
	{
		public const string GPNAME = "CoreDevelopmentalSegments";
		public const string inTargetGroupParameterName = "TargetGroup";
        /// <summary>
        /// Resolves the template source for GPNAME once and keeps it in a static field shared by
        /// every instance; an empty or null result is looked up again on the next read.
        /// </summary>
        public static string GetTemplateSourceFromDataset
        {
            get
            {
                if (String.IsNullOrEmpty(m_templateSourceFromDataset))
                {
                    m_templateSourceFromDataset = ReportingRuntime.SSUtilities.GetTemplateSourceFromDataset(GPNAME);
                }
                return m_templateSourceFromDataset;
            }
        }

        /// <summary>
        /// The template source must be static because it is handed to the base constructor before
        /// this instance is set up.
        /// </summary>
        public GPCoreDevelopmentalSegments()
            : base(GetTemplateSourceFromDataset)
		{
			m_displayName = dalraRa.Common.RMW.GetStr("IDS_SEG_GP_CORE_DEV_SEG_DNAME", this);
			m_helpContext = 15050004;
			m_metadataFile = "CoreDevelopmentalSegments_ba.xml";
			m_name = GPNAME;
			m_description = dalraRa.Common.RMW.GetStr("IDS_SEG_GP_CORE_DEV_SEG_DESCR", this);
		}

        public override IArray ParameterInfo
        {
            get
            {
                // The base getter is called before the parameters are rearranged; the string it
                // returns is not used.
                base.ParameterInfo.ToString();

                // Arrange parameters
                ParamsSupport.RearrangeParameters();
                return ParamsSupport.Parameters;
            }
        }

		/// <summary>
		/// Business object created in InitFunction and configured through
		/// ICoreDevelopSegmentsParameters.
		/// </summary>
		BACommonInterfacesLib.IBABusinessObject m_func;
		string m_SegMethod;
		/// <summary>
		/// Temporary result table made by SetFields and deleted at the end of ExecuteFunction.
		/// </summary>
		ITable m_dataTable;
		/// <summary>
		/// Returns false as soon as the base initialization fails, before m_func is created or any
		/// profile is read.
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{
			bool bRes = false;
			if (!(bRes = base.InitFunction(messages)))
				return bRes;

			m_func = new CoreDevelopSegmentsClass() as BACommonInterfacesLib.IBABusinessObject;

			m_baseProfileDirName = m_paramsSupport.GetGPValueAsText(IN_BASE_PROFILE);
			m_targetProfileDirName = m_paramsSupport.GetGPValueAsText(IN_TARGET_PROFILE);

			m_TargetGroup = m_paramsSupport.GetStringValue(inTargetGroupParameterName);
			m_CoreTarget = m_paramsSupport.GetStringValue(IN_CORE_TARGET);
			m_DevelopmentalTarget = m_paramsSupport.GetStringValue(IN_DEVELOPMENTAL_TARGET);
			m_percentThreshold = m_paramsSupport.GetDoubleValue(IN_PENETRATION_THRESHOLD);
			m_indexThreshold = m_paramsSupport.GetDoubleValue(IN_INDEX_THRESHOLD);
			m_SegMethod = m_paramsSupport.GetStringValue(IN_SEG_METHOD);

			// With no target group given, "Lifemodes" is used as the file name looked up in the
			// target groups folder below.
			if (m_TargetGroup == "")
				m_TargetGroup = "Lifemodes";

			ProfileDataClass baseProf = ProfileDataClass.DeserializeProfile(m_baseProfileDirName);
			ProfileDataClass targProf = ProfileDataClass.DeserializeProfile(m_targetProfileDirName);

			// Runs before the cluster arrays are filled, so the target values handed on are the
			// ones left after this call.
			ReportingRuntime.SSUtilities.NormalizeTargetsByBase(new ProfileDataClass[] { targProf }, baseProf);

			string[] baseClustIDs = new string[baseProf.Clusters.Count];
			string[] baseClustNames = new string[baseProf.Clusters.Count];
			Int32[] baseClustTotalPersons = new int[baseProf.Clusters.Count];
			int i = 0;

			// The three arrays are filled in step: i advances only in the last assignment, so
			// index k holds the ID, name and count of the same cluster.
			foreach (ProfileDataClass.ClusterDataClass clustDataClass in baseProf.Clusters)
			{
				baseClustIDs[i] = clustDataClass.ID;
				baseClustNames[i] = clustDataClass.Name;
				baseClustTotalPersons[i++] = (int)clustDataClass.Count;
			}
			((BACommonInterfacesLib.ICoreDevelopSegmentsParameters)m_func).SetBaseProfile(baseClustIDs, baseClustNames, baseClustTotalPersons);

			string[] targetClustIDs = new string[targProf.Clusters.Count];
			string[] targetClustNames = new string[targProf.Clusters.Count];
			Int32[] targetClustTotalPersons = new int[targProf.Clusters.Count];
			i = 0;

			foreach (ProfileDataClass.ClusterDataClass clustDataClass in targProf.Clusters)
			{
				targetClustIDs[i] = clustDataClass.ID;
				targetClustNames[i] = clustDataClass.Name;
				targetClustTotalPersons[i++] = (int)clustDataClass.Count;
			}
			((BACommonInterfacesLib.ICoreDevelopSegmentsParameters)m_func).SetTargetProfile(targetClustIDs, targetClustNames, targetClustTotalPersons);

			// Prefers the user target groups folder and falls back to the predefined one when that
			// folder does not exist.
			string targGroupFilesPath = SegTGsUtilities.GetTargetGroupsFolderPath();
			if (!Directory.Exists(targGroupFilesPath))
				targGroupFilesPath = Utilities.GetPredefinedTargetGroupsFolderName();

			string targetGroupFileName = System.IO.Path.Combine(targGroupFilesPath, m_TargetGroup);
			TargetGroupMetadataClass metadataInfo = TargetGroupMetadataClass.Deserialize(targetGroupFileName);
			TargetGroupDataClass TGdata = metadataInfo.TargetGroupData;

			// Core and developmental targets are resolved from the same target-group data; a
			// target name with no match yields an empty array.
			string[] CoreClusters = GetClusters(TGdata, m_CoreTarget);
			string[] DevClusters = GetClusters(TGdata, m_DevelopmentalTarget);

			((BACommonInterfacesLib.ICoreDevelopSegmentsParameters)m_func).CoreTargets = CoreClusters;
			((BACommonInterfacesLib.ICoreDevelopSegmentsParameters)m_func).DevTargets = DevClusters;
			((BACommonInterfacesLib.ICoreDevelopSegmentsParameters)m_func).UseIndexes = m_SegMethod == SEG_METHOD_THRESHOLD;
			((BACommonInterfacesLib.ICoreDevelopSegmentsParameters)m_func).IndexThreshold = m_indexThreshold;
			((BACommonInterfacesLib.ICoreDevelopSegmentsParameters)m_func).PercentThreshold = m_percentThreshold;

            // UseIndexes, set above, is true only when the chosen method equals
            // SEG_METHOD_THRESHOLD. The progress range is set last, after all inputs are in place.
            ProgressorUtilities.SetRange(m_trackCancel, 0, 5, 1);
		    return bRes;
		}

		protected override void ExecuteFunction(IGPMessages messages)
		{
			base.ExecuteFunction(messages);

			ReportTemplateMetadata templateMeta = GetMetadata();

			FillHeaderValues(templateMeta);

			ProgressorUtilities.CheckCancel(m_trackCancel);
			ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_GENERATE_REPORT", this));
			// The title is overwritten with the source template after the header values are
			// filled.
			templateMeta.TemplateInfo.Title = m_sourceTemplate;

			List<object> prepearedData;
			// Items prepared for the report folder are added to the tool outputs before any data
			// is written.
			ReportMetadata reportMeta = ReportingRuntime.ReportFrameworkUtilities.CreateReportFolder(templateMeta, m_outputDirectory, "Report.pdf", m_reportTitle, out prepearedData) as ReportMetadata;
			m_outputItems.AddRange(prepearedData);

			// SetFields must run before Start, because it creates m_dataTable and passes it to the
			// business object as its output table.
			if (m_outputDirectory != "")
			{
				SetFields(templateMeta);
				m_func.Start(m_trackCancel);
			}

			ReportTemplateMetadata.ReportTableInfo templCoreTable = templateMeta.GetDataTableByProgName("core_table");
			ITable coreTable = templCoreTable.ITable;
			// Insert cursors with buffering on hold inserted rows until Flush, which the loop
			// below calls.
			ICursor coreCurs = coreTable.Insert(true);
			IRowBuffer coreRowBuffer = coreTable.CreateRowBuffer();

			ReportTemplateMetadata.ReportTableInfo templDevTable = templateMeta.GetDataTableByProgName("dev_table");
			ITable devTable = templDevTable.ITable;
			ICursor devCurs = devTable.Insert(true);
			IRowBuffer devRowBuffer = devTable.CreateRowBuffer();

			// A recycling cursor reuses one row object on each NextRow, so every row is copied
			// into a buffer before the next read.
			ICursor resCurs = m_dataTable.Search(null, true);
			int iGroupIndex = m_dataTable.FindField("GROUP");
			if (iGroupIndex < 0)
				throw new BAException("Cannot find no GROUP field in the result table.");

			int iCount = 0;
			IRow row = null;
			try
			{
				#region Writing of result files
				// Maps each result field to the same-named core_table field. Blob fields get -1,
				// as do names that FindField cannot find, and CopyRow skips every -1 entry.
				int[] coreTblIndexes = new int[m_dataTable.Fields.FieldCount];
				for (int i = 0; i < coreTblIndexes.Length; i++)
					if (m_dataTable.Fields.get_Field(i).Type != esriFieldType.esriFieldTypeBlob)
						coreTblIndexes[i] = coreTable.FindField(m_dataTable.Fields.get_Field(i).Name);
					else
						coreTblIndexes[i] = -1;

				int[] devTblIndexes = new int[m_dataTable.Fields.FieldCount];
				// The loop bound is the length of coreTblIndexes, which matches the result table's
				// field count, so it covers every entry of devTblIndexes as well.
				for (int i = 0; i < coreTblIndexes.Length; i++)
					if (m_dataTable.Fields.get_Field(i).Type != esriFieldType.esriFieldTypeBlob)
						devTblIndexes[i] = devTable.FindField(m_dataTable.Fields.get_Field(i).Name);
					else
						devTblIndexes[i] = -1;

				while ((row = resCurs.NextRow()) != null)
				{
					string group = row.get_Value(iGroupIndex) as string;
					// The comparison ignores case. Rows whose GROUP is neither Core nor Dev,
					// including null values, are read but written to neither table.
					if (String.Compare(group, "Core", true) == 0)
					{
						CopyRow(coreRowBuffer, row, coreTblIndexes);
						coreCurs.InsertRow(coreRowBuffer);
					}
					else if (String.Compare(group, "Dev", true) == 0)
					{
						CopyRow(devRowBuffer, row, devTblIndexes);
						devCurs.InsertRow(devRowBuffer);
					}

					// Both cursors are flushed every 1000 rows read, counting skipped rows; for
					// example, 2500 rows give flushes at 1000 and 2000, and the rest go out in the
					// final flushes.
					if (++iCount % 1000 == 0)
					{
						coreCurs.Flush();
						devCurs.Flush();
					}
				}
				coreCurs.Flush();
				coreCurs = null;
				devCurs.Flush();
				devCurs = null;
				#endregion
				#region Deleting the result files
			}
			finally
			{
				// After a normal loop, row is null; it is non-null only when an exception leaves
				// the loop early, and then that last COM row is released.
				if (row != null)
					if (System.Runtime.InteropServices.Marshal.IsComObject(row)) System.Runtime.InteropServices.Marshal.ReleaseComObject(row);
				if (m_dataTable != null)
                {
                    // The workspace is taken before the dataset is deleted, since it is needed
                    // afterwards to delete the workspace.
                    IWorkspace workspace = (m_dataTable as IDataset).Workspace;

                    DBUtilities.DeleteDataset(m_dataTable as IDataset);
                    DBUtilities.DeleteWorkspace(workspace);
                }
			}

			// The template tables are closed before the report is generated from them.
			templateMeta.CloseTables();

			List<object> coreReportItems;
			// Create output from report metadata
			ReportingRuntime.ReportFrameworkUtilities.CreateReport(reportMeta, templateMeta, out coreReportItems, ReportFormats);
			m_outputItems.AddRange(coreReportItems);

			// Should we add our report(s) to the list of generated reports (to be opened in model dialog)?
			IBAReportsAdds resReports = Utilities.GetBAExtension() as IBAReportsAdds;

			// The report folder is registered only when the extension implements IBAReportsAdds.
			if (resReports != null)
			{
				resReports.AddGeneratedReports(new string[] { reportMeta.FolderPath });
			}

			#endregion
		}

		/// <summary>
		/// indexses must have one entry per field of curRow's table; entry -1 means skip, and any
		/// other entry is the target field position in rowBuffer.
		/// </summary>
		private void CopyRow(IRowBuffer rowBuffer, IRow curRow, int[] indexses)
		{
			int fCount = curRow.Fields.FieldCount;
			for (int i = 0; i < fCount; i++)
				if (indexses[i] != -1)
				{
					object val = curRow.get_Value(i);
					esriFieldType type = rowBuffer.Fields.get_Field(indexses[i]).Type;
					rowBuffer.set_Value(indexses[i], val);
				}
		}

		/// <summary>
		/// Reads the description format strings from the GPNAME array property of the
		/// Segmentation.SegmentationStudy task. The NoTG strings get {0} filled with the percent
		/// threshold and {1} with the index threshold, while the TG strings are used unformatted.
		/// If the task or the property is missing, all four stay empty, and any failure inside the
		/// lookup or formatting becomes a BAException.
		/// </summary>
		private void FillHeaderValues(ReportTemplateMetadata templateMeta)
		{
            string coreDescFormatStr = "";
            string coreTGDescFormatStr = "";
            string devDescFormatStr = "";
            string devTGDescFormatStr = "";

            // Set task target group description according to the targets specified in the task preferences.
            IDSTask segTask = DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation");
            IDSTask childTask;
            IDSArrayProperty ap;
            IDSComplexProperty cp;

            if (segTask != null)
            {
                childTask = segTask.SubTasks.FindTaskByID("Segmentation.SegmentationStudy");
                if (childTask != null)
                {
                    ap = childTask.ArrayProperties.GetPropertyByName(GPNAME);
                    if (ap != null)
                    {
                        try
                        {
                            cp = ap.GetPropertyByName("CoreDevDescriptions");

                            // Get and format descriptions.
                            coreDescFormatStr = cp.SimpleProperties.GetValueByName("CoreDescription_NoTG");
                            coreDescFormatStr = String.Format(coreDescFormatStr, m_percentThreshold, m_indexThreshold);
                            coreTGDescFormatStr = cp.SimpleProperties.GetValueByName("CoreDescription_TG");

                            devDescFormatStr = cp.SimpleProperties.GetValueByName("DevDescription_NoTG");
                            devDescFormatStr = String.Format(devDescFormatStr, m_percentThreshold, m_indexThreshold);
                            devTGDescFormatStr = cp.SimpleProperties.GetValueByName("DevDescription_TG");
                        }
                        catch
                        {
                            throw new BAException("Badly composed " + GPNAME + " task");
                        }
                    }
                }
            }

			IReportTemplateMetadata templMeta = templateMeta as IReportTemplateMetadata;
			IReportVariableInfos varInfos = templMeta.ReportVariableInfos;
			IReportVariableInfo varInfo = varInfos.GetByName("CoreDescription");
			if (varInfo != null)
			{
				// SEG_METHOD_TARGET selects the target-group text; any other method gets the
				// threshold text formatted above.
				if (m_SegMethod == SEG_METHOD_TARGET)
					varInfo.Text = coreTGDescFormatStr;
				else
					varInfo.Text = coreDescFormatStr;
			}
			varInfo = varInfos.GetByName("DevDescription");
			if (varInfo != null)
			{
				if (m_SegMethod == SEG_METHOD_TARGET)
					varInfo.Text = devTGDescFormatStr;
				else
					varInfo.Text = devDescFormatStr;
			}
		}
		#region Helper methods
		/// <summary>
		/// Tells the business object which result columns to produce, each pairing a match name
		/// with a column name such as GROUP, which ExecuteFunction later requires. If the template
		/// has a core_table, a table named "data" is created in a new bwMDB workspace with
		/// core_table's field names and types. That workspace sits in a project temporary
		/// subfolder, or in a GUID-named folder under TEMP when no project is active.
		/// </summary>
		private void SetFields(ReportTemplateMetadata templateMeta)
		{
			IFixedFieldNames retFields = new FixedFieldNamesClass();
            retFields.AddField("ID", "ID");
            retFields.AddField("Group", "GROUP");
            retFields.AddField("Description", "DESCR");
            retFields.AddField("Target", "TARGET");
            retFields.AddField("Base", "BASE");
            retFields.AddField("TargetP", "TARGETP");
            retFields.AddField("BaseP", "BASEP");
            retFields.AddField("Per100", "PEN");
            retFields.AddField("TIndex", "TINDEX");
            
            ((BACommonInterfacesLib.ICoreDevelopSegmentsParameters)m_func).FixedFields = retFields;

			ReportTemplateMetadata.ReportTableInfo templDataTable = templateMeta.GetDataTableByProgName("core_table");
			if (templDataTable != null)
			{
				string tempFolder = string.Empty;
                IBAProject baProject = Utilities.GetActiveProject();
                if (baProject != null)
                {
                    tempFolder = baProject.TemporaryFolder.CreateTemporarySubFolder();
                }
                else
                    tempFolder = Path.Combine(System.Environment.GetEnvironmentVariable("TEMP"),
                                                Guid.NewGuid().ToString());
                IFeatureWorkspace tempFeatureWorkspace = (IFeatureWorkspace)CreateWorkspace(tempFolder, DBUtilities.WorkspaceType.bwMDB);
				IFieldsEdit fldsEdit = new ESRI.ArcGIS.Geodatabase.FieldsClass();

				foreach (ReportTemplateMetadata.ReportTableInfo.FieldInfo fi in templDataTable.Fields)
				{
					IFieldEdit fe = new ESRI.ArcGIS.Geodatabase.FieldClass();
					fe.Name_2 = fi.Name;
					fe.Type_2 = fi.Type;
					fldsEdit.AddField(fe);
				}

                // Because the columns are copied from core_table, the field lookups in
                // ExecuteFunction find matching names there.
                m_dataTable = tempFeatureWorkspace.CreateTable("data", fldsEdit, null, null, "");

				((BACommonInterfacesLib.ICoreDevelopSegmentsParameters)m_func).OutTable = m_dataTable;
			}
		}

		/// <summary>
		/// Only forwards the match name and field name pair to fld.
		/// </summary>
		private void AddField(IFixedFieldNames fld, ReportTemplateMetadata.ReportTableInfo dataTableInfo, string matchName, string fieldName)
		{

            fld.AddField(matchName, fieldName);
		}
        private static string m_templateSourceFromDataset = "";
		/// <summary>
		/// Collects cluster names for every target whose name equals targetName exactly
		/// (case-sensitive). Each cluster code is turned into a name through the Segmentation task;
		/// if several targets share the name, all their clusters are added, repeats included.
		/// </summary>
		private string[] GetClusters(TargetGroupDataClass tg, string targetName)
		{
			ArrayList retVal = new ArrayList();

			SegmentationTask task = new SegmentationTask(dalraRa.Common.DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation"));

			foreach (TargetGroupDataClass.TargetInfo ti in tg.Targets)
			{
				if (ti.TargetName == targetName)
				{
					foreach (TargetGroupDataClass.ClusterInfo code in ti.Clusters)
					{
						SegmentationTask.ClusterInfo c = task.GetClusterInfo(code.ClusterCode);
						retVal.Add(c.ClusterName);
					}
				}
			}

			string[] retAr = new string[retVal.Count];
			retVal.CopyTo(retAr);

			return retAr;
		}
		#endregion
	}
}
