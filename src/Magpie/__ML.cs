/*
 * Supplies the shared numeric machinery for Magpie's neural machines: per-column range fitting and
 * scaling, activation-function lookup, training presets, and the base classes concrete machines
 * derive from. A machine first records input ranges (and output ranges when supervised) from its
 * training rows; Teach then scales the rows into unit range once and repeatedly calls the
 * subclass's single-epoch Teach, storing the loss it returns. Compute in each subclass scales an
 * incoming vector with the same recorded ranges and maps results back. The vanilla machine picks
 * its learning algorithm from a LearnerType, and the classifier specialises it to one-hot labels
 * trained with Levenberg–Marquardt.
 */
using Grasshopper.Kernel;

using Magpie.Machine;

using System;
using System.Collections.Generic;

using Accord.Neuro;
using Accord.Math;

using Rhino.Geometry;
using System.Linq;
using Accord.Neuro.ActivationFunctions;
using Accord.Neuro.Learning;
using Accord.Neuro.Networks;
using Accord.Math.Optimization.Losses;
using Magpie.Types;

namespace Magpie
{
    public enum NType
    {
        Vanila,
        Gaussian
    }

    public static class Neurals
    {
        public static Interval GetDomain(IEnumerable<double> x)
        {
            return new Interval(x.Min(), x.Max());
        }
        /// <summary>
        /// Builds one min–max interval per column by collecting each column's values across all
        /// rows; needs at least one row, and every row must be at least as long as the first.
        /// </summary>
        public static Interval[] GetDomain(double[][] x)
        {
            var subL = x[0].Length;
            var tempList = Enumerable.Range(0, subL).Select(i => new List<double>()).ToArray();
            for (int count = 0; count < subL; count++)
            {
                foreach (var item in x)
                {
                    tempList[count].Add(item[count]);
                }
            }
            return tempList.Select(GetDomain).ToArray();
        }
        public static double[][] Normalize(Interval[] II, double[][] X)
        {
            // Maps each value to its position inside its column's interval, e.g. 5 in [2, 6]
            // becomes (5 − 2) / 4 = 0.75; value i uses interval i, so rows may not be longer than
            // the interval array.
            return X.Select(t => t.Select((f, i) => II[i].NormalizedParameterAt(f)).ToArray()).ToArray();
        }


        //overloading Normalize and DeNormalize
        public static double[] Normalize(Interval[] II, double[] X)
        {

            return X.Select((f, i) => II[i].NormalizedParameterAt(f)).ToArray();

        }

        public static double[][] DeNormalize(Interval[] II, double[][] X)
        {
            // Inverse of Normalize: 0.75 in [2, 6] maps back to 2 + 0.75 × 4 = 5.
            return X.Select(t => t.Select((f, i) => II[i].ParameterAt(f)).ToArray()).ToArray();
        }
        public static double[] DeNormalize(Interval[] II, double[] X)
        {

            return X.Select((f, i) => II[i].ParameterAt(f)).ToArray();
        }

        public static IStochasticFunction GetStocasticFunction(double alpha, StocasticType a)
        {
            // Only Bernouli gives a Bernoulli function; every other value falls through to
            // Gaussian.
            switch (a)
            {
                case StocasticType.Bernouli:
                    return new Accord.Neuro.ActivationFunctions.BernoulliFunction(alpha);
                default:
                    return new Accord.Neuro.ActivationFunctions.GaussianFunction(alpha);
            }
        }
        public static IActivationFunction GetActivationFunction(double alpha, ActivationType a)
        {
            // ReLu, Identity and Threshold ignore alpha; any unlisted value falls back to
            // Linear(alpha).
            switch (a)
            {
                case ActivationType.Sigmoid:
                    return new Accord.Neuro.SigmoidFunction(alpha);
                case ActivationType.BiSigmoid:
                    return new BipolarSigmoidFunction(alpha);
                case ActivationType.ReLu:
                    return new RectifiedLinearFunction();
                case ActivationType.Bernouli:
                    return new Accord.Neuro.ActivationFunctions.BernoulliFunction(alpha);
                case ActivationType.Gaussian:
                    return new Accord.Neuro.ActivationFunctions.GaussianFunction(alpha);
                case ActivationType.Identity:
                    return new IdentityFunction();
                case ActivationType.Linear:
                    return new LinearFunction(alpha);
                case ActivationType.Threshold:
                    return new ThresholdFunction();
                default:
                    return new LinearFunction(alpha);
            }
        }
    }
    /// <summary>
    /// Training settings shared by machine constructors; fields stay public so callers can change
    /// them after construction.
    /// </summary>
    public class MachineAdjustment
    {
        public int Iteration = 100;
        public double learningRate = 0.1;
        public double momentum = 0.0;
        public double decay = 0.0;
        public double alpha_radius = 0.8;
        public int seed = 0;

