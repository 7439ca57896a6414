/*
 * Builds feed-forward classifiers on the vanilla network machine and trains them against one-hot
 * targets, with one output neuron per label. Labels come either from string tags, which SetLabels
 * sorts and indexes, or from the position of each group in a jagged dataset. The label table is
 * fixed at construction and the output domain is sized to the number of labels, so every later
 * Teach call must use the same label set.
 */
using Accord.Neuro;
using Accord.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;
using Accord.Math;
using Magpie.Kernel;
using Magpie.AbstractMachines;
using Accord.Math.Optimization.Losses;
using Magpie.Components;

namespace Magpie
{
    public class ClassifierMachine : VanillaMachine
    {
        #region creator
        public ClassifierMachine(byte[] matrix, string[] labels) :
            base(matrix, TuningType.Levenberg_Marquardt)
        {
            this.TableOfLables = labels;
            FitOutDomain(TableOfLables.Length);
        }
        public ClassifierMachine(int inputCount, int hidden, string[] labels, TuningData t) :
            base(new ActivationNetwork(Utilities.GetActivationFunction(t.Alpha, t.Flag ? Types.ActivationType.BiSigmoid : Types.ActivationType.Sigmoid), inputCount, hidden, labels.Length), t)
        {
            ACTIVATION = t.Flag ? Types.ActivationType.BiSigmoid : Types.ActivationType.Sigmoid;
            this.TableOfLables = labels;
            FitOutDomain(TableOfLables.Length);
        }
        #endregion

        #region Interface Settings
        public override string Description => $"Classifier [{TableOfLables.Length}]   {InputSize}|{Hiddens}";
        /// <summary>
        /// Hidden size is read from the neuron count of the first layer.
        /// </summary>
        public int Hiddens => Kernel.Layers[0].Neurons.Length;

        public string[] TableOfLables { get; }

        public override string MethodName => $"[Classifier] {Kernel.InputsCount} → Classes={TableOfLables.Length}";
        #endregion
        #region public Create Methods

        public static ClassifierMachine Create(double[][] input, IEnumerable<string> tags, int hiddenNeurons, TuningData t)
        {
            var lables = SetLabels(tags, out int[] labeltags);
            var outmachine = new ClassifierMachine(input[0].Length, hiddenNeurons, lables, t);

            // labeltags holds each sample's index in the sorted table, so the target row for
            // sample n has a 1 in column labeltags[n].
            var target = Jagged.OneHot(labeltags);
            outmachine.FitInDomain(input);
            outmachine.Teach(t.Iteration, input, target);
            return outmachine;
        }

        /// <summary>
        /// Each dataset[i] holds the samples of class i, and the label names come from
        /// Utilities.AlphaSequence for the number of groups.
        /// </summary>
        public static ClassifierMachine Create(double[][][] dataset, int hidden, TuningData t)
        {
            var result = new ClassifierMachine(dataset[0][0].Length, hidden, Utilities.AlphaSequence(dataset.Length), t);
            // Groups of lengths 3 and 2 give tags [0,0,0,1,1], which lines up with the flattened
            // sample order built below.
            int[] tags = dataset.SelectMany((a, i) => Enumerable.Repeat(i, a.Length)).ToArray();
            var target = Jagged.OneHot(tags);
            double[][] data = dataset.SelectMany(i => i).ToArray();
            result.FitInDomain(data);
            result.Teach(t.Iteration, data, target);
            return result;
        }

        /// <summary>
        /// Tags b, a, b give the table [a, b] and the labels [1, 0, 1]. Duplicates collapse, and
        /// the indexes follow the default sort order of the strings.
        /// </summary>
        public static string[] SetLabels(IEnumerable<string> a, out int[] lables)
        {
            var table = a.Distinct().ToList(); table.Sort();
            lables = a.Select(i => table.IndexOf(i)).ToArray();
            return table.ToArray();
        }


        public void Teach(int iteration, double[][][] dataset)
        {
            int[] tags = dataset.SelectMany((a, i) => Enumerable.Repeat(i, a.Length)).ToArray();
            var target = Jagged.OneHot(tags);
            double[][] data = dataset.SelectMany(i => i).ToArray();
            this.Teach(iteration, data, target);
        }


        public void Teach(int iteration, double[][] data, IEnumerable<string> labelstags)
        {
            // Unlike Create, this fixes the one-hot width to the stored table, so targets keep one
            // column per known label even when some labels are absent from the batch.
            double[][] output = Jagged.OneHot(labelstags.Select(i => this.TableOfLables.IndexOf(i)).ToArray(), TableOfLables.Length);
            this.Teach(iteration, data, output);
        }

        #endregion
    }
}
