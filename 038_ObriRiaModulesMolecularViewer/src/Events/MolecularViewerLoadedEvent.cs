namespace ObriRia.Modules.MolecularViewer
{
    using Microsoft.Practices.Prism.PubSubEvents;

    /// <summary>
    /// Published once a viewer has started; the payload is the handle to drive it.
    /// </summary>
    public class MolecularViewerLoadedEvent : PubSubEvent<IMolecularViewerHandle>
    {
    }
}
