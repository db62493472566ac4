// Stand-in for the product's demographic data engine: what a hierarchy of geography levels says of the data under it.
// Its blocks layer (the finest units) is the finest polygon layer of the data folder, its base types the data
// folder's variables that add up (SUM in variables.csv); a hierarchy is opened from its .bds file.
using System;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;

namespace BDSLib
{
    /// <summary>A geography level by the name of its layer and of its file.</summary>
    public partial interface IBDSGeographyLevelInfo
    {
        string Name { get; }
        string FileName { get; }
    }

    /// <summary>What apportioning counts by (population, households, ...): its name and the field holding it.</summary>
    public partial interface IBDSBaseType
    {
        string Name { get; }
        string BaseField { get; }
    }

    /// <summary>The fields a base type and its weight have in one geography level ("" when none of its own).</summary>
    public partial interface IBDSBaseType3 : IBDSBaseType
    {
        string get_BaseFieldByGeographyLevel(string levelID);
        string get_WeightFieldByGeographyLevel(string levelID);
    }

    public partial interface IBDSHierarchy
    {
        string FileName { get; }
        IBDSGeographyLevelInfo BlocksLayer { get; }
        int BaseTypeCount { get; }
        IBDSBaseType get_BaseType(int index);
    }

    public partial interface IBDSHierarchyFactory
    {
        IBDSHierarchy OpenFromFile(string fileName);
    }

    /// <summary>Opens the hierarchy a .bds file describes.</summary>
    public partial class BDSHierarchyFactoryClass : IBDSHierarchyFactory
    {
        public IBDSHierarchy OpenFromFile(string fileName)
        {
            if (!File.Exists(fileName)) throw new FileNotFoundException("No hierarchy file " + fileName, fileName);
            return new BDSReaderClass(fileName).Hierarchy;
        }
    }

    /// <summary>The data engine's workspaces: folders of shapefiles.</summary>
    public partial class BDSWorkspaceFactoryClass : ShapefileWorkspaceFactoryClass, IBDSWorkspaceFactory { }

    public partial interface IBDSReader
    {
        /// <summary>The ID of the reader's layer in the data set (the name of its layer or file).</summary>
        string StandardLayerDatasetID { get; }
    }

    public partial class BDSReaderClass
    {
        public string StandardLayerDatasetID
        {
            get { return FeatureClass != null ? ((IDataset)FeatureClass).Name : Path.GetFileNameWithoutExtension(FileName ?? ""); }
        }

        private partial class FileHierarchy
        {
            public IBDSGeographyLevelInfo BlocksLayer { get { return BDSData.BlocksLayer; } }
            public int BaseTypeCount { get { return BDSData.BaseTypes.Length; } }
            public IBDSBaseType get_BaseType(int index) { return BDSData.BaseTypes[index]; }
        }
    }

    public partial class BDSHierarchyClass
    {
        public IBDSGeographyLevelInfo BlocksLayer { get { return BDSData.BlocksLayer; } }
        public int BaseTypeCount { get { return BDSData.BaseTypes.Length; } }
        public IBDSBaseType get_BaseType(int index) { return BDSData.BaseTypes[index]; }
    }

    public static partial class BDSData
    {
        private class LevelInfo : IBDSGeographyLevelInfo
        {
            public string Name { get; set; }
            public string FileName { get; set; }
        }

        private class BaseType : IBDSBaseType3
        {
            public string Name { get; set; }
            public string BaseField { get; set; }

            /// <summary>The variable's own field when the level has it.</summary>
            public string get_BaseFieldByGeographyLevel(string levelID)
            {
                var folder = Folder;
                if (folder == null || !File.Exists(Path.Combine(folder, levelID + ".shp"))) return "";
                var level = ((IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0)).OpenFeatureClass(levelID);
                return level.FindField(BaseField) >= 0 ? BaseField : "";
            }

            /// <summary>variables.csv gives no weights.</summary>
            public string get_WeightFieldByGeographyLevel(string levelID) { return ""; }
        }

        /// <summary>The finest polygon layer of the data folder, null when there is none.</summary>
        internal static IBDSGeographyLevelInfo BlocksLayer
        {
            get
            {
                var h = Hierarchy;
                if (h.LevelCount == 0) return null;
                var name = ((IDataset)h.GetLevel(0)).Name;
                return new LevelInfo { Name = name, FileName = name };
            }
        }

        /// <summary>The variables that add up (SUM).</summary>
        internal static IBDSBaseType[] BaseTypes
        {
            get { return Variables.Where(v => v.SummaryType == "SUM").Select(v => (IBDSBaseType)new BaseType { Name = v.Name, BaseField = v.FieldName }).ToArray(); }
        }
    }
}
