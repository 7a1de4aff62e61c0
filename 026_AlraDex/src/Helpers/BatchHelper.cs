using System;
using System.Collections.Generic;

namespace Helpers
{
    /// <summary>
    /// Size-based batching for history saves: a save that covers many elements becomes
    /// several batches of at most <see cref="Size"/> rows.
    /// </summary>
    public static class BatchHelper
    {
        /// <summary>Rows per batch.</summary>
        public const int Size = 500;

        /// <summary>
        /// Splits an ordered sequence into consecutive chunks of at most <paramref name="size"/>
        /// items. An empty or null sequence yields an empty list; the last chunk holds the
        /// remainder. Chunk order and item order are preserved.
        /// </summary>
        public static List<List<T>> Split<T>( IList<T> items, int size )
        {
            List<List<T>> chunks = new List<List<T>>();
            if ( items == null )
            {
                return chunks;
            }

            // A size of zero or below is raised to 1, so the loop always advances and never runs
            // forever.
            size = Math.Max( 1, size );

            for ( int i = 0; i < items.Count; i += size )
            {
                // Capacity matches the chunk's real length, e.g. 1200 items at size 500 give
                // chunks of 500, 500 and 200.
                List<T> chunk = new List<T>( Math.Min( size, items.Count - i ) );
                for ( int j = i; j < items.Count && j < i + size; j++ )
                {
                    chunk.Add( items[j] );
                }
                chunks.Add( chunk );
            }

            return chunks;
        }

        /// <summary>
        /// Splits the items into chunks and sends them in order until one fails, so an already
        /// successful chunk is never sent again.
        /// </summary>
        /// <param name="items">Items to send, in order.</param>
        /// <param name="size">Maximum items per chunk.</param>
        /// <param name="send">Sends one chunk; throws on failure.</param>
        /// <param name="onSent">Optional hook invoked after each successful chunk.</param>
        /// <param name="failure">The first failure, or null when every chunk was sent.</param>
        /// <returns>The items of the failed chunk and of every chunk after it, in order - an
        /// empty list for a fully successful run.</returns>
        public static List<T> ProcessInBatches<T>( IList<T> items, int size, Action<List<T>> send, Action<List<T>> onSent, out Exception failure )
        {
            failure = null;

            List<List<T>> chunks = Split( items, size );

            for ( int i = 0; i < chunks.Count; i++ )
            {
                try
                {
                    send( chunks[i] );
                }
                catch ( Exception ex )
                {
                    failure = ex;

                    // The failed chunk is included in the unsent list because a throwing send may
                    // have written none of it.
                    List<T> unsent = new List<T>();
                    for ( int j = i; j < chunks.Count; j++ )
                    {
                        unsent.AddRange( chunks[j] );
                    }

                    return unsent;
                }

                // The hook runs only after send returned, so a chunk counts as sent strictly after
                // success.
                if ( onSent != null )
                {
                    onSent( chunks[i] );
                }
            }

            return new List<T>();
        }
    }
}
