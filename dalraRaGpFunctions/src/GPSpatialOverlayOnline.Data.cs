/*
 * Builds the list of variables a tool run can summarize, drawn from built-in data collections and
 * from data collections shared on the signed-in portal. GetSharedDataCollections searches the
 * portal. GetPortalVariables opens each found item's resources and turns their feature-service
 * fields into variables through GetDCVariables. It keeps the results in a static cache that is
 * dropped once five seconds have passed since its last reset. GetAvailableSummarizations splits
 * the tool's selected collection IDs into built-in and portal ones and merges both sources into
 * one case-insensitive name map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using dalraRa.Common;
using dalraRa.Common.GEClient;
using dalraRa.Common.Portal.ManagingYourOrganization;

namespace dalraRa.GpFunctions
{
    partial class GPSpatialOverlayOnline
    {
        /// <summary>
        /// Forwards an empty selection, so only the owner filters the search.
        /// </summary>
        static public IEnumerable<DataCollectionInfo> GetSharedDataCollections(string owner = "") 
        { 
            return GetSharedDataCollections(Enumerable.Empty<string>(), owner);
        }

        /// <summary>
        /// An iterator, so the search runs only when enumeration starts. If not signed in, nothing
        /// is yielded. The async search is blocked on through Result.
        /// </summary>
        static public IEnumerable<DataCollectionInfo> GetSharedDataCollections(IEnumerable<string> selectedSDCs, string owner = "")
        {
            if (AGOUtilities.SignedIn)
            {
                var searchResult = Common.Portal.PortalUtilities.SearchSharedDataCollectionsAsync(selectedSDCs, new dalraRa.Shared.SearchParameters(owner)).Result;
                // Each item's modified value must parse as a long, or long.Parse throws during
                // enumeration. GetPortalVariables uses that number to order collections newest
                // first.
                foreach (Common.Portal.CommonAuxiliaryClasses.UserItem item in searchResult)
                    yield return new DataCollectionInfo{id = item.id, title = item.title, owner = item.owner, modified = long.Parse(item.modified)};
            }
        }

              
     
        /// <summary>
        /// Builds one variable per field of every feature-service calculator in the collection;
        /// other calculator types add nothing. The name joins field name and item title, e.g. field
        /// "POP" in item "Stores" gives "POP.Stores", so equal field names from different items
        /// stay distinct.
        /// </summary>
        static List<Variable> GetDCVariables(ReportTemplates.FusionReportMeta dc, string itemID, string itemTitle)
        {
            List<Variable> variables = new List<Variable>();

            foreach (var calc in dc.Calculators.OfType<ReportTemplates.FeatureServiceMeta>())
                foreach (var item in calc.FieldGroups.SelectMany(f => f))
                {
                    string varName = string.Format("{0}.{1}", item.Name, itemTitle);
                    // A field with no type becomes a double field.
                    Variable variable=new Variable
                        {
                            Name = varName,
                            Alias = item.Alias,
                            FieldType = item.Type == null ? ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeDouble
                                : dalraRa.Common.EsriTypeConvert.GetEsriType(item.Type.Value),
                            DataCollection = itemID,
                            Category = itemTitle,
                            FeatureServiceVariable = true
                        };
                    variables.Add(variable);
                }

            return variables;
        }

        /// <summary>
        /// Variables per portal item, keyed by item ID. The map is replaced as a whole, so all
        /// entries expire together.
        /// </summary>
        static Dictionary<string, List<Variable>> s_portalItemsCache = new Dictionary<string, List<Variable>>();

        static DateTime s_cacheTime = DateTime.Now;
        static public IEnumerable<Variable> GetPortalVariables(IEnumerable<string> selectedSDCs)
        {
            if (selectedSDCs.Any())
            {
                // If five or more seconds have passed since the last reset, every entry is
                // discarded. Calls close together reuse earlier lookups, while later calls see
                // portal changes.
                if(DateTime.Now - s_cacheTime >= TimeSpan.FromSeconds(5))
                {
                    s_portalItemsCache = new Dictionary<string, List<Variable>>();
                    s_cacheTime = DateTime.Now;
                }
                foreach (DataCollectionInfo sdc in GetSharedDataCollections(selectedSDCs, "").OrderByDescending(x => x.modified))
                {
                    List<Variable> portalvariables = null;
                    // A collection gets a cache entry only when at least one of its resources
                    // opens. One with none yields nothing and is fetched again on the next call.
                    if (!s_portalItemsCache.TryGetValue(sdc.id, out portalvariables))
                    {
                        portalvariables = new List<Variable>();
                        Content.Resources itemResources = Content.ItemResourcesAsync(sdc.id).Result;
                        foreach (var resource in itemResources.resources)
                        {
                            ReportTemplates.FusionReportMeta dc = null;
                            if (DataCollectionHelper.TryOpenDataCollection(sdc.id, resource.resource, out dc))
                            {
                                portalvariables.AddRange(GetDCVariables(dc, sdc.id, sdc.title));
                                s_portalItemsCache[sdc.id] = portalvariables;
                            }
                        }
                    }
                    if (portalvariables != null)
                        foreach (Variable var in portalvariables)
                            yield return var;
                }
            }
        }

        private Dictionary<string, Variable> GetAvailableSummarizations()
        {                        
            var selectedSDCsIDs = m_paramsSupport.GetMultiValuesList(IN_SELECTED_DATA_COLLECTIONS);
            if (selectedSDCsIDs == null || selectedSDCsIDs.Count == 0) //null for tool from call upon generation
                return StandardData.AvailableVariables;                    
            var dic = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            var selectedStandardDataCollections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var selectedPortalDataCollections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // IDs found among the built-in collections go to the standard set; every other ID is
            // treated as a portal item.
            foreach (string sdcID in selectedSDCsIDs)
            {
                if (StandardData.AvailableDataCollections.ContainsKey(sdcID))
                    selectedStandardDataCollections.Add(sdcID);
                else
                    selectedPortalDataCollections.Add(sdcID);
            }

            foreach (Variable x in StandardData.AvailableVariables.Values.Where(x => selectedStandardDataCollections.Contains(x.DataCollection))
                )                                
                dic[x.Name] = x;

            // Portal variables are added after built-in ones, so a portal variable whose name
            // matches a built-in one, ignoring case, replaces it.
            foreach (Variable varServ in
                GetPortalVariables(selectedPortalDataCollections))
                    dic[varServ.Name] = varServ;
            return dic;
        }
    }
}
