// Stand-in for the desktop GIS host's workspaces and names: a folder is a workspace, a folder named *.gdb a geodatabase.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.esriSystem;

namespace ESRI.ArcGIS.Geodatabase
{
    public partial interface IWorkspace
    {
        string PathName { get; }
        esriWorkspaceType Type { get; }
        IWorkspaceFactory WorkspaceFactory { get; }
        IPropertySet ConnectionProperties { get; }
        IEnumDataset get_Datasets(esriDatasetType datasetType);
        IEnumDatasetName get_DatasetNames(esriDatasetType datasetType);
        bool Exists();
        bool IsDirectory();
        void ExecuteSQL(string sqlStmt);
    }

    public partial interface IWorkspace2 : IWorkspace
    {
        bool get_NameExists(esriDatasetType type, string name);
    }

    public partial interface IFeatureWorkspace
    {
        IFeatureClass OpenFeatureClass(string name);
        ITable OpenTable(string name);
        IFeatureDataset OpenFeatureDataset(string name);
        IFeatureClass CreateFeatureClass(string name, IFields fields, UID clsid, UID extclsid, esriFeatureType featureType, string shapeFieldName, string configKeyword);
        ITable CreateTable(string name, IFields fields, UID clsid, UID extclsid, string configKeyword);
    }

    public partial interface IWorkspaceEdit
    {
        void StartEditing(bool withUndoRedo);
        void StopEditing(bool saveEdits);
        void StartEditOperation();
        void StopEditOperation();
        void AbortEditOperation();
        bool IsBeingEdited();
    }

    public partial interface IEnumDataset
    {
        IDataset Next();
        void Reset();
    }

    public partial interface IEnumDatasetName
    {
        IDatasetName Next();
        void Reset();
    }

    internal partial class EnumList<T> : IEnumDataset, IEnumDatasetName where T : class
    {
        private readonly List<T> m_items;
        private int m_pos;
        public EnumList(IEnumerable<T> items) { m_items = items.ToList(); }
        public T NextItem() { return m_pos < m_items.Count ? m_items[m_pos++] : null; }
        IDataset IEnumDataset.Next() { return NextItem() as IDataset; }
        IDatasetName IEnumDatasetName.Next() { return NextItem() as IDatasetName; }
        public void Reset() { m_pos = 0; }
    }

    /// <summary>A folder of shapefiles and dbf/csv tables, a *.gdb folder, or an in-memory workspace.</summary>
    public partial class GdbWorkspace : IWorkspace2, IFeatureWorkspace, IWorkspaceEdit, IDataset
    {
        internal GdbWorkspace(string path, esriWorkspaceType type, IWorkspaceFactory factory)
        {
            PathName = path;
            Type = type;
            WorkspaceFactory = factory;
        }

        public string PathName { get; private set; }
        public esriWorkspaceType Type { get; private set; }
        public IWorkspaceFactory WorkspaceFactory { get; private set; }
        public bool InMemory { get { return DataStore.IsInMemory(PathName); } }

        public IPropertySet ConnectionProperties
        {
            get
            {
                var p = new PropertySetClass();
                p.SetProperty("DATABASE", PathName);
                return p;
            }
        }

        public bool Exists() { return InMemory || Directory.Exists(PathName); }
        public bool IsDirectory() { return Type == esriWorkspaceType.esriFileSystemWorkspace; }
        /// <summary>
        /// Always throws here, whatever the statement. The real workspace passes the SQL statement
        /// on to its underlying database.
        /// </summary>
        public void ExecuteSQL(string sqlStmt) { throw new NotSupportedException("SQL statements are not supported: " + sqlStmt); }

        public IEnumDataset get_Datasets(esriDatasetType datasetType)
        {
            return new EnumList<IDataset>(DataStore.Names(this)
                .Select(n => (IDataset)DataStore.Open(this, n))
                .Where(d => d != null && Fits(d.Type, datasetType)));
        }

        public IEnumDatasetName get_DatasetNames(esriDatasetType datasetType)
        {
            return new EnumList<IDatasetName>(DataStore.Names(this)
                .Select(n => DataStore.Open(this, n))
                .Where(d => d != null && Fits(d.Type, datasetType))
                .Select(d => (IDatasetName)d.FullName));
        }

        private static bool Fits(esriDatasetType actual, esriDatasetType wanted)
        {
            return wanted == esriDatasetType.esriDTAny || actual == wanted;
        }

        public bool get_NameExists(esriDatasetType type, string name)
        {
            var t = DataStore.Open(this, name);
            return t != null && Fits(t.Type, type);
        }

        public IFeatureClass OpenFeatureClass(string name)
        {
            var t = DataStore.Open(this, name);
            if (t == null || t.ShapeFieldName == null)
                throw new System.Runtime.InteropServices.COMException("Cannot open feature class " + name + " in " + PathName);
            return t;
        }

