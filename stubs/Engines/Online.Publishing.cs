// Stand-in for the online portal's hosted services and item management, and for the host geoprocessor's run of the
// product's supporting toolbox: an item is a sub-folder of the local portal content folder (its ID) with its properties
// in "<ID>.item" beside it (key=value lines); a hosted feature service is such an item holding a copy of the layer's
// shapefile, its URL is "<item folder>/FeatureServer" and "/0" its layer. The user belongs to no groups.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using dalraRa.Common;
using dalraRa.Common.Portal;
using dalraRa.Common.Portal.CommonAuxiliaryClasses;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common.Portal.CommonAuxiliaryClasses
{
    /// <summary>With whom an item is shared.</summary>
    public partial class ShareParameters
    {
        public ShareParameters(string[] groupIds, bool shareWithOrganization)
        {
            GroupIds = groupIds ?? new string[0];
            ShareWithOrganization = shareWithOrganization;
        }

        public string[] GroupIds { get; private set; }
        public bool ShareWithOrganization { get; private set; }
        public bool IsSharingRequired { get { return ShareWithOrganization || GroupIds.Length > 0; } }
    }

    public partial class UserItem
    {
        public string type { get; set; }
        public string url { get; set; }
        public string ownerFolder { get; set; }
    }

    public partial class PortalResult
    {
        public string id { get; set; }
        public bool success { get; set; }
    }

    public partial class PortalGroup
    {
        public string id { get; set; }
        public string title { get; set; }
    }

    public partial class PortalSelf
    {
        public PortalGroup[] groups { get; set; } = new PortalGroup[0];
    }
}

namespace dalraRa.Common.Portal
{
    public static partial class PortalUtilities
    {
        internal static string ItemFolder(string itemID) { return Path.Combine(ContentFolder, itemID); }
        private static string PropertiesFile(string itemID) { return Path.Combine(ContentFolder, itemID + ".item"); }

        internal static Dictionary<string, string> ReadItem(string itemID)
        {
            var file = PropertiesFile(itemID);
            if (!File.Exists(file)) throw new InvalidOperationException("No portal item " + itemID);
            return File.ReadAllLines(file).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        }

        internal static void WriteItem(string itemID, Dictionary<string, string> properties)
        {
            File.WriteAllLines(PropertiesFile(itemID), properties.Select(p => p.Key + "=" + (p.Value ?? "").Replace('\n', ' ')));
        }

        internal static void DeleteItem(string itemID)
        {
            if (Directory.Exists(ItemFolder(itemID))) Directory.Delete(ItemFolder(itemID), true);
            if (File.Exists(PropertiesFile(itemID))) File.Delete(PropertiesFile(itemID));
        }

        internal static UserItem ToUserItem(string itemID, Dictionary<string, string> p)
        {
            string v;
            return new UserItem
            {
                id = itemID,
                title = p.TryGetValue("title", out v) ? v : itemID,
                type = p.TryGetValue("type", out v) ? v : null,
                url = p.TryGetValue("url", out v) ? v : null,
                ownerFolder = p.TryGetValue("ownerFolder", out v) ? v : "",
                owner = AGOUtilities.AGOUserName,
            };
        }

        /// <summary>The data collection's title and fields as JSON.</summary>
        public static string DCMetadataToSimpleJSON(dalraRa.ReportTemplates.FusionReportMeta dataCollection, string countryHierarchy)
        {
            var fields = dataCollection.Calculators.OfType<dalraRa.ReportTemplates.FeatureServiceMeta>().SelectMany(c => c.FieldGroups.SelectMany(g => g));
            return "{\"title\":\"" + Escape(dataCollection.Title) + "\",\"fields\":[" + string.Join(",", fields.Select(f => "\"" + Escape(f.Name) + "\"")) + "]}";
        }

