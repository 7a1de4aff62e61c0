/*
 * Returns the brand bitmap at a requested pixel size from one of two embedded image resources,
 * drawn at 16 and 32 pixels. FromResource loads the chosen resource as a frozen frame, or null on
 * any failure, and GetBrandIcon passes that null on or rescales the frame when its width differs
 * from the request.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using la;

namespace App.Store
{
    // Loads the brand mark from the bitmaps embedded in the assembly, drawn at 16 and 32 pixels; sizes up to 16
    // scale the smaller picture, larger sizes the bigger one.
    public static class BrandIconLoader
    {
        private const string Prefix = "AlraDex.Core.Ribbon.Assets.brand-";

        public static BitmapSource GetBrandIcon(int size)
        {
            // A request of 24, for example, loads the 32-pixel picture and scales it by 24/32 =
            // 0.75.
            var source = FromResource(size <= 16 ? 16 : 32);
            if (source == null)
                return null;
            if (source.PixelWidth == size)
                return source;

            // Width and height get separate factors, so the result is always size by size pixels.
            var scaled = new TransformedBitmap(source, new ScaleTransform(
                (double)size / source.PixelWidth,
                (double)size / source.PixelHeight));
            scaled.Freeze();
            return scaled;
        }

        private static BitmapSource FromResource(int size)
        {
            try
            {
                // The resource name is the size placed between two strings taken from Messages.
                var name = Messages.hQ() + size + Messages.hq();
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (stream == null)
                        return null;
                    // OnLoad decodes the whole image now, so the frame stays usable after the
                    // using block disposes the stream.
                    var frame = BitmapFrame.Create(
                        stream,
                        BitmapCreateOptions.None,
                        BitmapCacheOption.OnLoad);
                    frame.Freeze();
                    return frame;
                }
            }
            catch
            {
                // A failed lookup or decode gives the same null as a missing resource.
                return null;
            }
        }
    }
}
