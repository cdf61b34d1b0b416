namespace OpenMS.Parameters
{
    /// <summary>
    /// A set of OpenMS parameters: a tool's top level or one of its nodes. Its properties carry the
    /// OpenMS names (see OpenMS.Parameters.SelvaTor.Attributes).
    /// </summary>
    public interface IOpenMSParameters
    {
    }

    /// <summary>
    /// The top-level parameters of a TOPP tool (named by OpenMSToolAttribute).
    /// </summary>
    public interface ITOPPToolParameters : IOpenMSParameters
    {
    }
}
