// Stand-in for the desktop GIS host's output (exporters to picture files), page layout and view output: the
// map draws the features of its visible layers with System.Drawing onto the exporter's picture.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Nts = NetTopologySuite.Geometries;

namespace ESRI.ArcGIS.esriSystem
{
    public partial interface IStringArray
    {
        int Count { get; }
        string get_Element(int index);
        void Add(string value);
    }

    public partial class StrArrayClass : IStringArray
    {
        private readonly List<string> m_items = new List<string>();
        public int Count { get { return m_items.Count; } }
        public string get_Element(int index) { return m_items[index]; }
        public void Add(string value) { m_items.Add(value); }
    }
}

namespace ESRI.ArcGIS.Output
{
    public partial interface IExport
    {
        string ExportFileName { get; set; }
        int StartExporting();
        void FinishExporting();
        void Cleanup();
    }

    /// <summary>An exporter: StartExporting gives the device (a picture of PixelBounds) the view draws on; FinishExporting writes the file.</summary>
    public abstract partial class ExportClassBase : IExport
    {
        internal static readonly Dictionary<int, Bitmap> Devices = new Dictionary<int, Bitmap>();
        private static int s_nextDevice = 1;
        private int m_device;

        public double Resolution { get; set; } = 96;
        public IEnvelope PixelBounds { get; set; }
        public string ExportFileName { get; set; }
        protected abstract ImageFormat Format { get; }

        /// <summary>
        /// Unlike ArcObjects, where StartExporting returns a Windows device context, the number
        /// returned here is only a key into Devices, so only code that looks the bitmap up there,
        /// such as MapClass.Output, can draw on it.
        /// </summary>
        public int StartExporting()
        {
            var bitmap = new Bitmap(Math.Max(1, (int)PixelBounds.Width), Math.Max(1, (int)PixelBounds.Height));
            bitmap.SetResolution((float)Resolution, (float)Resolution);
            using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.White);
            lock (Devices) { m_device = s_nextDevice++; Devices[m_device] = bitmap; }
            return m_device;
        }

        public void FinishExporting()
        {
            using (var file = System.IO.File.Create(ExportFileName)) Devices[m_device].Save(file, Format);
        }

        public void Cleanup()
        {
            Bitmap bitmap;
            lock (Devices) { if (Devices.TryGetValue(m_device, out bitmap)) Devices.Remove(m_device); else return; }
            bitmap.Dispose();
        }
    }

    public partial class ExportBMPClass : ExportClassBase { protected override ImageFormat Format { get { return ImageFormat.Bmp; } } }
    public partial class ExportJPEGClass : ExportClassBase { protected override ImageFormat Format { get { return ImageFormat.Jpeg; } } }
    public partial class ExportPNGClass : ExportClassBase { protected override ImageFormat Format { get { return ImageFormat.Png; } } }
    public partial class ExportGIFClass : ExportClassBase { protected override ImageFormat Format { get { return ImageFormat.Gif; } } }
    public partial class ExportTIFFClass : ExportClassBase { protected override ImageFormat Format { get { return ImageFormat.Tiff; } } }
}

namespace ESRI.ArcGIS.Carto
{
    public partial interface IPage
    {
        /// <summary>1 portrait, 2 landscape.</summary>
        short Orientation { get; set; }
    }

    public partial interface IPageLayout
    {
        IPage Page { get; }
    }

    public partial class PageClass : IPage
    {
        public short Orientation { get; set; } = 1;
    }

    public partial class PageLayoutClass : IPageLayout
    {
        public IPage Page { get; } = new PageClass();
    }

    public partial interface IActiveView
    {
        void Output(int hDC, int dpi, ref tagRECT pixelBounds, IEnvelope visibleBounds, ITrackCancel trackCancel);
    }

