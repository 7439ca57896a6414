/*
 * Wraps Accord's KernelPrincipalComponentAnalysis behind IMachine so it can be learned, persisted
 * and applied like other machines. One constructor learns from the data with the chosen method and
 * whitening on; the other restores a machine from the bytes SerializeMachine produces. Compute and
 * Transform project data through the learned analysis, and the statistics properties read straight
 * from it.
 */
using Accord.IO;
using Accord.MachineLearning;
using Accord.Statistics.Analysis;
using Magpie.AbstractMachines;
using Magpie.Components;
using System.Linq;

namespace Magpie.Machine
{
    class PCA_Machine : IMachine
    {
        public KernelPrincipalComponentAnalysis Machine;
        public double[][] ComponentVectors => Machine.ComponentVectors;
        public double[] Singulars => Machine.Components.Select(i => i.SingularValue).ToArray();
        public double[] Proportions => Machine.ComponentProportions;
        public double[] Means => Machine.Means;
        public double[] StandardDeviations => Machine.StandardDeviations;
        public double[][] Revert(double[][] a) => Machine.Revert(a,10);
        public double[] CumulativeProportions => Machine.CumulativeProportions;

        public PCA_Machine(Accord.Statistics.Analysis.PrincipalComponentMethod a, double[][] data)
        {
            Machine = new KernelPrincipalComponentAnalysis {
                Method= a,
                Whiten = true,
            };
            Machine.Learn(data);
        }


        public override string ToString()
        {
            return string.Format("Principal-Component Analysis Machine [{0} → {1}]", Machine.NumberOfInputs, Machine.NumberOfOutputs);
        }
        public PCA_Machine(byte[] machine)
        {
            // Expects bytes written by SerializeMachine, which saves with no compression.
            Machine = machine.Create<KernelPrincipalComponentAnalysis>();
        }

        public ComputeResult Compute(double[] data)
        {
            return new ComputeResult(Machine.Transform(data));
        }


        public byte[] SerializeMachine()
        {
            return Serializer.Save(Machine, SerializerCompression.None);
        }

        public string Description => ToString();

        /// <summary>
        /// Reports the analysis's explained variance, not an error measure.
        /// </summary>
        public double Loss => Machine.ExplainedVariance;
            

        public string[] GetReport() => new string[0];


        public double[][] Transform(double[][] data) => Machine.Transform(data);
        public double[][] Transform(int size, double[][] data)
        {
            // Changes the shared machine, so this output size stays in effect for later Compute
            // and Transform calls.
            Machine.NumberOfOutputs = size;
            return Machine.Transform(data);
        }

        }
}
