// Libraries of the product that the distance decay reports import but use nothing of yet; each namespace is
// declared here so that those using directives stand.
namespace BACommonInterfaces
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.BackgroundGP
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Common.Ribbon
{
    internal static class NamespaceOfTheProduct { }
}

namespace BAReportTemplates
{
    internal static class NamespaceOfTheProduct { }
}

namespace esriBA.BusinessObjects
{
    internal static class NamespaceOfTheProduct { }
}
