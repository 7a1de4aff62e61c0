/*
 * Draws a fixed 240 by 160 scheme of where an export lands: a default output folder and an own
 * folder side by side at the top, a subfolder row tagged with the format label, the output
 * document, and an optional backup box. Draw reads the dependency properties fresh on each call
 * and takes every pen and brush from the ink's roles. OwnActive picks which top folder the tree of
 * connectors hangs from. The nullable Subfolder and RemoveBackup are tested against one value
 * each, so null takes the side of true or false as each test decides.
 */
using System.Windows;
using System.Windows.Media;
using App;
using App.Strings;
using AlraDex.Core.Views;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace AlraDex.ModelExport.Views
{
    /// <summary>
    /// The export dialog's destination scheme -- folders shown together with the file.
    /// </summary>
    /// <remarks>
    /// The bodies are drawn as folders with a tab on top, so a filled folder and its
    /// dashed outline stay separable in every palette.
    /// </remarks>
    public sealed class FolderScheme : SchemeElement
    {
        public static readonly DependencyProperty FormatProperty =
            Register(StringTable.StringAt49(), SourceFormat.Rvt, typeof(FolderScheme));

        public static readonly DependencyProperty SubfolderProperty =
            Register(StringTable.StringAt50(), (bool?)true, typeof(FolderScheme));

        public static readonly DependencyProperty UseOwnProperty =
            Register(StringTable.StringAt51(), (bool?)false, typeof(FolderScheme));

        public static readonly DependencyProperty OwnPathProperty =
            Register<string>(StringTable.StringAt52(), null, typeof(FolderScheme));

        public static readonly DependencyProperty ShowBackupProperty =
            Register(StringTable.StringAt53(), false, typeof(FolderScheme));

        public static readonly DependencyProperty RemoveBackupProperty =
            Register(StringTable.StringAt54(), (bool?)true, typeof(FolderScheme));

        /// <summary>
        /// Layout in the 240 by 160 space the constructor sets; Draw uses only the Y of
        /// SubfolderRow and FileRow and places its own X and sizes.
        /// </summary>
        public static readonly Rect Output = new Rect(14, 22, 50, 32);
        public static readonly Rect OwnFolder = new Rect(130, 22, 50, 32);
        public static readonly Rect SubfolderRow = new Rect(0, 60, 240, 32);
        public static readonly Rect FileRow = new Rect(0, 98, 240, 34);

        public FolderScheme()
        {
            Width = 240;
            Height = 160;
        }

        public SourceFormat Format
        {
            get => (SourceFormat)GetValue(FormatProperty);
            set => SetValue(FormatProperty, value);
        }

        public bool? Subfolder
        {
            get => (bool?)GetValue(SubfolderProperty);
            set => SetValue(SubfolderProperty, value);
        }

        public bool? UseOwn
        {
            get => (bool?)GetValue(UseOwnProperty);
            set => SetValue(UseOwnProperty, value);
        }

        public string OwnPath
        {
            get => (string)GetValue(OwnPathProperty);
            set => SetValue(OwnPathProperty, value);
        }

        public bool ShowBackup
        {
            get => (bool)GetValue(ShowBackupProperty);
            set => SetValue(ShowBackupProperty, value);
        }

        public bool? RemoveBackup
        {
            get => (bool?)GetValue(RemoveBackupProperty);
            set => SetValue(RemoveBackupProperty, value);
        }

        /// <summary>
        /// Needs UseOwn exactly true, with null counting as off, and a path with non-blank text; a
        /// ticked box with a blank path still leaves Output as the body.
        /// </summary>
        public bool OwnActive => UseOwn == true && !string.IsNullOrWhiteSpace(OwnPath);

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            bool clean = OwnActive;
            Rect body = clean ? OwnFolder : Output;
            // Output is always drawn; while the own folder is active it turns into an unfilled,
            // muted, dashed ghost.
            IconPainter.DrawTabbedFrame(dc, clean ? ink.Pen(SchemeRole.Muted, 1, SchemeDraw.GhostDash) : ink.Pen(SchemeRole.Text, 1.5), clean ? null : ink.Fill, Output);
            // Three looks for the own folder: active gives a solid Kept pen with fill; ticked with
            // a blank path gives a dashed New pen; anything else gives a muted dash.
            Pen accent = clean ? ink.Pen(SchemeRole.Kept, 1.8) : (UseOwn == true ? ink.Pen(SchemeRole.New, 1.5, SchemeDraw.GhostDash) : ink.Pen(SchemeRole.Muted, 1, SchemeDraw.GhostDash));
            IconPainter.DrawTabbedFrame(dc, accent, clean ? ink.Fill : null, OwnFolder);
            // The label is pushed 10 right of the folder's centre: 14 + 25 + 10 = 49, while the
            // own folder's label sits centred at 130 + 25 = 155.
            SchemeDraw.Text(dc, ink, StringTable.StringAt47(), new Point(Output.X + Output.Width / 2 + 10, 12), ink.Of(clean ? SchemeRole.Muted : SchemeRole.Text), 9);
            SchemeDraw.Text(dc, ink, StringTable.StringAt48(), new Point(OwnFolder.X + OwnFolder.Width / 2, 12), ink.Of(clean ? SchemeRole.Kept : (UseOwn == true ? SchemeRole.New : SchemeRole.Muted)), 9);
            Pen panel = ink.Pen(SchemeRole.Thin, 1);
            // X of the vertical connector dropping from the body: 24 under Output, 140 under
            // OwnFolder.
            double anchor = body.X + 10;
            // With Output as body, sub is 44 by 26 at (36, 62) and file is 20 by 26 at (58, 102);
            // under OwnFolder both shift right by 116.
            Rect sub = new Rect(body.X + 22, SubfolderRow.Y + 2, 44, 26);
            Rect file = new Rect(sub.X + 22, FileRow.Y + 4, 20, 26);
            string extension = IconPainter.GetFormatLabel(Format);
            // A null Subfolder draws the same solid subfolder as true.
            if (Subfolder != false)
            {
                // Elbow connector: down from the body's bottom to the sub row's height sub.Y + 16,
                // then right to the subfolder's left edge.
                dc.DrawLine(panel, new Point(anchor, body.Bottom), new Point(anchor, sub.Y + 16));
                dc.DrawLine(panel, new Point(anchor, sub.Y + 16), new Point(sub.X, sub.Y + 16));
                IconPainter.DrawTabbedFrame(dc, ink.Pen(SchemeRole.Text, 1.5), ink.Fill, sub);
                SchemeDraw.Text(dc, ink, extension, new Point(sub.X + sub.Width / 2, sub.Y + 16), ink.Of(SchemeRole.Text), 9);
                // Second elbow from 10 inside the subfolder down to file.Y + 13, then right to the
                // file.
                dc.DrawLine(panel, new Point(sub.X + 10, sub.Bottom), new Point(sub.X + 10, file.Y + 13));
                dc.DrawLine(panel, new Point(sub.X + 10, file.Y + 13), new Point(file.X, file.Y + 13));
            }
            else
            {
                // With no subfolder a muted dashed ghost still holds the row, and the connector
                // skips it straight down to the file.
                IconPainter.DrawTabbedFrame(dc, ink.Pen(SchemeRole.Muted, 1, SchemeDraw.GhostDash), null, sub);
                SchemeDraw.Text(dc, ink, extension, new Point(sub.X + sub.Width / 2, sub.Y + 16), ink.Of(SchemeRole.Muted), 9);
                dc.DrawLine(panel, new Point(anchor, body.Bottom), new Point(anchor, file.Y + 13));
                dc.DrawLine(panel, new Point(anchor, file.Y + 13), new Point(file.X, file.Y + 13));
            }
            // The document is always drawn in its active look.
            IconPainter.DrawFolderOutline(dc, ink, file, Format, true);
            if (!ShowBackup)
            {
                return;
            }

            // The backup box sits 10 right of the file: 28 by 20 at (88, 106) under Output.
            Rect box = new Rect(file.Right + 10, file.Y + 4, 28, 20);
            // Only an exact true draws the crossed-out dashed danger box; null and false both draw
            // a solid filled box.
            if (RemoveBackup == true)
            {
                Pen dropped = ink.Pen(SchemeRole.Danger, 1.5, SchemeDraw.GhostDash);
                IconPainter.DrawTabbedFrame(dc, dropped, null, box);
                Pen mark = ink.Pen(SchemeRole.Danger, 1.5);
                dc.DrawLine(mark, new Point(box.Left + 4, box.Top + 6), new Point(box.Right - 4, box.Bottom - 3));
                dc.DrawLine(mark, new Point(box.Left + 4, box.Bottom - 3), new Point(box.Right - 4, box.Top + 6));
            }
            else
            {
                Pen keep = ink.Pen(SchemeRole.Text, 1.5);
                IconPainter.DrawTabbedFrame(dc, keep, ink.Fill, box);
            }
        }
    }
}
