/*
 * Fits a k-means or Gaussian mixture clustering model to data and exposes it through the machine
 * interface. Create seeds the shared random generator and learns the clusters. It then fills in
 * the means, loss, iteration count and the Score and Decide delegates from the fitted model.
 * Compute passes the per-cluster scores through FitVerse. The model can be saved to bytes and
 * loaded again, but a loaded machine only has Machine and Compute set.
 */
using Accord.MachineLearning;
using Accord.Statistics.Distributions.Multivariate;
using Accord.IO;
using Magpie.AbstractMachines;
using Magpie.Kernel;
using Magpie.Components;
using System;
using System.Linq;
using System.IO;
using Accord.Math.Random;

namespace Magpie
{
    public class ClusterMachine : IMachine
    {
        #region public Methods
        public Func<double[], double[]> Score;
        public IMultilabelScoreClassifier<double[]> Machine;
        public Func<double[][], int[]> Decide;
        /// <summary>
        /// method selects the algorithm, 0 for k-means and 1 for a Gaussian mixture, and any other
        /// value returns null; k is the number of clusters.
        /// </summary>
        public static ClusterMachine Create(double[][] data, int k, int method, int seed)
        {
            Generator.Seed = seed;
            new MultivariateNormalDistribution(data.First().Length);
            switch (method)
            {
                case 0:
                    var Km = new KMeans(k);
                    var KmClusteres = Km.Learn(data);
                    return new ClusterMachine(KmClusteres)
                    {
                        Means = KmClusteres.Centroids,
                        Loss = Km.Error,
                        Iteration = Km.Iterations,
                        Score = (double[] i) => KmClusteres.Scores(i),
                        Decide = KmClusteres.Decide,
                    };
                case 1:
                    var gmm = new GaussianMixtureModel(k);
                    var GmmClusteres = gmm.Learn(data);
                    gmm.ToMixtureDistribution();
                    return new ClusterMachine(GmmClusteres)
                    {
                        Iteration = gmm.Iterations,
                        Loss = gmm.LogLikelihood,
                        Means = GmmClusteres.Means,
                        Score = (double[] i) => GmmClusteres.Scores(i),
                        Decide = GmmClusteres.Decide,
                    };
            }
            return null;
        }

        #endregion
        #region Contractor/Properties
        public double[][] Means { get; set; }
        #endregion

        #region Constructors and Types
        public ClusterMachine(IMultilabelScoreClassifier<double[]> a)
        {
            Machine = a;
            Compute = (double[] data) => Machine.Scores(data).FitVerse();
        }
        /// <summary>
        /// Means, Loss, Iteration, Score and Decide keep their default values for a machine loaded
        /// from bytes.
        /// </summary>
        public ClusterMachine(byte[] machine)
        {
            Machine = machine.Create<IMultilabelScoreClassifier<double[]>>();
            Compute = (double[] data) => Machine.Scores(data).FitVerse();
        }

        public override string ToString()
        {
            return $" {Machine.GetType().Name}   [{Machine.NumberOfInputs}] → {Machine.NumberOfClasses} Classes ";
        }
        #endregion
        #region IMachine
        public Func<double[], double[]> Compute { get; }
        public byte[] SerializeMachine()
        {
            var KernelStream = new MemoryStream();
            // Saves the model itself with Accord's serializer, in the form the byte constructor
            // reads back.
            Accord.IO.Serializer.Save(Machine, KernelStream);
            return KernelStream.ToArray();
        }

        /// <summary>
        /// Clustering has one computation path, so the incoming size is ignored.
        /// </summary>
        public void SelectComputationMethod(int size) { }

        public string Description => ToString();
        public double Loss { get; set; }
        public string MethodName => $"Clutering {Machine.NumberOfInputs} → [Classes={Machine.NumberOfClasses}]";
        public int Iteration { get; set; }
        public string[] GetReport()
        {
            return new string[]
                {
                    $"Clustering Method: {Machine.GetType().Name}",
                    $"Input Tensor Size: {Machine.NumberOfInputs}",
                    $"The number of classes: {Machine.NumberOfClasses}"
                };
        }
        #endregion
    }
}
