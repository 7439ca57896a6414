/*
 * Converts between Grasshopper number trees and jagged double arrays, and adds small numeric,
 * naming, enum-mapping and serialization helpers for the components. The tree readers turn each
 * branch into a row. ToMatrix keeps branch order, while ToTripleMatrix and To3Matrix first
 * simplify the tree and then group branches by parent path into blocks. The ToTree overloads go
 * the other way, giving each row a path built from its index or indices, so a matrix read from a
 * tree and written back keeps one branch per row. Fit and FitVerse normalize weights that
 * WeightedAverage can consume.
 */
using System;
using System.IO;
using System.Linq;
using Magpie.Types;
using System.Collections.Generic;
using Grasshopper.Kernel.Data;
using Accord.Statistics.Models.Regression.Fitting;

namespace Magpie.Components
{
    public static class MagPieExtensions
    {
        public static double[][][] ToTripleMatrix(this Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_Number> m)
        {
            // An empty tree yields null rather than an empty array, so callers must test for null.
            if (m.IsEmpty)
                return null;
            // Simplifying removes path indices that all branches share, so the path length tested
            // next reflects only the indices that differ between branches.
            m.Simplify(GH_SimplificationMode.CollapseAllOverlaps);
            // Only the first path is inspected. When it has one index, the tree is treated as flat
            // and wrapped as a single block of rows.
            if (m.Paths[0].Length == 1)
            {
                return new double[][][] { m.ToMatrix() };
            }
            else
            {
                // Branches are grouped by their path minus its last index, compared through the
                // path's display string. For example, {0;0}, {0;1} and {1;0} give two blocks:
                // [[row00, row01], [row10]]. Blocks and rows keep the order in which the paths
                // first appear.
                return m.Paths.GroupBy(i => i.CullElement().DebuggerDisplay).ToArray().Select(
                    group => group.Select(path => m.get_DataList(path).Select(i => i.Value).ToArray()).ToArray()
                ).ToArray();
            }
        }
        /// <summary>
        /// Unlike ToTripleMatrix there is no empty check, and any path that is not exactly two
        /// indices long after simplification makes the whole result null.
        /// </summary>
        public static double[][][] To3Matrix(this Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_Number> m)
        {
            m.Simplify(GH_SimplificationMode.CollapseAllOverlaps);
            if (!m.Paths.All(i => i.Length == 2))
                return null;
            // Groups on the first index only, so paths {0;0}, {0;1} and {1;0} become blocks
            // [[row00, row01], [row10]].
            return m.Paths.GroupBy(i => i[0]).Select(
                group => group.Select(path => m.get_DataList(path).Select(i => i.Value).ToArray()).ToArray()
            ).ToArray();
        }

        public static T[][] ToMatrix<T>(this Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_Goo<T>> m)
        {
            return m.Branches.Select(i => i.Select(k => k.Value).ToArray()).ToArray();
        }
        public static double[][] ToMatrix(this Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_Number> m)
        {
            return m.Branches.Select(i => i.Select(k => k.Value).ToArray()).ToArray();
        }
        /// <summary>
        /// Splits rows into consecutive chunks of n, with the last chunk holding the remainder: 5
        /// rows with n = 2 give chunks of 2, 2 and 1. Expects at least one row, since the first row
        /// is read before the end check.
        /// </summary>
        public static double[][][] Partitionalize(this double[][] m, int n)
        {
            var result = new List<List<double[]>>();
            int i = 0;
            bool running = true;
            while (running)
            {
                var current = new List<double[]>();
                result.Add(current);
                for (int j = 0; j < n; j++)
                {
                    current.Add(m[i++]);
                    // The end check runs after each add, so no empty trailing chunk is created
                    // when the row count is a multiple of n.
                    if (i == m.Length)
                    {
                        running = false;
                        break;
                    }
                }
            }
            return result.Select(k => k.ToArray()).ToArray();
        }