        private static string Escape(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

        /// <summary>The user's folder for custom data.</summary>
        public static Task<string> GetCustomDataFolderIDAsync()
        {
            return Task.FromResult("Custom Data");
        }

        public static Task<IEnumerable<UserItem>> GetSharedFeatureServicesAsync(dalraRa.Shared.SearchParameters parameters)
        {
            return Task.Run(() => (IEnumerable<UserItem>)(Directory.Exists(ContentFolder) ? Directory.GetFiles(ContentFolder, "*.item") : new string[0])
                .Select(f => Path.GetFileNameWithoutExtension(f)).Select(id => ToUserItem(id, ReadItem(id)))
                .Where(i => i.type == "Feature Service").ToList());
        }

        /// <summary>
        /// Publishes the first feature layer of a map document (all its layers, each under its name) as a hosted feature
        /// service of that name: a new item holding a copy of the layers' data. The item's ID is the result.
        /// </summary>
        public static string PublishFeatureService(string mapFile, string serviceName, bool allLayers = false)
        {
            var layers = ESRI.ArcGIS.Carto.MapDocumentClass.ReadLayers(mapFile);
            if (layers.Length == 0) throw new InvalidOperationException("The map has no layers to publish");
            if (!allLayers) layers = layers.Take(1).ToArray();
            var itemID = Guid.NewGuid().ToString("N");
            var folder = Directory.CreateDirectory(ItemFolder(itemID)).FullName;
            foreach (var layer in layers)
                foreach (var file in Directory.GetFiles(layer[1], layer[2] + ".*"))
                    File.Copy(file, Path.Combine(folder, (allLayers ? layer[0] : serviceName) + Path.GetExtension(file)));
            WriteItem(itemID, new Dictionary<string, string> { { "title", serviceName }, { "type", "Feature Service" }, { "url", folder + "/FeatureServer" } });
            AdministeringArcGISOnlineHostedServices.FeatureServices.WriteDefinition(itemID, layers.Select(l => allLayers ? l[0] : serviceName));
            return itemID;
        }
    }
}

namespace dalraRa.Common
{
    /// <summary>The portal's organization API (items and the user) as the tools reach it by this name.</summary>
    public static partial class ManagingYourOrganization
    {
        public static partial class Content
        {
            public static Task<PortalResult> AddItemAsync(NameValueCollection content)
            {
                return Task.Run(() =>
                {
                    var itemID = Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(PortalUtilities.ItemFolder(itemID));
                    PortalUtilities.WriteItem(itemID, content.AllKeys.ToDictionary(k => k, k => content[k]));
                    return new PortalResult { id = itemID, success = true };
                });
            }

            public static Task<UserItem> ItemAsync(string itemID)
            {
                return Task.Run(() => PortalUtilities.ToUserItem(itemID, PortalUtilities.ReadItem(itemID)));
            }

            public static Task<PortalResult> DeleteItemAsync(string itemID, string folder)
            {
                return Task.Run(() => { PortalUtilities.DeleteItem(itemID); return new PortalResult { id = itemID, success = true }; });
            }

            public static Task<PortalResult> MoveItemAsync(string itemID, string folder)
            {
                return Task.Run(() => SetProperty(itemID, "ownerFolder", folder));
            }

            public static Task<PortalResult> ShareItemAsItemOwnerAsync(string itemID, ShareParameters share)
            {
                return Task.Run(() =>
                {
                    SetProperty(itemID, "groups", string.Join(",", share.GroupIds));
                    return SetProperty(itemID, "access", share.IsPublic ? "public" : share.ShareWithOrganization ? "org" : "private");
                });
            }

            /// <summary>Copies the file into the item.</summary>
            public static Task<PortalResult> AddResourcesAsync(string path, bool archive, string itemID)
            {
                return Task.Run(() =>
                {
                    File.Copy(path, Path.Combine(PortalUtilities.ItemFolder(itemID), Path.GetFileName(path)), true);
                    return new PortalResult { id = itemID, success = true };
                });
            }

            private static PortalResult SetProperty(string itemID, string name, string value)
            {
                var p = PortalUtilities.ReadItem(itemID);
                p[name] = value;
                PortalUtilities.WriteItem(itemID, p);
                return new PortalResult { id = itemID, success = true };
            }
        }

        public static partial class Community
        {
            /// <summary>The signed-in user: here in no groups.</summary>
            public static Task<PortalSelf> SelfAsync()
            {
                return Task.FromResult(new PortalSelf());
            }
        }
    }
}

namespace dalraRa.Common.Portal.YourOwnServices
{
    public static partial class FeatureService
    {
        public partial class FeatureServiceLayerInfo
        {
            public partial class FeatureServiceLayerField
            {
                public string name { get; set; }
                public string alias { get; set; }
                public string type { get; set; }
            }

            public FeatureServiceLayerField[] fields { get; set; }
        }

