/*
 * Each test feeds a small script of host commands (place, set, wire, click, solve, print, save,
 * open) to Run from Definition and reads the printed lines back through Lines, Of and Numbers. The
 * tuner test changes tuner inputs, passes the tuning text into a parameter, internalises it and
 * checks that everything survives a save and reopen. The other tests check results of t-SNE,
 * correlation, winner index, dispatch and mean on hand-sized data.
 */
using System.Linq;
using Xunit;
using static Magpie.Tests.Definition;

namespace Magpie.Tests
{
    /// <summary>The tuner, t-SNE, correlation, winner index, dispatch and mean jobs, each run from the host on small data.</summary>
    public class ToolJobTests
    {
        [Fact]
        public void KernelTunerTakesTheModelOfItsMachineTrainsItAndSurvivesSaveAndOpen()
        {
            // Iteration 7 and Momentum 0.5 come from the set lines, and the expected text shows
            // that "set t.2 0.8" lands on Alpha.
            const string tuning = "BackPropagation  Iteration=7 Seed=12 Alpha=0.80 LearningRate=0.10 Momentum=0.50";
            // The $$ raw string keeps single braces such as {0} literal, so only {{SavedFile}} is
            // interpolated.
            var output = Run($$"""
                place v Vanilla Machine
                set v.X {0} 0 | 0.5 | 1
                set v.Y {0} 0 | 0.25 | 1
                set v.Learner "Back Propagation"
                place t Kernel Tuner
                wire t.0 v.Tuner
                place r Report
                wire v.0 r.0
                solve
                click t
                set t.Iteration 7
                set t.2 0.8
                set t.Momentum 0.5
                place p Magpie.GH.Param_Tuner
                wire t.0 p
                solve
                print t
                print t.0
                print r.Iteration
                internalise p
                save {{SavedFile}}
                open {{SavedFile}}
                solve
                print t
                print t.0
                print p
                """);
            // There is one message line from before the save and one from after the reopen, so a
            // tuner lost on reopening would leave only one.
            Assert.Equal(new[] { "BackPropagation", "BackPropagation" }, output.Lines("t message:"));
            Assert.Equal(new[] { "{0} " + tuning, "{0} " + tuning }, output.Lines("t.0"));
            // An Iteration of 7 on the report shows that the tuner's iteration count reached the
            // machine it is wired to.
            Assert.Equal("7", output.Of("r.Iteration {0}"));
            // p was internalised before saving, so after reopening it still holds the tuning text,
            // without the "{0} " path that t.0 prints.
            Assert.Equal(tuning, output.Of("p {0}"));
        }

        [Fact]
        public void TSneEmbedsTheRowsInDDimensionsAndTheSameSeedGivesTheSameResult()
        {
            // There are seven 3-column rows in two tight groups: rows 0 to 3 lie near the origin
            // and rows 4 to 6 near 5,5,5.
            const string rows = "{0} 0 0 0 | 0 0.1 0 | 0.1 0 0 | 0 0 0.1 | 5 5 5 | 5 5.1 5 | 5.1 5 5";
            var output = Run($$"""
                {{string.Concat("su".Select(s => $"place {s} T-SNE\nset {s}.X {rows}\nset {s}.D 2\nset {s}.P 2\nset {s}.T 0.5\nset {s}.S 3\n"))}}
                solve
                print s.R
                print u.R
                """);
            // Equal printed results from s and u show that equal inputs give an equal embedding.
            Assert.Equal(output.Lines("s.R"), output.Lines("u.R"));
            var points = Enumerable.Range(0, 7).Select(i => output.Numbers($"s.R {{{i}}}")).ToArray();
            Assert.All(points, p => Assert.Equal(2, p.Length));
            // This is the squared Euclidean distance; the root is skipped because only the
            // ordering of neighbours is used.
            double Distance(int a, int b) => points[a].Zip(points[b], (x, y) => (x - y) * (x - y)).Sum();
            // Each point's nearest neighbour lies in its own group of rows.
            Assert.All(Enumerable.Range(0, 7), i => Assert.Equal(i < 4, Enumerable.Range(0, 7).Where(j => j != i).OrderBy(j => Distance(i, j)).First() < 4));
        }

        [Fact]
        public void CorrelationMatrixGivesThePearsonCorrelationOfTheColumns()
        {
            // Column 1 rises 1..4 and column 2 falls 4..1, so their correlation is -1. Column 3
            // (1,-1,-1,1) has zero covariance with both, e.g.
            // (-1.5)(1)+(-0.5)(-1)+(0.5)(-1)+(1.5)(1)=0.
            var output = Run("place c Correlation Matrix\nset c.D {0} 1 4 1 | 2 3 -1 | 3 2 -1 | 4 1 1\nsolve\nprint c.M");
            var expected = new[] { new[] { 1.0, -1, 0 }, new[] { -1.0, 1, 0 }, new[] { 0.0, 0, 1 } };
            Assert.Equal(3, output.Lines("c.M").Length);
            // Each row is compared element by element through its difference, to 9 decimal places.
            for (var i = 0; i < 3; i++)
                Assert.All(output.Numbers($"c.M {{{i}}}").Zip(expected[i], (a, b) => a - b), e => Assert.Equal(0, e, 9));
        }

        [Fact]
        public void WinnerIndexGivesTheIndexOfTheFirstLargestValue()
        {
            // 0.9 occurs at both index 1 and index 3, and the expected 1 shows that a tie goes to
            // the first.
            var output = Run("place w Winner Index\nset w.T 0.2 0.9 -3 0.9\nsolve\nprint w.I");
            Assert.Equal("1", output.Of("w.I {0}"));
        }

        [Fact]
        public void DispatchDataSetGivesOneBranchForEachIndex()
        {
            // The indexes 1 0 1 send rows 0 and 2 to branch 1 and row 1 to branch 0, and the
            // second path number counts rows within a branch in input order.
            var output = Run("place d Dispatch DataSet\nset d.D {0} 0 0 | 1 1 | 2 2\nset d.I 1 0 1\nsolve\nprint d.D");
            Assert.Equal(new[] { "{0;0} 1 1", "{1;0} 0 0", "{1;1} 2 2" }, output.Lines("d.D"));
        }

        [Fact]
        public void MeanTensorGivesTheMeanRowOfEachDataSet()
        {
            // Branch {0} has rows (0,0) and (2,4), giving mean (1,2). Branch {1} has rows (1,1),
            // (3,3) and (5,8), giving (9/3, 12/3) = (3,4).
            var output = Run("place m Mean Tensor\nset m.X {0;0} 0 0 {0;1} 2 4 {1;0} 1 1 {1;1} 3 3 {1;2} 5 8\nsolve\nprint m.M");
            Assert.Equal(new[] { "{0} 1 2", "{1} 3 4" }, output.Lines("m.M"));
        }
    }
}
