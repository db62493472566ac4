using System;
using BACommonInterfacesLib;
using dalraRa.Common;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace BACommonInterfacesLib
{
    public partial interface IExternalODMatrixSolver
    {
        /// <summary>The method and the unit (a measure unit) of the distances.</summary>
        void Init(esriDistanceCalcType calcType, esriUnits units);
    }
}

namespace BABusinessObjectsLib
{
    public partial interface IEmbededODMatrixSolver
    {
        INetworkDataset NetworkDataset { get; set; }
        double SnapTolerance { get; set; }
        double MaxSnapTolerance { get; set; }
        esriUnits SnapToleranceUnits { get; set; }
        int ODMRingSize { get; set; }
        int ODMSegmentsCount { get; set; }
    }

    /// <summary>
    /// The product's origin-destination solver. Straight-line distances are measured on the ground in the
    /// units given; distances along streets need the network analysis of the host.
    /// </summary>
    public partial class EmbededODMatrixSolverClass : IExternalODMatrixSolver, IEmbededODMatrixSolver, IDriveTimeRoadsSettings
    {
        private esriDistanceCalcType m_calcType;
        private esriUnits m_units = esriUnits.esriMiles;

        public INetworkDataset NetworkDataset { get; set; }
        public double SnapTolerance { get; set; }
        public double MaxSnapTolerance { get; set; }
        public esriUnits SnapToleranceUnits { get; set; }
        public int ODMRingSize { get; set; }
        public int ODMSegmentsCount { get; set; }

        public void Init(esriDistanceCalcType calcType, esriUnits units)
        {
            m_calcType = calcType;
            m_units = units;
        }

        public void Init(esriDistanceCalcType calcType, int units)
        {
            Init(calcType, (esriUnits)units);
        }

        public object CalculateDistances(IPoint origin, IPointCollection destinations)
        {
            if (m_calcType != esriDistanceCalcType.esriStraightLine)
                return CalculateNetworkDistances(origin, destinations);
            var result = new double[destinations.PointCount];
            for (int i = 0; i < result.Length; i++)
            {
                var d = destinations.get_Point(i);
                if (d.SpatialReference == null) d.SpatialReference = ((IGeometry)destinations).SpatialReference;
                result[i] = Utilities.ComputeGeoDistance(origin, d, origin.SpatialReference, esriUnits.esriUnknownUnits, m_units);
            }
            return result;
        }

        /// <summary>Distances along streets: the host's network analysis is not installed, so this is refused.</summary>
        partial void NetworkDistances(IPoint origin, IPointCollection destinations, ref double[] result);

        private double[] CalculateNetworkDistances(IPoint origin, IPointCollection destinations)
        {
            double[] result = null;
            NetworkDistances(origin, destinations, ref result);
            if (result == null) throw new BAGPUserInfoException(80029);
            return result;
        }
    }
}
