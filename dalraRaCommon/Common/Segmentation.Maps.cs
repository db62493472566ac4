using System;
using System.IO;
using System.Xml.Serialization;

namespace dalraRa.Common
{
    /// <summary>What a segmentation map analysis made, kept as metadata.xml in its result folder.</summary>
    public class SegAnalysisMetadata
    {
        public const string MetadataFileName = "metadata.xml";

        [Flags]
        public enum SegAnalysisTypeEnum
        {
            None = 0,
            SegAnalysisTypeFC = 1,
            SegAnalysisTypeReport = 2,
            catMap = 4,
        }

        public class MapInfoClass
        {
            /// <summary>The layer file of the map.</summary>
            public string MainLayerFile;
            /// <summary>The tool that made the map.</summary>
            public string Type;
        }

        public SegAnalysisTypeEnum AnalysisType;
        public MapInfoClass MapInfo = new MapInfoClass();
        [XmlIgnore]
        public ReportMetadata ReportMetadata = new ReportMetadata();

        public void Serialize(string folder)
        {
            using (var w = File.CreateText(Path.Combine(folder, MetadataFileName)))
                new XmlSerializer(typeof(SegAnalysisMetadata)).Serialize(w, this);
        }
    }

    public static class SegMetadataConst
    {
        /// <summary>The outputs a segmentation analysis is asked for (the same bits as SegAnalysisTypeEnum).</summary>
        [Flags]
        public enum AnalysisTypeEnum
        {
            satMapOutput = 1,
            satReportOutput = 2,
        }
    }
}

