using System.IO;
using System.Linq;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.BAInterfaces
{
    /// <summary>A project of the product's repository under the name files in the dalraRa namespaces reach: its folders of model parameters and of reports.</summary>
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

namespace BAInterfaces
{
    public partial interface IBAProject : dalraRa.BAInterfaces.IBAProject
    {
    }

    public partial interface IBAReportsFolder : dalraRa.BAInterfaces.IBAReportsFolder
    {
    }
}

namespace dalraRa.Common.DataAccess
{
    public partial class Project
    {
        /// <summary>The project's "Models Parameters" folder (calibrated Huff models); made when first asked for.</summary>
        public dalraRa.BAInterfaces.IBAFolder ModelsParametersFolder { get { return new ProjectFolder(System.IO.Path.Combine(Path, "Models Parameters")); } }

        dalraRa.BAInterfaces.IBAReportsFolder dalraRa.BAInterfaces.IBAProject.ReportsFolder { get { return ReportsFolder; } }
        string dalraRa.BAInterfaces.IBAReportsFolder.Path { get { return ((global::BAInterfaces.IBAReportsFolder)this).Path; } }

        private sealed partial class ProjectFolder : dalraRa.BAInterfaces.IBAFolder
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
