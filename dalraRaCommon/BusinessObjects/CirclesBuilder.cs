using ESRI.ArcGIS.Geometry;

namespace BABusinessObjectsLib
{
    /// <summary>Circles on the ground around points given in WGS 1984.</summary>
    public partial interface IWGS84CirclesBuilder
    {
        /// <summary>The circle of the radius (metres) around the point, in the point's spatial reference.</summary>
        IPolygon BuildCircleWOCaching(IPoint center, double radius);
    }

    public partial class WGS84CirclesBuilderClass : IWGS84CirclesBuilder
    {
        public IPolygon BuildCircleWOCaching(IPoint center, double radius)
        {
            var frame = new LocalFrame(center);
            return frame.PolygonFromLocal(LocalFrame.Circle(frame.ToLocal(center), radius), center.SpatialReference ?? dalraRa.Common.SRUtilities.CreateWGS84SR());
        }
    }
}
