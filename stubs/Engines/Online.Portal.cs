// Stand-in for the online portal's content: what is shared to the portal is kept in a local folder (the global
// property "PortalContentDir", by default "dalraRa Portal" in the user's documents), one sub-folder per item (its ID)
// holding the item's resources; the signed-in user is the user of this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using dalraRa.Common.Portal.CommonAuxiliaryClasses;

namespace dalraRa.Common
{
    public static partial class AGOUtilities
    {
        public static string AGOUserName { get { return Environment.UserName; } }

        /// <summary>The user is always signed in here, so an attempt succeeds.</summary>
        public static bool AttemptSignIn(object owner, bool interactive) { return SignedIn; }
    }
}

namespace dalraRa.Common.Portal
{
    public static partial class PortalUtilities
    {
        /// <summary>The local folder that keeps what is shared to the portal.</summary>
        public static string ContentFolder
        {
            get { return DataCollectionHelper.PortalContentFolder; }
        }

        /// <summary>The shared data collections (the items of the content folder), only those asked for when some are named.</summary>
        public static Task<IEnumerable<UserItem>> SearchSharedDataCollectionsAsync(IEnumerable<string> selected, dalraRa.Shared.SearchParameters parameters)
        {
            var ids = new HashSet<string>(selected ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return Task.Run(() =>
            {
                var folder = ContentFolder;
                if (!Directory.Exists(folder)) return Enumerable.Empty<UserItem>();
                return (IEnumerable<UserItem>)new DirectoryInfo(folder).GetDirectories()
                    .Where(d => ids.Count == 0 || ids.Contains(d.Name))
                    .Select(d => new UserItem { id = d.Name, title = d.Name, owner = AGOUtilities.AGOUserName, modified = d.LastWriteTimeUtc.Ticks.ToString() })
                    .Where(i => string.IsNullOrEmpty(parameters == null ? null : parameters.Owner) || i.owner == parameters.Owner)
                    .ToList();
            });
        }
    }
}

namespace dalraRa.Common.Portal.CommonAuxiliaryClasses
{
    public partial class UserItem
    {
        public string id { get; set; }
        public string title { get; set; }
        public string owner { get; set; }
        public string modified { get; set; }
    }
}

namespace dalraRa.Common.Portal.ManagingYourOrganization
{
    public static partial class Content
    {
        public partial class Resource
        {
            public string resource { get; set; }
        }

        public partial class Resources
        {
            public Resource[] resources { get; set; }
        }

        /// <summary>The files of the item's folder.</summary>
        public static Task<Resources> ItemResourcesAsync(string itemID)
        {
            return Task.Run(() =>
            {
                var dir = Path.Combine(PortalUtilities.ContentFolder, itemID);
                var files = Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
                return new Resources { resources = files.Select(f => new Resource { resource = Path.GetFileName(f) }).ToArray() };
            });
        }
    }
}

namespace dalraRa.Shared
{
    public partial class SearchParameters
    {
        public SearchParameters(string owner) { Owner = owner; }
        public string Owner { get; private set; }
    }
}

namespace dalraRa.Portal
{
    /// <summary>The product's publishing to the portal.</summary>
    internal static class PortalNamespace { }
}
