// Stand-in for the GIS host: the frame a map view exports (its window, a letter page at the screen's resolution) and unit names.
using ESRI.ArcGIS.esriSystem;

namespace ESRI.ArcGIS.Carto
{
    public partial interface IActiveView
    {
        tagRECT ExportFrame { get; }
    }

    public partial class MapClass
    {
        /// <summary>The view's frame in pixels: the stand-in's map window is a portrait letter page (8.5 x 11 inches) on the screen.</summary>
        public tagRECT ExportFrame
        {
            get { using (var b = new System.Drawing.Bitmap(1, 1)) using (var g = System.Drawing.Graphics.FromImage(b)) return new tagRECT { right = (int)(8.5 * g.DpiX), bottom = (int)(11 * g.DpiY) }; }
        }
    }
}

namespace ESRI.ArcGIS.esriSystem
{
    public enum esriCaseAppearance
    {
        esriCaseAppearanceUnchanged = 0,
        esriCaseAppearanceUpper = 1,
        esriCaseAppearanceLower = 2,
    }

    public partial interface IUnitConverter
    {
        string EsriUnitsAsString(esriUnits units, esriCaseAppearance appearance, bool plural);
    }

    public partial class UnitConverterClass
    {
        /// <summary>The unit's name, such as "Miles" ("Mile" when not plural).</summary>
        public string EsriUnitsAsString(esriUnits units, esriCaseAppearance appearance, bool plural)
        {
            string name = units.ToString().Replace("esri", "");
            if (!plural && name.EndsWith("s")) name = name.Substring(0, name.Length - 1);
            if (name == "Feet" && !plural) name = "Foot";
            return appearance == esriCaseAppearance.esriCaseAppearanceUpper ? name.ToUpperInvariant()
                : appearance == esriCaseAppearance.esriCaseAppearanceLower ? name.ToLowerInvariant() : name;
        }
    }
}

namespace ESRI.ArcGIS.Geometry
{
    /// <summary>A geometry made of segments; a polygon can be set to a rectangle.</summary>
    public partial interface ISegmentCollection
    {
        void SetRectangle(IEnvelope envelope);
    }

    public partial class PolygonClass : ISegmentCollection
    {
        /// <summary>Makes the polygon the envelope's rectangle (one ring).</summary>
        public void SetRectangle(IEnvelope e)
        {
            Parts.Clear();
            Parts.Add(new System.Collections.Generic.List<IPoint>
            {
                new PointClass { X = e.XMin, Y = e.YMin }, new PointClass { X = e.XMin, Y = e.YMax },
                new PointClass { X = e.XMax, Y = e.YMax }, new PointClass { X = e.XMax, Y = e.YMin },
                new PointClass { X = e.XMin, Y = e.YMin },
            });
            if (SpatialReference == null) SpatialReference = e.SpatialReference;
        }
    }
}
