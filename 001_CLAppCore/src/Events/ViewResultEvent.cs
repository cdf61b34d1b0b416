using CLApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CLApp.Core.Events
{
    /// <summary>
    /// Prism pub-sub event type whose payload is a single Result.
    /// </summary>
    public class ViewResultEvent : PubSubEvent<Result>
    {
    }
}
