// Stand-in for the product's chart control (BA9ChartLib and its form host): reads a chart file (XML)
// and draws its numbers into an image file, off screen, through System.Drawing.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace BA9ChartLib
{
    public enum ChartTypes
    {
        Pie3D,
        GamePlan,
        GameplanChart,
        MultiProfileChart,
        ProfileCompasionChart,
    }

    public enum ExportFormats
    {
        ExportPNG,
        ExportJPG,
        ExportBMP,
    }
}

namespace AxBA9ChartLib
{
    using BA9ChartLib;

    /// <summary>
    /// The chart control: a pie chart (each sector of a wind rose a slice whose radius follows its
    /// share) or bars of the numbers of the chart file's elements.
    /// </summary>
    public partial class AxBA9ChartCtrl : Control, ISupportInitialize
    {
        private double[] m_values = new double[0];
        private double m_x = 0.5, m_y2 = 0.5, m_index = 0.5;

        public string ChartFile { get; set; }
        public ChartTypes ChartType { get; set; }
        public AxHost.State OcxState { get; set; }
        public bool ShowID { get; set; }

        public void BeginInit() { }
        public void EndInit() { }

        /// <summary>Reads the numbers of the chart file: each numeric attribute, in document order.</summary>
        public void RefreshChart()
        {
            if (string.IsNullOrEmpty(ChartFile) || !File.Exists(ChartFile)) { m_values = new double[0]; return; }
            m_values = XDocument.Load(ChartFile).Descendants().SelectMany(e => e.Attributes())
                .Select(a => double.TryParse(a.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? (double?)v : null)
                .Where(v => v.HasValue && !double.IsNaN(v.Value)).Select(v => v.Value).ToArray();
        }

        public void ResetAxes() { m_x = m_y2 = m_index = 0.5; }
        public void GetAxesPositions(out double x, out double y2, out double index) { x = m_x; y2 = m_y2; index = m_index; }
        public void SetAxesPositions(double x, double y2, double index) { m_x = x; m_y2 = y2; m_index = index; }
        public void SetVisibilityTrendLines(bool a, bool b, bool c, bool d) { }

        /// <summary>Draws the chart into the file (".jpg" added to a name without extension).</summary>
        public void ExportChartWithLineWidth(string fileName, int width, int height, ExportFormats format, int lineWidth)
        {
            // the native image writer does not map Windows separators as the managed file calls do
            fileName = fileName.Replace('\\', Path.DirectorySeparatorChar);
            if (string.IsNullOrEmpty(Path.GetExtension(fileName))) fileName += ".jpg";
            using (var bitmap = new Bitmap(Math.Max(width, 1), Math.Max(height, 1)))
            using (var g = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.Black, Math.Max(lineWidth, 1)))
            {
                g.Clear(Color.White);
                if (ChartType == ChartTypes.Pie3D) DrawRose(g, pen, width, height);
                else DrawBars(g, pen, width, height);
                var imageFormat = string.Equals(Path.GetExtension(fileName), ".png", StringComparison.OrdinalIgnoreCase) ? ImageFormat.Png
                    : string.Equals(Path.GetExtension(fileName), ".bmp", StringComparison.OrdinalIgnoreCase) ? ImageFormat.Bmp : ImageFormat.Jpeg;
                bitmap.Save(fileName, imageFormat);
            }
        }

        private void DrawRose(Graphics g, Pen pen, int width, int height)
        {
            int n = m_values.Length;
            double max = n == 0 ? 0 : m_values.Max();
            float cx = width / 2f, cy = height / 2f, r = Math.Min(width, height) / 2f - 2;
            for (int i = 0; i < n; i++)
            {
                if (max <= 0 || m_values[i] <= 0) continue;
                float ri = (float)(r * m_values[i] / max);
                // sector i starts at north and goes clockwise
                g.FillPie(Brushes.SteelBlue, cx - ri, cy - ri, 2 * ri, 2 * ri, -90f + 360f * i / n, 360f / n);
                g.DrawPie(pen, cx - ri, cy - ri, 2 * ri, 2 * ri, -90f + 360f * i / n, 360f / n);
            }
            g.DrawEllipse(pen, cx - r, cy - r, 2 * r, 2 * r);
        }

        private void DrawBars(Graphics g, Pen pen, int width, int height)
        {
            int n = m_values.Length;
            double max = n == 0 ? 0 : m_values.Max(v => Math.Abs(v));
            for (int i = 0; i < n && max > 0; i++)
            {
                float h = (float)((height - 4) * Math.Abs(m_values[i]) / max), w = (float)width / n;
                g.FillRectangle(Brushes.SteelBlue, i * w + 1, height - 2 - h, Math.Max(w - 2, 1), h);
                g.DrawRectangle(pen, i * w + 1, height - 2 - h, Math.Max(w - 2, 1), h);
            }
        }
    }
}
