using System.Runtime.Serialization;

namespace SelvaTor.Core.Serialization
{
    /// <summary>
    /// Base of data contracts that may be stored through a base-typed member: the serializers of
    /// this namespace write the concrete type's name, so derived types need no [KnownType]. Members
    /// that a later version does not know are kept and written back.
    /// </summary>
    [DataContract]
    public abstract class DerivableDataContractBase : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// As <see cref="DerivableDataContractBase"/>, for contracts stored by reference: an object
    /// reached twice in a graph is written once and read back as one instance.
    /// </summary>
    [DataContract(IsReference = true)]
    public abstract class DerivableDataContractReferenceBase : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }
}
