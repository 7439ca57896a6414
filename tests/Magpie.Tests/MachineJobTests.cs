using System;
using System.Linq;
using Xunit;
using static Magpie.Components.MagPieExtensions;
using static Magpie.Tests.Definition;

namespace Magpie.Tests
{
    /// <summary>The machine jobs, each run from the host on small data with the fullest component of its group.</summary>
    public class MachineJobTests
    {
        /// <summary>
        /// The theory runs once per learner. Each run fits X 0 | 0.5 | 1 to Y 0 | 0.25 | 1, so the
        /// Computer on 0.5 must come close to the trained 0.25, within 0.24 to 0.26.
        /// </summary>
        [Theory]
        [InlineData("Back Propagation")]
        [InlineData("Resilient Backpropagation")]
        [InlineData("Levenberg Marquardt")]
        [InlineData("Delta Rule")]
        [InlineData("Evolutionary")]
        public void VanillaMachineTrainsWithEachLearnerTowardsY(string learner)
        {
            // In a $$ raw string, single braces such as {0} stay literal tree paths for the host,
            // and only {{learner}} is filled in.
            var output = Run($$"""
                place v Vanilla Machine
                set v.X {0} 0 | 0.5 | 1
                set v.Y {0} 0 | 0.25 | 1
                set v.Activation Sigmoid
                set v.Learner "{{learner}}"
                place c Computer
                wire v.0 c.0
                set c.I 0.5
                solve
                print v
                print c.O
                """);
            // The message is the learner name with its spaces removed, e.g. "Back Propagation"
            // gives "BackPropagation ← [Sigmoid]".
            Assert.Equal($"{learner.Replace(" ", "")} ← [Sigmoid]", output.Of("v message:"));
            Assert.InRange(Assert.Single(output.Numbers("c.O {0}")), 0.24, 0.26);
        }

        /// <summary>
        /// k takes its classes from the labels b b a a, while s has no labels and three branches of
        /// rows, so each branch becomes one class.
        /// </summary>
        [Fact]
        public void ClassificationMachinePicksTheClassOfTrainingRows()
        {
            var output = Run($$"""
                place k Classification Machine
                set k.X {0} 0 0 | 0 1 | 5 5 | 5 6
                set k.Labels b b a a
                set k.Hidden 4
                place c Computer
                wire k.0 c.0
                set c.I 0 1
                place s Classification Machine
                set s.X {0;0} 0 0 {0;1} 0 1 {1;0} 5 5 {1;1} 5 6 {2;0} 0 9 {2;1} 1 9
                place d Computer
                wire s.0 d.0
                set d.I 5 6
                solve
                print k.T
                print c
                print c.O
                print s.T
                print d.O
                """);
            // The table reads "a b" even though b is given first, so it is not in order of first
            // appearance. The input 0 1 is a row labelled b, the second entry, hence MaxIndex 1.
            Assert.Equal("a b", output.Of("k.T {0}"));
            Assert.Equal("[Classifier] 2 → Classes=2", output.Of("c message:"));
            Assert.Equal(1, output.Numbers("c.O {0}").MaxIndex());
            // s names its three branch classes A B C, and 5 6 is the row at {1;1}, in the second
            // branch, so MaxIndex is again 1.
            Assert.Equal("A B C", output.Of("s.T {0}"));
            Assert.Equal(1, output.Numbers("d.O {0}").MaxIndex());
        }

        /// <summary>
        /// c reduces a training row and d, fed c's output, maps it back to four values.
        /// </summary>
        [Fact]
        public void BoltzmannMachineReducesRowsAndReconstructsThem()
        {
            var output = Run($$"""
                place b Boltzmann Machine
                set b.X {0} 1 1 0 0 | 1 1 0 0 | 0 0 1 1 | 0 0 1 1
                place c Computer
                wire b.0 c.0
                set c.I 1 1 0 0
                place d Computer
                wire b.0 d.0
                wire c.O d.I
                solve
                print b.D
                print c
                print c.O
                print d
                print d.O
                """);
            // D holds one line per training row, {0} to {3}, and c's output on the first row must
            // match D's first line with two values, so the machine reduces 4 values to 2.
            Assert.Equal(new[] { "{0}", "{1}", "{2}", "{3}" }, output.Lines("b.D").Select(l => l.Split(' ')[0]));
            Assert.Equal(output.Of("b.D {0}"), output.Of("c.O {0}"));
            Assert.Equal(2, output.Numbers("c.O {0}").Length);
            Assert.Equal("[RBM-Compute] 4 → 2", output.Of("c message:"));
            Assert.Equal("[RBM-Reconstruct] 2 → 4", output.Of("d message:"));
            // Reconstruction is checked value by value against 1 1 0 0, within 0.1 each.
            Assert.All(output.Numbers("d.O {0}").Zip(new[] { 1.0, 1, 0, 0 }, (a, b) => Math.Abs(a - b)), e => Assert.InRange(e, 0, 0.1));
        }

