using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using DriveSpacer.Models;
using DriveSpacer.Util;

namespace DriveSpacer.Services;

/// <summary>
/// Talks to Microsoft Defender on the PC: whether it's on and its definitions up to date,
/// the threats it has logged, running a scan through its own console app, pulling the
/// definitions down, and asking it to remove active threats.
///
/// The PowerShell pieces return compact JSON with a fixed set of keys, which is read one
/// key at a time so a missing or oddly typed value falls back to a default instead of throwing.
/// </summary>
public static class DefenderService
{
    /// <summary>
    /// Asks Windows Security what is installed and whether Defender is up to date. Two
    /// read-only sources: the AntiVirusProduct class in SecurityCenter2 for the installed
    /// products, and `Get-MpComputerStatus` for the definition and scan details. A failure
    /// of the first yields an empty product list; a failure of the second is reported as
    /// `Error`. Dates are written as round-trip UTC strings, or empty when missing.
    /// `QuickScanEndTime` is the last completed quick scan.
    /// </summary>
    private const string StatusScript = @"function U($d) { if ($d) { $d.ToUniversalTime().ToString('o') } else { '' } }
$r = [ordered]@{}
try { $r.Products = @(Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct -ErrorAction Stop | ForEach-Object { ""$($_.displayName)"" }) } catch { $r.Products = @() }
try {
  $m = Get-MpComputerStatus -ErrorAction Stop
  $r.Mode = ""$($m.AMRunningMode)""; $r.RealTime = [bool]$m.RealTimeProtectionEnabled
  $r.SigVersion = ""$($m.AntivirusSignatureVersion)""; $r.SigUpdated = U $m.AntivirusSignatureLastUpdated
  $r.QuickEnd = U $m.QuickScanEndTime; $r.FullEnd = U $m.FullScanEndTime
} catch { $r.Error = ""$($_.Exception.Message)"" }
$r | ConvertTo-Json -Depth 3 -Compress";

    /// <summary>
    /// Pairs each detection with the threat it's keyed to, which carries the name, severity
    /// and whether it's active or ran. A detection whose threat is gone gets a name built from
    /// its ID and default values. The list is written through ConvertTo-Json with -InputObject
    /// so it always comes back as one JSON array.
    /// </summary>
    private const string ThreatsScript = @"$threats = @{}
foreach ($t in @(Get-MpThreat -ErrorAction SilentlyContinue)) { $threats[""$($t.ThreatID)""] = $t }
$list = @(foreach ($d in @(Get-MpThreatDetection -ErrorAction Stop)) {
  $t = $threats[""$($d.ThreatID)""]
  [ordered]@{
    Name = if ($t) { ""$($t.ThreatName)"" } else { ""Threat $($d.ThreatID)"" }
    Severity = if ($t) { [int]$t.SeverityID } else { 0 }
    Active = if ($t) { [bool]$t.IsActive } else { $false }
    Executed = if ($t) { [bool]$t.DidThreatExecute } else { $false }
    Status = [int]$d.ThreatStatusID
    Time = if ($d.InitialDetectionTime) { $d.InitialDetectionTime.ToUniversalTime().ToString('o') } else { '' }
    Resources = @($d.Resources | ForEach-Object { ""$_"" })
    Process = ""$($d.ProcessName)""
    Source = [int]$d.DetectionSourceTypeID          } })
ConvertTo-Json -InputObject $list -Depth 4 -Compress";

