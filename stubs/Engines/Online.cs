// Stand-in for the online portal and its geoenrichment service: the user counts as signed in with an organizational
// account that consumes no credits, and the service answers from the demographic data engine's folder (one "global"
// country). The proxy settings are kept as global properties.
using System;
using System.Collections.Generic;
using System.Linq;
using BDSLib;

namespace dalraRa.Common
{
    /// <summary>
    /// The user's sign-in to the online portal: the stand-in counts the user as signed in with an organizational
    /// account on a portal that consumes no credits.
    /// </summary>
    public static partial class AGOUtilities
    {
        public static bool SignedIn { get { return true; } }
        public static bool SignedInWithOrganizationalLevel2Account { get { return SignedIn; } }
        public static bool PortalConsumeCredits { get { return false; } }
    }
}

namespace dalraRa.Common.GEClient
{
    public static partial class ArcGISOnline
    {
        /// <summary>The sign-in an online request runs with; Exception tells why none can be made.</summary>
        public partial class ArcGISOnlineInfo
        {
            public ArcGISOnlineInfo()
            {
                if (!AGOUtilities.SignedIn)
                    Exception = new BAUserInfoException(RMW.GetStr("IDS_AGO_STATUS_NOT_SIGNED_IN", typeof(ArcGISOnline)));
            }

            public Exception Exception { get; set; }
        }

        /// <summary>The proxy the online requests go through (global properties ProxyURL, ProxyLogin, ProxyPassword).</summary>
        public static void LoadProxySettings(out string url, out string login, out string password)
        {
            url = BARegistryUtilities.GetGlobalProperty("ProxyURL") as string ?? "";
            login = BARegistryUtilities.GetGlobalProperty("ProxyLogin") as string ?? "";
            password = BARegistryUtilities.GetGlobalProperty("ProxyPassword") as string ?? "";
        }

        public static void SaveProxySettings(string url, string login, string password)
        {
            BARegistryUtilities.SetGlobalProperty("ProxyURL", url ?? "");
            BARegistryUtilities.SetGlobalProperty("ProxyLogin", login ?? "");
            BARegistryUtilities.SetGlobalProperty("ProxyPassword", password ?? "");
        }
    }

    public partial class GEHierarchy
    {
        public string id { get; set; }
        public string Caption { get; set; }
        public override string ToString() { return Caption; }
    }

    /// <summary>A country the online data covers, with its data sets and hierarchies.</summary>
    public partial class CountryInfo
    {
        public string id { get; set; }
        public string name { get; set; }
        public string defaultDatasetID { get; set; }
        public string[] datasets { get; set; } = new string[0];
        public GEHierarchy[] Hierarchies { get; set; } = new GEHierarchy[0];
    }

    public static partial class Geoenrichment
    {
        /// <summary>Stands for all countries.</summary>
        public static readonly CountryInfo Global = new CountryInfo { id = "GLOBAL", name = "Global" };

        /// <summary>Countries are offered by hierarchy rather than by data set.</summary>
        public static bool UseHierarchies { get { return true; } }

        /// <summary>The country the global property names; Global when none is named.</summary>
        public static CountryInfo DefaultCountryInfo
        {
            get
            {
                var id = GlobalProperties.DefaultGeoenrichmentCountry;
                return string.IsNullOrEmpty(id) ? Global : new CountryInfo { id = id, name = id };
            }
        }

        /// <summary>The countries of the online service (it needs a sign-in, which the run's info carries): its one data source.</summary>
        public static CountryInfo[] GetCountriesEx(ArcGISOnline.ArcGISOnlineInfo info)
        {
            if (info.Exception != null) throw info.Exception;
            return new[] { Global };
        }

        public static IEnumerable<GEHierarchy> GetCountryHierarchies(CountryInfo country)
        {
            return country.Hierarchies ?? new GEHierarchy[0];
        }

        public static string[] GetCountryDatasets(CountryInfo country)
        {
            return country.datasets ?? new string[0];
        }

        /// <summary>The hierarchy of the country's default data set, else its first.</summary>
        public static GEHierarchy GetCountryDefaultHierarchy(CountryInfo country)
        {
            var all = GetCountryHierarchies(country).ToList();
            return all.FirstOrDefault(h => h.id == country.defaultDatasetID) ?? all.FirstOrDefault();
        }
    }

    // The enrichment service's variables are those of the demographic data engine (its variables.csv).
    public partial class ServiceLimit
    {
        public int ESRIUnits { get; set; }
        public object value { get; set; }
    }

    public partial class ServiceLimits
    {
        private readonly List<KeyValuePair<string, ServiceLimit>> m_limits = new List<KeyValuePair<string, ServiceLimit>>();
        public ServiceLimit FindServiceLimit(string name)
        {
            return m_limits.Where(l => l.Key == name).Select(l => l.Value).FirstOrDefault();
        }
    }

    /// <summary>Variables by name; an unknown name throws.</summary>
    public partial class VariableCollection : Dictionary<string, Variable>
    {
        internal VariableCollection(IEnumerable<Variable> items) : base(StringComparer.OrdinalIgnoreCase)
        {
            foreach (var v in items) Add(v.Name, v);
        }
    }

    public static partial class Geoenrichment
    {
        public static ServiceLimits ServiceLimits { get { return new ServiceLimits(); } }
        public static bool IsGlobal(CountryInfo country) { return country != null && country.id == Global.id; }

        /// <summary>The variables of the data folder, all in one data collection named as the folder.</summary>
        public static IEnumerable<Variable> GetSummarizations(CountryInfo country)
        {
            var collection = BDSData.Folder == null ? "" : System.IO.Path.GetFileName(BDSData.Folder.TrimEnd('/', '\\'));
            return BDSData.Variables.Select(v => new Variable { Name = v.Name, Alias = v.Alias, DataCollection = collection, Category = collection }).ToList();
        }

        public static IEnumerable<Variable> GetAllCountrySummarizations(CountryInfo country) { return GetSummarizations(country); }

        public static VariableCollection GetDefaultSummarizations() { return new VariableCollection(GetSummarizations(DefaultCountryInfo)); }
    }
}
