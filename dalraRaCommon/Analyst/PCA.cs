using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.Analyst.PCA
{
    /// <summary>What makes a cluster of variables from the principal components.</summary>
    public partial class ClusterParameters
    {
        /// <summary>The number of components visited, and of clusters kept.</summary>
        public int EigenCount { get; set; }
        /// <summary>The fewest members (besides its centre) a cluster has.</summary>
        public int MinSize { get; set; }
        /// <summary>The least correlation of a member with the centre.</summary>
        public double MinCorrelation { get; set; }
        /// <summary>How far below an extreme loading a variable still counts as near it (a share of the extreme).</summary>
        public double Tolerance { get; set; }
        /// <summary>Whether the variables of a cluster are kept from being centres of later ones.</summary>
        public bool ExcludeVariables { get; set; }
    }

    /// <summary>A cluster of variables: its centre (BaseIndex), the component it comes from (VectorIndex) and its members with their weights.</summary>
    public partial class Cluster
    {
        private Cluster(int baseIndex, int vectorIndex, int[] indices, double[] weights)
        {
            BaseIndex = baseIndex;
            VectorIndex = vectorIndex;
            Indices = indices;
            Weights = weights;
        }

        public int BaseIndex { get; private set; }
        public int VectorIndex { get; private set; }
        public int[] Indices { get; private set; }
        public double[] Weights { get; private set; }

        /// <summary>One value a variable: 1 for the centre and the members, 0 for the others.</summary>
        public int[] GetMask(int count)
        {
            var mask = new int[count];
            mask[BaseIndex] = 1;
            foreach (int i in Indices)
                mask[i] = 1;
            return mask;
        }

        /// <summary>Gathers the members of a cluster; the centre and a variable already added are not added again.</summary>
        public partial class Builder
        {
            private readonly int m_baseIndex;
            private readonly int m_vectorIndex;
            private readonly List<int> m_indices = new List<int>();
            private readonly List<double> m_weights = new List<double>();

            public Builder(int baseIndex, int vectorIndex)
            {
                m_baseIndex = baseIndex;
                m_vectorIndex = vectorIndex;
            }

            public int Count { get { return m_indices.Count; } }

            public void Add(int index, double weight)
            {
                if (index == m_baseIndex || m_indices.Contains(index))
                    return;
                m_indices.Add(index);
                m_weights.Add(weight);
            }

            public Cluster Build()
            {
                return new Cluster(m_baseIndex, m_vectorIndex, m_indices.ToArray(), m_weights.ToArray());
            }
        }
    }
}

namespace dalraRa.Analyst.PCA.DataDiagnostics
{
    /// <summary>The correlations of variables and the principal components of their correlation matrix.</summary>
    public static partial class PrincipalComponents
    {
        /// <summary>
        /// The Pearson correlation of each two rows of a variables-by-observations matrix; a
        /// variable that does not vary correlates with no other (0) and with itself (1).
        /// </summary>
        public static double[,] CorrelationMatrix(double[,] sample)
        {
            int n = sample.GetLength(0), m = sample.GetLength(1);
            var centred = new double[n, m];
            var norms = new double[n];
            for (int i = 0; i < n; i++)
            {
                double mean = 0;
                for (int k = 0; k < m; k++) mean += sample[i, k];
                mean /= m;
                for (int k = 0; k < m; k++)
                {
                    centred[i, k] = sample[i, k] - mean;
                    norms[i] += centred[i, k] * centred[i, k];
                }
                norms[i] = Math.Sqrt(norms[i]);
            }
            var corr = new double[n, n];
            for (int i = 0; i < n; i++)
                for (int j = i; j < n; j++)
                {
                    double r;
                    if (i == j) r = 1;
                    else if (norms[i] == 0 || norms[j] == 0) r = 0;
                    else
                    {
                        double s = 0;
                        for (int k = 0; k < m; k++) s += centred[i, k] * centred[j, k];
                        r = s / (norms[i] * norms[j]);
                    }
                    corr[i, j] = corr[j, i] = r;
                }
            return corr;
        }

        /// <summary>
        /// The eigenvalues (largest first) and eigenvectors (the columns, in the same order) of a
        /// symmetric matrix, by Jacobi rotations.
        /// </summary>
        public static void Eigen(double[,] symmetric, out double[] values, out double[,] vectors, ITrackCancel trackCancel)
        {
            int n = symmetric.GetLength(0);
            var a = (double[,])symmetric.Clone();
            var v = new double[n, n];
            for (int i = 0; i < n; i++) v[i, i] = 1;
            for (int sweep = 0; sweep < 100; sweep++)
            {
                double off = 0;
                for (int p = 0; p < n; p++)
                    for (int q = p + 1; q < n; q++) off += a[p, q] * a[p, q];
                if (off < 1e-22) break;
                if (trackCancel != null && !trackCancel.Continue()) break;
                for (int p = 0; p < n; p++)
                    for (int q = p + 1; q < n; q++)
                    {
                        if (Math.Abs(a[p, q]) < 1e-300) continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                        for (int k = 0; k < n; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = c * akp - s * akq;
                            a[k, q] = s * akp + c * akq;
                        }
                        for (int k = 0; k < n; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = c * apk - s * aqk;
                            a[q, k] = s * apk + c * aqk;
                        }
                        for (int k = 0; k < n; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = c * vkp - s * vkq;
                            v[k, q] = s * vkp + c * vkq;
                        }
                    }
            }
            int[] order = Enumerable.Range(0, n).OrderByDescending(i => a[i, i]).ToArray();
            values = order.Select(i => a[i, i]).ToArray();
            vectors = new double[n, n];
            for (int col = 0; col < n; col++)
                for (int row = 0; row < n; row++)
                    vectors[row, col] = v[row, order[col]];
        }
    }
}

namespace BA9AlgorithmsLib
{
    /// <summary>The product's find-similar algorithms: here the principal components of sample vectors (one row a variable).</summary>
    public partial class FindSimilarClass
    {
        public double[,] SampleVectors { get; set; }

        /// <summary>The eigenvalues (largest first), eigenvectors (columns) and correlation matrix of the sample vectors' variables; the first argument is not used.</summary>
        public void Eigenvectors(object options, out object eigenValues, out object eigenVectors, out object correlationMatrix, ITrackCancel trackCancel)
        {
            double[,] corr = dalraRa.Analyst.PCA.DataDiagnostics.PrincipalComponents.CorrelationMatrix(SampleVectors);
            double[] values;
            double[,] vectors;
            dalraRa.Analyst.PCA.DataDiagnostics.PrincipalComponents.Eigen(corr, out values, out vectors, trackCancel);
            eigenValues = values;
            eigenVectors = vectors;
            correlationMatrix = corr;
        }
    }
}
