/*
 * Holds the list entries for checkable instance groups, linked models, word counts and opening
 * changes. Each type builds its display text from its values plus separators from the string
 * table, and ToString returns that text for controls without templates. CheckableItem raises
 * PropertyChanged and then Toggled when its tick changes, and can describe the overall size of its
 * instances in millimetres. ElementChange derives its state from whether a change string is
 * present and what it is.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using App.Model;
using Autodesk.Revit.DB;
using Strings;

namespace App.Relations
{
    //A group of instances that can be ticked in a list.
    public sealed class CheckableItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public List<ElementId> Ids { get; }
        public int Count { get; }
        public long FirstNumber { get; }
        public int Approved { get; }
        public string Title { get; }
        public string Detail { get; }

        public string Tip
        {
            get { return Title + StringTable.GetString20() + Detail; }
        }

        public override string ToString()
        {
            return Title + StringTable.GetString28() + Detail;
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked == value)
                {
                    return;
                }
                _isChecked = value;
                // Nothing is raised when the value is unchanged; PropertyChanged fires before
                // Toggled, so a Toggled handler sees the new value.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString29()));
                Toggled?.Invoke();
            }
        }

        public event Action Toggled;
        public event PropertyChangedEventHandler PropertyChanged;

        //The size of the box around all instances in millimetres; empty when
        //a shape cannot be read.
        private static string DescribeSize(IList<FamilyInstance> instances)
        {
            try
            {
                // Every instance must yield a box shape; a single null shape, or no instances,
                // gives empty text.
                var shapes = instances.Select(OpeningUtilities.GetBoxShape).ToList();
                if (shapes.Count == 0 || shapes.Any(x => x == null))
                {
                    return string.Empty;
                }
                // One box encloses all shapes, starting from the first; the profile is read from
                // the first instance only.
                var box = OrientedBoxes.EnclosingBox(shapes[0], shapes.Skip(1));
                var profile = SleeveMatcher.ReadProfile(instances[0]);
                // The second dimension is SizeY for a slab profile, otherwise SizeZ; a round
                // profile reports the larger of SizeX and that dimension as one value.
                if (profile.Round)
                {
                    return StringTable.GetString567() +
                           ToMillimeters(Math.Max(box.SizeX, profile.Slab ? box.SizeY : box.SizeZ)).ToString();
                }
                return StringTable.GetString568() + ToMillimeters(box.SizeX).ToString() +
                       StringTable.GetString33() + ToMillimeters(profile.Slab ? box.SizeY : box.SizeZ).ToString();
            }
            catch
            {
                // Any exception while reading shapes or the profile is swallowed and yields empty
                // text.
                return string.Empty;
            }
        }

        internal static double ToMillimeters(double value)
        {
            // Converts from Revit internal units; Math.Round uses banker's rounding, so 12.5 mm
            // becomes 12 and 13.5 becomes 14.
            return Math.Round(UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Millimeters));
        }
    }

    //A linked model with its approved openings and the pending changes.
    public sealed class LinkedModel
    {
        public LinkedModel(ElementId linkId, string title, int total, List<OpeningItem> approved,
            Dictionary<long, string> changes = null)
        {
            LinkId = linkId;
            Title = title;
            // Null arguments become empty collections so callers can enumerate without checks.
            Approved = approved ?? new List<OpeningItem>();
            Changes = changes ?? new Dictionary<long, string>();
            // Detail is fixed at construction, so later changes to Approved do not update the
            // count shown.
            Detail = StringTable.GetString565() + total.ToString() + StringTable.GetString569() +
                     Approved.Count.ToString();
        }

        public ElementId LinkId { get; }
        public string Title { get; }
        public string Detail { get; }
        public List<OpeningItem> Approved { get; }
        public Dictionary<long, string> Changes { get; }

        public string Label
        {
            get { return Title + StringTable.GetString40() + Detail; }
        }

        public override string ToString()
        {
            return Label;
        }
    }

    //A word with the number of its occurrences.
    public sealed class WordCount
    {
        public WordCount(string word, string label, int count)
        {
            Word = word;
            Count = count;
            // Label is built from the label argument, not from Word.
            Label = label + StringTable.GetString40() + count.ToString();
        }

        public string Word { get; }
        public int Count { get; }
        public string Label { get; }

        public override string ToString()
        {
            return Label;
        }
    }

    //One opening with its state: new, already there, changed or replaced.
    public sealed class ElementChange
    {
        public ElementChange(OpeningItem item, bool already, string change = null)
        {
            // item must not be null, since its members are read here.
            Name = item.Name;
            Already = already;
            Change = change;
            // Change is assigned before this line because Replaced and Changed read it; a replaced
            // opening gets only the replacement note, a changed one gets its note followed by the
            // change text.
            Detail = item.Detail + (Replaced
                ? StringTable.GetString571()
                : Changed ? StringTable.GetString570() + Change : string.Empty);
        }

        public string Name { get; }
        public string Detail { get; }
        public bool Already { get; }
        public string Change { get; }

        public bool Changed
        {
            get { return Change != null; }
        }

        public bool Replaced
        {
            get { return Change == StringTable.GetString572(); }
        }

        public bool Settled
        {
            // Already present with no change string of any kind, replacement included.
            get { return Already && !Changed; }
        }

        public string StateLabel
        {
            get
            {
                // Replaced is tested first because a replaced entry also carries a change string;
                // the order is replaced, changed, already there, new.
                if (Replaced)
                {
                    return StringTable.GetString575();
                }
                if (Changed)
                {
                    return StringTable.GetString73();
                }
                if (Already)
                {
                    return StringTable.GetString574();
                }
                return StringTable.GetString573();
            }
        }

        public override string ToString()
        {
            return Name + StringTable.GetString28() + Detail + StringTable.GetString28() + StateLabel;
        }
    }
}
