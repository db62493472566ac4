using System.IO;
using System.Linq;
using BACommonInterfacesLib;
using ESRI.ArcGIS.esriSystem;

namespace BACommonInterfacesLib
{
    /// <summary>A project of the product's repository: its folder of model parameters.</summary>
    public partial interface IBAProject
    {
        IBAFolder ModelsParametersFolder { get; }
    }

    /// <summary>A folder of a project, holding items by name.</summary>
    public partial interface IBAFolder
    {
        string Path { get; }
        IArray GetItemsNames(string filter);
    }
}

namespace dalraRa.Common.DataAccess
{
    public partial class Project
    {
        /// <summary>The project's "Models Parameters" folder (calibrated Huff models); made when first asked for.</summary>
        public IBAFolder ModelsParametersFolder { get { return new ProjectFolder(System.IO.Path.Combine(Path, "Models Parameters")); } }

        private sealed class ProjectFolder : IBAFolder
        {
            public ProjectFolder(string path) { Directory.CreateDirectory(path); Path = path; }
            public string Path { get; private set; }

            public IArray GetItemsNames(string filter)
            {
                IArray names = new ArrayClass();
                foreach (var d in Directory.GetFileSystemEntries(Path, string.IsNullOrEmpty(filter) ? "*" : filter).OrderBy(n => n))
                    names.Add(System.IO.Path.GetFileName(d));
                return names;
            }
        }
    }
}

namespace dalraRa.Common
{
    public static partial class Utilities
    {
        public static IBAProject GetActiveProject(object application) { return GetActiveProject(); }
    }
}
