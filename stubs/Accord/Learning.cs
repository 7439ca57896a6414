// Stand-in for Accord.NET's Accord.Neuro.Learning: supervised, self-organising and contrastive-divergence learning rules.
using System;
using System.Linq;
using Accord.Math.Random;
using Accord.Neuro.Networks;
using MathNet.Numerics.LinearAlgebra;
using static System.Math;

namespace Accord.Neuro.Learning
{
    public interface ISupervisedLearning
    {
        double RunEpoch(double[][] input, double[][] output);
    }

    public interface IUnsupervisedLearning
    {
        double RunEpoch(double[][] input);
    }

    public enum JacobianMethod { ByFiniteDifferences, ByBackpropagation }

    static class Flat
    {
        internal static double[] Get(Network n)
            => n.Layers.SelectMany(l => l.Neurons).SelectMany(u => u.Weights.Append(u.Threshold)).ToArray();

        internal static void Set(Network n, double[] p)
        {
            int k = 0;
            foreach (var u in n.Layers.SelectMany(l => l.Neurons))
            {
                for (int i = 0; i < u.Weights.Length; i++) u.Weights[i] = p[k++];
                u.Threshold = p[k++];
            }
        }

        internal static void Add(Network n, double[] d) => Set(n, Get(n).Zip(d, (a, b) => a + b).ToArray());

        internal static double[] Error(Network n, double[] x, double[] t) => t.Zip(n.Compute(x), (a, y) => a - y).ToArray();

        internal static double Sse(Network n, double[][] x, double[][] t) => x.Select((r, s) => Error(n, r, t[s]).Sum(e => e * e)).Sum();

        internal static void Back(Network n, double[] x, double[] e, double[] g)
        {
            var layers = n.Layers;
            var top = layers[layers.Length - 1];
            var delta = e.Select((v, k) => v * top.Function.Derivative2(top.Output[k])).ToArray();
            int offset = g.Length;
            for (int l = layers.Length - 1; l >= 0; l--)
            {
                var input = l == 0 ? x : layers[l - 1].Output;
                var neurons = layers[l].Neurons;
                offset -= neurons.Length * (input.Length + 1);
                var back = new double[input.Length];
                for (int j = 0, k = offset; j < neurons.Length; j++)
                {
                    for (int i = 0; i < input.Length; i++)
                    {
                        g[k++] += delta[j] * input[i];
                        back[i] += delta[j] * neurons[j].Weights[i];
                    }
                    g[k++] += delta[j];
                }
                if (l > 0) delta = back.Select((v, i) => v * layers[l - 1].Function.Derivative2(input[i])).ToArray();
            }
        }
    }

    public class BackPropagationLearning : ISupervisedLearning
    {
        readonly ActivationNetwork network;
        double[] last;
        public double LearningRate { get; set; } = 0.1;
        public double Momentum { get; set; }

        public BackPropagationLearning(ActivationNetwork network)
        {
            this.network = network;
            last = new double[Flat.Get(network).Length];
        }

        public double RunEpoch(double[][] input, double[][] output)
        {
            double error = 0;
            for (int s = 0; s < input.Length; s++)
            {
                var e = Flat.Error(network, input[s], output[s]);
                error += e.Sum(v => v * v) / 2;
                var g = new double[last.Length];
                Flat.Back(network, input[s], e, g);
                last = g.Select((v, i) => LearningRate * (1 - Momentum) * v + Momentum * last[i]).ToArray();
                Flat.Add(network, last);
            }
            return error;
        }
    }

    /// <summary>The delta rule's per-sample gradient step is back-propagation's; on a network with hidden layers it runs through every layer.</summary>
    public class DeltaRuleLearning : BackPropagationLearning
    {
        /// <summary>
        /// This constructor accepts a network with any number of layers, unlike Accord's
        /// DeltaRuleLearning, whose constructor throws an ArgumentException unless the network has
        /// exactly one layer.
        /// </summary>
        public DeltaRuleLearning(ActivationNetwork network) : base(network) { }
    }

    public class ResilientBackpropagationLearning : ISupervisedLearning
    {
        readonly ActivationNetwork network;
        readonly double[] previous;
        double[] steps;

        public ResilientBackpropagationLearning(ActivationNetwork network)
        {
            this.network = network;
            previous = new double[Flat.Get(network).Length];
            LearningRate = 0.0125;
        }

        /// <summary>
        /// This property has only a setter, and each assignment resets every per-weight step to the
        /// new value; Accord's LearningRate on this class can also be read.
        /// </summary>
        public double LearningRate
        {
            set => steps = Enumerable.Repeat(value, previous.Length).ToArray();
        }

