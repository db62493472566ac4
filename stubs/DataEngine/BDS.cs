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
        string Name { get; }
        string Alias { get; }
        string FieldName { get; }
        string SummaryType { get; }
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

    /// <summary>The geography levels of the data, finest first.</summary>
    public partial interface IBDSHierarchy
    {
        int LevelCount { get; }
        IFeatureClass GetLevel(int index);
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

    public partial class BDSHierarchyClass : IBDSHierarchy
    {
        internal readonly List<IFeatureClass> Levels = new List<IFeatureClass>();
        public int LevelCount { get { return Levels.Count; } }
        public IFeatureClass GetLevel(int index) { return Levels[index]; }
    }

    /// <summary>The reader of one business data layer: the variables its feature class holds.</summary>
    public partial class BDSReaderClass : IBDSReader2
    {
        private readonly BDSSummarizationsClass m_sums = new BDSSummarizationsClass();

        public BDSReaderClass(IFeatureClass featureClass)
        {
            FeatureClass = featureClass;
            foreach (var v in BDSData.Variables)
                if (featureClass.FindField(v.FieldName) >= 0) m_sums.Items.Add(v);
        }

        public IFeatureClass FeatureClass { get; private set; }
        public IBDSSummarizations Summarizations { get { return m_sums; } }
        public IBDSHierarchy Hierarchy { get { return BDSData.Hierarchy; } }
    }

    /// <summary>
    /// The data folder: the "DataDir" property of the current data set (the data set named by the
    /// global property "Default Dataset ID").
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
                        var dir = ds == null ? null : ds.GetValue("DataDir") as string;
                        return string.IsNullOrEmpty(dir) || !File.Exists(Path.Combine(dir, VariablesFile)) ? null : dir;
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