        public MachineAdjustment()
        {
        }

        public MachineAdjustment(int preiteration, double learningRate, double decay, double momentum, double alphaRadius, int seed)
        {
            this.momentum = momentum;
            alpha_radius = alphaRadius;
            // Decay is stored scaled by the learning rate, e.g. the Boltzman preset keeps 0.03 ×
            // 0.15 = 0.0045; the parameterless constructor leaves decay at 0 unscaled.
            this.decay = decay * learningRate;
            this.learningRate = learningRate;
            Iteration = preiteration;
            this.seed = seed;
        }
        /// <summary>
        /// Each preset property returns a new instance, so changing one result does not alter later
        /// ones.
        /// </summary>
        public static MachineAdjustment Common => new MachineAdjustment(2000, 0.1, 0.1, 0, 0.85, 5);
        public static MachineAdjustment Classification => new MachineAdjustment(1000, 0.1, 0.05, 0, 0.5, 8);
        public static MachineAdjustment Boltzman => new MachineAdjustment(3000, 0.15, 0.03, 0.2, 3.5, 2);
        public static MachineAdjustment Kohonen => new MachineAdjustment(1000, 0.15, 0.03, 0.2, 3.5, 2);
    }

    public abstract class BaseNeuralMachine
    {
        /// <summary>
        /// Counts epochs across all Teach calls on this machine, not per call.
        /// </summary>
        public int ITERATION = 0;
        /// <summary>
        /// Starts at infinity so a threshold-based Teach always runs at least one epoch on a fresh
        /// machine.
        /// </summary>
        public double LOSS = Double.PositiveInfinity;
        public Interval[] InputDomains { get; private set; } = new Interval[0];
        public Interval[] OutputDomains { get; private set; } = new Interval[0];

        protected LearnerType LEARNER;
        protected ActivationType ACTIVATION;
        public abstract string Model { get; }
        protected BaseNeuralMachine(){}

        protected abstract double Teach(double[][] X, double[][] Y);
        public abstract double[] Compute(double[] data);

        protected void FitInDomain(double[][] x)
        {
            InputDomains = Neurals.GetDomain(x);
            // InputSize is taken from the first training row.
            InputSize = x.First().Length;
        }
        public int InputSize { get; protected set; }
        protected void FitOutDomain(double[][] x)
        {
            OutputDomains = Neurals.GetDomain(x);
        }
        protected double[][] NormalizeOutput(double[][] x)
        {
            return Neurals.Normalize(OutputDomains, x);
        }
        protected double[] DenormalizeOutput(double[] Y)
        {
            return Y.Select((f, i) => OutputDomains[i].ParameterAt(f)).ToArray();
        }
        protected double[] NormalizeInput(double[] X)
        {
            return Neurals.Normalize(InputDomains, X);
        }
        protected double[][] NormalizeInput(double[][] X)
        {
            return Neurals.Normalize(InputDomains, X);
        }

        /// <summary>
        /// Trains until the stored loss drops to the threshold or this call has run 100000 epochs;
        /// because LOSS persists between calls, an already low loss means no epoch runs at all.
        /// </summary>
        public void Teach(double threshold, double[][] X, double[][] Y)
        {
            int count = 0;
            // Rows are scaled once before the loop, so the ranges from FitInDomain/FitOutDomain
            // must already be set; with the initial empty arrays, scaling would index past their
            // end.
            X = this.NormalizeInput(X);
            if (Y != default)
            {
                Y = this.NormalizeOutput(Y);
            }
            while ((LOSS > threshold) && count < 100000)
            {
                count++;
                ITERATION++;
                LOSS = Teach(X, Y);
            }
        }
        /// <summary>
        /// Runs exactly the given number of epochs; zero or a negative count trains nothing and
        /// keeps the previous LOSS.
        /// </summary>
        public void Teach(int iteration, double[][] X, double[][] Y)
        {
            X = this.NormalizeInput(X);
            if (Y != default)
            {
                Y = this.NormalizeOutput(Y);
            }
            for (int i = 0; i < iteration; i++)
            {
                ITERATION++;
                LOSS = Teach(X, Y);
            }
        }
        /// <summary>
        /// Non-classifier machines always report label 0 and only fill output.
        /// </summary>
        public virtual int ComputeLabel(double[] X, out double[] output)
        {
            output = Compute(X);
            return default;
        }

        /// <summary>
        /// One "Name: value" entry per line.
        /// </summary>
        public string GetReport()
        {
            var str = new List<string>();
            str.Add($"Type: {GetType()}");
            str.Add($"Learning Iteration: {ITERATION}");
            str.Add($"Loss: {LOSS}");
            str.Add($"Activation Function: {ACTIVATION}");
            str.Add($"Learner: {LEARNER}");
            return string.Join("\n", str);
        }
    }

