// Stand-in of the GIS host's geoprocessing: the file domain under the name without "Class".
namespace ESRI.ArcGIS.Geoprocessing
{
    public class GPFileDomain : GPFileDomainClass { }
}
