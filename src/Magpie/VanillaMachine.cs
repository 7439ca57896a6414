/*
 * Wraps an Accord activation network as a supervised machine. It scales inputs and outputs into
 * the network's range, trains epoch by epoch and maps predictions back to data units. New networks
 * are seeded, given Nguyen–Widrow initial weights and get a teacher from the tuning data. Loaded
 * networks get a teacher chosen from the stored tuning type. Create fits both domains before
 * training, and each Teach call normalises its data with those domains.
 */
using Accord.IO;
using Accord.Math;
using Accord.Neuro;
using Accord.Neuro.Learning;
using Accord.Math.Random;
using Magpie.AbstractMachines;
using Magpie.Kernel;
using Magpie.Components;
using Magpie.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serializer = Accord.IO.Serializer;

namespace Magpie
{
    public class VanillaMachine : NeuralMachines<ActivationNetwork>
    {
        #region Interface Settings
        public override Func<double[], double[]> Compute { get; protected set; }
        public override void SelectComputationMethod(int size) { }

        /// <summary>
        /// A network with 4 inputs, 8 hidden and 2 outputs gives "4.8", because only each layer's
        /// input count is joined.
        /// </summary>
        public override string Description => "Vanilla Neural Network Kernel " + string.Join(".", Kernel.Layers.Select(i => i.InputsCount));
        public override string MethodName => $"Neural {Kernel.InputsCount} → {Kernel.Output.Length}";

        #endregion
        ISupervisedLearning Teacher;
        #region Constructors
        protected VanillaMachine(ActivationNetwork NN, TuningData t)
        {
            // Seeding the shared generator before the Nguyen–Widrow randomisation makes the
            // starting weights repeat for the same seed.
            Generator.Seed = t.Seed;
            Kernel = NN;
            // Inputs are normalised to the fitted input domain and outputs expanded to the output
            // domain, so both domains must be fitted before Compute returns data-scale values.
            Compute = (double[] i) => ExpandOut(Kernel.Compute(NormalizeIn(i)));
            new NguyenWidrow(Kernel).Randomize();

            Teacher = Utilities.GetSuperVisedTeacher(Kernel, t);
            TuningModel = t.Model;
        }
        public TuningType TuningModel { get; }

        public VanillaMachine(byte[] matrix, TuningType teacher)
        {
            Kernel = (ActivationNetwork)Network.Load(new MemoryStream(matrix));
            Compute = (double[] i) => ExpandOut(Kernel.Compute(NormalizeIn(i)));
            TuningModel = teacher;
            // Evolutionary learning uses a population of 100. For any type not listed, Teacher is
            // null and Teach cannot run.
            switch (teacher)
            {
                case TuningType.BackPropagation: Teacher = new BackPropagationLearning(Kernel); break;
                case TuningType.Resilient_BackPropagation: Teacher = new ResilientBackpropagationLearning(Kernel); break;
                case TuningType.Levenberg_Marquardt: Teacher = new LevenbergMarquardtLearning(Kernel); break;
                case TuningType.Evolutionary: Teacher = new EvolutionaryLearning(Kernel, 100); break;
                case TuningType.Delta_Rule: Teacher = new DeltaRuleLearning(Kernel); break;
                default: Teacher = null; break;
            }
        }
        #endregion

        #region Create
        public static VanillaMachine Create(double[][] input, double[][] output, IEnumerable<int> hiddens, ActivationType af, TuningData t)
        {
            // Hidden sizes [8, 6] with 2-column outputs give layers [8, 6, 2].
            int[] layerCount = hiddens.Concat(new int[] { output[0].Length }).ToArray();
            var outMachine = new VanillaMachine(new ActivationNetwork(Utilities.GetActivationFunction(t.Alpha, af), input[0].Length, layerCount), t);
            outMachine.ACTIVATION = af;
            outMachine.FitInDomain(input);
            outMachine.FitOutDomain(output);
            outMachine.Teach(t.Iteration, input, output);
            return outMachine;
        }

        public override void Teach(int iteration, double[][] X, double[][] Y)
        {
            // Normalises with the domains already fitted, so scaling follows the data the domains
            // were fitted on, not this batch.
            X = NormalizeIn(X); Y = NormalizeOut(Y);
            for (int i = 0; i < iteration; i++)
            {
                // Iteration keeps counting across calls, while Loss holds only the error of the
                // last epoch.
                ++Iteration;
                Loss = Teacher.RunEpoch(X, Y);
            }
        }
        public void TeachInitial(int iteration, double[][] X, double[][] Y)
        {
            // Refits the domains to this data before training, and leaves the output domain alone
            // when Y is null.
            FitInDomain(X); if (Y != null) FitOutDomain(Y);
            Teach(iteration, X, Y);
        }
        #endregion
    }
}
