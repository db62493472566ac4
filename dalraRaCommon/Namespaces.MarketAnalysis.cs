// Libraries of the product that the market analysis report files import but use nothing of yet (see Namespaces.cs).
namespace dalraRa.LinkedTableConstructors
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.BACommon.Demographics
{
    internal static class NamespaceOfTheProduct { }
}
