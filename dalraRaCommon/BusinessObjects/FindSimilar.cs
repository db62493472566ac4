using System;
using System.Linq;
using ESRI.ArcGIS.esriSystem;

namespace BABusinessObjectsLib
{
    /// <summary>
    /// Ranks candidate sites by their likeness to a master site over a set of variables. The sample
    /// vectors are a variables-by-candidates matrix, the master site one value per variable.
    /// </summary>
    public partial interface FindSimilarImpl
    {
        /// <summary>The smallest eigenvalue of a principal component the ranking keeps.</summary>
        double Criterion { get; set; }
        /// <summary>The master site's values (double[], one per variable).</summary>
        object MasterSite { get; set; }
        /// <summary>The candidates' values (double[variables, candidates]).</summary>
        object SampleVectors { get; set; }
        /// <summary>
        /// For the conventional ranking, the percentage of the master's value within which a
        /// candidate's value matches (double[], one per variable). Not set: principal components.
        /// </summary>
        object PercentVector { get; set; }
        ITrackCancel TrackCancel { get; set; }
        /// <summary>The candidates' columns from the most to the least similar (int[]).</summary>
        void Ranking(out object ranking);
        /// <summary>
        /// In rank order: with percentages, the number of variables in which each candidate matches
        /// the master; else its distance to the master over the principal components (double[]).
        /// </summary>
        object RankedTotal { get; }
    }

    public partial class FindSimilarImplClass : FindSimilarImpl
    {
        public double Criterion { get; set; }
        public object MasterSite { get; set; }
        public object SampleVectors { get; set; }
        public object PercentVector { get; set; }
        public ITrackCancel TrackCancel { get; set; }
        public object RankedTotal { get; private set; }

        public void Ranking(out object ranking)
        {
            var samples = (double[,])SampleVectors;
            var master = (double[])MasterSite;
            int count = samples.GetLength(1);
            // conventional: more matching variables first; principal components: nearer first
            double[] score = PercentVector != null ? Matches(samples, master, (double[])PercentVector)
                : ComponentDistances(samples, master, Criterion);
            int sign = PercentVector != null ? -1 : 1;
            int[] order = Enumerable.Range(0, count).OrderBy(c => sign * score[c]).ThenBy(c => c).ToArray();
            RankedTotal = order.Select(c => score[c]).ToArray();
            ranking = order;
        }

        /// <summary>For each candidate, the number of variables within the percentage of the master's value.</summary>
        private static double[] Matches(double[,] samples, double[] master, double[] percents)
        {
            var result = new double[samples.GetLength(1)];
            for (int c = 0; c < result.Length; c++)
                for (int v = 0; v < master.Length; v++)
                    if (Math.Abs(samples[v, c] - master[v]) <= Math.Abs(master[v]) * percents[v] / 100.0)
                        result[c]++;
            return result;
        }

        /// <summary>
        /// The variables are standardized over all sites (candidates and master), the principal
        /// components are the eigenvectors of their correlation matrix, and those whose eigenvalue
        /// reaches the criterion (at least the first) give each site its scores; a candidate's value
        /// is the Euclidean distance of its scores to the master's.
        /// </summary>
        private static double[] ComponentDistances(double[,] samples, double[] master, double criterion)
        {
            int vars = master.Length, count = samples.GetLength(1), n = count + 1;
            var z = new double[vars, n];
            for (int v = 0; v < vars; v++)
            {
                for (int c = 0; c < count; c++) z[v, c] = samples[v, c];
                z[v, count] = master[v];
                double mean = 0, ss = 0;
                for (int c = 0; c < n; c++) mean += z[v, c];
                mean /= n;
                for (int c = 0; c < n; c++) ss += (z[v, c] - mean) * (z[v, c] - mean);
                double sd = n > 1 ? Math.Sqrt(ss / (n - 1)) : 0;
                for (int c = 0; c < n; c++) z[v, c] = sd > 0 ? (z[v, c] - mean) / sd : 0;
            }
            var corr = new double[vars, vars];
            for (int a = 0; a < vars; a++)
                for (int b = 0; b < vars; b++)
                {
                    double s = 0;
                    for (int c = 0; c < n; c++) s += z[a, c] * z[b, c];
                    corr[a, b] = n > 1 ? s / (n - 1) : 0;
                }
            double[] values;
            double[,] vectors;
            dalraRa.Analyst.PCA.DataDiagnostics.PrincipalComponents.Eigen(corr, out values, out vectors, null);
            int[] kept = Enumerable.Range(0, vars).OrderByDescending(k => values[k]).ToArray();
            int keep = Math.Max(1, kept.Count(k => values[k] >= criterion));
            var result = new double[count];
            for (int c = 0; c < count; c++)
            {
                double d = 0;
                for (int i = 0; i < keep; i++)
                {
                    int k = kept[i];
                    double diff = 0;
                    for (int v = 0; v < vars; v++) diff += vectors[v, k] * (z[v, c] - z[v, count]);
                    d += diff * diff;
                }
                result[c] = Math.Sqrt(d);
            }
            return result;
        }
    }
}
