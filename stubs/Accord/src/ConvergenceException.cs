// Stands in for Accord.NET's Accord.ConvergenceException and Accord.DimensionMismatchException (the library
// is not served here).
namespace Accord
{
    using System;

    /// <summary>
    /// Thrown when an iterative method cannot reach a result.
    /// </summary>
    [Serializable]
    public class ConvergenceException : Exception
    {
        public ConvergenceException()
        {
        }

        public ConvergenceException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when two arrays that must match in length do not.
    /// </summary>
    public class DimensionMismatchException : ArgumentException
    {
        public DimensionMismatchException(string paramName) : base("Array dimensions must match.", paramName)
        {
        }
    }
}
