// Stand-in for the product's demographic data engine: what a summarization of a business data layer tells of its
// calculation (its base type and the decimal places of its values).
namespace BDSLib
{
    /// <summary>A summarization as the data engine hands it out.</summary>
    public partial interface BDSSummarization { }

    public partial interface IBDSSummarization : BDSSummarization
    {
        /// <summary>The variable the summarization is based on; empty when it needs none.</summary>
        string BaseType { get; set; }
    }

    public partial interface IBDSSummarizationDefaults
    {
        int DefaultDecimalPlaces { get; }
    }

    public partial class BDSSummarizationClass : IBDSSummarizationDefaults
    {
        public string BaseType { get; set; } = "";

        /// <summary>Sums are counts (no decimals), averages keep two.</summary>
        public int DefaultDecimalPlaces { get { return SummaryType == "AVG" ? 2 : 0; } }
    }
}

namespace dalraRa.Common
{
    public partial class Variable
    {
        /// <summary>The decimal places of the variable's values.</summary>
        public int Decimals { get; set; }
    }
}

namespace dalraRa.Common
{
    public partial class Variable
    {
        /// <summary>The data collection the variable belongs to, and its title.</summary>
        public string DataCollection { get; set; }
        public string Category { get; set; }
        /// <summary>The field the variable is written to, when the service says more than "a double".</summary>
        public ESRI.ArcGIS.Geodatabase.esriFieldType? FieldType { get; set; }
        public int? Precision { get; set; }
        public int? Length { get; set; }
        public bool FeatureServiceVariable { get; set; }
    }
}

namespace dalraRa.Common.GEClient
{
    public partial class OnlineDemocalcSummary
    {
        /// <summary>How the service took the values: block apportionment over its finest level.</summary>
        public string AggregationMethod { get; internal set; }
    }
}
