using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObriRia.Core.Domain.Alignment
{
    /// <summary>
    /// Groups identifications by modified sequence and charge into shared PeptideLight records,
    /// and records in which runs (sample file names) each record was seen.
    /// </summary>
    public class RTAlignmentMap<TPeptideID, TPeptideLightFactory>
        where TPeptideID : IPeptideLightable
        where TPeptideLightFactory : IPeptideLightFactory<TPeptideID>, new()
    {
        /// <summary>
        /// Records start from the identifications' indexed RTs when useIdentificationIndexedRTs is
        /// set. The optional reference file is a transition list (TransitionGroup TSV) of the RT
        /// standards: records of the same modified sequence and charge as one of its precursors
        /// become references with its indexed RT.
        /// </summary>
        public RTAlignmentMap(List<TPeptideID> identifications, string referencePeptidesPath, bool useIdentificationIndexedRTs)
        {
            PeptideLighter = new TPeptideLightFactory();
            Identifications = identifications;
            foreach (var pid in identifications)
            {
                Add(pid, useIdentificationIndexedRTs && pid.IsIndexedRTSet);
            }

            if (!string.IsNullOrEmpty(referencePeptidesPath) && File.Exists(referencePeptidesPath))
            {
                ReferenceTransitionGroups = TransitionGroup.ReadFromTSV(referencePeptidesPath);
                foreach (var tg in ReferenceTransitionGroups)
                {
                    if (PeptideIndex.TryGetValue(tg.ModifiedPeptideSequence ?? string.Empty, out var byCharge) && byCharge.TryGetValue(tg.PrecursorCharge, out var light))
                    {
                        light.IsReference = true;
                        light.HardSetIndexedRT(tg.IndexedRT);
                    }
                }
            }
        }

        /// <summary>
        /// The transitions of the reference file; null without one.
        /// </summary>
        public IList<TransitionGroup> ReferenceTransitionGroups { get; }

        /// <summary>
        /// Records take the identifications' indexed RTs; records also found among the key
        /// peptides are references.
        /// </summary>
        public RTAlignmentMap(List<TPeptideID> identifications, List<TPeptideID> keyPeptides)
            : this(identifications, null, true)
        {
            foreach (var key in keyPeptides ?? new List<TPeptideID>())
            {
                if (PeptideIndex.TryGetValue(PeptideLighter.ExtractModifiedSequence(key), out var byCharge) && byCharge.TryGetValue(key.Charge, out var light))
                {
                    light.IsReference = true;
                }
            }
        }

        public IPeptideLightFactory<TPeptideID> PeptideLighter { get; }

        public List<TPeptideID> Identifications { get; }

        public Dictionary<string, List<PeptideLight>> RunPeptides { get; } = new Dictionary<string, List<PeptideLight>>();

        public Dictionary<string, Dictionary<int, PeptideLight>> PeptideIndex { get; } = new Dictionary<string, Dictionary<int, PeptideLight>>();

        public Dictionary<PeptideLight, List<string>> PeptideRuns { get; } = new Dictionary<PeptideLight, List<string>>();

        public Dictionary<PeptideLight, List<TPeptideID>> PeptidePIDs { get; } = new Dictionary<PeptideLight, List<TPeptideID>>();

        public IEnumerable<PeptideLight> PeptideLights => PeptidePIDs.Keys;

        private void Add(TPeptideID pid, bool withIndexedRT)
        {
            var sequence = PeptideLighter.ExtractModifiedSequence(pid);
            if (!PeptideIndex.TryGetValue(sequence, out var byCharge))
            {
                PeptideIndex[sequence] = byCharge = new Dictionary<int, PeptideLight>();
            }
            if (!byCharge.TryGetValue(pid.Charge, out var light))
            {
                byCharge[pid.Charge] = light = withIndexedRT ? PeptideLighter.New(pid, pid.IndexedRT) : PeptideLighter.New(pid);
                PeptideRuns[light] = new List<string>();
                PeptidePIDs[light] = new List<TPeptideID>();
            }
            PeptidePIDs[light].Add(pid);

            var run = pid.Sample?.FileName ?? string.Empty;
            if (!PeptideRuns[light].Contains(run))
            {
                PeptideRuns[light].Add(run);
                if (!RunPeptides.TryGetValue(run, out var lights))
                {
                    RunPeptides[run] = lights = new List<PeptideLight>();
                }
                lights.Add(light);
            }
        }
    }
}
