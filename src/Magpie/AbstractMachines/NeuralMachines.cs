/*
 * Base for machines that wrap an Accord network held in Kernel, with one interval per input and
 * output column to map raw data into the 0..1 range and back. It records Iteration and Loss,
 * serializes the network with Save, and flattens the domains into double arrays that SetDomains
 * rebuilds. UnSupervisedMachine adds an unsupervised teacher that runs epochs on normalized
 * inputs. The input domains must be fitted or set before normalizing, because NormalizeIn indexes
 * them by column.
 */
using System;
using System.IO;
using System.Linq;
using Accord.Neuro;
using Accord.Neuro.Learning;
using Magpie.GH;
using Magpie.Kernel;
using Magpie.Machine;
using Magpie.Types;
using Rhino.Geometry;
using BernoulliFunction = Accord.Neuro.ActivationFunctions.BernoulliFunction;
using GaussianFunction = Accord.Neuro.ActivationFunctions.GaussianFunction;


namespace Magpie.AbstractMachines
{
    public abstract class NeuralMachines<T> : INeuralMachine where T : Network
    {
        /// <summary>
        /// Starts empty, so normalizing any non-empty row before FitInDomain or SetDomains throws
        /// an index error.
        /// </summary>
        private Interval[] InputDomains = Array.Empty<Interval>();
        public Types.ActivationType ACTIVATION { get; set; }
        private Interval[] OutputDomains = Array.Empty<Interval>();
        protected internal T Kernel;
        /// <summary>
        /// Starting at positive infinity makes the threshold overload of Teach run at least one
        /// epoch on a new machine.
        /// </summary>
        public double Loss { get; protected set; } = double.PositiveInfinity;

        public abstract String MethodName { get; }

        public abstract String Description { get; }
        public abstract Func<double[], double[]> Compute { get; protected set; }

        public abstract void SelectComputationMethod(int size);

        public int Iteration { get; protected set; }

        public abstract void Teach(int iteration, double[][] X, double[][] Y);

        /// <summary>
        /// Trains one epoch at a time until the loss reaches the threshold, for at most 100000 epochs.
        /// </summary>
        public void Teach(double threshold, double[][] X, double[][] Y)
        {
            // Each pass trains a single epoch and then rechecks Loss. If Loss is already at or
            // below the threshold, no epoch runs. If it never reaches the threshold, the loop
            // stops quietly after 100000 epochs.
            for (var overflow = 0; Loss > threshold && overflow < 100000; overflow++)
                Teach(1, X, Y);
        }

        /// <summary>
        /// Restores a saved iteration count and loss without training; GH_Machine.Read calls it
        /// when loading a file.
        /// </summary>
        public void SetProcess(int iter, double loss)
        {
            Iteration = iter;
            Loss = loss;
        }

        public int InputSize => Kernel.InputsCount;

        public String[] GetReport()
        {
            return new[]
            {
                "Type: " + GetType().Name,
                $"Learning Iteration: {Iteration}",
                $"Loss: {Loss}",
                $"Activation Function: {ACTIVATION}",
                "InputDomains: \n" + string.Join("\n", InputDomains),
                "OutputDomains: \n" + string.Join("\n", OutputDomains)
            };
        }

        protected void FitInDomain(double[][] x)
        {
            if (x is null) return;

            // Takes the min and max of each column, so rows {1,10} and {3,20} give the domains
            // [1,3] and [10,20].
            InputDomains = Utilities.FitDomains(x);
        }

        protected void FitOutDomain(double[][] x)
        {
            if (x is null) return;

            OutputDomains = Utilities.FitDomains(x);
        }

        /// <summary>
        /// Gives each of the n outputs the domain [0,1], so normalizing and expanding outputs leave
        /// the values unchanged.
        /// </summary>
        protected void FitOutDomain(int n)
            => OutputDomains =
                Enumerable.Range(0, n).Select(i => new Interval(0, 1)).ToArray();

        protected double[][] NormalizeOut(double[][] x)
            => Utilities.Normalize(OutputDomains, x);

        /// <summary>
        /// Maps a normalized output back through its column's domain: with the domain [10,20], 0.5
        /// becomes 15. Y must not be longer than OutputDomains.
        /// </summary>
        protected double[] ExpandOut(double[] Y)
            => Y.Select((f, i) => OutputDomains[i].ParameterAt(f))
                .ToArray();

        protected double[] NormalizeIn(double[] X)
            => Utilities.Normalize(InputDomains, X);

        protected double[][] NormalizeIn(double[][] X)
            => Utilities.Normalize(InputDomains, X);

        protected double[] ExpandIn(double[] X) =>
            Utilities.DeNormalize(InputDomains, X);


        public override string ToString()
        {
            return $"{GetType().Name}   I:{Iteration}  <{Loss:g3}>";
        }

        /// <summary>
        /// The bytes written by Kernel.Save are what GH_Machine stores under "matrix" and passes
        /// back to the machine constructors.
        /// </summary>
        public byte[] SerializeMachine()
        {
            var stream = new MemoryStream();
            Kernel.Save(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// Each domain takes two consecutive doubles, T0 then T1, as SerializeDomains writes them.
        /// </summary>
        public void SetDomains(double[] inputDomains, double[] outputDomains)
        {
            InputDomains = Utilities.DeserializeDomains(inputDomains);
            OutputDomains = Utilities.DeserializeDomains(outputDomains);
        }

        public double[] SerializeInDomains()
            => Utilities.SerializeDomains(InputDomains);

        public double[] SerializeOutDomains()
            => Utilities.SerializeDomains(OutputDomains);
    }


    /// <summary>
    /// Unsupervised variant that trains only on inputs through an IUnsupervisedLearning teacher,
    /// which a subclass must assign before Teach is called.
    /// </summary>
    public abstract class UnSupervisedMachine<T> : NeuralMachines<T>
        where T : Network
    {
        protected IUnsupervisedLearning Teacher;

        public void Teach(int iteration, double[][] X)
        {
            // Inputs are scaled with the current input domains, so those domains must already
            // exist.
            X = NormalizeIn(X);
            for (var i = 0; i < iteration; i++)
            {
                Iteration++;
                // Loss is overwritten each epoch, so it holds the last epoch's value, which the
                // threshold Teach compares.
                Loss = Teacher.RunEpoch(X);
            }
        }

        /// <summary>
        /// Y is ignored, and the supervised signature forwards to the input-only Teach.
        /// </summary>
        public override void Teach(int iteration, double[][] X, double[][] Y) => Teach(iteration, X);

        /// <summary>
        /// Fits the input domains to the raw X before training; a plain Teach call reuses whatever
        /// domains are already set.
        /// </summary>
        protected void TeachInitial(int iteration, double[][] X)
        {
            FitInDomain(X);
            Teach(iteration, X);
        }
    }
}
