// Stands in for the outside library Prism 5 PubSubEvents (Microsoft.Practices.Prism.PubSubEvents):
// only the members the tree calls.
namespace Microsoft.Practices.Prism.PubSubEvents
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Hands out one instance of each event type.
    /// </summary>
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>
    /// Keeps one instance per event type. Events created here deliver
    /// <see cref="ThreadOption.UIThread"/> subscriptions through the synchronization context that
    /// was current when the aggregator was made (the UI thread's, when the shell makes it).
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();

        private readonly SynchronizationContext syncContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (this.events)
            {
                EventBase existing;
                if (!this.events.TryGetValue(typeof(TEventType), out existing))
                {
                    existing = new TEventType { SynchronizationContext = this.syncContext };
                    this.events[typeof(TEventType)] = existing;
                }

                return (TEventType)existing;
            }
        }
    }

    /// <summary>
    /// Where a subscriber is called.
    /// </summary>
    public enum ThreadOption
    {
        /// <summary>On the thread that publishes.</summary>
        PublisherThread,

        /// <summary>Through the UI synchronization context, or on the publisher's thread when there is none.</summary>
        UIThread,

        /// <summary>On a thread-pool thread.</summary>
        BackgroundThread
    }

    /// <summary>
    /// Identifies one subscription, so that it can be removed.
    /// </summary>
    public sealed class SubscriptionToken : IEquatable<SubscriptionToken>
    {
        private readonly Guid token = Guid.NewGuid();

        public bool Equals(SubscriptionToken other)
        {
            return other != null && this.token == other.token;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as SubscriptionToken);
        }

        public override int GetHashCode()
        {
            return this.token.GetHashCode();
        }
    }

    /// <summary>
    /// Base of all events: holds the subscriptions.
    /// </summary>
    public abstract class EventBase
    {
        internal readonly List<ISubscription> Subscriptions = new List<ISubscription>();

        /// <summary>
        /// Context used for <see cref="ThreadOption.UIThread"/> delivery; null delivers on the
        /// publisher's thread.
        /// </summary>
        public SynchronizationContext SynchronizationContext { get; set; }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (this.Subscriptions)
            {
                this.Subscriptions.RemoveAll(s => s.Token.Equals(token));
            }
        }

        internal SubscriptionToken InternalSubscribe(ISubscription subscription)
        {
            lock (this.Subscriptions)
            {
                this.Subscriptions.Add(subscription);
            }

            return subscription.Token;
        }

        /// <summary>
        /// Calls every live subscriber whose filter accepts the payload; subscribers whose target
        /// has been collected are dropped. The handlers run outside the lock, so a handler may
        /// subscribe or unsubscribe.
        /// </summary>
        internal void InternalPublish(object payload)
        {
            var toRun = new List<Action>();
            lock (this.Subscriptions)
            {
                for (var i = this.Subscriptions.Count - 1; i >= 0; i--)
                {
                    var run = this.Subscriptions[i].GetExecution(payload, this.SynchronizationContext);
                    if (run == null)
                    {
                        this.Subscriptions.RemoveAt(i);
                    }
                    else
                    {
                        toRun.Insert(0, run);
                    }
                }
            }

            foreach (var run in toRun)
            {
                run();
            }
        }
    }

    internal interface ISubscription
    {
        SubscriptionToken Token { get; }

        /// <summary>
        /// Returns what delivering <paramref name="payload"/> takes (possibly nothing), or null
        /// when the subscriber is gone.
        /// </summary>
        Action GetExecution(object payload, SynchronizationContext context);
    }
}
