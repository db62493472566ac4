// Stand-in for the product's demographic data engine: business data layers are the polygon
// shapefiles of a data folder (one per geography level, with numeric variable fields), described by
// the folder's variables.csv (name, alias, how it sums). A summary of an area takes each polygon's
// values by the share of the polygon that lies inside the area.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Microsoft.Win32;

namespace BDSLib
{
    public enum BDSSystemNamesLimits
    {
        MAX_FIELD_NAME_LENGTH = 64,
    }

    public partial interface IBDSSummarization
    {
        string Name { get; set; }
        string Alias { get; set; }
        string FieldName { get; set; }
        string SummaryType { get; set; }
    }

    public partial interface IBDSSummarization4 : IBDSSummarization
    {
        /// <summary>True when the value can only grow as the area grows (a sum).</summary>
        bool AscendFlag { get; }
    }

    public partial interface IBDSSummarizations
    {
        int Count { get; }
        IBDSSummarization GetSum(int index);
        int FindSummarization(string name);
    }

    public partial interface IBDSReader
    {
        IBDSSummarizations Summarizations { get; }
    }

    public partial interface IBDSReader2 : IBDSReader
    {
        IBDSHierarchy Hierarchy { get; }
    }

    public partial class BDSSummarizationClass : IBDSSummarization4
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string FieldName { get; set; }
        /// <summary>SUM or AVG.</summary>
        public string SummaryType { get; set; }
        public bool AscendFlag { get { return SummaryType == "SUM"; } }
    }

    public partial class BDSSummarizationsClass : IBDSSummarizations
    {
        internal readonly List<IBDSSummarization> Items = new List<IBDSSummarization>();
        public int Count { get { return Items.Count; } }
        public IBDSSummarization GetSum(int index) { return Items[index]; }
        public int FindSummarization(string name)
        {
            return Items.FindIndex(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>The geography levels of the data folder, finest first: its polygon layers.</summary>
    public partial class BDSHierarchyClass : IBDSHierarchy, IBDSIndexingParameters, IBDSHierarchyFile
    {
        private class Level : IBDSHierarchyLevel
        {
            public string ID { get; set; }
            public string Caption { get; set; }
            public double DefaultTolerance { get { return 0; } }
        }

        internal readonly List<IFeatureClass> Levels = new List<IFeatureClass>();
        public string Name { get { return FileName == null ? "" : Path.GetFileName(FileName); } }
        public string FileName { get; internal set; }
        public esriBAThresholdMeasureType MeasureType { get { return esriBAThresholdMeasureType.esriBAThresholdArea; } }
        public int TimeToBuild { get { return 0; } }
        public int LevelCount { get { return Levels.Count; } }
        public IFeatureClass GetLevel(int index) { return Levels[index]; }

        public IBDSHierarchyLevel get_Level(int index)
        {
            var ds = (IDataset)Levels[index];
            return new Level { ID = ds.Name, Caption = ((IObjectClass)Levels[index]).AliasName };
        }
    }

    /// <summary>
    /// The reader of one business data layer: the variables its feature class holds, and the hierarchy of
    /// its .bds file (beside the layer) or else that of the data folder.
    /// </summary>
    public partial class BDSReaderClass : IBDSReader2
    {
        private readonly BDSSummarizationsClass m_sums = new BDSSummarizationsClass();

        public BDSReaderClass(IFeatureClass featureClass)
        {
            FeatureClass = featureClass;
            foreach (var v in BDSData.Variables)
                if (featureClass.FindField(v.FieldName) >= 0) m_sums.Items.Add(v);
            var ds = featureClass as IDataset;
            var file = ds == null || ds.Workspace == null ? null : Path.Combine(ds.Workspace.PathName, ds.Name + ".bds");
            FileName = file != null && File.Exists(file) ? file : null;
        }

        public IFeatureClass FeatureClass { get; private set; }
        public IBDSSummarizations Summarizations { get { return m_sums; } }
        public IBDSHierarchy Hierarchy { get { return FileName != null ? FileHierarchyOf() : FeatureClass != null ? BDSData.Hierarchy : null; } }
    }

    /// <summary>
    /// The data folder: the first of the current data set's data folders (its "DemographyDataDir1",
    /// "DemographyDataDir2", ... properties; the data set is named by the global property "Default Dataset ID")
    /// that holds a variables.csv.
    /// </summary>
    public static partial class BDSData
    {
        private const string ProductKey = @"Software\dalraRa\BusinessAnalyst";
        public const string VariablesFile = "variables.csv";

        public static string Folder
        {
            get
            {
                using (var props = Registry.CurrentUser.OpenSubKey(ProductKey + @"\Properties"))
                {
                    var id = props == null ? null : props.GetValue("Default Dataset ID") as string;
                    if (string.IsNullOrEmpty(id)) return null;
                    using (var ds = Registry.CurrentUser.OpenSubKey(ProductKey + @"\Datasets\" + id))
                    {
                        for (int i = 1; ds != null && i < 20; i++)
                        {
                            var dir = ds.GetValue("DemographyDataDir" + i) as string;
                            if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, VariablesFile))) return dir;
                        }
                        return null;
                    }
                }
            }
        }

        /// <summary>The variables of variables.csv: NAME,ALIAS,TYPE (SUM or AVG), after a header line.</summary>
        public static IList<BDSSummarizationClass> Variables
        {
            get
            {
                var folder = Folder;
                if (folder == null) return new BDSSummarizationClass[0];
                return File.ReadAllLines(Path.Combine(folder, VariablesFile)).Skip(1)
                    .Select(l => l.Split(',').Select(s => s.Trim()).ToArray())
                    .Where(c => c.Length >= 1 && c[0].Length > 0)
                    .Select(c => new BDSSummarizationClass
                    {
                        Name = c[0],
                        FieldName = c[0],
                        Alias = c.Length > 1 && c[1].Length > 0 ? c[1] : c[0],
                        SummaryType = c.Length > 2 && c[2].ToUpperInvariant() == "AVG" ? "AVG" : "SUM",
                    }).ToList();
            }
        }

        /// <summary>The polygon layers of the folder, finest (most polygons) first.</summary>
        public static BDSHierarchyClass Hierarchy
        {
            get
            {
                var h = new BDSHierarchyClass();
                var folder = Folder;
                if (folder == null) return h;
                h.FileName = folder;
                var ws = (IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0);
                var levels = Directory.GetFiles(folder, "*.shp").OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => ws.OpenFeatureClass(Path.GetFileNameWithoutExtension(f)))
                    .Where(fc => fc.ShapeType == esriGeometryType.esriGeometryPolygon)
                    .OrderByDescending(fc => fc.FeatureCount(null));
                h.Levels.AddRange(levels);
                return h;
            }
        }

        /// <summary>True when the feature class is a polygon layer of the data folder.</summary>
        public static bool Holds(IFeatureClass featureClass)
        {
            var folder = Folder;
            var ds = featureClass as IDataset;
            if (folder == null || ds == null || featureClass.ShapeType != esriGeometryType.esriGeometryPolygon) return false;
            return string.Equals(Path.GetFullPath(ds.Workspace.PathName.Replace('\\', '/')).TrimEnd('/'),
                Path.GetFullPath(folder.Replace('\\', '/')).TrimEnd('/'), StringComparison.Ordinal);
        }

        /// <summary>
        /// The values of the summarizations in the area: each polygon of the level counts by the share
        /// of its area inside the area; a sum adds the shares of the values, an average weighs them by
        /// the overlapping areas.
        /// </summary>
        public static double[] Summarize(IFeatureClass level, IGeometry area, IList<IBDSSummarization> sums)
        {
            var result = new double[sums.Count];
            if (area == null || area.IsEmpty) return result;
            var levelSR = ((IGeoDataset)level).SpatialReference;
            var a = (IGeometry)((IClone)area).Clone();
            if (levelSR != null && a.SpatialReference != null) a.Project(levelSR);
            var index = sums.Select(s => level.FindField(s.FieldName)).ToArray();
            var weights = new double[sums.Count];
            var filter = new SpatialFilterClass { Geometry = a.Envelope, SpatialRel = esriSpatialRelEnum.esriSpatialRelEnvelopeIntersects };
            var cursor = level.Search(filter, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                var shape = f.Shape;
                double whole = ((IArea)shape).Area;
                if (shape.IsEmpty || whole <= 0) continue;
                var inside = ((ITopologicalOperator)a).Intersect(shape, esriGeometryDimension.esriGeometry2Dimension) as IArea;
                double part = inside == null ? 0 : inside.Area;
                if (part <= 0) continue;
                for (int i = 0; i < sums.Count; i++)
                {
                    if (index[i] < 0) continue;
                    double v = Convert.ToDouble(f.get_Value(index[i]) is DBNull ? 0 : f.get_Value(index[i]), CultureInfo.InvariantCulture);
                    if (sums[i].SummaryType == "AVG") { result[i] += v * part; weights[i] += part; }
                    else result[i] += v * part / whole;
                }
            }
            for (int i = 0; i < sums.Count; i++)
                if (sums[i].SummaryType == "AVG") result[i] = weights[i] > 0 ? result[i] / weights[i] : 0;
            return result;
        }
    }
}
