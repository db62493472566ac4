using System;
using System.Collections.Generic;
using BACommonInterfacesLib;

namespace dalraRa.Common
{
    public partial class SegmentationTask
    {
        /// <summary>How segment codes sort: as text, as numbers, or by a leading number and then the text after it.</summary>
        public enum ClustersSortTypeEnum
        {
            StringASCII,
            NumericASCII,
            NumPlusStringASCII,
        }

        /// <summary>The "Segmentation" task of the current data set, null without one.</summary>
        public static IDSTask CurrentDSTask
        {
            get
            {
                var dataset = DatasetUtilities.CurrentDataset;
                return dataset == null ? null : dataset.Tasks.FindTaskByID("Segmentation");
            }
        }

        /// <summary>The task's "ClustersSortType" (a name of <see cref="ClustersSortTypeEnum"/>); text order without one.</summary>
        public ClustersSortTypeEnum ClustersSortType
        {
            get
            {
                var value = m_task == null ? null : m_task.SimpleProperties.GetValueByName("ClustersSortType");
                ClustersSortTypeEnum type;
                return Enum.TryParse(value, true, out type) ? type : ClustersSortTypeEnum.StringASCII;
            }
        }
    }

    /// <summary>
    /// One row of a segment (tapestry) table: the segment's target and base counts and target volume, and the
    /// shares and indexes <see cref="Calculate"/> derives from the table's totals. Rows are one row when their
    /// descriptions are equal.
    /// </summary>
    public class TapSegment : ICloneable
    {
        public string Description;
        public string ClusterID;
        public long TargetNumber;
        public long BaseNumber;
        public double TargetVolume;

        public double TargetPercent;
        public double BasePercent;
        /// <summary>Targets per 100 of the base.</summary>
        public double Penetration;
        /// <summary>The target share against the base share, 100 where they are equal.</summary>
        public double Index;
        /// <summary>The volume per target.</summary>
        public double TargetAvgVol;
        /// <summary>The volume per target against the volume per target of the whole table, 100 where equal.</summary>
        public double VolumeIndex;

        public TapSegment(string description, long targetNumber, long baseNumber)
            : this(description, targetNumber, baseNumber, 0)
        {
        }

        public TapSegment(string description, long targetNumber, long baseNumber, double targetVolume)
        {
            Description = description;
            TargetNumber = targetNumber;
            BaseNumber = baseNumber;
            TargetVolume = targetVolume;
        }

        public TapSegment(TapSegment other)
        {
            CopyFrom(other);
        }

        private void CopyFrom(TapSegment other)
        {
            Description = other.Description;
            ClusterID = other.ClusterID;
            TargetNumber = other.TargetNumber;
            BaseNumber = other.BaseNumber;
            TargetVolume = other.TargetVolume;
            TargetPercent = other.TargetPercent;
            BasePercent = other.BasePercent;
            Penetration = other.Penetration;
            Index = other.Index;
            TargetAvgVol = other.TargetAvgVol;
            VolumeIndex = other.VolumeIndex;
        }

        public void Calculate(long targetTotal, long baseTotal, double volumeTotal)
        {
            TargetPercent = Ratio(TargetNumber, targetTotal) * 100;
            BasePercent = Ratio(BaseNumber, baseTotal) * 100;
            Penetration = Ratio(TargetNumber, BaseNumber) * 100;
            Index = Ratio(TargetPercent, BasePercent) * 100;
            TargetAvgVol = Ratio(TargetVolume, TargetNumber);
            VolumeIndex = Ratio(TargetAvgVol, Ratio(volumeTotal, targetTotal)) * 100;
        }

        private static double Ratio(double a, double b)
        {
            return b == 0 ? 0 : a / b;
        }

        /// <summary>The two rows summed, under the description and code of the first.</summary>
        public static TapSegment operator +(TapSegment a, TapSegment b)
        {
            var sum = new TapSegment(a);
            sum.TargetNumber += b.TargetNumber;
            sum.BaseNumber += b.BaseNumber;
            sum.TargetVolume += b.TargetVolume;
            return sum;
        }

        public object Clone()
        {
            return new TapSegment(this);
        }

        public override bool Equals(object obj)
        {
            var other = obj as TapSegment;
            return other != null && other.Description == Description;
        }

        public override int GetHashCode()
        {
            return Description == null ? 0 : Description.GetHashCode();
        }
    }

    public class TapSegmentCollection : List<TapSegment>
    {
    }
}

