/*
 * Tests for reading Defender status, threats and winget upgrades by running fake command-line
 * tools, and for matching apps and CVEs against exploited-vulnerability entries. FakeTools writes
 * shell scripts into a temporary folder that it puts first on PATH, and puts PATH back when
 * disposed. PATH is shared by the whole process, so every class that changes it joins the one
 * non-parallel collection. Tests that run scripts skip on anything but Linux.
 */
using DriveSpacer.Models;
using DriveSpacer.Services;

namespace DriveSpacer.Tests;

/// <summary>
/// Disabling parallelization keeps these tests from running alongside others while PATH points at
/// fake tools.
/// </summary>
[CollectionDefinition("PATH", DisableParallelization = true)]
public class PathCollection;

/// <summary>Puts fake Windows tools, written as shell scripts, first on PATH.</summary>
internal sealed class FakeTools : IDisposable
{
    private readonly TempDir _dir = new();
    /// <summary>
    /// Field initializers run before the constructor body, so this holds PATH as it was before the
    /// fake folder was added.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    /// <summary>
    /// Putting the folder first makes a fake win over any real tool with the same name.
    /// </summary>
    public FakeTools() => Environment.SetEnvironmentVariable("PATH", _dir.Path + Path.PathSeparator + _path);

    public void Add(string name, string script)
    {
        var file = Path.Combine(_dir.Path, name);
        // Line endings are forced to LF so that no carriage return reaches sh from a raw string.
        File.WriteAllText(file, "#!/bin/sh\n" + script.ReplaceLineEndings("\n"));
        // On Unix the script needs the execute bit to be started as a program.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose()
    {
        // PATH is restored before the folder is deleted.
        Environment.SetEnvironmentVariable("PATH", _path);
        _dir.Dispose();
    }
}

[Collection("PATH")]
public class SecurityTests
{
    /// <summary>The script file is the last argument; threats and status scripts get their own answer.</summary>
    private const string FakeDefender = """
        for a; do script=$a; done
        if grep -q Get-MpThreatDetection "$script"; then
          cat <<'JSON'
        [{"Name":"Trojan:Win32/Old","Severity":5,"Status":3,"Time":"2026-01-01T00:00:00Z","Resources":["file:_C:\\a.exe",""]},
         {"Name":"PUA:Win32/New","Severity":1,"Status":3,"Time":"2026-06-01T00:00:00Z"},
         {"Name":"Backdoor:Win32/Live","Severity":5,"Status":1,"Active":true,"Executed":true,"Time":"2025-01-01T00:00:00Z","Source":3}]
        JSON
        else
          echo '{"Products":["Windows Defender","Contoso Antivirus"],"Mode":"Normal","RealTime":true,"SigVersion":"1.421.7","SigUpdated":"2026-12-01T10:00:00Z","QuickEnd":""}'
        fi
        """;

