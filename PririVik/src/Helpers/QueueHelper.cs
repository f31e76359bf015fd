/*
 * Serves items by a caller-supplied ranking instead of arrival order. Enqueue and TryDequeue share
 * one lock. Each dequeue drains the whole queue, sorts it with the comparison, returns the first
 * item and puts the rest back in sorted order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PririVik.Helpers
{
    public class QueueHelper<T>
    {
        public readonly ConcurrentQueue<T> _queue = new();
        public readonly object _lock = new();
        public readonly Comparison<T> _comparison;

        public QueueHelper(Comparison<T> comparison)
        {
            _comparison = comparison;
        }

        public void Enqueue(T item)
        {
            lock (_lock)
            {
                _queue.Enqueue(item);
            }
        }


        public bool TryDequeue(out T result)
        {

            lock (_lock)
            {
                if (_queue.IsEmpty)
                {

                    // An empty queue gives false and the default value of T.
                    result = default;
                    return false;
                }



                List<T> sortingQueue = new List<T>();
                while (_queue.TryDequeue(out var tmpresult))
                {
                    sortingQueue.Add(tmpresult);
                }

                // With ascending ints and queued 5, 2, 9, the sort gives 2, 5, 9, so 2 is returned
                // and 5 and 9 go back.
                sortingQueue.Sort(_comparison);

                result = sortingQueue[0];
                for (int i = 1; i < sortingQueue.Count; i++)
                {
                    _queue.Enqueue(sortingQueue[i]);
                }

                return true;
            }
        }
    }
}
