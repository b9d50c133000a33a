using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DriveSpacer.Models;
using Microsoft.Win32;

namespace DriveSpacer.Services;

/// <summary>
/// The security check: Windows' own protection settings, pending Windows and app updates, and
/// CISA's list of vulnerabilities that attackers are exploiting. Also runs the PowerShell scripts
/// that DefenderService and StartupManager rely on.
/// </summary>
public static class SecurityScanner
{
    private const string KevUrl = "https://www.cisa.gov/sites/default/files/feeds/known_exploited_vulnerabilities.json";
    private const string FirewallPolicy = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";
    private const string UacPolicy = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>
    /// Lists every pending update through the Windows Update Agent, as one JSON array.
    /// </summary>
    private const string WindowsUpdateScript = """
        $searcher = (New-Object -ComObject Microsoft.Update.Session).CreateUpdateSearcher()
        $result = $searcher.Search("IsInstalled=0 and IsHidden=0")
        $list = @(foreach ($u in $result.Updates) {
          [ordered]@{
            Title = "$($u.Title)"
            Kb = if (@($u.KBArticleIDs).Count -gt 0) { "KB$(@($u.KBArticleIDs)[0])" } else { '' }
            Size = [int64]$u.MaxDownloadSize
            Severity = "$($u.MsrcSeverity)"
            Categories = (@($u.Categories | ForEach-Object { "$($_.Name)" }) -join '; ')
            Released = if ($u.LastDeploymentChangeTime) { $u.LastDeploymentChangeTime.ToString('yyyy-MM-dd') } else { '' }
            Cves = @($u.CveIDs | ForEach-Object { "$_" })
          } })
        ConvertTo-Json -InputObject $list -Depth 3 -Compress
        """;

    // ---------- running PowerShell ----------

    /// <summary>
    /// Runs a script in Windows PowerShell and returns what it printed, trimmed. The script goes
    /// through a temporary .ps1 file (UTF-8 with a BOM, so non-ASCII paths survive), not the
    /// command line. Past the timeout the process tree is killed and a TimeoutException thrown; a
    /// non-zero exit code, or no output at all, throws with stderr's last line.
    /// </summary>
    public static async Task<string> RunPowerShellAsync(string script, TimeSpan timeout, CancellationToken ct)
    {
        string file = Path.Combine(Path.GetTempPath(), $"DriveSpacer-{Guid.NewGuid():N}.ps1");
        await File.WriteAllTextAsync(file, "[Console]::OutputEncoding = [Text.Encoding]::UTF8\n" + script,
            new UTF8Encoding(true), ct);
        try
        {
            var psi = new ProcessStartInfo("powershell.exe")
            {
                ArgumentList = { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", file },
            };
            var (exit, output, errors) = await RunAsync(psi, timeout, ct);
            output = output.Trim();
            if (exit != 0 || output.Length == 0)
            {
                string last = errors.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
                throw new InvalidOperationException(last.Length > 0 ? last
                    : exit != 0 ? $"PowerShell exited with code {exit}." : "PowerShell returned nothing.");
            }
            return output;
        }
        finally
        {
            try { File.Delete(file); } catch { /* left in the temp folder */ }
        }
    }

    /// <summary>
    /// Runs a hidden console program, reading stdout as UTF-8 and draining stderr. Past the
    /// timeout the process tree is killed and a TimeoutException thrown; on cancellation it is
    /// killed and the cancellation passed on.
    /// </summary>
    private static async Task<(int exit, string output, string errors)> RunAsync(ProcessStartInfo psi, TimeSpan timeout, CancellationToken ct)
    {
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.UTF8;
        using var p = Process.Start(psi) ?? throw new InvalidOperationException($"Couldn't start {psi.FileName}.");
        var stdout = p.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stderr = p.StandardError.ReadToEndAsync(CancellationToken.None);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try { await p.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            try { p.Kill(true); } catch { /* already gone */ }
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"{psi.FileName} didn't finish within {timeout.TotalMinutes:0.#} minutes.");
        }
        return (p.ExitCode, await stdout, await stderr);
    }

    // ---------- settings ----------

