// The product's metadata namespace, which files import but use nothing of yet (the metadata classes they use are in dalraRa.Common).
namespace dalraRa.Metadata
{
    internal static class NamespaceOfTheProduct { }
}
