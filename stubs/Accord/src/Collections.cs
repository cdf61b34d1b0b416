// Stands in for Accord.NET's Accord.Collections (PriorityQueue, KDTree, Hyperrectangle); the
// library is not served here. Only the members the tree calls.
namespace Accord.Collections
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public enum PriorityOrder
    {
        Minimum,
        Maximum
    }

    public struct PriorityQueueNode<T>
    {
        private readonly bool _set;

        public PriorityQueueNode(T value, double priority)
        {
            Value = value;
            Priority = priority;
            _set = true;
        }

        public T Value { get; }

        public double Priority { get; }

        /// <summary>
        /// True for the default node, which stands for "no node".
        /// </summary>
        public bool IsEmpty => !_set;
    }

    /// <summary>
    /// A binary heap: First is the lowest priority under Minimum, the highest under Maximum.
    /// Enumeration is in heap order, not sorted.
    /// </summary>
    public class PriorityQueue<T> : IEnumerable<PriorityQueueNode<T>>
    {
        private readonly List<PriorityQueueNode<T>> _heap;
        private readonly int _sign;

        public PriorityQueue(int capacity = 16, PriorityOrder order = PriorityOrder.Minimum)
        {
            _heap = new List<PriorityQueueNode<T>>(System.Math.Max(capacity, 0));
            _sign = order == PriorityOrder.Maximum ? -1 : 1;
        }

        public int Count => _heap.Count;

        public PriorityQueueNode<T> First
        {
            get
            {
                if (_heap.Count == 0)
                {
                    throw new InvalidOperationException("The queue is empty.");
                }

                return _heap[0];
            }
        }

        public PriorityQueueNode<T> Enqueue(T value, double priority)
        {
            var node = new PriorityQueueNode<T>(value, priority);
            _heap.Add(node);
            int i = _heap.Count - 1;
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (!Before(_heap[i], _heap[parent]))
                {
                    break;
                }

                Swap(i, parent);
                i = parent;
            }

            return node;
        }

        public PriorityQueueNode<T> Dequeue()
        {
            var first = First;
            var last = _heap.Count - 1;
            _heap[0] = _heap[last];
            _heap.RemoveAt(last);
            int i = 0;
            while (true)
            {
                int left = 2 * i + 1, right = left + 1, best = i;
                if (left < _heap.Count && Before(_heap[left], _heap[best]))
                {
                    best = left;
                }

                if (right < _heap.Count && Before(_heap[right], _heap[best]))
                {
                    best = right;
                }

                if (best == i)
                {
                    break;
                }

                Swap(i, best);
                i = best;
            }

            return first;
        }

        public void Clear() => _heap.Clear();

        public IEnumerator<PriorityQueueNode<T>> GetEnumerator() => _heap.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private bool Before(PriorityQueueNode<T> a, PriorityQueueNode<T> b) => _sign * a.Priority.CompareTo(b.Priority) < 0;

        private void Swap(int i, int j) => (_heap[i], _heap[j]) = (_heap[j], _heap[i]);
    }

    /// <summary>
    /// An axis-aligned box given by its lowest corner and its extent along each axis.
    /// </summary>
    public class Hyperrectangle
    {
        public Hyperrectangle(double x, double y, double width, double height)
        {
            Min = new[] { x, y };
            Max = new[] { x + width, y + height };
        }

        public double[] Min { get; }

        public double[] Max { get; }

        public bool Contains(double[] point)
        {
            for (int i = 0; i < Min.Length; i++)
            {
                if (point[i] < Min[i] || point[i] > Max[i])
                {
                    return false;
                }
            }

            return true;
        }
    }

    public class KDTreeNode<T>
    {
        public double[] Position { get; internal set; }

        public T Value { get; internal set; }

        public int Axis { get; internal set; }

        public KDTreeNode<T> Left { get; internal set; }

        public KDTreeNode<T> Right { get; internal set; }
    }

    /// <summary>
    /// A k-d tree of points with values; region queries visit only subtrees that can reach the box.
    /// </summary>
    public class KDTree<T>
    {
        private readonly int _dimensions;
        private KDTreeNode<T> _root;

        public KDTree(int dimensions)
        {
            _dimensions = dimensions;
        }

        public KDTreeNode<T> Add(double[] position, T value)
        {
            if (position.Length != _dimensions)
            {
                throw new DimensionMismatchException(nameof(position));
            }

            var node = new KDTreeNode<T> { Position = position, Value = value };
            if (_root == null)
            {
                _root = node;
                return node;
            }

            var current = _root;
            while (true)
            {
                bool goLeft = position[current.Axis] < current.Position[current.Axis];
                var next = goLeft ? current.Left : current.Right;
                if (next == null)
                {
                    node.Axis = (current.Axis + 1) % _dimensions;
                    if (goLeft)
                    {
                        current.Left = node;
                    }
                    else
                    {
                        current.Right = node;
                    }

                    return node;
                }

                current = next;
            }
        }

        public List<KDTreeNode<T>> GetNodesInsideRegion(Hyperrectangle region)
        {
            var result = new List<KDTreeNode<T>>();
            var stack = new Stack<KDTreeNode<T>>();
            if (_root != null)
            {
                stack.Push(_root);
            }

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (region.Contains(node.Position))
                {
                    result.Add(node);
                }

                var split = node.Position[node.Axis];
                if (node.Left != null && region.Min[node.Axis] < split)
                {
                    stack.Push(node.Left);
                }

                if (node.Right != null && region.Max[node.Axis] >= split)
                {
                    stack.Push(node.Right);
                }
            }

            return result;
        }
    }
}
