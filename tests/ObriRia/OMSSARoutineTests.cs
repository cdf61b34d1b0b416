/*
 * Runs the OMSSA peptide identification routine over an in-memory experiment. The experiment holds
 * one MS2 spectrum built from the CID fragment masses of PEPTIDEK, two candidate peptides, and a
 * data provider that returns that spectrum for every query. The routine reports through
 * OutputEvent, whose lines are collected on the publishing thread. The test expects exactly one
 * result line for the sample, naming PEPTIDEK at charge +2, and a completion line as the last
 * output.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using ObriRia.Processing;
using ObriRia.Processing.Steps;
using SelvaTor.Core;
using SelvaTor.Core.DataProvider;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Steps;
using Xunit;

namespace SelvaTor.Tests.ObriRia
{
    public class OMSSARoutineTests
    {
        [Fact]
        public void RoutineIdentifiesThePeptideOfAnMS2Spectrum()
        {
            var target = NewPeptide("PEPTIDEK");
            // Only non-internal fragment ions are kept, sorted ascending, and each becomes a peak
            // of intensity 100.
            var fragments = target.GenerateFragmentIons(FragmentationMethod.Cid).Where(f => !f.IsInternalIon).Select(f => f.MonoIsotopicMass).OrderBy(m => m).ToList();
            var spectrum = new MassSpectrum(fragments, fragments.Select(m => 100.0))
            {
                IsCentroid = true, Level = "2", PrecursorMass = target.MonoIsotopicMass, StartRT = 12.5, EndRT = 12.5, FragmentationMethods = new List<FragmentationMethod> { FragmentationMethod.Cid }
            };
            // The second candidate shares no sequence with the spectrum. The sample name
            // "run.mzML" is the prefix that marks result lines in the output.
            var experiment = new Experiment(new List<Molecule> { target, NewPeptide("GGGGGGGGGGGGK") }, new Sample("run.mzML", "run.mzML", new SpectrumFile(spectrum)));
            var events = new EventAggregator();
            var output = new List<string>();
            events.GetEvent<OutputEvent>().Subscribe(output.Add, ThreadOption.PublisherThread, true, null);
            // Empty arrays are passed for every spectrum selection, smoothing and peak detection
            // step.
            var routine = new OMSSAPeptideIdentificationRoutine(new AccurateMassSelector(), new AccurateMassSelector(), new ElutionTimeSelector(), new PeptideLibraryManager(),
                new ISpectrumSelection[0], new ISmoothing[0], new ISmoothing[0], new ISpectralPeakDetection[0], new ISpectralPeakDetection[0]) { EventAggregator = events };

            // The output is read as soon as Execute returns, so every line must already have been
            // published by then.
            routine.Execute(new BackgroundWorker(), experiment);

            var match = Assert.Single(output, line => line.StartsWith("run.mzML"));
            // The result line is tab-separated, and the peptide field is followed by the charge
            // written as "+2".
            Assert.Contains("\tPEPTIDEK\t+2\t", match);
            Assert.StartsWith("------ Processing Completed", output.Last());
        }

        private static Peptide NewPeptide(string sequence)
        {
            // The peptide covers its whole protein, from residue 1 to its length. Its mass is
            // computed once and stored, because the spectrum's PrecursorMass is taken from it.
            var peptide = new Peptide { Sequence = sequence, Charge = 2, Protein = new Protein("P_" + sequence, sequence), AminoAcidStart = 1, AminoAcidStop = sequence.Length };
            peptide.MonoIsotopicMass = peptide.GetMonoIsotopicMass();
            return peptide;
        }

        /// <summary>
        /// Gives the routine a fixed candidate list and one sample. Save does nothing, so running
        /// the routine writes no experiment state.
        /// </summary>
        private class Experiment : ObriRiaExperimentBase
        {
            private readonly IList<Molecule> _molecules;
            private readonly Sample _sample;

            public Experiment(IList<Molecule> molecules, Sample sample)
            {
                _molecules = molecules;
                _sample = sample;
            }

            public override IEnumerable<Molecule> MoleculeCollection => _molecules;

            public override IEnumerable<Sample> Samples => new[] { _sample };

            public override void Save()
            {
            }
        }

        /// <summary>
        /// A file holding one MS/MS spectrum.
        /// </summary>
        private class SpectrumFile : IDataProvider, ISpectrumExtractor
        {
            /// <summary>
            /// The only spectrum; every scan, retention-time or settings query below returns it.
            /// </summary>
            private readonly IMassSpectrum _spectrum;

            public SpectrumFile(IMassSpectrum spectrum)
            {
                _spectrum = spectrum;
            }

            public string TypeId => "test";
            public string Name => "test";
            public bool IsOpen { get; private set; }
            public void Open(string path) => IsOpen = true;
            public void Close() => IsOpen = false;
            public ISpectrumExtractor SpectrumExtractor => this;
            /// <summary>
            /// No TIC or XIC generator is offered; only spectrum extraction is served.
            /// </summary>
            public ITicGenerator TicGenerator => null;
            public IXicGenerator XicGenerator => null;

            public int NumberOfSpectra => 1;
            public AcquisitionType AcquisitionType => AcquisitionType.DDA;
            public IEnumerable<IMassSpectrum> SpectrumList => new[] { _spectrum };
            public IEnumerable<IMassSpectrum> SpectrumInfoList => new[] { _spectrum };
            /// <summary>
            /// A single scan with index 0, matching NumberOfSpectra.
            /// </summary>
            public IList<int> GetScans(DataExtractionSettings settings = null) => new[] { 0 };
            public IList<double> GetRetentionTimes(DataExtractionSettings settings = null) => new[] { _spectrum.StartRT };
            public IEnumerable<IMassSpectrum> GetMatchingSpectrumInfo(DataExtractionSettings settings = null) => SpectrumInfoList;
            /// <summary>
            /// Every lookup ignores its index, retention time and settings and returns the same
            /// spectrum.
            /// </summary>
            public IMassSpectrum GetSpectrumInfo(int scanIdx) => _spectrum;
            public IMassSpectrum GetSpectrumInfoByRT(double rt, double ionMobility = 0) => _spectrum;
            public IMassSpectrum GetSpectrum(int scan, DataExtractionSettings settings = null) => _spectrum;
            public IMassSpectrum GetSpectrumByRT(double rt, DataExtractionSettings settings = null) => _spectrum;
            public IMassSpectrum GetAggregatedSpectrum(DataExtractionSettings settings) => _spectrum;
        }
    }
}
