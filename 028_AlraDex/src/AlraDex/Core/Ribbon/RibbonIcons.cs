using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.Core.Themes;

namespace AlraDex.Core.Ribbon
{
    /// <summary>
    /// The images of the ribbon's buttons: an embedded picture when the assembly has one, else the
    /// drawn icon; and the same images re-toned for a dark background, where the grey and black
    /// strokes turn light and the coloured parts stay as they are.
    /// </summary>
    public static class RibbonIcons
    {
        /// <summary>Each re-toned image, keyed to the image it was made from.</summary>
        private static readonly ConditionalWeakTable<ImageSource, ImageSource> Originals =
            new ConditionalWeakTable<ImageSource, ImageSource>();

        /// <summary>
        /// The picture embedded in <paramref name="assembly"/> under <paramref name="resource"/>
        /// (a full manifest name or its ending), scaled to <paramref name="size"/> pixels; when
        /// there is none, or it cannot be read, the icon that <paramref name="draw"/> makes.
        /// </summary>
        public static BitmapSource Get(Assembly assembly, string resource, int size, Func<BitmapSource> draw)
        {
            BitmapSource picture = Load(assembly, resource);
            if (picture == null)
                return draw == null ? null : draw();
            if (picture.PixelWidth == size || picture.PixelWidth <= 0)
                return picture;
            var scaled = new TransformedBitmap(picture,
                new ScaleTransform((double)size / picture.PixelWidth, (double)size / picture.PixelHeight));
            scaled.Freeze();
            return scaled;
        }

        /// <summary>The image toned for the ribbon in the theme in force; called again after a
        /// theme change it starts from the original, so tones never pile up.</summary>
        public static ImageSource Themed(ImageSource image)
        {
            return OnWindow(image, ThemeManager.IsDark);
        }

        /// <summary>The image toned for a light or a dark background.</summary>
        public static ImageSource OnWindow(ImageSource image, bool dark)
        {
            if (image == null)
                return null;
            ImageSource original = Originals.TryGetValue(image, out ImageSource from) ? from : image;
            if (!dark || !(original is BitmapSource bitmap))
                return original;
            try
            {
                ImageSource toned = Lighten(bitmap);
                Originals.AddOrUpdate(toned, original);
                return toned;
            }
            catch (Exception)
            {
                return original;
            }
        }

        /// <summary>Greys and black turned to their light counterparts; colours and alpha kept.</summary>
        private static BitmapSource Lighten(BitmapSource bitmap)
        {
            var source = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            int stride = source.PixelWidth * 4;
            var pixels = new byte[stride * source.PixelHeight];
            source.CopyPixels(pixels, stride, 0);
            for (int i = 0; i < pixels.Length; i += 4)
            {
                byte blue = pixels[i], green = pixels[i + 1], red = pixels[i + 2];
                int spread = Math.Max(red, Math.Max(green, blue)) - Math.Min(red, Math.Min(green, blue));
                // Only near-grey pixels change: black becomes white, dark grey light grey.
                if (spread > 32)
                    continue;
                pixels[i] = (byte)(255 - blue);
                pixels[i + 1] = (byte)(255 - green);
                pixels[i + 2] = (byte)(255 - red);
            }
            BitmapSource toned = BitmapSource.Create(source.PixelWidth, source.PixelHeight, bitmap.DpiX, bitmap.DpiY,
                PixelFormats.Bgra32, null, pixels, stride);
            toned.Freeze();
            return toned;
        }

        private static BitmapSource Load(Assembly assembly, string resource)
        {
            if (assembly == null || string.IsNullOrEmpty(resource))
                return null;
            try
            {
                string name = null;
                foreach (string candidate in assembly.GetManifestResourceNames())
                {
                    if (string.Equals(candidate, resource, StringComparison.OrdinalIgnoreCase)
                        || candidate.EndsWith("." + resource, StringComparison.OrdinalIgnoreCase))
                    {
                        name = candidate;
                        break;
                    }
                }
                if (name == null)
                    return null;
                using (Stream stream = assembly.GetManifestResourceStream(name))
                {
                    if (stream == null)
                        return null;
                    BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    frame.Freeze();
                    return frame;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
