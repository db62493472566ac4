// Stand-in for the host's registration library of the extension's tools, which the distance decay report imports
// but uses nothing of; the namespace is declared so that the using directive stands.
namespace ESRI.ArcGIS.RegisterBAFunctions
{
    internal static class NamespaceOfTheHost { }
}
