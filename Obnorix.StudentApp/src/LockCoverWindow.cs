/*
 * Builds a borderless, topmost, taskbar-hidden cover window in code, holding a centred
 * right-to-left stack of two Arabic text lines. Colours and font come from application resources
 * when present, with fixed fallbacks otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obnorix.StudentApp;

/// <summary>
/// Topmost cover shown while the device is locked.
/// Deliberately non-focusable: it must never steal focus.
/// </summary>
public sealed class LockCoverWindow : Window
{
    public LockCoverWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // With ShowActivated false, Show displays the window without activating it.
        ShowActivated = false;
        Topmost = true;
        Focusable = false;
        // Right-to-left flow matches the Arabic message text.
        FlowDirection = FlowDirection.RightToLeft;
        Background = Brush("Surface") ?? Brushes.WhiteSmoke;
        FontFamily = Application.Current.TryFindResource("BrandFont") as FontFamily ?? new FontFamily("Segoe UI");

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = "الجهاز مقفل",
            FontSize = 32,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("Ink") ?? Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = "أكمل الدرس من الشاشة الأخرى",
            Margin = new Thickness(0, 12, 0, 0),
            FontSize = 16,
            Foreground = Brush("Muted") ?? Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        Content = stack;
    }

    /// <summary>
    /// Returns null when the key is missing or its resource is not a Brush, which lets each caller
    /// supply a fallback with ??.
    /// </summary>
    static Brush? Brush(string key) => Application.Current.TryFindResource(key) as Brush;
}
