using System.Collections.Generic;
using System.Linq;
using System;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Utility;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using Accord.MachineLearning;
using Accord.Math;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;

namespace HXApp.Core.Utility
{
    /// <summary>
    /// Static helpers for HDX fitting. Peaks are predicted by binomially convolving the
    /// undeuterated isotope profile, and observed peaks are matched to predicted ones by m/z
    /// through PairPeaks. Scores always compare sum-normalized intensities, so absolute scale never
    /// affects a fit.
    /// </summary>
    public static class DeuteriumCalculationUtility
    {
        /// <summary>
        /// Fitted deuteration below this level is reported as exactly 0. In the double fit, rates
        /// closer than this are treated as one population.
        /// </summary>
        public const double MinDeuteriumError = 0.001;

        /// <summary>
        /// Gets the possible deuterated masses for a molecule as a list of doubles.
        /// </summary>
        /// <param name="molecule"></param>
        /// <param name="terminalAmideIsExchangable"></param>
        /// <param name="maxPercentDeuteration"></param>
        /// <param name="percentIntensityThreshold"></param>
        /// <returns></returns>
        public static IList<double> GetPredictedDeuteratedMasses(Molecule molecule, bool terminalAmideIsExchangable, double maxPercentDeuteration = 100.0, double percentIntensityThreshold = 5.0)
        {
            // Any Molecule that is not a FragmentIon is cast to Peptide, so other subtypes throw
            // InvalidCastException here.
            string aminoAcidSequence = molecule is FragmentIon ? ((FragmentIon)molecule).Sequence : ((Peptide)molecule).Sequence;
            // The number of natural-isotope positions comes from the theoretical profile, using
            // the same percent cutoff the caller passes in.
            int numIsotopologsToShow = GetNumberOfIsotopicPeaks(molecule.TheoreticalIsotopicProfile.Peaks.ToList(), molecule.Charge, percentIntensityThreshold);

            // Rounds up, so any fraction adds a whole extra position. Example: 12 labile hydrogens
            // at 55% gives ceil(6.6) = 7, and at 50% gives exactly 6.
            double numExchangableHydrogens = Math.Ceiling((maxPercentDeuteration / 100) * CalculateNumberOfLabileBackboneHydrogens(aminoAcidSequence, terminalAmideIsExchangable));

            List<double> list = new List<double>();
            for (int i = 0; i < numIsotopologsToShow + numExchangableHydrogens; i++)
            {
                // Offsets are i * spacing from the monoisotopic mass, not a running sum, so
                // switching spacing also moves all the earlier steps. The first
                // numIsotopologsToShow positions use the natural-isotope spacing. Positions after
                // that use the per-deuterium shift that line 156 applies for full deuteration.
                // Example: charge 2 with 2 isotopologs shown gives i = 3 at mass + 3 * 1.0062775 /
                // 2 = mass + 1.5094.
                double spacing = i < numIsotopologsToShow ? Constants.MassDifferenceForC13 : Constants.MassDifferenceForH2;
                var monoIsotopicMz = molecule.MonoIsotopicMass + i * (spacing / molecule.Charge);
                list.Add(monoIsotopicMz);
            }
            return list;
        }

        /// <summary>
        /// Gets the number of isotopic peaks in the theoretical profile that are above the intensity threshold.
        /// </summary>
        /// <param name="theoreticalPeaks"></param>
        /// <param name="charge"></param>
        /// <param name="percentIntensityTheshold"></param>
        /// <returns></returns>
        public static int GetNumberOfIsotopicPeaks(IList<MSPeak> theoreticalPeaks, int charge, double percentIntensityTheshold = 5)
        {
            // Returns 0 for an empty profile. IsotopicProfile is never built from zero peaks.
            if (!theoreticalPeaks.Any())
            {
                return 0;
            }

            IsotopicProfile profile = new IsotopicProfile(theoreticalPeaks.First().MZ, charge, theoreticalPeaks);
            int numIsotopologsToShow = profile.GetIsotopesPastMaximumUpToPercentIntensityCutoff(percentIntensityTheshold).Count();
            return numIsotopologsToShow;
        }

        /// <summary>
        /// The binomial model is

        /// (1-p+(sum of all other inputs))^D = 1

        /// where D is the number of deuterium atoms, and p is the desired
        ///        value. The terms to the left of p are the settings for 
        /// the other atoms that are to be regarded as FIXED, rather
        /// than UNKNOWN. Just set the other inputs to match the other
        /// atoms of the molecule. 
        ///
        /// After some algebra, this can be written as 
        ///
        ///    1-(1-sum(device inputs))^(1/N) = p
        ///
        /// Where N is the number of exchangable hydrogens per peptide, and
        /// p is the deuterium concentration.
        ///
        /// However, because of the discrete nature of the binomial distribution, certain values 
        /// of p are impossible to obtain. 
        ///
        /// The theoretical distribution should produce a sum to 1.
        /// </summary>
        /// <param name="valueList"></param>
        /// <param name="p"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public static IList<double> PerformBionomialExpansion(ICollection<double> valueList, double p, int n)
        {
            List<IList<double>> rows = new List<IList<double>>();
            foreach (double value in valueList)
            {
                // Near-zero intensities are skipped, so they contribute no binomial row. Row l
                // then belongs to the l-th kept value, not the l-th input value.
                if (Math.Abs(value) < 1E-08)
                {
                    continue;
                }

                IList<double> row = new List<double>();
                for (int i = 0; i <= n; i++)
                {
                    // Binomial probability of i deuterons among n sites. Example: p = 0.5, n = 2
                    // gives 0.25, 0.5, 0.25.
                    double probability = MathUtility.BinomialCoefficient(n, i) * Math.Pow(p, i) * Math.Pow(1.0 - p, n - i);
                    row.Add(probability * value);
                }

                rows.Add(row);
            }

            List<double> expansion = new List<double>();
            // The result has valueList.Count + n slots, so every input isotope can be shifted by
            // up to n deuterons.
            for (int j = 0; j < valueList.Count + n; j++)
            {
                expansion.Add(0.0);
            }

            for (int k = 0; k <= n; k++)
            {
                for (int l = 0; l < rows.Count; l++)
                {
                    // Discrete convolution: row l shifted by k deuterons lands in slot l + k. Each
                    // row sums to its input value, so the total equals the summed kept
                    // intensities. Example: inputs [1, 0.5] with p = 0.5 and n = 1 give [0.5,
                    // 0.75, 0.25].
                    expansion[l + k] += rows[l][k];
                }
            }

            return expansion;
        }

