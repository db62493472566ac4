// Stand-in for the product's report rendering engine: writes a plain text report of a template's
// title, parameter values and analysis extent into the output folder.
using System.IO;
using System.Linq;
using dalraRa.ReportTemplates;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.ReportingRuntime
{
    public partial class FusionReportBuilder
    {
        private readonly FusionReportMeta m_meta;

        public FusionReportBuilder(FusionReportMeta meta)
        {
            m_meta = meta;
        }

        public IGeometry AnalysisExtent { get; set; }
        public ITrackCancel TrackCancel { get; set; }
        public string OutputFolder { get; set; }

        public void Run()
        {
            Directory.CreateDirectory(OutputFolder);
            var lines = new[] { m_meta.Title, m_meta.Subtitle }
                .Concat(m_meta.Parameters.Select(p => p.Name + ": " + Converter.ToString(p.Value, p.Type)))
                .Concat(AnalysisExtent == null ? new string[0] : new[] { "Extent: " + AnalysisExtent.Envelope.XMin + " " + AnalysisExtent.Envelope.YMin + " " + AnalysisExtent.Envelope.XMax + " " + AnalysisExtent.Envelope.YMax });
            File.WriteAllLines(Path.Combine(OutputFolder, m_meta.Title + ".txt"), lines);
        }
    }
}
