// Libraries of the product that the segmentation report files import but use nothing of yet (see Namespaces.cs).
namespace TransactionWrappers
{
    internal static class NamespaceOfTheProduct { }
}
