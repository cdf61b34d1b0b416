namespace ObriRia.Core.Utility
{
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Extensions;
    using SelvaTor.Processing.Calculators;
    using ObriRia.Core.Domain;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Numerics;

    /// <summary>
    /// Utility class/functions for peptides and their fragments.
    /// </summary>
    public static class PeptideUtility
    {
        #region Methods

        /// <summary>
        /// Generates the fragment ion information for a given peptide. Each fragment is generated separately here.
        /// </summary>
        /// <param name="peptide">The peptide.</param>
        /// <param name="method">The method.</param>
        /// <returns></returns>
        public static IEnumerable<(int ionNumber, double ionMass)> GenerateFragmentIonMasses(
            this Peptide peptide,
            FragmentationMethod method)
        {
            return GenerateFragmentIonMasses(peptide, method, false, false);
        }

        /// <summary>
        /// Generates the fragment ion information for a given peptide. Each fragment is generated separately here.
        /// </summary>
        /// <param name="peptide">The peptide.</param>
        /// <param name="methods">The method.</param>
        /// <returns></returns>
        public static IEnumerable<(int ionNumber, double ionMass)> GenerateFragmentIonMasses(
            this Peptide peptide,
            IEnumerable<FragmentationMethod> methods)
        {
            return GenerateFragmentIonMasses(peptide, methods, false, false);
        }

        /// <summary>
        /// Generates the fragment ion information for a given peptide. Each fragment is generated separately here.
        /// </summary>
        /// <param name="peptide">The peptide.</param>
        /// <param name="method">The method of ion dissociation.</param>
        /// <param name="neutralLossWater">if set to <c>true</c> [neutral loss water].</param>
        /// <param name="neutralLossAmonia">if set to <c>true</c> [neutral loss amonia].</param>
        /// <returns></returns>
        public static IEnumerable<(int ionNumber, double ionMass)> GenerateFragmentIonMasses(
            this Peptide peptide,
            FragmentationMethod method,
            bool neutralLossWater,
            bool neutralLossAmonia)
        {
            return GenerateFragmentIonMasses(peptide, new List<FragmentationMethod> { method }, neutralLossWater, neutralLossAmonia);
        }

        /// <summary>
        /// Generates the fragment ion information for all ions of a given type.
        /// </summary>
        /// <param name="peptide">The peptide.</param>
        /// <param name="ionType">Type of the ion.</param>
        /// <returns></returns>
        public static IEnumerable<(int ionNumber, double ionMass)> GenerateFragmentIonMasses(
            this Peptide peptide,
            IonType ionType)
        {
            // The default window is 1 to the sequence length. The loops themselves never reach the
            // full length.
            return GenerateFragmentIonMasses(peptide, ionType, 1, peptide.Sequence.Length);
        }

        /// <summary>
        /// Generates the fragment ion information.
        /// </summary>
        /// <param name="peptide">The peptide.</param>
        /// <param name="methods">The methods.</param>
        /// <param name="neutralLossWater">if set to <c>true</c> [neutral loss water].</param>
        /// <param name="neutralLossAmonia">if set to <c>true</c> [neutral loss amonia].</param>
        /// <returns></returns>
        public static IEnumerable<(int ionNumber, double ionMass)> GenerateFragmentIonMasses(
            this Peptide peptide,
            IEnumerable<FragmentationMethod> methods,
            bool neutralLossWater,
            bool neutralLossAmonia)
        {
            // The ByAll set is always yielded first, whatever methods are given.
            foreach (var bYMasses in GenerateFragmentIonMasses(peptide, IonType.ByAll))
            {
                yield return bYMasses;
            }

            // The list is materialised once because it is queried several times with Contains.
            var fragmentationMethods = methods as IList<FragmentationMethod> ?? methods.ToList();

            // ETD and ECD both produce c and z ions, along with their neutral-loss variants when
            // requested.
            if (fragmentationMethods.Contains(FragmentationMethod.Etd) || fragmentationMethods.Contains(FragmentationMethod.Ecd))
            {
                foreach (var cMasses in GenerateFragmentIonMasses(peptide, IonType.C))
                {
                    yield return cMasses;
                }

                foreach (var zMasses in GenerateFragmentIonMasses(peptide, IonType.Z))
                {
                    yield return zMasses;
                }

                if (neutralLossWater)
                {
                    foreach (var cMinusH2OMasses in GenerateFragmentIonMasses(peptide, IonType.CMinusH2O))
                    {
                        yield return cMinusH2OMasses;
                    }

                    foreach (var zMinusH2OMasses in GenerateFragmentIonMasses(peptide, IonType.ZMinusH2O))
                    {
                        yield return zMinusH2OMasses;
                    }
                }

                if (neutralLossAmonia)
                {
                    foreach (var cMinusNH3Masses in GenerateFragmentIonMasses(peptide, IonType.CMinusNH3))
                    {
                        yield return cMinusNH3Masses;
                    }

                    foreach (var zMinusNH3Masses in GenerateFragmentIonMasses(peptide, IonType.ZMinusNH3))
                    {
                        yield return zMinusNH3Masses;
                    }
                }
            }

            // CID and HCD both produce y ions and b ions of length 2 or more. Neutral-loss y−H2O
            // also starts at length 2.
            if (fragmentationMethods.Contains(FragmentationMethod.Cid) || fragmentationMethods.Contains(FragmentationMethod.Hcd))
            {
                foreach (var yMasses in GenerateFragmentIonMasses(peptide, IonType.Y))
                {
                    yield return yMasses;
                }

                foreach (var bMasses in GenerateFragmentIonMasses(peptide, IonType.B, 2, peptide.Sequence.Length))
                {
                    yield return bMasses;
                }

                if (neutralLossWater)
                {
                    foreach (var yMinusH2OMasses in GenerateFragmentIonMasses(peptide, IonType.YMinusH2O, 2, peptide.Sequence.Length))
                    {
                        yield return yMinusH2OMasses;
                    }

                    foreach (var bMinusH2OMasses in GenerateFragmentIonMasses(peptide, IonType.BMinusH2O, 2, peptide.Sequence.Length))
                    {
                        yield return bMinusH2OMasses;
                    }
                }

                if (neutralLossAmonia)
                {
                    foreach (var yMinusNH3Masses in GenerateFragmentIonMasses(peptide, IonType.YMinusNH3))
                    {
                        yield return yMinusNH3Masses;
                    }

                    foreach (var bMinusNH3Masses in GenerateFragmentIonMasses(peptide, IonType.BMinusNH3, 2, peptide.Sequence.Length))
                    {
                        yield return bMinusNH3Masses;
                    }
                }
            }

            // HCD additionally yields only a2 and its neutral-loss forms (min = max = 2).
            if (fragmentationMethods.Contains(FragmentationMethod.Hcd))
            {
                foreach (var aMasses in GenerateFragmentIonMasses(peptide, IonType.A, 2, 2))
                {
                    yield return aMasses;
                }

                if (neutralLossWater)
                {
                    foreach (var aMinusH2OMasses in GenerateFragmentIonMasses(peptide, IonType.AMinusH2O, 2, 2))
                    {
                        yield return aMinusH2OMasses;
                    }
                }

                if (neutralLossAmonia)
                {
                    foreach (var aMinusNH3Masses in GenerateFragmentIonMasses(peptide, IonType.AMinusNH3, 2, 2))
                    {
                        yield return aMinusNH3Masses;
                    }
                }
            }
        }

        /// <summary>
        /// Generates the fragment ion information for all ions of a given type within a range of sizes.
        /// </summary>
        /// <param name="peptide">The peptide.</param>
        /// <param name="ionType">Type of the ion.</param>
        /// <param name="minLength">Minimum length.</param>
        /// <param name="maxLength">Maximum length.</param>
        /// <returns></returns>
        public static IEnumerable<(int ionNumber, double ionMass)> GenerateFragmentIonMasses(
            this Peptide peptide,
            IonType ionType,
            int minLength,
            int maxLength)
        {
            // Fragments are always generated at charge 1 here. The length window applies to
            // fragment residue counts, not string indices.
            var peptideSequence = peptide.Sequence;
            // Parent is yielded once, numbered 0, at charge 1, and the length window is ignored.
            if (ionType == IonType.Parent)
            {
                yield return (0, BuildParentFragmentIonMass(peptide, 1));
                yield break;
            }

            if (IonTypes.IsForwardIon(ionType))
            {
                // i is both the forward fragment length and the index of the first residue after
                // the cut. Cuts run between residue i and i+1 (1-based), so the full-length
                // fragment is never produced.
                for (var i = 1; i <= peptideSequence.Length - 1; i++)
                {
                    if (i >= minLength && i <= maxLength && i >= 1) // min of b1,y1
                    {
                        var forwardType = IonTypes.ForwardIonType(ionType);
                        // b1 is skipped even when minLength allows length 1.
                        if (forwardType == IonType.B && i == 1)
                        {
                            continue;
                        }

                        // For c ions, a cut is skipped when the residue after it is proline.
                        if (forwardType == IonType.C && peptideSequence[i] == AminoAcid.Proline.OneLetterSymbol)
                        {
                            continue;
                        }

                        yield return BuildFragmentIonMass(peptide, ionType, i, 1);
                    }
                }
            }
            else if (IonTypes.IsBackwardIon(ionType))
            {
                // i is the cut index, so the backward fragment length is Length − i. The loop runs
                // from the shortest (y1) to the longest.
                for (var i = peptideSequence.Length - 1; i >= 1; i--)
                {
                    var pepLen = peptideSequence.Length - i;
                    if (pepLen >= minLength && pepLen <= maxLength && pepLen >= 1) // min of b1,y1
                    {
                        // For z ions, a cut is skipped when the first residue of the C-terminal
                        // piece is proline. This is the same cut the c-ion rule skips.
                        if (IonTypes.BackwardIonType(ionType) == IonType.Z && peptide.Sequence[i] == AminoAcid.Proline.OneLetterSymbol)
                        {
                            continue;
                        }

                        yield return BuildFragmentIonMass(peptide, ionType, i, 1);
                    }
                }
            }
            else if (IonTypes.IsInternalIon(ionType))
            {
                // Internal fragments pair a forward cut i with a later cut right. Their length
                // here is right − i, and BuildInternalFragmentMass is given i and right as the
                // start and stop positions.
                for (var i = 1; i <= peptideSequence.Length - 1; i++)
                {
                    var forwardType = IonTypes.ForwardIonType(ionType);
                    if (forwardType == IonType.B && i == 1)
                    {
                        continue;
                    }

                    if (forwardType == IonType.C && peptideSequence[i] == AminoAcid.Proline.OneLetterSymbol)
                    {
                        continue;
                    }

                    for (var right = peptideSequence.Length - 1; right > i; right--)
                    {
                        var pepLen = right - i;
                        if (pepLen >= minLength && pepLen <= maxLength && pepLen >= 1) // min of b1,y1
                        {
                            // The proline rule for z is applied at the right cut. The continue
                            // only skips this right value.
                            if (IonTypes.BackwardIonType(ionType) == IonType.Z && peptide.Sequence[right] == AminoAcid.Proline.OneLetterSymbol)
                            {
                                continue;
                            }

                            yield return BuildInternalFragmentMass(peptide, ionType, 1, i, right);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Build the Parent Ion for the Precursor
        /// </summary>
        /// <param name="precursor"></param>
        /// <param name="z"></param>
        /// <returns></returns>
        public static double BuildParentFragmentIonMass(Peptide precursor, int z)
        {
            return GetChargedMonoIsotopicMass(precursor, z);
        }

        /// <summary>
        /// True for fragment ions that are 'forward' ions (A,B,C).
        /// </summary>
        /// <param name="ion"></param>
        /// <returns></returns>
        public static bool IsForwardIon(FragmentIon ion)
        {
            return IsForwardIon(ion.Type);
        }

        /// <summary>
        /// True for fragment ions that are 'backward' ions (x, y, z).
        /// </summary>
        /// <param name="ion"></param>
        /// <returns></returns>
        public static bool IsBackwardIon(FragmentIon ion)
        {
            return IsBackwardIon(ion.Type);
        }

        /// <summary>
        /// True for ions where Amino Acid 1 is the typical location for nterminal modification (A,B,C)... these are those 'forward' ions
        /// </summary>
        /// <param name="ionType"></param>
        /// <returns></returns>
        public static bool IsForwardIon(IonType ionType)
        {
            return IonTypes.IsForwardIon(ionType);
        }

        /// <summary>
        /// True for ions where the location of the ionic charge is at the last amino acid in the peptide (x, y, z)
        /// </summary>
        /// <param name="ionType"></param>
        /// <returns></returns>
        public static bool IsBackwardIon(IonType ionType)
        {
            return IonTypes.IsBackwardIon(ionType);
        }

        /// <summary>
        /// Build a singly cleaved fragment ion from a given peptide precursor, ion type, cleavage position, and 
        /// charge (z).
        /// </summary>
        /// <param name="pep">The precursor.</param>
        /// <param name="type">Type of ion being created.</param>
        /// <param name="cleavePos">Cleavage position.</param>
        /// <param name="z">next ionic charge</param>
        /// <returns>
        /// singly cleaved peptide fragment
        /// </returns>
        /// <remarks>
        /// Doesn't support internal ions
        /// </remarks>
        public static (int ionNumber, double ionMass) BuildFragmentIonMass(Peptide pep, IonType type, int cleavePos, int z)
        {
            // Internal types need two cut positions, so this single-cut builder throws for them.
            if (IonTypes.IsInternalIon(type))
            {
                throw new Exception("Cannot create single-cleavage fragment ion from an internal ion type");
            }

            // A parent type returns the whole-peptide m/z at the requested charge, numbered 0.
            if (IonTypes.IsParentIon(type))
            {
                return (0, BuildParentFragmentIonMass(pep, z));
            }

            string fragmentSequence;
            int aminoAcidStart;
            int aminoAcidStop;
            int ionNumber;
            if (IsForwardIon(type))
            {
                // For forward ions, cleavePos is the residue count from the N-terminus. For
                // example, cleavePos 3 on PEPTIDE gives PEP, number 3.
                fragmentSequence = pep.Sequence.Substring(0, cleavePos);
                aminoAcidStop = cleavePos;
                ionNumber = cleavePos;
                aminoAcidStart = 1;
            }
            else
            {
                // For backward ions, residues from cleavePos onward form the fragment, and the ion
                // number is negative. For example, cleavePos 4 on PEPTIDE gives IDE, number −3.
                fragmentSequence = pep.Sequence.Substring(cleavePos, pep.Sequence.Length - cleavePos);
                aminoAcidStart = cleavePos + 1;
                aminoAcidStop = pep.Sequence.Length;
                ionNumber = -1 * (pep.Sequence.Length - cleavePos);
            }

            double ionMass = 0;
            foreach (var c in fragmentSequence)
            {
                ionMass += AminoAcid.GetAminoAcid(c).MonoisotopicMass;
            }

            // Only modification sites inside the fragment's 1-based span are added.
            if (pep.ElementalModificationSites.Count > 0)
            {
                var localMods = GetFragmentModificationSites(pep, aminoAcidStart, aminoAcidStop);
                // The modification compositions are joined into one formula string before the mass
                // is computed, so each composition must be a concatenable formula fragment.
                var fragMod = new MolecularFormula(string.Join(string.Empty, localMods.Select(item => item.Item2.Composition)));
                ionMass += fragMod.MonoIsotopicMass;
            }

            // z protons and the ion-type delta are added to the neutral mass, and then the whole
            // is divided by z to give m/z.
            ionMass += (z * Element.ProtonMass) + GetFragmentTypeMolecularModification(type).MonoIsotopicMass;

            return (ionNumber, ionMass / z);
        }

        /// <summary>
        /// Build an internal fragment ion given a peptide precursor, ion type, cleavage position, and 
        /// charge (z).
        /// </summary>
        /// <param name="pep">Peptide precursor</param>
        /// <param name="type">Ion type</param>
        /// <param name="z">The next ionic charge.</param>
        /// <param name="start">The start position.</param>
        /// <param name="stop">The stop.</param>
        /// <returns>
        /// Internal fragment ion
        /// </returns>
        public static (int ionNumber, double ionMass) BuildInternalFragmentMass(Peptide pep, IonType type, int z, int start, int stop)
        {
            var fragment = BuildInternalFragment(pep, type, z, start, stop);
            // Backward internal types are reported with a negative number, matching the sign
            // convention of BuildFragmentIonMass.
            return (IonTypes.IsBackwardIon(type) ? -1 * fragment.Number : fragment.Number, fragment.MonoIsotopicMass);
        }

        /// <summary>
        /// Looks up the fragment sequence for a peptide, given
        /// some ion number/cleavage position.
        /// </summary>
        /// <param name="peptide">The peptide being cleaved.</param>
        /// <param name="n">The position to cleave at (B ions: +x, Y ions -x)</param>
        /// <returns>
        /// Fragment sequence
        /// </returns>
        public static string LookupFragmentSequence(Peptide peptide, int n)
        {
            // A positive n takes the first n residues.
            if (n > 0)
            {
                return peptide.Sequence.Substring(0, n);
            }

            // A non-positive n takes the last |n| residues. For example, n = −3 on a 7-residue
            // sequence starts at index 4 and returns 3 residues.
            var idx = peptide.Sequence.Length - Math.Abs(n);
            return peptide.Sequence.Substring(idx, peptide.Sequence.Length - idx);
        }

        /// <summary>
        /// Gets the number of amide hydrogens.
        /// </summary>
        /// <param name="sequence">The sequence.</param>
        /// <returns>
        /// number of hydrogens in this amide chain
        /// </returns>
        /// <remarks>
        /// Assumes amides are not on prolines.
        /// </remarks>
        public static int GetNumberOfAmideHydrogens(string sequence)
        {
            // A null or empty sequence has no amide hydrogens, which avoids calling Substring(1)
            // on an empty string.
            if (string.IsNullOrEmpty(sequence))
            {
                return 0;
            }

            // Each residue after the first has one amide hydrogen unless it is proline. For
            // example, PEPTIDE gives 6 − 1 = 5.
            return (sequence.Length - 1) -
                   sequence.Substring(1).Count(item => item == AminoAcid.Proline.OneLetterSymbol);
        }

        /// <summary>
        /// Gets the monoisotopic mass of a peptide.
        /// </summary>
        /// <param name="peptide">A peptide.</param>
        /// <returns>The monoisotopic mass of teh peptide</returns>
        public static double GetMonoIsotopicMass(this Peptide peptide)
        {
            if (peptide.HasModifications)
            {
                // Both site modifications and the peptide-wide ElementalModification formula are
                // summed. In this branch the latter is parsed even when it is empty.
                var mods = peptide.ElementalModificationSites.Select(item => item.Item2.Elements).ToList();
                mods.Add(new MolecularFormula(peptide.ElementalModification));
                // 18.0105633 is the monoisotopic mass of water. Residue masses lack the terminal H
                // and OH, so water is added once per intact peptide.
                var modValue = mods.Sum(mod => mod.MonoIsotopicMass) + 18.0105633;
                return GetChargedMass(GetMonoIsotopicMassFromAminoAcidSequenceUncharged(peptide.Sequence, modValue), peptide.Charge);
            }

            // An unmodified peptide takes the same path, with water as the only mass modification.
            return GetMonoIsotopicMassFromAminoAcidSequenceCharged(peptide.Sequence, peptide.Charge, 18.0105633);
        }

        /// <summary>
        /// Gets the monoisotopic mass of FragmentIon.
        /// </summary>
        /// <param name="fragmentIon">A FragmentIon.</param>
        /// <returns>
        /// The monoisotopic mass of the peptide
        /// </returns>
        public static double GetMonoIsotopicMass(this FragmentIon fragmentIon)
        {
            // The fragment's formula is its residues plus the ion-type delta from
            // GetFragmentTypeMolecularModification. For a Y ion that delta is H2O, so a y ion
            // carries the terminal water.
            var formulas = new List<MolecularFormula> { GetMolecularFormulaFromAminoAcidSequenceUncharged(fragmentIon.Sequence), GetFragmentTypeMolecularModification(fragmentIon) };
            if (fragmentIon.HasModifications)
            {
                formulas.AddRange(fragmentIon.ElementalModificationSites.Select(item => item.Item2.Elements));
                formulas.Add(new MolecularFormula(fragmentIon.ElementalModification));
            }

            // The summed neutral mass is converted to m/z at the fragment's own charge.
            return GetChargedMass(formulas.Sum(item => item.MonoIsotopicMass), fragmentIon.Charge);
        }

        /// <summary>
        /// Gets the molecular weight of a molcular formula.
        /// </summary>
        /// <param name="molecularFormulaString">The molecular formula string, EG A5H20</param>
        /// <returns>The monoizotopic mass of the molecule</returns>
        public static double GetMonoIsotopicMassFromMolecularFormula(string molecularFormulaString)
        {
            return GetMonoIsotopicMassFromMolecularFormula(molecularFormulaString, 0);
        }

        /// <summary>
        /// Gets the monomisotopic mass of a molecular formula.
        /// </summary>
        /// <param name="molecularFormula"> The molecular formula to calculate monoisotopic mass for. </param>
        /// <returns> The monomisotopic mass of a molecular formula</returns>
        public static double GetMonoIsotopicMassFromMolecularFormula(MolecularFormula molecularFormula)
        {
            if (!MolecularFormula.IsNullOrEmpty(molecularFormula))
                return GetMonoIsotopicMassFromMolecularFormula(molecularFormula, 0);
            else
                return 0.0;
        }

        /// <summary>
        /// Gets the monoizotopic mass of a molecule.
        /// </summary>
        /// <param name="molecularFormulaString">The molecular formula string, EG A5H20</param>
        /// <param name="charge">he charge of this molecule.</param>
        /// <returns>The monoizotopic mass of the molecule</returns>
        public static double GetMonoIsotopicMassFromMolecularFormula(string molecularFormulaString, int charge)
        {
            if (!string.IsNullOrEmpty(molecularFormulaString))
                return GetMonoIsotopicMassFromMolecularFormula(new MolecularFormula(molecularFormulaString), charge);
            else
                return 0.0;
        }

        /// <summary>
        /// Gets the monoizotopic mass of a molecule.
        /// </summary>
        /// <param name="molecularFormula">The molecular formula.</param>
        /// <param name="charge">he charge of this molecule.</param>
        /// <returns>The monoizotopic mass of the molecule</returns>
        public static double GetMonoIsotopicMassFromMolecularFormula(MolecularFormula molecularFormula, int charge)
        {
            var mass = molecularFormula.MonoIsotopicMass;

            // Charge 0 returns the neutral formula mass with no proton added.
            if (charge == 0)
            {
                return mass;
            }

            // For negative charges, charge·proton subtracts protons and the divisor is |charge|.
            // For example, 1000 at −2 gives (1000 − 2.01456)/2 ≈ 498.99272.
            if (charge < 0)
            {
                return ((mass + (charge * Element.ProtonMass)) / (-1 * charge));
            }

            return ((mass + (charge * Element.ProtonMass)) / charge);
        }

        /// <summary>
        /// Gets the monoizotopic mass of omolecule, assuming the sequence contains only amino acids.
        /// </summary>
        /// <param name="aminoAcidSequence">A string containing protein amino acids</param>
        /// <returns>The mono isotopic mass of the molecule (uncharged)</returns>
        private static double GetMonoIsotopicMassFromAminoAcidSequenceUncharged(string aminoAcidSequence)
        {
            return aminoAcidSequence.Sum(t => AminoAcid.GetAminoAcid(t).MonoisotopicMass);
        }

        /// <summary>
        /// Gets the monoizotopic mass of omolecule, assuming the sequence contains only amino acids.
        /// </summary>
        /// <param name="aminoAcidSequence">A string containing protein amino acids</param>
        /// <param name="massModification">Any additional mass modifications.</param>
        /// <returns>The mono isotopic mass of the molecule (uncharged)</returns>
        private static double GetMonoIsotopicMassFromAminoAcidSequenceUncharged(string aminoAcidSequence, double massModification)
        {
            return GetMonoIsotopicMassFromAminoAcidSequenceUncharged(aminoAcidSequence) + massModification;
        }

        /// <summary>
        /// Gets the monoizotopic mass of a molecule, assuming the sequence contains only amino acids.
        /// </summary>
        /// <param name="aminoAcidSequence">A string containing protein amino acids</param>
        /// <param name="charge">An ofheset to calculate the uncharged mass with</param>
        /// <param name="massModification">Any additional mass modifications.</param>
        /// <returns>The mono isotopic mass of the molecule (charged)</returns>
        public static double GetMonoIsotopicMassFromAminoAcidSequenceCharged(string aminoAcidSequence, int charge, double massModification)
        {
            var unchargedResult = aminoAcidSequence.Sum(t => AminoAcid.GetAminoAcid(t).MonoisotopicMass);

            // With charge 0, the residue sum plus the modification is returned as a neutral mass.
            if (charge == 0)
            {
                return unchargedResult + massModification;
            }

            // Same sign handling as the formula overload: protons are removed for negative charge
            // and the result is divided by the absolute charge.
            if (charge < 0)
            {
                return ((unchargedResult + massModification + (charge * Element.ProtonMass)) / (-1 * charge));
            }

            return ((unchargedResult + massModification + (charge * Element.ProtonMass)) / charge);
        }

        /// <summary>
        /// Gets the molecular formula of a peptide AFTER it has been uncharged (no protons).
        /// </summary>
        /// <param name="peptide">The peptide.</param>
        /// <returns>The full elemental composition of the molecule's neutral version.</returns>
        public static MolecularFormula GetMolecularFormulaFromPeptideUncharged(Peptide peptide)
        {
            // The peptide-wide modification is added only when its string is non-empty. Site
            // modifications are always included.
            var modification = peptide.ElementalModificationSites.Select(item => item.Item2.Elements).ToList();
            if (!string.IsNullOrEmpty(peptide.ElementalModification))
            {
                modification.Add(new MolecularFormula(peptide.ElementalModification));
            }

            // Water closes the residue chain into a full peptide. Residue formulas alone lack the
            // termini.
            modification.Add(MolecularFormula.Water);

            return GetMolecularFormulaFromAminoAcidSequenceUncharged(peptide.Sequence, modification);
        }

        /// <summary>
        /// Gets the molecular formula of a peptide BEFORE it has been uncharged (protons).
        /// </summary>
        /// <param name="peptide">The peptide.</param>
        /// <returns>The molecular formula for the peptide, including protons based on the peptide's charge.</returns>
        public static MolecularFormula GetMolecularFormulaFromPeptideCharged(Peptide peptide)
        {
            var modification = peptide.ElementalModificationSites.Select(item => item.Item2.Elements).ToList();
            if (!string.IsNullOrEmpty(peptide.ElementalModification))
            {
                modification.Add(new MolecularFormula(peptide.ElementalModification));
            }

            modification.Add(MolecularFormula.Water);

            // Adds one hydrogen per positive charge unit. A charge of 0 or less adds none.
            for (var i = 0; i < peptide.Charge; i++)
            {
                modification.Add(MolecularFormula.Hydrogen);
            }

            return GetMolecularFormulaFromAminoAcidSequenceUncharged(peptide.Sequence, MolecularFormula.Merge(modification));
        }

        /// <summary>
        /// Gets the molecular formula uncharged for a fragment ion.
        /// </summary>
        /// <param name="fragmentIon">The fragment ion.</param>
        /// <returns>The molecular formula in uncharged format for the fragment ion.</returns>
        public static MolecularFormula GetMolecularFormulaFromFragmentIonUncharged(FragmentIon fragmentIon)
        {
            // Unlike the peptide versions, the fragment versions always parse
            // ElementalModification, even when it is empty.
            var modification = fragmentIon.ElementalModificationSites.Select(item => item.Item2.Elements).ToList();
            modification.Add(new MolecularFormula(fragmentIon.ElementalModification));
            // The ion-type delta replaces the water added for whole peptides. For example, B adds
            // nothing and Y adds H2O.
            modification.Add(GetFragmentTypeMolecularModification(fragmentIon));
            return GetMolecularFormulaFromAminoAcidSequenceUncharged(fragmentIon.Sequence, MolecularFormula.Merge(modification));
        }

        /// <summary>
        /// Gets the molecular formula charged for a fragment ion.
        /// </summary>
        /// <param name="fragmentIon">The fragment ion.</param>
        /// <returns>
        /// The molecular formula charged for a fragment ion.
        /// </returns>
        public static MolecularFormula GetMolecularFormulaFromFragmentIonCharged(FragmentIon fragmentIon)
        {
            var modification = fragmentIon.ElementalModificationSites.Select(item => item.Item2.Elements).ToList();
            modification.Add(new MolecularFormula(fragmentIon.ElementalModification));
            modification.Add(GetFragmentTypeMolecularModification(fragmentIon));
            // One hydrogen is added per charge, so the returned formula string describes the
            // protonated ion.
            for (var i = 0; i < fragmentIon.Charge; i++)
            {
                modification.Add(MolecularFormula.Hydrogen);
            }

            return GetMolecularFormulaFromAminoAcidSequenceUncharged(fragmentIon.Sequence, MolecularFormula.Merge(modification));
        }

        /// <summary>
        /// Gets the fragment type molecular modification.
        /// </summary>
        /// <param name="ion">The ion.</param>
        /// <returns>MolecularFormula object representing some fragment ion type's chemical modification</returns>
        public static MolecularFormula GetFragmentTypeMolecularModification(FragmentIon ion)
        {
            // An internal ion's delta is the sum of its forward-end and backward-end deltas.
            if (IonTypes.IsInternalIon(ion.Type))
            {
                return MolecularFormula.Merge(
                    GetFragmentTypeMolecularModification(IonTypes.ForwardIon(ion.Type)),
                    GetFragmentTypeMolecularModification(IonTypes.BackwardIon(ion.Type)));
            }

            return GetFragmentTypeMolecularModification(ion.Type);
        }

        /// <summary>
        /// Gets the fragment type molecular modification.
        /// </summary>
        /// <param name="forward">The type of the forward ion.</param>
        /// <param name="backward">The type of the backward ion.</param>
        /// <returns> IonType modification</returns>
        public static MolecularFormula GetFragmentTypeMolecularModification(IonType forward, IonType backward)
        {
            return MolecularFormula.Merge(GetFragmentTypeMolecularModification(forward), GetFragmentTypeMolecularModification(backward));
        }

        /// <summary>
        /// Gets the fragment type molecular modification.
        /// </summary>
        /// <param name="type">The type of the IonType to get modification for.</param>
        /// <returns> IonType modification</returns>
        public static MolecularFormula GetFragmentTypeMolecularModification(IonType type)
        {
            if (IonTypes.IsInternalIon(type))
            {
                return GetFragmentTypeMolecularModification(IonTypes.ForwardIon(type), IonTypes.BackwardIon(type));
            }

            // Results are memoised per ion type. The lock below makes sure a single instance is
            // stored for each type even if two threads build it at once.
            if (_fragTypeModCache.ContainsKey(type))
            {
                return _fragTypeModCache[type];
            }

            // Each entry is an element count added to the bare residue sum. Negative counts remove
            // atoms. For example, A is B minus CO.
            var moleculesToCombine = new Dictionary<Element, double>();
            switch (type)
            {
                case IonType.A:
                {
                    moleculesToCombine.Add(Element.Carbon, -1.0);
                    moleculesToCombine.Add(Element.Oxygen, -1.0);
                    break;
                }

                // B ions are the bare residue sum, so their delta is empty.
                case IonType.B:
                {
                    break;
                }

                case IonType.C:
                {
                    moleculesToCombine.Add(Element.Nitrogen, 1.0);
                    moleculesToCombine.Add(Element.Hydrogen, 3.0);
                    break;
                }

                case IonType.AMinusH2O:
                {
                    moleculesToCombine.Add(Element.Carbon, -1.0);
                    moleculesToCombine.Add(Element.Oxygen, -2.0);
                    moleculesToCombine.Add(Element.Hydrogen, -2.0);
                    break;
                }

                case IonType.BMinusH2O:
                {
                    moleculesToCombine.Add(Element.Oxygen, -1.0);
                    moleculesToCombine.Add(Element.Hydrogen, -2.0);
                    break;
                }

                case IonType.CMinusH2O:
                {
                    moleculesToCombine.Add(Element.Nitrogen, 1.0);
                    moleculesToCombine.Add(Element.Hydrogen, 1.0);
                    moleculesToCombine.Add(Element.Oxygen, -1.0);
                    break;
                }

                case IonType.AMinusNH3:
                {
                    moleculesToCombine.Add(Element.Carbon, -1.0);
                    moleculesToCombine.Add(Element.Oxygen, -1.0);
                    moleculesToCombine.Add(Element.Nitrogen, -1.0);
                    moleculesToCombine.Add(Element.Hydrogen, -3.0);
                    break;
                }

                case IonType.BMinusNH3:
                {
                    moleculesToCombine.Add(Element.Nitrogen, -1.0);
                    moleculesToCombine.Add(Element.Hydrogen, -3.0);
                    break;
                }

                case IonType.X:
                {
                    moleculesToCombine.Add(Element.Carbon, 1.0);
                    moleculesToCombine.Add(Element.Oxygen, 2.0);
                    break;
                }

                // Y ions gain H2O relative to the bare residue sum.
                case IonType.Y:
                {
                    moleculesToCombine.Add(Element.Hydrogen, 2.0);
                    moleculesToCombine.Add(Element.Oxygen, 1.0);
                    break;
                }

                case IonType.XMinusH2O:
                {
                    moleculesToCombine.Add(Element.Carbon, 1.0);
                    moleculesToCombine.Add(Element.Oxygen, 1.0);
                    moleculesToCombine.Add(Element.Hydrogen, -2.0);
                    break;
                }

                case IonType.XMinusNH3:
                {
                    moleculesToCombine.Add(Element.Carbon, 1.0);
                    moleculesToCombine.Add(Element.Oxygen, 2.0);
                    moleculesToCombine.Add(Element.Nitrogen, -1.0);
                    moleculesToCombine.Add(Element.Hydrogen, -3.0);
                    break;
                }

                case IonType.Z:
                {
                    moleculesToCombine.Add(Element.Oxygen, 1.0);
                    moleculesToCombine.Add(Element.Nitrogen, -1.0);
                    break;
                }

                case IonType.ZMinusH2O:
                {
                    moleculesToCombine.Add(Element.Nitrogen, -1.0);
                    moleculesToCombine.Add(Element.Hydrogen, -2.0);
                    break;
                }

                // YMinusH2O cancels the +H2O of Y, leaving an empty delta.
                case IonType.YMinusH2O:
                {
                    break;
                }

                case IonType.YMinusNH3:
                {
                    moleculesToCombine.Add(Element.Oxygen, 1.0);
                    moleculesToCombine.Add(Element.Nitrogen, -1.0);
                    moleculesToCombine.Add(Element.Hydrogen, -1.0);
                    break;
                }

                case IonType.ZMinusNH3:
                {
                    moleculesToCombine.Add(Element.Oxygen, 1.0);
                    moleculesToCombine.Add(Element.Nitrogen, -2.0);
                    moleculesToCombine.Add(Element.Hydrogen, -3.0);
                    break;
                }

                // The parent delta is H2O, the same as Y, because an intact peptide carries both
                // termini.
                case IonType.Parent:
                {
                    moleculesToCombine.Add(Element.Hydrogen, 2.0);
                    moleculesToCombine.Add(Element.Oxygen, 1.0);
                    break;
                }
            }

            var mf = new MolecularFormula(moleculesToCombine);
            // This re-checks under the lock, so a formula built concurrently by another thread
            // wins and both callers return the same instance.
            lock (_fragTypeModCache)
            {
                if (_fragTypeModCache.ContainsKey(type))
                {
                    return _fragTypeModCache[type];
                }

                _fragTypeModCache.Add(type, mf);
            }

            return mf;
        }

        /// <summary>
        /// Gets the modification required for the (probably) complementary ion type, 
        /// to the one currently described.
        /// </summary>
        /// <param name="t">current fragmentiontype</param>
        /// <param name="number">The 1-based number of the amino acid defining the boundary for the current fragmentiontype</param>
        /// <param name="HCD">is hcd</param>
        /// <returns>The molecule difference from the original fragmentiontype</returns>
        public static MolecularFormula GetComplementaryFragmentModification(IonType t, int number, bool HCD = false)
        {
            // An internal ion's complement is the sum of the complements of its two ends.
            if (IonTypes.IsInternalIon(t))
            {
                return GetComplementaryFragmentModification(IonTypes.ForwardIon(t), number, HCD) +
                       GetComplementaryFragmentModification(IonTypes.BackwardIon(t), number, HCD);
            }

            var stdType = t;
            // The ion type is reduced to its plain forward or backward type, so neutral-loss
            // variants map to the same complement as their base type.
            stdType = IonTypes.IsForwardIon(t) ? IonTypes.ForwardIon(t) : IonTypes.BackwardIon(t);

            switch (stdType)
            {
                case IonType.A:
                {
                    // Under HCD, a2 is paired with the Y delta instead of the X delta.
                    if (number == 2 && HCD)
                    {
                        return GetFragmentTypeMolecularModification(IonType.Y);
                    }

                    return GetFragmentTypeMolecularModification(IonType.X);
                }

                case IonType.B:
                {
                    return GetFragmentTypeMolecularModification(IonType.Y);
                }

                case IonType.C:
                {
                    return GetFragmentTypeMolecularModification(IonType.Z);
                }

                case IonType.X:
                {
                    return GetFragmentTypeMolecularModification(IonType.A);
                }

                case IonType.Y:
                {
                    // y1 (number below 2) has no b complement under this rule, so the result is
                    // empty.
                    if (number < 2)
                    {
                        return MolecularFormula.Empty;
                    }

                    return GetFragmentTypeMolecularModification(IonType.B);
                }

                case IonType.Z:
                {
                    return GetFragmentTypeMolecularModification(IonType.C);
                }

                default:
                {
                    return MolecularFormula.Empty;
                }
            }
        }

        /// <summary>
        /// Returns the molecuarl formula for an amino acid sequence, assumed to contain no protons or hydroxylation.
        /// </summary>
        /// <param name="aminoAcidSequence"></param>
        /// <returns></returns>
        public static MolecularFormula GetMolecularFormulaFromAminoAcidSequenceUncharged(string aminoAcidSequence)
        {
            return GetMolecularFormulaFromAminoAcidSequenceUncharged(aminoAcidSequence, MolecularFormula.Empty);
        }

        /// <summary>
        /// Returns the molecuarl formula for an amino acid sequence, assumed to contain no protons or hydroxylation.
        /// </summary>
        /// <param name="aminoAcidSequence"></param>
        /// <param name="modification"></param>
        /// <returns></returns>
        public static MolecularFormula GetMolecularFormulaFromAminoAcidSequenceUncharged(string aminoAcidSequence, string modification)
        {
            return GetMolecularFormulaFromAminoAcidSequenceUncharged(aminoAcidSequence, new MolecularFormula(modification));
        }

        /// <summary>
        /// Returns the molecuarl formula for an amino acid sequence, assumed to contain no protons or hydroxylation.
        /// </summary>
        /// <param name="aminoAcidSequence"></param>
        /// <param name="modification"></param>
        /// <returns></returns>
        public static MolecularFormula GetMolecularFormulaFromAminoAcidSequenceUncharged(string aminoAcidSequence, MolecularFormula modification)
        {
            return GetMolecularFormulaFromAminoAcidSequenceUncharged(aminoAcidSequence, new List<MolecularFormula> { modification });
        }

        /// <summary>
        /// Returns the molecuarl formula for an amino acid sequence, assumed to contain no protons or hydroxylation.
        /// </summary>
        /// <param name="aminoAcidSequence"></param>
        /// <param name="modifications">A list/IEnumerable of modifications to add</param>
        /// <returns></returns>
        public static MolecularFormula GetMolecularFormulaFromAminoAcidSequenceUncharged(string aminoAcidSequence, IEnumerable<MolecularFormula> modifications)
        {
            var molFormulaList = aminoAcidSequence.Select(aminoAcid => AminoAcid.GetAminoAcid(aminoAcid).Elements).ToList();
            molFormulaList.AddRange(modifications);
            return MolecularFormula.Merge(molFormulaList);
        }


        /// <summary>
        /// Gets the monoisotopic mass of a molecule.
        /// </summary>
        /// <param name="chargedMass">The mass/charge value.</param>
        /// <param name="charge">The current charge state</param>
        /// <returns>The neutral version of a charged monoisotpic mass value</returns>
        public static double GetUnchargedMass(double chargedMass, int charge)
        {
            double c = charge;

            // This is the inverse of GetChargedMass: m/z·z − z·proton. For example, 501.00728 at
            // charge 2 gives back about 1000. A charge of 0 means the mass is already neutral.
            if (charge == 0)
            {
                return chargedMass;
            }

            return chargedMass * c - (c * Element.ProtonMass);
        }

        /// <summary>
        /// Gets the mass/charge of a neutral molecule at a given charge.
        /// </summary>
        /// <param name="unchargedMass">The neutral mass of a molecule.</param>
        /// <param name="desiredCharge">the target/new charge of the molecule</param>
        /// <returns>The charged version of some monoisotopic mass</returns>
        public static double GetChargedMass(double unchargedMass, int desiredCharge)
        {
            // Charge 0 is treated as "already neutral" and returned unchanged, which avoids
            // dividing by zero.
            if (desiredCharge == 0)
            {
                return unchargedMass;
            }

            double c = desiredCharge;
            // Example: 1000 neutral at charge 2 gives (1000 + 2·1.00728)/2 ≈ 501.00728.
            var chargedMass = (unchargedMass + (c * Element.ProtonMass)) / c;
            return chargedMass;
        }

        /// <summary>
        /// Recompute the charged mass from a different charge.
        /// </summary>
        /// <param name="chargedMass"></param>
        /// <param name="currentCharge"></param>
        /// <param name="desiredCharge"></param>
        /// <returns></returns>
        public static double GetChargedMassFromDifferentCharge(double chargedMass, int currentCharge, int desiredCharge)
        {
            // Equal charges return the input as is, so no rounding is introduced by converting to
            // neutral and back.
            if (currentCharge != desiredCharge)
            {
                // Goes through the neutral mass. For example, 501.00728 at z=2 becomes 1000
                // neutral, which at z=1 is about 1001.00728.
                return GetChargedMass(GetUnchargedMass(chargedMass, currentCharge), desiredCharge);
            }
            else
            {
                return chargedMass;
            }
        }

        /// <summary>
        /// Recompute the charged masses from different charges.
        /// </summary>
        /// <param name="MZcurrent"></param>
        /// <param name="Zcurrent"></param>
        /// <param name="Ztarget"></param>
        /// <returns></returns>
        public static double[] GetChargedMassesFromDifferentCharge(double[] MZcurrent, double[] Zcurrent, double[] Ztarget)
        {
            return GetChargedMonoIsotopicMass(GetUnchargedMonoIsotopicMass(MZcurrent, Zcurrent), Ztarget);
        }

        public static double[] GetChargedMassesFromDifferentCharge(double[] MZcurrent, double Zcurrent, double Ztarget)
        {
            return GetChargedMonoIsotopicMass(GetUnchargedMonoIsotopicMass(MZcurrent, Zcurrent), Ztarget);
        }

        public static double[] GetChargedMassesFromDifferentCharge(double MZcurrent, double[] Zcurrent, double[] Ztarget)
        {
            return GetChargedMonoIsotopicMass(GetUnchargedMonoIsotopicMass(MZcurrent, Zcurrent), Ztarget);
        }

        /// <summary>
        /// Gets the monoisotopic mass of a molecule.
        /// </summary>
        /// <param name="molecule">A molecule.</param>
        /// <returns>The monosiotopic mass of the molecule</returns>
        public static double GetUnchargedMonoIsotopicMass(Molecule molecule)
        {
            int c = molecule.Charge;
            // An uncharged molecule's stored mass is already neutral. Otherwise the stored value
            // is taken as m/z and multiplied back out.
            if (c == 0)
            {
                return molecule.MonoIsotopicMass;
            }

            return (molecule.MonoIsotopicMass * c) - (c * Element.ProtonMass);
        }

        /// <summary>
        /// Gets the mass/charge of a neveral molecule at a given charge.
        /// </summary>
        /// <param name="MZ">The neutral mass of a molecule.</param>
        /// <param name="z">the target/new charge of the molecule</param>
        /// <returns>The charged version of some monoisotopic mass</returns>
        public static double[] GetUnchargedMonoIsotopicMass(double[] MZ, double z)
        {
            var i = 0;
            var vChargedMasses = new double[MZ.Length];
            // Vectors are used only when there are more elements than one vector holds.
            // ProtonMassArray has 8 entries, so Vector<double>.Count must not exceed 8 or the
            // vector constructor reads past it.
            if (Vector.IsHardwareAccelerated && MZ.Length > Vector<double>.Count)
            {
                var len = Vector<double>.Count;
                var protonVector = new Vector<double>(ProtonMassArray);
                // The bound is strict, so at least the last element always falls to the scalar
                // tail loop below. With Count 4 and length 9, indices 0–3 and 4–7 are vectorised
                // and 8 is scalar.
                for (; i < MZ.Length - len; i += len)
                {
                    var mzVector = new Vector<double>(MZ, i);
                    var zVector = new Vector<double>(z);
                    (mzVector * zVector - zVector * protonVector).CopyTo(vChargedMasses, i);
                }
            }

            // The scalar tail finishes what the vector loop left. It is also the whole loop when
            // hardware acceleration is off, and both paths compute m·z − z·proton.
            for (; i < MZ.Length; i++)
            {
                vChargedMasses[i] = (MZ[i] * z) - (z * Element.ProtonMass);
            }

            return vChargedMasses;
        }

        /// <summary>
        /// Gets the mass/charge of a neveral molecule at a given charge.
        /// </summary>
        /// <param name="MZ">The neutral mass of a molecule.</param>
        /// <param name="Z">the target/new charge of the molecule</param>
        /// <returns>The charged version of some monoisotopic mass</returns>
        public static double[] GetUnchargedMonoIsotopicMass(double[] MZ, double[] Z)
        {
            // MZ and Z are read pairwise by index, so differing lengths are rejected before any
            // element is read.
            if (MZ.Length != Z.Length)
                throw new ArgumentException("MZ and Z arrays are different sizes. Uncharged mass calculation cannot proceed.");

            var i = 0;
            var vChargedMasses = new double[MZ.Length];

            // Same vector/tail split as the single-charge overload. Here the charge vector is
            // loaded from Z at the same offset as MZ.
            if (Vector.IsHardwareAccelerated && MZ.Length > Vector<double>.Count)
            {
                var len = Vector<double>.Count;
                var protonVector = new Vector<double>(ProtonMassArray);
                for (; i < MZ.Length - len; i += len)
                {
                    var mzVector = new Vector<double>(MZ, i);
                    var zVector = new Vector<double>(Z, i);
                    (mzVector * zVector - zVector * protonVector).CopyTo(vChargedMasses, i);
                }
            }

            for (; i < MZ.Length; i++)
            {
                vChargedMasses[i] = (MZ[i] * Z[i]) - (Z[i] * Element.ProtonMass);
            }

            return vChargedMasses;
        }

        /// <summary>
        /// Gets the mass/charge of a neveral molecule at a given charge.
        /// </summary>
        /// <param name="MZ">The neutral mass of a molecule.</param>
        /// <param name="Z">the target/new charge of the molecule</param>
        /// <returns>The charged version of some monoisotopic mass</returns>
        public static double[] GetUnchargedMonoIsotopicMass(double MZ, double[] Z)
        {
            var i = 0;
            var vChargedMasses = new double[Z.Length];

            // The mass is broadcast across the vector and the charges are taken from Z. The scalar
            // loop handles the remainder and short arrays.
            if (Vector.IsHardwareAccelerated && Z.Length > Vector<double>.Count)
            {
                var len = Vector<double>.Count;
                var protonVector = new Vector<double>(ProtonMassArray);
                for (; i < Z.Length - len; i += len)
                {
                    var mzVector = new Vector<double>(MZ);
                    var zVector = new Vector<double>(Z, i);
                    (mzVector * zVector - zVector * protonVector).CopyTo(vChargedMasses, i);
                }
            }

            for (; i < Z.Length; i++)
            {
                vChargedMasses[i] = (MZ * Z[i]) - (Z[i] * Element.ProtonMass);
            }

            return vChargedMasses;
        }

        /// <summary>
        /// Gets the charged monoisotopic mass of a molecule.
        /// </summary>
        /// <param name="molecule">A molecule.</param>
        /// <param name="desiredCharge">A desired charge</param>
        /// <returns>The monosiotopic mass of the molecule</returns>
        public static double GetChargedMonoIsotopicMass(Molecule molecule, int desiredCharge)
        {
            var unchargedResult = GetUnchargedMonoIsotopicMass(molecule);
            // There is no zero-charge guard here. desiredCharge must be non-zero, because it is
            // the divisor.
            var neutralMass = (unchargedResult + (desiredCharge * Element.ProtonMass)) / desiredCharge;
            return neutralMass;
        }

        /// <summary>
        /// Gets the mass/charge of a neveral molecule at a given charge.
        /// </summary>
        /// <param name="Mass">The neutral mass of a molecule.</param>
        /// <param name="z">the target/new charge of the molecule</param>
        /// <returns>The charged version of some monoisotopic mass</returns>
        public static double[] GetChargedMonoIsotopicMass(double[] Mass, double z)
        {
            var i = 0;
            var vChargedMasses = new double[Mass.Length];
            // Converts neutral mass to m/z as (M + z·proton)/z. For example, M = 1000 and z = 2
            // give about 501.00728.
            if (Vector.IsHardwareAccelerated && Mass.Length > Vector<double>.Count)
            {
                var len = Vector<double>.Count;
                var protonVector = new Vector<double>(ProtonMassArray);
                for (; i < Mass.Length - len; i += len)
                {
                    var mzVector = new Vector<double>(Mass, i);
                    var zVector = new Vector<double>(z);
                    ((mzVector + zVector * protonVector) / zVector).CopyTo(vChargedMasses, i);
                }
            }

            for (; i < Mass.Length; i++)
            {
                vChargedMasses[i] = (Mass[i] + (z * Element.ProtonMass)) / z;
            }

            return vChargedMasses;
        }

        /// <summary>
        /// Gets the mass/charge of a neveral molecule at a given charge.
        /// </summary>
        /// <param name="Mass">The neutral mass of a molecule.</param>
        /// <param name="Z">the target/new charge of the molecule</param>
        /// <returns>The charged version of some monoisotopic mass</returns>
        public static double[] GetChargedMonoIsotopicMass(double[] Mass, double[] Z)
        {
            // Mass and Z must pair by index, so a length mismatch throws before allocation.
            if (Mass.Length != Z.Length)
                throw new ArgumentException("MZ and Z arrays are different sizes. Uncharged mass calculation cannot proceed.");

            var i = 0;
            var vChargedMasses = new double[Mass.Length];
            if (Vector.IsHardwareAccelerated && Mass.Length > Vector<double>.Count)
            {
                var len = Vector<double>.Count;
                var protonVector = new Vector<double>(ProtonMassArray);
                for (; i < Mass.Length - len; i += len)
                {
                    var mzVector = new Vector<double>(Mass, i);
                    var zVector = new Vector<double>(Z, i);
                    ((mzVector + zVector * protonVector) / zVector).CopyTo(vChargedMasses, i);
                }
            }

            for (; i < Mass.Length; i++)
            {
                vChargedMasses[i] = (Mass[i] + (Z[i] * Element.ProtonMass)) / Z[i];
            }

            return vChargedMasses;
        }

        /// <summary>
        /// Gets the mass/charge of a neveral molecule at a given charge.
        /// </summary>
        /// <param name="mz">The neutral mass of a molecule.</param>
        /// <param name="Z">the target/new charge of theslike molecule</param>
        /// <returns>The charged version of some monoisotopic mass</returns>
        public static double[] GetChargedMonoIsotopicMass(double mz, double[] Z)
        {
            var i = 0;
            var vChargedMasses = new double[Z.Length];

            // There is no length guard here. When Z is shorter than one vector, Z.Length − len is
            // negative, the vector loop does not run, and everything is computed in the scalar
            // loop.
            if (Vector.IsHardwareAccelerated)
            {
                var len = Vector<double>.Count;
                var protonVector = new Vector<double>(ProtonMassArray);
                // The strict bound leaves the last element or elements to the scalar loop, as in
                // the other overloads.
                for (; i < Z.Length - len; i += len)
                {
                    var mzVector = new Vector<double>(mz);
                    var zVector = new Vector<double>(Z, i);
                    ((mzVector + zVector * protonVector) / zVector).CopyTo(vChargedMasses, i);
                }
            }

            for (; i < Z.Length; i++)
            {
                vChargedMasses[i] = (mz + (Z[i] * Element.ProtonMass)) / Z[i];
            }

            return vChargedMasses;
        }

        /// <summary>
        /// Gets the fragment ions of the given type for this peptide
        /// </summary>
        /// <param name="peptide">The peptide</param>
        /// <param name="method">The method</param>
        /// <returns></returns>
        public static IEnumerable<FragmentIon> GenerateFragmentIons(this Peptide peptide, FragmentationMethod method)
        {
            return GenerateFragmentIons(peptide, method, false, false);
        }

        /// <summary>
        /// Gets the fragment ions of the given type for this peptide
        /// </summary>
        /// <param name="peptide">The peptide</param>
        /// <param name="method">The method</param>
        /// <param name="neutralLossWater">if true, calculates an additional set of ions that has undergone a water neutral loss.</param>
        /// <param name="neutralLossAmonia">if true, calculates an additional set of ions that has undergone a NH3 neutral loss.</param>
        /// <returns></returns>
        public static IEnumerable<FragmentIon> GenerateFragmentIons(this Peptide peptide, FragmentationMethod method, bool neutralLossWater, bool neutralLossAmonia = false)
        {
            return GenerateFragmentIons(peptide, new List<FragmentationMethod> { method }, neutralLossWater, neutralLossAmonia);
        }

        /// <summary>
        /// Gets the fragment ions for this peptide according to the given methods.
        /// </summary>
        /// <param name="peptide">The peptide</param>
        /// <param name="methods">The methods</param>
        /// <returns></returns>
        public static IEnumerable<FragmentIon> GenerateFragmentIons(this Peptide peptide, IEnumerable<FragmentationMethod> methods)
        {
            return GenerateFragmentIons(peptide, methods, false, false);
        }

        /// <summary>
        /// Gets the requested internal ion types according to the fragmentation methods.
        /// </summary>
        /// <param name="fragmentationMethods"></param>
        /// <returns></returns>
        public static IEnumerable<IonType> GetInternalFragmentIonTypes(IEnumerable<FragmentationMethod> fragmentationMethods)
        {
            foreach (var method in fragmentationMethods)
            {
                switch (method)
                {
                    case FragmentationMethod.Cid:
                    case FragmentationMethod.Ethcd:
                    case FragmentationMethod.ThermoEcd:
                        // Internal types are expressed as flag combinations of a forward and a
                        // backward ion type.
                        yield return IonType.B | IonType.Y;
                        break;

                    case FragmentationMethod.Hcd:
                        yield return IonType.A | IonType.Y;
                        yield return IonType.B | IonType.Y;
                        break;

                    case FragmentationMethod.Etd:
                    case FragmentationMethod.Ecd:
                        yield return IonType.A | IonType.B | IonType.X | IonType.Y;
                        break;
                }
            }
        }

        /// <summary>
        /// Gets the ion types to be quantitated, according to the experimental or scan method types
        /// </summary>
        /// <param name="fragmentationMethods"></param>
        /// <returns></returns>
        public static IEnumerable<IonType> GetIonTypes(IEnumerable<FragmentationMethod> fragmentationMethods)
        {
            foreach (var method in fragmentationMethods)
            {
                switch (method)
                {
                    case FragmentationMethod.Hcd:
                        yield return IonType.A;
                        yield return IonType.B;
                        yield return IonType.Y;
                        break;

                    case FragmentationMethod.Cid:
                    case FragmentationMethod.Ethcd:
                    case FragmentationMethod.ThermoEcd:
                        yield return IonType.B;
                        yield return IonType.Y;
                        break;

                    case FragmentationMethod.Etd:
                    case FragmentationMethod.Ecd:
                        yield return IonType.C;
                        yield return IonType.Z;
                        break;
                }
            }
        }

        /// <summary>
        /// Generates the fragment ions.
        /// </summary>
        /// <param name="peptide">The peptide.</param>
        /// <param name="methods">The methods.</param>
        /// <param name="neutralLossWater">if set to <c>true</c> [neutral loss water].</param>
        /// <param name="neutralLossAmonia">if set to <c>true</c> [neutral loss amonia].</param>
        /// <returns></returns>
        public static IEnumerable<FragmentIon> GenerateFragmentIons(this Peptide peptide, IEnumerable<FragmentationMethod> methods, bool neutralLossWater, bool neutralLossAmonia = false)
        {
            // The FragmentIon version yields in the same order as the mass-only version, starting
            // with ByAll.
            foreach (var bYMasses in GenerateFragmentIons(peptide, IonType.ByAll))
            {
                yield return bYMasses;
            }

            var fragmentationMethods = methods as IList<FragmentationMethod> ?? methods.ToList();

            if (fragmentationMethods.Contains(FragmentationMethod.Etd) || fragmentationMethods.Contains(FragmentationMethod.Ecd))
            {
                foreach (var cMasses in GenerateFragmentIons(peptide, IonType.C))
                {
                    yield return cMasses;
                }

                foreach (var zMasses in GenerateFragmentIons(peptide, IonType.Z))
                {
                    yield return zMasses;
                }

                if (neutralLossWater)
                {
                    foreach (var cMinusH2OMasses in GenerateFragmentIons(peptide, IonType.CMinusH2O))
                    {
                        yield return cMinusH2OMasses;
                    }

                    foreach (var zMinusH2OMasses in GenerateFragmentIons(peptide, IonType.ZMinusH2O))
                    {
                        yield return zMinusH2OMasses;
                    }
                }

                if (neutralLossAmonia)
                {
                    foreach (var cMinusNH3Masses in GenerateFragmentIons(peptide, IonType.CMinusNH3))
                    {
                        yield return cMinusNH3Masses;
                    }

                    foreach (var zMinusNH3Masses in GenerateFragmentIons(peptide, IonType.ZMinusNH3))
                    {
                        yield return zMinusNH3Masses;
                    }
                }
            }

            if (fragmentationMethods.Contains(FragmentationMethod.Cid) || fragmentationMethods.Contains(FragmentationMethod.Hcd))
            {
                foreach (var yMasses in GenerateFragmentIons(peptide, IonType.Y))
                {
                    yield return yMasses;
                }

                foreach (var bMasses in GenerateFragmentIons(peptide, IonType.B, 2, peptide.Sequence.Length))
                {
                    yield return bMasses;
                }

                if (neutralLossWater)
                {
                    foreach (var yMinusH2OMasses in GenerateFragmentIons(peptide, IonType.YMinusH2O, 2, peptide.Sequence.Length))
                    {
                        yield return yMinusH2OMasses;
                    }

                    foreach (var bMinusH2OMasses in GenerateFragmentIons(peptide, IonType.BMinusH2O, 2, peptide.Sequence.Length))
                    {
                        yield return bMinusH2OMasses;
                    }
                }

                if (neutralLossAmonia)
                {
                    foreach (var yMinusNH3Masses in GenerateFragmentIons(peptide, IonType.YMinusNH3))
                    {
                        yield return yMinusNH3Masses;
                    }

                    foreach (var bMinusNH3Masses in GenerateFragmentIons(peptide, IonType.BMinusNH3, 2, peptide.Sequence.Length))
                    {
                        yield return bMinusNH3Masses;
                    }
                }
            }

            if (fragmentationMethods.Contains(FragmentationMethod.Hcd))
            {
                foreach (var aMasses in GenerateFragmentIons(peptide, IonType.A, 2, 2))
                {
                    yield return aMasses;
                }

                if (neutralLossWater)
                {
                    foreach (var aMinusH2OMasses in GenerateFragmentIons(peptide, IonType.AMinusH2O, 2, 2))
                    {
                        yield return aMinusH2OMasses;
                    }
                }

                if (neutralLossAmonia)
                {
                    foreach (var aMinusNH3Masses in GenerateFragmentIons(peptide, IonType.AMinusNH3, 2, 2))
                    {
                        yield return aMinusNH3Masses;
                    }
                }
            }
        }

        /// <summary>
        /// Generates the fragment ions.
        /// </summary>
        /// <param name="peptide">The peptide.</param>
        /// <param name="ionType">Type of the ion.</param>
        /// <returns>An enumerable collection of fragment ions.</returns>
        public static IEnumerable<FragmentIon> GenerateFragmentIons(this Peptide peptide, IonType ionType)
        {
            return GenerateFragmentIons(peptide, ionType, 1, peptide.Sequence.Length);
        }

        /// <summary>
        /// Generates the fragment ions.
        /// </summary>
        /// <param name="peptide">The peptide.</param>
        /// <param name="ionType">Type of the ion.</param>
        /// <param name="minLength">Minimum length.</param>
        /// <param name="maxLength">Maximum length.</param>
        /// <returns>An enumerable collection of fragment ions.</returns>
        public static IEnumerable<FragmentIon> GenerateFragmentIons(this Peptide peptide, IonType ionType, int minLength, int maxLength)
        {
            var peptideSequence = peptide.Sequence;
            if (ionType == IonType.Parent)
            {
                yield return BuildParentFragmentIon(peptide, 1);
                yield break;
            }

            if (IonTypes.IsForwardIon(ionType))
            {
                for (var i = 1; i <= peptideSequence.Length - 1; i++)
                {
                    if (i >= minLength && i <= maxLength && i >= 1) // min of b1,y1
                    {
                        var forwardType = IonTypes.ForwardIonType(ionType);
                        if (forwardType == IonType.B && i == 1)
                        {
                            continue;
                        }

                        if (forwardType == IonType.C && peptideSequence[i] == AminoAcid.Proline.OneLetterSymbol)
                        {
                            continue;
                        }

                        yield return BuildFragmentIon(peptide, ionType, i, 1);
                    }
                }
            }
            else if (IonTypes.IsBackwardIon(ionType))
            {
                for (var i = peptideSequence.Length - 1; i >= 1; i--)
                {
                    var pepLen = peptideSequence.Length - i;
                    if (pepLen >= minLength && pepLen <= maxLength && pepLen >= 1) // min of b1,y1
                    {
                        if (IonTypes.BackwardIonType(ionType) == IonType.Z && peptide.Sequence[i] == AminoAcid.Proline.OneLetterSymbol)
                        {
                            continue;
                        }

                        yield return BuildFragmentIon(peptide, ionType, i, 1);
                    }
                }
            }
            else if (IonTypes.IsInternalIon(ionType))
            {
                // Here internal fragments span residues i to right inclusive, so a single-residue
                // fragment (right == i) is possible. right stops before the last index.
                for (var i = 1; i < peptideSequence.Length - 1; i++)
                {
                    var forwardType = IonTypes.ForwardIonType(ionType);
                    if (forwardType == IonType.B && i == 1)
                    {
                        continue;
                    }

                    if (forwardType == IonType.C && peptideSequence[i] == AminoAcid.Proline.OneLetterSymbol)
                    {
                        continue;
                    }

                    for (var right = i; right < peptideSequence.Length - 1; right++)
                    {
                        // The fragment length counts both ends. For example, i = 2 and right = 4
                        // give 3 residues.
                        var pepLen = 1 + (right - i);
                        if (pepLen >= minLength && pepLen <= maxLength && pepLen >= 1) // min of b1,y1
                        {
                            if (IonTypes.BackwardIonType(ionType) == IonType.Z && peptide.Sequence[right] == AminoAcid.Proline.OneLetterSymbol)
                            {
                                continue;
                            }

                            var frag = BuildInternalFragment(peptide, ionType, 1, i, right);
                            // Only non-null results are yielded.
                            if (frag is FragmentIon fragIon)
                            {
                                yield return fragIon;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Build the Parent Ion for the Precursor
        /// </summary>
        /// <param name="precursor"></param>
        /// <param name="z"></param>
        /// <returns></returns>
        public static FragmentIon BuildParentFragmentIon(Peptide precursor, int z)
        {
            // The parent fragment shares the precursor's modification site list. It is not copied.
            var frag = new FragmentIon(precursor)
            {
                Precursor = precursor,
                Sequence = precursor.Sequence,
                Charge = z,
                Type = IonType.Parent,
                Number = 0,
                AminoAcidStart = 0,
                AminoAcidStop = precursor.Sequence.Length - 1,
                ElementalModificationSites = precursor.ElementalModificationSites
            };

            // The mass is taken from the charged formula, which includes the added hydrogens. It
            // is not divided by the charge.
            var elems = GetMolecularFormulaFromFragmentIonCharged(frag);
            frag.ElementalComposition = elems.MolecularFormulaString;
            frag.MonoIsotopicMass = elems.MonoIsotopicMass;

            return frag;
        }

        /// <summary>
        /// Build a singly cleaved fragment ion from a given peptide precursor, ion type, cleavage position, and 
        /// charge (z).
        /// </summary>
        /// <param name="pep">The precursor.</param>
        /// <param name="type">Type of ion being created.</param>
        /// <param name="cleavePos">Cleavage position.</param>
        /// <param name="z">next ionic charge</param>
        /// <returns>
        /// singly cleaved peptide fragment
        /// </returns>
        /// <remarks>
        /// Doesn't support internal ions
        /// </remarks>
        public static FragmentIon BuildFragmentIon(Peptide pep, IonType type, int cleavePos, int z)
        {
            if (IonTypes.IsInternalIon(type))
            {
                throw new Exception("Cannot create single-cleavage fragment ion from an internal ion type");
            }

            if (IonTypes.IsParentIon(type))
            {
                return BuildParentFragmentIon(pep, z);
            }

            string fragmentSequence;
            int aminoAcidStart;
            int aminoAcidStop;
            int ionNumber;
            if (IsForwardIon(type))
            {
                fragmentSequence = pep.Sequence.Substring(0, cleavePos);
                aminoAcidStop = cleavePos;
                ionNumber = cleavePos;
                aminoAcidStart = 1;
            }
            else
            {
                fragmentSequence = pep.Sequence.Substring(cleavePos, pep.Sequence.Length - cleavePos);
                aminoAcidStart = cleavePos + 1;
                aminoAcidStop = pep.Sequence.Length;
                // Unlike BuildFragmentIonMass, the backward ion number here is positive, equal to
                // the residue count.
                ionNumber = pep.Sequence.Length - cleavePos;
            }

            var frag = new FragmentIon(pep)
            {
                Sequence = fragmentSequence,
                Charge = z,
                Type = type,
                Number = ionNumber,
                AminoAcidStart = aminoAcidStart,
                AminoAcidStop = aminoAcidStop,
                Precursor = pep,
                ElementalModificationSites = GetFragmentModificationSites(pep, aminoAcidStart, aminoAcidStop)
            };

            frag.ElementalComposition = GetMolecularFormulaFromFragmentIonCharged(frag).MolecularFormulaString;
            frag.MonoIsotopicMass = GetMonoIsotopicMass(frag);

            return frag;
        }

        /// <summary>
        /// Build an internal fragment ion given a peptide precursor, ion type, cleavage position, and 
        /// charge (z).
        /// </summary>
        /// <param name="pep">Peptide precursor</param>
        /// <param name="type">Ion type</param>
        /// <param name="z">The next ionic charge.</param>
        /// <param name="start">The start position.</param>
        /// <param name="stop">The stop.</param>
        /// <returns>
        /// Internal fragment ion
        /// </returns>
        public static FragmentIon BuildInternalFragment(Peptide pep, IonType type, int z, int start, int stop)
        {
            // start and stop are 1-based and inclusive. For example, start 2 and stop 4 take
            // residues 2–4, and Number becomes 3.
            var subsequence = pep.Sequence.Substring(start - 1, 1 + (stop - start));
            var frag = new FragmentIon(pep)
            {
                Type = type,
                Number = subsequence.Length,
                AminoAcidStart = start,
                AminoAcidStop = stop,
                Charge = z,
                Sequence = subsequence,
                ElementalModificationSites = GetFragmentModificationSites(pep, start, stop)
            };

            frag.ElementalComposition = GetMolecularFormulaFromFragmentIonCharged(frag).MolecularFormulaString;
            frag.MonoIsotopicMass = GetMonoIsotopicMass(frag);

            return frag;
        }

        /// <summary>
        /// Compute the isotope profile for a given peptide.
        /// </summary>
        /// <param name="peptide"></param>
        /// <returns></returns>
        public static IsotopicProfile GetIsotopicProfile(this Peptide peptide)
        {
            return GetIsotopicProfile(GetMolecularFormulaFromPeptideCharged(peptide), peptide.Charge);
        }

        /// <summary>
        /// Compute the isotopic profile for a given fragment.
        /// </summary>
        /// <param name="fragment"></param>
        /// <returns></returns>
        public static IsotopicProfile GetIsotopicProfile(this FragmentIon fragment)
        {
            return GetIsotopicProfile(GetMolecularFormulaFromFragmentIonCharged(fragment), fragment.Charge);
        }

        /// <summary>
        /// Compute the isotopic profile for a molecular formula with a given outcome charge.
        /// </summary>
        /// <param name="elementalFormula"></param>
        /// <param name="charge"></param>
        /// <returns></returns>
        public static IsotopicProfile GetIsotopicProfile(MolecularFormula elementalFormula, int charge)
        {
            return GetIsotopicProfile(elementalFormula, charge, 0);
        }

        /// <summary>
        /// Compute the isotopic profile for a molecular formula with a given outcome charge and mass offset (shifts all masses by given amount).
        /// </summary>
        /// <param name="elementalFormula"></param>
        /// <param name="charge"></param>
        /// <param name="massOffset"></param>
        /// <returns></returns>
        public static IsotopicProfile GetIsotopicProfile(MolecularFormula elementalFormula, int charge, double massOffset)
        {
            var series = new List<MSPeak>();
            // An empty or null formula gives an empty profile whose first m/z is 0. The calculator
            // is never called for it.
            if (MolecularFormula.IsNullOrEmpty(elementalFormula))
            {
                return new IsotopicProfile(0, charge);
            }

            var isotopeAbundances = _molecularWeightCalculator
                .CalculateIsotopicAbundanceForMolecularFormula(elementalFormula.MolecularFormulaString, charge);

            for (var i = 0; i < isotopeAbundances.GetLength(0); i++)
            {
                var mass = isotopeAbundances[i, 0] + (massOffset / charge);
                var abun = isotopeAbundances[i, 1];
                series.Add(new MSPeak(mass, abun, 0, 0, 0));
            }

            // The profile is anchored at the first peak's m/z. This relies on the calculator
            // returning at least one row for a non-empty formula.
            var profile = new IsotopicProfile(series.First().MZ, charge);
            for (var i = 0; i < series.Count; i++)
            {
                profile[i] = series[i];
            }

            return profile;
        }

        private static readonly EMassMolecularWeightCalculator _molecularWeightCalculator = new EMassMolecularWeightCalculator() { SignificantDigits = 6 };

        /// <summary>
        /// Gets the index of the highest isotope of the specified m/z.
        /// </summary>
        /// <param name="mz">The m/z.</param>
        /// <param name="z">The absolute charge of the m/z.</param>
        /// <returns>The index (starting at 0)</returns>
        public static int ApproximateIndexOfHighestIsotope(double mz, int z)
        {
            return IsotopicProfile.ApproximateIndexOfHighestIsotope(mz, z, false);
        }

        /// <summary>
        /// Gets the index of the highest isotope (M) of the specified m/z.
        /// </summary>
        /// <param name="unchargedMass">Uncharged mass of the m/z.</param>
        /// <returns>The index (starting at 0)</returns>
        public static int ApproximateIndexOfHighestIsotope(double unchargedMass)
        {
            return IsotopicProfile.ApproximateIndexOfHighestIsotope(unchargedMass);
        }

        /// <summary>
        /// Gets a copied collection of AAMods with modification-sites offset by some arbitrary value (1, usually), representing the modifications
        /// one would find on a fragment ion.
        /// </summary>
        /// <param name="pep"></param>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <returns></returns>
        public static List<Tuple<int, AminoAcidModificationRule>> GetFragmentModificationSites(Peptide pep, int start, int stop)
        {
            // Positions are rebased so that start maps to 1. For example, a site at 5 with start 3
            // becomes 3.
            return pep.ElementalModificationSites
                .Where(tpl => tpl.Item1 <= stop && tpl.Item1 >= start)
                .Select(tuple => new Tuple<int, AminoAcidModificationRule>((1 + tuple.Item1 - start), tuple.Item2)).ToList();
        }

        /// <summary>
        /// Adjust the modification positions in a peptide so they no longer match up (ie, create decoy peptides).
        /// </summary>
        /// <param name="p">Peptide to sequence-reverse</param>
        /// <param name="decoyProtein">The decoy protein.</param>
        /// <param name="matchY1">Match y1 textual quirk for MSGF (peptide contains no C-Term valuation... 'R')</param>
        /// <returns>Decoyed peptide</returns>
        public static Peptide CreateDecoyPeptide(Peptide p, Protein decoyProtein, bool matchY1 = false)
        {
            var modSites = new List<Tuple<int, AminoAcidModificationRule>>();
            var termExtra = (List<AminoAcidModificationRule>)null;
            // The array is indexed by residue position, 0-based. Positions with no modifications
            // are null.
            var altMods = CreateModificationsArray(p);
            string template;

            // With matchY1, the last residue and its modifications are held out of the reversal,
            // so the C-terminal residue stays in place.
            if (matchY1)
            {
                termExtra = altMods[p.Sequence.Length - 1];
                altMods[p.Sequence.Length - 1] = null;
                template = p.Sequence.Substring(0, p.Sequence.Length - 1);
            }
            else
            {
                template = p.Sequence;
            }

            // If reversal leaves the sequence unchanged (a palindrome), the shuffle fallback below
            // is used instead.
            var retval = new string(template.Reverse().ToArray());
            if (template != retval)
            {
                for (var i = 0; i < altMods.Length; i++)
                {
                    if (altMods[i] != null)
                    {
                        altMods[i].ForEach(
                            m =>
                            {
                                // Index i (0-based) maps to the mirrored 1-based position. For
                                // example, with template length 5, i = 0 maps to position 5.
                                var newLoc = template.Length - i;
                                modSites.Add(new Tuple<int, AminoAcidModificationRule>(newLoc, m));
                            });
                    }
                }
            }
            else
            {
                if (matchY1)
                {
                    // The held-out terminal modifications are put back into the array, because the
                    // shuffle method removes them again itself.
                    altMods[p.Sequence.Length - 1] = termExtra;
                }

                // This may return null when shuffling cannot change the sequence.
                return CreateDecoyByShuffle(p, decoyProtein, altMods, matchY1);
            }

            if (matchY1)
            {
                retval += p.Sequence[p.Sequence.Length - 1].ToString();
                if (termExtra != null)
                {
                    termExtra.ForEach(
                            m =>
                            {
                                // The terminal modifications stay at the last position, next to
                                // the residue that was kept in place.
                                modSites.Add(new Tuple<int, AminoAcidModificationRule>(p.Sequence.Length, m));
                            });
                }
            }

            // The decoy copies the source peptide and keeps its Id, but takes the reversed
            // sequence and remapped sites.
            return new Peptide(p)
            {
                Id = p.Id,
                Protein = decoyProtein,
                Sequence = retval,
                ElementalModificationSites = modSites
            };
        }

        /// <summary>
        /// Creates an array of the modifications of a peptide, indexed by residue position.
        /// </summary>
        /// <param name="p">The peptide</param>
        /// <returns>Modifications per residue</returns>
        public static List<AminoAcidModificationRule>[] CreateModificationsArray(Peptide p)
        {
            var altMods = new List<AminoAcidModificationRule>[p.Sequence.Length];
            foreach (var mod in p.ElementalModificationSites)
            {
                // Sites are 1-based, so a site of 0 or one past the sequence length would fall
                // outside this array.
                if (altMods[mod.Item1 - 1] == null)
                {
                    altMods[mod.Item1 - 1] = new List<AminoAcidModificationRule>();
                }

                altMods[mod.Item1 - 1].Add(mod.Item2);
            }

            return altMods;
        }

        /// <summary>
        /// Create a decoy peptide by shuffling its amino acid sequence, retaining proper position of modifications (Y1 is now at a random place in a decoy peptide)
        /// </summary>
        /// <param name="p"></param>
        /// <param name="decoyProtein"></param>
        /// <param name="mods"></param>
        /// <param name="matchY1"></param>
        /// <returns></returns>
        public static Peptide CreateDecoyByShuffle(Peptide p, Protein decoyProtein, List<AminoAcidModificationRule>[] mods, bool matchY1 = false)
        {
            var termExtra = (List<AminoAcidModificationRule>)null;
            string template = p.Sequence;

            if (matchY1)
            {
                // This mutates the caller's mods array. The terminal entry is nulled here and
                // handled separately below.
                termExtra = mods[mods.Length - 1];
                mods[mods.Length - 1] = null;
                template = template.Substring(0, template.Length - 1);
            }

            var sequence = template;
            // Up to three shuffles are tried until the sequence differs. The swap callback moves
            // each residue's modification list with it.
            for (var i = 0; i < 3 && sequence == template; i++)
            {
                template = new string(template.Shuffle((state, k, randy) => { var t = mods[k]; mods[k] = mods[randy]; mods[randy] = t; }).ToArray());
            }

            // Null is returned when no shuffle changed the sequence. For example, a sequence of
            // one repeated residue can never differ.
            if (sequence == template)
            {
                return null;
            }

            var modSites = new List<Tuple<int, AminoAcidModificationRule>>();

            foreach (var (i, tuple) in mods.Enumerate())
            {
                if (tuple != null)
                {
                    tuple.ForEach(
                            m =>
                            {
                                // Array index i is turned back into a 1-based site position.
                                modSites.Add(new Tuple<int, AminoAcidModificationRule>(i + 1, m));
                            });
                }
            }

            if (termExtra != null)
            {
                termExtra.ForEach(
                        m =>
                        {
                            modSites.Add(new Tuple<int, AminoAcidModificationRule>(p.Sequence.Length, m));
                        });
            }

            if (matchY1)
            {
                template += p.Sequence[p.Sequence.Length - 1].ToString();
            }

            return new Peptide(p)
            {
                Protein = decoyProtein,
                Sequence = template,
                ElementalModificationSites = modSites
            };
        }

        /// <summary>
        /// Yields the requested ion types according to a scan's fragmentation method.
        /// </summary>
        /// <param name="method"></param>
        /// <param name="neutralLossWater"></param>
        /// <param name="neutralLossAmonia"></param>
        /// <returns></returns>
        public static IEnumerable<IonType> GetIonTypesFromMethod(FragmentationMethod method, bool neutralLossWater = false, bool neutralLossAmonia = false)
        {
            // Only ETD/ECD and HCD/CID yield types here. Any other method yields nothing.
            if (method.Equals(FragmentationMethod.Etd) || method.Equals(FragmentationMethod.Ecd))
            {
                yield return IonType.C;
                yield return IonType.Z;

                if (neutralLossWater)
                {
                    yield return IonType.CMinusH2O;
                    yield return IonType.ZMinusH2O;
                }

                if (neutralLossAmonia)
                {
                    yield return IonType.CMinusNH3;
                    yield return IonType.ZMinusNH3;
                }
            }
            else if (method.Equals(FragmentationMethod.Hcd) || method.Equals(FragmentationMethod.Cid))
            {
                yield return IonType.B;
                yield return IonType.Y;

                if (neutralLossWater)
                {
                    yield return IonType.BMinusH2O;
                    yield return IonType.YMinusH2O;
                }

                if (neutralLossAmonia)
                {
                    yield return IonType.BMinusNH3;
                    yield return IonType.YMinusNH3;
                }
            }
        }

        /// <summary>
        /// Yields the requested ion types according to multiple method types present within a single scan
        /// </summary>
        /// <param name="methods"></param>
        /// <param name="neutralLossWater"></param>
        /// <param name="neutralLossAmonia"></param>
        /// <returns></returns>
        public static IEnumerable<IonType> GetIonTypesFromMethods(IEnumerable<FragmentationMethod> methods, bool neutralLossWater = false, bool neutralLossAmonia = false)
        {
            foreach (var method in methods)
            {
                foreach (var ion in GetIonTypesFromMethod(method, neutralLossWater, neutralLossAmonia))
                {
                    yield return ion;
                }
            }
        }

        /// <summary>
        /// Creates an amino acid modification rule for a given elemental distribution.
        /// </summary>
        /// <param name="res"></param>
        /// <param name="lmf"></param>
        /// <param name="n15"></param>
        /// <param name="c13"></param>
        /// <param name="fixedModOverlap"></param>
        /// <returns></returns>
        public static AminoAcidModificationRule BuildLabelledResidueModification(char res, MolecularFormula lmf, bool n15, bool c13, AminoAcidModificationRule fixedModOverlap = null)
        {
            // The cache is keyed only by residue. The first rule built for a residue is returned
            // on later calls, whatever lmf, n15, c13 or fixedModOverlap are passed then.
            if (BareResidueModificationCache.TryGetValue(res, out AminoAcidModificationRule id))
            {
                return id;
            }

            if (fixedModOverlap != null)
            {
                // When a fixed modification overlaps the residue, its title and elements are
                // combined with the label into one fixed rule.
                var combinedFixedMod = new AminoAcidModificationRule($"{fixedModOverlap.Title + (c13 ? "^C13" : "") + (n15 ? "^N15" : "")}", res.ToString(), lmf.MolecularFormulaString + (fixedModOverlap.Elements)?.ToString(), AminoAcidModificationRuleType.Fixed);
                BareResidueModificationCache.TryAdd(res, combinedFixedMod);
                return combinedFixedMod;
            }

            var mod = new AminoAcidModificationRule($"{(c13 ? "^C13" : "") + (n15 ? "^N15" : "")}", res.ToString(), lmf.MolecularFormulaString, AminoAcidModificationRuleType.Fixed);
            BareResidueModificationCache.TryAdd(res, mod);
            return mod;
        }

        /// <summary>
        /// Concurrent dictionary of cached amino acid residues with a constant modification
        /// </summary>
        private static ConcurrentDictionary<char, AminoAcidModificationRule> BareResidueModificationCache { get; } = new ConcurrentDictionary<char, AminoAcidModificationRule>();

        /// <summary>
        /// Concurrent cache of molecularformulas to call by residue.
        /// </summary>
        private static ConcurrentDictionary<char, MolecularFormula> ResidueFormulaCache { get; } = new ConcurrentDictionary<char, MolecularFormula>();

        /// <summary>
        /// Gets the molecular formula required to change an unlabelled amino acid to a labeled amino acid (elemental replacements).
        /// </summary>
        /// <param name="res"></param>
        /// <param name="n15"></param>
        /// <param name="c13"></param>
        /// <returns></returns>
        public static MolecularFormula GetLabelModificationFormula(char res, bool n15, bool c13)
        {
            // This cache is also keyed only by residue. The n15 and c13 flags of the first call
            // decide the formula returned later for that residue.
            if (ResidueFormulaCache.TryGetValue(res, out var cacheValue))
            {
                return cacheValue;
            }

            var baseComposition = AminoAcid.GetAminoAcid(res).Elements;
            var fragModifications = new MolecularFormula();

            if (n15)
            {
                var nitro = baseComposition.Elements.FirstOrDefault(e => e.Symbol == Element.Nitrogen.Symbol);
                if (nitro is object)
                {
                    var nitroCount = baseComposition[Element.Nitrogen];
                    if (nitroCount > 0)
                    {
                        // Every light nitrogen is swapped for heavy nitrogen by count. For
                        // example, a residue with 2 N gets −2 N and +2 heavy N.
                        var n15Replacement = new MolecularFormula(new Dictionary<Element, double>() { { Element.Nitrogen, -nitroCount }, { Element.HeavyNitrogen, nitroCount } });
                        fragModifications += n15Replacement;
                    }
                }
            }

            if (c13)
            {
                var carb = baseComposition.Elements.FirstOrDefault(e => e.Symbol == Element.Carbon.Symbol);
                if (carb is object)
                {
                    var nitroCount = baseComposition[Element.Carbon];
                    if (nitroCount > 0)
                    {
                        // The same per-count swap is applied to carbon when c13 is set.
                        var c13Replacement = new MolecularFormula(new Dictionary<Element, double>() { { Element.Carbon, -nitroCount }, { Element.HeavyCarbon, nitroCount } });
                        fragModifications += c13Replacement;
                    }
                }
            }

            ResidueFormulaCache.TryAdd(res, fragModifications);
            return fragModifications;
        }

        /// <summary>
        /// Get the fragment sequence given the ion type, ion number and parent sequence. 
        /// </summary>
        /// <param name="precursorSequence"></param>
        /// <param name="type"></param>
        /// <param name="number"></param>
        /// <returns>The amino acid sequence contained in the fragment</returns>
        public static string GetFragmentSequence(string precursorSequence, IonType type, int number)
        {
            // A forward number counts residues from the N-terminus, and a backward number counts
            // from the C-terminus. Both must be between 0 and the sequence length.
            return IsForwardIon(type)
                ? precursorSequence.Substring(0, number)
                : precursorSequence.Substring(precursorSequence.Length - number);
        }

        /// <summary>
        /// Get the start and stop points (amino acid positions) of the first occurence of a given sequence in a parent
        /// amino acid sequence.
        /// </summary>
        /// <param name="precursorSequence"></param>
        /// <param name="productSequence"></param>
        /// <returns></returns>
        public static (int start, int stop) GetProductStartStopFirstOccurence(string precursorSequence, string productSequence)
        {
            // Positions are 1-based and inclusive. When the product is absent, IndexOf returns −1,
            // so start becomes 0.
            var start = precursorSequence.IndexOf(productSequence);
            return (start + 1, start + productSequence.Length);
        }

        /// <summary>
        /// The full protein parent modification/fragment type molecular formula list.
        /// </summary>
        private static IDictionary<IonType, MolecularFormula> _fragTypeModCache = new Dictionary<IonType, MolecularFormula>();

        /// <summary>
        /// Mass of a proton expressed as an array (to support GPU/ND BLAS math)
        /// </summary>
        public static readonly double[] ProtonMassArray = { Element.ProtonMass, Element.ProtonMass, Element.ProtonMass, Element.ProtonMass, Element.ProtonMass, Element.ProtonMass, Element.ProtonMass, Element.ProtonMass };
        #endregion Methods
    }
}
