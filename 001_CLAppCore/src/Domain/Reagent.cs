using SelvaTor.Core.Domain;
using ObriRia.Core.Domain;
using System.Runtime.Serialization;

namespace CLApp.Core.Domain
{
    /// <summary>
    /// A reagent
    /// </summary>
    [DataContract(IsReference = true)]
    public class Reagent : AminoAcidModificationRule
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Reagent(string name)
        {
            // Name and BindingSites alias the base Title and Sites, so renaming changes Title, and
            // Title is what fragment labels use.
            Name = name;
            BindingSites = CommonAminoAcids;
        }

        /// <summary>
        /// Gets the name
        /// </summary>
        public string Name
        {
            get { return Title; }
            set { Title = value; }
        }

        /// <summary>
        /// Gets the binding sites
        /// </summary>
        public string BindingSites
        {
            get { return Sites; }
            set { Sites = value; }
        }

        /// <summary>
        /// Gets the monoisotopic mass.
        /// </summary>
        public double MonoisotopicMass
        {
            // Builds a new formula from Composition on each call, so the mass always follows the
            // current composition.
            get { return new MolecularFormula(Composition).MonoIsotopicMass; }
        }

        /// <summary>
        /// To string
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
