using System;
using System.Collections.Generic;
using System.Linq;
using SelvaTor.Core;
using CLApp.Core.Domain;

namespace CLApp.Modules.Validation
{

    /// <summary>
    /// Wraps a residue labelling result for the validation module.
    /// </summary>
    public class ResidueLabellingResultWrapper : ViewModelBase
    {

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ResidueLabellingResultWrapper"/> class.
        /// </summary>
        public ResidueLabellingResultWrapper(string sequence, IList<double> forwardLabeling, IList<double> backwardLabeling, IList<double> averageLabeling, IList<FragmentIdentification> fragments)
        {
            // An empty sequence passes this check but fails at the Max calls below.
            if (sequence == null)
                throw new ArgumentException("RunResult cannot be null.", nameof(sequence));

            if (forwardLabeling == null)
                throw new ArgumentException("Forward labelling cannot be null.", nameof(forwardLabeling));

            if (backwardLabeling == null)
                throw new ArgumentException("Backward labelling cannot be null.", nameof(backwardLabeling));

            if (averageLabeling == null)
                throw new ArgumentException("Average residue labelling cannot be null.", nameof(averageLabeling));

            // All three labelling lists must have one entry per residue of the sequence, so index
            // i in each refers to the same residue. Only lengths are checked, not values.
            if (sequence.Length != forwardLabeling.Count || sequence.Length != backwardLabeling.Count || sequence.Length != averageLabeling.Count)
                throw new ArgumentException("Labeling collections do not match sequence length.");

            Sequence = sequence;
            ForwardLabeling = forwardLabeling;
            BackwardLabeling = backwardLabeling;
            AverageLabeling = averageLabeling;

            // Max throws InvalidOperationException on an empty sequence, because all lists are
            // then empty. The maximum spans both directions so forward and backward share one
            // scale, e.g. forward {0.2, 0.5} and backward {0.7, 0.1} give 0.7.
            MaxLabelling = forwardLabeling.Concat(backwardLabeling).Max();
            MaxAverageLabelling = averageLabeling.Max();

            // A null fragment list becomes an empty list, so callers can enumerate Fragments
            // without a null check.
            Fragments = fragments ?? new List<FragmentIdentification>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the protein sequence.
        /// </summary>
        public string Sequence { get; }

        /// <summary>
        /// Gets the forward labelling.
        /// </summary>
        public IList<double> ForwardLabeling { get; }

        /// <summary>
        /// Gets the backward labelling.
        /// </summary>
        public IList<double> BackwardLabeling { get; }

        /// <summary>
        /// Gets the average residue labelling.
        /// </summary>
        public IList<double> AverageLabeling { get; }

        /// <summary>
        /// Gets the list of fragments.
        /// </summary>
        public IList<FragmentIdentification> Fragments { get; }

        /// <summary>
        /// Gets the the max labelling value of the result.
        /// </summary>
        public double MaxLabelling { get; }

        /// <summary>
        /// Gets the the max average residue labelling value of the result.
        /// </summary>
        public double MaxAverageLabelling { get; }

        #endregion

    }
}
