/*
 * Holds the search settings with their defaults and turns them into the command-line options for
 * the MS-GF+ search. The engine appends ToArgsString to its search command and also reads
 * NumThreads to size its progress tracking.
 */
using System;
using System.Globalization;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Utility;

namespace MSGFPlus.Processing
{
    public class MSGFPlusParameters
    {
        /// <summary>
        /// Sent with "ppm" unless the option is Th, in which case it is sent with "Da".
        /// </summary>
        public MassTolerance PrecursorMassTolerance { get; set; } =
            new MassTolerance { Value = 20, Option = MassToleranceOption.PPM };

        /// <summary>
        /// Passed as-is inside quotes to -ti, so the text must already be in the form the jar
        /// expects.
        /// </summary>
        public string IsotopeErrorRange { get; set; } = "0,1";

        public int NumTolerableTermini { get; set; } = 2;

        /// <summary>
        /// Also sets the number of per-thread progress slots the engine tracks, so it should match
        /// the thread count in the search log.
        /// </summary>
        public int NumThreads { get; set; } = 1;

        public int MinPepLength { get; set; } = 6;

        public int MaxPepLength { get; set; } = 40;

        public int MinCharge { get; set; } = 2;

        public int MaxCharge { get; set; } = 3;

        public int NumMatchesPerSpec { get; set; } = 1;

        public bool OutputAdditionalFeatures { get; set; } = true;

        /// <summary>
        /// Sent to -tda as 1 or 0; this is separate from the DatabaseIndexOption that BuildSA
        /// receives.
        /// </summary>
        public bool SearchDecoyDataBase { get; set; } = true;

        /// <summary>
        /// These enums default to their 0 values when left unset: LowResLCQLTQ, Inherited,
        /// FullUnspecific and NoProtocol.
        /// </summary>
        public InstrumentID InstrumentID { get; set; }

        public FragmentMethodID FragmentMethodID { get; set; }

        public EnzymeID EnzymeID { get; set; }

        public ProtocolID ProtocolID { get; set; }

        /// <summary>
        /// Enums are sent as their integer values, so those values must match the jar's IDs.
        /// Tolerance is suffixed "Da" only for Th, otherwise "ppm", e.g. "-t 20ppm".
        /// </summary>
        public string ToArgsString()
        {
            // The invariant culture keeps a decimal tolerance such as 2.5 written with a dot
            // whatever the locale.
            var args = string.Format(
                "-t {0} -ti \"{1}\" -thread {2} -tda {3} -m {4} -inst {5} -e {6} -protocol {7} -ntt {8} -minLength {9} " +
                "-maxLength {10} -minCharge {11} -maxCharge {12} -n {13} -addFeatures {14}",
                PrecursorMassTolerance.Value.ToString(CultureInfo.InvariantCulture) + (PrecursorMassTolerance.Option == MassToleranceOption.Th ? "Da" : "ppm"),
                IsotopeErrorRange,
                NumThreads,
                Convert.ToInt32(SearchDecoyDataBase),
                (int)FragmentMethodID,
                (int)InstrumentID,
                (int)EnzymeID,
                (int)ProtocolID,
                NumTolerableTermini,
                MinPepLength,
                MaxPepLength,
                MinCharge,
                MaxCharge,
                NumMatchesPerSpec,
                Convert.ToInt32(OutputAdditionalFeatures));
            return args;
        }
    }
}
