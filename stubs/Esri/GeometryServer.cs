// Stand-in for the GIS host's geometry server and editable linear units: geodesic distances on the WGS 1984 ellipsoid's mean sphere.
using System;
using NetTopologySuite.Operation.Distance;

namespace ESRI.ArcGIS.Geometry
{
    public partial interface ILinearUnitEdit
    {
        void Define(ref object name, ref object alias, ref object abbreviation, ref object remarks, ref object metersPerUnit);
        void Define(object name, object alias, object abbreviation, object remarks, object metersPerUnit);
    }

    public partial class LinearUnitClass : ILinearUnitEdit
    {
        public void Define(ref object name, ref object alias, ref object abbreviation, ref object remarks, ref object metersPerUnit)
        {
            Define(name, alias, abbreviation, remarks, metersPerUnit);
        }

        /// <summary>
        /// Only the name and the metres per unit are kept; in this stub, alias, abbreviation and
        /// remarks are ignored, unlike the host's edit interface, which stores them.
        /// </summary>
        public void Define(object name, object alias, object abbreviation, object remarks, object metersPerUnit)
        {
            if (name != null) Name = Convert.ToString(name);
            if (metersPerUnit != null) MetersPerUnit = Convert.ToDouble(metersPerUnit);
            FactoryCode = 0;
        }
    }

    public partial interface IGeometryServer3
    {
        double GetDistanceGeodesic(ISpatialReference spatialReference, IGeometry fromGeometry, IGeometry toGeometry, ILinearUnit linearUnit);
    }

    public partial class GeometryServerClass : IGeometryServer3
    {
        private const double EarthRadius = 6371008.8;

        /// <summary>
        /// The great-circle distance between the nearest points of the two geometries (given in the spatial
        /// reference), in the linear unit (metres when none).
        /// </summary>
        public double GetDistanceGeodesic(ISpatialReference spatialReference, IGeometry fromGeometry, IGeometry toGeometry, ILinearUnit linearUnit)
        {
            var wgs = new SpatialReferenceEnvironmentClass().CreateGeographicCoordinateSystem(4326);
            var sr = spatialReference ?? fromGeometry.SpatialReference;
            var a = Geographic(fromGeometry, sr, wgs);
            var b = Geographic(toGeometry, sr, wgs);
            var nearest = DistanceOp.NearestPoints(a, b);
            double lat1 = nearest[0].Y * Math.PI / 180, lat2 = nearest[1].Y * Math.PI / 180;
            double dLat = lat2 - lat1, dLon = (nearest[1].X - nearest[0].X) * Math.PI / 180;
            // This is the haversine formula on a sphere of mean Earth radius. The host measures
            // geodesics on the ellipsoid, so results here can differ from it slightly.
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            double meters = 2 * EarthRadius * Math.Asin(Math.Min(1, Math.Sqrt(h)));
            return linearUnit == null || linearUnit.MetersPerUnit <= 0 ? meters : meters / linearUnit.MetersPerUnit;
        }

        private static NetTopologySuite.Geometries.Geometry Geographic(IGeometry g, ISpatialReference sr, ISpatialReference wgs)
        {
            var copy = (IGeometry)((ESRI.ArcGIS.esriSystem.IClone)g).Clone();
            if (copy.SpatialReference == null) copy.SpatialReference = sr;
            if (copy.SpatialReference != null) copy.Project(wgs);
            return ((GeometryBase)copy).ToNts();
        }
    }
}
