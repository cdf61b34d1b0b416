/*
 * Rescores peptide-spectrum matches by building an input document for the Percolator engine and
 * mapping its results back onto the original match objects. Matches are first walked in ascending
 * E order to fill three lookups: retained sequences per scan, retained matches per sequence, and a
 * generated identifier for each decoy protein. Those lookups drive the construction of one engine
 * entry per distinct sequence per scan, each with a string id. The id is recorded against the
 * sequence's match list so that result entries can be resolved back to match objects. Passing
 * results are grouped by protein object.
 */
using Percolator.Processing;
using Proteomics.Core.Domain;
using ObriRia.Core.Domain;
using ObriRia.Processing.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Proteomics.Processing.Utility
{
	public static class PercolatorUtility
	{
		/// <summary>
		/// Selects up to maxMatchesPerSpectrum matches per scan, relabels decoy proteins, runs the
		/// rescoring engine with protein inference, sets the rescored q-value on the lowest-E match
		/// of each rescored entry passing 1% and returns those matches by protein.
		/// </summary>
		public static IDictionary<Protein, IEnumerable<PeptideSpectrumMatch>> RunPercolator(IEnumerable<PeptideSpectrumMatch> psms, string enzyme = "no_enzyme", double fdr = 0.01, int maxMatchesPerSpectrum = 100, string randomTextTag = "random")
		{
			// Holds, per scan, the sequences retained in ascending E order. Duplicates are stored,
			// so they count toward the cap. For example, with maxMatchesPerSpectrum = 2, a scan
			// with matches at E 0.1, 0.2 and 0.3 keeps only the first two.
			var idScanPsmMaps = new Dictionary<int, List<string>>();
			// Each list ends up in ascending E and spans every scan in which the sequence was
			// retained, not just one.
			var sequencePsmMaps = new Dictionary<string, List<PeptideSpectrumMatch>>();
			// The two maps are filled together, so each decoy protein name and its generated name
			// resolve to each other one-to-one.
			var decoyRandomSequenceProteinMap = new Dictionary<string, string>();
			var proteinDecoyRandomSequenceMap = new Dictionary<string, string>();

			// Advances only when a decoy protein is first seen. Names therefore run tag_seq_1,
			// tag_seq_2 and so on, in order of each protein's lowest-E retained match.
			var counter = 1;
			// Ordering by E makes the per-scan cap keep the lowest-E matches. It also leaves each
			// sequence's list sorted, which the selections below rely on.
			foreach (var psm in psms.OrderBy(psm => psm.E))
			{
				var sequence = psm.Peptide.Sequence;
				var scanNumber = psm.Scan;

				List<string> scanSequences;
				if (!idScanPsmMaps.TryGetValue(scanNumber, out scanSequences))
				{
					scanSequences = new List<string>();
					idScanPsmMaps.Add(scanNumber, scanSequences);
				}

				if (scanSequences.Count < maxMatchesPerSpectrum)
				{
					scanSequences.Add(sequence);

					List<PeptideSpectrumMatch> _psms;
					if (!sequencePsmMaps.TryGetValue(sequence, out _psms))
					{
						_psms = new List<PeptideSpectrumMatch>();
						sequencePsmMaps.Add(sequence, _psms);
					}
					_psms.Add(psm);

					if (psm.IsDecoy)
					{
						var proteinName = psm.Peptide.Protein.Name;

						if (!proteinDecoyRandomSequenceMap.ContainsKey(proteinName))
						{
							// Built from randomTextTag, the same tag handed to the engine as
							// DecoyTextTag.
							var sequenceName = $"{randomTextTag}_seq_{counter}";
							counter++;

							proteinDecoyRandomSequenceMap.Add(proteinName, sequenceName);
							decoyRandomSequenceProteinMap.Add(sequenceName, proteinName);
						}
					}
				}
			}

			var inputXML = new PercolatorXMLInput();
			var featureXml = new ExperimentXMLInput();
			featureXml.Enzyme = enzyme;

			featureXml.ProcessInfo = new ProcessInfoXMLInput()
			{
				CommandLines = new List<string>() { string.Empty }
			};
			featureXml.FeatureDescriptions = new List<FeatureDescriptionXMLInput>();

			// The engine pairs features by position, so these 13 names must stay in the same order
			// as the 13 values added to each entry below.
			featureXml.FeatureDescriptions.Add(new FeatureDescriptionXMLInput("LogScore"));
			featureXml.FeatureDescriptions.Add(new FeatureDescriptionXMLInput("E"));
			featureXml.FeatureDescriptions.Add(new FeatureDescriptionXMLInput("PPM"));
			featureXml.FeatureDescriptions.Add(new FeatureDescriptionXMLInput("absPPM"));
			featureXml.FeatureDescriptions.Add(new FeatureDescriptionXMLInput("Mass"));
			featureXml.FeatureDescriptions.Add(new FeatureDescriptionXMLInput("Conflicts"));
			featureXml.FeatureDescriptions.Add(new FeatureDescriptionXMLInput("MatchedFragments"));
			featureXml.FeatureDescriptions.Add(new FeatureDescriptionXMLInput("ExpectedFragments"));
			featureXml.FeatureDescriptions.Add(new FeatureDescriptionXMLInput("NumberPeaks"));
			featureXml.FeatureDescriptions.Add(new FeatureDescriptionXMLInput("Length"));
			featureXml.FeatureDescriptions.Add(new FeatureDescriptionXMLInput("Charge"));
			featureXml.FeatureDescriptions.Add(new FeatureDescriptionXMLInput("TotalHits"));
			featureXml.FeatureDescriptions.Add(new FeatureDescriptionXMLInput("FragmentAbsPPMError"));
			featureXml.FragmentSpectrumScans = new List<FragmentSpectrumScanInput>();

			var spectrumIdPsmMap = new Dictionary<string, List<PeptideSpectrumMatch>>();
			// Starts at 1 and never resets, so every entry id is unique across all scans.
			var spectrumCount = 1;

			foreach (var scanNumber in idScanPsmMaps.Keys)
			{
				var scan = new FragmentSpectrumScanInput()
				{
					ScanNumber = scanNumber,
					PeptideSpectrumMatches = new List<PeptideSpectrumMatchXMLInput>()
				};

				// A sequence listed twice for this scan produces one entry, carrying every
				// occurrence of that sequence in this scan.
				foreach (var sequence in idScanPsmMaps[scanNumber].Distinct())
				{
					var occurrences = new List<OccurenceXMLInput>();
					var _psms = sequencePsmMaps[sequence];
					foreach (var psm in _psms.Where(psm => psm.Scan == scanNumber))
					{
						var proteinId = psm.Peptide.Protein.Name;

						if (psm.IsDecoy)
						{
							// Every decoy in these lists was retained and so registered above,
							// which means this lookup finds its key.
							proteinId = proteinDecoyRandomSequenceMap[psm.Peptide.Protein.Name];
						}
						occurrences.Add(new OccurenceXMLInput() { FlankC = psm.Peptide.FlankCAminoAcid, FlankN = psm.Peptide.FlankNAminoAcid, ProteinId = proteinId });
					}

					// _psms was filled in ascending E across every scan, so the features come from
					// the lowest-E match for this sequence within the current scan.
					var peptide = _psms.First(item => item.Scan == scanNumber);
					var psmInput = new PeptideSpectrumMatchXMLInput();
					psmInput.Occurences = occurrences;
					psmInput.ExperimentalMass = peptide.ExperimentalMass;
					psmInput.CalculatedMass = peptide.MonoIsotopicMass;
					psmInput.ChargeState = peptide.Charge;
					psmInput.Id = spectrumCount.ToString();
					psmInput.IsDecoy = peptide.IsDecoy;
					psmInput.ObservedTime = peptide.RT;
					psmInput.PeptideInput = new PeptideXMLInput() { Sequence = sequence };
					psmInput.Features = new List<FeatureXMLInput>();
					psmInput.Features.Add(new FeatureXMLInput(peptide.LogScore));
					psmInput.Features.Add(new FeatureXMLInput(peptide.E));
					psmInput.Features.Add(new FeatureXMLInput(peptide.PPM));
					psmInput.Features.Add(new FeatureXMLInput(Math.Abs(peptide.PPM)));
					psmInput.Features.Add(new FeatureXMLInput(peptide.ExperimentalMass));
					psmInput.Features.Add(new FeatureXMLInput(peptide.NumConflictingResults));
					psmInput.Features.Add(new FeatureXMLInput(peptide.FragmentHits));
					psmInput.Features.Add(new FeatureXMLInput(peptide.NumTheoreticalFragments));
					psmInput.Features.Add(new FeatureXMLInput(peptide.NumPeaksInSpectrum));
					psmInput.Features.Add(new FeatureXMLInput(peptide.Peptide.Sequence.Length));
					psmInput.Features.Add(new FeatureXMLInput(peptide.Charge));
					psmInput.Features.Add(new FeatureXMLInput(peptide.TotalNumberOfFragmentHits));
					psmInput.Features.Add(new FeatureXMLInput(peptide.TotalFragmentPPMError));

					scan.PeptideSpectrumMatches.Add(psmInput);
					// Stores the sequence's full cross-scan list, not only this scan's matches.
					spectrumIdPsmMap.Add(spectrumCount.ToString(), _psms);

					spectrumCount++;
				}

				featureXml.FragmentSpectrumScans.Add(scan);
			}

			inputXML.Experiments = new List<ExperimentXMLInput>() { featureXml };

			var engine = new PercolatorEngine()
			{
				FidoGridSearchDeph = 2,
				PerformProteinInferenceUsingFido = true,
				TestFalseDiscoveryRate = fdr,
				TrainingFalseDiscoveryRate = fdr,
				DecoyTextTag = randomTextTag
			};

			// The engine is configured for Fido protein inference with a grid-search depth of 2,
			// using fdr for both training and testing.
			var result = engine.Execute(inputXML);

			var proteinPsmMap = new Dictionary<Protein, IEnumerable<PeptideSpectrumMatch>>();

			var count = 0;
			foreach (var peptide in result.Peptides.Where(peptide => peptide.QValue <= 0.01))
			{
				count++;
			}

			var proteinCount = 0;
			foreach (var protein in result.Proteins.Where(protein => protein.QValue <= 0.01))
			{
				proteinCount++;
			}

			// This cutoff is the literal 0.01, independent of the fdr argument.
			foreach (var psm in result.PeptideSpectrumMatches.Where(psm => psm.QValue <= 0.01))
			{
				var _psms = spectrumIdPsmMap[psm.Id];
				var minScore = _psms.Min(item => item.E);
				// The list is in ascending E, so the first match within 1e-8 of the minimum is the
				// lowest-E match for the sequence across all scans. That match is always found
				// because the minimum comes from the same list. It need not be from the scan this
				// entry describes.
				var selectedPsm = _psms.FirstOrDefault(item => Math.Abs(item.E - minScore) < 0.00000001);
				selectedPsm.Q = psm.QValue;
				// Groups by the Protein object itself, so grouping follows that type's equality.
				if (!proteinPsmMap.TryGetValue(selectedPsm.Peptide.Protein, out var proteinPsms))
					proteinPsmMap.Add(selectedPsm.Peptide.Protein, proteinPsms = new List<PeptideSpectrumMatch>());
				((List<PeptideSpectrumMatch>)proteinPsms).Add(selectedPsm);
			}

			return proteinPsmMap;
		}
	}
}
