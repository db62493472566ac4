// Stand-in for the portal's online routing service: the stand-in portal has no road network, so it offers no routing
// service and a request for travel costs is refused with the service's error message.
using BACommonInterfacesLib;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    /// <summary>The product's tools that work through the portal's services.</summary>
    public static partial class BAOnlineTools
    {
        public static partial class DesireLines
        {
            /// <summary>Travel costs from a store to its customers through the portal's routing service.</summary>
            public partial class ODMatrixOnline : IExternalODMatrixSolver
            {
                /// <summary>Whether the portal offers the routing service: the stand-in portal does not.</summary>
                public static bool IsServiceAvailableOnPortal { get { return false; } }

                /// <summary>The service's message about the last request that failed.</summary>
                public string ErrorMessage { get; private set; }

                public void Init(esriDistanceCalcType calcType, esriUnits units) { }

                public void Init(esriDistanceCalcType calcType, int units) { }

                public object CalculateDistances(IPoint origin, IPointCollection destinations)
                {
                    ErrorMessage = "The portal offers no routing service.";
                    throw new BAUserInfoException(ErrorMessage);
                }
            }
        }
    }
}
