using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    /// <summary>How the tests of a query are joined.</summary>
    public enum SQLBooleanOperator
    {
        OpAnd,
        OpOr,
    }

    public partial class FiltersForSummarizations
    {
        public FiltersForSummarizations() { }

        public FiltersForSummarizations(IEnumerable<KeyValuePair<string, Func<double, bool>>> filters, SQLBooleanOperator boolOperator)
        {
            if (filters != null) m_filters.AddRange(filters);
            BoolOperator = boolOperator;
        }

        public SQLBooleanOperator BoolOperator { get; set; }

        /// <summary>The tests, by summarization field.</summary>
        public IList<KeyValuePair<string, Func<double, bool>>> Filters { get { return m_filters; } }
    }

    public partial class FeatureLayerWrap
    {
        /// <summary>The ID field of a geography level: the ID field its metadata names, else the first of ID, GEOID, AREA_ID; -1 when none.</summary>
        public int FindDemoIDField()
        {
            var named = new MetadataValues(FeatureClass_).IDField;
            foreach (var name in new[] { named, "ID", "GEOID", "AREA_ID" })
            {
                if (string.IsNullOrEmpty(name)) continue;
                int idx = FindField(name);
                if (idx >= 0) return idx;
            }
            return -1;
        }
    }

    public static partial class Utilities
    {
        /// <summary>The union of the shapes of the layer's features (the selected ones when some are selected).</summary>
        public static IGeometry GetBoundaryShape(IFeatureLayer layer)
        {
            IGeometry union = null;
            HashSet<int> selected = null;
            var selection = layer as IFeatureSelection;
            if (selection != null && selection.SelectionSet.Count > 0)
                selected = new HashSet<int>(selection.SelectionSet.IDs.AsEnumerable());
            var cursor = layer.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                if (selected != null && !selected.Contains(f.OID) || f.Shape == null || f.Shape.IsEmpty) continue;
                union = union == null ? f.ShapeCopy : ((ITopologicalOperator)union).Union(f.ShapeCopy);
            }
            if (union == null) throw new BAGPUserInfoException(80096);
            return union;
        }
    }

    public static partial class RendererUtilities
    {
        /// <summary>A symbol of the product's style: its style gallery holds none here, so none is found.</summary>
        public static ISymbol GetBASymbol(string name, string category)
        {
            throw new BAException(string.Format("The style has no symbol {0} in {1}.", name, category));
        }
    }
}
