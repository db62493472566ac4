// Stand-in for the GIS host's screen display, graphics, map export, SQL syntax and 2D transforms: the GP host draws no map.
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.esriSystem
{
    public struct tagRECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}

namespace ESRI.ArcGIS.Display
{
    public struct tagPOINT
    {
        public int x;
        public int y;
    }

    public enum esriViewDrawPhase { esriViewNone = 0, esriViewBackground = 1, esriViewGeography = 2, esriViewGeoSelection = 4, esriViewGraphics = 8 }

    public partial interface IScreenDisplay
    {
        short AddCache();
        void RemoveCache(short cacheID);
        int get_CacheMemDC(short cacheID);
        void StartDrawing(int hDC, short cacheID);
        void SetSymbol(ISymbol symbol);
        void DrawPolygon(IGeometry polygon);
        void FinishDrawing();
        void Invalidate(IEnvelope rect, bool erase, short cacheID);
    }
}

namespace ESRI.ArcGIS.Carto
{
    public partial interface IActiveView
    {
        IEnvelope Extent { get; set; }
        IMap FocusMap { get; }
        short get_ScreenCacheID(esriViewDrawPhase phase, object data);
    }

    public partial interface IMap
    {
        void DeleteLayer(ILayer layer);
    }

    public partial interface IElement
    {
        IGeometry Geometry { get; set; }
    }

    public partial interface IFillShapeElement
    {
        IFillSymbol Symbol { get; set; }
    }

    public partial class PolygonElementClass : IElement, IFillShapeElement
    {
        public IGeometry Geometry { get; set; }
        public IFillSymbol Symbol { get; set; }
    }

    public partial interface IGraphicsContainer
    {
        void AddElement(IElement element, int zorder);
        void DeleteElement(IElement element);
        void Reset();
        IElement Next();
    }

    /// <summary>A map's view draws nothing here: its screen display takes no drawing, its graphics are kept in a list.</summary>
    public partial class MapClass : IGraphicsContainer
    {
        /// <summary>
        /// Nothing is drawn in this stub. The cache calls give 0, and StartDrawing, SetSymbol,
        /// DrawPolygon, FinishDrawing and Invalidate do nothing. The host's screen display, by
        /// contrast, draws the polygon with the symbol set between StartDrawing and FinishDrawing.
        /// </summary>
        public short AddCache() { return 0; }
        public void RemoveCache(short cacheID) { }
        public int get_CacheMemDC(short cacheID) { return 0; }
        public void StartDrawing(int hDC, short cacheID) { }
        public void SetSymbol(ISymbol symbol) { }
        public void DrawPolygon(IGeometry polygon) { }
        public void FinishDrawing() { }
        public void Invalidate(IEnvelope rect, bool erase, short cacheID) { }

        private readonly List<IElement> m_elements = new List<IElement>();
        private int m_nextElement;
        private IEnvelope m_extent;

        /// <summary>The extent shown: the one set, else every layer's.</summary>
        public IEnvelope Extent { get { return m_extent ?? FullExtent; } set { m_extent = value; } }
        public IMap FocusMap { get { return this; } }
        public short get_ScreenCacheID(esriViewDrawPhase phase, object data) { return 0; }
        public void DeleteLayer(ILayer layer) { m_layers.Remove(layer); }

        public void AddElement(IElement element, int zorder) { m_elements.Add(element); }
        public void DeleteElement(IElement element) { m_elements.Remove(element); }
        public void Reset() { m_nextElement = 0; }
        public IElement Next() { return m_nextElement < m_elements.Count ? m_elements[m_nextElement++] : null; }
    }
}

namespace ESRI.ArcGIS.Output
{
    public partial interface IExport
    {
        double Resolution { get; set; }
        IEnvelope PixelBounds { get; set; }
    }
}

namespace ESRI.ArcGIS.Geodatabase
{
    /// <summary>The workspace's SQL: names quoted with double quotes, % and _ as wildcards.</summary>
    public partial class GdbWorkspace : ISQLSyntax
    {
        public string GetSpecialCharacter(esriSQLSpecialCharacters sqlSC)
        {
            switch (sqlSC)
            {
                case esriSQLSpecialCharacters.esriSQL_WildcardManyMatch: return "%";
                case esriSQLSpecialCharacters.esriSQL_WildcardSingleMatch: return "_";
                // Every character other than the two wildcards comes back as a double quote in
                // this stub, while the host's workspaces give a character that depends on which
                // kind is asked for.
                default: return "\"";
            }
        }
    }
}

namespace ESRI.ArcGIS.Geometry
{
    public partial interface ITransform2D
    {
        void Rotate(IPoint origin, double rotationAngle);
    }

    public abstract partial class GeometryBase : ITransform2D
    {
        /// <summary>Turns the geometry about the origin by the angle (radians, counterclockwise).</summary>
        public void Rotate(IPoint origin, double rotationAngle)
        {
            double cos = Math.Cos(rotationAngle), sin = Math.Sin(rotationAngle), ox = origin.X, oy = origin.Y;
            TransformCoords((x, y) => new[] { ox + (x - ox) * cos - (y - oy) * sin, oy + (x - ox) * sin + (y - oy) * cos });
        }
    }
}
