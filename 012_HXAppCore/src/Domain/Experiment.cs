/*
 * Holds an experiment's runs, proteins, protein states, labeling, digestion condition and MS2
 * flag, and persists them through a list of serializers. Peptides live in a separate Peptides.xml
 * under the Data folder, and results live as .hxresult files under the Results folder. Open
 * deserializes the experiment, attaches the project, and loads peptides and (with a project)
 * result placeholders. It then fills in missing peptide positions and fragment sequences and links
 * each run back to the experiment. Save writes the experiment file, then the peptides, then each
 * result.
 */
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace HXApp.Core.Domain
{
    [DataContract(IsReference = true)]
    public sealed class Experiment : ObriRiaExperimentBase
    {
        /// <summary>
        /// Open tries these in list order and keeps the first non-null result; Save only ever uses
        /// the first entry.
        /// </summary>
        private static readonly IList<ISerializer> _serializers;

        /// <summary>
        /// The list fields are created on first read by their getters, so callers always get a list
        /// even if the field was never assigned.
        /// </summary>
        private List<Run> _runs;
        private List<Protein> _proteins;
        private List<ProteinState> _proteinStates;
        private List<Labeling> _hdlabeling;
        private List<ResultPlaceholder> _results;
        private string _proteinInfo;

        static Experiment()
        {
            _serializers = new List<ISerializer>
                           {
                               new XmlSerializer()
                           };
        }

        public Experiment(string name, ProjectBase project, IExperimentType experimentType) : base(name, project, experimentType)
        {
            // Only this constructor and Open assign Peptides; MoleculeCollection needs it set
            // before use.
            Peptides = new Peptides(Path.Combine(Path.GetDirectoryName(Location), PeptidesFileLocation));
        }

        /// <summary>
        /// Leaves Peptides and Project unset; Open assigns both after deserializing.
        /// </summary>
        public Experiment()
        {
        }

        /// <summary>
        /// All three paths hang off the base Directory, e.g. Directory "exp" gives
        /// "exp/Data/Peptides.xml".
        /// </summary>
        public string DataLocation => Path.Combine(Directory, "Data");
        public string ResultsLocation => Path.Combine(Directory, "Results");
        public string PeptidesFileLocation => Path.Combine(DataLocation, "Peptides.xml");

        [DataMember(Order = 1)]
        public List<Run> Runs
        {
            get { return _runs ?? (_runs = new List<Run>()); }
            private set { _runs = value; }
        }

        public override IEnumerable<Sample> Samples => Runs;

        [DataMember(Order = 2)]
        public List<Protein> Proteins
        {
            get { return _proteins ?? (_proteins = new List<Protein>()); }
            private set { _proteins = value; }
        }

        [DataMember(Order = 3)]
        public string ProteinInfo
        {
            get { return _proteinInfo; }
            // A non-empty value is parsed as FASTA and replaces the whole Proteins list; null or
            // empty only stores the text and keeps the current proteins.
            set
            {
                _proteinInfo = value;
                if (!string.IsNullOrEmpty(_proteinInfo))
                {
                    _proteins = ProteinUtility.GetProteinsFromFASTA(_proteinInfo).ToList();
                }
            }
        }

        [DataMember(Order = 4)]
        public List<ProteinState> ProteinStates
        {
            get { return _proteinStates ?? (_proteinStates = new List<ProteinState>()); }
            private set { _proteinStates = value; }
        }

        [DataMember(Order = 5)]
        public List<Labeling> Labeling
        {
            get { return _hdlabeling ?? (_hdlabeling = new List<Labeling>()); }
            private set { _hdlabeling = value; }
        }

        [DataMember(Order = 6)]
        public Digestion DigestionCondition { get; set; }

        [DataMember(Order = 7)]
        public bool IsMS2 { get; set; }

        /// <summary>
        /// Not a data member: peptides are saved and loaded through their own file.
        /// </summary>
        public Peptides Peptides { get; private set; }

        public override IEnumerable<Molecule> MoleculeCollection => Peptides.PeptideCollection;

        /// <summary>
        /// Not a data member: Open rebuilds this from the Results folder when a project is given.
        /// </summary>
        public List<ResultPlaceholder> Results
        {
            get { return _results ?? (_results = new List<ResultPlaceholder>()); }
            private set { _results = value; }
        }

        public string PeptideFilePendingImport { get; set; }

        public string TransitionsFilePendingImport { get; set; }

        public static Experiment Open(string path, ProjectBase parentProject)
        {
            Experiment result = null;

            // Each serializer gets a fresh stream because a failed attempt may have moved the
            // position; exceptions are swallowed so the next serializer can be tried.
            foreach (var serializer in _serializers)
            {
                using (var filestr = new FileStream(path, FileMode.Open))
                {
                    try
                    {
                        result = serializer.Deserialize<Experiment>(filestr);
                        if (result != null) break;
                    }
                    catch (Exception)
                    {
                        // this should not be fatal
                    }
                }
            }

            if (result != null)
            {
                result.Project = parentProject;
                // Without a project, Directory is not used; the peptide path is built from the
                // folder of the opened file, and no results are preloaded.
                if (parentProject == null)
                {
                    var directory = Path.GetDirectoryName(path);
                    if (directory != null) result.Peptides = GetPeptides(Path.Combine(directory, result.PeptidesFileLocation));
                }
                else
                {
                    result.Peptides = GetPeptides(Path.Combine(result.Directory, result.PeptidesFileLocation));
                    result.Results = result.PreloadResultsDirectory();
                }
                // it is safer to get the protein product start/stop positions here after the protein is loaded from fasta files.
                foreach (var peptide in result.Peptides.PeptideCollection)
                {
                    // Positions are only computed when both start and stop are zero or negative
                    // and a protein is attached; the first occurrence of the peptide in the
                    // protein sequence is taken.
                    if (peptide.AminoAcidStart <= 0 && peptide.AminoAcidStop <= 0 && peptide.Protein != null)
                    {
                        var tuple = PeptideUtility.GetProductStartStopFirstOccurence(peptide.Protein.Sequence, peptide.Sequence);
                        peptide.AminoAcidStart = tuple.Item1;
                        peptide.AminoAcidStop = tuple.Item2;
                    }
                    // it is safer to get the fragment sequence here after loading the sequence from peptide file.
                    foreach (FragmentIon fragment in peptide.FragmentIonList)
                    {
                        // Only blank fragment sequences are derived, from the peptide sequence,
                        // the fragment type and its number.
                        if (String.IsNullOrEmpty(fragment.Sequence))
                            fragment.Sequence = PeptideUtility.GetFragmentSequence(peptide.Sequence, fragment.Type, fragment.Number);
                    }
                }

                // Runs are restored without their owning experiment, so the back-reference is set
                // here.
                foreach (var run in result.Runs)
                {
                    run.Experiment = result;
                }
            }
            else
            {
                // we could not deserialize the experiment; throw an exception and show all the types we tried serializing to
                throw new SerializationException("Cannot deserialize '" + path + "' into type: " + typeof(Experiment) +
                                                 ". Tried serializers in order: " +
                                                 string.Join(", ", _serializers));
            }

            return result;
        }

        private static Peptides GetPeptides(string path)
        {
            // A missing peptide file gives an empty Peptides instead of an error.
            if (!File.Exists(path))
            {
                return new Peptides();
            }

            return Peptides.Open(path);
        }

        public override void Save()
        {
            // FileMode.Create overwrites any existing file at Location.
            using (var filestr = new FileStream(Location, FileMode.Create))
            {
                _serializers.First().Serialize(filestr, this);
            }

            Peptides?.Save();

            foreach (var result in Results)
            {
                result.Save();
            }
        }

        public override void CreateDirectoryStructure()
        {
            base.CreateDirectoryStructure();

            // CreateDirectory does nothing for folders that already exist.
            System.IO.Directory.CreateDirectory(DataLocation);
            System.IO.Directory.CreateDirectory(ResultsLocation);
        }

        public RunResult GetPeptideRunResult(Result result, Run run, Peptide peptide)
        {
            // A match needs the same run file name, peptide Id and charge, so one peptide at two
            // charges gives two separate entries; returns null when nothing matches.
            return result.RunResults.Where(data => data.IsPeptideRunResult &&
                                                   data.Run.FileName == run.FileName &&
                                                   data.Peptide.Id == peptide.Id && data.Peptide.Charge == peptide.Charge).FirstOrDefault();
        }

        public IList<Run> GetRunsByProteinState(ProteinState proteinState)
        {
            // Filters with the == operator on ProteinState and returns a new list each call.
            return Runs.Where(data => data.ProteinState == proteinState).ToList();
        }

        private List<ResultPlaceholder> PreloadResultsDirectory()
        {
            List<ResultPlaceholder> results = new List<ResultPlaceholder>();
            // Only the top level of Results is searched, and GetFiles throws if the folder does
            // not exist.
            var files = System.IO.Directory.GetFiles(ResultsLocation, "*.hxresult");
            foreach (var file in files)
            {
                results.Add(new ResultPlaceholder(this, file));
            }

            return results;
        }
    }
}
