using System.Collections;
using System.Collections.Generic;

namespace SolmeRo.NORVEVO
{
    /// <summary>
    /// Pop gives the greatest element by the comparer, and of equal elements the one pushed first.
    /// Every member takes the same lock, so several threads may share one queue.
    /// </summary>
    class PriorityQueue<T>
    {
        private readonly IComparer comparer;
        private readonly List<T> items = new List<T>();

        public PriorityQueue(IComparer comparer)
        {
            this.comparer = comparer;
        }

        public int Count
        {
            get
            {
                lock (items)
                {
                    return items.Count;
                }
            }
        }

        public void Push(T item)
        {
            lock (items)
            {
                // The list is kept greatest first; an element goes behind every one it does not
                // exceed, so equals stay in arrival order.
                int index = items.Count;
                for (int i = 0; i < items.Count; i++)
                {
                    if (comparer.Compare(item, items[i]) > 0)
                    {
                        index = i;
                        break;
                    }
                }
                items.Insert(index, item);
            }
        }

        /// <summary>
        /// Returns default(T) when the queue is empty.
        /// </summary>
        public T Pop()
        {
            lock (items)
            {
                if (items.Count == 0) return default(T);
                T item = items[0];
                items.RemoveAt(0);
                return item;
            }
        }
    }
}
