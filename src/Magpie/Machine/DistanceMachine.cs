/*
 * Wraps an Accord DistanceNetwork as a Kohonen map whose neurons form a Cols-by-Rows grid. It is
 * trained by SOM learning, or by elastic-network learning when the map is a single row. Create
 * builds a freshly seeded network, calls FitInDomain on the input and then teaches it; the public
 * constructor instead restores a saved network. Inputs pass through NormalizeIn before reaching
 * the network. SelectComputationMethod switches Compute between per-neuron distances and a
 * grid-coordinate lookup that blends nearby neurons' weights through a lazily built 2D tree.
 */
using System;
using System.Linq;
using Accord.Neuro;
using Accord.Neuro.Learning;
using Accord.Math;
using Grasshopper.Kernel.Geometry;
using Magpie.AbstractMachines;
using Magpie.Kernel;
using static Magpie.Components.MagPieExtensions;

namespace Magpie.Machine
{
    public class DistanceMachine: UnSupervisedMachine<DistanceNetwork>
    {
        private Node2Tree _tree;
        private string _methodname = "";

        /// <summary>
        /// A negative col marks an elastic map: Cols takes its absolute value and row is forced to
        /// 0. Kernel and Cols must be set before Rows is read, since Rows divides the loaded neuron
        /// count by Cols.
        /// </summary>
        public DistanceMachine(byte[] machineData, int col, double radius)
        {
            Kernel = Network.Load(machineData.ToStream()) as DistanceNetwork;
            Compute = x => Kernel.Compute(NormalizeIn(x));
            Cols = System.Math.Abs(col);
            var row = col < 0 ? 0 : Rows;
            Teacher = row < 1
                ? (IUnsupervisedLearning) new ElasticNetworkLearning(Kernel) { LearningRadius = radius }
                : new SOMLearning(Kernel, col, row) { LearningRadius = radius };
            CalculativeRadius = radius;
        }

        private DistanceMachine(int tensorSize, int cols, int rows, TuningData t, int itemcount)
        {
            // Rows below 1 select elastic learning, and the network then gets cols neurons in one
            // row.
            var isElastic = rows < 1;
            if (isElastic)
                rows = 1;
            // The radius grows with grid area per sample. A 20x20 grid over 50 items gives
            // sqrt(400*0.5/50) = 2, while any single-row map uses 1.
            CalculativeRadius = rows == 1 ? 1 : System.Math.Sqrt(rows * cols * 0.5 / itemcount);
            Cols = cols;
            Compute = x => Kernel.Compute(NormalizeIn(x));
            // Seeding the shared Accord generator before Randomize makes the initial weights
            // repeatable for the same TuningData.Seed.
            Accord.Math.Random.Generator.Seed = t.Seed;
            Kernel = new DistanceNetwork(tensorSize, cols*rows);
            Kernel.Randomize();
            Teacher = isElastic
                ? (IUnsupervisedLearning) new ElasticNetworkLearning(Kernel)
                    { LearningRate = t.LearningRate, LearningRadius = Radius(t.A) }
                : new SOMLearning(Kernel, cols, rows)
                    { LearningRate = t.LearningRate, LearningRadius = Radius(t.A) };
        }

        public int Cols { get;}
        public bool IsElastic => Teacher is ElasticNetworkLearning;
        public int Rows => Size / Cols;
        private Node2Tree Tree => _tree ?? (_tree = GetTree());
        public int Size => Kernel.Output.Length;

        public override Func<double[], double[]> Compute { get; protected set; }
        /// <summary>
        /// The training radius is CalculativeRadius times the factor; the private constructor
        /// passes TuningData.A.
        /// </summary>
        public double Radius(double factor=1) => CalculativeRadius * factor;
        public double CalculativeRadius{ get; }
        public int InputSize => Kernel.InputsCount;
        public override string Description => $"Kohonen Kernel  {InputSize}|{Neurons.Length}";


        public override string MethodName => _methodname;

        public Layer Layer => Kernel.Layers[0];
        public Neuron[] Neurons => Layer.Neurons;

        public static DistanceMachine Create(double[][] input, int cols, int rows, TuningData t)
        {
            var machine = new DistanceMachine(input[0].Length, cols, rows, t, input.Length);
            machine.FitInDomain(input);
            machine.Teach(t.Iteration, input);
            return machine;
        }

        public override string ToString() =>
            $"Kohonen' Map:\n {Kernel.InputsCount} → " +
            $"{Cols}x{Rows}\n{Teacher.GetType().Name}\n" +
            base.ToString();

        public override void SelectComputationMethod(int size)
        {
            // A two-element tensor is read as grid coordinates. This test runs first, so a map
            // with InputSize 2 always takes this branch.
            if (size == 2)
            {
                // Blends the weights of the four grid nodes nearest to the coordinate.
                Compute = i => Evaluate(i[0], i[1],4);
                _methodname = $"[SOM] Coordinate → {Kernel.InputsCount}";
            }
            else if(size == InputSize)
            {
                Compute = x => Kernel.Compute(NormalizeIn(x)).FitVerse();
                _methodname = $"[SOM] {Kernel.InputsCount} → Probabilities";
            }
            else
            {
                throw new Exception("The size of the given tensor must be either Two or equal to the input tensor size !!!");
            }
        }

        public double[][][] PartitionalExpandedWeights() => Weights.Select(i => ExpandIn(i)).ToArray().Partitionalize(Cols);
        public double[][] Weights => Neurons.Select(i => i.Weights).ToArray();
        /// <summary>
        /// Nodes are appended row by row, so the node at column c and row r carries index r*Cols +
        /// c. That index is what Evaluate uses to pick from Weights.
        /// </summary>
        private Node2Tree GetTree()
        {  
            var nodes = new Node2List();
            var index = 0;
            for (var r = 0; r < Rows; r++)
                for (var c = 0; c < Cols; c++)
                    nodes.Append(new Node2(c, r, index++));
            return nodes.CreateTree(0.1, true, 20);
        }

        public double[] Evaluate(double x, double y, int N) => Evaluate(x, y, N, out _);

        public double[] Evaluate(double x, double y, int N, out double[] dist)
        { 
            // Finds up to N grid nodes nearest to (x, y) and weights each by inverse squared
            // distance. An exact hit gets int.MaxValue, so its neuron dominates the weighted
            // average.
            var proximity = new Node2Proximity(new Node2(x, y), -1, N);
            Tree.SolveProximity(proximity);
            dist = proximity.DistanceList.Fit().
                Select(d => d == 0 ? int.MaxValue : 1 / (d * d)).
                Fit();
            var centers = proximity.IndexList.Select(i => Weights[i]).ToArray();
            return ExpandIn(centers.WeightedAverage(dist, false));
        }

        /// <summary>
        /// Returns the raw network output, one distance per neuron, without the FitVerse step
        /// applied in the InputSize mode.
        /// </summary>
        public double[] ComputeDistances(double[] i)
        {
            return Kernel.Compute(NormalizeIn(i));
        }
    }
}
