/*
 * Describes a mass modification by name, elemental composition and fixed mass offset, and provides
 * predefined water and ammonia losses. Setting ElementalComposition parses it into a
 * MolecularFormula, and setting the formula caches its monoisotopic mass. MonoisotopicMass is
 * therefore the cached value plus MonoisotopicMassOffset. Equality compares name, composition,
 * offset and total mass, and the hash combines the first three.
 */
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using ObriRia.Core.Utility;
using System.Runtime.Serialization;

namespace ObriRia.Core.Domain
{
    [DataContract]
    public class MassModification : DerivableDataContractBase
    {
        private MolecularFormula _mf;
        private double _massFromElementalFormula;
        
        /// <summary>
        /// Loss modifications are given as formulas with negative element counts and no offset.
        /// </summary>
        public static MassModification H2OLoss = new MassModification("-H2O", "H-2O-1");
        public static MassModification NH3Loss = new MassModification("-NH3", "N-1H-3");
        public MassModification()
        {
            CleavageTransforms = new List<MolecularFormula>();
        }

        /// <summary>
        /// A null name or composition becomes an empty string, so Name is never null and the
        /// composition setter never receives null from here.
        /// </summary>
        public MassModification(string name, string elementalComposition, double offset) : this()
        {
            Name = name ?? "";
            ElementalComposition = elementalComposition ?? "";
            MonoisotopicMassOffset = offset;
        }

        public MassModification(string name, string elementalComposition) : this(name, elementalComposition, 0)
        {
        }

        /// <summary>
        /// The name of the modification (nullable)
        /// </summary>
        [DataMember(Order = 1)]
        public virtual string Name { get; set; }

        /// <summary>
        /// The monoisotopic mass of the modification (elemental composition + MS1 offset)
        /// </summary>
        public virtual double MonoisotopicMass
        {
            get { return _massFromElementalFormula + MonoisotopicMassOffset; }
        }

        /// <summary>
        /// The elemental composition of the modification
        /// </summary>
        [DataMember(Order = 3)]
        public virtual string ElementalComposition
        {
            // Reads through MolecularFormula, so a formula must be set first; the default
            // constructor sets none.
            get
            {
                return MolecularFormula.MolecularFormulaString;
            }
            set
            {
                // A new formula, and with it a recomputed cached mass, is built only when none
                // exists or the string differs from the current one, so setting the same string
                // again does no parsing.
                if (MolecularFormula.IsNullOrEmpty(MolecularFormula))
                {
                    MolecularFormula = new MolecularFormula(value);
                }
                else
                {
                    if (value != MolecularFormula.MolecularFormulaString)
                    {
                        MolecularFormula = new MolecularFormula(value);
                    }
                }
            }
        }

        /// <summary>
        /// The MS1 offset in monoisotopic mass of the modification (useful for adducts that aren't #ofProtons * massOf1Proton)
        /// </summary>
        [DataMember(Order = 4)]
        public virtual double MonoisotopicMassOffset { get; private set; }

        [DataMember(Order = 5)]
        public bool IsMS2Labile { get; set; }

        [DataMember(Order = 6)]
        public List<MolecularFormula> CleavageTransforms { get; set; }

        /// <summary>
        /// Setting the formula caches its mass. If that calculation throws, the cached mass is
        /// reset to zero rather than left over from the previous formula.
        /// </summary>
        public MolecularFormula MolecularFormula
        {
            get { return _mf; }
            set
            {
                _mf = value;
                try
                {
                    _massFromElementalFormula = PeptideUtility.GetMonoIsotopicMassFromMolecularFormula(MolecularFormula);
                }
                catch
                {
                    _massFromElementalFormula = 0;
                }
            }
        }

        public virtual bool IsDecoy
        {
            // Name must not be null here; the named constructors guarantee that, but the default
            // constructor does not.
            get { return Name.Contains("DECOY_"); }
        }

        /// <summary>
        /// The copy carries name, composition and offset; IsMS2Labile and CleavageTransforms keep
        /// the new instance's defaults.
        /// </summary>
        public virtual MassModification Clone()
        {
            return new MassModification(Name, ElementalComposition, MonoisotopicMassOffset);
        }

        public override bool Equals(object obj)
        {
            if (obj is MassModification)
            {
                var other = obj as MassModification;
                // All four values are compared exactly, including the two doubles.
                return Name == other.Name && MonoisotopicMass == other.MonoisotopicMass && ElementalComposition == other.ElementalComposition && MonoisotopicMassOffset == other.MonoisotopicMassOffset;
            }
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Combines the hashes of Name, ElementalComposition and offset with a 17/23
            // multiply-add; null and empty strings both contribute 0. Every value used here is
            // also compared in Equals, so equal instances get equal hashes.
            return ((((unchecked(17 * 23) + (string.IsNullOrEmpty(Name) ? 0 : Name.GetHashCode()))
                * 23) + (string.IsNullOrEmpty(ElementalComposition) ? 0 : ElementalComposition.GetHashCode()))
                * 23) + MonoisotopicMassOffset.GetHashCode();
        }
    }
}
