/*
 * Turns fragment ion intensities of a labelled peptide into a per-residue labelling distribution.
 * CalculateJumperRatios builds, for each residue in ion order, the labelled share of fragments of
 * that length, averaged over one or more spectra. InterpolateMissingJumperRatios repairs that
 * cumulative curve so it never drops, using FillInMissingValues, GetMaxIndex and
 * InterpolateResidueLabelling. CalculateJumperLabelling then takes successive differences, and
 * ApplySpecialLabellingRules moves labelling off residues the reagent cannot bind. The three
 * static counters are shared by all callers and are only ever incremented atomically.
 */
using CLApp.Core.Domain;
using CLApp.Processing.Data;
using SelvaTor.Core.Utility;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CLApp.Processing.Utility
{
    internal static class FragmentLabellingHelper
    {
        #region Fields

        /// <summary>
        /// Counts anchors accepted by InterpolateMissingJumperRatios; nothing in this class resets
        /// it.
        /// </summary>
        public static int _accepted;
        /// <summary>
        /// Counts slots that held NaN and were filled by FillInMissingValues.
        /// </summary>
        public static int _nanInterpolated;
        /// <summary>
        /// Counts slots that held a real value that FillInMissingValues overwrote with an
        /// interpolated one.
        /// </summary>
        public static int _lowerInterpolated;

        #endregion

        #region Internal Methods

        /// <summary>
        /// Spreads totalLabelling evenly over the bindable residues in the gap between the last
        /// known forward value and the first known backward value. Both arrays are indexed by
        /// sequence position and are changed in place. Non-bindable residues in the gap are set to
        /// 0 in both arrays.
        /// </summary>
        internal static Tuple<double[], double[]> ApplyFilledInLabelling(Reagent reagent,
            string sequence, double totalLabelling, double[] forwardLabelling, double[] backwardLabelling)
        {
            // After the scan, pos is the highest index with a forward value and rev is the lowest
            // index with a backward value. A value of -1 means none was found, so a gap with no
            // forward values starts at index 0.
            int pos = -1;
            int rev = -1;
            for (int i = 0; i < sequence.Length; i++)
            {
                if (!double.IsNaN(forwardLabelling[i]))
                    pos = i;
                if (!double.IsNaN(backwardLabelling[sequence.Length - i - 1]))
                    rev = sequence.Length - i - 1;
            }

            // With no backward values at all, the gap runs through the last residue.
            if (rev == -1)
                rev = sequence.Length;

            // A gap exists only when at least one index lies strictly between pos and rev.
            // Example: length 6, forward known at 0 and 1, backward known at 4 and 5, so pos=1,
            // rev=4 and residues 2 and 3 form the gap.
            if (pos >= -1 && rev >= 0 && rev - pos > 1)
            {
                var fillin = new List<int>();
                for (int i = pos + 1; i < rev; i++)
                {
                    // The reagent must be an AminoAcidModificationRule, or the cast throws
                    // InvalidCastException.
                    if (((AminoAcidModificationRule)reagent).Sites.Contains(sequence[i]))
                    {
                        fillin.Add(i);
                    }
                    else
                    {
                        forwardLabelling[i] = 0.0;
                        backwardLabelling[i] = 0.0;
                    }
                }

                if (fillin.Any())
                {
                    // Continuing the example, if residues 2 and 3 are both sites and
                    // totalLabelling is 0.3, each gets 0.15 in both arrays.
                    var fillinValue = totalLabelling / fillin.Count;
                    foreach (var index in fillin)
                    {
                        forwardLabelling[index] = fillinValue;
                        backwardLabelling[index] = fillinValue;
                    }
                }
            }

            // The tuple holds the same array instances that were passed in, not copies.
            return new Tuple<double[], double[]>(forwardLabelling, backwardLabelling);
        }

        /// <summary>
        /// Maps an ion-order index to a sequence index. For reverse ions with length 5, aaIndex 0
        /// maps to residue 4.
        /// </summary>
        internal static bool IsBindableResidue(int aaIndex, Reagent reagent, string peptideSequence, bool isForwardIon)
        {
            return IsBindableResidue(isForwardIon ? aaIndex : peptideSequence.Length - aaIndex - 1, reagent, peptideSequence);
        }

        internal static bool IsBindableResidue(int aaIndex, Reagent reagent, string peptideSequence)
        {
            // Returns whether the residue letter is one of the rule's sites. Any reagent that is
            // not an AminoAcidModificationRule makes this throw.
            return ((AminoAcidModificationRule)reagent).Sites.Contains(peptideSequence[aaIndex]);
        }

        /// <summary>
        /// DEPRECATED see CalculateJumperRatios + CalculateJumperLabelling
        /// </summary>
        [Obsolete("This method (old version of algorithm) is no longer used. Use CalculateJumperRatios + InterpolateMissingJumperRatios + CalculateJumperLabelling + ApplySpecialLabellingRules instead.")]
        internal static double[] CalculateResidueDistribution(ProteinStateReagentPair stateReagentPair, CleaveSiteType cleaveSiteType,
            string peptideSequence, bool isForwardIon, bool isDigestionBeforeLabelling, double labellingFraction,
            IDictionary<Tuple<int, bool>, Tuple<IList<FragmentIdentification>, IList<FragmentIdentification>>> data)
        {
            //step 1: Calculate raw residue labelling and take into account modification binding restrictions (see special rule 3) and digestion before labelling experiment restrictions (see special rules 1, and 2)
            int length = peptideSequence.Length;

            var rawResidueLabelling = new double[length];
            var residueIntensity = new double[length];

            for (int i = 0; i < length; i++)
            {
                rawResidueLabelling[i] = double.NaN;
                residueIntensity[i] = double.NaN;
            }

            // lastIndex marks the most recent bindable residue in ion order. The fragments
            // gathered since then are credited to that residue when the next bindable residue or
            // the end is reached.
            var lastIndex = -1;
            var unlabelledFragments = new List<FragmentIdentification>();
            var labelledFragments = new List<FragmentIdentification>();

            for (int i = 0; i < length; i++)
            {
                // Reaching a bindable residue closes the previous segment, so the labelling seen
                // in fragments between two sites is charged to the earlier site.
                if (IsBindableResidue(i, stateReagentPair.Reagent, peptideSequence, isForwardIon))
                {
                    if (lastIndex > -1)
                    {
                        if (unlabelledFragments.Any() || labelledFragments.Any())
                        {
                            var unlabelled = unlabelledFragments.Sum(item => (item.Peak.Intensity / item.MaxSpectrumIntensity));
                            var labelled = labelledFragments.Sum(item => (item.Peak.Intensity / item.MaxSpectrumIntensity));

                            // If both sums are 0 the division gives NaN, and the residue counts as
                            // unmeasured.
                            rawResidueLabelling[lastIndex] = labelled / (unlabelled + labelled);

                        }
                    }

                    unlabelledFragments.Clear();
                    labelledFragments.Clear();
                    lastIndex = i;
                }

                // Fragment i+1 holds the first i+1 residues in ion order. Only labelled fragments
                // whose sequence contains a site of one of their modifications are counted.
                var fragment = new Tuple<int, bool>(i + 1, isForwardIon);
                Tuple<IList<FragmentIdentification>, IList<FragmentIdentification>> data2;
                if (data.TryGetValue(fragment, out data2))
                {
                    unlabelledFragments.AddRange(data2.Item1);
                    labelledFragments.AddRange(data2.Item2.Where(item => IsValidLabelledFragment(item)));
                }
            }

            // Closes the final segment, which runs from the last bindable residue to the end of
            // the peptide.
            if (lastIndex > -1 && (unlabelledFragments.Any() || labelledFragments.Any()))
            {
                var unlabelled = unlabelledFragments.Sum(item => (item.Peak.Intensity / item.MaxSpectrumIntensity));
                var labelled = labelledFragments.Sum(item => (item.Peak.Intensity / item.MaxSpectrumIntensity));

                rawResidueLabelling[lastIndex] = labelled / (unlabelled + labelled);
            }

            //step 2: Correct for 0% labelling to residue intensity values (jumper intensity)
            var last = 0.0;
            // Collects bindable residues without a measured value, so the next measured increase
            // can be shared among them.
            var sameValues = new List<int>();
            for (int i = 0; i < length; i++)
            {
                if (IsBindableResidue(i, stateReagentPair.Reagent, peptideSequence, isForwardIon))
                {
                    if (double.IsNaN(rawResidueLabelling[i]))
                    {
                        residueIntensity[i] = double.NaN;

                        if (IsBindableResidue(i, stateReagentPair.Reagent, peptideSequence, isForwardIon))
                            sameValues.Add(i);
                    }
                    else
                    {
                        // The raw values are cumulative, so the step from the previous measured
                        // value is this residue's share. Example: raw 0.2 at residue 0, NaN at 2
                        // and 0.6 at 4 give 0.2 for residue 0, then 0.4 split as 0.2 to each of
                        // residues 2 and 4 (fraction 1). A fall in raw value is clamped to 0.
                        var newValue = labellingFraction * Math.Max(rawResidueLabelling[i] - last, 0);
                        if (!sameValues.Any())
                        {
                            if (IsBindableResidue(i, stateReagentPair.Reagent, peptideSequence, isForwardIon))
                                residueIntensity[i] = newValue;

                        }
                        else
                        {
                            if (IsBindableResidue(i, stateReagentPair.Reagent, peptideSequence, isForwardIon))
                                sameValues.Add(i);

                            foreach (var index in sameValues)
                            {
                                residueIntensity[index] = newValue / sameValues.Count;
                            }
                            // Residues left in sameValues after the last measured value stay NaN.
                            sameValues = new List<int>();
                        }
                        last = rawResidueLabelling[i];
                    }
                }
            }

            //Ensure that either the first or the last residue are 0 after the correction step if digestion was after labelling and no enzym was 'Unspecific'
            if (!isDigestionBeforeLabelling)
            {
                // && binds tighter than ||, so this zeroes ion-order position 0 for a reverse
                // series with a post-site cleaver, or for a forward series with a pre-site
                // cleaver.
                if (!isForwardIon && cleaveSiteType == CleaveSiteType.PostSiteCleaver || isForwardIon && cleaveSiteType == CleaveSiteType.PreSiteCleaver)
                    residueIntensity[0] = 0.0;
            }

            //step 3: correct accordingly to join fragment peptide labelling
            var values = residueIntensity.Where(val => !double.IsNaN(val)).ToList();
            // Rescales the non-NaN values so they sum to labellingFraction. Example: 0.2, 0.2 and
            // 0.2 with a fraction of 0.5 each become 0.1667. When the sum is 0 or below, nothing
            // is changed.
            if (values.Any())
            {
                var sumValues = values.Sum();
                if (sumValues > 0)
                {
                    for (int i = 0; i < residueIntensity.Length; i++)
                    {
                        if (!double.IsNaN(residueIntensity[i]))
                            residueIntensity[i] = (labellingFraction * residueIntensity[i]) / sumValues;
                    }
                }
            }

            //step 4: Reverse back for reverse fragments
            return !isForwardIon ? residueIntensity.Reverse().ToArray() : residueIntensity;
        }


        /// <summary>
        /// Single-spectrum convenience form. Returns ratios, hasNormal and hasConditioned, and
        /// drops the standard deviations.
        /// </summary>
        internal static Tuple<double[], bool[], bool[]> CalculateJumperRatios(FragmentLabellingData data, double significantSignalToNoiseRatio, CleaveSiteType cleaveSiteType,
            bool isDigestionBeforeLabelling, bool isForwardIonSeries, bool isEnzymeUnspecific)
        {
            var result = CalculateJumperRatios(new List<FragmentLabellingData> { data }, significantSignalToNoiseRatio, cleaveSiteType,
                isDigestionBeforeLabelling, isForwardIonSeries, isEnzymeUnspecific);
            return new Tuple<double[], bool[], bool[]>(result.Item1, result.Item3, result.Item4);
        }

        /// <summary>
        /// Returns, per residue in ion order, the mean labelled share of fragments of length
        /// aaIndex+1 over all sets, plus its standard deviation and flags showing whether normal or
        /// conditioned ratios were found. Throws on empty input or when sets differ in sequence.
        /// </summary>
        internal static Tuple<double[], double[], bool[], bool[]> CalculateJumperRatios(IList<FragmentLabellingData> data, double significantSignalToNoiseRatio, CleaveSiteType cleaveSiteType,
           bool isDigestionBeforeLabelling, bool isForwardIonSeries, bool isEnzymeUnspecific)
        {
            if (data == null || !data.Any())
                throw new ArgumentException("Insufficient data. At least one set of fragment data is required.", nameof(data));

            if (!data.All(item => item.PeptideSequence == data[0].PeptideSequence))
                throw new ArgumentException("Mismatch in data. Not all fragment sets represent the same peptide sequence.", nameof(data));

            int length = data[0].PeptideSequence.Length;

            //step 1: Calculate raw residue labelling and take into account modification binding restrictions (see special rule 1)  and digestion before labelling
            //        experiment restrictions (see special rules 2 and 3)
            IList<int> digestionRestrictedFragNumbers = GetDigestionRestrictedFragNumbers(length, isDigestionBeforeLabelling, cleaveSiteType, isForwardIonSeries);

            // The full-length position is fixed at 1.0 and never computed, because the ratios are
            // cumulative.
            var jumperRatios = new double[length];
            jumperRatios[length - 1] = 1.0;

            var startIndex = 0;
            var endIndex = length - 2;
            // When digestion followed labelling with a specific enzyme, one end is also fixed (0.0
            // at the start or 1.0 at the next-to-last position) and left out of the loop. Fixed
            // positions keep a standard deviation of 0 and both flags false.
            if (!isDigestionBeforeLabelling && !isEnzymeUnspecific)
            {
                if (cleaveSiteType == CleaveSiteType.PostSiteCleaver)
                {
                    if (isForwardIonSeries)
                    {
                        jumperRatios[length - 2] = 1.0;
                        endIndex = length - 3;
                    }
                    else
                    {
                        jumperRatios[0] = 0.0;
                        startIndex = 1;
                    }
                }
                else if (cleaveSiteType == CleaveSiteType.PreSiteCleaver)
                {
                    if (isForwardIonSeries)
                    {
                        jumperRatios[0] = 0.0;
                        startIndex = 1;
                    }
                    else
                    {
                        jumperRatios[length - 2] = 1.0;
                        endIndex = length - 3;
                    }
                }
            }

            var jumperRatiosStdDevs = new double[length];
            var hasConditioned = new bool[length];
            var hasNormal = new bool[length];

            for (int aaIndex = startIndex; aaIndex <= endIndex; aaIndex++)
            {
                var ratios = new List<Tuple<double, bool, bool>>();
                foreach (var set in data)
                {
                    // Fragment numbers are 1-based: residue index 0 is the one-residue fragment.
                    var fragNumber = aaIndex + 1;
                    var unlabelled = set.GetUnlabelledFragments(fragNumber);
                    var labelled = set.GetLabelledFragments(fragNumber);

                    // Clears flags left by earlier calls so that only this pass decides which
                    // fragments have a conditioned complement.
                    foreach (var fragment in unlabelled.Union(labelled))
                    {
                        fragment.HasConditionedComplement = false;
                    }

                    // NaN marks "no fragments of this kind", which is different from a summed
                    // intensity of 0.
                    var unlabelledIntensity = unlabelled.Any() ? unlabelled.Sum(item => item.RelativeIntensity) : double.NaN;
                    var labelledIntensity = labelled.Any() ? labelled.Sum(item => item.RelativeIntensity) : double.NaN;

                    // Significant means a signal-to-noise ratio strictly above the threshold.
                    var significantUnlabelledFragments = unlabelled.Where(frag => frag.Peak.SignalToNoise > significantSignalToNoiseRatio).ToList();
                    var significantLabelledFragments = labelled.Where(frag => frag.Peak.SignalToNoise > significantSignalToNoiseRatio).ToList();

                    if (significantUnlabelledFragments.Any())
                    {
                        var significantUnlabelledIntensity = significantUnlabelledFragments.Sum(item => item.RelativeIntensity);
                    }

                    if (significantLabelledFragments.Any())
                    {
                        var significantLabelledIntensity = significantLabelledFragments.Sum(item => item.RelativeIntensity);
                    }

                    var ratio = double.NaN;
                    var isNormal = false;
                    var isConditioned = false;

                    //both are available, normal way to calculate jumper ratio
                    if (!double.IsNaN(unlabelledIntensity) && !double.IsNaN(labelledIntensity))
                    {
                        ratio = CalculateLabellingRatio(unlabelledIntensity, labelledIntensity);
                        isNormal = true;

                        //no labelled fragment, use unlabelled alone
                    }
                    else if (!double.IsNaN(unlabelledIntensity))
                    {
                        // With only unlabelled peaks, the labelled side is replaced by the average
                        // detection floor (MinIntensityForCalculations over MaxSpectrumIntensity)
                        // of significant peaks. Example: unlabelled 0.3 with a floor of 0.05 gives
                        // 0.05/0.35, about 0.143. Without significant peaks the ratio stays NaN.
                        var conditionedLabelledIntensity = significantUnlabelledFragments.Any() ? significantUnlabelledFragments.Average(frag => frag.MinIntensityForCalculations / frag.MaxSpectrumIntensity) : double.NaN;
                        if (!double.IsNaN(conditionedLabelledIntensity))
                        {
                            ratio = CalculateLabellingRatio(unlabelledIntensity, conditionedLabelledIntensity);
                            isConditioned = true;
                        }
                        //if the fragment index is inside the restrictions, we won't be able to use the larger fragments to calculate the labelling ratio for this residue
                        //unless in an enzyme unspecific scenario.
                        if (!digestionRestrictedFragNumbers.Contains(fragNumber))
                        {
                            foreach (var item in significantUnlabelledFragments)
                            {
                                item.HasConditionedComplement = true;
                            }
                        }

                        //no unlabelled fragment, use labelled alone
                    }
                    else if (!double.IsNaN(labelledIntensity))
                    {
                        // Mirror case: the detection floor of significant labelled peaks stands in
                        // for the missing unlabelled intensity.
                        var conditionedUnlabelledIntensity = significantLabelledFragments.Any() ? significantLabelledFragments.Average(frag => frag.MinIntensityForCalculations / frag.MaxSpectrumIntensity) : double.NaN;
                        if (!double.IsNaN(conditionedUnlabelledIntensity))
                        {
                            ratio = CalculateLabellingRatio(conditionedUnlabelledIntensity, labelledIntensity);
                            isConditioned = true;
                        }
                        //if the fragment index is inside the restrictions, we won't be able to use the larger fragments to calculate the labelling ratio for this residue
                        //unless in an enzyme unspecific scenario.
                        if (!digestionRestrictedFragNumbers.Contains(fragNumber))
                        {
                            foreach (var item in significantLabelledFragments)
                            {
                                item.HasConditionedComplement = true;
                            }
                        }
                    }

                    ratios.Add(new Tuple<double, bool, bool>(ratio, isNormal, isConditioned));
                }

                // Normal ratios win: if any set has one, only normal ratios are averaged, and
                // conditioned ratios are used only when no set had a normal ratio.
                var hasNormalRatios = ratios.Any(item => item.Item2);

                var considerRatios = new List<double>();
                foreach (var item in ratios)
                {
                    if (!double.IsNaN(item.Item1))
                    {
                        //we only consider conditioned ratios if there were no normal ratios in any of the spectra
                        if (hasNormalRatios)
                        {
                            if (item.Item2)
                                considerRatios.Add(item.Item1);
                        }
                        else
                        {
                            considerRatios.Add(item.Item1);
                        }
                    }
                }

                // hasConditioned is set if any set produced a conditioned ratio, even when normal
                // ratios made it excluded from the average.
                hasNormal[aaIndex] = ratios.Any(item => item.Item2);
                hasConditioned[aaIndex] = ratios.Any(item => item.Item3);

                // considerRatios can be empty when every set gave NaN; the result then depends on
                // MathUtility.
                jumperRatios[aaIndex] = MathUtility.GetAverage(considerRatios);
                jumperRatiosStdDevs[aaIndex] = MathUtility.GetStandardDeviation(considerRatios);
            }
            return new Tuple<double[], double[], bool[], bool[]>(jumperRatios, jumperRatiosStdDevs, hasNormal, hasConditioned);
        }

        /// <summary>
        /// Returns the 1-based fragment number at the cleaved end when digestion followed
        /// labelling: 1 for forward ions with a pre-site cleaver or reverse ions with a post-site
        /// cleaver, and the full length in the other two cases. Returns an empty list otherwise.
        /// </summary>
        internal static IList<int> GetDigestionRestrictedFragNumbers(int length, bool isDigestionBeforeLabelling, CleaveSiteType cleaveSiteType, bool isForwardIon)
        {
            if (!isDigestionBeforeLabelling)
            {
                if (cleaveSiteType == CleaveSiteType.PreSiteCleaver)
                    return new List<int> { isForwardIon ? 1 : length };
                else if (cleaveSiteType == CleaveSiteType.PostSiteCleaver)
                    return new List<int> { isForwardIon ? length : 1 };
            }
            return new List<int> { };
        }

        /// <summary>
        /// Returns a copy of the cumulative ratios, forced to be non-decreasing, plus flags for the
        /// slots that were replaced. Empty input throws from Last(). The last element is always
        /// kept as the top anchor.
        /// </summary>
        internal static Tuple<double[], bool[]> InterpolateMissingJumperRatios(double[] rawRatios, double threshold = 0.0)
        {
            var data = new double[rawRatios.Length];
            var wasFilledIn = new bool[rawRatios.Length];

            for (int i = 0; i < rawRatios.Length; i++)
            {
                data[i] = rawRatios[i];
                wasFilledIn[i] = false;
            }


            //Interpolate jumper ratios for missing values.
            var last = data.Last();
            // endIndex is the nearest accepted anchor above the current position, and values are
            // interpolated toward it.
            var endIndex = data.Length - 1;
            var interpolate = new List<int>();
            // Walks downward from the next-to-last position, queueing NaN slots until a valid
            // lower anchor is found.
            for (int i = data.Length - 2; i >= 0; i--)
            {
                if (double.IsNaN(data[i]))
                {
                    interpolate.Add(i);
                    wasFilledIn[i] = true;
                }
                else
                {
                    // A value is accepted only if no earlier value is larger, since ties resolve
                    // to the later index. Example: [0.1, NaN, 0.5, 0.3, 1.0] rejects 0.3 and
                    // accepts 0.5, giving index 3 the value 0.75. It then accepts 0.1 and gives
                    // index 1 the value 0.3.
                    if (GetMaxIndex(data, 0, i) == i)
                    {
                        FillInMissingValues(data, i, endIndex, interpolate, threshold);
                        Interlocked.Increment(ref _accepted);

                        last = data[i];
                        endIndex = i;
                        interpolate.Clear();
                    }
                    else
                    {
                        // A value below some earlier value would make the curve drop, so it is
                        // treated like a missing value and replaced.
                        interpolate.Add(i);
                        wasFilledIn[i] = true;
                    }
                }
            }

            // Slots left below the lowest anchor are interpolated up from a virtual point at index
            // -1 with value 0.
            if (interpolate.Any())
                FillInMissingValues(data, -1, endIndex, interpolate, threshold);

            return new Tuple<double[], bool[]>(data, wasFilledIn);
        }

        /// <summary>
        /// Linearly fills the queued indexes between the anchors startIndex and endIndex. A
        /// startIndex of -1 stands for a virtual origin with value 0. Throws if startIndex exceeds
        /// endIndex.
        /// </summary>
        internal static void FillInMissingValues(double[] data, int startIndex, int endIndex, IEnumerable<int> interpolationIndexes, double threshold = 0.0)
        {
            if (startIndex > endIndex)
                throw new ArgumentException($"Invalid index: startIndex must be smaller than endIndex.", nameof(startIndex));

            var y0 = startIndex >= 0 ? data[startIndex] : 0;
            var y1 = endIndex >= 0 ? data[endIndex] : 0;

            var adjustedStartIndex = startIndex;
            var currentMax = y0;
            // Scans queued slots in ascending order. Each real value within threshold of the
            // running maximum extends a plateau and raises currentMax. The first value outside the
            // threshold stops the scan, while NaN slots are passed over. With the default
            // threshold of 0, only exact equals extend the plateau.
            foreach (var index in interpolationIndexes.OrderBy(index => index))
            {
                if (!double.IsNaN(data[index]))
                {
                    if (!(Math.Abs(data[index] - currentMax) <= threshold))
                        break;

                    adjustedStartIndex = index;
                    currentMax = Math.Max(data[index], currentMax);
                }
            }

            // Slots above the plateau are interpolated from (adjustedStartIndex, currentMax) to
            // (endIndex, y1), and the counters record whether each slot held a value.
            foreach (var index in interpolationIndexes.Where(index => index > adjustedStartIndex))
            {
                if (!double.IsNaN(data[index]))
                    Interlocked.Increment(ref _lowerInterpolated);
                else
                    Interlocked.Increment(ref _nanInterpolated);

                data[index] = InterpolateResidueLabelling(index, adjustedStartIndex, endIndex, currentMax, y1);
            }

            //fill in smaller values
            if (adjustedStartIndex > startIndex)
            {
                // The plateau, the start anchor included, is levelled to currentMax. Example:
                // anchor 0.5 at index 2 with 0.52 queued at 3 and threshold 0.05 sets both to
                // 0.52.
                for (int i = startIndex; i <= adjustedStartIndex; i++)
                {
                    // Index 0 and the virtual index -1 are never overwritten here.
                    if (i <= 0)
                        continue;

                    data[i] = currentMax;
                }
            }
        }

        /// <summary>
        /// Converts cumulative ratios into per-residue amounts by taking successive differences
        /// scaled by peptideLabelling. Example: [0.1, 0.3, 0.5, 0.75, 1.0] with 0.4 gives [0.04,
        /// 0.08, 0.08, 0.1, 0.1], which sums to 0.4. A NaN ratio spoils its own entry and the next
        /// one.
        /// </summary>
        internal static double[] CalculateJumperLabelling(double[] ratios, double peptideLabelling)
        {
            var data = new double[ratios.Length];

            var last = 0.0;
            for (int i = 0; i < ratios.Length; i++)
            {
                data[i] = peptideLabelling * (ratios[i] - last);
                last = ratios[i];
            }
            return data;
        }

        /// <summary>
        /// Returns a copy in which each non-bindable residue's labelling is added to the nearest
        /// bindable residue before it, and the non-bindable residue is set to 0. Indexes are
        /// sequence positions. Example: bindable 0 with non-bindable 1 and 2, and labels [0.1,
        /// 0.05, 0.02], gives [0.17, 0, 0].
        /// </summary>
        internal static double[] ApplySpecialLabellingRules(double[] residueLabelling, string peptideSequence, Reagent reagent)
        {
            var data = new double[residueLabelling.Length];
            for (int i = 0; i < residueLabelling.Length; i++)
            {
                data[i] = residueLabelling[i];
            }

            //Apply special rule #3
            var notBindableResIndexes = new List<int>();
            // Uses the sequence-order overload, so residueLabelling must already be in sequence
            // order, not ion order.
            for (var residueIndex = 0; residueIndex <= residueLabelling.Length - 1; residueIndex++)
            {
                if (!IsBindableResidue(residueIndex, reagent, peptideSequence))
                    notBindableResIndexes.Add(residueIndex);
            }

            if (notBindableResIndexes.Any())
            {
                notBindableResIndexes.Sort();
                var lastBindableResidueIndex = -1;
                for (var residueIndex = 0; residueIndex <= residueLabelling.Length - 1; residueIndex++)
                {
                    if (notBindableResIndexes.Contains(residueIndex))
                    {
                        // The added amount comes from the original input, not from data, so
                        // consecutive non-bindable residues each add only their own value.
                        if (lastBindableResidueIndex >= 0)
                            data[lastBindableResidueIndex] += residueLabelling[residueIndex];

                        // Non-bindable residues before the first bindable one are zeroed, and
                        // their labelling is not moved anywhere.
                        data[residueIndex] = 0;
                    }
                    else
                    {
                        lastBindableResidueIndex = residueIndex;
                    }
                }
            }
            return data;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns the last index in the inclusive range holding the largest non-NaN value,
        /// counting only values of 0 or more. Returns -1 if no value qualifies.
        /// </summary>
        internal static int GetMaxIndex(double[] array, int startIndex, int endIndex, double threshold = 0.0)
        {
            var max = 0.0;
            var maxIndex = -1;
            for (int i = startIndex; i <= endIndex; i++)
            {
                if (!double.IsNaN(array[i]) && array[i] >= max)
                {
                    maxIndex = i;
                    max = array[i];
                }
            }
            return maxIndex;
        }

        /// <summary>
        /// Straight-line value at x between (x0, y0) and (x1, y1). Example: x=3, x0=2, x1=4,
        /// y0=0.5, y1=1.0 gives 0.75. When both ends coincide, it returns the mean of y0 and y1.
        /// </summary>
        internal static double InterpolateResidueLabelling(double x, double x0, double x1, double y0, double y1)
        {
            if (x1 - x0 == 0.0)
                return (y0 + y1) / 2.0;
            return y0 + ((x - x0) * (y1 - y0) / (x1 - x0));
        }

        /// <summary>
        /// Labelled share of the total. It is NaN when both intensities are 0.
        /// </summary>
        internal static double CalculateLabellingRatio(double unlabelledIntensity, double labelledIntensity)
        {
            return labelledIntensity / (unlabelledIntensity + labelledIntensity);
        }

        /// <summary>
        /// Sums the relative intensities of fragments at or above the signal-to-noise threshold,
        /// which is inclusive, unlike the strict test in CalculateJumperRatios. Returns NaN when no
        /// fragment qualifies.
        /// </summary>
        internal static double GetConditionedIntensity(IEnumerable<FragmentIdentification> fragments, double significantSignalToNoiseRatio)
        {
            var result = double.NaN;
            foreach (var frag in fragments)
            {
                if (frag.Peak.SignalToNoise >= significantSignalToNoiseRatio)
                {
                    if (double.IsNaN(result))
                        result = 0.0;

                    result += frag.RelativeIntensity;
                }
            }
            return result;
        }

        /// <summary>
        /// True when at least one of the fragment's modification rules has a site residue that
        /// occurs anywhere in the fragment's own sequence. Each rule must be an
        /// AminoAcidModificationRule.
        /// </summary>
        internal static bool IsValidLabelledFragment(FragmentIdentification fragment)
        {
            var total = 0;
            foreach (var item in fragment.Fragment.ElementalModificationSites)
            {
                if (((AminoAcidModificationRule)item.Item2).Sites.Intersect(fragment.Fragment.Sequence).Any())
                    total++;
            }
            return total > 0;
        }
        #endregion
    }
}
