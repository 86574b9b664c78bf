using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;

namespace Application.NDI.Common.Threads
{
    /// <summary>
    /// A queue that any thread may add to; each addition is announced on the synchronization context the queue was
    /// created on (a window's thread), or at once where there is none.
    /// </summary>
    public sealed class ObservableConcurrentQueue<T> : IEnumerable<T>, INotifyCollectionChanged
    {
        private readonly ConcurrentQueue<T> m_items = new ConcurrentQueue<T>();
        private readonly SynchronizationContext m_context = SynchronizationContext.Current;
        private readonly object m_lock = new object();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public void EnqueueAndNotify(T item)
        {
            int index;
            lock (m_lock)
            {
                m_items.Enqueue(item);
                index = m_items.Count - 1;
            }
            var change = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index);
            if (m_context is null)
            {
                CollectionChanged?.Invoke(this, change);
            }
            else
            {
                m_context.Post(_ => CollectionChanged?.Invoke(this, change), null);
            }
        }

        public IEnumerator<T> GetEnumerator() => m_items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
