// Libraries of the product that the segmentation report files import but use nothing of yet (see Namespaces.cs).
namespace dalraRa.Metadata
{
    internal static class NamespaceOfTheProduct { }
}

namespace TransactionWrappers
{
    internal static class NamespaceOfTheProduct { }
}
