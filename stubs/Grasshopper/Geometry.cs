// Stands in for Rhino.Geometry (Interval, Point3d, Vector3d), the Rhino.Render namespace, and Grasshopper.Kernel.Geometry's Node2 nearest-neighbour search.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Interval
    {
        public const double UnsetValue = -1.23432101234321e+308;

        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }

        public double T0 { get; set; }
        public double T1 { get; set; }

        /// <summary>(1-t)·T0 + t·T1; a value that is not finite gives the unset value.</summary>
        public double ParameterAt(double t)
            => double.IsNaN(t) || double.IsInfinity(t) ? UnsetValue : (1 - t) * T0 + t * T1;

        /// <summary>(x-T0)/(T1-T0), exactly 1 at T1; a degenerate interval gives T0.</summary>
        public double NormalizedParameterAt(double x)
            => T0 == T1 ? T0 : x == T1 ? 1.0 : (x - T0) / (T1 - T0);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", T0, T1);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Point3d Unset => new Point3d(Interval.UnsetValue, Interval.UnsetValue, Interval.UnsetValue);
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }
}

namespace Rhino.Render
{
    /// <summary>Imported by the plug-in but never used.</summary>
    public abstract class RenderContent { }
}

namespace Grasshopper.Kernel.Geometry.SpatialTrees
{
    /// <summary>Imported by the plug-in but never used.</summary>
    public abstract class Node2Leaf { }
}

namespace Grasshopper.Kernel.Geometry
{
    public class Node2
    {
        public double x, y;
        public int tag;

        public Node2(double x, double y) { this.x = x; this.y = y; }
        public Node2(double x, double y, int tag) : this(x, y) => this.tag = tag;
    }

    public class Node2List
    {
        internal readonly List<Node2> Nodes = new List<Node2>();

        public bool Append(Node2 node) { Nodes.Add(node); return true; }

        /// <summary>The arguments tune a spatial tree; this search is exhaustive, so they change nothing.</summary>
        public Node2Tree CreateTree(double growth, bool forceSquare, int groupLimit) => new Node2Tree(Nodes.ToArray());
    }

    public class Node2Tree
    {
        private readonly Node2[] m_nodes;

        internal Node2Tree(Node2[] nodes) => m_nodes = nodes;

        /// <summary>Finds the nearest nodes to the search start by Euclidean distance, nearest first, skipping the start's own index.</summary>
        public void SolveProximity(Node2Proximity proximity)
        {
            var s = proximity.SearchStart;
            var found = m_nodes.Select((n, i) => (i, d: Math.Sqrt((n.x - s.x) * (n.x - s.x) + (n.y - s.y) * (n.y - s.y))))
                .Where(p => p.i != proximity.SearchStartIndex)
                .OrderBy(p => p.d)
                .Take(proximity.MaxResults)
                .ToList();
            proximity.IndexList.AddRange(found.Select(p => p.i));
            proximity.DistanceList.AddRange(found.Select(p => p.d));
        }
    }

    public class Node2Proximity
    {
        public Node2Proximity(Node2 searchStart, int searchStartIndex, int maxResults)
        {
            SearchStart = searchStart;
            SearchStartIndex = searchStartIndex;
            MaxResults = maxResults;
        }

        public Node2 SearchStart { get; }
        public int SearchStartIndex { get; }
        public int MaxResults { get; }
        public List<int> IndexList { get; } = new List<int>();
        public List<double> DistanceList { get; } = new List<double>();
    }
}
