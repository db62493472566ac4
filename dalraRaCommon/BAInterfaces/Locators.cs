using ESRI.ArcGIS.Location;

namespace BAInterfaces
{
    /// <summary>The product's address locators, found by their path.</summary>
    public partial interface IBALocatorManager
    {
        ILocator GetLocatorFromString(string locator);
        string GetDefaultLocatorPath();
    }

    /// <summary>A tool that can be given its locator directly.</summary>
    public partial interface IBALocatorReceiver
    {
        ILocator AddressLocator { get; set; }
    }
}
