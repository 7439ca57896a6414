// Stand-in for Accord.NET's Accord.Neuro: activation functions, neurons, layers, networks, weight initialisers and the RBM.
using System;
using System.IO;
using System.Linq;
using Accord.IO;
using Accord.Math.Random;
using static System.Math;

namespace Accord.Neuro
{
    /// <summary>
    /// Only Function and Derivative2 are declared here; Accord's IActivationFunction also has
    /// Derivative(x), which takes the input rather than the output.
    /// </summary>
    public interface IActivationFunction
    {
        double Function(double x);
        double Derivative2(double y);
    }

    /// <summary>
    /// Only Generate2 is declared here; Accord's IStochasticFunction also has Generate(x), which
    /// takes the input.
    /// </summary>
    public interface IStochasticFunction : IActivationFunction
    {
        double Generate2(double y);
    }

    [Serializable]
    public class SigmoidFunction : IActivationFunction
    {
        readonly double alpha;
        public SigmoidFunction(double alpha) { this.alpha = alpha; }
        public double Function(double x) => 1 / (1 + Exp(-alpha * x));
        public double Derivative2(double y) => alpha * y * (1 - y);
    }

    [Serializable]
    public class BipolarSigmoidFunction : IActivationFunction
    {
        readonly double alpha;
        public BipolarSigmoidFunction(double alpha) { this.alpha = alpha; }
        public double Function(double x) => 2 / (1 + Exp(-alpha * x)) - 1;
        public double Derivative2(double y) => alpha * (1 - y * y) / 2;
    }

    [Serializable]
    public class RectifiedLinearFunction : IActivationFunction
    {
        public double Function(double x) => Max(0, x);
        // Departs from the true slope (0 below zero): the learners get 1% of the normal slope there, so a cut-off unit can recover.
        public double Derivative2(double y) => y > 0 ? 1 : 0.01;
    }

    [Serializable]
    public class IdentityFunction : IActivationFunction
    {
        public double Function(double x) => x;
        public double Derivative2(double y) => 1;
    }

    [Serializable]
    public class LinearFunction : IActivationFunction
    {
        readonly double alpha;
        public LinearFunction(double alpha) { this.alpha = alpha; }
        public double Function(double x) => Max(-1, Min(1, alpha * x));
        // Departs from the true slope (0 where clipped at -1 or 1): the learners get 1% of the normal slope there, so the
        // plug-in's default Gaussian units (this function, below) with RProp keep learning instead of getting stuck.
        public double Derivative2(double y) => Abs(y) < 1 ? alpha : alpha * 0.01;
    }

    [Serializable]
    public class ThresholdFunction : IActivationFunction
    {
        public double Function(double x) => x >= 0 ? 1 : 0;
        public double Derivative2(double y) => 0;
    }

    [Serializable]
    public class Neuron
    {
        public double[] Weights { get; }
        internal double Threshold;
        internal Neuron(int inputs) { Weights = new double[inputs]; }
    }

    [Serializable]
    public class Layer
    {
        public Neuron[] Neurons { get; }
        public int InputsCount { get; }
        internal readonly IActivationFunction Function;
        [NonSerialized] internal double[] Output;

        internal Layer(int neurons, int inputs, IActivationFunction function)
        {
            Neurons = Enumerable.Range(0, neurons).Select(i => new Neuron(inputs)).ToArray();
            InputsCount = inputs;
            Function = function;
        }

        internal double[] Compute(double[] x)
        {
            var o = new double[Neurons.Length];
            for (int j = 0; j < o.Length; j++)
            {
                var w = Neurons[j].Weights;
                double s = 0;
                // A distance layer (no function) gives each neuron's Manhattan distance to the input.
                if (Function == null)
                    for (int i = 0; i < w.Length; i++) s += Abs(w[i] - x[i]);
                else
                {
                    for (int i = 0; i < w.Length; i++) s += w[i] * x[i];
                    s = Function.Function(s + Neurons[j].Threshold);
                }
                o[j] = s;
            }
            return Output = o;
        }
    }

    [Serializable]
    public abstract class Network
    {
        public int InputsCount { get; }
        public Layer[] Layers { get; }
        public double[] Output { get; protected set; }

        protected Network(int inputsCount, Layer[] layers)
        {
            InputsCount = inputsCount;
            Layers = layers;
            Output = new double[layers[layers.Length - 1].Neurons.Length];
        }

        public virtual double[] Compute(double[] input)
        {
            foreach (var layer in Layers) input = layer.Compute(input);
            return Output = input;
        }

