/*
 * Groups variables into clusters from a principal component analysis. CreateClusters ranks
 * eigenvalues, takes the eigenvectors of the largest ones, and for each picks the variables with
 * the strongest negative and positive loadings, choosing a centre among them by summed
 * correlation. Members are the variables whose correlation with that centre passes a threshold,
 * and a cluster is kept only when its side has at least MinSize of them. One covered array is
 * shared across all eigenvectors so that, when ExcludeVariables is set, variables already
 * clustered can no longer become a centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dalraRa.Analyst.PCA;
using dalraRa.Analyst.PCA.DataDiagnostics;

namespace dalraRa.GpFunctions
{
    internal static class PCAClustersUtilities
    {
        /// <summary>
        /// Eigenvectors are read as columns of eigenMatrix, column k belonging to eigenvalues[k];
        /// names is used only for its length.
        /// </summary>
        public static List<Cluster> CreateClusters(ClusterParameters parameters, double[,] corrMatrix, double[] eigenvalues, double[,] eigenMatrix, string[] names)
        {
            var tIndex = 0;
            // Each eigenvalue is paired with its column position before sorting, so the descending
            // order still leads back to the matching eigenvector column.
            var indices = eigenvalues.Select(val => new { Value = val, Indice = tIndex++ }).ToList();
            indices.Sort((x, y) => y.Value.CompareTo(x.Value));
            var clusters = new List<Cluster>();
            var covered = new bool[names.Length]; // by options default all elements are false 

            // Each eigenvector adds at most one cluster, so the loop can run through all
            // EigenCount components and still return fewer clusters.
            for (var index = 0; index < Math.Min(parameters.EigenCount, indices.Count); index++)
            {
                var eigenvector = new double[eigenMatrix.GetLength(0)];
                for (var i = 0; i < eigenvector.Length; i++)
                    eigenvector[i] = eigenMatrix[i, indices[index].Indice];

                CreateClustersFromEigenvector(parameters, corrMatrix, index, eigenvector, clusters, covered);

                if (clusters.Count >= parameters.EigenCount)
                    break;
            }

            if (clusters.Count > parameters.EigenCount)
                clusters.RemoveAt(clusters.Count - 1);

            return clusters;
        }

        /// <summary>
        /// Ties an eigenvector loading to its variable position so the position survives sorting.
        /// </summary>
        private struct ValueIndexPair
        {
            public double Value { get; set; }
            public int Indice { get; set; }
        }

        /// <summary>
        /// Returns the uncovered candidate whose correlations with all candidates, itself included,
        /// sum highest. Returns -1 if every candidate is covered, the list is empty, or no sum is
        /// above zero.
        /// </summary>
        private static int SelectGroupCentre(double[,] corrMatrix, List<int> variables, bool[] covered)
        {
            var indices = variables.ToArray();
            int r = -1;
            double cumWeight = 0.0;
            int ii;
            for (ii = 0; ii < indices.Length; ii++)
            {
                var i = indices[ii];
                if (!covered[i])
                {
                    var w = weight(corrMatrix, i, indices);
                    if (w > cumWeight)
                    {
                        r = i;
                        cumWeight = w;
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// values must be sorted ascending. The negative group takes loadings from the low end down
        /// to tolerance of the extreme: minimum -0.8 with tolerance 0.25 gives a limit of -0.6, so
        /// values up to -0.6 are taken. The positive group mirrors this from the high end.
        /// </summary>
        private static int GetBestIndex(double tolerance, double[,] corrMatrix, bool[] covered, List<ValueIndexPair> values, bool negativeGroup)
        {
            var count = values.Count;
            int bestIndex = 0;
            if (negativeGroup)
            {
                var indexes = new List<int>();
                // If the smallest loading is positive, the limit falls below it, the loop stops at
                // once and the centre comes back as -1.
                var limit = values[0].Value*(1.0 - tolerance);
                for (var i = 0; i < count; i++)
                {
                    if (values[i].Value > limit)
                        break;
                    indexes.Add(values[i].Indice);
                }

                bestIndex = SelectGroupCentre(corrMatrix, indexes, covered);
            }
            else
            {
                var indexes = new List<int>();
                var limit = values[count - 1].Value*(1.0 - tolerance);
                for (var i = count; i-- > 0;)
                {
                    if (values[i].Value < limit)
                        break;
                    indexes.Add(values[i].Indice);
                }

                bestIndex = SelectGroupCentre(corrMatrix, indexes, covered);
            }
            return bestIndex;
        }

        /// <summary>
        /// Members are all other variables whose absolute correlation with the centre reaches
        /// MinCorrelation; a centre of -1 gives an empty list.
        /// </summary>
        private static List<int> GetPossibleGroupIndexes(ClusterParameters parameters, int bestNegIndex, double[,] corrMatrix)
        {
            var indexes = new List<int>();
            if (bestNegIndex >= 0)
            {
                for (var j = 0; j < corrMatrix.GetLength(1); j++)
                {
                    if (j == bestNegIndex)
                        continue;

                    var r = corrMatrix[bestNegIndex, j];
                    if (Math.Abs(r) >= parameters.MinCorrelation)
                        indexes.Add(j);
                }
            }
            return indexes;
        }

        private static void CreateClustersFromEigenvector(ClusterParameters parameters, double[,] corrMatrix, int index, double[] eigenVector, List<Cluster> clusters, bool[] covered)
        {
            var eigenvalueCount = eigenVector.Length;

            var tIndex = 0;
            var values = eigenVector.Select(val => new ValueIndexPair() { Value = val, Indice = tIndex++ }).ToList();
            // Sorting ascending puts the most negative loading first and the largest positive
            // loading last.
            values.Sort((x, y) => x.Value.CompareTo(y.Value));
            
            var min = values[0].Value;
            var absMax = Math.Abs(values[0].Value);
            var absMin = Math.Abs(values[eigenvalueCount - 1].Value);
            // True when the most negative loading is larger in size than the largest positive one,
            // which makes the negative centre lead by default.
            var compareExtremes = absMax > absMin;

            var bestNegIndex = GetBestIndex(parameters.Tolerance, corrMatrix, covered, values, true);
            var bestPosIndex = GetBestIndex(parameters.Tolerance, corrMatrix, covered, values, false);

            var negIndexes = GetPossibleGroupIndexes(parameters, bestNegIndex, corrMatrix);
            var posIndexes = GetPossibleGroupIndexes(parameters, bestPosIndex, corrMatrix);

            // A side is dropped if it has no loadings of its sign or its peak is under half the
            // other side's: minimum -0.3 and maximum 0.7 give 0.6 < 0.7, so the negative group is
            // cleared.
            if (min > 0 || -2*values[0].Value < Math.Abs(values[eigenvalueCount - 1].Value))
                negIndexes.Clear();

            if (values[eigenvalueCount - 1].Value < 0 || 2*values[eigenvalueCount - 1].Value < Math.Abs(values[0].Value))
                posIndexes.Clear();

            if (negIndexes.Count < parameters.MinSize && posIndexes.Count < parameters.MinSize)
                return;

            // When only one side reaches MinSize, that side's centre must become the cluster
            // centre, whatever the extremes comparison said.
            if (negIndexes.Count < parameters.MinSize)
                compareExtremes = false;

            if (posIndexes.Count < parameters.MinSize)
                compareExtremes = true;

            var first = compareExtremes ? bestNegIndex : bestPosIndex;
            var second = !compareExtremes ? bestNegIndex : bestPosIndex;

            var indicesToAdd = new List<int>();
            // With both sides qualifying, the other side's centre joins as an ordinary member of
            // the leading centre's cluster.
            if (negIndexes.Count >= parameters.MinSize && posIndexes.Count >= parameters.MinSize)
                indicesToAdd.Add(second);

            if (negIndexes.Count >= parameters.MinSize)
                indicesToAdd.AddRange(negIndexes);

            if (posIndexes.Count >= parameters.MinSize)
                indicesToAdd.AddRange(posIndexes);
            
            var builder = new Cluster.Builder(first, index);
            foreach (var i in indicesToAdd)
                builder.Add(i, corrMatrix[first, i]);

            var cluster = builder.Build();
            clusters.Add(cluster);
            if (!parameters.ExcludeVariables) return;

            // Covered only stops a variable from being picked as a centre later; it can still
            // appear as a member of later clusters.
            var mask = cluster.GetMask(eigenvalueCount);
            for (int i = 0; i < eigenvalueCount; i++)
            {
                if (mask[i] != 0)
                    covered[i] = true;
            }
        }

        /// <summary>
        /// Builds a cluster from a candidate list. The centre is the uncovered candidate with the
        /// highest summed correlation, skipping the first list entry as a centre. Members are all
        /// other variables whose signed correlation with it reaches MinCorrelation, and the cluster
        /// is dropped if there are fewer than MinSize of them.
        /// </summary>
        private static void TryComposeCluster(ClusterParameters parameters, int index,
            double[,] corrMatrix, List<int> variables, List<Cluster> clusters, bool[] covered)
        {
            var indices = variables.ToArray();
            int r = -1;
            double cumWeight = 0.0;
            int ii;
            for (ii = 1; ii < indices.Length; ii++)
            {
                var i = indices[ii];
                if (!covered[i])
                {
                    var w = weight(corrMatrix, i, indices);
                    if (w > cumWeight)
                    {
                        r = i;
                        cumWeight = w;
                    }
                }
            }

            if (r < 0)
                return;

            var counts = corrMatrix.GetLength(0);
            var builder = new Cluster.Builder(r, index);
            for (var j = 0; j < counts; j++)
            {
                if (j == r)
                    continue;

                var cij = corrMatrix[r, j];
                // Unlike GetPossibleGroupIndexes, the raw correlation is compared here, so
                // strongly negative correlations are left out.
                if (cij < parameters.MinCorrelation)
                    continue;

                builder.Add(j, cij);
            }

            if (builder.Count < parameters.MinSize)
                return;

            var cluster = builder.Build();
            clusters.Add(cluster);
            if (!parameters.ExcludeVariables) return;

            var mask = cluster.GetMask(counts);
            for (int i = 0; i < counts; i++)
            {
                if (mask[i] != 0)
                    covered[i] = true;
            }

        }

        /// <summary>
        /// Sums row i of the correlation matrix over the given columns, including column i when i
        /// is among them.
        /// </summary>
        private static double weight(double[,] corrMatrix, int i, int[] indices)
        {
            double sum = 0;
            for (var j = 0; j < indices.Length; j++)
                sum += corrMatrix[i, indices[j]];
            return sum;
        }

    }
}
