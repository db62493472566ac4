// Stand-in for the desktop GIS host's licensing (AoInitialize): no licence can be had here, so every extension is refused.
namespace ESRI.ArcGIS.esriSystem
{
    public interface IAoInitialize
    {
        esriLicenseStatus CheckOutExtension(esriLicenseExtensionCode extensionCode);
    }

    public class AoInitializeClass : IAoInitialize
    {
        public esriLicenseStatus CheckOutExtension(esriLicenseExtensionCode extensionCode)
        {
            return esriLicenseStatus.esriLicenseNotLicensed;
        }
    }
}
