using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BAInterfaces;
using BDSLib;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.ReportingRuntime
{
    /// <summary>How a report splits its outputs: a report per boundary layer, or the boundaries together.</summary>
    public enum esriBAReportFrameworkOutputType
    {
        ReportFrameworkOutputTypeSingle = 0,
        ReportFrameworkOutputTypeStitched = 1,
        ReportFrameworkOutputTypeMultiPage = 2,
        ReportFrameworkOutputTypeStitchedByBoundary = 3,
        esriBAOTSingleReport = ReportFrameworkOutputTypeMultiPage,
        /// <summary>A report per template in its own folder, its files named after the folder, with its metadata; Build gives the folders.</summary>
        esriBAReportFrameworkOutputTypeFolder = 4,
    }

    /// <summary>What of a boundary layer a report summarizes: each feature, the whole layer, or both.</summary>
    public enum esriBAReportSummarizationOptions
    {
        ReportSummarizationOptionOnlyFeatures = 0,
        ReportSummarizationOptionAllLayerFeatures = 1,
        ReportSummarizationOptionSelectedFeaturesAndAllLayerFeatures = 2,
    }

    /// <summary>A boundary layer a report runs over: its areas, their ID, store, ring and description fields.</summary>
    public partial interface IBoundaryInfo
    {
        ILayer Layer { get; set; }
        IFeatureClass FeatureClass { get; set; }
        string StoreIDField { get; set; }
        string AreaDescField { get; set; }
        bool UseSelectedFeatures { get; set; }
        string AreaIDField { get; set; }
        string RingIDField { get; set; }
        string StoreNameField { get; set; }
        esriBAReportSummarizationOptions SummarizationOptions { get; set; }
        /// <summary>The number of areas the report takes.</summary>
        int NumOfRecords { get; set; }
    }

    public partial class BoundaryInfo : IBoundaryInfo
    {
        public ILayer Layer { get; set; }
        public IFeatureClass FeatureClass { get; set; }
        public string StoreIDField { get; set; }
        public string AreaDescField { get; set; }
        public bool UseSelectedFeatures { get; set; }
        public string AreaIDField { get; set; }
        public string RingIDField { get; set; }
        public string StoreNameField { get; set; }
        public esriBAReportSummarizationOptions SummarizationOptions { get; set; }
        public int NumOfRecords { get; set; }
    }

    public partial interface IBoundaryInfoCollection
    {
        int Count { get; }
        void Add(IBoundaryInfo info);
        IBoundaryInfo GetItem(int index);
    }

    public partial class BoundaryInfoCollection : IBoundaryInfoCollection
    {
        private readonly List<IBoundaryInfo> m_items = new List<IBoundaryInfo>();
        public int Count { get { return m_items.Count; } }
        public void Add(IBoundaryInfo info) { m_items.Add(info); }
        public IBoundaryInfo GetItem(int index) { return m_items[index]; }
    }

    /// <summary>
    /// The reports builder of the summary reports: each report template over the areas of each
    /// boundary layer, with the variables of the data layer summarized in each area (the data engine's
    /// apportionment). A row is an area (a feature, or the whole layer as the boundary's options say):
    /// the template's fields AREA_ID, AREA_DESC, STORE_ID, STORE_NAME and RING take the area's values,
    /// a field named as a variable of the data layer takes its value in the area; a header table gets
    /// one row (TITLE, BOUNDARY, DATA_LAYER). The report is made in a folder of the output folder for
    /// each template and boundary layer, or, for the types other than a report per boundary, for each
    /// template with the rows of all boundary layers.
    /// </summary>
    public partial class BABatchReportsBuilder
    {
        public static readonly string[] AreaFields = { "AREA_ID", "AREA_DESC", "STORE_ID", "STORE_NAME", "RING" };

        public IBoundaryInfoCollection BoundaryInfos { get; set; }
        public IStringArray ReportTemplates { get; set; }
        public bool AddRptDataToBoundary { get; set; }
        public bool InsertMap { get; set; }
        public esriBAReportFrameworkOutputType OutputType { get; set; }
        public string OutputFolder { get; set; }
        public ITrackCancel TrackCancel { get; set; }
        public IGeometry AnalysisExtent { get; set; }
        public IFeatureClass DataFeatureClass { get; set; }
        public IPageLayout PageLayout { get; set; }
        public IMap FocusMap { get; set; }
        public string ReportStyle { get; set; }
        public string[] ReportFormats { get; set; }
        /// <summary>The rows computed (area ID, then the values), when they are to be appended to the boundary.</summary>
        public List<object[]> DataForAppending { get; private set; }

        /// <summary>The results of online templates: none are built here.</summary>
        public List<string> GetOnlineResults() { return new List<string>(); }

        /// <summary>Makes the reports; gives the paths of their report files.</summary>
        public IStringArray Build()
        {
            if (DataFeatureClass == null)
                throw new BAGPUserInfoException(80013);
            IBDSReader reader = Utilities.GetBDSReader(DataFeatureClass);
            var sums = new List<IBDSSummarization>();
            for (int i = 0; reader != null && i < reader.Summarizations.Count; i++)
                sums.Add(reader.Summarizations.GetSum(i));
            DataForAppending = AddRptDataToBoundary ? new List<object[]>() : null;
            IStringArray reports = new StrArrayClass();
            bool perBoundary = OutputType == esriBAReportFrameworkOutputType.ReportFrameworkOutputTypeSingle;
            for (int t = 0; t < ReportTemplates.Count; t++)
            {
                var template = ReportTemplateMetadata.Deserialize(ReportTemplates.get_Element(t));
                var groups = perBoundary
                    ? Enumerable.Range(0, BoundaryInfos.Count).Select(i => new[] { BoundaryInfos.GetItem(i) })
                    : new[] { Enumerable.Range(0, BoundaryInfos.Count).Select(i => BoundaryInfos.GetItem(i)).ToArray() };
                foreach (IBoundaryInfo[] group in groups)
                {
                    string name = string.Join(", ", group.Select(BoundaryName));
                    string folder = IOUtilities.GetFreeFilename(OutputFolder, Safe(template.TemplateName + " - " + name));
                    List<object> items;
                    string fileName = OutputType == esriBAReportFrameworkOutputType.esriBAReportFrameworkOutputTypeFolder ? Path.GetFileName(folder) + ".rpt" : template.TemplateInfo.FileName;
                    var report = ReportFrameworkUtilities.CreateReportFolder(template, folder, fileName, template.Title, out items);
                    report.SubTitle = name;
                    FillHeaders(template, report.Report.Title, name);
                    foreach (IBoundaryInfo boundary in group)
                        foreach (var area in Areas(boundary))
                            AddRow(template, area, sums);
                    if (InsertMap)
                        ReportFrameworkUtilities.AddBlankMapImage(report);
                    ReportFrameworkUtilities.CreateReport(report, template, out items, ReportFormats);
                    template.CloseTables();
                    if (OutputType == esriBAReportFrameworkOutputType.esriBAReportFrameworkOutputTypeFolder)
                    {
                        var meta = (ReportMetadata)report;
                        meta.ExportedReports.AddRange(items.Skip(1).Select(i => new ReportMetadata.ExportedReport { FileName = Path.GetFileName((string)i) }));
                        meta.Serialize(report.FolderPath);
                        DataStore.SaveAll();
                        reports.Add(report.FolderPath);
                    }
                    else
                        reports.Add(Path.Combine(report.FolderPath, report.Report.FileName));
                }
            }
            return reports;
        }

        private static string Safe(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        private static string BoundaryName(IBoundaryInfo b)
        {
            return b.Layer != null ? b.Layer.Name : b.FeatureClass != null ? ((IDataset)b.FeatureClass).Name : "";
        }

        /// <summary>An area of a report: its values of the area fields and its shape.</summary>
        private sealed class Area
        {
            public Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public IGeometry Shape;
        }

        /// <summary>The boundary's areas: its features (selected ones only when asked, within the analysis extent) and/or the whole layer.</summary>
        private IEnumerable<Area> Areas(IBoundaryInfo b)
        {
            var features = new List<IFeature>();
            ISelectionSet selection = b.UseSelectedFeatures && b.Layer is IFeatureSelection sel ? sel.SelectionSet : null;
            IFeatureCursor cursor = b.FeatureClass.Search(null, false);
            for (IFeature f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                if (selection != null && selection.Count > 0 && !Ids(selection).Contains(f.OID)) continue;
                if (AnalysisExtent != null && ((IRelationalOperator)AnalysisExtent).Disjoint(f.Shape)) continue;
                features.Add(f);
            }
            var areas = new List<Area>();
            if (b.SummarizationOptions != esriBAReportSummarizationOptions.ReportSummarizationOptionAllLayerFeatures)
            {
                foreach (IFeature f in features)
                {
                    var a = new Area { Shape = f.ShapeCopy };
                    a.Values["AREA_ID"] = Value(f, b.AreaIDField) ?? f.OID;
                    a.Values["AREA_DESC"] = Value(f, b.AreaDescField);
                    a.Values["STORE_ID"] = Value(f, b.StoreIDField);
                    a.Values["STORE_NAME"] = Value(f, b.StoreNameField);
                    a.Values["RING"] = Value(f, b.RingIDField);
                    areas.Add(a);
                }
            }
            if (b.SummarizationOptions != esriBAReportSummarizationOptions.ReportSummarizationOptionOnlyFeatures && features.Count > 0)
            {
                IGeometry whole = features[0].ShapeCopy;
                foreach (IFeature f in features.Skip(1))
                    whole = ((ITopologicalOperator)whole).Union(f.Shape);
                var a = new Area { Shape = whole };
                a.Values["AREA_ID"] = BoundaryName(b);
                a.Values["AREA_DESC"] = BoundaryName(b);
                areas.Add(a);
            }
            return areas;
        }

        private static HashSet<int> Ids(ISelectionSet selection)
        {
            var ids = new HashSet<int>();
            IEnumIDs e = selection.IDs;
            for (int id = e.Next(); id >= 0; id = e.Next()) ids.Add(id);
            return ids;
        }

        private static object Value(IFeature f, string field)
        {
            int i = string.IsNullOrEmpty(field) ? -1 : f.Fields.FindField(field);
            return i < 0 || f.get_Value(i) is DBNull ? null : f.get_Value(i);
        }

        private void FillHeaders(ReportTemplateMetadata template, string title, string boundary)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "TITLE", title }, { "BOUNDARY", boundary }, { "DATA_LAYER", ((IDataset)DataFeatureClass).Name },
            };
            foreach (var table in template.HeaderTableInfos)
                ReportFrameworkUtilities.InsertRow(table, values);
        }

        private void AddRow(ReportTemplateMetadata template, Area area, List<IBDSSummarization> sums)
        {
            var values = new Dictionary<string, object>(area.Values, StringComparer.OrdinalIgnoreCase);
            var used = sums.Where(s => template.DataTableInfos.Any(t => t.GetFieldByProgName(s.Name) != null)).ToList();
            double[] summary = BDSData.Summarize(DataFeatureClass, area.Shape, used);
            for (int i = 0; i < used.Count; i++) values[used[i].Name] = summary[i];
            foreach (var table in template.DataTableInfos)
                ReportFrameworkUtilities.InsertRow(table, values);
            if (DataForAppending != null)
                DataForAppending.Add(new[] { values["AREA_ID"] }.Concat(summary.Cast<object>()).ToArray());
        }
    }
}
