using BAInterfaces;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;

namespace BACommonInterfacesLib
{
    /// <summary>What a service area solver can build.</summary>
    public partial interface IServiceAreaSolver
    {
        bool SupportTraversedStreets { get; }
        bool SupportAdditionalTraversedAttributes { get; }
        bool SupportDetailedBorders { get; }
        bool SupportNonOverlappedAreas { get; }
    }

    public partial interface IServiceAreaSolver2 : IServiceAreaSolver
    {
        bool SupportDonuts { get; }
        bool IsSupportedDatasetType(esriNetworkDatasetType type);
    }

    /// <summary>A way of travel a solver offers (its cost units: a unit code from 13 on is a time).</summary>
    public partial interface IBATravelMode
    {
        string Name { get; }
        int Units { get; }
    }

    public partial interface ITravelModesManager
    {
        int TravelModeCount { get; }
        IBATravelMode GetTravelMode(int index);
        IBATravelMode GetTravelModeByName(string name);
    }

    public partial interface IDriveTimeRoadsSettings { }

    /// <summary>
    /// Drive time areas: the stores, the sizes (breaks) in the drive time unit (an esriUnits code for a distance, from
    /// 13 on a time, 15 for minutes), the output's options and the network.
    /// </summary>
    public partial interface IDriveTimeParameters
    {
        IFeatureLayer StoreLayer { get; set; }
        string StoreIDField { get; set; }
        double[] Radii { get; set; }
        int DistanceUnit { get; set; }
        bool Donut { get; set; }
        bool BuildNonOverlappedDriveTimes { get; set; }
        bool CreateDetailedBorder { get; set; }
        bool BuildTraversedStreets { get; set; }
        bool JoinAdditionalStreetsAttributes { get; set; }
        INetworkDataset Network { get; set; }
        IServiceAreaSolver ExternalServiceAreaSolver { get; set; }
        string TraversedFCName { get; set; }
        IWorkspace TraversedWS { get; set; }
        IFeatureLayer TraversedStreets { get; }
        double SnapTolerance { get; set; }
        double MaxSnapTolerance { get; set; }
        int SnapToleranceUnits { get; set; }
    }

    public partial interface IDriveTimeParameters3 : IDriveTimeParameters
    {
        bool UseNetworkHierarchy { get; set; }
        string TravelMode { get; set; }
        /// <summary>The size of one store's area (stores given a size are the ones built).</summary>
        void SetBreak(object storeID, double radius);
    }

    /// <summary>Stores that cannot be reached on the network are left out (and said so) rather than failing the run.</summary>
    public partial interface IDriveTimeBuilder2
    {
        bool SkipNonTraversableStores { get; set; }
        bool HasNonTraversableStores { get; }
    }
}
