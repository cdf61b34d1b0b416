namespace ObriRia.Modules.MolecularViewer
{
    using Microsoft.Practices.Prism.PubSubEvents;

    /// <summary>
    /// Asks the molecular viewer module to start a viewer. The payload lists PDB files to load,
    /// separated by ';' (may be empty).
    /// </summary>
    public class OpenMolecularViewerEvent : PubSubEvent<string>
    {
    }
}
