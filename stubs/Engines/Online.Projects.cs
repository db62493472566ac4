// Stand-in for the online portal's groups and the administration of its hosted feature services: a group is a file
// "<ID>.group" (key=value lines) in the local portal content folder; a hosted feature service's definition (its layers,
// tables, relationships and properties) is the JSON file "FeatureServer.json" in its item folder. Also the product's
// project helper over them (a project is a group and a folder of the user's content, both named after the project).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using dalraRa.Common.Portal.CommonAuxiliaryClasses;
using dalraRa.Common.Portal.ManagingYourOrganization;

namespace dalraRa.Common.Portal.CommonAuxiliaryClasses
{
    public partial class ShareParameters
    {
        public ShareParameters(bool isPublic, bool isOrg, string[] groups) : this(groups, isOrg) { IsPublic = isPublic; }

        public bool IsPublic { get; private set; }
    }

    /// <summary>An error the portal answers with.</summary>
    public partial class PortalError
    {
        public int code { get; set; }
        public string message { get; set; }
        public override string ToString() { return code + ": " + message; }
    }

    public partial class GroupResult
    {
        public bool success { get; set; }
        public PortalGroup group { get; set; }
    }
}

namespace dalraRa.Common.Portal.ManagingYourOrganization
{
    public static partial class Community
    {
        private static string GroupFile(string groupID) { return Path.Combine(PortalUtilities.ContentFolder, groupID + ".group"); }

        /// <summary>A new group of the signed-in user; a title that a group of the user has already is refused.</summary>
        public static Task<GroupResult> CreateGroupAsync(string title)
        {
            return Task.Run(() =>
            {
                var folder = Directory.CreateDirectory(PortalUtilities.ContentFolder).FullName;
                if (string.IsNullOrWhiteSpace(title) || Directory.GetFiles(folder, "*.group")
                        .Any(f => File.ReadAllLines(f).Contains("title=" + title)))
                    return new GroupResult { success = false };
                var group = new PortalGroup { id = Guid.NewGuid().ToString("N"), title = title };
                File.WriteAllLines(GroupFile(group.id), new[] { "title=" + title, "owner=" + AGOUtilities.AGOUserName });
                return new GroupResult { success = true, group = group };
            });
        }

        public static Task<PortalResult> DeleteGroupAsync(string groupID)
        {
            return Task.Run(() =>
            {
                var exists = File.Exists(GroupFile(groupID));
                if (exists) File.Delete(GroupFile(groupID));
                return new PortalResult { id = groupID, success = exists };
            });
        }
    }

    public static partial class Content
    {
        public static Task<UserItem> ItemAsync(string itemID) { return dalraRa.Common.ManagingYourOrganization.Content.ItemAsync(itemID); }

        public static Task<PortalResult> MoveItemAsync(string itemID, string folder) { return dalraRa.Common.ManagingYourOrganization.Content.MoveItemAsync(itemID, folder); }

        public static Task<PortalResult> ShareItemAsItemOwnerAsync(string itemID, ShareParameters share)
        {
            return dalraRa.Common.ManagingYourOrganization.Content.ShareItemAsItemOwnerAsync(itemID, share);
        }

        /// <summary>Sets the item's properties given (the REST names: "Title" is the property "title").</summary>
        public static Task<PortalResult> UpdateItemAsync(UserItem item, NameValueCollection properties)
        {
            return Task.Run(() =>
            {
                var p = PortalUtilities.ReadItem(item.id);
                foreach (var key in properties.AllKeys)
                    p[char.ToLowerInvariant(key[0]) + key.Substring(1)] = properties[key];
                PortalUtilities.WriteItem(item.id, p);
                return new PortalResult { id = item.id, success = true };
            });
        }
    }
}

namespace dalraRa.Common.Portal.AdministeringArcGISOnlineHostedServices
{
    /// <summary>The administration of a hosted feature service: its definition.</summary>
    public static partial class FeatureServices
    {
        public partial class LayerOrTable
        {
            public int id { get; set; }
            public string name { get; set; }
        }

        public partial class DefinitionResult
        {
            public bool success { get; set; }
            public PortalError error { get; set; }
            public LayerOrTable[] layers { get; set; } = new LayerOrTable[0];
            public LayerOrTable[] tables { get; set; } = new LayerOrTable[0];
        }

        private static string DefinitionFile(UserItem item) { return Path.Combine(PortalUtilities.ItemFolder(item.id), "FeatureServer.json"); }

        /// <summary>The first definition of a service published with these layers (IDs 0, 1, ...).</summary>
        internal static void WriteDefinition(string itemID, IEnumerable<string> layerNames)
        {
            var layers = layerNames.Select((n, i) => (object)new Dictionary<string, object> { { "id", i }, { "name", n } }).ToArray();
            var definition = new Dictionary<string, object> { { "maxRecordCount", 2000 }, { "layers", layers }, { "tables", new object[0] } };
            File.WriteAllText(Path.Combine(PortalUtilities.ItemFolder(itemID), "FeatureServer.json"), new JavaScriptSerializer().Serialize(definition));
        }

