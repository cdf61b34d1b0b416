/*
 * Prism pub-sub event type publishing a double value to subscribers.
 */
using Microsoft.Practices.Prism.PubSubEvents;


namespace CLApp.Core.Events
{
    public class PSMQValueCutoffChanged : PubSubEvent<double>
    {
    }
}
