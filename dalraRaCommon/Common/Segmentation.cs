using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BACommonInterfacesLib;

namespace dalraRa.Common
{
    /// <summary>
    /// The segmentation of the current data set, read from its "Segmentation" task: the segments ("Clusters", a
    /// code each with the segment name as caption), the bases ("Bases": the segment-code field "DomCodeField" and
    /// the prefix "FieldPrefix" of the count field of each segment) and the levels ("Levels": "LayerName",
    /// "CompatibleLayers" separated by ';'). A missing task gives no segments.
    /// </summary>
    public partial class SegmentationTask
    {
        private readonly IDSTask m_task;

        public struct ClusterInfo
        {
            public string ClusterID;
            public string ClusterName;
        }

        public struct SegmentationLevelInfo
        {
            public string Name;
            public string LayerName;
            public string[] CompatibleLayerIDs;
        }

        public SegmentationTask(IDSTask task) : this(task, true) { }

        /// <param name="useFilter">Whether the data set's segment filter applies (it has none here).</param>
        public SegmentationTask(IDSTask task, bool useFilter)
        {
            m_task = task;
        }

        /// <summary>The name of the current data set's segmentation system, "" without one.</summary>
        public static string SegmentationSystem
        {
            get
            {
                var dataset = DatasetUtilities.CurrentDataset;
                var task = dataset == null ? null : dataset.Tasks.FindTaskByID("Segmentation");
                return task == null ? "" : task.SimpleProperties.GetValueByName("SegmentationSystem") ?? "";
            }
        }

        public bool FilterOn { get { return false; } }
        public string[] GetFilterIDs() { return new string[0]; }

        /// <summary>The code of the segment of units that have none, null when the data set names none.</summary>
        public string UnclassifiedSegment
        {
            get { return m_task == null ? null : m_task.SimpleProperties.GetValueByName("UnclassifiedSegment"); }
        }

        private IEnumerable<IDSComplexProperty> Items(string arrayName)
        {
            var array = m_task == null ? null : m_task.ArrayProperties.GetPropertyByName(arrayName);
            for (int i = 0; array != null && i < array.Count; i++)
                yield return array.GetProperty(i);
        }

        public ClusterInfo[] ClusterInfos
        {
            get { return Items("Clusters").Select(c => new ClusterInfo { ClusterID = c.Name, ClusterName = c.Caption }).ToArray(); }
        }

        public string[] GetClusters()
        {
            return ClusterInfos.Select(c => c.ClusterID).ToArray();
        }

        /// <summary>The segment of the code; a code the segmentation does not have is an error.</summary>
        public ClusterInfo GetClusterInfo(string clusterID)
        {
            foreach (var info in ClusterInfos)
                if (info.ClusterID == clusterID) return info;
            throw new BAException("Unknown segment code: " + clusterID);
        }

        public SegmentationLevelInfo[] GetSegmentationLevels()
        {
            return Items("Levels").Select(l => new SegmentationLevelInfo
            {
                Name = l.Name,
                LayerName = l.SimpleProperties.GetValueByName("LayerName") ?? l.Name,
                CompatibleLayerIDs = (l.SimpleProperties.GetValueByName("CompatibleLayers") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries),
            }).ToArray();
        }

        private string BaseProperty(string segBase, string name)
        {
            var b = Items("Bases").FirstOrDefault(i => i.Name == segBase);
            return b == null ? null : b.SimpleProperties.GetValueByName(name);
        }

        /// <summary>The field of the base holding each unit's segment code, "" when the base has none.</summary>
        public string GetDominantCodeField(string segBase)
        {
            return BaseProperty(segBase, "DomCodeField") ?? "";
        }

        /// <summary>The field of the base counting the segment in each unit.</summary>
        public string GetFieldNameFromBaseProfile(string clusterID, string segBase)
        {
            return (BaseProperty(segBase, "FieldPrefix") ?? "") + clusterID;
        }

        public string[] GetFieldsNames(string segBase, string[] clusterIDs)
        {
            return clusterIDs.Select(c => GetFieldNameFromBaseProfile(c, segBase)).ToArray();
        }
    }