        /// <summary>Sets the service properties the JSON gives (its layers and tables are not changed so).</summary>
        public static Task<DefinitionResult> UpdateDefinitonFeatureServiceAsync(UserItem item, string json)
        {
            return Change(item, json, (definition, update, result) =>
            {
                foreach (var p in update.Where(p => p.Key != "layers" && p.Key != "tables"))
                    definition[p.Key] = p.Value;
            });
        }

        /// <summary>
        /// Adds the layers and tables the JSON gives, each with the next free ID; an entry with the ID of a layer or table
        /// of the service adds its relationships to it, and a relationship must relate to a layer or table of the service.
        /// </summary>
        public static Task<DefinitionResult> AddToDefinitonFeatureServiceAsync(UserItem item, string json)
        {
            return Change(item, json, (definition, update, result) =>
            {
                var all = new Dictionary<string, List<Dictionary<string, object>>>
                {
                    { "layers", Items(definition, "layers") }, { "tables", Items(definition, "tables") },
                };
                var added = new Dictionary<string, List<LayerOrTable>> { { "layers", new List<LayerOrTable>() }, { "tables", new List<LayerOrTable>() } };
                foreach (var kind in all.Keys)
                    foreach (var entry in Items(update, kind))
                    {
                        var existing = entry.ContainsKey("id") ? all.Values.SelectMany(l => l).FirstOrDefault(e => Equals(e["id"], entry["id"])) : null;
                        if (existing != null)
                        {
                            existing["relationships"] = Items(existing, "relationships").Concat(Items(entry, "relationships")).ToArray();
                            continue;
                        }
                        entry["id"] = all.Values.SelectMany(l => l).Select(e => Convert.ToInt32(e["id"])).DefaultIfEmpty(-1).Max() + 1;
                        all[kind].Add(entry);
                        added[kind].Add(new LayerOrTable { id = (int)entry["id"], name = entry.ContainsKey("name") ? (string)entry["name"] : null });
                    }
                var ids = new HashSet<int>(all.Values.SelectMany(l => l).Select(e => Convert.ToInt32(e["id"])));
                foreach (var relationship in all.Values.SelectMany(l => l).SelectMany(e => Items(e, "relationships")))
                    if (!relationship.ContainsKey("relatedTableId") || !ids.Contains(Convert.ToInt32(relationship["relatedTableId"])))
                        throw new InvalidOperationException("Relationship " + (relationship.ContainsKey("name") ? relationship["name"] : "") + " relates to no layer or table of the service");
                definition["layers"] = all["layers"].ToArray();
                definition["tables"] = all["tables"].ToArray();
                result.layers = added["layers"].ToArray();
                result.tables = added["tables"].ToArray();
            });
        }

        private static List<Dictionary<string, object>> Items(Dictionary<string, object> owner, string name)
        {
            object value;
            return owner.TryGetValue(name, out value) && value is IEnumerable && !(value is string)
                ? ((IEnumerable)value).OfType<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
        }

        private static Task<DefinitionResult> Change(UserItem item, string json, Action<Dictionary<string, object>, Dictionary<string, object>, DefinitionResult> change)
        {
            return Task.Run(() =>
            {
                var result = new DefinitionResult();
                try
                {
                    var serializer = new JavaScriptSerializer();
                    var file = DefinitionFile(item);
                    if (!File.Exists(file)) throw new InvalidOperationException("Item " + item.id + " is not a hosted feature service");
                    var definition = (Dictionary<string, object>)serializer.DeserializeObject(File.ReadAllText(file));
                    var update = serializer.DeserializeObject(json) as Dictionary<string, object>;
                    if (update == null) throw new ArgumentException("The definition is not a JSON object");
                    change(definition, update, result);
                    File.WriteAllText(file, serializer.Serialize(definition));
                    result.success = true;
                }
                catch (Exception e)
                {
                    result.error = new PortalError { code = 400, message = e.Message };
                }
                return result;
            });
        }
    }
}

namespace dalraRa.Common.Portal
{
    /// <summary>The product's project on the portal: a group and a folder of the user's content named after the project.</summary>
    public partial class PortalProjectHelper
    {
        private string m_projectName;

        public Task<GroupResult> CreateProjectGroupAsync(string projectName)
        {
            m_projectName = projectName;
            return Community.CreateGroupAsync(projectName);
        }

        /// <summary>The folder of the project's services.</summary>
        public Task<string> GetServicesFolderIDAsync()
        {
            return Task.FromResult(m_projectName);
        }

        public Task<bool> DeleteUserItemByIDAsync(string itemID)
        {
            return dalraRa.Common.ManagingYourOrganization.Content.DeleteItemAsync(itemID, string.Empty).ContinueWith(t => t.Result.success);
        }
    }
}