        /// <summary>
        /// Each row count trains on five points with three columns; Rows 0 gives the elastic net,
        /// which the test expects to lay out as one row.
        /// </summary>
        [Theory]
        [InlineData(2, "Kohonen")]
        [InlineData(1, "Kohonen")]
        [InlineData(0, "Elastic")]
        public void KohMapMachineGivesNeuronsWinnersAndNodesAndIsEvaluatedAtCoordinates(int rows, string message)
        {
            var output = Run($$"""
                place k KohMap Machine
                set k.X {0} 0 0 | 0 1 | 1 0 | 1 1 | 0.5 0.5
                set k.Columns 3
                set k.Rows {{rows}}
                place c Computer
                wire k.0 c.0
                set c.I 0 0
                place e Evaluate Kohonen Map
                wire k.0 e.0
                set e.P 0,0,0
                set e.N 2
                solve
                print k
                print k.N
                print k.W
                print k.V
                print c
                print c.O
                print e.0
                """);
            // Rows 0 and 1 both give one row, so mapRows is 1, 1 and 2: three neurons per row
            // makes 3, 3 and 6 lines of N.
            var mapRows = Math.Max(rows, 1);
            Assert.Equal(message, output.Of("k message:"));
            Assert.Equal(3 * mapRows, output.Lines("k.N").Length);
            // W holds one winner per training point, five in all, each a neuron index from 0 to 3
            // × mapRows − 1, e.g. 0 to 5 for two rows.
            Assert.All(output.Numbers("k.W {0}"), w => Assert.InRange(w, 0, 3 * mapRows - 1));
            Assert.Equal(5, output.Numbers("k.W {0}").Length);
            Assert.Equal("0,0,0 1,0,0 2,0,0", output.Of("k.V {0}"));
            Assert.Equal(mapRows, output.Lines("k.V").Length);
            Assert.Equal("[SOM] Coordinate → 2", output.Of("c message:"));
            // The input 0 0 and the point 0,0,0 must both land on neuron {0;0}.
            Assert.Equal(output.Of("k.N {0;0}"), output.Of("c.O {0}"));
            Assert.Equal(output.Of("k.N {0;0}"), output.Of("e.0 {0}"));
        }

        /// <summary>
        /// Two data sets of four rows each; g keeps the default method and h is switched to
        /// Gaussian Mixture from the menu.
        /// </summary>
        [Fact]
        public void ClusteringMachineClustersEachDataSetWithTheMethodChosenFromTheMenu()
        {
            const string data = "{0;0} 0 0 {0;1} 0 1 {0;2} 5 5 {0;3} 5 6 {1;0} 1 1 {1;1} 1 2 {1;2} 9 9 {1;3} 9 8";
            var output = Run($$"""
                place g Clustering Machine
                set g.X {{data}}
                place h Clustering Machine
                set h.X {{data}}
                menu h Gaussian Mixture
                solve
                print g
                print g.I
                print g.M
                print h
                print h.I
                print h.S
                """);
            Assert.Equal("K-Means", output.Of("g message:"));
            Assert.Equal("Gaussian Mixture", output.Of("h message:"));
            foreach (var key in new[] { "g.I {0}", "g.I {1}", "h.I {0}", "h.I {1}" })
            {
                var labels = output.Numbers(key);
                // Within each data set the first two rows and the last two must share a label and
                // the pairs must differ; the label numbers themselves are not fixed.
                Assert.True(labels[0] == labels[1] && labels[2] == labels[3] && labels[0] != labels[2], key);
            }
            // Cluster means worked by hand: (0,0),(0,1) gives 0 0.5 and (5,5),(5,6) gives 5 5.5.
            // They are sorted first because the cluster order is not fixed.
            Assert.Equal(new[] { "0 0.5", "5 5.5" }, new[] { output.Of("g.M {0;0}"), output.Of("g.M {0;1}") }.OrderBy(m => m));
            // The second data set in the same way: (1,1),(1,2) gives 1 1.5 and (9,9),(9,8) gives 9
            // 8.5.
            Assert.Equal(new[] { "1 1.5", "9 8.5" }, new[] { output.Of("g.M {1;0}"), output.Of("g.M {1;1}") }.OrderBy(m => m));
            // Eight lines of S, as many as the rows of both data sets together.
            Assert.Equal(8, output.Lines("h.S").Length);
        }

