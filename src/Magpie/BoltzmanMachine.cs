/*
 * Wraps an Accord restricted Boltzmann machine as an unsupervised machine that turns input vectors
 * into a hidden-unit representation and back. Create builds the network with a seeded generator
 * and trains it on the input. It then calls UpdateWeights so the visible layer takes its weights
 * from the trained hidden layer. SelectComputationMethod uses the length of the incoming vector to
 * decide whether Compute encodes inputs or reconstructs them from a hidden vector.
 */
using Accord.Neuro;
using Accord.Neuro.ActivationFunctions;
using Accord.Neuro.Learning;
using Accord.Neuro.Networks;
using Accord.Math.Random;
using Magpie.AbstractMachines;
using Magpie.Kernel;
using System;
using Magpie.Components;

namespace Magpie
{
    public class BoltzmanMachine : UnSupervisedMachine<RestrictedBoltzmannMachine>
    {
        #region private methods
        public static BoltzmanMachine Create(double[][] input, int dimension, TuningData t)
        {
            var result = new BoltzmanMachine(input[0].Length, dimension, t);
            result.TeachInitial(t.Iteration, input);
            result.UpdateWeights();
            return result;
        }
        #endregion

        #region Properties
        string _methodname = "";
        #endregion

        #region Constructors
        private BoltzmanMachine(int inputCount, int dimension, TuningData t)
        {
            // Sets the shared Accord random generator before the network exists, so the initial
            // weights and sampling repeat for the same seed.
            Generator.Seed = t.Seed;
            Kernel = new RestrictedBoltzmannMachine(new BernoulliFunction(t.Alpha), inputCount, dimension);
            ACTIVATION = Types.ActivationType.Bernouli;
            Compute = ComputeDimension;
            // Momentum comes from t.A and weight decay from t.B, alongside the learning rate.
            Teacher = new ContrastiveDivergenceLearning(Kernel)
            {
                Momentum = t.A,
                LearningRate = t.LearningRate,
                Decay = t.B,
            };
        }
        public BoltzmanMachine(byte[] machinedata)
        {
            // A loaded machine starts on the forward path and gets a contrastive divergence
            // teacher with default settings; the seed is not set here.
            Kernel = (RestrictedBoltzmannMachine)Network.Load(machinedata.ToStream());
            Compute = ComputeDimension;
            Teacher = new ContrastiveDivergenceLearning(Kernel);
        }
        #endregion

        #region misc
        public void UpdateWeights()
        {
            Kernel.UpdateVisibleWeights();
        }
        #endregion

        #region Interface Settings
        public int DimensionSize => Kernel.Output.Length;
        public int InputSize => Kernel.InputsCount;
        public override Func<double[], double[]> Compute { get; protected set; }
        public override void SelectComputationMethod(int size)
        {
            // With 10 inputs and 3 hidden units, a vector of length 10 is encoded to 3 values. Any
            // other length, such as 3, is treated as hidden values, reconstructed to 10 inputs and
            // expanded back to the input data range.
            if (size == this.InputSize)
            {
                Compute = ComputeDimension;
                // MethodName stays empty until this method has run once.
                _methodname = $"[RBM-Compute] {Kernel.InputsCount} → {Kernel.Output.Length}";
            }
            else
            {
                Compute = (double[] data) => ExpandIn(Kernel.Reconstruct(data));
                _methodname = $"[RBM-Reconstruct] {Kernel.Output.Length} → {Kernel.InputsCount}";
            }
        }

        public override string Description => $"Restricted Boltzmann Kernel {InputSize}|{DimensionSize}";
        public override string MethodName => _methodname;

        public double[] ComputeDimension(double[] data)
        {
            return Kernel.Compute(NormalizeIn(data));
        }
        #endregion
    }

}
