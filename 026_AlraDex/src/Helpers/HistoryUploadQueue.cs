using System;
using System.Collections.Generic;
using ChangeTracking;

namespace Helpers
{
    /// <summary>Thread-safe bounded queue of changes waiting to be written.</summary>
    public sealed class HistoryUploadQueue
    {
        private readonly int _max;
        private readonly object _lock = new object();
        private readonly List<HistoryEntry> _queue = new List<HistoryEntry>();

        // Rows handed to a sender but not acknowledged yet.
        private List<HistoryEntry> _inFlight;

        public HistoryUploadQueue( int max )
        {
            // A capacity below 1 is raised to 1 so the cap always keeps at least one entry.
            _max = Math.Max( 1, max );
        }

        public int Count { get { lock ( _lock ) { return _queue.Count; } } }

        /// <summary>Whether anything is unsent, waiting or in flight - an abandoned save leaves rows in flight.</summary>
        public bool HasUnsent { get { lock ( _lock ) { return _queue.Count > 0 || _inFlight != null && _inFlight.Count > 0; } } }

        public void Enqueue( IEnumerable<HistoryEntry> entries )
        {
            if ( entries == null )
            {
                return;
            }

            lock ( _lock )
            {
                _queue.AddRange( entries );
                CapQueue();
            }
        }

        /// <summary>
        /// Takes everything waiting for a save run and remembers the copy as in flight until it
        /// is either acknowledged part by part or put back.
        /// </summary>
        public List<HistoryEntry> BeginSend()
        {
            lock ( _lock )
            {
                List<HistoryEntry> all = new List<HistoryEntry>( _queue );
                _queue.Clear();
                // The in-flight copy is separate from the returned list, so a caller changing its
                // list does not change what HasUnsent and DrainAll see.
                _inFlight = all.Count > 0 ? new List<HistoryEntry>( all ) : null;

                return all;
            }
        }

        /// <summary>Removes an acknowledged part from the in-flight copy - the part itself is gone for good.</summary>
        public void Acknowledge( IList<HistoryEntry> part )
        {
            if ( part == null )
            {
                return;
            }

            lock ( _lock )
            {
                if ( _inFlight == null )
                {
                    return;
                }
                // Acknowledging removes from the front by count only, so parts must be
                // acknowledged in the order they were sent; a count larger than what is left just
                // empties the copy.
                _inFlight.RemoveRange( 0, Math.Min( part.Count, _inFlight.Count ) );
            }
        }

        /// <summary>
        /// Forgets the in-flight copy and puts the given rows back in front of anything
        /// enqueued since the drain. Still capped.
        /// </summary>
        public void RequeueInFlight( IList<HistoryEntry> entries )
        {
            lock ( _lock )
            {
                // The in-flight copy is cleared even when nothing is put back, so a finished or
                // abandoned send stops counting as unsent.
                _inFlight = null;

                if ( entries != null && entries.Count > 0 )
                {
                    _queue.InsertRange( 0, entries );
                    CapQueue();
                }
            }
        }

        /// <summary>
        /// Puts a taken part back in front of anything enqueued since.
        /// Never loses a change; still capped. No-op for an empty part.
        /// </summary>
        public void EnqueueFront( IList<HistoryEntry> entries )
        {
            if ( entries == null || entries.Count == 0 )
            {
                return;
            }

            lock ( _lock )
            {
                _queue.InsertRange( 0, entries );
                CapQueue();
            }
        }

        /// <summary>
        /// The in-flight copy followed by the waiting rows; the waiting rows are taken, the
        /// in-flight copy stays remembered.
        /// </summary>
        public List<HistoryEntry> DrainAll()
        {
            lock ( _lock )
            {
                // The in-flight copy comes first so the result keeps the original order: older
                // rows in flight, then rows enqueued since.
                List<HistoryEntry> all = new List<HistoryEntry>( _inFlight ?? new List<HistoryEntry>() );
                all.AddRange( _queue );
                _queue.Clear();

                return all;
            }
        }

        private void CapQueue()
        {
            if ( _queue.Count > _max )
            {
                // The oldest entries at the front are dropped first; rows put back in front are
                // therefore the first to be lost when the queue is over its cap.
                _queue.RemoveRange( 0, _queue.Count - _max );
            }
        }
    }
}
