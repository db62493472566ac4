/*
 * Maps a project's segmentation folders onto plain directories. Project combines its path with
 * fixed subfolder names into a RepositoryFolder, and each item in such a folder is a subdirectory
 * wrapped in a FolderItem. The interface redeclarations chain across the namespaces, so one
 * Project or ProjectRepository object is reachable under each interface name. A FolderItem reads
 * its metadata from its directory when it is created. Save writes that metadata back only when it
 * is a segmentation profile, so Metadata or Comments must be set before calling Save.
 */
using System.IO;
using System.Linq;
using dalraRa.Common.DataAccess;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.BAInterfaces
{
    /// <summary>A folder of a project; each item in it is a folder of files.</summary>
    public partial interface IBAFolder
    {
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

    /// <summary>The folders of a project's segmentation items.</summary>
    public partial interface IBAProject
    {
        string Name { get; }
        object SegmentationProfilesFolder { get; }
        object TargetGroupsFolder { get; }
        object SegmentationAnalysesFolder { get; }
        IBAFolder CustomersFolder { get; }
    }

    public partial interface IBARepository : BACommonInterfacesLib.IBARepository
    {
        new IBAProject GetProject(string name);
    }
}

namespace BAInterfaces
{
    public partial interface IBAFolder : dalraRa.BAInterfaces.IBAFolder
    {
    }

    public partial interface IBAExtension
    {
        global::BAInterfaces.IBAProject ActiveProject { get; }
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

namespace dalraRa.Common.DataAccess
{
    /// <summary>The folders of the segmentation items of a project.</summary>
    public partial class Project : esriBA.Common.Interfaces.IBAProject
    {
        /// <summary>
        /// The three segmentation folders share a "Segmentation" parent, while Customers sits
        /// directly under the project path; no directory is created here.
        /// </summary>
        public object SegmentationProfilesFolder { get { return Utilities.ProjectFolder(Path, "Segmentation", "Profiles"); } }
        public object TargetGroupsFolder { get { return Utilities.ProjectFolder(Path, "Segmentation", "Target groups"); } }
        public object SegmentationAnalysesFolder { get { return Utilities.ProjectFolder(Path, "Segmentation", "Analyses"); } }
        public dalraRa.BAInterfaces.IBAFolder CustomersFolder { get { return Utilities.ProjectFolder(Path, "Customers"); } }
    }

    public partial class Project
    {
        private sealed partial class ProjectFolder
        {
            /// <summary>
            /// Each call builds a new RepositoryFolder over Path, so no folder state is kept
            /// between calls.
            /// </summary>
            public void DeleteItem(string name, string documentPath) { Utilities.ProjectFolder(Path).DeleteItem(name, documentPath); }
            public dalraRa.BAInterfaces.IBAFolderItem GetItem(string name, string documentPath) { return Utilities.ProjectFolder(Path).GetItem(name, documentPath); }
            public dalraRa.BAInterfaces.IBAFolderItem CreateItem(string name, string documentPath) { return Utilities.ProjectFolder(Path).CreateItem(name, documentPath); }
        }
    }

    public partial class ProjectRepository : esriBA.Common.Interfaces.IBARepository
    {
        /// <summary>
        /// Both explicit implementations return the same Project object; the cast throws
        /// InvalidCastException if the class's own GetProject yields another type.
        /// </summary>
        esriBA.Common.Interfaces.IBAProject esriBA.Common.Interfaces.IBARepository.GetProject(string name) { return (Project)GetProject(name); }
        dalraRa.BAInterfaces.IBAProject dalraRa.BAInterfaces.IBARepository.GetProject(string name) { return (Project)GetProject(name); }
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
    }

    /// <summary>
    /// The projects of the output repository (<see cref="Repository2"/>): a project is a folder holding a folder for
    /// each kind of item ("Segmentation/Profiles", "Segmentation/Target groups", "Segmentation/Analyses",
    /// "Customers"); an item of those is a folder of files.
    /// </summary>
    public static partial class Utilities
    {
        public static string RepositoryFolderPath { get { return Repository2.RepositoryDir; } }

        public static string GetProjectProperty() { return Repository2.ActiveProject.Name; }

        /// <summary>
        /// The folder is only a path: for example, ("C:\p", "Segmentation", "Profiles") gives
        /// "C:\p\Segmentation\Profiles" whether or not that directory exists.
        /// </summary>
        public static global::BAInterfaces.IBAFolder ProjectFolder(params string[] path) { return new RepositoryFolder(Path.Combine(path)); }

        /// <summary>The target groups that come with the data set: the "Target groups" folder of its data folder.</summary>
        public static string GetPredefinedTargetGroupsFolderName()
        {
            // With no data folder, the null becomes "", so the result is the relative path "Target
            // groups".
            return Path.Combine(BDSLib.BDSData.Folder ?? "", "Target groups");
        }

        private class RepositoryFolder : global::BAInterfaces.IBASegmentationProfilesFolder
        {
            public RepositoryFolder(string path) { Path = path; }

            public string Path { get; private set; }

            /// <summary>
            /// A folder whose directory is missing gives an empty array rather than an error.
            /// </summary>
            public IArray GetItemsNames(string filter)
            {
                var names = new ArrayClass();
                // The filter is a case-sensitive substring test: "Pro" matches "My Profile" but
                // not "profile". An empty or null filter keeps every name, and names come back
                // sorted.
                if (Directory.Exists(Path))
                    foreach (var d in Directory.GetDirectories(Path).Select(System.IO.Path.GetFileName).OrderBy(n => n))
                        if (string.IsNullOrEmpty(filter) || d.Contains(filter)) names.Add(d);
                return names;
            }

            /// <summary>
            /// documentPath is ignored here and in GetItem and CreateItem.
            /// </summary>
            public void DeleteItem(string name, string documentPath) { IOUtilities.DeleteDirectory(System.IO.Path.Combine(Path, name)); }

            public dalraRa.BAInterfaces.IBAFolderItem GetItem(string name, string documentPath)
            {
                // Only the directory's existence decides; a directory without metadata.xml still
                // gives an item, and its Metadata is null.
                return Directory.Exists(System.IO.Path.Combine(Path, name)) ? new FolderItem(Path, name) : null;
            }

            public dalraRa.BAInterfaces.IBAFolderItem CreateItem(string name, string documentPath)
            {
                // CreateDirectory does nothing for an existing directory, so creating an existing
                // name returns that item with its stored metadata.
                Directory.CreateDirectory(System.IO.Path.Combine(Path, name));
                return new FolderItem(Path, name);
            }
        }

        /// <summary>An item of a folder: a profile (or other segmentation item) kept in a folder of its own.</summary>
        private class FolderItem : dalraRa.BAInterfaces.IBAFolderItem, dalraRa.BAInterfaces.IBAPersistentItem, global::BAInterfaces.IBASegmentationProfileItem, global::BAInterfaces.IBAPersistentItem
        {
            private readonly string m_parent;
            private string m_name;
            private SessionParameters m_metadata;

            public FolderItem(string parent, string name)
            {
                m_parent = parent;
                m_name = name;
                // Deserialize returns null when metadata.xml is absent, so a new item's Save
                // writes nothing until Metadata is set.
                m_metadata = SegProfileMetadataClass.Deserialize(ItemPath);
            }

            private string ItemPath { get { return Path.Combine(m_parent, m_name); } }

            public string Name
            {
                get { return m_name; }
                set
                {
                    // Directory.Move throws if the target name exists, and m_name changes only
                    // after the move succeeds, so the item keeps pointing at a real directory. The
                    // following Save then writes into the renamed directory.
                    Directory.Move(ItemPath, Path.Combine(m_parent, value));
                    m_name = value;
                    Save();
                }
            }

            /// <summary>
            /// Comments is not loaded from the file and starts as null, so Save keeps the stored
            /// comments until this property is set.
            /// </summary>
            public string Comments { get; set; }

            public object Metadata
            {
                get { return m_metadata; }
                // Any value that is not a SessionParameters throws InvalidCastException; null is
                // accepted.
                set { m_metadata = (SessionParameters)value; }
            }

            /// <summary>
            /// This reloads the metadata from disk and discards unsaved changes to Metadata.
            /// </summary>
            public void Load() { m_metadata = SegProfileMetadataClass.Deserialize(ItemPath); }

            public void Save()
            {
                var profile = m_metadata as SegProfileMetadataClass;
                // Only profiles are written here; a TargetGroupMetadataClass, which is also a
                // SessionParameters, is silently skipped.
                if (profile == null) return;
                if (Comments != null) profile.Comments = Comments;
                // This overwrites metadata.xml and profile.xml in the item directory.
                profile.Serialize(ItemPath);
            }
        }
    }
}
