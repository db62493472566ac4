namespace dalraRa.Common
{
    /// <summary>How a chart is shown: labels of its points and which of its four trend lines.</summary>
    public partial class ChartPreferences
    {
        private readonly bool[] m_trendLines = { true, true, true, true };

        public bool ShowLabels { get; set; }
        public int TrendLinesCount { get { return m_trendLines.Length; } }
        public bool IsTrendLineShow(int index) { return m_trendLines[index]; }
        public void SetTrendLineShow(int index, bool show) { m_trendLines[index] = show; }
    }
}

namespace dalraRa.BAInterfaces
{
    /// <summary>The product's settings under the name files in the dalraRa namespaces reach.</summary>
    public partial interface IBA9Properties : global::BAInterfaces.IBA9Properties
    {
        new IBA9PropertySet GlobalProperties { get; }
    }
}
