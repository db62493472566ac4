// Stand-in for the desktop GIS host's table histograms, data statistics and classifications (natural breaks, equal interval, quantile, standard deviation), computing from the table's values.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geodatabase
{
    /// <summary>A histogram of a field divided by the normalization field (rows where that is 0 or null are left out).</summary>
    public partial class BasicTableHistogramClass : ESRI.ArcGIS.Carto.IDataNormalization
    {
        public string NormalizationField { get; set; }
        public ESRI.ArcGIS.Carto.esriDataNormalization NormalizationType { get; set; } = ESRI.ArcGIS.Carto.esriDataNormalization.esriNormalizeByNothing;

        /// <summary>The value of the row to count: the field's value, divided when normalized by a field; null to leave the row out.</summary>
        private object Normalized(IRow row, object value)
        {
            if (NormalizationType != ESRI.ArcGIS.Carto.esriDataNormalization.esriNormalizeByField || string.IsNullOrEmpty(NormalizationField) || value is DBNull) return value;
            int ni = Table.FindField(NormalizationField);
            var n = ni < 0 ? null : row.get_Value(ni);
            if (n == null || n is DBNull || Convert.ToDouble(n) == 0) return DBNull.Value;
            return Convert.ToDouble(value) / Convert.ToDouble(n);
        }
    }
}

namespace ESRI.ArcGIS.esriSystem
{
    public partial interface IClassify
    {
        /// <summary>double[]: the lower bound of the first class, then each class's upper bound.</summary>
        object ClassBreaks { get; }
        string MethodName { get; }
    }

    public partial interface IClassifyGEN
    {
        object ClassBreaks { get; }
        /// <summary>Classes the values (ascending, with their frequencies); numClasses becomes the number of classes made.</summary>
        void Classify(object doubleArrayValues, object longArrayFrequencies, ref int numClasses);
    }

    public partial interface IDeviationInterval
    {
        double DeviationInterval { get; set; }
        double Mean { get; set; }
        double StandardDev { get; set; }
    }

    /// <summary>A classification: values with their frequencies in, class breaks out.</summary>
    public abstract partial class ClassifyBase : IClassify, IClassifyGEN
    {
        public object ClassBreaks { get; protected set; } = new double[0];
        public abstract string MethodName { get; }

        public void Classify(object doubleArrayValues, object longArrayFrequencies, ref int numClasses)
        {
            var values = (double[])doubleArrayValues;
            var freqs = ((Array)longArrayFrequencies).Cast<object>().Select(Convert.ToInt32).ToArray();
            if (values.Length == 0) { ClassBreaks = new double[0]; numClasses = 0; return; }
            var breaks = Breaks(values, freqs, Math.Max(1, numClasses));
            ClassBreaks = breaks;
            numClasses = breaks.Length - 1;
        }

        protected abstract double[] Breaks(double[] values, int[] freqs, int classes);

        /// <summary>Each value repeated as often as it occurs, ascending.</summary>
        protected static double[] Expand(double[] values, int[] freqs)
        {
            return values.SelectMany((v, i) => Enumerable.Repeat(v, freqs[i])).ToArray();
        }

        /// <summary>The minimum, the given upper breaks (ascending, distinct, below the maximum; the first may be the minimum itself) and the maximum.</summary>
        protected static double[] Bounded(double min, IEnumerable<double> inner, double max)
        {
            var list = new List<double> { min };
            foreach (var b in inner.OrderBy(x => x))
                if ((list.Count == 1 ? b >= min : b > list[list.Count - 1]) && b < max) list.Add(b);
            if (max > min || list.Count == 1) list.Add(max);
            return list.ToArray();
        }
    }

    /// <summary>Classes of the same width from the minimum to the maximum.</summary>
    public partial class EqualIntervalClass : ClassifyBase
    {
        public override string MethodName { get { return "Equal Interval"; } }

        protected override double[] Breaks(double[] values, int[] freqs, int classes)
        {
            double min = values[0], max = values[values.Length - 1];
            if (max == min) return new[] { min, max };
            return Enumerable.Range(0, classes + 1).Select(i => i == classes ? max : min + (max - min) * i / classes).ToArray();
        }
    }

    /// <summary>Classes holding the same number of features: each break is the value at a class's share of the sorted values.</summary>
    public partial class QuantileClass : ClassifyBase
    {
        public override string MethodName { get { return "Quantile"; } }

        protected override double[] Breaks(double[] values, int[] freqs, int classes)
        {
            var all = Expand(values, freqs);
            int n = all.Length;
            var inner = Enumerable.Range(1, classes - 1).Select(i => all[Math.Max(0, (int)Math.Ceiling((double)i * n / classes) - 1)]);
            return Bounded(all[0], inner, all[n - 1]);
        }
    }

