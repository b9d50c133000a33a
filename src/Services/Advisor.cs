/*
 * Collects disk-cleanup recommendations into one shared list that the methods below append to.
 * AnalyzeAsync runs a fixed sequence of category methods on a thread-pool task, each wrapped in
 * Step so an exception drops only that category. The categories probe known folders under the
 * local, roaming, profile, program-data and Windows directories, and most skip anything below a
 * size threshold. Most folder categories go through AddContents and Measure, which share the
 * file-age filter and the -2 "access denied" sentinel. When a scan tree is supplied it is walked
 * last for stale project folders, large old files and virtual disks, and the whole list is
 * returned sorted by Bytes, largest first.
 */
using DriveSpacer.Models;
using DriveSpacer.Util;

namespace DriveSpacer.Services;

/// <summary>
/// Builds cleanup recommendations from well-known cache locations across the system and
/// from findings in a scan tree.
/// </summary>
public sealed class Advisor
{
    /// <summary>
    /// Accumulates every recommendation the Add* methods produce; AnalyzeAsync sorts it into the
    /// returned list.
    /// </summary>
    private readonly List<Recommendation> _out = [];

    /// <summary>
    /// The base folders below are resolved once per instance, and the one-letter helpers join
    /// relative paths onto them.
    /// </summary>
    private readonly string _local =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private readonly string _roaming =
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private readonly string _home =
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    private readonly string _win =
        Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    private readonly string _programData =
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    /// <summary>
    /// Root of the drive holding the system directory, such as "C:\"; it falls back to "C:\" when
    /// GetPathRoot returns null. Windows.old, hiberfil.sys and the Disk Cleanup drive letter are
    /// all derived from it.
    /// </summary>
    private readonly string _sysDrive =
        Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";

    /// <summary>
    /// Joins a path onto local application data; for example "npm-cache" becomes the npm-cache
    /// folder under the user's local AppData.
    /// </summary>
    private string L(string rel) => Path.Combine(_local, rel);
    /// <summary>
    /// Same as L, but rooted at roaming application data.
    /// </summary>
    private string R(string rel) => Path.Combine(_roaming, rel);
    /// <summary>
    /// Same as L, but rooted at the user profile folder, where dot-folders such as .gradle and .m2
    /// live.
    /// </summary>
    private string H(string rel) => Path.Combine(_home, rel);
    /// <summary>
    /// Same as L, but rooted at the Windows directory.
    /// </summary>
    private string W(string rel) => Path.Combine(_win, rel);
    /// <summary>
    /// Same as L, but rooted at the machine-wide common application data folder.
    /// </summary>
    private string P(string rel) => Path.Combine(_programData, rel);

    /// <summary>
    /// The fixed categories always run, in this order; the scan-tree findings run only when a scan
    /// is supplied. Cancellation is checked once, after the fixed categories and before the scan
    /// walk. Passing ct to Task.Run also cancels the task if it has not started yet.
    /// </summary>
    public Task<List<Recommendation>> AnalyzeAsync(ScanResult? scan, CancellationToken ct) =>
        Task.Run(() =>
        {
            Step(AddSystemTemp);
            Step(AddRecycleBin);
            Step(AddBrowsers);
            Step(AddApps);
            Step(AddCrashDumps);
            Step(AddDeveloperCaches);
            Step(AddWindowsLeftovers);
            Step(AddHibernation);
            Step(AddDownloads);
            ct.ThrowIfCancellationRequested();
            if (scan is not null)
                Step(() => AddFromScan(scan.Root));

            // Sorting by Bytes puts the -2 "needs administrator" entries below every measured
            // entry, because all measured sizes are zero or more.
            return _out.OrderByDescending(r => r.Bytes).ToList();
        }, ct);

    /// <summary>
    /// Swallows every exception from a category, so one unreadable or missing location cannot stop
    /// the other categories. Whatever that category added to _out before it threw stays in the
    /// list.
    /// </summary>
    private static void Step(Action a) { try { a(); } catch { /* a failed category is skipped */ } }

    // ---- Shared helpers ------------------------------------------------

    private const long MB = 1024 * 1024;
    /// <summary>
    /// 1024^3 is 1,073,741,824, which still fits in an int. The threshold comparisons below also
    /// use 2L * GB in long arithmetic.
    /// </summary>
    private const long GB = 1024 * 1024 * 1024;
    /// <summary>Drop recommendations below this; not worth the risk or the noise.</summary>
    private const long MinBytes = 5 * MB;

