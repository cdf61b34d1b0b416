namespace ObriRia.Modules.MolecularViewer
{
    using Microsoft.Practices.Prism.PubSubEvents;

    /// <summary>
    /// Published when a viewer's process has exited; the payload is that process.
    /// </summary>
    public class MolecularViewerClosedEvent : PubSubEvent<object>
    {
    }
}
