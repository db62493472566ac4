using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace dalraRa.Common
{
    public partial class SegChartData
    {
        public const string ChartDataFileName = "chartdata.xml";

        /// <summary>A segment of a profile as the chart shows it: its share of the profile and its index against the base profile.</summary>
        public class ChartPoint
        {
            public int Profile;
            public string ID;
            public string Name;
            /// <summary>The target of the target group that holds the segment, empty if none does.</summary>
            public string Target;
            [XmlAttribute] public double Percent;
            [XmlAttribute] public double Index;
        }

        public string SegmentationSystem;
        public TargetGroupDataClass TargetGroup;
        public List<ChartPoint> Points = new List<ChartPoint>();

        public SegChartData() { }

        public SegChartData(string segmentationSystem) { SegmentationSystem = segmentationSystem; }

        /// <summary>Slot 0 is the base profile, slots 1 and on the profiles shown against it.</summary>
        public void SetProfile(int index, ProfileDataClass profile)
        {
            if (index == 0) { PreviewData.BaseProfile = profile; return; }
            if (PreviewData.Profiles.Length < index)
            {
                var profiles = PreviewData.Profiles;
                Array.Resize(ref profiles, index);
                PreviewData.Profiles = profiles;
            }
            PreviewData.Profiles[index - 1] = profile;
        }

        public void SetTargetGroup(TargetGroupDataClass targetGroup) { TargetGroup = targetGroup; }

        /// <summary>Computes the chart's points and writes the chart data (chartdata.xml) into the folder.</summary>
        public void Serialize(string directory)
        {
            Points = ComputePoints();
            SerializeToFile(Path.Combine(directory, ChartDataFileName));
        }

        /// <summary>For each segment of each profile: its share of the profile (%) and its index (its share over its share of the base profile, times 100).</summary>
        public List<ChartPoint> ComputePoints()
        {
            var points = new List<ChartPoint>();
            var baseShares = Shares(PreviewData.BaseProfile);
            for (int p = 0; p < PreviewData.Profiles.Length; p++)
            {
                foreach (var share in Shares(PreviewData.Profiles[p]))
                {
                    double basePercent;
                    baseShares.TryGetValue(share.Key, out basePercent);
                    var cluster = PreviewData.Profiles[p].Clusters.Cast<ProfileDataClass.ClusterDataClass>().First(c => c.ID == share.Key);
                    points.Add(new ChartPoint
                    {
                        Profile = p + 1,
                        ID = cluster.ID,
                        Name = cluster.Name,
                        Target = TargetOf(cluster.ID),
                        Percent = share.Value,
                        Index = basePercent > 0 ? share.Value / basePercent * 100 : 0,
                    });
                }
            }
            return points;
        }

        private static Dictionary<string, double> Shares(ProfileDataClass profile)
        {
            var shares = new Dictionary<string, double>();
            if (profile == null) return shares;
            var clusters = profile.Clusters.Cast<ProfileDataClass.ClusterDataClass>().ToList();
            double total = clusters.Sum(c => (double)c.Count);
            foreach (var c in clusters)
                shares[c.ID] = total > 0 ? c.Count / total * 100 : 0;
            return shares;
        }

        private string TargetOf(string clusterID)
        {
            if (TargetGroup == null) return "";
            var target = TargetGroup.Targets.Cast<TargetGroupDataClass.TargetInfo>()
                .FirstOrDefault(t => t.Clusters.Cast<TargetGroupDataClass.ClusterInfo>().Any(c => c.ClusterCode == clusterID));
            return target == null ? "" : target.Name;
        }
    }

    public partial class ChartPreferences
    {
        /// <summary>
        /// The preferences of the file: &lt;ChartPreferences ShowLabels="true|false" TrendLines="true,true,false,true"/&gt;;
        /// null when there is no such file or it cannot be read.
        /// </summary>
        public static ChartPreferences DeserializeFromXml(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            try
            {
                XElement root = XDocument.Load(file).Root;
                var preferences = new ChartPreferences { ShowLabels = (bool?)root.Attribute("ShowLabels") ?? false };
                string[] lines = ((string)root.Attribute("TrendLines") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < lines.Length && i < preferences.TrendLinesCount; i++)
                    preferences.SetTrendLineShow(i, bool.Parse(lines[i].Trim()));
                return preferences;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public static partial class RMW
    {
        /// <summary>The plural customer alias, its first letter a capital.</summary>
        public static string UPluralCustomerAlias
        {
            get
            {
                string alias = PluralCustomerAlias;
                return string.IsNullOrEmpty(alias) ? alias : char.ToUpper(alias[0]) + alias.Substring(1);
            }
        }
    }

    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            public void SetBadParameter(string name, int messageCode, string arg)
            {
                SetBadParameter(name, messageCode, new object[] { arg });
            }

            public void SetWarningParameter(string name, int messageCode, string arg)
            {
                SetWarningParameter(name, messageCode, new object[] { arg });
            }
        }
    }

    public partial class BAExtension : esriBA.BAInterfaces.IBAReportsAdds { }

    public partial class ReportTemplateMetadata
    {
        private StaticImageInfos m_staticImages;

        /// <summary>The template's static images: &lt;Image Name=""/&gt; elements of its metadata.xml, each bound to a file by the tool.</summary>
        public StaticImageInfos StaticImages
        {
            get
            {
                if (m_staticImages == null)
                {
                    m_staticImages = new StaticImageInfos();
                    string file = FolderPath == null ? null : Path.Combine(FolderPath, MetadataFileName);
                    if (file != null && File.Exists(file))
                        foreach (XElement image in XDocument.Load(file).Root.Elements("Image"))
                            m_staticImages.Add(new StaticImageInfo { Name = (string)image.Attribute("Name") });
                }
                return m_staticImages;
            }
        }

        /// <summary>The static images bound to a file, as the report file lists its images.</summary>
        internal IEnumerable<XElement> StaticImageElements()
        {
            return StaticImages.Where(i => i.BitmapStream is ESRI.ArcGIS.esriSystem.FileStreamClass)
                .Select(i => new XElement("Image", new XAttribute("Name", i.Name ?? ""), new XAttribute("FileName", ((ESRI.ArcGIS.esriSystem.FileStreamClass)i.BitmapStream).FileName)));
        }

        public class StaticImageInfo : esriBA.BAInterfaces.IImageInfo2
        {
            public string Name { get; set; }
            public ESRI.ArcGIS.esriSystem.IStream BitmapStream { get; set; }
        }

        public class StaticImageInfos : List<StaticImageInfo>, esriBA.BAInterfaces.IImageInfos2
        {
            public object GetByName(string name)
            {
                return this.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}

namespace BAInterfaces
{
    /// <summary>The static images of a report template, by name.</summary>
    public partial interface IImageInfos2
    {
        object GetByName(string name);
    }

    /// <summary>A static image of a report template: the stream (file) it shows.</summary>
    public partial interface IImageInfo2
    {
        ESRI.ArcGIS.esriSystem.IStream BitmapStream { get; set; }
    }
}

namespace esriBA.BAInterfaces
{
    public partial interface IImageInfos2 : global::BAInterfaces.IImageInfos2 { }
    public partial interface IImageInfo2 : global::BAInterfaces.IImageInfo2 { }
    public interface IBAReportsAdds : global::BAInterfaces.IBAReportsAdds { }
}
