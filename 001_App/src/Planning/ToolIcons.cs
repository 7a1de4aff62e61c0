/*
 * Produces a square bitmap icon for each finish tool. CreateIcon looks up a resource name for the
 * action. When a name exists, it passes RibbonIcons.Get a callback that draws the icon. When there
 * is no name, it draws the icon directly. Drawing uses a 32-unit design grid scaled to the
 * requested size, renders a DrawingVisual into a 96-DPI premultiplied BGRA bitmap, and freezes the
 * result. Brushes and pens are frozen once built, which makes them immutable.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.Core.Ribbon;

namespace Planning
{
public static class ToolIcons
{
    public static BitmapSource CreateIcon(FinishAction tool, int size)
    {
        string name = IconResourceName(tool);
        // The drawing delegate captures tool and size, so the same icon shape is available for the
        // resource lookup.
        if (name != null) return RibbonIcons.Get(typeof(ToolIcons).Assembly, name, size, () => DrawIcon(tool, size));
        return DrawIcon(tool, size);
    }

    static string IconResourceName(FinishAction tool)
    {
        switch (tool)
        {
        case FinishAction.Finish: return Lookup.StringTable.GetString610();
        case FinishAction.DeleteUnplaced: return Lookup.StringTable.GetString611();
        case FinishAction.Stretch: return Lookup.StringTable.GetString612();
        case FinishAction.Elevations: return Lookup.StringTable.GetString613();
        // Actions without a resource name return null, so CreateIcon draws their icon instead.
        default: return null;
        }
    }

    static BitmapSource DrawIcon(FinishAction tool, int size)
    {
        // All colours are parsed from string-table entries. Only the outline colour stays a raw
        // Color because it feeds two pens.
        var pink = (Color)ColorConverter.ConvertFromString(Lookup.StringTable.GetString614());
        var fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Lookup.StringTable.GetString615())); fill.Freeze();
        var pale = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Lookup.StringTable.GetString616())); pale.Freeze();
        var red = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Lookup.StringTable.GetString617())); red.Freeze();
        var outline = new Pen(new SolidColorBrush(pink), 1.6) { LineJoin = PenLineJoin.Round };
        outline.Freeze();

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Scales the 32-unit grid to the pixel size. A size of 16 gives k=0.5.
            double k = size / 32.0;
            dc.PushTransform(new ScaleTransform(k, k));

            switch (tool)
            {
            // A framed pale square with four filled bands lining its inner edges.
            case FinishAction.Finish:
                dc.DrawRectangle(pale, outline, new System.Windows.Rect(3, 5, 26, 22));
                dc.DrawRectangle(fill, null, new System.Windows.Rect(5, 7, 22, 3));
                dc.DrawRectangle(fill, null, new System.Windows.Rect(5, 24, 22, 3));
                dc.DrawRectangle(fill, null, new System.Windows.Rect(5, 7, 3, 20));
                dc.DrawRectangle(fill, null, new System.Windows.Rect(24, 7, 3, 20));
                break;
            // A dashed square with a red cross overlapping its lower-right corner.
            case FinishAction.DeleteUnplaced:
                var dashed = new Pen(new SolidColorBrush(pink), 1.6) { DashStyle = new DashStyle(new double[] { 2.4, 2 }, 0) };
                dashed.Freeze();
                dc.DrawRectangle(pale, dashed, new System.Windows.Rect(3, 5, 20, 20));
                var mark = new Pen(red, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                mark.Freeze();
                dc.DrawLine(mark, new System.Windows.Point { X = 19, Y = 17 }, new System.Windows.Point { X = 29, Y = 27 });
                dc.DrawLine(mark, new System.Windows.Point { X = 29, Y = 17 }, new System.Windows.Point { X = 19, Y = 27 });
                break;
            // A small square with a short tick running outward from the middle of each side.
            case FinishAction.Elevations:
                dc.DrawRectangle(pale, outline, new System.Windows.Rect(9, 9, 14, 14));
                var axis = new Pen(fill, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                axis.Freeze();
                dc.DrawLine(axis, new System.Windows.Point { X = 16, Y = 7 }, new System.Windows.Point { X = 16, Y = 2 });
                dc.DrawLine(axis, new System.Windows.Point { X = 16, Y = 25 }, new System.Windows.Point { X = 16, Y = 30 });
                dc.DrawLine(axis, new System.Windows.Point { X = 7, Y = 16 }, new System.Windows.Point { X = 2, Y = 16 });
                dc.DrawLine(axis, new System.Windows.Point { X = 25, Y = 16 }, new System.Windows.Point { X = 30, Y = 16 });
                break;
            // Stretch and any other action get a rectangle with a double-headed vertical arrow to
            // its right.
            default:
                dc.DrawRectangle(pale, outline, new System.Windows.Rect(3, 5, 18, 22));
                var arrow = new Pen(fill, 2.4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                arrow.Freeze();
                dc.DrawLine(arrow, new System.Windows.Point { X = 26, Y = 6 }, new System.Windows.Point { X = 26, Y = 26 });
                dc.DrawLine(arrow, new System.Windows.Point { X = 22, Y = 10 }, new System.Windows.Point { X = 26, Y = 6 });
                dc.DrawLine(arrow, new System.Windows.Point { X = 30, Y = 10 }, new System.Windows.Point { X = 26, Y = 6 });
                dc.DrawLine(arrow, new System.Windows.Point { X = 22, Y = 22 }, new System.Windows.Point { X = 26, Y = 26 });
                dc.DrawLine(arrow, new System.Windows.Point { X = 30, Y = 22 }, new System.Windows.Point { X = 26, Y = 26 });
                break;
            }
            // Removes the scale transform before the drawing context closes.
            dc.Pop();
        }

        // At 96 DPI, one device-independent unit equals one pixel, so the scaled 32-unit grid
        // fills the size by size bitmap exactly.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
}
