// Stand-in for the host's data elements: a feature class data element is a geoprocessing value, as the host's is.
namespace ESRI.ArcGIS.Geodatabase
{
    public partial interface IDEFeatureClass : IGPValue { }
}