        /// <summary>
        /// Performs the binomial expansion with a given probability and expected distribution.  Probability is capped to 0.0 if it is less than 0.0 (no peak shift).
        /// </summary>
        /// <param name="numExchangableHydrogens"></param>
        /// <param name="charge"></param>
        /// <param name="monoisotopicMz"></param>
        /// <param name="deuterationRatio"></param>
        /// <param name="nonDeuteratedTheoreticalDistribution"></param>
        /// <returns></returns>
        public static IList<MSPeak> PredictDeuteriumDistributionByBinomialExpansion(int numExchangableHydrogens, int charge, double monoisotopicMz, double deuterationRatio, IEnumerable<MSPeak> nonDeuteratedTheoreticalDistribution)
        {
            // Negative rates from an optimizer are clamped to 0, which means no shift.
            deuterationRatio = Math.Max(0, deuterationRatio);

            // With no exchangeable sites or a zero rate, the undeuterated peaks come back
            // unchanged as a new list.
            if (numExchangableHydrogens < 1 || (deuterationRatio < 1E-08))
            {
                return nonDeuteratedTheoreticalDistribution.ToList();
            }

            // At exactly full deuteration every peak moves by numExchangableHydrogens deuterium
            // shifts with its intensity kept. This skips the expansion, whose p^n and (1-p)^0 terms
            // would add nothing.
            if (Math.Abs(deuterationRatio - 1.0) < 1E-08)
            {
                return nonDeuteratedTheoreticalDistribution.Select(item =>
                {
                    return new MSPeak(item.MZ + numExchangableHydrogens * Constants.MassDifferenceForH2 / charge, item.Intensity, 0, 0, 0);
                }).ToList();
            }

            // The input is enumerated only once when it is already a list.
            IList<MSPeak> peaks = nonDeuteratedTheoreticalDistribution as IList<MSPeak> ?? nonDeuteratedTheoreticalDistribution.ToList();
            var nonDeuteratedArea = peaks.Sum((item) => { return item.Intensity; });
            IList<double> spectrumValues = PerformBionomialExpansion(peaks.Select(item => item.Intensity).ToList(), deuterationRatio, numExchangableHydrogens);
            var deuteratedArea = spectrumValues.Sum((item) => { return item; });

            List<MSPeak> list = new List<MSPeak>();
            int numIsotopicPeaks = GetNumberOfIsotopicPeaks(nonDeuteratedTheoreticalDistribution.ToList(), charge);
            for (int i = 0; i < spectrumValues.Count; i++)
            {
                // Rescales the expansion back to the undeuterated total area. It only departs from
                // 1 when near-zero inputs were skipped from the convolution.
                double multiplier = nonDeuteratedArea / deuteratedArea;
                // Peak i is placed with the same two-spacing rule as GetPredictedDeuteratedMasses.
                // The count comes from the default 5% cutoff, not from the input length.
                double spacing = i < numIsotopicPeaks ? Constants.MassDifferenceForC13 : Constants.MassDifferenceForH2;
                list.Add(new MSPeak(monoisotopicMz + i * (spacing / charge), multiplier * spectrumValues[i], 0, 0, 0));
            }
            return list;
        }

        /// <summary>
        /// Normalizes the peaks so that the most intense peak equals the multiplier.
        /// </summary>
        /// <param name="peaks"></param>
        /// <param name="multiplier"></param>
        /// <returns></returns>
        public static IList<MSPeak> NormalizeMax(IList<MSPeak> peaks, double multiplier = 1.0)
        {
            // Max throws on an empty list. An all-zero list divides by zero and yields NaN
            // intensities.
            double max = peaks.Max(item => item.Intensity);
            return peaks.Select(msPeak => new MSPeak(msPeak.MZ, multiplier * msPeak.Intensity / max, 0, 0, 0)).ToList();
        }

        /// <summary>
        /// Normalizes the peaks so that the summed intensity equals the multiplier.
        /// </summary>
        /// <param name="peaks"></param>
        /// <param name="multiplier"></param>
        /// <returns></returns>
        public static IList<MSPeak> NormalizeSum(IList<MSPeak> peaks, double multiplier = 1.0)
        {
            // A zero sum yields NaN or infinite intensities. Every fit below relies on this
            // scaling to sum 100.
            double sum = peaks.Sum(item => item.Intensity);
            return peaks.Select(msPeak => new MSPeak(msPeak.MZ, multiplier * msPeak.Intensity / sum, 0, 0, 0)).ToList();
        }

        /// <summary>
        /// Performs a binomial expansion of a peptide, using only exchangeable backbone hydrogens.
        /// </summary>
        /// <param name="peptide"></param>
        /// <param name="deuterationRatio"></param>
        /// <param name="nonDeuteratedTheoreticalDistribution"></param>
        /// <param name="terminalAmideIsExchangable"></param>
        /// <returns></returns>
        public static IList<MSPeak> PredictDeuteriumDistributionByBinomialExpansionForPeptide(Peptide peptide, double deuterationRatio, IEnumerable<MSPeak> nonDeuteratedTheoreticalDistribution, bool terminalAmideIsExchangable)
        {
            // Peptides count only backbone amide sites. The terminal amide follows the caller's
            // flag.
            return PredictDeuteriumDistributionByBinomialExpansion(
                CalculateNumberOfLabileBackboneHydrogens(peptide.Sequence, terminalAmideIsExchangable),
                ((Molecule)peptide).Charge,
                ((Molecule)peptide).MonoIsotopicMass,
                deuterationRatio,
                nonDeuteratedTheoreticalDistribution);
        }

        /// <summary>
        /// Performs a binomial expansion of a fragment ion, using only scrambling hydrogens.
        /// </summary>
        /// <param name="fragment"></param>
        /// <param name="deuterationRatio"></param>
        /// <param name="nonDeuteratedTheoreticalDistribution"></param>
        /// <returns></returns>
        public static IList<MSPeak> PredictDeuteriumDistributionByBinomialExpansionForFragment(FragmentIon fragment, double deuterationRatio, IEnumerable<MSPeak> nonDeuteratedTheoreticalDistribution)
        {
            // Fragments count all scrambling sites instead, and the terminal amide is always
            // included.
            return PredictDeuteriumDistributionByBinomialExpansion(
                CalculateNumberOfScramblingHydrogens(fragment.Sequence, fragment.Charge, fragment.Type),
                fragment.Charge,
                fragment.MonoIsotopicMass,
                deuterationRatio,
                nonDeuteratedTheoreticalDistribution);
        }

