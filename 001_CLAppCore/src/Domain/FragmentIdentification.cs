using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;
using SelvaTor.Core.Utility;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;

namespace CLApp.Core.Domain
{
    /// <summary>
    /// A CL fragment identification
    /// </summary>
    [DataContract(IsReference = true)]
    public class FragmentIdentification : DerivableDataContractReferenceBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public FragmentIdentification(CLFragment fragment, MSPeak peak, double maxSpectrumIntensity, double minIntensityForCalculations, int numLabels)
        {
            // Fields are stored before the profile is built, but the profile only reads the
            // fragment argument, so it never depends on them.
            Peak = peak;
            Fragment = fragment;
            NumLabels = numLabels;
            MaxSpectrumIntensity = maxSpectrumIntensity;
            MinIntensityForCalculations = minIntensityForCalculations;

            // Get the theoretical isotope profile
            var theoreticalFragment = new FragmentIon
            {
                Number = fragment.Number,
                Type = fragment.Type,
                MonoIsotopicMass = fragment.MonoisotopicMass,
                Charge = fragment.Charge,
                Sequence = fragment.Sequence,

                // Also important for calculating the chemical formula
                ElementalModificationSites = fragment.ElementalModificationSites
            };

            // Keeps the profile from its maximum onward, cut off at 1 percent intensity; it is
            // computed once here and then serialized, so later edits to Fragment do not refresh
            // it.
            TheoreticalPeaks = PeptideUtility.GetIsotopicProfile(theoreticalFragment).GetIsotopesPastMaximumUpToPercentIntensityCutoff(1).ToList();
        }

        /// <summary>
        /// Gets or sets the peak
        /// </summary>
        [DataMember]
        public MSPeak Peak { get; private set; }

        /// <summary>
        /// Gets or sets the max spectrum intensity
        /// </summary>
        [DataMember]
        public double MaxSpectrumIntensity { get; private set; }

        /// <summary>
        /// Gets or sets the fragment
        /// </summary>
        [DataMember]
        public CLFragment Fragment { get; private set; }

        /// <summary>
        /// Gets or sets the number of labels expected for this fragment
        /// </summary>
        [DataMember]
        public int NumLabels { get; private set; }

        /// <summary>
        /// Gets or sets the theoretical peaks of the fragment
        /// </summary>
        [DataMember]
        public IList<MSPeak> TheoreticalPeaks { get; private set; }

        /// <summary>
        /// Gets or sets the min intensity for calculations.
        /// </summary>
        [DataMember]
        public double MinIntensityForCalculations { get; private set; }

        /// <summary>
        /// Gets or sets a flag indicating if this fragment is conditioned
        /// </summary>
        [DataMember]
        public bool IsConditioned { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating if the complement
        /// of this fragment is conditioned
        /// </summary>
        [DataMember]
        public bool HasConditionedComplement { get; set; }

        /// <summary>
        /// Gets the relative intensity
        /// </summary>
        public double RelativeIntensity
        {
            // A zero MaxSpectrumIntensity gives infinity or NaN here rather than an exception,
            // because this is double division.
            get { return Peak.Intensity / MaxSpectrumIntensity; }
        }

        /// <summary>
        /// Gets a flag indicating if this fragment
        /// is a forward ion or not.
        /// </summary>
        public bool IsForwardIon
        {
            // Forward and backward ions feed the separate forward and backward residue arrays of
            // the run results.
            get { return PeptideUtility.IsForwardIon(Fragment.Type); }
        }

        /// <summary>
        /// Gets the label
        /// </summary>
        public string Label
        {
            get
            {
                // Ion types not listed below leave both parts empty, so the label is just the
                // fragment number.
                var prefix = string.Empty;
                var other = string.Empty;
                switch (Fragment.Type)
                {
                    case IonType.A:
                        prefix = "a";
                        break;
                    case IonType.AMinusH2O:
                        prefix = "a";
                        other = "(-H2O)";
                        break;
                    case IonType.AMinusNH3:
                        prefix = "a";
                        other = "(-NH3)";
                        break;
                    case IonType.X:
                        prefix = "x";
                        break;
                    case IonType.XMinusH2O:
                        prefix = "x";
                        other = "(-H2O)";
                        break;
                    case IonType.XMinusNH3:
                        prefix = "x";
                        other = "(-NH3)";
                        break;
                    case IonType.B:
                        prefix = "b";
                        break;
                    case IonType.BMinusH2O:
                        prefix = "b";
                        other = "(-H2O)";
                        break;
                    case IonType.BMinusNH3:
                        prefix = "b";
                        other = "(-NH3)";
                        break;
                    case IonType.Y:
                        prefix = "y";
                        break;
                    case IonType.YMinusH2O:
                        prefix = "y";
                        other = "(-H2O)";
                        break;
                    case IonType.YMinusNH3:
                        prefix = "y";
                        other = "(-NH3)";
                        break;
                    case IonType.C:
                        prefix = "c";
                        break;
                    case IonType.CMinusH2O:
                        prefix = "c";
                        other = "(-H2O)";
                        break;
                    case IonType.CMinusNH3:
                        prefix = "c";
                        other = "(-NH3)";
                        break;
                    case IonType.Z:
                        prefix = "z";
                        break;
                    case IonType.ZMinusH2O:
                        prefix = "z";
                        other = "(-H2O)";
                        break;
                    case IonType.ZMinusNH3:
                        prefix = "z";
                        other = "(-NH3)";
                        break;
                    case IonType.Parent:
                        prefix = "Parent";
                        break;
                }

                // Only Reagent modifications count toward the label suffix; regular modifications
                // on the same fragment are ignored here.
                var reagents = Fragment.ElementalModificationSites.Select(item => item.Item2).Where(item => item is Reagent).ToList();

                if (reagents.Any())
                {
                    // Gives a form like "b5(-H2O)_2*Title" for two reagent sites, taking the title
                    // of the first reagent only, so mixed reagents show one name.
                    return prefix + Fragment.Number + other + "_" + reagents.Count + "*" + reagents.First().Title;
                }

                return prefix + Fragment.Number + other;
            }
        }

        /// <summary>
        /// Gets the fragment's hash as a string
        /// Note: Label alone is not distinguishing enough due to reagent modifications, thus include other
        /// fragment values in hash
        /// </summary>
        public string GetFragmentHash()
        {
            // Rounding the mass to 6 decimals keeps tiny floating point differences from changing
            // the hash. Only the count of modification sites is included, not which sites, so two
            // fragments that differ only in site placement hash the same.
            return CryptoUtility.Sha256(
                Fragment.Sequence
                + Fragment.Charge
                + Math.Round(Fragment.MonoisotopicMass, 6)
                + Fragment.Type
                + Fragment.Number
                + Fragment.ElementalModificationSites.Count);
        }

        /// <summary>
        /// Does a shallow clone.
        /// </summary>
        /// <returns>a shallow clone</returns>
        public FragmentIdentification ShallowClone()
        {
            // Runs the constructor again, so the theoretical peaks are recalculated, and the
            // conditioned flags go back to false.
            return new FragmentIdentification(Fragment, Peak, MaxSpectrumIntensity, MinIntensityForCalculations, NumLabels);
        }
    }
}
