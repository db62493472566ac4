// Stand-in for the GIS host's look-up of a map layer with its data element: no map document is open in the GP host.
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPUtilities
    {
        IGPLayer FindMapLayer2(string name, out ILayer layer);
    }

    public partial class GPUtilitiesClass
    {
        public IGPLayer FindMapLayer2(string name, out ILayer layer)
        {
            layer = FindMapLayer(name);
            return null;
        }
    }
}