        /// <summary>
        /// Calculates the number of "scrambling" hydrogens in a fragment ion.  
        /// </summary>
        /// <param name="sequence"></param>
        /// <param name="charge"></param>
        /// <param name="ionType"></param>
        /// <returns></returns>
        public static int CalculateNumberOfScramblingHydrogens(string sequence, int charge, IonType ionType = IonType.Parent)
        {
            // most sources agree that all amide hydrogens can potentially scramble. 
            // Wales et al. 2008; PMID: 18318563 // eq (1)
            // Zhang and Smith 1995; PMID 8589607
            // Zhang and Smith 1995; PMID 8520505
            int numBackboneAmideSites = CalculateNumberOfLabileBackboneHydrogens(sequence, true);

            // most sources agree that all sidechain hydrogens can potentially scramble
            // Wales et al. 2008; PMID: 18318563 // eq (2)
            // Hvidt and Nielsen 1966; http://dx.doi.org/10.1016/S0065-3233(08)60141-8
            int numSidechainBasicSites = CalculateNumberOfLabileSidechainHydrogens(sequence);

            // there may be further adjustments depending on the length of the fragment and the type of ion and the charge (eg. arginine)
            // ekman et al 2015 PMID 25697198
            // wales et al 2010 PMID 18318563
            int numModificationsBasedOnFragment = CalculateModificationsToScramblingHydrogens(sequence, charge, ionType);
            // The total can exceed the backbone count because side-chain and charge terms are
            // added on top.
            return numBackboneAmideSites + numSidechainBasicSites + numModificationsBasedOnFragment;
        }

        /// <summary>
        /// Calculates the number of exchangable hydrogens included in the amide backbone of the peptide.
        /// </summary>
        /// <param name="sequence"></param>
        /// <param name="includeTerminalAmide"></param>
        /// <returns></returns>
        public static int CalculateNumberOfLabileBackboneHydrogens(string sequence, bool includeTerminalAmide)
        {
            // ASSUMES PROLINE IS PREISOMERIZED TO TRANS
            int d = 0;
            // Without the terminal amide, one site is removed unless the sequence has one residue
            // or its second residue is proline. Example: "AG" loses 1 and "AP" loses none.
            if (!includeTerminalAmide)
            {
                d -= (sequence.Length > 1 && sequence[1] != AminoAcid.Proline.OneLetterSymbol) ? 1 : 0;
            }

            return PeptideUtility.GetNumberOfAmideHydrogens(sequence) + d;
        }

        /// <summary>
        /// Calculates the number of exchangable hydrogens included in the sidechains of the peptide.
        /// </summary>
        /// <param name="aminoAcidSequence"></param>
        /// <returns></returns>
        public static int CalculateNumberOfLabileSidechainHydrogens(string aminoAcidSequence)
        {
            // acidic sidechains
            // more hydrogen bondy: c-terminal > asparate > glutamate. These are a result of carbon chain length and charge delocalization.
            // glutamates an asparates would also be deuterated when charged and present as the acid.
            // ref. Thesis by Perry Hudgens
            int numberOfLSCHAtoms = 0;
            // Case-insensitive. Letters not listed, proline among them, add nothing. Example:
            // "RKD" = 4 + 2 + 1 = 7.
            string s = aminoAcidSequence.ToUpper();
            for (int i = 0; i < s.Length; i++)
            {
                switch (s[i])
                {
                    case 'R': // arginine - guanidium ion [(CH2)3NHC(NH2)2]+
                        numberOfLSCHAtoms += 4;
                        continue;
                    case 'H': // histidine - basic - (CH2Im)
                        numberOfLSCHAtoms++;
                        continue;
                    case 'K': // lysine - basic - (CH2)4NH3+
                        numberOfLSCHAtoms += 2;
                        continue;
                    case 'D': // aspartic acid - acidic - (CH2COOH)
                        numberOfLSCHAtoms++;
                        continue;
                    case 'E': // glutamic acid - acidic - (CH2)2COOH
                        numberOfLSCHAtoms++;
                        continue;
                    case 'S': // serine - polar hydroxyl - (CH2OH)
                        numberOfLSCHAtoms++;
                        continue;
                    case 'T': // threonine - 
                        numberOfLSCHAtoms++;
                        continue;
                    case 'N': // asparagine - Carboxamide - (CH2CONH2)
                        numberOfLSCHAtoms += 2;
                        continue;
                    case 'Q': // glutamine - Carboxamide - CH2CH2CONH2
                        numberOfLSCHAtoms += 2;
                        continue;
                    case 'C': // cysteine - thiol - CH2SH
                        numberOfLSCHAtoms++;
                        continue;
                    case 'P': // proline - cyclohexanoid - can only form cis and trans isomers due to rigid ring. Ring NHCH bonds are not exchangable
                        // Proline deliberately adds nothing to the count.
                        numberOfLSCHAtoms = numberOfLSCHAtoms;
                        continue;
                    case 'Y': // Tyrosine - p-hydroxyphenyl - CH2-C6H4(phenol)(OH)
                        numberOfLSCHAtoms++;
                        continue;
                    case 'W': // Tryptophan - indole - CH2Indole
                        numberOfLSCHAtoms++;
                        continue;
                    default:
                        continue;
                }
            }

            return numberOfLSCHAtoms;
        }

