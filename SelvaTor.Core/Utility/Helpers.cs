using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SelvaTor.Core.Utility
{
    public static class StringUtility
    {
        private static readonly Random Random = new Random();

        /// <summary>
        /// Replaces every character that is not a letter, digit or dash.
        /// </summary>
        public static string SanitizeStringAlphanumericWithDashes(this string text, string replacement = "")
        {
            return text == null ? null : Regex.Replace(text, "[^A-Za-z0-9-]", replacement ?? string.Empty);
        }

        /// <summary>
        /// The characters of <paramref name="text"/> in random order.
        /// </summary>
        public static string ScrambleString(this string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var chars = text.ToCharArray();
            lock (Random)
            {
                for (var i = chars.Length - 1; i > 0; i--)
                {
                    var j = Random.Next(i + 1);
                    var c = chars[i];
                    chars[i] = chars[j];
                    chars[j] = c;
                }
            }

            return new string(chars);
        }
    }

    public static class CryptoUtility
    {
        /// <summary>
        /// SHA-256 of the UTF-8 text, as lower-case hex.
        /// </summary>
        public static string Sha256(string text)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }
    }

    public static class FileHelper
    {
        public static void DirectoryCopy(string sourceDirectory, string destinationDirectory, bool copySubDirectories)
        {
            var source = new DirectoryInfo(sourceDirectory);
            if (!source.Exists)
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirectory);

            Directory.CreateDirectory(destinationDirectory);
            foreach (var file in source.GetFiles())
                file.CopyTo(Path.Combine(destinationDirectory, file.Name), true);

            if (!copySubDirectories) return;
            foreach (var directory in source.GetDirectories())
                DirectoryCopy(directory.FullName, Path.Combine(destinationDirectory, directory.Name), true);
        }

        /// <summary>
        /// The name with every character that a file name may not hold replaced by '_'.
        /// </summary>
        public static string GetSafeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();
            return new string((name ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }

    public static class GroupUtility
    {
        /// <summary>
        /// Groups an ascending list: a value joins the current group while it lies within
        /// <paramref name="tolerance"/> of the group's running average, else it starts a new group.
        /// Returns the indices of each group.
        /// </summary>
        public static IList<IList<int>> GroupBySlidingAverage(IList<double> sortedValues, double tolerance)
        {
            var groups = new List<IList<int>>();
            List<int> current = null;
            double sum = 0;
            for (var i = 0; i < sortedValues.Count; i++)
            {
                if (current != null && Math.Abs(sortedValues[i] - sum / current.Count) <= tolerance)
                {
                    current.Add(i);
                    sum += sortedValues[i];
                    continue;
                }

                current = new List<int> { i };
                sum = sortedValues[i];
                groups.Add(current);
            }

            return groups;
        }
    }

    /// <summary>
    /// An equality comparer made of a hash function and an equality function.
    /// </summary>
    public class GenericIEqualityComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, int> _hash;
        private readonly Func<T, T, bool> _equals;

        public GenericIEqualityComparer(Func<T, int> hash, Func<T, T, bool> equals)
        {
            _hash = hash;
            _equals = equals;
        }

        public bool Equals(T x, T y)
        {
            return _equals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return _hash(obj);
        }
    }

    /// <summary>
    /// A dictionary that can be used from several threads (ConcurrentDictionary's own members),
    /// so that other stores can stand in for it.
    /// </summary>
    public interface IConcurrentDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        bool TryAdd(TKey key, TValue value);
        bool TryRemove(TKey key, out TValue value);
        TValue AddOrUpdate(TKey key, TValue addValue, Func<TKey, TValue, TValue> updateValueFactory);
        TValue GetOrAdd(TKey key, TValue value);
    }
}
