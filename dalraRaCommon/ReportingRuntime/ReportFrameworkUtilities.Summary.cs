using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BAInterfaces;
using BDSLib;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace BAInterfaces
{
    public partial interface IReportTemplateMetadata
    {
        List<dalraRa.Common.ReportTemplateMetadata.ReportTableInfo> DataTableInfos { get; }
        dalraRa.Common.ReportTemplateMetadata.TemplateInfoData TemplateInfo { get; }
    }

    public partial interface IReportMetadata
    {
        /// <summary>The version of the data set the report was made from.</summary>
        string Version { get; set; }
    }
}

namespace dalraRa.Common
{
    public partial class ReportMetadata
    {
        public string Version { get; set; }
    }

    /// <summary>A data set that knows its data version.</summary>
    public partial interface IDSDataset3
    {
        string Version { get; }
    }

    /// <summary>The reader of a map document's page layout.</summary>
    public partial interface IMapReader
    {
        IPageLayout PageLayout { get; }
    }

    public static partial class Utilities
    {
        public static string[] CreateArrayFromStringArray(IStringArray array)
        {
            var result = new string[array == null ? 0 : array.Count];
            for (int i = 0; i < result.Length; i++) result[i] = array.get_Element(i);
            return result;
        }

        /// <summary>The reader of the default map document: none is installed.</summary>
        public static IMapReader GetDefaultMXDReader() { return null; }

        /// <summary>The page layout of the desktop's document: no desktop hosts the tools here.</summary>
        public static IPageLayout GetDocumentPageLayout()
        {
            object doc = GetMxDocumentObject();
            return doc == null ? null : GetDocumentPageLayout(doc);
        }
    }
}

namespace dalraRa.ReportingRuntime
{
    /// <summary>The report styles installed with the product (the folders in "Report Styles").</summary>
    public partial class ReportStyles
    {
        public static ReportStyles GlobalStyles { get { return new ReportStyles(); } }

        public IList<string> ViewStyles
        {
            get
            {
                var folder = Path.Combine(GlobalProperties.InstallDir, "Report Styles");
                return Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(Path.GetFileName).OrderBy(d => d).ToList() : new List<string>();
            }
        }
    }

    public partial class OnlineReportStyleInfo
    {
        public string Name { get; set; }
    }

    /// <summary>The online reports of the enrichment service: its stand-in offers no report templates and no styles.</summary>
    public static partial class OnlineReportsBuilder
    {
        public static string[] GetTemplateNames() { return new string[0]; }

        public static bool IsOnlineTemplateName(string name)
        {
            return GetTemplateNames().Contains(name);
        }

        public static OnlineReportStyleInfo[] GetSupportedStyles() { return new OnlineReportStyleInfo[0]; }
    }

    /// <summary>The online templates of the report tools and the errors of online reports.</summary>
    public abstract partial class BaseReportsGPFunction
    {
        protected string[] GetOnlineReportTemplates() { return OnlineReportsBuilder.GetTemplateNames(); }

        /// <summary>The report templates shared on the portal: the portal stand-in shares none.</summary>
        protected string[] GetPortalTemplates() { return new string[0]; }

        /// <summary>Online templates need no data layer: with one chosen, a missing data layer is no error.</summary>
        protected void ValidateDataLayerForOnlineTemplates(string dataLayerParam, string templatesParam)
        {
            var templates = m_paramsSupport.GetMultiValuesList(templatesParam).Cast<string>().ToList();
            if (templates.Count > 0 && templates.All(OnlineReportsBuilder.IsOnlineTemplateName) && m_paramsSupport.IsParameterBad(dataLayerParam))
                m_paramsSupport.SetGoodParameter(dataLayerParam);
        }

        /// <summary>Each error of an online report is a warning; an error when no report was made at all.</summary>
        protected void ProcessOnlineErrors(IGPMessages messages, List<string> errors, bool noReports)
        {
            foreach (string e in errors)
            {
                if (noReports) messages.AddError(80005, e);
                else messages.AddWarning(e);
            }
        }

