/*
 * Runs an MS-GF+ database search for one run and turns its result rows into the program's
 * peptide-spectrum matches. Search settings live in an MSGFPlusParameters object that the
 * browsable properties read and write through. The modification cap and the Java stack size are
 * kept in fields and applied only when Execute runs. Execute writes a temporary modification file
 * from the experiment's rules and hands the spectrum file, FASTA path and that file to the engine.
 * It then resolves each reported protein name against a lookup built from a ".revCat" companion
 * FASTA, and peptides that hash alike within one call share a single Peptide object.
 */
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Steps;
using MSGFPlus.Processing;
using Microsoft.Practices.Prism.PubSubEvents;
using Proteomics.Core.Domain;
using Proteomics.Core.Utility;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text;
using PeptideSpectrumMatch = Proteomics.Core.Domain.PeptideSpectrumMatch;

namespace Proteomics.Processing.Steps
{
    /// <summary>
    /// Exported both as itself and as IPeptideIdentificationStep; NonShared gives each import its
    /// own instance, so settings edited on one instance do not reach another.
    /// </summary>
    [Export]
    [Export(typeof (IPeptideIdentificationStep))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class MSGFPlusPeptideIdentificationStep : ProcessingStepBase, IPeptideIdentificationStep
    {
        /// <summary>
        /// Obtained once in the constructor and used to publish progress and error text for the
        /// user.
        /// </summary>
        private readonly OutputEvent _output;
        /// <summary>
        /// Kept outside Parameters; CreateModFile writes it as the NumMods line of the modification
        /// file.
        /// </summary>
        private int _numModsPerPeptide = 3;
        /// <summary>
        /// Kept outside Parameters and copied onto the engine in Execute.
        /// </summary>
        private int _javaRuntimeStackSizeMB = 5000;

        [ImportingConstructor]
        public MSGFPlusPeptideIdentificationStep(IEventAggregator eventAggregator)
        {
            Name = "MS-GF+ Peptide Identification";

            // The defaults search a fully unspecific digest of 5 to 20 residues at charges 1 to 5.
            // Threads default to one fewer than the usable logical cores but never below one, e.g.
            // 8 cores give 7 and 1 core gives max(1, 0) = 1.
            Parameters = new MSGFPlusParameters
            {
                EnzymeID = EnzymeID.FullUnspecific,
                NumThreads = Math.Max(1, SelvaTor.Core.Performance.GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable - 1),
                MinCharge = 1,
                MaxCharge = 5,
                MinPepLength = 5,
                MaxPepLength = 20,
            };

            _output = eventAggregator.GetEvent<OutputEvent>();
        }

        /// <summary>
        /// Hidden from the property grid; the properties below expose its members one at a time,
        /// and Execute passes this same object to the engine, so values set through them take
        /// effect on the next search.
        /// </summary>
        [Browsable(false)]
        public MSGFPlusParameters Parameters { get; }

        /// <summary>
        /// Like the other wrappers here, the setter writes straight into Parameters and raises a
        /// change notification under its own property name, the same name
        /// BuildSerializableParameterList uses as the key.
        /// </summary>
        [Category("Digestion")]
        [DisplayName("Number of tolerable termini")]
        public int NumTolerableTermini
        {
            get { return Parameters.NumTolerableTermini; }
            set
            {
                Parameters.NumTolerableTermini = value;
                NotifyPropertyChanged(() => NumTolerableTermini);
            }
        }

        [Category("Performance")]
        [DisplayName("Number of threads")]
        public int NumThreads
        {
            get { return Parameters.NumThreads; }
            set
            {
                Parameters.NumThreads = value;
                NotifyPropertyChanged(() => NumThreads);
            }
        }

        [Category("Performance")]
        [DisplayName("Java Stack Size (MB)")]
        public int JavaRuntimeStackSizeMB
        {
            get { return _javaRuntimeStackSizeMB; }
            set
            {
                _javaRuntimeStackSizeMB = value;
                NotifyPropertyChanged(() => JavaRuntimeStackSizeMB);
            }
        }

        [Category("Digestion")]
        [DisplayName("Peptide Length Minimum")]
        public int MinPepLength
        {
            get { return Parameters.MinPepLength; }
            set
            {
                Parameters.MinPepLength = value;
                NotifyPropertyChanged(() => MinPepLength);
            }
        }

        [Category("Digestion")]
        [DisplayName("Peptide Length Maximum")]
        public int MaxPepLength
        {
            get { return Parameters.MaxPepLength; }
            set
            {
                Parameters.MaxPepLength = value;
                NotifyPropertyChanged(() => MaxPepLength);
            }
        }

        [Category("Digestion")]
        [DisplayName("Peptide Charge Minimum")]
        public int MinPepCharge
        {
            get { return Parameters.MinCharge; }
            set
            {
                Parameters.MinCharge = value;
                NotifyPropertyChanged(() => MinPepCharge);
            }
        }

        [Category("Digestion")]
        [DisplayName("Peptide Charge Maximum")]
        public int MaxPepCharge
        {
            get { return Parameters.MaxCharge; }
            set
            {
                Parameters.MaxCharge = value;
                NotifyPropertyChanged(() => MaxPepCharge);
            }
        }

        [Category("Database Search")]
        [DisplayName("Number of matches per spectrum")]
        public int NumMatchesPerSpec
        {
            get { return Parameters.NumMatchesPerSpec; }
            set
            {
                Parameters.NumMatchesPerSpec = value;
                NotifyPropertyChanged(() => NumMatchesPerSpec);
            }
        }

        [Category("Database Search")]
        [DisplayName("Output additional features")]
        public bool OutputAdditionalFeatures
        {
            get { return Parameters.OutputAdditionalFeatures; }
            set
            {
                Parameters.OutputAdditionalFeatures = value;
                NotifyPropertyChanged(() => OutputAdditionalFeatures);
            }
        }

        [Category("Database Search")]
        [DisplayName("Perform decoy search")]
        public bool SearchDecoyDataBase
        {
            get { return Parameters.SearchDecoyDataBase; }
            set
            {
                Parameters.SearchDecoyDataBase = value;
                NotifyPropertyChanged(() => SearchDecoyDataBase);
            }
        }

        [Category("Database Search")]
        [DisplayName("Isotope error range")]
        public string IsotopeErrorRange
        {
            get { return Parameters.IsotopeErrorRange; }
            set
            {
                Parameters.IsotopeErrorRange = value;
                NotifyPropertyChanged(() => IsotopeErrorRange);
            }
        }

        [Category("Experiment")]
        [DisplayName("Instrument")]
        public InstrumentID InstrumentID
        {
            get { return Parameters.InstrumentID; }
            set
            {
                Parameters.InstrumentID = value;
                NotifyPropertyChanged(() => InstrumentID);
            }
        }

        [Category("Experiment")]
        [DisplayName("Fragmentation method")]
        public FragmentMethodID FragmentMethodID
        {
            get { return Parameters.FragmentMethodID; }
            set
            {
                Parameters.FragmentMethodID = value;
                NotifyPropertyChanged(() => FragmentMethodID);
            }
        }

        [Category("Digestion")]
        [DisplayName("Enzyme")]
        public EnzymeID EnzymeID
        {
            get { return Parameters.EnzymeID; }
            set
            {
                Parameters.EnzymeID = value;
                NotifyPropertyChanged(() => EnzymeID);
            }
        }

        [Category("Experiment")]
        [DisplayName("Protocol")]
        public ProtocolID ProtocolID
        {
            get { return Parameters.ProtocolID; }
            set
            {
                Parameters.ProtocolID = value;
                NotifyPropertyChanged(() => ProtocolID);
            }
        }

        /// <summary>
        /// Reads and writes the Value of PrecursorMassTolerance, so that object must exist before
        /// this property is touched; its unit is held separately and exposed as
        /// MassToleranceOption.
        /// </summary>
        [Category("Database Search")]
        [DisplayName("Precursor tolerance")]
        public double MassTolerance
        {
            get { return Parameters.PrecursorMassTolerance.Value; }
            set
            {
                Parameters.PrecursorMassTolerance.Value = value;
                NotifyPropertyChanged(() => MassTolerance);
            }
        }

        [Category("Database Search")]
        [DisplayName("Precursor tolerance units")]
        public MassToleranceOption MassToleranceOption
        {
            get { return Parameters.PrecursorMassTolerance.Option; }
            set
            {
                Parameters.PrecursorMassTolerance.Option = value;
                NotifyPropertyChanged(() => MassToleranceOption);
            }
        }

        [Category("Modifications")]
        [DisplayName("Max modifications per peptide")]
        public int NumModsPerPeptide
        {
            get { return _numModsPerPeptide; }
            set
            {
                _numModsPerPeptide = value;
                NotifyPropertyChanged(() => NumModsPerPeptide);
            }
        }

        /// <summary>
        /// Adds every user-facing setting under a key equal to its property name, including the two
        /// held in fields rather than in Parameters.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var serialization = base.BuildSerializableParameterList();
            serialization.AddParameter("NumTolerableTermini", NumTolerableTermini);
            serialization.AddParameter("NumThreads", NumThreads);
            serialization.AddParameter("MinPepLength", MinPepLength);
            serialization.AddParameter("MaxPepLength", MaxPepLength);
            serialization.AddParameter("MinPepCharge", MinPepCharge);
            serialization.AddParameter("MaxPepCharge", MaxPepCharge);
            serialization.AddParameter("NumMatchesPerSpec", NumMatchesPerSpec);
            serialization.AddParameter("OutputAdditionalFeatures", OutputAdditionalFeatures);
            serialization.AddParameter("SearchDecoyDataBase", SearchDecoyDataBase);
            serialization.AddParameter("IsotopeErrorRange", IsotopeErrorRange);
            serialization.AddParameter("InstrumentID", InstrumentID);
            serialization.AddParameter("FragmentMethodID", FragmentMethodID);
            serialization.AddParameter("EnzymeID", EnzymeID);
            serialization.AddParameter("ProtocolID", ProtocolID);
            serialization.AddParameter("MassToleranceOption", MassToleranceOption);
            serialization.AddParameter("MassTolerance", MassTolerance);
            serialization.AddParameter("NumModsPerPeptide", NumModsPerPeptide);
            return serialization;
        }

        /// <summary>
        /// Returns one match per MS-GF+ result row, in the order the engine reports them; the list
        /// is empty when the run has no spectrum file.
        /// </summary>
        public System.Collections.Generic.IList<PeptideSpectrumMatch> Execute(System.ComponentModel.BackgroundWorker bw, Run run, AccurateMassSelector msMassSelector,
            AccurateMassSelector ms2MassSelector, ISmoothing specSmoother, ISpectralPeakDetection peakDetector, ICollection<Protein> proteins)
        {
            // The first open format listed for the run is taken as the spectrum file; with none,
            // an error is published and an empty list is returned, so this run is skipped without
            // throwing.
            var dataFile = run.AvailableOpenFormats.FirstOrDefault();
            if (dataFile == null)
            {
                _output.Publish("MS-GF+ ERROR: Cannot find converted mzXML file for: '" + run.Sample.FileName + "'. Skipping MS-GF+ search for this run.");
                return new List<PeptideSpectrumMatch>();
            }

            var experiment = run.Experiment;

            // Written before the engine is built; its path is handed to MS-GF+ as the
            // modifications file.
            string modFile = CreateModFile(experiment.AminoAcidModifications);

            var engine = new MSGFPlusEngine(Parameters)
            {
                JavaRuntimeStackSizeMB = JavaRuntimeStackSizeMB,
            };
            engine.ProgressUpdated += (sender, e) => { _output.Publish("MS-GF+ Progress: " + e.Message); };
            engine.ErrorReceived += (sender, e) => { _output.Publish("MS-GF+ ERROR: " + e.Data); };

            var result = engine.Execute(new MSGFPlusInput
            {
                SpectrumFile = dataFile,
                DatabaseFile = experiment.FullFASTAFilePath,
                ModificationsFile = modFile,
            });
            var psms = new List<PeptideSpectrumMatch>();
            var peptideCache = new Dictionary<string, Peptide>();

            // The path gets ".revCat" inserted before its extension, e.g. "db.fasta" becomes
            // "db.revCat.fasta". Each protein is keyed by its name up to the first space, which is
            // the form looked up below.
            Dictionary<string, Protein> proteinCache = new Dictionary<string, Protein>(GetProteinsFromFASTA(Path.ChangeExtension(experiment.FullFASTAFilePath, ".revCat" + Path.GetExtension(experiment.FullFASTAFilePath)), true));

            foreach (var msgfPsm in result.PeptideSpectrumMatches)
            {
                // Every protein name in the results must be a key of this lookup, or the indexer
                // throws KeyNotFoundException and the whole call fails.
                var protein = proteinCache[msgfPsm.ProteinName];

                // first make a temporary peptide
                if (msgfPsm.ProteinName.StartsWith("XXX"))
                {
                    // A name starting with "XXX" marks the protein as a decoy. Because the Protein
                    // object is shared through the lookup, the flag stays set for every later
                    // match to it in this call.
                    protein.IsDecoy = true;
                }

                // Ordinal search for the first occurrence of the peptide in the protein. For
                // protein "MKAPEPTIDE" and peptide "PEPTIDE" the 0-based index is 3, giving
                // AminoAcidStart 4 and AminoAcidStop 3 + 7 = 10, both 1-based and inclusive.
                var index = protein.Sequence.IndexOf(msgfPsm.PeptideSequence, StringComparison.Ordinal);

                // A '-' flank is stored as an empty string; any other character is kept as a
                // one-letter string.
                var flankN = msgfPsm.FlankNAminoAcid == '-' ? string.Empty : msgfPsm.FlankNAminoAcid.ToString();
                var flankC = msgfPsm.FlankCAminoAcid == '-' ? string.Empty : msgfPsm.FlankCAminoAcid.ToString();

                var peptide = new Peptide {
                    Protein = protein,
                    Charge = msgfPsm.PeptideCharge,
                    Sequence = msgfPsm.PeptideSequence,
                    MonoIsotopicMass = msgfPsm.CalculatedPrecursorMZ,
                    AminoAcidStart = index + 1,
                    AminoAcidStop = index + msgfPsm.PeptideSequence.Length,
                    FlankNAminoAcid = flankN,
                    FlankCAminoAcid = flankC,
                };

                // Built up from the matching modification rules below; it stays empty when the
                // peptide has no modifications.
                var finalCompositionString = string.Empty;

                // add the modifications and update the composition
                // MS-GF+ gives 0-based residue indexes; the peptide's sites count from 1.
                foreach (var modInfo in msgfPsm.GetMatchingAminoAcidModificationIndexes(experiment.AminoAcidModifications))
                {
                    peptide.ElementalModificationSites.Add(new Tuple<int, AminoAcidModificationRule>(modInfo.Item1 + 1, modInfo.Item2));
                    // Compositions are joined in the order the rules are returned, with no
                    // separator.
                    finalCompositionString += modInfo.Item2.Composition;
                }

                peptide.ElementalComposition = finalCompositionString;

                // The first Peptide built for a hash is cached and reused by every later match
                // with the same hash, and the newly built duplicate is dropped. The cache is
                // local, so sharing spans one call only.
                string peptideHash = PeptideHelper.GetPeptideUniqueHash(peptide);

                Peptide peptideFromCache;

                if (!peptideCache.TryGetValue(peptideHash, out peptideFromCache))
                {
                    peptideCache.Add(peptideHash, peptide);
                    peptideFromCache = peptide;
                }

                // Charge and decoy flag come from this result row and its protein, not from the
                // cached peptide; every match gets the same fragment tolerance, copied from
                // ms2MassSelector.
                var retVal = new PeptideSpectrumMatch(peptideFromCache, msgfPsm.PeptideCharge, run, protein.IsDecoy)
                {
                    ExperimentalMass = msgfPsm.ExperimentalPrecursorMZ,
                    FragmentHits = msgfPsm.NumMatchedMainIons,
                    E = msgfPsm.EValue,
                    Q = msgfPsm.QValue,
                    RT = msgfPsm.RT,
                    Scan = msgfPsm.ScanNumber,
                    PPM = msgfPsm.PrecrusorErrorPPM,
                    FragmentMZTolerance = new SelvaTor.Core.Domain.MassTolerance { Option = ms2MassSelector.MassToleranceOption, Value = ms2MassSelector.MassTolerance },
                };

                retVal.AdditionalScores.Add("MSGF", msgfPsm.MSGFScore);
                retVal.AdditionalScores.Add("MSGFDeNovo", msgfPsm.DeNovoScore);

                psms.Add(retVal);
            }

            return psms;
        }

        /// <summary>
        /// Reads the whole file into memory and parses it with ProteinUtility. With
        /// shortProteinName true each key is the name up to the first space, e.g. "ABC1 some
        /// description" becomes "ABC1"; otherwise the full name is the key. Two proteins giving the
        /// same key make Dictionary.Add throw ArgumentException, which the catch rethrows unchanged
        /// to the caller.
        /// </summary>
        private Dictionary<string, Protein> GetProteinsFromFASTA(string file, bool shortProteinName)
        {
            var sequences = ObriRia.Core.Utility.ProteinUtility.GetProteinsFromFASTA(File.ReadAllText(file));
            var retVal = new Dictionary<string, Protein>();

            try
            {
                foreach (var protein in sequences)
                {
                    string proteinName = protein.Name;

                    if (shortProteinName)
                    {
                        proteinName = protein.Name.Split(' ')[0];
                    }

                    retVal.Add(proteinName, protein);
                }
            }
            catch (ArgumentException)
            {
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Create a temporary mod file and return the path. 
        /// </summary>
        /// <param name="mods">Modifications</param>
        /// <returns>Path to the modification file.</returns>
        private string CreateModFile(IEnumerable<AminoAcidModificationRule> mods)
        {
            // A new GUID names each file, so separate runs do not overwrite each other's
            // modification lists in the temp directory.
            var path = Path.GetTempPath() + Guid.NewGuid() + ".txt";

            var builder = new StringBuilder();
            // The file opens with the per-peptide modification cap followed by a blank line.
            builder.AppendLine(string.Format("NumMods={0}", _numModsPerPeptide));
            builder.AppendLine(string.Empty);

            foreach( var aaMod in mods)
            {
                // One comma-separated line per rule: monoisotopic mass, sites, "fix" for fixed or
                // "opt" for any other type, the literal "any", then the title. InvariantCulture
                // writes the mass with a '.' decimal point regardless of the machine's locale,
                // e.g. 57.021464.
                builder.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},any,{3}", aaMod.Elements.MonoIsotopicMass, aaMod.Sites, aaMod.Type == AminoAcidModificationRuleType.Fixed? "fix":"opt", aaMod.Title));
            }

            File.WriteAllText(path, builder.ToString());

            return path;
        }
    }
}
