/*
 * Builds a deep belief network sized from the first input row and the hidden layer sizes, after
 * seeding Accord's shared random generator. It fills the weights with Gaussian noise and trains
 * the network with contrastive divergence inside the constructor. Compute runs the network
 * forward, or backward for vectors of a different length.
 */
using System.Linq;
using Accord.Neuro.Learning;
using Accord.Neuro.Networks;
using Magpie.Types;

namespace Magpie
{
    namespace Machine
    {
        class DeepBliefMachine : MagpieNeuralMachine<DeepBeliefNetwork, DeepBeliefNetworkLearning>
        {
            public DeepBliefMachine(double[][] inputs, int[] hiddens, MachineAdjustment ma, StocasticType sf)
            {
                Accord.Math.Random.Generator.Seed = ma.seed;
                InputSize = inputs[0].Length;
                Machine = new DeepBeliefNetwork(InputSize, hiddens);
                new Accord.Neuro.GaussianWeights(Machine, 0.1).Randomize();
                Machine.UpdateVisibleWeights();
                FitInDomain(inputs);
                // LayerIndex 0 points the teacher at the first layer.
                Teacher = new DeepBeliefNetworkLearning(Machine)
                {
                    Algorithm = (h, v, i) => new ContrastiveDivergenceLearning(h, v)
                    {
                        LearningRate = ma.learningRate,
                        Momentum = ma.momentum,
                        Decay = ma.decay
                    },
                    LayerIndex = 0
                };
                Teach(ma.Iteration, inputs, default);
            }
            /// <summary>
            /// With 4 inputs and hiddens {3,2}, the layer inputs 4 and 3 plus 2 outputs give
            /// "Deep-Belief 4|3|2 Machine ".
            /// </summary>
            public override string Model => $"Deep-Belief {string.Join("|", Machine.Layers.Select(i => i.InputsCount))}|{Machine.OutputCount} Machine ";

            protected override double Teach(double[][] X, double[][] Y)
            {
                return Teacher.RunEpoch(X);
            }
            public override double[] Compute(double[] data)
            {
                // A vector whose length differs from InputSize is treated as output-layer values,
                // and GenerateInput turns it back into a visible-layer vector.
                if (data.Length != InputSize)
                    return Machine.GenerateInput(data);
                return Machine.GenerateOutput(data);
            }
        }
    }
}
