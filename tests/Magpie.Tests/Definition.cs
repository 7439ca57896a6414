using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GrasshopperHost;
using Xunit;

// The plug-in's machines seed one shared random generator, so documents are solved one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Magpie.Tests
{
    /// <summary>Runs definitions on the stand-in host's document and reads the lines they print.</summary>
    internal static class Definition
    {
        /// <summary>A trained machine of each kind, labelled x, and an input its Computer takes.</summary>
        public static readonly Dictionary<string, (string Lines, string Input)> Machines = new()
        {
            ["vanilla"] = ("place x Vanilla Machine\nset x.X {0} 0 | 0.5 | 1\nset x.Y {0} 10 | 12.5 | 20\nset x.Activation Sigmoid", "0.5"),
            ["classifier"] = ("place x Classification Machine\nset x.X {0} 0 0 | 0 1 | 5 5 | 5 6\nset x.Labels a a b b", "5 5"),
            ["boltzmann"] = ("place x Boltzmann Machine\nset x.X {0} 1 1 0 0 | 1 1 0 0 | 0 0 1 1 | 0 0 1 1", "1 1 0 0"),
            ["kohonen"] = ("place x KohMap Machine\nset x.X {0} 0 0 | 0 1 | 1 0 | 1 1\nset x.Columns 3\nset x.Rows 2", "1 0"),
            ["elastic"] = ("place x KohMap Machine\nset x.X {0} 0 0 | 0 1 | 1 0 | 1 1\nset x.Columns 3\nset x.Rows 0", "1 0"),
            ["clustering"] = ("place x Clustering Machine\nset x.X {0} 0 0 | 0 1 | 5 5 | 5 6", "5 5"),
            ["pca"] = ("place x PCA Machine\nset x.X {0} 0 0 | 1 1 | 2 2.2 | 3 2.9", "1 1"),
        };

        public static string Run(string text) => Host.Run(text);

        /// <summary>The document file of the save and open steps; the host keeps it in the temp folder.</summary>
        public const string SavedFile = "magpie-tests.gh";

        /// <summary>The rest of every printed line that starts with the key, e.g. "c.O {0}" or "v message:".</summary>
        public static string[] Lines(this string output, string key)
            => output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l == key || l.StartsWith(key + " ")).Select(l => l.Substring(key.Length).Trim()).ToArray();

        public static string Of(this string output, string key)
            => output.Lines(key).FirstOrDefault() ?? throw new InvalidOperationException($"no line '{key}' in:\n{output}");

        public static double[] Numbers(this string output, string key)
            => output.Of(key).Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
    }
}
