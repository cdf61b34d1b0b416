/*
 * Runs one MS-GF+ search per run, then turns the matches into peptide labelling results whose run
 * results hold one state per number of labels. Identify fills those results first. ProcessAll then
 * extracts, for each flagged run result, the XIC, the precursor spectrum and the fragment matches
 * of every state, and computes per-residue labelling from the single-label state. Finally it
 * averages every peptide result over its run results used in calculation. Within one run result
 * the order matters: a state needs its XIC and selections before its precursor spectrum is summed,
 * and its fragment matches and peaks before the labelling can be computed. All steps read their
 * tolerances, ion types and thresholds from _identificationStep and _additionalParameters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CLApp.Core.Domain;
using CLApp.Core.Events;
using CLApp.Core.Processing;
using CLApp.Processing.Data;
using CLApp.Processing.Utility;
using MSGFPlus.Processing;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Utility;
using Experiment = CLApp.Core.Domain.Experiment;
using Result = CLApp.Core.Domain.Result;
using RunResult = CLApp.Core.Domain.RunResult;

namespace CLApp.Processing
{
    /// <summary>
    /// The search (MS-GF+ over every run), the data extraction (XIC, precursor and fragment spectra)
    /// and the per-residue labelling (jumper ratios of the single-label PSMs) of the routine.
    /// </summary>
    public partial class CLDefaultProcessingRoutine
    {
        /// <summary>
        /// Share of the XIC apex (inside the PSM retention times) at which a default XIC selection
        /// ends on either side.
        /// </summary>
        private const double XicSelectionApexFraction = 0.05;

        /// <summary>
        /// Searches each run for peptides carrying its reagent and regular modifications, and
        /// groups the PSMs by state, reagent and peptide into run results, by number of labels.
        /// </summary>
        private void Identify(BackgroundWorker worker, Experiment experiment, Result result)
        {
            // The proteins of the FASTA file are kept with the experiment, for the sequence view.
            if (!experiment.Proteins.Any())
            {
                // The FASTA text is stored only when the experiment has no proteins yet. An
                // experiment that already has proteins keeps them, even if the file on disk has
                // changed since.
                experiment.ProteinInfo = File.ReadAllText(experiment.FullFASTAFilePath);
            }

            var proteins = experiment.Proteins;
            // The key is "state|reagent|peptide hash", so one PeptideLabellingResult collects
            // every run that shares the same protein state and reagent.
            var labellingResults = new Dictionary<string, PeptideLabellingResult>();
            // Each distinct peptide hash gets a 1-based id that is shared across all states and
            // reagents, so the same peptide carries the same id in every labelling result.
            var peptideIds = new Dictionary<string, int>();

            // Every run is searched on its own, because its reagent decides which modification
            // rules the search uses.
            foreach (var run in experiment.Runs)
            {
                ReportProgress(worker, "MS-GF+ search: " + run.FileName);
                var reagent = run.StateReagentPair.Reagent;
                // The same rule list feeds both the modification file and the mapping of matched
                // modifications back to rules further down, so the two always agree.
                var rules = new List<AminoAcidModificationRule> { reagent };
                rules.AddRange(experiment.AminoAcidModifications);
                var modFile = CreateModFile(rules);
                // A new engine is built for each run, and its error output goes to the routine's
                // text output.
                var engine = new MSGFPlusEngine(_identificationStep.Parameters) { JavaRuntimeStackSizeMB = _identificationStep.JavaRuntimeStackSizeMB };
                engine.ErrorReceived += (sender, e) => OutputText("MS-GF+ ERROR: " + e.Data);
                IList<PeptideSpectrumMatch> matches;
                try
                {
                    // The first open-format copy of the run is searched if there is one; otherwise
                    // the run's own file path is used.
                    matches = engine.Execute(new MSGFPlusInput
                    {
                        SpectrumFile = run.AvailableOpenFormats.FirstOrDefault() ?? run.FullPath,
                        DatabaseFile = experiment.FullFASTAFilePath,
                        ModificationsFile = modFile
                    }).PeptideSpectrumMatches.ToList();
                }
                finally
                {
                    // The temporary modification file is deleted even when the search throws. The
                    // exception still propagates and ends Identify for the remaining runs.
                    File.Delete(modFile);
                }

                // Decoy matches never get past this filter, so IsDecoy is always false on the PSMs
                // built below.
                foreach (var match in matches.Where(item => !item.IsDecoy))
                {
                    // A match is accepted on the full protein name or on its first word: a FASTA
                    // name "P1 some text" matches a PSM protein "P1". Matches whose protein is not
                    // in the experiment are dropped without notice.
                    var protein = proteins.FirstOrDefault(item => item.Name == match.ProteinName || item.Name.Split(' ')[0] == match.ProteinName);
                    if (protein == null)
                    {
                        continue;
                    }

                    // The first ordinal occurrence of the peptide gives its position. For example,
                    // index 9 and length 5 give residues 10 to 14, 1-based and inclusive. A
                    // peptide that is not found gives index -1, hence a start of 0.
                    var index = protein.Sequence.IndexOf(match.PeptideSequence, StringComparison.Ordinal);
                    var peptide = new CLPeptide
                    {
                        Sequence = match.PeptideSequence,
                        Charge = match.PeptideCharge,
                        AminoAcidStart = index + 1,
                        AminoAcidStop = index + match.PeptideSequence.Length,
                        FlankNAminoAcid = match.FlankNAminoAcid == '-' ? string.Empty : match.FlankNAminoAcid.ToString(),
                        FlankCAminoAcid = match.FlankCAminoAcid == '-' ? string.Empty : match.FlankCAminoAcid.ToString(),
                        Protein = protein
                    };

                    // A PSM enters calculations when its q-value is at or below the cutoff. With a
                    // cutoff of 0.01, a q-value of exactly 0.01 still counts.
                    var psm = new CLPSM(run.FileName)
                    {
                        Guid = match.Guid,
                        RT = match.RT,
                        E = match.EValue,
                        Q = match.QValue,
                        IsDecoy = match.IsDecoy,
                        PPM = match.PrecrusorErrorPPM,
                        Scan = match.ScanNumber,
                        Sequence = match.PeptideSequence,
                        Charge = match.PeptideCharge,
                        ExperimentalMass = match.ExperimentalPrecursorMZ,
                        FragmentHits = match.NumMatchedMainIons,
                        IsUsedInCalculation = match.QValue <= _identificationStep.CutoffQValue
                    };
                    psm.AdditionalScores.Add("MSGF", match.MSGFScore);
                    psm.AdditionalScores.Add("MSGFDeNovo", match.DeNovoScore);

                    // Item1 is the 0-based residue index and Item2 the matched rule. Reagent hits
                    // only go on the PSM, while regular modifications also go on the peptide, so
                    // they become part of its hash.
                    foreach (var modification in match.GetMatchingAminoAcidModificationIndexes(rules))
                    {
                        if (modification.Item2 is Reagent matchedReagent)
                        {
                            psm.Reagents.Add(new Tuple<int, Reagent>(modification.Item1, matchedReagent));
                        }
                        else
                        {
                            psm.RegularModifications.Add(modification);
                            peptide.NonReagentModifications.Add(modification);
                        }
                    }

                    // The hash is taken after the regular modifications are added but without any
                    // reagent ones. Labelled and unlabelled PSMs of one peptide therefore land in
                    // the same labelling result, while other regular modifications make it a
                    // separate peptide.
                    var hash = peptide.GetUniqueHash();
                    if (!peptideIds.TryGetValue(hash, out var id))
                    {
                        // The ids follow the order of first appearance: the first new hash gets 1,
                        // the next gets 2, and so on.
                        id = peptideIds.Count + 1;
                        peptideIds.Add(hash, id);
                    }

                    var key = run.StateReagentPair.ProteinState.Name + "|" + reagent.Name + "|" + hash;
                    if (!labellingResults.TryGetValue(key, out var labellingResult))
                    {
                        // Only the first peptide object seen for a key is kept and gets the id.
                        // The peptide objects of later matches are discarded, and their PSMs join
                        // the stored one.
                        peptide.Id = id;
                        labellingResult = new PeptideLabellingResult(protein.Name, run.StateReagentPair.ProteinState.Name, reagent.Name, peptide);
                        labellingResults.Add(key, labellingResult);
                        result.LabellingResults.Add(labellingResult);
                    }

                    // The hash links each PSM back to its peptide.
                    psm.PeptideUniqueHashCode = hash;
                    // Every accepted PSM joins the peptide's list, including those that are later
                    // left out of the run result's states.
                    labellingResult.Peptide.PSMs.Add(psm);

                    // A labelling result holds at most one run result per run; it is created on
                    // the first PSM of that run.
                    var runResult = labellingResult.RunResults.FirstOrDefault(item => item.Run == run);
                    if (runResult == null)
                    {
                        runResult = new RunResult(run, labellingResult.Peptide);
                        labellingResult.RunResults.Add(runResult);
                    }

                    // PSMs with more labels than the run result has states are left out.
                    if (psm.NumLabels < RunResult.NumStates)
                    {
                        // States are indexed by number of labels, so an unlabelled PSM goes to
                        // state 0 and a single-label PSM to state 1.
                        runResult.States[psm.NumLabels].PSMs.Add(psm);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the MS-GF+ modification file of the rules to a temporary file.
        /// </summary>
        private string CreateModFile(IEnumerable<AminoAcidModificationRule> rules)
        {
            // A GUID file name gives each search its own file in the temp folder.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            var builder = new StringBuilder();
            // The file starts with the per-peptide modification limit, followed by an empty line.
            builder.AppendLine("NumMods=" + _identificationStep.NumModsPerPeptide);
            builder.AppendLine();
            // Rules without sites are not written. Each line reads "mass,sites,fix|opt,any,title",
            // for example "42.010565,K,opt,any,Title". The invariant culture keeps a '.' as the
            // decimal separator, so a comma decimal separator in the system locale cannot split
            // the mass field.
            foreach (var rule in rules.Where(item => !string.IsNullOrEmpty(item.Sites)))
            {
                builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},any,{3}", rule.Elements.MonoIsotopicMass, rule.Sites,
                    rule.Type == AminoAcidModificationRuleType.Fixed ? "fix" : "opt", rule.Title));
            }

            File.WriteAllText(path, builder.ToString());
            return path;
        }

        /// <summary>
        /// Processes every run result that is flagged for extraction or calculation, then updates
        /// all peptide results.
        /// </summary>
        private void ProcessAll(BackgroundWorker worker, Result result)
        {
            // Only run results flagged for extraction or recalculation are processed, and their
            // count sets the end of the progress bar.
            var runResults = result.LabellingResults.SelectMany(item => item.RunResults)
                .Where(item => item.RequiresDataExtraction || item.RequiresReCalculations).ToList();
            SetProgressFinish(runResults.Count);
            foreach (var runResult in runResults)
            {
                ReportProgressAndIncrement(worker, "Processing " + runResult.Peptide.SequenceWithModifications + " (" + runResult.FileName + ")");
                Process(result, runResult);
            }

            // Every labelling result is updated, not only the ones touched here, so the aggregates
            // follow any change in which run results are used in calculation.
            foreach (var labellingResult in result.LabellingResults)
            {
                UpdateLabellingResult(labellingResult);
            }
        }

        /// <summary>
        /// Extracts what the flags ask for, then recalculates the labelling of the run result.
        /// </summary>
        private void Process(Result result, RunResult runResult)
        {
            var run = runResult.Run;
            // The data provider is resolved by type id only when missing. First throws if no
            // registered provider matches, and without a service locator the provider stays null.
            if (run.DataProvider == null && ServiceLocator != null)
            {
                run.DataProvider = ServiceLocator.GetAllInstances<IDataProvider>().First(item => item.TypeId == run.DataProviderType);
            }

            // The provider is in use only for the extraction steps; the labelling calculation
            // below works on data already extracted.
            using (run.UseDataProvider())
            {
                foreach (var state in runResult.States.Values)
                {
                    // The flags are read for every state and cleared only after the loop, so each
                    // state of the run result gets the same extractions.
                    if (runResult.RequiresXICExtraction)
                    {
                        ExtractXic(run, state);
                    }

                    // The precursor spectrum needs the XIC and selections set just above, or
                    // already stored from an earlier pass.
                    if (runResult.RequiresMSExtraction)
                    {
                        ExtractParentSpectrum(run, state);
                    }

                    // The S/N threshold of a recalculation sets the fragments' minimum intensity.
                    if (runResult.RequiresMS2Extraction || runResult.RequiresReCalculations)
                    {
                        // A conditioned threshold on the run result overrides the default residue
                        // labelling S/N threshold.
                        ExtractFragments(run, state, runResult.ConditionedFragmentSignalToNoiseTheshold ?? _additionalParameters.ResidueLabellingSignalToNoiseTheshold);
                    }
                }
            }

            // The flags are cleared only after every extraction succeeded. If one throws, the
            // flags stay set and the next ProcessAll retries it.
            runResult.RequiresXICExtraction = false;
            runResult.RequiresMSExtraction = false;
            runResult.RequiresMS2Extraction = false;

            // The labelling is recalculated on every call, even when only extraction flags were
            // set.
            CalculateLabelling(result, runResult);
            runResult.RequiresReCalculations = false;
        }

        private double GetTolerance(double mz)
        {
            // With a PPM tolerance the window scales with m/z: 10 ppm at 500 m/z gives 0.005.
            // Otherwise the value is used as an absolute width.
            var tolerance = _identificationStep.Parameters.PrecursorMassTolerance;
            return tolerance.Option == MassToleranceOption.PPM ? mz * tolerance.Value / 1e6 : tolerance.Value;
        }

        /// <summary>
        /// Fragments are matched as MS-GF+ does: within 0.5 m/z on low resolution instruments, else
        /// within the precursor tolerance.
        /// </summary>
        private double GetFragmentTolerance(double mz)
        {
            // Low resolution instruments use a fixed 0.5 window; all others use the precursor
            // tolerance taken at the fragment's own m/z.
            return _identificationStep.InstrumentID == InstrumentID.LowResLCQLTQ ? 0.5 : GetTolerance(mz);
        }

        /// <summary>
        /// The XIC of the state's monoisotopic m/z. A state with PSMs and no selection gets the XIC
        /// peak around its PSMs as selection.
        /// </summary>
        private void ExtractXic(Run run, RunResultState state)
        {
            // The MS1 XIC is taken in a window of plus or minus the tolerance around the state's
            // monoisotopic value.
            var mz = state.MonoisotopicMass;
            var tolerance = GetTolerance(mz);
            var settings = new DataExtractionSettings { MSLevel = "1", MZRanges = new List<Range> { new Range(mz - tolerance, mz + tolerance) } };
            state.ParentXic = run.GetExtractedIonChromatogram(settings);

            // A default selection is added only when there is none yet, so selections already
            // present survive re-extraction. An empty XIC or a state without PSMs gets no
            // selection.
            if (!state.XicSelections.Any() && state.PSMs.Any() && state.ParentXic != null && state.ParentXic.Count > 0)
            {
                // The peak search starts from the span between the earliest and the latest PSM
                // retention time.
                state.XicSelections.Add(FindXicPeak(state.ParentXic, state.PSMs.Min(psm => psm.RT), state.PSMs.Max(psm => psm.RT)));
            }
        }

        /// <summary>
        /// The range from the start to the end RT of the PSMs, widened on each side until the XIC
        /// falls under a share of its apex between them.
        /// </summary>
        internal static Range FindXicPeak(IXYData xic, double startRT, double endRT)
        {
            // X is expected in ascending order for the binary searches. The nearest indexes of the
            // two times bound the starting range, and right is never allowed below left.
            var x = xic.XValues;
            var y = xic.YValues;
            var left = SearchUtility.BinarySearch(x, startRT, NotFoundSearchOption.SelectNearest);
            var right = Math.Max(left, SearchUtility.BinarySearch(x, endRT, NotFoundSearchOption.SelectNearest));

            var apex = 0.0;
            for (var i = left; i <= right; i++)
            {
                apex = Math.Max(apex, y[i]);
            }

            // Example: y = 0, 1, 10, 50, 100, 40, 3, 0 with the PSMs at indexes 3 to 4 gives an
            // apex of 100 and a floor of 5. The left edge moves to index 2 and stops at the 1; the
            // right edge moves to index 5 and stops at the 3, so the range is x[2] to x[5].
            var floor = apex * XicSelectionApexFraction;
            // The widening stops at the first point not above the floor, or at the end of the XIC.
            while (left > 0 && y[left - 1] > floor)
            {
                left--;
            }

            while (right < x.Count - 1 && y[right + 1] > floor)
            {
                right++;
            }

            // The returned range runs between actual XIC retention times, not the PSM times.
            return new Range(x[left], x[right]);
        }

        /// <summary>
        /// XIC area (trapezoids inside the selections), its peaks, and the precursor spectrum summed
        /// over the selections around the theoretical isotopes.
        /// </summary>
        private void ExtractParentSpectrum(Run run, RunResultState state)
        {
            // Everything is reset before the early return, so a state without XIC or selections
            // keeps no values from an earlier extraction.
            state.XicArea = 0;
            state.ParentXicPeaks = new List<ChromatographicPeak>();
            state.ParentSpectrum = null;
            state.ParentSpectrumPeaks = new List<MSPeak>();
            if (state.ParentXic == null || !state.XicSelections.Any())
            {
                return;
            }

            foreach (var selection in state.XicSelections)
            {
                var area = 0.0;
                ChromatographicPeak apex = null;
                var x = state.ParentXic.XValues;
                var y = state.ParentXic.YValues;
                // Only points inside the selection count. A trapezoid is added only when its right
                // point is inside too: with points at 10, 11 and 12 and a selection from 10.5 to
                // 12, only the 11 to 12 trapezoid adds area.
                for (var i = 0; i < x.Count; i++)
                {
                    if (x[i] < selection.Minimum || x[i] > selection.Maximum)
                    {
                        continue;
                    }

                    if (i + 1 < x.Count && x[i + 1] <= selection.Maximum)
                    {
                        area += (x[i + 1] - x[i]) * (y[i] + y[i + 1]) / 2;
                    }

                    // The strictly greater test keeps the first point when several share the
                    // highest intensity.
                    if (apex == null || y[i] > apex.Intensity)
                    {
                        apex = new ChromatographicPeak(x[i], y[i], 0, selection.Minimum, selection.Maximum);
                    }
                }

                // The state's area is the sum of the areas of all its selections.
                state.XicArea += area;
                if (apex != null)
                {
                    apex.Area = area;
                    state.ParentXicPeaks.Add(apex);
                }
            }

            // The m/z window spans from 1 below the monoisotopic value to 1 above the highest
            // isotope with intensity, or plus or minus 1 when there are no such isotopes. It is
            // summed over every selected RT range.
            var isotopes = state.TheoreticalIsotopicProfile.Where(peak => peak.Intensity > 0).ToList();
            var settings = new DataExtractionSettings
            {
                MSLevel = "1",
                RTRanges = state.XicSelections.ToList(),
                MZRanges = new List<Range> { new Range(state.MonoisotopicMass - 1, (isotopes.Any() ? isotopes.Max(peak => peak.MZ) : state.MonoisotopicMass) + 1) }
            };
            state.ParentSpectrum = run.GetAggregatedSpectrum(settings);
            if (state.ParentSpectrum != null)
            {
                state.ParentSpectrumPeaks = GetPeaks(state.ParentSpectrum);
            }
        }

        /// <summary>
        /// The peaks of a spectrum with their signal to noise, the noise being the median
        /// intensity of the peaks.
        /// </summary>
        internal static IList<MSPeak> GetPeaks(IMassSpectrum spectrum)
        {
            // Centroid spectra keep every positive point. Profile spectra keep local maxima,
            // meaning not below the left neighbour and above the right one. On a plateau such as
            // 1, 3, 3, 2 only the last 3 is kept.
            var x = spectrum.XValues;
            var y = spectrum.YValues;
            var indexes = Enumerable.Range(0, spectrum.Count)
                .Where(i => y[i] > 0 && (spectrum.IsCentroid || ((i == 0 || y[i] >= y[i - 1]) && (i == y.Count - 1 || y[i] > y[i + 1]))))
                .ToList();
            var intensities = indexes.Select(i => y[i]).OrderBy(value => value).ToList();
            // The noise is the element at Count / 2 of the sorted intensities, which is the upper
            // middle one for even counts: 1, 2, 5, 9 gives 5. Since only positive points are kept,
            // the noise is 0 only when there are no peaks.
            var noise = intensities.Any() ? intensities[intensities.Count / 2] : 0;
            return indexes.Select(i => new MSPeak(x[i], y[i], 0, noise > 0 ? y[i] / noise : 0, noise)).ToList();
        }

        /// <summary>
        /// The fragment spectrum of each PSM and the fragments found in it (unlabelled and, for
        /// labelled states, carrying one label), less the ones the user excluded; the integrated
        /// spectrum joins the spectra of the PSMs used in calculations.
        /// </summary>
        private void ExtractFragments(Run run, RunResultState state, double signalToNoise)
        {
            // New dictionaries are made on each call, so nothing from an earlier extraction
            // remains.
            state.PSMSpectra = new Dictionary<CLPSM, IMassSpectrum>();
            state.PSMSpectraPeaks = new Dictionary<CLPSM, IList<MSPeak>>();
            state.PSMFragments = new Dictionary<CLPSM, IList<FragmentIdentification>>();
            var reagent = run.StateReagentPair.Reagent;
            var candidates = GetCandidateFragments(state, reagent);
            var integrated = new List<XYPoint>();
            var fragmentLevel = new DataExtractionSettings { MSLevel = "2" };
            // The fragment retention times are fetched at most once per call, and only when some
            // PSM has no spectrum at its exact time.
            IList<double> fragmentRTs = null;

            foreach (var psm in state.PSMs)
            {
                var spectrum = run.GetSpectrum(psm.RT, fragmentLevel);
                if (spectrum == null)
                {
                    // The search reports rounded times: the PSM takes the time of the nearest
                    // fragment spectrum, which the views match it by.
                    fragmentRTs = fragmentRTs ?? run.GetRetentionTimes(fragmentLevel);
                    var nearest = fragmentRTs.GetNearestNumber(psm.RT);
                    // A PSM within 1e-3 of a spectrum has its RT overwritten for good, so later
                    // extractions find the spectrum directly.
                    if (Math.Abs(nearest - psm.RT) < 1e-3)
                    {
                        psm.RT = nearest;
                        spectrum = run.GetSpectrum(psm.RT, fragmentLevel);
                    }
                }

                if (spectrum == null || spectrum.Count == 0)
                {
                    // A PSM without a spectrum still gets an empty fragment list, but no peaks
                    // entry, so the labelling calculation skips it.
                    state.PSMFragments[psm] = new List<FragmentIdentification>();
                    continue;
                }

                var peaks = GetPeaks(spectrum);
                state.PSMSpectra[psm] = spectrum;
                state.PSMSpectraPeaks[psm] = peaks;
                // The user's exclusions are looked up per PSM, as fragment hashes.
                state.PSMFragments[psm] = IdentifyFragments(candidates, peaks, state.ExcludedPSMFragments.TryGetValue(psm, out var excluded) ? excluded : new List<string>(), signalToNoise);
                if (psm.IsUsedInCalculation)
                {
                    // The raw points of the used spectra are joined and sorted by m/z, not summed:
                    // equal m/z values from different spectra are all kept.
                    integrated.AddRange(Enumerable.Range(0, spectrum.Count).Select(i => new XYPoint(spectrum.XValues[i], spectrum.YValues[i])));
                }
            }

            state.IntegratedFragmentSpectrum = integrated.Any() ? new MassSpectrum(integrated.OrderBy(point => point.X)) : null;
            // Fragments of the used PSMs are deduplicated by hash, and the first one in PSM order
            // is kept.
            state.IntegratedFragments = state.PSMFragments.Where(item => item.Key.IsUsedInCalculation).SelectMany(item => item.Value)
                .GroupBy(item => item.GetFragmentHash()).Select(group => group.First()).ToList();
        }

        /// <summary>
        /// The fragment ions of the peptide with its regular modifications, as each charge up to
        /// the peptide's less one; labelled states add each ion that holds a binding site once more
        /// with one label on its first binding site.
        /// </summary>
        private IList<Tuple<FragmentIon, int>> GetCandidateFragments(RunResultState state, Reagent reagent)
        {
            var model = new Peptide { Sequence = state.Sequence, Charge = state.Charge };
            foreach (var modification in state.NonReagentModifications)
            {
                // Peptide modification sites count from 1.
                model.ElementalModificationSites.Add(new Tuple<int, AminoAcidModificationRule>(modification.Item1 + 1, modification.Item2));
            }

            // ETD fragmentation gives c and z ions; all other methods give b and y ions. The
            // neutral loss options add the matching loss ions.
            var ionTypes = _identificationStep.FragmentMethodID == FragmentMethodID.ETD
                ? new List<IonType> { IonType.C, IonType.Z }
                : new List<IonType> { IonType.B, IonType.Y };
            if (_additionalParameters.IncludeH2ONeutralLoss)
            {
                ionTypes.AddRange(_identificationStep.FragmentMethodID == FragmentMethodID.ETD
                    ? new[] { IonType.CMinusH2O, IonType.ZMinusH2O }
                    : new[] { IonType.BMinusH2O, IonType.YMinusH2O });
            }

            if (_additionalParameters.IncludeNH3NeutralLoss)
            {
                ionTypes.AddRange(_identificationStep.FragmentMethodID == FragmentMethodID.ETD
                    ? new[] { IonType.CMinusNH3, IonType.ZMinusNH3 }
                    : new[] { IonType.BMinusNH3, IonType.YMinusNH3 });
            }

            var result = new List<Tuple<FragmentIon, int>>();
            foreach (var ion in ionTypes.SelectMany(type => model.GenerateFragmentIons(type)))
            {
                var variants = new List<Tuple<FragmentIon, int>> { new Tuple<FragmentIon, int>(ion, 0) };
                // Only the first residue of the ion that matches a reagent site gets the label, so
                // each ion has at most one labelled variant, carrying one label. The index is
                // turned 1-based when the site is added.
                var site = ion.Sequence.IndexOfAny(reagent.Sites.ToCharArray());
                if (state.NumLabels > 0 && site >= 0)
                {
                    var labelled = new FragmentIon(ion);
                    labelled.ElementalModificationSites.Add(new Tuple<int, AminoAcidModificationRule>(site + 1, reagent));
                    variants.Add(new Tuple<FragmentIon, int>(labelled, 1));
                }

                foreach (var variant in variants)
                {
                    // Charges run from 1 up to one below the peptide's charge: a 3+ peptide gives
                    // 1+ and 2+ ions, while a 1+ or 2+ peptide gives only 1+.
                    for (var charge = 1; charge <= Math.Max(1, state.Charge - 1); charge++)
                    {
                        var charged = new FragmentIon(variant.Item1) { Charge = charge };
                        // The mass is computed after the charge is set, and IdentifyFragments
                        // compares it directly with peak m/z.
                        charged.MonoIsotopicMass = charged.GetMonoIsotopicMass();
                        result.Add(new Tuple<FragmentIon, int>(charged, variant.Item2));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Matches the candidate ions to the nearest peak within the tolerance; of the charges of
        /// one ion (type, number, labels) the most intense match is kept.
        /// </summary>
        private IList<FragmentIdentification> IdentifyFragments(IList<Tuple<FragmentIon, int>> candidates, IList<MSPeak> peaks, IList<string> excluded, double signalToNoise)
        {
            // The key is type, number and number of labels, so the charges of one ion compete with
            // each other while its labelled and unlabelled forms are kept apart.
            var identifications = new Dictionary<Tuple<IonType, int, int>, FragmentIdentification>();
            if (!peaks.Any())
            {
                return new List<FragmentIdentification>();
            }

            var maxIntensity = peaks.Max(peak => peak.Intensity);
            // GetPeaks gives every peak the same background, so the first peak stands for all. The
            // minimum intensity is passed on to each identification and does not filter matches
            // here.
            var minIntensity = peaks[0].BackgroundIntensity * signalToNoise;
            foreach (var candidate in candidates)
            {
                var ion = candidate.Item1;
                var tolerance = GetFragmentTolerance(ion.MonoIsotopicMass);
                // The nearest peak within the tolerance is taken; on equal distances the first one
                // in peak order wins.
                var peak = peaks.Where(item => Math.Abs(item.MZ - ion.MonoIsotopicMass) <= tolerance)
                    .OrderBy(item => Math.Abs(item.MZ - ion.MonoIsotopicMass)).FirstOrDefault();
                if (peak == null)
                {
                    continue;
                }

                var fragment = new CLFragment
                {
                    Number = ion.Number,
                    Type = ion.Type,
                    Sequence = ion.Sequence,
                    Charge = ion.Charge,
                    MonoisotopicMass = ion.MonoIsotopicMass,
                    ElementalModificationSites = ion.ElementalModificationSites
                };
                var identification = new FragmentIdentification(fragment, peak, maxIntensity, minIntensity, candidate.Item2);
                // An excluded match is dropped outright; the next nearest peak is not tried in its
                // place.
                if (excluded.Contains(identification.GetFragmentHash()))
                {
                    continue;
                }

                var key = new Tuple<IonType, int, int>(ion.Type, ion.Number, candidate.Item2);
                // The more intense match replaces the stored one. On equal intensity the lower
                // charge stays, because candidates come in ascending charge order.
                if (!identifications.TryGetValue(key, out var existing) || existing.Peak.Intensity < peak.Intensity)
                {
                    identifications[key] = identification;
                }
            }

            return identifications.Values.ToList();
        }

        /// <summary>
        /// Per-residue labelling of the run result (from all its single-label PSMs used in
        /// calculations) and of each such PSM, with the assessment flags of the run result.
        /// </summary>
        private void CalculateLabelling(Result result, RunResult runResult)
        {
            var sequence = runResult.Peptide.Sequence;
            var reagent = runResult.Run.StateReagentPair.Reagent;
            var signalToNoise = runResult.ConditionedFragmentSignalToNoiseTheshold ?? _additionalParameters.ResidueLabellingSignalToNoiseTheshold;
            // The digestion-before-labelling flag is false when the state has no properties.
            var isDigestionBeforeLabelling = result.Experiment.ProteinStateProperties.TryGetValue(runResult.Run.StateReagentPair.ProteinState.Name, out var properties)
                                             && properties != null && properties.IsDigestionBeforeLabelling;
            var peptideLabelling = runResult.PeptideLabelling;

            var forwardSets = new List<FragmentLabellingData>();
            var backwardSets = new List<FragmentLabellingData>();
            // Only single-label PSMs used in calculation feed the labelling.
            foreach (var psm in runResult.States[1].PSMs.Where(item => item.IsUsedInCalculation))
            {
                // PSMs without a spectrum or with fewer peaks than the minimum are skipped.
                if (!runResult.States[1].PSMFragments.TryGetValue(psm, out var fragments)
                    || !runResult.States[1].PSMSpectraPeaks.TryGetValue(psm, out var peaks)
                    || peaks.Count < _additionalParameters.MinNumPeaksForCalculation)
                {
                    continue;
                }

                var forward = new FragmentLabellingData(sequence);
                var backward = new FragmentLabellingData(sequence);
                foreach (var fragment in fragments)
                {
                    // Labelled fragments must pass the validity check; unlabelled ones are always
                    // added.
                    if (fragment.NumLabels > 0 && !FragmentLabellingHelper.IsValidLabelledFragment(fragment))
                    {
                        continue;
                    }

                    (fragment.IsForwardIon ? forward : backward).AddFragment(fragment, fragment.NumLabels > 0);
                }

                // Each PSM gets its own labelling, computed from its forward and backward sets
                // alone, before those sets join the run result's lists.
                SetResidueLabelling(psm, new[] { forward }, new[] { backward }, sequence, reagent, signalToNoise, isDigestionBeforeLabelling, result.InterpolationThreshold, peptideLabelling);
                foreach (var fragment in fragments)
                {
                    fragment.IsConditioned = fragment.HasConditionedComplement;
                }

                forwardSets.Add(forward);
                backwardSets.Add(backward);
            }

            // The flags are rebuilt from scratch on each calculation.
            runResult.AssessmentFlags.Clear();
            // The negated comparison also flags a NaN area.
            if (!(runResult.States[0].XicArea > 0))
            {
                runResult.AssessmentFlags.Add(AssessmentFlag.NoUnlabelled);
            }

            if (!(runResult.States[1].XicArea > 0))
            {
                runResult.AssessmentFlags.Add(AssessmentFlag.NoLabelled);
            }

            // The use flag is decided only while it has no value, so a value already set is kept.
            // It needs an unlabelled XIC area and at least one single-label PSM.
            if (!runResult.IsUsedInCalculation.HasValue)
            {
                runResult.IsUsedInCalculation = runResult.States[0].XicArea > 0 && runResult.States[1].PSMs.Any();
            }

            // Without usable PSMs all residue arrays are cleared, so none remain from an earlier
            // calculation, and the coverage and imputed checks are not made.
            if (!forwardSets.Any())
            {
                runResult.AssessmentFlags.Add(AssessmentFlag.NoLabelledPSMs);
                runResult.ForwardResidueLabelling = runResult.BackwardResidueLabelling = null;
                runResult.ForwardJumperResidueRatios = runResult.BackwardJumperResidueRatios = null;
                runResult.ForwardConditionedRatios = runResult.BackwardConditionedRatios = null;
                runResult.ForwardIsRealRatios = runResult.BackwardIsRealRatios = null;
                return;
            }

            // The run result's labelling is computed from the sets of all its usable PSMs
            // together.
            SetResidueLabelling(runResult, forwardSets, backwardSets, sequence, reagent, signalToNoise, isDigestionBeforeLabelling, result.InterpolationThreshold, peptideLabelling);

            // Cleavage sites (after residue i) seen by any fragment: b/c n after residue n, y/z n
            // after residue length - n.
            var covered = forwardSets.SelectMany(set => set.GetAllFragments()).Select(item => item.Fragment.Number)
                .Concat(backwardSets.SelectMany(set => set.GetAllFragments()).Select(item => sequence.Length - item.Fragment.Number))
                .Distinct().Count(item => item > 0 && item < sequence.Length);
            // Example: 11 residues give 10 cleavage sites, and 20% of that is 2, so covering only
            // 1 site adds the flag. A single residue is never flagged.
            if (sequence.Length > 1 && covered < 0.2 * (sequence.Length - 1))
            {
                runResult.AssessmentFlags.Add(AssessmentFlag.FragmentCoverage);
            }

            // Any ratio that was filled in by interpolation marks the run result as imputed.
            if (runResult.ForwardIsRealRatios.Concat(runResult.BackwardIsRealRatios).Any(item => !item))
            {
                runResult.AssessmentFlags.Add(AssessmentFlag.Imputed);
            }
        }

        /// <summary>
        /// Jumper ratios of the fragment sets (averaged over the sets), with the missing ones
        /// interpolated, turned into per-residue labelling of the peptide labelling; the backward
        /// series is put in sequence order.
        /// </summary>
        private void SetResidueLabelling(ILabellingResult target, IList<FragmentLabellingData> forwardSets, IList<FragmentLabellingData> backwardSets, string sequence,
            Reagent reagent, double signalToNoise, bool isDigestionBeforeLabelling, double interpolationThreshold, double peptideLabelling)
        {
            var cleaveSiteType = _identificationStep.EnzymeCleaveSite;
            var isEnzymeUnspecific = _identificationStep.IsEnzymeFullUnspecific;

            // Item1 of the result holds the ratios; a ratio counts as conditioned only where Item4
            // is true and Item3 is false. The interpolation returns the ratios together with flags
            // for the ones it filled in.
            var forward = FragmentLabellingHelper.CalculateJumperRatios(forwardSets, signalToNoise, cleaveSiteType, isDigestionBeforeLabelling, true, isEnzymeUnspecific);
            var forwardRatios = FragmentLabellingHelper.InterpolateMissingJumperRatios(forward.Item1, interpolationThreshold);
            target.ForwardJumperResidueRatios = forwardRatios.Item1;
            target.ForwardResidueLabelling = FragmentLabellingHelper.ApplySpecialLabellingRules(
                FragmentLabellingHelper.CalculateJumperLabelling(forwardRatios.Item1, peptideLabelling), sequence, reagent);
            target.ForwardConditionedRatios = forward.Item4.Select((conditioned, i) => conditioned && !forward.Item3[i]).ToArray();
            target.ForwardIsRealRatios = forwardRatios.Item2.Select(filledIn => !filledIn).ToArray();

            var backward = FragmentLabellingHelper.CalculateJumperRatios(backwardSets, signalToNoise, cleaveSiteType, isDigestionBeforeLabelling, false, isEnzymeUnspecific);
            var backwardRatios = FragmentLabellingHelper.InterpolateMissingJumperRatios(backward.Item1, interpolationThreshold);
            // The backward series is computed in ion order and then reversed. The labelling is
            // reversed before the special rules are applied, so those rules always see residues in
            // sequence order.
            target.BackwardJumperResidueRatios = backwardRatios.Item1.Reverse().ToArray();
            target.BackwardResidueLabelling = FragmentLabellingHelper.ApplySpecialLabellingRules(
                FragmentLabellingHelper.CalculateJumperLabelling(backwardRatios.Item1, peptideLabelling).Reverse().ToArray(), sequence, reagent);
            target.BackwardConditionedRatios = backward.Item4.Select((conditioned, i) => conditioned && !backward.Item3[i]).Reverse().ToArray();
            target.BackwardIsRealRatios = backwardRatios.Item2.Select(filledIn => !filledIn).Reverse().ToArray();
        }

        /// <summary>
        /// Averages and standard deviations over the run results used in calculations: peptide
        /// labelling, share of the XIC area per number of labels, and per-residue labelling.
        /// </summary>
        private void UpdateLabellingResult(PeptideLabellingResult labellingResult)
        {
            // The == true test leaves out run results whose use is undecided as well as the
            // excluded ones.
            var used = labellingResult.RunResults.Where(item => item.IsUsedInCalculation == true).ToList();
            // NaN labellings are dropped, so NValue counts only the run results that have a value.
            var labellings = used.Select(item => item.PeptideLabelling).Where(value => !double.IsNaN(value)).ToList();
            labellingResult.AverageLabelling = MathUtility.GetAverage(labellings);
            labellingResult.StdevLabelling = MathUtility.GetStandardDeviation(labellings);
            labellingResult.NValue = labellings.Count;

            labellingResult.AverageXICAreaDistribution.Clear();
            labellingResult.StdevXICAreaDistribution.Clear();
            for (var numLabels = 0; numLabels < RunResult.NumStates; numLabels++)
            {
                // Each share is a state's area over the sum of all states: areas 30, 60 and 10
                // give 0.3, 0.6 and 0.1. A zero total gives NaN, which is dropped.
                var shares = used.Select(item => item.States[numLabels].XicArea / item.States.Values.Sum(state => state.XicArea)).Where(value => !double.IsNaN(value)).ToList();
                labellingResult.AverageXICAreaDistribution[numLabels] = MathUtility.GetAverage(shares);
                labellingResult.StdevXICAreaDistribution[numLabels] = MathUtility.GetStandardDeviation(shares);
            }

            labellingResult.ForwardAverageResidueLabelling = GetResidueStatistic(used.Select(item => item.ForwardResidueLabelling), MathUtility.GetAverage);
            labellingResult.ForwardStdevResidueLabelling = GetResidueStatistic(used.Select(item => item.ForwardResidueLabelling), MathUtility.GetStandardDeviation);
            labellingResult.BackwardAverageResidueLabelling = GetResidueStatistic(used.Select(item => item.BackwardResidueLabelling), MathUtility.GetAverage);
            labellingResult.BackwardStdevResidueLabelling = GetResidueStatistic(used.Select(item => item.BackwardResidueLabelling), MathUtility.GetStandardDeviation);

            labellingResult.AvergageResidueLabellingDistribution.Clear();
            labellingResult.StdevResidueLabellingDistribution.Clear();
            // Only run results with at least one residue series feed the combined distribution.
            var average = GetResidueStatistic(used.Where(item => item.ForwardResidueLabelling != null || item.BackwardResidueLabelling != null)
                .Select(item => item.AverageResidueLabelling), MathUtility.GetAverage);
            var stdev = GetResidueStatistic(used.Where(item => item.ForwardResidueLabelling != null || item.BackwardResidueLabelling != null)
                .Select(item => item.AverageResidueLabelling), MathUtility.GetStandardDeviation);
            // When no run result qualifies, average is null and both distributions stay empty.
            // stdev comes from the same input, so it is never null when average is not.
            for (var i = 0; average != null && i < average.Length; i++)
            {
                labellingResult.AvergageResidueLabellingDistribution[i] = average[i];
                labellingResult.StdevResidueLabellingDistribution[i] = stdev[i];
            }

            // The update is published only when an event aggregator is set.
            EventAggregator?.GetEvent<PeptideLabellingResultUpdatedEvent>().Publish(labellingResult);
        }

        /// <summary>
        /// The statistic of each residue over the arrays (NaN values left out); null without
        /// arrays.
        /// </summary>
        private static double[] GetResidueStatistic(IEnumerable<double[]> arrays, Func<IEnumerable<double>, double> statistic)
        {
            // Null arrays are dropped, and the first array sets the number of residues. NaN values
            // are left out for each residue separately.
            var list = arrays.Where(item => item != null).ToList();
            if (!list.Any())
            {
                return null;
            }

            return Enumerable.Range(0, list[0].Length).Select(i => statistic(list.Select(item => item[i]).Where(value => !double.IsNaN(value)))).ToArray();
        }
    }
}