        /// <summary>
        /// Calculates the number of "scrambling" hydrogens in a fragment ion.
        /// </summary>
        /// <param name="sequence"></param>
        /// <param name="charge"></param>
        /// <param name="ionType"></param>
        /// <returns></returns>
        public static int CalculateModificationsToScramblingHydrogens(string sequence, int charge, IonType ionType)
        {
            // Base term of 3 sites, or 2 when the first residue is proline, plus the ion-type
            // adjustment plus the charge. Example: a b ion of charge 2 not starting with proline
            // gives 1 + 2 - 1 + 2 = 4.
            int amideHydrogensScramble = 1; // CAP-NH--PEPTIDEX-X
            int amideHydrogensDontScramble = 2; // CAP-NH-Pro-PEPTIDEX-X-NH2; cap adds 1 'N' hydrogen at the end; -OH has a 'O' hydrogen.
            // Indexes sequence[0], so an empty sequence throws IndexOutOfRangeException here.
            if (Char.ToUpperInvariant(sequence[0]) == 'P')
                amideHydrogensDontScramble = 1; // CAP-Pro-PEPTIDEX-X-NH2

            int adjustments = 0;
            // Ion types not listed, including D, get no adjustment. The result can drop below the
            // charge for V ions.
            switch (ionType)
            {
                case IonType.B: // charge + N-terminal scrambling - N - CapNH
                    adjustments = -1; // ekman 2015 : b2+, b3+, b4+ 1H scrambling
                    break;
                case IonType.C: // charge + N-terminal scrambling - (N+1) - (Cap-1)NH						
                    adjustments = -3; // ekman 2015 : c2+, c3+. c4+ 3H scrambling plus preferential loss of the terminal 3 amide hydrogens
                    break;
                case IonType.D: // hydrocarbon chain + ion
                    adjustments = 0;
                    break;
                case IonType.V: // charge + C-terminal scrambling - OH + (C-1)NH
                    adjustments = -4; // ekman 2016 : v3+ 0H scrambling plus preferential loss of the terminal 4 amide hydrogens
                    break;
                case IonType.W: // charge + C-terminal scrambling - OH + (C-2)NH
                    adjustments = -2; // ekman 2016 : w3+, w4+ 1H and w5+ 0H scrambling plus preferential loss of the terminal 3 amide hydrogens off of NH.
                    break;
                case IonType.X: // charge + C-terminal scrambling - CO - N +( N+1)H -C=NH
                    adjustments = -3; // ekman 2016 : x3+, x4+, x5+ 3H scrambling plus preferential loss of one terminal 1 amide hydrogen.
                    break;
            }
            return amideHydrogensScramble + amideHydrogensDontScramble + adjustments + charge; // assume charges are on basic sidechains and not on alpha amines (Hudgens thesis)
        }

        /// <summary>
        /// Performs a detailled-by-integer-values search for a single unknown deuteration percentage by binomial distribution.
        /// Returns the found deuteration.
        /// </summary>
        /// <param name="peptide"></param>
        /// <param name="observedPeaks"></param>
        /// <param name="terminalAmideIsExchangable"></param>
        /// <param name="precision"></param>
        /// <returns></returns>
        public static double GetDeuterationFromDistributionThorough(Molecule peptide, IList<MSPeak> observedPeaks, bool terminalAmideIsExchangable, double precision = 0.0001)
        {
            return GetDeuterationFromDistributionThorough(peptide, observedPeaks, peptide.TheoreticalIsotopicProfile.Peaks.ToList(), terminalAmideIsExchangable, precision);
        }

        /// <summary>
        /// Performs a detailled-by-integer-values search for a single unknown deuteration percentage by binomial distribution.
        /// Returns the found deuteration.
        ///
        /// Use a ternary search to isolate the subinterval by the minimum SSQ from fitting.
        /// </summary>
        /// <param name="molecule"></param>
        /// <param name="observedPeaks"></param>
        /// <param name="terminalAmideIsExchangable"></param>
        /// <param name="precision"></param>
        /// <returns></returns>
        public static double GetDeuterationFromDistributionThorough(Molecule molecule, IList<MSPeak> observedPeaks, IList<MSPeak> theoreticalPeaks, bool terminalAmideIsExchangable, double precision = 0.0001)
        {
            if (molecule == null)
            {
                throw new ArgumentException("GetDeuterationFromDistributionThorough: molecule param not valid.", "molecule");
            }

            if (molecule.TheoreticalIsotopicProfile == null)
            {
                throw new ArgumentException("GetDeuterationFromDistributionThorough: molecule does not have a theoretical profile.", "molecule");
            }

            // The search is confined to [0, 1], and only the ratio passed in is varied.
            var base_distribution = theoreticalPeaks;

            double bottom = 0, top = 1;

            // Ternary search at the quarter points. Each pass keeps three quarters of the
            // interval, so precision 1e-4 needs about 30 passes. This assumes the SSQ has one
            // minimum in the interval. With several minima it can settle on any of them.
            double A = bottom + (top - bottom) / 4.0;
            double B = top - (top - bottom) / 4.0;

            while (Math.Abs(B - A) > precision)
            {
                var predA = molecule is FragmentIon ? PredictDeuteriumDistributionByBinomialExpansionForFragment((FragmentIon)molecule, A, base_distribution) : PredictDeuteriumDistributionByBinomialExpansionForPeptide((Peptide)molecule, A, base_distribution, terminalAmideIsExchangable);
                var predB = molecule is FragmentIon ? PredictDeuteriumDistributionByBinomialExpansionForFragment((FragmentIon)molecule, B, base_distribution) : PredictDeuteriumDistributionByBinomialExpansionForPeptide((Peptide)molecule, B, base_distribution, terminalAmideIsExchangable);

                var fit1 = FitSumSquareDiff(observedPeaks, predA);
                var fit2 = FitSumSquareDiff(observedPeaks, predB);

                // On a tie the upper quarter is dropped.
                if (fit1 > fit2)
                {
                    bottom = A;
                }
                else
                {
                    top = B;
                }

                A = bottom + (top - bottom) / 4.0;
                B = top - (top - bottom) / 4.0;
            }

            // The returned value is the midpoint of the last probes, so it never reaches exactly 0
            // or 1.
            return (B + A) / 2;
        }

        /// <summary>
        /// Searches for a single unknown deuteration percentage by binomial distribution.
        /// Returns the found deuteration.
        /// </summary>
        /// <param name="molecule"></param>
        /// <param name="observedPeaks"></param>
        /// <param name="terminalAmideIsExchangable"></param>
        /// <param name="precision"></param>
        /// <returns></returns>
        public static double GetDeuterationFromDistribution(Molecule molecule, IList<MSPeak> observedPeaks, bool terminalAmideIsExchangable, double precision = 0.0001)
        {
            return GetDeuterationFromDistribution(molecule, observedPeaks, molecule.TheoreticalIsotopicProfile.Peaks.ToList(), terminalAmideIsExchangable, precision);
        }

