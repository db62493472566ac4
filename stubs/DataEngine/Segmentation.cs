// Stand-in for the data engine's segmentation data: the data folder's segment list (segments.csv:
// CODE,NAME after a header line) and its geography levels that carry segments, the polygon layers
// with the segment-code field SEGCODE (the dominant segment of the unit) and a count field SEG<code>
// for each segment (households of that segment in the unit) and SEGTOTAL (all households of the unit).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;

namespace BDSLib
{
    public static partial class BDSData
    {
        public const string SegmentsFile = "segments.csv";
        public const string SegmentCodeField = "SEGCODE";
        public const string SegmentFieldPrefix = "SEG";
        public const string SegmentTotalField = "SEGTOTAL";

        /// <summary>The segments of the data folder (code, name), none without a segment list.</summary>
        public static IList<KeyValuePair<string, string>> Segments
        {
            get
            {
                var folder = Folder;
                if (folder == null || !File.Exists(Path.Combine(folder, SegmentsFile))) return new KeyValuePair<string, string>[0];
                return File.ReadAllLines(Path.Combine(folder, SegmentsFile)).Skip(1)
                    .Select(l => l.Split(new[] { ',' }, 2).Select(s => s.Trim()).ToArray())
                    .Where(c => c[0].Length > 0)
                    .Select(c => new KeyValuePair<string, string>(c[0], c.Length > 1 ? c[1] : c[0]))
                    .ToList();
            }
        }

        /// <summary>The polygon layers of the data folder that have the segment-code field, by name.</summary>
        public static IList<string> SegmentationLevels
        {
            get
            {
                var folder = Folder;
                if (folder == null) return new string[0];
                var ws = (IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0);
                return Directory.GetFiles(folder, "*.shp").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n)
                    .Where(n => ws.OpenFeatureClass(n).FindField(SegmentCodeField) >= 0).ToList();
            }
        }
    }
}

namespace BDSLib
{
    public partial interface IBDSReader
    {
        /// <summary>The layer's main table.</summary>
        IBDSTable MainLayer { get; }
    }

    public partial interface IBDSTable
    {
        IBDSDataSourceInfo DataSourceInfo { get; }
    }

    /// <summary>The fields that name a unit of the layer: its ID ("ID") and name ("NAME"), "" when it has none.</summary>
    public partial interface IBDSDataSourceInfo
    {
        string IDFieldName { get; }
        string NameFieldName { get; }
    }

    public partial class BDSReaderClass : IBDSTable, IBDSDataSourceInfo
    {
        public IBDSTable MainLayer { get { return this; } }
        public IBDSDataSourceInfo DataSourceInfo { get { return this; } }
        public string IDFieldName { get { return FeatureClass.FindField("ID") >= 0 ? "ID" : ""; } }
        public string NameFieldName { get { return FeatureClass.FindField("NAME") >= 0 ? "NAME" : ""; } }
    }
}
