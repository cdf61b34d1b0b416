using System.Runtime.Serialization;
using SelvaTor.Core.Serialization;

namespace SelvaTor.Core.Domain
{
    /// <summary>
    /// Masses of a charged species.
    /// </summary>
    public interface IMonoIsotopicMass
    {
        double MonoIsotopicMass { get; }
        int Charge { get; }
    }

    /// <summary>
    /// An isotopic feature found in a spectrum: the expected and observed peaks and its scores.
    /// </summary>
    public interface ISpectralFeature : IMonoIsotopicMass
    {
        double Score { get; set; }
        double FitScore { get; set; }
        double ScaledIntensity { get; set; }
        double OERatio { get; set; }
        double Intensity { get; set; }
        System.Collections.Generic.List<MSPeak> Expected { get; set; }
        System.Collections.Generic.List<MSPeak> Observed { get; set; }
        int OriginComplexity { get; }
    }

    /// <summary>
    /// Base of every charged species with a mass (peptides, fragment ions, ...). A molecule made
    /// from another one (a fragment of a peptide) keeps it as its precursor.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Molecule : DerivableDataContractReferenceBase, IMonoIsotopicMass
    {
        public Molecule()
        {
        }

        public Molecule(Molecule toCopy)
        {
            if (toCopy == null) return;
            Id = toCopy.Id;
            MonoIsotopicMass = toCopy.MonoIsotopicMass;
            Charge = toCopy.Charge;
            Precursor = toCopy.Precursor;
            TheoreticalIsotopicProfile = toCopy.TheoreticalIsotopicProfile;
        }

        [DataMember(Order = 99)]
        public virtual int Id { get; set; }

        /// <summary>
        /// Monoisotopic m/z at <see cref="Charge"/> (the neutral mass when the charge is 0).
        /// </summary>
        [DataMember(Order = 100)]
        public virtual double MonoIsotopicMass { get; set; }

        [DataMember(Order = 101)]
        public virtual int Charge { get; set; }

        [DataMember(Order = 102)]
        public virtual Molecule Precursor { get; set; }

        [DataMember(Order = 103)]
        public virtual IsotopicProfile TheoreticalIsotopicProfile { get; set; }
    }
}