        /// <summary>
        /// Searches for a single unknown deuteration percentage by binomial distribution.
        /// Returns the found deuteration.
        /// </summary>
        /// <param name="molecule"></param>
        /// <param name="observedPeaks"></param>
        /// <param name="terminalAmideIsExchangable"></param>
        /// <param name="precision"></param>
        /// <returns></returns>
        public static double GetDeuterationFromDistribution(Molecule molecule, IList<MSPeak> observedPeaks, IList<MSPeak> theoreticalPeaks, bool terminalAmideIsExchangable, double precision = 0.0001)
        {
            if (molecule == null)
            {
                throw new ArgumentException("GetDeuterationFromDistribution: molecule param not valid.", "molecule");
            }

            if (molecule.TheoreticalIsotopicProfile == null)
            {
                throw new ArgumentException("GetDeuterationFromDistribution: molecule does not have a theoretical profile.", "molecule");
            }

            try
            {
                // Starts at 50%. A non-converged run or a negative optimum falls back to the
                // ternary search, whose answer is not snapped to 0.
                var nelderMead = NelderMeadSimplex.Minimum(
                        new SingleBinomialObjectiveFunction(molecule, observedPeaks, theoreticalPeaks, terminalAmideIsExchangable), // The multivariate function that we want to minimize
                        Vector<double>.Build.Dense(new double[] { 0.5 }), // Our initial guess. 
                        1e-4, // Used to check for convergence.
                        1000 // Forcing the algorithm to stop if we reach 1000 iterations
                    );

                if (nelderMead.ReasonForExit != ExitCondition.Converged || nelderMead.MinimizingPoint[0] < 0.0)
                {
                    return GetDeuterationFromDistributionThorough(molecule, observedPeaks, theoreticalPeaks, terminalAmideIsExchangable);
                }
                else
                {
                    var dScore = nelderMead.MinimizingPoint[0];
                    // Tiny positive optima are reported as exactly 0.
                    if (dScore < MinDeuteriumError)
                    {
                        dScore = 0;
                    }

                    return dScore;
                }
            }
            catch (MathNet.Numerics.Optimization.MaximumIterationsException)
            {
                // MaximumIterationsException from the optimizer is treated like non-convergence
                // and is not rethrown.
                return GetDeuterationFromDistributionThorough(molecule, observedPeaks, theoreticalPeaks, terminalAmideIsExchangable);
            }
        }

        /// <summary>
        /// Performs an exhaustive double binomial fit on peptide peaks by checking combination of binomial distributions from 0 to 100% deuteration (0-1).
        /// </summary>
        /// <param name="molecule"></param>
        /// <param name="observedPeaks"></param>
        /// <param name="terminalAmideIsExchangable"></param>
        /// <returns></returns>
        public static System.Tuple<double,double,double> PerformDoubleBinomialThorough(Molecule molecule, IList<MSPeak> observedPeaks, bool terminalAmideIsExchangable)
        {
            return PerformDoubleBinomialThorough(molecule, observedPeaks, molecule.TheoreticalIsotopicProfile.Peaks.ToList(), terminalAmideIsExchangable);
        }

        /// <summary>
        /// Performs an exhaustive double binomial fit on peptide peaks by checking combination of binomial distributions from 0 to 100% deuteration (0-1).
        /// </summary>
        /// <param name="molecule"></param>
        /// <param name="observedPeaks"></param>
        /// <param name="terminalAmideIsExchangable"></param>
        /// <returns></returns>
        public static System.Tuple<double, double, double> PerformDoubleBinomialThorough(Molecule molecule, IList<MSPeak> observedPeaks, IList<MSPeak> theoreticalPeaks, bool terminalAmideIsExchangable)
        {
            if (molecule == null)
            {
                throw new ArgumentException("PerformDoubleBinomial: molecule param not valid.", "molecule");
            }

            if (molecule.TheoreticalIsotopicProfile == null)
            {
                throw new ArgumentException("PerformDoubleBinomial: molecule does not have a theoretical profile.", "molecule");
            }

            var base_distribution = theoreticalPeaks;

            // Starts at double.MaxValue, so the first fit with a positive score always wins. If
            // none scores above 0, all three results stay 0.
            double bestFirst = 0, bestSecond = 0, bestChi = double.MaxValue, bestRatio = 0;

            // The grid runs in 0.01 steps with second always above first. That is roughly 5000
            // pairs times 51 ratios of fitting, so this is slow.
            for (double first = 0.0; first <= 1.0; first += 0.01)
            {
                var firstProfile = molecule is FragmentIon ? PredictDeuteriumDistributionByBinomialExpansionForFragment((FragmentIon)molecule, first, base_distribution) : PredictDeuteriumDistributionByBinomialExpansionForPeptide((Peptide)molecule, first, base_distribution, terminalAmideIsExchangable);

                // The single-population case is scored first with ratio 1, meaning all weight on
                // the first profile.
                SearchDoubleBinomialRatios(1.0, firstProfile, firstProfile, observedPeaks, first, first, ref bestFirst, ref bestSecond, ref bestChi, ref bestRatio);

                for (double second = first + 0.01; second <= 1.0; second += 0.01)
                {
                    var secondProfile = molecule is FragmentIon ? PredictDeuteriumDistributionByBinomialExpansionForFragment((FragmentIon)molecule, second, base_distribution) : PredictDeuteriumDistributionByBinomialExpansionForPeptide((Peptide)molecule, second, base_distribution, terminalAmideIsExchangable);

                    for (double ratio = 0.0; ratio <= 1.0; ratio += 0.02)
                    {
                        SearchDoubleBinomialRatios(ratio, firstProfile, secondProfile, observedPeaks, first, second, ref bestFirst, ref bestSecond, ref bestChi, ref bestRatio);
                    }

                    var refineRadius = 0.01;
                    // Refines at 0.01 steps around the best ratio so far. That ratio may belong to
                    // an earlier pair, not the current one.
                    for (double ratio = Math.Max(0, bestRatio - refineRadius); ratio <= Math.Min(1.0, bestRatio + refineRadius); ratio += 0.01)
                    {
                        // Skips the ratio already evaluated for the current best.
                        if (ratio != bestRatio)
                        {
                            SearchDoubleBinomialRatios(ratio, firstProfile, secondProfile, observedPeaks, first, second, ref bestFirst, ref bestSecond, ref bestChi, ref bestRatio);
                        }
                    }
                }
            }

            return new System.Tuple<double,double,double>(bestFirst, bestSecond, bestRatio);
        }

        /// <summary>
        /// Estimates a double rate from a peptide using single binomial rate and one-dimensional RNM estimator.
        /// </summary>
        /// <param name="peptide"></param>
        /// <param name="observedPeaks"></param>
        /// <param name="terminalAmideIsExchangable"></param>
        /// <returns></returns>
        public static System.Tuple<double, double, double> PerformDoubleBinomial(Peptide peptide, IList<MSPeak> observedPeaks, bool terminalAmideIsExchangable)
        {
            return PerformDoubleBinomial(peptide, observedPeaks, peptide.TheoreticalIsotopicProfile.Peaks.ToList(), terminalAmideIsExchangable);
        }

