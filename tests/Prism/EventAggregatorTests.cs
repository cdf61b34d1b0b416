/*
 * Tests Prism's EventAggregator: GetEvent returns one shared event per type, publishing reaches
 * each subscriber whose filter accepts the payload until it unsubscribes, and UIThread subscribers
 * are run through a SynchronizationContext.
 */
namespace SelvaTor.Tests.Prism
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Microsoft.Practices.Prism.PubSubEvents;
    using Xunit;

    public class EventAggregatorTests
    {
        public class TextEvent : PubSubEvent<string>
        {
        }

        /// <summary>
        /// Queues posted callbacks instead of running them, so the test decides when a UIThread
        /// subscriber runs.
        /// </summary>
        private sealed class QueueContext : SynchronizationContext
        {
            public readonly Queue<Action> Posted = new Queue<Action>();

            public override void Post(SendOrPostCallback d, object state)
            {
                Posted.Enqueue(() => d(state));
            }
        }

        [Fact]
        public void PublishReachesSubscribersWhoseFilterAcceptsUntilTheyUnsubscribe()
        {
            var aggregator = new EventAggregator();
            var all = new List<string>();
            var filtered = new List<string>();
            Action<string> onAll = all.Add;

            Assert.Same(aggregator.GetEvent<TextEvent>(), aggregator.GetEvent<TextEvent>());
            aggregator.GetEvent<TextEvent>().Subscribe(onAll);
            // The filter admits only strings starting with "a", so "xyz" never reaches this list;
            // the third argument keeps a strong reference to the subscriber.
            aggregator.GetEvent<TextEvent>().Subscribe(filtered.Add, ThreadOption.PublisherThread, true, s => s.StartsWith("a"));

            aggregator.GetEvent<TextEvent>().Publish("abc");
            aggregator.GetEvent<TextEvent>().Publish("xyz");
            aggregator.GetEvent<TextEvent>().Unsubscribe(onAll);
            // With onAll removed, only the filtered subscriber still receives, and "after" passes
            // its filter.
            aggregator.GetEvent<TextEvent>().Publish("after");

            Assert.Equal(new[] { "abc", "xyz" }, all);
            Assert.Equal(new[] { "abc", "after" }, filtered);
        }

        [Fact]
        public void UIThreadSubscribersRunThroughTheSynchronizationContext()
        {
            var previous = SynchronizationContext.Current;
            var context = new QueueContext();
            // The context is current only while the aggregator is built; publishing later still
            // posts to it, so the aggregator uses the context it saw when constructed.
            SynchronizationContext.SetSynchronizationContext(context);
            EventAggregator aggregator;
            try
            {
                aggregator = new EventAggregator();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            var received = new List<string>();
            aggregator.GetEvent<TextEvent>().Subscribe(received.Add, ThreadOption.UIThread);
            aggregator.GetEvent<TextEvent>().Publish("x");

            // Nothing arrives until the queued callback is run on the next line.
            Assert.Empty(received);
            context.Posted.Dequeue()();
            Assert.Equal(new[] { "x" }, received);
        }
    }
}
