/*
 * Adapts Accord's PrincipalComponentAnalysis to IMachine, either training it on data or restoring
 * it from serialized bytes. Both constructors set Compute to project one vector through the
 * learned components. SerializeMachine writes the model back to bytes in the form the byte-array
 * constructor reads.
 */
using Accord.IO;
using Accord.Math;
using Accord.Statistics.Analysis;
using Magpie.AbstractMachines;
using Magpie.Components;
using System;
using System.Linq;

namespace Magpie.Machine
{
    internal class PCAMachine : IMachine 
    {
        public PrincipalComponentAnalysis Machine;
        public double[][] ComponentVectors => Machine.ComponentVectors;
        public double[] Singulars => Machine.Components.Select(i => i.SingularValue).ToArray();
        public double[] Proportions => Machine.ComponentProportions;
        public double[] Means => Machine.Means;
        public double[] StandardDeviations => Machine.StandardDeviations;
        public double[][] Revert(double[][] a) =>  Machine.Revert(a);
        public double[] CumulativeProportions => Machine.CumulativeProportions;

        public PCAMachine(PrincipalComponentMethod a, double[][] data, int outputSize)
        { 
            // The Method initializer runs after the constructor, so it replaces the Center
            // argument. Whitening rescales the projected components.
            Machine = new PrincipalComponentAnalysis(PrincipalComponentMethod.Center) {Method = a, Whiten = true};
            Compute = d => Machine.Transform(d);
            // A zero or negative outputSize leaves the library's output count unchanged.
            if (outputSize > 0)
                Machine.NumberOfOutputs = outputSize;
            Machine.Learn(data); 
        }

        public override string ToString() =>  
            $"Principal-Component Analysis Kernel [{Machine.NumberOfInputs} → {Machine.NumberOfOutputs}]";

        public PCAMachine(byte[] machine)
        {
            Machine = machine.Create<PrincipalComponentAnalysis>();
            Compute = data => Machine.Transform(data); 
        }
        public Func<double[], double[]> Compute { get; }
        public byte[] SerializeMachine()=> Serializer.Save(Machine);
        /// <summary>
        /// Accepts any size and does nothing, since this machine has a single computation mode.
        /// </summary>
        public void SelectComputationMethod(int size)
        {
            
        }

        public string Description => ToString();
        /// <summary>
        /// Loss reports the explained variance rather than an error measure.
        /// </summary>
        public double Loss => Machine.ExplainedVariance;
        public string MethodName => $"PCA {Machine.NumberOfInputs} → {Machine.NumberOfOutputs}";
        public string[] GetReport() => Array.Empty<string>();
        public double[][] Transform(double[][] data) => Machine.Transform(data);
    }

}
