// Stand-in for the product's report rendering engine: builds a fusion report (the template's title,
// parameter values and analysis extent, and for each areas layer given a row per area with its fields and
// the data engine's variables in it) as a report file (.rpt) and renders it as plain text in the output folder.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BDSLib;
using dalraRa.Common;
using dalraRa.Common.GEClient;
using dalraRa.ReportTemplates;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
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
            var report = new XElement("Report", new XAttribute("Title", m_meta.Title ?? ""), new XAttribute("Subtitle", m_meta.Subtitle ?? ""));
            foreach (var p in m_meta.Parameters)
                report.Add(Variable(p.Name, Converter.ToString(p.Value, p.Type)));
            if (AnalysisExtent != null)
                report.Add(Variable("Extent", AnalysisExtent.Envelope.XMin + " " + AnalysisExtent.Envelope.YMin + " " + AnalysisExtent.Envelope.XMax + " " + AnalysisExtent.Envelope.YMax));
            foreach (var areas in m_meta.Parameters.OfType<LayerParameter>().Where(p => !string.IsNullOrEmpty(p.Value)))
                report.Add(AreasTable(areas));
            string reportFile = Path.Combine(OutputFolder, m_meta.Title + ".rpt");
            report.Save(reportFile);
            Render(reportFile, Path.Combine(OutputFolder, m_meta.Title + ".txt"), "TXT");
        }

        private static XElement Variable(string name, string text)
        {
            return new XElement("Variable", new XAttribute("Name", name), new XAttribute("Text", text ?? ""));
        }

        /// <summary>A row per area of the layer: its fields, then each variable of the data engine summarized in it.</summary>
        private static XElement AreasTable(LayerParameter areas)
        {
            var featureClass = DataStore.OpenPath(areas.Value) as IFeatureClass;
            if (featureClass == null)
                throw new FileNotFoundException("No areas layer " + areas.Value, areas.Value);
            var fields = Enumerable.Range(0, featureClass.Fields.FieldCount)
                .Where(i => featureClass.Fields.get_Field(i).Type != esriFieldType.esriFieldTypeGeometry).ToArray();
            var variables = BDSData.Variables.Select(v => new Variable { Name = v.Name, Alias = v.Alias }).ToArray();
            var table = new XElement("Table", new XAttribute("Name", areas.Alias ?? areas.Name));
            foreach (var i in fields)
                table.Add(new XElement("Column", new XAttribute("Name", featureClass.Fields.get_Field(i).Name)));
            foreach (var v in variables)
                table.Add(new XElement("Column", new XAttribute("Name", v.Name)));

            var rows = new System.Collections.Generic.List<IFeature>();
            IFeatureCursor cursor = featureClass.Search(null, false);
            for (IFeature feature = cursor.NextFeature(); feature != null; feature = cursor.NextFeature())
                rows.Add(feature);
            var summaries = variables.Length == 0 ? null : GeoenrichmentDemoCalc.CalculateGeometries(rows.Select(f => f.ShapeCopy).ToArray(), variables).ToArray();
            for (int r = 0; r < rows.Count; r++)
            {
                var row = new XElement("Row");
                foreach (var i in fields)
                    row.Add(new XElement("Value", System.Convert.ToString(rows[r].get_Value(i), CultureInfo.InvariantCulture)));
                foreach (var v in variables)
                    row.Add(new XElement("Value", summaries[r].Summary.get_Value(v.Name).ToString("0.##", CultureInfo.InvariantCulture)));
                table.Add(row);
            }
            return table;
        }
    }
}
