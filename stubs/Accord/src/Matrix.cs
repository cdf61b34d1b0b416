// Stands in for Accord.NET's Accord.Math.Matrix, Elementwise, Norm, Distance and Vector (the
// library is not served here): only the members the tree calls.
namespace Accord.Math
{
    using System;
    using System.Linq;

    public static class Matrix
    {
        /// <summary>
        /// Convolution of a with kernel. The full result has a.Length + kernel.Length - 1 values;
        /// with trim it keeps a.Length of them, starting (kernel.Length - 1) / 2 in, so the result
        /// lines up with a.
        /// </summary>
        public static double[] Convolve(this double[] a, double[] kernel, bool trim = false)
        {
            var full = new double[a.Length + kernel.Length - 1];
            for (int i = 0; i < a.Length; i++)
            {
                for (int j = 0; j < kernel.Length; j++)
                {
                    full[i + j] += a[i] * kernel[j];
                }
            }

            if (!trim)
            {
                return full;
            }

            var result = new double[a.Length];
            Array.Copy(full, (kernel.Length - 1) / 2, result, 0, a.Length);
            return result;
        }

        public static double Sum(double[] values) => values.Sum();

        public static double Max(double[] values) => values.Max();

        public static double Min(double[] values) => values.Min();

        public static double Dot(double[] a, double[] b)
        {
            if (a.Length != b.Length)
            {
                throw new DimensionMismatchException("b");
            }

            double sum = 0;
            for (int i = 0; i < a.Length; i++)
            {
                sum += a[i] * b[i];
            }

            return sum;
        }

        /// <summary>
        /// Rows become columns: result[i][j] = values[j][i]. The rows must share one length.
        /// </summary>
        public static T[][] Transpose<T>(this T[][] values)
        {
            if (values.Length == 0)
            {
                return new T[0][];
            }

            var columns = values[0].Length;
            var result = new T[columns][];
            for (int i = 0; i < columns; i++)
            {
                result[i] = new T[values.Length];
                for (int j = 0; j < values.Length; j++)
                {
                    result[i][j] = values[j][i];
                }
            }

            return result;
        }

        public static double[] Add(this double[] a, double[] b) => Elementwise.Add(a, b);

        public static double[] Add(this double[] a, double b) => Elementwise.Add(a, b);

        public static double[] Multiply(this double[] a, double b) => Elementwise.Multiply(a, b);

        public static double[] Divide(this double[] a, double[] b) => Elementwise.Divide(a, b);

        public static double[] Abs(this double[] a) => Elementwise.Abs(a);

        public static T[,] Copy<T>(this T[,] values) => (T[,])values.Clone();

        /// <summary>
        /// A new array holding column j of the matrix.
        /// </summary>
        public static T[] GetColumn<T>(this T[,] values, int j)
        {
            var column = new T[values.GetLength(0)];
            for (int i = 0; i < column.Length; i++)
            {
                column[i] = values[i, j];
            }

            return column;
        }

        /// <summary>
        /// Writes column into column j of the matrix, in place, and returns the matrix.
        /// </summary>
        public static T[,] SetColumn<T>(this T[,] values, int j, T[] column)
        {
            for (int i = 0; i < column.Length; i++)
            {
                values[i, j] = column[i];
            }

            return values;
        }

        /// <summary>
        /// The elements at the given indices, in the order given.
        /// </summary>
        public static T[] Get<T>(this T[] values, int[] indices) => indices.Select(i => values[i]).ToArray();
    }

    /// <summary>
    /// Element-by-element arithmetic, as plain static methods (callable through using static).
    /// </summary>
    public static class Elementwise
    {
        public static double[] Add(double[] a, double[] b) => Zip(a, b, (x, y) => x + y);

        public static double[] Add(double[] a, double b) => a.Select(x => x + b).ToArray();

        public static double[] Multiply(double[] a, double b) => a.Select(x => x * b).ToArray();

        public static double[] Divide(double[] a, double b) => a.Select(x => x / b).ToArray();

        public static double[] Divide(double[] a, double[] b) => Zip(a, b, (x, y) => x / y);

        public static double[] Abs(double[] a) => a.Select(System.Math.Abs).ToArray();

        private static double[] Zip(double[] a, double[] b, Func<double, double, double> op)
        {
            if (a.Length != b.Length)
            {
                throw new DimensionMismatchException("b");
            }

            var result = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                result[i] = op(a[i], b[i]);
            }

            return result;
        }
    }

    public static class Norm
    {
        public static double Euclidean(double[] a) => System.Math.Sqrt(a.Sum(x => x * x));
    }

    public static class Distance
    {
        /// <summary>
        /// Cosine distance, 1 minus the cosine similarity.
        /// </summary>
        public static double Cosine(double[] x, double[] y) => new Distances.Cosine().Distance(x, y);
    }

    public static class Vector
    {
        /// <summary>
        /// sampleSize distinct indices drawn at random from 0..populationSize-1.
        /// </summary>
        public static int[] Sample(int sampleSize, int populationSize)
        {
            if (sampleSize > populationSize)
            {
                throw new ArgumentOutOfRangeException(nameof(sampleSize), "The sample cannot be larger than the population.");
            }

            var idx = Enumerable.Range(0, populationSize).ToArray();
            var random = Accord.Math.Random.Generator.Random;
            // Partial Fisher-Yates: the first sampleSize slots end up a uniform random subset.
            for (int i = 0; i < sampleSize; i++)
            {
                int j = random.Next(i, populationSize);
                (idx[i], idx[j]) = (idx[j], idx[i]);
            }

            return idx.Take(sampleSize).ToArray();
        }

        public static T[] Copy<T>(T[] values) => (T[])values.Clone();
    }
}

namespace Accord.Math.Random
{
    using System.Threading;

    public static class Generator
    {
        private static int _seed = System.Environment.TickCount;

        private static readonly ThreadLocal<System.Random> _random =
            new ThreadLocal<System.Random>(() => new System.Random(Interlocked.Increment(ref _seed)));

        /// <summary>
        /// A generator for the calling thread (System.Random is not thread-safe).
        /// </summary>
        public static System.Random Random => _random.Value;
    }
}
