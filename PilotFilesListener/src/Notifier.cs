/*
 * Maps object ids to weak references to change listeners and fans out change notifications. The
 * references are weak, so subscribing does not keep a listener alive, and dead references are
 * pruned during Notify. Each living listener is notified at most once per call, with the full list
 * of notified ids rather than only the ones it subscribed to.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PilotFilesListener
{
    internal class Notifier
    {
        private readonly Dictionary<Guid, List<WeakReference<IObjectChangeListener>>> _listeners = 
            new Dictionary<Guid, List<WeakReference<IObjectChangeListener>>>();

        public void Subscribe(IEnumerable<Guid> ids, IObjectChangeListener listener)
        {
            // One weak reference is shared by all the ids of this call.
            var reference = new WeakReference<IObjectChangeListener>(listener);
            foreach (var id in ids)
            {
                List<WeakReference<IObjectChangeListener>> references;
                if (!_listeners.TryGetValue(id, out references))
                {
                    references = new List<WeakReference<IObjectChangeListener>>();
                    _listeners[id] = references;
                }

                // Subscribing the same listener twice adds a second reference; Unsubscribe removes
                // both.
                references.Add(reference);
            }
        }

        public void Unsubscribe(IEnumerable<Guid> ids, IObjectChangeListener listener)
        {
            foreach (var id in ids)
            {
                List<WeakReference<IObjectChangeListener>> references;
                if (_listeners.TryGetValue(id, out references))
                {
                    foreach (var weakReference in references.Where(x =>
                    {
                        x.TryGetTarget(out var target);
                        return listener == target;
                    }).ToArray())
                    {
                        references.Remove(weakReference);
                    }
                }
            }
        }

        public void Notify(IEnumerable<Guid> ids)
        {
            var listenersToNotify = new List<IObjectChangeListener>();
            foreach (var id in ids)
            {
                List<WeakReference<IObjectChangeListener>> references;
                if (_listeners.TryGetValue(id, out references))
                {
                    // The snapshot lets dead references be removed during the loop.
                    foreach (var weakReference in references.ToArray())
                    {
                        if (!weakReference.TryGetTarget(out var target))
                        {
                            references.Remove(weakReference);
                            if (references.Count == 0)
                            {
                                // Empty lists are dropped only here; Unsubscribe leaves an empty
                                // list in place.
                                _listeners.Remove(id);
                            }
                        }
                        else
                        {
                            // Prevents duplicate calls across ids: a listener subscribed to A and
                            // B is called once for Notify([A, B]).
                            if (listenersToNotify.Any(x => x == target))
                            {
                                continue;
                            }

                            listenersToNotify.Add(target);
                        }
                    }
                }
            }

            foreach (var listener in listenersToNotify)
            {
                // Each listener receives all notified ids.
                listener.Notify(ids.ToArray());
            }
        }

        public void UnsubscribeAll()
        {
            _listeners.Clear();
        }
    }
}
