// Stands in for the outside library Prism 5 PubSubEvents (Microsoft.Practices.Prism.PubSubEvents):
// only the members the tree calls.
namespace Microsoft.Practices.Prism.PubSubEvents
{
    using System;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// An event carrying a payload of type <typeparamref name="TPayload"/>.
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            return this.Subscribe(action, ThreadOption.PublisherThread, false, null);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            return this.Subscribe(action, threadOption, false, null);
        }

        /// <summary>
        /// Subscribes <paramref name="action"/>. Unless <paramref name="keepSubscriberReferenceAlive"/>
        /// is set, the action's target is held weakly, so the subscription ends when the subscriber
        /// is collected. The filter, when given, must accept a payload for it to be delivered.
        /// </summary>
        public virtual SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload> filter)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            return this.InternalSubscribe(new Subscription(action, threadOption, keepSubscriberReferenceAlive, filter));
        }

        public virtual void Publish(TPayload payload)
        {
            this.InternalPublish(payload);
        }

        /// <summary>
        /// Removes the first subscription made with <paramref name="subscriber"/>.
        /// </summary>
        public virtual void Unsubscribe(Action<TPayload> subscriber)
        {
            lock (this.Subscriptions)
            {
                var index = this.Subscriptions.FindIndex(s => ((Subscription)s).Matches(subscriber));
                if (index >= 0)
                {
                    this.Subscriptions.RemoveAt(index);
                }
            }
        }

        private sealed class Subscription : ISubscription
        {
            private readonly Action<TPayload> strongAction;
            private readonly WeakReference weakTarget;
            private readonly MethodInfo method;
            private readonly ThreadOption threadOption;
            private readonly Predicate<TPayload> filter;

            public Subscription(Action<TPayload> action, ThreadOption threadOption, bool keepAlive, Predicate<TPayload> filter)
            {
                // A static method has no target to lose, so it is always held as it is.
                if (keepAlive || action.Target == null)
                {
                    this.strongAction = action;
                }
                else
                {
                    this.weakTarget = new WeakReference(action.Target);
                }

                this.method = action.Method;
                this.threadOption = threadOption;
                this.filter = filter;
            }

            public SubscriptionToken Token { get; } = new SubscriptionToken();

            public bool Matches(Action<TPayload> other)
            {
                if (other == null)
                {
                    return false;
                }

                if (this.strongAction != null)
                {
                    return this.strongAction == other;
                }

                return this.method == other.Method && ReferenceEquals(this.weakTarget.Target, other.Target);
            }

            public Action GetExecution(object payload, SynchronizationContext context)
            {
                var action = this.strongAction;
                if (action == null)
                {
                    var target = this.weakTarget.Target;
                    if (target == null)
                    {
                        return null;
                    }

                    action = (Action<TPayload>)Delegate.CreateDelegate(typeof(Action<TPayload>), target, this.method);
                }

                var value = (TPayload)payload;
                var filter = this.filter;
                var threadOption = this.threadOption;

                // The filter runs on the publisher's thread, outside the event's lock.
                return () =>
                {
                    if (filter != null && !filter(value))
                    {
                        return;
                    }

                    if (threadOption == ThreadOption.UIThread && context != null)
                    {
                        context.Post(_ => action(value), null);
                    }
                    else if (threadOption == ThreadOption.BackgroundThread)
                    {
                        Task.Run(() => action(value));
                    }
                    else
                    {
                        action(value);
                    }
                };
            }
        }
    }
}
