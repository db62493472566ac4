/*
 * Computes distances from one origin to a list of destination points. Init picks the method and
 * the unit. CalculateDistances returns a double[] in destination order, measured straight on the
 * ground. For any other method it goes through CalculateNetworkDistances, which needs
 * NetworkDataset to be set first.
 */
using System;
using System.Linq;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.NetworkAnalyst;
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
    /// units given; distances along streets go through the host's network analysis.
    /// </summary>
    public partial class EmbededODMatrixSolverClass : IExternalODMatrixSolver, IEmbededODMatrixSolver, IDriveTimeRoadsSettings
    {
        private esriDistanceCalcType m_calcType;
        /// <summary>
        /// Miles until Init sets another unit.
        /// </summary>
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

        /// <summary>
        /// Overload for callers that pass the unit as a number; the number is cast to esriUnits.
        /// </summary>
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
                // A destination without its own spatial reference takes the collection's, so it is
                // measured in the right coordinates.
                if (d.SpatialReference == null) d.SpatialReference = ((IGeometry)destinations).SpatialReference;
                // Measured in the origin's spatial reference and returned in the unit given to
                // Init.
                result[i] = Utilities.ComputeGeoDistance(origin, d, origin.SpatialReference, esriUnits.esriUnknownUnits, m_units);
            }
            return result;
        }

        /// <summary>
        /// Costs along streets through the host's OD cost matrix solver on the network: minutes for a travel time,
        /// the units given for a network distance; -1 where a destination is not reached. No network: refused.
        /// </summary>
        private double[] CalculateNetworkDistances(IPoint origin, IPointCollection destinations)
        {
            if (NetworkDataset == null) throw new BAGPUserInfoException(80029);
            bool time = m_calcType == esriDistanceCalcType.esriTravelTime;
            // Travel time uses the Minutes attribute; any other network method uses Meters.
            var solver = new NAODCostMatrixSolverClass { ImpedanceAttributeName = time ? "Minutes" : "Meters" };
            var context = solver.CreateContext(NetworkDataset, "ODMatrix");
            context.get_NAClass("Origins").CreateRow().Shape = origin;
            var targets = context.get_NAClass("Destinations");
            for (int i = 0; i < destinations.PointCount; i++)
            {
                var d = destinations.get_Point(i);
                if (d.SpatialReference == null) d.SpatialReference = ((IGeometry)destinations).SpatialReference;
                targets.CreateRow().Shape = d;
            }
            // Every destination starts at -1, so unreached ones keep -1, and all of them do when
            // Solve fails.
            var result = Enumerable.Repeat(-1.0, destinations.PointCount).ToArray();
            if (!solver.Solve(context, new GPMessagesClass(), null)) return result;
            var lines = context.get_NAClass("ODLines");
            var converter = new UnitConverterClass();
            for (int k = 0; k < lines.RowCount; k++)
            {
                var row = lines.get_Row(k);
                double cost = Convert.ToDouble(row.get_Value("Total_" + solver.ImpedanceAttributeName));
                // DestinationID is used as the 1-based position of the destination rows added
                // above; meters are converted to the unit given to Init, while minutes are kept as
                // they are.
                result[Convert.ToInt32(row.get_Value("DestinationID")) - 1] = time ? cost : converter.ConvertUnits(cost, esriUnits.esriMeters, m_units);
            }
            return result;
        }
    }
}
