using System.IO;
using System.Runtime.InteropServices;
using DriveSpacer.Models;
using DriveSpacer.Util;

namespace DriveSpacer.Services;

/// <summary>Result of performing one <see cref="Recommendation"/>.</summary>
public sealed record CleanOutcome(long Freed, int Failed, string? Note = null)
{
    /// <summary>
    /// An explicit note replaces the default freed/failed text entirely.
    /// </summary>
    public string Summary => Note ?? $"Freed {Fmt.Bytes(Freed)}" + (Failed > 0 ? $" · {Failed:N0} in use / skipped" : "");
}

public static class Cleaner
{
    /// <summary>Window handle used to parent the shell dialogs.</summary>
    public static IntPtr OwnerHwnd { get; set; }

    public static CleanOutcome Execute(Recommendation r, CancellationToken ct) => r.Action switch
    {
        CleanAction.DeleteContents => DeleteContents(r.Paths, ct, r.MinAge),
        CleanAction.DeletePaths    => DeletePaths(r.Paths, ct),
        CleanAction.RecycleItems   => Recycle(r.Paths),
        CleanAction.EmptyRecycleBin => EmptyRecycleBin(),
        CleanAction.RunElevated    => Shell.RunElevated(r.Command, r.Arguments ?? "")
                                        ? new CleanOutcome(0, 0, "Windows tool launched")
                                        : new CleanOutcome(0, 0, "Cancelled at the admin prompt"),
        _                          => new CleanOutcome(0, 0, "Manual step — see description"),
    };

    // Guardrail: never start deleting from a filesystem root or a top‑level user folder (those are listing context, not targets).
    private static bool IsUnsafeTarget(string path)
    {
        string full;
        try { full = Path.GetFullPath(path).TrimEnd('\\'); }
        catch { return true; }
        // Length 3 or less catches drive roots such as "C:" once the trailing backslash is
        // trimmed; a path that cannot be resolved is treated as unsafe.
        return full.Length <= 3 || ForbiddenTargets.Contains(full);
    }

    /// <summary>
    /// Inaccessible entries are not ignored here so enumeration errors surface and are counted as
    /// failures; hidden and system entries are included.
    /// </summary>
    private static readonly EnumerationOptions Shallow = new()
    {
        IgnoreInaccessible = false, AttributesToSkip = 0, ReturnSpecialDirectories = false, RecurseSubdirectories = false,
    };
    /// <summary>
    /// Measuring skips reparse points so a junction's target is not counted toward a folder's size.
    /// </summary>
    private static readonly EnumerationOptions MeasureOpts = new()
    {
        IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint, RecurseSubdirectories = true,
    };

