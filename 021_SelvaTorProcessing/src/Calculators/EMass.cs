/*
 * Computes isotopic peak distributions for a molecular formula from per-element isotope tables,
 * which are loaded once from ISOTOPE.DAT next to the assembly. Calculate builds a running
 * distribution by convolving in each element's isotopes. It reaches each atom count by repeatedly
 * squaring the per-element list and prunes negligible edge entries after every step. Placeholder
 * entries keep list positions one nominal mass apart, so indices line up when lists are convolved.
 * The placeholders are removed before masses are scaled by charge and abundances are normalised to
 * a base peak of 100.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using SelvaTor.Core.Domain;

namespace SelvaTor.Processing.Calculators
{
    public static class EMass
    {
        /// <summary>
        /// Mass given to gap placeholders and to convolution slots with zero abundance, so they can
        /// be recognised and removed later.
        /// </summary>
        private const double DUMMY_MASS = -1e7;
        private static readonly object _staticLock = new object();
        private static readonly string _dataPath;
        private static readonly IReadOnlyDictionary<string, List<Isotope>> _map;

        static EMass()
        {
            // The data file is resolved from this assembly's location, not from the working
            // directory.
            _dataPath = Path.Combine(Path.GetDirectoryName(Assembly.GetAssembly(typeof(EMass)).Location), "ISOTOPE.DAT");
            // Setup static reference map.
            if (_map == null)
            {
                lock (_staticLock)
                    if (_map == null)
                        _map = ReadIsotopes(_dataPath);
            }
        }

        public static IList<MSPeak> Calculate(string formulaString, int charge, int significantDigits, double pruningLimit)
        {
            var formula = new MolecularFormula(formulaString);

            return Calculate(formula, charge, significantDigits, pruningLimit);
        }

        public static IList<MSPeak> Calculate(MolecularFormula formula, int charge, int significantDigits, double pruningLimit)
        {
            // Starts as a single zero-mass entry with abundance 1, which leaves anything convolved
            // with it unchanged.
            var distribution = new List<Isotope>
            {
                new Isotope(0, 1)
            };

            foreach (var element in formula.Elements)
            {
                // ToList copies the list but shares the Isotope objects; these are never modified,
                // because Convolute always creates new objects before the in-place rewrite further
                // down.
                var elementIsotopes = _map[element.Symbol].ToList();
                var isotopesList = new List<List<Isotope>> {elementIsotopes};
                var atomCount = (int) formula[element];
                var k = 0;
                // Exponentiation by squaring: isotopesList[k] holds the distribution for 2^k
                // atoms, and each set bit of the count folds that list into the result. For 5
                // atoms (binary 101), k=0 adds one atom, k=1 only builds the 2-atom list, and k=2
                // builds the 4-atom list and adds it, giving 1+4.
                while (atomCount > 0)
                {
                    if (k == isotopesList.Count)
                    {
                        isotopesList.Add(new List<Isotope>());
                        Convolute(isotopesList[k], isotopesList[k - 1], isotopesList[k - 1]);
                        Prune(isotopesList[k], pruningLimit);
                    }
                    if ((atomCount & 1) > 0)
                    {
                        var isotopes = new List<Isotope>();
                        Convolute(isotopes, distribution, isotopesList[k]);
                        Prune(isotopes, pruningLimit);
                        distribution = isotopes;
                    }
                    atomCount >>= 1;
                    ++k;
                }
            }
            // Placeholder slots carry no isotope; they are dropped before the mass is converted.
            distribution.RemoveAll(isotope => isotope.Mass == DUMMY_MASS);
            var maxIntensity = distribution.Max(isotope => isotope.Abundance);
            for (var i = 0; i < distribution.Count; ++i)
            {
                var isotope = distribution[i];
                // A positive charge divides by z and subtracts one electron mass, a negative
                // charge divides by |z| and adds one, and zero leaves the neutral mass.
                if (charge > 0)
                    isotope.Mass = isotope.Mass / charge - Element.ElectronMass;
                else if (charge < 0)
                    isotope.Mass = isotope.Mass / -charge + Element.ElectronMass;
                isotope.Abundance = 100.0 * isotope.Abundance / maxIntensity;
            }

            // The threshold is on the 0–100 scale: 6 significant digits give 5e-7, and peaks below
            // that relative abundance are dropped.
            var significantLimit = Math.Pow(10, -significantDigits) / 2.0;
            var peaks = distribution.Where(isotope => isotope.Abundance >= significantLimit).Select(isotope => isotope.ToPeak).ToList();
            return peaks;
        }


        /// <summary>
        /// Discrete convolution: entry k of result sums every pair g[i], f[k-i], so result has
        /// gCount+fCount-1 entries. Its abundance is the sum of the pair products and its mass is
        /// the abundance-weighted mean pair mass. Result is cleared first and stays empty if either
        /// input is empty.
        /// </summary>
        internal static void Convolute(List<Isotope> result, List<Isotope> g, List<Isotope> f)
        {
            result.Clear();
            if (g.Count == 0 || f.Count == 0)
                return;
            var gCount = g.Count;
            var fCount = f.Count;
            for (var k = 0; k < gCount + fCount - 1; ++k)
            {
                double abundance = 0, weightedMass = 0;
                // first and last clamp i so both indices stay in range; for gCount 2 and fCount 3,
                // k=3 gives first 1 and last 1, the single pair g[1], f[2].
                var first = k < fCount - 1 ? 0 : k - fCount + 1;
                int last = k < gCount - 1 ? k : gCount - 1;
                for (var i = first; i <= last; ++i)
                {
                    var pairAbundance = g[i].Abundance * f[k - i].Abundance;
                    var pairMass = g[i].Mass + f[k - i].Mass;
                    abundance += pairAbundance;
                    weightedMass += pairAbundance * pairMass;
                }
                var isotope = new Isotope(DUMMY_MASS, abundance);
                // A slot made only of placeholders has zero abundance and keeps DUMMY_MASS, which
                // avoids dividing by zero.
                if (abundance != 0.0)
                    isotope.Mass = weightedMass / abundance;
                isotope.Abundance = abundance;
                result.Add(isotope);
            }
        }

        /// <summary>
        /// Trims leading and trailing entries whose abundance is at or below limit; low entries
        /// between kept ones stay, which preserves index spacing.
        /// </summary>
        internal static void Prune(List<Isotope> isotopes, double limit)
        {
            int first;
            for (first = 0; first <= isotopes.Count - 1 && isotopes[first].Abundance <= limit; ++first) { }
            int last;
            for (last = isotopes.Count - 1; last >= 0 && isotopes[last].Abundance <= limit; --last) { }
            if (last < isotopes.Count - 1)
                isotopes.RemoveRange(last + 1, isotopes.Count - last - 1);
            if (first <= 0)
                return;
            isotopes.RemoveRange(0, first);
        }

        /// <summary>
        /// Array form of the same trim: the kept span is shifted to the front and the array is
        /// resized to its length.
        /// </summary>
        internal static void Prune(ref Isotope[] isotopes, double limit)
        {
            int first;
            for (first = 0; first <= isotopes.Length - 1 && isotopes[first].Abundance <= limit; ++first) { }
            int last;
            for (last = isotopes.Length - 1; last >= 0 && isotopes[last].Abundance <= limit; --last) { }
            int length = last - first + 1;
            Array.Copy(isotopes, first, isotopes, 0, length);
            Array.Resize(ref isotopes, length);
        }

        /// <summary>
        /// A non-numeric first token starts a new element symbol, and numeric lines give mass and
        /// abundance for the current symbol. Gaps are padded with placeholders: masses 16.0 then
        /// 18.0 give (int)(1.5)=1 placeholder, while 12.0 then 13.003 give (int)(0.503)=0.
        /// </summary>
        internal static IReadOnlyDictionary<string, List<Isotope>> ReadIsotopes(string path)
        {
            var symbol = string.Empty;
            var dictionary = new Dictionary<string, List<Isotope>>();
            foreach (var rawLine in File.ReadAllLines(path).Where(l => !string.IsNullOrWhiteSpace(l?.Trim())))
            {
                var line = rawLine.Split().Select(l => l.Trim()).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
                double mass;
                if (!double.TryParse(line[0], NumberStyles.Float, CultureInfo.InvariantCulture, out mass))
                {
                    symbol = line[0];
                    // Dictionary.Add throws if the file repeats a symbol.
                    dictionary.Add(symbol, new List<Isotope>());
                }
                else
                {
                    var isotopes = dictionary[symbol];
                    if (isotopes.Count > 0)
                    {
                        var lastMass = isotopes.Last().Mass;
                        var dummyCount = (int)(mass - lastMass - 0.5);
                        for (var i = 0; i < dummyCount; ++i)
                            isotopes.Add(new Isotope(DUMMY_MASS, 0));
                    }
                    isotopes.Add(new Isotope(mass, double.Parse(line[1], CultureInfo.InvariantCulture)));
                }
            }
            return dictionary;
        }
    }

    [System.Diagnostics.DebuggerDisplay("Mass = {Mass} Abundance = {Abundance}")]
    internal class Isotope
    {
        public Isotope(double mass, double abundance)
        {
            Mass = mass;
            Abundance = abundance;
        }

        public double Mass { get; set; }
        public double Abundance { get; set; }
        /// <summary>
        /// Only mass and abundance carry over; the other three peak arguments are zero.
        /// </summary>
        public MSPeak ToPeak => new MSPeak(Mass, Abundance, 0, 0, 0);
    }
}