    /// <summary>
    /// IgnoreInaccessible skips unreadable subfolders instead of throwing mid-enumeration. Skipping
    /// reparse points keeps junctions and symbolic links from being followed, so their targets are
    /// not counted twice or measured outside the folder.
    /// </summary>
    private static readonly EnumerationOptions MeasureOpts = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// Cache folder names relative to a browser profile folder; entries with a backslash point at a
    /// nested subfolder.
    /// </summary>
    private static readonly string[] ChromiumProfileCaches =
    [
        "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnWebGPUCache", "DawnGraphiteCache",
        @"Service Worker\CacheStorage", @"Service Worker\ScriptCache",
    ];
    /// <summary>
    /// Cache folders that sit directly in the browser's user-data root rather than inside a
    /// profile.
    /// </summary>
    private static readonly string[] ChromiumRootCaches =
        ["ShaderCache", "GrShaderCache", "GraphiteDawnCache"];

    /// <summary>
    /// Cache and log folders combined onto each desktop app's roaming data root; names that do not
    /// exist there are dropped later by AddContents.
    /// </summary>
    private static readonly string[] ElectronCaches =
    [
        "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnWebGPUCache",
        @"Service Worker\CacheStorage", "CachedData", "CachedExtensionVSIXs", "logs",
    ];

