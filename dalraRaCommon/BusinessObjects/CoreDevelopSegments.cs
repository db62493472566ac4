using System;
using System.Collections.Generic;
using System.Linq;
using BACommonInterfacesLib;
using dalraRa.Common;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace BACommonInterfacesLib
{
    /// <summary>What the core and developmental segments are found from: the two profiles (codes, names, counts) and the rule.</summary>
    public partial interface ICoreDevelopSegmentsParameters
    {
        void SetBaseProfile(string[] ids, string[] names, int[] counts);
        void SetTargetProfile(string[] ids, string[] names, int[] counts);
        /// <summary>The names of the segments of the core target (the target group rule).</summary>
        string[] CoreTargets { get; set; }
        /// <summary>The names of the segments of the developmental target (the target group rule).</summary>
        string[] DevTargets { get; set; }
        /// <summary>Whether the thresholds decide (else the targets do).</summary>
        bool UseIndexes { get; set; }
        double IndexThreshold { get; set; }
        double PercentThreshold { get; set; }
        /// <summary>The table's fields by the names ID, Group, Description, Target, Base, TargetP, BaseP, Per100, TIndex.</summary>
        IFixedFieldNames FixedFields { get; set; }
        ITable OutTable { get; set; }
    }
}

namespace BABusinessObjectsLib
{
    /// <summary>
    /// Core and developmental segments of a target profile against a base profile. Each segment has its share of
    /// the target and of the base (percent), targets per 100 of the base and its index (target share against base
    /// share, 100 where equal). With thresholds, a segment holding at least PercentThreshold percent of the target
    /// is core when its index is above IndexThreshold and developmental otherwise; with targets, a segment is core
    /// or developmental when it is among the segments of the core or the developmental target. One row per core
    /// ("Core") and developmental ("Dev") segment goes to OutTable, in the order of the target profile.
    /// </summary>
    public partial class CoreDevelopSegmentsClass : IBABusinessObject, ICoreDevelopSegmentsParameters
    {
        private string[] m_baseIDs = new string[0], m_targetIDs = new string[0], m_targetNames = new string[0];
        private int[] m_baseCounts = new int[0], m_targetCounts = new int[0];

        public string[] CoreTargets { get; set; }
        public string[] DevTargets { get; set; }
        public bool UseIndexes { get; set; }
        public double IndexThreshold { get; set; }
        public double PercentThreshold { get; set; }
        public IFixedFieldNames FixedFields { get; set; }
        public ITable OutTable { get; set; }

        public void SetBaseProfile(string[] ids, string[] names, int[] counts)
        {
            m_baseIDs = ids;
            m_baseCounts = counts;
        }

        public void SetTargetProfile(string[] ids, string[] names, int[] counts)
        {
            m_targetIDs = ids;
            m_targetNames = names;
            m_targetCounts = counts;
        }

        public void Start(ITrackCancel trackCancel)
        {
            var baseCounts = new Dictionary<string, int>();
            for (int i = 0; i < m_baseIDs.Length; i++) baseCounts[m_baseIDs[i]] = m_baseCounts[i];
            double targetTotal = m_targetCounts.Sum(c => (double)c), baseTotal = m_baseCounts.Sum(c => (double)c);
            if (targetTotal == 0) throw new BAGPUserInfoException(80252);
            if (baseTotal == 0) throw new BAGPUserInfoException(80253);
            var core = new HashSet<string>(CoreTargets ?? new string[0]);
            var dev = new HashSet<string>(DevTargets ?? new string[0]);

            ICursor rows = OutTable.Insert(true);
            IRowBuffer buffer = OutTable.CreateRowBuffer();
            for (int i = 0; i < m_targetIDs.Length; i++)
            {
                ProgressorUtilities.CheckCancel(trackCancel);
                int baseCount;
                baseCounts.TryGetValue(m_targetIDs[i], out baseCount);
                double targetP = 100 * m_targetCounts[i] / targetTotal, baseP = 100 * baseCount / baseTotal;
                double index = baseP == 0 ? 0 : 100 * targetP / baseP;
                string group = null;
                if (UseIndexes)
                {
                    if (targetP >= PercentThreshold) group = index > IndexThreshold ? "Core" : "Dev";
                }
                else if (core.Contains(m_targetNames[i])) group = "Core";
                else if (dev.Contains(m_targetNames[i])) group = "Dev";
                if (group == null) continue;

                Set(buffer, "ID", i + 1);
                Set(buffer, "Group", group);
                Set(buffer, "Description", m_targetIDs[i] + " " + m_targetNames[i]);
                Set(buffer, "Target", m_targetCounts[i]);
                Set(buffer, "Base", baseCount);
                Set(buffer, "TargetP", targetP);
                Set(buffer, "BaseP", baseP);
                Set(buffer, "Per100", baseCount == 0 ? 0 : 100.0 * m_targetCounts[i] / baseCount);
                Set(buffer, "TIndex", index);
                rows.InsertRow(buffer);
            }
            rows.Flush();
        }

        private void Set(IRowBuffer buffer, string progName, object value)
        {
            string name = FixedFields == null ? progName : FixedFields.get_FieldName(progName) ?? progName;
            int index = OutTable.FindField(name);
            if (index >= 0) buffer.set_Value(index, value);
        }
    }
}