    /// <summary>
    /// The expected order puts the active 2025 detection first and the two others newest first; the
    /// empty resource is expected to be dropped, and only the product that isn't Windows Defender
    /// counts as another product.
    /// </summary>
    [LinuxFact]
    public async Task Defender_status_and_threats_are_read_through_powershell()
    {
        using var tools = new FakeTools();
        tools.Add("powershell.exe", FakeDefender);

        var status = await DefenderService.GetStatusAsync(CancellationToken.None);
        var threats = await DefenderService.GetThreatsAsync(CancellationToken.None);

        Assert.True(status.IsActive);
        Assert.True(status.RealTime);
        Assert.Equal("1.421.7", status.SignatureVersion);
        Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc), status.SignaturesUpdatedUtc);
        Assert.Equal(default, status.QuickScanUtc);
        Assert.Equal(["Contoso Antivirus"], status.OtherProducts);
        Assert.Equal(["Backdoor:Win32/Live", "PUA:Win32/New", "Trojan:Win32/Old"], threats.Select(t => t.Name));
        Assert.True(threats[0].NeedsAction && threats[0].DidExecute);
        Assert.Equal([@"file:_C:\a.exe"], threats[2].Resources);
    }

    /// <summary>
    /// In the first case the stderr text becomes the message, not stdout; in the second, output
    /// that is only whitespace counts as no output.
    /// </summary>
    [LinuxTheory]
    [InlineData("echo 'Get-MpComputerStatus : access denied' >&2\necho partial\nexit 1", "Get-MpComputerStatus : access denied")]
    [InlineData("echo '   ' ; exit 0", "PowerShell returned nothing.")]
    public async Task A_failed_or_silent_powershell_run_throws(string script, string message)
    {
        using var tools = new FakeTools();
        tools.Add("powershell.exe", script);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => DefenderService.GetStatusAsync(CancellationToken.None));
        Assert.Equal(message, ex.Message);
    }

    /// <summary>
    /// The script sleeps 30 seconds against a 500 ms timeout; the 10-second bound shows the process
    /// is stopped, not waited out.
    /// </summary>
    [LinuxFact]
    public async Task A_powershell_run_past_its_timeout_is_stopped()
    {
        using var tools = new FakeTools();
        tools.Add("powershell.exe", "sleep 30\necho late");

        var started = DateTime.UtcNow;
        await Assert.ThrowsAsync<TimeoutException>(
            () => SecurityScanner.RunPowerShellAsync("'x'", TimeSpan.FromMilliseconds(500), CancellationToken.None));
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// No fake tools are added here, so the scanner program can't be found.
    /// </summary>
    [LinuxFact]
    public async Task Defender_scan_without_its_scanner_throws()
        => await Assert.ThrowsAsync<InvalidOperationException>(
            () => DefenderService.ScanAsync(ScanKind.Quick, "", CancellationToken.None));

    [LinuxFact]
    public async Task App_updates_are_read_from_wingets_table()
    {
        using var tools = new FakeTools();
        // The output has spinner frames split by bare carriage returns before the header, CRLF
        // endings, a dashed rule and a summary footer. Names contain spaces, so rows can't be
        // split on whitespace alone.
        tools.Add("winget", """
            printf '   - \r   \\ \rName                          Id                   Version      Available    Source\r\n'
            printf -- '-------------------------------------------------------------------------------------\r\n'
            printf 'Mozilla Firefox (x64 en-US)   Mozilla.Firefox      120.0        121.0        winget\r\n'
            printf '7-Zip 23.01 (x64)             7zip.7zip            23.01        24.08        winget\r\n'
            printf '2 upgrades available.\r\n'
            """);

        var apps = await SecurityScanner.FindAppUpdatesAsync(CancellationToken.None);

        Assert.Equal(
            [("Mozilla Firefox (x64 en-US)", "Mozilla.Firefox", "120.0", "121.0", "winget"), ("7-Zip 23.01 (x64)", "7zip.7zip", "23.01", "24.08", "winget")],
            apps.Select(a => (a.Name, a.Id, a.Installed, a.Available, a.Source)));
    }

    [Fact]
    public void Exploited_lists_match_cves_and_products()
    {
        // Only vendor, product and CVE vary; the other fields are fixed.
        KevEntry Kev(string vendor, string product, string cve) => new(vendor, product, cve, "flaw", new DateTime(2025, 1, 1), false);
        var firefox = Kev("Mozilla", "Firefox", "CVE-2024-0001");
        var chrome = Kev("Google", "Chrome", "CVE-2024-0002");
        var windows = Kev("Microsoft", "Windows", "CVE-2024-0003");
        List<KevEntry> kev = [firefox, chrome, windows];
        AppUpdateItem App(string name, string id) => new() { Name = name, Id = id, Installed = "1", Available = "2" };

        // CVE ids match regardless of case, and ids missing from the list are left out.
        Assert.Equal([chrome], SecurityScanner.MatchCves(["cve-2024-0002", "CVE-2020-9999"], kev));
        Assert.Empty(SecurityScanner.MatchCves(["CVE-2020-9999"], kev));
        Assert.Equal([firefox], SecurityScanner.MatchApp(App("Mozilla Firefox (x64 en-US)", "Mozilla.Firefox"), kev));
        // A Microsoft app is expected not to match the Windows entry, and below, a name that only
        // begins with Firefox is expected not to match Firefox.
        Assert.Empty(SecurityScanner.MatchApp(App("Microsoft Windows Desktop Runtime", "Microsoft.DotNet.DesktopRuntime.8"), kev));
        Assert.Empty(SecurityScanner.MatchApp(App("Firefoxy Tools", "Mozilla.Firefoxy"), kev));
    }
}

/// <summary>
/// This class changes PATH too, so it joins the same non-parallel collection.
/// </summary>
[Collection("PATH")]
public class StartupTests
{
    /// <summary>LoadAsync reads the registry, so the target it shows is taken from its own resolver.</summary>
    private static string ResolveTarget(string file, string args) => (string)typeof(StartupManager)
        .GetMethod("ResolveTarget", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
        .Invoke(null, [file, args])!;

    [Fact]
    public void A_rundll32_entry_targets_its_dll_found_on_the_search_path()
    {
        using var dir = new TempDir();
        var dll = dir.File("helper.dll", 1);
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH holds only the temp folder, so the DLL can only be found there.
        Environment.SetEnvironmentVariable("PATH", dir.Path);
        try
        {
            // The DLL name is the part of the arguments before the comma; with empty arguments the
            // target stays the program itself.
            Assert.Equal(dll, ResolveTarget("rundll32.exe", "helper.dll,Start"));
            Assert.Equal("rundll32.exe", ResolveTarget("rundll32.exe", ""));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
