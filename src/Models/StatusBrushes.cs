/*
 * Supplies shared, frozen solid-color brushes for status colors and maps each CheckStatus to one.
 * Values the switch doesn't list fall back to Neutral. Good, Warning and Critical reuse the RGB
 * values of Recommendation's Safe, Review and Advanced brushes.
 */
using System.Windows.Media;

namespace DriveSpacer.Models;
internal static class StatusBrushes
{
    // Frozen for the same reason as Recommendation's brushes: shared and
    // safe to use from any thread.
    public static readonly Brush Good = Frozen(0x16, 0xA3, 0x4A);
    public static readonly Brush Warning = Frozen(0xD9, 0x77, 0x06);
    public static readonly Brush Critical = Frozen(0xDC, 0x26, 0x26);
    public static readonly Brush Info = Frozen(0x25, 0x63, 0xEB);
    public static readonly Brush Neutral = Frozen(0x9C, 0xA3, 0xAF);

    public static Brush For(CheckStatus s) => s switch
    {
        CheckStatus.Good     => Good,
        CheckStatus.Warning  => Warning,
        CheckStatus.Critical => Critical,
        CheckStatus.Info     => Info,
        _                    => Neutral,
    };
    private static Brush Frozen(byte r, byte g, byte b)
    { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }
}