    /// <summary>
    /// Returns what Defender reports even when it's switched off: `Available` is false only when
    /// `Get-MpComputerStatus` itself failed, and any other installed antivirus is still listed.
    /// </summary>
    public static async Task<DefenderStatus> GetStatusAsync(CancellationToken ct)
    {
        // A reply that isn't JSON at all throws from here. Only missing or wrongly typed keys fall
        // back to defaults.
        using var doc = JsonDocument.Parse(await SecurityScanner.RunPowerShellAsync(
            StatusScript, TimeSpan.FromMinutes(1), ct));
        var r = doc.RootElement;

        // Any other installed protection product, from SecurityCenter2.
        var others = Arr(r, "Products")
            .Select(p => p.GetString() ?? "")
            .Where(n => n.Length > 0 && !n.Contains("Defender", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // The script sets `Error` only from the catch around `Get-MpComputerStatus`, so a
        // non-empty value means none of the Defender keys below were written.
        string error = Str(r, "Error");
        // Get-MpComputerStatus failed, so there are no Defender details to show.
        if (error.Length > 0)
            return new DefenderStatus { Available = false, Error = error, OtherProducts = others };

        // `RealTime` counts only a JSON `true`. A missing key or any other kind reads as off.
        return new DefenderStatus
        {
            Available = true,
            Mode = Str(r, "Mode"),
            RealTime = r.TryGetProperty("RealTime", out var rt) && rt.ValueKind == JsonValueKind.True,
            SignatureVersion = Str(r, "SigVersion"),
            SignaturesUpdatedUtc = Date(r, "SigUpdated"),
            QuickScanUtc = Date(r, "QuickEnd"),
            FullScanUtc = Date(r, "FullEnd"),
            OtherProducts = others,
        };
    }

    /// <summary>
    /// Asks Windows Defender what it's logged — the threats it already dealt with and the
    /// ones still needing a decision. `Get-MpThreatDetection` holds an entry for each
    /// incident and `Get-MpThreat` describes the threat with a name and severity, so the two
    /// are paired by ID. The ones needing action come first, then the rest, newest to oldest.
    /// </summary>
    public static async Task<List<ThreatItem>> GetThreatsAsync(CancellationToken ct)
    {
        // `Get-MpThreatDetection` runs with -ErrorAction Stop, so a failure there surfaces as a
        // PowerShell error rather than as an empty list.
        using var doc = JsonDocument.Parse(await SecurityScanner.RunPowerShellAsync(
            ThreatsScript, TimeSpan.FromMinutes(1), ct));

        // Anything other than an array yields an empty list rather than an exception.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return [];

        // Empty resource strings are dropped, so a detection whose resources were all blank ends
        // up with an empty list.
        return doc.RootElement.EnumerateArray().Select(t => new ThreatItem
        {
            Name = Str(t, "Name"),
            SeverityId = Int(t, "Severity"),
            StatusId = Int(t, "Status"),
            IsActive = t.TryGetProperty("Active", out var a) && a.ValueKind == JsonValueKind.True,
            DidExecute = t.TryGetProperty("Executed", out var e) && e.ValueKind == JsonValueKind.True,
            DetectedUtc = Date(t, "Time"),
            Resources = Arr(t, "Resources").Select(v => v.GetString() ?? "").Where(v => v.Length > 0).ToList(),
            ProcessName = Str(t, "Process"),
            DetectionSourceId = Int(t, "Source"),
        })
        .OrderByDescending(t => t.NeedsAction)
        .ThenByDescending(t => t.DetectedUtc)
        .ToList();
    }

    /// <summary>
    /// Where the current copy of Microsoft Defender's command-line tool (MpCmdRun.exe) is.
    /// Scans and definition updates both run through it. Its folder under
    /// `ProgramData\Microsoft\Windows Defender\Platform` is named after its version, so the
    /// highest version with the tool in it wins. `Program Files\Windows Defender` is the
    /// fallback; <c>null</c> if neither has it.
    /// </summary>
    public static string? MpCmdRunPath()
    {
        // Any I/O or permission failure while searching the Platform folder falls through to the
        // Program Files location.
        try
        {
            string platform = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Microsoft\Windows Defender\Platform");
            if (Directory.Exists(platform))
            {
                // Folder names can carry a suffix after a hyphen, and only the part before the
                // first '-' is parsed. For example "4.18.24090.11-0" becomes version
                // 4.18.24090.11. Folders that don't parse, or have no MpCmdRun.exe, are skipped.
                var best = Directory.GetDirectories(platform)
                    .Select(d => (d, v: Version.TryParse(Path.GetFileName(d).Split('-')[0], out var v) ? v : null))
                    .Where(x => x.v is not null && File.Exists(Path.Combine(x.d, "MpCmdRun.exe")))
                    .OrderByDescending(x => x.v)
                    .FirstOrDefault();
                // FirstOrDefault on an empty sequence gives a default tuple whose `d` is null, and
                // that is the "nothing found" case.
                if (best.d is not null) return Path.Combine(best.d, "MpCmdRun.exe");
            }
        }
        catch { }

        string legacy = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            @"Windows Defender\MpCmdRun.exe");
        return File.Exists(legacy) ? legacy : null;
    }

    /// <summary>
    /// Runs a scan through Defender's own console app and waits for it. Afterwards it counts
    /// the logged detections whose `InitialDetectionTime` is on or after shortly before the
    /// scan started. Cancelling asks Defender to stop the scan as well.
    /// </summary>
    public static async Task<ScanOutcome> ScanAsync(ScanKind kind, string path, CancellationToken ct)
    {
        // A quick or full scan ignores `path`. Only the custom scan (type 3) validates it and
        // passes it on.
        string exe = MpCmdRunPath()
            ?? throw new InvalidOperationException("Microsoft Defender's scanner (MpCmdRun.exe) wasn't found on this PC.");

        // The path is quoted in case it contains spaces.
        string args = kind switch
        {
            ScanKind.Quick => "-Scan -ScanType 1",
            ScanKind.Full => "-Scan -ScanType 2",
            _ => @"-Scan -ScanType 3 -File """ + ValidatePath(path) + @"""",
        };

        // The five seconds allow for clock granularity and for detections Defender timestamps as
        // the scan begins. A detection logged just before the scan started can therefore be
        // counted too.
        var started = DateTime.UtcNow.AddSeconds(-5);
        int exit;
        string output;
        try
        {
            (exit, output) = await RunAsync(exe, args, ct);
        }
        catch (OperationCanceledException)
        {
            // Stop Defender carrying the scan on after cancelling — fresh
            // token, since the one just fired is what got here.
            try { await RunAsync(exe, "-Scan -Cancel", CancellationToken.None); }
            catch { }
            // The rethrow happens after the cancel request, so the caller still sees the
            // cancellation whether or not the cancel call succeeded.
            throw;
        }

        // `found` ends up as 0 for none, a positive count, or -1 when the exit code says threats
        // were found but none could be matched by time.
        int found = 0;
        try
        {
            // Threats are re-read with no token because the scan has already finished and its
            // outcome should still be reported.
            var threats = await GetThreatsAsync(CancellationToken.None);
            found = threats.Count(t => t.DetectedUtc >= started);
        }
        catch { /* the exit code alone still tells whether anything was found */ }

        // Exit code 2 means Defender found something; when the logged detections don't
        // show it, the count is unknown.
        if (exit == 2 && found == 0)
            found = -1;

        // Exit code 2 still counts as a completed scan, since it's how MpCmdRun reports that
        // threats were found.
        if (exit == 0 || exit == 2)
            return new ScanOutcome(true, found, found == 0
                ? "No threats found."
                : "Microsoft Defender found threats.");

        // Only the last non-blank line of the combined output is shown, and it's trimmed, so CRLF
        // and LF output give the same text.
        string tail = output.Replace("\r", "").Split('\n')
            .Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
        return new ScanOutcome(false, found,
            $"The scan didn't finish (exit code 0x{exit:X8}). {tail}".Trim());
    }

    /// <summary>
    /// The location to scan goes onto MpCmdRun.exe's command line, so it must not be empty,
    /// must hold no quote and must still exist. It's resolved with `GetFullPath` first, and a
    /// trailing separator is dropped unless it's a drive root.
    /// </summary>
    private static string ValidatePath(string path)
    {
        // A quote is rejected because the path is wrapped in quotes on the command line, and an
        // embedded quote would end the argument early.
        if (string.IsNullOrWhiteSpace(path) || path.Contains('"'))
            throw new ArgumentException("Invalid path to scan.");

        // GetFullPath resolves relative paths against the process's current directory, not against
        // any folder the user picked.
        string full = Path.GetFullPath(path);
        if (!File.Exists(full) && !Directory.Exists(full))
            throw new FileNotFoundException("That file or folder no longer exists.", full);
        // A path of three characters or fewer, such as "C:\", keeps its backslash. Without it "C:"
        // would mean the current directory on that drive.
        return full.Length > 3 ? full.TrimEnd('\\') : full;
    }

    /// <summary>
    /// Has Defender bring its virus definitions up to date through its own console app.
    /// On failure the last line of the tool's output is included in the message.
    /// </summary>
    public static async Task<(bool ok, string message)> UpdateSignaturesAsync(CancellationToken ct)
    {
        // A missing MpCmdRun.exe throws before any process starts, the same way ScanAsync does.
        var (exit, output) = await RunAsync(MpCmdRunPath()
            ?? throw new InvalidOperationException("Microsoft Defender's scanner (MpCmdRun.exe) wasn't found on this PC."),
            "-SignatureUpdate", ct);

        // Every nonzero exit code, including 2, is treated as a failed update here.
        if (exit == 0) return (true, "Virus definitions are up to date.");
        string tail = output.Replace("\r", "").Split('\n')
            .Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
        return (false, $"Defender couldn't update its definitions (exit code 0x{exit:X8}). {tail}".Trim());
    }

    /// <summary>
    /// Asks Defender to remove the active threats it has logged. When the app already runs
    /// elevated the cmdlet runs directly; otherwise an elevated PowerShell is started through
    /// UAC for just this cmdlet. Returns <c>false</c> only when elevation was declined — it
    /// reports whether the request went through, not what Defender did with it.
    /// </summary>
    public static async Task<bool> RemoveActiveThreatsAsync(CancellationToken ct)
    {
        // The trailing 'done' gives RunPowerShellAsync some output even though Remove-MpThreat
        // prints nothing.
        const string Script = "Remove-MpThreat -ErrorAction SilentlyContinue; 'done'";
        // Whatever Remove-MpThreat reports is discarded, because errors are silenced in the script
        // and its output isn't read.
        if (Shell.IsAdmin)
        {
            await SecurityScanner.RunPowerShellAsync(Script, TimeSpan.FromMinutes(10), ct);
            return true;
        }

        // Without admin rights Remove-MpThreat can't act, so it's run in an elevated
        // PowerShell that asks through UAC.
        try
        {
            // With UseShellExecute and the "runas" verb, Windows shows the UAC prompt. Output
            // can't be redirected this way, so nothing from the elevated run is read back.
            using var p = Process.Start(new ProcessStartInfo(
                "powershell.exe", "-NoProfile -NonInteractive -WindowStyle Hidden -Command Remove-MpThreat")
            {
                UseShellExecute = true, Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // A null process still returns true, so success means only that the request didn't
            // throw.
            if (p is not null) await p.WaitForExitAsync(ct);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false; // the elevation was declined, or UAC is refused on this machine
        }
        // Cancelling the wait throws OperationCanceledException out of this method, and the
        // elevated PowerShell keeps running.
        return true;
    }

    /// <summary>
    /// Runs a command-line tool and waits for it, collecting both the output and the error
    /// stream. Cancelling during the wait kills the process tree and passes the cancellation
    /// along.
    /// </summary>
    private static async Task<(int exit, string output)> RunAsync(string exe, string args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException($"Couldn't start {Path.GetFileName(exe)}.");
        // Both streams are drained while the process runs, so a full pipe buffer can't stall the
        // tool. They're given no token so the reads run until the streams close.
        var stdout = p.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stderr = p.StandardError.ReadToEndAsync(CancellationToken.None);
        // Kill(true) takes the whole process tree down, so child processes of the tool don't
        // outlive a cancelled run.
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { try { p.Kill(true); } catch { } throw; }
        // Stdout and stderr are joined with no separator between them.
        return (p.ExitCode, new StringBuilder(await stdout).Append(await stderr).ToString());
    }

    // ---------- reading the returned JSON, one key at a time ----------

    internal static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// GetInt32 throws for a number that doesn't fit in an int or has a fraction. Only a missing
    /// key or a non-number gives 0.
    /// </summary>
    private static int Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    /// <summary>DateTime.TryParse honours trailing Z / +offset in RoundTrip style and converts to UTC.</summary>
    private static DateTime Date(JsonElement e, string name) =>
        DateTime.TryParse(Str(e, name), null, DateTimeStyles.RoundtripKind, out var dt)
            ? dt.ToUniversalTime() : default;

    /// <summary>
    /// Returns an empty sequence when the key is missing or isn't an array, so callers can chain
    /// LINQ without null checks.
    /// </summary>
    internal static IEnumerable<JsonElement> Arr(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
}
