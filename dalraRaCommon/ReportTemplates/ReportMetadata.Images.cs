/*
 * Lets the code in the dalraRa namespaces reach report templates and reports through the
 * dalraRa.BAInterfaces interfaces, which re-declare the members that code uses: map info, data
 * tables, report tables and images. ReportTemplateMetadata and ReportMetadata answer these through
 * explicit implementations that forward to their own members or wrap their lists in small adapters
 * (ImageInfos, TableList) on each access. CreateReportTables opens a shapefile workspace in a
 * folder and makes one fresh table per template table, keeping each created ITable on its table
 * info for later field lookups. The ReportFrameworkUtilities members cast their arguments to the
 * concrete types before use, so other implementations throw InvalidCastException.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using dalraRa.Common;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.BAInterfaces
{
    /// <summary>A report template under the name the files in the dalraRa namespaces reach: its map and data tables.</summary>
    public partial interface IReportTemplateMetadata : global::BAInterfaces.IReportTemplateMetadata
    {
        ReportTemplateMetadata.MapInfoData MapInfo { get; }
        ReportTemplateMetadata.TemplateInfoData TemplateInfo { get; }
        /// <summary>
        /// ReportTemplateMetadata implements this by forwarding to its public lookup, which
        /// searches only data tables, ignores case and returns null when nothing matches.
        /// </summary>
        IReportTableInfo GetDataTableByProgName(string progName);
    }

    public partial interface IReportVariableInfo : global::BAInterfaces.IReportVariableInfo { }

    public partial interface IImageInfo : global::BAInterfaces.IImageInfo { }

    public partial interface IReportTables
    {
        int Count { get; }
        /// <summary>
        /// TableList passes the index straight to the underlying IList, so an index outside 0 to
        /// Count-1 throws as that list does.
        /// </summary>
        object get_item(int index);
    }

    /// <summary>A report under the name the files in the dalraRa namespaces reach: its report, tables and images.</summary>
    public partial interface IReportMetadata
    {
        global::BAInterfaces.IReportInfo Report { get; }
        IReportTables Tables { get; }
        /// <summary>
        /// A new ImageInfos wrapper is built on each read, but every wrapper reaches the same
        /// ImageInfoCollection.
        /// </summary>
        ImageInfos Images { get; }
    }

    /// <summary>The images of a report as the files in the dalraRa namespaces reach them.</summary>
    public partial class ImageInfos
    {
        /// <summary>
        /// Every member forwards to this collection, so the wrapper keeps no state of its own.
        /// </summary>
        private readonly global::BAInterfaces.IImageInfos m_images;
        public ImageInfos(global::BAInterfaces.IImageInfos images) { m_images = images; }
        public int Count { get { return m_images.Count; } }
        /// <summary>
        /// The item is only made, not stored; Add must be called for it to join the report's
        /// images.
        /// </summary>
        public IImageInfo CreateItem() { return (IImageInfo)m_images.CreateItem(); }
        public void Add(IImageInfo image) { m_images.Add(image); }
    }
}

namespace BAInterfaces
{
    public partial interface IReportMetadata : dalraRa.BAInterfaces.IReportMetadata { }
}

namespace dalraRa.Common
{
    public partial class ReportTemplateMetadata : dalraRa.BAInterfaces.IReportTemplateMetadata
    {
        public partial class MapInfoData
        {
            /// <summary>
            /// Deserialize keeps this default when the Map element has no Name attribute.
            /// </summary>
            public string Name { get; set; } = "Map";
            /// <summary>The size of the map in the report, in twips.</summary>
            public int Width { get; set; } = 1232 * 15;
            /// <summary>
            /// The defaults come to 18480 wide by 13065 high; Width and Height attributes of a Map
            /// element replace them as written, without being multiplied.
            /// </summary>
            public int Height { get; set; } = 871 * 15;
        }

        dalraRa.BAInterfaces.IReportTableInfo dalraRa.BAInterfaces.IReportTemplateMetadata.GetDataTableByProgName(string progName)
        {
            return GetDataTableByProgName(progName);
        }

        /// <summary>Makes the template's tables, empty, in the folder and binds them; the items made are the tables.</summary>
        public void CreateReportTables(string folder, out List<object> outputItems)
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            // A shapefile workspace keeps tables as dBASE files, which is why
            // ReportTableInfo.FileName appends ".dbf".
            var workspace = (IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0);
            outputItems = new List<object>();
            foreach (var table in AllTables)
            {
                // A table left in the folder under the same name is deleted first, so CreateTable
                // makes a new, empty table.
                DBUtilities.DeleteDataset((IWorkspace)workspace, table.Name);
                // Tables are made header tables first, in AllTables order; keeping ITable on the
                // table info lets FieldIndex and FileName resolve, and CloseTables clears it
                // again.
                table.ITable = workspace.CreateTable(table.Name, table.CreateFields(), null, null, "");
                outputItems.Add(table.ITable);
            }
        }

        public partial class FieldList : List<ReportFieldInfo>
        {
            public static implicit operator ArrayList(FieldList fields)
            {
                // The ArrayList is a separate copy, so later changes to either list do not reach
                // the other.
                return new ArrayList(fields);
            }
        }

        public partial class ReportTableInfo
        {
            /// <summary>A field of the table as the tools set it up, with its scale.</summary>
            public partial class FieldInfo : ReportFieldInfo
            {
                public int Scale { get; set; }
            }
        }

        public partial class ReportVariableInfo : dalraRa.BAInterfaces.IReportVariableInfo { }
    }

    public partial class ReportMetadata
    {
        /// <summary>
        /// Deserialize uses this constructor and sets FolderPath itself.
        /// </summary>
        public ReportMetadata() { }

        /// <summary>A report of the template in the folder, holding the template's tables.</summary>
        public ReportMetadata(ReportTemplateMetadata templateMeta, string folder)
        {
            FolderPath = folder;
            Report.FileName = templateMeta.TemplateInfo.FileName;
            Report.Title = templateMeta.Title;
            Report.TemplateName = templateMeta.TemplateName;
            // The report holds the template's own table info objects, not copies, so an ITable set
            // on them is seen through both.
            foreach (var table in templateMeta.AllTables)
                Tables.Add(table);
        }

        global::BAInterfaces.IReportInfo dalraRa.BAInterfaces.IReportMetadata.Report { get { return Report; } }

        /// <summary>
        /// TableList is a live view over Tables, not a snapshot; tables added later are counted.
        /// </summary>
        dalraRa.BAInterfaces.IReportTables dalraRa.BAInterfaces.IReportMetadata.Tables { get { return new TableList(Tables); } }

        dalraRa.BAInterfaces.ImageInfos dalraRa.BAInterfaces.IReportMetadata.Images { get { return new dalraRa.BAInterfaces.ImageInfos(Images); } }

        public partial class ImageInfo : dalraRa.BAInterfaces.IImageInfo { }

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
            // Throws InvalidCastException unless templateMeta is a ReportTemplateMetadata.
            return CreateReportFolder((ReportTemplateMetadata)templateMeta, outputDir, reportFileName, title, out outputItems);
        }

        public static void CreateReport(dalraRa.BAInterfaces.IReportMetadata reportMeta, global::BAInterfaces.IReportTemplateMetadata templateMeta, out List<object> outputItems, IEnumerable reportFormats)
        {
            CreateReport((global::BAInterfaces.IReportMetadata)reportMeta, templateMeta, out outputItems, reportFormats);
        }

        /// <summary>The size of the template's map, in twips.</summary>
        public static tagPOINT GetExportRect(global::BAInterfaces.IReportTemplateMetadata templateMeta, string mapName, bool useDefault)
        {
            // With the defaults this gives x = 18480 and y = 13065.
            var map = ((ReportTemplateMetadata)templateMeta).MapInfo;
            return new tagPOINT { x = map.Width, y = map.Height };
        }
    }
}