    /// <summary>The map's output: its visible feature layers drawn, bottom layer first, to fit the pixel bounds.</summary>
    public partial class MapClass
    {
        /// <summary>
        /// Unlike ArcMap, which draws each layer with its own renderer and symbols, this stub draws
        /// only feature layers, fills them with a colour picked by layer position from a fixed
        /// palette, outlines them in black, and never consults trackCancel.
        /// </summary>
        public void Output(int hDC, int dpi, ref tagRECT pixelBounds, IEnvelope visibleBounds, ITrackCancel trackCancel)
        {
            Bitmap bitmap = ESRI.ArcGIS.Output.ExportClassBase.Devices[hDC];
            IEnvelope extent = visibleBounds ?? Extent;
            double width = pixelBounds.right - pixelBounds.left, height = pixelBounds.bottom - pixelBounds.top;
            if (extent == null || extent.IsEmpty || width <= 0 || height <= 0) return;
            double scale = Math.Min(width / Math.Max(extent.Width, 1e-12), height / Math.Max(extent.Height, 1e-12));
            double x0 = pixelBounds.left + (width - extent.Width * scale) / 2, y0 = pixelBounds.top + (height - extent.Height * scale) / 2;
            Func<Nts.Coordinate, PointF> toPixel = c => new PointF((float)(x0 + (c.X - extent.XMin) * scale), (float)(y0 + (extent.YMax - c.Y) * scale));
            var palette = new[] { Color.FromArgb(160, 120, 170, 220), Color.FromArgb(160, 230, 150, 90), Color.FromArgb(160, 120, 200, 120), Color.FromArgb(160, 200, 120, 200) };
            using (var g = Graphics.FromImage(bitmap))
            using (var outline = new Pen(Color.Black, Math.Max(1f, dpi / 96f)))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                for (int i = m_layers.Count - 1; i >= 0; i--)
                {
                    var layer = m_layers[i] as IFeatureLayer;
                    if (layer == null || !layer.Visible || layer.FeatureClass == null) continue;
                    using (var fill = new SolidBrush(palette[i % palette.Length]))
                    {
                        IFeatureCursor cursor = layer.Search(null, false);
                        for (IFeature feature = cursor.NextFeature(); feature != null; feature = cursor.NextFeature())
                        {
                            var shape = feature.Shape as GeometryBase;
                            if (shape == null || shape.IsEmpty) continue;
                            Draw(g, shape.ToNts(), toPixel, fill, outline, dpi);
                        }
                    }
                }
            }
        }

        private static void Draw(Graphics g, Nts.Geometry geometry, Func<Nts.Coordinate, PointF> toPixel, Brush fill, Pen outline, int dpi)
        {
            for (int n = 0; n < geometry.NumGeometries; n++)
            {
                var part = geometry.GetGeometryN(n);
                if (part is Nts.Polygon polygon)
                {
                    using (var path = new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Alternate))
                    {
                        foreach (var ring in new[] { polygon.ExteriorRing }.Concat(polygon.InteriorRings))
                            path.AddPolygon(ring.Coordinates.Select(toPixel).ToArray());
                        g.FillPath(fill, path);
                        g.DrawPath(outline, path);
                    }
                }
                else if (part is Nts.LineString line)
                    g.DrawLines(outline, line.Coordinates.Select(toPixel).ToArray());
                else if (part is Nts.Point point)
                {
                    float r = 3f * dpi / 96f;
                    var p = toPixel(point.Coordinate);
                    g.FillEllipse(fill, p.X - r, p.Y - r, 2 * r, 2 * r);
                    g.DrawEllipse(outline, p.X - r, p.Y - r, 2 * r, 2 * r);
                }
            }
        }
    }
}

namespace ESRI.ArcGIS.ArcMapUI
{
    public partial interface IMxDocument
    {
        IPageLayout PageLayout { get; }
    }

    public partial class MxDocumentClass
    {
        private PageLayoutClass m_pageLayout;
        public IPageLayout PageLayout { get { return m_pageLayout ?? (m_pageLayout = new PageLayoutClass { Document = this }); } }
    }
}