    private static readonly HashSet<string> ForbiddenTargets = new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Environment.SystemDirectory, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), Native.DownloadsFolder(),
    }.Where(p => !string.IsNullOrEmpty(p)).Select(p => p.TrimEnd('\\')).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Delete everything inside the given paths (the path directories themselves are kept).
    /// <paramref name="minAge"/> keeps files modified/created within the recent window (the "you just ran a build" guard).</summary>
    public static CleanOutcome DeleteContents(IEnumerable<string> paths, CancellationToken ct, TimeSpan? minAge = null)
    {
        var s = new Stats();
        if (minAge is { } age) s.KeepNewerThanUtc = DateTime.UtcNow - age;
        foreach (var path in paths)
        {
            // An unsafe target counts as one failure and is skipped entirely.
            if (IsUnsafeTarget(path)) { s.Failed++; continue; }
            if (File.Exists(path)) DeleteFile(new FileInfo(path), s);
            else if (Directory.Exists(path)) EmptyDirectory(new DirectoryInfo(path), s, ct);
        }
        return s.ToOutcome();
    }

    /// <summary>Delete the listed paths themselves (files, and folders including their contents). System paths are refused. An "empty the bin" entry is not a path to delete — use
    /// `EmptyRecycleBin()` for that.</summary>
    public static CleanOutcome DeletePaths(IEnumerable<string> paths, CancellationToken ct)
    {
        var s = new Stats();
        foreach (var path in paths)
        {
            if (IsUnsafeTarget(path) || Exclusions.IsSystem(path)) { s.Failed++; continue; }
            if (File.Exists(path)) DeleteFile(new FileInfo(path), s);
            else if (Directory.Exists(path)) { var dir = new DirectoryInfo(path); EmptyDirectory(dir, s, ct); TryDeleteDir(dir); }
        }
        return s.ToOutcome();
    }

    private static void EmptyDirectory(DirectoryInfo dir, Stats s, CancellationToken ct)
    {
        List<FileSystemInfo> entries;
        // The listing is materialised before deleting so entries are not removed during
        // enumeration.
        try { entries = dir.EnumerateFileSystemInfos("*", Shallow).ToList(); }
        catch (UnauthorizedAccessException) { s.Denied = true; s.Failed++; return; }
        catch (IOException) { s.Failed++; return; }

        foreach (var entry in entries)
        {
            // Cancellation is checked per entry and propagates as an exception, leaving partial
            // results unreported.
            ct.ThrowIfCancellationRequested();
            if (entry is DirectoryInfo subDir)
            {
                // Junction/symlink: remove the link itself, never its target.
                if ((subDir.Attributes & FileAttributes.ReparsePoint) != 0 && subDir.LinkTarget is not null) { TryDeleteDir(subDir); continue; }
                EmptyDirectory(subDir, s, ct);
                TryDeleteDir(subDir);
            }
            else if (entry is FileInfo file) DeleteFile(file, s);
        }
    }

    private static void DeleteFile(FileInfo f, Stats s)
    {
        try
        {
            // A file is spared if either its write or its creation time falls after the cutoff;
            // with the MaxValue default nothing is ever newer, so nothing is spared.
            if (f.LastWriteTimeUtc > s.KeepNewerThanUtc || f.CreationTimeUtc > s.KeepNewerThanUtc) return;   // recent activity — leave it
            // Size is read before deletion because it cannot be read afterwards.
            var size = f.Length;
            // Read-only files would otherwise fail to delete with an access error.
            if (f.IsReadOnly) f.IsReadOnly = false;
            f.Delete();
            s.Freed += size;
        }
        catch (UnauthorizedAccessException) { s.Failed++; s.Denied = true; }
        catch (IOException) { s.Failed++; }                                                                                                  // locked by a running app — skip
    }

    private static void TryDeleteDir(DirectoryInfo d)
    {
        // Non-recursive delete only removes the folder once it is empty, so a locked child keeps
        // its parent in place.
        try { if ((d.Attributes & FileAttributes.ReadOnly) != 0) d.Attributes &= ~FileAttributes.ReadOnly; d.Delete(false); }
        catch { /* not empty (locked children) or denied — fine */ }
    }

    public static long SizeOf(string path)
    {
        try
        {
            if (File.Exists(path)) return new FileInfo(path).Length;
            if (Directory.Exists(path))
                return new DirectoryInfo(path).EnumerateFiles("*", MeasureOpts).Sum(f => f.Length);
        }
        catch { }
        return 0;
    }

    /// <summary>Move the given paths to the Recycle Bin (they stay recoverable in Windows). Uses the Shell file operation so the selection shows the standard
    /// "copying…" style dialog with accurate item counts. Items that are still locked when the dialog closes are counted in Failed.</summary>
    public static CleanOutcome Recycle(IReadOnlyList<string> paths) => Recycle(paths.Select(p => (path: p, size: SizeOf(p))).ToList());

    /// <summary>Recycle specific items with caller-provided sizes. A little lossy if a folder changes mid-dialog; we take the recorded sizes as the best-known total.</summary>
    public static CleanOutcome Recycle(IReadOnlyList<(string path, long size)> items)
    {
        var todo = items.Where(i => (File.Exists(i.path) || Directory.Exists(i.path)) && !Exclusions.IsSystem(i.path)).ToList();
        var skipped = items.Count - todo.Count;                          // gone already or protected — not actionable
        if (todo.Count == 0) return new CleanOutcome(0, skipped, "Nothing to move");
        // Shell dialogs live on STA threads. Run on a dedicated STA thread and wait.
        RunSta(() =>
        {
            var op = new Native.SHFILEOPSTRUCT
            {
                hwnd   = OwnerHwnd,
                wFunc  = Native.FO_DELETE,
                pFrom  = string.Join('\0', todo.Select(i => i.path)) + '\0',
                fFlags = 0x0040 | 0x0010 | 0x4000,                       // allow undo, no confirmation, warn before permanent delete
            };
            return Native.SHFileOperation(ref op);
        });
        // Failures start at the count of items filtered out before the dialog, so the total covers
        // every requested item.
        long freed = 0; int failed = skipped;
        foreach (var i in todo)
        {
            // Success is judged only by whether the path still exists after the dialog, not by the
            // shell's return value; an item that is still present counts as failed.
            if (File.Exists(i.path) || Directory.Exists(i.path)) failed++;   // still there → locked → not recycled
            else freed += i.size;                                            // gone → recycled (Bin shows its original location)
        }
        return new CleanOutcome(freed, failed, $"Moved {Fmt.Bytes(freed)} to Recycle Bin" + (failed > 0 ? $" · {failed} not moved" : ""));
    }

    public static (long sizeBytes, long items) RecycleBinInfo()
    {
        var info = new Native.SHQUERYRBINFO { cbSize = Marshal.SizeOf<Native.SHQUERYRBINFO>() };
        try { return Native.SHQueryRecycleBin(null, ref info) == 0 ? (info.i64Size, info.i64NumItems) : (0, 0); }
        catch { return (0, 0); }
    }

    public static CleanOutcome EmptyRecycleBin()
    {
        // Freed space is the drop in bin size across the empty call; it is clamped at zero in case
        // items arrive meanwhile.
        var before = RecycleBinInfo().sizeBytes;
        // The return value is not checked; a failed empty shows up as zero freed.
        Native.SHEmptyRecycleBin(OwnerHwnd, null, Native.SHERB_NOCONFIRMATION | Native.SHERB_NOPROGRESSUI | Native.SHERB_NOSOUND);
        var after = RecycleBinInfo().sizeBytes;
        return new CleanOutcome(Math.Max(0, before - after), 0);
    }

    // --- internals ---
    private sealed class Stats
    {
        public long Freed;
        public int Failed;
        public bool Denied;
        public DateTime KeepNewerThanUtc = DateTime.MaxValue;     // default: never spare anything
        /// <summary>
        /// The admin hint appears only when something was denied and nothing at all was freed.
        /// </summary>
        public CleanOutcome ToOutcome() => new(Freed, Failed, Denied && Freed == 0 ? "Access denied — use “Restart as admin”" : null);
    }

    private static T RunSta<T>(Func<T> f)
    {
        T result = default!; Exception? error = null;
        // Exceptions are captured on the STA thread and rethrown on the caller, since an unhandled
        // one there would end the process.
        var t = new Thread(() => { try { result = f(); } catch (Exception e) { error = e; } });
        t.SetApartmentState(ApartmentState.STA);
        t.Start(); t.Join();
        if (error is not null) throw error;
        return result;
    }
}
