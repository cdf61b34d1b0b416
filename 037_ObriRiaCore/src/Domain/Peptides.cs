using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;
using System.Collections.Generic;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace ObriRia.Core.Domain
{
    [DataContract]
    [KnownType(typeof(List<Peptide>))]
    public class Peptides
    {
        private static readonly IList<ISerializer> _serializers = new List<ISerializer>
        {
            new XmlSerializer(),
        };

        private IList<Peptide> peptides;

        public Peptides() { }

        public Peptides(string location)
            : this()
        {
            Location = location;
        }

        public string Location { get; set; }

        /// <summary>
        /// Gets the list of Peptides in this collection.
        /// </summary>
        [DataMember(Order = 1)]
        public IList<Peptide> PeptideCollection
        {
            get
            {
                // The field has no initializer, so the list is created on first access and callers
                // never see null.
                if (peptides == null)
                {
                    peptides = new List<Peptide>();
                }

                return peptides;
            }
        }

        /// <summary>
        /// Opens the specified path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The loaded Peptides.</returns>
        /// <exception cref="FileNotFoundException">if the specified path does not exist</exception>
        /// <exception cref="SerializationException">Thrown upon deserialization errors.</exception>
        public static Peptides Open(string path)
        {
            using (FileStream fileStream = new FileStream(path, FileMode.Open))
            {
                Peptides peptides = null;
                foreach (ISerializer serializer in _serializers)
                {
                    try
                    {
                        peptides = serializer.Deserialize<Peptides>(fileStream);
                        if (peptides != null)
                        {
                            break;
                        }
                    }
                    catch
                    {
                        // Ignored: we will just try the next serializer if there are any.
                    }
                }

                if (peptides != null)
                {
                    // Remembering the path makes a later Save overwrite the same file.
                    peptides.Location = path;
                }
                else
                {
                    // Reached when every serializer threw or returned null; the message lists them
                    // in the order they were tried.
                    throw new SerializationException($"Cannot deserialize '{path}' into type: {typeof(Peptides)}. Tried serializers in order: {string.Join(", ", _serializers)}");
                }

                return peptides;
            }
        }

        /// <summary>
        /// Save this Peptides.
        /// </summary>
        public void Save()
        {
            // FileMode.Create truncates an existing file; Location must be set first or FileStream
            // throws.
            using (FileStream fileStream = new FileStream(Location, FileMode.Create))
            {
                // Files are always written with the first serializer, so Open tries that format
                // first when reading them back.
                _serializers.First().Serialize(fileStream, this);
            }
        }

        /// <summary>
        /// Adds the Peptides to this Peptide Collection.
        /// </summary>
        /// <param name="peptides">The Peptides</param>
        public void AddPeptides(IList<Peptide> peptides)
        {
            foreach (Peptide peptide in peptides)
            {
                PeptideCollection.Add(peptide);
                // Each entry is cast to FragmentIon, so any other Molecule type throws
                // InvalidCastException, after the peptide has already been added.
                foreach(Molecule f in peptide.FragmentIonList)
                {
                    ((FragmentIon)f).Precursor = peptide;
                }
            }
        }

        /// <summary>
        /// Adds the Peptideto this Peptide Collection.
        /// </summary>
        /// <param name="peptide">The Peptide</param>
        public void AddPeptide(Peptide peptide)
        {
            // This does not set Precursor on the fragment ions, unlike AddPeptides.
            PeptideCollection.Add(peptide);
        }
    }
}
