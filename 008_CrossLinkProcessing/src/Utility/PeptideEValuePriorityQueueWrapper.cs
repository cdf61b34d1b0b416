/*
 * Keeps a bounded priority queue of peptide buckets keyed by e-value and holds on to the lowest
 * values seen. Peptides with equal values share one bucket. When the queue is full, the bucket
 * with the highest value is dequeued to make room. Add, Dequeue and Clear take a shared lock.
 */
using Accord.Collections;
using ObriRia.Core.Domain;
using System.Collections.Generic;
using System.Linq;

namespace CrossLink.Processing.Utility
{
    public class PeptideEValuePriorityQueueWrapper
    {
        public PeptideEValuePriorityQueueWrapper(int maxCapacity)
        {
            _maxCapacity = maxCapacity;
            // Maximum order puts the largest e-value first, so First and Dequeue return the worst
            // bucket.
            _queue = new PriorityQueue<List<Peptide>>(maxCapacity, PriorityOrder.Maximum);
        }

        private readonly PriorityQueue<List<Peptide>> _queue;

        /// <summary>
        /// Capacity counts buckets, one per distinct e-value, not peptides.
        /// </summary>
        private readonly int _maxCapacity;

        private readonly object _lock = new object();

        public void Add(Peptide peptide, double percentE)
        {
            lock (_lock)
            {
                // don't even bother adding if the queue is full and the item is below the lowest
                if (_queue.Count >= _maxCapacity && percentE > _queue.First.Priority)
                    return;

                var bucket = _queue.FirstOrDefault(item => item.Priority == percentE);
                // FirstOrDefault returns a default node when no bucket matches; IsEmpty tells that
                // case apart from a match.
                if (!bucket.IsEmpty)
                {
                    bucket.Value.Add(peptide);
                    return;
                }

                while (_queue.Count >= _maxCapacity)
                    _queue.Dequeue();

                _queue.Enqueue(new List<Peptide>() { peptide }, percentE);
            }
        }

        public IEnumerable<(double EValue, Peptide Peptide)> GetPeptides()
        {
            // Yields one tuple per peptide, each carrying its bucket's e-value.
            foreach (var node in _queue)
                foreach (var p in node.Value)
                    yield return (node.Priority, p);
        }

        public (double priority, List<Peptide>) Dequeue()
        {
            lock (_lock)
            {
                var node = _queue.Dequeue();
                return (node.Priority, node.Value);
            }
        }

        /// <summary>
        /// Dequeues lazily, one bucket at a time with the highest e-value first, and empties the
        /// queue as it is enumerated.
        /// </summary>
        public IEnumerable<(double, List<Peptide>)> Consume()
        {
            while (Count > 0)
            {
                yield return Dequeue();
            }
        }

        public int Count => _queue.Count;

        /// <summary>
        /// Sums the bucket sizes, unlike Count, which counts buckets.
        /// </summary>
        public int PeptideCount => _queue.Sum(q => q.Value.Count);

        public int MaxCapacity => _maxCapacity;

        public void Clear() { lock (_lock) _queue.Clear(); }
    }
}
