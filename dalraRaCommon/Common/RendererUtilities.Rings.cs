/*
 * Builds ArcGIS renderers for ring and Thiessen polygon layers. The ring and Thiessen methods
 * share UniqueFills, which reads every distinct value of a field and gives each value its own fill
 * from Fill. The data-driven ring gets one simple renderer with Fill's first step. Fill makes a
 * red fill that lightens with each step, and a hollow one when transparent is set.
 */
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    public static partial class RendererUtilities
    {
        /// <summary>The product's style gallery (no style files are installed here, so it holds no symbols).</summary>
        public static IStyleGallery GetBAStyleGallery(string[] filters)
        {
            return new StyleGalleryClass();
        }

        /// <summary>Rings drawn by a value of the field (such as the ring's radius): one fill for each value, lighter outwards.</summary>
        public static void CreateSymbolsRings(IGeoFeatureLayer layer, string field, string units, bool transparent)
        {
            // The units only go into the legend labels, so the value 5 with units "Miles" is
            // labelled "5 Miles".
            layer.Renderer = UniqueFills(layer, field, transparent, units);
        }

        /// <summary>Data-driven rings: each store's one ring drawn alike.</summary>
        public static void CreateSymbolDrivenRing(IGeoFeatureLayer layer, bool transparent)
        {
            layer.Renderer = new SimpleRendererClass { Symbol = Fill(0, transparent), Label = "Data Driven Rings" };
        }

        /// <summary>Thiessen polygons: a fill for each area.</summary>
        public static void CreateSymbolsThiessenPolygons(IGeoFeatureLayer layer, string field, bool transparent)
        {
            layer.Renderer = UniqueFills(layer, field, transparent, "");
        }

        private static IFeatureRenderer UniqueFills(IGeoFeatureLayer layer, string field, bool transparent, string units)
        {
            var renderer = new UniqueValueRendererClass();
            renderer.set_Field(0, field);
            renderer.UseDefaultSymbol = true;
            renderer.DefaultSymbol = Fill(0, transparent);
            var fc = layer.FeatureClass;
            // A layer without a feature class or without the field gets index -1, and the renderer
            // then draws every feature with the default fill.
            int index = fc == null ? -1 : fc.FindField(field);
            if (index < 0) return renderer;
            // The sorted set drops repeated values and orders them by character codes, so radii 1,
            // 3, 5 and 10 come as "1", "10", "3", "5" and take steps 0 to 3.
            var values = new SortedSet<string>(StringComparer.Ordinal);
            var cursor = fc.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                values.Add(Convert.ToString(f.get_Value(index), System.Globalization.CultureInfo.InvariantCulture));
            int n = 0;
            foreach (var v in values)
            {
                renderer.AddValue(v, field, Fill(n++, transparent));
                renderer.set_Label(v, string.IsNullOrEmpty(units) ? v : v + " " + units);
            }
            return renderer;
        }

        private static ISymbol Fill(int step, bool transparent)
        {
            // Each step adds 35 to green and blue under full red: step 0 gives 60, step 2 gives
            // 130, and from step 5 on all values reach the cap of 230, so later values share one
            // shade.
            int shade = Math.Min(230, 60 + 35 * step);
            return new SimpleFillSymbolClass
            {
                Style = transparent ? esriSimpleFillStyle.esriSFSHollow : esriSimpleFillStyle.esriSFSSolid,
                Color = new RgbColorClass { Red = 255, Green = shade, Blue = shade },
            };
        }
    }
}
