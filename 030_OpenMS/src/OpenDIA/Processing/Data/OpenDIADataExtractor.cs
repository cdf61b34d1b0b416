using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Steps;
using Microsoft.Practices.ServiceLocation;
using OpenDIA.Core.Domain;
using OpenDIA.Processing.Routines;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;

using IDataProvider = SelvaTor.Core.IDataProvider;
using System.ComponentModel;
using System.IO;
namespace OpenDIA.Processing.Data {
    public class OpenDIADataExtractor : IDisposable {
        /// <summary>
        /// Initializes a new instance of the <see cref="OpenDIADataExtractor"/> class.
        /// </summary>
        /// <param name="result">A result for which data is generated.</param>
        /// <param name="serviceLocator">A service locator.</param>
        public OpenDIADataExtractor(Result result, IServiceLocator serviceLocator) {
            this._result = result;
            this._serviceLocator = serviceLocator;
            // The routine is picked by its type id. A null service locator or a missing routine
            // both end in the ArgumentException below, so a constructed instance always has a
            // routine.
            this._routine = this._serviceLocator?.GetAllInstances<IProcessingRoutine>().FirstOrDefault(r => r.TypeId == OpenDIARoutine.StaticTypeId) as OpenDIARoutine;
            if (this._routine == null) {
                throw new ArgumentException($"Error locating the processing routine for result '{result.Name}'.", nameof(result));
            }

            this._chromatogramExtractors = new Dictionary<string, IChromatogramExtractor>();
            // The result's stored routine settings are applied here, so the extraction windows
            // read later come from the settings this result was processed with.
            this._routine.SetParameters(result.ProcessingRoutine);
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="OpenDIADataExtractor"/> is reclaimed by garbage collection.
        /// </summary>
        ~OpenDIADataExtractor() {
            // Passing false leaves the extractors alone. On the finalizer thread they may already
            // have been finalized.
            this.Dispose(false);
        }

        /// <summary>
        /// Generate the chromatograms and scan data for the given transition result.
        /// </summary>
        /// <param name="worker">A background worker that allows for asynchronous programming.</param>
        /// <param name="transitionResult">A transition result for which to generate data.</param>
        public void ExtractData(BackgroundWorker worker, ScoredTransitionResult transitionResult) {
            this.ExtractChromatograms(worker, transitionResult);
            this.ExtractSpectrum(worker, transitionResult);
        }

        /// <summary>
        /// Generate the spectrum for the given transition result.
        /// </summary>
        /// <param name="worker">A background worker that allows for asynchronous programming.</param>
        /// <param name="transitionResult">A transition result for which to generate data.</param>
        public void ExtractSpectrum(BackgroundWorker worker, ScoredTransitionResult transitionResult) {
            var timer = Stopwatch.StartNew();

            if (!transitionResult.Run.DataProviderIsOpen) {
                // Data file is not loaded.
                transitionResult.Run.DataProvider = this._serviceLocator.GetAllInstances<IDataProvider>().FirstOrDefault(dp => dp.TypeId == transitionResult.Run.DataProviderType);
                transitionResult.Run.OpenDataProvider();
            }

            transitionResult.CachedParentSpectrum = this.GetParentSpectrum(transitionResult);
            transitionResult.CachedParentSpectrumPeaks = this.GetMSPeaks(transitionResult.CachedParentSpectrum);
            transitionResult.CachedFragmentSpectrum = this.GetFragmentSpectrum(transitionResult);
        }

        /// <summary>
        /// Generate the chromatograms for the given transition result.
        /// </summary>
        /// <param name="worker">A background worker that allows for asynchronous programming.</param>
        /// <param name="transitionResult">A transition result for which to generate chromatograms.</param>
        public void ExtractChromatograms(BackgroundWorker worker, ScoredTransitionResult transitionResult) {
            var timer = Stopwatch.StartNew();

            // Create new chromatograms and/or chromatogram peak detections.
            transitionResult.CachedTransitionXICs = new Dictionary<FragmentIon, SelvaTor.Core.Domain.IIonChromatogram>();
            transitionResult.CachedTransitionXICPeaks = new Dictionary<FragmentIon, IList<SelvaTor.Core.Domain.ChromatographicPeak>>();

            // Load the chromatograms from OpenSWATH output file. Each transition result is generated from an OpenSWATH result file with chromatogram output.
            var chromatogramsIdMap = this.ParseFragmentAnnotations(transitionResult);
            // Each run's chromatograms are in the file named after the run; a result with one
            // chromatogram file uses it for every run.
            var chromatogramPath = this._result.AvailableSqMassFiles.Union(this._result.AvailableChromFiles)
                .FirstOrDefault(file => string.Equals(Path.GetFileNameWithoutExtension(file), transitionResult.Run.Name, StringComparison.OrdinalIgnoreCase)) ?? this._result.AvailableChromatogramFile;
            // A null or empty chromatogram file path falls back to extracting from the raw data
            // through the run's data provider.
            if (!string.IsNullOrEmpty(chromatogramPath)) {
                // Load the chromatogram extractor if it's not loaded yet.
                if (!this._chromatogramExtractors.TryGetValue(transitionResult.Run.FileName, out var chromatogramExtractor)) {
                    // The extension is compared case-insensitively. An unknown extension throws
                    // before anything is cached, so a later call for the same run tries again.
                    if (Path.GetExtension(chromatogramPath).ToLowerInvariant() == ".sqmass") {
                        chromatogramExtractor = new SqMassChromatogramExtractor(chromatogramPath);
                    }
                    else if (Path.GetExtension(chromatogramPath).ToLowerInvariant() == ".chrom") {
                        chromatogramExtractor = new ChromChromatogramExtractor(chromatogramPath);
                    }
                    else {
                        throw new NotImplementedException($"Format for the chromatogram file is not recognized: '{Path.GetExtension(chromatogramPath)}'.");
                    }

                    this._chromatogramExtractors.Add(transitionResult.Run.FileName, chromatogramExtractor);
                }

                // The parent chromatogram id is the group ID with the fixed suffix
                // "_Precursor_i0".
                transitionResult.CachedParentXIC = chromatogramExtractor.GetChromatogramById($"{transitionResult.GroupID}_Precursor_i0");
                transitionResult.CachedParentXICPeaks = this.GetXICPeaks(transitionResult.CachedParentXIC);

                foreach (var kvpair in chromatogramsIdMap) {
                    var extractedChromatogram = chromatogramExtractor.GetChromatogramById(kvpair.Key);
                    // A fragment with no stored chromatogram is skipped, so this branch can cache
                    // fewer fragments than were parsed. The raw-data branch below adds every
                    // parsed fragment.
                    if (extractedChromatogram != null) {
                        transitionResult.CachedTransitionXICs.Add(kvpair.Value, extractedChromatogram);
                        transitionResult.CachedTransitionXICPeaks.Add(kvpair.Value, this.GetXICPeaks(extractedChromatogram));
                    }
                }
            }
            else {
                // The data provider is opened only on first use. It is matched by the run's
                // provider type id.
                if (!transitionResult.Run.DataProviderIsOpen) {
                    // Data file is not loaded.
                    transitionResult.Run.DataProvider = this._serviceLocator.GetAllInstances<IDataProvider>().FirstOrDefault(dp => dp.TypeId == transitionResult.Run.DataProviderType);
                    transitionResult.Run.OpenDataProvider();
                }

                // Extract the chromatograms in a reasonable time window.
                var timeExtractionMarginMinutes = 5.0;

                // Extract the parent chromatogram.
                var mzExtractionDelta = new MassTolerance {
                    Value = this._routine.OpenswathWorkflow.MzExtractionWindowMs1,
                    Option = this._routine.OpenswathWorkflow.MzExtractionWindowMs1Unit?.ToLowerInvariant() == "ppm" ? MassToleranceOption.PPM : MassToleranceOption.Th,
                }.GetDeltaMZ(transitionResult.MZ);

                var msExtractionSettings = new DataExtractionSettings {
                    MSLevel = "1",
                    RTRanges = new List<Range> { new Range(transitionResult.LeftWidthMinutes - timeExtractionMarginMinutes, transitionResult.RightWidthMinutes + timeExtractionMarginMinutes) },
                    MZRanges = new List<Range> { new Range(transitionResult.MZ - mzExtractionDelta, transitionResult.MZ + mzExtractionDelta) }
                };

                transitionResult.CachedParentXIC = transitionResult.Run.GetExtractedIonChromatogram(msExtractionSettings);
                transitionResult.CachedParentXICPeaks = this.GetXICPeaks(transitionResult.CachedParentXIC);

                // Extract the fragment chromatograms.
                var mzExtractionTolerance2 = new MassTolerance {
                    Value = this._routine.OpenswathWorkflow.MzExtractionWindow,
                    Option = this._routine.OpenswathWorkflow.MzExtractionWindowUnit?.ToLowerInvariant() == "ppm" ? MassToleranceOption.PPM : MassToleranceOption.Th,
                };

                foreach (var kvpair in chromatogramsIdMap) {
                    var fragment = kvpair.Value;
                    var mass = fragment.MonoIsotopicMass;
                    var mzExtractionDelta2 = mzExtractionTolerance2.GetDeltaMZ(mass);
                    // The precursor range covers the whole isolation window: its centre plus or
                    // minus half its width. For example, a window of 400 to 425 gives 412.5 ±
                    // 12.5.
                    var msExtractionSettings2 = new DataExtractionSettings {
                        MSLevel = "2",
                        RTRanges = new List<Range> { new Range(transitionResult.LeftWidthMinutes - timeExtractionMarginMinutes, transitionResult.RightWidthMinutes + timeExtractionMarginMinutes) },
                        MZRanges = new List<Range> { new Range(mass - mzExtractionDelta2, mass + mzExtractionDelta2) },
                        PrecursorMass = (transitionResult.SwathWindow.Maximum + transitionResult.SwathWindow.Minimum) / 2,
                        PrecursorMassTolerance = (transitionResult.SwathWindow.Maximum - transitionResult.SwathWindow.Minimum) / 2
                    };

                    var extractedChromatogram = transitionResult.Run.GetExtractedIonChromatogram(msExtractionSettings2);
                    transitionResult.CachedTransitionXICs.Add(fragment, extractedChromatogram);
                    transitionResult.CachedTransitionXICPeaks.Add(fragment, this.GetXICPeaks(extractedChromatogram));
                }
            }
        }

        /// <summary>
        /// Parse the transition result info into the chromatogram query (id), mapped to fragment ion.
        /// </summary>
        /// <param name="transitionResult">A transition result for which to parse the fragment ions.</param>
        /// <returns>Parsed chromatogram query ids and fragment ion.</returns>
        private IDictionary<string, FragmentIon> ParseFragmentAnnotations(ScoredTransitionResult transitionResult) {
            var ret = new Dictionary<string, FragmentIon>();
            var peptide = new Peptide {
                Sequence = transitionResult.Sequence,
                Charge = transitionResult.Charge
            };

            // An annotation that fails to parse or build is skipped. A repeated key throws in Add
            // and is caught, so the first annotation with that key is kept.
            foreach (var anno in transitionResult.AggrFragmentAnnotation) {
                try {
                    var (chromQ, type, posFrom, charge) = this.GetFragmentInfo(anno);
                    // Ion type letters other than a, b, c, x, y and z leave the type as None and
                    // the annotation is ignored.
                    if (type == IonType.None) {
                        continue;
                    }

                    // The annotation gives the ion number; backward ions (x, y, z) are cut that
                    // many residues before the end of the sequence.
                    var cleavePos = PeptideUtility.IsForwardIon(type) ? posFrom : peptide.Sequence.Length - posFrom;
                    var frag = PeptideUtility.BuildFragmentIon(peptide, type, cleavePos, charge);

                    ret.Add(chromQ, frag);
                }
                catch (Exception) {
                }
            }

            return ret;
        }

        /// <summary>
        /// Extract the XIC peaks from given chromatogram.
        /// </summary>
        /// <param name="chromatogram">A chromatogram from which to extract the chromatographic peaks.</param>
        /// <returns>A list of chromatographic peaks.</returns>
        private IList<SelvaTor.Core.Domain.ChromatographicPeak> GetXICPeaks(SelvaTor.Core.Domain.IIonChromatogram chromatogram) {
            // A processing step is resolved from the service locator on every call.
            return this._serviceLocator.GetInstance<ChromatographicPeakDetection>().Execute(chromatogram);
        }

        /// <summary>
        /// Extract the MS peaks from given spectrum.
        /// </summary>
        /// <param name="spectrum">A spectrum from which to extract the MS peaks.</param>
        /// <returns>A list of MS peaks.</returns>
        private IList<MSPeak> GetMSPeaks(IMassSpectrum spectrum) {
            return this._serviceLocator.GetInstance<BasicSpectralPeakDetection>().Execute(spectrum);
        }

        /// <summary>
        /// Extract the parent spectrum for given transition result.
        /// </summary>
        /// <param name="transitionResult">A transition result for which to generate parent spectrum.</param>
        /// <returns>A parent spectrum.</returns>
        private IMassSpectrum GetParentSpectrum(ScoredTransitionResult transitionResult) {
            // Extract the parent spectrum.
            var dataExtractionSettings = new DataExtractionSettings {
                MSLevel = "1",
                AggregationType = DataAggregationType.Sum,
                RTRanges = new List<Range> { new Range(transitionResult.LeftWidthMinutes, transitionResult.RightWidthMinutes) },
                MZRanges = new List<Range> { new Range(transitionResult.MZ - 3, transitionResult.MZ + 7) }
            };

            // The window runs from 3 below to 7 above the precursor m/z, with no time margin. For
            // example, an m/z of 500 gives 497 to 507, summed over the peak boundaries.
            return transitionResult.Run.GetAggregatedSpectrum(dataExtractionSettings);
        }

        /// <summary>
        /// Extract the fragment spectrum for given transition result.
        /// </summary>
        /// <param name="transitionResult">A transition result for which to generate fragment spectrum.</param>
        /// <returns>A fragment spectrum.</returns>
        private IMassSpectrum GetFragmentSpectrum(ScoredTransitionResult transitionResult) {
            // Extract the fragment spectrum.
            var dataExtractionSettings = new DataExtractionSettings {
                MSLevel = "2",
                AggregationType = DataAggregationType.Sum,
                RTRanges = new List<Range> { new Range(transitionResult.LeftWidthMinutes, transitionResult.RightWidthMinutes) },
                PrecursorMass = (transitionResult.SwathWindow.Maximum + transitionResult.SwathWindow.Minimum) / 2,
                PrecursorMassTolerance = (transitionResult.SwathWindow.Maximum - transitionResult.SwathWindow.Minimum) / 2
            };

            return transitionResult.Run.GetAggregatedSpectrum(dataExtractionSettings);
        }

        /// <summary>
        /// Assign the flags according to results evaluation.
        /// </summary>
        /// <param name="transitionResult">A transition result for which to assign flags.</param>
        private void AssignFlags(ScoredTransitionResult transitionResult) {
            // Flags are replaced on every call. A null peak collection raises no flag, while an
            // empty one does. A peak counts only if its RT lies within the inclusive boundaries.
            transitionResult.Flags = new List<AssessmentFlag>();

            // Check if the parent chromatogram has the peaks.
            if (transitionResult.CachedParentXICPeaks != null &&
                !transitionResult.CachedParentXICPeaks.Any(peak => (peak.RT >= transitionResult.LeftWidth) && (peak.RT <= transitionResult.RightWidth))) {
                transitionResult.Flags.Add(AssessmentFlag.NoParentPeaks);
            }

            // Check if the chromatograms doesn't have any peaks.
            if (transitionResult.CachedTransitionXICPeaks != null &&
                !transitionResult.CachedTransitionXICPeaks.SelectMany(kvp => kvp.Value).Any(peak => (peak.RT >= transitionResult.LeftWidth) && (peak.RT <= transitionResult.RightWidth))) {
                transitionResult.Flags.Add(AssessmentFlag.NoFragmentPeaks);
            }
        }

        /// <summary>
        /// Get the fragment info from fragment annotation.
        /// </summary>
        /// <param name="annotation">An annotation for fragment i.e. "ESATSTVK_y5_2"</param>
        /// <returns>Compiled fragment id (use this for dictionaries), ion type, index from and charge.</returns>
        private (string compileFragmentId, IonType ionType, int indexFrom, int charge) GetFragmentInfo(string annotation) {
            // The annotation must have at least three '_'-separated parts, with a letter followed
            // by an integer in the second. For "ESATSTVK_y5_2" this gives "ESATSTVK", type y,
            // position 5 and charge 2.
            var vals = annotation.Split('_');
            // A non-integer third part throws FormatException, and ParseFragmentAnnotations
            // swallows it.
            var charge = int.Parse(vals[2]);

            var typeStr = vals[1];
            var fragId = vals[0];
            var posFrom = int.Parse(typeStr.Substring(1));
            var type = IonType.None;
            switch (typeStr[0]) {
                case 'b': {
                        type = IonType.B;
                        break;
                    }

                case 'y': {
                        type = IonType.Y;
                        break;
                    }

                case 'a': {
                        type = IonType.A;
                        break;
                    }

                case 'x': {
                        type = IonType.X;
                        break;
                    }

                case 'c': {
                        type = IonType.C;
                        break;
                    }

                case 'z': {
                        type = IonType.Z;
                        break;
                    }
            }

            return (fragId, type, posFrom, charge);
        }

        /// <summary>
        /// Disposes of any used resources.
        /// </summary>
        public void Dispose() {
            // Dispose of unmanaged resources.
            this.Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of any used resource.
        /// </summary>
        /// <param name="disposing">If is calling from <see cref="Dispose()"/> method.</param>
        protected virtual void Dispose(bool disposing) {
            // Repeated calls are no-ops once disposed. The extractors are disposed only on the
            // explicit Dispose path.
            if (!this.disposed) {
                if (disposing) {
                    foreach (var chromExtractor in this._chromatogramExtractors.Values) {
                        chromExtractor.Dispose();
                    }
                }

                // The dictionary is emptied on both paths, so nothing holds the extractors
                // afterwards.
                this._chromatogramExtractors?.Clear();

                this.disposed = true;
            }
        }

        /// <summary>
        /// A result of the processing.
        /// </summary>
        private readonly Result _result;

        /// <summary>
        /// A processing routine used for data generation and processing.
        /// </summary>
        private readonly OpenDIARoutine _routine;

        /// <summary>
        /// A service locator used for the retrieval of processing steps.
        /// </summary>
        private readonly IServiceLocator _serviceLocator;

        /// <summary>
        /// Chromatogram extractors.
        /// </summary>
        private readonly IDictionary<string, IChromatogramExtractor> _chromatogramExtractors;

        /// <summary>
        /// An indication whether the class instance has been disposed.
        /// </summary>
        private bool disposed;
    }
}
