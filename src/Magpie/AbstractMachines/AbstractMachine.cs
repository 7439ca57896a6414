/*
 * Wraps an Accord.NET network with per-column value domains so that training runs on normalized
 * data. Domains start as empty arrays and are filled by TeachInitial, FitOutDomain or SetDomains.
 * Both Teach overloads normalize inputs, and targets when present, with the stored domains. They
 * then call the subclass's TeachEpoch repeatedly, updating Iteration and Loss after each call. The
 * network and the two domain arrays are serialized separately, and SetDomains restores the
 * domains.
 */
using Accord.Neuro;
using Accord.Neuro.Learning;
using Magpie.Kernel;
using Magpie.Types;
using Rhino.Geometry;
using System;
using System.IO;
using System.Linq;

namespace Magpie.AbstractMachines
{
    public abstract class MagpieMachine<T> : INeuralMachine, IMachine where T : Network
    {
        public ActivationType ACTIVATION { get; set; }
        protected internal T Machine;
        /// <summary>
        /// Starting at positive infinity means a fresh machine's threshold-based Teach runs at
        /// least one epoch for any finite threshold.
        /// </summary>
        public double Loss { get; private set; } = double.PositiveInfinity;
        private Interval[] InputDomains = new Interval[0], OutputDomains = new Interval[0];

        public abstract string Description { get; }

        public abstract ComputeResult Compute(double[] x);
        /// <summary>
        /// The explicit interface member hands IMachine callers only the Tensor of each
        /// ComputeResult.
        /// </summary>
        Func<double[], double[]> IMachine.Compute => x => Compute(x).Tensor;
        public abstract string MethodName { get; }
        public abstract void SelectComputationMethod(int size);

        public abstract double TeachEpoch(double[][] x, double[][] y);

        #region INeuralMachine interface
        public int Iteration { get; private set; }

        /// <summary>
        /// Overwrites both progress values directly without running any training.
        /// </summary>
        public void SetProcess(int iter, double loss)
        {
            Iteration = iter;
            Loss = loss;
        }

        public int InputSize => Machine.InputsCount;

        public string[] GetReport()
        {
            var report = new string[]
            {
                "Type: "+GetType().Name,
                $"Learning Iteration: {Iteration}",
                $"Loss: {Loss}",
                $"Activation Function: {ACTIVATION}",
                "InputDomains: \n"+string.Join("\n", InputDomains),
                "OutputDomains: \n"+string.Join("\n", OutputDomains),
            };
            return report;
        }
        #endregion

        #region Domains
        protected void FitInDomain(double[][] x)
        {
            if (x is null) return;
            this.InputDomains = Utilities.FitDomains(x);
        }
        protected void FitOutDomain(double[][] x)
        {
            if (x is null) return;
            this.OutputDomains = Utilities.FitDomains(x);
        }
        protected void FitOutDomain(int n)
        {
            // Each of the n outputs gets the interval 0 to 1, so ExpandOut returns such outputs
            // unchanged.
            this.OutputDomains = Enumerable.Range(0, n).Select(i => new Interval(0, 1)).ToArray();
        }

        private double[][] NormalizeOut(double[][] x) { return Utilities.Normalize(OutputDomains, x); }
        /// <summary>
        /// Maps each value linearly into its output interval, so with a domain of 10 to 20 the
        /// value 0.25 becomes 12.5. Y must have no more entries than OutputDomains.
        /// </summary>
        protected double[] ExpandOut(double[] Y) { return Y.Select((f, i) => OutputDomains[i].ParameterAt(f)).ToArray(); }

        protected double[] NormalizeIn(double[] X) { return Utilities.Normalize(InputDomains, X); }
        private double[][] NormalizeIn(double[][] X) { return Utilities.Normalize(InputDomains, X); }

        protected double[] ExpandIn(double[] X) { return Utilities.DeNormalize(InputDomains, X); }
        #endregion

        #region Teachers

        public void Teach(double threshold, double[][] X, double[][] Y)
        {
            int overflow = 0;
            X = NormalizeIn(X);
            // Y is null for unsupervised training, so output normalization is skipped.
            if (Y != null) Y = NormalizeOut(Y);
            // Stops when Loss falls to the threshold or after 100000 epochs, which bounds runs
            // whose loss never gets that low.
            while (Loss > threshold && overflow < 100000)
            {
                overflow++;
                this.Iteration++;
                this.Loss = TeachEpoch(X, Y);
            }
        }
        public void Teach(int iteration, double[][] X, double[][] Y)
        {
            X = NormalizeIn(X);
            if (Y != null) Y = NormalizeOut(Y);
            for (int i = 0; i < iteration; i++)
            {
                this.Iteration++;
                this.Loss = TeachEpoch(X, Y);
            }
        }
        public void TeachInitial(int iteration, double[][] X, double[][] Y)
        {
            // Domains are fitted from the raw data before Teach normalizes it with them.
            FitInDomain(X);
            // Without targets, OutputDomains keeps its previous value.
            if (Y != null) FitOutDomain(Y);
            Teach(iteration, X, Y);
        }
        #endregion
        public override string ToString()
        {
            return $"{this.GetType().Name}   I:{Iteration}  <{Loss:g3}>";
        }

        /// <summary>
        /// Saves only the network, so the domains must be stored through SerializeInDomains and
        /// SerializeOutDomains to rebuild the machine.
        /// </summary>
        public byte[] SerializeMachine()
        {
            MemoryStream stream = new MemoryStream();
            Machine.Save(stream);
            return stream.ToArray();
        }

        public void SetDomains(double[] inputDomains, double[] outputDomains)
        {
            this.InputDomains = Utilities.DeserializeDomains(inputDomains);
            this.OutputDomains = Utilities.DeserializeDomains(outputDomains);
        }

        public double[] SerializeInDomains() => Utilities.SerializeDomains(InputDomains);
        public double[] SerializeOutDomains() => Utilities.SerializeDomains(OutputDomains);
    }
    public abstract class SupervisedMagpie<T> : MagpieMachine<T> where T:Network
    {
        public ISupervisedLearning Teacher;
        public override double TeachEpoch(double[][] x, double[][] y) => Teacher.RunEpoch(x, y);
    }
    public abstract class UnSupervisedMagpie<T> : MagpieMachine<T> where T : Network
    {
        public IUnsupervisedLearning Teacher;
        /// <summary>
        /// Unsupervised teachers receive only the inputs, and y is ignored.
        /// </summary>
        public override double TeachEpoch(double[][] x, double[][] y) => Teacher.RunEpoch(x);
    }
}
