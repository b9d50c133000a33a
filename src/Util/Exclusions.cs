using DriveSpacer.Models;

namespace DriveSpacer.Util;

/// <summary>Places the app must not remove from, or walk into, on the user's behalf.</summary>
public static class Exclusions
{
    /// <summary>The Windows folder, Program Files (both) and ProgramData; folders that come back empty are left out.</summary>
    private static readonly string[] SystemFolders = new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    }.Where(p => !string.IsNullOrEmpty(p)).Select(p => p.TrimEnd('\\', '/')).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// System folders at a drive's root; the last four are the Windows leftovers that Disk Cleanup
    /// removes.
    /// </summary>
    private static readonly HashSet<string> RootSystemDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "$Recycle.Bin", "System Volume Information", "Recovery",
        "Windows.old", "$Windows.~BT", "$Windows.~WS", "$WinREAgent",
    };

    private static readonly char[] Separators = ['\\', '/'];

    /// <summary>True for a path that is, or lies inside, the Windows folder, Program Files or ProgramData.</summary>
    public static bool IsSystem(string path) => SystemFolders.Any(folder => IsInside(path, folder));

    /// <summary>True for a path inside any user's AppData folder.</summary>
    public static bool IsAppData(string path)
        => path.Split(Separators).Contains("AppData", StringComparer.OrdinalIgnoreCase);

    /// <summary>The folders Advisor's stale-project search must not walk into.</summary>
    public static bool IsProtectedDir(FsNode dir) => IsSystem(dir.FullPath) || InRootSystemDir(dir.FullPath);

    /// <summary>Copies that aren't the user's to remove.</summary>
    public static bool SkipForDuplicates(string path) => IsSystem(path) || IsAppData(path) || InRootSystemDir(path);

    /// <summary>Compared on whole path segments, so "C:\Program Files Extra" is not inside "C:\Program Files".</summary>
    private static bool IsInside(string path, string folder)
        => path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
           && (path.Length == folder.Length || Separators.Contains(path[folder.Length]));

    /// <summary>True when the path's first folder below its drive root is one of <see cref="RootSystemDirs"/>.</summary>
    private static bool InRootSystemDir(string path)
    {
        var root = Path.GetPathRoot(path);
        if (string.IsNullOrEmpty(root)) return false;
        return RootSystemDirs.Contains(path[root.Length..].Split(Separators)[0]);
    }
}
