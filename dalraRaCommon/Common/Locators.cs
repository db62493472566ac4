using System;
using System.IO;
using BAInterfaces;
using ESRI.ArcGIS.Location;

namespace dalraRa.Common
{
    /// <summary>
    /// Finds locators by the path of their locator file; the default one is the "DefaultLocator"
    /// global property.
    /// </summary>
    public partial class BALocatorManager : dalraRa.BAInterfaces.IBALocatorManager
    {
        private static readonly BALocatorManager s_instance = new BALocatorManager();

        public static dalraRa.BAInterfaces.IBALocatorManager Instance { get { return s_instance; } }

        /// <summary>The locator at that path, or null when there is none.</summary>
        public ILocator GetLocatorFromString(string locator)
        {
            if (string.IsNullOrWhiteSpace(locator)) return null;
            var path = locator.Replace('\\', '/');
            if (!File.Exists(path) && File.Exists(path + ".loc")) path += ".loc";
            if (!File.Exists(path)) return null;
            ILocatorManager manager = new LocatorManagerClass();
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            return manager.GetLocatorWorkspaceFromPath(dir).GetLocator(Path.GetFileNameWithoutExtension(path));
        }

        public string GetDefaultLocatorPath()
        {
            return BARegistryUtilities.GetGlobalProperty("DefaultLocator") as string ?? "";
        }
    }

    public static partial class LocatorUtilities
    {
        public static dalraRa.BAInterfaces.IBALocatorManager GetBALocatorManager()
        {
            return BALocatorManager.Instance;
        }
    }
}
