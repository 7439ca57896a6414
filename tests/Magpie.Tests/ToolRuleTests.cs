/*
 * The same script runner is used to pin down rules rather than results. The tests cover which
 * machine a tuner serves as its wire moves and which inputs carry over, the classifier's
 * BiPolarity reaching the tuning, the 200-iteration limit for Levenberg–Marquardt, dispatch's
 * check on the index count, and how each tool behaves with no data.
 */
using System.Linq;
using Xunit;
using static Magpie.Tests.Definition;

namespace Magpie.Tests
{
    /// <summary>The rules, branches and error paths the tuner and tool jobs rest on.</summary>
    public class ToolRuleTests
    {
        /// <summary>
        /// This is a classifier script shared by two tests: four 2-column rows in two groups,
        /// labelled a a b b.
        /// </summary>
        private const string Classifier = "place k Classification Machine\nset k.X {0} 0 0 | 0 1 | 5 5 | 5 6\nset k.Labels a a b b";

        [Fact]
        public void TunerKeepsItsLastRecipientAndTheInputsThatStayWithTheirWires()
        {
            var output = Run($$"""
                {{Classifier}}
                place m KohMap Machine
                set m.X {0} 0 0 | 0 1 | 1 0 | 1 1
                set m.Columns 2
                place t Kernel Tuner
                click t
                solve
                print t
                print t.0
                wire t.0 k.Tuner
                click t
                set t.2 0.9
                place w Winner Index
                set w.T 0 0 0 5
                wire w.I t.Seed
                solve
                print t.0
                wire t.0 m.Tuner
                click t
                set t.3 0.4
                set t.Iteration 3
                place q Report
                wire k.0 q.0
                place r Report
                wire m.0 r.0
                solve
                print t
                print t.0
                print q.Iteration
                print r.Iteration
                """);
            // The first print, with the tuner unwired, gives an empty message. The second, after
            // the wire moves to the map machine, names SOM.
            Assert.Equal(new[] { "", "SOM" }, output.Lines("t message:"));
            // The first line is the unwired tuner. The second comes after wiring to k: Alpha 0.90
            // from t.2, and Seed 3 from the winner index of 0 0 0 5. The third comes after
            // rewiring to m: Seed stays 3 because its wire stays, t.3 0.4 lands on Radius, and
            // Iteration is the newly set 3.
            Assert.Equal(new[]
            {
                "{0} NANUnknown Data",
                "{0} Classifier with Sigmoid  Iteration=10 Seed=3 Alpha=0.90 LearningRate=0.10 Adjustment=0.00",
                "{0} SOM  Iteration=3 Seed=3 LearningRate=0.10 Radius=0.40",
            }, output.Lines("t.0"));
            // After the rewire, the classifier reports 2000 iterations rather than the tuner's 3,
            // while the map machine reports 3.
            Assert.Equal("2000", output.Of("q.Iteration {0}"));
            Assert.Equal("3", output.Of("r.Iteration {0}"));
        }

        /// <summary>The classifier's "BiPolarity" input reaches its tuning data, and a change rebuilds the live machine.</summary>
        [Fact]
        public void TunerPassesTheClassifiersBiPolarity()
        {
            var output = Run($$"""
                {{Classifier}}
                place t Kernel Tuner
                wire t.0 k.Tuner
                dblclick t
                place r Report
                wire k.0 r.0
                set t.BiPolarity true
                solve
                print t.0
                print r.Iteration
                """);
            // With BiPolarity true, the tuning text names BipolarSigmoid instead of Sigmoid, and
            // the report shows the live machine trained with the tuner's 10 iterations.
            Assert.StartsWith("Classifier with BipolarSigmoid  Iteration=10 ", output.Of("t.0 {0}"));
            Assert.Equal("10", output.Of("r.Iteration {0}"));
        }

        /// <summary>
        /// 200 passes without a warning while 201 warns and runs with 200, so the limit is
        /// inclusive.
        /// </summary>
        [Theory]
        [InlineData(200, null, 200)]
        [InlineData(201, "Levenberg's iteration must be not above 200", 200)]
        public void LevenbergMarquardtIterationAbove200IsWarnedAndClampedTo200(int iteration, string warning, int used)
        {
            var output = Run($$"""
                place v Vanilla Machine
                set v.X {0} 0 | 1
                set v.Y {0} 0 | 1
                set v.Layers 2
                set v.Learner "Levenberg Marquardt"
                place t Kernel Tuner
                wire t.0 v.Tuner
                solve
                click t
                set t.Iteration {{iteration}}
                solve
                print t
                print t.0
                """);
            // SingleOrDefault gives null when no warning line is printed, matching the first row's
            // null.
            Assert.Equal(warning, output.Lines("t warning:").SingleOrDefault());
            Assert.StartsWith($"Levenberg_Marquardt  Iteration={used} ", output.Of("t.0 {0}"));
        }

        /// <summary>
        /// Two indexes for three rows is an error and yields no branches. An empty index list
        /// passes each row on as its own branch {0}, {1}, {2}.
        /// </summary>
        [Theory]
        [InlineData("1 0", new string[0], "The number of data-points must be equivalent to the number of indexes.")]
        [InlineData("", new[] { "{0} 0 0", "{1} 1 1", "{2} 2 2" }, null)]
        public void DispatchNeedsOneIndexARowAndPassesTheRowsOnWithoutIndexes(string indexes, string[] branches, string error)
        {
            var output = Run($"place d Dispatch DataSet\nset d.D {{0}} 0 0 | 1 1 | 2 2\nset d.I {indexes}\nsolve\nprint d\nprint d.D");
            Assert.Equal(error, output.Lines("d error:").SingleOrDefault());
            // "empty" lines are dropped, so a result with no branches compares equal to an empty
            // array.
            Assert.Equal(branches, output.Lines("d.D").Where(l => l != "empty"));
        }

        [Theory]
        [InlineData("T-SNE", "R")]
        [InlineData("Correlation Matrix", "M")]
        [InlineData("Dispatch DataSet", "D")]
        [InlineData("Mean Tensor", "M")]
        public void ToolWithoutDataGivesNothingAndNoMessage(string name, string result)
        {
            var output = Run($"place x {name}\nsolve\nprint x\nprint x.{result}");
            // The trimmed, non-blank output must be only the empty message header and the empty
            // result, so any warning or error line would fail this.
            Assert.Equal(new[] { "x message:", $"x.{result} empty" }, output.Split('\n').Select(l => l.Trim()).Where(l => l != ""));
        }
    }
}
