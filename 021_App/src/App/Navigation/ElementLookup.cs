/*
 * Holds one row of an id lookup and keeps it bindable as the row is resolved or lost. A row starts
 * from one of three factories: from an element already located, from a parsed number with no
 * element yet, or from text that could not be read as a number. Later, SetElement and MarkMissing
 * change the row's state and then raise PropertyChanged for a fixed list of names taken from the
 * string table. Found, NotFound, InLink and Badge are not stored; they are read from Element and
 * Gone each time they are asked for. Gone records that a row once had an element and then lost it.
 */
using System.ComponentModel;
using System.Globalization;
using AlraDex.Core.Elements;
using Resources;

namespace App.Navigation
{
    /// <summary>
    /// One row of the lookup result: a number, where it was found and what stands on it.
    /// </summary>
    public class ElementLookup : INotifyPropertyChanged
    {
        public const string HostLabel = "эта модель";

        public LocatedElement Element { get; private set; }

        public string IdText { get; private set; }

        public string Source { get; private set; }

        /// <summary>
        /// Name of the element's category followed by its own name.
        /// </summary>
        public string Name { get; private set; }

        public string Note { get; private set; }

        public bool Found => Element != null;

        public bool NotFound => Element == null;

        public bool InLink => Element != null && Element.InLink;

        public bool Gone { get; private set; }

        /// <summary>
        /// Found rows show their source. Unfound rows show one of two table texts, chosen by
        /// whether the row had an element before and then lost it.
        /// </summary>
        public string Badge => Found ? Source : (Gone ? StringTable.Text77() : StringTable.Text76());

        public long Number { get; private set; }

        public string File { get; private set; }

        public string FoundIn { get; private set; }

        public long LinkNumber { get; private set; }

        public long TypeNumber { get; private set; }

        public static ElementLookup FromElement(LocatedElement record)
        {
            // File is filled only for linked records. Apply then sets the element, source, name
            // and id numbers. Note stays null and Gone stays false.
            ElementLookup lookup = new ElementLookup { Number = record.Number };
            lookup.File = record.InLink ? record.SourceTitle : string.Empty;
            lookup.IdText = record.Number.ToString(CultureInfo.InvariantCulture);
            lookup.Apply(record);
            return lookup;
        }

        public static ElementLookup FromNumber(long number, string file, string note)
        {
            // No element is set, so Found is false. Source takes the file unless the file is
            // blank, and then it is empty.
            return new ElementLookup
            {
                Number = number,
                File = file ?? string.Empty,
                IdText = number.ToString(CultureInfo.InvariantCulture),
                Source = string.IsNullOrWhiteSpace(file) ? string.Empty : file,
                Note = note
            };
        }

        /// <summary>
        /// A row for text that could not be read as a number.
        /// </summary>
        public static ElementLookup FromText(string raw)
        {
            // Number stays 0 and Element stays null, so the row reports NotFound and shows the
            // not-found badge.
            return new ElementLookup
            {
                IdText = raw,
                Note = StringTable.Text78()
            };
        }

        public void SetElement(LocatedElement found)
        {
            // A null result leaves the row exactly as it was. Clearing a row goes through
            // MarkMissing.
            if (found == null)
            {
                return;
            }
            Apply(found);
            // A row found again is no longer gone.
            Gone = false;
            // Clears any earlier note, such as the one MarkMissing left.
            Note = null;
            // Raised only after every field is set, so a binding that reacts reads the new values
            // together.
            RaiseAllChanged();
        }

        public void MarkMissing(string note)
        {
            // Gone turns true only when this call removes an element. Because of the |=, later
            // calls keep it true, and only SetElement resets it. Example: a found row gets Gone =
            // true; a second call sees wasFound false but Gone stays true; a row that was never
            // found keeps Gone false.
            bool wasFound = Element != null;
            Element = null;
            Gone |= wasFound;
            Note = note;
            RaiseAllChanged();
        }

        private void Apply(LocatedElement record)
        {
            Element = record;
            // Host elements get a fixed label from the string table, while linked ones get the
            // link's title. FoundIn stays empty for the host.
            Source = record.InLink ? record.SourceTitle : StringTable.Text79();
            Name = DescribeElement(record);
            FoundIn = record.InLink ? record.SourceTitle : string.Empty;
            // The value is 0 when the element is in the host model or the link object is null.
            LinkNumber = record.InLink && record.Link != null ? ElementIds.Number(record.Link.Id) : 0L;
            long typeNumber = 0L;
            // The type number is read only for host elements. For linked ones it stays 0.
            if (!record.InLink)
            {
                try
                {
                    typeNumber = ElementIds.Number(record.Element.GetTypeId());
                }
                catch
                {
                    // If reading the type id throws, the row keeps 0 and is still built.
                    typeNumber = 0L;
                }
            }
            TypeNumber = typeNumber;
        }

        private void RaiseAllChanged()
        {
            // Nine property names come from the string table. PropertyChanged is raised once for
            // each name, in this order.
            string[] names = new string[]
            {
                StringTable.Text80(),
                StringTable.Text81(),
                StringTable.Text82(),
                StringTable.Text83(),
                StringTable.Text84(),
                StringTable.Text85(),
                StringTable.Text16(),
                StringTable.Text86(),
                StringTable.Text87()
            };
            foreach (string name in names)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Joins category and name with a table separator. If one of them is blank, only the other
        /// is returned; if both are blank, the result is empty. Any exception while reading the
        /// element also gives an empty string.
        /// </summary>
        private static string DescribeElement(LocatedElement record)
        {
            try
            {
                Autodesk.Revit.DB.Element element = record.Element;
                // Some elements have no category, so a null Category is treated as blank rather
                // than dereferenced.
                string category = element.Category != null ? element.Category.Name : string.Empty;
                string name = element.Name;
                if (string.IsNullOrWhiteSpace(category))
                {
                    return name ?? string.Empty;
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    return category;
                }
                return category + StringTable.Text88() + name;
            }
            catch
            {
                return string.Empty;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
