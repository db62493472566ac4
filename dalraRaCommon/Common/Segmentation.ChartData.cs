/*
 * Turns the profiles of SegChartData into chart points and writes them to chartdata.xml, reads
 * chart preferences from XML, and adds one-argument overloads and interface bridges to other
 * partial types. ComputePoints takes each profile's segment shares from Shares. It compares each
 * share with the base profile's share for the same segment code to get an index, and finds the
 * target holding that segment through TargetOf. Serialize calls ComputePoints before writing, so
 * the file holds points for the profiles set at that moment.
 */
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

        public List<ChartPoint> Points = new List<ChartPoint>();

        /// <summary>Computes the chart's points and writes the chart data (chartdata.xml) into the folder.</summary>
        public void Serialize(string directory)
        {
            // Points is replaced, not appended to, so a second call does not double the chart.
            Points = ComputePoints();
            SerializeToFile(Path.Combine(directory, ChartDataFileName));
        }

        /// <summary>For each segment of each profile: its share of the profile (%) and its index (its share over its share of the base profile, times 100).</summary>
        public List<ChartPoint> ComputePoints()
        {
            var points = new List<ChartPoint>();
            var baseShares = Shares(PreviewData.BaseProfile);
            // Profiles here exclude the base, so a point's Profile is p + 1, leaving 0 for the
            // base profile.
            for (int p = 0; p < PreviewData.Profiles.Length; p++)
            {
                foreach (var share in Shares(PreviewData.Profiles[p]))
                {
                    double basePercent;
                    // A segment the base lacks leaves basePercent at 0 and gets index 0.
                    baseShares.TryGetValue(share.Key, out basePercent);
                    // Shares was built from these same clusters, so a matching code is found; with
                    // repeated codes, the first cluster supplies the ID and name.
                    var cluster = PreviewData.Profiles[p].Clusters.Cast<ProfileDataClass.ClusterDataClass>().First(c => c.ID == share.Key);
                    // Example: a segment with 20% of its profile and 10% of the base gets Index
                    // 200.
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
            // Counts become percentages of the profile's total, so counts 30 and 70 give 30 and
            // 70; all-zero counts give 0 for every segment.
            double total = clusters.Sum(c => (double)c.Count);
            foreach (var c in clusters)
                shares[c.ID] = total > 0 ? c.Count / total * 100 : 0;
            return shares;
        }

        private string TargetOf(string clusterID)
        {
            // Without a target group every point's Target is empty; otherwise the first target
            // listing the code wins.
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
                // A missing ShowLabels attribute means false.
                var preferences = new ChartPreferences { ShowLabels = (bool?)root.Attribute("ShowLabels") ?? false };
                string[] lines = ((string)root.Attribute("TrendLines") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // Entries past TrendLinesCount are ignored, and a shorter list leaves the
                // remaining trend lines as the constructor set them. A word that is not true or
                // false throws, and the method then returns null.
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

    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            /// <summary>
            /// Wraps the single argument in an array for the overload that takes several.
            /// </summary>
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
        public partial class StaticImageInfo : esriBA.BAInterfaces.IImageInfo2 { }
        public partial class StaticImageCollection : esriBA.BAInterfaces.IImageInfos2 { }
    }
}

namespace esriBA.BAInterfaces
{
    public partial interface IImageInfos2 : global::BAInterfaces.IImageInfos2 { }
    public partial interface IImageInfo2 : global::BAInterfaces.IImageInfo2 { }
    /// <summary>
    /// Each of these interfaces inherits the like-named interface of the global BAInterfaces
    /// namespace and adds nothing.
    /// </summary>
    public interface IBAReportsAdds : global::BAInterfaces.IBAReportsAdds { }
}
