/*
 * Builds a two-replicate DIA hydrogen-exchange experiment in a temporary folder from synthetic
 * mzML, runs the DIA routine over it and checks the precursor deuteration it rescues from fragment
 * spectra. The peptide's mass and isotope profile are computed first, because both the fragment
 * selection and the fragmentation bin depend on them. SyntheticHXData then writes each replicate:
 * precursor scans labelled at ratio 0.6 and fragment scans whose labelling is spread by scrambling
 * hydrogens. The routine publishes its log through an event aggregator. The test collects that log
 * so that a failed assertion can show what the routine reported.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using HXApp.Core.Domain;
using HXApp.Core.Utility;
using HXApp.Processing;
using HXApp.Processing.Steps;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using Proteomics.Processing.Steps;
using Proteowizard.SelvaTor.DataProvider;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Steps;
using Xunit;

namespace SelvaTor.Tests.HX
{
    public class HXDIARoutineTests
    {
        /// <summary>
        /// Two DIA replicates of one state: the precursor took up 60 % of its amide sites, and
        /// after scrambling each b/y fragment carries a share of that uptake in proportion to its
        /// scrambling hydrogens. The deuteration rescued from the fragments is the precursor's.
        /// </summary>
        [Fact]
        public void RoutineRescuesThePrecursorDeuterationFromScrambledFragments()
        {
            // A fresh GUID in "N" format (32 hex digits, no hyphens) keeps repeated or parallel
            // runs from sharing a folder; the finally block deletes it.
            var directory = Path.Combine(Path.GetTempPath(), "hx-dia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // This static setting points saved routines into the temporary folder, so the folder
            // delete at the end also removes them.
            SavedRoutines.Directory = Path.Combine(directory, "Routines");
            try
            {
                // IsMS2 is set here, at construction, before any run or peptide is attached to the
                // experiment.
                var experiment = new Experiment("experiment", new ProjectBase(Path.Combine(directory, "project" + ProjectBase.FileExtension)), null) { IsMS2 = true };
                experiment.CreateDirectoryStructure();
                var peptide = new Peptide { Id = 1, Sequence = "GAGSLLVKEAG", Charge = 2, RetentionTime = 10.0 };
                // The monoisotopic mass must be set before the bin below is built from it, and the
                // profile before the synthetic patterns are derived from its peaks.
                peptide.MonoIsotopicMass = peptide.GetMonoIsotopicMass();
                peptide.TheoreticalIsotopicProfile = peptide.GetIsotopicProfile();
                experiment.Peptides.PeptideCollection.Add(peptide);

                // Six b and y ions far enough apart that their envelopes do not overlap.
                var fragments = new List<FragmentIon>();
                // Keeps singly charged b and y ions, numbered 3 or higher and not the parent ion,
                // in ascending mass so that the gap test below needs only the last kept ion.
                foreach (var fragment in peptide.GenerateFragmentIons(FragmentationMethod.Cid).Where(f => f.Charge == 1 && !f.IsParentIon && f.Number >= 3 && (f.Type == IonType.B || f.Type == IonType.Y)).OrderBy(f => f.MonoIsotopicMass))
                {
                    // Takes at most six ions, each more than 15 mass units above the previous one
                    // kept. For example, masses 300, 310 and 320 keep 300, skip 310 (gap 10) and
                    // keep 320 (gap 20).
                    if (fragments.Count < 6 && (fragments.Count == 0 || fragment.MonoIsotopicMass - fragments.Last().MonoIsotopicMass > 15))
                    {
                        fragment.TheoreticalIsotopicProfile = fragment.GetIsotopicProfile();
                        fragments.Add(fragment);
                    }
                }
                foreach (var fragment in fragments)
                    peptide.FragmentIonList.Add(fragment);

                // The expected deuteron count is a double: 60 % of the labile backbone hydrogens,
                // so it can be fractional.
                var deuterons = DeuteriumCalculationUtility.CalculateNumberOfLabileBackboneHydrogens(peptide.Sequence, false) * 0.6;
                // Scrambling hydrogens of the whole precursor at its charge; together with
                // deuterons this gives the uptake per scrambling site.
                var scrambling = DeuteriumCalculationUtility.CalculateNumberOfScramblingHydrogens(peptide.Sequence, peptide.Charge);
                var precursorPattern = SyntheticHXData.DeuteratedPattern(peptide.TheoreticalIsotopicProfile.Peaks.Select(p => (p.MZ, p.Intensity)).ToList(), peptide.Charge,
                    DeuteriumCalculationUtility.CalculateNumberOfLabileBackboneHydrogens(peptide.Sequence, false), 0.6);
                // Each fragment is labelled at ratio deuterons / scrambling over its own
                // scrambling hydrogens, so its mean uptake is proportional to its share. For
                // example, with 6 deuterons over 20 sites, a fragment with 5 sites gets ratio 0.3
                // and 1.5 deuterons on average.
                var fragmentPattern = fragments.SelectMany(f => SyntheticHXData.DeuteratedPattern(f.TheoreticalIsotopicProfile.Peaks.Select(p => (p.MZ, p.Intensity)).ToList(), f.Charge,
                    DeuteriumCalculationUtility.CalculateNumberOfScramblingHydrogens(f.Sequence, f.Charge, f.Type), deuterons / scrambling)).ToList();

                var state = new ProteinState("apo");
                var labeling = new Labeling(1.0, 90.0);
                experiment.ProteinStates.Add(state);
                experiment.Labeling.Add(labeling);
                // The bin runs from 2 below to 8 above the monoisotopic mass; its midpoint and
                // half its Length become the isolation window, e.g. a mass of 1000 gives 998 to
                // 1008 and centre 1003.
                var bin = new Range(peptide.MonoIsotopicMass - 2, peptide.MonoIsotopicMass + 8);
                for (var replicate = 1; replicate <= 2; replicate++)
                {
                    var file = Path.Combine(directory, "apo" + replicate + ".mzML");
                    // Both replicates get identical spectra, so any difference between them comes
                    // from processing, not data.
                    SyntheticHXData.WriteMzML(file, precursorPattern, fragmentPattern, (bin.Minimum + bin.Maximum) / 2, bin.Length / 2);
                    // The Run instance is not kept here; the routine reaches it only through the
                    // experiment passed to its constructor.
                    new Run(Path.GetFileName(file), file, state, labeling, experiment, new PwizDataProvider()) { FragmentationBins = new List<Range> { bin } };
                }

                var events = new EventAggregator();
                var output = new List<string>();
                // Both the normal and the detailed output are collected so that the failure
                // messages below can print the routine's full log.
                events.GetEvent<SelvaTor.Core.Events.OutputEvent>().Subscribe(text => output.Add(text));
                events.GetEvent<SelvaTor.Core.Events.OutputDetailedEvent>().Subscribe(text => output.Add(text));
                // Each step gets one implementation, or an empty array where the step has no
                // option (smoothing, chromatographic peak detection). Separate arrays are passed
                // for the precursor and fragment paths.
                var routine = new PeptideHXDIARoutine(new AccurateMassSelector(), new AccurateMassSelector(), new DeuteratedProfileFinder(), new XicSettings(), new ResultSettings { ResultName = "hx-dia" },
                    new DeuterationResultGenerator(events), new DeconvolutionDefaultPropertySelector(), new HXSpectralComplexityCalculator(events), new DIASettings(),
                    new IXicExtractor[] { new BasicXicExtractor(events) }, new IXicExtractor[] { new BasicXicExtractor(events) }, new ISmoothing[0], new ISmoothing[0], new IChromatographicPeakDetection[0],
                    new ISpectrumSelection[] { new BasicSpectrumSelection() }, new ISmoothing[0], new ISpectralPeakDetection[] { new BasicSpectralPeakDetection(events) },
                    new ISmoothing[0], new ISpectralPeakDetection[] { new BasicSpectralPeakDetection(events) },
                    new ITTestCalculator[] { new TwoStateStudentsTTestCalculator(events) }) { EventAggregator = events };

                // Execute is called directly, so the routine runs on the test thread; the
                // BackgroundWorker is only handed in.
                routine.Execute(new BackgroundWorker(), experiment);

                // SingleOrDefault yields null when no result was stored and throws if more than
                // one was.
                var result = experiment.Results.SingleOrDefault()?.Result;
                Assert.True(result != null, string.Join(Environment.NewLine, output));
                // 12 is six fragments times two replicates. Only valid results count, used or not.
                // On failure every fragment is listed with its rejection reason.
                Assert.True(result.FragmentRunResults.Count(rr => rr.IsUsedInCalculation || rr.IsValidButNotUsedInCalculation) == 12, string.Join(Environment.NewLine, result.FragmentRunResults.Select(rr => rr.FragmentIon.GetIdentifierLabel(true, true) + ": " + rr.RejectionReason)));
                foreach (var runResult in result.RunResults)
                {
                    Assert.True(runResult.IsMS2Valid);
                    // The expected value is in mass units: the expected deuteron count times the
                    // per-deuteron shift, within 0.4.
                    Assert.True(Math.Abs(runResult.RescuedFittedDeuteration - deuterons * SyntheticHXData.DeuteriumShift) < 0.4, $"rescued {runResult.RescuedFittedDeuteration}, expected {deuterons * SyntheticHXData.DeuteriumShift}");
                    Assert.False(double.IsNaN(runResult.FinalFittedDeuteration));
                }
            }
            finally
            {
                // Recursive delete removes the mzML files, the project structure and the saved
                // routines together.
                Directory.Delete(directory, true);
            }
        }
    }
}
