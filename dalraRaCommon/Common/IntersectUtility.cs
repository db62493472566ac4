/*
 * Builds a query filter that selects the target layer's features meeting any point of another
 * layer's features. It does this by gathering those points into one multipoint in the target's
 * spatial reference. A small helper also formats numbered messages.
 */
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    public static class IntersectUtility
    {
        /// <summary>
        /// A filter on the target layer's features that meet a feature of the other layer (all of them when the
        /// other layer is the target itself), reading the given fields.
        /// </summary>
        public static ISpatialFilter CreateSpatialFilter(IFeatureLayer target, IFeatureLayer by, string subFields)
        {
            ISpatialFilter filter = new SpatialFilterClass();
            filter.SubFields = subFields;
            filter.GeometryField = target.FeatureClass.ShapeFieldName;
            filter.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
            // With no other layer, or the same data, the filter has no geometry, so it selects
            // every feature.
            if (by == null || by == target || by.FeatureClass == target.FeatureClass) return filter;

            // The points start in the other layer's spatial reference and are projected to the
            // target's before they become the filter geometry.
            var points = new MultipointClass { SpatialReference = ((IGeoDataset)by.FeatureClass).SpatialReference };
            var cursor = by.FeatureClass.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                var shape = f.ShapeCopy;
                // Lines and polygons contribute only their vertices, so a target feature matches
                // when it meets one of those points.
                if (shape is IPoint) points.AddPoint((IPoint)shape);
                else if (shape is IPointCollection) points.AddPointCollection((IPointCollection)shape);
            }
            ((IGeometry)points).Project(((IGeoDataset)target.FeatureClass).SpatialReference);
            filter.Geometry = points;
            return filter;
        }
    }

    public static partial class GPFunctionUtilities
    {
        public static string FormatMessage(int code, object arg1, object arg2)
        {
            // The message resource text for the code is formatted with the two arguments.
            return MessageManager.FormatMessage(code, arg1, arg2);
        }
    }
}