    /// <summary>
    /// Subclasses assign Machine and Teacher in their constructors; Teacher's type fixes which
    /// RunEpoch overload is available.
    /// </summary>
    public abstract class MagpieNeuralMachine<M, T> : BaseNeuralMachine where M : Network
    {
        protected T Teacher;
        public M Machine;
        protected MagpieNeuralMachine() { }
    }

    public class VanillaMagpieNeuralMachine : MagpieNeuralMachine<ActivationNetwork, ISupervisedLearning>
    {
        public VanillaMagpieNeuralMachine(int inputSize, int[] layers, MachineAdjustment ad, ActivationType af, LearnerType lt)
            : this(new ActivationNetwork(Neurals.GetActivationFunction(ad.alpha_radius, af), inputSize, layers),
            lt, ad.seed)
        { }

        public VanillaMagpieNeuralMachine(ActivationNetwork NN, LearnerType A, int seed)
        {
            // Seeding before Nguyen–Widrow initialization makes weight setup repeatable for a
            // given seed.
            Accord.Math.Random.Generator.Seed = seed;
            Machine = NN;
            new NguyenWidrow(Machine).Randomize();

            switch (A)
            {
                case LearnerType.Levenberg_Marquardt:
                    Teacher = new LevenbergMarquardtLearning(Machine);
                    break;
                case LearnerType.Back_Propagation:
                    Teacher = new BackPropagationLearning(Machine);
                    break;
                case LearnerType.Delta_Rule:
                    Teacher = new DeltaRuleLearning(Machine);
                    break;
                case LearnerType.Resilient_Backpropagation:
                    Teacher = new ResilientBackpropagationLearning(Machine);
                    break;
                case LearnerType.Evolutionary:
                    // Evolutionary learning is built with a population of 100.
                    Teacher = new EvolutionaryLearning(Machine, 100);
                    break;
                default:
                    Teacher = new BackPropagationLearning(Machine);
                    break;
            }
        }
        public VanillaMagpieNeuralMachine(int inputSize, int[] layers, MachineAdjustment ad, ActivationType af, LearnerType lt, double[][] input, double[][] output)
            : this(inputSize, layers, ad, af, lt)
        {
            // Both ranges are fitted before Teach because Teach scales X and Y with them.
            FitInDomain(input);
            FitOutDomain(output);
            Teach(ad.Iteration, input, output);
        }
        /// <summary>
        /// Joins each layer's input count, e.g. 3 inputs with layers [5, 2] gives "3.5"; the output
        /// size does not appear.
        /// </summary>
        public override string Model => "Vanila Neural Network Machine " + string.Join(".", Machine.Layers.Select(i => i.InputsCount));
        protected override double Teach(double[][] X, double[][] Y)
        {
            return Teacher.RunEpoch(X, Y);
        }
        public override double[] Compute(double[] data)
        {
            // The result is mapped back through OutputDomains, so it comes out in the ranges of
            // the training outputs.
            var test = Machine.Compute(NormalizeInput(data));
            return DenormalizeOutput(test);
        }
    }
    public class ClassifierMagpieNeuralMachine : VanillaMagpieNeuralMachine
    {
        public int LabelSize;
        public int Hiddens;
        public override string Model => $"Classifier [{LabelSize}]   {InputSize}|{Hiddens}";
        public ClassifierMagpieNeuralMachine(
            double[][] input,
            int[] lables,
            int hiddenNeurons,
            int seed, int iteration, double alpha
            )
            : this(input[0].Length, hiddenNeurons, lables.Max() + 1, seed, alpha)
        {
            // One-hot columns span the classes 0 to max label, matching the lableSize passed to
            // the base network.
            var Y = Jagged.OneHot(lables);
            FitInDomain(input);
            FitOutDomain(Y);
            Teach(iteration, input, Y);
        }
        /// <summary>
        /// Builds a two-layer bipolar-sigmoid network (hidden, then one neuron per class) trained
        /// with Levenberg–Marquardt.
        /// </summary>
        public ClassifierMagpieNeuralMachine(int inputSize, int hiddenNeurons, int lableSize, int seed, double alpha)
            : base(new ActivationNetwork(new Accord.Neuro.BipolarSigmoidFunction(alpha), inputSize, hiddenNeurons, lableSize), LearnerType.Levenberg_Marquardt, seed)
        {
            Accord.Math.Random.Generator.Seed = seed;
            InputSize = inputSize;
            Hiddens = hiddenNeurons;
            LabelSize = lableSize;
        }

        public override int ComputeLabel(double[] data, out double[] output)
        {
            output = Compute(data);
            // Picks the index of the largest output, e.g. [-0.2, 0.9, 0.1] gives label 1.
            Accord.Math.Matrix.Max(output, out var id);
            return id;
        }
    }
}