        /// <summary>The error messages, one a line.</summary>
        protected static string CheckErrorMessages(IGPMessages messages)
        {
            var lines = new List<string>();
            for (int i = 0; i < messages.Count; i++)
                if (messages.GetMessage(i).IsError()) lines.Add(messages.GetMessage(i).Description);
            return string.Join(Environment.NewLine, lines);
        }

        protected ITrackCancel GetTrackCancelFromGPEnvironment() { return new TrackCancelClass(); }
    }

    /// <summary>The values of a boundary's areas for a report: a row per area, the area fields and a value per header.</summary>
    public partial class BoundaryData
    {
        public string BoundaryName { get; set; }
        public List<Dictionary<string, object>> Rows { get; } = new List<Dictionary<string, object>>();
        public void Clear() { Rows.Clear(); }
    }

    /// <summary>Writes the rows of the boundaries into the data tables of a report (its header tables get one row).</summary>
    public partial class ReportDataXmlWriter
    {
        private readonly ReportTemplateMetadata m_template;

        public ReportDataXmlWriter(ReportTemplateMetadata template) { m_template = template; }

        public void Write(IReportMetadata report, BoundaryData[] records, ArrayList headers, int templateIndex)
        {
            var header = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "TITLE", report.Report.Title } };
            foreach (var table in m_template.HeaderTableInfos)
                ReportFrameworkUtilities.InsertRow(table, header);
            foreach (BoundaryData data in records.Where(r => r != null))
                foreach (var row in data.Rows)
                    foreach (var table in m_template.DataTableInfos)
                        ReportFrameworkUtilities.InsertRow(table, row);
        }
    }

    public static partial class ReportFrameworkUtilities
    {
        public const string SUMMARY_TEMPLATE = "Summary";
        public const string BUSINESS_TEMPLATE = "Business";
        /// <summary>The business report field of the number of businesses in an area.</summary>
        public const string BUSINESS_COUNT = "BUS_COUNT";

        /// <summary>Adds a row to a report table: each field takes the value of its name (DBNull when there is none).</summary>
        public static void InsertRow(ReportTemplateMetadata.ReportTableInfo table, IDictionary<string, object> values)
        {
            IRow row = table.ITable.CreateRow();
            foreach (var f in table.Fields.Where(f => f.Type != esriFieldType.esriFieldTypeOID))
            {
                object v;
                if (!values.TryGetValue(f.ProgName, out v) || v == null) continue;
                row.set_Value(f.FieldIndex, f.Type == esriFieldType.esriFieldTypeString ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : v);
            }
            row.Store();
        }

        /// <summary>A blank picture for the report's map: no map is drawn here (the host's display).</summary>
        public static void AddBlankMapImage(IReportMetadata report)
        {
            string file = Path.Combine(report.FolderPath, "map.jpg");
            using (var bitmap = new Bitmap(400, 300))
            {
                using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.White);
                bitmap.Save(file, ImageFormat.Jpeg);
            }
            var image = report.Images.CreateItem();
            image.FileName = Path.GetFileName(file);
            report.Images.Add(image);
        }

        public static void CreateReportImages(IPageLayout pageLayout, IMap map, IBoundaryInfo boundary, IReportMetadata report, IReportTemplateMetadata template, BoundaryData data, IGeometry extent, ILayer layer)
        {
            AddBlankMapImage(report);
        }

        /// <summary>The template's tables, empty, in the report's folder, bound to the template.</summary>
        public static void CopyTemplateFiles(IReportTemplateMetadata templateMeta, IReportMetadata report)
        {
            List<object> items;
            var made = CreateReportFolder((ReportTemplateMetadata)templateMeta, report.FolderPath, ((ReportTemplateMetadata)templateMeta).TemplateInfo.FileName, report.Report.Title, out items);
            report.Report.FileName = made.Report.FileName;
            foreach (var table in made.Tables) report.Tables.Add(table);
        }

        /// <summary>True when the layer has features (selected ones only when asked) within the analysis extent; count is their number.</summary>
        public static bool CheckBoundariesInExtent(IDataset dataset, bool useSelected, IGPEnvironmentManager envMgr, bool useExtent, out int count)
        {
            var fc = dataset as IFeatureClass ?? (dataset as IFeatureLayer)?.FeatureClass;
            ISelectionSet selection = useSelected && dataset is IFeatureSelection sel ? sel.SelectionSet : null;
            IGeometry extent = useExtent ? Utilities.GetAnalysisExtent(envMgr) : null;
            count = 0;
            if (fc == null) return false;
            IFeatureCursor cursor = fc.Search(null, false);
            for (IFeature f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                if (selection != null && selection.Count > 0 && !SelectionHolds(selection, f.OID)) continue;
                if (extent != null && ((IRelationalOperator)extent).Disjoint(f.Shape)) continue;
                count++;
            }
            return count > 0;
        }

        private static bool SelectionHolds(ISelectionSet selection, int oid)
        {
            IEnumIDs ids = selection.IDs;
            for (int id = ids.Next(); id >= 0; id = ids.Next()) if (id == oid) return true;
            return false;
        }

        /// <summary>The template folders: the user's templates folder, then those shipped beside the program.</summary>
        private static IEnumerable<string> TemplateFolders(string type)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string root in new[] { Utilities.GetReportTemplatesFolderPath(), ReportTemplateMetadata.ShippedTemplatesFolder })
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                foreach (string dir in Directory.GetDirectories(root).OrderBy(d => d))
                {
                    string file = Path.Combine(dir, ReportTemplateMetadata.MetadataFileName);
                    if (File.Exists(file) && (string)XDocument.Load(file).Root.Attribute("Type") == type && names.Add(Path.GetFileName(dir)))
                        yield return dir;
                }
            }
        }

        private static ReportTemplateMetadata Read(string dir, IDictionary<string, ReportTemplateMetadata> cache)
        {
            ReportTemplateMetadata meta;
            if (cache == null || !cache.TryGetValue(dir, out meta))
            {
                meta = ReportTemplateMetadata.Deserialize(dir);
                if (cache != null) cache[dir] = meta;
            }
            return meta;
        }

        private static IEnumerable<ReportTemplateMetadata.ReportFieldInfo> ValueFields(ReportTemplateMetadata meta)
        {
            return meta.DataTableInfos.SelectMany(t => t.Fields).Where(f => !BABatchReportsBuilder.AreaFields.Contains(f.ProgName, StringComparer.OrdinalIgnoreCase));
        }

        public static string[] GetReportTemplates(IDataset dataLayer)
        {
            return GetReportTemplates(dataLayer, null);
        }

        /// <summary>
        /// The summary templates (Type="Summary" in metadata.xml) that fit the business data layer:
        /// each value field of their data tables is a variable of the layer.
        /// </summary>
        public static string[] GetReportTemplates(IDataset dataLayer, IDictionary<string, ReportTemplateMetadata> cache)
        {
            var fc = dataLayer as IFeatureClass;
            IBDSReader reader = fc == null ? null : Utilities.GetBDSReader(fc);
            if (reader == null) return new string[0];
            return TemplateFolders(SUMMARY_TEMPLATE)
                .Where(d => ValueFields(Read(d, cache)).All(f => reader.Summarizations.FindSummarization(f.ProgName) >= 0))
                .Select(Path.GetFileName).ToArray();
        }

        /// <summary>
        /// The business templates (Type="Business"): each value field of their data tables is the number
        /// of businesses (BUS_COUNT) or a numeric field of the business layer (any, when no layer is given).
        /// </summary>
        public static string[] GetBusinessReportTemplates(IDataset dataLayer, IDictionary<string, ReportTemplateMetadata> cache)
        {
            var fc = dataLayer as IFeatureClass;
            return TemplateFolders(BUSINESS_TEMPLATE)
                .Where(d => fc == null || ValueFields(Read(d, cache)).All(f => f.ProgName == BUSINESS_COUNT || fc.FindField(f.ProgName) >= 0))
                .Select(Path.GetFileName).ToArray();
        }

        /// <summary>The value fields of the templates' data tables (each once): their names in the template, field names, long names and tables.</summary>
        public static void CreateReportFieldsCollection(ReportTemplateMetadata[] templates, out ArrayList headers, out ArrayList fieldNames, out List<string> longNames, out List<string> groupNames)
        {
            var names = headers = new ArrayList();
            fieldNames = new ArrayList();
            longNames = new List<string>();
            groupNames = new List<string>();
            foreach (var table in templates.SelectMany(t => t.DataTableInfos))
                foreach (var f in table.Fields.Where(f => !names.Contains(f.ProgName)))
                {
                    headers.Add(f.ProgName);
                    fieldNames.Add(f.Name);
                    longNames.Add(string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias);
                    groupNames.Add(table.ProgName);
                }
        }

        /// <summary>
        /// The business values of each area of the boundary (its features, selected only when asked,
        /// within the analysis extent when asked; with no boundary the whole business layer): the
        /// businesses inside it counted (BUS_COUNT) and each other header, a field of the business
        /// layer, summed. A header the layer does not hold is taken out of the headers.
        /// </summary>
        public static BoundaryData CalculateBusinessReportValues(IBoundaryInfo boundary, ref ArrayList headers, string boundaryName, IGPEnvironmentManager envMgr, bool useExtent, ITrackCancel trackCancel, IFeatureLayer businessLayer)
        {
            IFeatureClass business = businessLayer.FeatureClass;
            foreach (string h in headers.Cast<string>().ToList())
                if (h != BUSINESS_COUNT && business.FindField(h) < 0) headers.Remove(h);
            IGeometry extent = useExtent ? Utilities.GetAnalysisExtent(envMgr) : null;
            var points = new List<IFeature>();
            IFeatureCursor cursor = business.Search(null, false);
            for (IFeature f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                if (extent == null || !((IRelationalOperator)extent).Disjoint(f.Shape)) points.Add(f);

            string[] names = headers.Cast<string>().ToArray();
            var data = new BoundaryData { BoundaryName = boundaryName };
            var areas = new List<KeyValuePair<IFeature, IGeometry>>();
            if (boundary == null || boundary.FeatureClass == null)
                areas.Add(new KeyValuePair<IFeature, IGeometry>(null, null));
            else
            {
                ISelectionSet selection = boundary.UseSelectedFeatures && boundary.Layer is IFeatureSelection sel ? sel.SelectionSet : null;
                IFeatureCursor ac = boundary.FeatureClass.Search(null, false);
                for (IFeature a = ac.NextFeature(); a != null; a = ac.NextFeature())
                    if ((selection == null || selection.Count == 0 || SelectionHolds(selection, a.OID)) && (extent == null || !((IRelationalOperator)extent).Disjoint(a.Shape)))
                        areas.Add(new KeyValuePair<IFeature, IGeometry>(a, a.ShapeCopy));
            }
            foreach (var area in areas)
            {
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (area.Key == null)
                    row["AREA_ID"] = row["AREA_DESC"] = string.IsNullOrEmpty(boundaryName) ? businessLayer.Name : boundaryName;
                else
                {
                    row["AREA_ID"] = FieldValue(area.Key, boundary.AreaIDField) ?? area.Key.OID;
                    row["AREA_DESC"] = FieldValue(area.Key, boundary.AreaDescField);
                    row["STORE_ID"] = FieldValue(area.Key, boundary.StoreIDField);
                    row["STORE_NAME"] = FieldValue(area.Key, boundary.StoreNameField);
                }
                IGeometry shape = area.Value;
                if (shape != null && ((IGeoDataset)business).SpatialReference != null) shape.Project(((IGeoDataset)business).SpatialReference);
                var inside = points.Where(p => shape == null || !((IRelationalOperator)shape).Disjoint(p.Shape)).ToList();
                foreach (string h in names)
                {
                    if (h == BUSINESS_COUNT) row[h] = inside.Count;
                    else
                    {
                        int i = business.FindField(h);
                        row[h] = inside.Sum(p => p.get_Value(i) is DBNull ? 0 : Convert.ToDouble(p.get_Value(i)));
                    }
                }
                data.Rows.Add(row);
                if (trackCancel != null && !trackCancel.Continue()) break;
            }
            return data;
        }

        private static object FieldValue(IFeature f, string field)
        {
            int i = string.IsNullOrEmpty(field) ? -1 : f.Fields.FindField(field);
            return i < 0 || f.get_Value(i) is DBNull ? null : f.get_Value(i);
        }
    }
}
