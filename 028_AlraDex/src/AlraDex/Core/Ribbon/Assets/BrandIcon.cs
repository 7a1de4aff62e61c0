/*
 * Loads the add-in icon from one of two PNGs embedded in the assembly. Create picks the 16-pixel
 * image for sizes up to 16 and the 32-pixel image for anything larger, then scales it when the
 * size differs. Load returns null when the resource is missing or cannot be decoded. Results are
 * frozen so they can be shared across threads.
 */
using System.Reflection;
using System.Windows.Media.Imaging;

namespace AlraDex.Core.Ribbon.Assets
{
    /// <summary>
    /// Значок надстройки для ленты и окон из встроенных в сборку PNG размером 16 и 32 пикселя.
    /// </summary>
    public static class BrandIcon
    {
        private const string Prefix = "AlraDex.Core.Ribbon.Assets.brand-";

        /// <summary>
        /// Берётся ближайший встроенный размер и при необходимости масштабируется до запрошенного.
        /// </summary>
        public static BitmapSource Create(int size)
        {
            // For size 24 the 32-pixel image is scaled by 24/32 = 0.75. For size 16 the 16-pixel
            // image is returned unscaled.
            BitmapSource source = Load(size <= 16 ? 16 : 32);
            if (source == null) return null;
            if (source.PixelWidth == size) return source;
            BitmapSource scaled = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(
                (double)size / source.PixelWidth,
                (double)size / source.PixelHeight));
            scaled.Freeze();
            return scaled;
        }

        private static BitmapSource Load(int size)
        {
            try
            {
                using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    Prefix + size + ".png"))
                {
                    if (stream == null) return null;
                    // OnLoad caching reads the whole image before the using block disposes the
                    // stream, so the frame stays usable afterwards.
                    BitmapFrame frame = BitmapFrame.Create(stream,
                        BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    frame.Freeze();
                    return frame;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
