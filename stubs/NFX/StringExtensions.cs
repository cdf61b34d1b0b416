// Stands in for the outside library NFX (namespace NFX): the string helper the tree calls.
using System;

namespace NFX
{
    public static class StringExtensions
    {
        /// <summary>
        /// Compares two strings ordinally, ignoring case; two nulls are equal.
        /// </summary>
        public static bool EqualsIgnoreCase(this string str, string other)
        {
            return string.Equals(str, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
