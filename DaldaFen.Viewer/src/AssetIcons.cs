using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DaldaFen.Viewer;

/// <summary>The outcome and map icons packaged under Assets, loaded by bare file name.</summary>
internal static class AssetIcons
{
    public static ImageSource Load(string fileName)
    {
        var image = new BitmapImage(new Uri("pack://application:,,,/Assets/" + fileName, UriKind.Absolute));
        image.Freeze();
        return image;
    }
}
