using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        /// <summary>The tool's output and renderer may feed a tool run after it.</summary>
        protected bool m_chain;

        public partial class GPParametersSupport
        {
            public void AddParameter(IGPParameterEdit param, string dependency1, string dependency2)
            {
                AddParameter(param, new[] { dependency1, dependency2 });
            }

            public void TestGeometryType(string name, esriGeometryType type, ref bool badParameters)
            {
                TestGeometryType(name, new[] { type }, ref badParameters);
            }

            /// <summary>A value chosen twice in the multivalue parameter makes it bad.</summary>
            public void TestDuplicatesInMultiValueParam(string name, ref bool badParameters)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var v in GetMultiValuesList(name))
                {
                    var text = Convert.ToString(v);
                    if (!seen.Add(text))
                    {
                        SetBadParameterText(name, 0, string.Format(RMW.GetStr("IDS_GP_DUPLICATE_VALUE", typeof(GPParametersSupport)), text));
                        badParameters = true;
                        return;
                    }
                }
            }

            /// <summary>The features of the layer parameter that pass the filter and the layer's definition query.</summary>
            public IFeatureCursor GetSearchFeatureCursor(IQueryFilter filter, string layerName, bool recycling)
            {
                return DecodeFeatureLayer(layerName).Search(filter, recycling);
            }
        }
    }

    public static partial class GPFunctionUtilities
    {
        /// <summary>
        /// Draws the customers by the store they are assigned to: one symbol for each store ID given (each value of
        /// the field when none are given).
        /// </summary>
        public static void CreateSymbols(IGeoFeatureLayer layer, string field, IEnumerable<string> storeIDs)
        {
            if (storeIDs == null)
            {
                layer.Renderer = RendererUtilities.CreateSymbolsByAssignField(layer, field);
                return;
            }
            var renderer = new UniqueValueRendererClass();
            renderer.set_Field(0, field);
            renderer.UseDefaultSymbol = true;
            renderer.DefaultSymbol = new SimpleMarkerSymbolClass { Size = 4 };
            foreach (var v in storeIDs.OrderBy(x => x, StringComparer.Ordinal))
                renderer.AddValue(v, field, new SimpleMarkerSymbolClass { Size = 4, Color = new RgbColorClass { RGB = v.GetHashCode() & 0xFFFFFF } });
            layer.Renderer = renderer;
        }
    }

    public static partial class DBUtilities
    {
        /// <summary>Writes the layer (of a feature class) to a layer file, as the two-value form does.</summary>
        public static bool SaveLayerFile(ILayer layer, string layerPath, bool isFC)
        {
            return SaveLayerFile(layer, layerPath);
        }
    }

    public static partial class EnumerableExtensions
    {
        /// <summary>The item of the smallest key (the first of equal ones); the default when there is none.</summary>
        public static T MinBy<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key)
        {
            var comparer = Comparer<TKey>.Default;
            T best = default(T);
            TKey bestKey = default(TKey);
            bool any = false;
            foreach (var item in items)
            {
                var k = key(item);
                if (!any || comparer.Compare(k, bestKey) < 0)
                {
                    best = item;
                    bestKey = k;
                    any = true;
                }
            }
            return best;
        }
    }

    /// <summary>A store read into memory: its ID and a copy of its shape.</summary>
    public sealed partial class ay<TID, TShape>
    {
        public ay(TID id, TShape shape)
        {
            ID = id;
            Shape = shape;
        }

        public TID ID { get; private set; }
        public TShape Shape { get; private set; }
    }

    public sealed partial class FeatureCursorWrapper
    {
        public IFeatureCursor Cursor { get { return m_cursor; } }
    }

    /// <summary>The features of a search, each released once the next is read; the cursor is released when disposed.</summary>
    public sealed partial class FeaturesReleasingFeatureCursorWrapper : IEnumerable<IFeature>, IDisposable
    {
        private IFeatureCursor m_cursor;

        public FeaturesReleasingFeatureCursorWrapper(Func<IQueryFilter, bool, IFeatureCursor> search, IQueryFilter filter, bool recycling)
        {
            m_cursor = search(filter, recycling);
        }

        public IEnumerator<IFeature> GetEnumerator()
        {
            if (m_cursor == null) yield break;
            for (var f = m_cursor.NextFeature(); f != null; f = m_cursor.NextFeature())
            {
                yield return f;
                if (Marshal.IsComObject(f)) Marshal.ReleaseComObject(f);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public void Dispose()
        {
            if (m_cursor != null && Marshal.IsComObject(m_cursor)) Marshal.ReleaseComObject(m_cursor);
            m_cursor = null;
        }
    }
}