        /// <summary>The fields of a hosted feature service layer ("<item folder>/FeatureServer/<n>"): those of its data.</summary>
        public static Task<FeatureServiceLayerInfo> LayerAsync(string url)
        {
            return Task.Run(() =>
            {
                var folder = url.Replace('\\', '/');
                int at = folder.LastIndexOf("/FeatureServer", StringComparison.OrdinalIgnoreCase);
                if (at >= 0) folder = folder.Substring(0, at);
                var shp = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.shp").FirstOrDefault() : null;
                if (shp == null) throw new InvalidOperationException("No feature service layer at " + url);
                var ws = (IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0);
                var fields = ws.OpenFeatureClass(Path.GetFileNameWithoutExtension(shp)).Fields;
                return new FeatureServiceLayerInfo
                {
                    fields = Enumerable.Range(0, fields.FieldCount).Select(i => fields.get_Field(i))
                        .Select(f => new FeatureServiceLayerInfo.FeatureServiceLayerField { name = f.Name, alias = f.AliasName, type = f.Type.ToString() }).ToArray(),
                };
            });
        }
    }
}

namespace dalraRa.Common.GEClient
{
    public static partial class Geoenrichment
    {
        /// <summary>The ID of the hierarchy of the user's country: its default one (null when it has none).</summary>
        public static string GetCountryHierarchy
        {
            get { var h = GetCountryDefaultHierarchy(DefaultCountryInfo); return h == null ? null : h.id; }
        }
    }
}

namespace ESRI.ArcGIS.Geoprocessor
{
    /// <summary>The toolboxes of the host's geoprocessor and the tool it runs from the product's supporting toolbox.</summary>
    public static partial class GeoprocessorToolboxes
    {
        private static readonly List<string> s_toolboxes = new List<string>();

        public partial class ToolboxList
        {
            private readonly Queue<string> m_items;
            public ToolboxList(IEnumerable<string> items) { m_items = new Queue<string>(items); }
            public string Next() { return m_items.Count > 0 ? m_items.Dequeue() : null; }
        }

        /// <summary>
        /// The wildcard only matches a toolbox whose file name, without its extension and ignoring
        /// case, equals it, and only among paths passed to AddToolbox in this process; ArcObjects'
        /// ListToolboxes takes a wildcard pattern such as "*".
        /// </summary>
        public static ToolboxList ListToolboxes(this Geoprocessor gp, string wildcard)
        {
            lock (s_toolboxes) return new ToolboxList(s_toolboxes.Where(t => Path.GetFileNameWithoutExtension(t).Equals(wildcard, StringComparison.OrdinalIgnoreCase)).ToList());
        }

        public static void AddToolbox(this Geoprocessor gp, string path) { lock (s_toolboxes) s_toolboxes.Add(path); }

        public static void RemoveToolbox(this Geoprocessor gp, string path) { lock (s_toolboxes) s_toolboxes.Remove(path); }

        /// <summary>
        /// Runs a tool of the supporting toolbox (when it is added): "BAPublishMXDAsFeatureServiceDC" (map document,
        /// server connection, service name) publishes the map's layer as a hosted feature service, and
        /// "BAPublishMXDAsFeatureService" all the map's layers; its output is the item ID.
        /// </summary>
        public static object Execute(this Geoprocessor gp, string toolName, IVariantArray values, ITrackCancel trackCancel)
        {
            // The trackCancel argument is ignored. A missing supporting toolbox, an unknown tool
            // name or a failed publish each give a result whose status is esriJobFailed and whose
            // messages hold the error, where ArcObjects' Geoprocessor.Execute throws when a tool
            // fails.
            var messages = new GPMessagesClass();
            var result = new GeoProcessorResult { Messages = messages, Status = esriJobStatus.esriJobFailed };
            if (gp.ListToolboxes(Utilities.BASupportingToolboxName).Next() == null || toolName != "BAPublishMXDAsFeatureServiceDC" && toolName != "BAPublishMXDAsFeatureService")
            {
                messages.AddError(1, "Tool not found: " + toolName);
                return result;
            }
            try
            {
                result.Output = new GPStringClass { Value = PortalUtilities.PublishFeatureService((string)values.get_Element(0), (string)values.get_Element(2), toolName == "BAPublishMXDAsFeatureService") };
                result.Status = esriJobStatus.esriJobSucceeded;
            }
            catch (Exception e)
            {
                messages.AddError(1, e.Message);
            }
            return result;
        }

        private partial class GeoProcessorResult : IGeoProcessorResult
        {
            public IGPMessages Messages;
            public IGPValue Output;
            public esriJobStatus Status { get; set; }
            public IGPMessages GetResultMessages() { return Messages; }
            /// <summary>
            /// The index is ignored, so every index gives the one output, where an ArcObjects
            /// result gives the output at that index.
            /// </summary>
            public IGPValue GetOutput(int index) { return Output; }
        }
    }
}
