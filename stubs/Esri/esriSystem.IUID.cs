// Stand-in for the GIS host's system library: the UID interface by its other name.
namespace ESRI.ArcGIS.esriSystem
{
    public partial interface IUID : UID { }

    public partial class UIDClass : IUID { }
}
