/*
 * Builds lightweight peptide records from peptide identifications by copying the modified
 * sequence, charge and retention time, with StartRT and EndRT stored as MinRT and MaxRT. A second
 * overload also records an indexed retention time.
 */
using Proteomics.Core.Domain;
using ObriRia.Core.Domain.Alignment;

namespace Proteomics.Processing.Utility
{
    public class PeptideIdentificationLightFactory : IPeptideLightFactory<PeptideIdentification>
    {
        public PeptideLight New(PeptideIdentification pid)
        {
            return new PeptideLight
            {
                ModdedSequence = ExtractModifiedSequence(pid),
                Charge = pid.Charge,
                RT = pid.RT,
                MinRT = pid.StartRT,
                MaxRT = pid.EndRT
            };
        }

        /// <summary>
        /// Same mapping as the single-argument overload plus IndexedRT, which the other overload
        /// leaves unset.
        /// </summary>
        public PeptideLight New(PeptideIdentification pid, double iRT)
        {
            return new PeptideLight
            {
                ModdedSequence = ExtractModifiedSequence(pid),
                Charge = pid.Charge,
                RT = pid.RT,
                MinRT = pid.StartRT,
                MaxRT = pid.EndRT,
                IndexedRT = iRT
            };
        }

        /// <summary>
        /// Both New overloads take the sequence from here, so a change to it affects both.
        /// </summary>
        public string ExtractModifiedSequence(PeptideIdentification pid)
        {
            return pid.Peptide.ModifiedSequence;
        }
    }
}
