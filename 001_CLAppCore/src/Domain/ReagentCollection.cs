using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace CLApp.Core.Domain
{
    /// <summary>
    /// Collection of reagents
    /// </summary>
    [DataContract]
    public class ReagentCollection : IEnumerable<Reagent>
    {
        /// <summary>
        /// Gets or sets the reagents
        /// </summary>
        [DataMember]
        public IList<Reagent> Reagents { get; } = new List<Reagent>();

        /// <summary>
        /// Constructor
        /// </summary>
        public ReagentCollection(IList<Reagent> reagents)
        {
            // The list passed in is stored as is and not copied, so later changes the caller makes
            // to it show up here.
            Reagents = reagents;
        }

        /// <summary>
        /// Deserializes from string
        /// </summary>
        public static ReagentCollection DeserializeFromString(string serializedReagentCollection)
        {
            // Json.NET fills the getter-only list by passing it to the constructor parameter
            // "reagents" by name, so renaming that parameter would break loading. A JSON "null"
            // string returns null.
            var collection = JsonConvert.DeserializeObject<ReagentCollection>(serializedReagentCollection);
            return collection;
        }

        /// <summary>
        /// Serializes to string
        /// </summary>
        public static string SerializeToString(ReagentCollection reagentCollection)
        {
            return JsonConvert.SerializeObject(reagentCollection);
        }

        /// <summary>
        /// Creats a new reagent collection.
        /// </summary>
        public static ReagentCollection GenericCollection()
        {
            // Starts empty, with no reagents predefined.
            return new ReagentCollection(new List<Reagent>());
        }

        /// <summary>
        /// Serializes itself
        /// </summary>
        public string SerializeToString()
        {
            return SerializeToString(this);
        }

        /// <summary>
        /// Gets the enumerator
        /// </summary>
        public IEnumerator<Reagent> GetEnumerator()
        {
            return Reagents.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
