using System.Windows.Media;

namespace DriveSpacer.Models;

/// <summary>A single item on the safety checklist.</summary>
public sealed class SecurityCheck
{
    public required string Title { get; init; }
    public required CheckStatus Status { get; init; }
    public required string Detail { get; init; }

    // When set, the row shows a one-click fix button.
    public string? FixLabel { get; init; }
    public string? FixTarget { get; init; }       // URI or file path
    public string FixArgs { get; init; } = "";       // reserved

    // --- UI helpers (WPF bindings) ---
    public Brush StatusBrush => StatusBrushes.For(Status);
    public string StatusIcon => Status switch   // Segoe Fluent Icons glyph codes
    {
        CheckStatus.Good     => "\uE73E",   // CheckMark
        CheckStatus.Critical => "\uE711",   // Cancel
        CheckStatus.Warning  => "\uE7BA",   // Warning
        CheckStatus.Info     => "\uE946",   // Info
        _ => "\uE9CE",   // Help
    };
    public bool HasFix => FixLabel is not null;
}

public sealed record KevEntry(
    string Vendor,
    string Product,
    string Cve,
    string Name,
    DateTime Added,
    bool Ransomware);

/// <summary>
/// A pending Windows update. Like Recommendation this doubles as a UI row.
/// </summary>
public sealed class WindowsUpdateItem
{
    public required string Title { get; init; }
    public string Kb { get; init; } = "";
    public long Size { get; init; }
    public string Severity { get; init; } = "";   // Critical / Important / Moderate / Low
    public string Categories { get; init; } = ""; // semicolon-separated (Security; Drivers; …)
    public string Released { get; init; } = "";   // display form

    /// <summary>CVE IDs from the update metadata. Bulletin-era KBs have none.</summary>
    public IReadOnlyList<string> Cves { get; init; } = [];
    /// <summary>Filled in by the scanner after matching Cves against CISA's KEV catalog.</summary>
    public IReadOnlyList<KevEntry> Exploited { get; set; } = [];

    /// <summary>
    /// Any severity at all marks the update as security. Definition updates count too, because the
    /// category test is a substring match.
    /// </summary>
    public bool IsSecurity => Severity.Length > 0 || Cves.Count > 0
        || Categories.Contains("Security", StringComparison.OrdinalIgnoreCase)
        || Categories.Contains("Definition", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The size is left blank for definition updates and for unknown or zero sizes.
    /// </summary>
    public string SizeText => Size <= 0 || Categories.Contains("Definition", StringComparison.OrdinalIgnoreCase)
        ? "" : Util.Fmt.Bytes(Size);
    /// <summary>
    /// The order of checks sets the precedence: an exploited flaw outranks the stated severity,
    /// which outranks the generic Security label.
    /// </summary>
    public string SeverityText => Exploited.Count > 0 ? "Exploited" : Severity.Length > 0 ? Severity : IsSecurity ? "Security" : "Optional";
    public System.Windows.Media.Brush SeverityBrush =>
        Exploited.Count > 0 || Severity == "Critical" ? StatusBrushes.Critical :
        Severity == "Important" ? StatusBrushes.Warning :
        IsSecurity ? StatusBrushes.Info : StatusBrushes.Neutral;

    /// <summary>
    /// Shows at most three IDs. For example, five CVEs display as "A, B, C +2 more".
    /// </summary>
    public string CveText => Cves.Count > 3 ? $"{string.Join(", ", Cves.Take(3))} +{Cves.Count - 3} more"
                           : Cves.Count == 0 ? "" : string.Join(", ", Cves);
    public string Tooltip => Exploited.Count == 0 ? Title :
        Title + "\n\nFixes vulnerabilities attackers are actively exploiting (CISA KEV):\n"
              + string.Join("\n", Exploited.Select(k => $"• {k.Cve} — {k.Name}"));
}

/// <summary>
/// An app from winget's update list. A row in the scanner UI like
/// Recommendation and WindowsUpdateItem. Exploits are scanner-attached:
/// a KEV match on the app NAME (e.g. "Firefox") says nothing about which version
/// fixes it, so each row shows the CVE count.
/// </summary>
public sealed class AppUpdateItem : Observable
{
    public required string Name { get; init; }
    public required string Id { get; init; }
    public required string Installed { get; init; }
    public required string Available { get; init; }
    public string Source { get; init; } = "";

