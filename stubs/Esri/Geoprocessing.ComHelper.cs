// Stand-in for the desktop GIS host's geoprocessing dispatch object, through which code outside a tool run reaches
// the environment settings (a fresh set here: no host holds any), and for the load-only mode of a feature class.
namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPComHelper
    {
        IGPEnvironmentManager EnvironmentManager { get; }
    }

    public partial class GpDispatchClass : IGPComHelper
    {
        private readonly IGPEnvironmentManager m_environments = new GPEnvironmentManagerClass();
        public IGPEnvironmentManager EnvironmentManager { get { return m_environments; } }
    }
}

namespace ESRI.ArcGIS.Geodatabase
{
    /// <summary>Loading many features at once; the stand-in's feature classes write each feature as it comes and do not offer it.</summary>
    public partial interface IFeatureClassLoad
    {
        bool LoadOnlyMode { get; set; }
    }
}