    /// <summary>
    /// Jenks natural breaks: the classes whose sum of squared deviations from their means is least
    /// (Fisher's exact optimisation over the sorted values, each weighted by its frequency).
    /// </summary>
    public partial class NaturalBreaksClass : ClassifyBase
    {
        public override string MethodName { get { return "Natural Breaks (Jenks)"; } }

        protected override double[] Breaks(double[] values, int[] freqs, int classes)
        {
            int m = values.Length;
            int k = Math.Min(classes, m);
            if (k <= 1) return new[] { values[0], values[m - 1] };
            // prefix sums of weight, weighted value and weighted square
            var w = new double[m + 1]; var s = new double[m + 1]; var s2 = new double[m + 1];
            for (int i = 0; i < m; i++)
            {
                w[i + 1] = w[i] + freqs[i];
                s[i + 1] = s[i] + freqs[i] * values[i];
                s2[i + 1] = s2[i] + freqs[i] * values[i] * values[i];
            }
            Func<int, int, double> ssd = (a, b) => // values a..b-1
            {
                double ww = w[b] - w[a], ss = s[b] - s[a];
                return ww <= 0 ? 0 : (s2[b] - s2[a]) - ss * ss / ww;
            };
            var cost = new double[k + 1, m + 1];
            var from = new int[k + 1, m + 1];
            for (int j = 1; j <= m; j++) cost[1, j] = ssd(0, j);
            for (int c = 2; c <= k; c++)
                for (int j = c; j <= m; j++)
                {
                    cost[c, j] = double.MaxValue;
                    for (int i = c - 1; i < j; i++)
                    {
                        double v = cost[c - 1, i] + ssd(i, j);
                        if (v < cost[c, j]) { cost[c, j] = v; from[c, j] = i; }
                    }
                }
            var upper = new List<double>();
            for (int c = k, j = m; c >= 2; c--)
            {
                int i = from[c, j];
                upper.Add(values[i - 1]);
                j = i;
            }
            return Bounded(values[0], upper, values[m - 1]);
        }
    }

    /// <summary>Classes one deviation interval of standard deviations wide, centred on the mean, cut at the minimum and maximum.</summary>
    public partial class StandardDeviationClass : ClassifyBase, IDeviationInterval
    {
        public double DeviationInterval { get; set; } = 1;
        public double Mean { get; set; }
        public double StandardDev { get; set; }
        public override string MethodName { get { return "Standard Deviation"; } }

        protected override double[] Breaks(double[] values, int[] freqs, int classes)
        {
            double min = values[0], max = values[values.Length - 1];
            double step = DeviationInterval * StandardDev;
            if (step <= 0) return new[] { min, max };
            var inner = new List<double>();
            for (double b = Mean - step / 2; b > min; b -= step) inner.Add(b);
            for (double b = Mean + step / 2; b < max; b += step) inner.Add(b);
            return Bounded(min, inner, max);
        }
    }

    public partial interface IStatisticsResults
    {
        int Count { get; }
        double Minimum { get; }
        double Maximum { get; }
        double Sum { get; }
        double Mean { get; }
        double StandardDeviation { get; }
    }

    public partial class StatisticsResultsClass : IStatisticsResults
    {
        public int Count { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double Sum { get; set; }
        public double Mean { get; set; }
        public double StandardDeviation { get; set; }
    }
}

namespace ESRI.ArcGIS.Geodatabase
{
    public partial interface IDataStatistics
    {
        ICursor Cursor { set; }
        string Field { get; set; }
        IStatisticsResults Statistics { get; }
    }

    /// <summary>Count, minimum, maximum, sum, mean and standard deviation of a field over a cursor's rows (nulls left out).</summary>
    public partial class DataStatisticsClass : IDataStatistics
    {
        public ICursor Cursor { private get; set; }
        public string Field { get; set; }

        public IStatisticsResults Statistics
        {
            get
            {
                var values = new List<double>();
                int fi = -1;
                for (var row = Cursor.NextRow(); row != null; row = Cursor.NextRow())
                {
                    if (fi < 0) fi = row.Fields.FindField(Field);
                    var v = fi < 0 ? null : row.get_Value(fi);
                    if (v != null && !(v is DBNull)) values.Add(Convert.ToDouble(v));
                }
                if (values.Count == 0) return new StatisticsResultsClass();
                double mean = values.Average();
                return new StatisticsResultsClass
                {
                    Count = values.Count, Minimum = values.Min(), Maximum = values.Max(), Sum = values.Sum(), Mean = mean,
                    StandardDeviation = Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / values.Count),
                };
            }
        }
    }
}
