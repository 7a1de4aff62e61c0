using System.Windows.Media.Imaging;
using App.GridDimensioning;

namespace AlraDex.Dimensions.Assets
{
    /// <summary>The ribbon buttons' pictograms: the same ones the tools' windows show.</summary>
    public static class DimensionIcons
    {
        public static BitmapSource Create(ToolKind tool, int size) => ToolIcons.Render(tool, size);
    }
}
