using System.Linq;
using Xunit;
using static Magpie.Tests.Definition;

namespace Magpie.Tests
{
    /// <summary>The rules, branches and error paths the machine jobs rest on.</summary>
    public class MachineRuleTests
    {
        private const string Vanilla = "place v Vanilla Machine\nset v.X {0} 0 | 1\nset v.Y {0} 0 | 1\nwire v.0 x.0";

        /// <summary>Older copies share their group's ComponentGuid; each is placed by its full class name and solves.</summary>
        [Theory]
        [InlineData("Magpie.VanilaMachineComponent", "set x.X {0} 0 | 1\nset x.Y {0} 0 | 1", "x.0 {0}", "VanillaMachine")]
        [InlineData("Magpie.BoltzmanComponent", "set x.X {0} 1 0 | 0 1", "x.0 {0}", "BoltzmanMachine")]
        [InlineData("Magpie.MagpiesComponent", "set x.X {0} 0 0 | 0 1 | 5 5", "x.0 {0}", "KMeansClusterCollection")]
        [InlineData("Magpie.Components.ClassificationComponent", "set x.X {0} 0 0 | 5 5\nset x.Labels a b", "x.0 {0}", "ClassifierMachine")]
        [InlineData("Magpie.Components.Classification", "set x.Inputs {0} 0 0 | 5 5\nset x.Labels 0 1", "x.0 {0}", "Classifier [2]")]
        [InlineData("Magpie.Components.KohonenComponent", "set x.X {0} 0 0 | 0 1 | 1 1\nset x.Columns 2\nset x.Rows 1", "x.0 {0}", "Kohonen' Map:")]
        [InlineData("Magpie.Components.Maths.PrincipalComponent", "set x.X {0} 0 0 | 1 1 | 2 2.2", "x.0 {0}", "Principal-Component")]
        [InlineData("Magpie.Components.Computer", Vanilla + "\nset x.I 1", "x message:", "Neural 1 → 1")]
        [InlineData("Magpie.Components.Report", Vanilla, "x.0 {0}", "Type: VanillaMachine")]
        [InlineData("Magpie.Param_Machine", "place a Magpie.Components.Classification\nset a.Inputs {0} 0 0 | 5 5\nset a.Labels 0 1\nwire a.0 x", "x {0}", "Classifier [2]")]
        public void OlderCopyWithTheSameIdSolvesTheSameDefinition(string type, string lines, string key, string expected)
        {
            var output = Run($"place x {type}\n{lines}\nsolve\nprint {key.Split(' ')[0]}");
            Assert.StartsWith(expected, output.Of(key));
        }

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
            Assert.StartsWith("VanillaMachine   I:2001", output.Of("t.0 {0}"));
        }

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
            var output = Run("place k KohMap Machine\nset k.X {0} 0 0 | 1 1\nset k.Columns 1\nset k.Rows 2\nsolve\nprint k\nprint k.V");
            Assert.Equal("The minimum allowed number of neurons in a row is Two", output.Of("k warning:"));
            Assert.Equal(new[] { "{0} 0,0,0 1,0,0", "{1} 0,1,0 1,1,0" }, output.Lines("k.V"));
        }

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
                place c {{Computer}}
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
            var output = Run($"{Machines["pca"].Lines}\nplace e Evaluate Kohonen Map\nwire x.0 e.0\nset e.P 0,0,0\nsolve\nprint e\nprint e.0");
            Assert.Equal("The given machine is not a Kohonen machine", output.Of("e error:"));
            Assert.Equal("empty", output.Of("e.0"));
        }

        [Fact]
        public void VanillaWrapsItsIntegerChoicesAndWaitsForBothTrees()
        {
            var output = Run("place v Vanilla Machine\nset v.X {0} 0 | 1\nset v.Activation 10\nset v.Learner 7\nsolve\nprint v\nprint v.0");
            Assert.Equal("LevenbergMarquardt ← [BiSigmoid]", output.Of("v message:"));
            Assert.Equal("empty", output.Of("v.0"));
        }

        [Fact]
        public void LiveMachineIsRebuiltWhenItsLayersChange()
        {
            var output = Run($"{Machines["vanilla"].Lines}\nplace r {Report}\nwire x.0 r.0\nsolve\nset x.Layers 3\nsolve\nprint r.Iteration");
            Assert.Equal("2000", output.Of("r.Iteration {0}"));
        }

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
