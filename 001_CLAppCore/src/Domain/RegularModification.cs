using ObriRia.Core.Domain;
using System.Runtime.Serialization;

namespace CLApp.Core.Domain
{
    /// <summary>
    /// A regular modification
    /// </summary>
    [DataContract(IsReference = true)]
    public class RegularModification : AminoAcidModificationRule
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public RegularModification(string name)
        {
            // Name and BindingSites are aliases for the base Title and Sites, so they share
            // storage and are not separate data members.
            Name = name;
            // New modifications start out able to bind the common amino acids, until BindingSites
            // is set.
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
        /// To string
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
