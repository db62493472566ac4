// Stand-in for the GIS host's geoprocessor options: whether a tool may overwrite its outputs.
namespace ESRI.ArcGIS.Geoprocessor
{
    public partial class Geoprocessor
    {
        public bool OverwriteOutput { get; set; }
    }
}
