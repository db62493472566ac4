// Libraries of the product that the benchmark report imports but uses nothing of yet; each namespace is
// declared here so that those using directives stand.
namespace dalraRa.Algorithms
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Integration
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.BDSCore
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.BDSCore.IO
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Common.TradeAreaAnalyst
{
    internal static class NamespaceOfTheProduct { }
}

namespace GeoEnrichmentSummaries
{
    internal static class NamespaceOfTheProduct { }
}

namespace BAStdStringLib
{
    internal static class NamespaceOfTheProduct { }
}
