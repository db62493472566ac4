// Libraries of the product that the business search files import but use nothing of; declared so that
// those using directives stand.
namespace dalraRa.Native.Common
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
