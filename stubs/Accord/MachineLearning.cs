// Stand-in for Accord.NET's Accord.MachineLearning and Accord.MachineLearning.Clustering: k-means, Gaussian mixture and t-SNE.
using System;
using System.Collections.Generic;
using System.Linq;
using Accord.Math.Random;
using Accord.Statistics.Distributions.Multivariate;
using static System.Math;

namespace Accord.MachineLearning
{
    public interface IMultilabelScoreClassifier<TInput>
    {
        int NumberOfInputs { get; }
        int NumberOfClasses { get; }
        double[] Scores(TInput input);
    }

    static class Vectors
    {
        internal static double Distance2(double[] a, double[] b) => a.Zip(b, (u, v) => (u - v) * (u - v)).Sum();
        internal static int ArgMax(double[] a) => Array.IndexOf(a, a.Max());
        internal static double[] Mean(IEnumerable<double[]> rows, int d) => Enumerable.Range(0, d).Select(i => rows.Average(r => r[i])).ToArray();
    }

    [Serializable]
    public class KMeansClusterCollection : IMultilabelScoreClassifier<double[]>
    {
        public double[][] Centroids { get; }
        internal KMeansClusterCollection(double[][] centroids) { Centroids = centroids; }
        public int NumberOfInputs => Centroids[0].Length;
        public int NumberOfClasses => Centroids.Length;
        public double[] Scores(double[] input) => Centroids.Select(c => -Vectors.Distance2(c, input)).ToArray();
        public int[] Decide(double[][] input) => input.Select(x => Vectors.ArgMax(Scores(x))).ToArray();
    }

    public class KMeans
    {
        readonly int k;
        public double Error { get; private set; }
        public int Iterations { get; private set; }
        public KMeans(int k) { this.k = k; }

        public KMeansClusterCollection Learn(double[][] x)
        {
            var random = Generator.Random;
            var centroids = new List<double[]> { x[random.Next(x.Length)] };
            while (centroids.Count < k)
            {
                var d = x.Select(p => centroids.Min(c => Vectors.Distance2(c, p))).ToArray();
                var u = random.NextDouble() * d.Sum();
                int i = 0;
                while (i < x.Length - 1 && (u -= d[i]) >= 0) i++;
                centroids.Add(x[i]);
            }
            var clusters = new KMeansClusterCollection(centroids.Select(c => (double[])c.Clone()).ToArray());
            var means = clusters.Centroids;
            for (Iterations = 1; ; Iterations++)
            {
                var labels = clusters.Decide(x);
                double moved = 0;
                for (int j = 0; j < k; j++)
                {
                    var members = x.Where((p, i) => labels[i] == j).ToArray();
                    if (members.Length == 0) continue;
                    var mean = Vectors.Mean(members, x[0].Length);
                    moved = Max(moved, Vectors.Distance2(mean, means[j]));
                    means[j] = mean;
                }
                // Convergence is fixed in this stub: the largest squared centroid shift must fall
                // under 1e-10, with a cap of 100 rounds. Accord's KMeans takes both from its
                // Tolerance and MaxIterations properties instead.
                if (moved < 1e-10 || Iterations == 100) break;
            }
            Error = x.Average(p => means.Min(c => Vectors.Distance2(c, p)));
            return clusters;
        }
    }

    [Serializable]
    public class GaussianClusterCollection : IMultilabelScoreClassifier<double[]>
    {
        readonly double[] weights;
        readonly MultivariateNormalDistribution[] components;

        internal GaussianClusterCollection(double[] weights, MultivariateNormalDistribution[] components)
        {
            this.weights = weights;
            this.components = components;
        }

        public double[][] Means => components.Select(c => c.Mean).ToArray();
        public int NumberOfInputs => components[0].Mean.Length;
        public int NumberOfClasses => components.Length;
        public double[] Scores(double[] input) => components.Select((c, j) => Log(weights[j]) + c.LogDensity(input)).ToArray();
        public int[] Decide(double[][] input) => input.Select(x => Vectors.ArgMax(Scores(x))).ToArray();
    }

    public class GaussianMixtureModel
    {
        readonly int k;
        GaussianClusterCollection clusters;
        public int Iterations { get; private set; }
        public double LogLikelihood { get; private set; }
        public GaussianMixtureModel(int components) { k = components; }

        /// <summary>
        /// This stub returns the learned cluster collection, or null before Learn has run. Accord's
        /// ToMixtureDistribution returns a MultivariateMixture of the normal components.
        /// </summary>
        public GaussianClusterCollection ToMixtureDistribution() => clusters;

        public GaussianClusterCollection Learn(double[][] x)
        {
            var start = Enumerable.Range(0, 3).Select(i => new KMeans(k)).Select(m => (m, c: m.Learn(x))).ToArray()
                .OrderBy(t => t.m.Error).First().c.Decide(x);
            var r = start.Select(label => Enumerable.Range(0, k).Select(j => j == label ? 1.0 : 0).ToArray()).ToArray();
            double previous = double.NegativeInfinity;
            for (Iterations = 1; ; Iterations++)
            {
                clusters = Fit(x, r);
                var scores = x.Select(clusters.Scores).ToArray();
                var totals = scores.Select(s => { var m = s.Max(); return m + Log(s.Sum(v => Exp(v - m))); }).ToArray();
                LogLikelihood = totals.Sum();
                r = scores.Select((s, i) => s.Select(v => Exp(v - totals[i])).ToArray()).ToArray();
                if (Abs(LogLikelihood - previous) < 1e-3 || Iterations == 100) return clusters;
                previous = LogLikelihood;
            }
        }

