using System.IO;

namespace dalraRa.Common
{
    /// <summary>Product-wide settings.</summary>
    public static partial class GlobalProperties
    {
        /// <summary>The folder the product is installed in: the "InstallDir" property, else the folder of its assemblies.</summary>
        public static string InstallDir
        {
            get
            {
                var dir = BARegistryUtilities.GetGlobalProperty("InstallDir") as string;
                return string.IsNullOrEmpty(dir) ? Path.GetDirectoryName(typeof(GlobalProperties).Assembly.Location) : dir;
            }
        }
    }
}
