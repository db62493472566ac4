// Libraries of the product that the summary report files import but use nothing of yet; each namespace
// is declared here so that those using directives stand.
namespace dalraRa.Reports
{
    internal static class NamespaceOfTheProduct { }
}

namespace BAShared
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.BusinessObjects
{
    internal static class NamespaceOfTheProduct { }
}
