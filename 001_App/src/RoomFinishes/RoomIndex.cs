/*
 * Keeps a two-way index of items grouped by room key. _byRoom lists the items in each room, and
 * _owner maps each item's number, taken from the supplied selector, to its room. Load rebuilds
 * both maps from a snapshot. Reconcile applies removals, then changes, then additions, and returns
 * the rooms whose contents changed. AddItem refuses a number that already has an owner, so these
 * methods keep each number in at most one room.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RoomFinishes
{
    public sealed class RoomIndex<T>
    {
        private readonly Func<T, long> _number;

        private readonly Dictionary<string, List<T>> _byRoom =
            new Dictionary<string, List<T>>(StringComparer.Ordinal);

        private readonly Dictionary<long, string> _owner = new Dictionary<long, string>();

        public RoomIndex( Func<T, long> number )
        {
            if ( number == null )
            {
                throw new ArgumentNullException( Resources.StringTable.GetString261() );
            }

            _number = number;
        }

        /// <summary>
        /// Returns the internal map itself, not a copy; edits made through it do not update _owner.
        /// </summary>
        public IDictionary<string, List<T>> ByRoom => _byRoom;

        /// <summary>
        /// Counts distinct item numbers, not rooms.
        /// </summary>
        public int Count => _owner.Count;

        public bool HasOwner( long number )
        {
            return _owner.ContainsKey( number );
        }

        public string OwnerOf( long number )
        {
            return _owner.TryGetValue( number, out var room ) ? room : null;
        }

        public int CountInRoom( string room )
        {
            return room != null && _byRoom.TryGetValue( room, out var items ) ? items.Count : 0;
        }

        /// <summary>
        /// Replaces all contents. A null source leaves the index empty, and null keys or lists are
        /// skipped. A number seen twice keeps its first room.
        /// </summary>
        public void Load( IDictionary<string, List<T>> source )
        {
            _byRoom.Clear();
            _owner.Clear();

            if ( source == null )
            {
                return;
            }

            foreach ( var entry in source )
            {
                if ( entry.Key == null || entry.Value == null )
                {
                    continue;
                }

                foreach ( var item in entry.Value )
                {
                    AddItem( item, entry.Key, null );
                }
            }
        }

        /// <summary>
        /// Removals run first, so a number that is both removed and added ends up present. A
        /// changed item is removed and re-added under its current room, which moves it. Added items
        /// that are already owned are ignored. A changed item whose room cannot be resolved stays
        /// where it was. Without roomOf, only removals apply.
        /// </summary>
        public HashSet<string> Reconcile( IEnumerable<long> removed, IEnumerable<T> changed, IEnumerable<T> added, Func<T, string> roomOf )
        {
            var touched = new HashSet<string>( StringComparer.Ordinal );

            if ( removed != null && _owner.Count > 0 )
            {
                foreach ( var number in removed )
                {
                    RemoveItem( number, touched );
                }
            }

            if ( roomOf == null )
            {
                return touched;
            }

            if ( changed != null )
            {
                foreach ( var item in changed )
                {
                    var room = ResolveRoom( roomOf, item );

                    if ( room == null )
                    {
                        continue;
                    }

                    RemoveItem( _number( item ), touched );
                    AddItem( item, room, touched );
                }
            }

            if ( added != null )
            {
                foreach ( var item in added )
                {
                    if ( HasOwner( _number( item ) ) )
                    {
                        continue;
                    }

                    var room = ResolveRoom( roomOf, item );

                    if ( room == null )
                    {
                        continue;
                    }

                    AddItem( item, room, touched );
                }
            }

            return touched;
        }

        /// <summary>
        /// A throwing room lookup counts as no room, so one bad item does not stop the batch.
        /// </summary>
        private static string ResolveRoom( Func<T, string> roomOf, T item )
        {
            try
            {
                return roomOf( item );
            }
            catch
            {
                return null;
            }
        }

        private void AddItem( T item, string room, ISet<string> touched )
        {
            var number = _number( item );

            // The first placement of a number wins.
            if ( _owner.ContainsKey( number ) )
            {
                return;
            }

            if ( !_byRoom.TryGetValue( room, out var items ) )
            {
                _byRoom[ room ] = items = new List<T>();
            }

            items.Add( item );
            _owner[ number ] = room;
            touched?.Add( room );
        }

        private void RemoveItem( long number, ISet<string> touched )
        {
            if ( !_owner.TryGetValue( number, out var room ) )
            {
                return;
            }

            _owner.Remove( number );

            if ( _byRoom.TryGetValue( room, out var items ) )
            {
                // Removes every entry with this number from the room list, not just the first.
                items.RemoveAll( item => _number( item ) == number );

                // Empty rooms are dropped so ByRoom only holds rooms that have items.
                if ( items.Count == 0 )
                {
                    _byRoom.Remove( room );
                }
            }

            touched?.Add( room );
        }
    }
}