    /// <summary>
    /// Case-insensitive, so "DISK.VHDX" matches. FileInfo and node extensions include the leading
    /// dot, which is why the entries do too.
    /// </summary>
    private static readonly HashSet<string> VirtualDiskExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".vhdx", ".vhd", ".avhdx", ".vmdk", ".vdi", ".qcow2",
    };
    /// <summary>
    /// FileInfo.Extension returns only the last extension, so "src.tar.gz" matches through ".gz"
    /// rather than as ".tar.gz".
    /// </summary>
    private static readonly HashSet<string> InstallerExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".msix", ".msixbundle", ".appx", ".appxbundle",
        ".iso", ".img", ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".cab", ".dmg",
    };

    /// <summary>
    /// Total size of a folder or file — only those files not modified recently. Returns -2 when
    /// the folder exists but isn't readable (access denied), so a category that could only be
    /// measured as 0 still shows up, labelled as needing administrator rights. Files modified
    /// within <paramref name="minAge"/> are skipped, so "delete contents" categories don't remove
    /// files an application is actively using.
    /// </summary>
    private static long Measure(string path, TimeSpan? minAge = null)
    {
        // With no minAge, keepAfter is DateTime.MaxValue and every file counts. With minAge of 2
        // days, a file written 1 day ago falls after keepAfter and is excluded.
        DateTime keepAfter = minAge is { } a ? DateTime.UtcNow - a : DateTime.MaxValue;
        // A file counts only when both its write time and its creation time are old enough, so a
        // recently copied file with an old write time is still kept.
        bool Old(FileInfo f) => f.LastWriteTimeUtc <= keepAfter && f.CreationTimeUtc <= keepAfter;

        // A single file is measured directly; an error reading it counts as 0, not as denied.
        if (File.Exists(path))
        {
            try { var fi = new FileInfo(path); return Old(fi) ? fi.Length : 0; }
            catch { return 0; }
        }
        // A path that is neither a file nor a directory measures as 0.
        if (!Directory.Exists(path)) return 0;

        // Directory.Exists is true for folders we can't even read — distinguish that.
        try { using var e = Directory.EnumerateFileSystemEntries(path).GetEnumerator(); _ = e.MoveNext(); }
        catch (UnauthorizedAccessException) { return -2; }
        catch { return 0; }

        // Only UnauthorizedAccessException on the first entry maps to -2; any other failure of the
        // probe returns 0.
        long total = 0;
        try
        {
            // Walks the whole subtree with MeasureOpts. An exception part-way leaves the total
            // summed so far, so the result can undercount but never includes skipped files.
            foreach (var fi in new DirectoryInfo(path).EnumerateFiles("*", MeasureOpts))
                if (Old(fi)) total += fi.Length;
        }
        catch { /* partial totals are fine for an estimate */ }
        return total;
    }

    /// <summary>
    /// True for either a file or a folder, because some entries, such as MEMORY.DMP, are single
    /// files.
    /// </summary>
    private static bool Exists(string p) => File.Exists(p) || Directory.Exists(p);

    /// <summary>
    /// Returns full paths of the immediate subfolders; a missing folder or any enumeration error
    /// yields an empty sequence.
    /// </summary>
    private static IEnumerable<string> SafeSubdirs(string dir)
    {
        try { return Directory.Exists(dir) ? Directory.GetDirectories(dir) : []; }
        catch { return []; }
    }

    /// <summary>
    /// Shared path for "delete the contents of these folders" categories. It keeps the candidate
    /// paths that exist, sums their sizes and adds a DeleteContents recommendation when the total
    /// is worth showing.
    /// </summary>
    private void AddContents(string title, string category, string description, Safety safety,
                             IEnumerable<string> paths, TimeSpan? minAge = null)
    {
        // Trimming the trailing backslash before the case-insensitive Distinct makes "X\Cache\"
        // and "x\cache" count once. Otherwise one folder would be measured and listed twice.
        var existing = paths.Select(p => p.TrimEnd('\\')).Where(Exists)
                            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Nothing on disk means no recommendation at all, not a zero-byte one.
        if (existing.Count == 0) return;

        // Unreadable locations (-2) set the denied flag instead of being added, so the sentinel
        // never reduces the total.
        long bytes = 0; bool denied = false;
        foreach (var p in existing)
        {
            long n = Measure(p, minAge);
            if (n == -2) denied = true; else bytes += n;
        }
        // Kept if the readable part reaches MinBytes, or if any location was denied. For example,
        // 3 MB readable plus one denied folder is still listed.
        if (bytes < MinBytes && !denied) return;

        // In the 3 MB plus denied example, Bytes is 3 MB and IsSelected is false because 3 MB is
        // under MinBytes. When every location was denied, Bytes becomes -2. Only Safe categories
        // of at least MinBytes start selected.
        _out.Add(new Recommendation
        {
            Title = title, Category = category, Safety = safety,
            Description = description + (denied
                ? "\n\nSome of these locations can only be read and cleaned as administrator."
                : ""),
            Action = CleanAction.DeleteContents, Bytes = denied && bytes == 0 ? -2 : bytes,
            Paths = existing, IsSelected = safety == Safety.Safe && bytes >= MinBytes,
            MinAge = minAge,
        });
    }

    // ---- System temp ---------------------------------------------------

    private void AddSystemTemp()
    {
        // Only files that have sat around for a couple of days, so a process that is running
        // right now keeps its working files.
        var minAge = TimeSpan.FromDays(2);

        // Path.GetTempPath returns the current user's temp folder, usually with a trailing
        // backslash, which AddContents trims.
        AddContents("Temporary files (your account)", "System",
            "Files that apps left behind in your temp folder. Only files untouched for more " +
            "than 2 days are removed, so programs that are running right now keep their " +
            "working files.",
            Safety.Safe, [Path.GetTempPath()], minAge);

        // The Windows temp folder is often unreadable without elevation, in which case it appears
        // through the denied path in AddContents.
        AddContents("Windows temporary files", "System",
            "Temporary files created by Windows and installers. Only files untouched for more " +
            "than 2 days are removed.",
            Safety.Safe, [W(@"Temp")], minAge);
    }

    // ---- Recycle Bin ---------------------------------------------------

    private void AddRecycleBin()
    {
        // Uses the size and item count reported by Cleaner for the Recycle Bin rather than
        // Measure, and applies the same MinBytes cut-off.
        var (bytes, items) = Cleaner.RecycleBinInfo();
        if (bytes < MinBytes) return;
        // Marked Review, and EmptyRecycleBin is a separate action from the folder-delete actions.
        _out.Add(new Recommendation
        {
            Title = "Recycle Bin",
            Category = "System",
            Safety = Safety.Review,
            Description =
                $"{items:N0} deleted items are still taking up disk space. " +
                "Emptying the Recycle Bin is permanent — glance through it first if you're unsure.",
            Action = CleanAction.EmptyRecycleBin,
            Bytes = bytes,
        });
    }

    // ---- Browsers -------------------------------------------------------

    private void AddBrowsers()
    {
        // Chromium family: every profile has its own cache folders.
        (string name, string userData)[] chromium =
        [
            ("Google Chrome", L(@"Google\Chrome\User Data")),
            ("Microsoft Edge", L(@"Microsoft\Edge\User Data")),
            ("Brave", L(@"BraveSoftware\Brave-Browser\User Data")),
            ("Vivaldi", L(@"Vivaldi\User Data")),
            ("Chromium", L(@"Chromium\User Data")),
            ("Opera", L(@"Opera Software\Opera Stable")),
            ("Opera GX", L(@"Opera Software\Opera GX Stable")),
        ];

        // Each browser is handled only if its user-data folder exists, and each yields at most one
        // recommendation.
        foreach (var (name, userData) in chromium)
        {
            // Skipping missing browsers avoids building path lists for browsers that are not
            // installed.
            if (!Directory.Exists(userData)) continue;

            // Candidates are the root-level caches, the profile cache names tried at the root, and
            // the profile cache names under every subfolder. For subfolders "Default" and "Profile
            // 1", this yields Default\Cache, Profile 1\Cache and so on. Combinations that do not
            // exist are dropped by AddContents.
            var paths = ChromiumRootCaches.Select(c => Path.Combine(userData, c))
                .Concat(ChromiumProfileCaches.Select(c => Path.Combine(userData, c)))
                .Concat(SafeSubdirs(userData)
                    .SelectMany(p => ChromiumProfileCaches.Select(c => Path.Combine(p, c))));

            // No minAge is passed, so cache files count regardless of age.
            AddContents(name + " cache", "Browsers",
                $"Cached web pages, images and scripts. Sites re-download what they need; history, " +
                $"passwords and cookies are not touched. Close {name} first so in-use files can be removed.",
                Safety.Safe, paths);
        }

        // Firefox keeps caches inside each profile folder (random-looking names).
        var firefox = SafeSubdirs(L(@"Mozilla\Firefox\Profiles"));
        // The profile folder list may be empty; AddContents then finds no existing path and adds
        // nothing.
        AddContents("Firefox cache", "Browsers",
            "Cached web content. History, passwords and cookies are not touched. Close Firefox first " +
            "so in-use files can be removed.",
            Safety.Safe, firefox.SelectMany(p => new[]
            {
                Path.Combine(p, "cache2"),
                Path.Combine(p, "startupCache"),
                Path.Combine(p, "thumbnails"),
            }));
    }

    // ---- Apps -----------------------------------------------------------

    private void AddApps()
    {
        // Electron apps: the standard cache folders under each application's AppData root.
        (string name, string root)[] electron =
        [
            ("Discord", R("discord")),
            ("Slack", R("Slack")),
            ("Microsoft Teams (classic)", R(@"Microsoft\Teams")),
            ("Visual Studio Code", R("Code")),
            ("Cursor", R("Cursor")),
            ("Figma", R("Figma")),
            ("Notion", R("Notion")),
            ("WhatsApp", R("WhatsApp")),
            ("Zoom", R(@"Zoom\data")),
        ];

        // Every app root that exists is checked, and each app gets its own recommendation when its
        // caches pass the threshold.
        foreach (var (name, root) in electron)
        {
            if (!Directory.Exists(root)) continue;
            // Only the ElectronCaches subfolders are measured, not the whole data root, so other
            // data in the root is neither counted nor listed.
            AddContents(name + " cache", "Apps",
                $"Cached data {name} rebuilds automatically. Your messages, settings and files are not touched. " +
                $"Quit {name} first.",
                Safety.Safe, ElectronCaches.Select(c => Path.Combine(root, c)));
        }

        // Spotify: the whole Data folder is replaceable cache.
        AddContents("Spotify cache", "Apps",
            "Streaming cache. Songs you downloaded for offline listening may need to be downloaded again.",
            Safety.Review, [L(@"Spotify\Data")]);

        // Vendor folders that do not exist are ignored, so the total covers only the cache folders
        // actually present.
        AddContents("DirectX shader cache", "Apps",
            "Pre-compiled graphics shaders. Games rebuild them on first launch (first run may stutter briefly).",
            Safety.Safe, [
                L(@"D3DSCache"),
                L(@"NVIDIA\DXCache"),
                L(@"NVIDIA\GLCache"),
                L(@"AMD\DxCache"),
                L(@"AMD\DxcCache"),
                L(@"Intel\ShaderCache"),
            ]);
    }

    // ---- Crash dumps ---------------------------------------------------

    private void AddCrashDumps()
    {
        // Mixes folders and one file (MEMORY.DMP). Measure and Exists handle both, and the
        // program-data and Windows locations may report as denied.
        AddContents("Crash dumps & error reports", "System",
            "Memory dumps and Windows Error Reporting files created when apps or Windows crashed. " +
            "Only useful for debugging a crash.",
            Safety.Safe,
            [
                L(@"CrashDumps"),
                L(@"Microsoft\Windows\WER\ReportArchive"),
                L(@"Microsoft\Windows\WER\ReportQueue"),
                P(@"Microsoft\Windows\WER\ReportArchive"),
                P(@"Microsoft\Windows\WER\ReportQueue"),
                W(@"Minidump"),
                W(@"MEMORY.DMP"),
                W(@"LiveKernelReports"),
            ]);
    }

    // ---- Developer caches -----------------------------------------------

    private void AddDeveloperCaches()
    {
        // Local helper that fixes the category to "Developer" with no age filter. Each call
        // becomes a separate recommendation, so every tool is kept or dropped on its own 5 MB
        // total.
        void Dev(string title, Safety safety, string desc, params string[] paths) =>
            AddContents(title, "Developer", desc, safety, paths);

        // The calls run in sequence; if one throws, the later developer caches and the package
        // cache below are skipped for this run, because Step wraps the whole method.
        Dev("npm cache", Safety.Safe,
            "Downloaded npm package tarballs. npm re-downloads them when needed (same as `npm cache clean --force`).",
            L("npm-cache"));

        Dev("Yarn cache", Safety.Safe,
            "Yarn's offline package cache (same as `yarn cache clean`).",
            L(@"Yarn\Cache"), L(@"Yarn\Berry\cache"));

        Dev("pip cache", Safety.Safe,
            "Downloaded Python wheels (same as `pip cache purge`).",
            L(@"pip\Cache"));

        Dev("uv cache", Safety.Review,
            "uv's package cache (same as `uv cache clean`). Existing virtual environments keep working.",
            L(@"uv\cache"));

        Dev("NuGet HTTP cache", Safety.Safe,
            "Downloaded .nupkg files (same as `dotnet nuget locals http-cache --clear`).",
            L(@"NuGet\v3-cache"), L(@"NuGet\plugins-cache"));

        Dev("NuGet global packages", Safety.Review,
            "Extracted NuGet packages. They are restored again on the next build, which needs an internet connection.",
            H(@".nuget\packages"));

        Dev("Gradle caches", Safety.Review,
            "Gradle dependency and build caches. Re-downloaded on the next build.",
            H(@".gradle\caches"));

        Dev("Maven repository", Safety.Review,
            "Local Maven artifacts. Re-downloaded on the next build.",
            H(@".m2\repository"));

        Dev("Cargo registry cache", Safety.Safe,
            "Downloaded and extracted Rust crates. Cargo fetches them again when needed.",
            H(@".cargo\registry\cache"), H(@".cargo\registry\src"));

        Dev("Go build cache", Safety.Safe,
            "Compiled Go packages (same as `go clean -cache`).",
            L("go-build"));

        Dev("Go module cache", Safety.Review,
            "Downloaded Go modules (same as `go clean -modcache`).",
            H(@"go\pkg\mod"));

        Dev("Playwright browsers", Safety.Review,
            "Browser builds downloaded for Playwright tests. Reinstall with `npx playwright install`.",
            L("ms-playwright"));

        Dev("Electron & node-gyp caches", Safety.Safe,
            "Downloaded Electron binaries and Node headers used when building apps.",
            L(@"electron\Cache"), L(@"node-gyp\Cache"), L(@"electron-builder\Cache"));

        Dev("Composer cache", Safety.Safe,
            "PHP Composer download cache.",
            L(@"Composer"));

        Dev("Hugging Face cache", Safety.Review,
            "Downloaded AI models and datasets. They are downloaded again the next time a program uses them.",
            H(@".cache\huggingface"));

        // Tries ComponentModelCache inside every version subfolder of the local VisualStudio
        // folder.
        Dev("Visual Studio component cache", Safety.Safe,
            "MEF component caches that Visual Studio rebuilds on start.",
            SafeSubdirs(L(@"Microsoft\VisualStudio"))
                .Select(d => Path.Combine(d, "ComponentModelCache")).ToArray());

        // Conda keeps every package it ever installed unless told otherwise.
        var conda = new[] { H(@"anaconda3\pkgs"), H(@"miniconda3\pkgs"),
                            H(@"miniforge3\pkgs"), L(@"conda\conda\pkgs") }
            .Where(Directory.Exists).ToList();
        // Measured directly instead of through AddContents, because this entry is Info only: it
        // reports the size and leaves removal to the tool's own clean command.
        long condaBytes = conda.Sum(p => Measure(p));
        // A higher threshold, 100 MB, applies to this informational entry than the 5 MB used for
        // deletable caches.
        if (condaBytes > 100 * MB)
            _out.Add(new Recommendation
            {
                Title = "Conda package cache",
                Category = "Developer",
                Safety = Safety.Review,
                Description =
                    "Conda keeps every package it ever downloaded. Run `conda clean --all` in an " +
                    "Anaconda prompt to remove unused packages and tarballs safely.",
                Action = CleanAction.Info,
                Bytes = condaBytes,
                Paths = conda,
            });
    }

    // ---- Windows update / upgrade leftovers ------------------------------

    private void AddWindowsLeftovers()
    {
        // Only folders that exist are kept. Windows.old and the upgrade folders sit at the root of
        // the system drive rather than under the Windows directory.
        var paths = new[]
        {
            W(@"SoftwareDistribution\Download"),
            W(@"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache"),
            Path.Combine(_sysDrive, "Windows.old"),
            Path.Combine(_sysDrive, "$Windows.~BT"),
            Path.Combine(_sysDrive, "$Windows.~WS"),
            Path.Combine(_sysDrive, "$WinREAgent"),
        }.Where(Directory.Exists).ToList();
        // No leftover folders means no recommendation.
        if (paths.Count == 0) return;

        // Same denied/total split as AddContents, so folders owned by the system that cannot be
        // read still surface as -2.
        long bytes = 0; bool denied = false;
        foreach (var p in paths)
        {
            long n = Measure(p);
            if (n == -2) denied = true; else bytes += n;
        }
        // The threshold here is 50 MB, not MinBytes.
        if (bytes < 50 * MB && !denied) return;

        // These belong to SYSTEM and Windows Update services — deleting by hand races the
        // services and breaks updates, so Windows Disk Cleanup is run elevated instead.
        _out.Add(new Recommendation
        {
            Title = "Windows Update & upgrade leftovers",
            Category = "System",
            Safety = Safety.Review,
            Description =
                "Downloaded updates, Delivery Optimization files and leftovers from previous Windows versions " +
                "(Windows.old). Windows protects these, so Drive Spacer opens Windows Disk Cleanup as administrator " +
                "to remove them properly. In Disk Cleanup, tick “Windows Update Cleanup”, “Delivery Optimization Files” " +
                "and “Previous Windows installation(s)”.",
            Action = CleanAction.RunElevated,
            Command = "cleanmgr.exe",
            Arguments = $"/d {_sysDrive[0]}",
            Bytes = denied && bytes == 0 ? -2 : bytes,
            Paths = paths,
        });
    }

    // ---- Hibernation file ------------------------------------------------

    private void AddHibernation()
    {
        // Checks only the system drive's hiberfil.sys and ignores it below 512 MB.
        var fi = new FileInfo(Path.Combine(_sysDrive, "hiberfil.sys"));
        if (!fi.Exists || fi.Length < 512 * MB) return;
        // Advanced safety, and the action runs a command rather than deleting the file; Bytes is
        // the file's current length.
        _out.Add(new Recommendation
        {
            Title = "Hibernation file",
            Category = "System",
            Safety = Safety.Advanced,
            Description =
                "hiberfil.sys holds your memory contents for Hibernate and Fast Startup. If you never " +
                "hibernate, turning it off frees this space (runs `powercfg /h off` as administrator). " +
                "Fast Startup will also be turned off, so cold boots may be a few seconds slower. " +
                "Undo any time with `powercfg /h on`.",
            Action = CleanAction.RunElevated,
            Command = "powercfg.exe",
            Arguments = "/h off",
            Bytes = fi.Length,
            Paths = { fi.FullName },
        });
    }

    // ---- Downloads folder ------------------------------------------------

    private void AddDownloads()
    {
        // Native.DownloadsFolder supplies the folder; if the path it gives does not exist, the
        // category is skipped.
        var dl = Native.DownloadsFolder();
        if (!Directory.Exists(dl)) return;

        // Both timestamps must be older than 30 days, matching Measure's rule that a recently
        // created copy of an old file is kept.
        var cutoff = DateTime.UtcNow.AddDays(-30);
        // Enumerates recursively with MeasureOpts, so subfolders are included and linked folders
        // are not followed. Sorting largest first makes the Paths list show the biggest files
        // first.
        var installers = new DirectoryInfo(dl).EnumerateFiles("*", MeasureOpts)
            .Where(f => InstallerExts.Contains(f.Extension)
                        && f.LastWriteTimeUtc < cutoff && f.CreationTimeUtc < cutoff)
            .OrderByDescending(f => f.Length).ToList();
        // Sums only the matching installer and archive files; other files in Downloads never
        // contribute.
        long bytes = installers.Sum(f => f.Length);
        if (bytes < MinBytes) return;

        // RecycleItems with one path per file, and the title shows how many files matched.
        _out.Add(new Recommendation
        {
            Title = $"Old installers & archives in Downloads ({installers.Count})",
            Category = "Downloads",
            Safety = Safety.Review,
            Description =
                "Setup programs, disk images and archives you downloaded more than 30 days ago. " +
                "Once installed or extracted they're usually not needed. " +
                "They go to the Recycle Bin, so you can restore them.",
            Action = CleanAction.RecycleItems,
            Bytes = bytes,
            Paths = installers.Select(f => f.FullName).ToList(),
        });
    }

    // ---- Findings derived from the scan tree --------------------------

    private void AddFromScan(FsNode root)
    {
        // A drive root such as "C:\" trims to "C:" (length 2) and always proceeds. A deeper scan
        // root that Exclusions flags as system is skipped entirely.
        if (root.FullPath.TrimEnd('\\').Length > 2 && Exclusions.IsSystem(root.FullPath)) return;

        var now = DateTime.UtcNow;
        // Projects count as stale when everything beside the candidate folder is older than 90
        // days.
        var staleCutoff = now.AddDays(-90);

        var staleNodeModules = new List<FsNode>();
        var staleVenvs = new List<FsNode>();
        var staleTargets = new List<FsNode>();
        var virtualDisks = new List<FsNode>();
        var bigOldFiles = new List<FsNode>();

        // Iterative depth-first walk with an explicit stack, so very deep trees cannot overflow
        // the call stack. The flag records whether the node lies at or below a folder named
        // AppData.
        var stack = new Stack<(FsNode node, bool inside)>();
        stack.Push((root, false));
        while (stack.Count > 0)
        {
            var (node, inside) = stack.Pop();
            // Files and nodes without children are leaves and contribute nothing here.
            if (node.Children is null) continue;

            foreach (var child in node.Children)
            {
                if (child.Kind == NodeKind.File)
                {
                    // Virtual disks are tested first, so a 3 GB .vhdx older than a year is
                    // reported as a virtual disk, not as a large old file. Large old files are
                    // collected only outside AppData, and a default write time (unknown) never
                    // qualifies.
                    if (child.Size >= 2L * GB && VirtualDiskExts.Contains(child.Extension))
                        virtualDisks.Add(child);
                    else if (!inside && child.Size >= 1 * GB && child.LastWriteUtc != default
                             && child.LastWriteUtc < now.AddDays(-365))
                        bigOldFiles.Add(child);
                    continue;
                }
                if (child.Kind != NodeKind.Directory) continue;

                // Once a folder named AppData is entered, everything below it is inside and is
                // only searched for virtual disks.
                bool underAppData = inside || child.Name.Equals("AppData", StringComparison.OrdinalIgnoreCase);
                // The protected-folder check is skipped under AppData, so virtual disks stored in
                // AppData are still found.
                if (!underAppData && Exclusions.IsProtectedDir(child)) continue;

                if (underAppData)
                {
                    // Inside AppData, folders are always descended into and never treated as
                    // project folders.
                    stack.Push((child, true));
                    continue;
                }

                // node_modules is collected and not pushed, so nested node_modules folders inside
                // it are never reported separately.
                if (child.Name.Equals("node_modules", StringComparison.OrdinalIgnoreCase))
                {
                    staleNodeModules.Add(child);
                }
                else if ((child.Name is ".venv" or "venv" or "env")
                         && child.Size > 20L * MB
                         && File.Exists(Path.Combine(child.FullPath, "pyvenv.cfg")))
                {
                    staleVenvs.Add(child);
                }
                else if (child.Name == "target" && child.Size > 50L * MB
                         && File.Exists(Path.Combine(child.FullPath, "CACHEDIR.TAG")))
                {
                    staleTargets.Add(child);
                }
                else
                {
                    // Only ordinary folders that match none of the patterns are walked further.
                    stack.Push((child, false)); // recurse into ordinary folders
                }
            }
        }

        // package.json must sit in the parent folder, so only node_modules folders that belong to
        // a project are reported.
        AddStale(staleNodeModules, staleCutoff, "package.json",
            "Stale node_modules folders",
            "JavaScript projects you haven't changed in 90+ days. Run `npm install` to bring the " +
            "dependencies back if you return to a project. Deleted permanently (they're too big and " +
            "numerous for the Recycle Bin).");

        // No marker is passed because the venv check above already required pyvenv.cfg.
        AddStale(staleVenvs, staleCutoff, null,
            "Stale Python virtual environments",
            "Virtual environments in projects you haven't changed in 90+ days. Recreate with " +
            "`python -m venv` and `pip install -r requirements.txt`. Deleted permanently.");

        // Cargo.toml must sit next to the target folder for it to count as a build folder.
        AddStale(staleTargets, staleCutoff, "Cargo.toml",
            "Stale Rust build folders",
            "`target` build output of Rust projects you haven't changed in 90+ days. Rebuilt by " +
            "`cargo build`. Deleted permanently.");

        // Big, untouched files anywhere on the drive.
        var big = bigOldFiles
            .Select(n => (node: n, path: n.FullPath))
            .Where(x => !Exclusions.IsSystem(x.path) && !Exclusions.IsAppData(x.path))
            .OrderByDescending(x => x.node.Size).Take(100).ToList();
        // Files that Exclusions flags as system or AppData are dropped, and only the 100 largest
        // remaining are listed. Bytes is the sum of those 100, not of every match.
        if (big.Count > 0)
            _out.Add(new Recommendation
            {
                Title = $"Large files untouched for over a year ({big.Count})",
                Category = "Your files",
                Safety = Safety.Review,
                Description =
                    "Files of 1 GB or more that haven't been modified in a year — old videos, backups, " +
                    "disk images, game installers. Review the list; if you still want them, consider " +
                    "moving them to an external drive or cloud storage. Selected files go to the Recycle Bin.",
                Action = CleanAction.RecycleItems,
                Bytes = big.Sum(x => x.node.Size),
                Paths = big.Select(x => x.path).ToList(),
                Nodes = big.ToDictionary(x => x.path, x => x.node, StringComparer.OrdinalIgnoreCase),
            });

        // Virtual disks — not cleanable in place, but they're the usual reason a drive is full.
        if (virtualDisks.Count > 0)
            _out.Add(new Recommendation
            {
                Title = $"Virtual disks — WSL, Docker, VMs ({virtualDisks.Count})",
                Category = "Developer",
                Safety = Safety.Advanced,
                Description =
                    "Virtual disk files grow as you use them but never shrink on their own. To reclaim space " +
                    "without losing data:\n" +
                    "• WSL: `wsl --shutdown`, then `wsl --manage <distro> --set-sparse true`.\n" +
                    "• Docker Desktop: Troubleshoot → “Clean / Purge data”, or `docker system prune -a`.\n" +
                    "• Hyper-V: `Optimize-VHD -Path <file> -Mode Full`.\n" +
                    "The size shown is the total size of the disks, not what will be freed.",
                Action = CleanAction.Info,
                Bytes = virtualDisks.Sum(n => n.Size),
                Paths = virtualDisks.Select(n => n.FullPath).ToList(),
            });
    }

    /// <summary>
    /// Filters the candidate folders to those whose project looks abandoned, then builds one
    /// DeletePaths recommendation with the survivors sorted by size.
    /// </summary>
    private void AddStale(List<FsNode> dirs, DateTime cutoff, string? markerFile,
                          string title, string description)
    {
        var kept = new List<(FsNode node, string path)>();
        foreach (var d in dirs)
        {
            // Applies a 20 MB floor to every kind, even though venv and target candidates were
            // already size-checked when collected.
            if (d.Size < 20L * MB) continue;
            var parent = d.Parent;
            if (parent is null) continue;

            // Skip if anything next to it (the project) has changed recently.
            var siblingMax = parent.Children.Where(c => c != d)
                .Select(c => c.LastWriteUtc).DefaultIfEmpty(DateTime.MinValue).Max();
            // The newest sibling write time stands for the project's last change. No siblings (or
            // only unknown times) yields MinValue and the folder is skipped. For example, with a
            // 90-day cutoff, a package.json last written 120 days ago keeps node_modules, while a
            // src folder changed 10 days ago drops it.
            if (siblingMax == DateTime.MinValue || siblingMax > cutoff) continue;

            var path = d.FullPath;
            // The marker is checked on disk in the parent folder, not in the scan tree.
            if (markerFile is not null && !File.Exists(Path.Combine(parent.FullPath, markerFile))) continue;
            kept.Add((d, path));
        }
        if (kept.Count == 0) return;
        // Largest first, so the Paths list shows the biggest folders first.
        kept.Sort((a, b) => b.node.Size.CompareTo(a.node.Size));

        // Nodes maps each path to its scan node using a case-insensitive key, matching the path
        // comparisons used elsewhere in this class.
        _out.Add(new Recommendation
        {
            Title = $"{title} ({kept.Count})",
            Category = "Developer",
            Description = description,
            Safety = Safety.Review,
            Action = CleanAction.DeletePaths,
            Bytes = kept.Sum(p => p.node.Size),
            Paths = kept.Select(p => p.path).ToList(),
            Nodes = kept.ToDictionary(p => p.path, p => p.node, StringComparer.OrdinalIgnoreCase),
        });
    }
}
