using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using dalraRa.Common;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.BAInterfaces
{
    /// <summary>A report template under the name the files in the dalraRa namespaces reach: its map and data tables.</summary>
    public partial interface IReportTemplateMetadata : global::BAInterfaces.IReportTemplateMetadata
    {
        ReportTemplateMetadata.MapInfoData MapInfo { get; }
        global::BAInterfaces.IReportTableInfo GetDataTableByProgName(string progName);
    }

    public partial interface IReportVariableInfo : global::BAInterfaces.IReportVariableInfo { }

    /// <summary>A picture of a report, shown unless its condition holds.</summary>
    public partial interface IImageInfo
    {
        string FileName { get; set; }
        string SuppressCondition { get; set; }
    }

    public partial interface IImageInfos : IEnumerable
    {
        int Count { get; }
        IImageInfo CreateItem();
        void Add(IImageInfo image);
    }

    public partial interface IReportTables
    {
        int Count { get; }
        object get_item(int index);
    }

    /// <summary>A report under the name the files in the dalraRa namespaces reach: its report file, tables and pictures.</summary>
    public partial interface IReportMetadata
    {
        ReportFileInfo Report { get; }
        IReportTables Tables { get; }
        IImageInfos Images { get; }
    }
}

namespace BAInterfaces
{
    public partial interface IReportMetadata : dalraRa.BAInterfaces.IReportMetadata { }
}

namespace dalraRa.Common
{
    /// <summary>The report file of a report: its file name (in the report's folder, or a full path), title and template.</summary>
    public partial class ReportFileInfo
    {
        public string FileName { get; set; }
        public string Title { get; set; }
        public string TemplateName { get; set; }

        public static implicit operator ReportFileInfo(string fileName)
        {
            return new ReportFileInfo { FileName = fileName };
        }
    }

    public partial class ReportTemplateMetadata : dalraRa.BAInterfaces.IReportTemplateMetadata
    {
        /// <summary>
        /// The map of the report: &lt;Map Name="" Width="" Height="" GroupField=""/&gt; in "metadata.xml" (width and
        /// height in twips); the report's pictures are made at that size, one for each value of the group field.
        /// </summary>
        public partial class MapInfoData
        {
            public string Name { get; set; } = "Map";
            public int Width { get; set; } = 1232 * 15;
            public int Height { get; set; } = 871 * 15;
            public bool Insert { get; set; } = true;
            public GroupInfo Group { get; } = new GroupInfo();

            public partial class GroupInfo
            {
                public string FieldName { get; set; } = "";
            }
        }

        private MapInfoData m_mapInfo;

        public MapInfoData MapInfo
        {
            get
            {
                if (m_mapInfo == null)
                {
                    m_mapInfo = new MapInfoData();
                    string file = FolderPath == null ? null : Path.Combine(FolderPath, MetadataFileName);
                    XElement map = file != null && File.Exists(file) ? XDocument.Load(file).Root.Element("Map") : null;
                    if (map != null)
                    {
                        m_mapInfo.Name = (string)map.Attribute("Name") ?? m_mapInfo.Name;
                        m_mapInfo.Width = (int?)map.Attribute("Width") ?? m_mapInfo.Width;
                        m_mapInfo.Height = (int?)map.Attribute("Height") ?? m_mapInfo.Height;
                        m_mapInfo.Group.FieldName = (string)map.Attribute("GroupField") ?? "";
                    }
                }
                return m_mapInfo;
            }
        }

        global::BAInterfaces.IReportTableInfo dalraRa.BAInterfaces.IReportTemplateMetadata.GetDataTableByProgName(string progName)
        {
            return GetDataTableByProgName(progName);
        }

        /// <summary>Makes the template's tables, empty, in the folder and binds them; the items made are the tables.</summary>
        public void CreateReportTables(string folder, out List<object> outputItems)
        {
            Directory.CreateDirectory(folder);
            var workspace = (IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0);
            outputItems = new List<object>();
            foreach (var table in AllTables)
            {
                table.ITable = workspace.CreateTable(table.Name, table.CreateFields(), null, null, "");
                outputItems.Add(table.ITable);
            }
        }

        public partial class FieldList : List<ReportFieldInfo>
        {
            public static implicit operator ArrayList(FieldList fields)
            {
                return new ArrayList(fields);
            }
        }

        public partial class ReportTableInfo
        {
            /// <summary>A field of the table as the tools set it up: its type as a field type and its scale.</summary>
            public partial class FieldInfo : ReportFieldInfo
            {
                public int Scale { get; set; }

