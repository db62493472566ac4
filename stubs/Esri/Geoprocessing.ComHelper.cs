// Stand-in for the desktop GIS host's geoprocessing dispatch object: gives the host's environment manager to code run outside a tool dialog.
namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPComHelper
    {
        IGPEnvironmentManager EnvironmentManager { get; }
    }

    public partial class GpDispatchClass : IGPComHelper
    {
        public IGPEnvironmentManager EnvironmentManager { get; } = new GPEnvironmentManagerClass();
    }
}
