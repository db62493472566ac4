using System.IO;
using System.Linq;
using dalraRa.BAInterfaces;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.BAInterfaces
{
    /// <summary>A project of the product's repository: its folders of model parameters and of reports.</summary>
    public partial interface IBAProject
    {
        IBAFolder ModelsParametersFolder { get; }
        IBAReportsFolder ReportsFolder { get; }
    }

    /// <summary>A folder of a project, holding items by name.</summary>
    public partial interface IBAFolder
    {
        string Path { get; }
        IArray GetItemsNames(string filter);
    }

    public partial interface IBAReportsFolder
    {
        string Path { get; }
    }
}

namespace dalraRa.Common.DataAccess
{
    public partial class Project : IBAProject
    {
        public IBAFolder ModelsParametersFolder { get { return new ProjectFolder(System.IO.Path.Combine(Path, "Models Parameters")); } }
        public IBAReportsFolder ReportsFolder { get { return new ProjectFolder(System.IO.Path.Combine(Path, "Reports")); } }

        /// <summary>A folder of the project; made when first asked for.</summary>
        private sealed class ProjectFolder : IBAFolder, IBAReportsFolder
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
        public static IBAProject GetActiveProject() { return DataAccess.Repository2.ActiveProject; }
        public static IBAProject GetActiveProject(object application) { return GetActiveProject(); }
    }
}
