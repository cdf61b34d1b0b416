/*
 * Extends SampleResult with the observed isotopic profile, spectrum, chromatogram and picked peaks
 * for one peptide or fragment in a sample. The KnownType attributes let the data-contract
 * serializer write and read the concrete types behind the interface-typed Spectrum and XIC members
 * and the peak lists.
 */
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Runtime.Serialization;
using ObriRia.Core.Utility;

namespace ObriRia.Core.Domain
{
    [DataContract(IsReference = true)]
    [KnownType(typeof(MassSpectrum))]
    [KnownType(typeof(IonChromatogram))]
    [KnownType(typeof(List<MSPeak>))]
    [KnownType(typeof(List<ChromatographicPeak>))]
    public class IsotopicSampleResult : SampleResult
    {
        public IsotopicSampleResult() : base()
        {
        }

        public IsotopicSampleResult(Peptide peptide, Sample sample) : base(peptide, sample)
        {
        }

        public IsotopicSampleResult(FragmentIon fragment, SampleResult parent, Sample sample) : base(fragment, parent, sample)
        {
        }

        [DataMember(Order = 1)]
        public virtual IsotopicProfile ObservedIsotopicProfile { get; set; }

        [DataMember(Order = 2)]
        public virtual IMassSpectrum Spectrum { get; set; }

        [DataMember(Order = 3)]
        public virtual IIonChromatogram XIC { get; set; }

        [DataMember(Order = 4)]
        public virtual IList<MSPeak> MSPeaks { get; set; }

        [DataMember(Order = 5)]
        public virtual IList<ChromatographicPeak> XICPeaks { get; set; }

        /// <summary>
        /// Adds up the Intensity of every peak in ObservedIsotopicProfile; an empty profile gives
        /// 0, and a null profile throws.
        /// </summary>
        public double SumOfIsotopicPeakIntensities
        {
            get
            {
                double sum = 0;
                foreach (var peak in ObservedIsotopicProfile.Peaks)
                {
                    sum += peak.Intensity;
                }
                return sum;
            }
        }
    }
}
