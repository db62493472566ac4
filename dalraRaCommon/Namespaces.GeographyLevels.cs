// Libraries of the product that the geography-level trade area files import but use nothing of yet.
namespace dalraRa.Common.ApplicationEnvironments
{
    internal static class NamespaceOfTheProduct { }
}

namespace BABusinessObjects
{
    internal static class NamespaceOfTheProduct { }
}

namespace BAGpFunctions
{
    internal static class NamespaceOfTheProduct { }
}