namespace dalraRa.Common
{
    public static partial class Utilities
    {
        /// <summary>The segmentation report templates that come with the data set: the "Segmentation Report Templates" folder of its data folder, else those shipped with the program.</summary>
        public static string GetSegRepTemplatesFolderName()
        {
            string folder = System.IO.Path.Combine(BDSLib.BDSData.Folder ?? "", "Segmentation Report Templates");
            return System.IO.Directory.Exists(folder) ? folder : ReportTemplateMetadata.ShippedTemplatesFolder;
        }
    }

    /// <summary>The segmentation tools run only where the host licenses the premium extension.</summary>
    public static class SegmentationLicenseChecker
    {
        public static bool IsLicensed(object tool)
        {
            var aoInit = new ESRI.ArcGIS.esriSystem.AoInitializeClass();
            return aoInit.CheckOutExtension(ESRI.ArcGIS.esriSystem.esriLicenseExtensionCode.esriLicenseExtensionCodeBusinessPremium)
                == ESRI.ArcGIS.esriSystem.esriLicenseStatus.esriLicenseCheckedOut;
        }
    }

    public partial class BAExtension : dalraRa.BAInterfaces.IBAReportsAdds
    {
        private readonly List<string> m_generatedReports = new List<string>();

        /// <summary>The report folders made in this session, in order.</summary>
        public IList<string> GeneratedReports { get { return m_generatedReports; } }

        public void AddGeneratedReports(string[] reportFolders)
        {
            m_generatedReports.AddRange(reportFolders);
        }
    }
}

namespace BAInterfaces
{
    /// <summary>Takes the report folders a tool made, for the extension to open.</summary>
    public interface IBAReportsAdds
    {
        void AddGeneratedReports(string[] reportFolders);
    }
}

namespace dalraRa.BAInterfaces
{
    public interface IBAReportsAdds : global::BAInterfaces.IBAReportsAdds { }
}

namespace dalraRa.ReportingRuntime
{
    using ESRI.ArcGIS.Geodatabase;

    public static partial class SSUtilities
    {
        /// <summary>Sets the value of the field at the index of the row.</summary>
        public static void SetValue(IRowBuffer row, int fieldIndex, object value)
        {
            row.set_Value(fieldIndex, value);
        }

        /// <summary>Adds the row to the table.</summary>
        public static void InsertRow(ITable table, IRowBuffer row)
        {
            ICursor cursor = table.Insert(true);
            cursor.InsertRow(row);
            cursor.Flush();
        }
    }
}

namespace dalraRa.Common
{
    using System.Linq;

    public partial class TargetGroupDataClass
    {
        public string[] GetTargetNames()
        {
            return Targets.Cast<TargetInfo>().Select(t => t.Name).ToArray();
        }

        /// <summary>The codes of the segments of the named target; none for a name the group does not have.</summary>
        public string[] GetTargetClusters(string targetName)
        {
            var target = Targets.Cast<TargetInfo>().FirstOrDefault(t => t.Name == targetName);
            return target == null ? new string[0] : target.Clusters.Cast<ClusterInfo>().Select(c => c.ClusterCode).ToArray();
        }
    }

    public partial class ReportTemplateMetadata
    {
        public partial class ReportVariableInfo
        {
            public string ProgName { get; set; }
        }
    }
}

namespace dalraRa.ReportingRuntime
{
    using System.Collections;
    using BACommonInterfacesLib;
    using dalraRa.Common;

    public static partial class SSUtilities
    {
        /// <summary>The segmentation task of the current data set, which holds the segmentation study's settings.</summary>
        public static IDSTask GetSegmentationStudyTask()
        {
            return SegmentationTask.CurrentDSTask;
        }

        /// <summary>
        /// Gives each target profile the segments of the base profile, in its order: a segment the target lacks
        /// comes in with no customers, one the base lacks is dropped.
        /// </summary>
        public static void NormalizeTargetsByBase(ProfileDataClass[] targets, ProfileDataClass baseProfile)
        {
            foreach (var target in targets)
            {
                var byId = new Hashtable();
                foreach (ProfileDataClass.ClusterDataClass c in target.Clusters)
                    byId[c.ID] = c;
                var clusters = new ArrayList();
                foreach (ProfileDataClass.ClusterDataClass b in baseProfile.Clusters)
                    clusters.Add(byId[b.ID] ?? new ProfileDataClass.ClusterDataClass { ID = b.ID, Name = b.Name });
                target.Clusters = clusters;
            }
        }
    }
}