    /// <summary>KEV matches for this app name. Filled in by the scanner.</summary>
    public IReadOnlyList<KevEntry> Exploited { get; set; } = [];

    // Selection checkbox, like Recommendation.
    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set { _isSelected = value; OnChanged(); } }

    public bool HasExploits => Exploited.Count > 0;
    public string RiskText => HasExploits ? $"Exploited in the wild ({Exploited.Count})" : "Update available";
    public System.Windows.Media.Brush RiskBrush => HasExploits ? StatusBrushes.Critical : StatusBrushes.Info;

    /// <summary>
    /// Max runs only when HasExploits is true, so it is never called on an empty list. Up to eight
    /// entries are listed, newest first; for example, 11 matches show 8 lines plus "… and 3 more".
    /// </summary>
    public string Tooltip => HasExploits
        ? $"CISA lists {Exploited.Count} vulnerabilit{(Exploited.Count == 1 ? "y" : "ies")} in this product that attackers have exploited " +
          $"(latest added {Exploited.Max(k => k.Added):yyyy-MM-dd}). It is a product-level match — your exact version may already be patched, " +
          "but running the latest version is the reliable fix.\n\n" +
          string.Join("\n", Exploited.OrderByDescending(k => k.Added).Take(8).Select(k => $"• {k.Cve} ({k.Added:yyyy-MM-dd}) — {k.Name}")) +
          (Exploited.Count > 8 ? $"\n… and {Exploited.Count - 8} more" : "")
        : $"{Name} {Installed} → {Available}";
}

/// <summary>
/// Microsoft Defender's current state.
/// </summary>
public sealed class DefenderStatus
{
    public bool Available { get; init; }              // Defender cmdlets reachable
    public bool RealTime { get; init; }
    public string Mode { get; init; } = "";          // Normal / Passive / Disabled
    public DateTime SignaturesUpdatedUtc { get; init; }
    public string SignatureVersion { get; init; } = "";
    public DateTime QuickScanUtc { get; init; }
    public DateTime FullScanUtc { get; init; }
    /// <summary>Other registered security products.</summary>
    public IReadOnlyList<string> OtherProducts { get; init; } = [];
    public string? Error { get; init; }