namespace dalraRa.Common
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using BACommonInterfacesLib;
    using ESRI.ArcGIS.Carto;
    using ESRI.ArcGIS.Display;
    using ESRI.ArcGIS.Geodatabase;
    using ESRI.ArcGIS.Geometry;

    public partial class ReportTemplateMetadata
    {
        public partial class ReportTableInfo
        {
            /// <summary>Makes the table, empty, in the folder and binds it.</summary>
            public void CreateITable(string folder)
            {
                Directory.CreateDirectory(folder);
                var workspace = (IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0);
                DBUtilities.DeleteDataset((IWorkspace)workspace, Name);
                ITable = workspace.CreateTable(Name, CreateFields(), null, null, "");
            }
        }
    }

    public partial class ReportMetadata
    {
        /// <summary>The report holds the template's tables.</summary>
        public void SetTables(ReportTemplateMetadata templateMeta)
        {
            Tables.Clear();
            foreach (var table in templateMeta.AllTables) Tables.Add(table);
            Report.FileName = templateMeta.TemplateInfo.FileName;
            Report.Title = templateMeta.Title;
            Report.TemplateName = templateMeta.TemplateName;
        }
    }

    public static partial class DBUtilities
    {
        /// <summary>The kind of workspace analyses write to: shapefiles.</summary>
        public static WorkspaceType GetCurrentWorkspaceType() { return WorkspaceType.Shapefile; }

        /// <summary>The layer of the layer file at the path; null when there is no such file.</summary>
        public static ILayer OpenLayerFile(string path, bool readOnly)
        {
            if (!System.IO.File.Exists(path)) return null;
            var file = new LayerFileClass();
            file.Open(path);
            return file.Layer;
        }
    }

    public static partial class DatasetUtilities
    {
        /// <summary>A text of the segmentation's user interface: the segmentation task's value of that name, else the string resource.</summary>
        public static string ReadSegmentationUIValue(string id)
        {
            var dataset = CurrentDataset;
            var task = dataset == null ? null : dataset.Tasks.FindTaskByID("Segmentation");
            return (task == null ? null : task.SimpleProperties.GetValueByName(id)) ?? RMW.GetStr(id, typeof(DatasetUtilities));
        }
    }

    public static partial class RendererUtilities
    {
        /// <summary>Units in the target ("In") drawn dark, the others light.</summary>
        public static void CreateSymbolsTargetMap(IGeoFeatureLayer layer, string field, string outValue, string inValue, bool transparent)
        {
            layer.Renderer = ValueFills(field, transparent, outValue, inValue);
        }

        /// <summary>A fill for each quadrant of the game plan.</summary>
        public static void CreateSymbolsGamePlanMap(IGeoFeatureLayer layer, string field, string core, string developmental, string niche, string avoid, bool transparent)
        {
            layer.Renderer = ValueFills(field, transparent, core, developmental, niche, avoid);
        }

        /// <summary>Penetration in five classes of equal width between its least and greatest value.</summary>
        public static void CreateSymbolsPenetrationMap(IGeoFeatureLayer layer, string field, bool transparent)
        {
            var renderer = new ClassBreaksRendererClass { Field = field, BreakCount = 5 };
            var fc = layer.FeatureClass;
            int index = fc.FindField(field);
            var values = new List<double>();
            var cursor = fc.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                values.Add(Convert.ToDouble(f.get_Value(index)));
            double min = values.Count == 0 ? 0 : values.Min(), max = values.Count == 0 ? 0 : values.Max();
            renderer.MinimumBreak = min;
            for (int i = 0; i < 5; i++)
            {
                renderer.set_Break(i, min + (max - min) * (i + 1) / 5);
                renderer.set_Symbol(i, Fill(4 - i, transparent));
            }
            layer.Renderer = renderer;
        }

        private static IFeatureRenderer ValueFills(string field, bool transparent, params string[] values)
        {
            var renderer = new UniqueValueRendererClass();
            renderer.set_Field(0, field);
            for (int i = 0; i < values.Length; i++)
                renderer.AddValue(values[i], field, Fill(i * 2, transparent));
            return renderer;
        }
    }

    /// <summary>Makes the image of a layer for a report: a blank image of the asked size (the host draws no maps here).</summary>
    public partial class MapImageRenderer
    {
        private readonly Dictionary<string, string> m_images = new Dictionary<string, string>();
        private readonly List<string> m_envelopes = new List<string>();

        public string BaseFileName { get; set; }
        public Size ExportSize { get; set; }
        public ILayer Layer { get; set; }
        public string OutputFolder { get; set; }

        public void AddEnvelope(string name, IEnvelope envelope) { m_envelopes.Add(name); }

        public void Run()
        {
            foreach (var name in m_envelopes)
            {
                string file = Path.Combine(OutputFolder, name + BaseFileName);
                using (var image = new Bitmap(Math.Max(1, ExportSize.Width / 15), Math.Max(1, ExportSize.Height / 15)))
                    image.Save(file, System.Drawing.Imaging.ImageFormat.Jpeg);
                m_images[name] = file;
            }
        }

        public string GetCreatedImage(string name) { string f; return m_images.TryGetValue(name, out f) ? f : null; }
    }
}

namespace dalraRa.ReportingRuntime
{
    using System.Collections.Generic;
    using dalraRa.Common;

    public static partial class SSUtilities
    {
        /// <summary>The report template of a segmentation tool: the segmentation task's "&lt;tool&gt;Template" value, else the tool's name.</summary>
        public static string GetTemplateSourceFromDataset(string gpName)
        {
            var dataset = DatasetUtilities.CurrentDataset;
            var task = dataset == null ? null : dataset.Tasks.FindTaskByID("Segmentation");
            return (task == null ? null : task.SimpleProperties.GetValueByName(gpName + "Template")) ?? gpName;
        }
    }

    public static partial class ReportFrameworkUtilities
    {
        /// <summary>The report of a segmentation map from its tables (those the tool filled in the report folder) and images.</summary>
        public static void CreateSegmMapReport(ReportMetadata reportMeta, global::BAInterfaces.IReportTemplateMetadata templateMeta, out List<object> outputItems)
        {
            var workspace = (ESRI.ArcGIS.Geodatabase.IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(reportMeta.FolderPath, 0);
            foreach (var table in ((ReportTemplateMetadata)templateMeta).AllTables)
                if (table.ITable == null && System.IO.File.Exists(System.IO.Path.Combine(reportMeta.FolderPath, table.Name + ".dbf")))
                    table.ITable = workspace.OpenTable(table.Name);
            CreateReport((global::BAInterfaces.IReportMetadata)reportMeta, templateMeta, out outputItems, null);
        }
    }
}
