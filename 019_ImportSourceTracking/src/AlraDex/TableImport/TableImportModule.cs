/*
 * Adds an "Импорт из Excel" push button to a Revit ribbon panel, and provides a WPF element that
 * paints part of an xlsx sheet as a spreadsheet grid. Part sets the renderer's role: column header
 * strip, row header strip, or data area. Each role builds the same column and row offsets in
 * Recompute, so strips given the same sheet and range line up with the data. Recompute must run
 * after any change to the range, sheet or size limits, because drawing and hit testing do nothing
 * until the offsets exist. The data pass draws grid lines, then each cell or merge with fill,
 * borders and text, then the picked range and an outer frame.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.Core.Themes;
using AlraDex.Core.Xlsx;
using TableImportIcon = ImportSourceTracking.ToolbarIcon;
using SheetGridPart = ImportSourceTracking.HeaderRegion;

namespace AlraDex.TableImport {
  public class TableImportModule : AlraDex.Core.IRibbonModule {
    public string Name => "Импорт из Excel";
    public int Order => 40;
    public void Register(Autodesk.Revit.UI.UIControlledApplication app, string tabName) {
      RibbonPanel panel = RibbonHelper.GetOrCreatePanel(app, tabName, "Экспорт", RibbonSection.Common);
      // PushButtonData needs an assembly path plus a full class name, so the command class is
      // loaded from the same assembly as this module.
      string assemblyPath = Assembly.GetExecutingAssembly().Location;
      var buttonData = new PushButtonData("TableImport", "Импорт из\nExcel", assemblyPath, "AlraDex.TableImport.Commands.TableImportCommand") {
        ToolTip = "Таблицы Excel в модели: вставка, список вставленных, обновление по изменившемуся файлу, замена источника. Чертёжный вид, легенда и спецификация"
      };
      // The "as" cast gives null if the added item is not a PushButton, and then icons are
      // skipped.
      var button = panel.AddItem(buttonData) as PushButton;
      if (button != null) {
        // Any failure while making the icons is swallowed, so the button stays on the ribbon
        // without images.
        try {
          SetIcons(button);
        } catch {
        }
      }
    }
    // Apart from Register, so that an imaging library that cannot be loaded fails inside the try
    // above rather than when Register itself is compiled.
    private static void SetIcons(PushButton button) {
      // The large image is rendered at 32 px and the small one at 16 px.
      button.LargeImage = TableImportIcon.RenderIcon(32);
      button.Image = TableImportIcon.RenderIcon(16);
    }
    public TableImportModule() { }
  }
}
namespace AlraDex.TableImport.Views {
  /// <summary>
  /// Decides from the focused element whether Delete should act on the list rather than on text
  /// input.
  /// </summary>
  public static class DeleteKey {
    public static bool Unlinks(object focused) {
      // Returns false only when focus is in a text box, rich text box or password box, so Delete
      // edits text there; any other object, including null, gives true.
      return !(focused is TextBoxBase) && !(focused is PasswordBox);
    }
  }
  /// <summary>
  /// The renderer paints either the data area or one header strip, depending on Part, with sizes
  /// and offsets computed in Recompute.
  /// </summary>
  internal sealed class SheetGridRenderer : System.Windows.FrameworkElement {
    public AlraDex.Core.Xlsx.XlsxSheet Sheet;
    public SheetGridPart Part;
    /// <summary>
    /// Until Built is set, hidden rows and columns keep their normal size, the light grid pen is
    /// used, and formatting is always drawn.
    /// </summary>
    public bool Built;
    public bool DrawGrid;
    /// <summary>
    /// Hidden rows and columns shrink to a 6 px strip rather than to zero, so they stay visible and
    /// can still be hit by ColAt and RowAt.
    /// </summary>
    public const double HiddenPx = 6;
    /// <summary>
    /// A column width is in characters, so the default 9.140625 chars becomes about 65.8 px before
    /// clamping.
    /// </summary>
    private const double PxPerChar = 7.2;
    /// <summary>
    /// This is 96/72, which turns points into device-independent pixels: 15 pt becomes 20 px.
    /// </summary>
    private const double PxPerPoint = 1.3333333333333333;
    internal const double SelectionFillOpacity = 0.3;
    /// <summary>
    /// These hold cumulative edges from 0; they have count + 1 entries, and the last entry is the
    /// total width or height.
    /// </summary>
    private double[] _colX;
    private double[] _rowY;
    /// <summary>
    /// First and last row and column form the inclusive sheet range that is shown.
    /// </summary>
    public int FirstRow = 1;
    public int FirstCol = 1;
    public int LastRow = 1;
    public int LastCol = 1;
    public bool KeepFormatting = true;
    /// <summary>
    /// These clamps keep extreme sheet sizes usable: a 30-character column (216 px) is drawn at 160
    /// px.
    /// </summary>
    public double ColPxMin = 22;
    public double ColPxMax = 160;
    public double RowPxMin = 15;
    public double RowPxMax = 40;
    public double HeaderColWidth = 34;
    public double HeaderRowHeight = 20;
    // The picked range, drawn over the cells; 0 is none.
    public int SelFirstRow, SelFirstCol, SelLastRow, SelLastCol;

    /// <summary>
    /// The theme event is static, so the handler is removed on Unloaded and the static event no
    /// longer holds the renderer.
    /// </summary>
    public SheetGridRenderer() {
      ThemeManager.ThemeChanged += OnThemeChanged;
      Unloaded += (s, e) => ThemeManager.ThemeChanged -= OnThemeChanged;
    }

    private void OnThemeChanged(object sender, System.EventArgs e) {
      InvalidateVisual();
    }

    public double ColWidthPx(int col) {
      if (Built && Sheet != null && Sheet.IsColumnHidden(col)) return HiddenPx;
      // With no sheet, the default Excel width is assumed.
      double chars = Sheet != null ? Sheet.ColumnWidth(col) : 9.140625;
      return Clamp(chars * PxPerChar, ColPxMin, ColPxMax);
    }
    public double RowHeightPx(int row) {
      if (Built && Sheet != null && Sheet.IsRowHidden(row)) return HiddenPx;
      // For example, 40 pt gives 53.3 px, which the row clamp reduces to 40 px.
      double points = Sheet != null ? Sheet.RowHeight(row) : 15d;
      return Clamp(points * PxPerPoint, RowPxMin, RowPxMax);
    }

    private static double Clamp(double v, double lo, double hi) {
      if (v < lo) return lo;
      if (v > hi) return hi;
      return v;
    }
    private static int ClampI(int v, int lo, int hi) {
      if (v < lo) return lo;
      if (v > hi) return hi;
      return v;
    }

    /// <summary>
    /// Builds the edge arrays: with FirstCol 2 and LastCol 4 there are 3 columns, and _colX holds 4
    /// edges. If the last index is before the first, the count is 0, both sizes become 0 and
    /// OnRender draws nothing.
    /// </summary>
    public void Recompute() {
      int cols = System.Math.Max(0, LastCol - FirstCol + 1);
      int rows = System.Math.Max(0, LastRow - FirstRow + 1);
      _colX = new double[cols + 1];
      for (int i = 0; i < cols; i++) _colX[i + 1] = _colX[i] + ColWidthPx(FirstCol + i);
      _rowY = new double[rows + 1];
      for (int i = 0; i < rows; i++) _rowY[i + 1] = _rowY[i] + RowHeightPx(FirstRow + i);
      double gridWidth = cols > 0 ? _colX[cols] : 0d;
      double gridHeight = rows > 0 ? _rowY[rows] : 0d;
      // Header strips take one dimension from the grid and one fixed size, so they match the data
      // area along the shared axis.
      switch (Part) {
        case SheetGridPart.ColumnHeaders:
          Width = gridWidth;
          Height = HeaderRowHeight;
          break;
        case SheetGridPart.RowHeaders:
          Width = HeaderColWidth;
          Height = gridHeight;
          break;
        default:
          Width = gridWidth;
          Height = gridHeight;
          break;
      }
      InvalidateVisual();
    }

    /// <summary>
    /// Linear scan over half-open intervals [left, right) that returns the sheet column; it returns
    /// -1 outside the grid or before Recompute, including at exactly the right edge.
    /// </summary>
    public int ColAt(double x) {
      if (_colX == null) return -1;
      for (int i = 0; i < _colX.Length - 1; i++)
        if (x >= _colX[i] && x < _colX[i + 1]) return FirstCol + i;
      return -1;
    }
    public int RowAt(double y) {
      if (_rowY == null) return -1;
      for (int i = 0; i < _rowY.Length - 1; i++)
        if (y >= _rowY[i] && y < _rowY[i + 1]) return FirstRow + i;
      return -1;
    }
    /// <summary>
    /// Clamps the point into the grid first, so a drag past an edge yields the first or last
    /// column; subtracting 0.01 keeps x below the half-open right edge.
    /// </summary>
    public int ColAtClamped(double x) {
      if (_colX == null || _colX.Length < 2) return -1;
      return ColAt(Clamp(x, _colX[0], _colX[_colX.Length - 1] - 0.01));
    }
    public int RowAtClamped(double y) {
      if (_rowY == null || _rowY.Length < 2) return -1;
      return RowAt(Clamp(y, _rowY[0], _rowY[_rowY.Length - 1] - 0.01));
    }

    /// <summary>
    /// A cell inside a merge returns the rectangle of the whole merge.
    /// </summary>
    public System.Windows.Rect CellRect(int row, int col) {
      XlsxMerge merge = Sheet != null ? Sheet.MergeAt(row, col) : null;
      if (merge == null) return RangeRect(row, col, row, col);
      return RangeRect(merge.RowFrom, merge.ColFrom, merge.RowTo, merge.ColTo);
    }
    /// <summary>
    /// Indices are clamped to the shown range, so a range that is partly shown is cropped. With
    /// columns 3..5 shown, a range from column 1 to 4 gives c0 = 0 and c1 = 1, which covers columns
    /// 3 and 4.
    /// </summary>
    public System.Windows.Rect RangeRect(int rowFrom, int colFrom, int rowTo, int colTo) {
      if (_colX == null || _rowY == null || _colX.Length < 2 || _rowY.Length < 2) return Rect.Empty;
      int c0 = ClampI(colFrom - FirstCol, 0, _colX.Length - 2);
      int c1 = ClampI(colTo - FirstCol, 0, _colX.Length - 2);
      int r0 = ClampI(rowFrom - FirstRow, 0, _rowY.Length - 2);
      int r1 = ClampI(rowTo - FirstRow, 0, _rowY.Length - 2);
      // A reversed range, with the end before the start, gives an empty rect.
      if (c1 < c0 || r1 < r0) return Rect.Empty;
      return new Rect(_colX[c0], _rowY[r0], _colX[c1 + 1] - _colX[c0], _rowY[r1 + 1] - _rowY[r0]);
    }

    private Rect ColBand(int ci) {
      return new Rect(_colX[ci], 0d, _colX[ci + 1] - _colX[ci], HeaderRowHeight);
    }
    private Rect RowBand(int ri) {
      return new Rect(0d, _rowY[ri], HeaderColWidth, _rowY[ri + 1] - _rowY[ri]);
    }

    /// <summary>
    /// Width and Height come from Recompute, and the guard skips drawing until the edge arrays have
    /// at least one row and one column.
    /// </summary>
    protected override void OnRender(DrawingContext dc) {
      double w = Width;
      double h = Height;
      if (w <= 0d || h <= 0d || _colX == null || _rowY == null || _colX.Length < 2 || _rowY.Length < 2) return;
      switch (Part) {
        case SheetGridPart.ColumnHeaders:
          RenderColumnHeaders(dc, w, h);
          break;
        case SheetGridPart.RowHeaders:
          RenderRowHeaders(dc, w, h);
          break;
        default:
          RenderData(dc, w, h);
          break;
      }
    }

    private void RenderData(DrawingContext dc, double w, double h) {
      Brush card = Brush("CardBrush", Brushes.White);
      Brush line = Brush("LineBrush", Brushes.LightGray);
      Brush lineStrong = Brush("LineStrongBrush", Brushes.Gray);
      Brush text = Brush("TextBrush", Brushes.Black);
      dc.DrawRectangle(card, null, new Rect(0d, 0d, w, h));
      int cols = _colX.Length - 1;
      int rows = _rowY.Length - 1;
      double dpi = SafeDpi();
      // Strong grid lines are used only once Built and DrawGrid are both set.
      var gridPen = new Pen(Built && DrawGrid ? lineStrong : line, 1d);
      // Plain mode, available only after Built, drops fills, borders and colours and keeps only
      // the text.
      bool plain = Built && !KeepFormatting;
      for (int i = 0; i <= cols; i++)
        dc.DrawLine(gridPen, new Point(_colX[i], _rowY[0]), new Point(_colX[i], _rowY[rows]));
      for (int i = 0; i <= rows; i++)
        dc.DrawLine(gridPen, new Point(_colX[0], _rowY[i]), new Point(_colX[cols], _rowY[i]));
      // These caches last one render pass and share brushes and typefaces across all cells.
      var colorCache = new Dictionary<int, Brush>();
      var typefaceCache = new Dictionary<string, Typeface>();
      var drawnMerges = new HashSet<XlsxMerge>();
      for (int ri = 0; ri < rows; ri++) {
        int row = FirstRow + ri;
        for (int ci = 0; ci < cols; ci++) {
          int col = FirstCol + ci;
          XlsxMerge merge = Sheet != null ? Sheet.MergeAt(row, col) : null;
          if (merge != null) {
            // The first visible cell of a merge (the anchor when it is in view) draws the merge.
            // Other cells covered by the merge are skipped so the merge is painted exactly once.
            if (!drawnMerges.Add(merge)) continue;
            // The merge rectangle is cropped to the shown range, so a merge that is partly
            // scrolled out still draws its shown part.
            Rect rect = RangeRect(merge.RowFrom, merge.ColFrom, merge.RowTo, merge.ColTo);
            if (rect.Width <= 0d || rect.Height <= 0d) continue;
            // Fill, text, left and top border come from the anchor cell; the right border is read
            // from the top-right cell and the bottom border from the bottom-left cell.
            XlsxCellStyle anchorStyle = Sheet.StyleAt(merge.RowFrom, merge.ColFrom);
            XlsxCell anchorCell = Sheet.GetCell(merge.RowFrom, merge.ColFrom);
            XlsxCellStyle rightStyle = Sheet.StyleAt(merge.RowFrom, merge.ColTo);
            XlsxCellStyle bottomStyle = Sheet.StyleAt(merge.RowTo, merge.ColFrom);
            // A merge always paints a fill, using the card colour when it has none, to cover the
            // inner grid lines drawn earlier; single cells paint only a real fill.
            Brush fill = anchorStyle.Fill.HasValue && !plain ? ResolveColorBrush(anchorStyle.Fill, colorCache) : card;
            PaintFill(dc, rect, fill, gridPen);
            if (!plain) {
              DrawSideBorders(dc, rect,
                anchorStyle.BorderLeft, anchorStyle.BorderLeftColor,
                rightStyle.BorderRight, rightStyle.BorderRightColor,
                anchorStyle.BorderTop, anchorStyle.BorderTopColor,
                bottomStyle.BorderBottom, bottomStyle.BorderBottomColor,
                lineStrong, colorCache);
            }
            DrawCellText(dc, rect, anchorStyle, anchorCell, text, colorCache, typefaceCache, dpi, plain);
          } else {
            Rect rect = RangeRect(row, col, row, col);
            // With no sheet, the default style and no cell are used, so only grid lines appear.
            XlsxCellStyle style = Sheet != null ? Sheet.StyleAt(row, col) : XlsxCellStyle.Default;
            XlsxCell cell = Sheet != null ? Sheet.GetCell(row, col) : null;
            if (style.Fill.HasValue && !plain) PaintFill(dc, rect, ResolveColorBrush(style.Fill, colorCache), gridPen);
            if (!plain) {
              DrawSideBorders(dc, rect,
                style.BorderLeft, style.BorderLeftColor,
                style.BorderRight, style.BorderRightColor,
                style.BorderTop, style.BorderTopColor,
                style.BorderBottom, style.BorderBottomColor,
                lineStrong, colorCache);
            }
            DrawCellText(dc, rect, style, cell, text, colorCache, typefaceCache, dpi, plain);
          }
        }
      }
      // A row or column of 0 means nothing is picked; min and max set the corners in order, so a
      // drag toward the top-left works too.
      if (SelFirstRow > 0 && SelFirstCol > 0) {
        Rect picked = RangeRect(System.Math.Min(SelFirstRow, SelLastRow), System.Math.Min(SelFirstCol, SelLastCol),
          System.Math.Max(SelFirstRow, SelLastRow), System.Math.Max(SelFirstCol, SelLastCol));
        Brush accent = Brush("AccentBrush", Brushes.DodgerBlue);
        // The theme brush may be shared or frozen, so a clone carries the changed opacity.
        Brush fill = accent.Clone();
        fill.Opacity = SelectionFillOpacity;
        if (!picked.IsEmpty) dc.DrawRectangle(fill, new Pen(accent, 2d), picked);
      }
      // The 0.5 offset puts the 1 px frame on whole pixels inside the bounds.
      dc.DrawRectangle(null, new Pen(lineStrong, 1d), new Rect(0.5, 0.5, w - 1d, h - 1d));
    }

    /// <summary>
    /// The grid outline is drawn again over the fill so the fill does not hide the cell edges.
    /// </summary>
    private static void PaintFill(DrawingContext dc, Rect rect, Brush fill, Pen gridOutline) {
      dc.DrawRectangle(fill, null, rect);
      dc.DrawRectangle(null, gridOutline, rect);
    }

    /// <summary>
    /// Each side with a style other than None is drawn along the rect edge, after the fill, so
    /// borders stay on top.
    /// </summary>
    private static void DrawSideBorders(DrawingContext dc, Rect rect,
        XlsxBorderStyle left, XlsxColor leftColor,
        XlsxBorderStyle right, XlsxColor rightColor,
        XlsxBorderStyle top, XlsxColor topColor,
        XlsxBorderStyle bottom, XlsxColor bottomColor,
        Brush colorFallback, Dictionary<int, Brush> colorCache) {
      double x0 = rect.X, y0 = rect.Y, x1 = rect.X + rect.Width, y1 = rect.Y + rect.Height;
      if (left != XlsxBorderStyle.None)
        dc.DrawLine(SideBorderPen(left, leftColor, colorFallback, colorCache), new Point(x0, y0), new Point(x0, y1));
      if (right != XlsxBorderStyle.None)
        dc.DrawLine(SideBorderPen(right, rightColor, colorFallback, colorCache), new Point(x1, y0), new Point(x1, y1));
      if (top != XlsxBorderStyle.None)
        dc.DrawLine(SideBorderPen(top, topColor, colorFallback, colorCache), new Point(x0, y0), new Point(x1, y0));
      if (bottom != XlsxBorderStyle.None)
        dc.DrawLine(SideBorderPen(bottom, bottomColor, colorFallback, colorCache), new Point(x0, y1), new Point(x1, y1));
    }

    private static Pen SideBorderPen(XlsxBorderStyle style, XlsxColor color, Brush fallback, Dictionary<int, Brush> cache) {
      // A border with no colour uses the fallback brush, which RenderData passes as the strong
      // line brush.
      var pen = new Pen(color.HasValue ? ResolveColorBrush(color, cache) : fallback, BorderThicknessOf(style));
      DashStyle dash = DashStyleOf(style);
      if (dash != DashStyles.Solid) pen.DashStyle = dash;
      return pen;
    }

    /// <summary>
    /// Thick is drawn at 3 px; all medium, double and slant styles at 2 px; the rest at 1 px.
    /// </summary>
    private static double BorderThicknessOf(XlsxBorderStyle style) {
      switch (style) {
        case XlsxBorderStyle.Thick:
          return 3d;
        case XlsxBorderStyle.Medium:
        case XlsxBorderStyle.Double:
        case XlsxBorderStyle.MediumDashDot:
        case XlsxBorderStyle.MediumDashed:
        case XlsxBorderStyle.SlantDashDot:
        case XlsxBorderStyle.MediumDashDotDot:
          return 2d;
        default:
          return 1d;
      }
    }

    /// <summary>
    /// Double and every style not listed here are drawn as solid lines, and SlantDashDot is drawn
    /// as a plain dash-dot.
    /// </summary>
    private static DashStyle DashStyleOf(XlsxBorderStyle style) {
      switch (style) {
        case XlsxBorderStyle.Dotted:
          return DashStyles.Dot;
        case XlsxBorderStyle.Dashed:
        case XlsxBorderStyle.MediumDashed:
          return DashStyles.Dash;
        case XlsxBorderStyle.DashDot:
        case XlsxBorderStyle.MediumDashDot:
        case XlsxBorderStyle.SlantDashDot:
          return DashStyles.DashDot;
        case XlsxBorderStyle.DashDotDot:
        case XlsxBorderStyle.MediumDashDotDot:
          return DashStyles.DashDotDot;
        default:
          return DashStyles.Solid;
      }
    }

    /// <summary>
    /// Brushes are frozen and cached by colour hash, so each colour is built once per render pass.
    /// </summary>
    private static Brush ResolveColorBrush(XlsxColor color, Dictionary<int, Brush> cache) {
      int key = color.GetHashCode();
      Brush brush;
      if (cache.TryGetValue(key, out brush)) return brush;
      brush = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B));
      brush.Freeze();
      cache[key] = brush;
      return brush;
    }

    /// <summary>
    /// Weighted brightness from 0 to 1 with the Rec. 709 weights: white gives 1.0 and pure red
    /// gives about 0.21.
    /// </summary>
    private static double Luma(XlsxColor c) {
      return (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255d;
    }

    private static void DrawCellText(DrawingContext dc, Rect rect, XlsxCellStyle style, XlsxCell cell, Brush textFallback,
        Dictionary<int, Brush> colorCache, Dictionary<string, Typeface> typefaceCache, double dpi, bool plain) {
      string value = cell != null ? cell.Text : string.Empty;
      // Empty cells, and cells 2 px or smaller in either size, draw no text.
      if (string.IsNullOrEmpty(value) || rect.Width <= 2d || rect.Height <= 2d) return;
      // The key joins the font name with b/- and i/- flags: bold, non-italic Arial becomes
      // "Arialb-".
      string typefaceKey = style.FontName + (style.Bold ? "b" : "-") + (style.Italic ? "i" : "-");
      Typeface typeface;
      if (!typefaceCache.TryGetValue(typefaceKey, out typeface)) {
        typeface = new Typeface(
          new FontFamily(string.IsNullOrEmpty(style.FontName) ? "Segoe UI" : style.FontName),
          style.Italic ? FontStyles.Italic : FontStyles.Normal,
          style.Bold ? FontWeights.Bold : FontWeights.Normal,
          FontStretches.Normal);
        typefaceCache[typefaceKey] = typeface;
      }
      // Font size is converted from points and clamped to 7..26 px: 11 pt becomes about 14.7 px.
      double fontSize = Clamp(style.FontSizePt * PxPerPoint, 7d, 26d);
      Brush foreground;
      // Plain mode and unfilled cells use the theme text brush; an explicit colour wins otherwise.
      // On a filled cell with no colour, the text is black when luma is above 0.5: yellow (0.93)
      // gets black and dark blue gets white.
      if (plain) foreground = textFallback;
      else if (style.TextColor.HasValue) foreground = ResolveColorBrush(style.TextColor, colorCache);
      else if (!style.Fill.HasValue) foreground = textFallback;
      else foreground = Luma(style.Fill) > 0.5 ? Brushes.Black : Brushes.White;
      // Text is one line with an ellipsis and 3 px padding on each side; Math.Max keeps the width
      // positive in very narrow cells.
      var formatted = new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, foreground, dpi) {
        MaxTextWidth = System.Math.Max(1d, rect.Width - 6d),
        Trimming = TextTrimming.CharacterEllipsis,
        MaxLineCount = 1,
        TextAlignment = HAlignOf(style.HAlign, cell != null && cell.IsNumber)
      };
      double y;
      switch (style.VAlign) {
        case XlsxVAlign.Bottom:
          y = rect.Y + rect.Height - formatted.Height - 1.5;
          break;
        case XlsxVAlign.Top:
          y = rect.Y + 1.5;
          break;
        default:
          y = rect.Y + (rect.Height - formatted.Height) / 2d;
          break;
      }
      // The clip keeps long or large text from spilling into neighbouring cells.
      dc.PushClip(new RectangleGeometry(rect));
      dc.DrawText(formatted, new Point(rect.X + 3d, y));
      dc.Pop();
    }

    /// <summary>
    /// General and other alignments put numbers on the right and text on the left.
    /// </summary>
    private static TextAlignment HAlignOf(XlsxHAlign align, bool isNumber) {
      switch (align) {
        case XlsxHAlign.Left:
          return TextAlignment.Left;
        case XlsxHAlign.Right:
          return TextAlignment.Right;
        case XlsxHAlign.Center:
        case XlsxHAlign.CenterContinuous:
        case XlsxHAlign.Fill:
          return TextAlignment.Center;
        case XlsxHAlign.Justify:
        case XlsxHAlign.Distributed:
          return TextAlignment.Justify;
        default:
          return isNumber ? TextAlignment.Right : TextAlignment.Left;
      }
    }

    /// <summary>
    /// Column letters are centred in each band, and a label wider than its band, such as on a 6 px
    /// hidden column, is skipped.
    /// </summary>
    private void RenderColumnHeaders(DrawingContext dc, double w, double h) {
      Brush background = Brush("InputBrush", Brushes.WhiteSmoke);
      Brush hint = Brush("HintBrush", Brushes.Gray);
      Brush lineStrong = Brush("LineStrongBrush", Brushes.Gray);
      dc.DrawRectangle(background, null, new Rect(0d, 0d, w, h));
      var typeface = new Typeface("Segoe UI");
      double dpi = SafeDpi();
      int cols = _colX.Length - 1;
      for (int i = 0; i < cols; i++) {
        Rect band = ColBand(i);
        var label = new FormattedText(XlsxRange.IndexToCol(FirstCol + i), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11d, hint, dpi);
        if (label.Width > band.Width - 2d) continue;
        dc.DrawText(label, new Point(band.X + (band.Width - label.Width) / 2d, (h - label.Height) / 2d));
      }
      dc.DrawLine(new Pen(lineStrong, 1d), new Point(0d, h - 0.5), new Point(w, h - 0.5));
    }

    /// <summary>
    /// Row numbers sit 4 px from the right edge, and a label more than 2 px taller than its row is
    /// skipped.
    /// </summary>
    private void RenderRowHeaders(DrawingContext dc, double w, double h) {
      Brush background = Brush("InputBrush", Brushes.WhiteSmoke);
      Brush hint = Brush("HintBrush", Brushes.Gray);
      Brush lineStrong = Brush("LineStrongBrush", Brushes.Gray);
      dc.DrawRectangle(background, null, new Rect(0d, 0d, w, h));
      var typeface = new Typeface("Segoe UI");
      double dpi = SafeDpi();
      int rows = _rowY.Length - 1;
      for (int i = 0; i < rows; i++) {
        Rect band = RowBand(i);
        var label = new FormattedText((FirstRow + i).ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11d, hint, dpi);
        if (label.Height > band.Height + 2d) continue;
        dc.DrawText(label, new Point(w - label.Width - 4d, band.Y + System.Math.Max(0d, (band.Height - label.Height) / 2d)));
      }
      dc.DrawLine(new Pen(lineStrong, 1d), new Point(w - 0.5, 0d), new Point(w - 0.5, h));
    }

    /// <summary>
    /// Falls back to 1 pixel per DIP if the DPI query throws.
    /// </summary>
    private double SafeDpi() {
      try {
        return VisualTreeHelper.GetDpi(this).PixelsPerDip;
      } catch {
        return 1d;
      }
    }

    /// <summary>
    /// Looks up a theme resource by key and uses the fallback when it is missing, not a Brush, or
    /// the lookup throws.
    /// </summary>
    private Brush Brush(string key, Brush fallback) {
      try {
        return TryFindResource(key) as Brush ?? fallback;
      } catch {
        return fallback;
      }
    }
  }
  /// <summary>
  /// Carries a row and column range as four plain values.
  /// </summary>
  public sealed class SheetRangeEventArgs : System.EventArgs {
    public SheetRangeEventArgs(int rowFrom, int colFrom, int rowTo, int colTo) {
      RowFrom = rowFrom;
      ColFrom = colFrom;
      RowTo = rowTo;
      ColTo = colTo;
    }
    public int RowFrom { get; }
    public int ColFrom { get; }
    public int RowTo { get; }
    public int ColTo { get; }
  }
}
