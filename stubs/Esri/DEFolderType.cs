// Stand-in for the GIS host's folder data type under its coclass name: new DEFolderType() makes a DEFolderTypeClass.
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.DataSourcesFile
{
    [ComImport, Guid("5C4E6B0F-8D2A-4F6E-9A51-3B7D2E9C1A47"), CoClass(typeof(DEFolderTypeClass))]
    public partial interface DEFolderType : IGPDataType { }

    public partial class DEFolderTypeClass : DEFolderType { }
}