        public static Grasshopper.DataTree<double> ToTree(this double[,] m)
        {
            Grasshopper.DataTree<double> output = new Grasshopper.DataTree<double>();
            for (int i = 0; i < m.GetLength(0); i++)
            {
                for (int j = 0; j < m.GetLength(1); j++)
                    output.Add(m[i, j], new Grasshopper.Kernel.Data.GH_Path(i));
            }
            return output;
        }
        public static Grasshopper.DataTree<double> ToTree(this double[][] m)
        {
            Grasshopper.DataTree<double> output = new Grasshopper.DataTree<double>();
            for (int i = 0; i < m.Length; i++)
                output.AddRange(m[i], new Grasshopper.Kernel.Data.GH_Path(i));
            return output;
        }
        /// <summary>
        /// Row i is placed at prepath with i appended, e.g. prepath {2} and row 3 give branch
        /// {2;3}.
        /// </summary>
        public static Grasshopper.DataTree<double> ToTree(this double[][] m, Grasshopper.Kernel.Data.GH_Path prepath)
        {
            Grasshopper.DataTree<double> output = new Grasshopper.DataTree<double>();
            for (int i = 0; i < m.Length; i++)
                output.AddRange(m[i], prepath.AppendElement(i));
            return output;
        }
        /// <summary>
        /// Block i, row j goes to branch {i;j}, which mirrors the grouping ToTripleMatrix makes for
        /// two-index paths.
        /// </summary>
        public static Grasshopper.DataTree<double> ToTree(this double[][][] data)
        {
            Grasshopper.DataTree<double> output = new Grasshopper.DataTree<double>();
            for (int i = 0; i < data.Length; i++)
            {
                double[][] current = data[i];
                for (int j = 0; j < current.Length; j++)
                    output.AddRange(data[i][j], new Grasshopper.Kernel.Data.GH_Path(i, j));
            }
            return output;
        }

        /// <summary>
        /// Cuts a flat array into branches of X items each. Only full chunks are emitted because
        /// limit uses integer division: 7 values with X = 3 fill {0} and {1} and leave the seventh
        /// value out. X must be non-zero.
        /// </summary>
        public static Grasshopper.DataTree<double> ToTree(this double[] m, int X)
        {
            Grasshopper.DataTree<double> output = new Grasshopper.DataTree<double>();
            int c = 0;
            var limit = m.Length / X;
            for (int i = 0; i < limit; i++)
            {
                var path = new Grasshopper.Kernel.Data.GH_Path(i);
                for (int j = 0; j < X; j++)
                    output.Add(m[c++], path);
            }
            return output;
        }
        public static Grasshopper.DataTree<double> ToTree(this double[] m, Grasshopper.Kernel.Data.GH_Path path)
        {
            Grasshopper.DataTree<double> output = new Grasshopper.DataTree<double>();
            output.AddRange(m, path);
            return output;
        }
        /// <summary>
        /// Enum member names with underscores shown as spaces, e.g. Back_Propagation becomes "Back
        /// Propagation".
        /// </summary>
        public static string[] GetNames<T>() => Enum.GetNames(typeof(T)).Select(i => i.Replace("_", " ")).ToArray();
        /// <summary>
        /// The instance serves only to infer T; its value is ignored.
        /// </summary>
        public static string[] GetNames<T>(this T a) where T : Enum => GetNames<T>();
        /// <summary>
        /// Each name gets its array position as its integer value, so the parameter's value selects
        /// that position in the names array.
        /// </summary>
        public static void Fill(this Grasshopper.Kernel.Parameters.Param_Integer a, string[] names) { for (int i = 0; i < names.Length; i++) a.AddNamedValue(names[i], i); }

        /// <summary>
        /// Returns the index of the first maximum, since only a strictly greater value replaces the
        /// current best. Aggregate without a seed throws on an empty sequence. MinIndex mirrors
        /// this for the first minimum.
        /// </summary>
        public static int MaxIndex(this IEnumerable<double> a) => a.Select((v, i) => new { value = v, index = i }).Aggregate((max, next) => next.value > max.value ? next : max).index;
        public static int MinIndex(this IEnumerable<double> a) => a.Select((v, i) => new { value = v, index = i }).Aggregate((min, next) => next.value < min.value ? next : min).index;
        public static int MaxIndex<T>(this IEnumerable<T> a) where T : IComparable => a.Select((v, i) => new { value = v, index = i }).Aggregate((max, next) => next.value.CompareTo(max.value) > 0 ? next : max).index;

