/*
 * Checks edge rules of the machine components through the same host script: how out-of-range
 * settings are wrapped or raised, which warnings and errors appear, which outputs stay "empty",
 * and when a machine trained earlier is rebuilt rather than trained further. For that last rule
 * Report counts 2000 for a fresh build and 4000 after a second training.
 */
using System.Linq;
using Xunit;
using static Magpie.Tests.Definition;

namespace Magpie.Tests
{
    /// <summary>The rules, branches and error paths the machine jobs rest on.</summary>
    public class MachineRuleTests
    {
        /// <summary>
        /// a and b differ only in Rows 0 against −1, and both must print the same neurons.
        /// </summary>
        [Fact]
        public void ElasticNetRadiusIsTakenAfterRowsIsSetToOne()
        {
            var output = Run("""
                place a KohMap Machine
                set a.Rows 0
                place b KohMap Machine
                set b.Rows -1
                set a.X {0} 0 0 | 0 1 | 1 0 | 1 1
                set b.X {0} 0 0 | 0 1 | 1 0 | 1 1
                solve
                print a.N
                print b.N
                """);
            Assert.Equal(output.Lines("a.N"), output.Lines("b.N"));
        }

        /// <summary>
        /// The machine goes through two save and open cycles before an Extra Trainer retrains it
        /// for one epoch.
        /// </summary>
        [Fact]
        public void ReloadedVanillaMachineKeepsItsLearnerThroughASecondSave()
        {
            var output = Run($$"""
                {{Machines["vanilla"].Lines}}
                place m Magpie.GH.Param_Machine
                wire x.0 m
                solve
                internalise m
                save {{SavedFile}}
                open {{SavedFile}}
                save {{SavedFile}}
                open {{SavedFile}}
                place t Extra Trainer
                wire m t.0
                set t.X {0} 0 | 0.5 | 1
                set t.Y {0} 10 | 12.5 | 20
                set t.E 1
                solve
                print t
                print t.0
                """);
            Assert.Empty(output.Lines("t error:"));
            // No error, and 2000 earlier iterations plus 1 epoch gives I:2001 at the start of the
            // printed machine.
            Assert.StartsWith("VanillaMachine   I:2001", output.Of("t.0 {0}"));
        }

        /// <summary>
        /// With three labels for two rows the warning appears. With no labels and one data set
        /// there is no warning, and the output is still empty.
        /// </summary>
        [Theory]
        [InlineData("set k.Labels a b c", "Make sure the labels have the same number of data points!!")]
        [InlineData("", null)]
        public void ClassifierNeedsALabelForEachRowOrOneDataSetABranch(string labels, string warning)
        {
            var output = Run($"place k Classification Machine\nset k.X {{0}} 0 0 | 5 5\n{labels}\nsolve\nprint k\nprint k.0");
            Assert.Equal(warning, output.Lines("k warning:").SingleOrDefault());
            Assert.Equal("empty", output.Of("k.0"));
        }

        [Fact]
        public void KohMapRaisesFewerThanTwoColumnsToTwoWithAWarning()
        {
            // Columns 1 comes with a warning and is raised to two, so each of the two rows lists
            // the points with x 0 and 1.
            var output = Run("place k KohMap Machine\nset k.X {0} 0 0 | 1 1\nset k.Columns 1\nset k.Rows 2\nsolve\nprint k\nprint k.V");
            Assert.Equal("The minimum allowed number of neurons in a row is Two", output.Of("k warning:"));
            Assert.Equal(new[] { "{0} 0,0,0 1,0,0", "{1} 0,1,0 1,1,0" }, output.Lines("k.V"));
        }

        /// <summary>
        /// The machine is trained on three values per row. A two-value input is taken as a
        /// coordinate, and one as long as a row gives probabilities. A four-value input gives this
        /// error and an empty message.
        /// </summary>
        [Theory]
        [InlineData("0 1", "[SOM] Coordinate → 3", null)]
        [InlineData("0 1 1", "[SOM] 3 → Probabilities", null)]
        [InlineData("0 1 1 1", "", "The size of the given tensor must be either Two or equal to the input tensor size !!!")]
        public void ComputerEvaluatesAKohMapByTheSizeOfItsInput(string input, string method, string error)
        {
            var output = Run($$"""
                place k KohMap Machine
                set k.X {0} 0 0 0 | 0 1 1 | 1 0 1 | 1 1 0
                set k.Columns 2
                place c Computer
                wire k.0 c.0
                set c.I {{input}}
                solve
                print c
                """);
            Assert.Equal(method, output.Of("c message:"));
            Assert.Equal(error, output.Lines("c error:").SingleOrDefault());
        }

