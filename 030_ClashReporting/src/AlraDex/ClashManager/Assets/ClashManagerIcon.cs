using System.Windows.Media.Imaging;
using ClashReporting;

namespace AlraDex.ClashManager.Assets
{
    /// <summary>The ribbon button's icon, drawn by <see cref="IconRenderer"/>.</summary>
    public static class ClashManagerIcon
    {
        public static BitmapSource Create(int size)
        {
            return IconRenderer.RenderIcon(size);
        }
    }
}
