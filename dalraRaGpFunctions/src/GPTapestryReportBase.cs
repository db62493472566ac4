/*
 * Builds a tapestry-segment PDF report that compares a target customer profile with a base
 * profile, both overall and through each predefined target group. ParameterInfo declares the
 * geoprocessing parameters. Validate keeps the sort and volume fields in step with the user's
 * choices and fills in the profile result names. InitFunction reads the profile folders and loads
 * the target-group definitions. ExecuteFunction then loads both profiles, sums the clusters into
 * one TapTable per group plus a main table, writes the sorted data tables and a summary "info"
 * row, and generates the report. InitFunction must run before ExecuteFunction, because the
 * target-group arrays are filled only there.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections;

using System.Xml.Serialization;
using System.Collections.Generic;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

using dalraRa.Common;
using dalraRa.ReportingRuntime;
using dalraRa.BAReportTemplates;
using dalraRa.ReportingCore;

using BAInterfaces = dalraRa.BAInterfaces;
using BAInterfacesLib = dalraRa.BAInterfaces.BAInterfacesLib;

using BACommonInterfacesLib;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Hidden from COM; the class is abstract and a concrete subclass supplies the report template.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public abstract class GPTapestryReportBase : GPSegStudyReportsBase
	{
        /// <summary>
        /// Display strings for the sort fields. The same text is the code and the label in the
        /// sort-field domain, and is passed unchanged as the sort key to
        /// TapTable.FillSortedReportTable.
        /// </summary>
        public const string c_1NumberInTargetProfile = "Number in Target Profile";
        public const string c_2PercentsOfTotalTarget = "Percents of Total Target";
        public const string c_3NumberInBaseProfile = "Number in Base Profile";
        public const string c_4PercentsOfTotalBase = "Percents of Total Base";
        public const string c_5PenetrationPer100 = "Penetration per 100";
        public const string c_6Index = "Index";

        public const string c_7TotalVolume = "Total Volume";
        public const string c_8AvgVolume = "Average Volume";
        public const string c_9VolumeIndex = "Volume Index";

        /// <summary>
        /// The six sort choices offered for every report, in the order they appear in the domain.
        /// </summary>
        public static readonly string[] c_arrayOfSortFields = new string[] {
            c_1NumberInTargetProfile,
            c_2PercentsOfTotalTarget,
            c_3NumberInBaseProfile,
            c_4PercentsOfTotalBase,
            c_5PenetrationPer100,
            c_6Index,
        };

        /// <summary>
        /// Extra sort choices that ParameterInfo adds to the domain only when
        /// m_bUseVolumeParameters is set.
        /// </summary>
        public static readonly string[] c_arrayOfSortFieldsVolume = new string[] {
            c_7TotalVolume,
            c_8AvgVolume,
            c_9VolumeIndex,
        };

        /// <summary>
        /// Maximum characters per piece when StringParser splits a profile result name for the
        /// report's text objects.
        /// </summary>
        private const int m_nTextObjectLength = 15;
        /// <summary>
        /// Maximum number of pieces StringParser returns. It matches the four variable names in
        /// each row of the text-object name tables, so SetReportVariables never runs past a row.
        /// </summary>
        private const int m_nTextObjectCount = 4;

        /// <summary>
        /// Parameter names shared by ParameterInfo, Validate, InitFunction and SetReportVariables
        /// to look up values in m_paramsSupport.
        /// </summary>
        public const string IN_BASE_PROFILE = "BaseProfile";
        public const string IN_TARGET_PROFILE = "TargetProfile";
        public const string IN_ENABLE_SORT = "SortEnable";
        public const string IN_FIELDS_SORT = "FieldsSort";
        public const string IN_WAY_SORT = "SortWay";
        public const string IN_VOLUME_TYPE = "VolumeType";
        public const string SELECTED_TARGET_PROFILE_RESULT = "SelectedTargetProfileResult";
        public const string SELECTED_BASE_PROFILE_RESULT = "SelectedBaseProfileResult";

        private const string LIFE_MODES_FOLDERNAME = "Lifemodes";
        private const string URBAN_GROUPS_FOLDERNAME = "Urbanization";
        /// <summary>
        /// Profile folder paths read in InitFunction and handed to
        /// ProfileDataClass.DeserializeProfile in ExecuteFunction.
        /// </summary>
        private string m_baseProfileDirName;
        private string m_targetProfileDirName;
        /// <summary>
        /// True when the sort-way parameter holds the code "1", which the domain labels Ascending;
        /// "2" (Descending) gives false.
        /// </summary>
        private bool m_accendingSort;
        /// <summary>
        /// Lazily filled cache of volume type names. A null result from ReadDefaultVolumeTypes is
        /// stored as null, so the next ParameterInfo call tries the read again.
        /// </summary>
        private string[] m_defaultVolumeTypes;
        /// <summary>
        /// When true, the volume parameter, the three volume sort fields and the volume columns of
        /// the info table are all used.
        /// </summary>
        protected bool m_bUseVolumeParameters;

        #region Getters & Setters
        /// <summary>
        /// Last profile paths seen by Validate. The result names are rewritten only when a path
        /// changes, so a name the user edited is kept on later validations.
        /// </summary>
        private string m_baseProfileDir = "";
        private string m_targetProfileDir = "";
        /// <summary>
        /// Empty until a validation or InitFunction runs with sorting enabled. A disabled sort
        /// leaves the previous value in place.
        /// </summary>
        private string m_sortField = "";
        /// <summary>
        /// When false, Validate never overwrites the selected base or target result names.
        /// </summary>
        private bool m_bAutoFillProfilesDescr = true;
        /// <summary>
        /// Volume type chosen in Validate. In this class it is assigned nowhere else. It is written
        /// into every VOLTYPE field of the info row.
        /// </summary>
        protected string m_volumeType = "";

        #endregion

        #region GPReportBase Implementation

        /// <summary>
        /// Passes the report template name to the base class, which exposes it as m_sourceTemplate.
        /// </summary>
        public GPTapestryReportBase(string sourceTemplate)
            : base(sourceTemplate)
		{
		}
		#region Validate Vars
        /// <summary>
        /// Three parallel arrays, one entry per predefined target group, built together by
        /// InitTGsData. Entry i of each describes the same group.
        /// </summary>
        private dalraRa.Common.TargetGroupDataClass[] m_tgDataClasses;
        private Hashtable[] m_hashCluster2Target;
        private string[] m_astrTGsShortNames;

        #endregion

        /// <summary>
        /// Report variable names for the target profile name, in three rows of four. Each row lists
        /// its names from suffix 3 down to 0. Because SetReportVariables fills a row from its last
        /// element backward, the last text piece always lands in the name ending in 0 and unused
        /// names stay at the start of the row.
        /// </summary>
        private string[][] m_arrstrCustomersTextObjectsNames =
            new string[][]{
                new string[] {"CustomersTxtObj03","CustomersTxtObj02","CustomersTxtObj01","CustomersTxtObj00"},
                                  new string[] {"CustomersTxtObj13","CustomersTxtObj12","CustomersTxtObj11","CustomersTxtObj10"},
                                  new string[] {"CustomersTxtObj23","CustomersTxtObj22","CustomersTxtObj21","CustomersTxtObj20"}
                }                             ;

        /// <summary>
        /// Same layout as the target table, used for the base profile result name.
        /// </summary>
        private string[][] m_arrstrCustBaseTextObjectsNames =
            new string[][]{
                new string[] {"CustomBaseTxtObj03","CustomBaseTxtObj02","CustomBaseTxtObj01","CustomBaseTxtObj00"},
                                  new string[] {"CustomBaseTxtObj13","CustomBaseTxtObj12","CustomBaseTxtObj11","CustomBaseTxtObj10"},
                                  new string[] {"CustomBaseTxtObj23","CustomBaseTxtObj22","CustomBaseTxtObj21","CustomBaseTxtObj20"}
                }                             ;

        /// <summary>
        /// Runs the base initialisation first and stops on failure. It then captures profile paths
        /// and sort settings, and loads the target-group data that ExecuteFunction indexes. It
        /// returns false when the base fails or a target group has no data.
        /// </summary>
        protected override bool InitFunction(IGPMessages messages)
		{
			bool bFine = base.InitFunction(messages);
			if(!bFine)
				return false;

            m_baseProfileDirName = m_paramsSupport.GetGPValueAsText(IN_BASE_PROFILE);
            m_targetProfileDirName = m_paramsSupport.GetGPValueAsText(IN_TARGET_PROFILE);

            // The sort field and direction are read only when sorting is enabled; otherwise the
            // values from the last validation remain.
            bool bEnableSort = m_paramsSupport.GetBoolValue(IN_ENABLE_SORT);
            if (bEnableSort)
            {
                m_sortField = m_paramsSupport.GetStringValue(IN_FIELDS_SORT);
                m_accendingSort = m_paramsSupport.GetStringValue(IN_WAY_SORT) == "1";
            }

			// Sets the progressor range from 0 to 5 with step 1, for the DoStep calls made during
			// execution.
			ProgressorUtilities.SetRange(m_trackCancel, 0, 5, 1);
			#region Validating TargetGroups
            bFine = InitTGsData(out m_tgDataClasses, 
                                          out m_hashCluster2Target, out m_astrTGsShortNames);
            #endregion
			return bFine;
		}

		/// <summary>
		/// Loads both profiles, sums their clusters per segment and per target group, and checks
		/// that both totals are non-zero. It then fills the data tables and the one-row info table,
		/// closes the tables and renders the report into a new report folder.
		/// </summary>
		protected override void ExecuteFunction(IGPMessages messages)
		{
            base.ExecuteFunction(messages);
            ReportTemplateMetadata templateMeta = GetMetadata();
            // The profile result text variables must be set on the metadata before the report
            // folder and report are created from it.
            SetReportVariables(templateMeta);

			ProgressorUtilities.CheckCancel(m_trackCancel);
			ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_GENERATE_REPORT", this));
				
			templateMeta.TemplateInfo.Title = m_sourceTemplate;
			List<object> addedItems;

            // The report file name is always "Report.pdf"; the displayed title comes from
            // m_reportTitle.
            string reportTitle = string.Empty;
                reportTitle = "Report.pdf";

            ReportMetadata reportMeta =
                ReportFrameworkUtilities.CreateReportFolder(templateMeta, m_outputDirectory, reportTitle, 
                m_reportTitle,
                out addedItems) as ReportMetadata;
			m_outputItems.AddRange(addedItems);

            ProgressorUtilities.CheckCancel(m_trackCancel);

			DoStep(RMW.GetStr("IDS_PREPARE_PROFILES", this));
			#region Prepare Profiles
			ProfileDataClass baseProfile = null, targetProfile = null;
			Hashtable baseClusters = null;

			// Both profiles are read from their folders. The target is then adjusted against the
			// base before any of its cluster counts are used below.
			baseProfile = ProfileDataClass.DeserializeProfile(m_baseProfileDirName);
			targetProfile = ProfileDataClass.DeserializeProfile(m_targetProfileDirName);
            SSUtilities.NormalizeTargetsByBase(new ProfileDataClass[] { targetProfile }, baseProfile);
			// Convert the base profile clusters list to a hashtable object.
			baseClusters = new Hashtable();
			for(int i = 0; i < baseProfile.Clusters.Count; ++i)
			{
                ProgressorUtilities.CheckCancel(m_trackCancel);

				ProfileDataClass.ClusterDataClass baseCluster = 
                    (ProfileDataClass.ClusterDataClass)baseProfile.Clusters[i];
				baseClusters[baseCluster.ID] = baseCluster;
			}
			#endregion
            ProgressorUtilities.CheckCancel(m_trackCancel);

			DoStep(RMW.GetStr("IDS_SUMM_PROFILES", this));
			#region Collect data from both profiles
			// mainTable gets one segment per target cluster. Each group table is first seeded with
			// a zero-count segment for every target name, so every name in the group is present
			// before real counts are summed into it.
			TapTable mainTable = new TapTable();
			TapTable[] tgTaps = new TapTable[m_tgDataClasses.Length];
			for (int i = 0; i < tgTaps.Length; i++)
				tgTaps[i] = new TapTable();
			for (int i = 0; i < tgTaps.Length; i++)
			{
				string[] allTGNames = m_tgDataClasses[i].GetTargetNames();
				foreach (string strTargetName in allTGNames)
				{
					TapSegment tapSegment = new TapSegment(strTargetName, 0, 0);
					tgTaps[i].Summarize(tapSegment);
				}
			}

			// Each target cluster adds its target count, its base count and its volume info to the
			// main table and to every group that maps its ID.
			for (int i = 0; i < targetProfile.Clusters.Count; ++i)
			{

                ProgressorUtilities.CheckCancel(m_trackCancel);

				ProfileDataClass.ClusterDataClass targetCluster =
                    (ProfileDataClass.ClusterDataClass)targetProfile.Clusters[i];
				// Every target cluster ID is expected in the base profile. A missing ID leaves
				// baseCluster null, and the Count read below then throws.
				ProfileDataClass.ClusterDataClass baseCluster = 
                    (ProfileDataClass.ClusterDataClass)baseClusters[targetCluster.ID];
				// The segment description joins cluster ID and name; for example, ID "07" and name
				// "Sample" give "07 Sample".
				TapSegment fromMain = new TapSegment(targetCluster.ID + " " + targetCluster.Name,
					targetCluster.Count, baseCluster.Count,
					targetCluster.VolumeInfo);
			    fromMain.ClusterID = targetCluster.ID;
				mainTable.Summarize(fromMain);
				for (int j = 0; j < tgTaps.Length; j++)
				{
					// A cluster with no entry in group j's hash is left out of that group. Several
					// clusters that map to the same target name are summed into that name's
					// segment.
					string tgName = m_hashCluster2Target[j][targetCluster.ID] as string;
					if (tgName != null)
					{
						TapSegment fromTG = new TapSegment(tgName,
                            targetCluster.Count, baseCluster.Count, targetCluster.VolumeInfo);
						tgTaps[j].Summarize(fromTG);
					}
				}
			}

			// A zero target or base total stops the run with a user message before any table is
			// written.
			if (mainTable.TargetTotal == 0)
				throw new BAGPUserInfoException(80252);
			if (mainTable.BaseTotal == 0)
				throw new BAGPUserInfoException(80253);
			#endregion
            ProgressorUtilities.CheckCancel(m_trackCancel);

			DoStep(RMW.GetStr("IDS_GENERATE_TABLE", this));
			#region Create output tables
            // fid is a row-ID counter passed by reference, so IDs keep rising across all group
            // tables. It is reset to 0 before the main table is written.
            int fid = 0;
            int fid2;
            // One slot per target group, plus a last slot for the main table. Slot order decides
            // which numbered fields of the info row each table fills.
            TapSegment[] firstSegments = new TapSegment[tgTaps.Length + 1];
            int[] counts = new int[tgTaps.Length + 1];
            for (int i = 0; i < tgTaps.Length; i++)
            {
                TapTable tgTap = tgTaps[i];
                string tgName = m_astrTGsShortNames[i];

                ProgressorUtilities.CheckCancel(m_trackCancel);

                // Group 0 writes to the table "data" and group i writes to "data" plus i; for
                // example, i = 1 gives "data1". The return value is the index of the segment
                // recorded for the info row.
                fid2 = TapTable.FillSortedReportTable(
                    templateMeta.GetDataTableByProgName("data" + (i == 0 ? string.Empty : i.ToString())),
                    tgTap, tgName, ref fid, m_sortField, m_accendingSort, m_bUseVolumeParameters, m_volumeType);

                // A negative result leaves that slot null and its count at zero.
                if (fid2 >= 0)
                {
                    firstSegments[i] = tgTap[fid2];
                    counts[i] = tgTap.Count;
                }
            }

            fid = 0;
            // Rows per page for the main segment table. It defaults to 42 and is overridden by the
            // MaxSegmentRowsPerPage property of the TapestryProfile subtask, or of
            // TapestryProfileVolume when volume is used. A missing or unparsable value is
            // swallowed and 42 is kept.
            int maxSegRowsStickyHeadersCount = 42;
            BACommonInterfacesLib.IDSTask trendTask = DatasetUtilities.CurrentDataset.Tasks.FindTaskByType("Segmentation");
            if (trendTask != null)
            {
                BACommonInterfacesLib.IDSTask tapestryTask = trendTask.SubTasks.FindTaskByType(
                    m_bUseVolumeParameters ? "TapestryProfileVolume" : "TapestryProfile");
                if (tapestryTask != null)
                {
                    BACommonInterfacesLib.IDSSimpleProperties tapestryTaskSimpleProperties = tapestryTask.SimpleProperties;
                    if (tapestryTaskSimpleProperties != null)
                    {
                        try
                        {
                            maxSegRowsStickyHeadersCount = int.Parse(
                                tapestryTaskSimpleProperties.GetValueByName("MaxSegmentRowsPerPage"),
                                CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // The main table is split across "data2" and "data3", using the page limit found
            // above.
            ReportTemplateMetadata.ReportTableInfo[] reportTableInfo = new ReportTemplateMetadata.ReportTableInfo[2];
            reportTableInfo[0] = templateMeta.GetDataTableByProgName("data2");
            reportTableInfo[1] = templateMeta.GetDataTableByProgName("data3");
            fid2 = TapTable.FillSortedReportTable(
                reportTableInfo,
                mainTable, "Segment", ref fid, m_sortField, m_accendingSort, m_bUseVolumeParameters, 
                m_volumeType, maxSegRowsStickyHeadersCount);

            if (fid2 >= 0)
            {
                firstSegments[firstSegments.Length - 1] = mainTable[fid2];
            }
            // The main table's count is recorded even when no first segment was returned.
            counts[counts.Length - 1] = mainTable.Count;

            ProgressorUtilities.CheckCancel(m_trackCancel);

            FillInfoTable(templateMeta, firstSegments, counts, m_bUseVolumeParameters);

            // The data tables are closed before CreateReport reads them to render the output.
            templateMeta.CloseTables();
            #endregion
            // Generate reports.
            ReportFrameworkUtilities.CreateReport(reportMeta, templateMeta, out addedItems, ReportFormats);
			m_outputItems.AddRange(addedItems);

			// When the extension object is available, the new report folder is registered as a
			// generated report.
			BAInterfaces.IBAReportsAdds baReportsAdds = (BAInterfaces.IBAReportsAdds)Utilities.GetBAExtension();
			if (baReportsAdds != null)
				{
				baReportsAdds.AddGeneratedReports(new string[] { reportMeta.FolderPath } );
				}
		}

        /// <summary>
        /// Writes one row to the template's "info" table, or nothing if the table is absent. Slot i
        /// fills the fields with suffix i+1. With two groups, for example, slots 0 and 1 fill
        /// COUNT1 and COUNT2 and the main table's slot 2 fills COUNT3. Every slot is dereferenced,
        /// so all entries are expected to be non-null.
        /// </summary>
        private void FillInfoTable(
            ReportTemplateMetadata templateMeta, 
            TapSegment[] firstSegments,
            int[] counts,
            bool useVolumeParameters)
        {
            ReportTemplateMetadata.ReportTableInfo reportTableInfo = templateMeta.GetDataTableByProgName("info");
            if (reportTableInfo != null)
            {
                ITable table = null;
                ICursor cursor = null;
                try
                {
                    table = reportTableInfo.ITable;
                    // A buffered insert cursor is used, so the finally block must Flush it for the
                    // row to be written. The cursor is then released as a COM object.
                    cursor = table.Insert(true);
                    IRowBuffer rowBuffer = table.CreateRowBuffer();

                    for (int i = 0; i < firstSegments.Length; i++)
                    {
                        TapSegment first = firstSegments[i];
                        SSUtilities.SetValue(rowBuffer, reportTableInfo.GetFieldByProgName("COUNT" + (i + 1).ToString()).FieldIndex, counts[i]);
                        SSUtilities.SetValue(rowBuffer, reportTableInfo.GetFieldByProgName("DESCR" + (i + 1).ToString()).FieldIndex, first.Description);
                        SSUtilities.SetValue(rowBuffer, reportTableInfo.GetFieldByProgName("TARGET" + (i + 1).ToString()).FieldIndex, first.TargetNumber);
                        SSUtilities.SetValue(rowBuffer, reportTableInfo.GetFieldByProgName("BASE" + (i + 1).ToString()).FieldIndex, first.BaseNumber);
                        SSUtilities.SetValue(rowBuffer, reportTableInfo.GetFieldByProgName("TARGETP" + (i + 1).ToString()).FieldIndex, first.TargetPercent);
                        SSUtilities.SetValue(rowBuffer, reportTableInfo.GetFieldByProgName("BASEP" + (i + 1).ToString()).FieldIndex, first.BasePercent);
                        SSUtilities.SetValue(rowBuffer, reportTableInfo.GetFieldByProgName("PEN" + (i + 1).ToString()).FieldIndex, first.Penetration);
                        SSUtilities.SetValue(rowBuffer, reportTableInfo.GetFieldByProgName("TINDEX" + (i + 1).ToString()).FieldIndex, first.Index);
                        // The volume fields are written only when volume is in use, so templates
                        // without the TOTVOL, AVGVOL, VOLIDX and VOLTYPE fields still work.
                        if (useVolumeParameters)
                        {
                            SSUtilities.SetValue(rowBuffer, reportTableInfo.GetFieldByProgName("TOTVOL" + (i + 1).ToString()).FieldIndex, first.TargetVolume);
                            SSUtilities.SetValue(rowBuffer, reportTableInfo.GetFieldByProgName("AVGVOL" + (i + 1).ToString()).FieldIndex, first.TargetAvgVol);
                            SSUtilities.SetValue(rowBuffer, reportTableInfo.GetFieldByProgName("VOLIDX" + (i + 1).ToString()).FieldIndex, first.VolumeIndex);
                            SSUtilities.SetValue(rowBuffer, reportTableInfo.GetFieldByProgName("VOLTYPE" + (i + 1).ToString()).FieldIndex, m_volumeType);
                        }
                    }
                    cursor.InsertRow(rowBuffer);
                }
                finally
                {
                    if (cursor != null)
                    {
                        cursor.Flush();
                        if (System.Runtime.InteropServices.Marshal.IsComObject(cursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);
                    }
                }
            }
        }
		/// <summary>
		/// Rebuilds the parameter list on each call. The base parameters are fetched before the
		/// manager is cleared, this class's parameters are added, then the base ones are appended
		/// and everything is reordered.
		/// </summary>
		public override IArray ParameterInfo
		{
			get
			{
				IArray parameters = base.ParameterInfo;
				// For ArcMap-driven execution it is OK to clear the GP param manager object - it'll be updated on next UI refresh
				m_paramsSupport.Clear();

		            IGPFileDomain fileDomain = new GPFileDomainClass();
		            fileDomain.AddType("xml");

		            IGPParameterEdit param = null;
		            
		            // Both profiles are chosen as folders; the deserializer reads the profile from
		            // that folder path.
		            param = m_paramsSupport.CreateInputParam(IN_BASE_PROFILE, RMW.GetStr("IDS_SEG_GP_PARAMETER_BASE_PROFILE", this),
		                new ESRI.ArcGIS.DataSourcesFile.DEFolderTypeClass(), "");
		            m_paramsSupport.AddParameter(param);
		            param = m_paramsSupport.CreateInputParam(IN_TARGET_PROFILE, RMW.GetStr("IDS_SEG_GP_PARAMETER_TARGET_PROFILE", this),
		                new ESRI.ArcGIS.DataSourcesFile.DEFolderTypeClass(), "");
		            m_paramsSupport.AddParameter(param);
		  
		            // Optional text parameters holding the profile names shown in the report. They
		            // start with localized defaults and Validate can overwrite them.
		            param = m_paramsSupport.CreateInputStringParam(
		                SELECTED_BASE_PROFILE_RESULT, RMW.GetStr("IDS_SEG_GP_PARAMETER_SELECTED_BASE_PROFILE_DEF_VALUE", this), 
		                "");
		            param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
		            m_paramsSupport.AddParameter(param);
		            param = m_paramsSupport.CreateInputStringParam(
		                SELECTED_TARGET_PROFILE_RESULT, RMW.GetStr("IDS_SEG_GP_PARAMETER_SELECTED_TARGET_PROFILE_DEF_VALUE", this),
		                "");
		            param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
		            m_paramsSupport.AddParameter(param);
                    // Sorting fields
                    param = m_paramsSupport.CreateInputBoolParam(IN_ENABLE_SORT, "Sort segments", false);
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(param);

                    // The sort-field domain always holds the six basic fields and adds the three
                    // volume fields only for volume reports. Its default is the target count.
                    IGPCodedValueDomain cvd0 = new GPCodedValueDomainClass();
                    foreach (string strCode in c_arrayOfSortFields)
                        cvd0.AddStringCode(strCode, strCode);
                    if (m_bUseVolumeParameters)
                    {
                        foreach (string strCode in c_arrayOfSortFieldsVolume)
                            cvd0.AddStringCode(strCode, strCode);
                    }
                    param = m_paramsSupport.CreateInputStringParam(IN_FIELDS_SORT, "Sort Field", cvd0, c_1NumberInTargetProfile);
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    // The sort field and sort method depend on the sort toggle; Validate enables
                    // or disables them from its value.
                    m_paramsSupport.AddParameter(param, new string[] { IN_ENABLE_SORT });

                    IGPCodedValueDomain cvd = new GPCodedValueDomainClass();
                    cvd.AddStringCode("1", "Ascending");
                    cvd.AddStringCode("2", "Descending");
                    param = m_paramsSupport.CreateInputStringParam(IN_WAY_SORT, "Sort Method", cvd, "1");
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(param, new string[] { IN_ENABLE_SORT });

                    if (m_bUseVolumeParameters)
                    {
		            // The volume types are read once and cached. With at least one type, the
		            // parameter gets a coded domain whose default is the first type; otherwise it
		            // is a free string with an empty default.
		            if (m_defaultVolumeTypes == null)
		            {
		                m_defaultVolumeTypes = ReadDefaultVolumeTypes();
		            }
		            if (m_defaultVolumeTypes != null && m_defaultVolumeTypes.Length > 0)
		            {
                        IGPCodedValueDomain cvd1 = new GPCodedValueDomainClass();
		                foreach (string volumeType in m_defaultVolumeTypes)
		                {
                            cvd1.AddStringCode(volumeType, volumeType);
		                }
                        param = m_paramsSupport.CreateInputStringParam(IN_VOLUME_TYPE, RMW.GetStr("IDS_VOLUME_TYPE", this), cvd1, m_defaultVolumeTypes[0]);
		            }
		            else
		            {
                        param = m_paramsSupport.CreateInputStringParam(IN_VOLUME_TYPE, RMW.GetStr("IDS_VOLUME_TYPE", this), "");
		            }
		            m_paramsSupport.AddParameter(param);
                    }
                    if (parameters != null)
                        m_paramsSupport.AddRangeParameters(parameters);
                    m_paramsSupport.RearrangeParameters();

                    return m_paramsSupport.Parameters;
			}
		}

        /// <summary>
        /// Follows the current dataset's Segmentation task to its TapestryProfileVolume subtask and
        /// the DefaultVolumeTypes property. It returns the names, not the values, of that
        /// property's simple properties, in order. It returns null when any level is missing, and
        /// an empty array when the property has no entries.
        /// </summary>
        public static string[] ReadDefaultVolumeTypes()
        {
            BACommonInterfacesLib.IDSDataset currentDataset = DatasetUtilities.CurrentDataset;
            BACommonInterfacesLib.IDSTask task = currentDataset.Tasks.FindTaskByType("Segmentation");
            if (task != null)
            {
                BACommonInterfacesLib.IDSTask subTask = task.SubTasks.FindTaskByType("TapestryProfileVolume");
                if (subTask != null)
                {
                    BACommonInterfacesLib.IDSComplexProperty property = subTask.ComplexProperties.GetPropertyByName("DefaultVolumeTypes");
                    if (property != null)
                    {
                        BACommonInterfacesLib.IDSSimpleProperties simpleProperties = property.SimpleProperties;
                        string[] volumeTypes = new string[simpleProperties.Count];
                        for (int i = 0; i < simpleProperties.Count; i++)
                        {
                            volumeTypes[i] = simpleProperties.get_PropertyName(i);
                        }
                        return volumeTypes;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Runs under a wait cursor. Any exception is shown in an error dialog rather than thrown,
        /// and the parameter messages are returned either way.
        /// </summary>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues,
            IGPEnvironmentManager envMgr)
        {
            using (new WaitCursor())
            {
                try
                {
                    base.Validate(paramvalues, updateValues, envMgr);

                    ProfileSegmSystemTagChecker.ValidateGPValue(IN_BASE_PROFILE, m_paramsSupport, updateValues);
                    ProfileSegmSystemTagChecker.ValidateGPValue(IN_TARGET_PROFILE, m_paramsSupport, updateValues);

                    // When the base path changes and auto-fill is on, the result name becomes the
                    // path's last segment; for example, a folder ending in "Stores" gives
                    // "Stores". A path ending in a separator gives an empty name.
                    string baseProfileDir = m_paramsSupport.GetGPValueAsText(IN_BASE_PROFILE);
                    if (m_baseProfileDir != baseProfileDir && m_bAutoFillProfilesDescr)
                    {
                        m_baseProfileDir = baseProfileDir;
                        string baseProfileResultDir = "";
                        if (!string.IsNullOrEmpty(baseProfileDir))
                            baseProfileResultDir = Path.GetFileName(baseProfileDir);
                        m_paramsSupport.SetStringValue(SELECTED_BASE_PROFILE_RESULT, baseProfileResultDir);
                    }

                    string targetProfileDir = m_paramsSupport.GetGPValueAsText(IN_TARGET_PROFILE);
                    if (m_targetProfileDir != targetProfileDir && m_bAutoFillProfilesDescr)
                    {
                        m_targetProfileDir = targetProfileDir;
                        string targetProfileResultDir = "";
                        if (!string.IsNullOrEmpty(targetProfileDir))
                            targetProfileResultDir = Path.GetFileName(targetProfileDir);
                        m_paramsSupport.SetStringValue(SELECTED_TARGET_PROFILE_RESULT, targetProfileResultDir);
                    }

                    // The sort field and sort method are enabled only while sorting is on. Their
                    // current values are then copied into the fields that ExecuteFunction reads.
                    bool bEnableSort = m_paramsSupport.GetBoolValue(IN_ENABLE_SORT);
                    m_paramsSupport.EnableParameter(IN_FIELDS_SORT, bEnableSort);
                    m_paramsSupport.EnableParameter(IN_WAY_SORT, bEnableSort);
                    if (bEnableSort)
                    {
                        m_paramsSupport.TestStringParam(IN_FIELDS_SORT, c_1NumberInTargetProfile);
                        m_sortField = m_paramsSupport.GetStringValue(IN_FIELDS_SORT);
                        m_paramsSupport.TestStringParam(IN_WAY_SORT, "1");
                        m_accendingSort = m_paramsSupport.GetStringValue(IN_WAY_SORT) == "1";
                    }

                    // The chosen volume type is stored for execution, and the parameter is always
                    // marked as valid.
                    if (m_bUseVolumeParameters)
                    {
                        m_volumeType = m_paramsSupport.GetStringValue(IN_VOLUME_TYPE);
                    	m_paramsSupport.SetGoodParameter(IN_VOLUME_TYPE);
                    }
                }
                catch (Exception ex)
                {
                    MsgUtilities.ShowErrorDlg(ex);
                }
            }

            return m_paramsSupport.ParamMessages;
        }

        #region Utilities help functions
        // Project the target groups to a clusters to TGs names HashTable.
        private Hashtable CreateTGHash(TargetGroupDataClass TGs)
        {
            // Maps each cluster ID to its target name. A cluster listed under several target names
            // keeps the last name read.
            Hashtable retHash = new Hashtable();
            string[] TGNames = TGs.GetTargetNames();
            foreach (string TGName in TGNames)
            {
                string[] clusters = TGs.GetTargetClusters(TGName);
                foreach (string clusterId in clusters)
                    retHash[clusterId] = TGName;
            }
            return retHash;
        }

        /// <summary>
        /// Splits text into at most _nKol pieces of at most _nLen characters, breaking at the last
        /// space, slash or hyphen in each window. A break character at the very start of a window
        /// does not count. The break character is dropped from the piece, and only spaces are
        /// skipped before the next piece. A _nKol of zero or less means no piece limit. Empty input
        /// gives an empty array.
        /// </summary>
        private string[] StringParser(string _strString, int _nLen, int _nKol)
        {
            ArrayList arrLst = new ArrayList();

            int n = 0, k = 0;
            // Worked example with length 15: "Northern Suburban Households" splits at the spaces
            // at positions 8 and 17 into "Northern", "Suburban" and "Households". Note that "Big
            // City Stores", exactly 15 characters, still splits into "Big City" and "Stores",
            // because the last space in the window is always used.
            for (int i = 0, s = _strString.Length; i < s && (_nKol <= 0 || arrLst.Count < _nKol); i = k)
            {
                int end = i + _nLen;

                for (int j = i; j < s && j < end; ++j)
                {
                    if (_strString[j] == ' ' || _strString[j] == '/' ||  _strString[j] == '-')
                    {
                        k = j;
                    }
                }

                // No usable break in the window, so a hard cut is made at the window end or the
                // end of the text.
                if (i == k)
                    k = end > s ? s : end;
                
                arrLst.Add(_strString.Substring(i, k - i));

                for (; k < s && _strString[k] == ' '; ++k) ;
            }

            // Text is left over only when the piece limit was reached. The last piece is then cut
            // to 11 characters and " ..." is appended, for 15 in all. A piece shorter than 11
            // makes Substring throw; it is caught and the whole piece is kept with the suffix.
            if(k < _strString.Length)
            {
                string strEnd = " ...";
                string lastStr = arrLst[arrLst.Count - 1] as string;
                string strTrim;
                try
                {
                    strTrim = lastStr.Substring(0, m_nTextObjectLength - strEnd.Length);
                }
                catch
                {
                    strTrim = lastStr;
                }
                strTrim += strEnd;
                arrLst[arrLst.Count - 1] = strTrim;
            }

            string[] strArr = new string[arrLst.Count];
            arrLst.CopyTo(strArr);

            return strArr;
		}

        private void CreaterTextObjectInfo(ArrayList _arrLst, string[] _arrStrTxtObjNames, string[] _arrStr)
        {
            int nLen = _arrStr.Length;
            int nComp = _arrStrTxtObjNames.Length - nLen;

            for (int i = 0; i < _arrStrTxtObjNames.Length; ++i)
            {
                ReportTemplateMetadata.ReportVariableInfo txtObjctInfo = new ReportTemplateMetadata.ReportVariableInfo();
                txtObjctInfo.ProgName = _arrStrTxtObjNames[i];
                txtObjctInfo.Name = _arrStrTxtObjNames[i];
                txtObjctInfo.Text = i < nComp ? string.Empty : _arrStr[i - nComp];
                _arrLst.Add(txtObjctInfo);
            }
        }

        /// <summary>
        /// Reads the "Predefined TGs" entries from the segmentation study's
        /// CustomerTapestryProfileReport property and loads each one's metadata file from the
        /// predefined target-group folder. The out arrays stay null unless every entry loads. A
        /// missing ShortName raises message 80035. User-info exceptions pass through unchanged, and
        /// any other failure is wrapped as message 80033.
        /// </summary>
        private bool InitTGsData(out TargetGroupDataClass[] tgDataClasses, out Hashtable[] hashCluster2Target,
                        out string[] astrTGsShortNames)
        {
            bool bFine = true;
            tgDataClasses = null;
            hashCluster2Target = null;
            astrTGsShortNames = null;
            try
            {
                TargetGroupDataClass[] _tgDataClasses = null;
                Hashtable[] _hashCluster2Target = null;
                string[] _astrTGsShortNames = null;

                BACommonInterfacesLib.IDSTask task = SSUtilities.GetSegmentationStudyTask();

                BACommonInterfacesLib.IDSArrayProperty arraTGProperty = task.ArrayProperties.GetPropertyByName("CustomerTapestryProfileReport");
                BACommonInterfacesLib.IDSComplexProperty compositeParam = arraTGProperty.GetPropertyByName("Predefined TGs");
                int nNumTGs = compositeParam.ComplexProperties.Count;
                string workFolder = Utilities.GetPredefinedTargetGroupsFolderName();

                _tgDataClasses = new TargetGroupDataClass[nNumTGs];
                _hashCluster2Target = new Hashtable[nNumTGs];
                _astrTGsShortNames = new string[nNumTGs];

                for (int j = 0; j < nNumTGs; j++)
                {
                    TargetGroupDataClass TGs = null;
                    Hashtable clusterHash = null;

                    BACommonInterfacesLib.IDSComplexProperty strufield = compositeParam.ComplexProperties.GetProperty(j);
                    string strName = strufield.Name;
                    string strShortName = strufield.SimpleProperties.GetValueByName("ShortName");
                    if (strShortName == null || strShortName == "")
                        throw new BAGPUserInfoException(80035);

                    string strPath = Path.Combine(workFolder, strName);
                    TargetGroupMetadataClass metaData = TargetGroupMetadataClass.Deserialize(strPath);
                    TGs = metaData.TargetGroupData;

                    // A target group with no data stops the loop and makes the method return
                    // false, with all out values still null.
                    if (TGs == null)
                    {
                        bFine = false;
                        break;
                    }
                    clusterHash = CreateTGHash(TGs);
                    if (clusterHash == null)
                    {
                        bFine = false;
                        break;
                    }

                    _tgDataClasses[j] = TGs;
                    _hashCluster2Target[j] = clusterHash;
                    _astrTGsShortNames[j] = strShortName;
                }

                if (bFine)
                {
                    tgDataClasses = _tgDataClasses;
                    hashCluster2Target = _hashCluster2Target;
                    astrTGsShortNames = _astrTGsShortNames;
                }
            }
            catch (BAUserInfoException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new BAGPUserInfoException(80033, ex);
            }

            return bFine;
        }

        /// <summary>
        /// Writes the selected base and target result names into the report's text variables. Each
        /// name is split into at most four pieces, and all three rows of variables receive the same
        /// pieces.
        /// </summary>
        private void SetReportVariables(ReportTemplateMetadata templateMeta)
        {
            IArray arrPrms = m_paramsSupport.Parameters;

            int nPrms = arrPrms.Count;

            for (int i = 0; i < nPrms; ++i)
            {
                IGPParameter par = (IGPParameter)arrPrms.get_Element(i);

                switch(par.Name) 
                        {
                            case SELECTED_BASE_PROFILE_RESULT:
                                string strBasProf = par.Value.GetAsText();

                               string[] strArrCustBaseTxtObjctNames = StringParser(strBasProf, m_nTextObjectLength, m_nTextObjectCount);
                               for (int j = 0; j < m_arrstrCustBaseTextObjectsNames.Length; ++j)
                               {
                                   int nArrayCompare = strArrCustBaseTxtObjctNames.Length;
                                   int nMasterCount = m_arrstrCustBaseTextObjectsNames[j].Length - 1;

                                   #region Set CustomTextObj by input data
                                   // The pieces are placed from the end of the row backward and
                                   // the rest are cleared. With two pieces, for example,
                                   // CustomBaseTxtObj00 gets the second piece, CustomBaseTxtObj01
                                   // the first, and CustomBaseTxtObj02 and CustomBaseTxtObj03
                                   // become empty.
                                   for (int n = nArrayCompare - 1; n >= 0; --n)
                                   {
                                       templateMeta.ReportVariables.GetByName(m_arrstrCustBaseTextObjectsNames[j][nMasterCount--]).Text
                                           = strArrCustBaseTxtObjctNames[n];
                                   }
                                   #endregion

                                   #region Set remaining CustomTextObj by empty string
                                   for (int n = nMasterCount; n >= 0; --n)
                                   {
                                       templateMeta.ReportVariables.GetByName(m_arrstrCustBaseTextObjectsNames[j][n]).Text
                                           = string.Empty;
                                   }
                                   #endregion
                               }
                                break;
                            case SELECTED_TARGET_PROFILE_RESULT:
                                string strTrgProf = par.Value.GetAsText();

                                string[] strArrCustTxtObjctNames = StringParser(strTrgProf, m_nTextObjectLength, m_nTextObjectCount);
                                for (int j = 0; j < m_arrstrCustomersTextObjectsNames.Length; ++j)
                                {
                                    int nArrayCompare = strArrCustTxtObjctNames.Length;
                                    int nMasterCount = m_arrstrCustomersTextObjectsNames[j].Length - 1;

                                    #region Set CustomTextObj by input data
                                    // Same bottom-aligned fill as for the base name: the last
                                    // piece goes to the name ending in 0, and names left unused at
                                    // the start of the row are cleared.
                                    for (int n = nArrayCompare - 1; n >= 0; --n)
                                    {
                                        templateMeta.ReportVariables.GetByName(m_arrstrCustomersTextObjectsNames[j][nMasterCount--]).Text
                                            = strArrCustTxtObjctNames[n];
                                    }
                                    #endregion

                                        #region Set remaining CustomTextObj by empty string
                                        for (int n = nMasterCount; n >= 0; --n)
                                        {
                                            templateMeta.ReportVariables.GetByName(m_arrstrCustomersTextObjectsNames[j][n]).Text
                                                = string.Empty;
                                        }
                                        #endregion
                                }
                                break;
                        }
            }
        }

        #endregion Utilities help functions

        #region Getters & Setters
        /// <summary>
        /// Lets callers stop Validate from rewriting the selected profile result names when the
        /// profile paths change.
        /// </summary>
        public bool AutoFillProfilesDescr
        {
            get { return m_bAutoFillProfilesDescr; }
            set { m_bAutoFillProfilesDescr = value; }
        }
        #endregion Getters & Setters
		#endregion
	}
}
