using System.IO;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    public static partial class Utilities
    {
        public static IField CreateField(string name, string alias, esriFieldType type)
        {
            return new FieldClass { Name = name, AliasName = alias, Type = type };
        }

        public static IField CreateNumericField(string name, string alias, esriFieldType type, int precision)
        {
            return new FieldClass { Name = name, AliasName = alias, Type = type, Precision = precision };
        }

        /// <summary>Adds the layer to the map of the host's document; without a desktop application there is none.</summary>
        public static void AddLayerToDocument(ILayer layer, object document, bool refresh)
        {
            var doc = document as ESRI.ArcGIS.ArcMapUI.IMxDocument;
            if (doc != null && doc.FocusMap != null) doc.FocusMap.AddLayer(layer);
        }
    }

    public static partial class IOUtilities
    {
        /// <summary>A shapefile path in the folder, after the name, that no file takes yet: name, name_1, ...</summary>
        public static string GetFreeClassFileName(string folder, string name)
        {
            string path = Path.Combine(folder ?? "", name);
            for (int i = 1; File.Exists(path + ".shp") || Directory.Exists(path); i++)
                path = Path.Combine(folder ?? "", name + "_" + i);
            return path + ".shp";
        }
    }

    public static partial class DBUtilities
    {
        /// <summary>The feature class a .bds file describes.</summary>
        public static object OpenBDSDataset(string bdsFile, bool readOnly)
        {
            string workspace, dataset;
            BDSLib.BDSReaderClass.ReadSource(bdsFile, out workspace, out dataset);
            var type = workspace.EndsWith(".gdb", System.StringComparison.OrdinalIgnoreCase) ? WorkspaceType.FileGDB : WorkspaceType.Shapefile;
            return ((IFeatureWorkspace)OpenWorkspace(workspace, type)).OpenFeatureClass(dataset);
        }
    }
}

namespace dalraRa.ReportingRuntime
{
    using System.Linq;

    public static partial class SSUtilities
    {
        /// <summary>The volume of all customers of a profile file (its segments' volumes summed); 0 without the file.</summary>
        public static void GetProfileVolumeInfoSum(string profileFile, out double volume)
        {
            var profile = dalraRa.Common.ProfileDataClass.DeserializeFromFile(profileFile);
            volume = profile == null ? 0 : profile.Clusters.Cast<dalraRa.Common.ProfileDataClass.ClusterDataClass>().Sum(c => c.VolumeInfo);
        }
    }
}
