/*
 * Builds a list of installed games by reading Steam and Epic manifest files, GOG and Windows
 * Uninstall registry keys, and Battle.net and XboxGames folder layouts. FindAsync calls each
 * source inside its own try, so a failing source adds nothing without stopping the others. The
 * Uninstall-registry fallback runs last and receives the earlier results so it can skip folders
 * they already cover. The merged list is deduplicated by install path, missing sizes are computed
 * by walking each folder, and zero-size entries are dropped. StartUninstall later acts on one
 * GameItem, preferring its UninstallUri and otherwise launching its UninstallCommand as split by
 * SplitCommand.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using DriveSpacer.Models;
using Microsoft.Win32;

namespace DriveSpacer.Services;

public static class GameLibrary
{
    /// <summary>
    /// The whole scan runs on a thread-pool thread. The source methods never check ct; only
    /// Task.Run and the sizing loop observe it, and cancellation during sizing surfaces as an
    /// OperationCanceledException from Parallel.ForEach.
    /// </summary>
    public static Task<List<GameItem>> FindAsync(CancellationToken ct) => Task.Run(() =>
    {
        var games = new List<GameItem>();
        try { games.AddRange(Steam()); } catch { }
        try { games.AddRange(Epic()); } catch { }
        try { games.AddRange(Gog()); } catch { }
        try { games.AddRange(BattleNet()); } catch { }
        try { games.AddRange(Xbox()); } catch { }
        // Call order matters. The dedupe keeps the first entry in each path group, so a launcher
        // listed earlier wins over a later source reporting the same folder.
        try { games.AddRange(OtherInstalled(games)); } catch { }

        // dedupe by install path
        var byPath = games
            .GroupBy(g => g.InstallPath.TrimEnd('\\', '/').ToLowerInvariant())
            .Select(g => g.First())
            .ToList();

        // fill in sizes for any that didn't report one
        Parallel.ForEach(byPath.Where(g => g.Size <= 0 && Directory.Exists(g.InstallPath)),
            new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            g => g.Size = DirSize(g.InstallPath));

        // Sizes still at 0 here come from empty or unreadable folders, or from folders that no
        // longer exist; those entries are removed. The rest are ordered largest first.
        return byPath.Where(g => g.Size > 0).OrderByDescending(g => g.Size).ToList();
    }, ct);

    // ── Steam ──────────────────────────────────────────────────────────────

    static readonly HashSet<string> SteamSkipIds = new() { "228980" }; // Steamworks Common Redistributables

    /// <summary>
    /// Reads the Steam root from HKCU and gathers library folders from libraryfolders.vdf. It then
    /// yields one item per appmanifest_*.acf in each library's steamapps folder.
    /// </summary>
    static IEnumerable<GameItem> Steam()
    {
        var root = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
        if (string.IsNullOrEmpty(root)) yield break;
        // Normalizes the registry path so that Distinct below can match it against the same
        // library listed in the vdf.
        root = Path.GetFullPath(root);

        var libs = new List<string> { root };
        // Backslashes are doubled in the vdf's quoted strings, so each one is collapsed back; for
        // example "D:\\\\SteamLibrary" becomes D:\SteamLibrary.
        var vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf))
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"(.+?)\""))
                libs.Add(m.Groups[1].Value.Replace(@"\\", @"\"));

        // The root usually appears again in the vdf, so duplicates are removed case-insensitively
        // to avoid yielding each game twice.
        foreach (var lib in libs.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var apps = Path.Combine(lib, "steamapps");
            if (!Directory.Exists(apps)) continue;
            foreach (var manifest in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                string text;
                try { text = File.ReadAllText(manifest); } catch { continue; }
                var appId = Vdf(text, "appid");
                // Manifests without an appid, or with a skipped id, are ignored.
                if (appId == null || SteamSkipIds.Contains(appId)) continue;
                var installDir = Vdf(text, "installdir");
                if (installDir == null) continue;

                yield return new GameItem
                {
                    Name = Vdf(text, "name") ?? installDir,
                    Launcher = "Steam",
                    InstallPath = Path.Combine(apps, "common", installDir),
                    Size = long.TryParse(Vdf(text, "SizeOnDisk"), out var sz) ? sz : 0,
                    LastPlayed = UnixDate(Vdf(text, "LastPlayed")),
                    PlayTracked = true,
                    LastUpdated = UnixDate(Vdf(text, "lastupdated")),
                    UninstallUri = "steam://uninstall/" + appId,
                };
            }
        }
    }

    /// <summary>
    /// Returns the value of the first quoted "key" "value" pair anywhere in the text, matching the
    /// key case-insensitively and ignoring nesting. For example, text containing "appid" "570"
    /// gives "570". It returns null when the key is absent.
    /// </summary>
    static string? Vdf(string text, string key)
    {
        var m = Regex.Match(text, "\"" + Regex.Escape(key) + "\"\\s+\"(.*?)\"",
            RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    // Steam stores Unix epoch seconds as text, and 0 means "unset"
    static DateTime? UnixDate(string? s) =>
        long.TryParse(s, out var u) && u > 0 ? DateTimeOffset.FromUnixTimeSeconds(u).UtcDateTime : null;

    // ── Epic Games Launcher ────────────────────────────────────────────────

    static IEnumerable<GameItem> Epic()
    {
        // Epic keeps one JSON .item manifest per installed game under ProgramData.
        var manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(manifests)) yield break;

        foreach (var file in Directory.EnumerateFiles(manifests, "*.item"))
        {
            // C# does not allow yield return inside a try that has a catch, so the item is built
            // inside the try and yielded afterwards. Malformed JSON, or a missing InstallLocation
            // or DisplayName property, throws and the file is skipped.
            GameItem? item = null;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                var root = doc.RootElement;
                var loc = root.GetProperty("InstallLocation").GetString();
                // The continue leaves the using scope, so the JsonDocument is still disposed.
                if (string.IsNullOrEmpty(loc)) continue;

                item = new GameItem
                {
                    Name = root.GetProperty("DisplayName").GetString() ?? Path.GetFileName(loc),
                    Launcher = "Epic Games",
                    InstallPath = loc,
                    Size = root.TryGetProperty("InstallSize", out var s) &&
                           s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 0,
                    LastUpdated = File.GetLastWriteTimeUtc(file),
                    UninstallUri = "com.epicgames.launcher://store/library",
                    UninstallNote = "Epic Games Launcher will open. Find it in your Library " +
                        "(Unreal Engine versions are on the Unreal Engine tab), click ⋯ and choose Uninstall.",
                };
            }
            catch { }
            if (item != null) yield return item;
        }
    }

    // ── GOG Galaxy ─────────────────────────────────────────────────────────

    static IEnumerable<GameItem> Gog()
    {
        // Only the 32-bit registry view of GOG's key is read. Its entries carry no size, so
        // FindAsync fills one in with DirSize.
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games");
        if (key == null) yield break;

        foreach (var id in key.GetSubKeyNames())
        {
            using var sub = key.OpenSubKey(id);
            var path = sub?.GetValue("path") as string;
            if (string.IsNullOrEmpty(path)) continue;

            yield return new GameItem
            {
                Name = sub!.GetValue("gameName") as string ?? Path.GetFileName(path),
                Launcher = "GOG",
                InstallPath = path,
                UninstallCommand = sub.GetValue("uninstallCommand") as string,
            };
        }
    }

    // ── Battle.net ─────────────────────────────────────────────────────────

    static IEnumerable<GameItem> BattleNet()
    {
        // Candidate roots are both Program Files folders plus the root of every ready fixed drive,
        // deduplicated case-insensitively. Only the immediate subfolders of each root are checked
        // for a .build.info marker.
        var roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
            .Concat(DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                             .Select(d => d.RootDirectory.FullName))
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var root in roots)
        {
            string[] dirs;
            try { dirs = Directory.GetDirectories(root); } catch { continue; }
            foreach (var dir in dirs)
            {
                var buildInfo = Path.Combine(dir, ".build.info");
                if (!File.Exists(buildInfo)) continue;
                var name = Path.GetFileName(dir);
                // The launcher's own folder also carries .build.info, so it is skipped by name.
                if (name.Equals("Battle.net", StringComparison.OrdinalIgnoreCase)) continue;

                yield return new GameItem
                {
                    Name = name,
                    Launcher = "Battle.net",
                    InstallPath = dir,
                    LastUpdated = File.GetLastWriteTimeUtc(buildInfo),
                    UninstallUri = "battlenet://",
                    UninstallNote = "The Battle.net app will open. Select the game, click the gear icon " +
                                    "next to Play, and choose Uninstall.",
                };
            }
        }
    }

    // ── Xbox / Microsoft Store ─────────────────────────────────────────────

    static IEnumerable<GameItem> Xbox()
    {
        // Every subfolder of <drive>:\XboxGames on a ready fixed drive counts as one game, named
        // after the folder. The exception is GameSave.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
        {
            var xg = Path.Combine(drive.RootDirectory.FullName, "XboxGames");
            if (!Directory.Exists(xg)) continue;
            foreach (var dir in Directory.GetDirectories(xg))
            {
                if (Path.GetFileName(dir).Equals("GameSave", StringComparison.OrdinalIgnoreCase)) continue;
                yield return new GameItem
                {
                    Name = Path.GetFileName(dir),
                    Launcher = "Xbox",
                    InstallPath = dir,
                    UninstallUri = "ms-settings:appsfeatures",
                    UninstallNote = "Settings → Installed apps will open. Find the game, click ⋯ and choose Uninstall.",
                };
            }
        }
    }

    // ── Anything else installed ────────────────────────────────────────────

    // Game publishers. Used only in the Uninstall-registry fallback below — those
    // keys otherwise include drivers, SDKs, runtimes and plugins that carry InstallLocation.
    static readonly Regex GamePublishers = new(
        "Riot Games|Ubisoft|Electronic Arts|Rockstar|Bethesda|Square Enix|CD PROJEKT|" +
        "Bandai Namco|Activision|NCSOFT|Blizzard|Mojang|Roblox|KRAFTON|Wargaming|" +
        "Gaijin|miHoYo|HoYoverse|COGNOSPHERE|Nexon|Smilegate|Grinding Gear|" +
        "Digital Extremes|Respawn|2K Games|Paradox|SEGA|CAPCOM|Kakao Games|Pearl Abyss|" +
        "Garena|Amazon Games|Embark Studios|Hi-Rez",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Checked against DisplayName. The $ anchors mean Battle.net, Connect and Origin reject a name
    /// only when it ends with them, while the other words reject it wherever they appear.
    /// </summary>
    static readonly Regex NotAGame = new(
        "Launcher|Battle\\.net$|SDK|Services|Overlay|Redistributable|Anti-?Cheat|Vanguard|" +
        "Social Club|Uninstall|Helper|Connect$|Origin$|EA app|Update",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Scans the 64-bit and 32-bit machine Uninstall keys and the per-user Uninstall key. An entry
    /// is kept only if it has a display name, an existing install folder and a publisher in
    /// GamePublishers, its name does not match NotAGame, and its folder is not equal to or inside a
    /// known install.
    /// </summary>
    static IEnumerable<GameItem> OtherInstalled(List<GameItem> known)
    {
        // The trailing backslash makes the prefix test match whole folder names. A known
        // D:\Games\Foo\ therefore excludes D:\Games\Foo\Bin\ but not D:\Games\Foobar\.
        var knownPaths = known.Select(g => g.InstallPath.TrimEnd('\\') + "\\").ToList();

        var roots = new[]
        {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        };

        foreach (var (hive, sub) in roots)
        {
            using var root = hive.OpenSubKey(sub);
            if (root == null) continue;
            foreach (var name in root.GetSubKeyNames())
            {
                using var key = root.OpenSubKey(name);
                if (key == null) continue;
                var display = key.GetValue("DisplayName") as string;
                var publisher = key.GetValue("Publisher") as string ?? "";
                // Some installers store InstallLocation wrapped in quotes, which would make
                // Directory.Exists fail.
                var loc = (key.GetValue("InstallLocation") as string)?.Trim('"');
                if (string.IsNullOrEmpty(display) || string.IsNullOrEmpty(loc)) continue;
                if (!Directory.Exists(loc)) continue;
                if (!GamePublishers.IsMatch(publisher)) continue;   // stores SDKs, drivers, runtimes under InstallLocation too
                if (NotAGame.IsMatch(display)) continue;

                // Entries yielded here are not added to knownPaths, so an app registered in two
                // hives can be yielded twice. FindAsync's dedupe removes the duplicate.
                var normPath = loc.TrimEnd('\\') + "\\";
                if (knownPaths.Any(p => normPath.StartsWith(p, StringComparison.OrdinalIgnoreCase))) continue;

                yield return new GameItem
                {
                    Name = display,
                    Launcher = publisher,
                    InstallPath = loc,
                    UninstallCommand = key.GetValue("UninstallString") as string,
                };
            }
        }
    }

    // ── Uninstall helpers ──────────────────────────────────────────────────

    /// Returns true if something was triggered.
    public static bool StartUninstall(GameItem g)
    {
        try
        {
            if (g.UninstallUri != null)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(g.UninstallUri)
                    { UseShellExecute = true });
                return true;
            }
            if (!string.IsNullOrWhiteSpace(g.UninstallCommand))
            {
                var (file, args) = SplitCommand(g.UninstallCommand);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args)
                    { UseShellExecute = true });
                return true;
            }
        }
        catch { }
        return false;
    }

    public static (string file, string args) SplitCommand(string command)
    {
        var c = Environment.ExpandEnvironmentVariables(command.Trim());
        if (c.StartsWith('"'))
        {
            var end = c.IndexOf('"', 1);
            // Without a closing quote this falls through to the .exe search, and the leading quote
            // is kept in the result.
            if (end > 0) return (c.Substring(1, end - 1), c[(end + 1)..].Trim());
        }
        var exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // Cutting right after the first .exe keeps unquoted paths with spaces together. When .exe
        // is at index 0 the check fails, and the command is split at the first space instead.
        if (exe > 0) return (c[..(exe + 4)], c[(exe + 4)..].Trim());
        var sp = c.IndexOf(' ');
        return sp > 0 ? (c[..sp], c[(sp + 1)..]) : (c, "");
    }

    /// <summary>
    /// Recurses and skips folders it cannot read. Skipping reparse points keeps junctions and
    /// symlinks from being followed, which prevents counting another folder's files or looping.
    /// </summary>
    static readonly EnumerationOptions SizeOpts = new()
    {
        RecurseSubdirectories = true, IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// Sums logical file lengths, not space allocated on disk. If enumeration throws partway, the
    /// total counted so far is returned; a missing or unreadable root gives 0.
    /// </summary>
    static long DirSize(string path)
    {
        long total = 0;
        try
        {
            foreach (var f in new DirectoryInfo(path).EnumerateFiles("*", SizeOpts))
                total += f.Length;
        }
        catch { }
        return total;
    }
}