    /// <summary>
    /// Passive or Disabled mode counts as inactive even when the cmdlets respond.
    /// </summary>
    public bool IsActive => Available && Mode.Equals("Normal", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Outcome of a requested scan. A missing/refused cmdlet is reported here
/// rather than thrown, so the security page can show a neutral "couldn't check" message.
/// </summary>
public sealed record ScanOutcome(bool Completed, int ThreatsFound, string Message);

/// <summary>
/// A Defender threat, one row per threat group.
/// </summary>
public sealed class ThreatItem
{
    // --- UI row (WPF bindings), matching the other result rows ---------------

    private DriveSpacer.Services.ThreatExplanation? _explanation;

    /// <summary>Why this was flagged, in plain language (computed on first view).</summary>
    public DriveSpacer.Services.ThreatExplanation Explanation
        => _explanation ??= DriveSpacer.Services.ThreatExplainer.Explain(this);

    public required string Name { get; init; }
    public int SeverityId { get; init; }     // 5 Severe … 1 Low
    public int StatusId { get; init; }
    public bool IsActive { get; init; }
    public bool DidExecute { get; init; }
    public DateTime DetectedUtc { get; init; }
    public int DetectionSourceId { get; init; }

    /// <summary>Where it lives, cleaned for display.</summary>
    public IReadOnlyList<string> ResourceLines
        => Resources.Select(Clean).ToList();
    public IReadOnlyList<string> Resources { get; init; } = [];
    public string ProcessName { get; init; } = "";

    /// <summary>
    /// StatusId 1, or any value of 100 or more, needs action even when IsActive is false.
    /// </summary>
    public bool NeedsAction => IsActive || StatusId is 1 or >= 100;
    /// <summary>
    /// Severity ID 3 is not listed, so it shows as "Unknown". The brush below likewise gives it
    /// Neutral.
    /// </summary>
    public string SeverityText => SeverityId switch { 5 => "Severe", 4 => "High", 2 => "Moderate", 1 => "Low", _ => "Unknown" };
    public System.Windows.Media.Brush SeverityBrush => SeverityId switch
    {
        >= 4 => StatusBrushes.Critical, 2 => StatusBrushes.Warning, 1 => StatusBrushes.Info, _ => StatusBrushes.Neutral
    };
    /// <summary>
    /// Status codes of 100 or more always show as "Action failed", never "Active", even though they
    /// need action.
    /// </summary>
    public string StatusText => NeedsAction && StatusId < 100 ? "Active" : StatusId switch
    {
        2 => "Cleaned", 3 => "Quarantined", 4 => "Removed", 5 => "Allowed", 6 => "Blocked", < 100 => "Unknown", _ => "Action failed"
    };
    public System.Windows.Media.Brush StatusBrush => NeedsAction ? StatusBrushes.Critical
        : StatusId == 5 ? StatusBrushes.Warning : StatusId is 2 or 3 or 4 or 6 ? StatusBrushes.Good : StatusBrushes.Neutral;
    public string TypeText
    {
        get
        {
            // The type is the part before the first colon. A name with no colon gives an empty
            // type text instead of repeating the whole name.
            var prefix = Name.Split(':')[0];
            return prefix switch
            {
                "PUA" or "PUADlManager" or "PUAMiner" or "PUABundler" or "PUAAdvertising" => "Unwanted app",
                "HackTool"          => "Hack tool",
                "TrojanDownloader"  => "Trojan downloader",
                "TrojanDropper"     => "Trojan dropper",
                "PWS"               => "Password stealer",
                "Behavior"          => "Suspicious behavior",
                "Exploit"           => "Exploit",
                _ => prefix == Name ? "" : prefix,
            };
        }
    }
    public string DetectedText => DetectedUtc == default ? "" : DetectedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    /// <summary>Make a ThreatResources entry readable: strip the type prefix and describe its kind.</summary>
    internal static string Clean(string resource)
    {
        // The prefix is recognised only if ":_" appears after position 0. Otherwise the whole
        // string is kept as the body and falls into the default case.
        var colon = resource.IndexOf(":_", StringComparison.Ordinal);
        var kind = colon > 0 ? resource[..colon].ToLowerInvariant() : "";
        var body = colon > 0 ? resource[(colon + 2)..] : resource;
        // Line breaks are collapsed into single spaces, so multi-line script or command content
        // stays on one display line.
        body = string.Join(" ", body.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()));
        return kind switch
        {
            "webfile"    => body.Split('|') is [var url, var from, ..] && from.Length > 0 ? $"{url}  (downloaded from {from})" : body.Split('|')[0],
            "amsi"       => $"Script content: {body}",
            "cmdline"    => $"Command line: {body}",
            "regkey" or "regkeyvalue" => $"Registry: {body}",
            "process"    => $"Process: {body}",
            "service"    => $"Service: {body}",
            _            => body,
        };
    }

    /// <summary>First file path in the resources, for "show file" / "remove file" actions.</summary>
    public string? FilePath => Resources
        .Select(r => r.StartsWith("file:_", StringComparison.OrdinalIgnoreCase) ? r[6..]
                   : r.StartsWith("containerfile:_", StringComparison.OrdinalIgnoreCase) ? r[15..]
                   : r.StartsWith("webfile:_", StringComparison.OrdinalIgnoreCase) ? r[9..].Split('|')[0] : null)
        .Where(p => p is not null).Select(p => p!.Split("->")[0].Trim())
        .Where(p => p.Length > 2).FirstOrDefault();

    /// <summary>The first resource, cleaned and shortened, plus a count of the others.</summary>
    public string LocationText
    {
        get
        {
            if (Resources.Count == 0) return "";
            var first = Clean(Resources[0]);
            // Cut to 160 characters plus an ellipsis, so long script or command text does not
            // stretch the row.
            if (first.Length > 160) first = first[..160] + "…";
            return Resources.Count == 1 ? first : $"{first}  (+{Resources.Count - 1} more)";
        }
    }
}
