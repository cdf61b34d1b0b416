/*
 * Holds MS1 features, MS2 identifications and peptide-spectrum matches as
 * data-contract-serializable lists, then links them to a run. The constructor fills the lists
 * once; AttachRun should be called afterwards so that every item in all three lists refers to the
 * same Run.
 */
using Proteomics.Core.Domain;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Proteomics.Processing
{
    [DataContract]
    internal class PreProcessedResult
    {
        public PreProcessedResult(IEnumerable<FeatureResult> ms1s, IEnumerable<PeptideIdentification> ms2s, IEnumerable<PeptideSpectrumMatch> psms)
        {
            // ToList enumerates each sequence once into a new list, so later changes to the source
            // collections do not show here; a null argument throws.
            MS1s = ms1s.ToList();
            MS2s = ms2s.ToList();
            PSMs = psms.ToList();
        }

        [DataMember]
        public List<FeatureResult> MS1s { get; private set; }
        [DataMember]
        public List<PeptideIdentification> MS2s { get; private set; }
        [DataMember]
        public List<PeptideSpectrumMatch> PSMs { get; private set; }

        public void AttachRun(Run run)
        {
            foreach (var ms1 in MS1s)
            {
                ms1.Run = run;
            }
            foreach (var ms2 in MS2s)
            {
                ms2.Run = run;
            }
            foreach (var psm in PSMs)
            {
                psm.Run = run;
            }
        }
    }
}