    /// <summary>
    /// The "Security settings" list: antivirus, firewall and User Account Control. A check that
    /// can't be read is Unknown, with the reason, and the others still come.
    /// </summary>
    public static async Task<List<SecurityCheck>> RunChecksAsync(CancellationToken ct) =>
    [
        await Check("Antivirus", "Open virus protection", "windowsdefender://threat",
            async () => Antivirus(await DefenderService.GetStatusAsync(ct))),
        await Check("Firewall", "Open firewall settings", "windowsdefender://network",
            () => Task.FromResult(Firewall())),
        await Check("User Account Control", "Open UAC settings", "UserAccountControlSettings.exe",
            () => Task.FromResult(Uac())),
    ];

    private static async Task<SecurityCheck> Check(string title, string fixLabel, string fixTarget,
        Func<Task<(CheckStatus status, string detail)>> read)
    {
        CheckStatus status;
        string detail;
        try { (status, detail) = await read(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            (status, detail) = (CheckStatus.Unknown, "Couldn't be checked: " + ex.Message);
        }
        return new SecurityCheck { Title = title, Status = status, Detail = detail, FixLabel = fixLabel, FixTarget = fixTarget };
    }

    private static (CheckStatus, string) Antivirus(DefenderStatus d)
    {
        if (d.IsActive)
            return d.RealTime
                ? (CheckStatus.Good, "Microsoft Defender is on, with real-time protection.")
                : (CheckStatus.Critical, "Microsoft Defender's real-time protection is off, so files aren't checked when they're opened or downloaded.");
        return d.OtherProducts.Count > 0
            ? (CheckStatus.Good, string.Join(", ", d.OtherProducts) + " protects this PC.")
            : (CheckStatus.Critical, "No antivirus protects this PC.");
    }

    private static (CheckStatus, string) Firewall()
    {
        var off = new[] { ("DomainProfile", "domain"), ("StandardProfile", "private"), ("PublicProfile", "public") }
            .Where(p => ReadDword(FirewallPolicy + p.Item1, "EnableFirewall") != 1)
            .Select(p => p.Item2).ToList();
        return off.Count == 0
            ? (CheckStatus.Good, "Windows Firewall is on for every network.")
            : (CheckStatus.Warning, $"Windows Firewall is off for {string.Join(", ", off)} networks.");
    }

    private static (CheckStatus, string) Uac()
    {
        if (ReadDword(UacPolicy, "EnableLUA") == 0)
            return (CheckStatus.Critical, "User Account Control is off, so every program runs with full rights.");
        if (ReadDword(UacPolicy, "ConsentPromptBehaviorAdmin") == 0)
            return (CheckStatus.Warning, "Programs are elevated to administrator without asking.");
        return (CheckStatus.Good, "Windows asks before a program gets administrator rights.");
    }

    private static int ReadDword(string key, string name)
        => Registry.GetValue(key, name, null) as int? ?? throw new InvalidOperationException($"{name} isn't set in {key}.");

    // ---------- CISA's Known Exploited Vulnerabilities ----------

    /// <summary>Downloads CISA's catalog; a failed download throws.</summary>
    public static async Task<List<KevEntry>> LoadKevAsync(CancellationToken ct)
    {
        await using var stream = await Http.GetStreamAsync(KevUrl, ct);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        return DefenderService.Arr(doc.RootElement, "vulnerabilities").Select(v => new KevEntry(
            DefenderService.Str(v, "vendorProject"),
            DefenderService.Str(v, "product"),
            DefenderService.Str(v, "cveID"),
            DefenderService.Str(v, "vulnerabilityName"),
            DateTime.TryParseExact(DefenderService.Str(v, "dateAdded"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var added) ? added : default,
            DefenderService.Str(v, "knownRansomwareCampaignUse") == "Known")).ToList();
    }

    /// <summary>The KEV entries whose CVE is among <paramref name="cves"/>, ignoring case.</summary>
    public static List<KevEntry> MatchCves(IReadOnlyList<string> cves, List<KevEntry> kev)
    {
        var wanted = cves.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return kev.Where(k => wanted.Contains(k.Cve)).ToList();
    }

    /// <summary>
    /// The KEV entries for the app's product: the product occurs in the app's name as whole words,
    /// and the vendor in its name or id. Windows entries are left to Windows Update.
    /// </summary>
    public static List<KevEntry> MatchApp(AppUpdateItem app, List<KevEntry> kev) => kev
        .Where(k => k.Vendor.Length > 0 && k.Product.Length > 0
                    && !k.Product.Equals("Windows", StringComparison.OrdinalIgnoreCase)
                    && (app.Name.Contains(k.Vendor, StringComparison.OrdinalIgnoreCase)
                        || app.Id.Contains(k.Vendor, StringComparison.OrdinalIgnoreCase))
                    && Regex.IsMatch(app.Name, $@"(?<!\w){Regex.Escape(k.Product)}(?!\w)", RegexOptions.IgnoreCase))
        .ToList();

    // ---------- updates ----------

    /// <summary>
    /// Reads winget's table of available upgrades. The header is the line above the dashes, and
    /// each column starts where a header word starts, whatever the display language calls it.
    /// </summary>
    public static async Task<List<AppUpdateItem>> FindAppUpdatesAsync(CancellationToken ct)
    {
        string output;
        try
        {
            (_, output, _) = await RunAsync(new ProcessStartInfo("winget", "upgrade --accept-source-agreements"),
                TimeSpan.FromMinutes(3), ct);
        }
        catch (Win32Exception)
        {
            throw new InvalidOperationException("winget (App Installer) isn't installed on this PC.");
        }

        // winget draws a spinner with carriage returns: only what follows the last one is shown.
        var lines = output.Split('\n').Select(l => l.TrimEnd('\r')).Select(l => l[(l.LastIndexOf('\r') + 1)..]).ToList();
        int dashes = lines.FindIndex(l => l.Trim().Length > 0 && l.Trim().All(c => c == '-'));
        if (dashes < 1) return [];
        var starts = Regex.Matches(lines[dashes - 1], @"\S+").Select(m => m.Index).ToList();
        if (starts.Count < 4) return [];

        string Column(string line, int i)
        {
            if (i >= starts.Count || starts[i] >= line.Length) return "";
            int end = i + 1 < starts.Count ? Math.Min(starts[i + 1], line.Length) : line.Length;
            return line[starts[i]..end].Trim();
        }

        var apps = new List<AppUpdateItem>();
        // Rows end at the first line that doesn't reach the Available column: the summary line.
        foreach (var line in lines.Skip(dashes + 1).TakeWhile(l => l.Length > starts[3]))
            apps.Add(new AppUpdateItem
            {
                Name = Column(line, 0), Id = Column(line, 1), Installed = Column(line, 2),
                Available = Column(line, 3), Source = Column(line, 4),
            });
        return apps;
    }

    /// <summary>Pending Windows updates, from the Windows Update Agent.</summary>
    public static async Task<List<WindowsUpdateItem>> FindWindowsUpdatesAsync(CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(await RunPowerShellAsync(WindowsUpdateScript, TimeSpan.FromMinutes(5), ct));
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return [];
        return doc.RootElement.EnumerateArray().Select(u => new WindowsUpdateItem
        {
            Title = DefenderService.Str(u, "Title"),
            Kb = DefenderService.Str(u, "Kb"),
            Size = u.TryGetProperty("Size", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt64(out var size) ? size : 0,
            Severity = DefenderService.Str(u, "Severity"),
            Categories = DefenderService.Str(u, "Categories"),
            Released = DefenderService.Str(u, "Released"),
            Cves = DefenderService.Arr(u, "Cves").Select(c => c.GetString() ?? "").Where(c => c.Length > 0).ToList(),
        }).ToList();
    }

    /// <summary>
    /// Opens one console window that upgrades each app in turn with winget; false when there was
    /// nothing to upgrade or the window couldn't start.
    /// </summary>
    public static bool StartAppUpgrades(IEnumerable<string> ids)
    {
        var commands = ids.Select(id =>
            $"winget upgrade --id \"{id}\" --exact --accept-source-agreements --accept-package-agreements").ToList();
        if (commands.Count == 0) return false;
        try
        {
            using var process = Process.Start(new ProcessStartInfo("cmd.exe", "/k " + string.Join(" & ", commands))
                { UseShellExecute = true });
            return process is not null;
        }
        catch
        {
            return false;
        }
    }
}