        [Fact]
        public void EvaluateKohonenRejectsOtherMachines()
        {
            // A PCA machine in the Kohonen evaluator gives an error and no output.
            var output = Run($"{Machines["pca"].Lines}\nplace e Evaluate Kohonen Map\nwire x.0 e.0\nset e.P 0,0,0\nsolve\nprint e\nprint e.0");
            Assert.Equal("The given machine is not a Kohonen machine", output.Of("e error:"));
            Assert.Equal("empty", output.Of("e.0"));
        }

        [Fact]
        public void VanillaWrapsItsIntegerChoicesAndWaitsForBothTrees()
        {
            // Activation 15 and Learner 7 wrap round to Identity and LevenbergMarquardt. With no Y
            // set, the machine waits and its output stays empty.
            var output = Run("place v Vanilla Machine\nset v.X {0} 0 | 1\nset v.Activation 15\nset v.Learner 7\nsolve\nprint v\nprint v.0");
            Assert.Equal("LevenbergMarquardt ← [Identity]", output.Of("v message:"));
            Assert.Equal("empty", output.Of("v.0"));
        }

        [Theory]
        [InlineData("vanilla", "set x.Layers 3")]
        [InlineData("classifier", "set x.Hidden 3")]
        [InlineData("boltzmann", "set x.X {0} 1 0 0 | 1 0 0 | 0 1 1 | 0 1 1")]
        public void LiveMachineIsRebuiltWhenItsShapeChanges(string kind, string change)
        {
            // After the change the count is 2000, not 4000, so the machine was built anew.
            var output = Run($"{Machines[kind].Lines}\nplace r Report\nwire x.0 r.0\nsolve\n{change}\nsolve\nprint r.Iteration");
            Assert.Equal("2000", output.Of("r.Iteration {0}"));
        }

        /// <summary>
        /// In the first case, labels already in the table keep "a b" and training goes on to 4000.
        /// In the second, the new label c rebuilds the table as "a c" and the count starts again at
        /// 2000.
        /// </summary>
        [Theory]
        [InlineData("{0} 0 0 | 0 1", "a a", "a b", "4000")]
        [InlineData("{0} 0 0 | 0 1 | 5 5 | 5 6", "a a c c", "a c", "2000")]
        public void LiveClassifierKeepsItsTableForKnownLabelsAndIsRebuiltForANewOne(string x, string labels, string table, string iteration)
        {
            var output = Run($"{Machines["classifier"].Lines}\nplace r Report\nwire x.0 r.0\nsolve\nset x.X {x}\nset x.Labels {labels}\nsolve\nprint x\nprint x.T\nprint r.Iteration");
            Assert.Empty(output.Lines("x error:"));
            Assert.Equal(table, output.Of("x.T {0}"));
            Assert.Equal(iteration, output.Of("r.Iteration {0}"));
        }

        /// <summary>
        /// The first data set has four rows and the second five. The counts "2 3" give 2 and 3
        /// means, while the single count "3" gives 3 means in each.
        /// </summary>
        [Theory]
        [InlineData("2 3", 2, 3)]
        [InlineData("3", 3, 3)]
        public void ClusteringTakesOneCountADataSetOnlyWhenTheCountsMatchTheDataSets(string counts, int first, int second)
        {
            var output = Run($$"""
                place g Clustering Machine
                set g.X {0;0} 0 0 {0;1} 0 1 {0;2} 5 5 {0;3} 5 6 {1;0} 1 1 {1;1} 1 2 {1;2} 4 4 {1;3} 9 9 {1;4} 9 8
                set g.N {{counts}}
                solve
                print g.M
                """);
            Assert.Equal(first, output.Lines("g.M").Count(l => l.StartsWith("{0;")));
            Assert.Equal(second, output.Lines("g.M").Count(l => l.StartsWith("{1;")));
        }
    }
}
