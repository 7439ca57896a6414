/*
 * Declares the contract for a machine: a Compute function that maps an input vector to an output
 * vector, byte serialization, and report text. INeuralMachine adds domain serialization and
 * setting, an activation choice, and two Teach overloads over paired input and output rows.
 */
using System;

namespace Magpie.AbstractMachines
{
    public interface IMachine
    {
        Func<double[], double[]> Compute
        { get; }

        byte[] SerializeMachine();

        void SelectComputationMethod(int size);
        string Description { get; }
        double Loss { get; }
        string MethodName { get; }

        string[] GetReport();
    }


    public interface INeuralMachine : IMachine
    {
        double[] SerializeInDomains();
        double[] SerializeOutDomains();
        void SetDomains(double[] inputDomains, double[] outputDomains);
        int Iteration { get; }
        Types.ActivationType ACTIVATION { get; set; }
        void Teach(int iteration, double[][] X, double[][] Y);
        void Teach(double threshold, double[][] X, double[][] Y);

        void SetProcess(int iter, double loss);
    }
}
