using System.Windows.Media;

namespace DriveSpacer.Models;

/// <summary>
/// One startup item from the places Windows runs things at sign-in.
/// </summary>
public sealed class StartupItem : Observable
{
    public required string Name { get; init; }
    public required StartupKind Kind { get; init; }
    public string Target { get; init; } = "";
    public required string Command { get; init; }
    public string Location { get; init; } = "";      // human path shown in the detail panel
    public string Key { get; init; } = "";            // registry value name, or file path for startup-folder items
    public bool CanToggle { get; init; } = true;

    private bool _isEnabled;
    /// <summary>
    /// StateText derives from IsEnabled, so its change is raised here as well or the bound label
    /// stays stale.
    /// </summary>
    public bool IsEnabled { get => _isEnabled; set { _isEnabled = value; OnChanged(); OnChanged(nameof(StateText)); } }

    public string StateText => IsEnabled ? "On" : "Off";

    public string KindText => Kind switch
    {
        StartupKind.RegistryUser      => "Run key (you)",
        StartupKind.RegistryMachine   => "Run key (all users)",
        StartupKind.RegistryMachine32 => "Run key (all users)",
        StartupKind.StartupFolderUser => "Startup folder (you)",
        StartupKind.StartupFolderCommon => "Startup folder (all users)",
        StartupKind.ScheduledTask     => "Scheduled task",
        _                             => "Service"
    };

    /// <summary>Editing it requires admin, so the UI must say so instead of failing silently.</summary>
    public bool NeedsAdmin => Kind is StartupKind.RegistryMachine or StartupKind.RegistryMachine32
        or StartupKind.StartupFolderCommon or StartupKind.Service;

    public string Publisher { get; set; } = "";
    public string Signature { get; set; } = "";
    public CheckStatus Risk { get; set; } = CheckStatus.Good;
    /// <summary>
    /// Shown in the tooltip only when non-empty.
    /// </summary>
    public string RiskText { get; set; } = "";

    /// <summary>Plain-English verdict per item. Unsigned is common and only worth noting; missing files and unusual signatures are the signal.</summary>
    public string RiskLabel => Risk switch
    {
        CheckStatus.Critical => "Suspicious",
        CheckStatus.Warning  => Signature == "NotSigned" || Signature == "" ? "Unsigned" : "Check",
        CheckStatus.Info     => Signature == "Missing" ? "Leftover" : "Script",
        _                    => Signature == "Valid" ? "Verified" : "OK"
    };

    public string PublisherText => Publisher.Length > 0 ? Publisher
        : Signature switch { "NotSigned" => "Not signed", "Missing" => "File missing", "" => "", _ => "Invalid signature" };

    public Brush RiskBrush => StatusBrushes.For(Risk);

    public string Tooltip => Command
        + "\n\nFrom: " + Location
        + (RiskText.Length > 0 ? "\n\n" + RiskText : "")
        + (NeedsAdmin ? "\n\nChanging this needs administrator rights." : "");
}
