/*
 * Wraps an Accord restricted Boltzmann machine as an unsupervised Magpie machine that learns a
 * hidden code for input vectors and can rebuild inputs from such a code. The data constructor
 * builds the network, records per-column input ranges, trains with contrastive divergence on the
 * scaled rows and then syncs the visible layer. Compute chooses direction by vector length: a
 * vector of hidden size is reconstructed and mapped back to input ranges, and any other length is
 * scaled and encoded.
 */
using Accord.Math;

using Accord.Neuro;
using Accord.Neuro.ActivationFunctions;
using Accord.Neuro.Learning;
using Accord.Neuro.Networks;

using System;

namespace Magpie
{

    public class BoltzmanBaseNeuralMachine : MagpieNeuralMachine<RestrictedBoltzmannMachine, IUnsupervisedLearning>
    {
        public readonly int DimensionSize;
        public readonly int InputSize;

        public BoltzmanBaseNeuralMachine(double[][] input, int dimension, MachineAdjustment ma)
            : this(input[0].Length, dimension, ma.alpha_radius, ma.decay, ma.learningRate, ma.momentum, ma.seed)
        {
            // Ranges must be recorded before Teach, which scales rows with them.
            FitInDomain(input);
            // Null Y makes Teach skip output scaling, since training is unsupervised.
            Teach(ma.Iteration, input, null);
            Machine.UpdateVisibleWeights();
        }

        public BoltzmanBaseNeuralMachine(int inputCount, int dimension, double alpha, double decay, double learningrate, double momentum, int seed)
        {
            // Seeding before the Gaussian randomization makes equal seeds give equal start
            // weights.
            Accord.Math.Random.Generator.Seed = seed;
            Machine = new RestrictedBoltzmannMachine(new BernoulliFunction(alpha), inputCount, dimension);
            InputSize = inputCount;
            DimensionSize = dimension;
            new GaussianWeights(Machine, 0.1).Randomize();
            Machine.UpdateVisibleWeights();
            Teacher = new ContrastiveDivergenceLearning(Machine)
            {
                Momentum = momentum,
                LearningRate = learningrate,
                Decay = decay,
            };
        }
        public override string Model => $"Restricted Boltzmann Machine {InputSize}|{DimensionSize}";

        protected override double Teach(double[][] X, double[][] Y)
        {
            return Teacher.RunEpoch(X);
        }
        public double[] ComputeDimension(double[] input)
        {
            return Machine.Compute(NormalizeInput(input));
        }
        public override double[] Compute(double[] data)
        {
            // When InputSize equals DimensionSize, every call takes the reconstruction branch.
            if (data.Length != DimensionSize)
                return ComputeDimension(data);
            return Neurals.DeNormalize(InputDomains, Machine.Reconstruct(data));
        }
    }
}
