using System.IO;
using System.Linq;
using dalraRa.Common.DataAccess;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.BAInterfaces
{
    /// <summary>A folder of a project; each item in it is a folder of files.</summary>
    public partial interface IBAFolder
    {
        string Path { get; }
        IArray GetItemsNames(string filter);
        void DeleteItem(string name, string documentPath);
        /// <summary>The item, null when the folder has none of that name.</summary>
        IBAFolderItem GetItem(string name, string documentPath);
        IBAFolderItem CreateItem(string name, string documentPath);
    }

    public partial interface IBAFolderItem
    {
        string Name { get; set; }
        string Comments { get; set; }
    }

    public partial interface IBAPersistentItem
    {
        void Save();
    }

    public partial interface IBASegmentationProfileItem
    {
        object Metadata { get; set; }
    }

    public partial interface IBATemporaryFolder
    {
        /// <summary>Makes a new folder for temporary data and gives its path.</summary>
        string CreateTemporarySubFolder();
    }

    /// <summary>A project of the output repository and its folders of items.</summary>
    public partial interface IBAProject
    {
        string Name { get; }
        string Path { get; }
        object SegmentationProfilesFolder { get; }
        object TargetGroupsFolder { get; }
        object SegmentationAnalysesFolder { get; }
        IBAFolder CustomersFolder { get; }
        IBATemporaryFolder TemporaryFolder { get; }
    }

    public partial interface IBARepository
    {
        IBAProject GetProject(string name);
    }
}

namespace BAInterfaces
{
    /// <summary>The project under the name files importing this namespace use.</summary>
    public partial interface IBAProject : dalraRa.BAInterfaces.IBAProject
    {
    }

    public partial interface IBAFolder : dalraRa.BAInterfaces.IBAFolder
    {
    }

    public partial interface IBAExtension
    {
        IBAProject ActiveProject { get; }
    }
}

namespace esriBA.Common.Interfaces
{
    /// <summary>The project under the name the older files use.</summary>
    public partial interface IBAProject : global::BAInterfaces.IBAProject
    {
    }

    public partial interface IBARepository : dalraRa.BAInterfaces.IBARepository
    {
        new IBAProject GetProject(string name);
    }

    public partial interface IBA9PropertySet : global::BAInterfaces.IBA9PropertySet
    {
    }
}

namespace dalraRa.Common
{
    public partial class RegistryPropertySet : esriBA.Common.Interfaces.IBA9PropertySet
    {
    }

    public partial class BAExtension
    {
        public global::BAInterfaces.IBAProject ActiveProject { get { return Utilities.GetActiveProject(); } }
    }

    public partial interface IDesktopUtilities
    {
        void RemoveItemFromCache(object folder, string itemPath);
        object GetMxDocumentProperty(object document, string name);
    }

    /// <summary>
    /// The projects of the output repository (<see cref="Repository2"/>): a project is a folder holding a folder for
    /// each kind of item ("Segmentation/Profiles", "Segmentation/Target groups", "Segmentation/Analyses",
    /// "Customers"); an item of those is a folder of files.
    /// </summary>
    public static partial class Utilities
    {
        public static string RepositoryFolderPath { get { return Repository2.RepositoryDir; } }

        public static object GetApplicationObject() { return null; }

        public static object GetMxDocumentObject(object application) { return null; }

        public static string GetProjectProperty() { return Repository2.ActiveProject.Name; }

        public static string GetProjectProperty(object application) { return GetProjectProperty(); }

        public static esriBA.Common.Interfaces.IBAProject GetActiveProject() { return new RepositoryProject(Repository2.ActiveProject.Path); }

        public static esriBA.Common.Interfaces.IBAProject GetActiveProject(object application) { return GetActiveProject(); }

        public static esriBA.Common.Interfaces.IBARepository GetRepository() { return new ProjectRepository(); }

        /// <summary>The target groups that come with the data set: the "Target groups" folder of its data folder.</summary>
        public static string GetPredefinedTargetGroupsFolderName()
        {
            return Path.Combine(BDSLib.BDSData.Folder ?? "", "Target groups");
        }