        [Fact]
        public void PcaMachineCentersOrStandardizesAsChosenFromTheMenu()
        {
            // Four rows in two columns whose second column spreads far wider than the first.
            const string data = "{0} 0 0 | 1 10 | 2 22 | 3 29";
            var output = Run($$"""
                place p PCA Machine
                set p.X {{data}}
                place q PCA Machine
                set q.X {{data}}
                menu q Standardize Method
                solve
                print p
                print p.R
                print p.M
                print p.A
                print p.P
                print q
                print q.A
                print q.P
                """);
            Assert.Equal("Center", output.Of("p message:"));
            Assert.Equal("Standardize", output.Of("q message:"));
            Assert.Equal(4, output.Lines("p.R").Length);
            Assert.Equal(2, output.Numbers("p.R {0;3}").Length);
            // Column means: (0+1+2+3)/4 = 1.5 and (0+10+22+29)/4 = 15.25.
            Assert.Equal("1.5 15.25", output.Of("p.M {0}"));
            // Only centered, the wide second column makes up almost all of the first axis, so its
            // second component is near 1 in size.
            Assert.InRange(Math.Abs(output.Numbers("p.A {0;0}")[1]), 0.99, 1);
            // After standardizing, both columns weigh alike, so both components of the first axis
            // are about √0.5 ≈ 0.707 in size, checked to 3 decimals.
            Assert.All(output.Numbers("q.A {0;0}"), v => Assert.Equal(Math.Sqrt(0.5), Math.Abs(v), 3));
            // P must add up to 1, to 6 decimals, for both methods.
            Assert.Equal(1, output.Numbers("p.P {0}").Sum(), 6);
            Assert.Equal(1, output.Numbers("q.P {0}").Sum(), 6);
        }

        /// <summary>
        /// Each kind gives the Computer message, a part of the Report text and the iteration count:
        /// 2000 for the trained kinds and 0 for clustering and PCA. PCA's empty report part matches
        /// any text.
        /// </summary>
        [Theory]
        [InlineData("vanilla", "Neural 1 → 1", "Activation Function: Sigmoid", 2000)]
        [InlineData("classifier", "[Classifier] 2 → Classes=2", "Activation Function: Sigmoid", 2000)]
        [InlineData("boltzmann", "[RBM-Compute] 4 → 2", "Activation Function: Bernouli", 2000)]
        [InlineData("kohonen", "[SOM] Coordinate → 2", "Type: DistanceMachine", 2000)]
        [InlineData("clustering", "Clutering 2 → [Classes=2]", "Clustering Method: KMeansClusterCollection", 0)]
        [InlineData("pca", "PCA 2 → 2", "", 0)]
        public void ComputerAndReportServeEachKindOfMachine(string kind, string method, string report, int iteration)
        {
            var output = Run($$"""
                {{Machines[kind].Lines}}
                place c Computer
                wire x.0 c.0
                set c.I {{Machines[kind].Input}}
                place r Report
                wire x.0 r.0
                solve
                print c
                print c.O
                print r.Report
                print r.Iteration
                """);
            Assert.Equal(method, output.Of("c message:"));
            Assert.All(output.Numbers("c.O {0}"), v => Assert.False(double.IsNaN(v)));
            Assert.Contains(report, output.Of("r.Report {0}"));
            Assert.Equal(iteration.ToString(), output.Of("r.Iteration {0}"));
        }

