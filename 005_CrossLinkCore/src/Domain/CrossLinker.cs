/*
 * Models a crosslinking reagent: the residues each end can bind, the mass changes it leaves on
 * peptides (bound, dead-end, cleaved fragments per site, diagnostic tags, reporter ions) and flags
 * for which termini it may link. The constructor sets defaults for a freshly made linker, while
 * OnDeserialized fills in null lists and missing flags after data contract deserialization.
 * DeepClone rebuilds each serialized list with fresh items so a copy can be edited independently.
 * The cleaved-tag getters concatenate the per-site lists and turn them into modification rules
 * bound to that site's residue string. CodifyLinkedResidues packs the residue pair of a crosslink
 * site into integer codes using a sorted residue table built lazily and cached on first call.
 */
using SelvaTor.Core;
using SelvaTor.Core.Serialization;
using Newtonsoft.Json;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CrossLink.Core.Domain
{
    /// <summary>
    /// IsReference makes the data contract serializer write a shared instance once and restore
    /// later references to that same object, so one linker referenced from many places deserializes
    /// as one object.
    /// </summary>
    [DataContract(IsReference = true)]
    public class CrossLinker:DerivableDataContractReferenceBase
    {
   
        /// <summary>
        /// Defaults apply only when this constructor runs; OnDeserialized applies its own, partly
        /// different, defaults for flags that arrive without a value.
        /// </summary>
        public CrossLinker()
        {
            
            BoundMasses = new List<MassModification>();
            DeadEndMasses = new List<MassModification>();
            ReporterIonMasses = new List<double>();
            ReporterIonLossMasses = new List<double>();
            CanBeLinkedToPeptideNTerminalResidue = true;
            CanBeLinkedToPeptideCTerminalResidue = false;
            CanBeLinkedToProteinCTerminalResidue = true;
            CanBeLinkedToProteinNTerminalResidue = true;
            CanBeLinkedToPeptideNTerminal = false;
            CanBeLinkedToPeptideCTerminal = false;
            CanBeLinkedToProteinCTerminal = false;
            CanBeLinkedToProteinNTerminal = true;
            

            this.ImageSource = "/CrossLink.Core;component/Resources/GenericCrossLinker.png";
        }


        /// <summary>
        /// Compares the two site strings by content and order, not as sets, so "KST" against "KTS"
        /// counts as heterobifunctional; two null strings give false.
        /// </summary>
        public bool HeteroBiFunctional { get { return BindingSites1 != BindingSites2; } }

        [DataMember(Order = 1)]
        public virtual string Name { get; set; }

        [DataMember(Order = 14)]
        public virtual List<MassModification> CleavedShortSite1Masses { get; set; } = new List<MassModification>();

        [DataMember(Order = 15)]
        public virtual List<MassModification> CleavedLongSite1Masses { get; set; } = new List<MassModification>();

        [DataMember(Order = 16)]
        public virtual List<MassModification> CleavedShortSite2Masses { get; set; } = new List<MassModification>();

        [DataMember(Order = 17)]
        public virtual List<MassModification> CleavedLongSite2Masses { get; set; } = new List<MassModification>();

        [DataMember(Order = 18)]
        public virtual List<MassModification> BoundDiagnosticMassTags { get; set; } = new List<MassModification>();

        [DataMember(Order = 19)]
        public virtual List<MassModification> DeadEndDiagnosticTags { get; set; } = new List<MassModification>();

        [DataMember(Order = 20)]
        public Dictionary<string, List<MassModification>> SiteSpecificFragmentModifications1 { get; set; } = new Dictionary<string, List<MassModification>>();

        [DataMember(Order = 21)]
        public Dictionary<string, List<MassModification>> SiteSpecificFragmentModifications2 { get; set; } = new Dictionary<string, List<MassModification>>();


        /// <summary>
        /// The setter is private, so outside code edits the list in place; DeepClone and the
        /// deserializer are what replace it.
        /// </summary>
        [DataMember(Order = 2)]
        public virtual List<MassModification> BoundMasses { get; private set; }

        [DataMember(Order = 3)]
        public virtual List<MassModification> DeadEndMasses { get; private set; }

        private string _sites1;
        [DataMember(Order = 4)]
        public virtual string BindingSites1
        {
            get { return _sites1; }
            set { _sites1 = value; }
        }

        private string _sites2;
        [DataMember(Order = 5)]
        public virtual string BindingSites2
        {
            get { return _sites2; }
            set { _sites2 = value; }
        }

        [DataMember(Order = 6)]
        public virtual string ImageSource { get; set; }

        [DataMember(Order = 7)]
        public virtual List<double> ReporterIonMasses { get; private set; }

        [DataMember(Order = 8)]
        public virtual List<double> ReporterIonLossMasses { get; private set; }

        /// <summary>
        /// Nullable so OnDeserialized can tell a flag absent from the data apart from one stored as
        /// false.
        /// </summary>
        [DataMember(Order=9)]
        public virtual bool? CanBeLinkedToPeptideCTerminalResidue { get; set; }

        [DataMember(Order = 10)]
        public virtual bool? CanBeLinkedToPeptideNTerminalResidue { get; set; }

        [DataMember(Order = 11)]
        public virtual bool? CanBeLinkedToProteinCTerminalResidue { get; set; }

        [DataMember(Order = 12)]
        public virtual bool? CanBeLinkedToProteinNTerminalResidue { get; set; }

        /// <summary>
        /// Only the short cleaved lists are checked: a linker with long cleaved masses but no short
        /// ones reports false.
        /// </summary>
        public virtual bool IsCleavable { get { return CleavedShortSite1Masses.Concat(CleavedShortSite2Masses).Any(); } }
        [DataMember(Order = 22)]
        public virtual bool? CanBeLinkedToPeptideCTerminal { get; set; }
        [DataMember(Order = 23)]
        public virtual bool? CanBeLinkedToPeptideNTerminal { get; set; }
        [DataMember(Order = 24)]
        public virtual bool? CanBeLinkedToProteinCTerminal { get; set; }
        [DataMember(Order = 25)]
        public virtual bool? CanBeLinkedToProteinNTerminal { get; set; }

        /// <summary>
        /// Neither obsolete list carries a DataMember attribute or is copied by DeepClone.
        /// </summary>
        [Obsolete]
        internal virtual List<CleavableMassMod> CleavedMasses1 { get; private set; }
        [Obsolete]
        internal virtual List<CleavableMassMod> CleavedMasses2 { get; private set; }


        /// <summary>
        /// Returns a new instance of a crosslinker that is a deep clone of already existing one.
        /// </summary>
        public virtual CrossLinker DeepClone()
        {
            // The constructor runs first and sets default flags and lists, which the assignments
            // below then overwrite.
            var linker = new CrossLinker()
            {
                Name = this.Name,
                ImageSource = this.ImageSource,
                BindingSites1 = this.BindingSites1,
                BindingSites2 = this.BindingSites2,
            };
            // Each MassModification is rebuilt from its name, composition and offset, so the clone
            // shares no item instances with this linker.
            linker.BoundMasses = BoundMasses.Select(item => new MassModification(item.Name, item.ElementalComposition, item.MonoisotopicMassOffset)).ToList();
            linker.DeadEndMasses = DeadEndMasses.Select(item => new MassModification(item.Name, item.ElementalComposition, item.MonoisotopicMassOffset)).ToList();
            // Doubles are values, so copying the list is enough for independence.
            linker.ReporterIonMasses = new List<double>(ReporterIonMasses);
            linker.ReporterIonLossMasses = new List<double>(ReporterIonLossMasses);
            linker.CleavedShortSite1Masses = CleavedShortSite1Masses.Select(item => new MassModification(item.Name, item.ElementalComposition, item.MonoisotopicMassOffset)).ToList();
            linker.CleavedLongSite1Masses = CleavedLongSite1Masses.Select(item => new MassModification(item.Name, item.ElementalComposition, item.MonoisotopicMassOffset)).ToList();
            linker.CleavedShortSite2Masses = CleavedShortSite2Masses.Select(item => new MassModification(item.Name, item.ElementalComposition, item.MonoisotopicMassOffset)).ToList();
            linker.CleavedLongSite2Masses = CleavedLongSite2Masses.Select(item => new MassModification(item.Name, item.ElementalComposition, item.MonoisotopicMassOffset)).ToList();
            linker.BoundDiagnosticMassTags = BoundDiagnosticMassTags.Select(item => new MassModification(item.Name, item.ElementalComposition, item.MonoisotopicMassOffset)).ToList();
            linker.DeadEndDiagnosticTags = DeadEndDiagnosticTags.Select(item => new MassModification(item.Name, item.ElementalComposition, item.MonoisotopicMassOffset)).ToList();

            // Keys are kept and each value list is rebuilt item by item; the new dictionary uses
            // the default string comparer.
            linker.SiteSpecificFragmentModifications1 = SiteSpecificFragmentModifications1.ToDictionary(x => x.Key, x => x.Value.Select(item => new MassModification(item.Name, item.ElementalComposition, item.MonoisotopicMassOffset)).ToList());
            linker.SiteSpecificFragmentModifications2 = SiteSpecificFragmentModifications2.ToDictionary(x => x.Key, x => x.Value.Select(item => new MassModification(item.Name, item.ElementalComposition, item.MonoisotopicMassOffset)).ToList());


            linker.CanBeLinkedToPeptideCTerminalResidue = CanBeLinkedToPeptideCTerminalResidue;
            linker.CanBeLinkedToPeptideNTerminalResidue = CanBeLinkedToPeptideNTerminalResidue;
            linker.CanBeLinkedToProteinCTerminalResidue = CanBeLinkedToProteinCTerminalResidue;
            linker.CanBeLinkedToProteinNTerminalResidue = CanBeLinkedToProteinNTerminalResidue;
            linker.CanBeLinkedToPeptideNTerminal = CanBeLinkedToPeptideNTerminal;
            linker.CanBeLinkedToPeptideCTerminal = CanBeLinkedToPeptideCTerminal;
            linker.CanBeLinkedToProteinCTerminal = CanBeLinkedToProteinCTerminal;
            linker.CanBeLinkedToProteinNTerminal = CanBeLinkedToProteinNTerminal;
            return linker;
        }

        /// <summary>
        /// Short masses come first, then long ones; Concat is deferred, so items added to these
        /// lists before enumeration are included.
        /// </summary>
        public virtual IEnumerable<MassModification> GetSite1CleavedTagsMassModifications()
        {
            return CleavedShortSite1Masses.Concat(CleavedLongSite1Masses);
        }

        public virtual IEnumerable<MassModification> GetSite2CleavedTagsMassModifications()
        {
            return CleavedShortSite2Masses.Concat(CleavedLongSite2Masses);
        }

        public virtual IEnumerable<MassModification> GetAllCleavedTagsMassModifications()
        {
            // Yields all site 1 tags, then all site 2 tags, with no removal of duplicates.
            return GetSite1CleavedTagsMassModifications().Concat(GetSite2CleavedTagsMassModifications());
        }

        public virtual IEnumerable<AminoAcidModificationRule> GetSite1CleavedTagsModificationRules()
        {
            // Every site 1 cleaved mass becomes a rule on the whole BindingSites1 string, carrying
            // the tag's name and elemental composition.
            return GetSite1CleavedTagsMassModifications().Select(m => new AminoAcidModificationRule(m.Name, BindingSites1, m.ElementalComposition, AminoAcidModificationRuleType.CrosslinkElementalAdduct));
        }

        public virtual IEnumerable<AminoAcidModificationRule> GetSite2CleavedTagsModificationRules()
        {
            // Same as the site 1 version, but bound to BindingSites2.
            return GetSite2CleavedTagsMassModifications().Select(m => new AminoAcidModificationRule(m.Name, BindingSites2, m.ElementalComposition, AminoAcidModificationRuleType.CrosslinkElementalAdduct));
        }

        public virtual IEnumerable<AminoAcidModificationRule> GetAllCleavedTagsModificationRules()
        {
            return GetSite1CleavedTagsModificationRules().Concat(GetSite2CleavedTagsModificationRules());
        }

        /// <summary>
        /// Runs after deserialization; when the serializer skips the constructor and field
        /// initializers, as the data contract serializer does, lists absent from the data would
        /// otherwise stay null.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {

            if (CleavedShortSite1Masses == null) CleavedShortSite1Masses = new List<MassModification>();
            if (CleavedLongSite1Masses == null) CleavedLongSite1Masses = new List<MassModification>();
            if (CleavedShortSite2Masses == null) CleavedShortSite2Masses = new List<MassModification>();
            if (CleavedLongSite2Masses == null) CleavedLongSite2Masses = new List<MassModification>();

            BoundDiagnosticMassTags = BoundDiagnosticMassTags ?? new List<MassModification>();

            SiteSpecificFragmentModifications1 = SiteSpecificFragmentModifications1 ?? new Dictionary<string, List<MassModification>>();
            SiteSpecificFragmentModifications2 = SiteSpecificFragmentModifications2 ?? new Dictionary<string, List<MassModification>>();
            // Defaults for flags missing from stored data; note these differ from the
            // constructor's, e.g. protein C-terminal residue is false here but true for a new
            // linker.
            if (!CanBeLinkedToPeptideCTerminalResidue.HasValue) CanBeLinkedToPeptideCTerminalResidue = false;
            if (!CanBeLinkedToPeptideNTerminalResidue.HasValue) CanBeLinkedToPeptideNTerminalResidue = true;
            if (!CanBeLinkedToProteinCTerminalResidue.HasValue) CanBeLinkedToProteinCTerminalResidue = false;
            if (!CanBeLinkedToProteinNTerminalResidue.HasValue) CanBeLinkedToProteinNTerminalResidue = false;

            if (!CanBeLinkedToPeptideCTerminal.HasValue) CanBeLinkedToPeptideCTerminal = false;
            if (!CanBeLinkedToPeptideNTerminal.HasValue) CanBeLinkedToPeptideNTerminal = false;
            if (!CanBeLinkedToProteinCTerminal.HasValue) CanBeLinkedToProteinCTerminal = CanBeLinkedToProteinCTerminalResidue;
            if (!CanBeLinkedToProteinNTerminal.HasValue) CanBeLinkedToProteinNTerminal = CanBeLinkedToProteinNTerminalResidue;

            if (BoundDiagnosticMassTags == null) BoundDiagnosticMassTags = new List<MassModification>();
            // The dead-end diagnostic list is null-checked only here.
            if (DeadEndDiagnosticTags == null) DeadEndDiagnosticTags = new List<MassModification>();
        }

        /// <summary>
        /// Sorted distinct characters of both site strings, with '\0' at index 0; built on the
        /// first CodifyLinkedResidues call and never rebuilt, so site strings changed afterwards
        /// are not reflected.
        /// </summary>
        private char[] _union;
        /// <summary>
        /// Generate a codification of the residues showing the crosslink.
        /// 
        /// The result is: 
        /// [Code of the linked residue pair][Position of the first residue in the residue array][Position of the second residue in the residue array]
        /// 
        /// The non-crosslink sites are left empty (0). The code is the larger position multiplied by 100 plus the smaller one, so this way you can split back the data.
        /// The 1 & 2 positions are important to allow differentiation between site specific ions e.g. [D][0][3] vs [D][3][0]
        /// </summary>
        public (int, int, int) CodifyLinkedResidues(CrossLinkSite s)
        {
            char c1;
            char c2;
            //First of all create this array so we don't have to create it again
            if (_union == null)
            {
                // Enumerable.Union over the two strings yields distinct characters, and ordering
                // by char gives a stable, ordinal index per residue; e.g. sites "KST" and "DE"
                // give D,E,K,S,T.
                var pool = BindingSites1.Union(BindingSites2).OrderBy(x => x).ToList();

                //Insert the 'nothing' character as the first value. This way when we look up the array for
                //the character, non crosslink sites, which don't have any residue, will return this character, so
                //this way we don't have to do any conditional comparison - if (residueIndex==0)...
                pool.Insert(0, '\0');
                // With the example sites the table is ['\0',D,E,K,S,T], so D=1, E=2, K=3, S=4,
                // T=5.
                _union = pool.ToArray();
            }


            //Get the actual characters
            c1 = s.FirstSite < 0 ? '\0' : s.LinkedPeptide.AlphaPeptide.Sequence[s.FirstSite];
            // A negative site index means that end is not linked and maps to '\0', i.e. table
            // index 0.
            c2 = '\0';
            if (s.SecondSite >= 0)
            {
                // With no beta peptide, the second site is read from the alpha peptide's own
                // sequence.
                if (s.LinkedPeptide.BetaPeptide == null)
                {
                    c2 = s.LinkedPeptide.AlphaPeptide.Sequence[s.SecondSite];
                }
                else
                {
                    c2 = s.LinkedPeptide.BetaPeptide.Sequence[s.SecondSite];
                }
            }

            //Look up their position in the array
            var i1 = 0;
            // Both indices start at 0, so a residue missing from the table codes the same as an
            // unlinked end.
            var i2 = 0;
            // Table entries are distinct, so each character matches at most one index.
            for (int i = 0; i < _union.Length; i++)
            {
                // c1 is '\0' when the first end is unlinked, so index 0 is found without a
                // separate branch.
                if (_union[i] == c1) i1 = i;
                if (_union[i] == c2) i2 = i;
            }

            //Sort the 1 and 2 positions in a way so we keep links specific
            if (i1 == i2) return (i1 * 100 + i2, i1, i2);
            // Larger index times 100 plus smaller, so the pair code ignores order while i1 and i2
            // keep it: with the table above, K at the first site and D at the second give (301, 3,
            // 1), D then K gives (301, 1, 3), an unlinked first end with E gives (200, 0, 2), and
            // K with K gives (303, 3, 3). Splitting the code back with /100 and %100 holds only
            // while the table has at most 100 entries.
            return (Math.Max(i1, i2) * 100 + Math.Min(i1, i2), i1, i2);
        }
    }
}
