/*
 * Builds an MRI segmentation report as a geoprocessing tool. CompareProfiles yields the segments,
 * which are split into core, developmental and all sets, either by percent and index thresholds or
 * by the clusters of a saved target group file. For each survey group of the chosen template,
 * indices are computed per set and the top items are written to the report's "Groups" table.
 * Validate requires 3 or 4 distinct group names from the survey data. InitFunction copies the
 * first three names into GROUPS[0] and takes an optional fourth as the additional group.
 * ExecuteFunction then walks three progress steps in a fixed order.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;

using System.Runtime.InteropServices;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;

using dalraRa.BACommon;
using dalraRa.Common;
using dalraRa.ReportingRuntime;

using BACommonInterfacesLib;
using BAInterfaces;

using dalraRa.BACommon.Utilities.ProgressHelper;
using dalraRa.BACommon.Utilities;

namespace dalraRa.GpFunctions
{
    //-------------------------------------------------------------------------------------------
    ///
    /// GpCustomFunction - MRIquestions report
    ///
    [ProgId("dalraRa.BA9Segmentation.GPMRIquestions")]
    [Guid("C07F062C-054C-4455-9D29-32B89097A99B")]
    public class GPMRIquestions : GPProfileComparisonBase
    {
        #region Public Constants

        // names of gp parameters
        public const string inTargetGroupParameterName = "TargetGroup";
        /// <summary>
        /// Name of the parameter whose text ExecuteFunction writes into the template's
        /// CUSTOMER_ALIAS report variable.
        /// </summary>
        public const string CUSTOMER_ALIAS_PARAMETER = "CustomerAlias";
        /// <summary>
        /// Name of the template parameter; its coded domain is the two TEMPLATES entries, and the
        /// chosen value selects the GROUPS list.
        /// </summary>
        public const string IN_TEMPLATE = "ReportTemplate";
        /// <summary>
        /// Tool name, also used to build the metadata file name "MRISegmentationReport_ba.xml".
        /// </summary>
        public const string GPNAME = "MRISegmentationReport";

        public const string IN_ADD_GROUP = "AdditionalMRIGroup";

        /// <summary>
        /// Shared by all instances and filled lazily by GetTemplatesSourceFromDataset;
        /// ParameterInfo, Validate and InitFunction read the array directly, so it must be filled
        /// first, which the constructor does.
        /// </summary>
        private static string[] TEMPLATES = new string[2];

        #endregion Public Constants

        #region Private Variables
        /// <summary>
        /// Index into both TEMPLATES and GROUPS; it keeps its previous value, initially 0, when the
        /// template parameter matches neither entry.
        /// </summary>
        private int m_selectedTemplateIndex = 0;
        /// <summary>
        /// Cache behind AddGroups: null until first read, and an empty array if the survey data
        /// failed to load.
        /// </summary>
        private string[] m_addGroups;
        /// <summary>
        /// Two lists of group names, one per template. GROUPS[0] also supplies the parameter
        /// default and is overwritten with the user's first three picks in InitFunction.
        /// </summary>
        private string[][] GROUPS;
        private string m_custAlias = "Customer";
        /// <summary>
        /// Last template seen by Validate; a change is what triggers the title and output directory
        /// update there.
        /// </summary>
        private string m_oldTemplate = "";
        /// <summary>
        /// Position in AddGroups of the optional fourth selected name. -1 means none, which also
        /// gives the last progress step a weight of 0.
        /// </summary>
        private int m_additionalMRIGroupIndex = -1;
        #endregion

        /// <summary>
        /// Passes an empty template to the base and then sets the real one from the dataset; GROUPS
        /// is built here so ParameterInfo can read GROUPS[0] for defaults.
        /// </summary>
        public GPMRIquestions()
            : base("")
        {
            m_displayName = string.Format(RMW.GetStr("IDS_SEG_GP_MRI_QUESTIONS_DNAME", this), DatasetUtilities.ReadSegmentationUIValue("IDS_SEGMENTATION_PROVIDER_TITLE"));
            m_helpContext = 15050011;
            m_metadataFile = GPNAME + "_ba.xml";
            m_name = GPNAME;
            m_description = string.Format(RMW.GetStr("IDS_SEG_GP_MRI_QUESTIONS_DESCR", this), DatasetUtilities.ReadSegmentationUIValue("IDS_SEGMENTATION_PROVIDER_TITLE"));
            // Reading the property also fills the static TEMPLATES array that later members index
            // directly.
            m_sourceTemplate = GetTemplatesSourceFromDataset[0];
            m_oldTemplate = GetTemplatesSourceFromDataset[0];

            CreateGroupsFromDataset();
        }
        public static string[] GetTemplatesSourceFromDataset
        {
            get
            {
                // Both entries are looked up again if either is null or empty; once both are set,
                // the dataset is not consulted again for the life of the process.
                if ((String.IsNullOrEmpty(TEMPLATES[0])) || (String.IsNullOrEmpty(TEMPLATES[1])))
                {
                    TEMPLATES[0] = SSUtilities.GetTemplateSourceFromDataset("MRISegmentationReport1");
                    TEMPLATES[1] = SSUtilities.GetTemplateSourceFromDataset("MRISegmentationReport2");
                }
                return TEMPLATES;
            }
        }

        /// <summary>
        /// Reads two predefined group lists from the "Predefined MRIGroups" property of the
        /// segmentation study task, keeping them only when exactly two lists exist.
        /// </summary>
        private void CreateGroupsFromDataset()
        {
            // Each list has three slots; a list with fewer simple values leaves trailing nulls.
            string[] g1 = new string[3];
            string[] g2 = new string[3];
            bool ok = false;
            IDSTask task = SSUtilities.GetSegmentationStudyTask();
            IDSArrayProperty pro = task.ArrayProperties.GetPropertyByName("DevelopingMarketStrategies");
            if (pro != null)
            {
                IDSComplexProperty sg = pro.GetPropertyByName("Predefined MRIGroups");
                // Only a count of exactly two is accepted; any other count falls through to the
                // built-in lists.
                int k = sg.ComplexProperties.Count;
                if (k == 2)
                {
                    IDSComplexProperty a1 = sg.ComplexProperties.GetProperty(0);
                    for (int i = 0; i < a1.SimpleProperties.Count; i++)
                        g1[i] = a1.SimpleProperties.get_PropertyValue(i);
                    IDSComplexProperty a2 = sg.ComplexProperties.GetProperty(1);
                    for (int i = 0; i < a2.SimpleProperties.Count; i++)
                        g2[i] = a2.SimpleProperties.get_PropertyValue(i);
                    ok = true;
                }
            }
            // Used when the array property is missing or does not hold exactly two lists.
            if (!ok)
            {
                g1 = new string[] { "Leisure Activities/Lifestyle", "Sports", "Travel" };
                g2 = new string[] { "Media - Watch", "Media - Read", "Media - Listen" };
            }
            this.GROUPS = new string[][] { g1, g2 };
        }

        #region Overrides

        /// <summary>
        /// 
        /// </summary>
        /// <param name="messages"></param>
        /// <returns></returns>
        protected override bool InitFunction(IGPMessages messages)
        {
            #region Base Code

            #region init
            // The base reads and checks the common parameters; a false result stops the run before
            // any value here is read.
            bool okRes = base.InitFunction(messages);
            // if some error exist (parameter was bad) then return false
            if (!okRes)
            {
                return false;
            }
            #endregion init

            #endregion Base Code

            m_sourceTemplate = m_paramsSupport.GetStringValue(IN_TEMPLATE);

            // define template ID (0 or 1)
            for (int i = 0; i < TEMPLATES.Length; i++)
            {
                if (TEMPLATES[i] == this.m_sourceTemplate)
                {
                    m_selectedTemplateIndex = i;
                    break;
                }
            }
            m_custAlias = m_paramsSupport.GetStringValue(CUSTOMER_ALIAS_PARAMETER);

            // Reset on every run so a fourth group from an earlier run does not carry over.
            m_additionalMRIGroupIndex = -1;
            // Validate has already required 3 or 4 distinct entries. For example, with
            // ["Sports","Travel","Media - Read","Pets"], "Pets" is searched in AddGroups and the
            // index stays -1 if it is absent.
            ArrayList groups = m_paramsSupport.GetMultiValuesList("SSAdditionalGroup");
            if (groups.Count > 3)
            {
                string group = groups[3].ToString();
                for (int i = 0; i < AddGroups.Length; i++)
                    if (AddGroups[i] == group)
                    {
                        m_additionalMRIGroupIndex = i;
                        break;
                    }
            }
            // Overwrites GROUPS[0] only, so the second template keeps its dataset or built-in
            // list; this relies on at least three entries.
            for (int i = 0; i < 3; i++)
                GROUPS[0][i] = groups[i].ToString();

            return true;
        }

        /// <summary>
        /// Execute function
        /// </summary>
        /// <param name="messages">message collection</param>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            // validate the parameters first
            #region Base Code
            base.ExecuteFunction(messages);
            #endregion Base Code

            #region Define Steps Count
            // Group count for the chosen template, normally 3, which scales the single-step
            // weights below.
            int trpCnt = GROUPS[m_selectedTemplateIndex].Length;
            var pb = new ProgressHandler(m_trackCancel);

            // With 3 groups the loading step weighs 2/3; a zero count falls back to dividing by 1
            // to avoid division by zero.
            pb.AddSingleAction("Creating MRISurveyData",
                2.0 / ((trpCnt > 0) ? trpCnt : 1.0));

            pb.AddIteration("Process groups", GROUPS[m_selectedTemplateIndex].Length, 100);

            // Weight is 0.5/3 when a fourth group was chosen and 0 otherwise.
            pb.AddSingleAction("Fill report table",
                m_additionalMRIGroupIndex != -1 ? 0.5 / ((trpCnt > 0) ? trpCnt : 1.0) : 0);
            pb.FinishInitialize();

            #endregion Define Steps Count

            // Actions are consumed with MoveNext in the order they were added, so the three blocks
            // below must keep that order.
            IEnumerator<IAction> ia = pb.Actions.GetEnumerator();

            ReportTemplateMetadata m = GetMetadata();
            IReportTemplateMetadata s = m;
            IReportVariableInfos infos = s.ReportVariableInfos;
            // Only set when the template defines this variable.
            IReportVariableInfo custAlias = infos.GetByName("CUSTOMER_ALIAS");
            if (custAlias != null)
                custAlias.Text = m_custAlias;

            ProgressorUtilities.SetMessage(m_trackCancel, Common.RMW.GetStr("IDS_GENERATE_REPORT", this));

            // Define source template
            m.TemplateInfo.Title = m_sourceTemplate;

            List<object> folderFiles;
            // The report folder is created before the tables are filled; its files join the tool
            // outputs.
            ReportMetadata reportMetadata = ReportFrameworkUtilities.CreateReportFolder(m, m_outputDirectory,
                                                               "Report.rpt",
                                                               m_reportTitle, out folderFiles) as ReportMetadata;
            m_outputItems.AddRange(folderFiles);

            TapTable mriTap = CompareProfiles();
            string mode = m_paramsSupport.GetStringValue(IN_SEG_METHOD);
            // Any method other than the threshold one takes the target-group branch.
            bool byThreshold = mode == SEG_METHOD_THRESHOLD;

            TapSegmentCollection coreSegments, devSegments, allSegments;

            if (byThreshold)
            {
                // Threshold mode takes core and developmental segments by percent and index
                // thresholds; "all" is every segment of the compared table.
                TapTable mriTapDA = new TapTable(mriTap.GetCoreSegments(m_percentThreshold, m_indexThreshold));
                TapTable mriTapDV = new TapTable(mriTap.GetDevSegments(m_percentThreshold, m_indexThreshold));
                TapTable mriTapDA_DV = new TapTable(mriTap.GetSegments());
                coreSegments = mriTapDA.GetSegments();
                devSegments = mriTapDV.GetSegments();
                allSegments = mriTapDA_DV.GetSegments();
            }
            else
            {
                // The user target group folder is used if it exists, otherwise the predefined one.
                // The core and developmental target names are resolved to cluster IDs from the
                // saved file.
                string dir = SegTGsUtilities.GetTargetGroupsFolderPath();
                if (!Directory.Exists(dir))
                    dir = Utilities.GetPredefinedTargetGroupsFolderName();
                string path = Path.Combine(dir, m_paramsSupport.GetStringValue(inTargetGroupParameterName));
                string tgDA = m_paramsSupport.GetStringValue(IN_CORE_TARGET);
                string tgDV = m_paramsSupport.GetStringValue(IN_DEVELOPMENTAL_TARGET);
                TargetGroupMetadataClass t = TargetGroupMetadataClass.Deserialize(path);
                TargetGroupDataClass tg = t.TargetGroupData;
                string[] cidsDA = GetClusterIDs(tg, tgDA);
                TapTable tapDA = new TapTable(mriTap.GetSegmentsByIDs(cidsDA));
                string[] cidsDV = GetClusterIDs(tg, tgDV);
                TapTable tapDV = new TapTable(mriTap.GetSegmentsByIDs(cidsDV));
                TapTable tapALL = new TapTable(mriTap.GetSegments());
                coreSegments = tapDA.GetSegments();
                devSegments = tapDV.GetSegments();
                allSegments = tapALL.GetSegments();
            }
            // Lets a cancel take effect before the survey data is loaded.
            ProgressorUtilities.CheckCancel(m_trackCancel);

            IMRIDataProvider MRIQ = null;

            #region number1
            ia.MoveNext();
            ia.Current.Start();
            try
            {
                // A load failure is rethrown as a tool error with code 80249, ending the run.
                MRIQ = new MRISurveyData();
            }
            catch (BAException exc)
            {
                throw new BAGPException(80249, exc);
            }
            ia.Current.Finish();
            #endregion number1

            #region numbered2

            ia.MoveNext();
            ia.Current.Start();

            int rowId = 0;
            // A group name missing from the survey data is skipped before DoStep, so the iteration
            // can end with fewer steps than it declared.
            for (int j = 0; j < GROUPS[m_selectedTemplateIndex].Length; j++)
            {
                string groupName = GROUPS[m_selectedTemplateIndex][j];
                IMRIGroup group = MRIQ.GetGroup(groupName);
                if (group == null)
                    continue;
                // Each array is read at the same positions as the group's items by
                // FillSortedTopReportTable.
                double[] indsCore = MRIAlgorithms.CalculateIndices(coreSegments, group);
                double[] indsDev = MRIAlgorithms.CalculateIndices(devSegments, group);
                double[] indsAll = MRIAlgorithms.CalculateIndices(allSegments, group);
                // rowId is passed by reference so IDs keep counting across groups and the
                // additional group, e.g. 0–19 for the first, 20 onward for the next.
                FillSortedTopReportTable(m.GetDataTableByProgName("Groups"),
                    groupName, group, indsCore, indsDev, indsAll, ref rowId);

                ((ia.Current as IIteration)).DoStep();
            }
            ia.Current.Finish();

            #endregion numbered2

            #region numbered3
            ia.MoveNext();
            ia.Current.Start();

            // The additional group goes into the same table, labelled with a localized suffix so
            // it can be told apart.
            if (m_additionalMRIGroupIndex != -1)
            {
                string groupName = AddGroups[m_additionalMRIGroupIndex];
                IMRIGroup group = MRIQ.GetGroup(groupName);
                if (group != null)
                {
                    double[] indsCore = MRIAlgorithms.CalculateIndices(coreSegments, group);
                    double[] indsDev = MRIAlgorithms.CalculateIndices(devSegments, group);
                    double[] indsAll = MRIAlgorithms.CalculateIndices(allSegments, group);
                    FillSortedTopReportTable(m.GetDataTableByProgName("Groups"),
                        groupName + " (" + Common.RMW.GetStr("IDS_ADDITIONAL", this) + ")",
                        group, indsCore, indsDev, indsAll, ref rowId);
                }
            }
            // Tables are closed after the last row and before the report is generated from the
            // metadata.
            m.CloseTables();

            List<object> reportFiles;
            ReportFrameworkUtilities.CreateReport(reportMetadata, m, out reportFiles, ReportFormats);
            m_outputItems.AddRange(reportFiles);

            // Registers the report folder with the extension when it is loaded; otherwise this is
            // skipped.
            var ext = Utilities.GetBAExtension() as IBAReportsAdds;
            if (ext != null)
                ext.AddGeneratedReports(new string[] { reportMetadata.FolderPath });
            
            ia.Current.Finish();

            #endregion numbered3

        }
        /// <summary>
        /// Set parameters to GP-task dialog...
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // Base parameters are taken first, then the helper is cleared, this tool's
                    // parameters are added, and the base ones are appended and rearranged.
                    IArray ar = base.ParameterInfo;
                    m_paramsSupport.Clear();

                    //  create domain for IN_TEMPLATE parameter
                    IGPCodedValueDomain reportDomain = null;
                    reportDomain = new GPCodedValueDomainClass();
                    // Reads the static array directly, so it depends on the constructor having
                    // filled TEMPLATES.
                    foreach (string s in TEMPLATES)
                        reportDomain.AddStringCode(s, s);

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_TEMPLATE,
                        RMW.GetStr("IDS_SEG_GP_MRI_Q_P_REPORT_TEMPLATE", this), reportDomain, TEMPLATES[0]));

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(CUSTOMER_ALIAS_PARAMETER,
                        RMW.GetStr("IDS_SEG_GP_MRI_Q_P_CUST_DESCR", this), Common.RMW.CustomerAlias));

                    // Multi-value string list defaulting to the three names of GROUPS[0]; its
                    // coded domain is only set in Validate.
                    IGPParameterEdit p = m_paramsSupport.CreateInputMultiValueParam("SSAdditionalGroup",
                        string.Format(RMW.GetStr("IDS_SEG_GP_MRI_Q_P_ADD_MRI_GROUP", this), DatasetUtilities.ReadSegmentationUIValue("IDS_SEGMENTATION_PROVIDER_TITLE")),
                        new GPStringTypeClass());
                    m_paramsSupport.AddParameter(p);

                    ArrayList defV = new ArrayList();
                    defV.Add(GROUPS[0][0]);
                    defV.Add(GROUPS[0][1]);
                    defV.Add(GROUPS[0][2]);
                    m_paramsSupport.SetMultiValue("SSAdditionalGroup", new GPStringTypeClass(), defV);



                    #region AddRangeParameters
                    // add GP parameters (define output for BA GPTask) 
                    if (ar != null) m_paramsSupport.AddRangeParameters(ar);
                    m_paramsSupport.RearrangeParameters();
                    #endregion AddRangeParameters

                }
                catch (Exception ex)
                {
                    // An exception is shown in a dialog, and whatever parameters were built so far
                    // are still returned.
                    MsgUtilities.ShowErrorDlg(ex);
                }
                return this.m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="updateValues"></param>
        /// <param name="envMgr"></param>
        /// <returns></returns>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            //Show hourglass cursor until the end of the function
            using (new WaitCursor())
            {
                try
                {
                    // 3. validate parameters
                    //  - format validation:
                    //     * SetMessage call is REQUIRED
                    //     * check for empty string for ALL parameters
                    //     * return (!updateValues) flag!
                    //     * if input parameter is output dependant then check it value!
                    //     * set domains if parameter is Field/Feature class...
                    //

                    #region 3
                    base.Validate(paramvalues, updateValues, envMgr);

                    // The domain comes from AddGroups, which loads the survey data once; if that
                    // failed, the domain is empty and no entry can pass the check below.
                    IGPCodedValueDomain groupDomain = new GPCodedValueDomainClass();
                    foreach (string s in AddGroups)
                        groupDomain.AddStringCode(s, s);
                    m_paramsSupport.SetDomain("SSAdditionalGroup", (IGPDomain)groupDomain);

                    // check template
                    m_paramsSupport.TestStringParam(IN_TEMPLATE, TEMPLATES[0]);
                    m_paramsSupport.TestStringParam(CUSTOMER_ALIAS_PARAMETER, Common.RMW.CustomerAlias);

                    ArrayList groups = m_paramsSupport.GetMultiValuesList("SSAdditionalGroup");
                    // Five entries, or two, are rejected with code 80250 before any other check.
                    if (groups.Count < 3 || groups.Count > 4)
                    {
                        // Please set the '3' or '4' Additional Merge Fields
                        m_paramsSupport.SetBadParameter("SSAdditionalGroup", 80250);
                        return m_paramsSupport.ParamMessages;
                    }
                    else
                    {
                        int count = groups.Count;
                        // Catches repeats in order; for ["Sports","Travel","Sports"], index 2
                        // fails with code 80251.
                        Hashtable hash = new Hashtable(count);
                        for (int i = 0; i < count; i++)
                        {
                            if (hash.ContainsKey(groups[i]))
                            {
                                m_paramsSupport.SetBadParameter("SSAdditionalGroup", 80251);
                                return m_paramsSupport.ParamMessages;
                            }
                            else
                            {
                                hash.Add(groups[i], true);
                            }
                        }
                        // Each entry must be a code in the group domain set above, otherwise code
                        // 80290 is raised.
                        IGPParameter parm = m_paramsSupport.Name2Parameter("SSAdditionalGroup");
                        IGPCodedValueDomain dom = parm.Domain as IGPCodedValueDomain;
                        foreach (string s in groups)
                        {
                            if (dom.FindValue(s) == null)
                            {
                                m_paramsSupport.SetBadParameter("SSAdditionalGroup", 80290); // "Error, not found in Underlying Domain!")
                                return m_paramsSupport.ParamMessages;
                            }
                        }
                    }

                    // if something wrong then return immediately...
                    if (updateValues && !m_paramsSupport.IsParameterBad(IN_TEMPLATE))
                    {
                        // Runs only when values may be updated and the template is valid. A
                        // changed template resets the title and the default output directory; an
                        // early return above skips this.
                        this.m_sourceTemplate = m_paramsSupport.GetStringValue(IN_TEMPLATE);
                        if (this.m_sourceTemplate != this.m_oldTemplate)
                        {
                            m_oldTemplate = m_sourceTemplate;
                            m_paramsSupport.SetStringValue(TITLE_PARAM_NAME, m_sourceTemplate);
                            string path = GetDefaultReportPath(m_sourceTemplate);
                            m_paramsSupport.SetStringValue(OUTPUT_DIRECTORY_PARAM_NAME, path);
                        }
                    }
                    #endregion 3
                }
                catch (Exception ex)
                {
                    MsgUtilities.ShowErrorDlg(ex);
                }
            }

            // .. and return parameter messages
            return m_paramsSupport.ParamMessages;
        }
        #endregion Overrides

        #region Private Functions
        /// <summary>
        /// Orders item positions by descending core index, then writes at most 20 rows, each with
        /// the group name, the item description and its three index values.
        /// </summary>
        private void FillSortedTopReportTable(
            ReportTemplateMetadata.ReportTableInfo table,
            string groupName, IMRIGroup group,
            double[] coreInd,
            double[] devInd,
            double[] allInd,
            ref int id)
        {

            int[] indices = new int[coreInd.Length];
            for (int i = 0; i < indices.Length; i++)
                indices[i] = i;
            // Pairwise swaps give a descending order without a stable tie order. For core [1.2,
            // 3.4, 2.0], indices go [0,1,2] → [1,0,2] → [1,2,0].
            for (int i = 0; i < coreInd.Length; i++)
            {
                for (int j = i + 1; j < coreInd.Length; j++)
                {
                    double a = coreInd[indices[i]];
                    double b = coreInd[indices[j]];
                    if (a < b)
                    {
                        int t = indices[j];
                        indices[j] = indices[i];
                        indices[i] = t;
                    }
                }
            }

            ITable tbl = table.ITable;
            // Stops at the smaller of the group size and 20; the index arrays must cover those
            // positions.
            for (int i = 0; i < group.Length && i < 20; i++)
            {
                IRowBuffer row = tbl.CreateRowBuffer();
                // Post-increment gives this row the current ID and advances the shared counter for
                // the caller.
                SSUtilities.SetValue(row, table.GetFieldByProgName("ID").FieldIndex, id++);
                SSUtilities.SetValue(row, table.GetFieldByProgName("GROUP").FieldIndex, groupName);
                SSUtilities.SetValue(row, table.GetFieldByProgName("DESCR").FieldIndex, group[indices[i]].Description);
                SSUtilities.SetValue(row, table.GetFieldByProgName("CORE").FieldIndex, coreInd[indices[i]]);
                SSUtilities.SetValue(row, table.GetFieldByProgName("DEV").FieldIndex, devInd[indices[i]]);
                SSUtilities.SetValue(row, table.GetFieldByProgName("ALL").FieldIndex, allInd[indices[i]]);

                SSUtilities.InsertRow(tbl, row);
            }

        }
        /// <summary>
        /// Collects cluster IDs for every target with the given name, mapping each cluster code
        /// through the segmentation task; no matching target gives an empty array.
        /// </summary>
        private string[] GetClusterIDs(TargetGroupDataClass tg, string targetName)
        {
            ArrayList ids = new ArrayList();
            SegmentationTask t = new SegmentationTask(DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation"));

            foreach (TargetGroupDataClass.TargetInfo tgt in tg.Targets)
            {
                if (tgt.TargetName == targetName)
                    foreach (TargetGroupDataClass.ClusterInfo c in tgt.Clusters)
                    {
                        SegmentationTask.ClusterInfo info = t.GetClusterInfo(c.ClusterCode);
                        ids.Add(info.ClusterID);
                    }
            }
            string[] clusterIDs = new string[ids.Count];
            ids.CopyTo(clusterIDs);
            return clusterIDs;
        }
        #endregion Private Functions

        #region Private Properties
        private string[] AddGroups
        {
            get
            {
                // Loaded once per instance; a failure is logged and an empty list cached, so the
                // load is not retried.
                if (m_addGroups == null)
                {
                    try
                    {
                        IMRIDataProvider MRIQ = new MRISurveyData();
                        m_addGroups = MRIQ.Groups;
                    }
                    catch (BAException exc)
                    {
                        m_addGroups = new string[] { };
                        Logger.Trace(exc.ToString(), this, TraceLevel.Error);
                    }
                }
                return m_addGroups;
            }
        }
        #endregion Private Properties

    }
}
