/*
 * Builds frozen brushes when the type initializes and exposes them as fields for code and, through
 * a cached dictionary, under string keys; Apply merges that dictionary and sets the window's basic
 * look.
 */
namespace RalreTec;

using System.Windows;
using System.Windows.Media;

public static class Theme
{
    public const double Radius = 12;
    public static readonly SolidColorBrush White  = B(255, 255, 255);
    public static readonly SolidColorBrush Bg     = B(248, 250, 252);
    public static readonly SolidColorBrush Tint   = B(239, 246, 255);
    public static readonly SolidColorBrush Blue   = B(0, 102, 255);
    public static readonly SolidColorBrush BlueHover = B(21, 93, 252);
    public static readonly SolidColorBrush Orange = B(255, 122, 26);
    public static readonly SolidColorBrush OrangeHover = B(242, 101, 0);
    public static readonly SolidColorBrush Ink    = B(15, 23, 42);
    public static readonly SolidColorBrush Muted  = B(69, 85, 108);
    public static readonly SolidColorBrush Line   = B(226, 232, 240);
    /// <summary>
    /// Segoe UI serves as the fallback where Cairo is not installed.
    /// </summary>
    public static readonly FontFamily Font        = new("Cairo, Segoe UI");

    /// <summary>
    /// Frozen brushes are read-only and can be shared across windows and threads; changing one
    /// later throws.
    /// </summary>
    private static SolidColorBrush B(byte r, byte g, byte b) {
        var b2 = new SolidColorBrush(Color.FromRgb(r, g, b));
        b2.Freeze(); return b2;
    }

    private static ResourceDictionary? res;
    /// <summary>
    /// Built on first access and then cached, so every window merges one instance; Radius becomes a
    /// CornerRadius of 12 on all corners.
    /// </summary>
    public static ResourceDictionary Resources => res ??= new ResourceDictionary {
        ["AQ.White"] = White, ["AQ.Bg"] = Bg, ["AQ.Tint"] = Tint,
        ["AQ.Blue"] = Blue, ["AQ.BlueHover"] = BlueHover,
        ["AQ.Orange"] = Orange, ["AQ.OrangeHover"] = OrangeHover,
        ["AQ.Ink"] = Ink, ["AQ.Muted"] = Muted, ["AQ.Line"] = Line,
        ["AQ.Font"] = Font, ["AQ.Radius"] = new CornerRadius(Radius)
    };

    public static void Apply(Window w) {
        // Merge failures are swallowed, and the next line still sets background, text colour and
        // font.
        try { w.Resources.MergedDictionaries.Add(Resources); } catch { }
        w.Background = Bg; w.Foreground = Ink; w.FontFamily = Font;
    }
}
