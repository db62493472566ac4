// Stand-in for the GIS host's map: its spatial reference and distance units, and distances measured on the ground in them.
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Carto
{
    public partial interface IMap
    {
        ISpatialReference SpatialReference { get; set; }
        esriUnits DistanceUnits { get; set; }
        double ComputeDistance(IPoint fromPoint, IPoint toPoint);
    }

    public partial class MapClass
    {
        public ISpatialReference SpatialReference { get; set; }
        public esriUnits DistanceUnits { get; set; } = esriUnits.esriMeters;

        /// <summary>The great-circle distance between the points, in the map's distance units.</summary>
        public double ComputeDistance(IPoint fromPoint, IPoint toPoint)
        {
            double meters = new GeometryServerClass().GetDistanceGeodesic(SpatialReference ?? fromPoint.SpatialReference, fromPoint, toPoint, null);
            return new UnitConverterClass().ConvertUnits(meters, esriUnits.esriMeters, DistanceUnits);
        }
    }
}

namespace ESRI.ArcGIS.Geodatabase
{
    /// <summary>A range of values (the GP range domain's low and high values as numbers).</summary>
    public partial interface IRangeDomain
    {
        object MinValue { get; set; }
        object MaxValue { get; set; }
    }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial class GPRangeDomainClass : ESRI.ArcGIS.Geodatabase.IRangeDomain
    {
        public object MinValue
        {
            get { return LowValue == null ? null : (object)double.Parse(LowValue.GetAsText(), System.Globalization.CultureInfo.InvariantCulture); }
            set { LowValue = new GPDoubleClass { Value = System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture) }; }
        }

        public object MaxValue
        {
            get { return HighValue == null ? null : (object)double.Parse(HighValue.GetAsText(), System.Globalization.CultureInfo.InvariantCulture); }
            set { HighValue = new GPDoubleClass { Value = System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture) }; }
        }
    }
}
