using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using CrossLink.Core.Domain;
using CrossLink.Core.Events;
using CrossLink.Core.Export;
using CrossLink.Modules.Results;
using CrossLink.Modules.Results.Views;
using CrossLink.Processing;
using CrossLink.Processing.Steps;
using CrossLink.Processing.Steps.CrossLinkPeptideSearch;
using CrossLink.Processing.Steps.CrossLinkedPeptideGenerators;
using CrossLink.Processing.Utility;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.ServiceLocation;
using ObriRia.Core.Domain;
using Proteowizard.SelvaTor.DataProvider;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Events;
using SelvaTor.Processing.Steps;
using SelvaTor.Tests.CL;
using Xunit;

namespace SelvaTor.Tests.CrossLink
{
    /// <summary>
    /// One run holding a DSS cross-link between LVNEVTEFAK(9)TR and SLHTLFGDK(9)LR (3+, three
    /// fragment spectra around 10.5 min) and a second run holding a DSS mono-link on
    /// SLHTLFGDK(9)LR (2+, 10.7 min), searched once against a two-protein FASTA by the cross-link
    /// search routine as MEF composes it from its assembly; the experiment is of a project, the
    /// result comes with ViewResultsEvent.
    /// </summary>
    public class CrossLinkSearchFixture : IDisposable
    {
        public const string Alpha = "LVNEVTEFAKTR", Beta = "SLHTLFGDKLR", DecoyBeta = "QKLDGFLTHLK";
        public const string Fasta = ">PA protein A\nGSGRLVNEVTEFAKTRWYEDHR\n>PB protein B\nAGGKSLHTLFGDKLRQNPYEAGR\n";
        public const double Linker = 138.0680796, MonoLink = 156.0786442;
        private const double Proton = 1.00727646688, Water = 18.0105646837, Neutron = 1.0033548;

        private static readonly Dictionary<char, double> Residues = new Dictionary<char, double>
        {
            { 'G', 57.02146 }, { 'A', 71.03711 }, { 'S', 87.03203 }, { 'P', 97.05276 }, { 'V', 99.06841 }, { 'T', 101.04768 },
            { 'L', 113.08406 }, { 'N', 114.04293 }, { 'D', 115.02694 }, { 'Q', 128.05858 }, { 'K', 128.09496 }, { 'E', 129.04259 },
            { 'H', 137.05891 }, { 'F', 147.06841 }, { 'R', 156.10111 }, { 'Y', 163.06333 }, { 'W', 186.07931 }
        };

        public CrossLinkSearchFixture()
        {
            Directory = System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            SavedRoutines.Directory = Path.Combine(Directory, "Routines");
            Project = new ProjectBase(Path.Combine(Directory, "p" + ProjectBase.FileExtension));
            Experiment = new Experiment("xl", Project, new CrossLinkExperimentType());
            Project.Experiments.Add(Experiment);
            Experiment.CreateDirectoryStructure();
            Experiment.ProteinInfo = Fasta;
            Experiment.CrossLinker = Dss();
            foreach (var name in new[] { "run1.mzML", "run2.mzML" })
            {
                var path = Path.Combine(Experiment.DataLocation, name);
                WriteRun(path, name == "run2.mzML");
                new Run(name, path, new ProteinState("Apo"), new RunGroup("G1", 1), Experiment, new PwizDataProvider())
                    .Sample.MS2FragmentationMethods = new[] { FragmentationMethod.Cid };
            }

            var container = Container = new CompositionContainer(new AggregateCatalog(new AssemblyCatalog(typeof(CrossLinkSearchRoutine).Assembly), new TypeCatalog(
                typeof(AccurateMassSelector), typeof(ElutionTimeSelector), typeof(BasicSpectrumSelection), typeof(BasicSpectralPeakDetection),
                typeof(BasicXicExtractor), typeof(ChromatographicPeakDetection), typeof(NaiveTrypsinDigestion), typeof(PwizDataProvider),
                typeof(UPPExport), typeof(ResultsModule))));
            container.ComposeExportedValue<IRegionManager>(new RegionManager());
            container.ComposeExportedValue<IEventAggregator>(new EventAggregator());
            container.ComposeExportedValue<IServiceLocator>(new MefServiceLocatorAdapter(container));
            Routine = (CrossLinkSearchRoutine)container.GetExportedValues<IProcessingRoutine>().Single();
            Routine.EventAggregator = container.GetExportedValue<IEventAggregator>();
            Routine.EventAggregator.GetEvent<ViewResultsEvent>().Subscribe(result => Result = result);

            Routine.Execute(new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true }, Experiment);
        }

