using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using DriveSpacer.Util;

namespace DriveSpacer.Models;

/// <summary>
/// A cleanup candidate. Also doubles as a row in the UI, so it implements
/// INotifyPropertyChanged for the selection checkbox and the status column.
/// </summary>
public sealed class Recommendation : INotifyPropertyChanged
{
    // Frozen = safe to share across all recommendation rows, and usable from
    // any thread since nothing will ever change them.
    private static readonly Brush SafeBrush     = Frozen(0x16, 0xA3, 0x4A);
    private static readonly Brush ReviewBrush   = Frozen(0xD9, 0x77, 0x06);
    private static readonly Brush AdvancedBrush = Frozen(0xDC, 0x26, 0x26);

    public required string Title { get; init; }
    public required string Category { get; init; }
    public required string Description { get; init; }
    public Safety Safety { get; init; }
    public CleanAction Action { get; init; }

    public long Bytes { get; init; }
    /// <summary>Only delete items at least this old.</summary>
    public TimeSpan? MinAge { get; init; }

    /// <summary>Full paths targeted (DeletePaths/RecycleItems) or drive root (EmptyRecycleBin).</summary>
    public List<string> Paths { get; init; } = new();

    // For RunElevated actions
    public string? Command { get; init; }
    public string? Arguments { get; init; }

    /// <summary>Optional back-reference to underlying nodes.</summary>
    public Dictionary<string, FsNode>? Nodes { get; init; }

    public string SizeText => Fmt.Bytes(Bytes);
    public string SafetyText => Safety.ToString();
    /// <summary>
    /// Any Safety value other than Safe or Review gets the red brush, including values added later.
    /// </summary>
    public Brush SafetyBrush => Safety switch
    {
        Safety.Safe => SafeBrush,
        Safety.Review => ReviewBrush,
        _ => AdvancedBrush,
    };
    /// <summary>
    /// Only Info is treated as not cleanable. Every other action, including RunElevated, can be
    /// selected.
    /// </summary>
    public bool CanClean => Action != CleanAction.Info;
    /// <summary>Whether this item's size is counted in the "recoverable" total.</summary>
    public bool CountsTowardSavings => CanClean && Bytes > 0;

    /// <summary>
    /// Info, and any action not listed here, falls through to the manual-advice text.
    /// </summary>
    public string ActionText => Action switch
    {
        CleanAction.DeleteContents => "Delete contents permanently",
        CleanAction.DeletePaths    => "Delete permanently",
        CleanAction.RecycleItems   => "Move to Recycle Bin",
        CleanAction.EmptyRecycleBin=> "Empty Recycle Bin",
        CleanAction.RunElevated    => "Launch Windows tool (admin)",
        _                          => "Manual — follow the advice",
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // Info rows cannot be selected: setting true on one stores false, yet still raises the
        // change event so the checkbox snaps back.
        set { _isSelected = value && CanClean; OnChanged(); }
    }

    private string _status = "";
    public string Status { get => _status; set { _status = value; OnChanged(); } }

    private static Brush Frozen(byte r, byte g, byte b)
    { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }
}
