// Stand-in for Accord.NET's Accord.Statistics namespaces: Pearson correlation, principal component analysis, the multivariate normal density.
using System;
using System.Linq;
using Accord.MachineLearning;
using MathNet.Numerics.LinearAlgebra;
using static System.Math;

namespace Accord.Statistics
{
    public static class Measures
    {
        public static double[][] Correlation(double[][] matrix)
        {
            int n = matrix.Length, p = matrix[0].Length;
            var means = Vectors.Mean(matrix, p);
            var deviations = matrix.Select(r => r.Select((v, j) => v - means[j]).ToArray()).ToArray();
            var sd = Enumerable.Range(0, p).Select(j => Sqrt(deviations.Sum(r => r[j] * r[j]) / (n - 1))).ToArray();
            return Enumerable.Range(0, p).Select(i => Enumerable.Range(0, p)
                .Select(j => deviations.Sum(r => r[i] * r[j]) / ((n - 1) * sd[i] * sd[j])).ToArray()).ToArray();
        }
    }
}

namespace Accord.Statistics.Analysis
{
    /// <summary>
    /// Only these two members exist here; Accord's enum also has members for covariance,
    /// correlation and kernel matrices.
    /// </summary>
    public enum PrincipalComponentMethod { Center, Standardize }

    [Serializable]
    public class PrincipalComponent
    {
        public double SingularValue { get; internal set; }
    }

    [Serializable]
    public class PrincipalComponentAnalysis
    {
        double[] eigenvalues;
        public PrincipalComponentMethod Method { get; set; }
        public bool Whiten { get; set; }
        public int NumberOfInputs { get; private set; }
        public int NumberOfOutputs { get; set; }
        public double[] Means { get; private set; }
        public double[] StandardDeviations { get; private set; }
        public double[][] ComponentVectors { get; private set; }
        public PrincipalComponent[] Components { get; private set; }
        public double[] ComponentProportions { get; private set; }
        public double[] CumulativeProportions { get; private set; }
        public double ExplainedVariance => CumulativeProportions[NumberOfOutputs - 1];

        public PrincipalComponentAnalysis(PrincipalComponentMethod method) { Method = method; }

        /// <summary>
        /// Returns nothing here; Accord's Learn returns the fitted transform as a multivariate
        /// linear regression.
        /// </summary>
        public void Learn(double[][] x)
        {
            int n = x.Length, d = x[0].Length;
            NumberOfInputs = d;
            Means = Vectors.Mean(x, d);
            StandardDeviations = Enumerable.Range(0, d).Select(j => Sqrt(x.Sum(r => Pow(r[j] - Means[j], 2)) / (n - 1))).ToArray();
            var svd = Matrix<double>.Build.DenseOfRowArrays(x.Select(Adjust)).Svd();
            ComponentVectors = svd.VT.ToRowArrays();
            Components = Enumerable.Range(0, d).Select(k => new PrincipalComponent { SingularValue = k < svd.S.Count ? svd.S[k] : 0 }).ToArray();
            eigenvalues = Components.Select(c => c.SingularValue * c.SingularValue / (n - 1)).ToArray();
            ComponentProportions = eigenvalues.Select(e => e / eigenvalues.Sum()).ToArray();
            double total = 0;
            CumulativeProportions = ComponentProportions.Select(v => total += v).ToArray();
            NumberOfOutputs = NumberOfOutputs > 0 ? Min(NumberOfOutputs, d) : d;
        }

        double[] Adjust(double[] x) => x.Select((v, i) => (v - Means[i]) / Scale(i)).ToArray();

        double Scale(int i) => Method == PrincipalComponentMethod.Standardize ? StandardDeviations[i] : 1;

        double Whitening(int k) => Whiten ? Sqrt(eigenvalues[k]) : 1;

        public double[] Transform(double[] x)
        {
            var a = Adjust(x);
            return Enumerable.Range(0, NumberOfOutputs).Select(k => a.Zip(ComponentVectors[k], (u, v) => u * v).Sum() / Whitening(k)).ToArray();
        }

        public double[][] Transform(double[][] x) => x.Select(r => Transform(r)).ToArray();

        public double[][] Revert(double[][] y)
            => y.Select(r => Enumerable.Range(0, NumberOfInputs)
                .Select(i => r.Select((v, k) => v * Whitening(k) * ComponentVectors[k][i]).Sum() * Scale(i) + Means[i]).ToArray()).ToArray();
    }
}

namespace Accord.Statistics.Distributions.Multivariate
{
    [Serializable]
    public class MultivariateNormalDistribution
    {
        readonly double[][] precision;
        readonly double logNormaliser;
        internal double[] Mean { get; }

        public MultivariateNormalDistribution(int dimension)
            : this(new double[dimension], Matrix<double>.Build.DenseIdentity(dimension).ToRowArrays()) { }

        MultivariateNormalDistribution(double[] mean, double[][] covariance)
        {
            var cholesky = Matrix<double>.Build.DenseOfRowArrays(covariance).Cholesky();
            Mean = mean;
            precision = cholesky.Solve(Matrix<double>.Build.DenseIdentity(mean.Length)).ToRowArrays();
            logNormaliser = -0.5 * (mean.Length * Log(2 * PI) + cholesky.DeterminantLn);
        }

        /// <summary>
        /// Accord's constructor taking a mean and covariance is public and throws on a covariance
        /// that is not positive definite. Here that constructor is private, and Create falls back
        /// to an identity covariance when the Cholesky step throws.
        /// </summary>
        internal static MultivariateNormalDistribution Create(double[] mean, double[][] covariance)
        {
            try { return new MultivariateNormalDistribution(mean, covariance); }
            catch (ArgumentException) { return new MultivariateNormalDistribution(mean, Matrix<double>.Build.DenseIdentity(mean.Length).ToRowArrays()); }
        }

        internal double LogDensity(double[] x)
        {
            var z = x.Select((v, i) => v - Mean[i]).ToArray();
            return logNormaliser - 0.5 * z.Select((v, i) => v * precision[i].Zip(z, (a, b) => a * b).Sum()).Sum();
        }
    }
}

namespace Accord.Statistics.Models.Regression.Fitting
{
    public static class FittingAnchor { }
}
