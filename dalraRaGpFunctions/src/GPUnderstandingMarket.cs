/*
 * Builds a geoprocessing tool that compares a target profile with segments and, for each
 * characteristic in a chosen survey group, writes an expected count, a weighted index and a
 * percent as rows of a report table. ParameterInfo rebuilds the parameter list, putting alias,
 * group and sort options before the base parameters. Validate fills the group choices from the
 * cached AddGroups list and enables the sort options only when sorting is checked. InitFunction
 * copies the chosen values into fields, and ExecuteFunction then computes the rows, orders them,
 * fills the table and creates the report.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessor;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Location;

using dalraRa.ReportingCore;
using dalraRa.Common;
using dalraRa.GpFunctions;
using dalraRa.ReportingRuntime;
using BAInterfaces;
using BACommon;
using BAShared;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// The Guid and ProgId attributes fix the COM class identity, so changing either means the
    /// class has to be registered again.
    /// </summary>
    [Guid("725332BE-1396-4a02-B801-BDFC207BC8CB")]
    [ProgId("dalraRa.BA9Segmentation.GPUnderstandingMarket")]
    public class GPUnderstandingMarket : GPProfileComparisonBase
    {
        #region Constants

        public const string GPNAME = "UnderstandingMarketReport";
        /// <summary>
        /// Name of the alias parameter, shared by ParameterInfo, Validate and InitFunction; the
        /// group and sort parameters use literal names instead.
        /// </summary>
        public const string CUSTOMER_ALIAS_PARAMETER = "CustomerAlias";
        public const string IN_TEMPLATE = "ReportTemplate";
        public const string IN_MRI_GROUP = "MRIGroup";
        /// <summary>
        /// Copied into m_sourceTemplate, which drives the default output path, the title parameter
        /// and the metadata title.
        /// </summary>
        public const string REPORT_TEMPLATE_NAME = "Understanding Your Profile";

        #endregion

        #region Members

        /// <summary>
        /// Cache for AddGroups: null until first read, and an empty array after a provider failure,
        /// which is not retried later.
        /// </summary>
        private string[] m_addGroups;
        private string m_custAlias = "Customer";
        private string m_MRIGroupName;
        /// <summary>
        /// Set by InitFunction to the position of the chosen group in AddGroups, or left at -1 when
        /// no name matches.
        /// </summary>
        private int m_MRIGroupIndex = -1;
        /// <summary>
        /// Localized labels; the label at index 0 sorts by expected number, and any other label
        /// sorts by index.
        /// </summary>
        private string[] m_sortFields;
        /// <summary>
        /// Labels for the sort-way codes "0" (ascending) and "1" (descending).
        /// </summary>
        private string[] m_sortWays;
        /// <summary>
        /// Empty when sorting is off, which makes FillSortedReportTable keep the provider's order.
        /// </summary>
        private string m_sortField;
        private bool m_accendingSort;

        #endregion

        #region Constructors

        public GPUnderstandingMarket()
            : base("", false)
        {
            m_displayName = RMW.GetStr("IDS_SEG_GP_MRI_UNDERSTANDING_DNAME", this);
            m_helpContext = 15050011;
            m_metadataFile = "UnderstandingMarketReport_ba.xml";
            m_name = GPNAME;
            m_description = RMW.GetStr("IDS_SEG_GP_MRI_UNDERSTANDING_DESCR", this);

            // Set here as well as in InitFunction, so ParameterInfo can compute the default path
            // and title before execution.
            m_sourceTemplate = REPORT_TEMPLATE_NAME;

            // The sort-field domain uses each label as both code and name, so the stored
            // SSSortField value is the label itself.
            m_sortFields = new string[] { RMW.GetStr("IDS_SEG_GP_SORT_FIELD1", this), RMW.GetStr("IDS_SEG_GP_SORT_FIELD2", this) };
            m_sortWays = new string[] { RMW.GetStr("IDS_SEG_GP_SORT_WAY1", this), RMW.GetStr("IDS_SEG_GP_SORT_WAY2", this) };
        }

        #endregion

        #region Properties

        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // The base parameters are read first so their output directory and title
                    // defaults can be set before the list is rebuilt.
                    IArray paramsArray = base.ParameterInfo;

                    string outputPath = this.GetDefaultReportPath(m_sourceTemplate);

                    m_paramsSupport.SetStringValue(GPReportingBase.OUTPUT_DIRECTORY_PARAM_NAME, outputPath);

                    for (int i = 0; i < paramsArray.Count; i++)
                    {
                        IGPParameter param = (IGPParameter)paramsArray.get_Element(i);

                        switch (param.Name)
                        {
                            case GPReportingBase.OUTPUT_DIRECTORY_PARAM_NAME:
                                param.Value.SetAsText(outputPath);
                                break;

                            case GPReportingBase.TITLE_PARAM_NAME:
                                param.Value.SetAsText(m_sourceTemplate);
                                break;
                        }
                    }

                    /// rearrange core parameters
                    m_paramsSupport.Clear();

                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputStringParam(
                            CUSTOMER_ALIAS_PARAMETER,
                            RMW.GetStr("IDS_SEG_GP_MRI_Q_P_CUST_DESCR"),
                            RMW.CustomerAlias));

                    // Stays empty if the provider title cannot be read, and the group caption is
                    // then formatted with an empty name.
                    string segProviderName = "";
                    try
                    {
                        segProviderName = DatasetUtilities.ReadSegmentationUIValue("IDS_SEGMENTATION_PROVIDER_TITLE");
                    }
                    catch { ;}

                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputStringParam("SSAdditionalGroup", string.Format(RMW.GetStr("IDS_SEG_GP_MRI_GROUP"), segProviderName), ""));

                    // Checkbox that controls whether the sort field and sort way parameters apply;
                    // it is optional and defaults to off.
                    IGPParameterEdit param2 = m_paramsSupport.CreateInputBoolParam("SSSortSegments", RMW.GetStr("IDS_SEG_GP_SORT_SURVEYS"), false);           
                    param2.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(param2);

                    IGPCodedValueDomain domain = new GPCodedValueDomain() as IGPCodedValueDomain;
                    foreach (string str in m_sortFields)
                        domain.AddStringCode(str, str);

                    param2 = m_paramsSupport.CreateInputStringParam(
                            "SSSortField",
                            RMW.GetStr("IDS_SEG_GP_SORT_FIELD_TEXT"),
                            domain,
                            m_sortFields[0]);
                    param2.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    // Registered as dependent on SSSortSegments.
                    m_paramsSupport.AddParameter(param2, new string[] { "SSSortSegments" });

                    {
                        domain = new GPCodedValueDomain() as IGPCodedValueDomain;
                        // The code "0" is read as ascending in InitFunction.
                        domain.AddStringCode("0", m_sortWays[0]);
                        domain.AddStringCode("1", m_sortWays[1]);
                        param2 = m_paramsSupport.CreateInputStringParam(
                                "SSSortWay",
                                RMW.GetStr("IDS_SEG_GP_SORT_METHOD"),
                                domain,
                                "0");
                        param2.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                        m_paramsSupport.AddParameter(param2, new string[] { "SSSortSegments" });

                        // The base parameters are appended after the custom ones, and the whole
                        // list is then rearranged.
                        if (paramsArray != null)
                            m_paramsSupport.AddRangeParameters(paramsArray);
                        m_paramsSupport.RearrangeParameters();
                    }
                }
                catch (Exception exc)
                {
                    // On any error a dialog is shown, and whatever parameters were added so far
                    // are still returned.
                    MsgUtilities.ShowErrorDlg(exc);
                }

                return m_paramsSupport.Parameters;
            }
        }

        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            using (var waitCursor = new WaitCursor())
            {
                try
                {
                    // Base validation runs first, before the custom parameters are adjusted.
                    base.Validate(paramvalues, updateValues, envMgr);

                    // An empty list here, for example after a provider failure, leaves the group
                    // domain with no codes.
                    string[] addGroups = AddGroups;

                    IGPCodedValueDomain groupsDomain = new GPCodedValueDomain() as IGPCodedValueDomain;
                    foreach (string str in addGroups)
                        groupsDomain.AddStringCode(str, str);
                    m_paramsSupport.SetDomain("SSAdditionalGroup", (IGPDomain)groupsDomain);

                    /// custom parameters

                    m_paramsSupport.TestStringParam(CUSTOMER_ALIAS_PARAMETER, RMW.CustomerAlias);

                    /// advanced params
                    {
                        // The sort field and sort way are enabled only while the checkbox is on,
                        // and only then are they tested against their defaults.
                        bool sortSegs = m_paramsSupport.GetBoolValue("SSSortSegments");
                        m_paramsSupport.EnableParameter("SSSortField", sortSegs);
                        m_paramsSupport.EnableParameter("SSSortWay", sortSegs);

                        if (sortSegs)
                        {
                            m_paramsSupport.TestStringParam("SSSortField", m_sortFields[0]);
                            m_paramsSupport.TestStringParam("SSSortWay", "0");
                        }
                    }
                }
                catch (Exception exp)
                {
                    MsgUtilities.ShowErrorDlg(exp);
                }
            }

            return m_paramsSupport.ParamMessages;
        }

        #endregion

        #region Override: GPFunction

        protected override bool InitFunction(IGPMessages messages)
        {
            bool ret = base.InitFunction(messages);

            m_custAlias = m_paramsSupport.GetStringValue(CUSTOMER_ALIAS_PARAMETER);

            m_sourceTemplate = REPORT_TEMPLATE_NAME;

            // Reset before each search so a stale index from an earlier run cannot survive.
            m_MRIGroupIndex = -1;
            m_MRIGroupName = m_paramsSupport.GetStringValue("SSAdditionalGroup");
            for (int i = 0; i < AddGroups.Length; ++i)
            {
                if (AddGroups[i] == m_MRIGroupName)
                {
                    m_MRIGroupIndex = i;
                    break;
                }
            }

            bool advanced = m_paramsSupport.GetBoolValue("SSSortSegments");
            // An empty field name disables sorting in FillSortedReportTable.
            m_sortField = advanced ? m_paramsSupport.GetStringValue("SSSortField") : "";
            // Read even when sorting is off; it has no effect in that case, because no sort takes
            // place.
            m_accendingSort = m_paramsSupport.GetStringValue("SSSortWay") == "0";

            return ret;
        }

        protected override void ExecuteFunction(IGPMessages messages)
        {
            // Base execution runs first; the profile comparison below depends on it.
            base.ExecuteFunction(messages);

            var metadata = GetMetadata();

            ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_GENERATE_REPORT", this));

            metadata.TemplateInfo.Title = m_sourceTemplate;
            List<object> folders;

            // Creates the output report folder, and the folders it returns are recorded as
            // outputs.
            ReportMetadata reportMetadata = ReportFrameworkUtilities.CreateReportFolder(metadata, m_outputDirectory, "Report.rpt", m_reportTitle, out folders) as ReportMetadata;
            m_outputItems.AddRange(folders);

            // compare
            var res = CompareProfiles(false);

            // get groups from the provider, and check it
            IMRIDataProvider provider = null;
            IMRIGroup mriGroup = null;
            try
            {
                // A provider failure here is rethrown as BAGPException 80249, unlike AddGroups,
                // which swallows it.
                provider = new MRISurveyData();
                mriGroup = provider.GetGroup(m_MRIGroupName);
            }
            catch (BAException exc)
            {
                throw new BAGPException(80249, exc);
            }

            // get produces
            ReportTemplateMetadata.ReportTableInfo pTable = metadata.GetDataTableByProgName("Prods");

            TapSegmentCollection segs = res.GetSegments();

            Common.ProfileDataClass.DeserializeProfile(m_targetProfileDirName);

            // One report row is built per characteristic of the chosen group.
            int nCount = mriGroup.Length;
            ProdCharacteristic[] prodArr = new ProdCharacteristic[nCount];

            for (int i = 0; i < nCount; ++i)
            {
                IMRICharacteristic mriChar = mriGroup[i];

                double expCount = 0;
                double result = 0;

                foreach (TapSegment seg in segs)
                {
                    double percent = 0;
                    // A segment with a zero base adds nothing to the expected count but still adds
                    // to the index.
                    if (seg.BaseNumber > 0)
                    {
                        // The share is capped at 1; for example, value 30 with base 100 gives 0.3,
                        // and a target of 50 then adds 15 to expCount.
                        percent = mriChar.GetValue(seg.ClusterID) / seg.BaseNumber;
                        if (percent > 1.0) percent = 1.0;
                    }

                    expCount += Math.Round(seg.TargetNumber * percent);

                    // Each segment's index is weighted by its share of the target; for example,
                    // targets 50 and 150 out of 200 with indexes 120 and 80 give
                    // 0.25*120+0.75*80=90.
                    double w = (double)seg.TargetNumber / (double)res.TargetTotal;
                    result += w * mriChar.GetIndex(seg.ClusterID);
                }

                // For example, an expected count of 15 with a target total of 200 gives 7.5
                // percent.
                double resultPercent = expCount / res.TargetTotal * 100;

                // The expected count is built from rounded per-segment counts and is rounded again
                // to an int for the row.
                prodArr[i] = new ProdCharacteristic(mriChar.ProdCode, mriChar.Description, ((int)Math.Round(expCount)), result, resultPercent);
            }

            FillSortedReportTable(pTable, prodArr, m_sortField, m_accendingSort);

            // The tables are closed before the report is generated from the metadata.
            metadata.CloseTables();

            List<object> results;
            ReportFrameworkUtilities.CreateReport(reportMetadata, metadata, out results);
            m_outputItems.AddRange(results);

            // The report folder is registered with the extension only when the extension is
            // available.
            IBAReportsAdds ext = (IBAReportsAdds)Utilities.GetBAExtension();
            if (ext != null)
                ext.AddGeneratedReports(new string[] { reportMetadata.FolderPath });
        }

        #endregion

        #region Other

        private string[] AddGroups
        {
            get
            {
                if (m_addGroups == null)
                {
                    try
                    {
                        IMRIDataProvider provider = new MRISurveyData();
                        m_addGroups = provider.Groups;
                    }
                    catch (BAException exc)
                    {
                        m_addGroups = new string[0];
                        Logger.Trace(exc.ToString(), this, System.Diagnostics.TraceLevel.Error);
                    }
                }
                return m_addGroups;
            }
        }

        private void FillSortedReportTable(ReportTemplateMetadata.ReportTableInfo table, ProdCharacteristic[] prodColl, string sortField, bool ascendingSort)
        {
            // Sorting works on an index permutation, so prodColl itself is never reordered.
            int[] indices = new int[prodColl.Length];
            for (int i = 0; i < indices.Length; ++i)
                indices[i] = i;

            if (sortField != "")
            {
                // Exchange sort: position i takes any later element that should come first; equal
                // values are not swapped.
                for (int i = 0; i < prodColl.Length; ++i)
                {
                    for (int j = i + 1; j < prodColl.Length; ++j)
                    {
                        ProdCharacteristic lhs = prodColl[indices[i]];
                        // Any sortField other than the first label sorts by ResultIndex.
                        double lhsValue = (sortField == m_sortFields[0]) ? lhs.ExpNumber : lhs.ResultIndex;
                        ProdCharacteristic rhs = prodColl[indices[j]];
                        double rhsValue = (sortField == m_sortFields[0]) ? rhs.ExpNumber : rhs.ResultIndex;

                        if ((lhsValue < rhsValue && ascendingSort == false) ||
                            (lhsValue > rhsValue && ascendingSort != false))
                        {
                            int tmp = indices[j];
                            indices[j] = indices[i];
                            indices[i] = tmp;
                        }
                    }
                }
            }

            ITable t = table.ITable;
            for (int i = 0; i < prodColl.Length; ++i)
            {
                ProdCharacteristic mr = prodColl[indices[i]];
                IRowBuffer row = t.CreateRowBuffer();

                object codeValue;

                // Numeric product codes are stored as numbers and other codes as text.
                if (mr.ProdCode.isNumeric)
                    codeValue = mr.ProdCode.numValue;
                else
                    codeValue = mr.ProdCode.Code;

                SSUtilities.SetValue(row, table.GetFieldByProgName("PRODCODE").FieldIndex, codeValue);
                SSUtilities.SetValue(row, table.GetFieldByProgName("PRODDESCR").FieldIndex, mr.ProdDescr);
                SSUtilities.SetValue(row, table.GetFieldByProgName("EXPNUMBER").FieldIndex, mr.ExpNumber);
                SSUtilities.SetValue(row, table.GetFieldByProgName("INDX").FieldIndex, mr.ResultIndex);
                SSUtilities.SetValue(row, table.GetFieldByProgName("PERCNT").FieldIndex, mr.ResultPercent);

                SSUtilities.InsertRow(t, row);
            }
        }

        #endregion
    }
}
