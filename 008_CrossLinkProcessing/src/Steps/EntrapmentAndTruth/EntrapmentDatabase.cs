using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CrossLink.Core.Domain;
using SelvaTor.Core.Utility;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;


namespace CrossLink.Processing.Steps.EntrapmentAndTruth
{
    public class EntrapmentDatabase : IEntrapmentDatabase
    {
        public EntrapmentDatabase(string name, string pathToFasta, IEntrapmentDatabaseAnnotator annotator = null)
        {
            this.Name = name;
            this.PathToFastaFile = pathToFasta;
            // With no annotator passed in, each database gets its own protein-based annotator, so
            // the null branch in Load is only reached if that factory returns null.
            this.MatchAnnotator = annotator ?? this.CreateMatchAnnotator();
        }

        public string Name { get; }

        public string PathToFastaFile { get; }

        private IEntrapmentDatabaseAnnotator CreateMatchAnnotator()
        {
            return new ProteinBasedTruthAnnotator();
        }

        public IEntrapmentDatabaseAnnotator MatchAnnotator { get; private set; }

        public List<Protein> Load(Experiment experiment)
        {
            if (this.MatchAnnotator == null)
            {
                // build ground truth from all proteins in current experiment
                var builder = new ProteinBasedTruthAnnotator();

                for (int proteinIdx = 0, last = experiment.Proteins.Count; proteinIdx < last; proteinIdx++)
                {
                    builder.Add(experiment.Proteins[proteinIdx], experiment.Proteins);
                }
            }

            // Proteins are deduplicated by trimmed sequence, so a FASTA entry whose sequence
            // matches an experiment protein is dropped and the experiment's copy is kept.
            var proteins = new HashSet<Protein>(experiment.Proteins, new GenericIEqualityComparer<Protein>(a => a.Sequence.Trim().GetHashCode(), (a, b) => a.Sequence.Trim().CompareTo(b.Sequence.Trim()) == 0));

            // The whole FASTA file is read into memory, and a missing or unreadable path throws
            // here.
            foreach (var p in ProteinUtility.GetProteinsFromFASTA(File.ReadAllText(this.PathToFastaFile)))
            {
                proteins.Add(p);
            }

            // Renormalize the protein IDs such that all proteins together are uniquely ID'd.
            // This is done after it has possibly informed the ground truth, since that's keyed on actual id (not in conflicted scenario - i.e. two independently
            // generated protein sequence databases with overlapping protein ids). Telling the protein ground truther to key on name won't work, since that's not
            // unique either (with a big enough database).
            foreach (var protMapping in proteins.ToList().Select((p, i) => (p, i)))
            {
                protMapping.p.Id = protMapping.i + 1;
            }

            return proteins.ToList();
        }
    }
}
