/*
 * Counts the features of a geocoded layer by the value of their match level field and writes the
 * counts, with each one's share of the total, as a report. Build reads the layer through a cursor
 * and fills the template's "data" table in a new report folder. It then has the report written in
 * each requested format. Cancellation is checked for every feature, and progress steps after
 * counting, after filling the table and after rendering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.ReportingRuntime
{
    /// <summary>
    /// The match level summary of a geocoded customer layer: how many customers were located at each match
    /// level (the "Loc_name" field the geocoding writes, the locator that matched; "GEOLEVEL" where the layer
    /// has no such field) and their share of all customers. Table "data": LEVEL, COUNT, PERCENT; variables
    /// LayerDescr and Total.
    /// </summary>
    public partial class BAMatchLevelSummaryReportsBuilder
    {
        public const string MATCH_CODE_FIELD = "Loc_name";
        public const string GEOLEVEL_FIELD = "GEOLEVEL";

        public bool UseSelectedFeatures { get; set; }
        public IFeatureLayer FeatureLayer { get; set; }
        public string LayerDescription { get; set; }
        public string OutputFolder { get; set; }
        public string ReportTitle { get; set; }
        public string ReportTemplatePath { get; set; }
        public ITrackCancel TrackCancel { get; set; }
        public string[] ReportFormats { get; set; }

        /// <summary>Writes the report; the files made: the report folder, the report file and one file per format.</summary>
        public IStringArray Build()
        {
            var fc = FeatureLayer.FeatureClass;
            int level = fc.FindField(MATCH_CODE_FIELD);
            // When neither field exists, the error message names only Loc_name.
            if (level < 0) level = fc.FindField(GEOLEVEL_FIELD);
            if (level < 0) throw new BAException(string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(BAMatchLevelSummaryReportsBuilder)), MATCH_CODE_FIELD));

            HashSet<int> selected = FeatureLayer.SelectedIDs(UseSelectedFeatures);

            var counts = new Dictionary<string, int>();
            var order = new List<string>();
            IFeatureCursor cursor = FeatureLayer.Search(null, false);
            for (IFeature f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                ProgressorUtilities.CheckCancel(TrackCancel);
                // A null set counts every feature; otherwise only features whose OID is in the set
                // are counted.
                if (selected != null && !selected.Contains(f.OID)) continue;
                // Values are grouped by their invariant-culture text, trimmed, so " A" and "A"
                // share one row.
                string key = Convert.ToString(f.get_Value(level), CultureInfo.InvariantCulture).Trim();
                // order keeps the first appearance of each key, and the stable sort below keeps
                // that order among ties: counts A=3, B=5, C=3 give rows B, A, C.
                if (!counts.ContainsKey(key)) { counts[key] = 0; order.Add(key); }
                counts[key]++;
            }
            int total = counts.Values.Sum();
            // This is also reached when a selection leaves no feature to count.
            if (total == 0) throw new BAException("The customer layer has no features.");
            ProgressorUtilities.DoStep(TrackCancel);

            var template = ReportTemplateMetadata.Deserialize(ReportTemplatePath);
            template.TemplateInfo.Title = ReportTitle;
            var variables = new Dictionary<string, string> { { "LayerDescr", LayerDescription }, { "Total", total.ToString(CultureInfo.InvariantCulture) } };
            // Only variables the template already declares are filled; any others are dropped.
            foreach (var v in variables)
                if (template.ReportVariables.Contains(v.Key)) template.ReportVariables[v.Key].Text = v.Value;
            List<object> items;
            var report = ReportFrameworkUtilities.CreateReportFolder(template, OutputFolder, template.TemplateInfo.FileName, ReportTitle, out items);
            var table = template.GetDataTableByProgName("data");
            // The insert cursor buffers rows, so Flush writes them, and the tables are closed
            // before CreateReport reads them back.
            ICursor rows = table.ITable.Insert(true);
            IRowBuffer buffer = table.ITable.CreateRowBuffer();
            foreach (string key in order.OrderByDescending(k => counts[k]))
            {
                buffer.set_Value(table.GetFieldByProgName("LEVEL").FieldIndex, key);
                buffer.set_Value(table.GetFieldByProgName("COUNT").FieldIndex, counts[key]);
                // The share is of the counted features only: 3 of 8 gives 37.5.
                buffer.set_Value(table.GetFieldByProgName("PERCENT").FieldIndex, 100.0 * counts[key] / total);
                rows.InsertRow(buffer);
            }
            rows.Flush();
            template.CloseTables();
            ProgressorUtilities.DoStep(TrackCancel);

            List<object> files;
            ReportFrameworkUtilities.CreateReport(report, template, out files, ReportFormats);
            ProgressorUtilities.DoStep(TrackCancel);
            // The folder comes first, then the paths CreateReport returns: the report file and one
            // per format.
            IStringArray result = new StrArrayClass();
            result.Add(report.FolderPath);
            foreach (object file in files) result.Add((string)file);
            return result;
        }
    }
}
