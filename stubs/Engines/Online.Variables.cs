// Stand-in for the online portal and its geoenrichment service: the portal's name and the variables of a country with the fields asked for.
using System.Collections.Generic;

namespace dalraRa.Common.GEClient
{
    public static partial class ArcGISOnline
    {
        public partial class ArcGISOnlineInfo
        {
            /// <summary>The portal signed in to: here the folder that stands in for it.</summary>
            public string Portal { get { return dalraRa.Common.Portal.PortalUtilities.ContentFolder; } }
        }
    }

    public static partial class Geoenrichment
    {
        /// <summary>The variables of the country; each carries all its fields here, whichever are asked for.</summary>
        public static IEnumerable<Variable> GetAllCountrySummarizations(CountryInfo country, string[] fields, bool includeHidden, bool includeCategories)
        {
            return GetAllCountrySummarizations(country);
        }
    }
}
