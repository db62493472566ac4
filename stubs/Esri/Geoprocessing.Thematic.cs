// Stand-in for the desktop GIS host's geoprocessing: background running of a tool, the long type's plain name, scratch workspaces.
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPToolBackground
    {
        bool CanRunInBackground { get; set; }
    }

    public partial class GPLongType : GPLongTypeClass { }
}

namespace ESRI.ArcGIS.DataSourcesGDB
{
    public partial interface IScratchWorkspaceFactory
    {
        IWorkspace DefaultScratchWorkspace { get; }
    }

    public partial class ScratchWorkspaceFactoryClass : IScratchWorkspaceFactory { }

    public partial class FileGDBScratchWorkspaceFactoryClass : ScratchWorkspaceFactoryClass { }
    public partial class FileGDBScratchWorkspaceFactory : FileGDBScratchWorkspaceFactoryClass { }
}
