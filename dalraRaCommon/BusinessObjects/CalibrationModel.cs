using System;
using System.Collections;
using System.Collections.Generic;

namespace dalraRa.Common
{
    /// <summary>
    /// Fits the exponents of a Huff model to observed patronage: the share of each origin (customer or
    /// area) going to each store, the stores' attraction values and the origin-store distances.
    /// The model P(ij) = prod_k A(jk)^a(k) * d(ij)^b / sum over stores of the same is made linear by
    /// log-centering over the stores of each origin (Nakanishi and Cooper):
    /// ln(s(ij)/~s(i)) = sum_k a(k) ln(A(jk)/~A(ik)) + b ln(d(ij)/~d(i)), ~ the geometric mean over the
    /// origin's stores, and the exponents are the least-squares fit of that equation.
    /// Rows are stores and columns origins: patronize[j][i], distances[j][i], attractions[j][k].
    /// A pair takes part when its share, distance and attraction values are above zero, and an origin
    /// when at least two of its stores do.
    /// </summary>
    public partial class CalibrationModel
    {
        private readonly double[][] m_patronize;
        private readonly double[][] m_attractions;
        private readonly double[][] m_distances;

        public CalibrationModel(double[][] patronize, double[][] attractions, double[][] distances)
        {
            m_patronize = patronize;
            m_attractions = attractions;
            m_distances = distances;
        }

        /// <summary>The store ID of each row (for messages).</summary>
        public Hashtable Index2DestMap { get; set; }
        /// <summary>The origin ID of each column (for messages).</summary>
        public Hashtable Index2OrigMap { get; set; }

        /// <summary>Root mean square difference of the shares the fitted model gives from those observed.</summary>
        public double RMSError { get; private set; }
        /// <summary>Root mean square residual of the linear (log-centered) fit.</summary>
        public double RMSErrorLinear { get; private set; }

        /// <summary>The attraction exponents in the order of the attraction columns, then the distance exponent.</summary>
        public double[] Calibrate()
        {
            int stores = 0;
            while (stores < m_patronize.Length && m_patronize[stores] != null) stores++;
            if (stores == 0) throw new BAException("Huff model calibration: no store of the survey is in the stores layer.");
            int k = m_attractions[0].Length;
            int origins = m_patronize[0].Length;
            int n = k + 1;

            var groups = new List<List<int>>();
            var origin = new List<int>();
            for (int i = 0; i < origins; i++)
            {
                var valid = new List<int>();
                for (int j = 0; j < stores; j++)
                    if (Valid(j, i)) valid.Add(j);
                if (valid.Count < 2) continue;
                groups.Add(valid);
                origin.Add(i);
            }
            if (groups.Count == 0)
                throw new BAException("Huff model calibration: no customer patronizes two stores at known distances.");

            var xtx = new double[n, n];
            var xty = new double[n];
            var rows = new List<KeyValuePair<double[], double>>();
            for (int g = 0; g < groups.Count; g++)
                foreach (var row in CenteredRows(groups[g], origin[g], k))
                {
                    rows.Add(row);
                    for (int a = 0; a < n; a++)
                    {
                        xty[a] += row.Key[a] * row.Value;
                        for (int b = 0; b < n; b++) xtx[a, b] += row.Key[a] * row.Key[b];
                    }
                }

            var coef = Solve(xtx, xty);

            double sum = 0;
            foreach (var row in rows)
            {
                double fit = 0;
                for (int a = 0; a < n; a++) fit += coef[a] * row.Key[a];
                sum += (row.Value - fit) * (row.Value - fit);
            }
            RMSErrorLinear = Math.Sqrt(sum / rows.Count);

            sum = 0;
            int count = 0;
            for (int g = 0; g < groups.Count; g++)
            {
                int i = origin[g];
                double observed = 0, model = 0;
                var utility = new Dictionary<int, double>();
                foreach (int j in groups[g])
                {
                    double u = Math.Pow(m_distances[j][i], coef[k]);
                    for (int a = 0; a < k; a++) u *= Math.Pow(m_attractions[j][a], coef[a]);
                    utility[j] = u;
                    model += u;
                    observed += m_patronize[j][i];
                }
                foreach (int j in groups[g])
                {
                    double d = utility[j] / model - m_patronize[j][i] / observed;
                    sum += d * d;
                    count++;
                }
            }
            RMSError = Math.Sqrt(sum / count);
            return coef;
        }

        private bool Valid(int j, int i)
        {
            if (!(m_patronize[j][i] > 0) || !(m_distances[j][i] > 0)) return false;
            foreach (var a in m_attractions[j])
                if (!(a > 0)) return false;
            return true;
        }

        /// <summary>The log-centered regressors (attractions, then distance) and value of each store of an origin.</summary>
        private IEnumerable<KeyValuePair<double[], double>> CenteredRows(List<int> stores, int i, int k)
        {
            double total = 0;
            foreach (int j in stores) total += m_patronize[j][i];
            var mean = new double[k + 2];
            foreach (int j in stores)
            {
                for (int a = 0; a < k; a++) mean[a] += Math.Log(m_attractions[j][a]);
                mean[k] += Math.Log(m_distances[j][i]);
                mean[k + 1] += Math.Log(m_patronize[j][i] / total);
            }
            for (int a = 0; a < mean.Length; a++) mean[a] /= stores.Count;
            foreach (int j in stores)
            {
                var x = new double[k + 1];
                for (int a = 0; a < k; a++) x[a] = Math.Log(m_attractions[j][a]) - mean[a];
                x[k] = Math.Log(m_distances[j][i]) - mean[k];
                yield return new KeyValuePair<double[], double>(x, Math.Log(m_patronize[j][i] / total) - mean[k + 1]);
            }
        }

        /// <summary>Solves the normal equations by Gaussian elimination with partial pivoting.</summary>
        private static double[] Solve(double[,] m, double[] v)
        {
            int n = v.Length;
            var a = (double[,])m.Clone();
            var b = (double[])v.Clone();
            double scale = 0;
            for (int r = 0; r < n; r++) scale = Math.Max(scale, Math.Abs(a[r, r]));
            for (int c = 0; c < n; c++)
            {
                int p = c;
                for (int r = c + 1; r < n; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) <= 1e-12 * Math.Max(scale, 1e-300))
                    throw new BAException("Huff model calibration: the variables do not vary enough among the stores to be told apart.");
                if (p != c)
                {
                    for (int q = 0; q < n; q++) { var t = a[c, q]; a[c, q] = a[p, q]; a[p, q] = t; }
                    var tb = b[c]; b[c] = b[p]; b[p] = tb;
                }
                for (int r = c + 1; r < n; r++)
                {
                    double f = a[r, c] / a[c, c];
                    for (int q = c; q < n; q++) a[r, q] -= f * a[c, q];
                    b[r] -= f * b[c];
                }
            }
            var x = new double[n];
            for (int r = n - 1; r >= 0; r--)
            {
                double s = b[r];
                for (int q = r + 1; q < n; q++) s -= a[r, q] * x[q];
                x[r] = s / a[r, r];
            }
            return x;
        }
    }
}