        /// <summary>
        /// t retrains for 7 epochs, u has no epoch count and trains down to a loss of 0.005, s has
        /// a threshold of 1, and z is given a clustering machine.
        /// </summary>
        [Fact]
        public void ExtraTrainerRetrainsForEpochsOrToAThresholdAndWarnsForOtherMachines()
        {
            var output = Run($$"""
                place v Vanilla Machine
                place t Extra Trainer
                set t.E 7
                place w Vanilla Machine
                place u Extra Trainer
                set u.E
                set u.T 0.005
                place y Vanilla Machine
                place s Extra Trainer
                set s.T 1
                {{string.Concat("vwtuys".Select(o => $"set {o}.X {{0}} 0 | 0.5 | 1\nset {o}.Y {{0}} 0 | 0.25 | 1\n"))}}
                {{string.Concat("vwy".Select(o => $"set {o}.Activation Sigmoid\nset {o}.Learner \"Back Propagation\"\n"))}}
                wire v.0 t.0
                wire w.0 u.0
                wire y.0 s.0
                place g Clustering Machine
                set g.X {0} 0 0 | 5 5
                place z Extra Trainer
                set z.X {0} 0 0
                wire g.0 z.0
                place r Report
                wire t.0 r.0
                place q Report
                wire u.0 q.0
                place p Report
                wire s.0 p.0
                solve
                print r.Iteration
                print q.Iteration
                print q.Loss
                print p.Iteration
                print z
                print z.0
                """);
            // 2000 iterations from the first training plus the 7 epochs gives 2007.
            Assert.Equal("2007", output.Of("r.Iteration {0}"));
            Assert.True(int.Parse(output.Of("q.Iteration {0}")) > 2000);
            Assert.InRange(output.Numbers("q.Loss {0}")[0], 0, 0.005);
            // With a threshold of 1, s adds no iteration beyond the first 2000.
            Assert.Equal("2000", output.Of("p.Iteration {0}"));
            Assert.Equal("The given machine is not a re-trainable type.", output.Of("z warning:"));
            Assert.Equal("empty", output.Of("z.0"));
        }

        /// <summary>
        /// Reports the iteration count after two solves, after a click on the Retrainable menu, and
        /// after one more solve.
        /// </summary>
        [Fact]
        public void RetrainableMenuKeepsTrainingTheSameMachineOnlyWhileOn()
        {
            var output = Run($$"""
                {{Machines["vanilla"].Lines}}
                place r Report
                wire x.0 r.0
                solve
                print r.Iteration
                solve
                print r.Iteration
                menu x Retrainable
                print r.Iteration
                solve
                print r.Iteration
                """);
            // The second solve trains the same machine on to 4000. The third line is printed
            // straight after the menu click and is already 2000, and with the option off the next
            // solve stays at 2000.
            Assert.Equal(new[] { "2000", "4000", "2000", "2000" }, output.Lines("r.Iteration {0}"));
        }

        /// <summary>
        /// Each kind is internalised into a machine parameter, and the parameter, the Computer
        /// output and the report are printed before and after a save and open.
        /// </summary>
        [Theory]
        [InlineData("vanilla")]
        [InlineData("classifier")]
        [InlineData("boltzmann")]
        [InlineData("kohonen")]
        [InlineData("elastic")]
        [InlineData("clustering")]
        [InlineData("pca")]
        public void MachineInternalisedInAParameterComputesTheSameAfterSaveAndOpen(string kind)
        {
            var output = Run($$"""
                {{Machines[kind].Lines}}
                place m Magpie.GH.Param_Machine
                wire x.0 m
                place c Computer
                wire m c.0
                set c.I {{Machines[kind].Input}}
                place r Report
                wire m r.0
                solve
                internalise m
                solve
                print m
                print c.O
                print r.Report
                save {{SavedFile}}
                open {{SavedFile}}
                solve
                print m
                print c.O
                print r.Report
                """);
            // Two lines that are alike show that both prints ran and gave the same value.
            Assert.Single(output.Lines("m {0}").Distinct());
            Assert.Equal(2, output.Lines("m {0}").Length);
            Assert.Single(output.Lines("c.O {0}").Distinct());
            Assert.Equal(2, output.Lines("c.O {0}").Length);
            Assert.Single(output.Lines("r.Report {0}").Distinct());
        }
    }
}
