using System.Windows.Media;
using DriveSpacer.Util;

namespace DriveSpacer.Models;

/// <summary>One line of the Largest-files legend.</summary>
public sealed record ExtRow(
    string Extension,       // ".mkv"
    string CategoryName,    // "Video"
    Brush Brush,            // the same instance the donut draws with
    long Bytes,
    long Count,
    double Percent)         // 0-100, share of the drive
{
    public string SizeText => Fmt.Bytes(Bytes);
    /// <summary>
    /// N0 adds group separators, eg 12345 shows as 12,345 in an en-US culture.
    /// </summary>
    public string CountText => Count.ToString("N0");
    public string PercentText => $"{Percent:0.0}%";
}