                /// <summary>The type as the template writes it (String, Integer or Double).</summary>
                public string TypeName { get { return base.Type; } set { base.Type = value; } }

                public new esriFieldType Type
                {
                    get
                    {
                        switch ((base.Type ?? "").ToLowerInvariant())
                        {
                            case "integer": return esriFieldType.esriFieldTypeInteger;
                            case "double": return esriFieldType.esriFieldTypeDouble;
                            default: return esriFieldType.esriFieldTypeString;
                        }
                    }
                    set
                    {
                        switch (value)
                        {
                            case esriFieldType.esriFieldTypeSmallInteger:
                            case esriFieldType.esriFieldTypeInteger: base.Type = "Integer"; break;
                            case esriFieldType.esriFieldTypeSingle:
                            case esriFieldType.esriFieldTypeDouble: base.Type = "Double"; break;
                            default: base.Type = "String"; break;
                        }
                    }
                }
            }
        }

        public partial class ReportVariableInfo : dalraRa.BAInterfaces.IReportVariableInfo { }
    }

    public partial class ReportMetadata
    {
        public ReportMetadata() { }

        /// <summary>A report of the template in the folder, holding the template's tables.</summary>
        public ReportMetadata(ReportTemplateMetadata templateMeta, string folder)
        {
            FolderPath = folder;
            Report = templateMeta.TemplateInfo.FileName;
            Report.TemplateName = templateMeta.TemplateName;
            Title = templateMeta.Title;
            foreach (var table in templateMeta.AllTables)
                Tables.Add(table);
        }

        public ImageInfoCollection Images { get; } = new ImageInfoCollection();

        string global::BAInterfaces.IReportMetadata.Report
        {
            get { return Report == null || Report.FileName == null ? null : Path.Combine(FolderPath ?? "", Report.FileName); }
        }

        dalraRa.BAInterfaces.IReportTables dalraRa.BAInterfaces.IReportMetadata.Tables { get { return new TableList(Tables); } }

        dalraRa.BAInterfaces.IImageInfos dalraRa.BAInterfaces.IReportMetadata.Images { get { return Images; } }

        public partial class ImageInfo : dalraRa.BAInterfaces.IImageInfo
        {
            public string FileName { get; set; }
            public string SuppressCondition { get; set; }
        }

        public partial class ImageInfoCollection : dalraRa.BAInterfaces.IImageInfos
        {
            private readonly List<dalraRa.BAInterfaces.IImageInfo> m_items = new List<dalraRa.BAInterfaces.IImageInfo>();
            public int Count { get { return m_items.Count; } }
            public dalraRa.BAInterfaces.IImageInfo CreateItem() { return new ImageInfo(); }
            public void Add(dalraRa.BAInterfaces.IImageInfo image) { m_items.Add(image); }
            public IEnumerator GetEnumerator() { return m_items.GetEnumerator(); }
        }

        private sealed class TableList : dalraRa.BAInterfaces.IReportTables
        {
            private readonly IList m_tables;
            public TableList(IList tables) { m_tables = tables; }
            public int Count { get { return m_tables.Count; } }
            public object get_item(int index) { return m_tables[index]; }
        }
    }
}

namespace dalraRa.ReportingRuntime
{
    public static partial class ReportFrameworkUtilities
    {
        public static global::BAInterfaces.IReportMetadata CreateReportFolder(dalraRa.BAInterfaces.IReportTemplateMetadata templateMeta, string outputDir, string reportFileName, string title, out List<object> outputItems)
        {
            return CreateReportFolder((ReportTemplateMetadata)templateMeta, outputDir, reportFileName, title, out outputItems);
        }

        public static void CreateReport(dalraRa.BAInterfaces.IReportMetadata reportMeta, global::BAInterfaces.IReportTemplateMetadata templateMeta, out List<object> outputItems, IEnumerable reportFormats)
        {
            CreateReport((global::BAInterfaces.IReportMetadata)reportMeta, templateMeta, out outputItems, reportFormats);
        }

        /// <summary>The size of the template's map, in twips.</summary>
        public static tagPOINT GetExportRect(global::BAInterfaces.IReportTemplateMetadata templateMeta, string mapName, bool useDefault)
        {
            var map = ((ReportTemplateMetadata)templateMeta).MapInfo;
            return new tagPOINT { x = map.Width, y = map.Height };
        }
    }
}
