/*
 * Builds a fixed registry of residues keyed by one-letter code. Each static field is created
 * through Register during type initialization, which parses the residue formula into a
 * MolecularFormula and caches its monoisotopic mass. GetAminoAcid then looks residues up in that
 * registry. The constructor is private and Register is called only from these field initializers,
 * so the registry never changes afterwards and every lookup returns the same instances.
 */
using System;
using System.Collections.Generic;
using SelvaTor.Core.Domain;

namespace ObriRia.Core.Domain
{
    /// <summary>
    /// The twenty standard amino acids plus selenocysteine, pyrrolysine and the ambiguous codes B,
    /// Z and J, each with its residue composition (the amino acid less one water).
    /// </summary>
    public sealed class AminoAcid
    {
        /// <summary>
        /// Must stay declared above the residue fields. Static initializers run in text order, so
        /// each Register call below needs this dictionary to exist already; moving it lower would
        /// make the first Register call fail inside the type initializer.
        /// </summary>
        private static readonly Dictionary<char, AminoAcid> _aminoAcids = new Dictionary<char, AminoAcid>();

        /// <summary>
        /// Each formula is the residue form, e.g. glycine's C2H3NO is free glycine C2H5NO2 less
        /// H2O.
        /// </summary>
        public static readonly AminoAcid Glycine = Register('G', "Gly", "Glycine", "C2H3NO");
        public static readonly AminoAcid Alanine = Register('A', "Ala", "Alanine", "C3H5NO");
        public static readonly AminoAcid Serine = Register('S', "Ser", "Serine", "C3H5NO2");
        public static readonly AminoAcid Proline = Register('P', "Pro", "Proline", "C5H7NO");
        public static readonly AminoAcid Valine = Register('V', "Val", "Valine", "C5H9NO");
        public static readonly AminoAcid Threonine = Register('T', "Thr", "Threonine", "C4H7NO2");
        public static readonly AminoAcid Cysteine = Register('C', "Cys", "Cysteine", "C3H5NOS");
        public static readonly AminoAcid Leucine = Register('L', "Leu", "Leucine", "C6H11NO");
        public static readonly AminoAcid Isoleucine = Register('I', "Ile", "Isoleucine", "C6H11NO");
        public static readonly AminoAcid Asparagine = Register('N', "Asn", "Asparagine", "C4H6N2O2");
        public static readonly AminoAcid AsparticAcid = Register('D', "Asp", "Aspartic acid", "C4H5NO3");
        public static readonly AminoAcid Glutamine = Register('Q', "Gln", "Glutamine", "C5H8N2O2");
        public static readonly AminoAcid Lysine = Register('K', "Lys", "Lysine", "C6H12N2O");
        public static readonly AminoAcid GlutamicAcid = Register('E', "Glu", "Glutamic acid", "C5H7NO3");
        public static readonly AminoAcid Methionine = Register('M', "Met", "Methionine", "C5H9NOS");
        public static readonly AminoAcid Histidine = Register('H', "His", "Histidine", "C6H7N3O");
        public static readonly AminoAcid Phenylalanine = Register('F', "Phe", "Phenylalanine", "C9H9NO");
        public static readonly AminoAcid Arginine = Register('R', "Arg", "Arginine", "C6H12N4O");
        public static readonly AminoAcid Tyrosine = Register('Y', "Tyr", "Tyrosine", "C9H9NO2");
        public static readonly AminoAcid Tryptophan = Register('W', "Trp", "Tryptophan", "C11H10N2O");
        public static readonly AminoAcid Selenocysteine = Register('U', "Sec", "Selenocysteine", "C3H5NOSe");
        public static readonly AminoAcid Pyrrolysine = Register('O', "Pyl", "Pyrrolysine", "C12H19N3O2");
        // Ambiguous codes take the composition of their first candidate (D, E, L).
        public static readonly AminoAcid AsparticAcidOrAsparagine = Register('B', "Asx", "Aspartic acid or asparagine", "C4H5NO3");
        public static readonly AminoAcid GlutamicAcidOrGlutamine = Register('Z', "Glx", "Glutamic acid or glutamine", "C5H7NO3");
        public static readonly AminoAcid LeucineOrIsoleucine = Register('J', "Xle", "Leucine or isoleucine", "C6H11NO");

        /// <summary>
        /// Composition and Elements end up pointing to one and the same MolecularFormula object.
        /// </summary>
        private AminoAcid(char oneLetterSymbol, string threeLetterSymbol, string name, string composition)
        {
            OneLetterSymbol = oneLetterSymbol;
            ThreeLetterSymbol = threeLetterSymbol;
            Name = name;
            Elements = new MolecularFormula(composition);
            Composition = Elements;
            // The mass is read once here and stored, so later reads of MonoisotopicMass do not go
            // back to the formula.
            MonoisotopicMass = Elements.MonoIsotopicMass;
        }

        public char OneLetterSymbol { get; private set; }

        public string ThreeLetterSymbol { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Residue formula, e.g. C3H5NO for alanine (the same formula as Elements).
        /// </summary>
        public MolecularFormula Composition { get; private set; }

        public MolecularFormula Elements { get; private set; }

        public double MonoisotopicMass { get; private set; }

        /// <summary>
        /// Looks a residue up by its one-letter code (either case); an unknown code throws.
        /// </summary>
        public static AminoAcid GetAminoAcid(char oneLetterSymbol)
        {
            // All keys are upper-case letters, so 'a' finds Alanine; a code with no entry, such as
            // 'X', falls through to the exception.
            if (_aminoAcids.TryGetValue(char.ToUpperInvariant(oneLetterSymbol), out var aminoAcid))
            {
                return aminoAcid;
            }
            throw new ArgumentException("Unknown amino acid '" + oneLetterSymbol + "'.", nameof(oneLetterSymbol));
        }

        public override string ToString()
        {
            // Because this returns only the one-letter code, concatenating the ToString results of
            // residues rebuilds a sequence string.
            return OneLetterSymbol.ToString();
        }

        private static AminoAcid Register(char oneLetterSymbol, string threeLetterSymbol, string name, string composition)
        {
            var aminoAcid = new AminoAcid(oneLetterSymbol, threeLetterSymbol, name, composition);
            // Dictionary.Add throws on a duplicate key, so two residues given the same letter make
            // type initialization fail instead of one silently replacing the other.
            _aminoAcids.Add(oneLetterSymbol, aminoAcid);
            return aminoAcid;
        }
    }
}
