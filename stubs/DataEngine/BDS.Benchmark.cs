// Stand-in for the data engine's summarization details the benchmark report reads: the field type of a
// variable and whether an index of it means something (variables.csv holds numbers, each indexable).
using ESRI.ArcGIS.Geodatabase;

namespace BDSLib
{
    public partial interface IBDSSummarization3 : IBDSSummarization
    {
        esriFieldType Type { get; }
    }

    public partial interface IBDSSummarizationDefaults2 : IBDSSummarizationDefaults
    {
        bool IsIndexable { get; }
    }

    public partial class BDSSummarizationClass : IBDSSummarization3, IBDSSummarizationDefaults2
    {
        public esriFieldType Type { get { return esriFieldType.esriFieldTypeDouble; } }
        public bool IsIndexable { get { return true; } }
    }
}

namespace dalraRa.Common
{
    public partial class Variable
    {
        /// <summary>The units of the variable's values ("currency" for money).</summary>
        public string Units { get; set; }
    }
}
