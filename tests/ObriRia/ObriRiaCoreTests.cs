/*
 * Exercises the peptide side of ObriRia: enzyme digestion and its exceptions, fragment ions and
 * masses, isotopic profiles, FASTA round trips, decoys, and variable or fixed modifications, both
 * directly and through the PeptideGenerator step. Several tests first relax a Digestion's size,
 * mass and charge limits so that none of them drops a peptide of the short sample sequences. The
 * generator test installs a process-wide ServiceLocator provider, a global that outlives the test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.ServiceLocation;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using ObriRia.Processing.Steps;
using ObriRia.Processing.Utility;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using Xunit;

namespace SelvaTor.Tests.ObriRia
{
    public class ObriRiaCoreTests
    {
        // 1-based: K3 P4, R7, W10 K11 P12, M15 R16 P17, E18, K20.
        private const string Sequence = "AAKPAARAAWKPAAMRPEAK";

        [Theory]
        [InlineData("Trypsin", "7,11,16,20")]
        [InlineData("Trypsin (K/R only)", "7,20")]
        [InlineData("Trypsin (semi-specific)", "7,11,16,20")]
        [InlineData("Lys-C", "3,11,20")]
        [InlineData("Lys-N", "2,10,19,20")]
        [InlineData("Lys-Arg", "2,6,10,15,19,20")]
        [InlineData("Glu-C", "18,20")]
        [InlineData("Pro-C (semi-specific)", "4,12,17")]
        public void ExportedEnzymeCutsAtItsSites(string name, string prefixEnds)
        {
            // Builds a MEF container over the assembly holding Digestion and takes the one export
            // with this display name; Single throws if the name is missing or shared.
            var digestions = new CompositionContainer(new AssemblyCatalog(typeof(Digestion).Assembly)).GetExportedValues<Digestion>().ToList();
            var digestion = digestions.Single(d => d.Name == name);
            // Minimum size 1, m/z from 0 to 1e6 and charge 1 let every fragment of the short
            // sequence through, so only the cut sites decide which peptides appear.
            digestion.MinPeptideSize = 1;
            digestion.MinMassCharge = 0;
            digestion.MaxMassCharge = 1e6;
            digestion.MaxPeptideCharge = 1;

            var peptides = digestion.Digest(Sequence);

            // Peptides starting at residue 1 end either at a cut site or at residue 20, the
            // sequence end, so their stops list the sites; Lys-N, for example, ends at 2, 10 and
            // 19, one before K3, K11 and K20.
            var ends = peptides.Where(p => p.AminoAcidStart == 1).Select(p => p.AminoAcidStop).OrderBy(i => i);
            Assert.Equal(prefixEnds, string.Join(",", ends));
            // Semi-specific digestion also keeps peptides with one free end.
            Assert.Equal(digestion.DigestionType == DigestionType.SemiSpecific, peptides.Any(p => p.Sequence == "AKPAAR" || p.Sequence == "PAARAAWKP"));
        }

        [Fact]
        public void FragmentIonsAndMassesOfAPeptide()
        {
            var peptide = new Peptide { Sequence = "PEPTIDE", Charge = 1 };
            peptide.MonoIsotopicMass = peptide.GetMonoIsotopicMass();
            // 800.36725 is the singly charged mass: the neutral 799.35997 plus one proton, as
            // MassesConvertFromChargeZero also checks.
            Assert.Equal(800.36725, peptide.MonoIsotopicMass, 4);

            var fragments = peptide.GenerateFragmentIons(new[] { FragmentationMethod.Cid }, false).ToList();
            var b2 = fragments.Single(f => f.Type == IonType.B && f.Number == 2);
            var y1 = fragments.Single(f => f.Type == IonType.Y && f.Number == 1);
            // b2 is the P and E residues (97.05276 + 129.04259) plus a proton, 227.10263; y1 is E
            // plus water and a proton, 129.04259 + 18.01056 + 1.00728 = 148.06043.
            Assert.Equal(227.10263, b2.MonoIsotopicMass, 4);
            Assert.Equal(148.06043, y1.MonoIsotopicMass, 4);
            Assert.Equal("b2+1", b2.GetIdentifierLabel(true));
            Assert.Equal("y1+1", y1.GetIdentifierLabel(true));
            Assert.DoesNotContain(fragments, f => f.Type == IonType.B && f.Number == 1);

            var masses = PeptideUtility.GenerateFragmentIonMasses(peptide, FragmentationMethod.Cid).ToList();
            // The mass list marks the y1 ion with ionNumber -1 and carries the same mass as above.
            Assert.Contains(masses, m => m.ionNumber == -1 && Math.Abs(m.ionMass - 148.06043) < 1e-4);
            // Backward ions are numbered negative: y3 is -3 and holds the last three residues.
            Assert.Equal("PEP", PeptideUtility.LookupFragmentSequence(peptide, 3));
            Assert.Equal("IDE", PeptideUtility.LookupFragmentSequence(peptide, -3));
        }

        [Fact]
        public void IsotopicProfileComesFromEMass()
        {
            var peptide = new Peptide { Sequence = "PEPTIDE", Charge = 1 };

            var profile = peptide.GetIsotopicProfile();

            // C34H54N7O15+: the monoisotopic peak is the highest and M+1 is about 40 % of it.
            Assert.Equal(800.36725, profile[0].MZ, 3);
            Assert.Equal(0, profile.HighestPeakIndex);
            Assert.InRange(profile[1].Intensity / profile[0].Intensity, 0.35, 0.45);
            // The peaks are spaced by about the 13C to 12C mass difference divided by the charge
            // of 1.
            Assert.Equal(1.0034, profile[1].MZ - profile[0].MZ, 2);
        }

        [Fact]
        public void ProfileWithNoPeakInTheSpectrumIsEmpty()
        {
            // The expected profile has two peaks, while the index it is matched against has no
            // peak added, so there is nothing to pick.
            var expected = new IsotopicProfile(500.0, 1, new[] { new MSPeak(500.0, 100), new MSPeak(501.0034, 50) });
            var tools = new MSDataTools { MassSelector = new AccurateMassSelector() };

            var observed = new IsotopicFeaturePicker().PickProfile(new HashMassIndex<MSPeak>(1.0), tools, expected);

            Assert.True(observed.IsEmpty);
        }

        [Fact]
        public void FastaWrittenIsReadBack()
        {
            var proteins = new List<Protein> { new Protein("P1 first", new string('A', 80) + "KR"), new Protein("P2", "MPEPTIDEK") };

            var fasta = ProteinUtility.GetFASTAFromProteinsList(proteins, false);
            var read = ProteinUtility.GetProteinsFromFASTA(fasta).ToList();

            Assert.Equal(new[] { "P1 first", "P2" }, read.Select(p => p.Name));
            Assert.Equal(proteins.Select(p => p.Sequence), read.Select(p => p.Sequence));
            // Ids are assigned on reading in file order, 1 and 2, as the proteins were written
            // without an Id set.
            Assert.Equal(new[] { 1, 2 }, read.Select(p => p.Id));
        }

        [Fact]
        public void DecoysAreReversedWithNewIdsAndFilteredWhenAmbiguous()
        {
            var proteins = new List<Protein> { new Protein("T", "MPEPTIDEK") { Id = 4 }, new Protein("DECOY_X", "AAAK") { Id = 2 } };

            var decoys = proteins.CreateDecoys("DECOY_").ToList();

            // The decoy of T is its sequence reversed under the prefixed name; Assert.Single fails
            // if no decoy or more than one carries that name.
            var decoy = Assert.Single(decoys, d => d.Name == "DECOY_T");
            Assert.Equal("KEDITPEPM", decoy.Sequence);
            Assert.True(decoy.IsDecoy);
            // The new decoy gets Id 5, above both existing Ids, 4 and 2.
            Assert.Equal(5, decoy.Id);
            // A protein already carrying the prefix is flagged, not reversed again.
            Assert.True(proteins[1].IsDecoy);

            var peptides = new[] { new Peptide { Sequence = "KAAK", Protein = decoy }, new Peptide { Sequence = "KAAR", Protein = decoy }, new Peptide { Sequence = "KAAK", Protein = proteins[0] } };
            // KAAK occurs under both the decoy and the target, so only one KAAK stays, and the
            // expected order puts KAAR first.
            Assert.Equal(new[] { "KAAR", "KAAK" }, peptides.FilterDecoys().Select(p => p.Sequence));
        }

        [Fact]
        public void VariableModificationsMakeVariantsAndDuplicateFixedSitesAreRefused()
        {
            var oxidation = new AminoAcidModificationRule("Oxidation", "M", "O", AminoAcidModificationRuleType.Variable);
            var protein = new Protein("P", "GGMGGK");
            var digestion = new LysCDigestion { MinPeptideSize = 1, MinMassCharge = 0, MaxMassCharge = 1e6, MaxPeptideCharge = 1 };

            var variants = protein.DigestProteinAndAssignModifications(new[] { oxidation }, digestion).ToList();

            // GGMGGK has one M and no K before its last residue, so Lys-C yields one peptide with
            // exactly two variants, plain and oxidised.
            var plain = variants.Single(p => !p.HasModifications);
            var oxidised = variants.Single(p => p.HasModifications);
            Assert.Equal("GGM[Oxidation]GGK", oxidised.ModifiedSequence);
            // The difference is the mass of the one oxygen atom given by the rule's formula "O".
            Assert.Equal(15.99491, oxidised.MonoIsotopicMass - plain.MonoIsotopicMass, 4);

            var carbamidomethyl = new AminoAcidModificationRule("Carbamidomethyl", "C", "C2H3NO", AminoAcidModificationRuleType.Fixed);
            var other = new AminoAcidModificationRule("Other", "C", "C2H2O", AminoAcidModificationRuleType.Fixed);
            // Two fixed rules on the same residue C must raise ArgumentException; ToList runs the
            // sequence, which matters if the method yields lazily.
            Assert.Throws<ArgumentException>(() => ProteinUtility.GetAllAminoAcidModificationCombinations("ACK", new[] { carbamidomethyl, other }).ToList());
        }

        /// <summary>
        /// The Peptide Generator step lists each subset of the variable sites; the per-peptide
        /// limit keeps the subsets within it.
        /// </summary>
        [Fact]
        public void PeptideGeneratorListsEveryPartialModification()
        {
            // The true argument makes the container thread-safe; the locator then becomes the
            // process-wide ServiceLocator provider, a global that outlives this test.
            var locator = new MefServiceLocatorAdapter(new CompositionContainer(new AssemblyCatalog(typeof(Digestion).Assembly), true));
            ServiceLocator.SetLocatorProvider(() => locator);
            var oxidation = new AminoAcidModificationRule("Oxidation", "M", "O", AminoAcidModificationRuleType.Variable);
            var protein = new Protein("P", "AMGMK");
            // AMGMK holds no K before its last residue, so Lys-C gives a single peptide with two M
            // sites and four subsets of oxidations.
            var generator = new PeptideGenerator(locator, new EventAggregator()) { Digestion = new LysCDigestion(), MaxCharge = 1 };

            var peptides = generator.Execute(new[] { protein }, new[] { oxidation }).Select(p => p.ModifiedSequence);
            // The last argument 1 caps the modifications per peptide, so the doubly oxidised form
            // is absent from the expected list below.
            var upToOne = protein.DigestProteinAndAssignModifications(new[] { oxidation }, generator.Digestion, 1).Select(p => p.ModifiedSequence);

            Assert.Equal(new[] { "AMGMK", "AMGM[Oxidation]K", "AM[Oxidation]GMK", "AM[Oxidation]GM[Oxidation]K" }, peptides.OrderBy(p => p, StringComparer.Ordinal));
            Assert.Equal(new[] { "AMGMK", "AMGM[Oxidation]K", "AM[Oxidation]GMK" }, upToOne.OrderBy(p => p, StringComparer.Ordinal));
        }

        [Fact]
        public void MassesConvertFromChargeZero()
        {
            Assert.Equal(800.36725, PeptideUtility.GetChargedMassFromDifferentCharge(799.35997, 0, 1), 4);
            // Going down from charge 2: 2 × 400.68727 − 2 × 1.00728 = 799.35998, equal to the
            // neutral mass within four decimals.
            Assert.Equal(799.35997, PeptideUtility.GetChargedMassFromDifferentCharge(400.68727, 2, 0), 4);
        }

        [Fact]
        public void ExceptionWithoutResiduesAlwaysBlocksItsSite()
        {
            var digestion = new LysCDigestion { MinPeptideSize = 1, MinMassCharge = 0, MaxMassCharge = 1e6, MaxPeptideCharge = 1 };
            // An exception on K with no further residues stops every cleavage at K, so AAKAAA
            // yields no site.
            digestion.Exceptions.Add(new DigestionException('K'));

            Assert.Empty(digestion.GetCleaveSiteIndexes("AAKAAA"));
        }
    }
}