        /// <summary>
        /// Estimates a double rate from a peptide using single binomial rate and one-dimensional RNM estimator.
        /// </summary>
        /// <param name="peptide"></param>
        /// <param name="observedPeaks"></param>
        /// <param name="terminalAmideIsExchangable"></param>
        /// <returns></returns>
        public static System.Tuple<double, double, double> PerformDoubleBinomial(Peptide peptide, IList<MSPeak> observedPeaks, IList<MSPeak> theoreticalPeaks, bool terminalAmideIsExchangable)
        {
            if (peptide == null)
            {
                throw new ArgumentException("PerformDoubleBinomial: peptide param not valid.", "peptide");
            }

            if (peptide.TheoreticalIsotopicProfile == null)
            {
                throw new ArgumentException("PerformDoubleBinomial: peptide does not have a theoretical profile.", "peptide");
            }

            try
            {
                // The single-rate fit seeds both rates, with an even 0.5 mixture as the starting
                // ratio.
                double singleRate = GetDeuterationFromDistribution(peptide, observedPeaks, theoreticalPeaks, terminalAmideIsExchangable);
                var nelderMead = NelderMeadSimplex.Minimum(
                        new DoubleBinomialObjectiveFunction(peptide, observedPeaks, theoreticalPeaks, terminalAmideIsExchangable), // The multivariate function that we want to minimize            
                        Vector<double>.Build.Dense(new double[] {
                            singleRate, singleRate, 0.5
                        }), // Our initial guess.         
                        1e-4, // Used to check for convergence.
                        1000 // Forcing the algorithm to stop if we reach 1000 iterations
                    );
                // Any negative component or non-convergence falls back to the exhaustive grid.
                if (nelderMead.ReasonForExit != ExitCondition.Converged || nelderMead.MinimizingPoint[0] < 0.0 || nelderMead.MinimizingPoint[1] < 0.0 || nelderMead.MinimizingPoint[2] < 0.0)
                {
                    return PerformDoubleBinomialThorough(peptide, observedPeaks, theoreticalPeaks, terminalAmideIsExchangable);
                }
                else
                {
                    var d1 = nelderMead.MinimizingPoint[0];
                    var d2 = nelderMead.MinimizingPoint[1];
                    var ratio = nelderMead.MinimizingPoint[2];
                    if (d1 < MinDeuteriumError)
                        d1 = 0;
                    if (d2 < MinDeuteriumError)
                        d2 = 0;
                    // When the two rates coincide, the mixture is reported as ratio 1, all on the
                    // first population.
                    if (Math.Abs(d2-d1) <= MinDeuteriumError)
                        ratio = 1.0;
                    return new System.Tuple<double,double,double>(d1,d2,ratio);
                }
            }
            catch (MathNet.Numerics.Optimization.MaximumIterationsException)
            {
                return PerformDoubleBinomialThorough(peptide, observedPeaks, theoreticalPeaks, terminalAmideIsExchangable);
            }
        }

        /// <summary>
        /// Fit method for determining the sum of squared differences of a fit.
        /// </summary>
        /// <param name="observedProfile"></param>
        /// <param name="expectedProfile"></param>
        /// <returns></returns>
        public static double FitSumSquareDiff(IList<MSPeak> observedProfile, IList<MSPeak> expectedProfile, int numTrailingZeroes = 0)
        {
            var orderedPoints = PairPeaks(observedProfile, expectedProfile, numTrailingZeroes);
            // An empty pairing scores double.MaxValue, so a caller comparing fits never prefers
            // it.
            if (orderedPoints.Count == 0)
            {
                return double.MaxValue;
            }

            // Both sides are scaled to sum 100 before differencing, so the score depends only on
            // shape.
            var sumSqIntMeasured = NormalizeSum(orderedPoints.Select(pair => pair.Item1).ToList(), 100.0).Select(peak => peak.Intensity).ToList();
            var sumSqIntTheoretical = NormalizeSum(orderedPoints.Select(pair => pair.Item2).ToList(), 100.0).Select(peak => peak.Intensity).ToList();
            var fit = MathUtility.SumSquareDiff(sumSqIntMeasured, sumSqIntTheoretical);
            return fit;
        }

        /// <summary>
        /// Fit method for determining chi2 value of a fit.  Unfortunately a bit unstable.
        /// </summary>
        /// <param name="observedProfile"></param>
        /// <param name="expectedProfile"></param>
        /// <returns></returns>
        public static double FitChiValue(IList<MSPeak> observedProfile, IList<MSPeak> expectedProfile)
        {
            double chi = double.NaN;
            int df = 0;
            FitPValue(observedProfile, expectedProfile, out chi, out df);
            return chi;
        }

        /// <summary>
        /// Fit method for determining pValue of a fit.  Most stable so far.
        /// </summary>
        /// <param name="observedProfile"></param>
        /// <param name="expectedProfile"></param>
        /// <returns></returns>
        public static double FitPValue(IList<MSPeak> observedProfile, IList<MSPeak> expectedProfile)
        {
            double chi = double.NaN;
            int df = 0;
            return FitPValue(observedProfile, expectedProfile, out chi, out df);
        }

        /// <summary>
        /// Fit method for determining pValue of a fit.  Most stable so far.  This is quite costly time-wise.
        /// </summary>
        /// <param name="observedProfile"></param>
        /// <param name="expectedProfile"></param>
        /// <returns></returns>
        public static double FitPValue(IList<MSPeak> observedProfile, IList<MSPeak> expectedProfile, out double chi, out int df)
        {
            var orderedPoints = PairPeaks(observedProfile, expectedProfile);
            // The degrees of freedom are pairs minus 1. With fewer than 2 pairs both chi and the
            // p-value are NaN.
            df = orderedPoints.Count - 1;
            if (df <= 0)
            {
                chi = double.NaN;
                return double.NaN;
            }

            var sumSqIntMeasured = NormalizeSum(orderedPoints.Select(pair => pair.Item1).ToList(), 100.0).Select(peak => peak.Intensity).ToList();
            var sumSqIntTheoretical = NormalizeSum(orderedPoints.Select(pair => pair.Item2).ToList(), 100.0).Select(peak => peak.Intensity).ToList();

            chi = MathUtility.ChiSquared(sumSqIntMeasured, sumSqIntTheoretical);
            return MathUtility.ChiSquarePval(chi, df);
        }

