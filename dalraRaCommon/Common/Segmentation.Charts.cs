using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BAInterfaces;
using ESRI.ArcGIS.esriSystem;

namespace BAInterfaces
{
    /// <summary>An image of a report template, filled by the tool with the picture of a file stream.</summary>
    public partial interface IImageInfo2
    {
        string Name { get; }
        IStream BitmapStream { get; set; }
    }

    public partial interface IImageInfos2
    {
        /// <summary>The image of that name, null when the template has none.</summary>
        IImageInfo2 GetByName(string name);
    }

    public partial interface IReportTemplateMetadata2
    {
        /// <summary>The images the template places (each &lt;StaticImage Name=""/&gt; of its metadata).</summary>
        IImageInfos2 StaticImages { get; }
    }
}

namespace dalraRa.Common
{
    public partial class ReportTemplateMetadata : IReportTemplateMetadata2
    {
        private StaticImageCollection m_staticImages;

        public IImageInfos2 StaticImages
        {
            get
            {
                if (m_staticImages == null)
                {
                    m_staticImages = new StaticImageCollection();
                    string file = Path.Combine(FolderPath ?? "", MetadataFileName);
                    if (File.Exists(file))
                        foreach (var e in System.Xml.Linq.XDocument.Load(file).Root.Elements("StaticImage"))
                            m_staticImages.Add(new StaticImageInfo { Name = (string)e.Attribute("Name"), Width = (double?)e.Attribute("Width") ?? 0,
                                Height = (double?)e.Attribute("Height") ?? 0, FileName = (string)e.Attribute("FileName") });
                }
                return m_staticImages;
            }
        }

        /// <summary>The files of the static images given a picture.</summary>
        public string[] StaticImageFiles
        {
            get { return m_staticImages == null ? new string[0] : m_staticImages.Select(i => i.BitmapStream as FileStreamClass).Where(f => f != null).Select(f => f.FileName).ToArray(); }
        }

        public partial class StaticImageInfo : IImageInfo2
        {
            public string Name { get; set; }
            public IStream BitmapStream { get; set; }
        }

        public partial class StaticImageCollection : System.Collections.Generic.List<StaticImageInfo>, IImageInfos2
        {
            public IImageInfo2 GetByName(string name)
            {
                return this.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        public partial class ReportVariableInfo : ReportVariable { }
    }

    /// <summary>A report variable of a template: its name and the text the tool gives it.</summary>
    public partial class ReportVariable
    {
        public string Name { get; set; }
        public string Text { get; set; }
    }

    public partial class ProfileDataClass
    {
        /// <summary>The profile as the XML of its file.</summary>
        public string GetAsXML()
        {
            using (var w = new StringWriter())
            {
                new XmlSerializer(typeof(ProfileDataClass)).Serialize(w, this);
                return w.ToString();
            }
        }
    }

    /// <summary>The chart data: the system, the base profile (0) and the other profiles, and the target group shown.</summary>
    public partial class SegChartData
    {
        public string SegmentationSystem;
        public TargetGroupDataClass TargetGroup;

        public SegChartData() { }

        public SegChartData(string segmentationSystem)
        {
            SegmentationSystem = segmentationSystem;
        }

        public void SetProfile(int index, ProfileDataClass profile)
        {
            if (index == 0) { PreviewData.BaseProfile = profile; return; }
            var profiles = PreviewData.Profiles.ToList();
            while (profiles.Count < index) profiles.Add(null);
            profiles[index - 1] = profile;
            PreviewData.Profiles = profiles.ToArray();
        }

        public void SetTargetGroup(TargetGroupDataClass targetGroup)
        {
            TargetGroup = targetGroup;
        }
    }

    public static partial class XMLUtilities
    {
        public static void SerializeToFile(object value, string file)
        {
            using (var w = File.CreateText(file)) new XmlSerializer(value.GetType()).Serialize(w, value);
        }
    }

    public static partial class RMW
    {
        /// <summary>The plural customer alias with a capital first letter.</summary>
        public static string UPluralCustomerAlias
        {
            get { string a = PluralCustomerAlias ?? ""; return a.Length == 0 ? a : char.ToUpper(a[0]) + a.Substring(1); }
        }
    }
}
