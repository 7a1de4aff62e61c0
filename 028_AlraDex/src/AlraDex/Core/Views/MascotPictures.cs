using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// Prerendered mascot pictures, embedded in the assembly as
    /// <c>AlraDex.Core.Views.Pictures.&lt;key&gt;-light.png</c> / <c>-dark.png</c>. A key with no
    /// picture in this build gives null, and the mascot is drawn live instead.
    /// </summary>
    public static class MascotPictures
    {
        private static readonly Dictionary<string, ImageSource> Loaded = new Dictionary<string, ImageSource>();

        /// <summary>The picture key of a pose, such as <c>pose-sit</c>.</summary>
        public static string PoseKey(MascotPose pose)
        {
            return "pose-" + pose.ToString().ToLowerInvariant();
        }

        /// <summary>The picture for a key in the light or dark palette, or null.</summary>
        public static ImageSource Get(string key, bool dark)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string name = "AlraDex.Core.Views.Pictures." + key + (dark ? "-dark.png" : "-light.png");
            lock (Loaded)
            {
                if (Loaded.TryGetValue(name, out ImageSource found)) return found;
                ImageSource picture = null;
                try
                {
                    using (Stream stream = typeof(MascotPictures).Assembly.GetManifestResourceStream(name))
                    {
                        if (stream != null)
                        {
                            var image = new BitmapImage();
                            image.BeginInit();
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.StreamSource = stream;
                            image.EndInit();
                            image.Freeze();
                            picture = image;
                        }
                    }
                }
                catch (Exception)
                {
                    picture = null;
                }
                Loaded[name] = picture;
                return picture;
            }
        }
    }
}