        /// <summary>
        /// Automatically zeroes peaks that are considered an outlier by RANSAC with a minimum number of peptides.
        /// </summary>
        /// <param name="observedPeaks"></param>
        /// <param name="molecule"></param>
        /// <param name="outliersAreNull"></param>
        /// <param name="maxTrials"></param>
        /// <returns></returns>
        public static IList<MSPeak> AutoSelectPeaksRANSAC(Molecule molecule, IList<MSPeak> observedPeaks, bool terminalAmideIsExchangeable, bool includeOutliersAsNull=false, int maxTrials = 1000, int minSamples = 3, double probability = 0.95, double errorThreshold = 5)
        {
            // With minSamples or fewer positive peaks there is nothing to reject, and the input
            // (or null) is returned as is.
            if (observedPeaks == null || observedPeaks.Count(peak => peak.Intensity > 0) <= minSamples)
            {
                return observedPeaks;
            }

            var ransac = new RANSAC<RANSACDeuterationModel>(minSamples)
            {
                Probability = probability,
                MaxEvaluations = maxTrials,
                Threshold = errorThreshold,
                Fitting = (int[] sample) =>
                {
                    // Sample indices are positions in observedPeaks. Each model fits one
                    // deuteration rate to just those peaks.
                    var subPoints = observedPeaks.Where((peak, i) => sample.Contains(i)).ToList();
                    return new RANSACDeuterationModel(GetDeuterationFromDistribution(molecule, subPoints, terminalAmideIsExchangeable, 0.0001), Accord.Math.Vector.Copy(sample));
                },
                Distances = (RANSACDeuterationModel model, double threshold) =>
                {
                    var predicted = molecule is Peptide ?
                        PredictDeuteriumDistributionByBinomialExpansionForPeptide((Peptide)molecule, model.PercentDeuteration, molecule.TheoreticalIsotopicProfile.Peaks.ToList(), terminalAmideIsExchangeable)
                        : PredictDeuteriumDistributionByBinomialExpansionForFragment((FragmentIon)molecule, model.PercentDeuteration, molecule.TheoreticalIsotopicProfile.Peaks.ToList());

                    var expMultiplier = new List<double>();
                    foreach(var index in model.Sample)
                    {
                        var measured = observedPeaks[index].Intensity;
                        // Observed index i is compared with predicted index i, assuming both lists
                        // start at the same isotope. Indices past the prediction count as 0.
                        var predictedValue = index < predicted.Count ? predicted[index].Intensity : 0;

                        // The factor maps measured intensity onto the predicted scale. The mean
                        // over the sample is used so the threshold applies in predicted units.
                        expMultiplier.Add(predictedValue / measured);
                    }

                    var multiplier = expMultiplier.Average();

                    // With gaps included, every predicted peak up to the last positive observed
                    // peak gets a pair. A missing peak pairs as 0 and can count as an outlier.
                    var pairs = PairPeaks(observedPeaks, predicted, includeGaps: true);

                    var multipliedMeasured = pairs.Select(pair => pair.Item1.Intensity * multiplier ).ToList();
                    var theoreticalIntensities = pairs.Select(pair => pair.Item2.Intensity).ToList();
                    var inliers = new List<int>();

                    for (int i = 0; i < pairs.Count; i++)
                    {
                        // Returned indices are positions in pairs, not in observedPeaks.
                        if (Math.Abs(multipliedMeasured[i] - theoreticalIntensities[i]) < threshold)
                        {
                            inliers.Add(i);
                        }
                    }

                    return inliers.ToArray();
                },
            };
            int[] inlierIndices;
            ransac.Compute(observedPeaks.Count, out inlierIndices);

            if (includeOutliersAsNull)
            {
                // Keeps the input length, with null in place of each rejected peak.
                return observedPeaks.Select((peak, i) => inlierIndices.Contains(i) ? peak : null).ToList();
            }
            else
            {
                return observedPeaks.Where((peak, i) => inlierIndices.Contains(i)).ToList();
            }
        }

        public static IList<MSPeak> AutoSelectPeaksMSAC(Molecule molecule, IList<MSPeak> observedPeaks, bool terminalAmideIsExchangeable, bool includeOutliersAsNull=false, int maxTrials = 1000, int minSamples = 3, double probability = 0.95, double errorThreshold = 5)
        {
            if (observedPeaks == null || observedPeaks.Count(peak => peak.Intensity > 0) <= minSamples)
            {
                return observedPeaks;
            }

            var sac = new GeneralizedSAC<RANSACDeuterationModel>()
            {
                Probability = probability,
                MinimumSubSampleSize = minSamples,
                MaxSubSamplingAttempts = 100,
                MinimumTrials = 100,
                MaxTrials = maxTrials,
                IsSampleDegenerate = (int[] sample) =>
                {
                    // A sample is rejected as degenerate when an interior peak, in m/z order, is
                    // lower than both end peaks, because a single binomial fitted to a dip is not
                    // trusted.
                    var subPoints = observedPeaks.Where((peak, i) => sample.Contains(i)).OrderBy(peak => peak.MZ).ToList();
                    if (subPoints.Count >= 3)
                    {
                        for (int i = 1; i < subPoints.Count - 1; i++)
                        {
                            var peak = subPoints[i];
                            if (peak.Intensity < subPoints.First().Intensity && peak.Intensity < subPoints.Last().Intensity)
                            {
                                return true;
                            }
                        }
                    }

                    return false;
                },
                FitModel = (int[] sample) =>
                {
                    var subPoints = observedPeaks.Where((peak, i) => sample.Contains(i)).ToList();
                    return new RANSACDeuterationModel(GetDeuterationFromDistribution(molecule, subPoints, terminalAmideIsExchangeable, 0.0001), Accord.Math.Vector.Copy(sample));
                },
                ModelLoss = (RANSACDeuterationModel model) =>
                {
                    var predicted = molecule is Peptide ?
                        PredictDeuteriumDistributionByBinomialExpansionForPeptide((Peptide)molecule, model.PercentDeuteration, molecule.TheoreticalIsotopicProfile.Peaks.ToList(), terminalAmideIsExchangeable)
                        : PredictDeuteriumDistributionByBinomialExpansionForFragment((FragmentIon)molecule, model.PercentDeuteration, molecule.TheoreticalIsotopicProfile.Peaks.ToList());

                    var expMultiplier = new List<double>();
                    foreach(var index in model.Sample)
                    {
                        var measured = observedPeaks[index].Intensity;
                        var predictedValue = index < predicted.Count ? predicted[index].Intensity : 0;

                        expMultiplier.Add(predictedValue / measured);
                    }

                    var multiplier = expMultiplier.Average();

                    var pairs = PairPeaks(observedPeaks, predicted, includeGaps: true);
                    var multipliedMeasured = pairs.Select(pair => pair.Item1.Intensity * multiplier).ToList();
                    var theoreticalIntensities = pairs.Select(pair => pair.Item2.Intensity).ToList();
                    double loss = 0;
                    var inliers = new List<int>();
                    for (int i = 0; i < pairs.Count; i++)
                    {
                        var theoretical = multipliedMeasured[i];
                        var measured = theoreticalIntensities[i];
                        var distance = Math.Abs(theoretical - measured);

                        // MSAC loss: each residual is capped at the threshold. Outliers cost a
                        // fixed amount, while inliers are scored by their size.
                        loss += Math.Min(distance, errorThreshold);

                        if (distance < errorThreshold)
                        {
                            inliers.Add(i);
                        }
                    }

                    return (inliers.ToArray(), loss);
                },
            };

            var finalModel = sac.Fit(observedPeaks.Count);
            // The loss is evaluated again only to recover the inlier set of the chosen model.
            var bestInliers = sac.ModelLoss.Invoke(finalModel);

            // With too few inliers the input is returned unchanged instead of a near-empty list.
            if (bestInliers.Item1.Length < minSamples)
            {
                return observedPeaks;
            }

            if (includeOutliersAsNull)
            {
                return observedPeaks.Select((peak, i) => bestInliers.Item1.Contains(i) ? peak : null).ToList();
            }
            else
            {
                return observedPeaks.Where((peak, i) => bestInliers.Item1.Contains(i)).ToList();
            }
        }

