/*
 * Builds renderers for store and customer point layers. Stores get one simple renderer, with a red
 * diamond unless a symbol is given. Customers are split by the values of an assignment field, each
 * value with a small marker whose colour comes from the value's text.
 */
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    /// <summary>The renderers of the product's layers.</summary>
    public static partial class RendererUtilities
    {
        /// <summary>Stores drawn with one store marker.</summary>
        public static IFeatureRenderer CreateSymbolsStoreSetup()
        {
            return CreateSymbolsStoreSetup(new SimpleMarkerSymbolClass { Style = esriSimpleMarkerStyle.esriSMSDiamond, Size = 12, Color = new RgbColorClass { Red = 200 } });
        }

        public static IFeatureRenderer CreateSymbolsStoreSetup(ISymbol symbol)
        {
            return new SimpleRendererClass { Symbol = symbol, Label = "Stores" };
        }

        /// <summary>Customers drawn by the store they are assigned to: one symbol for each value of the field.</summary>
        public static IFeatureRenderer CreateSymbolsByAssignField(IGeoFeatureLayer layer, string field)
        {
            // Without a field, every customer gets one plain small marker, labelled "Customers".
            if (string.IsNullOrEmpty(field))
                return new SimpleRendererClass { Symbol = new SimpleMarkerSymbolClass { Size = 4 }, Label = "Customers" };
            var renderer = new UniqueValueRendererClass();
            renderer.set_Field(0, field);
            renderer.UseDefaultSymbol = true;
            renderer.DefaultSymbol = new SimpleMarkerSymbolClass { Size = 4 };
            var fc = layer.FeatureClass;
            // If the field is not in the layer, the renderer keeps only its default marker for all
            // features.
            int index = fc == null ? -1 : fc.FindField(field);
            if (index >= 0)
            {
                var cursor = fc.Search(null, false);
                for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                {
                    var v = System.Convert.ToString(f.get_Value(index));
                    // The colour is the low 24 bits of the hash of the value's text, so equal
                    // values get one colour while the process runs; values go in in cursor order,
                    // with one AddValue call per feature.
                    renderer.AddValue(v, field, new SimpleMarkerSymbolClass { Size = 4, Color = new RgbColorClass { RGB = v.GetHashCode() & 0xFFFFFF } });
                }
            }
            return renderer;
        }
    }
}
