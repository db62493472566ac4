using System.IO;
using BACommonInterfacesLib;
using BDSLib;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    public static partial class DatasetUtilities
    {
        /// <summary>The layers of the current data set: the feature classes of its demographic data folder by name.</summary>
        private class DataQuery : IDataQuery
        {
            public IFeatureClass get_FeatureClass(string name, string datasetID)
            {
                var folder = BDSData.Folder;
                if (folder == null || !File.Exists(Path.Combine(folder, name + ".shp"))) return null;
                return ((IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0)).OpenFeatureClass(name);
            }
        }

        public static IDataQuery GetBADataQuery()
        {
            return new DataQuery();
        }

        public static void GetDSDQObjects(out IDSDataset dataset, out IDataQuery dataQuery)
        {
            dataset = CurrentDataset;
            dataQuery = GetBADataQuery();
        }
    }
}