        public double RunEpoch(double[][] input, double[][] output)
        {
            var g = new double[steps.Length];
            double error = 0;
            for (int s = 0; s < input.Length; s++)
            {
                var e = Flat.Error(network, input[s], output[s]);
                error += e.Sum(v => v * v) / 2;
                Flat.Back(network, input[s], e, g);
            }
            var d = new double[g.Length];
            for (int i = 0; i < g.Length; i++)
            {
                var sign = g[i] * previous[i];
                if (sign > 0) steps[i] = Min(steps[i] * 1.2, 50);
                if (sign < 0)
                {
                    steps[i] = Max(steps[i] * 0.5, 1e-6);
                    previous[i] = 0;
                    continue;
                }
                d[i] = Sign(g[i]) * steps[i];
                previous[i] = g[i];
            }
            Flat.Add(network, d);
            return error;
        }
    }

    public class LevenbergMarquardtLearning : ISupervisedLearning
    {
        readonly ActivationNetwork network;
        readonly JacobianMethod method;
        public double Alpha { get; set; }
        public double Beta { get; set; } = 1;
        public double Adjustment { get; set; } = 10;
        public double LearningRate { get; set; } = 0.1;

        public LevenbergMarquardtLearning(ActivationNetwork network, JacobianMethod method = JacobianMethod.ByBackpropagation)
        {
            this.network = network;
            this.method = method;
        }

        public double RunEpoch(double[][] input, double[][] output)
        {
            var w = Flat.Get(network);
            int outputs = output[0].Length, count = w.Length;
            var J = Matrix<double>.Build.Dense(input.Length * outputs, count);
            var e = Vector<double>.Build.DenseOfEnumerable(input.SelectMany((x, s) => Flat.Error(network, x, output[s])));
            if (method == JacobianMethod.ByBackpropagation)
                for (int s = 0; s < input.Length; s++)
                {
                    network.Compute(input[s]);
                    for (int k = 0; k < outputs; k++)
                    {
                        var g = new double[count];
                        Flat.Back(network, input[s], Enumerable.Range(0, outputs).Select(o => o == k ? 1.0 : 0).ToArray(), g);
                        J.SetRow(s * outputs + k, g);
                    }
                }
            else
                for (int p = 0; p < count; p++)
                {
                    var h = 1e-6 * Max(1, Abs(w[p]));
                    var shifted = (double[])w.Clone();
                    shifted[p] += h;
                    Flat.Set(network, shifted);
                    var plus = input.SelectMany(network.Compute).ToArray();
                    shifted[p] -= 2 * h;
                    Flat.Set(network, shifted);
                    J.SetColumn(p, input.SelectMany(network.Compute).Select((y, i) => (plus[i] - y) / (2 * h)).ToArray());
                }
            var W = Vector<double>.Build.DenseOfArray(w);
            var H = J.TransposeThisAndMultiply(J) * Beta;
            var gradient = J.TransposeThisAndMultiply(e) * Beta - W * Alpha;
            double sse = e.DotProduct(e), objective = Beta * sse / 2 + Alpha * W.DotProduct(W) / 2;
            // An adjustment below 1 (the plug-in's default is 0.1) counts as its inverse: λ grows after a failed step, shrinks after a good one.
            var factor = Max(Adjustment, 1 / Adjustment);
            var lambda = LearningRate;
            for (int tries = 0; tries < 30; tries++, lambda *= factor)
            {
                var next = W + (H + Matrix<double>.Build.DenseIdentity(count) * (lambda + Alpha)).Solve(gradient);
                Flat.Set(network, next.ToArray());
                var nextSse = Flat.Sse(network, input, output);
                if (Beta * nextSse / 2 + Alpha * next.DotProduct(next) / 2 < objective)
                {
                    LearningRate = lambda / factor;
                    return nextSse / 2;
                }
            }
            Flat.Set(network, w);
            return sse / 2;
        }
    }

    public class EvolutionaryLearning : ISupervisedLearning
    {
        readonly ActivationNetwork network;
        readonly int size;
        double[][] population;

        public EvolutionaryLearning(ActivationNetwork network, int populationSize)
        {
            this.network = network;
            size = populationSize;
        }

        public double RunEpoch(double[][] input, double[][] output)
        {
            var random = Generator.Random;
            var start = Flat.Get(network);
            population ??= Enumerable.Range(0, size)
                .Select(i => i == 0 ? start : start.Select(v => random.NextDouble() * 2 - 1).ToArray()).ToArray();
            var fitness = population.Select(c => { Flat.Set(network, c); return Flat.Sse(network, input, output); }).ToArray();
            Array.Sort(fitness, population);
            int elite = Max(1, size / 2);
            for (int i = elite; i < size; i++)
            {
                var a = population[random.Next(elite)];
                var b = population[random.Next(elite)];
                var cut = random.NextDouble() < 0.75 ? random.Next(a.Length) : a.Length;
                population[i] = random.NextDouble() < 0.2
                    ? a.Select(v => random.NextDouble() * 2 - 1).ToArray()
                    : a.Select((v, k) => (k < cut ? v : b[k]) + (random.NextDouble() < 0.25 ? Generator.Normal() * 0.3 : 0)).ToArray();
            }
            Flat.Set(network, population[0]);
            return fitness[0];
        }
    }

