using AlraDex.Core.Views;
using System.Windows;
using System.Windows.Media;

namespace AlraDex.LinkManager.Views
{
    /// <summary>
    /// presentation sketch of one link — the host, the link, where the link file points, and what is about to
    /// happen to it.
    ///
    /// The file sits above the link, to its right, and the line between them runs straight from the file to a corner of the link.
    /// </summary>
    public sealed class LinkScheme : SchemeElement
    {
        private const double LabelY = 134;

        public LinkScheme()
        {
            Width = 240;
            Height = 160;
        }

        /// <summary>
        /// the link's state, as the link manager words it, or null when the link has no entry in the host model.
        /// </summary>
        public string Status
        {
            get => (string)GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        /// <summary>how many places the host holds the link at, when the host holds it at more than one.</summary>
        public int Placements
        {
            get => (int)GetValue(PlacementsProperty);
            set => SetValue(PlacementsProperty, value);
        }

        /// <summary>what the apply does to the link. unchanged links pass <see cref="PatchAction.None"/>.</summary>
        public PatchAction Action
        {
            get => (PatchAction)GetValue(ActionProperty);
            set => SetValue(ActionProperty, value);
        }

        /// <summary>
        /// marks the link this scheme depicts with a frame around it.
        /// </summary>
        public bool Checked
        {
            get => (bool)GetValue(CheckedProperty);
            set => SetValue(CheckedProperty, value);
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            var status = Status;
            var action = Action;
            var type = ink.Of(SchemeRole.Type);
            SchemeDraw.Box(dc, ink, HostArea, SchemeMark.None, false);

            var rule = ink.Pen(SchemeRole.Rule, 1);
            dc.DrawLine(rule, new Point(HostArea.Left + 46, HostArea.Top), new Point(HostArea.Left + 46, HostArea.Top + 40));
            dc.DrawLine(rule, new Point(HostArea.Left, HostArea.Top + 40), new Point(HostArea.Right, HostArea.Top + 40));

            // LabelY 134 puts the labels below the host, whose bottom is at 116, and below the
            // second placement, whose bottom is at 120.
            SchemeDraw.Text(dc, ink, SchemeStrings.HostLabel, new Point(HostArea.Left + HostArea.Width / 2, LabelY), type, 10);

            // Only this case returns before any link or file is drawn. A null status with an Add
            // action falls through and draws only the added host and file pair below.
            if (status == null && action != PatchAction.Add)
            {
                // an entry for a link the host doesn't yet hold — the scheme shows the host and the file beside it.
                SchemeDraw.Box(dc, ink, LinkArea, SchemeMark.New, false);
                SchemeDraw.Box(dc, ink, FileArea, SchemeMark.New, false);
                return;
            }

            // Without a status there is no existing link to draw, so an Add over a null status
            // shows just the host and the new pair.
            if (status != null) DrawLink(dc, ink, status, action);

            if (action == PatchAction.Add)
            {
                SchemeDraw.Box(dc, ink, AddedArea, SchemeMark.Kept, true);
                SchemeDraw.Sheet(dc, ink, AddedFileArea, SchemeRole.Resolved, false);
                // The connector runs horizontally from the middle of the new file's left edge,
                // here (94,21), to the added host's right edge at (76,21). Its glyph sits at the
                // midpoint, x 85.
                var younger = new Point(AddedFileArea.Left, AddedFileArea.Top + AddedFileArea.Height / 2);
                var parent = new Point(AddedArea.Right, younger.Y);
                dc.DrawLine(ink.Pen(SchemeRole.Resolved, 1), younger, parent);
                SchemeDraw.Link(dc, ink, new Point((younger.X + parent.X) / 2, younger.Y), false, SchemeRole.Resolved);
            }
        }

        /// <summary>
        /// draws the link's box, the file it points at and the line between them; on a repath, also the file the
        /// patch points it at instead.
        /// </summary>
        private void DrawLink(DrawingContext dc, SchemeInk ink, string status, PatchAction action)
        {
            var type = ink.Of(SchemeRole.Type);
            var loaded = status == AlraDex.LinkManager.Lang.LoadedOK;
            var absent = status == AlraDex.LinkManager.Lang.Deleted;

            if (Checked)
            {
                var mark = LinkArea;
                // Rect is a struct, so Union and Inflate change this local copy and never the
                // static LinkArea. With a second placement the frame spans both boxes:
                // (134,62,58,46) joined with (146,74,58,46) gives (134,62,70,58), and inflating by
                // 5 gives (129,57,80,68).
                if (Placements > 1) mark.Union(SecondArea);
                mark.Inflate(5, 5);
                SchemeDraw.Box(dc, ink, mark, SchemeMark.Changed, false);
            }

            bool planned;
            var outline = OutlineOf(status, action, out planned);
            // The second placement is drawn first so the first box is painted over it and appears
            // in front.
            if (Placements > 1) SchemeDraw.Box(dc, ink, SecondArea, outline, planned);
            SchemeDraw.Box(dc, ink, LinkArea, outline, planned);
            SchemeDraw.Text(dc, ink, SchemeStrings.LinkLabel, new Point(LinkArea.Left + LinkArea.Width / 2, LabelY), type, 10);

            // The line runs from the bottom centre of the file, (213,42), to a point 12 px in from
            // the link's top right, (180,62). Its glyph sits at (196.5,52).
            var anchor = new Point(FileArea.Left + FileArea.Width / 2, FileArea.Bottom);
            var target = new Point(LinkArea.Right - 12, LinkArea.Top);
            var label = new Point((anchor.X + target.X) / 2, (anchor.Y + target.Y) / 2);

            // A repath returns here, so the failure dash and the reload arrow below never apply to
            // it.
            if (action == PatchAction.Repath)
            {
                SchemeDraw.Box(dc, ink, FileArea, SchemeMark.New, false);
                dc.DrawLine(ink.Pen(SchemeRole.Type, 1, SchemeDraw.GhostDash), anchor, target);
                SchemeDraw.Link(dc, ink, label, true, SchemeRole.Type);
                SchemeDraw.Sheet(dc, ink, NewFileArea, SchemeRole.Resolved, false);
                var newAnchor = new Point(NewFileArea.Left + NewFileArea.Width / 2, NewFileArea.Top);
                var newTarget = new Point(LinkArea.Right, LinkArea.Bottom - 10);
                dc.DrawLine(ink.Pen(SchemeRole.Resolved, 1), newAnchor, newTarget);
                SchemeDraw.Link(dc, ink, new Point((newAnchor.X + newTarget.X) / 2, (newAnchor.Y + newTarget.Y) / 2), false, SchemeRole.Resolved);
                return;
            }

            if (absent) SchemeDraw.Box(dc, ink, FileArea, SchemeMark.New, false);
            else SchemeDraw.Sheet(dc, ink, FileArea, SchemeRole.Default, false);

            SchemeRole ink2;
            // A delete takes precedence over every status, and a deleted file takes precedence
            // over a loaded one.
            if (action == PatchAction.Delete) ink2 = SchemeRole.Changed;
            else if (absent) ink2 = SchemeRole.Changed;
            else if (loaded) ink2 = SchemeRole.Edited;
            else ink2 = SchemeRole.Type;

            // The line is dashed when the file is deleted, or when the link is not loaded and is
            // not being deleted. A delete of a loaded or unloaded link keeps a solid line.
            var failure = absent || (action != PatchAction.Delete && !loaded);
            dc.DrawLine(failure ? ink.Pen(ink2, 1, SchemeDraw.GhostDash) : ink.Pen(ink2, 1), anchor, target);
            SchemeDraw.Link(dc, ink, label, absent || action == PatchAction.Delete, ink2);
            if (action == PatchAction.Reload)
            {
                // the reload arrow over the same line.
                var direction = target - anchor;
                direction.Normalize();
                // The arrow is shifted 9 px perpendicular to the line so it runs beside it rather
                // than over it. It is trimmed by 2 px at the file end and 5 px at the link end.
                // Here the direction is (-33,20) before normalising.
                var offset = new Vector(direction.Y, -direction.X) * 9;
                SchemeDraw.Arrow(dc, ink, anchor + offset + direction * 2, target + offset - direction * 5, SchemeRole.Resolved);
            }
        }

        private static SchemeMark OutlineOf(string status, PatchAction action, out bool planned)
        {
            planned = false;
            // The action is tested before the status, so an unload or delete outline wins whatever
            // state the link is in.
            if (action == PatchAction.Unload) return SchemeMark.Suppressed;
            if (action == PatchAction.Delete) return SchemeMark.Removed;
            if (status == AlraDex.LinkManager.Lang.LoadedOK) return SchemeMark.Unchanged;

            // every other state is drawn dashed.
            planned = true;
            // A missing or deleted file keeps the plain outline but dashed. Any other status that
            // is not loaded gets no mark and is dashed.
            if (status == AlraDex.LinkManager.Lang.FileNotFoundError || status == AlraDex.LinkManager.Lang.Deleted) return SchemeMark.Unchanged;
            return SchemeMark.None;
        }

        /// <summary>the host, to the link's left</summary>
        public static readonly Rect HostArea = new Rect(12, 44, 92, 72);

        /// <summary>the link</summary>
        public static readonly Rect LinkArea = new Rect(134, 62, 58, 46);

        /// <summary>a second place the host holds the link, behind and below the first</summary>
        public static readonly Rect SecondArea = new Rect(146, 74, 58, 46);

        /// <summary>the file the link currently points at, above it</summary>
        public static readonly Rect FileArea = new Rect(200, 8, 26, 34);

        /// <summary>the file the link is about to point at, below and to the right of it</summary>
        public static readonly Rect NewFileArea = new Rect(210, 118, 26, 34);

        /// <summary>the host a new entry belongs to, to the left of the file it reads</summary>
        public static readonly Rect AddedArea = new Rect(20, 8, 56, 28);

        /// <summary>the file a new entry reads, to the right of its host</summary>
        public static readonly Rect AddedFileArea = new Rect(94, 6, 22, 30);

        /// <summary>
        /// A null default means a fresh scheme takes the early return in Draw unless Action is Add.
        /// </summary>
        public static readonly DependencyProperty StatusProperty = Register<string>(nameof(Status), null, typeof(LinkScheme));
        /// <summary>
        /// The default of 1 leaves the second placement and the widened frame undrawn.
        /// </summary>
        public static readonly DependencyProperty PlacementsProperty = Register(nameof(Placements), 1, typeof(LinkScheme));
        public static readonly DependencyProperty ActionProperty = Register(nameof(Action), PatchAction.None, typeof(LinkScheme));
        public static readonly DependencyProperty CheckedProperty = Register(nameof(Checked), false, typeof(LinkScheme));
    }
}
