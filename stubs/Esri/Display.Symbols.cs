// Stand-in for the desktop GIS host's display library: fill, line, dot density and chart symbols, colours, colour ramps and the style gallery (plain objects holding what is set).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ESRI.ArcGIS.Display
{
    public partial class RgbColor : RgbColorClass { }
    public partial class SimpleMarkerSymbol : SimpleMarkerSymbolClass { }

    public partial interface ISymbolArray
    {
        int SymbolCount { get; }
        ISymbol get_Symbol(int index);
        void AddSymbol(ISymbol symbol);
        void ClearSymbols();
    }

    /// <summary>The symbols a multi-part symbol (dots, chart parts) holds, in order.</summary>
    public abstract partial class SymbolArrayBase : ISymbolArray
    {
        private readonly List<ISymbol> m_symbols = new List<ISymbol>();
        public int SymbolCount { get { return m_symbols.Count; } }
        public ISymbol get_Symbol(int index) { return m_symbols[index]; }
        public void AddSymbol(ISymbol symbol) { m_symbols.Add(symbol); }
        public void ClearSymbols() { m_symbols.Clear(); }
    }

    public enum esriSimpleLineStyle { esriSLSSolid = 0, esriSLSDash = 1, esriSLSDot = 2, esriSLSNull = 5 }

    public partial interface ISimpleLineSymbol : ILineSymbol { esriSimpleLineStyle Style { get; set; } }

    public partial class SimpleLineSymbolClass : ISimpleLineSymbol
    {
        public esriSimpleLineStyle Style { get; set; }
    }

    public partial interface IDotDensityFillSymbol : IFillSymbol
    {
        double DotSize { get; set; }
        IColor BackgroundColor { get; set; }
    }

    public partial class DotDensityFillSymbolClass : SymbolArrayBase, IDotDensityFillSymbol
    {
        public IColor Color { get; set; }
        public ILineSymbol Outline { get; set; }
        public double DotSize { get; set; } = 2;
        public IColor BackgroundColor { get; set; }
    }

    public partial interface IChartSymbol : ISymbol { double MaxValue { get; set; } }
    public partial interface IPieChartSymbol : IChartSymbol { bool UseOutline { get; set; } }
    public partial interface IBarChartSymbol : IChartSymbol { double Width { get; set; } }

    /// <summary>A chart marker: one part (fill symbol) per field, sized against MaxValue.</summary>
    public abstract partial class ChartSymbolBase : SymbolArrayBase, IChartSymbol, IMarkerSymbol
    {
        public double MaxValue { get; set; }
        public double Size { get; set; } = 30;
        public IColor Color { get; set; }
        public double Angle { get; set; }
    }

    public partial class PieChartSymbolClass : ChartSymbolBase, IPieChartSymbol { public bool UseOutline { get; set; } = true; }
    public partial class BarChartSymbolClass : ChartSymbolBase, IBarChartSymbol { public double Width { get; set; } = 8; }

    public partial interface IEnumColors
    {
        IColor Next();
        void Reset();
    }

    public partial class EnumColorsClass : IEnumColors
    {
        private readonly List<IColor> m_colors;
        private int m_next;
        public EnumColorsClass(IEnumerable<IColor> colors) { m_colors = colors.ToList(); }
        public IColor Next() { return m_next < m_colors.Count ? m_colors[m_next++] : null; }
        public void Reset() { m_next = 0; }
    }

    public partial interface IColorRamp
    {
        string Name { get; set; }
        int Size { get; set; }
        void CreateRamp(out bool ok);
        IEnumColors Colors { get; }
    }

    public partial interface IAlgorithmicColorRamp : IColorRamp
    {
        IColor FromColor { get; set; }
        IColor ToColor { get; set; }
    }

    /// <summary>Size colours going evenly from one colour to another (red, green and blue each in a straight line).</summary>
    public partial class AlgorithmicColorRampClass : IAlgorithmicColorRamp
    {
        private List<IColor> m_colors = new List<IColor>();
        public string Name { get; set; }
        public int Size { get; set; }
        public IColor FromColor { get; set; }
        public IColor ToColor { get; set; }

        /// <summary>
        /// Colours are interpolated channel by channel in RGB here, whereas the host's algorithmic
        /// ramp interpolates by its Algorithm setting (HSV, CIE Lab or Lab LCh), so middle colours
        /// can differ. For example, Size 3 from 0x000000 to 0xFFFFFF gives t = 0, 0.5 and 1, and
        /// each channel 0, 128 and 255 (127.5 rounds to the even 128).
        /// </summary>
        public void CreateRamp(out bool ok)
        {
            ok = Size > 0 && FromColor != null && ToColor != null;
            m_colors = new List<IColor>();
            if (!ok) return;
            var a = new RgbColorClass { RGB = FromColor.RGB };
            var b = new RgbColorClass { RGB = ToColor.RGB };
            for (int i = 0; i < Size; i++)
            {
                double t = Size == 1 ? 0 : (double)i / (Size - 1);
                m_colors.Add(new RgbColorClass
                {
                    Red = (int)Math.Round(a.Red + (b.Red - a.Red) * t),
                    Green = (int)Math.Round(a.Green + (b.Green - a.Green) * t),
                    Blue = (int)Math.Round(a.Blue + (b.Blue - a.Blue) * t),
                });
            }
        }

        public IEnumColors Colors { get { return new EnumColorsClass(m_colors); } }
    }

    public partial interface IStyleGalleryItem
    {
        string Name { get; set; }
        string Category { get; set; }
        object Item { get; set; }
    }

    public partial class ServerStyleGalleryItemClass : IStyleGalleryItem
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public object Item { get; set; }
    }

    public partial interface IEnumStyleGalleryItem
    {
        IStyleGalleryItem Next();
        void Reset();
    }

    public partial interface IStyleGallery
    {
        IEnumStyleGalleryItem get_Items(string className, string styleSet, string category);
        void AddItem(IStyleGalleryItem item);
    }

    public partial interface IStyleGalleryStorage
    {
        int FileCount { get; }
        void AddFile(string path);
    }

    /// <summary>
    /// The style gallery: items by class ("Color Ramps", ...). The host's standard style file adds its colour
    /// ramps, each going from one colour to another.
    /// </summary>
    public partial class StyleGalleryClass : IStyleGallery, IStyleGalleryStorage
    {
        private readonly List<KeyValuePair<string, IStyleGalleryItem>> m_items = new List<KeyValuePair<string, IStyleGalleryItem>>();
        private readonly List<string> m_files = new List<string>();

        /// <summary>The standard style's colour ramps: name, from colour, to colour (0xRRGGBB).</summary>
        private static readonly object[][] StandardRamps =
        {
            new object[] { "Yellow to Red", 0xFFFF80, 0xD7191C },
            new object[] { "Green to Blue", 0xCCEBC5, 0x0868AC },
            new object[] { "White to Black", 0xFFFFFF, 0x000000 },
            new object[] { "Blue to Red", 0x2C7BB6, 0xD7191C },
            new object[] { "Purple to Orange", 0x5E3C99, 0xE66101 },
            new object[] { "Light to Dark Green", 0xE5F5E0, 0x006D2C },
        };

        public int FileCount { get { return m_files.Count; } }

        /// <summary>
        /// The path is only recorded and the file is never read. Each call adds the same six ramps
        /// again under the category "Default Ramps", unlike the host, which loads the items stored
        /// in the style file.
        /// </summary>
        public void AddFile(string path)
        {
            m_files.Add(path);
            foreach (var r in StandardRamps)
            {
                var ramp = new AlgorithmicColorRampClass { Name = (string)r[0], FromColor = Rgb((int)r[1]), ToColor = Rgb((int)r[2]) };
                AddItem(new ServerStyleGalleryItemClass { Name = ramp.Name, Category = "Default Ramps", Item = ramp });
            }
        }

        private static IColor Rgb(int hex) { return new RgbColorClass { Red = (hex >> 16) & 255, Green = (hex >> 8) & 255, Blue = hex & 255 }; }

        public void AddItem(IStyleGalleryItem item)
        {
            // Every item that is not a colour ramp is filed under the class "Symbols" here,
            // whereas the host files items under specific classes such as "Marker Symbols" or
            // "Fill Symbols".
            string cls = item.Item is IColorRamp ? "Color Ramps" : "Symbols";
            m_items.Add(new KeyValuePair<string, IStyleGalleryItem>(cls, item));
        }

        public IEnumStyleGalleryItem get_Items(string className, string styleSet, string category)
        {
            // styleSet is ignored here, so matching items from every added file are returned; the
            // host limits the result to the named style file when one is given.
            return new EnumItems(m_items.Where(i => i.Key == className && (string.IsNullOrEmpty(category) || i.Value.Category == category)).Select(i => i.Value).ToList());
        }

        private class EnumItems : IEnumStyleGalleryItem
        {
            private readonly List<IStyleGalleryItem> m_list;
            private int m_next;
            public EnumItems(List<IStyleGalleryItem> list) { m_list = list; }
            public IStyleGalleryItem Next() { return m_next < m_list.Count ? m_list[m_next++] : null; }
            public void Reset() { m_next = 0; }
        }
    }

    [ProgId("esriDisplay.ServerStyleGallery")]
    public partial class ServerStyleGalleryClass : StyleGalleryClass { }

    /// <summary>Copies and plain descriptions of symbols.</summary>
    public static partial class Symbols
    {
        private static readonly MethodInfo s_clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>A renderer keeps a copy of the symbol it is given, as the host's renderers do.</summary>
        public static ISymbol Copy(ISymbol symbol) { return symbol == null ? null : (ISymbol)s_clone.Invoke(symbol, null); }

        public static string Color(IColor c) { return c == null ? "none" : "#" + new RgbColorClass { RGB = c.RGB }.Hex(); }

        public static string Describe(ISymbol s)
        {
            var ci = CultureInfo.InvariantCulture;
            switch (s)
            {
                case null: return "no symbol";
                case IChartSymbol c:
                    var parts = (ISymbolArray)c;
                    return (c is IPieChartSymbol ? "pie" : "bar") + " chart size " + ((IMarkerSymbol)c).Size.ToString(ci) + " max " + c.MaxValue.ToString(ci)
                        + " colors " + string.Join(",", Enumerable.Range(0, parts.SymbolCount).Select(i => Color(((IFillSymbol)parts.get_Symbol(i)).Color)));
                case IDotDensityFillSymbol d:
                    return "dots size " + d.DotSize.ToString(ci) + " color " + Color(d.Color);
                case IMarkerSymbol m: return "marker size " + m.Size.ToString(ci) + " color " + Color(m.Color);
                case ILineSymbol l: return "line width " + l.Width.ToString(ci) + " color " + Color(l.Color);
                case IFillSymbol f: return "fill color " + Color(f.Color);
            }
            return s.GetType().Name;
        }
    }

    public partial class RgbColorClass
    {
        public string Hex() { return Red.ToString("X2") + Green.ToString("X2") + Blue.ToString("X2"); }
    }
}
