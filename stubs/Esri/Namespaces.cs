// Stand-in for the desktop GIS host's libraries that the files import but use nothing of yet.
namespace ESRI.ArcGIS.NetworkAnalyst
{
    internal static class NamespaceOfTheHost { }
}

namespace ESRI.ArcGIS.Output
{
    internal static class NamespaceOfTheHost { }
}
