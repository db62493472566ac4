using ESRI.ArcGIS.Geometry;
using esriBA.BAInterfaces.PublicInterfaces;

namespace BACommonInterfacesLib
{
    /// <summary>A solver of the travel costs from one store to many places (an origin-destination matrix).</summary>
    public partial interface IExternalODMatrixSolver
    {
        void Init(esriDistanceCalcType calcType, int units);
        /// <summary>The cost from the origin to each destination, in the order of the destinations.</summary>
        object CalculateDistances(IPoint origin, IPointCollection destinations);
    }

    /// <summary>A solver that takes many origins at once.</summary>
    public partial interface IExternalODMatrixSolver2 : IExternalODMatrixSolver
    {
        bool MultipleOriginsSupported { get; }
        void SetOrigins(IPointCollection origins);
        void SetDestinations(IPointCollection destinations);
        void Solve();
        object GetDistancesForOrigin(int index);
    }
}
