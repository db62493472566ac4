// Stand-in for the product's background geoprocessing process, under the name files in the dalraRa namespaces reach.
namespace dalraRa.BABackgroundGP
{
    public partial interface IBABackgroundGP : global::BABackgroundGP.IBABackgroundGP
    {
    }

    public partial class BABackgroundGPClass : global::BABackgroundGP.BABackgroundGPClass, IBABackgroundGP
    {
    }
}
