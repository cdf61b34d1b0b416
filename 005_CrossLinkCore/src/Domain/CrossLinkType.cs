namespace CrossLink.Core.Domain
{
    /// <summary>
    /// How the linker joins a peptide pair (for CrossLinkPeptide) or a fragment pair (for
    /// CrossLinkFragment).
    /// </summary>
    public enum CrossLinkType
    {
        /// <summary>A peptide or fragment that carries no linker.</summary>
        Free,
        /// <summary>Two peptides joined by the linker.</summary>
        CrossLinked,
        /// <summary>Two peptides joined by the linker, plus a dead-end linker on one of them.</summary>
        CrossLinkedPlusDeadEnd,
        /// <summary>Both ends of the linker on the same peptide (loop link).</summary>
        SelfLinked,
        /// <summary>One end of the linker bound, the other hydrolysed (mono link).</summary>
        DeadEnd,
        /// <summary>A peptide carrying the remnant of a cleaved linker.</summary>
        CleavedCrossLink
    }

    public enum RunResultDecisionStatus
    {
        /// <summary>No decision made yet.</summary>
        Unknown,
        Accepted,
        Rejected,
        /// <summary>Rejected because no spectral key fragments were matched.</summary>
        RejectedWithoutSpectralKeyMatches,
        /// <summary>Left open while candidates of one group compete; the losers are dropped.</summary>
        Undecided
    }

    /// <summary>
    /// Fragment kinds kept in the reduction (linear peptide search) indexes.
    /// </summary>
    public enum ReductionIonType
    {
        A,
        B,
        C,
        X,
        Y,
        Z,
        Parent,
        ParentXLCleavedShort,
        ParentXLCleavedLong
    }

    public enum AssessmentFlagImpact
    {
        VeryPositive,
        Positive,
        Minor,
        Average,
        Major,
        Critical
    }

    /// <summary>
    /// The level at which spectrum matches are grouped when aggregated (and shared).
    /// </summary>
    public enum IntegrationTarget
    {
        None,
        /// <summary>Each run (state, run group and source).</summary>
        Run,
        /// <summary>Each run group.</summary>
        Run_Group,
        /// <summary>Each run group within each protein state.</summary>
        State_Run_Group,
        /// <summary>Each protein state.</summary>
        State_Group,
        /// <summary>All runs together.</summary>
        Dataset
    }
}
