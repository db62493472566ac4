namespace dalraRa.Common
{
    /// <summary>What the product records about a trade area layer: its store and ring fields and the layers it came from.</summary>
    public partial class MetadataValues
    {
        public string StoreIDField { get; set; }
        public string AreaIDField { get; set; }
        public string RingIDField { get; set; }
        public string RingDescField { get; set; }
        public string RingDefField { get; set; }
        public string StoreLayerPath { get; set; }
        public string StoreLayerName { get; set; }
        public string CustomerLayerPath { get; set; }
        public string CustomerLayerName { get; set; }
        public string AnalysisLayerPath { get; set; }
        public string AnalysisLayerName { get; set; }
    }
}
