// Stand-in for the online enrichment service and its client: the "online" variables are those of
// the data engine's folder (variables.csv), and a ring is summarized from its finest geography level.
// There are no service limits and no road network, so drive times are refused.
using System;
using System.Collections.Generic;
using System.Linq;
using BDSLib;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using BACommonInterfacesLib;
using esriBA.BAInterfaces.PublicInterfaces;

namespace BACommonInterfacesLib
{
    /// <summary>How distances are measured: a straight line, or along streets by time or by distance; each has several names.</summary>
    public enum esriDistanceCalcType
    {
        esriDCTRadiusMiles = 0,
        esriDCTDriveTimeMinutes = 1,
        esriDCTDriveDistanceKillometers = 2,
        esriStraightLine = esriDCTRadiusMiles,
        esriStraightLineDistance = esriDCTRadiusMiles,
        esriDistanceCalcAirDistance = esriDCTRadiusMiles,
        distcalcSameSR = esriDCTRadiusMiles,
        DC_STRAIGHT_LINE = esriDCTRadiusMiles,
        esriTravelTime = esriDCTDriveTimeMinutes,
        esriNetwork = esriDCTDriveDistanceKillometers,
        esriDriveTime = esriDCTDriveTimeMinutes,
        esriDriveDistance = esriDCTDriveDistanceKillometers,
        esriDistanceCalcStraightline = esriDCTRadiusMiles,
        esriDistanceCalcStraightLine = esriDCTRadiusMiles,
        esriDistanceCalcDriveTime = esriDCTDriveTimeMinutes,
        esriDistanceCalcDriveDistance = esriDCTDriveDistanceKillometers,
    }
}

namespace esriBA.BAInterfaces.PublicInterfaces
{

    public enum esriBADriveTimeExtendedUnits
    {
        esriBADriveTimeExtendedUnitsSeconds = 100,
        esriBADriveTimeExtendedUnitsMinutes = 101,
        esriBADriveTimeExtendedUnitsHours = 102,
    }
}

namespace dalraRa.Common
{
    /// <summary>A variable of the demographic data: its field name and the name shown for it.</summary>
    public partial class Variable
    {
        public string Name { get; set; }
        public string Alias { get; set; }
    }
}

namespace dalraRa.Common.GEClient
{
    /// <summary>The values of one area by variable name.</summary>
    public partial class OnlineDemocalcSummary
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public double get_Value(string name) { return Convert.ToDouble(Values[name]); }
    }

    public partial class OnlineDemocalcFeature
    {
        public IGeometry Geometry { get; set; }
        public OnlineDemocalcSummary Summary { get; set; }
    }

    public static partial class GeoenrichmentDemoCalc
    {
        /// <summary>One feature per point and radius (points first): the ring and its summary.</summary>
        public static IEnumerable<OnlineDemocalcFeature> CalculateBuffers(IPoint[] points, Variable[] variables, bool cheapRequest, esriUnits units, double[] radii, bool returnGeometry)
        {
            var level = FinestLevel();
            var sums = Summarizations(variables);
            double metres = new UnitConverterClass().ConvertUnits(1, units, esriUnits.esriMeters);
            foreach (var point in points)
                foreach (var radius in radii)
                {
                    var ring = Circle(point, radius * metres);
                    yield return new OnlineDemocalcFeature { Geometry = returnGeometry ? ring : null, Summary = Summary(sums, BDSData.Summarize(level, ring, sums)) };
                }
        }

        /// <summary>One feature per area (a study area of any shape): its summary.</summary>
        public static IEnumerable<OnlineDemocalcFeature> CalculateGeometries(IGeometry[] areas, Variable[] variables)
        {
            var level = FinestLevel();
            var sums = Summarizations(variables);
            foreach (var area in areas)
            {
                var summary = Summary(sums, BDSData.Summarize(level, area, sums));
                summary.AggregationMethod = "BlockApportionment:" + ((IDataset)level).Name;
                yield return new OnlineDemocalcFeature { Geometry = area, Summary = summary };
            }
        }

        private static IFeatureClass FinestLevel()
        {
            var hierarchy = BDSData.Hierarchy;
            if (hierarchy.LevelCount == 0) throw new InvalidOperationException("No demographic data: no data folder of the current data set holds variables.csv.");
            return hierarchy.GetLevel(0);
        }

        private static List<IBDSSummarization> Summarizations(Variable[] variables)
        {
            var all = BDSData.Variables;
            return variables.Select(v => (IBDSSummarization)all.First(s => string.Equals(s.Name, v.Name, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        private static OnlineDemocalcSummary Summary(List<IBDSSummarization> sums, double[] values)
        {
            var summary = new OnlineDemocalcSummary();
            for (int i = 0; i < sums.Count; i++) summary.Values[sums[i].Name] = values[i];
            return summary;
        }

        public static IEnumerable<OnlineDemocalcFeature> CalculateDriveTimes(IPoint[] points, Variable[] variables, bool cheapRequest, esriDistanceCalcType calcType, int units, double[] radii, bool returnGeometry)
        {
            throw new InvalidOperationException("The enrichment service stand-in has no road network; drive time areas are not calculated.");
        }

        /// <summary>A circle of the radius in metres around the point, drawn in a projection centred on it.</summary>
        private static IGeometry Circle(IPoint point, double metres)
        {
            var sr = point.SpatialReference ?? new SpatialReferenceEnvironmentClass().CreateGeographicCoordinateSystem((int)esriSRGeoCSType.esriSRGeoCS_WGS1984);
            var geo = (IPoint)((IClone)point).Clone();
            geo.SpatialReference = sr;
            geo.Project(new SpatialReferenceEnvironmentClass().CreateGeographicCoordinateSystem((int)esriSRGeoCSType.esriSRGeoCS_WGS1984));
            var local = SpatialReferenceBase.CreateLocalProjection(geo.X, geo.Y);
            geo.Project(local);
            var circle = ((ITopologicalOperator)geo).Buffer(metres);
            circle.Project(sr);
            return circle;
        }
    }
}
