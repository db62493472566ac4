// Stand-in for the desktop GIS host: geoprocessing booleans with keywords, histograms, fill symbols and the
// layer search through its display feature class.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPBooleanType
    {
        string TrueKeyword { get; set; }
        string FalseKeyword { get; set; }
    }

    /// <summary>A boolean whose text may be a keyword for each of its two values.</summary>
    public partial class GPBooleanTypeClass : IGPBooleanType
    {
        public string TrueKeyword { get; set; }
        public string FalseKeyword { get; set; }

        protected override IGPValue NewValue()
        {
            return new GPBooleanClass { TrueKeyword = TrueKeyword, FalseKeyword = FalseKeyword };
        }
    }

    public partial class GPBooleanClass
    {
        public string TrueKeyword { get; set; }
        public string FalseKeyword { get; set; }
    }
}

namespace ESRI.ArcGIS.Geodatabase
{
    public partial interface ITableHistogram
    {
        ITable Table { get; set; }
        string Field { get; set; }
    }

    public partial interface IBasicHistogram
    {
        void GetHistogram(out object doubleArrayValues, out object longArrayFrequencies);
    }

    /// <summary>The distinct values of a field and how often each occurs (numbers as double[]).</summary>
    public partial class BasicTableHistogramClass : ITableHistogram, IBasicHistogram
    {
        public ITable Table { get; set; }
        public string Field { get; set; }

        public void GetHistogram(out object doubleArrayValues, out object longArrayFrequencies)
        {
            int index = Table.FindField(Field);
            var counts = new SortedDictionary<double, int>();
            var cursor = Table.Search(null, false);
            for (var row = cursor.NextRow(); row != null; row = cursor.NextRow())
            {
                var v = Normalized(row, row.get_Value(index));
                if (v is DBNull) continue;
                var d = Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
                counts[d] = counts.TryGetValue(d, out int n) ? n + 1 : 1;
            }
            doubleArrayValues = counts.Keys.ToArray();
            longArrayFrequencies = counts.Values.ToArray();
        }
    }
}

namespace ESRI.ArcGIS.Display
{
    public partial interface IRgbColor
    {
        bool UseWindowsDithering { get; set; }
    }

    public partial class RgbColorClass
    {
        public bool UseWindowsDithering { get; set; }
    }

    /// <summary>
    /// Only solid and the hollow value are defined, with Null and Hollow sharing 1 as in the
    /// library. The library's hatched styles, such as horizontal, cross or diagonal lines, are
    /// absent here.
    /// </summary>
    public enum esriSimpleFillStyle { esriSFSSolid = 0, esriSFSNull = 1, esriSFSHollow = 1 }

    public partial interface ILineSymbol : ISymbol { double Width { get; set; } IColor Color { get; set; } }
    public partial interface IFillSymbol : ISymbol { IColor Color { get; set; } ILineSymbol Outline { get; set; } }
    public partial interface ISimpleFillSymbol : IFillSymbol { esriSimpleFillStyle Style { get; set; } }

    public partial class SimpleLineSymbolClass : ILineSymbol
    {
        public double Width { get; set; } = 1;
        public IColor Color { get; set; }
    }

    public partial class SimpleFillSymbolClass : ISimpleFillSymbol
    {
        public IColor Color { get; set; }
        public ILineSymbol Outline { get; set; } = new SimpleLineSymbolClass();
        public esriSimpleFillStyle Style { get; set; }
    }
}

namespace ESRI.ArcGIS.Carto
{
    public partial interface IGeoFeatureLayer
    {
        IFeatureCursor SearchDisplayFeatures(IQueryFilter queryFilter, bool recycling);
    }

    public partial class FeatureLayerClass
    {
        /// <summary>
        /// Gives the same cursor as Search. The library searches the layer's display feature class
        /// instead, which can carry joined fields, so such fields never appear here.
        /// </summary>
        public IFeatureCursor SearchDisplayFeatures(IQueryFilter queryFilter, bool recycling) { return Search(queryFilter, recycling); }
    }
}

namespace ESRI.ArcGIS.Geometry
{
    public partial interface ITopologicalOperator2
    {
        bool IsKnownSimple { get; set; }
    }

    public abstract partial class GeometryBase
    {
        public bool IsKnownSimple { get; set; }
    }
}

namespace ESRI.ArcGIS.esriSystem
{
    public partial interface IClone
    {
        bool IsEqual(IClone other);
    }
}
