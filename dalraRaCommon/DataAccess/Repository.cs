using System;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    public enum RepositoryType
    {
        DataSchemaRepository,
        GeographyModelRepository,
        SpatialModelRepository,
    }
}

namespace dalraRa.Common.DataAccess
{
    /// <summary>
    /// The repository of the product's projects: a folder (the "RepositoryDir" global property, else
    /// "dalraRa Projects" in the user's documents) holding a folder for each project; the active
    /// project is named by the "ActiveProject" global property ("Default" when not set).
    /// </summary>
    public static partial class Repository2
    {
        public static RepositoryType Type { get { return RepositoryType.SpatialModelRepository; } }

        public static string RepositoryDir
        {
            get
            {
                var dir = BARegistryUtilities.GetGlobalProperty("RepositoryDir") as string;
                return string.IsNullOrEmpty(dir) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "dalraRa Projects") : dir.Replace('\\', '/');
            }
        }

        public static Project ActiveProject
        {
            get
            {
                var name = BARegistryUtilities.GetGlobalProperty("ActiveProject") as string;
                return new Project(Path.Combine(RepositoryDir, string.IsNullOrEmpty(name) ? "Default" : name));
            }
        }

        /// <summary>The project an item belongs to; the active project for a new item.</summary>
        public static Project GetProjectOf(FolderItem item)
        {
            return item == null ? ActiveProject : item.ParentFolder.Project;
        }
    }

    /// <summary>A project: a folder with a geodatabase of the same name for its data and a folder for each kind of item.</summary>
    public partial class Project
    {
        public Project(string path)
        {
            Path = path;
            Name = System.IO.Path.GetFileName(path);
            Folders = new FolderCollection(this);
        }

        public string Path { get; private set; }
        public string Name { get; private set; }
        public FolderCollection Folders { get; private set; }

        /// <summary>The project's geodatabase, made when missing.</summary>
        public IWorkspace Workspace
        {
            get { return DBUtilities.CreateWorkspace(System.IO.Path.Combine(Path, Name + ".gdb"), DBUtilities.WorkspaceType.FileGDB); }
        }
    }

    public partial class FolderCollection
    {
        private readonly Project m_project;
        internal FolderCollection(Project project) { m_project = project; }
        public Folder this[string folderType] { get { return new Folder(m_project, folderType); } }
    }

    /// <summary>A folder of a project (such as "Trade Areas"): each item in it is a layer file.</summary>
    public partial class Folder
    {
        internal Folder(Project project, string name)
        {
            Project = project;
            Name = name;
            Path = System.IO.Path.Combine(project.Path, name);
            Items = new ItemCollection(this);
        }

        public Project Project { get; private set; }
        public string Name { get; private set; }
        public string Path { get; private set; }
        public ItemCollection Items { get; private set; }

        /// <summary>The name, or the name with the first number that makes it new in the folder.</summary>
        public string GetUnusedItemName(string baseName)
        {
            string name = baseName;
            for (int n = 1; Items.Contains(name); n++) name = baseName + "_" + n;
            return name;
        }

        /// <summary>A name of a feature class in the project's geodatabase, after the item's name, not yet taken.</summary>
        public IDatasetName GetUnusedFeatureClassName(string itemName)
        {
            var ws = Project.Workspace;
            var baseName = new string(itemName.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            string name = baseName;
            for (int n = 1; ((IWorkspace2)ws).get_NameExists(esriDatasetType.esriDTFeatureClass, name); n++) name = baseName + "_" + n;
            return new FeatureClassNameClass { Name = name, WorkspaceName = new WorkspaceNameClass { PathName = ws.PathName } };
        }
    }

    public partial class ItemCollection
    {
        private readonly Folder m_folder;
        internal ItemCollection(Folder folder) { m_folder = folder; }

        private string FileOf(string name) { return System.IO.Path.Combine(m_folder.Path, name + ".lyr"); }

        public bool Contains(string name) { return File.Exists(FileOf(name)); }

        public FolderItem this[string name] { get { return new MultiLayerItem(m_folder, name); } }

        public FolderItem Add(string name)
        {
            Directory.CreateDirectory(m_folder.Path);
            return new MultiLayerItem(m_folder, name);
        }
    }

    public partial class FolderItem
    {
        internal FolderItem(Folder folder, string name)
        {
            ParentFolder = folder;
            Name = name;
        }

        public string Name { get; private set; }
        public Folder ParentFolder { get; private set; }
        internal string LayerFilePath { get { return Path.Combine(ParentFolder.Path, Name + ".lyr"); } }
    }

    /// <summary>An item of layers; its main layer's data is in the project's geodatabase.</summary>
    public partial class MultiLayerItem : FolderItem
    {
        internal MultiLayerItem(Folder folder, string name) : base(folder, name)
        {
            MainLayer = new BALayer(this);
        }

        public BALayer MainLayer { get; private set; }
    }

    public partial class BALayer
    {
        private readonly FolderItem m_item;
        internal BALayer(FolderItem item) { m_item = item; }

        public IWorkspace Workspace { get { return m_item.ParentFolder.Project.Workspace; } }
        public IFeatureLayer Layer { get; set; }

        /// <summary>Writes the layer into the item's layer file.</summary>
        public void Save()
        {
            if (Layer != null && !DBUtilities.SaveLayerFile(Layer, m_item.LayerFilePath))
                throw new BAException(m_item.LayerFilePath);
        }
    }
}