        public string Directory { get; }
        public CompositionContainer Container { get; }
        public ProjectBase Project { get; }
        public Experiment Experiment { get; }
        public CrossLinkSearchRoutine Routine { get; }
        public Result Result { get; private set; }

        public static CrossLinker Dss()
        {
            var linker = new CrossLinker { Name = "DSS", BindingSites1 = "K", BindingSites2 = "K" };
            linker.BoundMasses.Add(new MassModification("DSS", "C8H10O2"));
            linker.DeadEndMasses.Add(new MassModification("DSS-OH", "C8H12O3"));
            return linker;
        }

        public static double Mass(string peptide) => peptide.Sum(c => Residues[c]) + Water;

        /// <summary>
        /// b and y ions (1+, and 2+ for the linked ones) of one peptide of the pair: those holding
        /// the linked lysine carry the other peptide and the linker (or the mono-link alone).
        /// </summary>
        private static IEnumerable<double> Fragments(string peptide, string other) => Fragments(peptide, Mass(other) + Linker);

        private static IEnumerable<double> Fragments(string peptide, double shift)
        {
            int site = peptide.IndexOf('K');
            for (var n = 1; n < peptide.Length; n++)
            {
                var b = peptide.Take(n).Sum(c => Residues[c]) + (n > site ? shift : 0);
                var y = peptide.Skip(n).Sum(c => Residues[c]) + Water + (n <= site ? shift : 0);
                foreach (var m in new[] { b, y })
                {
                    yield return m + Proton;
                    if (m > 1500)
                        yield return (m + 2 * Proton) / 2;
                }
            }
        }

        private static void WriteRun(string path, bool monoLink)
        {
            var neutral = Mass(Alpha) + Mass(Beta) + Linker;
            var mz = (neutral + 3 * Proton) / 3;
            var monoMz = (Mass(Beta) + MonoLink + 2 * Proton) / 2;
            var spectra = new List<(string, int, double, bool, double, int, double[], double[])>();
            var ms2Times = new[] { 10.46, 10.52, 10.58 };
            for (var i = 0; i <= 20; i++)
            {
                var minutes = 10.0 + 0.05 * i;
                var apex = Math.Exp(-Math.Pow(minutes - 10.5, 2) / (2 * 0.1 * 0.1));
                var envelope = monoLink
                    ? Enumerable.Range(0, 3).Select(k => (monoMz + k * Neutron / 2, 1e6 * Math.Exp(-Math.Pow(minutes - 10.7, 2) / (2 * 0.1 * 0.1)) * new[] { 1.0, 0.7, 0.3 }[k] + 10)).ToList()
                    : Enumerable.Range(0, 4).Select(k => (mz + k * Neutron / 3, 1e6 * apex * new[] { 1.0, 0.95, 0.5, 0.2 }[k] + 10)).ToList();
                spectra.Add(("scan=" + (spectra.Count + 1), 1, minutes * 60, true, 0, 0, envelope.Select(p => p.Item1).ToArray(), envelope.Select(p => p.Item2).ToArray()));
                foreach (var t in ms2Times.Where(t => !monoLink && t > minutes && t <= minutes + 0.05))
                {
                    var peaks = Fragments(Alpha, Beta).Concat(Fragments(Beta, Alpha)).Select((m, k) => (m, 1000.0 + 37 * (k % 11)))
                        .Concat(Enumerable.Range(0, 20).Select(k => (201.3 + 61.7 * k, 50.0))).OrderBy(p => p.Item1).ToList();
                    spectra.Add(("scan=" + (spectra.Count + 1), 2, t * 60, true, mz, 3, peaks.Select(p => p.Item1).ToArray(), peaks.Select(p => p.Item2).ToArray()));
                }
                if (monoLink && i == 14)
                {
                    var mono = Fragments(Beta, MonoLink).Select(m => (m, 1000.0)).Concat(Enumerable.Range(0, 20).Select(k => (203.3 + 59.7 * k, 50.0))).OrderBy(p => p.Item1).ToList();
                    spectra.Add(("scan=" + (spectra.Count + 1), 2, 10.72 * 60, true, monoMz, 2, mono.Select(p => p.Item1).ToArray(), mono.Select(p => p.Item2).ToArray()));
                }
            }
            // A weaker spectrum explained in part by the target alpha linked to QKLDGFLTHLK, a
            // peptide of protein B's decoy, gives the FDR its decoy match.
            var decoyMz = (Mass(Alpha) + Mass(DecoyBeta) + Linker + 3 * Proton) / 3;
            var decoyPeaks = Fragments(Alpha, DecoyBeta).Where((m, k) => k % 2 == 0).Concat(Fragments(DecoyBeta, Alpha))
                .Concat(Enumerable.Range(0, 40).Select(k => 187.1 + 41.9 * k)).OrderBy(m => m).ToArray();
            if (!monoLink)
                spectra.Add(("scan=" + (spectra.Count + 1), 2, 10.93 * 60, true, decoyMz, 3, decoyPeaks, decoyPeaks.Select(m => 300.0).ToArray()));
            // A noise spectrum of a light precursor widens the run's precursor mass range, as the
            // linear peptides of a real run do.
            var noise = Enumerable.Range(0, 30).Select(k => 150.7 + 29.3 * k).ToArray();
            spectra.Add(("scan=" + (spectra.Count + 1), 2, 11.5 * 60, true, 500.27, 2, noise, noise.Select(m => 100.0).ToArray()));
            MzMLWriter.Write(path, spectra.ToArray(), new (string, double[], double[])[0]);
        }

