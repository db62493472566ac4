// Stand-in for the desktop GIS host's workspace factories (folders of shapefiles, *.gdb folders, text files, memory).
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.DataSourcesFile
{
    public partial class ShapefileWorkspaceFactoryClass : WorkspaceFactoryBase
    {
        public override esriWorkspaceType WorkspaceType { get { return esriWorkspaceType.esriFileSystemWorkspace; } }
        protected override string Extension { get { return ""; } }
    }

    public partial class ShapefileWorkspaceFactory : ShapefileWorkspaceFactoryClass { }
}

namespace ESRI.ArcGIS.DataSourcesOleDB
{
    public partial class TextFileWorkspaceFactoryClass : ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass { }
}

namespace ESRI.ArcGIS.DataSourcesGDB
{
    public partial class FileGDBWorkspaceFactoryClass : WorkspaceFactoryBase
    {
        public override esriWorkspaceType WorkspaceType { get { return esriWorkspaceType.esriLocalDatabaseWorkspace; } }
        protected override string Extension { get { return ".gdb"; } }
    }

    public partial class FileGDBWorkspaceFactory : FileGDBWorkspaceFactoryClass { }

    /// <summary>Workspaces that live only while the process runs.</summary>
    public partial class InMemoryWorkspaceFactoryClass : WorkspaceFactoryBase
    {
        public override esriWorkspaceType WorkspaceType { get { return esriWorkspaceType.esriLocalDatabaseWorkspace; } }
        protected override string Extension { get { return ""; } }
        public override IWorkspaceName Create(string parentDirectory, string name, IPropertySet connectionProperties, int hWnd)
        {
            return new WorkspaceNameClass { PathName = DataStore.InMemoryPrefix + name, Type = WorkspaceType, WorkspaceFactoryProgID = GetType().Name };
        }
        public override bool IsWorkspace(string fileName) { return DataStore.IsInMemory(fileName); }
    }

    public partial class ScratchWorkspaceFactoryClass : InMemoryWorkspaceFactoryClass
    {
        /// <summary>
        /// Here the default scratch workspace is an in-memory one, while the ArcObjects scratch
        /// factory makes a geodatabase in the temporary directory on disk.
        /// </summary>
        public IWorkspace DefaultScratchWorkspace { get { return OpenFromFile(DataStore.InMemoryPrefix + "scratch", 0); } }
    }
}
