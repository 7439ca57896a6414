/*
 * Static helpers shared by the machines and wrappers: a position-sensitive hash of int lists,
 * per-column domain fitting, normalizing with Rhino intervals, and flattening domains to double
 * arrays. It also maps ActivationType and TuningData to Accord activation functions and learning
 * algorithms, and maps machine instances to MODEL values and back through IsNeural.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Accord.Neuro;
using Accord.Neuro.Learning;
using Magpie.AbstractMachines;
using Magpie.GH;
using Magpie.Types;
using Rhino.Geometry;
using IActivationFunction=Accord.Neuro.IActivationFunction;

namespace Magpie.Kernel;

using static MODEL;

public static class Utilities
{
    /// <summary>
    /// One offset per list position, so at most 11 positions take part in a hash.
    /// </summary>
    private static readonly int[] HashOffsets = [
        44782305, 2341, 527, 17614, 12786723, 23, 76, 7832, 726134,
        63481, 67
    ];

    /// <summary>
    /// Adds offset i to item i, then XORs the sums, so [1,2] gives 44782306 XOR 2343. Zip stops at
    /// the shorter side, so items past the 11th are ignored, and an empty list makes Aggregate
    /// throw.
    /// </summary>
    public static int GenerateHash(IEnumerable<int> list)
        => HashOffsets.Take(list.Count())
            .Zip(list, (a, b) => a + b)
            .Aggregate((a, b) => a ^ b);

    /// <summary>
    /// IsNeural checks against this list, and GH_Machine uses that check to decide whether domains,
    /// iteration and loss are saved and read.
    /// </summary>
    public static Types.MODEL[] NeuralModels =
        [Classifier, Vanilla, Boltzmann, Kohonen];

    /// <summary>
    /// Min and Max throw on an empty sequence.
    /// </summary>
    public static Interval GetDomainOf(IEnumerable<double> x)
        => new Interval(x.Min(), x.Max());

    /// <summary>
    /// The column count comes from the first row, so an empty x throws, and a row shorter than the
    /// first throws an index error.
    /// </summary>
    public static Interval[] FitDomains(double[][] x)
    {
        var count = x[0].Length;
        var columns = Enumerable.Range(0, count)
            .Select(i => new List<double>()).ToArray();

        for (var i = 0; i < count; i++)
            foreach (var t in x)
                columns[i].Add(t[i]);

        return columns.Select(GetDomainOf).ToArray();
    }


    /// <summary>
    /// NormalizedParameterAt maps each value into its column's domain, so 15 in [10,20] becomes
    /// 0.5; values outside the domain land below 0 or above 1. A null X gives null.
    /// </summary>
    public static double[][] Normalize(Interval[] II, double[][] X)
        => X?.Select(t => t.Select((f, i) => II[i].NormalizedParameterAt(f))
                .ToArray())
            .ToArray();

    public static double[] Normalize(Interval[] II, double[] X)
        => X is null ? null : X.Select((f, i) => II[i].NormalizedParameterAt(f))
            .ToArray();

    /// <summary>
    /// Inverse of Normalize: ParameterAt turns 0.5 in [10,20] back into 15.
    /// </summary>
    public static double[][] DeNormalize(Interval[] II, double[][] X)
        => X is null
            ? null
            : X.Select(t => t.Select((f, i) => II[i].ParameterAt(f)).ToArray())
                .ToArray();

    public static double[] DeNormalize(Interval[] II, double[] X)
        => X is null
            ? null
            : X.Select((f, i) => II[i].ParameterAt(f)).ToArray();

    /// <summary>
    /// Alpha reaches only the parametric functions; ReLu, Identity and Threshold ignore it, and an
    /// unknown type falls back to a linear function.
    /// </summary>
    public static IActivationFunction GetActivationFunction(double alpha,
        Types.ActivationType a)
        => a switch
        {
            Types.ActivationType.Sigmoid => new SigmoidFunction(alpha),
            Types.ActivationType.BiSigmoid => new BipolarSigmoidFunction(alpha),
            Types.ActivationType.ReLu => new RectifiedLinearFunction(),
            Types.ActivationType.Bernouli => new
                Accord.Neuro.ActivationFunctions.BernoulliFunction(alpha),
            Types.ActivationType.Gaussian => new
                Accord.Neuro.ActivationFunctions.GaussianFunction(alpha),
            Types.ActivationType.Identity => new IdentityFunction(),
            Types.ActivationType.Linear => new LinearFunction(alpha),
            Types.ActivationType.Threshold => new ThresholdFunction(),
            _ => new LinearFunction(alpha)
        };


    /// <summary>
    /// TuningData fields change meaning with the algorithm. A is Alpha for Levenberg-Marquardt but
    /// Momentum for backpropagation, B is Beta, C is Adjustment, and Flag chooses finite-difference
    /// Jacobians over backpropagated ones. Classifier and Resilient_BackPropagation both build
    /// resilient backpropagation, and Evolutionary uses only Population.
    /// </summary>
    public static ISupervisedLearning GetSuperVisedTeacher(
        ActivationNetwork n,
        TuningData t)
        => t.Model switch
        {
            Components.TuningType.Levenberg_Marquardt => new
                LevenbergMarquardtLearning(n, t.Flag
                    ? JacobianMethod.ByFiniteDifferences
                    : JacobianMethod.ByBackpropagation)
                {
                    Alpha = t.A,
                    Adjustment = t.C,
                    Beta = t.B,
                    LearningRate = t.LearningRate
                },
            Components.TuningType.Classifier => new
                ResilientBackpropagationLearning(n)
                {
                    LearningRate = t.LearningRate
                },
            Components.TuningType.BackPropagation => new
                BackPropagationLearning(n)
                {
                    Momentum = t.A,
                    LearningRate = t.LearningRate
                },
            Components.TuningType.Delta_Rule => new DeltaRuleLearning(n)
            {
                LearningRate = t.LearningRate
            },
            Components.TuningType.Resilient_BackPropagation => new
                ResilientBackpropagationLearning(n)
                {
                    LearningRate = t.LearningRate
                },
            Components.TuningType.Evolutionary => new EvolutionaryLearning(n,
                t.Population),
            _ => new BackPropagationLearning(n)
                { LearningRate = t.LearningRate, Momentum = t.A }
        };


    public static int[] Sequence(int n)
        => Enumerable.Range(0, n).ToArray();

    /// <summary>
    /// 65 is the character code of 'A', so n = 3 gives A, B, C.
    /// </summary>
    public static char[] CharSequence(int n)
        => Enumerable.Range(0, n).Select(i => (char)(65 + i)).ToArray();

    public static string[] AlphaSequence(int n)
        => Enumerable.Range(0, n).Select(i => ((char)(65 + i)).ToString()).ToArray();

    /// <summary>
    /// Consecutive pairs become intervals, so [0,1,5,9] gives [0,1] and [5,9]; a trailing odd value
    /// is dropped.
    /// </summary>
    public static Interval[] DeserializeDomains(double[] a)
    {
        List<Interval> comp = [];
        for (var i = 0; i < a.Length / 2; i++)
            comp.Add(new Interval(a[i * 2], a[i * 2 + 1]));
        return comp.ToArray();
    }

    /// <summary>
    /// Inverse of DeserializeDomains, writing T0 then T1 for each interval.
    /// </summary>
    public static double[] SerializeDomains(Interval[] a)
        => a.SelectMany(i => new[] { i.T0, i.T1 }).ToArray();


    /// <summary>
    /// Type patterns are tested in order, and the first match wins; any other machine gives NAN.
    /// </summary>
    public static MODEL GetModel(IMachine a)
        => a switch
        {
            ClassifierMachine => Classifier,
            VanillaMachine => Vanilla,
            BoltzmanMachine => Boltzmann,
            Machine.DistanceMachine => Kohonen,
            Machine.PCAMachine => PCA,
            ClusterMachine => Clustering,
            _ => NAN
        };

    public static bool IsNeural(MODEL a)
        => NeuralModels.Contains(a);
}
