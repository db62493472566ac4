// Stand-in for the product's demographic data engine: how a summarization is weighted and scripted. The variables of
// the data folder are plain sums and averages: no weight field and no script.
namespace BACommonInterfacesLib
{
    public enum esriBAScriptLanguage
    {
        escriptVBScript = 0,
        escriptPython = 1,
    }
}

namespace BDSLib
{
    public partial interface IBDSSummarization7 : IBDSSummarization4
    {
        string WeightField { get; }
        string SummarizationScript { get; }
        BACommonInterfacesLib.esriBAScriptLanguage ScriptLanguage { get; }
    }

    public partial class BDSSummarizationClass : IBDSSummarization7
    {
        public string WeightField { get; set; } = "";
        public string SummarizationScript { get; set; }
        public BACommonInterfacesLib.esriBAScriptLanguage ScriptLanguage { get { return BACommonInterfacesLib.esriBAScriptLanguage.escriptPython; } }
    }
}
