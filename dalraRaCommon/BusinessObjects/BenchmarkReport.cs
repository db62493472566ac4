using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BACommonInterfacesLib;
using BDSLib;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace BABusinessObjectsLib
{
    /// <summary>What a benchmark report column is sorted by: the value, or its difference, percent or index against the benchmark.</summary>
    public enum esriBABenchmarkSortOptions
    {
        esriBABenchmarkSortNone = 0,
        esriBABenchmarkSortDifference = 1,
        esriBABenchmarkSortPercent = 2,
        esriBABenchmarkSortIndex = 3,
        esriBABenchmarkSortUnavailable = 4,
        BM_COMPARE_BY_ID = esriBABenchmarkSortNone,
        BM_COMPARE_BY_DIFFERENCE = esriBABenchmarkSortDifference,
        BM_COMPARE_BY_PERCENT = esriBABenchmarkSortPercent,
        BM_COMPARE_BY_INDEX = esriBABenchmarkSortIndex,
    }

    /// <summary>Where a benchmark report column comes from: the text info of the area, the demographic data or the area's fields.</summary>
    public enum esriBAUsedLayers
    {
        esriBAUsedLayersNone = 0,
        esriBAUsedLayersTextInfo = 1,
        esriBAUsedLayersDemography = 2,
        esriBAUsedLayersTradeArea = 3,
        esriUseOnlySourceLayers = esriBAUsedLayersTextInfo,
        USED_LAYER_NONE = esriBAUsedLayersTextInfo,
        BDS_LAYER_USED = esriBAUsedLayersDemography,
        TA_LAYER_USED = esriBAUsedLayersTradeArea,
    }

    /// <summary>What the trade areas are compared with.</summary>
    public enum esriBABenchmarkOptions
    {
        esriBABenchmarkNone = 0,
        esriBABenchmarkUseTradeArea = 1,
        esriBABenchmarkUseAverage = 2,
        esriBABenchmarkUseMedian = 3,
    }

    /// <summary>The calculation of areas made of standard geography units (its class's interface).</summary>
    public partial interface BAStdGeoLevelBasedAreasMethod : IBAStdGeoLevelBasedAreasMethod { }

    public partial interface IBABenchmarkReportBuilder
    {
        IFeatureLayer BDSFeatureLayer { get; set; }
        IDSDataset CurrentDataset { get; set; }
        IDataQuery BADataQuery { get; set; }
        string[] SelectedTextInfoFields { get; set; }
        string[] SelectedDemographyFields { get; set; }
        string[] SelectedTradeAreaFields { get; set; }
        /// <summary>The text of each row for a sort by a text column (one entry per row, the benchmark row last).</summary>
        string[] TextColumnToSort { get; set; }
        /// <summary>Only the order of the rows is worked out; nothing is calculated.</summary>
        bool SortOnly { get; set; }
        /// <summary>The rows in report order: the index of each trade area as added, -1 for a calculated benchmark.</summary>
        object OutTradeAreaOrder { get; }
        void AddTradeArea(IFeature feature, int index);
        void AddStdGeoLevelTradeArea(IFeature feature, int index, BAStdGeoLevelBasedAreasMethod method, bool useNewMetadata);
        void UseBenchmark(esriBABenchmarkOptions option, int tradeAreaIndex);
        void UseSortingTradeAreas(esriBABenchmarkSortOptions sortOption, esriBAUsedLayers usedLayer, int fieldIndex, bool descending);
    }

    public partial interface IBABenchmarkReportBuilder2
    {
        /// <summary>
        /// The values of a row (the demographic fields then the trade area fields; a number of a numeric
        /// field as double) and, for each, the difference, percent and index against the benchmark.
        /// </summary>
        void GetBenchmarkResultFromTAEx(int index, out object values, out object differences, out object percents, out object indexes);
    }

    /// <summary>
    /// Benchmark report: the chosen demographic variables of each trade area (summarized from the
    /// business data layer, or by the external method), with its chosen fields, compared with the
    /// benchmark (a trade area, or the average or median of all): the difference (value - benchmark),
    /// the percent (difference / benchmark x 100) and the index (value / benchmark x 100). The rows are
    /// sorted as asked; an average or median row is added after the trade areas (first when unsorted).
    /// </summary>
    public partial class BenchmarkReportBuilderClass : IBABenchmarkReportBuilder, IBABenchmarkReportBuilder2, IBABusinessObject, IDemoCalcSettings, IDemoCalcSettingsGE
    {
        private readonly List<KeyValuePair<int, IFeature>> m_areas = new List<KeyValuePair<int, IFeature>>();
        private esriBABenchmarkOptions m_benchOption;
        private int m_benchIndex;
        private esriBABenchmarkSortOptions m_sortOption = esriBABenchmarkSortOptions.esriBABenchmarkSortUnavailable;
        private esriBAUsedLayers m_sortLayer = esriBAUsedLayers.esriBAUsedLayersNone;
        private int m_sortField;
        private bool m_sortDescending;
        private List<object[]> m_values;
        private List<double[]> m_diff, m_percent, m_index;
        private int[] m_order;

        public IFeatureLayer BDSFeatureLayer { get; set; }
        public IDSDataset CurrentDataset { get; set; }
        public IDataQuery BADataQuery { get; set; }
        public string[] SelectedTextInfoFields { get; set; }
        public string[] SelectedDemographyFields { get; set; }
        public string[] SelectedTradeAreaFields { get; set; }
        public string[] TextColumnToSort { get; set; }
        public bool SortOnly { get; set; }
        public IPropertySet DemoCalcSettings { get; set; }
        public IBADemoCalcMethodGE ExternalDemoCalcMethod { get; set; }
        public object OutTradeAreaOrder { get { return m_order; } }

        public void AddTradeArea(IFeature feature, int index)
        {
            m_areas.Add(new KeyValuePair<int, IFeature>(index, feature));
        }

        /// <summary>A standard geography area: the data here has no standard geography levels, so it is apportioned as the others.</summary>
        public void AddStdGeoLevelTradeArea(IFeature feature, int index, BAStdGeoLevelBasedAreasMethod method, bool useNewMetadata)
        {
            AddTradeArea(feature, index);
        }

        public void UseBenchmark(esriBABenchmarkOptions option, int tradeAreaIndex)
        {
            m_benchOption = option;
            m_benchIndex = tradeAreaIndex;
        }

        public void UseSortingTradeAreas(esriBABenchmarkSortOptions sortOption, esriBAUsedLayers usedLayer, int fieldIndex, bool descending)
        {
            m_sortOption = sortOption;
            m_sortLayer = usedLayer;
            m_sortField = fieldIndex;
            m_sortDescending = descending;
        }

        private bool HasCalculatedBench
        {
            get { return m_benchOption == esriBABenchmarkOptions.esriBABenchmarkUseAverage || m_benchOption == esriBABenchmarkOptions.esriBABenchmarkUseMedian; }
        }

        public void Start(ITrackCancel trackCancel)
        {
            string[] demo = SelectedDemographyFields ?? new string[0];
            string[] taFields = SelectedTradeAreaFields ?? new string[0];
            int n = m_areas.Count;
            if (!SortOnly)
            {
                m_values = new List<object[]>();
                var sorted = m_areas.OrderBy(a => a.Key).ToList();
                double[][] demoValues = CalculateDemography(sorted.Select(a => a.Value).ToArray(), demo);
                for (int i = 0; i < n; i++)
                {
                    if (trackCancel != null && !trackCancel.Continue()) throw new CancelException();
                    IFeature f = sorted[i].Value;
                    var row = new object[demo.Length + taFields.Length];
                    for (int j = 0; j < demo.Length; j++) row[j] = demoValues[i][j];
                    for (int j = 0; j < taFields.Length; j++)
                    {
                        int idx = f.Fields.FindField(taFields[j]);
                        object v = idx < 0 ? null : f.get_Value(idx);
                        bool isText = idx >= 0 && IsText(f.Fields.get_Field(idx).Type);
                        row[demo.Length + j] = isText ? (object)Convert.ToString(v, CultureInfo.InvariantCulture) : Number(v);
                    }
                    m_values.Add(row);
                }
                CalculateBenchmark(demo.Length + taFields.Length);
            }
            m_order = Order(n);
        }

        /// <summary>The demographic values of the areas: by the external method, else summarized from the data layer.</summary>
        private double[][] CalculateDemography(IFeature[] areas, string[] demo)
        {
            var result = areas.Select(a => new double[demo.Length]).ToArray();
            if (demo.Length == 0 || areas.Length == 0) return result;
            if (ExternalDemoCalcMethod != null)
            {
                var summaries = ExternalDemoCalcMethod.CalculateGeoms(areas.Select(a => a.ShapeCopy).ToArray(), false, false);
                for (int i = 0; i < areas.Length; i++)
                    for (int j = 0; j < demo.Length; j++)
                        result[i][j] = Number(summaries[i].get_Value(demo[j]));
                return result;
            }
            IFeatureClass dataFC = BDSFeatureLayer.FeatureClass;
            IBDSSummarizations all = DBUtilities.GetBDSSummarizations(dataFC);
            var sums = new List<IBDSSummarization>();
            foreach (string name in demo)
            {
                int idx = all.FindSummarization(name);
                if (idx < 0) throw new BAGPException(80183, null, name);
                sums.Add(all.GetSum(idx));
            }
            var method = new BAApportionmentDemoCalcMethod(dataFC, sums);
            for (int i = 0; i < areas.Length; i++)
            {
                IBADemoCalcSummary summary = method.CalculateGeom(areas[i].ShapeCopy, false);
                for (int j = 0; j < demo.Length; j++)
                    result[i][j] = Number(summary.get_Value(demo[j]));
            }
            return result;
        }

        /// <summary>The benchmark values (a trade area's, or the average or median of all numbers), then each row against them.</summary>
        private void CalculateBenchmark(int fieldCount)
        {
            int n = m_values.Count;
            var bench = new object[fieldCount];
            if (m_benchOption == esriBABenchmarkOptions.esriBABenchmarkUseTradeArea && m_benchIndex >= 0 && m_benchIndex < n)
                bench = m_values[m_benchIndex];
            else if (HasCalculatedBench)
            {
                for (int j = 0; j < fieldCount; j++)
                {
                    var numbers = m_values.Where(r => r[j] is double).Select(r => (double)r[j]).OrderBy(v => v).ToList();
                    if (numbers.Count == 0) { bench[j] = ""; continue; }
                    if (m_benchOption == esriBABenchmarkOptions.esriBABenchmarkUseAverage)
                        bench[j] = numbers.Average();
                    else
                        bench[j] = numbers.Count % 2 == 1 ? numbers[numbers.Count / 2] : (numbers[numbers.Count / 2 - 1] + numbers[numbers.Count / 2]) / 2;
                }
                m_values.Add(bench);
            }
            m_diff = new List<double[]>();
            m_percent = new List<double[]>();
            m_index = new List<double[]>();
            foreach (object[] row in m_values)
            {
                var d = new double[fieldCount];
                var p = new double[fieldCount];
                var x = new double[fieldCount];
                for (int j = 0; j < fieldCount; j++)
                {
                    if (!(row[j] is double) || !(bench[j] is double)) continue;
                    double v = (double)row[j], b = (double)bench[j];
                    d[j] = v - b;
                    p[j] = b == 0 ? 0 : (v - b) / b * 100;
                    x[j] = b == 0 ? 0 : v / b * 100;
                }
                m_diff.Add(d);
                m_percent.Add(p);
                m_index.Add(x);
            }
        }

        /// <summary>The report order of the rows: as added (a calculated benchmark first), or sorted by the chosen column.</summary>
        private int[] Order(int n)
        {
            var rows = Enumerable.Range(0, n).ToList();
            if (HasCalculatedBench) rows.Insert(0, -1);
            if (m_sortOption == esriBABenchmarkSortOptions.esriBABenchmarkSortUnavailable || m_sortLayer == esriBAUsedLayers.esriBAUsedLayersNone)
                return rows.ToArray();
            Func<int, int> slot = r => r < 0 ? n : r;
            Comparison<int> compare;
            if (TextColumnToSort != null)
                compare = (a, b) => string.Compare(TextColumnToSort[slot(a)] ?? "", TextColumnToSort[slot(b)] ?? "", StringComparison.CurrentCultureIgnoreCase);
            else if (m_values == null || m_sortLayer == esriBAUsedLayers.esriBAUsedLayersTextInfo)
                return rows.ToArray();
            else
            {
                int field = m_sortField + (m_sortLayer == esriBAUsedLayers.esriBAUsedLayersTradeArea ? (SelectedDemographyFields ?? new string[0]).Length : 0);
                Func<int, double> key = r =>
                {
                    int s = slot(r);
                    switch (m_sortOption)
                    {
                        case esriBABenchmarkSortOptions.esriBABenchmarkSortDifference: return m_diff[s][field];
                        case esriBABenchmarkSortOptions.esriBABenchmarkSortPercent: return m_percent[s][field];
                        case esriBABenchmarkSortOptions.esriBABenchmarkSortIndex: return m_index[s][field];
                        default: return m_values[s][field] is double ? (double)m_values[s][field] : 0;
                    }
                };
                compare = (a, b) => key(a).CompareTo(key(b));
            }
            // a stable sort: rows of equal keys keep their order
            var ordered = rows.Select((r, i) => new { r, i }).ToList();
            ordered.Sort((a, b) =>
            {
                int c = compare(a.r, b.r);
                if (m_sortDescending) c = -c;
                return c != 0 ? c : a.i.CompareTo(b.i);
            });
            return ordered.Select(o => o.r).ToArray();
        }

        public void GetBenchmarkResultFromTAEx(int index, out object values, out object differences, out object percents, out object indexes)
        {
            values = m_values[index];
            differences = m_diff[index];
            percents = m_percent[index];
            indexes = m_index[index];
        }

        private static bool IsText(esriFieldType type)
        {
            return type == esriFieldType.esriFieldTypeString || type == esriFieldType.esriFieldTypeDate
                || type == esriFieldType.esriFieldTypeGUID || type == esriFieldType.esriFieldTypeGlobalID;
        }

        private static double Number(object value)
        {
            if (value == null || value is DBNull) return 0;
            double d;
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
        }
    }
}
