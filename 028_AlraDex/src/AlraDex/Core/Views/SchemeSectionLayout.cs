/*
 * Holds the rectangles of a section's six layers: finish, core, plaster above and below, screed
 * and slab. They are settable only within this assembly.
 */
using System.Windows;

namespace AlraDex.Core.Views
{
    // The rectangles of a section's layers.
    public sealed class SchemeSectionLayout
    {
        public Rect Finish { get; internal set; }
        public Rect Core { get; internal set; }
        public Rect PlasterAbove { get; internal set; }
        public Rect PlasterBelow { get; internal set; }
        public Rect Screed { get; internal set; }
        public Rect Slab { get; internal set; }
    }
}
