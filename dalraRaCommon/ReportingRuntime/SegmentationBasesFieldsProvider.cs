using System.Linq;
using dalraRa.Common;

namespace dalraRa.ReportingRuntime
{
    /// <summary>
    /// The fields of a segmentation base in a geography level: the count field of each segment (the base's
    /// "FieldPrefix" and the segment code) and the field of all the base's units ("TotalField"), read from the
    /// "Bases" of the current data set's segmentation task.
    /// </summary>
    public class SegmentationBasesFieldsProvider
    {
        private readonly string m_baseName;

        private SegmentationBasesFieldsProvider(string baseName)
        {
            m_baseName = baseName;
        }

        private static SegmentationTask Task
        {
            get { return new SegmentationTask(SegmentationTask.CurrentDSTask); }
        }

        /// <summary>The names of the data set's segmentation bases, none without a segmentation.</summary>
        public static string[] Bases
        {
            get
            {
                var task = SegmentationTask.CurrentDSTask;
                var bases = task == null ? null : task.ArrayProperties.GetPropertyByName("Bases");
                return Enumerable.Range(0, bases == null ? 0 : bases.Count).Select(i => bases.GetProperty(i).Name).ToArray();
            }
        }

        /// <summary>The codes of the data set's segments.</summary>
        public static string[] Clasters
        {
            get { return Task.GetClusters(); }
        }

        public static SegmentationBasesFieldsProvider GetSegmentationBasesFieldsProviderByBaseName(string baseName)
        {
            return new SegmentationBasesFieldsProvider(baseName);
        }

        public string GetFieldNameByID(string clusterID)
        {
            return Task.GetFieldNameFromBaseProfile(clusterID, m_baseName);
        }

        /// <summary>The field counting all units of the base, "" when the base names none.</summary>
        public string TotalFieldName
        {
            get
            {
                var task = SegmentationTask.CurrentDSTask;
                var bases = task == null ? null : task.ArrayProperties.GetPropertyByName("Bases");
                var segBase = bases == null ? null : bases.GetPropertyByName(m_baseName);
                return (segBase == null ? null : segBase.SimpleProperties.GetValueByName("TotalField")) ?? "";
            }
        }
    }
}