        public void Dispose()
        {
            try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
        }
    }

    public class CrossLinkSearchTests : IClassFixture<CrossLinkSearchFixture>
    {
        private readonly CrossLinkSearchFixture _run;

        public CrossLinkSearchTests(CrossLinkSearchFixture run)
        {
            _run = run;
        }

        /// <summary>
        /// The search accepts the cross-linked pair, at the two lysines, and aggregates it into one
        /// peptide pair and one residue pair between the two proteins.
        /// </summary>
        [Fact]
        public void Search_FindsTheCrossLinkedPairAndItsResiduePair()
        {
            var match = _run.Result.RunResults.Where(rr => rr.IsValid && !rr.Decoy && rr.LinkedPeptide.Type == CrossLinkType.CrossLinked).OrderByDescending(rr => rr.Score).First();

            Assert.Equal(CrossLinkSearchFixture.Alpha, match.LinkedPeptide.AlphaPeptide.Sequence);
            Assert.Equal(CrossLinkSearchFixture.Beta, match.LinkedPeptide.BetaPeptide.Sequence);
            Assert.Equal(3, match.Charge);
            Assert.InRange(match.RT, 10.4, 10.6);
            var site = match.CrossLinkSites.Where(s => s.IsValid).OrderByDescending(s => s.SiteScore).First();
            Assert.Equal((9, 8), (site.FirstSite, site.SecondSite));
            Assert.Contains(_run.Result.UniquePeptidePairs, upp => upp.IsValid && upp.Key == match.LinkedPeptide.UniquePeptidePairKey());
            Assert.Contains(_run.Result.UniqueLinkedResiduePairs, urp => urp.IsValid && urp.InterProteinStatus);
        }

        /// <summary>
        /// The mono-link spectrum is matched: its candidates pass through the search's cache of
        /// intra-protein and mono-link candidates, which must read back.
        /// </summary>
        [Fact]
        public void Search_MatchesTheMonoLinkSpectrum()
        {
            Assert.Contains(_run.Result.RunResults, rr => rr.IsValid && !rr.Decoy && rr.LinkedPeptide.Type == CrossLinkType.DeadEnd
                && rr.LinkedPeptide.AlphaPeptide.Sequence == CrossLinkSearchFixture.Beta);
        }

        /// <summary>
        /// The saved project reopens its experiment through the experiment type, as the shell does,
        /// and the reopened experiment is searched as the new one was (by a routine as the
        /// processing dialog gets it).
        /// </summary>
        [Fact]
        public void ReopenedExperiment_IsSearchedAsANewOne()
        {
            _run.Project.Save();

            var project = ProjectBase.Open(_run.Project.Location, new IExperimentType[] { new CrossLinkExperimentType() });

            var experiment = Assert.IsType<Experiment>(Assert.Single(project.Experiments));
            var routine = (CrossLinkSearchRoutine)_run.Container.GetExportedValues<IProcessingRoutine>().Single();
            var result = routine.Search(new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true }, experiment, "reopened");
            Assert.Contains(result.RunResults, rr => rr.IsValid && !rr.Decoy && rr.LinkedPeptide.Type == CrossLinkType.CrossLinked);
        }

        /// <summary>
        /// A decision taken on the shown result is in the result of the reopened project after
        /// File > Save Project.
        /// </summary>
        [Fact]
        public void SavedProject_KeepsManualDecisions()
        {
            var index = _run.Result.RunResults.FindLastIndex(rr => rr.LinkedPeptide.Type == CrossLinkType.CrossLinked);
            _run.Result.RunResults[index].DecisionStatus = RunResultDecisionStatus.Rejected;

            _run.Project.Save();

            var experiment = (Experiment)ProjectBase.Open(_run.Project.Location, new IExperimentType[] { new CrossLinkExperimentType() }).Experiments.Single();
            var placeholder = Assert.Single(experiment.Results);
            placeholder.Open();
            Assert.Equal(RunResultDecisionStatus.Rejected, placeholder.Result.RunResults[index].DecisionStatus);
        }

        /// <summary>
        /// The results view starts the aggregation update in the post-processing dialog (here run
        /// as the processing module's worker runs it); its completion comes back to the view, whose
        /// enabled exports the results module writes.
        /// </summary>
        [Fact]
        public void AggregationUpdate_FromTheResultsView_WritesTheEnabledExports()
        {
            var ea = _run.Routine.EventAggregator;
            _run.Container.GetExportedValues<IModule>().OfType<ResultsModule>().Single().Initialize();
            var routine = _run.Container.GetExportedValue<IPostProcessingRoutine<UpdateAggregationEventParameters>>();
            ea.GetEvent<PostProcessingDialogStartedEvent<UpdateAggregationEventParameters>>()
                .Subscribe(e => routine.Execute(new BackgroundWorker { WorkerReportsProgress = true }, e.Experiment, e.Data));
            var formatter = _run.Container.GetExportedValue<UPPExport>();
            formatter.Enabled = true;

            new CrossLinkResultsViewModel(_run.Result, ea) { ExportFormatters = new IExportFormatter[] { formatter } }.UpdateAggregationCommand.Execute();

            var file = Assert.Single(System.IO.Directory.GetFiles(_run.Result.ExportLocation));
            Assert.Contains(CrossLinkSearchFixture.Alpha, File.ReadAllText(file));
        }

        /// <summary>
        /// A saved result opens again with its matches bound to the experiment's run and its
        /// aggregated pairs and sites kept.
        /// </summary>
        [Fact]
        public void SaveAndOpen_KeepsMatchesAndAggregates()
        {
            var result = _run.Result;
            result.Save();

            var opened = Result.Open(_run.Experiment, result.Location);

            Assert.Equal(result.RunResults.Count, opened.RunResults.Count);
            Assert.All(opened.RunResults, rr => Assert.Contains(rr.Run, _run.Experiment.Runs));
            var match = opened.RunResults.Where(rr => rr.IsValid && !rr.Decoy && rr.LinkedPeptide.Type == CrossLinkType.CrossLinked).OrderByDescending(rr => rr.Score).First();
            Assert.Equal(CrossLinkSearchFixture.Alpha + "|" + CrossLinkSearchFixture.Beta, match.LinkedPeptide.AlphaPeptide.Sequence + "|" + match.LinkedPeptide.BetaPeptide.Sequence);
            Assert.Equal(result.UniquePeptidePairs.Count, opened.UniquePeptidePairs.Count);
            Assert.Equal(result.UniqueLinkedResiduePairs.Count, opened.UniqueLinkedResiduePairs.Count);
        }

        /// <summary>
        /// Every exporter writes its header and a record per exported item; the spectrum-match
        /// file names the linked lysines (K14 of protein A, K13 of protein B).
        /// </summary>
        [Fact]
        public void Exporters_WriteTheirFiles()
        {
            var formatters = new IExportFormatter[]
            {
                new SpectrumMatchExport(), new XiFDRExport(), new UPPExport(), new ModifiedPPExport(), new LinkedPPExport(), new IMProvExporter(),
                new URPExport(), new XiViewSitesExport(), new XiViewPeptidesExport(), new UniqueProteinExport(),
                new ProteinProteinInteractionExport(), new HomoProteinInteractionExport(), new HeteroProteinInteractionExport()
            };
            // A decimal comma in the machine's culture must not split a number into two fields.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                foreach (var formatter in formatters)
                {
                    var path = Path.Combine(_run.Directory, formatter.GetType().Name + ".csv");
                    formatter.Export(_run.Result, path, true, true, 0.05);
                    var lines = File.ReadAllLines(path).Where(l => l.Length > 0).ToList();
                    // The only interaction here is between two proteins, so the homotypic file has no
                    // record.
                    Assert.True(lines.Count >= (formatter is HomoProteinInteractionExport ? 1 : 2), formatter.GetType().Name);
                    Assert.Equal(formatter.Header, lines[0]);
                    if (formatter is UniqueProteinExport)
                        Assert.Equal(lines[0].Split(',').Length, lines[1].Split(',').Length);
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Contains("K14", File.ReadAllText(Path.Combine(_run.Directory, "SpectrumMatchExport.csv")));
            Assert.Contains("K13", File.ReadAllText(Path.Combine(_run.Directory, "SpectrumMatchExport.csv")));
        }

        /// <summary>
        /// Site competition keeps the best of the sites still valid: a site already out on the
        /// combined score does not knock out both of the remaining ones by its higher Score.
        /// </summary>
        [Fact]
        public void SiteCompetition_KeepsOneOfTheRemainingSites()
        {
            var kept = new SiteMatch { IsValid = true, Score = 10, MinHalfScore = 5 };
            var sites = new[] { kept, new SiteMatch { IsValid = true, Score = 12, MinHalfScore = 2 }, new SiteMatch { IsValid = true, Score = 9, MinHalfScore = 6 } };

            var filtered = new SiteMatchCompetition(null).CompetitivelyFilter(sites).ToList();

            Assert.Equal(new[] { kept }, filtered.Where(s => s.IsValid));
        }

        /// <summary>
        /// The per-FDR-class rows of the unique peptide-pairs count every pair of the group, the
        /// mono-link with the cross-link, as the "All" row does.
        /// </summary>
        [Fact]
        public void Summary_PeptidePairClassRows_CountMonomersToo()
        {
            var rows = new ResultSummarizer(IntegrationTarget.Dataset).Summarize(_run.Result).Summaries.Where(s => s.MatchType == "Unique Peptide-Pairs").ToList();
            int Total(SummarySeries s) => s.AcceptedTarget + s.AcceptedDecoy + s.AcceptedEntrapment + s.RejectedTarget + s.RejectedDecoy + s.RejectedEntrapment;

            Assert.Contains(_run.Result.UniquePeptidePairs, upp => upp.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null);
            Assert.Equal(Total(rows.Single(s => s.MatchCategory == "All")), rows.Where(s => !new[] { "All", "Dimers", "Monomers" }.Contains(s.MatchCategory)).Sum(Total));
        }

        private class KeyedFragment : CrossLinkFragment
        {
            public int Key;
            public override int FeatureKey => Key;
            public override double MonoIsotopicMass => Key;
        }

        private class IonFragment : KeyedFragment
        {
            public FragmentIon Alpha, Beta;
            public override FragmentIon AlphaFragment => Alpha;
            public override FragmentIon BetaFragment => Beta;
        }

        /// <summary>
        /// With charges told apart, as site scoring counts, an alpha and a beta fragment give one
        /// possible fragment for each peptide and two in all.
        /// </summary>
        [Fact]
        public void ExpectedCounts_WithCharges_CountsEachPeptideOwnFragments()
        {
            var frags = new List<CrossLinkFragment>
            {
                new IonFragment { Key = 100, Alpha = new FragmentIon { Type = IonType.Y } },
                new IonFragment { Key = 200, Beta = new FragmentIon { Type = IonType.B } }
            };

            Assert.Equal((2, 1, 1), new DefaultProcessor((IEventAggregator)null).ExpectedCounts(frags, true, true));
        }

        /// <summary>
        /// The set-difference distance is the share of unexpected observed fragments in the
        /// expected count: one of four gives 0.25.
        /// </summary>
        [Fact]
        public void SetDifferenceRatioDistance_IsTheShareOfTheExpectedCount()
        {
            var expected = Enumerable.Range(1, 4).Select(k => (CrossLinkFragment)new KeyedFragment { Key = k }).ToList();
            var observed = new List<CrossLinkFragment> { expected[0], new KeyedFragment { Key = 5 } };

            Assert.Equal(0.25, observed.SetDifferenceRatioDistance(expected), 6);
        }

        /// <summary>
        /// Two pairs in one charge and m/z bin of a retention time: the better key is accepted,
        /// though it came in rejected, and the other stays rejected. Of two accepted matches of
        /// equal support in different bins, where one holds just the other's fragments and three
        /// more, the one with fewer fragments of its own is rejected.
        /// </summary>
        [Fact]
        public void ResolveConflicts_AcceptsTheWinningKeyOnly()
        {
            var protein = new Protein { Id = 1, Name = "A", Sequence = CrossLinkSearchFixture.Alpha + CrossLinkSearchFixture.Beta + "LSHTLFGDKLR" };
            RunResult Match(string beta, double score, int charge = 3) => new RunResult(null, new CrossLinkPeptide(
                new Peptide { Protein = protein, Sequence = CrossLinkSearchFixture.Alpha, AminoAcidStart = 1, AminoAcidStop = 12 },
                new Peptide { Protein = protein, Sequence = beta, AminoAcidStart = protein.Sequence.IndexOf(beta) + 1, AminoAcidStop = protein.Sequence.IndexOf(beta) + 11 },
                CrossLinkSearchFixture.Dss(), CrossLinkSearchFixture.Dss().BoundMasses[0], charge, CrossLinkType.CrossLinked)) { Score = score, BestFragmentRT = 10.5 };
            var winner = Match(CrossLinkSearchFixture.Beta, 10);
            var loser = Match("LSHTLFGDKLR", 5);
            var all = new List<RunResult> { winner, loser };
            var decisions = new ConcurrentDictionary<RunResult, bool>(all.ToDictionary(rr => rr, rr => false));

            CSMCLAMRegression.ResolveConflicts(all, decisions, new ConcurrentDictionary<double, List<RunResult>> { [10.5] = all });

            Assert.True(decisions[winner]);
            Assert.False(decisions[loser]);

            var fewer = Match(CrossLinkSearchFixture.Beta, 10, 3);
            var more = Match("LSHTLFGDKLR", 10, 2);
            fewer.RTFragmentMap[10.5] = Enumerable.Range(1, 10).Select(k => (CrossLinkFragment)new KeyedFragment { Key = 100 * k }).ToList();
            more.RTFragmentMap[10.5] = Enumerable.Range(1, 13).Select(k => (CrossLinkFragment)new KeyedFragment { Key = 100 * k }).ToList();
            all = new List<RunResult> { fewer, more };
            decisions = new ConcurrentDictionary<RunResult, bool>(all.ToDictionary(rr => rr, rr => true));

            CSMCLAMRegression.ResolveConflicts(all, decisions, new ConcurrentDictionary<double, List<RunResult>> { [10.5] = all });

            Assert.False(decisions[fewer]);
            Assert.True(decisions[more]);
        }

        /// <summary>
        /// The cross-linked pair of the fixture, both peptides in one protein.
        /// </summary>
        private static CrossLinkPeptide Pair()
        {
            var protein = new Protein { Id = 1, Name = "A", Sequence = CrossLinkSearchFixture.Alpha + CrossLinkSearchFixture.Beta };
            return new CrossLinkPeptide(new Peptide { Protein = protein, Sequence = CrossLinkSearchFixture.Alpha, AminoAcidStart = 1, AminoAcidStop = 12 },
                new Peptide { Protein = protein, Sequence = CrossLinkSearchFixture.Beta, AminoAcidStart = 13, AminoAcidStop = 23 },
                CrossLinkSearchFixture.Dss(), CrossLinkSearchFixture.Dss().BoundMasses[0], 3, CrossLinkType.CrossLinked);
        }

        /// <summary>
        /// A candidate whose precursor is in no MS1 scan near its retention time fails the
        /// single-thread validation and is not returned.
        /// </summary>
        [Fact]
        public void ValidateCandidatePrecursorsSingleThread_DropsACandidateWithoutPrecursor()
        {
            var rr = new RunResult(null, Pair()) { RT = 50, StartRT = 50, EndRT = 50.2, FragmentRetentionTimes = new List<double> { 50 }, DecisionStatus = RunResultDecisionStatus.Accepted };

            var validated = new RTIterativePairing((IServiceLocator)null).ValidateCandidatePrecursorsSingleThread(null, new List<RunResult> { rr },
                new List<double> { 10.0, 10.05, 10.1 }, new ElutionTimeSelector(), null, null, null, null);

            Assert.Empty(validated);
        }

        /// <summary>
        /// Two close RTs of a candidate whose run has closed before the next RT both move to the
        /// mergeable candidates; the last is not lost.
        /// </summary>
        [Fact]
        public void ExtractMergeableCandidates_MovesEveryRTOfAClosedRun()
        {
            var xl = Pair();
            var map = new ConcurrentDictionary<CrossLinkPeptide, List<double>> { [xl] = new List<double> { 10.0, 10.1 } };

            var mergeable = new RTIterativeMassGroupedPairing((IServiceLocator)null).ExtractMergeableCandidates(map, new ElutionTimeSelector(), 20);

            Assert.Equal(new[] { 10.0, 10.1 }, mergeable[xl]);
        }

        /// <summary>
        /// The last elution group of a peptide ends at its last RT, as the groups before it do.
        /// </summary>
        [Fact]
        public void ElutionGroupTransform_EndsTheLastGroupAtItsLastRT()
        {
            var csm = new ConcurrentDictionary<CrossLinkPeptide, List<double>> { [Pair()] = new List<double> { 10.0, 10.1 } };

            var groups = new RTIterativePairing((IServiceLocator)null).ElutionGroupTransform(csm, _run.Experiment.Runs.First(), new ElutionTimeSelector { ElutionWidth = 0.6 });

            Assert.Equal(10.1, Assert.Single(groups).EndRT);
        }

        /// <summary>
        /// Integrated per run group, the peptide pairs carry the run group's name as their run
        /// group.
        /// </summary>
        [Fact]
        public void AggregateSpectrumMatches_ByRunGroup_LabelsTheRunGroup()
        {
            _run.Result.Save();
            var opened = Result.Open(_run.Experiment, _run.Result.Location);

            var agg = new HierarchicalIntegrator(new CrimpFDR { FalseDiscoveryRate = 0.05 })
                .AggregateSpectrumMatches(new BackgroundWorker { WorkerReportsProgress = true }, opened.RunResults, IntegrationTarget.Run_Group);

            Assert.NotEmpty(agg.PeptidePairs);
            Assert.All(agg.PeptidePairs, upp => Assert.Equal("G1", upp.RunGroup));
        }

        /// <summary>
        /// A residue pair from an accepted match whose only site is invalid is not valid: the
        /// site checks hold whatever the match's decision.
        /// </summary>
        [Fact]
        public void AggregateURPs_InvalidSiteOfAnAcceptedMatch_IsNotValid()
        {
            var xl = Pair();
            var rr = new RunResult(null, xl) { Score = 10, DecisionStatus = RunResultDecisionStatus.Accepted };
            rr.CrossLinkSites.Add(new CrossLinkSite(xl, 9, 8) { IsValid = false, SiteScore = 1 });

            var urps = new FinalAggregator(null, null).AggregateURPs(new List<RunResultGroup> { new RunResultGroup(new[] { rr }) }, 0);

            Assert.False(Assert.Single(urps).IsValid);
        }

        /// <summary>
        /// The Gaussian smoother as created, with Sigma 0, leaves the trace as it is instead of
        /// turning it into NaN.
        /// </summary>
        [Fact]
        public void GaussianSmoother_WithSigmaZero_KeepsTheTrace()
        {
            var trace = new XYData(new[] { 1.0, 2, 3, 4, 5 }, new[] { 0.0, 5, 10, 5, 0 });

            var smoothed = new GaussianKernelSmoother().Execute(trace);

            Assert.Equal(trace.YValues, smoothed.YValues);
        }
    }
}
