// Libraries of the product that files import but use nothing of yet; each namespace is declared here
// so that those using directives stand.
namespace BACommon
{
    internal static class NamespaceOfTheProduct { }
}

namespace BackGroundGPLib
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.BackGroundGP
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Native.Common
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Common.RetailOutput
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Common.Prefs
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Common.RMILib
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Common.CDtask
{
    internal static class NamespaceOfTheProduct { }
}

namespace TerritoryDesign
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Common.Layers
{
    internal static class NamespaceOfTheProduct { }
}