    public class SOMLearning : IUnsupervisedLearning
    {
        readonly DistanceNetwork network;
        protected readonly int width;
        public double LearningRate { get; set; } = 0.1;
        public double LearningRadius { get; set; } = 7;

        /// <summary>
        /// The height argument is ignored, and the neuron count is never checked against the grid;
        /// Accord's constructor throws an ArgumentException when width times height differs from
        /// the number of neurons.
        /// </summary>
        public SOMLearning(DistanceNetwork network, int width, int height)
        {
            this.network = network;
            this.width = width;
        }

        protected virtual double Distance2(int a, int b)
        {
            int dx = a % width - b % width, dy = a / width - b / width;
            return dx * dx + dy * dy;
        }

        public double RunEpoch(double[][] input)
        {
            double error = 0;
            var neurons = network.Layers[0].Neurons;
            foreach (var x in input)
            {
                network.Compute(x);
                var winner = network.GetWinner();
                for (int j = 0; j < neurons.Length; j++)
                {
                    var factor = LearningRadius == 0
                        ? (j == winner ? 1 : 0)
                        : Exp(-Distance2(j, winner) / (2 * LearningRadius * LearningRadius));
                    var w = neurons[j].Weights;
                    for (int i = 0; i < w.Length; i++)
                    {
                        var d = factor * (x[i] - w[i]);
                        error += Abs(d);
                        w[i] += LearningRate * d;
                    }
                }
            }
            return error;
        }
    }

    public class ElasticNetworkLearning : SOMLearning
    {
        public ElasticNetworkLearning(DistanceNetwork network) : base(network, network.Output.Length, 1)
        {
            LearningRadius = 0.5;
        }

        protected override double Distance2(int a, int b) => Pow(Sin(PI * (a - b) / width), 2);
    }

    public class ContrastiveDivergenceLearning : IUnsupervisedLearning
    {
        readonly RestrictedBoltzmannMachine network;
        readonly double[][] weightSteps;
        readonly double[] hiddenSteps, visibleSteps;
        public double LearningRate { get; set; } = 0.1;
        public double Momentum { get; set; } = 0.9;
        public double Decay { get; set; } = 0.01;

        public ContrastiveDivergenceLearning(RestrictedBoltzmannMachine network)
        {
            this.network = network;
            hiddenSteps = new double[network.Layers[0].Neurons.Length];
            visibleSteps = new double[network.InputsCount];
            weightSteps = hiddenSteps.Select(v => new double[network.InputsCount]).ToArray();
        }

        public double RunEpoch(double[][] input)
        {
            var hidden = network.Layers[0].Neurons;
            var visible = network.Layers[1].Neurons;
            var sampler = (IStochasticFunction)network.Layers[0].Function;
            var gw = hidden.Select(n => new double[visible.Length]).ToArray();
            var gh = new double[hidden.Length];
            var gv = new double[visible.Length];
            double error = 0;
            foreach (var v0 in input)
            {
                var h0 = network.Compute(v0);
                var v1 = network.Reconstruct(h0.Select(sampler.Generate2).ToArray());
                var h1 = network.Compute(v1);
                for (int i = 0; i < hidden.Length; i++)
                {
                    gh[i] += h0[i] - h1[i];
                    for (int j = 0; j < visible.Length; j++) gw[i][j] += h0[i] * v0[j] - h1[i] * v1[j];
                }
                for (int j = 0; j < visible.Length; j++)
                {
                    gv[j] += v0[j] - v1[j];
                    error += (v0[j] - v1[j]) * (v0[j] - v1[j]);
                }
            }
            var rate = LearningRate / input.Length;
            for (int i = 0; i < hidden.Length; i++)
            {
                var w = hidden[i].Weights;
                for (int j = 0; j < visible.Length; j++)
                {
                    weightSteps[i][j] = Momentum * weightSteps[i][j] + rate * gw[i][j];
                    w[j] += weightSteps[i][j] - LearningRate * Decay * w[j];
                }
                hiddenSteps[i] = Momentum * hiddenSteps[i] + rate * gh[i];
                hidden[i].Threshold += hiddenSteps[i];
            }
            for (int j = 0; j < visible.Length; j++)
            {
                visibleSteps[j] = Momentum * visibleSteps[j] + rate * gv[j];
                visible[j].Threshold += visibleSteps[j];
            }
            network.UpdateVisibleWeights();
            return error;
        }
    }
}
