using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using DriveSpacer.Models;
using DriveSpacer.Util;

namespace DriveSpacer.Services;

/// <summary>
/// Finds files with identical content, the cheap way: group by exact size first — that
/// rules out almost everything before anything has to be read — then a hash of just
/// each file's first 64 KB to narrow further, and only what still matches in both is
/// given a hash of the whole. Only that last step reads all of a file.
///
/// Two files that the filesystem reports as the same one — two names for a single file —
/// are the same data on disk, and deleting either reclaims nothing — reported twice, they
/// also make the reclaimable space add up to more, so they're collapsed to one entry before
/// anything is compared.
/// </summary>
public sealed class DuplicateFinder
{
    /// <summary>
    /// Files smaller than 1 MiB (1,048,576 bytes) are never considered, which keeps the many small
    /// files out of the grouping.
    /// </summary>
    public const long MinSize = 1024 * 1024;
    private const int HeadBytes = 64 * 1024;

    /// <summary>
    /// `_total` is the number of same-size groups, not files. `_done` counts groups finished, so
    /// progress moves once per group.
    /// </summary>
    private int _done, _total;
    public int Done => Volatile.Read(ref _done);
    public int Total => Volatile.Read(ref _total);

    /// <summary>Files that can't be read are left out of the results, which are ordered by wasted space, largest first.</summary>
    public Task<List<DuplicateGroup>> FindAsync(FsNode root, CancellationToken ct) =>
        Task.Run(() =>
        {
            // Sizes with only one file are dropped here, before any file is opened.
            var groups = (from f in root.EnumerateFiles()
                          where f.Size >= MinSize
                          let path = f.FullPath
                          where !Exclusions.SkipForDuplicates(path)
                          group (f, path) by f.Size into g
                          where g.Count() > 1
                          select g.ToList()).ToList();

            _total = groups.Count;
            _done = 0;
            var results = new ConcurrentBag<DuplicateGroup>();

            try
            {
                // At most four groups are processed at once. Each group is handled by one thread,
                // so the per-group sets in ProcessGroup aren't shared between threads.
                Parallel.ForEach(groups, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, group =>
                {
                    ProcessGroup(group, results, ct);
                    Interlocked.Increment(ref _done);
                });
            }
            catch (AggregateException e) when (e.Flatten().InnerExceptions.All(e => e is OperationCanceledException))
            {
                // A cancellation arriving wrapped in an AggregateException is rethrown on its own,
                // so callers see a plain cancellation. Any other failure still surfaces as the
                // aggregate.
                throw new OperationCanceledException(ct);
            }

            return results.OrderByDescending(g => g.Wasted).ToList();
        }, ct);

    /// <summary>
    /// Same size, but the same file seen twice under different names (hard links) can't be
    /// two copies taking up twice the space, so each file's storage identity is checked first
    /// through <c>GetFileInformationByHandle</c> on the handle that's already open, and only
    /// each *distinct* file gets its head hashed.
    /// </summary>
    private static void ProcessGroup(List<(FsNode f, string path)> group, ConcurrentBag<DuplicateGroup> results, CancellationToken ct)
    {
        // The key is volume serial plus the 64-bit file index. Two paths giving the same key are
        // one file, and only the first one seen is kept.
        var seenFiles = new HashSet<(uint Volume, ulong File)>();
        var distinct = new List<(FsNode f, string path, string head)>();
        foreach (var (f, path) in group)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var fs = Open(path);
                // If the identity query fails, the file is still hashed, so a hard link can then
                // be reported as a duplicate.
                if (Native.GetFileInformationByHandle(fs.SafeFileHandle, out var info) &&
                    !seenFiles.Add((info.VolumeSerialNumber, ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow)))
                    continue;
                // The head is hashed from the same open stream, so the file is opened only once
                // for both the identity check and the head hash.
                distinct.Add((f, path, HashHead(fs)));
            }
            catch { }
        }

        // Only head hashes shared by two or more files go on to a full read.
        foreach (var byHead in distinct.GroupBy(h => h.head).Where(g => g.Count() > 1))
        {
            // Files that fail to read during the full hash return null and are left out. A
            // confirmed set needs at least two matching full hashes.
            foreach (var confirmed in byHead.Select(h => (h.f, h.path, hash: TryHashFull(h.path, ct)))
                .Where(h => h.hash != null).GroupBy(h => h.hash!).Where(g => g.Count() > 1))
            {
                // All files in the group have the same size, so the first one's size stands for
                // the whole set.
                results.Add(new DuplicateGroup(group[0].f.Size,
                    confirmed.Select(h => new DupFile(h.f, h.path)).ToList()));
            }
        }
    }

    /// <summary>
    /// The one read path every hash here shares, opened with sharing that lets files still
    /// in use by another process be read.
    /// </summary>
    private static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            HeadBytes, FileOptions.SequentialScan);

    /// <summary>
    /// Reads until 64 KB are filled or the file ends, because one Read call can return fewer bytes
    /// than asked for.
    /// </summary>
    private static string HashHead(FileStream fs)
    {
        var buf = new byte[HeadBytes];
        int n = 0, r;
        while (n < buf.Length && (r = fs.Read(buf, n, buf.Length - n)) > 0) n += r;
        return Convert.ToHexString(SHA256.HashData(buf.AsSpan(0, n)));
    }

    private static string? TryHashFull(string path, CancellationToken ct)
    {
        try
        {
            using var fs = Open(path);
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buf = new byte[1024 * 1024];
            int r;
            while ((r = fs.Read(buf, 0, buf.Length)) > 0)
            {
                // Cancellation is checked once per 1 MiB block, so a large file stops within one
                // block of the request.
                ct.ThrowIfCancellationRequested();
                hasher.AppendData(buf, 0, r);
            }
            return Convert.ToHexString(hasher.GetHashAndReset());
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }
}
