/*
 * Rebuilds a Canvas from a SectionBuilder's parts, adding one element per RoomMarker at its X and
 * Y in list order, so later parts draw over earlier ones. Hatch, Layer and Zone parts become a
 * hatch, a marked box or a styled Border with a tooltip; every other kind becomes a text label.
 */
using System.Windows;
using System.Windows.Controls;
using Planning;
using AlraDex.Core.Views;

namespace App.WallCutting;

/// <summary>
/// Lays a section's parts out on a Canvas, one element per part.
/// Labels and zones take their styles from the canvas resources.
/// </summary>
public static class SchemeCanvasBuilder
{
    public static void PopulateCanvas(Canvas canvas, SectionBuilder scheme)
    {
        if (canvas == null)
        {
            return;
        }

        // Children are cleared before the scheme check, so a null scheme leaves an empty canvas.
        canvas.Children.Clear();
        if (scheme == null)
        {
            return;
        }

        // Styles are looked up once per call; a key that is not found gives null, leaving those
        // elements unstyled.
        Style label = canvas.TryFindResource(SchemeLabelStyle.Key) as Style;
        Style zone = canvas.TryFindResource(SchemeZoneStyle.Key) as Style;
        foreach (RoomMarker part in scheme.Parts)
        {
            FrameworkElement element;
            switch (part.Kind)
            {
                case AnnotationKind.Hatch:
                    element = new SchemeHatch { Width = part.Width, Height = part.Height };
                    break;
                case AnnotationKind.Layer:
                    // Ghost parts get the Missing mark, all others Flagged.
                    element = new SchemeBox
                    {
                        Width = part.Width,
                        Height = part.Height,
                        Mark = part.Ghost ? SchemeMark.Missing : SchemeMark.Flagged
                    };
                    break;
                case AnnotationKind.Zone:
                    element = new Border
                    {
                        Width = part.Width,
                        Height = part.Height,
                        Style = zone,
                        ToolTip = part.Text,
                        Cursor = System.Windows.Input.Cursors.Arrow
                    };
                    break;
                default:
                    // Labels ignore hit tests so they never take mouse input, such as zone
                    // tooltips, from elements beneath them.
                    element = new TextBlock { Text = part.Text, Style = label, IsHitTestVisible = false };
                    break;
            }

            Canvas.SetLeft(element, part.X);
            Canvas.SetTop(element, part.Y);
            canvas.Children.Add(element);
        }
    }
}
