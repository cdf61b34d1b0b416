/*
 * Prism pub-sub event type whose published payload is a string.
 */
using Microsoft.Practices.Prism.PubSubEvents;


namespace CLApp.Core.Events
{
    public class FileNameSelectedEvent : PubSubEvent<string>
    {
    }
}