        private class ProjectRepository : esriBA.Common.Interfaces.IBARepository
        {
            public esriBA.Common.Interfaces.IBAProject GetProject(string name) { return new RepositoryProject(Path.Combine(Repository2.RepositoryDir, name)); }
            dalraRa.BAInterfaces.IBAProject dalraRa.BAInterfaces.IBARepository.GetProject(string name) { return GetProject(name); }
        }

        private class RepositoryProject : esriBA.Common.Interfaces.IBAProject, dalraRa.BAInterfaces.IBATemporaryFolder
        {
            public RepositoryProject(string path) { Path = path; }

            public string Name { get { return System.IO.Path.GetFileName(Path); } }
            public string Path { get; private set; }
            public object SegmentationProfilesFolder { get { return new RepositoryFolder(System.IO.Path.Combine(Path, "Segmentation", "Profiles")); } }
            public object TargetGroupsFolder { get { return new RepositoryFolder(System.IO.Path.Combine(Path, "Segmentation", "Target groups")); } }
            public object SegmentationAnalysesFolder { get { return new RepositoryFolder(System.IO.Path.Combine(Path, "Segmentation", "Analyses")); } }
            public dalraRa.BAInterfaces.IBAFolder CustomersFolder { get { return new RepositoryFolder(System.IO.Path.Combine(Path, "Customers")); } }
            public dalraRa.BAInterfaces.IBATemporaryFolder TemporaryFolder { get { return this; } }

            public string CreateTemporarySubFolder()
            {
                return Directory.CreateDirectory(System.IO.Path.Combine(Path, "Temp", System.Guid.NewGuid().ToString("N"))).FullName;
            }
        }

        private class RepositoryFolder : global::BAInterfaces.IBAFolder
        {
            public RepositoryFolder(string path) { Path = path; }

            public string Path { get; private set; }

            public IArray GetItemsNames(string filter)
            {
                var names = new ArrayClass();
                if (Directory.Exists(Path))
                    foreach (var d in Directory.GetDirectories(Path).Select(System.IO.Path.GetFileName).OrderBy(n => n))
                        if (string.IsNullOrEmpty(filter) || d.Contains(filter)) names.Add(d);
                return names;
            }

            public void DeleteItem(string name, string documentPath) { IOUtilities.DeleteDirectory(System.IO.Path.Combine(Path, name)); }

            public dalraRa.BAInterfaces.IBAFolderItem GetItem(string name, string documentPath)
            {
                return Directory.Exists(System.IO.Path.Combine(Path, name)) ? new FolderItem(Path, name) : null;
            }

            public dalraRa.BAInterfaces.IBAFolderItem CreateItem(string name, string documentPath)
            {
                Directory.CreateDirectory(System.IO.Path.Combine(Path, name));
                return new FolderItem(Path, name);
            }
        }

        /// <summary>An item of a folder: a profile (or other segmentation item) kept in a folder of its own.</summary>
        private class FolderItem : dalraRa.BAInterfaces.IBAFolderItem, dalraRa.BAInterfaces.IBAPersistentItem, dalraRa.BAInterfaces.IBASegmentationProfileItem
        {
            private readonly string m_parent;
            private string m_name;
            private SessionParameters m_metadata;

            public FolderItem(string parent, string name)
            {
                m_parent = parent;
                m_name = name;
                m_metadata = SegProfileMetadataClass.Deserialize(ItemPath);
            }

            private string ItemPath { get { return Path.Combine(m_parent, m_name); } }

            public string Name
            {
                get { return m_name; }
                set
                {
                    Directory.Move(ItemPath, Path.Combine(m_parent, value));
                    m_name = value;
                    Save();
                }
            }

            public string Comments { get; set; }

            public object Metadata
            {
                get { return m_metadata; }
                set { m_metadata = (SessionParameters)value; }
            }

            public void Save()
            {
                var profile = m_metadata as SegProfileMetadataClass;
                if (profile == null) return;
                if (Comments != null) profile.Comments = Comments;
                profile.Serialize(ItemPath);
            }
        }
    }
}
