using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PilotFilesListener
{
    /// <summary>
    /// Serialises actions per object id. Work for the same id runs in order, and different ids run
    /// in parallel. A faulted action does not stop the next one.
    /// </summary>
    internal class QueueByObject
    {
        private readonly ConcurrentDictionary<Guid, Task> _queue = new ConcurrentDictionary<Guid, Task>();
        /// <summary>
        /// The factories below start or chain the action, so they must run once: every change of
        /// the dictionary takes this lock, and AddOrUpdate never has to retry them.
        /// </summary>
        private readonly object _lock = new object();

        public void Enqueue(Guid objId, Action action)
        {
            Task task;
            lock (_lock)
                task = _queue.AddOrUpdate(objId, id =>
                    Task.Factory.StartNew(action),
                    (id, t) => t.ContinueWith(_ =>
                    {
                        action();
                    }));

            // Removes the entry only while it still holds this task, so a continuation chained on
            // in the meantime stays queued.
            task.ContinueWith(t =>
            {
                lock (_lock)
                    _queue.RemoveByKeyValue(objId, task);
            });
        }
    }

    public static class ConcurrentDictionaryExtensions
    {
        public static void RemoveByKeyValue<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key, TValue value) 
        {
            ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(new KeyValuePair<TKey, TValue>(key, value));
        }
    }
}
