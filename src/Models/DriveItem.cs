using System.IO;
using DriveSpacer.Util;

namespace DriveSpacer.Models;

/// <summary>
/// One candidate drive in the ComboBox. The display string shows its label, free and total space.
/// </summary>
public sealed class DriveItem
{
    public DriveItem(DriveInfo d)
    {
        Name = d.Name;
        string label = "";
        // VolumeLabel can throw, so the label falls back to a generic name by drive type.
        try { label = d.VolumeLabel; } catch { /* unlabelled removable media throws */ }
        Label = string.IsNullOrWhiteSpace(label)
            ? (d.DriveType == DriveType.Removable ? "Removable" : "Local Disk")
            : label;
        // Sizes are read once here; the display does not update if free space changes later.
        Total = d.TotalSize;
        Free = d.AvailableFreeSpace;
    }

    public string Name { get; }
    public string Label { get; }
    public long Total { get; }
    public long Free { get; }

    /// <summary>
    /// The trailing backslash is trimmed, so "C:\" shows as "C:".
    /// </summary>
    public string Display => $"{Name.TrimEnd('\\')}  {Label}  —  {Fmt.Bytes(Free)} free of {Fmt.Bytes(Total)}";
}
