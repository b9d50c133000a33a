/*
 * Builds an audit list of launch points: Run registry values, Startup folder files, scheduled
 * tasks with logon or boot triggers, and automatic services. LoadAsync reads the registry
 * directly, then runs one PowerShell script that resolves shortcuts, lists tasks and lists
 * services. A second script checks the Authenticode signature of each distinct Target, and Assess
 * grades every item. On/off state for Run values and folder files is read from and written to
 * binary StartupApproved values. Tasks are switched through schtasks.exe. LastSignatureError is
 * static state shared across calls and reset on each signature pass.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using DriveSpacer.Models;
using Microsoft.Win32;

namespace DriveSpacer.Services;

/// <summary>Launch-point audit in the spirit of Task Manager's Startup tab, plus scheduled tasks and services.</summary>
public static class StartupManager
{
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32Path = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// IsApproved and SetEnabledAsync append Run, Run32 or StartupFolder to this path, so reads and
    /// writes for the same kind must use the same subkey name.
    /// </summary>
    private const string ApprovedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    /// <summary>
    /// Programs that only host the real payload named in their arguments; ResolveTarget looks past
    /// them, matching on the file name without regard to case.
    /// </summary>
    private static readonly HashSet<string> ScriptHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "wscript.exe", "cscript.exe", "powershell.exe", "pwsh.exe", "cmd.exe", "mshta.exe", "rundll32.exe",
    };
    /// <summary>
    /// A rooted argument with one of these extensions becomes the Target of a ScriptHosts command,
    /// and Assess softens the unsigned message for these files.
    /// </summary>
    private static readonly HashSet<string> ScriptExts = new(StringComparer.OrdinalIgnoreCase)
    { ".vbs", ".vbe", ".js", ".jse", ".ps1", ".bat", ".cmd", ".hta", ".wsf" };

    public static async Task<List<StartupItem>> LoadAsync(CancellationToken ct)
    {
        var items = new List<StartupItem>();

        // 1. Registry Run keys + StartupApproved overlay.
        items.AddRange(RunKey(Registry.CurrentUser, RunPath, StartupKind.RegistryUser));
        items.AddRange(RunKey(Registry.LocalMachine, RunPath, StartupKind.RegistryMachine));
        // 32-bit machine entries get their own kind so their state is read from the Run32 overlay,
        // not Run.
        items.AddRange(RunKey(Registry.LocalMachine, Run32Path, StartupKind.RegistryMachine32));

        // 2. Startup folders.
        var folders = new[] { (Environment.GetFolderPath(Environment.SpecialFolder.Startup), StartupKind.StartupFolderUser),
                              (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), StartupKind.StartupFolderCommon) };
        // Only the top level of each folder is listed and desktop.ini is skipped; every other
        // file, not only shortcuts, becomes an item.
        var folderFiles = folders.Where(f => Directory.Exists(f.Item1))
            .SelectMany(f => Directory.GetFiles(f.Item1).Where(p => !Path.GetFileName(p).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                .Select(p => (Path: p, Kind: f.Item2))).ToList();

        // 3. PowerShell gathering pass: resolve .lnk targets, enumerate tasks with their
        //    actions + logon/boot triggers, and automatic services. One process for all three.
        var lnks = folderFiles.Where(f => f.Path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)).Select(f => f.Path).ToList();
        // The $$ raw string makes {{...}} the interpolation holes, so PowerShell's single braces
        // pass through literally. The shortcut list travels as JSON inside a single-quoted
        // PowerShell literal, hence PsQuote. Tasks under \Microsoft\ are skipped and only each
        // task's first action is kept; services whose command line mentions svchost.exe are left
        // out.
        using (var json = JsonDocument.Parse(await SecurityScanner.RunPowerShellAsync($$"""
            # PowerShell 5.1 emits a JSON array as one object: assign it, then foreach enumerates it.
            $lnks = ConvertFrom-Json '{{PsQuote(JsonSerializer.Serialize(lnks))}}'
            $r = [ordered]@{}
            $sh = New-Object -ComObject WScript.Shell
            $r.Links = @(foreach ($l in $lnks) { try { $s = $sh.CreateShortcut($l); [ordered]@{ Path = "$l"; Target = "$($s.TargetPath)"; Args = "$($s.Arguments)" } } catch {} })
            $r.Tasks = @(Get-ScheduledTask -ErrorAction SilentlyContinue | Where-Object { $_.TaskPath -notlike '\Microsoft\*' -and @($_.Triggers | Where-Object { $_.CimClass.CimClassName -match 'Logon|Boot' }).Count -gt 0 } | ForEach-Object {
                $a = @($_.Actions)[0]; [ordered]@{ Path = "$($_.TaskPath)$($_.TaskName)"; Name = "$($_.TaskName)"; State = "$($_.State)"; Exe = "$($a.Execute)"; Args = "$($a.Arguments)" } })
            $r.Services = @(Get-CimInstance Win32_Service -Filter "StartMode='Auto'" -ErrorAction SilentlyContinue | Where-Object { $_.PathName -and $_.PathName -notmatch 'svchost\.exe' } | ForEach-Object {
                [ordered]@{ Name = "$($_.Name)"; Display = "$($_.DisplayName)"; Path = "$($_.PathName)"; State = "$($_.State)" } })
            $r | ConvertTo-Json -Depth 4 -Compress
            """, TimeSpan.FromMinutes(2), ct)))
        {
            var root = json.RootElement;
            // Keys are the same strings that were passed into the script, since it echoes "$l"
            // back, so the folderFiles lookup below matches them.
            var links = Arr(root, "Links").ToDictionary(l => Str(l, "Path"), l => (Target: Str(l, "Target"), Arg: Str(l, "Args")), StringComparer.OrdinalIgnoreCase);
            foreach (var (path, kind) in folderFiles)
            {
                var name = Path.GetFileName(path);
                var command = path;                      // Task Manager shows the shortcut file itself
                var target = path;
                // If the shortcut could not be read or has no target, the item keeps the .lnk file
                // as both Command and Target. Example: target C:\App\app.exe with empty arguments
                // gives "\"C:\App\app.exe\"" after Trim drops the trailing space.
                if (links.TryGetValue(path, out var l) && l.Target.Length > 0)
                {
                    target = l.Target;                   // ...but the payload is the file it points to
                    command = ("\"" + l.Target + "\" " + l.Arg).Trim();
                }
                // User folder entries are tracked under HKCU and common ones under HKLM, keyed by
                // the full file name including .lnk.
                var registry = kind == StartupKind.StartupFolderUser ? Registry.CurrentUser : Registry.LocalMachine;
                items.Add(new StartupItem
                {
                    Name = Path.GetFileNameWithoutExtension(path), Kind = kind, Command = command, Target = target,
                    Location = Path.GetDirectoryName(path)!,
                    Key = name, IsEnabled = IsApproved(registry, "StartupFolder", name),
                });
            }

            foreach (var t in Arr(root, "Tasks"))
            {
                // Quotes are stripped and variables expanded so ResolveTarget and the rebuilt
                // Command see a plain path such as C:\Windows\system32\cmd.exe.
                var exe = Environment.ExpandEnvironmentVariables(Str(t, "Exe").Trim('"'));
                var args = Str(t, "Args");
                var taskPath = Str(t, "Path");
                items.Add(new StartupItem
                {
                    Name = Str(t, "Name"), Kind = StartupKind.ScheduledTask,
                    Command = ("\"" + exe + "\" " + args).Trim(), Target = ResolveTarget(exe, args),
                    Location = $"Task Scheduler: {taskPath}",
                    Key = taskPath, IsEnabled = !Str(t, "State").Equals("Disabled", StringComparison.OrdinalIgnoreCase),
                });
            }

            foreach (var s in Arr(root, "Services"))
            {
                var path = Str(s, "Path");
                // Services get CanToggle false because SetEnabledAsync throws for this kind.
                var (exe, args) = GameLibrary.SplitCommand(path);
                items.Add(new StartupItem
                {
                    Name = Str(s, "Display"), Kind = StartupKind.Service, Command = path,
                    Target = ResolveTarget(exe, args), Location = $"Service: {Str(s, "Name")}",
                    Key = Str(s, "Name"), CanToggle = false, IsEnabled = true,
                });
            }
        }

        // Digital signatures for everything we'll display.
        await VerifySignaturesAsync(items, ct);

        // Services published by Microsoft are part of Windows and not for us to touch: drop them.
        items.RemoveAll(i => i.Kind == StartupKind.Service
            && i.Publisher.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase));

        foreach (var item in items) Assess(item);
        // Items that are not services sort first because false orders before true; Risk then sorts
        // by CheckStatus value, the same order Assess uses when it takes the minimum.
        return items.OrderBy(i => i.Kind == StartupKind.Service).ThenBy(i => i.Risk).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Lazy iterator: the key is opened when AddRange enumerates it and disposed when enumeration
    /// ends. Values that are not strings, or are empty, are skipped.
    /// </summary>
    private static IEnumerable<StartupItem> RunKey(RegistryKey hive, string path, StartupKind kind)
    {
        using var key = hive.OpenSubKey(path);
        if (key is null) yield break;
        var approvedSub = kind == StartupKind.RegistryMachine32 ? "Run32" : "Run";
        foreach (var name in key.GetValueNames())
        {
            if (key.GetValue(name) is not string raw || raw.Length == 0) continue;
            var (exe, args) = GameLibrary.SplitCommand(raw);
            yield return new StartupItem
            {
                Name = name, Kind = kind, Command = raw, Target = ResolveTarget(exe, args),
                Location = (ReferenceEquals(hive, Registry.CurrentUser) ? @"HKCU\" : @"HKLM\") + path,
                Key = name, IsEnabled = IsApproved(hive, approvedSub, name),
            };
        }
    }

    /// <summary>StartupApproved stores a 12-byte value per entry; first byte 0x02/0x06 = on, 0x03/0x07 = off. Absent = on.</summary>
    private static bool IsApproved(RegistryKey hive, string sub, string name)
    {
        using var k = hive.OpenSubKey(ApprovedPath + @"\" + sub);
        // Enabled when the overlay key or value is absent, not binary, or empty, or when bit 0 of
        // the first byte is clear. Example: 0x02 & 0x01 = 0 gives enabled; 0x03 & 0x01 = 1 gives
        // disabled.
        return k?.GetValue(name) is not byte[] b || b.Length == 0 || (b[0] & 0x01) == 0;
    }

    /// <summary>
    /// Finds the file whose signature should be checked. Example: "cmd" with args "/c C:\x\run.bat"
    /// is searched as cmd.exe and found in the system directory. Because cmd.exe is a host, the
    /// token C:\x\run.bat is returned as the target.
    /// </summary>
    private static string ResolveTarget(string file, string args)
    {
        file = Environment.ExpandEnvironmentVariables(file.Trim().Trim('"'));
        if (!Path.IsPathRooted(file))
        {
            // A bare name such as "cmd" gets ".exe" appended before the search, so it can match
            // ScriptHosts. A DLL name handed on by rundll32 is searched for as it stands.
            var name = file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? file : file + ".exe";
            // The system directory is tried before each PATH entry, and the first existing file
            // wins. If none exists, file stays unrooted and the signature pass reports it Missing.
            var hit = new[] { Environment.SystemDirectory }.Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
                .Select(d => Path.Combine(Environment.ExpandEnvironmentVariables(d.Trim()), name)).FirstOrDefault(File.Exists);
            if (hit is not null) file = hit;
        }
        var host = Path.GetFileName(file);
        if (!ScriptHosts.Contains(host)) return file;
        var expanded = Environment.ExpandEnvironmentVariables(args);
        if (host.Equals("rundll32.exe", StringComparison.OrdinalIgnoreCase))
        {
            // rundll32 arguments look like "path\file.dll,Entry". The part before the first comma
            // is the payload, and a bare DLL name is resolved like a program name. If that part is
            // empty, the host itself is kept.
            var dll = expanded.Split(',')[0].Trim().Trim('"');
            // The recursive call passes empty arguments, so only the DLL path itself is resolved.
            return dll.Length > 0 ? ResolveTarget(dll, "") : file;
        }
        // Tokens are either a quoted run or a run of non-space characters. Example: -File "C:\My
        // Scripts\a.ps1" yields C:\My Scripts\a.ps1. A relative script path is never taken, and
        // the host is returned instead.
        foreach (Match m in Regex.Matches(expanded, "\"[^\"]+\"|\\S+"))
        {
            var t = m.Value.Trim('"');
            if (ScriptExts.Contains(Path.GetExtension(t)) && Path.IsPathRooted(t)) return t;
        }
        return file;
    }

    /// <summary>
    /// Null after a successful or skipped pass, and holds the exception message after a failed one.
    /// </summary>
    public static string? LastSignatureError { get; private set; }

    private static async Task VerifySignaturesAsync(List<StartupItem> items, CancellationToken ct)
    {
        LastSignatureError = null;
        // Each file is checked once, and items that share a Target, compared without case, get the
        // same result.
        var paths = items.Select(i => i.Target).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (paths.Count == 0) return;
        // Paths that are not existing files come back with Status Missing. Passing $out through
        // -InputObject keeps a single result as a JSON array, which EnumerateArray below needs.
        var ps = $"$paths = ConvertFrom-Json '{PsQuote(JsonSerializer.Serialize(paths))}'\n" +
                 "$out = @(foreach ($p in $paths) {\n" +
                 "  if (Test-Path -LiteralPath $p -PathType Leaf) {\n" +
                 "    $s = Get-AuthenticodeSignature -LiteralPath $p -ErrorAction SilentlyContinue\n" +
                 "    $who = if ($s -and $s.SignerCertificate) { $s.SignerCertificate.GetNameInfo('SimpleName', $false) } else { '' }\n" +
                 "    [ordered]@{ Path = \"$p\"; Status = \"$($s.Status)\"; Signer = \"$who\" }\n" +
                 "  } else { [ordered]@{ Path = \"$p\"; Status = 'Missing'; Signer = '' } } })\n" +
                 "ConvertTo-Json -InputObject $out -Compress";
        try
        {
            // Any failure but a cancellation, which is passed on, leaves Signature and Publisher
            // untouched on every item, and Assess then treats them like an unsigned file.
            using var doc = JsonDocument.Parse(await SecurityScanner.RunPowerShellAsync(ps, TimeSpan.FromMinutes(3), ct));
            var sigs = doc.RootElement.EnumerateArray().ToDictionary(e => Str(e, "Path"),
                e => (Status: Str(e, "Status"), Signer: Str(e, "Signer")), StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
                if (sigs.TryGetValue(item.Target, out var sig))
                {
                    item.Signature = sig.Status;
                    // A non-Valid status clears Publisher, so an unverified signer name never
                    // reaches the display or the Microsoft service filter.
                    item.Publisher = sig.Status == "Valid" ? sig.Signer : "";
                }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { LastSignatureError = ex.Message; }
    }

    /// <summary>
    /// Collects every matching check. Risk is the lowest CheckStatus among them and RiskText joins
    /// their messages in that order, one per line. Example: an unsigned exe in Temp adds a Critical
    /// and a Warning check, and Risk becomes whichever has the lower value.
    /// </summary>
    private static void Assess(StartupItem i)
    {
        var path = i.Target;
        var cmd = i.Command;
        var checks = new List<(CheckStatus, string)>();
        // Temporary and public folders are where dropped payloads tend to live.
        if (path.Contains(@"\AppData\Local\Temp\", StringComparison.OrdinalIgnoreCase)
            || path.Contains(@"\Windows\Temp\", StringComparison.OrdinalIgnoreCase)
            || path.Contains(@"\Users\Public\", StringComparison.OrdinalIgnoreCase))
            checks.Add((CheckStatus.Critical, "Runs from a temporary or public folder, which malware commonly uses."));
        // Matches -e, -en, -enc or -encodedcommand between spaces, -w or -windowstyle followed by
        // hidden, mshta with an http(s) URL, or FromBase64String. Example: "powershell -w hidden
        // -enc AAA" matches twice.
        if (Regex.IsMatch(cmd, @"\s-(e|en|enc|encodedcommand)\s|-w(indowstyle)?\s+hidden|mshta\S*\s+https?:|frombase64string", RegexOptions.IgnoreCase))
            checks.Add((CheckStatus.Warning, "Runs a hidden or encoded script. Make sure you know what installed it."));
        var ext = Path.GetExtension(path);
        var isScript = ScriptExts.Contains(ext);
        switch (i.Signature)
        {
            case "Missing":
                checks.Add((CheckStatus.Info, "The program no longer exists. This is a leftover entry from an uninstalled app and is safe to turn off."));
                break;
            case "NotSigned" or "":
                if (isScript) checks.Add((CheckStatus.Info, "Starts a script. Scripts are normally unsigned, so check that you recognise it."));
                else if (path.Length > 0) checks.Add((CheckStatus.Warning, "The program isn't digitally signed, so its publisher can't be verified."));
                break;
            case "Valid": break;
            // Every other Authenticode status, such as HashMismatch, is graded Critical.
            default: checks.Add((CheckStatus.Critical, $"The digital signature is not valid ({i.Signature}). The file may have been modified.")); break;
        }
        // With no checks the item is Good with empty text, so RiskText is never stale from an
        // earlier call.
        if (checks.Count == 0) { i.Risk = CheckStatus.Good; i.RiskText = ""; return; }
        i.Risk = checks.Min(c => c.Item1);
        i.RiskText = string.Join("\n", checks.OrderBy(c => c.Item1).Select(c => c.Item2));
    }

    /// <summary>
    /// Turn a startup item off or back on. Windows sees the change on next sign-in.
    /// Throws UnauthorizedAccessException when the entry needs admin and the app is not elevated.
    /// Services are deliberately refused: disabling one can make Windows unbootable.
    /// </summary>
    public static async Task SetEnabledAsync(StartupItem item, bool enabled)
    {
        // Key holds the full task path, and ArgumentList quotes each argument, so task names with
        // spaces pass intact. Standard error is read to the end before waiting for exit, and its
        // text decides the exception type.
        if (item.Kind == StartupKind.ScheduledTask)
        {
            var psi = new ProcessStartInfo("schtasks.exe")
                { ArgumentList = { "/Change", "/TN", item.Key, enabled ? "/ENABLE" : "/DISABLE" },
                  UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            using var p = Process.Start(psi)!;
            var err = await p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            if (p.ExitCode != 0)
                throw err.Contains("denied", StringComparison.OrdinalIgnoreCase)
                    ? new UnauthorizedAccessException(err.Trim())
                    : new InvalidOperationException(err.Trim().Length > 0 ? err.Trim() : $"schtasks exited with code {p.ExitCode}");
            return;
        }

        // The kind selects the same hive and overlay subkey that LoadAsync read; the Service kind,
        // and any other, throws here.
        var (hive, sub) = item.Kind switch
        {
            StartupKind.RegistryUser => (Registry.CurrentUser, @"Run"),
            StartupKind.RegistryMachine => (Registry.LocalMachine, @"Run"),
            StartupKind.RegistryMachine32 => (Registry.LocalMachine, @"Run32"),
            StartupKind.StartupFolderUser => (Registry.CurrentUser, @"StartupFolder"),
            StartupKind.StartupFolderCommon => (Registry.LocalMachine, @"StartupFolder"),
            _ => throw new InvalidOperationException("Services can't be switched here. Use the Services console."),
        };
        // The 12-byte layout: byte 0 holds the state, and when switching off, bytes 4 to 11 hold
        // the UTC FILETIME. Enabling writes 0x02 followed by zeros.
        var data = new byte[12];
        data[0] = (byte)(enabled ? 0x02 : 0x03);  // on: 02; off: 03, followed by the time it was switched off.
        if (!enabled) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
        await Task.Run(() =>
        {
            // CreateSubKey creates the overlay key if it is absent. Writes under HKLM need
            // elevation, which surfaces as the exception described above.
            using var key = hive.CreateSubKey(ApprovedPath + @"\" + sub, true)!;
            key.SetValue(item.Key, data, RegistryValueKind.Binary);
        });
    }

    /// <summary>
    /// Doubles single quotes for use inside a PowerShell single-quoted literal; e.g. O'Neil becomes
    /// O''Neil.
    /// </summary>
    private static string PsQuote(string s) => s.Replace("'", "''");

    /// <summary>
    /// Missing, null or non-string properties all come back as "", so callers never see null.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    /// <summary>
    /// A missing or non-array property yields an empty sequence instead of throwing.
    /// </summary>
    private static IEnumerable<JsonElement> Arr(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array ? p.EnumerateArray() : [];
}