        /// <summary>
        /// Every weight and threshold uniform in [0,1). The Kohonen maps start from this (their inputs are scaled to [0,1]);
        /// the plug-in re-initialises its activation networks (Nguyen-Widrow) and the RBM starts from small Gaussian weights.
        /// </summary>
        public virtual void Randomize()
        {
            foreach (var n in Layers.SelectMany(l => l.Neurons))
            {
                for (int i = 0; i < n.Weights.Length; i++) n.Weights[i] = Generator.Random.NextDouble();
                n.Threshold = Generator.Random.NextDouble();
            }
        }

        public void Save(Stream stream) => Serializer.Save(this, stream);
        public static Network Load(Stream stream) => Serializer.Load<Network>(stream);
    }

    [Serializable]
    public class ActivationNetwork : Network
    {
        public ActivationNetwork(IActivationFunction function, int inputsCount, params int[] neuronsCount)
            : base(inputsCount, neuronsCount.Select((n, i) => new Layer(n, i == 0 ? inputsCount : neuronsCount[i - 1], function)).ToArray())
        {
            Randomize();
        }
    }

    [Serializable]
    public class DistanceNetwork : Network
    {
        public DistanceNetwork(int inputsCount, int neuronsCount)
            : base(inputsCount, new[] { new Layer(neuronsCount, inputsCount, null) })
        {
            Randomize();
        }

        /// <summary>
        /// Internal here; Accord's DistanceNetwork.GetWinner is public.
        /// </summary>
        internal int GetWinner() => Array.IndexOf(Output, Output.Min());
    }

    public class NguyenWidrow
    {
        readonly ActivationNetwork network;
        public NguyenWidrow(ActivationNetwork network) { this.network = network; }

        public void Randomize()
        {
            var first = network.Layers[0];
            var beta = 0.7 * Pow(first.Neurons.Length, 1.0 / first.InputsCount);
            foreach (var n in network.Layers.SelectMany(l => l.Neurons))
            {
                var v = Enumerable.Range(0, n.Weights.Length + 1).Select(i => Generator.Random.NextDouble() - 0.5).ToArray();
                var scale = beta / Sqrt(v.Sum(a => a * a));
                for (int i = 0; i < n.Weights.Length; i++) n.Weights[i] = v[i] * scale;
                n.Threshold = v[n.Weights.Length] * scale;
            }
        }
    }

    public class GaussianWeights
    {
        readonly ActivationNetwork network;
        readonly double stdDev;
        public GaussianWeights(ActivationNetwork network, double stdDev) { this.network = network; this.stdDev = stdDev; }

        public void Randomize()
        {
            foreach (var n in network.Layers.SelectMany(l => l.Neurons))
            {
                for (int i = 0; i < n.Weights.Length; i++) n.Weights[i] = Generator.Normal() * stdDev;
                n.Threshold = 0;
            }
        }
    }
}

namespace Accord.Neuro.ActivationFunctions
{
    [Serializable]
    public class BernoulliFunction : SigmoidFunction, IStochasticFunction
    {
        public BernoulliFunction(double alpha) : base(alpha) { }
        public double Generate2(double y) => y > Generator.Random.NextDouble() ? 1 : 0;
    }

    [Serializable]
    public class GaussianFunction : LinearFunction, IStochasticFunction
    {
        public GaussianFunction(double alpha) : base(alpha) { }
        public double Generate2(double y) => Max(-1, Min(1, y + Generator.Normal()));
    }
}

namespace Accord.Neuro.Networks
{
    [Serializable]
    public class RestrictedBoltzmannMachine : ActivationNetwork
    {
        public RestrictedBoltzmannMachine(IStochasticFunction function, int inputsCount, int hiddenNeurons)
            : base(function, inputsCount, hiddenNeurons, inputsCount)
        {
            Output = new double[hiddenNeurons];
            new GaussianWeights(this, 0.1).Randomize();
            UpdateVisibleWeights();
        }

        public override double[] Compute(double[] input) => Output = Layers[0].Compute(input);

        public double[] Reconstruct(double[] hidden) => Layers[1].Compute(hidden);

        public void UpdateVisibleWeights()
        {
            var hidden = Layers[0].Neurons;
            var visible = Layers[1].Neurons;
            for (int i = 0; i < hidden.Length; i++)
                for (int j = 0; j < visible.Length; j++)
                    visible[j].Weights[i] = hidden[i].Weights[j];
        }
    }
}