        /// <summary>
        /// Scales values to sum to 1, e.g. [1, 3] gives [0.25, 0.75]. The sequence is enumerated
        /// twice. A zero sum gives NaN or infinite entries, since double division does not throw.
        /// </summary>
        public static double[] Fit(this IEnumerable<double> a)
        {
            var sum = a.Sum();
            return a.Select(i => i / sum).ToArray();
        }

        /// <summary>
        /// Column-wise average with the width taken from the first row, e.g. [[1, 2], [3, 4]] gives
        /// [2, 3]. No rows gives null.
        /// </summary>
        public static double[] Mean(this double[][] a)
        {
            if (a.Length == 0)
                return null;
            int vecSize = a[0].Length;
            double[] mean = new double[vecSize];
            for (int index = 0; index < vecSize; ++index)
                mean[index] = a.Average(i => i[index]);
            return mean;
        }

        /// <summary>
        /// Scales row i by weight[i], then sums the columns. With fit the weights are normalized
        /// first and the result is a weighted mean: rows [1, 2] and [3, 4] with weights [1, 3] give
        /// [2.5, 3.5]. Without fit the result is a weighted sum.
        /// </summary>
        public static double[] WeightedAverage(this IEnumerable<double[]> data, double[] weight, bool fit)
        {
            if (fit)
                weight = weight.Fit();
            // Rows are copied into new arrays, so the in-place scaling below leaves the caller's
            // data unchanged.
            double[][] d = data.Select(i => i.ToArray()).ToArray();
            int vecSize = d[0].Length;
            for (int i = 0; i < weight.Length; i++)
                for (int j = 0; j < vecSize; j++)
                    d[i][j] *= weight[i];
            double[] mean = new double[vecSize];
            for (int index = 0; index < vecSize; ++index)
                mean[index] = d.Sum(i => i[index]);
            return mean;
        }

        /// <summary>
        /// Column-wise sum sized by the first row; First throws on an empty sequence.
        /// </summary>
        public static double[] GetSum(this IEnumerable<double[]> a)
        {
            var c = new double[a.First().Length];
            for (int index = 0; index < c.Length; index++)
                c[index] = a.Sum(i => i[index]);
            return c;
        }

        /// <summary>
        /// Divides by the negated sum, so signs flip: [1, 3] gives [-0.25, -0.75], while
        /// all-negative input gives positive shares summing to 1.
        /// </summary>
        public static double[] FitVerse(this double[] a)
        {
            var sum = a.Sum(i => -i);
            return a.Select(i => i / sum).ToArray();
        }

        public static Stream ToStream(this byte[] a) => new MemoryStream(a);
        /// <summary>
        /// Maps each learner choice to its tuning type; any other value throws
        /// InvalidOperationException.
        /// </summary>
        public static TuningType Tunner(this LearnerType a)
        {
            TuningType output;
            switch (a)
            {
                case LearnerType.Back_Propagation: output = TuningType.BackPropagation; break;
                case LearnerType.Delta_Rule: output = TuningType.Delta_Rule; break;
                case LearnerType.Evolutionary: output = TuningType.Evolutionary; break;
                case LearnerType.Levenberg_Marquardt: output = TuningType.Levenberg_Marquardt; break;
                case LearnerType.Resilient_Backpropagation: output = TuningType.Resilient_BackPropagation; break;
                default: throw new InvalidOperationException();
            }
            return output;
        }

        /// <summary>
        /// Deserializes with Accord's serializer and no compression, so the bytes must hold an
        /// uncompressed saved T.
        /// </summary>
        public static T Create<T>(this byte[] a) => Accord.IO.Serializer.Load<T>(new MemoryStream(a), Accord.IO.SerializerCompression.None);

        /// <summary>
        /// Joins the items with "|" unless a delimiter is given. The overloads that take a selector
        /// join the projected values instead.
        /// </summary>
        public static string ToStringChain<T>(this IEnumerable<T> a) => string.Join("|", a);
        public static string ToStringChain<T>(this IEnumerable<T> a, string delim) => string.Join(delim, a);
        public static string ToStringChain<T, G>(this IEnumerable<T> a, string delim, Func<T, G> k) => string.Join(delim, a.Select(k));
        public static string ToStringChain<T, G>(this IEnumerable<T> a, Func<T, G> k) => string.Join("|", a.Select(k));
    }
}