    /// <summary>What a saved segmentation item (profile, target group) records of itself.</summary>
    public abstract class SessionParameters
    {
        public const string MetadataFileName = "metadata.xml";

        /// <summary>The item's name: its folder's name.</summary>
        [XmlIgnore]
        public string Name { get; set; }
        public string Comments { get; set; }
        /// <summary>The segmentation system the item was made for.</summary>
        public string SegmentationSystem { get; set; }

        protected static T Read<T>(string file) where T : class
        {
            if (!File.Exists(file)) return null;
            using (var reader = File.OpenText(file))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        protected static void Write(object o, string file)
        {
            using (var writer = File.CreateText(file))
                new XmlSerializer(o.GetType()).Serialize(writer, o);
        }
    }

    /// <summary>
    /// A segmentation profile, kept as a folder: metadata.xml (this) and profile.xml (the counts and shares per
    /// segment).
    /// </summary>
    public class SegProfileMetadataClass : SessionParameters
    {
        public const string ProfileFileName = "profile.xml";

        public SegProfileMetadataClass() { }
        public SegProfileMetadataClass(string segmentationSystem) { SegmentationSystem = segmentationSystem; }

        [XmlIgnore]
        public ProfileDataClass ProfileData = new ProfileDataClass();

        /// <summary>Writes the profile into the folder; gives the files written.</summary>
        public List<object> Serialize(string directory)
        {
            var meta = Path.Combine(directory, MetadataFileName);
            var data = Path.Combine(directory, ProfileFileName);
            Write(this, meta);
            ProfileData.SerializeToFile(data);
            return new List<object> { meta, data };
        }

        /// <summary>The profile of the folder, null when the folder holds none.</summary>
        public static SegProfileMetadataClass Deserialize(string directory)
        {
            var meta = Read<SegProfileMetadataClass>(Path.Combine(directory, MetadataFileName));
            if (meta == null) return null;
            meta.Name = Path.GetFileName(directory.TrimEnd('/', '\\'));
            meta.ProfileData = ProfileDataClass.DeserializeProfile(directory) ?? new ProfileDataClass();
            return meta;
        }
    }

    /// <summary>The counts of a profile: for each segment its customers, their volume and its share (weight).</summary>
    public partial class ProfileDataClass
    {
        public class ClusterDataClass
        {
            public string ID;
            public string Name;
            public long Count;
            public double VolumeInfo;
            public double Weight;

            public ClusterDataClass Clone() { return (ClusterDataClass)MemberwiseClone(); }
        }

        /// <summary>The segmentation base the profile counts in.</summary>
        public string Base;
        public bool HasVolumetricData;
        [XmlArrayItem(typeof(ClusterDataClass))]
        public ArrayList Clusters = new ArrayList();

        public void SerializeToFile(string file) { using (var w = File.CreateText(file)) new XmlSerializer(typeof(ProfileDataClass)).Serialize(w, this); }

        public static ProfileDataClass DeserializeFromFile(string file)
        {
            if (!File.Exists(file)) return null;
            using (var r = File.OpenText(file)) return (ProfileDataClass)new XmlSerializer(typeof(ProfileDataClass)).Deserialize(r);
        }

        /// <summary>The profile data of a profile folder.</summary>
        public static ProfileDataClass DeserializeProfile(string directory)
        {
            return DeserializeFromFile(Path.Combine(directory, SegProfileMetadataClass.ProfileFileName));
        }
    }

    /// <summary>A target group: named targets, each a list of chosen segments.</summary>
    public partial class TargetGroupDataClass
    {
        public class ClusterInfo
        {
            public string ClusterCode;
            public string ClusterName;
        }

        public class TargetInfo
        {
            public string Name;
            public string TargetName { get { return Name; } }
            [XmlArrayItem(typeof(ClusterInfo))]
            public ArrayList Clusters = new ArrayList();
        }

        [XmlArrayItem(typeof(TargetInfo))]
        public ArrayList Targets = new ArrayList();

