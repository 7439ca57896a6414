/*
 * Wraps a distance network as a self-organizing map of COLS by ROWS neurons. It trains in the
 * constructor with SOM learning, or with elastic learning on a single row when rows is below 1.
 * Evaluate samples the grid at any (x, y): a lazily built point tree finds the nearest neurons,
 * and their de-normalized weights are blended by distance.
 */
using Accord.Math;
using Accord.Neuro;
using Accord.Neuro.Learning;

using Grasshopper.Kernel.Geometry;
using Grasshopper.Kernel.Geometry.SpatialTrees;

using System;
using System.Linq;

namespace Magpie.Machine
{
    public class KohonenBaseNeuralMachine : MagpieNeuralMachine<DistanceNetwork, IUnsupervisedLearning>
    {
        public int COLS, ROWS;
        public readonly int NeuronsSize;
        public readonly int InputSize;
        public KohonenBaseNeuralMachine(double[][] input, int cols, int rows, MachineAdjustment ma)
        {
            // This sets Accord's shared generator, so the seed also affects any later use of it.
            Accord.Math.Random.Generator.Seed = ma.seed;
            InputSize = input[0].Length;
            // Rows below 1 give a single row trained elastically; for example, cols 10 and rows 0
            // give 10 neurons.
            var droplayers = rows < 1;
            if (droplayers) rows = 1;
            COLS = cols;
            ROWS = rows;
            NeuronsSize = cols * rows;
            Machine = new DistanceNetwork(InputSize, NeuronsSize);

            Teacher = (!droplayers) ? (IUnsupervisedLearning)new SOMLearning(Machine, cols, rows)
            {
                LearningRate = ma.learningRate,
                LearningRadius = ma.alpha_radius
            } : new ElasticNetworkLearning(Machine)
            {
                LearningRate = ma.learningRate,
                LearningRadius = ma.alpha_radius
            };
            FitInDomain(input);
            Teach(ma.Iteration, input, null);
        }
        public override string Model => $"Kohonen Machine  {InputSize}|{NeuronsSize}";

        protected override double Teach(double[][] X, double[][] Y)
        {
            return Teacher.RunEpoch(X);
        }
        public Layer Layer => Machine.Layers[0];
        public Neuron[] Neurons => Layer.Neurons;
        /// <summary>
        /// These weights lie in the normalized space the network trains in, while WeightsInRange
        /// maps them back to the data's range.
        /// </summary>
        public double[][] Weights => Neurons.Select(i => i.Weights).ToArray();

        private double[][] _weightsInRange;
        public double[][] WeightsInRange()
        {
            // Computed on the first call and reused afterward.
            return _weightsInRange ?? (_weightsInRange = Neurons.Select(i => Neurals.DeNormalize(InputDomains, i.Weights)).ToArray());
        }
        public override double[] Compute(double[] data)
        {
            return Machine.Compute(NormalizeInput(data));
        }

        /// <summary>
        /// Produces an index map of the Kohonen layer based on the number of columns and rows.
        /// </summary>
        public int[,] Grid
        {
            get
            {
                // Indices run row by row, so ROWS 2 and COLS 3 give [[0,1,2],[3,4,5]].
                var R = new int[ROWS, COLS];
                int count = 0;
                for (int row = 0; row < ROWS; row++)
                {
                    for (int col = 0; col < COLS; col++)
                        R[row, col] = count++;
                }

                return R;
            }
        }

        private Node2Tree _tree;
        private Node2Tree Tree
        {
            get
            {
                if (_tree == default)
                    _tree = GetTree();
                return _tree;
            }
        }
        private Node2Tree GetTree()
        {
            var n2 = new Node2List();

            int count = 0;
            for (int row = 0; row < ROWS; row++)
            {
                for (int col = 0; col < COLS; col++)
                    n2.Append(new Node2(col, row) { tag = (count++) });
            }
            return n2.CreateTree(0.1, true, 50);
        }

        /// <summary>
        /// Samples the Kohonen layer for the best fit for the given data
        /// </summary>
        /// <param name="N">Number of neighbours to be sampled on the layer</param>
        /// <param name="po">output</param>
        /// <returns>The weights blended from the sampled neurons</returns>
        public double[] Evaluate(double x, double y, int N, out double[] po)
        {
            // One neighbour more than N is requested. Its distance only serves as the reference
            // the others are weighed against, and it is dropped after that.
            var proximity = new Node2Proximity(new Node2(x, y), 0, N + 1);
            Tree.SolveProximity(proximity);

            var distances = proximity.DistanceList.ToArray();
            var maxdist = Math.Pow(distances.Last(), 2);
            // Each kept weight is (D² − d²)/D², where D is the last distance. For distances 0, 1
            // and 2 with N = 2, D² is 4 and the weights are 1 and 0.75.
            distances = distances.Select(i => (maxdist - i * i) / maxdist).Take(N).ToArray();
            var weights = WeightsInRange();
            var centers = proximity.IndexList.Select(i => weights[i]).ToArray();
            var dimension = centers[0].Length;
            var sum = Matrix.Sum(distances);
            po = distances;
            var result = new double[dimension];
            for (int i = 0; i < dimension; i++)
            {
                for (int j = 0; j < N; j++)
                {
                    result[i] += centers[j][i] * distances[j];
                }
                // Dividing by the weight sum turns the result into a weighted average of the N
                // nearest neurons' weights, and po receives those weights.
                result[i] /= sum;
            }

            return result;
        }
    }

}
