/*
 * Shared base for geoprocessing tools that compare a base profile with a target profile.
 * ParameterInfo declares two profile-folder parameters. When threshold parameters are in use, it
 * also declares a segmentation-method choice that selects either numeric thresholds or a target
 * group with core and developmental targets. Validate enables the parameter group that matches the
 * chosen method, checks value ranges and fills the target-name lists from the chosen target group.
 * InitFunction then copies the values into the protected fields. CompareProfiles builds a TapTable
 * of per-cluster counts from both profiles, and CreateThresholdProfileAndIndex derives index and
 * percentage values from cluster weights within a target group.
 */
using System;
using dalraRa.Common;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using System.Collections;
using System.IO;
using dalraRa.ReportingRuntime;
using dalraRa.Metadata;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Base class for profile comparison geoprocessing functions.
	/// </summary>	    	
	public abstract class GPProfileComparisonBase : GPSegStudyReportsBase
	{
		// Public Constants
		public const String IN_BASE_PROFILE             = "BaseProfile";
		public const String IN_TARGET_PROFILE           = "TargetProfile";
        /// <summary>
        /// The value of this parameter decides which of the two groups below Validate enables.
        /// </summary>
        public const String IN_SEG_METHOD = "SegmentMethod";
		public const String IN_INDEX_THRESHOLD          = "IndexThreshold";
		public const String IN_PENETRATION_THRESHOLD    = "PenetrationThreshold";
        public const String IN_TARGET_GROUP             = "TargetGroup";
        public const String IN_CORE_TARGET              = "CoreTarget";
        public const String IN_DEVELOPMENTAL_TARGET     = "DevelopmentalTarget";

        /// <summary>
        /// Display names are read from resources when the type initializes; the two constants that
        /// follow are the stored codes, and Validate compares the chosen value against
        /// SEG_METHOD_THRESHOLD.
        /// </summary>
        public static String SEG_METHOD_THRESHOLD_DISPLAYNAME = RMW.GetStr("IDS_SEG_METHOD_THRESHOLD", typeof(GPProfileComparisonBase));
        public static String SEG_METHOD_TARGET_DISPLAYNAME = RMW.GetStr("IDS_SEG_METHOD_TARGET", typeof(GPProfileComparisonBase));
        public const String SEG_METHOD_THRESHOLD = "Use Threshold Values";
        public const String SEG_METHOD_TARGET = "Use Target Group";
		// Protected Members
        protected String m_baseProfileDirName;
        protected String m_targetProfileDirName;
        /// <summary>
        /// Validate flags this value when it is below zero; it has no upper bound.
        /// </summary>
        protected double m_indexThreshold;
        /// <summary>
        /// Validate only accepts values from 0 to 100 inclusive.
        /// </summary>
        protected double m_percentThreshold;
        /// <summary>
        /// Target group name, later combined with the target-groups folder path to locate its
        /// metadata file.
        /// </summary>
        protected string m_TargetGroup;
        protected string m_CoreTarget;
        protected string m_DevelopmentalTarget;
		// Protected Constructor
        protected GPProfileComparisonBase(string templateName) : this(templateName, true)
		{
		}
        // bool m_bUseThreshold used to identify if Need Extra Params for ProfileComparisonThreshold
        protected bool m_bUseThreshold = true;
        /// <summary>
        /// Passing usedThreshold as false means the method, threshold and target parameters are
        /// never declared, validated or read.
        /// </summary>
        protected GPProfileComparisonBase(string templateName, bool usedThreshold)
            : base(templateName)
        {
            m_bUseThreshold = usedThreshold;
        }
		// Protected Methods
        protected override bool InitFunction(IGPMessages messages)
		{
			// Base initialization runs first; on failure the method returns before any of this
			// class's fields are assigned.
			bool success = base.InitFunction(messages);
			if (!success)
				return success;

            m_baseProfileDirName = this.m_paramsSupport.GetGPValueAsText(IN_BASE_PROFILE);
            m_targetProfileDirName = this.m_paramsSupport.GetGPValueAsText(IN_TARGET_PROFILE);

            // All five values are read whichever method was chosen, so fields for the disabled
            // group can still hold values.
            if (m_bUseThreshold)
            {
                m_percentThreshold = this.m_paramsSupport.GetDoubleValue(IN_PENETRATION_THRESHOLD);
                m_indexThreshold = this.m_paramsSupport.GetDoubleValue(IN_INDEX_THRESHOLD);
                m_TargetGroup = this.m_paramsSupport.GetStringValue(IN_TARGET_GROUP);
                m_CoreTarget = this.m_paramsSupport.GetStringValue(IN_CORE_TARGET);
                m_DevelopmentalTarget = this.m_paramsSupport.GetStringValue(IN_DEVELOPMENTAL_TARGET);
            }
			return success;
		}

        //Properties
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // Base parameters are captured before Clear and appended at the end, so this
                    // class's parameters precede them in the list.
                    IArray al = base.ParameterInfo;

                    m_paramsSupport.Clear();
                    IGPFileDomain syntaxDomain = new GPFileDomainClass();
                    IGPParameterEdit p = null;

                    // Each profile parameter is a folder type whose file domain admits the xml
                    // type.
                    p = m_paramsSupport.CreateInputParam(IN_BASE_PROFILE, RMW.GetStr("IDS_SEG_GP_P_BASE_PROFILE", this), new ESRI.ArcGIS.DataSourcesFile.DEFolderTypeClass(), "");
                    syntaxDomain = new GPFileDomainClass();
                    syntaxDomain.AddType("xml");
                    p.Domain = (IGPDomain)syntaxDomain;
                    m_paramsSupport.AddParameter(p);

					p = m_paramsSupport.CreateInputParam(IN_TARGET_PROFILE, RMW.GetStr("IDS_SEG_GP_P_TARGET_PROFILE", this), new ESRI.ArcGIS.DataSourcesFile.DEFolderTypeClass(), "");
                    syntaxDomain = new GPFileDomainClass();
                    syntaxDomain.AddType("xml");
                    p.Domain = (IGPDomain)syntaxDomain;
                    m_paramsSupport.AddParameter(p);
                    if (m_bUseThreshold)
                    {
                        // The method choice defaults to the threshold code, which matches the
                        // enabled state Validate applies on its first pass.
                        IGPCodedValueDomain domainSegMethod = new GPCodedValueDomainClass();
                        domainSegMethod.AddStringCode(SEG_METHOD_THRESHOLD, SEG_METHOD_THRESHOLD_DISPLAYNAME);
                        domainSegMethod.AddStringCode(SEG_METHOD_TARGET, SEG_METHOD_TARGET_DISPLAYNAME);
                        m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_SEG_METHOD, RMW.GetStr("IDS_SEG_METHOD", this), domainSegMethod, SEG_METHOD_THRESHOLD));

                        // The defaults of 110 and 4 are passed as text; the parameters are
                        // optional, so range checks happen only in Validate.
                        p = m_paramsSupport.CreateInputParam(IN_INDEX_THRESHOLD, RMW.GetStr("IDS_SEG_GP_P_IDX_THRESHOLD", this), (IGPDataType)new GPDoubleTypeClass(), "110");
                        p.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                        m_paramsSupport.AddParameter(p);

                        p = m_paramsSupport.CreateInputParam(IN_PENETRATION_THRESHOLD, RMW.GetStr("IDS_SEG_GP_P_PERC_THRESHOLD", this), (IGPDataType)new GPDoubleTypeClass(), "4");
                        p.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                        m_paramsSupport.AddParameter(p);
                        {
                            // Every target group name becomes both the code and the display value
                            // of this domain.
                            IGPCodedValueDomain domain = new GPCodedValueDomainClass();
                            IArray targetGroups = GetTargetGroups();
                            for (int i = 0; i < targetGroups.Count; i++)
                            {
                                string strTargetGroup = targetGroups.get_Element(i) as string;
                                domain.AddStringCode(strTargetGroup, strTargetGroup);
                            }

                            p = m_paramsSupport.CreateInputStringParam(IN_TARGET_GROUP, RMW.GetStr("IDS_TARGET", this), domain, "");
                            p.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                            m_paramsSupport.AddParameter(p);
                        }
                        {
                            // The core and developmental domains start empty; Validate fills them
                            // once a target group is chosen.
                            IGPCodedValueDomain domain = new GPCodedValueDomainClass();

                            // The label is a resource format string filled with a value read from
                            // the segmentation UI settings.
                            string Sub_SegName = string.Format(RMW.GetStr("IDS_DOMINATE_TARGET", this), DatasetUtilities.ReadSegmentationUIValue("IDS_SEG_SEGNAME_DOMINATE"));
                            p = m_paramsSupport.CreateInputStringParam(IN_CORE_TARGET, Sub_SegName, domain, "");
                            p.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                            m_paramsSupport.AddParameter(p);
                        }


                        {
                            IGPCodedValueDomain domain = new GPCodedValueDomainClass();
                            string Sub_SegName = string.Format(RMW.GetStr("IDS_INVEST_TARGET", this), DatasetUtilities.ReadSegmentationUIValue("IDS_SEG_SEGNAME_INVEST"));
                            p = m_paramsSupport.CreateInputStringParam(IN_DEVELOPMENTAL_TARGET, Sub_SegName, domain, "");
                            p.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                            m_paramsSupport.AddParameter(p);
                        }
                    }
                    if (al != null)
                        m_paramsSupport.AddRangeParameters(al);
                }
                catch (Exception ex)
                {
                    // Errors are shown in a dialog, and whatever parameters were added before the
                    // failure are still returned.
                    MsgUtilities.ShowErrorDlg(ex);
                }
                return m_paramsSupport.Parameters;
            }
        }

        public override IGPMessages Validate(IArray paramvalues, bool updateValues,
                                             IGPEnvironmentManager envMgr)
        {
            // The wait cursor is disposed when the block exits, including when an exception is
            // caught.
            using (new WaitCursor())
            {
                try
                {
                    // Base validation runs before this class's checks, so its messages are already
                    // set on the shared parameters.
                    base.Validate(paramvalues, updateValues, envMgr);

                    // Each profile parameter is passed to ProfileSegmSystemTagChecker together
                    // with the shared parameter support.
                    ProfileSegmSystemTagChecker.ValidateGPValue(GPProfileComparisonBase.IN_BASE_PROFILE, m_paramsSupport, updateValues);
                    ProfileSegmSystemTagChecker.ValidateGPValue(GPProfileComparisonBase.IN_TARGET_PROFILE, m_paramsSupport, updateValues);
                    if (m_bUseThreshold)
                    {
                        m_paramsSupport.TestStringParam(IN_SEG_METHOD, SEG_METHOD_THRESHOLD);
                        string m_SegMethod = m_paramsSupport.GetStringValue(IN_SEG_METHOD);
                        // For example, choosing "Use Target Group" disables both thresholds and
                        // enables the three target parameters.
                        bool bUseThreshold = m_SegMethod == SEG_METHOD_THRESHOLD;

                        m_paramsSupport.EnableParameter(IN_INDEX_THRESHOLD, bUseThreshold);
                        m_paramsSupport.EnableParameter(IN_PENETRATION_THRESHOLD, bUseThreshold);

                        m_paramsSupport.EnableParameter(IN_TARGET_GROUP, !bUseThreshold);
                        m_paramsSupport.EnableParameter(IN_CORE_TARGET, !bUseThreshold);
                        m_paramsSupport.EnableParameter(IN_DEVELOPMENTAL_TARGET, !bUseThreshold);

                        if (bUseThreshold)
                        {
                            // Range checks skip parameters that are already flagged bad. For
                            // example, an index of 110 passes and -5 is flagged with 80009.
                            if (!m_paramsSupport.IsParameterBad(IN_INDEX_THRESHOLD))
                            {
                                m_indexThreshold = m_paramsSupport.GetDoubleValue(IN_INDEX_THRESHOLD);
                                if (m_indexThreshold < 0)
                                    m_paramsSupport.SetBadParameter(IN_INDEX_THRESHOLD, 80009, RMW.GetStr("IDS_SEG_GP_P_IDX_THRESHOLD", this));
                            }
                            if (!m_paramsSupport.IsParameterBad(IN_PENETRATION_THRESHOLD))
                            {
                                // Penetration is a percentage, so for example 4 passes, while 150
                                // or -1 is flagged with 80010.
                                m_percentThreshold = m_paramsSupport.GetDoubleValue(IN_PENETRATION_THRESHOLD);
                                if (m_percentThreshold < 0 || m_percentThreshold > 100)
                                    m_paramsSupport.SetBadParameter(IN_PENETRATION_THRESHOLD, 80010, RMW.GetStr("IDS_SEG_GP_P_PERC_THRESHOLD", this));
                            }
                        }
                        else
                        {
                            // The core and developmental values are read only if the target group
                            // parameter is not already bad.
                            if (!m_paramsSupport.IsParameterBad(IN_TARGET_GROUP))
                            {
                                m_TargetGroup = m_paramsSupport.GetStringValue(IN_TARGET_GROUP);
                                m_CoreTarget = m_paramsSupport.GetStringValue(IN_CORE_TARGET);
                                m_DevelopmentalTarget = m_paramsSupport.GetStringValue(IN_DEVELOPMENTAL_TARGET);

                                // For a chosen group, the metadata file leads to its data file,
                                // and one domain of its target names is set on both the core and
                                // developmental parameters.
                                if (m_TargetGroup != "")
                                {
                                    string strTgFileFolder = SegTGsUtilities.GetTargetGroupsFolderPath();
                                    // The predefined folder is used when the user target-groups
                                    // folder does not exist; CreateThresholdProfileAndIndex
                                    // applies the same fallback.
                                    if (!Directory.Exists(strTgFileFolder))
                                        strTgFileFolder = Utilities.GetPredefinedTargetGroupsFolderName();
                                    TargetGroupMetadataClass tgMetaData = TargetGroupMetadataClass.Deserialize(Path.Combine(strTgFileFolder, m_TargetGroup));
                                    TargetGroupDataClass tgData = TargetGroupDataClass.DeserializeFromFile(tgMetaData.TargetGroupFile);
                                    IGPCodedValueDomain domain = new GPCodedValueDomainClass();
                                    foreach (string strTargetName in tgData.GetTargetNames())
                                        domain.AddStringCode(strTargetName, strTargetName);

                                    this.m_paramsSupport.SetDomain(IN_CORE_TARGET, domain as IGPDomain);
                                    this.m_paramsSupport.SetDomain(IN_DEVELOPMENTAL_TARGET, domain as IGPDomain);
                                }
                                //everytime the target group has to be supplied
                                if (m_TargetGroup == "")
                                    m_paramsSupport.SetBadParameter(GPProfileComparisonBase.IN_TARGET_GROUP, 80254);
                                else
                                {
                                    // Only a non-empty target group is passed to the tag checker;
                                    // an empty one was already flagged with 80254.
                                    TGSegmSystemTagChecker.ValidateGPValue(GPProfileComparisonBase.IN_TARGET_GROUP, m_paramsSupport, updateValues);
                                }
                                // An empty core or developmental target is flagged with the same
                                // code, 80254, as an empty group.
                                if (m_CoreTarget == "")
                                    m_paramsSupport.SetBadParameter(IN_CORE_TARGET, 80254);
                               
                                if (m_DevelopmentalTarget == "")
                                    m_paramsSupport.SetBadParameter(IN_DEVELOPMENTAL_TARGET, 80254);
                            }
                        }



                    }
                }
                catch (Exception ex)
                {
                    MsgUtilities.ShowErrorDlg(ex);
                }
            }
            // Messages are returned even when an exception was caught above, so partial validation
            // results still reach the caller.
            return m_paramsSupport.ParamMessages;
        }

		/// <summary>
		/// Defaults to skipping target clusters with a zero count.
		/// </summary>
		protected TapTable CompareProfiles()
		{
            return CompareProfiles(true);
		}

        protected TapTable CompareProfiles(bool onlyNonEmpty)
        {
            ProfileDataClass p1 = null;
            ProfileDataClass p2 = null;
            Hashtable ht = null;

            p1 = ProfileDataClass.DeserializeProfile(m_baseProfileDirName);
            p2 = ProfileDataClass.DeserializeProfile(m_targetProfileDirName);

            // The target profile is normalized against the base before any cluster counts are
            // read.
            SSUtilities.NormalizeTargetsByBase(new ProfileDataClass[1] { p2 }, p1);

            // Base clusters are indexed by ID so that each target cluster can find its
            // counterpart; a repeated ID keeps the last cluster.
            ht = new Hashtable();

            ProfileDataClass.ClusterDataClass cl;
            for (int i = 0; i < p1.Clusters.Count; i++)
            {
                cl = (ProfileDataClass.ClusterDataClass)p1.Clusters[i];
                ht[cl.ID] = cl;
            }

            ProgressorUtilities.CheckCancel(this.m_trackCancel);

            // calcaulte compare/segment target tap
            TapTable fSeg = new TapTable();
            for (int i = 0; i < p2.Clusters.Count; i++)
            {
                // Cancellation is checked once per target cluster, so a long profile can be
                // stopped partway through.
                ProgressorUtilities.CheckCancel(this.m_trackCancel);
                ProfileDataClass.ClusterDataClass c1 = (ProfileDataClass.ClusterDataClass)p2.Clusters[i];
                // if we are interested in non-empty clusters only, check the cluster
                if (!onlyNonEmpty || c1.Count > 0)
                {
                    // The base profile is expected to contain each target cluster ID; Hashtable
                    // returns null for a missing key, so reading c2.Count would then throw.
                    ProfileDataClass.ClusterDataClass c2 = (ProfileDataClass.ClusterDataClass)ht[c1.ID];
                    // The segment label is the ID, a space and the name; the target count is
                    // passed before the base count.
                    TapSegment value = new TapSegment(c1.ID + " " + c1.Name, c1.Count, c2.Count, c1.VolumeInfo);
                    value.ClusterID = c1.ID;
                    fSeg.Summarize(value);
                }
            }

            // raise exception if segment or base total is zero
            if (fSeg.TargetTotal == 0)
                throw new BAGPUserInfoException(80252);
            // With onlyNonEmpty true and every target cluster empty, no segment is summarized, so
            // the target total is 0 and 80252 is raised; 80253 covers a zero base total.
            if (fSeg.BaseTotal == 0)
                throw new BAGPUserInfoException(80253);

            // Calculate runs only after every segment has been summarized and both totals are
            // known to be non-zero.
            fSeg.Calculate();
            return fSeg;
        }

        /// <summary>
        /// Static so that ParameterInfo can list the groups without relying on instance state.
        /// </summary>
        public static IArray GetTargetGroups()
        {
            return SegTGsUtilities.GetTargetGroups();
        }

        /// <summary>
        /// Both profiles are read as weight tables keyed by cluster ID, and only clusters with a
        /// positive weight are kept. For each cluster of every target in the group that appears in
        /// both tables, the method finds the smallest base-to-target weight ratio and the smallest
        /// base weight.
        /// </summary>
        protected void CreateThresholdProfileAndIndex(out double index, out double prcComp, string strTargetGroup)
        {
            Hashtable htBase = new Hashtable();
            Hashtable htTarget = new Hashtable();
            SegProfileMetadataClass meta = null;
            string strSegProfileFolder = SegProfileUtilities.GetSegProfilesFolderPath();

            //Calc Base
            meta = SegProfileMetadataClass.Deserialize(m_baseProfileDirName);
            // Keeping only positive weights also means a target weight used as a divisor below is
            // never zero.
            foreach (ProfileDataClass.ClusterDataClass cluster in meta.ProfileData.Clusters)
                if (cluster.Weight > 0)
                    htBase[cluster.ID] = cluster.Weight;
            //Calc Target
            meta = SegProfileMetadataClass.Deserialize(m_targetProfileDirName);
            foreach (ProfileDataClass.ClusterDataClass cluster in meta.ProfileData.Clusters)
                if (cluster.Weight > 0)
                    htTarget[cluster.ID] = cluster.Weight;

            //Calc Index
            string strTgFileFolder = SegTGsUtilities.GetTargetGroupsFolderPath();
            if (!Directory.Exists(strTgFileFolder))
                strTgFileFolder = Utilities.GetPredefinedTargetGroupsFolderName();

            string tgMetaDataFile = Path.Combine(strTgFileFolder, strTargetGroup);
            TargetGroupMetadataClass tgMetaData = TargetGroupMetadataClass.Deserialize(tgMetaDataFile);
            TargetGroupDataClass tgData = tgMetaData.TargetGroupData;

            // Both minimums start at 10000. If no group cluster appears in both tables, the
            // outputs stay at index 1000000 and prcComp 10000.
            double minIndex = 10000;
            double minPercentage = 10000;
            foreach (TargetGroupDataClass.TargetInfo target in tgData.Targets)
            {
                foreach (TargetGroupDataClass.ClusterInfo cluster in target.Clusters)
                {
                    if (htBase.ContainsKey(cluster.ClusterCode) && htTarget.ContainsKey(cluster.ClusterCode))
                    {
                        // For example, a base weight of 0.06 and a target weight of 0.05 give a
                        // ratio of 1.2, which becomes the minimum if it is below those seen so
                        // far; the base weight alone feeds the percentage minimum.
                        minIndex = (double)htBase[cluster.ClusterCode] / (double)htTarget[cluster.ClusterCode] < minIndex ? (double)htBase[cluster.ClusterCode] / (double)htTarget[cluster.ClusterCode] : minIndex;
                        minPercentage = (double)htBase[cluster.ClusterCode] < minPercentage ? (double)htBase[cluster.ClusterCode] : minPercentage;
                    }
                }
            }
            // The ratio is scaled by 100 and both results are rounded to two decimals, so a
            // minimum ratio of 1.2 gives an index of 120.
            index = Math.Round(minIndex * 100, 2);
            prcComp = Math.Round(minPercentage, 2);
        }
	}
}
