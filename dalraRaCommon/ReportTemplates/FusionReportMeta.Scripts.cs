namespace dalraRa.ReportTemplates
{
    /// <summary>The languages of a report template's scripts.</summary>
    public enum ScriptLanguage
    {
        LangCSharp,
        LangVBNet,
        LangPython,
    }

    public partial class FusionReportMeta
    {
        /// <summary>The language of the template's scripts (a ScriptLanguage name).</summary>
        public string ScriptLanguage { get; set; }
    }
}