        public ITable OpenTable(string name)
        {
            var t = DataStore.Open(this, name);
            if (t == null) throw new System.Runtime.InteropServices.COMException("Cannot open table " + name + " in " + PathName);
            return t;
        }

        /// <summary>
        /// Always throws here, so no feature dataset can ever be opened. The real workspace opens
        /// an existing feature dataset by name.
        /// </summary>
        public IFeatureDataset OpenFeatureDataset(string name) { throw new System.Runtime.InteropServices.COMException("No feature dataset " + name); }

        public IFeatureClass CreateFeatureClass(string name, IFields fields, UID clsid, UID extclsid, esriFeatureType featureType, string shapeFieldName, string configKeyword)
        {
            return CreateTableImpl(name, fields, shapeFieldName ?? "Shape");
        }

        public ITable CreateTable(string name, IFields fields, UID clsid, UID extclsid, string configKeyword)
        {
            return CreateTableImpl(name, fields, null);
        }

        internal GdbTable CreateTableImpl(string name, IFields fields, string shapeFieldName)
        {
            name = DataStore.BaseName(name);
            if (DataStore.Open(this, name) != null)
                throw new System.Runtime.InteropServices.COMException("Dataset " + name + " already exists in " + PathName);
            if (!InMemory && !Directory.Exists(PathName))
                throw new System.Runtime.InteropServices.COMException("Workspace does not exist: " + PathName);
            var t = new GdbTable(this, name, fields, shapeFieldName);
            DataStore.Register(t);
            t.MarkDirty();
            t.Save();
            return t;
        }

        // editing writes through, so an edit session has nothing to keep
        public void StartEditing(bool withUndoRedo) { }
        public void StopEditing(bool saveEdits) { DataStore.SaveAll(); }
        public void StartEditOperation() { }
        public void StopEditOperation() { }
        /// <summary>
        /// Does nothing here, so edits made since StartEditOperation are kept. The real call rolls
        /// back the open edit operation.
        /// </summary>
        public void AbortEditOperation() { }
        /// <summary>
        /// Always false here, even between StartEditing and StopEditing. The real workspace reports
        /// true while an edit session is open.
        /// </summary>
        public bool IsBeingEdited() { return false; }

        // as a dataset
        public string Name { get { return System.IO.Path.GetFileName(PathName); } }
        public string BrowseName { get { return Name; } set { } }
        public IWorkspace Workspace { get { return this; } }
        public IName FullName { get { return new WorkspaceNameClass { PathName = PathName, Type = Type, WorkspaceFactoryProgID = WorkspaceFactory == null ? "" : WorkspaceFactory.GetType().Name }; } }
        public string Category { get { return Type == esriWorkspaceType.esriFileSystemWorkspace ? "Folder" : "File Geodatabase"; } }
        esriDatasetType IDataset.Type { get { return esriDatasetType.esriDTContainer; } }
        public IPropertySet PropertySet { get { return ConnectionProperties; } }
        public bool CanCopy() { return false; }
        public bool CanDelete() { return true; }
        public bool CanRename() { return false; }
        public IDataset Copy(string copyName, IWorkspace copyWorkspace) { throw new NotSupportedException(); }

        public void Delete()
        {
            foreach (var n in DataStore.Names(this).ToList()) DataStore.Open(this, n)?.Delete();
            if (!InMemory && Directory.Exists(PathName)) Directory.Delete(PathName, true);
        }

        public void Rename(string name) { throw new NotSupportedException(); }
    }

    public partial interface IWorkspaceName : IName
    {
        string PathName { get; set; }
        string WorkspaceFactoryProgID { get; set; }
        esriWorkspaceType Type { get; }
        IWorkspaceFactory WorkspaceFactory { get; }
        IPropertySet ConnectionProperties { get; set; }
        string BrowseName { get; set; }
        string Category { get; }
    }

    public partial class WorkspaceNameClass : IWorkspaceName
    {
        public string PathName { get; set; }
        public string WorkspaceFactoryProgID { get; set; }
        public esriWorkspaceType Type { get; internal set; }
        public IWorkspaceFactory WorkspaceFactory { get { return DataStore.FactoryFor(PathName); } }
        public IPropertySet ConnectionProperties { get; set; }
        public string BrowseName { get; set; }
        public string Category { get { return Type == esriWorkspaceType.esriFileSystemWorkspace ? "Folder" : "File Geodatabase"; } }
        public string NameString { get { return PathName; } set { PathName = value; } }
        public object Open() { return DataStore.OpenWorkspace(PathName); }
    }

    public partial interface IDatasetName : IName
    {
        string Name { get; set; }
        IWorkspaceName WorkspaceName { get; set; }
        esriDatasetType Type { get; }
        string Category { get; }
    }

