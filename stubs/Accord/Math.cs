// Stand-in for Accord.NET's Accord.Math, Accord.Math.Random, Accord.Math.Optimization.Losses and Accord.IO: helpers, the shared generator, the serializer.
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using static System.Math;

namespace Accord.Math
{
    public static class Jagged
    {
        public static double[][] OneHot(int[] indices) => OneHot(indices, indices.Max() + 1);

        public static double[][] OneHot(int[] indices, int columns)
            => indices.Select(i => { var row = new double[columns]; row[i] = 1; return row; }).ToArray();
    }

    public static class Matrix
    {
        public static int IndexOf<T>(this T[] array, T value) => Array.IndexOf(array, value);

        public static double Max(double[] values, out int imax)
        {
            imax = 0;
            for (int i = 1; i < values.Length; i++)
                if (values[i] > values[imax]) imax = i;
            return values[imax];
        }

        public static double Sum(double[] values) => values.Sum();
    }
}

namespace Accord.Math.Random
{
    public static class Generator
    {
        internal static System.Random Random = new System.Random();

        public static int? Seed
        {
            set => Random = value.HasValue ? new System.Random(value.Value) : new System.Random();
        }

        internal static double Normal() => Sqrt(-2 * Log(1 - Random.NextDouble())) * Cos(2 * PI * Random.NextDouble());
    }
}

namespace Accord.Math.Optimization.Losses
{
    public static class LossesAnchor { }
}

namespace Accord.IO
{
    public enum SerializerCompression { None }

    public static class Serializer
    {
        public static byte[] Save<T>(T obj)
        {
            var stream = new MemoryStream();
            Save(obj, stream);
            return stream.ToArray();
        }

        public static void Save<T>(T obj, Stream stream) => new BinaryFormatter().Serialize(stream, obj);

        /// <summary>
        /// The compression argument is ignored; only None exists here, while Accord's
        /// SerializerCompression also offers GZip.
        /// </summary>
        public static T Load<T>(Stream stream, SerializerCompression compression = SerializerCompression.None)
            => (T)new BinaryFormatter().Deserialize(stream);
    }
}
