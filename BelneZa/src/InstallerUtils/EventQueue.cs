using System;
using System.Collections.Generic;
using System.Threading;

// Free threaded Producer/consumer FIFO Event- que
// Event - Any class type
namespace InstallerUtils
{
    public class EventQueue<T> : IDisposable
    {
        private EventWaitHandle _wh = new AutoResetEvent(false);
        private readonly object _lock = new object();
        private Queue<T> _events = new Queue<T>();
        private readonly Func<T, T, bool> _comparer = null;

        public EventQueue()
        {
        }

        /// <summary>
        /// comparer(newEvent, queuedEvent) tells when a new event is the same as one still queued.
        /// </summary>
        public EventQueue(Func<T, T, bool> comparer)
        {
            _comparer = comparer;
        }

        /// <summary>
        /// With onlyOneInstance the event is dropped when the comparer finds the same event still
        /// waiting in the queue.
        /// </summary>
        public void EnqEvent(T evt, bool onlyOneInstance)
        {
            lock (_lock)
            {
                if (onlyOneInstance && _comparer != null)
                {
                    foreach (T queued in _events)
                    {
                        if (_comparer(evt, queued))
                            return;
                    }
                }
                _events.Enqueue(evt);
            }
            _wh.Set();
        }

        public void EnqEvent(T evt)
        {
            lock (_lock)
            {
                _events.Enqueue(evt);
            }
            // Signal after releasing the lock so a woken consumer can take the lock at once.
            _wh.Set();
        }

        // Release resources (no event signalled)
        public void Dispose()
        {
            _wh.Close(); 
        }

        // Release resources but make effort to first signal
        // all event consumers
        public void Dispose(bool EnqEvt)
        {
            if (EnqEvt)
            {
                int wait = _events.Count;
                // The poison is default(T), which is null for reference types, so consumers should
                // treat it as a stop request.
                EnqEvent(default(T)); // Poison event
                // Returns once the count falls back to its size before the poison, or after 5 s: a consumer that
                // ends on its running flag does not take the poison.
                for (int tries = 100; _events.Count > wait && tries > 0; tries--)
                {
                    Thread.Sleep(50); // Wait while events were drained
                }
            }
            Dispose();
        }

        public int EventCount()
        {
            lock (_lock)
            {
                return _events.Count;
            }
        }

        // Blocks current thread until an event is enqueued in the FIFO.
        public T DeqEvent()
        {
            while (true)
            {
                // Loop and re-check because an auto-reset signal wakes one waiter and does not
                // count items, so another consumer may already have taken the event.
                T val = default(T);
                lock (_lock)
                {
                    if (_events.Count > 0)
                    {
                        val = _events.Dequeue();
                        return val;
                    }
                }
                _wh.WaitOne();
            }
        }
    }
}
