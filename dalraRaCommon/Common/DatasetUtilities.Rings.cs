/*
 * Hands callers the current data set and a new data query in one call.
 */
using System.IO;
using BACommonInterfacesLib;
using BDSLib;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    public static partial class DatasetUtilities
    {
        public static void GetDSDQObjects(out IDSDataset dataset, out IDataQuery dataQuery)
        {
            dataset = CurrentDataset;
            // Each call makes a new query object, which opens layers by name from the current data
            // set's data folder.
            dataQuery = GetBADataQuery();
        }
    }
}
