/*
 * Holds one peptide-to-spectrum match and its search scores as a data contract with reference
 * tracking, so a peptide, run or protein result shared by several matches keeps one identity when
 * saved. The constructor fixes the peptide, charge, run and decoy flag, and search code fills the
 * scores through setters afterwards. The two collections are created on first read. LogScore and
 * MonoIsotopicMass are computed from the stored values each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SelvaTor.Core.Domain;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;

namespace Proteomics.Core.Domain
{
    /// <summary>
    /// One peptide matched to one fragment spectrum, with the search scores of that match.
    /// </summary>
    [DataContract(IsReference = true)]
    public class PeptideSpectrumMatch
    {
        /// <summary>
        /// Left null until Transitions is first read; a field that stays null, for example when the
        /// member is absent from serialized data, still reads as an empty list.
        /// </summary>
        private List<TransitionGroupMatch> _transitions;
        private Dictionary<string, double> _additionalScores;

        /// <summary>
        /// Peptide, Charge and IsDecoy can only be set here, while Run keeps a public setter so
        /// Result.Open can point a loaded match at the experiment's own run object.
        /// </summary>
        public PeptideSpectrumMatch(Peptide peptide, int charge, Run run, bool isDecoy)
        {
            Peptide = peptide;
            Charge = charge;
            Run = run;
            IsDecoy = isDecoy;
        }

        [DataMember(Order = 0)]
        public Peptide Peptide { get; private set; }

        [DataMember(Order = 1)]
        public int Charge { get; private set; }

        /// <summary>
        /// Replaced by Result.Open with the experiment's run that has the same sample file name, so
        /// loaded matches share run objects with the experiment.
        /// </summary>
        [DataMember(Order = 2)]
        public Run Run { get; set; }

        [DataMember(Order = 3)]
        public bool IsDecoy { get; private set; }

        [DataMember(Order = 4)]
        public double E { get; set; }

        [DataMember(Order = 5)]
        public double Q { get; set; }

        [DataMember(Order = 6)]
        public double RT { get; set; }

        [DataMember(Order = 7)]
        public int Scan { get; set; }

        [DataMember(Order = 8)]
        public double PPM { get; set; }

        [DataMember(Order = 9)]
        public double ExperimentalMass { get; set; }

        [DataMember(Order = 10)]
        public int FragmentHits { get; set; }

        [DataMember(Order = 11)]
        public int NumTheoreticalFragments { get; set; }

        [DataMember(Order = 12)]
        public int NumConflictingResults { get; set; }

        [DataMember(Order = 13)]
        public int NumPeaksInSpectrum { get; set; }

        [DataMember(Order = 14)]
        public int TotalNumberOfFragmentHits { get; set; }

        [DataMember(Order = 15)]
        public double TotalFragmentPPMError { get; set; }

        [DataMember(Order = 16)]
        public bool PeakInTopN { get; set; }

        [DataMember(Order = 17)]
        public MassTolerance FragmentMZTolerance { get; set; }

        /// <summary>
        /// NaN rather than 0 keeps "not computed" apart from a real zero; the peptide row passes
        /// the value through unchanged.
        /// </summary>
        [DataMember(Order = 18)]
        public double MS1FitPValue { get; set; } = double.NaN;

        [DataMember(Order = 19)]
        public double MS1Density { get; set; } = double.NaN;

        [DataMember(Order = 20)]
        public double MS1TotalIntensity { get; set; } = double.NaN;

        [DataMember(Order = 21)]
        public double MS2TotalIntensity { get; set; }

        /// <summary>
        /// Order 25 puts this member after ProteinResult (24) in the serialized data, although it
        /// is declared earlier in the class.
        /// </summary>
        [DataMember(Order = 25)]
        public double MS1ChiSquared { get; set; } = double.NaN;

        [DataMember(Order = 22)]
        public Dictionary<string, double> AdditionalScores
        {
            // The dictionary is created on first read, so callers can add scores without a null
            // check.
            get { return _additionalScores ?? (_additionalScores = new Dictionary<string, double>()); }
            private set { _additionalScores = value; }
        }

        [DataMember(Order = 23)]
        public List<TransitionGroupMatch> Transitions
        {
            get { return _transitions ?? (_transitions = new List<TransitionGroupMatch>()); }
            set { _transitions = value; }
        }

        [DataMember(Order = 24)]
        public ProteinResult ProteinResult { get; set; }

        /// <summary>
        /// -ln(E): E of 0.001 gives about 6.9.
        /// </summary>
        public double LogScore => -Math.Log(E);

        /// <summary>
        /// The peptide's m/z at this match's charge.
        /// </summary>
        public double MonoIsotopicMass => Peptide.Charge == Charge || Peptide.Charge == 0
            ? Peptide.MonoIsotopicMass
            : PeptideUtility.GetChargedMassFromDifferentCharge(Peptide.MonoIsotopicMass, Peptide.Charge, Charge);
    }
}
