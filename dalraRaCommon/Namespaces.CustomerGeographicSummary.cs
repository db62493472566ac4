// Libraries of the product that the customer geographic summary imports but uses nothing of yet; each namespace is
// declared here so that those using directives stand.
namespace BAGeoprocessing
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Analyst.ReportsMetadataEditor
{
    internal static class NamespaceOfTheProduct { }
}
