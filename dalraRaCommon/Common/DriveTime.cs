using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BACommonInterfacesLib;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    /// <summary>A restriction of a street network (a restriction attribute) and whether drive times obey it.</summary>
    public partial class BANetworkRestriction
    {
        public string Name { get; set; }
        public bool Value { get; set; }
    }

    /// <summary>
    /// The drive-time settings of one street network: which of its restrictions apply (global property group
    /// "DriveTimeSettings\&lt;network file name&gt;") and its speeds by road category, kept beside the network in
    /// "&lt;network&gt;.speeds" ("category=speed" lines, in the base speed unit).
    /// </summary>
    public partial class DriveTimeSettings
    {
        /// <summary>The decimals a speed is shown and compared with.</summary>
        public const int DecimalsNumber = 2;

        private readonly string m_network;
        private readonly List<BANetworkRestriction> m_restrictions = new List<BANetworkRestriction>();

        public DriveTimeSettings(string networkPath)
        {
            m_network = networkPath;
        }

        /// <summary>True once the speeds were edited and not yet written.</summary>
        public bool IsChanged { get; set; }

        /// <summary>The folder of the network, where its speed settings are.</summary>
        public string Directory { get { return Path.GetDirectoryName(m_network); } }

        private string Group { get { return @"DriveTimeSettings\" + Path.GetFileName(m_network); } }
        private string SpeedsFile { get { return m_network + ".speeds"; } }

        /// <summary>Reads the network's restrictions; each applies unless switched off.</summary>
        public void LoadSettings()
        {
            m_restrictions.Clear();
            var nd = NWDataset.Instance().OpenNADatasetByPath(m_network, Path.GetFileNameWithoutExtension(m_network));
            if (nd == null) return;
            var settings = BAPropertiesUtilities.GetDemoCalcSettings();
            for (int i = 0; i < nd.AttributeCount; i++)
            {
                var attribute = nd.get_Attribute(i);
                if (attribute.UsageType != esriNetworkAttributeUsageType.esriNAUTRestriction) continue;
                bool on;
                if (!bool.TryParse(settings.GetSubProperty(Group, attribute.Name) as string, out on)) on = true;
                m_restrictions.Add(new BANetworkRestriction { Name = attribute.Name, Value = on });
            }
        }

        public int RestrictionsCount { get { return m_restrictions.Count; } }
        public BANetworkRestriction GetRestriction(int index) { return m_restrictions[index]; }

        public void WriteSettings()
        {
            var settings = BAPropertiesUtilities.GetDemoCalcSettings();
            foreach (var r in m_restrictions)
                settings.SetSubProperty(Group, r.Name, r.Value.ToString());
        }

        /// <summary>The network's speeds (ListItemDouble: category, speed); null when it has none.</summary>
        public ArrayList ReadSpeedValues()
        {
            if (!File.Exists(SpeedsFile)) return null;
            var speeds = new ArrayList();
            foreach (var line in File.ReadAllLines(SpeedsFile).Where(l => l.Contains("=")))
            {
                var i = line.IndexOf('=');
                speeds.Add(new ListItemDouble(line.Substring(0, i).Trim(), double.Parse(line.Substring(i + 1), CultureInfo.InvariantCulture)));
            }
            return speeds;
        }

        public void WriteSpeedValues(ArrayList speeds)
        {
            File.WriteAllLines(SpeedsFile, speeds.Cast<ListItemDouble>().Select(s => s.Name + "=" + s.Value.ToString(CultureInfo.InvariantCulture)));
            IsChanged = false;
        }
    }

    /// <summary>The street network drive times use: the "StreetsNetwork" property of the data set (else global).</summary>
    public partial class NWDataset
    {
        public static NWDataset Instance()
        {
            return new NWDataset();
        }

        public INetworkDataset NetworkDataset
        {
            get
            {
                var set = DatasetUtilities.IsDatasetAvailable ? BAPropertiesUtilities.GetCurrentDatasetProperties() : BAPropertiesUtilities.GetBAGlobalProperties();
                var path = set.GetProperty("StreetsNetwork") as string;
                return OpenNADatasetByPath(path, Path.GetFileNameWithoutExtension(path ?? ""));
            }
        }

        /// <summary>The network dataset at the path; null when there is none.</summary>
        public INetworkDataset OpenNADatasetByPath(string path, string name)
        {
            return NetworkDatasetClass.Open(path);
        }
    }

    /// <summary>A way to compute drive times: the solver that runs it and whether it follows the street hierarchy.</summary>
    public partial class ServiceAreaAlgorithm
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string SolverID { get; set; }
        public bool UseStreetHierarchy { get; set; }
        public bool SupportsTraversedStreets { get { return BAServiceAreaSolversFactory.GetSolver(SolverID)?.SupportTraversedStreets ?? false; } }
    }

    /// <summary>The drive-time solvers of the product and the algorithms they offer.</summary>
    public partial class BAServiceAreaSolversFactory
    {
        /// <summary>The host's network analysis (its service area solver): donuts, breaks of each store and areas without overlap.</summary>
        private class SolverInfo : IServiceAreaSolverInfo, IServiceAreaSolver, IServiceAreaSolver2, IServiceAreaSolver3
        {
            public string SolverID { get; set; }
            public bool SupportTraversedStreets { get { return false; } }
            public bool SupportAdditionalTraversedAttributes { get { return false; } }
            public bool SupportDetailedBorders { get { return false; } }
            public bool SupportNonOverlappedAreas { get { return true; } }
            public bool SupportDonuts { get { return true; } }
            public bool SupportBreaks { get { return true; } }
            public bool IsSupportedDatasetType(esriNetworkDatasetType type) { return true; }
        }

        public const string NetworkSolverID = "Network Analyst";

        public static IEnumerable<IServiceAreaSolverInfo> Solvers
        {
            get { yield return new SolverInfo { SolverID = NetworkSolverID }; }
        }

        public static string DefaultAlgorithm { get { return "NetworkAnalyst"; } }

        /// <summary>Drive times can be built when the data set names a street network that opens.</summary>
        public static bool CanBuildDriveTime()
        {
            return NWDataset.Instance().NetworkDataset != null && Solvers.Any();
        }

        /// <summary>The algorithms; the one that follows the street hierarchy only when the network has one.</summary>
        public static IEnumerable<ServiceAreaAlgorithm> GetAllAlgorithms(bool hierarchyAvailable, bool onlineOnly)
        {
            if (onlineOnly) yield break;
            yield return new ServiceAreaAlgorithm { Name = "NetworkAnalyst", Alias = "Network Analyst", SolverID = NetworkSolverID };
            if (hierarchyAvailable)
                yield return new ServiceAreaAlgorithm { Name = "NetworkAnalystHierarchy", Alias = "Network Analyst (street hierarchy)", SolverID = NetworkSolverID, UseStreetHierarchy = true };
        }
    }

    /// <summary>The time of day drive times are computed for: whether it applies, the time and the day of the week.</summary>
    public partial class TimeOfDayOptions
    {
        public static readonly string[] NamesOfPropeties = { "UseTimeOfDay", "TimeOfDay", "DayOfWeek" };

        public bool Use { get; set; }
        public TimeSpan Time { get; set; } = new TimeSpan(8, 0, 0);
        public DayOfWeek Day { get; set; } = DayOfWeek.Monday;

        public static TimeOfDayOptions FromProperties(IDictionary<string, object> properties)
        {
            var options = new TimeOfDayOptions();
            object v;
            bool use;
            TimeSpan time;
            DayOfWeek day;
            if (properties.TryGetValue("UseTimeOfDay", out v) && bool.TryParse(v.ToString(), out use)) options.Use = use;
            if (properties.TryGetValue("TimeOfDay", out v) && TimeSpan.TryParse(v.ToString(), CultureInfo.InvariantCulture, out time)) options.Time = time;
            if (properties.TryGetValue("DayOfWeek", out v) && Enum.TryParse(v.ToString(), out day)) options.Day = day;
            return options;
        }

        public IEnumerable<KeyValuePair<string, object>> Properties
        {
            get
            {
                yield return new KeyValuePair<string, object>("UseTimeOfDay", Use.ToString());
                yield return new KeyValuePair<string, object>("TimeOfDay", Time.ToString(@"hh\:mm", CultureInfo.InvariantCulture));
                yield return new KeyValuePair<string, object>("DayOfWeek", Day.ToString());
            }
        }
    }
}