        public static TargetGroupDataClass DeserializeFromFile(string file)
        {
            return XMLUtilities.DeserializeFromXml(File.ReadAllText(file), typeof(TargetGroupDataClass)) as TargetGroupDataClass;
        }
    }

    /// <summary>A target group, kept as a folder: metadata.xml (this) and targetgroup.xml (its targets).</summary>
    public class TargetGroupMetadataClass : SessionParameters
    {
        public const string TargetGroupFileName = "targetgroup.xml";

        public TargetGroupMetadataClass() { }
        public TargetGroupMetadataClass(string segmentationSystem) { SegmentationSystem = segmentationSystem; }

        [XmlIgnore]
        public TargetGroupDataClass TargetGroupData = new TargetGroupDataClass();
        /// <summary>The file of the targets.</summary>
        [XmlIgnore]
        public string TargetGroupFile { get; set; }

        public List<object> Serialize(string directory)
        {
            var meta = Path.Combine(directory, MetadataFileName);
            TargetGroupFile = Path.Combine(directory, TargetGroupFileName);
            Write(this, meta);
            Write(TargetGroupData, TargetGroupFile);
            return new List<object> { meta, TargetGroupFile };
        }

        /// <summary>The target group of the folder, null when the folder holds none.</summary>
        public static TargetGroupMetadataClass Deserialize(string directory)
        {
            var meta = Read<TargetGroupMetadataClass>(Path.Combine(directory, MetadataFileName));
            if (meta == null) return null;
            meta.Name = Path.GetFileName(directory.TrimEnd('/', '\\'));
            meta.TargetGroupFile = Path.Combine(directory, TargetGroupFileName);
            meta.TargetGroupData = File.Exists(meta.TargetGroupFile) ? TargetGroupDataClass.DeserializeFromFile(meta.TargetGroupFile) : new TargetGroupDataClass();
            return meta;
        }
    }

    /// <summary>The data of a segmentation chart: the profiles it shows beside their base profile.</summary>
    public partial class SegChartData
    {
        public class PreviewDataClass
        {
            public ProfileDataClass BaseProfile;
            public ProfileDataClass[] Profiles = new ProfileDataClass[0];
        }

        public PreviewDataClass PreviewData = new PreviewDataClass();

        public static SegChartData DeserializeFromFile(string file)
        {
            return XMLUtilities.DeserializeFromXml(File.ReadAllText(file), typeof(SegChartData)) as SegChartData;
        }

        public void SerializeToFile(string file)
        {
            using (var w = File.CreateText(file)) new XmlSerializer(typeof(SegChartData)).Serialize(w, this);
        }
    }

    public static partial class XMLUtilities
    {
        public static object DeserializeFromXml(string xml, Type type)
        {
            using (var reader = new StringReader(xml))
                return new XmlSerializer(type).Deserialize(reader);
        }
    }

    /// <summary>The numbers of the segmentation tools' messages.</summary>
    public static partial class ErrorConstants
    {
        public const int ERROR_NO_DATASET_SELECTED = 80184;
        public const int ERROR_TASKS_IS_NULL = 80185;
        public const int IDc_String_ERROR_SEGMENTATION_TASK_NOT_FOUND = 80187;
        public const int IDc_String_ERROR_SEG_LAYER_NOT_SET = 80188;
        public const int IDc_String_ERROR_NO_DOM_CODE_FIELD = 80195;
        public const int IDc_ERROR_NO_CUSTOMERS = 80196;
        public const int IDc_ERROR_NO_SEGMENTATION_FEATURES = 80197;
        public const int IDc_ERROR_COMPUTING_SEG_PROFILE_NO_SEG_FEATURES = 80194;
    }

    /// <summary>The base of the segmentation tools.</summary>
    public abstract class BaseSegmentationGPFunction : BaseGPFunction
    {
    }

    public static partial class IOUtilities
    {
        /// <summary>A folder in the parent named after the base name that does not exist or is empty.</summary>
        public static string GetFreeEmptyFolder(string parent, string baseName)
        {
            string path = Path.Combine(parent, baseName);
            for (int i = 1; Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any(); i++) path = Path.Combine(parent, baseName + " " + i);
            return path;
        }
    }
}
