// Stands in for Grasshopper's data trees: GH_Path, GH_Structure<T> (Grasshopper.Kernel.Data) and DataTree<T> (Grasshopper).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public enum GH_SimplificationMode { CollapseAllOverlaps }

    /// <summary>Branch address such as {0;2}; paths sort element by element, a shorter prefix first.</summary>
    public sealed class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        private readonly int[] m_indices;

        public GH_Path(params int[] indices) => m_indices = (int[])indices.Clone();

        public int Length => m_indices.Length;
        public int this[int index] => m_indices[index];

        public GH_Path CullElement() => new GH_Path(m_indices.Take(Math.Max(0, Length - 1)).ToArray());
        public GH_Path AppendElement(int index) => new GH_Path(m_indices.Concat(new[] { index }).ToArray());
        public string DebuggerDisplay => ToString();

        public static GH_Path Parse(string text)
            => new GH_Path(text.Trim('{', '}').Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray());

        public override string ToString() => "{" + string.Join(";", m_indices) + "}";
        public bool Equals(GH_Path other) => other is not null && m_indices.SequenceEqual(other.m_indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => m_indices.Aggregate(17, (h, i) => h * 31 + i);

        public int CompareTo(GH_Path other)
        {
            for (var i = 0; i < Math.Min(Length, other.Length); i++)
                if (m_indices[i] != other.m_indices[i])
                    return m_indices[i].CompareTo(other.m_indices[i]);
            return Length.CompareTo(other.Length);
        }
    }

    /// <summary>Untyped view of a tree, used to move data between parameters.</summary>
    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        IList get_Branch(int index);
    }

    /// <summary>Sorted branches keyed by path; shared by GH_Structure and DataTree.</summary>
    public abstract class GH_TreeBase<T> : IGH_Structure
    {
        private readonly SortedList<GH_Path, List<T>> m_data = new SortedList<GH_Path, List<T>>();

        public IList<GH_Path> Paths => m_data.Keys;
        public IList<List<T>> Branches => m_data.Values;
        public int PathCount => m_data.Count;
        public int DataCount => m_data.Values.Sum(b => b.Count);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!m_data.TryGetValue(path, out var branch))
                m_data.Add(path, branch = new List<T>());
            return branch;
        }

        public List<T> get_Branch(GH_Path path) => m_data.TryGetValue(path, out var branch) ? branch : null;
        IList IGH_Structure.get_Branch(int index) => m_data.Values[index];
        public void Clear() => m_data.Clear();

        protected void Replace(IEnumerable<KeyValuePair<GH_Path, List<T>>> branches)
        {
            var copy = branches.ToList();
            m_data.Clear();
            foreach (var b in copy)
                EnsurePath(b.Key).AddRange(b.Value);
        }
    }

    public class GH_Structure<T> : GH_TreeBase<T> where T : IGH_Goo
    {
        public bool IsEmpty => DataCount == 0;
        public List<T> get_DataList(GH_Path path) => get_Branch(path);
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        /// <summary>Drops every path element that has the same value in all paths, keeping at least one.</summary>
        public bool Simplify(GH_SimplificationMode mode)
        {
            if (PathCount == 0) return false;
            var min = Paths.Min(p => p.Length);
            var drop = Enumerable.Range(0, min).Where(k => Paths.All(p => p[k] == Paths[0][k])).ToList();
            if (drop.Count == min) drop.RemoveAt(drop.Count - 1);
            if (drop.Count == 0) return false;
            Replace(Paths.Zip(Branches, (p, b) => new KeyValuePair<GH_Path, List<T>>(
                new GH_Path(Enumerable.Range(0, p.Length).Where(k => !drop.Contains(k)).Select(k => p[k]).ToArray()), b)));
            return true;
        }
    }
}

namespace Grasshopper
{
    public class DataTree<T> : GH_TreeBase<T>
    {
        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public void MergeTree(DataTree<T> other)
        {
            for (var i = 0; i < other.PathCount; i++)
                AddRange(other.Branches[i], other.Paths[i]);
        }
    }
}
