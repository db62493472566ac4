// Stand-in for the GIS host's group layer, the page layout as a view of its document, and the map and feature layer coclasses: new Map() makes a MapClass, new FeatureLayer() a FeatureLayerClass.
using System.Collections.Generic;
using ESRI.ArcGIS.esriSystem;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Carto
{
    public partial interface IGroupLayer : ILayer
    {
        void Add(ILayer layer);
    }

    /// <summary>A layer holding layers.</summary>
    public partial class GroupLayerClass : IGroupLayer
    {
        public List<ILayer> Layers { get; } = new List<ILayer>();
        public void Add(ILayer layer) { Layers.Add(layer); }
        public string Name { get; set; } = "Group";
        public bool Visible { get; set; } = true;
        public bool Valid { get { return true; } }
        public ISpatialReference SpatialReference { set { } }
        public IEnvelope AreaOfInterest { get { return null; } }
        public double MinimumScale { get; set; }
        public double MaximumScale { get; set; }
    }

    [ComImport, Guid("7901DE90-11B2-4134-A627-0BA033489316"), CoClass(typeof(MapClass))]
    public partial interface Map : IMap { }

    public partial class MapClass : Map { }

    [ComImport, Guid("BB343E07-5D11-4B2B-B4DD-DD2F2BD29252"), CoClass(typeof(FeatureLayerClass))]
    public partial interface FeatureLayer { }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPValueTable
    {
        int DataTypeCount { get; }
    }

    public partial class GPValueTableClass
    {
        public int DataTypeCount { get { return m_types.Count; } }
    }

    public partial interface IGPValueTableType
    {
        string get_DisplayName(int index);
    }

    public partial class GPValueTableTypeClass
    {
        private readonly List<string> m_names = new List<string>();
        public string get_DisplayName(int index) { return index < m_names.Count ? m_names[index] : ""; }
    }
}

namespace ESRI.ArcGIS.Carto
{
    /// <summary>The page layout is a view of its document: its focus map is the document's.</summary>
    public partial class PageLayoutClass : IActiveView
    {
        public ESRI.ArcGIS.ArcMapUI.IMxDocument Document { get; set; }
        /// <summary>
        /// In this stub the extent, full extent, screen display, export frame, output and refresh
        /// of the page layout all go to the focus map's view. In ArcObjects the page layout is a
        /// view of its own, and its extent is the page in page units.
        /// </summary>
        private IActiveView View { get { return (IActiveView)Document.FocusMap; } }
        public IMap FocusMap { get { return Document.FocusMap; } }
        public IEnvelope Extent { get { return View.Extent; } set { View.Extent = value; } }
        public IEnvelope FullExtent { get { return View.FullExtent; } }
        public ESRI.ArcGIS.Display.IScreenDisplay ScreenDisplay { get { return View.ScreenDisplay; } }
        public tagRECT ExportFrame { get { return View.ExportFrame; } }
        public void Output(int hDC, int dpi, ref tagRECT pixelBounds, IEnvelope visibleBounds, ESRI.ArcGIS.esriSystem.ITrackCancel trackCancel) { View.Output(hDC, dpi, ref pixelBounds, visibleBounds, trackCancel); }
        public void Refresh() { View.Refresh(); }
        public short get_ScreenCacheID(ESRI.ArcGIS.Display.esriViewDrawPhase phase, object data) { return View.get_ScreenCacheID(phase, data); }
    }
}
