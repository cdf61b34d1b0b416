/*
 * Holds chemical elements with a table of monoisotopic masses, and formulas stored as counts per
 * element. A formula string is cut into symbol-and-count tokens that must cover the whole text.
 * Each token adds its count to a dictionary keyed by Element, and because Elements compare by
 * symbol, repeated symbols sum into one entry. Masses, the Hill-order string, equality and
 * serialization are all derived from that dictionary. The arithmetic operators build new formulas
 * by merging counts and leave their operands unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;

namespace SelvaTor.Core.Domain
{
    /// <summary>
    /// A chemical element (or a labelled isotope written as one symbol) with its monoisotopic mass.
    /// Elements are equal by symbol.
    /// </summary>
    [DataContract]
    public sealed class Element : IEquatable<Element>
    {
        public const double ProtonMass = 1.00727646688;
        public const double ElectronMass = 0.00054857990946;

        /// <summary>
        /// Keyed by the exact symbol text, so lookups are case-sensitive and a labelled form such
        /// as "^13C" is an entry separate from "C". A symbol missing here still forms an Element;
        /// only its mass becomes NaN.
        /// </summary>
        private static readonly Dictionary<string, double> MonoIsotopicMasses = new Dictionary<string, double>
        {
            { "H", 1.00782503207 }, { "D", 2.0141017778 }, { "C", 12.0 }, { "N", 14.0030740048 },
            { "O", 15.99491461956 }, { "S", 31.97207100 }, { "P", 30.97376163 }, { "Na", 22.9897692809 },
            { "K", 38.96370668 }, { "Cl", 34.96885268 }, { "F", 18.99840322 }, { "Br", 78.9183371 },
            { "I", 126.904473 }, { "Se", 79.9165213 }, { "Fe", 55.9349375 }, { "Ca", 39.96259098 },
            { "Mg", 23.9850417 }, { "Zn", 63.9291422 }, { "Cu", 62.9295975 }, { "Li", 7.01600455 },
            { "B", 11.0093054 }, { "Si", 27.9769265325 }, { "Co", 58.933195 }, { "Ni", 57.9353429 },
            { "Mn", 54.9380451 }, { "Hg", 201.970643 }, { "Ag", 106.905097 }, { "Au", 196.9665687 },
            { "^2H", 2.0141017778 }, { "^13C", 13.0033548378 }, { "^15N", 15.0001088982 },
            { "^17O", 16.99913170 }, { "^18O", 17.9991610 },
            { "Xc", 13.0033548378 }, { "Xn", 15.0001088982 }, { "Xo", 16.99913170 }, { "Xq", 17.9991610 }
        };

        public static readonly Element Hydrogen = new Element("H");
        public static readonly Element Carbon = new Element("C");
        public static readonly Element Nitrogen = new Element("N");
        public static readonly Element Oxygen = new Element("O");
        public static readonly Element Sulfur = new Element("S");
        public static readonly Element Phosphorus = new Element("P");
        public static readonly Element HeavyCarbon = new Element("^13C");
        public static readonly Element HeavyNitrogen = new Element("^15N");

        /// <summary>
        /// Takes any symbol without checking it against the table; IsKnown is the way to test one
        /// first.
        /// </summary>
        public Element(string symbol)
        {
            Symbol = symbol;
        }

        [DataMember]
        public string Symbol { get; private set; }

        /// <summary>
        /// Mass of the most abundant isotope (NaN for a symbol that is not in the table).
        /// </summary>
        public double MonoIsotopicMass => MonoIsotopicMasses.TryGetValue(Symbol, out var mass) ? mass : double.NaN;

        public static bool IsKnown(string symbol)
        {
            return MonoIsotopicMasses.ContainsKey(symbol);
        }

        /// <summary>
        /// The comparison is ordinal, so "Na" and "NA" are different elements; this equality is
        /// what lets a formula's dictionary merge repeated symbols.
        /// </summary>
        public bool Equals(Element other)
        {
            return other != null && string.Equals(Symbol, other.Symbol, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Element);
        }

        public override int GetHashCode()
        {
            return Symbol == null ? 0 : Symbol.GetHashCode();
        }

        public override string ToString()
        {
            return Symbol;
        }
    }

    /// <summary>
    /// Element counts, parsed from strings like "C2H4O", "H-2O-1" or "C6^13C2" (counts may be
    /// negative or fractional; repeated symbols add up).
    /// </summary>
    [DataContract]
    public class MolecularFormula
    {
        /// <summary>
        /// Group 1 is a symbol, optionally prefixed by ^ and a mass number; group 2 is an optional
        /// count, signed and possibly decimal. "C6^13C2" gives the tokens C with 6 and ^13C with 2.
        /// </summary>
        private static readonly Regex Token = new Regex(@"(\^\d+[A-Z][a-z]?|[A-Z][a-z]?)(-?\d+(?:\.\d+)?)?", RegexOptions.Compiled);

        /// <summary>
        /// Counts can reach zero after arithmetic; such entries stay in the dictionary but are
        /// hidden by Elements and by the formula string.
        /// </summary>
        private Dictionary<Element, double> _elements = new Dictionary<Element, double>();

        /// <summary>
        /// Stored as its formula string.
        /// </summary>
        [DataMember(Name = "Formula")]
        private string SerializedFormula
        {
            get { return MolecularFormulaString; }
            // Parsing into a fresh formula and taking its dictionary replaces the counts
            // wholesale, so a loaded object holds exactly the stored formula's entries; zero
            // counts are not written out, so they come back absent.
            set { _elements = new MolecularFormula(value)._elements; }
        }

        public MolecularFormula()
        {
        }

        public MolecularFormula(string formula)
        {
            // Null, empty or blank text yields an empty formula rather than an error.
            if (string.IsNullOrWhiteSpace(formula)) return;
            // Spaces are removed first so that "C2 H6" parses as "C2H6"; the error message still
            // quotes the text as given.
            var text = formula.Replace(" ", string.Empty);
            var position = 0;
            foreach (Match match in Token.Matches(text))
            {
                // Matches must follow each other with no gap: a character the regex skips, as in
                // "C2$H", leaves match.Index ahead of position and the text is rejected.
                if (match.Index != position)
                    throw new FormatException($"Invalid molecular formula '{formula}'.");
                position = match.Index + match.Length;
                // A token with no count means 1, and "H-2O-1" yields H -2 and O -1;
                // InvariantCulture keeps the decimal point fixed whatever the locale.
                var count = match.Groups[2].Success ? double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 1d;
                // Add sums into an existing entry, so "CH3CH3" ends as C2H6.
                Add(new Element(match.Groups[1].Value), count);
            }

            // Catches trailing text that no token matched: "H2o" stops after "H2" because a
            // lowercase letter cannot start a symbol.
            if (position != text.Length)
                throw new FormatException($"Invalid molecular formula '{formula}'.");
        }

        public MolecularFormula(IDictionary<Element, double> elements)
        {
            // A null dictionary gives an empty formula.
            if (elements == null) return;
            foreach (var kvp in elements)
                Add(kvp.Key, kvp.Value);
        }

        /// <summary>
        /// These return a new instance on each access, so callers may change the result without
        /// affecting later uses.
        /// </summary>
        public static MolecularFormula Empty => new MolecularFormula();
        public static MolecularFormula Water => new MolecularFormula("H2O");
        public static MolecularFormula Hydrogen => new MolecularFormula("H");

        /// <summary>
        /// C4.9384 H7.7583 N1.3577 O1.4773 S0.0417: the average amino acid.
        /// </summary>
        public static MolecularFormula Averagine => new MolecularFormula("C4.9384H7.7583N1.3577O1.4773S0.0417");

        /// <summary>
        /// The elements with a non-zero count.
        /// </summary>
        public IEnumerable<Element> Elements => _elements.Where(kvp => kvp.Value != 0).Select(kvp => kvp.Key).ToList();

        /// <summary>
        /// Reading an absent element gives 0 without adding it; setting stores the value as given,
        /// replacing the count rather than adding to it.
        /// </summary>
        public double this[Element element]
        {
            get { return _elements.TryGetValue(element, out var count) ? count : 0; }
            set { _elements[element] = value; }
        }

        /// <summary>
        /// The mass is the sum of mass times count over every stored entry, zero counts included,
        /// and a symbol missing from the mass table makes it NaN. For H2O: 2 × 1.00782503207 +
        /// 15.99491461956 = 18.0105646837.
        /// </summary>
        public double MonoIsotopicMass => _elements.Sum(kvp => kvp.Key.MonoIsotopicMass * kvp.Value);

        /// <summary>
        /// Hill order (C, H, then alphabetical), counts of 1 omitted, zero counts dropped.
        /// </summary>
        public string MolecularFormulaString
        {
            get
            {
                var builder = new StringBuilder();
                // Carbon comes first, then hydrogen, then the other symbols in ordinal order.
                // Because Elements drops zero counts, H2O minus H2 prints as "O", and fractional
                // counts print with InvariantCulture, as in "C4.9384".
                foreach (var element in Elements.OrderBy(HillRank).ThenBy(e => e.Symbol, StringComparer.Ordinal))
                {
                    var count = _elements[element];
                    builder.Append(element.Symbol);
                    if (count != 1)
                        builder.Append(count.ToString(CultureInfo.InvariantCulture));
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Rank 0 is carbon and rank 1 is hydrogen; every other symbol, labelled carbon included,
        /// gets 2 and is then sorted by symbol.
        /// </summary>
        private static int HillRank(Element element)
        {
            return element.Symbol == "C" ? 0 : element.Symbol == "H" ? 1 : 2;
        }

        /// <summary>
        /// Adds to the current count, with an absent element counting as 0.
        /// </summary>
        public void Add(Element element, double count)
        {
            _elements[element] = this[element] + count;
        }

        public void Add(MolecularFormula formula)
        {
            // A null formula is ignored; Merge relies on this when a list holds null items.
            if (formula == null) return;
            foreach (var kvp in formula._elements)
                Add(kvp.Key, kvp.Value);
        }

        public static bool IsNullOrEmpty(MolecularFormula formula)
        {
            return formula == null || !formula.Elements.Any();
        }

        public static MolecularFormula Merge(params MolecularFormula[] formulas)
        {
            return Merge((IEnumerable<MolecularFormula>)formulas);
        }

        /// <summary>
        /// Always returns a new formula, and the operands are only read; a null sequence gives an
        /// empty formula.
        /// </summary>
        public static MolecularFormula Merge(IEnumerable<MolecularFormula> formulas)
        {
            var result = new MolecularFormula();
            foreach (var formula in formulas ?? Enumerable.Empty<MolecularFormula>())
                result.Add(formula);
            return result;
        }

        /// <summary>
        /// <paramref name="a"/> minus <paramref name="b"/>.
        /// </summary>
        public static MolecularFormula Difference(MolecularFormula a, MolecularFormula b)
        {
            // Negating b and merging subtracts count by count, so counts can go negative: "H2O"
            // minus "H4" is "H-2O".
            return Merge(a, b * -1);
        }

        public static MolecularFormula operator +(MolecularFormula a, MolecularFormula b)
        {
            return Merge(a, b);
        }

        public static MolecularFormula operator -(MolecularFormula a, MolecularFormula b)
        {
            return Difference(a, b);
        }

        /// <summary>
        /// Scales every stored count, zero ones included, into a new formula; a null operand gives
        /// an empty one.
        /// </summary>
        public static MolecularFormula operator *(MolecularFormula a, double factor)
        {
            var result = new MolecularFormula();
            if (a == null) return result;
            foreach (var kvp in a._elements)
                result._elements[kvp.Key] = kvp.Value * factor;
            return result;
        }

        /// <summary>
        /// Formulas are equal when their Hill-order strings are, so ones built in a different order
        /// or differing only in zero-count entries are equal; GetHashCode uses the same string,
        /// which keeps the two consistent.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is MolecularFormula other && other.MolecularFormulaString == MolecularFormulaString;
        }

        public override int GetHashCode()
        {
            return MolecularFormulaString.GetHashCode();
        }

        public override string ToString()
        {
            return MolecularFormulaString;
        }
    }
}
