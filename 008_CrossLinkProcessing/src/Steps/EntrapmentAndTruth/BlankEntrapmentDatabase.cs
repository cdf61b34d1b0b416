using System.Collections.Generic;
using System.Linq;
using CrossLink.Core.Domain;
using ObriRia.Core.Domain;

namespace CrossLink.Processing.Steps.EntrapmentAndTruth
{
    public class BlankEntrapmentDatabase : IEntrapmentDatabase
    {
        public BlankEntrapmentDatabase(IEntrapmentDatabaseAnnotator annotator = null)
        {
            this.MatchAnnotator = annotator;
        }

        public string Name
        {
            get
            {
                return "No Entrapment";
            }
        }

        public IEntrapmentDatabaseAnnotator MatchAnnotator
        {
            get;
            private set;
        }

        public List<Protein> Load(Experiment experiment)
        {
            // When no annotator was supplied, the builder made here becomes the MatchAnnotator.
            if (this.MatchAnnotator == null)
            {
                // build ground truth from all proteins in current experiment
                var builder = new ProteinBasedTruthAnnotator();

                for (int proteinIdx = 0, last = experiment.Proteins.Count; proteinIdx < last; proteinIdx++)
                {
                    builder.Add(experiment.Proteins[proteinIdx], experiment.Proteins);
                }

                this.MatchAnnotator = builder;
            }

            // Renormalize the protein IDs such that all proteins together are uniquely ID'd.
            // This is done after it has possibly informed the ground truth, since that's keyed on actual id (not in conflicted scenario - i.e. two independently
            // generated protein sequence databases with overlapping protein ids). Telling the protein ground truther to key on name won't work, since that's not
            // unique either (with a big enough database).
            foreach (var protMapping in experiment.Proteins.Select((p, i) => (p, i)))
            {
                // IDs become 1..N in the current list order, so any earlier ID values are
                // overwritten and must not be relied on after this call.
                protMapping.p.Id = protMapping.i + 1;
            }

            // No sequence/fasta files specified, so return existing proteins
            return experiment.Proteins.ToList();
        }
    }
}