        GaussianClusterCollection Fit(double[][] x, double[][] r)
        {
            int d = x[0].Length;
            var weights = new double[k];
            var components = new MultivariateNormalDistribution[k];
            for (int j = 0; j < k; j++)
            {
                var sum = r.Sum(ri => ri[j]);
                weights[j] = sum / x.Length;
                var mean = Enumerable.Range(0, d).Select(a => x.Select((p, i) => r[i][j] * p[a]).Sum() / sum).ToArray();
                var covariance = Enumerable.Range(0, d).Select(a => Enumerable.Range(0, d)
                    .Select(b => x.Select((p, i) => r[i][j] * (p[a] - mean[a]) * (p[b] - mean[b])).Sum() / sum + (a == b ? 1e-6 : 0))
                    .ToArray()).ToArray();
                components[j] = MultivariateNormalDistribution.Create(mean, covariance);
            }
            return new GaussianClusterCollection(weights, components);
        }
    }
}

namespace Accord.MachineLearning.Clustering
{
    public class TSNE
    {
        public int NumberOfOutputs { get; set; } = 2;
        public double Perplexity { get; set; } = 50;
        // Barnes-Hut's speed/accuracy trade-off; this t-SNE is exact, so it goes unused.
        public double Theta { get; set; } = 0.5;

        public double[][] Transform(double[][] x)
        {
            int n = x.Length, d = x[0].Length;
            if (n - 1 < 3 * Perplexity)
                throw new ArgumentException("Perplexity too large for the number of data points.");
            var means = Vectors.Mean(x, d);
            var scale = x.Max(r => r.Select((v, i) => Abs(v - means[i])).Max());
            var z = x.Select(r => r.Select((v, i) => (v - means[i]) / (scale == 0 ? 1 : scale)).ToArray()).ToArray();
            var p = Affinities(z.Select(a => z.Select(b => Vectors.Distance2(a, b)).ToArray()).ToArray());

            var y = Enumerable.Range(0, n).Select(i => Enumerable.Range(0, NumberOfOutputs).Select(c => Generator.Normal() * 1e-4).ToArray()).ToArray();
            var steps = y.Select(r => new double[NumberOfOutputs]).ToArray();
            var gains = y.Select(r => r.Select(v => 1.0).ToArray()).ToArray();
            for (int it = 0; it < 1000; it++)
            {
                double exaggeration = it < 250 ? 12 : 1, momentum = it < 250 ? 0.5 : 0.8;
                var q = y.Select(a => y.Select(b => 1 / (1 + Vectors.Distance2(a, b))).ToArray()).ToArray();
                var total = q.Sum(r => r.Sum()) - n;
                for (int i = 0; i < n; i++)
                    for (int c = 0; c < NumberOfOutputs; c++)
                    {
                        double g = 0;
                        for (int j = 0; j < n; j++)
                            if (j != i) g += 4 * (exaggeration * p[i][j] - q[i][j] / total) * q[i][j] * (y[i][c] - y[j][c]);
                        gains[i][c] = Sign(g) != Sign(steps[i][c]) ? gains[i][c] + 0.2 : Max(gains[i][c] * 0.8, 0.01);
                        steps[i][c] = momentum * steps[i][c] - 200 * gains[i][c] * g;
                    }
                for (int i = 0; i < n; i++)
                    for (int c = 0; c < NumberOfOutputs; c++) y[i][c] += steps[i][c];
                var centre = Vectors.Mean(y, NumberOfOutputs);
                foreach (var r in y)
                    for (int c = 0; c < NumberOfOutputs; c++) r[c] -= centre[c];
            }
            return y;
        }

        double[][] Affinities(double[][] distances)
        {
            int n = distances.Length;
            var target = Log(Perplexity);
            var conditional = distances.Select((row, i) =>
            {
                double beta = 1, low = 0, high = double.PositiveInfinity;
                double[] pi = null;
                for (int tries = 0; tries < 200; tries++)
                {
                    pi = row.Select((v, j) => j == i ? 0 : Exp(-beta * v)).ToArray();
                    var sum = Max(pi.Sum(), double.Epsilon);
                    var entropy = Log(sum) + beta * pi.Select((v, j) => v * row[j]).Sum() / sum;
                    for (int j = 0; j < n; j++) pi[j] /= sum;
                    if (Abs(entropy - target) < 1e-5) break;
                    if (entropy > target) { low = beta; beta = double.IsInfinity(high) ? beta * 2 : (beta + high) / 2; }
                    else { high = beta; beta = (beta + low) / 2; }
                }
                return pi;
            }).ToArray();
            return conditional.Select((row, i) => row.Select((v, j) => Max((v + conditional[j][i]) / (2 * n), 1e-12)).ToArray()).ToArray();
        }
    }
}
