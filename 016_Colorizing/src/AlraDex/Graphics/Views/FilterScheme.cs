using System;
using System.Windows;
using System.Windows.Media;
using Colorizing;
using AlraDex.Core.Views;
using Strings;
using CompareOperator = AlraDex.Graphics.Services.FilterOperator;

namespace AlraDex.Graphics.Views
{
    /// <summary>
    /// Scheme of a filter: the element tiles of the whole model and of the
    /// current view, marked by whether they match the chosen operator.
    /// </summary>
    public sealed class FilterScheme : SchemeElement
    {
        /// <summary>
        /// Creates a scheme of fixed size.
        /// </summary>
        public FilterScheme()
        {
            // Fixed size matches the coordinates of the boxes and tiles below, which are absolute
            // and do not scale.
            Width = 240;
            Height = 160;
        }

        /// <summary>
        /// Depends on the operator property
        /// </summary>
        public static readonly DependencyProperty OperatorProperty = Register(StringTable.StringEntry49(), CompareOperator.Equals, typeof(FilterScheme));
        /// <summary>
        /// Depends on the whole model property
        /// </summary>
        public static readonly DependencyProperty WholeModelProperty = Register(StringTable.StringEntry50(), false, typeof(FilterScheme));

        /// <summary>
        /// Operator the highlighted tiles match.
        /// </summary>
        public CompareOperator Operator
        {
            get => (CompareOperator)GetValue(OperatorProperty);
            set => SetValue(OperatorProperty, value);
        }

        /// <summary>
        /// Whether the filter covers the whole model rather than the current view.
        /// </summary>
        public bool WholeModel
        {
            get => (bool)GetValue(WholeModelProperty);
            set => SetValue(WholeModelProperty, value);
        }

        /// <summary>
        /// Where the operator tag is drawn.
        /// </summary>
        public static readonly Point ConditionAt = new Point(120, 11);

        /// <summary>
        /// Whole model box.
        /// </summary>
        public static readonly Rect Model = new Rect(3, 25, 234, 132);
        /// <summary>
        /// Current view box.
        /// </summary>
        public static readonly Rect View = new Rect(50, 32, 140, 118);

        /// <summary>
        /// View tiles sit in three columns and two rows; the outside tiles take the side columns at
        /// the same two rows.
        /// </summary>
        private static readonly double[] ViewColumns = { 74, 120, 166 };
        private static readonly double[] OutsideColumns = { 26.5, 213.5 };
        private static readonly double[] Rows = { 76, 120 };

        /// <summary>
        /// Bounds of the element tile at the given index.
        /// </summary>
        public static Rect Element(int index)
        {
            double left, top;
            if (FilterRules.IsInsideView(index))
            {
                // View index 4 gives column 120 and row 120, so its tile spans 103 to 137 by 107
                // to 133.
                left = ViewColumns[index % 3];
                top = Rows[index / 3];
            }
            else
            {
                // Outside tiles are counted from 6; index 7 gives i = 1, column 26.5, row 120, on
                // the left side at the lower row.
                var i = index - 6;
                left = OutsideColumns[i / 2];
                top = Rows[i % 2];
            }
            // Tiles are 34 by 26, centred on their column and row.
            return new Rect(left - 17, top - 13, 34, 26);
        }

        #region Overrides of SchemeElement

        /// <summary>
        /// Draws both boxes, the element tiles and the operator tag.
        /// </summary>
        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            var currentOperator = Operator;
            var wholeModel = WholeModel;

            // The active scope is drawn in the accent colour and the other dashed or plain, so the
            // two scopes are told apart.
            dc.DrawRoundedRectangle((Brush)null, wholeModel
                ? ink.Pen(SchemeRole.New, 1.5)
                : ink.Pen(SchemeRole.Hint, 1, SchemeDraw.GhostDash), Model, 4, 4);
            dc.DrawRectangle((Brush)null, wholeModel
                ? ink.Pen(SchemeRole.Muted, 1)
                : ink.Pen(SchemeRole.New, 1.5), View);

            Caption(dc, ink, StringTable.StringEntry47(), new Point(Model.Left + 5, Model.Top + 3), wholeModel);
            Caption(dc, ink, StringTable.StringEntry48(), new Point(View.Left + 5, View.Top + 3), !wholeModel);

            // Runs over all ten tiles, matching FilterRules.Count.
            for (var index = 0; index < 10; index++)
            {
                var box = Element(index);
                // In view scope outside tiles are drawn as open boxes whether they match or not.
                var outside = !wholeModel && !FilterRules.IsInsideView(index);
                var selected = FilterRules.IsHighlighted(currentOperator, wholeModel, index);

                SchemeDraw.Box(dc, ink, box, outside ? SchemeMark.Ghost
                    : selected ? SchemeMark.New : SchemeMark.None);

                var text = FilterRules.PickMark(currentOperator, index);
                // Tiles with an empty mark get no tag.
                if (!string.IsNullOrEmpty(text))
                {
                    var center = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
                    SchemeDraw.Tag(dc, ink, center, text, outside
                        ? SchemeRole.Hint : selected ? SchemeRole.New : SchemeRole.Body);
                }
            }

            SchemeDraw.Tag(dc, ink, ConditionAt,
                FilterRules.GetOperatorName(currentOperator), SchemeRole.New);
        }

        private static void Caption(DrawingContext dc, SchemeInk ink, string text, Point topLeft, bool scope)
        {
            var size = SchemeDraw.Measure(ink, text, 10);
            // Text is placed by its centre, so half the measured size is added to keep the
            // top-left corner at topLeft.
            SchemeDraw.Text(dc, ink, text, new Point(topLeft.X + size.Width / 2, topLeft.Y + size.Height / 2),
                scope ? ink.Of(SchemeRole.New) : ink.Of(SchemeRole.Hint), 10);
        }
        #endregion
    }
}
