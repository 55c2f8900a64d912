using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Obnorix.StudentApp.Services;

/// <summary>Pictures of exam questions and options, loaded from their addresses.</summary>
public static class Pictures
{
    /// <summary>A bitmap for an absolute URL, else null.</summary>
    public static ImageSource? Load(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? new BitmapImage(uri) : null;
}
