using System.Windows.Media;
using DriveSpacer.Util;

namespace DriveSpacer.Models;

/// <summary>One legend line and one bar in the category chart.</summary>
public sealed record CatRow(
    string Name,
    Brush Brush,
    long Bytes,
    long Count,
    double Percent)          // 0-100, share of the drive
{
    public string SizeText => Fmt.Bytes(Bytes);
    /// <summary>One line instead of two - the bar carries the rest.</summary>
    public string Detail => $"{Fmt.Bytes(Bytes)} · {Count:N0} files · {Percent:0.0}%";
}
