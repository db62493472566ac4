using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BABusinessObjectsLib;
using dalraRa.Common.GEClient;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public static partial class DataCollectionHelper
    {
        /// <summary>
        /// The local folder that keeps what is shared to the portal (global property "PortalContentDir", by default
        /// "dalraRa Portal" in the user's documents): one sub-folder per item, named by its ID.
        /// </summary>
        public static string PortalContentFolder
        {
            get
            {
                var dir = BARegistryUtilities.GetGlobalProperty("PortalContentDir") as string;
                return string.IsNullOrEmpty(dir) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "dalraRa Portal") : dir;
            }
        }

        /// <summary>Opens a data collection resource of a portal item; false when it is not one.</summary>
        public static bool TryOpenDataCollection(string itemID, string resource, out dalraRa.ReportTemplates.FusionReportMeta dc)
        {
            dc = null;
            try
            {
                dc = dalraRa.ReportTemplates.FusionReportMeta.Deserialize(Path.Combine(PortalContentFolder, itemID), resource, null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace dalraRa.ReportTemplates
{
    public partial class FusionReportMeta
    {
        /// <summary>The calculators of a data collection (a feature service calculator gives its fields).</summary>
        public List<object> Calculators { get; } = new List<object>();
    }

    /// <summary>A field of a data collection's calculator.</summary>
    public partial class FieldMeta
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public dalraRa.ReportingCoreBase.DataType? Type { get; set; }
    }

    /// <summary>A calculator that takes its fields from a feature service, in groups.</summary>
    public partial class FeatureServiceMeta
    {
        public List<List<FieldMeta>> FieldGroups { get; } = new List<List<FieldMeta>>();
    }
}

namespace dalraRa.Common.GERetries
{
    /// <summary>Where the messages of an online calculation go.</summary>
    public partial interface IDisplay
    {
        void ShowMessage(string message);
    }

    /// <summary>The messages of an online calculation as messages of the running tool.</summary>
    public partial class DisplayOfGPMessages : IDisplay
    {
        private readonly IGPMessages m_messages;
        public DisplayOfGPMessages(IGPMessages messages) { m_messages = messages; }
        public void ShowMessage(string message) { if (m_messages != null) m_messages.AddMessage(message); }
    }

    /// <summary>
    /// Calculates the variables in the areas of features through the online enrichment service, in requests of at
    /// most MaxFeaturesPerRequest areas; a request that fails is tried again, up to MaxAttempts times.
    /// </summary>
    public partial class GeoenrichmentDemoCalcWithRetries
    {
        public const int MaxFeaturesPerRequest = 100;
        public const int MaxAttempts = 3;
        private readonly IDisplay m_display;

        public GeoenrichmentDemoCalcWithRetries(IDisplay display) { m_display = display; }

        /// <summary>
        /// One result per feature, in order: the variables' values by name, "sourceCountry" (the country asked for)
        /// and "aggregationMethod" (how the service took the values).
        /// </summary>
        public IEnumerable<DemocalcResult> CalculateFeatures(IEnumerable<IFeature> features, int count, IList<Variable> variables, bool cheapRequest)
        {
            string country = GlobalProperties.DefaultGeoenrichmentCountry ?? "";
            var all = features.ToList();
            for (int start = 0; start < all.Count; start += MaxFeaturesPerRequest)
            {
                var chunk = all.Skip(start).Take(MaxFeaturesPerRequest).ToList();
                List<OnlineDemocalcFeature> answers = null;
                for (int attempt = 1; answers == null; attempt++)
                {
                    try
                    {
                        answers = GeoenrichmentDemoCalc.CalculateGeometries(chunk.Select(f => f.ShapeCopy).ToArray(), variables.ToArray()).ToList();
                    }
                    catch (Exception ex)
                    {
                        if (attempt >= MaxAttempts) throw;
                        m_display.ShowMessage(ex.Message);
                    }
                }
                for (int i = 0; i < chunk.Count; i++)
                {
                    var summary = new dalraRa.ReportingRuntime.SimpleDemoCalcSummary(variables.Count + 2);
                    foreach (var v in variables) summary.Values[v.Name] = answers[i].Summary.get_Value(v.Name);
                    summary.Values["sourceCountry"] = country;
                    summary.Values["aggregationMethod"] = answers[i].Summary.AggregationMethod;
                    yield return new DemocalcResult(chunk[i], summary);
                }
            }
        }
    }
}