    public partial interface IFeatureClassName { }
    public partial interface ITableName { }

    public abstract partial class DatasetNameBase : IDatasetName
    {
        public string Name { get; set; }
        public IWorkspaceName WorkspaceName { get; set; }
        public abstract esriDatasetType Type { get; }
        public string Category { get { return Type == esriDatasetType.esriDTTable ? "Table" : "Feature Class"; } }
        public string NameString { get { return WorkspaceName == null ? Name : System.IO.Path.Combine(WorkspaceName.PathName, Name); } set { } }
        public object Open()
        {
            var ws = (GdbWorkspace)WorkspaceName.Open();
            return ws.OpenTable(Name);
        }
    }

    public partial class FeatureClassNameClass : DatasetNameBase, IFeatureClassName
    {
        public override esriDatasetType Type { get { return esriDatasetType.esriDTFeatureClass; } }
    }

    public partial class TableNameClass : DatasetNameBase, ITableName
    {
        public override esriDatasetType Type { get { return esriDatasetType.esriDTTable; } }
    }

    public partial interface IFileNames
    {
        void Add(string name);
        string Next();
        void Reset();
    }

    public partial class FileNamesClass : IFileNames
    {
        private readonly List<string> m_names = new List<string>();
        private int m_pos;
        public void Add(string name) { m_names.Add(name); }
        public string Next() { return m_pos < m_names.Count ? m_names[m_pos++] : null; }
        public void Reset() { m_pos = 0; }
    }

    public partial interface IWorkspaceFactory
    {
        IWorkspace OpenFromFile(string fileName, int hWnd);
        IWorkspace Open(IPropertySet connectionProperties, int hWnd);
        IWorkspaceName Create(string parentDirectory, string name, IPropertySet connectionProperties, int hWnd);
        bool IsWorkspace(string fileName);
        bool ContainsWorkspace(string parentDirectory, IFileNames fileNames);
        IWorkspaceName GetWorkspaceName(string parentDirectory, IFileNames fileNames);
        UID GetClassID();
        esriWorkspaceType WorkspaceType { get; }
        string get_WorkspaceDescription(bool plural);
    }

    public partial interface IWorkspaceFactory2 : IWorkspaceFactory
    {
        IWorkspace OpenFromString(string connectStr, int hWnd);
    }

    /// <summary>Opens and creates workspaces of one kind.</summary>
    public abstract partial class WorkspaceFactoryBase : IWorkspaceFactory2
    {
        public abstract esriWorkspaceType WorkspaceType { get; }
        protected abstract string Extension { get; }

        public IWorkspace OpenFromFile(string fileName, int hWnd)
        {
            if (!IsWorkspace(fileName)) throw new System.Runtime.InteropServices.COMException("Not a workspace: " + fileName);
            return DataStore.OpenWorkspace(fileName, this);
        }

        public IWorkspace Open(IPropertySet connectionProperties, int hWnd)
        {
            return OpenFromFile((string)connectionProperties.GetProperty("DATABASE"), hWnd);
        }

        public IWorkspace OpenFromString(string connectStr, int hWnd)
        {
            return OpenFromFile(connectStr.Replace("DATABASE=", ""), hWnd);
        }

        public virtual IWorkspaceName Create(string parentDirectory, string name, IPropertySet connectionProperties, int hWnd)
        {
            if (Extension != "" && !name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) name += Extension;
            var path = System.IO.Path.Combine(parentDirectory, name);
            // Only creates an empty folder (with the extension added, as above). Creating a real
            // file geodatabase also writes its system tables into that folder.
            Directory.CreateDirectory(path);
            return new WorkspaceNameClass { PathName = path, Type = WorkspaceType, WorkspaceFactoryProgID = GetType().Name };
        }

        public virtual bool IsWorkspace(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !Directory.Exists(fileName)) return false;
            bool gdb = fileName.TrimEnd('/', '\\').EndsWith(".gdb", StringComparison.OrdinalIgnoreCase);
            return gdb == (WorkspaceType == esriWorkspaceType.esriLocalDatabaseWorkspace);
        }

        public bool ContainsWorkspace(string parentDirectory, IFileNames fileNames) { return IsWorkspace(parentDirectory); }

        public IWorkspaceName GetWorkspaceName(string parentDirectory, IFileNames fileNames)
        {
            return new WorkspaceNameClass { PathName = parentDirectory, Type = WorkspaceType, WorkspaceFactoryProgID = GetType().Name };
        }

        /// <summary>
        /// Returns the type's full name as the value. The real factory reports its class GUID here.
        /// </summary>
        public UID GetClassID() { return new UIDClass { Value = GetType().FullName }; }
        public string get_WorkspaceDescription(bool plural) { return WorkspaceType == esriWorkspaceType.esriFileSystemWorkspace ? "Folder" : "File Geodatabase"; }
    }
}