        public static IList<System.Tuple<MSPeak,MSPeak>> PairPeaks(IEnumerable<MSPeak> observedProfile, IEnumerable<MSPeak> expectedProfile, int numTrailingZeroes = 0, bool includeGaps = false)
        {
            var expectedPeaks = expectedProfile.ToList();
            var measuredPeaks = observedProfile.ToList();
            var orderedPoints = new List<Tuple<MSPeak, MSPeak>>();

            // The match window is 90% of the predicted isotope spacing, so a measured peak cannot
            // match two neighbouring predicted peaks. With a single predicted peak it falls back
            // to 0.9 m/z.
            double isotopicDistance = 0.9;
            if (expectedPeaks.Count > 1)
            {
                isotopicDistance = 0.9 * (expectedPeaks[1].MZ - expectedPeaks[0].MZ);
            }

            // Predicted peaks more than min(0.1, window) past the last positive measured peak
            // count as out of range. With no positive measured peak, endMZ is at most 0.1.
            double endMZ = (measuredPeaks.LastOrDefault(item => item.Intensity > 0)?.MZ ?? 0) + Math.Min(0.1, isotopicDistance);
            int numZeroesOutSideRange = 0;
            for (int i = 0; i < expectedPeaks.Count; i++)
            {
                var expectedPeak = expectedPeaks[i];
                // Min throws InvalidOperationException when measuredPeaks is empty.
                var minDistance = measuredPeaks.Min(peak => Math.Abs(peak.MZ - expectedPeak.MZ));
                // The nearest measured peak inside the window. On equal distances the earlier peak
                // in the list wins.
                var closestPeak = measuredPeaks.FirstOrDefault(peak => Math.Abs(Math.Abs(peak.MZ - expectedPeak.MZ) - minDistance) < 1e-8 && (Math.Abs(peak.MZ - expectedPeak.MZ) < isotopicDistance));

                if (expectedPeak.MZ > endMZ)
                {
                    if (numZeroesOutSideRange < numTrailingZeroes)
                    {
                        orderedPoints.Add(new Tuple<MSPeak, MSPeak>(closestPeak ?? new MSPeak(expectedPeak.MZ, 0, 0, 0, 0), expectedPeak));
                        numZeroesOutSideRange++;
                    }
                }
                else
                {
                    // In range, zero or unmatched peaks are dropped unless includeGaps pairs them
                    // with 0.
                    if (closestPeak != null && closestPeak.Intensity > 0)
                    {
                        orderedPoints.Add(new Tuple<MSPeak, MSPeak>(closestPeak, expectedPeak));
                    }
                    else if (includeGaps)
                    {
                        orderedPoints.Add(new Tuple<MSPeak, MSPeak>(new MSPeak(expectedPeak.MZ, 0, 0, 0, 0), expectedPeak));
                    }
                }
            }

            return orderedPoints;
        }
        
        /// <summary>
        /// Performs the grid search for a given int deuteration ratio.  Returns the best chi2 value.
        /// </summary>
        /// <param name="r"></param>
        /// <param name="firstProfile"></param>
        /// <param name="secondProfile"></param>
        /// <param name="observedPeaks"></param>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <param name="bestFirst"></param>
        /// <param name="bestSecond"></param>
        /// <param name="bestChi"></param>
        /// <param name="bestRatio"></param>
        internal static double SearchDoubleBinomialRatios(double r, IList<MSPeak> firstProfile, IList<MSPeak> secondProfile,
            IList<MSPeak> observedPeaks, double first, double second, ref double bestFirst, ref double bestSecond, ref double bestChi, ref double bestRatio)
        {
            double eval = EvaluateDoubleBinomialRatios(r, firstProfile, secondProfile, observedPeaks, first, second);

            // A score of exactly 0 is never accepted. With "<=", a later equal score replaces the
            // earlier best.
            if (eval > 0 && eval <= bestChi)
            {
                bestFirst = first;
                bestSecond = second;
                bestChi = eval;
                bestRatio = r;
            }

            return eval;
        }

        internal static double EvaluateDoubleBinomialRatios(double r, IList<MSPeak> firstProfile, IList<MSPeak> secondProfile, IList<MSPeak> observedPeaks, double first, double second)
        {
            var finalProfile = new List<MSPeak>();
            // Profiles are mixed index by index, weighting the first by r and the second by 1 - r.
            // When both have a peak at an index, the m/z is their average.
            for (int i = 0; i < Math.Max(firstProfile.Count, secondProfile.Count); i++)
            {
                var mzs = new List<double>();
                var firstIntensity = 0.0;
                if (i < firstProfile.Count)
                {
                    firstIntensity = firstProfile[i].Intensity;
                    mzs.Add(firstProfile[i].MZ);
                }
                var secondIntensity = 0.0;
                if (i < secondProfile.Count)
                {
                    secondIntensity = secondProfile[i].Intensity;
                    mzs.Add(secondProfile[i].MZ);
                }

                finalProfile.Add(new MSPeak(mzs.Average(), r * firstIntensity + (1 - r) * secondIntensity, 0, 0, 0));
            }

            // Ten trailing zero pairs penalize mixtures that predict mass beyond the last observed
            // peak.
            var fit = FitSumSquareDiff(observedPeaks, finalProfile, 10);
            return fit;
        }
    }
}
