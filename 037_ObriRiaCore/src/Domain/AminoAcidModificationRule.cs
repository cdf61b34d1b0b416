/*
 * Models one amino-acid modification rule. A rule holds a title, a type, an elemental composition
 * kept both as text and as a parsed MolecularFormula, and the residue letters it may attach to,
 * split into Sites, NTerminalSites and CTerminalSites. Every constructor starts from the
 * parameterless one's defaults and then overwrites them. The single-character and from/to
 * constructors pass through the same two converters that the deserialization hook uses, so a
 * single site character and a from/to residue pair both end up as composition text and three site
 * lists. The Composition setter reparses the formula on every assignment, and Elements reads that
 * result. The class also carries a fixed list of UniMod tag strings and formats a UniMod accession
 * from an integer id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;

namespace ObriRia.Core.Domain
{
    /// <summary>
    /// A rule to state the possibilities that an amino acid occurs.
    /// </summary>
    [DataContract(IsReference = true)]
    public class AminoAcidModificationRule : DerivableDataContractReferenceBase
    {
        /// <summary>
        /// Backing store for UnimodID. The Unimod property formats its accession text from this
        /// same value on every read, so the id and the text cannot drift apart. It starts at 0 and
        /// no constructor sets it, so a new rule reports the accession "UniMod:0" until an id is
        /// assigned.
        /// </summary>
        private int _unimodID;
        /// <summary>
        /// Text form of the composition as the Composition setter last left it. It is what gets
        /// serialized, through Composition's DataMember. When parsing the assigned text throws
        /// ArgumentException, the setter stores an empty string here instead of the rejected text.
        /// </summary>
        private string _composition;
        /// <summary>
        /// Parsed formula kept in step with _composition. Both branches of the Composition setter
        /// assign a new MolecularFormula here, so it is null only while that setter has never run
        /// on this instance. Elements fills it lazily in that case.
        /// </summary>
        private MolecularFormula _elements;

        /// <summary>
        /// Peptide N-terminal.
        /// </summary>
        public static char NTerminalSiteSymbol
        {
            // Marker character that ConvertLegacySite compares against Site. A Site equal to '{'
            // is read as the peptide N-terminus: NTerminalSites becomes all twenty
            // CommonAminoAcids letters and Sites stays empty. Each read returns the same constant,
            // so comparisons against it are stable.
            get { return '{'; }
        }

        /// <summary>
        /// Peptide C-terminal.
        /// </summary>
        public static char CTerminalSiteSymbol
        {
            // Marker character for the peptide C-terminus, checked in ConvertLegacySite before the
            // N-terminal marker. A Site equal to '}' fills CTerminalSites with all twenty
            // CommonAminoAcids letters and leaves Sites and NTerminalSites empty.
            get { return '}'; }
        }

        /// <summary>
        /// Common modified amino acids - G, A, V, L, I, F, P, S, T, Y, C, M, K, R, H, W, D, E, N, Q.
        /// </summary>
        public static string CommonAminoAcids = "GAVLIFPSTYCMKRHWDENQ";

        /// <summary>
        /// Constructor.
        /// </summary>
        public AminoAcidModificationRule()
        {
            // Every other constructor chains here, directly or through the six-argument overload,
            // so these assignments are only starting values that later assignments may overwrite.
            // Variable is the type a rule keeps only when no type argument replaces it.
            Type = AminoAcidModificationRuleType.Variable;
            // By default a rule may sit on any of the twenty letters of CommonAminoAcids, so Sites
            // holds "GAVLIFPSTYCMKRHWDENQ". The string-site constructors overwrite this with their
            // argument, and the char-site constructors clear it through ConvertLegacySite. In
            // practice only a rule made with this parameterless constructor keeps the
            // twenty-letter list.
            Sites = CommonAminoAcids;
            // The terminal lists start as empty strings rather than null, so a freshly built rule
            // has no null site list. The deserialization hook uses the state where Sites and both
            // terminal lists are null or empty to decide whether to rebuild them from the single
            // Site character.
            NTerminalSites = string.Empty;
            // Set together with NTerminalSites here and in ConvertLegacySite, which clears all
            // three site lists before filling at most one. A new rule therefore starts with both
            // terminal lists empty and only Sites populated.
            CTerminalSites = string.Empty;
            // Assigning through the Composition property instead of the field runs the setter, so
            // _elements is built now. Either branch of the setter leaves _elements non-null, so
            // Elements returns a formula right after construction without using its lazy path.
            Composition = string.Empty;
        }

        /// <summary>
        /// Creates a new instance of the AminoAcidModificationRule class.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="sites">The valid sites.</param>
        /// <param name="composition">The composition.</param>
        /// <param name="type">The type.</param>
        public AminoAcidModificationRule(string title, string sites, string composition, AminoAcidModificationRuleType type)
            : this(title, sites, string.Empty, string.Empty, composition, type)
        {
        }
        
        /// <summary>
        /// Creates a new instance of the AminoAcidModificationRule class.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="sites">The valid sites.</param>
        /// <param name="ntermsites">The valid N-terminal sites.</param>
        /// <param name="ctermsites">The valid C-terminal sites.</param>
        /// <param name="composition">The composition.</param>
        /// <param name="type">The type.</param>
        public AminoAcidModificationRule(string title, string sites, string ntermsites, string ctermsites, string composition, AminoAcidModificationRuleType type)
            : this()
        {
            // Runs after the parameterless constructor, so each argument replaces a default. No
            // argument is checked. A null sites or terminal-sites argument replaces the empty or
            // twenty-letter default with null. Title has no default and is null until set here.
            Title = title;
            // The sites string is stored exactly as given, with no check against CommonAminoAcids.
            // For example, the four-argument overload called with sites "STY" ends with Sites =
            // "STY" and both terminal lists empty, because that overload passes empty strings for
            // them.
            Sites = sites;
            // Unlike the char-site constructors, this path never calls ConvertLegacySite. The
            // three lists come straight from the caller, and Site keeps its default '\0'.
            NTerminalSites = ntermsites;
            // The C-terminal list is taken as given, just like the N-terminal list, so a caller
            // can give a rule sites at the middle and at both ends at once. The char-site
            // constructors cannot do this because they fill only one list.
            CTerminalSites = ctermsites;
            // The composition text goes through the setter and is parsed into _elements here. If
            // parsing throws ArgumentException, the rule keeps an empty composition and an empty
            // formula rather than the given text.
            Composition = composition;
            // Type is a plain auto-property, so assigning it last has no effect on the other
            // fields. It simply replaces the Variable default set by the parameterless
            // constructor.
            Type = type;
        }

        /// <summary>
        /// Creates a new instance of the AminoAcidModificationRule class.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="site">The valid site.</param>
        /// <param name="composition">The composition.</param>
        /// <param name="type">The type.</param>
        public AminoAcidModificationRule(string title, char site, string composition, AminoAcidModificationRuleType type)
            : this()
        {
            // Chains to the parameterless constructor first. Sites therefore holds all twenty
            // common letters until ConvertLegacySite at the end of this constructor clears it.
            Title = title;
            // The single character is the only site input for this overload. It may be a residue
            // letter or one of the terminal markers '{' and '}'. ConvertLegacySite later turns it
            // into one of the three site lists.
            Site = site;
            // Stored through the Composition setter, so the text is parsed into _elements. Text
            // rejected with ArgumentException becomes an empty composition.
            Composition = composition;
            // Replaces the default Variable type with the caller's choice. Nothing later in this
            // constructor reads it.
            Type = type;
            // Must come after Site is assigned, because it reads Site. Tracing it: site 'C' gives
            // Sites = "C" with empty terminal lists, and site '}' gives CTerminalSites equal to
            // the twenty common letters with Sites = "". Without this call the rule would keep the
            // twenty-letter default Sites and the given site would have no effect on matching
            // data.
            ConvertLegacySite();
        }

        /// <summary>
        /// Creates a new instance of the AminoAcidModificationRule class.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="site">The valid site.</param>
        /// <param name="composition">The elemental composition.</param>
        /// <param name="type">The type.</param>
        public AminoAcidModificationRule(string title, char site, Dictionary<Element, double> composition, AminoAcidModificationRuleType type)
            : this()
        {
            // Same flow as the string-composition char overload. Only the composition input
            // differs: it is given as element counts instead of formula text.
            Title = title;
            // Stored before ConvertLegacySite runs at the end of this constructor, which reads it
            // to pick which site list to fill.
            Site = site;
            // The element-count dictionary is first turned into formula text by
            // MolecularFormula.MolecularFormulaString. The Composition setter then parses that
            // text back into _elements. Text is kept as the single source because Elements has no
            // DataMember and only the Composition string is serialized.
            Composition = new MolecularFormula(composition).MolecularFormulaString;
            // Replaces the default Variable type. Assigning it before ConvertLegacySite does not
            // matter, since that method never reads Type.
            Type = type;
            // Turns the single Site character into the three site lists, exactly as in the
            // string-composition char overload. For example, '{' leaves NTerminalSites holding the
            // twenty common letters and Sites empty.
            ConvertLegacySite();
        }

        /// <summary>
        /// Creates a new instance of the AminoAcidModificationRule class.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="from">The source amino acid.</param>
        /// <param name="to">The destination amino acid.</param>
        /// <param name="type">The type.</param>
        /// <remarks>
        /// This constructor exists for legacy purpose.
        /// </remarks>
        public AminoAcidModificationRule(string title, char from, char to, AminoAcidModificationRuleType type)
            : this()
        {
            // Builds a rule from a substitution of one residue by another, given as two amino-acid
            // characters. Composition is not an argument here; ConvertLegacy derives it from the
            // two residues.
            Title = title;
            // From and To are private and are set here only to feed ConvertLegacy, which reads
            // both and then resets them.
            From = from;
            // The destination residue is looked up by AminoAcid.GetAminoAcid inside ConvertLegacy.
            // A character it cannot resolve surfaces there, not here.
            To = to;
            // Set before the conversions, which do not read Type, so it keeps the caller's value.
            Type = type;
            // Must run before ConvertLegacySite: it copies From into Site, and the site conversion
            // reads Site. It also derives Composition from the two residues and resets From and To
            // to '\0', so the serialized form of this rule looks like one built from a single
            // site.
            ConvertLegacy();
            // Tracing from 'A' to 'G': ConvertLegacy leaves Site = 'A' and clears From and To.
            // This call then gives Sites = "A" and empty terminal lists, replacing the
            // twenty-letter default.
            ConvertLegacySite();
        }

        /// <summary>
        /// Gets or sets the Id of the object.
        /// </summary>
        [DataMember(Order = 0)]
        public virtual int Id { get; set; }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        [DataMember(Order = 1)]
        public virtual string Title { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        [DataMember(Order = 2)]
        public virtual AminoAcidModificationRuleType Type { get; set; }

        /// <summary>
        /// Gets or sets the source amino acid.
        /// </summary>
        [DataMember(Order = 3)] // Legacy purpose.
        private char From { get; set; }

        /// <summary>
        /// Gets or sets the destination amino acid.
        /// </summary>
        [DataMember(Order = 4)] // Legacy purpose.
        private char To { get; set; }

        /// <summary>
        /// Gets or sets the total elemental composition.
        /// </summary>
        [DataMember(Order = 6)]
        public virtual string Composition
        {
            // Returns whatever the setter last stored. After a rejected parse that is an empty
            // string, not the text the caller assigned.
            get
            {
                return _composition;
            }
            set
            {
                // Stores the raw text before parsing. When the MolecularFormula constructor throws
                // ArgumentException, the catch below overwrites both fields, so the property never
                // keeps text whose parse failed with that exception.
                try
                {
                    _composition = value;
                    // Reparsing on every assignment keeps _elements matching _composition, so
                    // Elements never needs to parse again after a set. Assigning the same text
                    // twice still builds a new MolecularFormula each time.
                    _elements = new MolecularFormula(_composition);
                }
                catch (ArgumentException)
                {
                    // On this fallback the rejected text is dropped and the property reads back as
                    // "". For example, assigning text the parser rejects with ArgumentException
                    // and then reading Composition gives an empty string. Only ArgumentException
                    // is caught. Any other exception from the constructor leaves _composition
                    // holding the new text and _elements holding the previous formula.
                    _composition = string.Empty;
                    // An empty MolecularFormula is paired with the empty text, so the two fields
                    // still describe the same (empty) composition after a failed parse.
                    _elements = new MolecularFormula();
                }
            }
        }

        /// <summary>
        /// Gets or sets the sites.
        /// </summary>
        [DataMember(Order = 7)]
        public virtual string Sites { get; set; }

        /// <summary>
        /// Gets or sets the N-terminal sites.
        /// </summary>
        [DataMember(Order = 8)]
        public virtual string NTerminalSites { get; set; }

        /// <summary>
        /// Gets or sets the C-terminal sites.
        /// </summary>
        [DataMember(Order = 9)]
        public virtual string CTerminalSites { get; set; }

        /// <summary>
        /// Gets the total elemental composition.
        /// </summary>
        public virtual MolecularFormula Elements
        {
            // Lazy path for an instance whose Composition setter never ran, when _elements is
            // still null. It builds the formula from the current Composition text on first read
            // and caches it in _elements, so later reads return the same object. Once the setter
            // has run, this simply returns the cached field.
            get { return _elements ?? (_elements = new MolecularFormula(Composition)); }
        }

        /// <summary>
        /// Gets or sets the site.
        /// </summary>
        [DataMember(Order = 5)] // Legacy purpose.
        public virtual char Site { get; set; }

        /// <summary>
        /// Clones a new instance of the AminoAcidModificationRule class with same data.
        /// </summary>
        /// <returns>A new instance of the AminoAcidModificationRule class with same data.</returns>
        /// <remarks>
        /// The clone has a new Id.
        /// </remarks>
        public virtual AminoAcidModificationRule Clone()
        {
            // Copies only Title, the three site lists, Composition and Type through the
            // six-argument constructor. Id is not passed, so the clone gets whatever Id its
            // construction yields. Site is also not copied and stays '\0', which does not matter
            // because the site lists are copied directly and ConvertLegacySite is not called.
            // Composition passes through the setter again, so the clone gets its own parsed
            // MolecularFormula instead of sharing the original's. UnimodID is copied in the object
            // initializer after the constructor has run, and the clone's Unimod text follows from
            // it.
            return new AminoAcidModificationRule(Title, Sites, NTerminalSites, CTerminalSites, Composition, Type)
            {
                UnimodID = UnimodID
            };
        }

        /// <summary>
        /// Method called after an instance of the AminoAcidModificationRule class has been deserialized.
        /// </summary>
        /// <param name="context">The streaming context.</param>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // From and To are both nonzero only in stored data written in the substitution form.
            // ConvertLegacy resets them to '\0', so data saved after a conversion stores '\0' for
            // both and skips this branch on the next load. If only one of the two is nonzero, no
            // conversion happens.
            if (From != '\0' && To != '\0')
            {
                // Runs before the site check below because it sets Site from From, and
                // ConvertLegacySite reads Site. It also replaces any stored Composition with the
                // difference derived from the two residues.
                ConvertLegacy();
            }

            // The site lists are rebuilt only when all three are null or empty. Data that carries
            // any site list keeps its lists as stored, and Site is then ignored. The check covers
            // missing members, which arrive as null, as well as empty strings.
            if (string.IsNullOrEmpty(Sites) && string.IsNullOrEmpty(CTerminalSites) && string.IsNullOrEmpty(NTerminalSites))
            {
                // Rebuilds the lists from the stored single Site. For example, stored Site 'M'
                // with no site lists gives Sites = "M", and stored Site '{' gives NTerminalSites
                // with the twenty common letters.
                ConvertLegacySite();
            }
        }

        /// <summary>
        /// Converts the object deserialized from earlier version.
        /// </summary>
        private void ConvertLegacy()
        {
            // Site takes the source residue. Each caller runs ConvertLegacySite afterwards to turn
            // it into the site lists.
            Site = From;
            // Looks up both residues through AminoAcid.GetAminoAcid. It passes the destination's
            // composition first and the source's second to MolecularFormula.Difference, and stores
            // the result's text through the Composition setter, so _elements is rebuilt as well.
            // Nothing here catches a failure from the lookups or from Difference.
            Composition = MolecularFormula.Difference(AminoAcid.GetAminoAcid(To).Composition, AminoAcid.GetAminoAcid(From).Composition).MolecularFormulaString;
            // Resetting From to '\0' makes the OnDeserialized test fail for data saved after this
            // point, so the conversion is not repeated on a later load and does not overwrite Site
            // and Composition again.
            From = '\0';
            // Reset alongside From. The deserialization check needs both characters nonzero, so
            // clearing both ends the substitution form for good.
            To = '\0';
        }

        /// <summary>
        /// Converts the object deserialized from earlier version.
        /// </summary>
        private void ConvertLegacySite()
        {
            // Clears all three lists first so that exactly one of them is filled afterwards,
            // whatever they held before. Without this, the twenty-letter Sites default from the
            // parameterless constructor would survive next to a terminal list.
            Sites = string.Empty;
            CTerminalSites = string.Empty;
            NTerminalSites = string.Empty;

            // C-terminal
            if (Site == CTerminalSiteSymbol)
            {
                // A C-terminal rule may apply to any of the twenty common letters at the peptide's
                // end, so the list gets the full CommonAminoAcids string rather than a single
                // letter.
                CTerminalSites = CommonAminoAcids;
                // Returns early so Sites stays empty. The rule then matches only at the C-terminus
                // and not at every occurrence of a residue.
                return;
            }

            // N-terminal
            if (Site == NTerminalSiteSymbol)
            {
                // Same treatment for the N-terminal marker: all twenty common letters become valid
                // at the peptide start.
                NTerminalSites = CommonAminoAcids;
                // Early return keeps Sites and CTerminalSites empty for an N-terminal rule,
                // mirroring the C-terminal branch.
                return;
            }

            // Any other character becomes a one-character Sites string, with no check against
            // CommonAminoAcids or for case. For example, Site 'S' gives Sites = "S", and 'X' gives
            // Sites = "X".
            Sites = Site.ToString();
        }

        /// <summary>
        /// Gets a list of UniMod tags.
        /// </summary>
        private static IEnumerable<string> _unimodTags
        {
            // Has no backing field: each read builds a new lazy sequence over the constant below,
            // and UnimodTags turns it into a list.
            get
            {
                // The + here joins only literals in a const declaration, so the result is one
                // constant string and no joining runs when the property is read. Entries are
                // separated only by commas, so no entry may contain a comma of its own. The last
                // entry has no trailing comma, which keeps Split from producing an empty final
                // item. Each entry is a name followed by a site in parentheses: a residue letter,
                // or a terminal form such as N-term, C-term, N-term C or C-term K.
                const string unimodTags =
                    "15N-oxobutanoic (N-term C)," +
                    "2-dimethylsuccinyl (C)," +
                    "2-monomethylsuccinyl (C)," +
                    "2-nitrobenzyl (Y)," +
                    "2-succinyl (C)," +
                    "2HPG (R)," +
                    "3-deoxyglucosone (R)," +
                    "3-phosphoglyceryl (K)," +
                    "3sulfo (N-term)," +
                    "4-ONE (C)," +
                    "4-ONE (H)," +
                    "4-ONE (K)," +
                    "4-ONE Delta:H(-2)O(-1) (C)," +
                    "4-ONE Delta:H(-2)O(-1) (H)," +
                    "4-ONE Delta:H(-2)O(-1) (K)," +
                    "4AcAllylGal (C)," +
                    "a-type-ion (C-term)," +
                    "AccQTag (K)," +
                    "AccQTag (N-term)," +
                    "Acetyl (C)," +
                    "Acetyl (H)," +
                    "Acetyl (K)," +
                    "Acetyl (N-term)," +
                    "Acetyl (S)," +
                    "Acetyl (T)," +
                    "Acetyl (Y)," +
                    "Acetyl:13C(2) (K)," +
                    "Acetyl:2H(3) (H)," +
                    "Acetyl:2H(3) (K)," +
                    "Acetyl:2H(3) (N-term)," +
                    "Acetyl:2H(3) (S)," +
                    "Acetyl:2H(3) (T)," +
                    "Acetyl:2H(3) (Y)," +
                    "Acetyldeoxyhypusine (K)," +
                    "Acetylhypusine (K)," +
                    "ADP-Ribosyl (C)," +
                    "ADP-Ribosyl (D)," +
                    "ADP-Ribosyl (E)," +
                    "ADP-Ribosyl (K)," +
                    "ADP-Ribosyl (N)," +
                    "ADP-Ribosyl (R)," +
                    "ADP-Ribosyl (S)," +
                    "ADP-Ribosyl (T)," +
                    "AEBS (H)," +
                    "AEBS (K)," +
                    "AEBS (S)," +
                    "AEBS (Y)," +
                    "AEC-MAEC (S)," +
                    "AEC-MAEC (T)," +
                    "AEC-MAEC:2H(4) (S)," +
                    "AEC-MAEC:2H(4) (T)," +
                    "AHA-Alkyne (M)," +
                    "AHA-Alkyne-KDDDD (M)," +
                    "AHA-SS (M)," +
                    "AHA-SS_CAM (M)," +
                    "Ahx2 Hsl (C-term)," +
                    "Ala->Arg (A)," +
                    "Ala->Asn (A)," +
                    "Ala->Asp (A)," +
                    "Ala->Cys (A)," +
                    "Ala->Gln (A)," +
                    "Ala->Glu (A)," +
                    "Ala->Gly (A)," +
                    "Ala->His (A)," +
                    "Ala->Lys (A)," +
                    "Ala->Met (A)," +
                    "Ala->Phe (A)," +
                    "Ala->Pro (A)," +
                    "Ala->Ser (A)," +
                    "Ala->Thr (A)," +
                    "Ala->Trp (A)," +
                    "Ala->Tyr (A)," +
                    "Ala->Val (A)," +
                    "Ala->Xle (A)," +
                    "Amidated (C-term)," +
                    "Amidine (K)," +
                    "Amidine (N-term)," +
                    "Amidino (C)," +
                    "Amino (Y)," +
                    "Ammonia-loss (N)," +
                    "Ammonia-loss (N-term C)," +
                    "Ammonium (C-term)," +
                    "Ammonium (D)," +
                    "Ammonium (E)," +
                    "AMTzHexNAc2 (N)," +
                    "AMTzHexNAc2 (S)," +
                    "AMTzHexNAc2 (T)," +
                    "Archaeol (C)," +
                    "Arg (N-term)," +
                    "Arg->Ala (R)," +
                    "Arg->Asn (R)," +
                    "Arg->Asp (R)," +
                    "Arg->Cys (R)," +
                    "Arg->Gln (R)," +
                    "Arg->Glu (R)," +
                    "Arg->GluSA (R)," +
                    "Arg->Gly (R)," +
                    "Arg->His (R)," +
                    "Arg->Lys (R)," +
                    "Arg->Met (R)," +
                    "Arg->Npo (R)," +
                    "Arg->Orn (R)," +
                    "Arg->Phe (R)," +
                    "Arg->Pro (R)," +
                    "Arg->Ser (R)," +
                    "Arg->Thr (R)," +
                    "Arg->Trp (R)," +
                    "Arg->Tyr (R)," +
                    "Arg->Val (R)," +
                    "Arg->Xle (R)," +
                    "Arg-loss (C-term R)," +
                    "Arg2PG (R)," +
                    "Argbiotinhydrazide (R)," +
                    "AROD (C)," +
                    "Asn->Ala (N)," +
                    "Asn->Arg (N)," +
                    "Asn->Asp (N)," +
                    "Asn->Cys (N)," +
                    "Asn->Gln (N)," +
                    "Asn->Glu (N)," +
                    "Asn->Gly (N)," +
                    "Asn->His (N)," +
                    "Asn->Lys (N)," +
                    "Asn->Met (N)," +
                    "Asn->Phe (N)," +
                    "Asn->Pro (N)," +
                    "Asn->Ser (N)," +
                    "Asn->Thr (N)," +
                    "Asn->Trp (N)," +
                    "Asn->Tyr (N)," +
                    "Asn->Val (N)," +
                    "Asn->Xle (N)," +
                    "Asp->Ala (D)," +
                    "Asp->Arg (D)," +
                    "Asp->Asn (D)," +
                    "Asp->Cys (D)," +
                    "Asp->Gln (D)," +
                    "Asp->Glu (D)," +
                    "Asp->Gly (D)," +
                    "Asp->His (D)," +
                    "Asp->Lys (D)," +
                    "Asp->Met (D)," +
                    "Asp->Phe (D)," +
                    "Asp->Pro (D)," +
                    "Asp->Ser (D)," +
                    "Asp->Thr (D)," +
                    "Asp->Trp (D)," +
                    "Asp->Tyr (D)," +
                    "Asp->Val (D)," +
                    "Asp->Xle (D)," +
                    "Atto495Maleimide (C)," +
                    "azole (C)," +
                    "azole (S)," +
                    "Bacillosamine (N)," +
                    "BADGE (C)," +
                    "BDMAPP (H)," +
                    "BDMAPP (K)," +
                    "BDMAPP (W)," +
                    "BDMAPP (Y)," +
                    "Benzoyl (K)," +
                    "Benzoyl (N-term)," +
                    "benzylguanidine (K)," +
                    "beta FNA (C)," +
                    "beta FNA (K)," +
                    "BHT (C)," +
                    "BHT (H)," +
                    "BHT (K)," +
                    "BHTOH (C)," +
                    "BHTOH (H)," +
                    "BHTOH (K)," +
                    "Biotin (K)," +
                    "Biotin (N-term)," +
                    "Biotin-HPDP (C)," +
                    "Biotin-PEG-PRA (M)," +
                    "Biotin-PEO-Amine (D)," +
                    "Biotin-PEO-Amine (E)," +
                    "Biotin-phenacyl (C)," +
                    "Biotin-phenacyl (H)," +
                    "Biotin-phenacyl (S)," +
                    "Biotin-tyramide (Y)," +
                    "Biotin:Cayman-10013 (C)," +
                    "Biotin:Cayman-10141 (C)," +
                    "Biotin:Invitrogen-M1602 (C)," +
                    "Biotin:Sigma-B1267 (C)," +
                    "Biotin:Thermo-21325 (K)," +
                    "Biotin:Thermo-21330 (K)," +
                    "Biotin:Thermo-21330 (N-term)," +
                    "Biotin:Thermo-21345 (Q)," +
                    "Biotin:Thermo-21360 (X)," +
                    "Biotin:Thermo-21901 2H2O (C)," +
                    "Biotin:Thermo-21901 H2O (C)," +
                    "Biotin:Thermo-21911 (C)," +
                    "Biotin:Thermo-33033 (X)," +
                    "Biotin:Thermo-33033-H (X)," +
                    "Biotin:Thermo-88310 (K)," +
                    "Biotin:Thermo-88317 (S)," +
                    "Biotin:Thermo-88317 (Y)," +
                    "biotinAcrolein298 (C)," +
                    "biotinAcrolein298 (H)," +
                    "biotinAcrolein298 (K)," +
                    "BisANS (K)," +
                    "bisANS-sulfonates (K)," +
                    "bisANS-sulfonates (S)," +
                    "bisANS-sulfonates (T)," +
                    "BITC (C)," +
                    "BITC (K)," +
                    "BITC (N-term)," +
                    "BMOE (C)," +
                    "BMP-piperidinol (C)," +
                    "BMP-piperidinol (M)," +
                    "Bodipy (C)," +
                    "Brij35 (N-term)," +
                    "Brij58 (N-term)," +
                    "Bromo (F)," +
                    "Bromo (H)," +
                    "Bromo (W)," +
                    "Bromo (Y)," +
                    "Bromobimane (C)," +
                    "Butyryl (K)," +
                    "C8-QAT (K)," +
                    "C8-QAT (N-term)," +
                    "CAF (N-term)," +
                    "CAMthiopropanoyl (K)," +
                    "Can-FP-biotin (S)," +
                    "Can-FP-biotin (T)," +
                    "Can-FP-biotin (Y)," +
                    "Carbamidomethyl (C)," +
                    "Carbamidomethyl (D)," +
                    "Carbamidomethyl (E)," +
                    "Carbamidomethyl (H)," +
                    "Carbamidomethyl (K)," +
                    "Carbamidomethyl (N-term)," +
                    "Carbamidomethyl (S)," +
                    "Carbamidomethyl (T)," +
                    "Carbamidomethyl (U)," +
                    "Carbamidomethyl (Y)," +
                    "CarbamidomethylDTT (C)," +
                    "Carbamyl (C)," +
                    "Carbamyl (K)," +
                    "Carbamyl (M)," +
                    "Carbamyl (N-term)," +
                    "Carbamyl (R)," +
                    "Carbamyl (S)," +
                    "Carbamyl (T)," +
                    "Carbamyl (Y)," +
                    "Carbofuran (S)," +
                    "Carboxy (D)," +
                    "Carboxy (E)," +
                    "Carboxy (K)," +
                    "Carboxy (W)," +
                    "Carboxyethyl (H)," +
                    "Carboxyethyl (K)," +
                    "Carboxyethylpyrrole (K)," +
                    "Carboxymethyl (C)," +
                    "Carboxymethyl (K)," +
                    "Carboxymethyl (N-term)," +
                    "Carboxymethyl (U)," +
                    "Carboxymethyl (W)," +
                    "Carboxymethyl:13C(2) (C)," +
                    "CarboxymethylDMAP (N-term)," +
                    "CarboxymethylDTT (C)," +
                    "Cation:Ag (C-term)," +
                    "Cation:Ag (D)," +
                    "Cation:Ag (E)," +
                    "Cation:Ca[II] (C-term)," +
                    "Cation:Ca[II] (D)," +
                    "Cation:Ca[II] (E)," +
                    "Cation:Cu[I] (C-term)," +
                    "Cation:Cu[I] (D)," +
                    "Cation:Cu[I] (E)," +
                    "Cation:Cu[I] (H)," +
                    "Cation:Fe[II] (C-term)," +
                    "Cation:Fe[II] (D)," +
                    "Cation:Fe[II] (E)," +
                    "Cation:K (C-term)," +
                    "Cation:K (D)," +
                    "Cation:K (E)," +
                    "Cation:Li (C-term)," +
                    "Cation:Li (D)," +
                    "Cation:Li (E)," +
                    "Cation:Mg[II] (C-term)," +
                    "Cation:Mg[II] (D)," +
                    "Cation:Mg[II] (E)," +
                    "Cation:Na (C-term)," +
                    "Cation:Na (D)," +
                    "Cation:Na (E)," +
                    "Cation:Ni[II] (C-term)," +
                    "Cation:Ni[II] (D)," +
                    "Cation:Ni[II] (E)," +
                    "Cation:Zn[II] (C-term)," +
                    "Cation:Zn[II] (D)," +
                    "Cation:Zn[II] (E)," +
                    "Cation:Zn[II] (H)," +
                    "cGMP (C)," +
                    "cGMP (S)," +
                    "cGMP RMP-loss (C)," +
                    "cGMP RMP-loss (S)," +
                    "CHDH (D)," +
                    "Chlorination (Y)," +
                    "Chlorpyrifos (S)," +
                    "Chlorpyrifos (T)," +
                    "Chlorpyrifos (Y)," +
                    "CLIP_TRAQ_2 (K)," +
                    "CLIP_TRAQ_2 (N-term)," +
                    "CLIP_TRAQ_2 (Y)," +
                    "CLIP_TRAQ_3 (K)," +
                    "CLIP_TRAQ_3 (N-term)," +
                    "CLIP_TRAQ_3 (Y)," +
                    "CLIP_TRAQ_4 (K)," +
                    "CLIP_TRAQ_4 (N-term)," +
                    "CLIP_TRAQ_4 (Y)," +
                    "CoenzymeA (C)," +
                    "Cresylphosphate (H)," +
                    "Cresylphosphate (K)," +
                    "Cresylphosphate (R)," +
                    "Cresylphosphate (S)," +
                    "Cresylphosphate (T)," +
                    "Cresylphosphate (Y)," +
                    "CresylSaligeninPhosphate (H)," +
                    "CresylSaligeninPhosphate (K)," +
                    "CresylSaligeninPhosphate (R)," +
                    "CresylSaligeninPhosphate (S)," +
                    "CresylSaligeninPhosphate (T)," +
                    "CresylSaligeninPhosphate (Y)," +
                    "Crotonaldehyde (C)," +
                    "Crotonaldehyde (H)," +
                    "Crotonaldehyde (K)," +
                    "Crotonyl (K)," +
                    "CuSMo (C)," +
                    "CUSTOM0 (A)," +
                    "CUSTOM0 (C)," +
                    "CUSTOM0 (C-term)," +
                    "CUSTOM0 (D)," +
                    "CUSTOM0 (E)," +
                    "CUSTOM0 (F)," +
                    "CUSTOM0 (G)," +
                    "CUSTOM0 (H)," +
                    "CUSTOM0 (I)," +
                    "CUSTOM0 (K)," +
                    "CUSTOM0 (L)," +
                    "CUSTOM0 (M)," +
                    "CUSTOM0 (N)," +
                    "CUSTOM0 (N-term)," +
                    "CUSTOM0 (P)," +
                    "CUSTOM0 (Q)," +
                    "CUSTOM0 (R)," +
                    "CUSTOM0 (S)," +
                    "CUSTOM0 (T)," +
                    "CUSTOM0 (V)," +
                    "CUSTOM0 (W)," +
                    "CUSTOM0 (Y)," +
                    "CUSTOM1 (A)," +
                    "CUSTOM1 (C)," +
                    "CUSTOM1 (C-term)," +
                    "CUSTOM1 (D)," +
                    "CUSTOM1 (E)," +
                    "CUSTOM1 (F)," +
                    "CUSTOM1 (G)," +
                    "CUSTOM1 (H)," +
                    "CUSTOM1 (I)," +
                    "CUSTOM1 (K)," +
                    "CUSTOM1 (L)," +
                    "CUSTOM1 (M)," +
                    "CUSTOM1 (N)," +
                    "CUSTOM1 (N-term)," +
                    "CUSTOM1 (P)," +
                    "CUSTOM1 (Q)," +
                    "CUSTOM1 (R)," +
                    "CUSTOM1 (S)," +
                    "CUSTOM1 (T)," +
                    "CUSTOM1 (V)," +
                    "CUSTOM1 (W)," +
                    "CUSTOM1 (Y)," +
                    "CUSTOM2 (A)," +
                    "CUSTOM2 (C)," +
                    "CUSTOM2 (C-term)," +
                    "CUSTOM2 (D)," +
                    "CUSTOM2 (E)," +
                    "CUSTOM2 (F)," +
                    "CUSTOM2 (G)," +
                    "CUSTOM2 (H)," +
                    "CUSTOM2 (I)," +
                    "CUSTOM2 (K)," +
                    "CUSTOM2 (L)," +
                    "CUSTOM2 (M)," +
                    "CUSTOM2 (N)," +
                    "CUSTOM2 (N-term)," +
                    "CUSTOM2 (P)," +
                    "CUSTOM2 (Q)," +
                    "CUSTOM2 (R)," +
                    "CUSTOM2 (S)," +
                    "CUSTOM2 (T)," +
                    "CUSTOM2 (V)," +
                    "CUSTOM2 (W)," +
                    "CUSTOM2 (Y)," +
                    "CUSTOM3 (A)," +
                    "CUSTOM3 (C)," +
                    "CUSTOM3 (C-term)," +
                    "CUSTOM3 (D)," +
                    "CUSTOM3 (E)," +
                    "CUSTOM3 (F)," +
                    "CUSTOM3 (G)," +
                    "CUSTOM3 (H)," +
                    "CUSTOM3 (I)," +
                    "CUSTOM3 (K)," +
                    "CUSTOM3 (L)," +
                    "CUSTOM3 (M)," +
                    "CUSTOM3 (N)," +
                    "CUSTOM3 (N-term)," +
                    "CUSTOM3 (P)," +
                    "CUSTOM3 (Q)," +
                    "CUSTOM3 (R)," +
                    "CUSTOM3 (S)," +
                    "CUSTOM3 (T)," +
                    "CUSTOM3 (V)," +
                    "CUSTOM3 (W)," +
                    "CUSTOM3 (Y)," +
                    "CUSTOM4 (A)," +
                    "CUSTOM4 (C)," +
                    "CUSTOM4 (C-term)," +
                    "CUSTOM4 (D)," +
                    "CUSTOM4 (E)," +
                    "CUSTOM4 (F)," +
                    "CUSTOM4 (G)," +
                    "CUSTOM4 (H)," +
                    "CUSTOM4 (I)," +
                    "CUSTOM4 (K)," +
                    "CUSTOM4 (L)," +
                    "CUSTOM4 (M)," +
                    "CUSTOM4 (N)," +
                    "CUSTOM4 (N-term)," +
                    "CUSTOM4 (P)," +
                    "CUSTOM4 (Q)," +
                    "CUSTOM4 (R)," +
                    "CUSTOM4 (S)," +
                    "CUSTOM4 (T)," +
                    "CUSTOM4 (V)," +
                    "CUSTOM4 (W)," +
                    "CUSTOM4 (Y)," +
                    "CUSTOM5 (A)," +
                    "CUSTOM5 (C)," +
                    "CUSTOM5 (C-term)," +
                    "CUSTOM5 (D)," +
                    "CUSTOM5 (E)," +
                    "CUSTOM5 (F)," +
                    "CUSTOM5 (G)," +
                    "CUSTOM5 (H)," +
                    "CUSTOM5 (I)," +
                    "CUSTOM5 (K)," +
                    "CUSTOM5 (L)," +
                    "CUSTOM5 (M)," +
                    "CUSTOM5 (N)," +
                    "CUSTOM5 (N-term)," +
                    "CUSTOM5 (P)," +
                    "CUSTOM5 (Q)," +
                    "CUSTOM5 (R)," +
                    "CUSTOM5 (S)," +
                    "CUSTOM5 (T)," +
                    "CUSTOM5 (V)," +
                    "CUSTOM5 (W)," +
                    "CUSTOM5 (Y)," +
                    "CUSTOM6 (A)," +
                    "CUSTOM6 (C)," +
                    "CUSTOM6 (C-term)," +
                    "CUSTOM6 (D)," +
                    "CUSTOM6 (E)," +
                    "CUSTOM6 (F)," +
                    "CUSTOM6 (G)," +
                    "CUSTOM6 (H)," +
                    "CUSTOM6 (I)," +
                    "CUSTOM6 (K)," +
                    "CUSTOM6 (L)," +
                    "CUSTOM6 (M)," +
                    "CUSTOM6 (N)," +
                    "CUSTOM6 (N-term)," +
                    "CUSTOM6 (P)," +
                    "CUSTOM6 (Q)," +
                    "CUSTOM6 (R)," +
                    "CUSTOM6 (S)," +
                    "CUSTOM6 (T)," +
                    "CUSTOM6 (V)," +
                    "CUSTOM6 (W)," +
                    "CUSTOM6 (Y)," +
                    "CUSTOM7 (A)," +
                    "CUSTOM7 (C)," +
                    "CUSTOM7 (C-term)," +
                    "CUSTOM7 (D)," +
                    "CUSTOM7 (E)," +
                    "CUSTOM7 (F)," +
                    "CUSTOM7 (G)," +
                    "CUSTOM7 (H)," +
                    "CUSTOM7 (I)," +
                    "CUSTOM7 (K)," +
                    "CUSTOM7 (L)," +
                    "CUSTOM7 (M)," +
                    "CUSTOM7 (N)," +
                    "CUSTOM7 (N-term)," +
                    "CUSTOM7 (P)," +
                    "CUSTOM7 (Q)," +
                    "CUSTOM7 (R)," +
                    "CUSTOM7 (S)," +
                    "CUSTOM7 (T)," +
                    "CUSTOM7 (V)," +
                    "CUSTOM7 (W)," +
                    "CUSTOM7 (Y)," +
                    "CUSTOM8 (A)," +
                    "CUSTOM8 (C)," +
                    "CUSTOM8 (C-term)," +
                    "CUSTOM8 (D)," +
                    "CUSTOM8 (E)," +
                    "CUSTOM8 (F)," +
                    "CUSTOM8 (G)," +
                    "CUSTOM8 (H)," +
                    "CUSTOM8 (I)," +
                    "CUSTOM8 (K)," +
                    "CUSTOM8 (L)," +
                    "CUSTOM8 (M)," +
                    "CUSTOM8 (N)," +
                    "CUSTOM8 (N-term)," +
                    "CUSTOM8 (P)," +
                    "CUSTOM8 (Q)," +
                    "CUSTOM8 (R)," +
                    "CUSTOM8 (S)," +
                    "CUSTOM8 (T)," +
                    "CUSTOM8 (V)," +
                    "CUSTOM8 (W)," +
                    "CUSTOM8 (Y)," +
                    "CUSTOM9 (A)," +
                    "CUSTOM9 (C)," +
                    "CUSTOM9 (C-term)," +
                    "CUSTOM9 (D)," +
                    "CUSTOM9 (E)," +
                    "CUSTOM9 (F)," +
                    "CUSTOM9 (G)," +
                    "CUSTOM9 (H)," +
                    "CUSTOM9 (I)," +
                    "CUSTOM9 (K)," +
                    "CUSTOM9 (L)," +
                    "CUSTOM9 (M)," +
                    "CUSTOM9 (N)," +
                    "CUSTOM9 (N-term)," +
                    "CUSTOM9 (P)," +
                    "CUSTOM9 (Q)," +
                    "CUSTOM9 (R)," +
                    "CUSTOM9 (S)," +
                    "CUSTOM9 (T)," +
                    "CUSTOM9 (V)," +
                    "CUSTOM9 (W)," +
                    "CUSTOM9 (Y)," +
                    "Cy3-maleimide (C)," +
                    "Cy3b-maleimide (C)," +
                    "Cyano (C)," +
                    "CyDye-Cy3 (C)," +
                    "CyDye-Cy5 (C)," +
                    "Cys->Ala (C)," +
                    "Cys->Arg (C)," +
                    "Cys->Asn (C)," +
                    "Cys->Asp (C)," +
                    "Cys->CamSec (C)," +
                    "Cys->Dha (C)," +
                    "Cys->ethylaminoAla (C)," +
                    "Cys->Gln (C)," +
                    "Cys->Glu (C)," +
                    "Cys->Gly (C)," +
                    "Cys->His (C)," +
                    "Cys->Lys (C)," +
                    "Cys->Met (C)," +
                    "Cys->methylaminoAla (C)," +
                    "Cys->Oxoalanine (C)," +
                    "Cys->Phe (C)," +
                    "Cys->Pro (C)," +
                    "Cys->SecNEM (C)," +
                    "Cys->SecNEM:2H(5) (C)," +
                    "Cys->Ser (C)," +
                    "Cys->Thr (C)," +
                    "Cys->Trp (C)," +
                    "Cys->Tyr (C)," +
                    "Cys->Val (C)," +
                    "Cys->Xle (C)," +
                    "Cysteinyl (C)," +
                    "cysTMT (C)," +
                    "cysTMT6plex (C)," +
                    "Cytopiloyne (C)," +
                    "Cytopiloyne (K)," +
                    "Cytopiloyne (N-term)," +
                    "Cytopiloyne (P)," +
                    "Cytopiloyne (R)," +
                    "Cytopiloyne (S)," +
                    "Cytopiloyne (Y)," +
                    "Cytopiloyne water (C)," +
                    "Cytopiloyne water (K)," +
                    "Cytopiloyne water (N-term)," +
                    "Cytopiloyne water (R)," +
                    "Cytopiloyne water (S)," +
                    "Cytopiloyne water (T)," +
                    "Cytopiloyne water (Y)," +
                    "DAET (S)," +
                    "DAET (T)," +
                    "Dansyl (K)," +
                    "Dansyl (N-term)," +
                    "Dap-DSP (A)," +
                    "Dap-DSP (E)," +
                    "Dap-DSP (K)," +
                    "Deamidated (N)," +
                    "Deamidated (Q)," +
                    "Deamidated (R)," +
                    "Deamidated:18O(1) (N)," +
                    "Deamidated:18O(1) (Q)," +
                    "Decanoyl (S)," +
                    "Decanoyl (T)," +
                    "DEDGFLYMVYASQETFG (K)," +
                    "Dehydrated (D)," +
                    "Dehydrated (N-term C)," +
                    "Dehydrated (S)," +
                    "Dehydrated (T)," +
                    "Dehydrated (Y)," +
                    "Dehydro (C)," +
                    "Delta:H(1)N(-1)18O(1) (N)," +
                    "Delta:H(2)C(2) (H)," +
                    "Delta:H(2)C(2) (K)," +
                    "Delta:H(2)C(2) (N-term)," +
                    "Delta:H(2)C(3) (K)," +
                    "Delta:H(2)C(3)O(1) (K)," +
                    "Delta:H(2)C(3)O(1) (R)," +
                    "Delta:H(2)C(5) (K)," +
                    "Delta:H(4)C(2) (H)," +
                    "Delta:H(4)C(2) (K)," +
                    "Delta:H(4)C(2) (N-term)," +
                    "Delta:H(4)C(2)O(-1)S(1) (S)," +
                    "Delta:H(4)C(3) (H)," +
                    "Delta:H(4)C(3) (K)," +
                    "Delta:H(4)C(3)O(1) (C)," +
                    "Delta:H(4)C(3)O(1) (H)," +
                    "Delta:H(4)C(3)O(1) (K)," +
                    "Delta:H(4)C(6) (K)," +
                    "Delta:H(5)C(2) (P)," +
                    "Delta:H(6)C(3)O(1) (C)," +
                    "Delta:H(6)C(3)O(1) (H)," +
                    "Delta:H(6)C(3)O(1) (K)," +
                    "Delta:H(6)C(6)O(1) (K)," +
                    "Delta:H(8)C(6)O(1) (K)," +
                    "Delta:H(8)C(6)O(2) (K)," +
                    "Delta:Hg(1) (C)," +
                    "Delta:S(-1)Se(1) (C)," +
                    "Delta:S(-1)Se(1) (M)," +
                    "Delta:Se(1) (C)," +
                    "Deoxy (D)," +
                    "Deoxy (S)," +
                    "Deoxy (T)," +
                    "Deoxyhypusine (K)," +
                    "Deoxyhypusine (Q)," +
                    "DeStreak (C)," +
                    "Dethiomethyl (M)," +
                    "DFDNB (K)," +
                    "DFDNB (N)," +
                    "DFDNB (Q)," +
                    "DFDNB (R)," +
                    "dHex (N)," +
                    "dHex (S)," +
                    "dHex (T)," +
                    "dHex(1)Hex(1) (S)," +
                    "dHex(1)Hex(1) (T)," +
                    "dHex(1)Hex(1)HexA(1)HexNAc(3) (S)," +
                    "dHex(1)Hex(1)HexA(1)HexNAc(3) (T)," +
                    "dHex(1)Hex(1)HexNAc(1)Kdn(1) (S)," +
                    "dHex(1)Hex(1)HexNAc(1)Kdn(1) (T)," +
                    "dHex(1)Hex(1)HexNAc(1)NeuAc(1) (S)," +
                    "dHex(1)Hex(1)HexNAc(1)NeuAc(1) (T)," +
                    "dHex(1)Hex(1)HexNAc(1)NeuGc(1) (S)," +
                    "dHex(1)Hex(1)HexNAc(1)NeuGc(1) (T)," +
                    "dHex(1)Hex(1)HexNAc(2)Kdn(1) (S)," +
                    "dHex(1)Hex(1)HexNAc(2)Kdn(1) (T)," +
                    "dHex(1)Hex(1)HexNAc(2)NeuAc(1) (S)," +
                    "dHex(1)Hex(1)HexNAc(2)NeuAc(1) (T)," +
                    "dHex(1)Hex(1)HexNAc(2)NeuAc(1)Sulf(1) (S)," +
                    "dHex(1)Hex(1)HexNAc(2)NeuAc(1)Sulf(1) (T)," +
                    "dHex(1)Hex(1)HexNAc(2)NeuAc(2) (S)," +
                    "dHex(1)Hex(1)HexNAc(2)NeuAc(2) (T)," +
                    "dHex(1)Hex(1)HexNAc(2)NeuGc(1) (S)," +
                    "dHex(1)Hex(1)HexNAc(2)NeuGc(1) (T)," +
                    "dHex(1)Hex(1)HexNAc(2)Sulf(1) (S)," +
                    "dHex(1)Hex(1)HexNAc(2)Sulf(1) (T)," +
                    "dHex(1)Hex(1)HexNAc(3) (S)," +
                    "dHex(1)Hex(1)HexNAc(3) (T)," +
                    "dHex(1)Hex(1)HexNAc(3)NeuAc(1) (S)," +
                    "dHex(1)Hex(1)HexNAc(3)NeuAc(1) (T)," +
                    "dHex(1)Hex(1)HexNAc(3)NeuAc(1)Sulf(1) (S)," +
                    "dHex(1)Hex(1)HexNAc(3)NeuAc(1)Sulf(1) (T)," +
                    "dHex(1)Hex(1)HexNAc(3)NeuGc(1) (S)," +
                    "dHex(1)Hex(1)HexNAc(3)NeuGc(1) (T)," +
                    "dHex(1)Hex(1)HexNAc(3)Sulf(1) (S)," +
                    "dHex(1)Hex(1)HexNAc(3)Sulf(1) (T)," +
                    "dHex(1)Hex(1)HexNAc(4) (S)," +
                    "dHex(1)Hex(1)HexNAc(4) (T)," +
                    "dHex(1)Hex(2) (S)," +
                    "dHex(1)Hex(2) (T)," +
                    "dHex(1)Hex(2)HexA(1) (S)," +
                    "dHex(1)Hex(2)HexA(1) (T)," +
                    "dHex(1)Hex(2)HexA(1)HexNAc(1) (S)," +
                    "dHex(1)Hex(2)HexA(1)HexNAc(1) (T)," +
                    "dHex(1)Hex(2)HexA(1)HexNAc(1)Sulf(1) (S)," +
                    "dHex(1)Hex(2)HexA(1)HexNAc(1)Sulf(1) (T)," +
                    "dHex(1)Hex(2)HexA(1)HexNAc(2) (S)," +
                    "dHex(1)Hex(2)HexA(1)HexNAc(2) (T)," +
                    "dHex(1)Hex(2)HexNAc(1) (S)," +
                    "dHex(1)Hex(2)HexNAc(1) (T)," +
                    "dHex(1)Hex(2)HexNAc(1)Sulf(1) (S)," +
                    "dHex(1)Hex(2)HexNAc(1)Sulf(1) (T)," +
                    "dHex(1)Hex(2)HexNAc(2)NeuAc(1)Sulf(1) (S)," +
                    "dHex(1)Hex(2)HexNAc(2)NeuAc(1)Sulf(1) (T)," +
                    "dHex(1)Hex(2)HexNAc(2)NeuAc(2) (S)," +
                    "dHex(1)Hex(2)HexNAc(2)NeuAc(2) (T)," +
                    "dHex(1)Hex(2)HexNAc(2)NeuAc(2)Sulf(1) (S)," +
                    "dHex(1)Hex(2)HexNAc(2)NeuAc(2)Sulf(1) (T)," +
                    "dHex(1)Hex(2)HexNAc(2)NeuGc(1) (S)," +
                    "dHex(1)Hex(2)HexNAc(2)NeuGc(1) (T)," +
                    "dHex(1)Hex(2)HexNAc(2)NeuGc(2) (S)," +
                    "dHex(1)Hex(2)HexNAc(2)NeuGc(2) (T)," +
                    "dHex(1)Hex(2)HexNAc(2)NeuGc(3) (S)," +
                    "dHex(1)Hex(2)HexNAc(2)NeuGc(3) (T)," +
                    "dHex(1)Hex(2)HexNAc(2)Pent(1) (N)," +
                    "dHex(1)Hex(2)HexNAc(2)Sulf(1) (S)," +
                    "dHex(1)Hex(2)HexNAc(2)Sulf(1) (T)," +
                    "dHex(1)Hex(2)HexNAc(3) (N)," +
                    "dHex(1)Hex(2)HexNAc(3) (S)," +
                    "dHex(1)Hex(2)HexNAc(3) (T)," +
                    "dHex(1)Hex(2)HexNAc(3)NeuAc(1) (S)," +
                    "dHex(1)Hex(2)HexNAc(3)NeuAc(1) (T)," +
                    "dHex(1)Hex(2)HexNAc(3)NeuAc(1)Sulf(1) (S)," +
                    "dHex(1)Hex(2)HexNAc(3)NeuAc(1)Sulf(1) (T)," +
                    "dHex(1)Hex(2)HexNAc(3)Sulf(1) (S)," +
                    "dHex(1)Hex(2)HexNAc(3)Sulf(1) (T)," +
                    "dHex(1)Hex(2)HexNAc(4) (S)," +
                    "dHex(1)Hex(2)HexNAc(4) (T)," +
                    "dHex(1)Hex(2)HexNAc(4)NeuAc(1) (S)," +
                    "dHex(1)Hex(2)HexNAc(4)NeuAc(1) (T)," +
                    "dHex(1)Hex(2)HexNAc(4)NeuAc(2) (S)," +
                    "dHex(1)Hex(2)HexNAc(4)NeuAc(2) (T)," +
                    "dHex(1)Hex(3) (S)," +
                    "dHex(1)Hex(3) (T)," +
                    "dHex(1)Hex(3)HexA(1)HexNAc(1) (S)," +
                    "dHex(1)Hex(3)HexA(1)HexNAc(1) (T)," +
                    "dHex(1)Hex(3)HexA(1)HexNAc(1)Sulf(1) (S)," +
                    "dHex(1)Hex(3)HexA(1)HexNAc(1)Sulf(1) (T)," +
                    "dHex(1)Hex(3)HexA(1)HexNAc(2) (S)," +
                    "dHex(1)Hex(3)HexA(1)HexNAc(2) (T)," +
                    "dHex(1)Hex(3)HexA(1)HexNAc(2)Sulf(1) (S)," +
                    "dHex(1)Hex(3)HexA(1)HexNAc(2)Sulf(1) (T)," +
                    "dHex(1)Hex(3)HexA(1)HexNAc(3)Sulf(1) (S)," +
                    "dHex(1)Hex(3)HexA(1)HexNAc(3)Sulf(1) (T)," +
                    "dHex(1)Hex(3)HexA(2)HexNAc(2) (S)," +
                    "dHex(1)Hex(3)HexA(2)HexNAc(2) (T)," +
                    "dHex(1)Hex(3)HexNAc(1) (S)," +
                    "dHex(1)Hex(3)HexNAc(1) (T)," +
                    "dHex(1)Hex(3)HexNAc(1)Sulf(1) (S)," +
                    "dHex(1)Hex(3)HexNAc(1)Sulf(1) (T)," +
                    "dHex(1)Hex(3)HexNAc(2) (N)," +
                    "dHex(1)Hex(3)HexNAc(2) (S)," +
                    "dHex(1)Hex(3)HexNAc(2) (T)," +
                    "dHex(1)Hex(3)HexNAc(2)NeuGc(1) (S)," +
                    "dHex(1)Hex(3)HexNAc(2)NeuGc(1) (T)," +
                    "dHex(1)Hex(3)HexNAc(2)Pent(1) (N)," +
                    "dHex(1)Hex(3)HexNAc(2)Sulf(1) (N)," +
                    "dHex(1)Hex(3)HexNAc(2)Sulf(1) (S)," +
                    "dHex(1)Hex(3)HexNAc(2)Sulf(1) (T)," +
                    "dHex(1)Hex(3)HexNAc(3) (N)," +
                    "dHex(1)Hex(3)HexNAc(3) (S)," +
                    "dHex(1)Hex(3)HexNAc(3) (T)," +
                    "dHex(1)Hex(3)HexNAc(3)NeuAc(2) (S)," +
                    "dHex(1)Hex(3)HexNAc(3)NeuAc(2) (T)," +
                    "dHex(1)Hex(3)HexNAc(3)Pent(1) (N)," +
                    "dHex(1)Hex(3)HexNAc(3)Pent(2) (N)," +
                    "dHex(1)Hex(3)HexNAc(3)Pent(3) (N)," +
                    "dHex(1)Hex(3)HexNAc(3)Sulf(1) (S)," +
                    "dHex(1)Hex(3)HexNAc(3)Sulf(1) (T)," +
                    "dHex(1)Hex(3)HexNAc(4) (N)," +
                    "dHex(1)Hex(3)HexNAc(4) (S)," +
                    "dHex(1)Hex(3)HexNAc(4) (T)," +
                    "dHex(1)Hex(3)HexNAc(4)NeuAc(1) (N)," +
                    "dHex(1)Hex(3)HexNAc(4)Pent(1) (N)," +
                    "dHex(1)Hex(3)HexNAc(4)Pent(2) (N)," +
                    "dHex(1)Hex(3)HexNAc(4)Pent(3) (N)," +
                    "dHex(1)Hex(3)HexNAc(4)Sulf(1) (N)," +
                    "dHex(1)Hex(3)HexNAc(5) (N)," +
                    "dHex(1)Hex(3)HexNAc(5) (S)," +
                    "dHex(1)Hex(3)HexNAc(5) (T)," +
                    "dHex(1)Hex(3)HexNAc(5)NeuAc(1) (N)," +
                    "dHex(1)Hex(3)HexNAc(5)NeuAc(1) (S)," +
                    "dHex(1)Hex(3)HexNAc(5)NeuAc(1) (T)," +
                    "dHex(1)Hex(3)HexNAc(5)Sulf(1) (N)," +
                    "dHex(1)Hex(3)HexNAc(6) (N)," +
                    "dHex(1)Hex(3)HexNAc(6) (S)," +
                    "dHex(1)Hex(3)HexNAc(6) (T)," +
                    "dHex(1)Hex(3)HexNAc(6)Sulf(1) (N)," +
                    "dHex(1)Hex(4) (S)," +
                    "dHex(1)Hex(4) (T)," +
                    "dHex(1)Hex(4)HexA(1)HexNAc(2) (S)," +
                    "dHex(1)Hex(4)HexA(1)HexNAc(2) (T)," +
                    "dHex(1)Hex(4)HexA(1)HexNAc(3)Sulf(1) (S)," +
                    "dHex(1)Hex(4)HexA(1)HexNAc(3)Sulf(1) (T)," +
                    "dHex(1)Hex(4)HexNAc(1)Pent(1) (N)," +
                    "dHex(1)Hex(4)HexNAc(2) (N)," +
                    "dHex(1)Hex(4)HexNAc(2) (S)," +
                    "dHex(1)Hex(4)HexNAc(2) (T)," +
                    "dHex(1)Hex(4)HexNAc(2)Pent(1) (N)," +
                    "dHex(1)Hex(4)HexNAc(3) (N)," +
                    "dHex(1)Hex(4)HexNAc(3)NeuAc(1) (N)," +
                    "dHex(1)Hex(4)HexNAc(3)NeuAc(1)Sulf(1) (N)," +
                    "dHex(1)Hex(4)HexNAc(3)NeuGc(1) (N)," +
                    "dHex(1)Hex(4)HexNAc(3)Pent(1) (N)," +
                    "dHex(1)Hex(4)HexNAc(3)Sulf(1) (N)," +
                    "dHex(1)Hex(4)HexNAc(4) (N)," +
                    "dHex(1)Hex(4)HexNAc(4) (S)," +
                    "dHex(1)Hex(4)HexNAc(4) (T)," +
                    "dHex(1)Hex(4)HexNAc(4)NeuAc(1) (N)," +
                    "dHex(1)Hex(4)HexNAc(4)NeuAc(1) (S)," +
                    "dHex(1)Hex(4)HexNAc(4)NeuAc(1) (T)," +
                    "dHex(1)Hex(4)HexNAc(4)NeuAc(1)Sulf(1) (N)," +
                    "dHex(1)Hex(4)HexNAc(4)Pent(1) (N)," +
                    "dHex(1)Hex(4)HexNAc(4)Sulf(1) (N)," +
                    "dHex(1)Hex(4)HexNAc(5) (N)," +
                    "dHex(1)Hex(4)HexNAc(5)Sulf(1) (N)," +
                    "dHex(1)Hex(5) (S)," +
                    "dHex(1)Hex(5) (T)," +
                    "dHex(1)Hex(5)HexA(1)HexNAc(3)Sulf(1) (N)," +
                    "dHex(1)Hex(5)HexA(1)HexNAc(3)Sulf(2) (N)," +
                    "dHex(1)Hex(5)HexNAc(2) (N)," +
                    "dHex(1)Hex(5)HexNAc(2)Pent(1) (N)," +
                    "dHex(1)Hex(5)HexNAc(3) (N)," +
                    "dHex(1)Hex(5)HexNAc(3)NeuAc(1) (N)," +
                    "dHex(1)Hex(5)HexNAc(3)NeuAc(1)Sulf(1) (N)," +
                    "dHex(1)Hex(5)HexNAc(3)NeuGc(1) (N)," +
                    "dHex(1)Hex(5)HexNAc(3)NeuGc(1)Sulf(1) (N)," +
                    "dHex(1)Hex(5)HexNAc(3)Sulf(1) (N)," +
                    "dHex(1)Hex(5)HexNAc(4) (N)," +
                    "dHex(1)Hex(5)HexNAc(4)Me(2)Pent(1) (N)," +
                    "dHex(1)Hex(5)HexNAc(4)NeuAc(1) (N)," +
                    "dHex(1)Hex(5)HexNAc(4)NeuAc(2) (N)," +
                    "dHex(1)Hex(5)HexNAc(4)Pent(1) (N)," +
                    "dHex(1)Hex(5)HexNAc(4)Sulf(1) (N)," +
                    "dHex(1)Hex(5)HexNAc(4)Sulf(2) (N)," +
                    "dHex(1)Hex(5)HexNAc(5) (N)," +
                    "dHex(1)Hex(6) (S)," +
                    "dHex(1)Hex(6) (T)," +
                    "dHex(1)Hex(6)HexNAc(2) (N)," +
                    "dHex(1)Hex(6)HexNAc(3) (N)," +
                    "dHex(1)Hex(6)HexNAc(3)Sulf(1) (N)," +
                    "dHex(1)Hex(6)HexNAc(4) (N)," +
                    "dHex(1)Hex(7)HexNAc(2) (N)," +
                    "dHex(1)Hex(7)HexNAc(3) (N)," +
                    "dHex(1)Hex(7)HexNAc(3)Phos(1) (N)," +
                    "dHex(1)Hex(7)HexNAc(3)Sulf(1) (N)," +
                    "dHex(1)Hex(7)HexNAc(4) (N)," +
                    "dHex(1)HexNAc(3) (S)," +
                    "dHex(1)HexNAc(3) (T)," +
                    "dHex(1)HexNAc(4) (S)," +
                    "dHex(1)HexNAc(4) (T)," +
                    "dHex(1)HexNAc(5) (S)," +
                    "dHex(1)HexNAc(5) (T)," +
                    "dHex(2)Hex(1)HexNAc(1)Kdn(1) (S)," +
                    "dHex(2)Hex(1)HexNAc(1)Kdn(1) (T)," +
                    "dHex(2)Hex(1)HexNAc(2)Kdn(1) (S)," +
                    "dHex(2)Hex(1)HexNAc(2)Kdn(1) (T)," +
                    "dHex(2)Hex(1)HexNAc(2)NeuAc(1) (S)," +
                    "dHex(2)Hex(1)HexNAc(2)NeuAc(1) (T)," +
                    "dHex(2)Hex(1)HexNAc(2)NeuGc(1) (S)," +
                    "dHex(2)Hex(1)HexNAc(2)NeuGc(1) (T)," +
                    "dHex(2)Hex(1)HexNAc(3) (S)," +
                    "dHex(2)Hex(1)HexNAc(3) (T)," +
                    "dHex(2)Hex(2) (S)," +
                    "dHex(2)Hex(2) (T)," +
                    "dHex(2)Hex(2)HexA(1) (S)," +
                    "dHex(2)Hex(2)HexA(1) (T)," +
                    "dHex(2)Hex(2)HexA(1)HexNAc(1) (S)," +
                    "dHex(2)Hex(2)HexA(1)HexNAc(1) (T)," +
                    "dHex(2)Hex(2)HexA(1)HexNAc(2)Sulf(1) (S)," +
                    "dHex(2)Hex(2)HexA(1)HexNAc(2)Sulf(1) (T)," +
                    "dHex(2)Hex(2)HexNAc(1) (S)," +
                    "dHex(2)Hex(2)HexNAc(1) (T)," +
                    "dHex(2)Hex(2)HexNAc(2) (N)," +
                    "dHex(2)Hex(2)HexNAc(2) (S)," +
                    "dHex(2)Hex(2)HexNAc(2) (T)," +
                    "dHex(2)Hex(2)HexNAc(2)Kdn(1) (S)," +
                    "dHex(2)Hex(2)HexNAc(2)Kdn(1) (T)," +
                    "dHex(2)Hex(2)HexNAc(2)NeuAc(1) (S)," +
                    "dHex(2)Hex(2)HexNAc(2)NeuAc(1) (T)," +
                    "dHex(2)Hex(2)HexNAc(2)NeuAc(1)Sulf(1) (S)," +
                    "dHex(2)Hex(2)HexNAc(2)NeuAc(1)Sulf(1) (T)," +
                    "dHex(2)Hex(2)HexNAc(2)NeuGc(1) (S)," +
                    "dHex(2)Hex(2)HexNAc(2)NeuGc(1) (T)," +
                    "dHex(2)Hex(2)HexNAc(2)Sulf(1) (S)," +
                    "dHex(2)Hex(2)HexNAc(2)Sulf(1) (T)," +
                    "dHex(2)Hex(2)HexNAc(2)Sulf(2) (S)," +
                    "dHex(2)Hex(2)HexNAc(2)Sulf(2) (T)," +
                    "dHex(2)Hex(2)HexNAc(3) (N)," +
                    "dHex(2)Hex(2)HexNAc(3) (S)," +
                    "dHex(2)Hex(2)HexNAc(3) (T)," +
                    "dHex(2)Hex(2)HexNAc(3)NeuAc(1) (S)," +
                    "dHex(2)Hex(2)HexNAc(3)NeuAc(1) (T)," +
                    "dHex(2)Hex(2)HexNAc(3)NeuGc(1) (S)," +
                    "dHex(2)Hex(2)HexNAc(3)NeuGc(1) (T)," +
                    "dHex(2)Hex(2)HexNAc(3)Sulf(1) (S)," +
                    "dHex(2)Hex(2)HexNAc(3)Sulf(1) (T)," +
                    "dHex(2)Hex(2)HexNAc(4) (S)," +
                    "dHex(2)Hex(2)HexNAc(4) (T)," +
                    "dHex(2)Hex(2)HexNAc(5) (S)," +
                    "dHex(2)Hex(2)HexNAc(5) (T)," +
                    "dHex(2)Hex(3) (S)," +
                    "dHex(2)Hex(3) (T)," +
                    "dHex(2)Hex(3)HexA(1)HexNAc(1)Sulf(1) (S)," +
                    "dHex(2)Hex(3)HexA(1)HexNAc(1)Sulf(1) (T)," +
                    "dHex(2)Hex(3)HexA(1)HexNAc(2)Sulf(1) (S)," +
                    "dHex(2)Hex(3)HexA(1)HexNAc(2)Sulf(1) (T)," +
                    "dHex(2)Hex(3)HexA(1)HexNAc(3)Sulf(1) (S)," +
                    "dHex(2)Hex(3)HexA(1)HexNAc(3)Sulf(1) (T)," +
                    "dHex(2)Hex(3)HexNAc(1)Sulf(1) (S)," +
                    "dHex(2)Hex(3)HexNAc(1)Sulf(1) (T)," +
                    "dHex(2)Hex(3)HexNAc(2) (N)," +
                    "dHex(2)Hex(3)HexNAc(2) (S)," +
                    "dHex(2)Hex(3)HexNAc(2) (T)," +
                    "dHex(2)Hex(3)HexNAc(2)NeuGc(1) (S)," +
                    "dHex(2)Hex(3)HexNAc(2)NeuGc(1) (T)," +
                    "dHex(2)Hex(3)HexNAc(2)Sulf(1) (S)," +
                    "dHex(2)Hex(3)HexNAc(2)Sulf(1) (T)," +
                    "dHex(2)Hex(3)HexNAc(3) (N)," +
                    "dHex(2)Hex(3)HexNAc(3) (S)," +
                    "dHex(2)Hex(3)HexNAc(3) (T)," +
                    "dHex(2)Hex(3)HexNAc(3)NeuAc(1) (S)," +
                    "dHex(2)Hex(3)HexNAc(3)NeuAc(1) (T)," +
                    "dHex(2)Hex(3)HexNAc(3)NeuAc(2) (S)," +
                    "dHex(2)Hex(3)HexNAc(3)NeuAc(2) (T)," +
                    "dHex(2)Hex(3)HexNAc(3)NeuGc(1) (S)," +
                    "dHex(2)Hex(3)HexNAc(3)NeuGc(1) (T)," +
                    "dHex(2)Hex(3)HexNAc(3)Pent(1) (N)," +
                    "dHex(2)Hex(3)HexNAc(3)Pent(2) (N)," +
                    "dHex(2)Hex(3)HexNAc(4) (N)," +
                    "dHex(2)Hex(3)HexNAc(4) (S)," +
                    "dHex(2)Hex(3)HexNAc(4) (T)," +
                    "dHex(2)Hex(3)HexNAc(4)Pent(1) (N)," +
                    "dHex(2)Hex(3)HexNAc(4)Pent(2) (N)," +
                    "dHex(2)Hex(3)HexNAc(5) (S)," +
                    "dHex(2)Hex(3)HexNAc(5) (T)," +
                    "dHex(2)Hex(3)HexNAc(6) (N)," +
                    "dHex(2)Hex(4) (S)," +
                    "dHex(2)Hex(4) (T)," +
                    "dHex(2)Hex(4)HexA(1)HexNAc(3)Sulf(1) (S)," +
                    "dHex(2)Hex(4)HexA(1)HexNAc(3)Sulf(1) (T)," +
                    "dHex(2)Hex(4)HexNAc(1) (S)," +
                    "dHex(2)Hex(4)HexNAc(1) (T)," +
                    "dHex(2)Hex(4)HexNAc(2) (N)," +
                    "dHex(2)Hex(4)HexNAc(2) (S)," +
                    "dHex(2)Hex(4)HexNAc(2) (T)," +
                    "dHex(2)Hex(4)HexNAc(3) (N)," +
                    "dHex(2)Hex(4)HexNAc(3)NeuAc(1)Sulf(1) (N)," +
                    "dHex(2)Hex(4)HexNAc(3)Pent(1) (N)," +
                    "dHex(2)Hex(4)HexNAc(4) (N)," +
                    "dHex(2)Hex(4)HexNAc(4) (S)," +
                    "dHex(2)Hex(4)HexNAc(4) (T)," +
                    "dHex(2)Hex(4)HexNAc(4)Pent(1) (N)," +
                    "dHex(2)Hex(4)HexNAc(4)Sulf(1) (N)," +
                    "dHex(2)Hex(4)HexNAc(5) (N)," +
                    "dHex(2)Hex(4)HexNAc(5) (S)," +
                    "dHex(2)Hex(4)HexNAc(5) (T)," +
                    "dHex(2)Hex(5)HexNAc(3)Pent(1) (N)," +
                    "dHex(2)Hex(5)HexNAc(4) (N)," +
                    "dHex(2)HexNAc(2)Kdn(1) (S)," +
                    "dHex(2)HexNAc(2)Kdn(1) (T)," +
                    "dHex(2)HexNAc(5) (S)," +
                    "dHex(2)HexNAc(5) (T)," +
                    "dHex(2)HexNAc(7) (S)," +
                    "dHex(2)HexNAc(7) (T)," +
                    "dHex(3)Hex(1)HexNAc(2)Kdn(1) (S)," +
                    "dHex(3)Hex(1)HexNAc(2)Kdn(1) (T)," +
                    "dHex(3)Hex(1)HexNAc(3)Kdn(1) (S)," +
                    "dHex(3)Hex(1)HexNAc(3)Kdn(1) (T)," +
                    "dHex(3)Hex(2)HexA(1)HexNAc(2)Sulf(1) (S)," +
                    "dHex(3)Hex(2)HexA(1)HexNAc(2)Sulf(1) (T)," +
                    "dHex(3)Hex(2)HexNAc(2) (S)," +
                    "dHex(3)Hex(2)HexNAc(2) (T)," +
                    "dHex(3)Hex(2)HexNAc(2)Kdn(1) (S)," +
                    "dHex(3)Hex(2)HexNAc(2)Kdn(1) (T)," +
                    "dHex(3)Hex(2)HexNAc(3) (S)," +
                    "dHex(3)Hex(2)HexNAc(3) (T)," +
                    "dHex(3)Hex(2)HexNAc(3)Kdn(1) (S)," +
                    "dHex(3)Hex(2)HexNAc(3)Kdn(1) (T)," +
                    "dHex(3)Hex(2)HexNAc(4) (S)," +
                    "dHex(3)Hex(2)HexNAc(4) (T)," +
                    "dHex(3)Hex(3)HexNAc(3) (S)," +
                    "dHex(3)Hex(3)HexNAc(3) (T)," +
                    "dHex(3)Hex(3)HexNAc(3)NeuAc(1) (S)," +
                    "dHex(3)Hex(3)HexNAc(3)NeuAc(1) (T)," +
                    "dHex(3)Hex(3)HexNAc(3)Pent(1) (N)," +
                    "dHex(3)Hex(3)HexNAc(4) (N)," +
                    "dHex(3)Hex(3)HexNAc(4)Pent(1) (N)," +
                    "dHex(3)Hex(4)HexNAc(4) (N)," +
                    "dHex(3)Hex(4)HexNAc(4) (S)," +
                    "dHex(3)Hex(4)HexNAc(4) (T)," +
                    "dHex(3)Hex(4)HexNAc(4)Sulf(1) (N)," +
                    "dHex(3)HexNAc(3)Kdn(1) (S)," +
                    "dHex(3)HexNAc(3)Kdn(1) (T)," +
                    "dHex(4)Hex(1)HexNAc(1)Kdn(2) (S)," +
                    "dHex(4)Hex(1)HexNAc(1)Kdn(2) (T)," +
                    "dHex(4)Hex(1)HexNAc(2)Kdn(1) (S)," +
                    "dHex(4)Hex(1)HexNAc(2)Kdn(1) (T)," +
                    "dHex(4)Hex(1)HexNAc(3)Kdn(1) (S)," +
                    "dHex(4)Hex(1)HexNAc(3)Kdn(1) (T)," +
                    "dHex(4)Hex(2)HexNAc(2)Kdn(1) (S)," +
                    "dHex(4)Hex(2)HexNAc(2)Kdn(1) (T)," +
                    "dHex(4)Hex(2)HexNAc(3) (S)," +
                    "dHex(4)Hex(2)HexNAc(3) (T)," +
                    "dHex(4)Hex(3)HexNAc(3) (S)," +
                    "dHex(4)Hex(3)HexNAc(3) (T)," +
                    "dHex(4)HexNAc(3)Kdn(1) (S)," +
                    "dHex(4)HexNAc(3)Kdn(1) (T)," +
                    "DHP (C)," +
                    "Diacylglycerol (C)," +
                    "DiART6plex (K)," +
                    "DiART6plex (N-term)," +
                    "DiART6plex (Y)," +
                    "DiART6plex115 (K)," +
                    "DiART6plex115 (N-term)," +
                    "DiART6plex115 (Y)," +
                    "DiART6plex116/119 (K)," +
                    "DiART6plex116/119 (N-term)," +
                    "DiART6plex116/119 (Y)," +
                    "DiART6plex117 (K)," +
                    "DiART6plex117 (N-term)," +
                    "DiART6plex117 (Y)," +
                    "DiART6plex118 (K)," +
                    "DiART6plex118 (N-term)," +
                    "DiART6plex118 (Y)," +
                    "Dibromo (Y)," +
                    "Dicarbamidomethyl (C)," +
                    "Dicarbamidomethyl (H)," +
                    "Dicarbamidomethyl (K)," +
                    "Dicarbamidomethyl (N-term)," +
                    "Dicarbamidomethyl (R)," +
                    "dichlorination (C)," +
                    "dichlorination (Y)," +
                    "Didehydro (C-term K)," +
                    "Didehydro (S)," +
                    "Didehydro (T)," +
                    "Didehydro (Y)," +
                    "Didehydroretinylidene (K)," +
                    "Diethyl (K)," +
                    "Diethyl (N-term)," +
                    "Diethylphosphate (C)," +
                    "Diethylphosphate (H)," +
                    "Diethylphosphate (K)," +
                    "Diethylphosphate (N-term)," +
                    "Diethylphosphate (S)," +
                    "Diethylphosphate (T)," +
                    "Diethylphosphate (Y)," +
                    "Difuran (Y)," +
                    "Dihydroxyimidazolidine (R)," +
                    "Diiodo (H)," +
                    "Diiodo (Y)," +
                    "Diironsubcluster (C)," +
                    "Diisopropylphosphate (K)," +
                    "Diisopropylphosphate (N-term)," +
                    "Diisopropylphosphate (S)," +
                    "Diisopropylphosphate (T)," +
                    "Diisopropylphosphate (Y)," +
                    "DiLeu4plex (K)," +
                    "DiLeu4plex (N-term)," +
                    "DiLeu4plex (Y)," +
                    "DiLeu4plex115 (K)," +
                    "DiLeu4plex115 (N-term)," +
                    "DiLeu4plex115 (Y)," +
                    "DiLeu4plex117 (K)," +
                    "DiLeu4plex117 (N-term)," +
                    "DiLeu4plex117 (Y)," +
                    "DiLeu4plex118 (K)," +
                    "DiLeu4plex118 (N-term)," +
                    "DiLeu4plex118 (Y)," +
                    "Dimethyl (K)," +
                    "Dimethyl (N)," +
                    "Dimethyl (N-term)," +
                    "Dimethyl (R)," +
                    "Dimethyl:2H(2)13C (K)," +
                    "Dimethyl:2H(2)13C (N)," +
                    "Dimethyl:2H(2)13C (N-term)," +
                    "Dimethyl:2H(2)13C (R)," +
                    "Dimethyl:2H(4) (K)," +
                    "Dimethyl:2H(4) (N-term)," +
                    "Dimethyl:2H(4) (R)," +
                    "Dimethyl:2H(4)13C(2) (K)," +
                    "Dimethyl:2H(4)13C(2) (N-term)," +
                    "Dimethyl:2H(4)13C(2) (R)," +
                    "Dimethyl:2H(6) (K)," +
                    "Dimethyl:2H(6) (N-term)," +
                    "Dimethyl:2H(6) (R)," +
                    "Dimethyl:2H(6)13C(2) (K)," +
                    "Dimethyl:2H(6)13C(2) (N-term)," +
                    "Dimethyl:2H(6)13C(2) (R)," +
                    "DimethylamineGMBS (C)," +
                    "DimethylArsino (C)," +
                    "DimethylpyrroleAdduct (K)," +
                    "Dioxidation (C)," +
                    "Dioxidation (F)," +
                    "Dioxidation (K)," +
                    "Dioxidation (M)," +
                    "Dioxidation (P)," +
                    "Dioxidation (R)," +
                    "Dioxidation (U)," +
                    "Dioxidation (W)," +
                    "Dioxidation (Y)," +
                    "Diphthamide (H)," +
                    "Dipyridyl (C)," +
                    "Dipyrrolylmethanemethyl (C)," +
                    "DMPO (C)," +
                    "DMPO (H)," +
                    "DMPO (Y)," +
                    "DNCB_hapten (C)," +
                    "DNCB_hapten (H)," +
                    "DNCB_hapten (K)," +
                    "DNCB_hapten (Y)," +
                    "dNIC (K)," +
                    "dNIC (N-term)," +
                    "DNPS (C)," +
                    "DNPS (W)," +
                    "DTBP (K)," +
                    "DTBP (N)," +
                    "DTBP (Q)," +
                    "DTBP (R)," +
                    "DTT_C (C)," +
                    "DTT_C:2H(6) (C)," +
                    "DTT_ST (S)," +
                    "DTT_ST (T)," +
                    "DTT_ST:2H(6) (S)," +
                    "DTT_ST:2H(6) (T)," +
                    "DyLight-maleimide (C)," +
                    "EDEDTIDVFQQQTGG (K)," +
                    "EDT-iodoacetyl-PEO-biotin (S)," +
                    "EDT-iodoacetyl-PEO-biotin (T)," +
                    "EDT-maleimide-PEO-biotin (S)," +
                    "EDT-maleimide-PEO-biotin (T)," +
                    "EEEDVIEVYQEQTGG (K)," +
                    "EGCG1 (C)," +
                    "EGCG2 (C)," +
                    "EHD-diphenylpentanone (C)," +
                    "EHD-diphenylpentanone (M)," +
                    "EQAT (C)," +
                    "EQAT:2H(5) (C)," +
                    "EQIGG (K)," +
                    "ESP (K)," +
                    "ESP (N-term)," +
                    "ESP:2H(10) (K)," +
                    "ESP:2H(10) (N-term)," +
                    "Ethanedithiol (S)," +
                    "Ethanedithiol (T)," +
                    "Ethanolamine (C)," +
                    "Ethanolamine (C-term)," +
                    "Ethanolamine (D)," +
                    "Ethanolamine (E)," +
                    "Ethanolyl (C)," +
                    "Ethanolyl (K)," +
                    "Ethanolyl (R)," +
                    "Ethoxyformyl (H)," +
                    "Ethyl (C-term)," +
                    "Ethyl (D)," +
                    "Ethyl (E)," +
                    "Ethyl (K)," +
                    "Ethyl (N-term)," +
                    "Ethyl Deamidated (N)," +
                    "Ethyl Deamidated (Q)," +
                    "ethylamino (S)," +
                    "ethylamino (T)," +
                    "Ethylphosphate (K)," +
                    "Ethylphosphate (N-term)," +
                    "Ethylphosphate (S)," +
                    "Ethylphosphate (T)," +
                    "Ethylphosphate (Y)," +
                    "ethylsulfonylethyl (C)," +
                    "ethylsulfonylethyl (H)," +
                    "ethylsulfonylethyl (K)," +
                    "ExacTagAmine (K)," +
                    "ExacTagThiol (C)," +
                    "FAD (C)," +
                    "FAD (H)," +
                    "FAD (Y)," +
                    "Farnesyl (C)," +
                    "Fluorescein (C)," +
                    "Fluorescein-tyramine (Y)," +
                    "Fluoro (A)," +
                    "Fluoro (F)," +
                    "Fluoro (W)," +
                    "Fluoro (Y)," +
                    "FMN (S)," +
                    "FMN (T)," +
                    "FMNC (C)," +
                    "FMNH (C)," +
                    "FMNH (H)," +
                    "FNEM (C)," +
                    "Formyl (K)," +
                    "Formyl (N-term)," +
                    "Formyl (S)," +
                    "Formyl (T)," +
                    "FP-Biotin (K)," +
                    "FP-Biotin (S)," +
                    "FP-Biotin (T)," +
                    "FP-Biotin (Y)," +
                    "FTC (C)," +
                    "FTC (K)," +
                    "FTC (P)," +
                    "FTC (R)," +
                    "FTC (S)," +
                    "Furan (Y)," +
                    "G-H1 (R)," +
                    "Galactosyl (K)," +
                    "Galactosyl (N-term)," +
                    "GEE (Q)," +
                    "GeranylGeranyl (C)," +
                    "GG (C)," +
                    "GG (K)," +
                    "GG (S)," +
                    "GG (T)," +
                    "GGQ (K)," +
                    "GIST-Quat (K)," +
                    "GIST-Quat (N-term)," +
                    "GIST-Quat:2H(3) (K)," +
                    "GIST-Quat:2H(3) (N-term)," +
                    "GIST-Quat:2H(6) (K)," +
                    "GIST-Quat:2H(6) (N-term)," +
                    "GIST-Quat:2H(9) (K)," +
                    "GIST-Quat:2H(9) (N-term)," +
                    "Gln->Ala (Q)," +
                    "Gln->Arg (Q)," +
                    "Gln->Asn (Q)," +
                    "Gln->Asp (Q)," +
                    "Gln->Cys (Q)," +
                    "Gln->Glu (Q)," +
                    "Gln->Gly (Q)," +
                    "Gln->His (Q)," +
                    "Gln->Lys (Q)," +
                    "Gln->Met (Q)," +
                    "Gln->Phe (Q)," +
                    "Gln->Pro (Q)," +
                    "Gln->pyro-Glu (N-term Q)," +
                    "Gln->Ser (Q)," +
                    "Gln->Thr (Q)," +
                    "Gln->Trp (Q)," +
                    "Gln->Tyr (Q)," +
                    "Gln->Val (Q)," +
                    "Gln->Xle (Q)," +
                    "Glu (E)," +
                    "Glu->Ala (E)," +
                    "Glu->Arg (E)," +
                    "Glu->Asn (E)," +
                    "Glu->Asp (E)," +
                    "Glu->Cys (E)," +
                    "Glu->Gln (E)," +
                    "Glu->Gly (E)," +
                    "Glu->His (E)," +
                    "Glu->Lys (E)," +
                    "Glu->Met (E)," +
                    "Glu->Phe (E)," +
                    "Glu->Pro (E)," +
                    "Glu->pyro-Glu (N-term E)," +
                    "Glu->pyro-Glu Methyl (N-term E)," +
                    "Glu->pyro-Glu Methyl (N-term E)," +
                    "Glu->pyro-Glu Methyl:2H(2)13C (N-term E)," +
                    "Glu->pyro-Glu Methyl:2H(2)13C(1) (N-term E)," +
                    "Glu->Ser (E)," +
                    "Glu->Thr (E)," +
                    "Glu->Trp (E)," +
                    "Glu->Tyr (E)," +
                    "Glu->Val (E)," +
                    "Glu->Xle (E)," +
                    "glucosone (R)," +
                    "Glucosylgalactosyl (K)," +
                    "Glucuronyl (S)," +
                    "Glucuronyl (T)," +
                    "GluGlu (E)," +
                    "GluGluGlu (E)," +
                    "GluGluGluGlu (E)," +
                    "Glutathione (C)," +
                    "Gly (K)," +
                    "Gly (S)," +
                    "Gly (T)," +
                    "Gly->Ala (G)," +
                    "Gly->Arg (G)," +
                    "Gly->Asn (G)," +
                    "Gly->Asp (G)," +
                    "Gly->Cys (G)," +
                    "Gly->Gln (G)," +
                    "Gly->Glu (G)," +
                    "Gly->His (G)," +
                    "Gly->Lys (G)," +
                    "Gly->Met (G)," +
                    "Gly->Phe (G)," +
                    "Gly->Pro (G)," +
                    "Gly->Ser (G)," +
                    "Gly->Thr (G)," +
                    "Gly->Trp (G)," +
                    "Gly->Tyr (G)," +
                    "Gly->Val (G)," +
                    "Gly->Xle (G)," +
                    "Gly-loss Amide (C-term G)," +
                    "Glycerophospho (S)," +
                    "GlycerylPE (E)," +
                    "glycidamide (K)," +
                    "glycidamide (N-term)," +
                    "Glycosyl (P)," +
                    "Guanidinyl (K)," +
                    "Guanidinyl (N-term)," +
                    "HCysteinyl (C)," +
                    "HCysThiolactone (K)," +
                    "Heme (C)," +
                    "Heme (H)," +
                    "Hep (K)," +
                    "Hep (N)," +
                    "Hep (Q)," +
                    "Hep (R)," +
                    "Hep (S)," +
                    "Hep (T)," +
                    "Hex (C)," +
                    "Hex (K)," +
                    "Hex (N)," +
                    "Hex (N-term)," +
                    "Hex (R)," +
                    "Hex (S)," +
                    "Hex (T)," +
                    "Hex (W)," +
                    "Hex (Y)," +
                    "Hex(1)HexA(1) (S)," +
                    "Hex(1)HexA(1) (T)," +
                    "Hex(1)HexA(1)HexNAc(1) (S)," +
                    "Hex(1)HexA(1)HexNAc(1) (T)," +
                    "Hex(1)HexA(1)HexNAc(2) (S)," +
                    "Hex(1)HexA(1)HexNAc(2) (T)," +
                    "Hex(1)HexNAc(1) (N)," +
                    "Hex(1)HexNAc(1) (S)," +
                    "Hex(1)HexNAc(1) (T)," +
                    "Hex(1)HexNAc(1)dHex(1) (N)," +
                    "Hex(1)HexNAc(1)dHex(1) (S)," +
                    "Hex(1)HexNAc(1)dHex(1) (T)," +
                    "Hex(1)HexNAc(1)dHex(1)Me(1) (S)," +
                    "Hex(1)HexNAc(1)dHex(1)Me(1) (T)," +
                    "Hex(1)HexNAc(1)dHex(1)Me(2) (S)," +
                    "Hex(1)HexNAc(1)dHex(1)Me(2) (T)," +
                    "Hex(1)HexNAc(1)Kdn(1)Sulf(1) (S)," +
                    "Hex(1)HexNAc(1)Kdn(1)Sulf(1) (T)," +
                    "Hex(1)HexNAc(1)NeuAc(1) (N)," +
                    "Hex(1)HexNAc(1)NeuAc(1) (S)," +
                    "Hex(1)HexNAc(1)NeuAc(1) (T)," +
                    "Hex(1)HexNAc(1)NeuAc(1)Ac(1) (S)," +
                    "Hex(1)HexNAc(1)NeuAc(1)Ac(1) (T)," +
                    "Hex(1)HexNAc(1)NeuAc(1)NeuGc(1) (S)," +
                    "Hex(1)HexNAc(1)NeuAc(1)NeuGc(1) (T)," +
                    "Hex(1)HexNAc(1)NeuAc(1)Sulf(1) (S)," +
                    "Hex(1)HexNAc(1)NeuAc(1)Sulf(1) (T)," +
                    "Hex(1)HexNAc(1)NeuAc(2) (N)," +
                    "Hex(1)HexNAc(1)NeuAc(2) (S)," +
                    "Hex(1)HexNAc(1)NeuAc(2) (T)," +
                    "Hex(1)HexNAc(1)NeuAc(2)Ac(1) (S)," +
                    "Hex(1)HexNAc(1)NeuAc(2)Ac(1) (T)," +
                    "Hex(1)HexNAc(1)NeuAc(2)Ac(2) (S)," +
                    "Hex(1)HexNAc(1)NeuAc(2)Ac(2) (T)," +
                    "Hex(1)HexNAc(1)NeuAc(3) (S)," +
                    "Hex(1)HexNAc(1)NeuAc(3) (T)," +
                    "Hex(1)HexNAc(1)NeuGc(1) (S)," +
                    "Hex(1)HexNAc(1)NeuGc(1) (T)," +
                    "Hex(1)HexNAc(1)NeuGc(2) (S)," +
                    "Hex(1)HexNAc(1)NeuGc(2) (T)," +
                    "Hex(1)HexNAc(1)NeuGc(3) (S)," +
                    "Hex(1)HexNAc(1)NeuGc(3) (T)," +
                    "Hex(1)HexNAc(1)NeuGc(4) (S)," +
                    "Hex(1)HexNAc(1)NeuGc(4) (T)," +
                    "Hex(1)HexNAc(1)NeuGc(5) (S)," +
                    "Hex(1)HexNAc(1)NeuGc(5) (T)," +
                    "Hex(1)HexNAc(1)Phos(1) (S)," +
                    "Hex(1)HexNAc(1)Phos(1) (T)," +
                    "Hex(1)HexNAc(1)Sulf(1) (S)," +
                    "Hex(1)HexNAc(1)Sulf(1) (T)," +
                    "Hex(1)HexNAc(2) (N)," +
                    "Hex(1)HexNAc(2) (S)," +
                    "Hex(1)HexNAc(2) (T)," +
                    "Hex(1)HexNAc(2)dHex(1) (N)," +
                    "Hex(1)HexNAc(2)dHex(1) (S)," +
                    "Hex(1)HexNAc(2)dHex(1) (T)," +
                    "Hex(1)HexNAc(2)dHex(1)Pent(1) (N)," +
                    "Hex(1)HexNAc(2)dHex(2) (N)," +
                    "Hex(1)HexNAc(2)dHex(2) (S)," +
                    "Hex(1)HexNAc(2)dHex(2) (T)," +
                    "Hex(1)HexNAc(2)NeuAc(1) (S)," +
                    "Hex(1)HexNAc(2)NeuAc(1) (T)," +
                    "Hex(1)HexNAc(2)NeuAc(1)Sulf(1) (S)," +
                    "Hex(1)HexNAc(2)NeuAc(1)Sulf(1) (T)," +
                    "Hex(1)HexNAc(2)NeuAc(2) (S)," +
                    "Hex(1)HexNAc(2)NeuAc(2) (T)," +
                    "Hex(1)HexNAc(2)NeuAc(2)Sulf(1) (S)," +
                    "Hex(1)HexNAc(2)NeuAc(2)Sulf(1) (T)," +
                    "Hex(1)HexNAc(2)NeuGc(1) (S)," +
                    "Hex(1)HexNAc(2)NeuGc(1) (T)," +
                    "Hex(1)HexNAc(2)Pent(1) (N)," +
                    "Hex(1)HexNAc(2)Sulf(1) (S)," +
                    "Hex(1)HexNAc(2)Sulf(1) (T)," +
                    "Hex(1)HexNAc(3) (S)," +
                    "Hex(1)HexNAc(3) (T)," +
                    "Hex(1)HexNAc(3)NeuAc(1) (S)," +
                    "Hex(1)HexNAc(3)NeuAc(1) (T)," +
                    "Hex(1)HexNAc(3)NeuAc(2) (S)," +
                    "Hex(1)HexNAc(3)NeuAc(2) (T)," +
                    "Hex(1)HexNAc(3)NeuGc(1) (S)," +
                    "Hex(1)HexNAc(3)NeuGc(1) (T)," +
                    "Hex(1)HexNAc(3)Sulf(1) (S)," +
                    "Hex(1)HexNAc(3)Sulf(1) (T)," +
                    "Hex(1)NeuAc(1) (S)," +
                    "Hex(1)NeuAc(1) (T)," +
                    "Hex(1)NeuAc(1)Pent(1) (S)," +
                    "Hex(1)NeuAc(1)Pent(1) (T)," +
                    "Hex(1)NeuGc(1) (S)," +
                    "Hex(1)NeuGc(1) (T)," +
                    "Hex(1)Pent(1) (S)," +
                    "Hex(1)Pent(1) (T)," +
                    "Hex(1)Pent(2) (S)," +
                    "Hex(1)Pent(2) (T)," +
                    "Hex(10)Phos(3) (S)," +
                    "Hex(10)Phos(3) (T)," +
                    "Hex(2) (K)," +
                    "Hex(2) (R)," +
                    "Hex(2)HexA(1)HexNAc(1)Sulf(1) (S)," +
                    "Hex(2)HexA(1)HexNAc(1)Sulf(1) (T)," +
                    "Hex(2)HexA(1)NeuAc(1)Pent(1)Sulf(1) (S)," +
                    "Hex(2)HexA(1)NeuAc(1)Pent(1)Sulf(1) (T)," +
                    "Hex(2)HexA(1)Pent(1)Sulf(1) (S)," +
                    "Hex(2)HexA(1)Pent(1)Sulf(1) (T)," +
                    "Hex(2)HexNAc(1) (S)," +
                    "Hex(2)HexNAc(1) (T)," +
                    "Hex(2)HexNAc(1)Me(1) (S)," +
                    "Hex(2)HexNAc(1)Me(1) (T)," +
                    "Hex(2)HexNAc(1)NeuGc(1) (S)," +
                    "Hex(2)HexNAc(1)NeuGc(1) (T)," +
                    "Hex(2)HexNAc(1)NeuGc(2) (S)," +
                    "Hex(2)HexNAc(1)NeuGc(2) (T)," +
                    "Hex(2)HexNAc(1)NeuGc(3) (S)," +
                    "Hex(2)HexNAc(1)NeuGc(3) (T)," +
                    "Hex(2)HexNAc(1)NeuGc(4) (S)," +
                    "Hex(2)HexNAc(1)NeuGc(4) (T)," +
                    "Hex(2)HexNAc(1)Sulf(1) (S)," +
                    "Hex(2)HexNAc(1)Sulf(1) (T)," +
                    "Hex(2)HexNAc(2) (N)," +
                    "Hex(2)HexNAc(2) (S)," +
                    "Hex(2)HexNAc(2) (T)," +
                    "Hex(2)HexNAc(2)dHex(1) (N)," +
                    "Hex(2)HexNAc(2)dHex(1) (S)," +
                    "Hex(2)HexNAc(2)dHex(1) (T)," +
                    "Hex(2)HexNAc(2)NeuAc(1) (N)," +
                    "Hex(2)HexNAc(2)NeuAc(1)Sulf(1) (S)," +
                    "Hex(2)HexNAc(2)NeuAc(1)Sulf(1) (T)," +
                    "Hex(2)HexNAc(2)NeuAc(2) (S)," +
                    "Hex(2)HexNAc(2)NeuAc(2) (T)," +
                    "Hex(2)HexNAc(2)NeuAc(2)Sulf(1) (S)," +
                    "Hex(2)HexNAc(2)NeuAc(2)Sulf(1) (T)," +
                    "Hex(2)HexNAc(2)NeuGc(1) (S)," +
                    "Hex(2)HexNAc(2)NeuGc(1) (T)," +
                    "Hex(2)HexNAc(2)Pent(1) (N)," +
                    "Hex(2)HexNAc(2)Sulf(1) (S)," +
                    "Hex(2)HexNAc(2)Sulf(1) (T)," +
                    "Hex(2)HexNAc(3) (S)," +
                    "Hex(2)HexNAc(3) (T)," +
                    "Hex(2)HexNAc(3)NeuAc(1)NeuGc(1) (S)," +
                    "Hex(2)HexNAc(3)NeuAc(1)NeuGc(1) (T)," +
                    "Hex(2)HexNAc(3)NeuAc(1)Sulf(1) (S)," +
                    "Hex(2)HexNAc(3)NeuAc(1)Sulf(1) (T)," +
                    "Hex(2)HexNAc(3)NeuAc(2) (S)," +
                    "Hex(2)HexNAc(3)NeuAc(2) (T)," +
                    "Hex(2)HexNAc(3)NeuAc(3) (S)," +
                    "Hex(2)HexNAc(3)NeuAc(3) (T)," +
                    "Hex(2)HexNAc(3)NeuGc(1) (S)," +
                    "Hex(2)HexNAc(3)NeuGc(1) (T)," +
                    "Hex(2)HexNAc(3)NeuGc(2) (S)," +
                    "Hex(2)HexNAc(3)NeuGc(2) (T)," +
                    "Hex(2)HexNAc(3)NeuGc(3) (S)," +
                    "Hex(2)HexNAc(3)NeuGc(3) (T)," +
                    "Hex(2)HexNAc(3)Sulf(1) (S)," +
                    "Hex(2)HexNAc(3)Sulf(1) (T)," +
                    "Hex(2)HexNAc(4) (S)," +
                    "Hex(2)HexNAc(4) (T)," +
                    "Hex(2)HexNAc(4)NeuAc(1) (S)," +
                    "Hex(2)HexNAc(4)NeuAc(1) (T)," +
                    "Hex(2)HexNAc(5) (S)," +
                    "Hex(2)HexNAc(5) (T)," +
                    "Hex(2)NeuAc(1) (S)," +
                    "Hex(2)NeuAc(1) (T)," +
                    "Hex(3) (N)," +
                    "Hex(3) (S)," +
                    "Hex(3) (T)," +
                    "Hex(3)HexNAc(1) (S)," +
                    "Hex(3)HexNAc(1) (T)," +
                    "Hex(3)HexNAc(1)Me(1) (S)," +
                    "Hex(3)HexNAc(1)Me(1) (T)," +
                    "Hex(3)HexNAc(1)Pent(1) (N)," +
                    "Hex(3)HexNAc(2) (N)," +
                    "Hex(3)HexNAc(2) (S)," +
                    "Hex(3)HexNAc(2) (T)," +
                    "Hex(3)HexNAc(2)NeuAc(1) (N)," +
                    "Hex(3)HexNAc(2)NeuAc(2) (S)," +
                    "Hex(3)HexNAc(2)NeuAc(2) (T)," +
                    "Hex(3)HexNAc(2)Pent(1) (N)," +
                    "Hex(3)HexNAc(2)Phos(1) (N)," +
                    "Hex(3)HexNAc(3) (N)," +
                    "Hex(3)HexNAc(3) (S)," +
                    "Hex(3)HexNAc(3) (T)," +
                    "Hex(3)HexNAc(3)NeuAc(1) (S)," +
                    "Hex(3)HexNAc(3)NeuAc(1) (T)," +
                    "Hex(3)HexNAc(3)NeuAc(1)Sulf(1) (S)," +
                    "Hex(3)HexNAc(3)NeuAc(1)Sulf(1) (T)," +
                    "Hex(3)HexNAc(3)NeuAc(2) (S)," +
                    "Hex(3)HexNAc(3)NeuAc(2) (T)," +
                    "Hex(3)HexNAc(3)NeuAc(2)Sulf(1) (S)," +
                    "Hex(3)HexNAc(3)NeuAc(2)Sulf(1) (T)," +
                    "Hex(3)HexNAc(3)NeuGc(1) (S)," +
                    "Hex(3)HexNAc(3)NeuGc(1) (T)," +
                    "Hex(3)HexNAc(3)NeuGc(1)Sulf(1) (S)," +
                    "Hex(3)HexNAc(3)NeuGc(1)Sulf(1) (T)," +
                    "Hex(3)HexNAc(3)Pent(1) (N)," +
                    "Hex(3)HexNAc(3)Sulf(1) (S)," +
                    "Hex(3)HexNAc(3)Sulf(1) (T)," +
                    "Hex(3)HexNAc(4) (N)," +
                    "Hex(3)HexNAc(4) (S)," +
                    "Hex(3)HexNAc(4) (T)," +
                    "Hex(3)HexNAc(4)NeuAc(1) (N)," +
                    "Hex(3)HexNAc(4)Pent(1) (N)," +
                    "Hex(3)HexNAc(4)Sulf(1) (N)," +
                    "Hex(3)HexNAc(5) (N)," +
                    "Hex(3)HexNAc(5) (S)," +
                    "Hex(3)HexNAc(5) (T)," +
                    "Hex(3)HexNAc(5)Sulf(1) (N)," +
                    "Hex(3)HexNAc(6) (N)," +
                    "Hex(3)HexNAc(6) (S)," +
                    "Hex(3)HexNAc(6) (T)," +
                    "Hex(3)HexNAc(6)NeuAc(1) (N)," +
                    "Hex(3)HexNAc(6)Sulf(1) (N)," +
                    "Hex(3)HexNAc(6)Sulf(2) (N)," +
                    "Hex(3)HexNAc(7) (N)," +
                    "Hex(3)HexNAc(7)Sulf(1) (N)," +
                    "Hex(3)Phos(1) (S)," +
                    "Hex(3)Phos(1) (T)," +
                    "Hex(4) (S)," +
                    "Hex(4) (T)," +
                    "Hex(4)HexNAc(1) (S)," +
                    "Hex(4)HexNAc(1) (T)," +
                    "Hex(4)HexNAc(2) (N)," +
                    "Hex(4)HexNAc(2)NeuAc(1) (N)," +
                    "Hex(4)HexNAc(2)Pent(1) (N)," +
                    "Hex(4)HexNAc(3) (N)," +
                    "Hex(4)HexNAc(3) (S)," +
                    "Hex(4)HexNAc(3) (T)," +
                    "Hex(4)HexNAc(3)NeuAc(1) (N)," +
                    "Hex(4)HexNAc(3)NeuAc(1) (S)," +
                    "Hex(4)HexNAc(3)NeuAc(1) (T)," +
                    "Hex(4)HexNAc(3)NeuAc(2) (N)," +
                    "Hex(4)HexNAc(3)NeuGc(1) (N)," +
                    "Hex(4)HexNAc(3)Pent(1) (N)," +
                    "Hex(4)HexNAc(4) (N)," +
                    "Hex(4)HexNAc(4) (S)," +
                    "Hex(4)HexNAc(4) (T)," +
                    "Hex(4)HexNAc(4)Me(2)Pent(1) (N)," +
                    "Hex(4)HexNAc(4)NeuAc(1) (N)," +
                    "Hex(4)HexNAc(4)NeuAc(1) (S)," +
                    "Hex(4)HexNAc(4)NeuAc(1) (T)," +
                    "Hex(4)HexNAc(4)NeuAc(1)Sulf(2) (S)," +
                    "Hex(4)HexNAc(4)NeuAc(1)Sulf(2) (T)," +
                    "Hex(4)HexNAc(4)NeuAc(1)Sulf(3) (S)," +
                    "Hex(4)HexNAc(4)NeuAc(1)Sulf(3) (T)," +
                    "Hex(4)HexNAc(4)NeuGc(1)Sulf(2) (S)," +
                    "Hex(4)HexNAc(4)NeuGc(1)Sulf(2) (T)," +
                    "Hex(4)HexNAc(4)Pent(1) (N)," +
                    "Hex(4)HexNAc(4)Sulf(1) (N)," +
                    "Hex(4)HexNAc(4)Sulf(2) (S)," +
                    "Hex(4)HexNAc(4)Sulf(2) (T)," +
                    "Hex(4)HexNAc(5) (N)," +
                    "Hex(4)HexNAc(5)NeuAc(1) (N)," +
                    "Hex(4)HexNAc(5)Sulf(1) (N)," +
                    "Hex(4)HexNAc(6) (N)," +
                    "Hex(4)Phos(1) (S)," +
                    "Hex(4)Phos(1) (T)," +
                    "Hex(5) (S)," +
                    "Hex(5) (T)," +
                    "Hex(5)HexNAc(1) (S)," +
                    "Hex(5)HexNAc(1) (T)," +
                    "Hex(5)HexNAc(2) (N)," +
                    "Hex(5)HexNAc(2)Phos(1) (N)," +
                    "Hex(5)HexNAc(3) (N)," +
                    "Hex(5)HexNAc(3)Pent(1) (N)," +
                    "Hex(5)HexNAc(4) (N)," +
                    "Hex(5)HexNAc(4) (S)," +
                    "Hex(5)HexNAc(4) (T)," +
                    "Hex(5)HexNAc(4)Me(2)Pent(1) (N)," +
                    "Hex(5)HexNAc(4)NeuAc(1) (N)," +
                    "Hex(5)HexNAc(4)NeuAc(1)Sulf(1) (N)," +
                    "Hex(5)HexNAc(4)NeuAc(2) (N)," +
                    "Hex(5)HexNAc(4)NeuGc(1) (N)," +
                    "Hex(5)HexNAc(4)Sulf(1) (N)," +
                    "Hex(5)HexNAc(5) (N)," +
                    "Hex(5)HexNAc(5) (S)," +
                    "Hex(5)HexNAc(5) (T)," +
                    "Hex(5)Phos(1) (S)," +
                    "Hex(5)Phos(1) (T)," +
                    "Hex(5)Phos(3) (S)," +
                    "Hex(5)Phos(3) (T)," +
                    "Hex(6)HexNAc(2) (N)," +
                    "Hex(6)HexNAc(2)Phos(1) (N)," +
                    "Hex(6)HexNAc(3) (N)," +
                    "Hex(6)HexNAc(3)Phos(1) (N)," +
                    "Hex(6)HexNAc(4) (N)," +
                    "Hex(6)HexNAc(4) (S)," +
                    "Hex(6)HexNAc(4) (T)," +
                    "Hex(6)HexNAc(4)Me(3) (N)," +
                    "Hex(6)HexNAc(4)Me(3)Pent(1) (N)," +
                    "Hex(6)HexNAc(5) (N)," +
                    "Hex(6)Phos(1) (S)," +
                    "Hex(6)Phos(1) (T)," +
                    "Hex(6)Phos(3) (S)," +
                    "Hex(6)Phos(3) (T)," +
                    "Hex(7)HexNAc(1) (N)," +
                    "Hex(7)HexNAc(2) (N)," +
                    "Hex(7)HexNAc(2)Phos(1) (N)," +
                    "Hex(7)HexNAc(2)Phos(2) (N)," +
                    "Hex(7)HexNAc(3) (N)," +
                    "Hex(7)HexNAc(3)Phos(1) (N)," +
                    "Hex(7)HexNAc(4) (N)," +
                    "Hex(7)Phos(3) (S)," +
                    "Hex(7)Phos(3) (T)," +
                    "Hex(8)HexNAc(1) (N)," +
                    "Hex(8)HexNAc(2) (N)," +
                    "Hex(8)Phos(3) (S)," +
                    "Hex(8)Phos(3) (T)," +
                    "Hex(9)HexNAc(2) (N)," +
                    "Hex(9)Phos(3) (S)," +
                    "Hex(9)Phos(3) (T)," +
                    "HexN (K)," +
                    "HexN (N)," +
                    "HexN (S)," +
                    "HexN (T)," +
                    "HexN (W)," +
                    "HexNAc (N)," +
                    "HexNAc (S)," +
                    "HexNAc (T)," +
                    "HexNAc(1)dHex(1) (N)," +
                    "HexNAc(1)dHex(1) (S)," +
                    "HexNAc(1)dHex(1) (T)," +
                    "HexNAc(1)dHex(2) (N)," +
                    "HexNAc(1)Kdn(2) (S)," +
                    "HexNAc(1)Kdn(2) (T)," +
                    "HexNAc(1)NeuAc(1) (S)," +
                    "HexNAc(1)NeuAc(1) (T)," +
                    "HexNAc(1)NeuGc(1) (S)," +
                    "HexNAc(1)NeuGc(1) (T)," +
                    "HexNAc(1)NeuGc(2) (S)," +
                    "HexNAc(1)NeuGc(2) (T)," +
                    "HexNAc(2) (N)," +
                    "HexNAc(2) (S)," +
                    "HexNAc(2) (T)," +
                    "HexNAc(2)dHex(1) (N)," +
                    "HexNAc(2)dHex(2) (N)," +
                    "HexNAc(2)NeuAc(1) (S)," +
                    "HexNAc(2)NeuAc(1) (T)," +
                    "HexNAc(2)NeuAc(1)Sulf(1) (S)," +
                    "HexNAc(2)NeuAc(1)Sulf(1) (T)," +
                    "HexNAc(2)NeuGc(1) (S)," +
                    "HexNAc(2)NeuGc(1) (T)," +
                    "HexNAc(3) (S)," +
                    "HexNAc(3) (T)," +
                    "HexNAc(3)Sulf(1) (S)," +
                    "HexNAc(3)Sulf(1) (T)," +
                    "HexNAc(4) (S)," +
                    "HexNAc(4) (T)," +
                    "HexNAc(5) (S)," +
                    "HexNAc(5) (T)," +
                    "His->Ala (H)," +
                    "His->Arg (H)," +
                    "His->Asn (H)," +
                    "His->Asp (H)," +
                    "His->Cys (H)," +
                    "His->Gln (H)," +
                    "His->Glu (H)," +
                    "His->Gly (H)," +
                    "His->Lys (H)," +
                    "His->Met (H)," +
                    "His->Phe (H)," +
                    "His->Pro (H)," +
                    "His->Ser (H)," +
                    "His->Thr (H)," +
                    "His->Trp (H)," +
                    "His->Tyr (H)," +
                    "His->Val (H)," +
                    "His->Xle (H)," +
                    "HMVK (C)," +
                    "HN2_mustard (C)," +
                    "HN2_mustard (H)," +
                    "HN2_mustard (K)," +
                    "HN3_mustard (C)," +
                    "HN3_mustard (H)," +
                    "HN3_mustard (K)," +
                    "HNE (A)," +
                    "HNE (C)," +
                    "HNE (H)," +
                    "HNE (K)," +
                    "HNE (L)," +
                    "HNE Delta:H(2) (C)," +
                    "HNE Delta:H(2) (H)," +
                    "HNE Delta:H(2) (K)," +
                    "HNE-BAHAH (C)," +
                    "HNE-BAHAH (H)," +
                    "HNE-BAHAH (K)," +
                    "HNE-Delta:H(2)O (C)," +
                    "HNE-Delta:H(2)O (H)," +
                    "HNE-Delta:H(2)O (K)," +
                    "Homocysteic_acid (M)," +
                    "HPG (R)," +
                    "Hydroxamic_acid (D)," +
                    "Hydroxamic_acid (E)," +
                    "Hydroxycinnamyl (C)," +
                    "Hydroxyfarnesyl (C)," +
                    "Hydroxyheme (E)," +
                    "Hydroxymethyl (N)," +
                    "HydroxymethylOP (K)," +
                    "Hydroxytrimethyl (K)," +
                    "Hypusine (K)," +
                    "IASD (C)," +
                    "IBTP (C)," +
                    "ICAT-C (C)," +
                    "ICAT-C:13C(9) (C)," +
                    "ICAT-D (C)," +
                    "ICAT-D:2H(8) (C)," +
                    "ICAT-G (C)," +
                    "ICAT-G:2H(8) (C)," +
                    "ICAT-H (C)," +
                    "ICAT-H:13C(6) (C)," +
                    "ICDID (C)," +
                    "ICDID:2H(6) (C)," +
                    "ICPL (K)," +
                    "ICPL (N-term)," +
                    "ICPL:13C(6) (K)," +
                    "ICPL:13C(6) (N-term)," +
                    "ICPL:13C(6)2H(4) (K)," +
                    "ICPL:13C(6)2H(4) (N-term)," +
                    "ICPL:2H(4) (K)," +
                    "ICPL:2H(4) (N-term)," +
                    "IDEnT (C)," +
                    "IED-Biotin (C)," +
                    "IGBP (C)," +
                    "IGBP:13C(2) (C)," +
                    "IMEHex(2)NeuAc(1) (K)," +
                    "IMID (K)," +
                    "IMID:2H(4) (K)," +
                    "Iminobiotin (K)," +
                    "Iminobiotin (N-term)," +
                    "Iodo (H)," +
                    "Iodo (Y)," +
                    "Iodoacetanilide (C)," +
                    "Iodoacetanilide (K)," +
                    "Iodoacetanilide (N-term)," +
                    "Iodoacetanilide:13C(6) (C)," +
                    "Iodoacetanilide:13C(6) (K)," +
                    "Iodoacetanilide:13C(6) (N-term)," +
                    "iodoTMT (C)," +
                    "iodoTMT (D)," +
                    "iodoTMT (E)," +
                    "iodoTMT (H)," +
                    "iodoTMT (K)," +
                    "iodoTMT6plex (C)," +
                    "iodoTMT6plex (D)," +
                    "iodoTMT6plex (E)," +
                    "iodoTMT6plex (H)," +
                    "iodoTMT6plex (K)," +
                    "IodoU-AMP (F)," +
                    "IodoU-AMP (W)," +
                    "IodoU-AMP (Y)," +
                    "ISD_z 2_ion (N-term)," +
                    "Isopropylphospho (S)," +
                    "Isopropylphospho (T)," +
                    "Isopropylphospho (Y)," +
                    "iTRAQ4plex (H)," +
                    "iTRAQ4plex (K)," +
                    "iTRAQ4plex (N-term)," +
                    "iTRAQ4plex (S)," +
                    "iTRAQ4plex (T)," +
                    "iTRAQ4plex (Y)," +
                    "iTRAQ4plex114 (K)," +
                    "iTRAQ4plex114 (N-term)," +
                    "iTRAQ4plex114 (Y)," +
                    "iTRAQ4plex115 (K)," +
                    "iTRAQ4plex115 (N-term)," +
                    "iTRAQ4plex115 (Y)," +
                    "iTRAQ8plex (H)," +
                    "iTRAQ8plex (K)," +
                    "iTRAQ8plex (N-term)," +
                    "iTRAQ8plex (S)," +
                    "iTRAQ8plex (T)," +
                    "iTRAQ8plex (Y)," +
                    "iTRAQ8plex:13C(6)15N(2) (K)," +
                    "iTRAQ8plex:13C(6)15N(2) (N-term)," +
                    "iTRAQ8plex:13C(6)15N(2) (Y)," +
                    "Label:13C(1)2H(3) (M)," +
                    "Label:13C(1)2H(3) Oxidation (M)," +
                    "Label:13C(2)15N(2) (K)," +
                    "Label:13C(3) (A)," +
                    "Label:13C(3)15N(1) (A)," +
                    "Label:13C(4) (M)," +
                    "Label:13C(4) Oxidation (M)," +
                    "Label:13C(4)15N(1) (D)," +
                    "Label:13C(4)15N(2) GG (K)," +
                    "Label:13C(5) (P)," +
                    "Label:13C(5)15N(1) (E)," +
                    "Label:13C(5)15N(1) (M)," +
                    "Label:13C(5)15N(1) (P)," +
                    "Label:13C(5)15N(1) (V)," +
                    "Label:13C(6) (I)," +
                    "Label:13C(6) (K)," +
                    "Label:13C(6) (L)," +
                    "Label:13C(6) (R)," +
                    "Label:13C(6) Acetyl (K)," +
                    "Label:13C(6) Dimethyl (K)," +
                    "Label:13C(6) GG (K)," +
                    "Label:13C(6)15N(1) (I)," +
                    "Label:13C(6)15N(1) (L)," +
                    "Label:13C(6)15N(2) (K)," +
                    "Label:13C(6)15N(2) Acetyl (K)," +
                    "Label:13C(6)15N(2) Dimethyl (K)," +
                    "Label:13C(6)15N(2) GG (K)," +
                    "Label:13C(6)15N(4) (R)," +
                    "Label:13C(6)15N(4) Dimethyl (R)," +
                    "Label:13C(6)15N(4) Dimethyl:2H(6)13C(2) (R)," +
                    "Label:13C(6)15N(4) Methyl (R)," +
                    "Label:13C(6)15N(4) Methyl:2H(3)13C(1) (R)," +
                    "Label:13C(9) (F)," +
                    "Label:13C(9) (Y)," +
                    "Label:13C(9) Phospho (Y)," +
                    "Label:13C(9)15N(1) (F)," +
                    "Label:15N(1) (A)," +
                    "Label:15N(1) (C)," +
                    "Label:15N(1) (D)," +
                    "Label:15N(1) (E)," +
                    "Label:15N(1) (F)," +
                    "Label:15N(1) (G)," +
                    "Label:15N(1) (I)," +
                    "Label:15N(1) (L)," +
                    "Label:15N(1) (M)," +
                    "Label:15N(1) (P)," +
                    "Label:15N(1) (S)," +
                    "Label:15N(1) (T)," +
                    "Label:15N(1) (V)," +
                    "Label:15N(1) (Y)," +
                    "Label:15N(2) (K)," +
                    "Label:15N(2) (N)," +
                    "Label:15N(2) (Q)," +
                    "Label:15N(2) (W)," +
                    "Label:15N(2)2H(9) (K)," +
                    "Label:15N(3) (H)," +
                    "Label:15N(4) (R)," +
                    "Label:18O(1) (C-term)," +
                    "Label:18O(1) (S)," +
                    "Label:18O(1) (T)," +
                    "Label:18O(1) (Y)," +
                    "Label:18O(2) (C-term)," +
                    "Label:2H(10) (L)," +
                    "Label:2H(3) (L)," +
                    "Label:2H(3) (M)," +
                    "Label:2H(3) Oxidation (M)," +
                    "Label:2H(4) (F)," +
                    "Label:2H(4) (K)," +
                    "Label:2H(4) (Y)," +
                    "Label:2H(4) Acetyl (K)," +
                    "Label:2H(4) GG (K)," +
                    "Label:2H(4)13C(1) (R)," +
                    "Label:2H(6)15N(1) (P)," +
                    "Label:2H(7)15N(4) (R)," +
                    "Label:2H(9)13C(6)15N(2) (K)," +
                    "lapachenole (C)," +
                    "Leu->MetOx (L)," +
                    "LG-anhydrolactam (K)," +
                    "LG-anhydrolactam (N-term)," +
                    "LG-anhyropyrrole (K)," +
                    "LG-anhyropyrrole (N-term)," +
                    "LG-Hlactam-K (K)," +
                    "LG-Hlactam-R (R)," +
                    "LG-lactam-K (K)," +
                    "LG-lactam-R (R)," +
                    "LG-pyrrole (K)," +
                    "LG-pyrrole (N-term)," +
                    "Lipoyl (K)," +
                    "LRGG (K)," +
                    "LRGG dimethyl (K)," +
                    "LRGG methyl (K)," +
                    "Lys (N-term)," +
                    "Lys->Ala (K)," +
                    "Lys->Allysine (K)," +
                    "Lys->AminoadipicAcid (K)," +
                    "Lys->Arg (K)," +
                    "Lys->Asn (K)," +
                    "Lys->Asp (K)," +
                    "Lys->CamCys (K)," +
                    "Lys->Cys (K)," +
                    "Lys->Gln (K)," +
                    "Lys->Glu (K)," +
                    "Lys->Gly (K)," +
                    "Lys->His (K)," +
                    "Lys->Met (K)," +
                    "Lys->MetOx (K)," +
                    "Lys->Phe (K)," +
                    "Lys->Pro (K)," +
                    "Lys->Ser (K)," +
                    "Lys->Thr (K)," +
                    "Lys->Trp (K)," +
                    "Lys->Tyr (K)," +
                    "Lys->Val (K)," +
                    "Lys->Xle (K)," +
                    "Lysbiotinhydrazide (K)," +
                    "maleimide (C)," +
                    "maleimide (K)," +
                    "Maleimide-PEO2-Biotin (C)," +
                    "maleimide3 (C)," +
                    "maleimide3 (K)," +
                    "maleimide5 (C)," +
                    "maleimide5 (K)," +
                    "Malonyl (C)," +
                    "Malonyl (S)," +
                    "MDCC (C)," +
                    "Menadione (C)," +
                    "Menadione (K)," +
                    "Menadione-HQ (C)," +
                    "Menadione-HQ (K)," +
                    "MercaptoEthanol (S)," +
                    "MercaptoEthanol (T)," +
                    "Met->Aha (M)," +
                    "Met->Ala (M)," +
                    "Met->Arg (M)," +
                    "Met->Asn (M)," +
                    "Met->Asp (M)," +
                    "Met->Cys (M)," +
                    "Met->Gln (M)," +
                    "Met->Glu (M)," +
                    "Met->Gly (M)," +
                    "Met->His (M)," +
                    "Met->Hpg (M)," +
                    "Met->Hse (C-term M)," +
                    "Met->Hsl (C-term M)," +
                    "Met->Lys (M)," +
                    "Met->Phe (M)," +
                    "Met->Pro (M)," +
                    "Met->Ser (M)," +
                    "Met->Thr (M)," +
                    "Met->Trp (M)," +
                    "Met->Tyr (M)," +
                    "Met->Val (M)," +
                    "Met->Xle (M)," +
                    "Methyl (C)," +
                    "Methyl (C-term)," +
                    "Methyl (D)," +
                    "Methyl (E)," +
                    "Methyl (H)," +
                    "Methyl (I)," +
                    "Methyl (K)," +
                    "Methyl (L)," +
                    "Methyl (N)," +
                    "Methyl (N-term)," +
                    "Methyl (Q)," +
                    "Methyl (R)," +
                    "Methyl (S)," +
                    "Methyl (T)," +
                    "Methyl Acetyl:2H(3) (K)," +
                    "Methyl Deamidated (N)," +
                    "Methyl Deamidated (Q)," +
                    "Methyl-PEO12-Maleimide (C)," +
                    "Methyl:2H(2) (K)," +
                    "Methyl:2H(2) (N-term)," +
                    "Methyl:2H(2)13C (C)," +
                    "Methyl:2H(2)13C (C-term)," +
                    "Methyl:2H(2)13C (D)," +
                    "Methyl:2H(2)13C (E)," +
                    "Methyl:2H(2)13C (H)," +
                    "Methyl:2H(2)13C (I)," +
                    "Methyl:2H(2)13C (K)," +
                    "Methyl:2H(2)13C (L)," +
                    "Methyl:2H(2)13C (N)," +
                    "Methyl:2H(2)13C (N-term)," +
                    "Methyl:2H(2)13C (Q)," +
                    "Methyl:2H(2)13C (R)," +
                    "Methyl:2H(2)13C (S)," +
                    "Methyl:2H(2)13C (T)," +
                    "Methyl:2H(3) (D)," +
                    "Methyl:2H(3) (E)," +
                    "Methyl:2H(3) (K)," +
                    "Methyl:2H(3) (R)," +
                    "Methyl:2H(3) (X)," +
                    "Methyl:2H(3) Acetyl:2H(3) (K)," +
                    "Methyl:2H(3)13C(1) (K)," +
                    "Methyl:2H(3)13C(1) (N-term)," +
                    "Methyl:2H(3)13C(1) (R)," +
                    "Methylamine (S)," +
                    "Methylamine (T)," +
                    "Methylmalonylation (S)," +
                    "Methylphosphonate (S)," +
                    "Methylphosphonate (T)," +
                    "Methylphosphonate (Y)," +
                    "Methylpyrroline (K)," +
                    "methylsulfonylethyl (C)," +
                    "methylsulfonylethyl (H)," +
                    "methylsulfonylethyl (K)," +
                    "Methylthio (C)," +
                    "Methylthio (D)," +
                    "Methylthio (K)," +
                    "Methylthio (N)," +
                    "Methylthio (N-term)," +
                    "MG-H1 (R)," +
                    "MM-diphenylpentanone (C)," +
                    "Molybdopterin (C)," +
                    "MolybdopterinGD (C)," +
                    "MolybdopterinGD (D)," +
                    "MolybdopterinGD (U)," +
                    "MolybdopterinGD Delta:S(-1)Se(1) (C)," +
                    "mTRAQ (H)," +
                    "mTRAQ (K)," +
                    "mTRAQ (N-term)," +
                    "mTRAQ (S)," +
                    "mTRAQ (T)," +
                    "mTRAQ (Y)," +
                    "mTRAQ:13C(3)15N(1) (H)," +
                    "mTRAQ:13C(3)15N(1) (K)," +
                    "mTRAQ:13C(3)15N(1) (N-term)," +
                    "mTRAQ:13C(3)15N(1) (S)," +
                    "mTRAQ:13C(3)15N(1) (T)," +
                    "mTRAQ:13C(3)15N(1) (Y)," +
                    "mTRAQ:13C(6)15N(2) (H)," +
                    "mTRAQ:13C(6)15N(2) (K)," +
                    "mTRAQ:13C(6)15N(2) (N-term)," +
                    "mTRAQ:13C(6)15N(2) (S)," +
                    "mTRAQ:13C(6)15N(2) (T)," +
                    "mTRAQ:13C(6)15N(2) (Y)," +
                    "MTSL (C)," +
                    "MurNAc (A)," +
                    "Myristoyl (C)," +
                    "Myristoyl (K)," +
                    "Myristoyl (N-term G)," +
                    "N-dimethylphosphate (S)," +
                    "NA-LNO2 (C)," +
                    "NA-LNO2 (H)," +
                    "NA-OA-NO2 (C)," +
                    "NA-OA-NO2 (H)," +
                    "NBS (W)," +
                    "NBS:13C(6) (W)," +
                    "NDA (K)," +
                    "NDA (N-term)," +
                    "NEIAA (C)," +
                    "NEIAA (Y)," +
                    "NEIAA:2H(5) (C)," +
                    "NEIAA:2H(5) (Y)," +
                    "NEM:2H(5) (C)," +
                    "NEM:2H(5) H2O (C)," +
                    "NEMsulfur (C)," +
                    "NEMsulfurWater (C)," +
                    "Nethylmaleimide (C)," +
                    "Nethylmaleimide water (C)," +
                    "Nethylmaleimide water (K)," +
                    "NeuAc (N)," +
                    "NeuAc (S)," +
                    "NeuAc (T)," +
                    "NeuGc (N)," +
                    "NeuGc (S)," +
                    "NeuGc (T)," +
                    "NHS-fluorescein (K)," +
                    "NHS-LC-Biotin (K)," +
                    "NHS-LC-Biotin (N-term)," +
                    "NIC (K)," +
                    "NIC (N-term)," +
                    "NIPCAM (C)," +
                    "Nitro (W)," +
                    "Nitro (Y)," +
                    "Nitrosyl (C)," +
                    "Nmethylmaleimide (C)," +
                    "Nmethylmaleimide (K)," +
                    "Nmethylmaleimide water (C)," +
                    "NO_SMX_SEMD (C)," +
                    "NO_SMX_SIMD (C)," +
                    "NO_SMX_SMCT (C)," +
                    "NP40 (N-term)," +
                    "NQIGG (K)," +
                    "O-Dimethylphosphate (S)," +
                    "O-Dimethylphosphate (T)," +
                    "O-Dimethylphosphate (Y)," +
                    "O-Et-N-diMePhospho (S)," +
                    "O-Isopropylmethylphosphonate (S)," +
                    "O-Isopropylmethylphosphonate (T)," +
                    "O-Isopropylmethylphosphonate (Y)," +
                    "O-Methylphosphate (S)," +
                    "O-Methylphosphate (T)," +
                    "O-Methylphosphate (Y)," +
                    "O-pinacolylmethylphosphonate (H)," +
                    "O-pinacolylmethylphosphonate (K)," +
                    "O-pinacolylmethylphosphonate (S)," +
                    "O-pinacolylmethylphosphonate (T)," +
                    "O-pinacolylmethylphosphonate (Y)," +
                    "Octanoyl (C)," +
                    "Octanoyl (S)," +
                    "Octanoyl (T)," +
                    "OxArgBiotin (R)," +
                    "OxArgBiotinRed (R)," +
                    "Oxidation (C)," +
                    "Oxidation (C-term G)," +
                    "Oxidation (D)," +
                    "Oxidation (F)," +
                    "Oxidation (H)," +
                    "Oxidation (K)," +
                    "Oxidation (M)," +
                    "Oxidation (N)," +
                    "Oxidation (P)," +
                    "Oxidation (R)," +
                    "Oxidation (U)," +
                    "Oxidation (W)," +
                    "Oxidation (Y)," +
                    "Oxidation NEM (C)," +
                    "OxLysBiotin (K)," +
                    "OxLysBiotinRed (K)," +
                    "OxProBiotin (P)," +
                    "OxProBiotinRed (P)," +
                    "Palmitoleyl (C)," +
                    "Palmitoleyl (S)," +
                    "Palmitoleyl (T)," +
                    "Palmitoyl (C)," +
                    "Palmitoyl (K)," +
                    "Palmitoyl (S)," +
                    "Palmitoyl (T)," +
                    "PEITC (C)," +
                    "PEITC (K)," +
                    "PEITC (N-term)," +
                    "Pentose (S)," +
                    "Pentose (T)," +
                    "Pentylamine (Q)," +
                    "PEO-Iodoacetyl-LC-Biotin (C)," +
                    "PET (S)," +
                    "PET (T)," +
                    "Phe->Ala (F)," +
                    "Phe->Arg (F)," +
                    "Phe->Asn (F)," +
                    "Phe->Asp (F)," +
                    "Phe->CamCys (F)," +
                    "Phe->Cys (F)," +
                    "Phe->Gln (F)," +
                    "Phe->Glu (F)," +
                    "Phe->Gly (F)," +
                    "Phe->His (F)," +
                    "Phe->Lys (F)," +
                    "Phe->Met (F)," +
                    "Phe->Pro (F)," +
                    "Phe->Ser (F)," +
                    "Phe->Thr (F)," +
                    "Phe->Trp (F)," +
                    "Phe->Tyr (F)," +
                    "Phe->Val (F)," +
                    "Phe->Xle (F)," +
                    "Phenylisocyanate (N-term)," +
                    "Phenylisocyanate:2H(5) (N-term)," +
                    "phenylsulfonylethyl (C)," +
                    "Phospho (C)," +
                    "Phospho (D)," +
                    "Phospho (H)," +
                    "Phospho (K)," +
                    "Phospho (R)," +
                    "Phospho (S)," +
                    "Phospho (T)," +
                    "Phospho (Y)," +
                    "Phosphoadenosine (H)," +
                    "Phosphoadenosine (K)," +
                    "Phosphoadenosine (T)," +
                    "Phosphoadenosine (Y)," +
                    "Phosphogluconoylation (K)," +
                    "Phosphogluconoylation (N-term)," +
                    "Phosphoguanosine (H)," +
                    "Phosphoguanosine (K)," +
                    "PhosphoHex (S)," +
                    "PhosphoHex (T)," +
                    "PhosphoHex(2) (N)," +
                    "PhosphoHex(2) (S)," +
                    "PhosphoHex(2) (T)," +
                    "PhosphoHexNAc (S)," +
                    "PhosphoHexNAc (T)," +
                    "Phosphopantetheine (S)," +
                    "Phosphopropargyl (S)," +
                    "Phosphopropargyl (T)," +
                    "Phosphopropargyl (Y)," +
                    "phosphoRibosyl (D)," +
                    "phosphoRibosyl (E)," +
                    "phosphoRibosyl (R)," +
                    "PhosphoribosyldephosphoCoA (S)," +
                    "PhosphoUridine (H)," +
                    "PhosphoUridine (Y)," +
                    "Phycocyanobilin (C)," +
                    "Phycoerythrobilin (C)," +
                    "Phytochromobilin (C)," +
                    "Piperidine (K)," +
                    "Piperidine (N-term)," +
                    "Pro->Ala (P)," +
                    "Pro->Arg (P)," +
                    "Pro->Asn (P)," +
                    "Pro->Asp (P)," +
                    "Pro->Cys (P)," +
                    "Pro->Gln (P)," +
                    "Pro->Glu (P)," +
                    "Pro->Gly (P)," +
                    "Pro->His (P)," +
                    "Pro->Lys (P)," +
                    "Pro->Met (P)," +
                    "Pro->Phe (P)," +
                    "Pro->pyro-Glu (P)," +
                    "Pro->Pyrrolidinone (P)," +
                    "Pro->Pyrrolidone (P)," +
                    "Pro->Ser (P)," +
                    "Pro->Thr (P)," +
                    "Pro->Trp (P)," +
                    "Pro->Tyr (P)," +
                    "Pro->Val (P)," +
                    "Pro->Xle (P)," +
                    "probiotinhydrazide (P)," +
                    "Propargylamine (C-term)," +
                    "Propargylamine (D)," +
                    "Propargylamine (E)," +
                    "Propionamide (C)," +
                    "Propionamide (K)," +
                    "Propionamide (N-term)," +
                    "Propionamide:2H(3) (C)," +
                    "Propionyl (K)," +
                    "Propionyl (N-term)," +
                    "Propionyl (S)," +
                    "Propionyl (T)," +
                    "Propionyl:13C(3) (K)," +
                    "Propionyl:13C(3) (N-term)," +
                    "Propiophenone (C)," +
                    "Propiophenone (H)," +
                    "Propiophenone (K)," +
                    "Propiophenone (R)," +
                    "Propiophenone (S)," +
                    "Propiophenone (T)," +
                    "Propiophenone (W)," +
                    "Propyl (C-term)," +
                    "Propyl (D)," +
                    "Propyl (E)," +
                    "Propyl (K)," +
                    "Propyl (N-term)," +
                    "Propyl:2H(6) (K)," +
                    "Propyl:2H(6) (N-term)," +
                    "PropylNAGthiazoline (C)," +
                    "PS_Hapten (C)," +
                    "PS_Hapten (H)," +
                    "PS_Hapten (K)," +
                    "pupylation (K)," +
                    "Puromycin (C-term)," +
                    "PyMIC (N-term)," +
                    "PyridoxalPhosphate (K)," +
                    "PyridoxalPhosphateH2 (K)," +
                    "Pyridylacetyl (K)," +
                    "Pyridylacetyl (N-term)," +
                    "Pyridylethyl (C)," +
                    "Pyro-carbamidomethyl (N-term C)," +
                    "pyrophospho (S)," +
                    "pyrophospho (T)," +
                    "PyruvicAcidIminyl (K)," +
                    "QAT (C)," +
                    "QAT:2H(3) (C)," +
                    "QEQTGG (K)," +
                    "QQQTGG (K)," +
                    "QTGG (K)," +
                    "Quinone (W)," +
                    "Quinone (Y)," +
                    "Retinylidene (K)," +
                    "RNPXL (N-term K)," +
                    "RNPXL (N-term R)," +
                    "RNPXlink1 (C)," +
                    "RNPXlink2 (F)," +
                    "RNPXlink2 (K)," +
                    "RNPXlink2 (L)," +
                    "RNPXlink3 (C)," +
                    "RNPXlink3 (F)," +
                    "RNPXlink4 (C)," +
                    "RNPXlink5 (F)," +
                    "RNPXlink5 (Y)," +
                    "s-GlcNAc (S)," +
                    "s-GlcNAc (T)," +
                    "Saligenin (H)," +
                    "Saligenin (K)," +
                    "Ser->Ala (S)," +
                    "Ser->Arg (S)," +
                    "Ser->Asn (S)," +
                    "Ser->Asp (S)," +
                    "Ser->Cys (S)," +
                    "Ser->Gln (S)," +
                    "Ser->Glu (S)," +
                    "Ser->Gly (S)," +
                    "Ser->His (S)," +
                    "Ser->Lys (S)," +
                    "Ser->Met (S)," +
                    "Ser->Phe (S)," +
                    "Ser->Pro (S)," +
                    "Ser->Thr (S)," +
                    "Ser->Trp (S)," +
                    "Ser->Tyr (S)," +
                    "Ser->Val (S)," +
                    "Ser->Xle (S)," +
                    "SMA (K)," +
                    "SMA (N-term)," +
                    "SMCC-maleimide (C)," +
                    "spermidine (Q)," +
                    "spermine (Q)," +
                    "SPITC (K)," +
                    "SPITC (N-term)," +
                    "SPITC:13C(6) (K)," +
                    "SPITC:13C(6) (N-term)," +
                    "Succinyl (K)," +
                    "Succinyl (N-term)," +
                    "Succinyl:13C(4) (K)," +
                    "Succinyl:13C(4) (N-term)," +
                    "Succinyl:2H(4) (K)," +
                    "Succinyl:2H(4) (N-term)," +
                    "SulfanilicAcid (C-term)," +
                    "SulfanilicAcid (D)," +
                    "SulfanilicAcid (E)," +
                    "SulfanilicAcid:13C(6) (C-term)," +
                    "SulfanilicAcid:13C(6) (D)," +
                    "SulfanilicAcid:13C(6) (E)," +
                    "Sulfide (C)," +
                    "Sulfide (D)," +
                    "Sulfide (W)," +
                    "Sulfo (C)," +
                    "Sulfo (S)," +
                    "Sulfo (T)," +
                    "Sulfo (Y)," +
                    "sulfo amino (Y)," +
                    "Sulfo-NHS-LC-LC-Biotin (K)," +
                    "Sulfo-NHS-LC-LC-Biotin (N-term)," +
                    "SulfoGMBS (C)," +
                    "SulfurDioxide (C)," +
                    "SUMO2135 (K)," +
                    "SUMO3549 (K)," +
                    "TAMRA-FP (S)," +
                    "TAMRA-FP (Y)," +
                    "Thiadiazole (C)," +
                    "Thiazolidine (N-term C)," +
                    "Thioacyl (K)," +
                    "Thioacyl (X)," +
                    "thioacylPA (K)," +
                    "Thiophos-S-S-biotin (S)," +
                    "Thiophos-S-S-biotin (T)," +
                    "Thiophos-S-S-biotin (Y)," +
                    "Thiophospho (S)," +
                    "Thiophospho (T)," +
                    "Thiophospho (Y)," +
                    "Thr->Ala (T)," +
                    "Thr->Arg (T)," +
                    "Thr->Asn (T)," +
                    "Thr->Asp (T)," +
                    "Thr->Cys (T)," +
                    "Thr->Gln (T)," +
                    "Thr->Glu (T)," +
                    "Thr->Gly (T)," +
                    "Thr->His (T)," +
                    "Thr->Lys (T)," +
                    "Thr->Met (T)," +
                    "Thr->Phe (T)," +
                    "Thr->Pro (T)," +
                    "Thr->Ser (T)," +
                    "Thr->Trp (T)," +
                    "Thr->Tyr (T)," +
                    "Thr->Val (T)," +
                    "Thr->Xle (T)," +
                    "Thrbiotinhydrazide (T)," +
                    "Thyroxine (Y)," +
                    "TMAB (K)," +
                    "TMAB (N-term)," +
                    "TMAB:2H(9) (K)," +
                    "TMAB:2H(9) (N-term)," +
                    "TMPP-Ac (N-term)," +
                    "TMT (H)," +
                    "TMT (K)," +
                    "TMT (N-term)," +
                    "TMT (S)," +
                    "TMT (T)," +
                    "TMT2plex (H)," +
                    "TMT2plex (K)," +
                    "TMT2plex (N-term)," +
                    "TMT2plex (S)," +
                    "TMT2plex (T)," +
                    "TMT6plex (H)," +
                    "TMT6plex (K)," +
                    "TMT6plex (N-term)," +
                    "TMT6plex (S)," +
                    "TMT6plex (T)," +
                    "TNBS (K)," +
                    "TNBS (N-term)," +
                    "trifluoro (L)," +
                    "Triiodo (Y)," +
                    "Triiodothyronine (Y)," +
                    "Trimethyl (K)," +
                    "Trimethyl (R)," +
                    "Trimethyl:13C(3)2H(9) (K)," +
                    "Trimethyl:13C(3)2H(9) (R)," +
                    "Trimethyl:2H(9) (K)," +
                    "Trimethyl:2H(9) (R)," +
                    "Trioxidation (C)," +
                    "Trioxidation (W)," +
                    "Trioxidation (Y)," +
                    "Tris (N)," +
                    "Triton (C-term)," +
                    "Triton (N-term)," +
                    "Trp->Ala (W)," +
                    "Trp->Arg (W)," +
                    "Trp->Asn (W)," +
                    "Trp->Asp (W)," +
                    "Trp->Cys (W)," +
                    "Trp->Gln (W)," +
                    "Trp->Glu (W)," +
                    "Trp->Gly (W)," +
                    "Trp->His (W)," +
                    "Trp->Hydroxykynurenin (W)," +
                    "Trp->Kynurenin (W)," +
                    "Trp->Lys (W)," +
                    "Trp->Met (W)," +
                    "Trp->Oxolactone (W)," +
                    "Trp->Phe (W)," +
                    "Trp->Pro (W)," +
                    "Trp->Ser (W)," +
                    "Trp->Thr (W)," +
                    "Trp->Tyr (W)," +
                    "Trp->Val (W)," +
                    "Trp->Xle (W)," +
                    "Tween20 (N-term)," +
                    "Tween80 (C-term)," +
                    "Tyr->Ala (Y)," +
                    "Tyr->Arg (Y)," +
                    "Tyr->Asn (Y)," +
                    "Tyr->Asp (Y)," +
                    "Tyr->Cys (Y)," +
                    "Tyr->Dha (Y)," +
                    "Tyr->Gln (Y)," +
                    "Tyr->Glu (Y)," +
                    "Tyr->Gly (Y)," +
                    "Tyr->His (Y)," +
                    "Tyr->Lys (Y)," +
                    "Tyr->Met (Y)," +
                    "Tyr->Phe (Y)," +
                    "Tyr->Pro (Y)," +
                    "Tyr->Ser (Y)," +
                    "Tyr->Thr (Y)," +
                    "Tyr->Trp (Y)," +
                    "Tyr->Val (Y)," +
                    "Tyr->Xle (Y)," +
                    "Ub-amide (C)," +
                    "Ub-Br2 (C)," +
                    "Ub-fluorescein (C)," +
                    "Ub-VME (C)," +
                    "UgiJoullie (D)," +
                    "UgiJoullie (E)," +
                    "UgiJoullieProGly (D)," +
                    "UgiJoullieProGly (E)," +
                    "UgiJoullieProGlyProGly (D)," +
                    "UgiJoullieProGlyProGly (E)," +
                    "Val->Ala (V)," +
                    "Val->Arg (V)," +
                    "Val->Asn (V)," +
                    "Val->Asp (V)," +
                    "Val->Cys (V)," +
                    "Val->Gln (V)," +
                    "Val->Glu (V)," +
                    "Val->Gly (V)," +
                    "Val->His (V)," +
                    "Val->Lys (V)," +
                    "Val->Met (V)," +
                    "Val->Phe (V)," +
                    "Val->Pro (V)," +
                    "Val->Ser (V)," +
                    "Val->Thr (V)," +
                    "Val->Trp (V)," +
                    "Val->Tyr (V)," +
                    "Val->Xle (V)," +
                    "VFQQQTGG (K)," +
                    "VIEVYQEQTGG (K)," +
                    "Withaferin (C)," +
                    "Xle->Ala (I)," +
                    "Xle->Ala (L)," +
                    "Xle->Arg (I)," +
                    "Xle->Arg (L)," +
                    "Xle->Asn (I)," +
                    "Xle->Asn (L)," +
                    "Xle->Asp (I)," +
                    "Xle->Asp (L)," +
                    "Xle->Cys (I)," +
                    "Xle->Cys (L)," +
                    "Xle->Gln (I)," +
                    "Xle->Gln (L)," +
                    "Xle->Glu (I)," +
                    "Xle->Glu (L)," +
                    "Xle->Gly (I)," +
                    "Xle->Gly (L)," +
                    "Xle->His (I)," +
                    "Xle->His (L)," +
                    "Xle->Lys (I)," +
                    "Xle->Lys (L)," +
                    "Xle->Met (I)," +
                    "Xle->Met (L)," +
                    "Xle->Phe (I)," +
                    "Xle->Phe (L)," +
                    "Xle->Pro (I)," +
                    "Xle->Pro (L)," +
                    "Xle->Ser (I)," +
                    "Xle->Ser (L)," +
                    "Xle->Thr (I)," +
                    "Xle->Thr (L)," +
                    "Xle->Trp (I)," +
                    "Xle->Trp (L)," +
                    "Xle->Tyr (I)," +
                    "Xle->Tyr (L)," +
                    "Xle->Val (I)," +
                    "Xle->Val (L)," +
                    "Xlink:B10621 (C)," +
                    "Xlink:DMP (K)," +
                    "Xlink:DMP-de (K)," +
                    "Xlink:DMP-s (K)," +
                    "Xlink:DSS (K)," +
                    "Xlink:DSS-NH2 (K)," +
                    "Xlink:DST (K)," +
                    "Xlink:DTSSP (K)," +
                    "Xlink:EGS (K)," +
                    "Xlink:EGScleaved (K)," +
                    "Xlink:SMCC (C)," +
                    "Xlink:SSD (K)," +
                    "ZGB (K)," +
                    "ZGB (N-term)";

                    // Split and Select are lazy, so nothing is split until the sequence is
                    // enumerated, and each enumeration splits the whole constant again. Trim
                    // strips whitespace only at the ends of each entry, so inner spaces, as in
                    // "ISD_z 2_ion (N-term)", are kept. Entries come back in written order with no
                    // de-duplication, so an entry written twice appears twice.
                    return unimodTags.Split(',').Select(s => s.Trim());
            }
        }

        /// <summary>
        /// Gets a list of UniMod tags.
        /// </summary>
        /// <remarks>
        /// Refer to https://www.unimod.org/browse.html.
        /// </remarks>
        public static IEnumerable<string> UnimodTags
        {
            get
            {
                // ToList enumerates the lazy split once per call and returns a new List each time.
                // Callers get a stable, fully built collection, and changes made through one
                // result do not reach the next caller. Each call repeats the full split of the
                // constant, so a caller that needs the tags often should keep its own copy.
                return _unimodTags.ToList();
            }
        }

        /// <summary>
        /// Gets the UniMod accession.
        /// </summary>
        [DataMember(Order = 10)]
        public string Unimod
        {
            get
            {
                // The accession text is derived from _unimodID on each read and never stored
                // separately. For example, UnimodID 123 gives "UniMod:123", and an id never
                // assigned gives "UniMod:0".
                return string.Format("UniMod:{0}", _unimodID);
            }
            // The setter ignores its value. When a stored accession string is loaded it is
            // discarded, and the property keeps following UnimodID, which is serialized as its own
            // member. The empty setter still gives the member a set accessor, so assigning it
            // neither throws nor changes the rule.
            set
            {
                // Do nothing.
            }
        }

        /// <summary>
        /// Gets or sets the UniMod identifier.
        /// </summary>
        [DataMember(Order = 11)]
        public int UnimodID
        {
            // Reads the same field that Unimod formats, so any id assigned here appears in the
            // accession text at once.
            get { return _unimodID; }
            // Accepts any int, including zero and negative values, without checks. Clone copies
            // the value through an object initializer after its constructor has run.
            set { _unimodID = value; }
        }
    }
}
