/*
 * Builds an in-memory tree of a directory's contents with sizes, file counts and newest write
 * times, while also tallying totals per extension. ScanAsync runs the walk on a pool thread and
 * passes the root to ScanDir. ScanDir lists one folder, recurses into its subfolders (in parallel
 * near the top of the tree), and then sums its children once they are complete. Counters and the
 * extension table are shared across worker tasks and updated with Interlocked, so the progress
 * properties can be polled from another thread during a scan.
 */
using System.IO;
using System.Collections.Concurrent;
using DriveSpacer.Models;

namespace DriveSpacer.Services;

/// <summary>Parallel directory-size scanner. Files at or above <see cref="SmallFileThreshold"/> stay
/// individually selectable; smaller files collapse into a per-folder "small files" bucket.</summary>
public sealed class Scanner
{
    public const long SmallFileThreshold = 1 * 1024 * 1024; // 1 MB
    /// <summary>
    /// Levels 0 through 2 fan out with Parallel.ForEach when a folder has at least two subfolders;
    /// from depth 3 on, each subtree is walked serially on whichever task reached it.
    /// </summary>
    private const int ParallelDepth = 3;
    // Cloud-placeholder files report their full length but occupy ~0 local bytes.
    private const FileAttributes CloudOnly = (FileAttributes)0x00440000;
    private static readonly EnumerationOptions Opts = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false,
        RecurseSubdirectories = false
    };

    /// <summary>
    /// Added to with Interlocked from many workers; _dirs is exposed only through the finished
    /// result.
    /// </summary>
    private long _files, _dirs, _bytes;
    private string _current = "";

    // ext → [bytes, count]; written by concurrent worker tasks
    private readonly ConcurrentDictionary<string, long[]> _ext = new(StringComparer.OrdinalIgnoreCase);

    public long FilesScanned => Interlocked.Read(ref _files);
    public long BytesScanned => Interlocked.Read(ref _bytes);
    public string CurrentPath => Volatile.Read(ref _current);

    public Task<ScanResult> ScanAsync(string rootPath, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var di = new DirectoryInfo(rootPath);
            if (!di.Exists) throw new DirectoryNotFoundException(rootPath);
            // In the call below, only an aggregate made up entirely of cancellations becomes a
            // plain OperationCanceledException; any other worker failure still propagates as the
            // AggregateException.
            var root = new FsNode(di.FullName, null, NodeKind.Directory);
            // Parallel.ForEach wraps worker exceptions in AggregateException; unwrap cancellation
            try { ScanDir(di, root, 0, ct); }
            catch (AggregateException ae) when (ae.Flatten().InnerExceptions.All(e => e is OperationCanceledException))
            { throw new OperationCanceledException(ct); }
            // Extension totals are turned into ExtStat entries from the key, bytes and count,
            // ordered largest first.
            return new ScanResult
            {
                Root = root,
                Elapsed = sw.Elapsed,
                Files = FilesScanned,
                Dirs = Interlocked.Read(ref _dirs),
                Extensions = _ext.Select(kv => new ExtStat(kv.Key, kv.Value[0], kv.Value[1]))
                                 .OrderByDescending(e => e.Bytes).ToList()
            };
        }, ct);
    }

    /// <summary>
    /// Works post-order: this folder's Size, FileCount and LastWriteUtc are set only after every
    /// subfolder call has returned, so the children's figures are final when summed.
    /// </summary>
    private void ScanDir(DirectoryInfo di, FsNode node, int depth, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Volatile.Write(ref _current, di.FullName);
        Interlocked.Increment(ref _dirs);

        var children = new List<FsNode>();
        var subdirs = new List<(DirectoryInfo di, FsNode node)>();
        // Kept local so the shared dictionary is touched once per extension per folder instead of
        // once per file.
        var localExt = new Dictionary<string, (long size, long count)>(StringComparer.OrdinalIgnoreCase);
        long smallBytes = 0, smallCount = 0, topFiles = 0, topBytes = 0;
        DateTime smallLast = default;
        // Single streaming enumeration: dirs become child nodes directly, files are
        // classified inline (avoids two syscall passes + FileSystemInfo[] allocation)
        try
        {
            foreach (var fsi in di.EnumerateFileSystemInfos("*", Opts))
            {
                if (fsi is DirectoryInfo sub)
                {
                    // skip reparse points (symlink/junction loops)
                    if ((sub.Attributes & FileAttributes.ReparsePoint) != 0 && sub.LinkTarget != null) continue;
                    var n = new FsNode(sub.Name, node, NodeKind.Directory);
                    children.Add(n);
                    subdirs.Add((sub, n));
                }
                else if (fsi is FileInfo f)
                {
                    // A file with any CloudOnly attribute bit set counts as zero bytes in the
                    // totals, so it always lands in the small bucket.
                    long sz = (f.Attributes & CloudOnly) != 0 ? 0 : f.Length;
                    var mtime = f.LastWriteTimeUtc;
                    topFiles++; topBytes += sz;
                    // Extensions are grouped case-insensitively; files without one are tallied
                    // under "(none)".
                    var ext = f.Extension; if (ext.Length == 0) ext = "(none)";
                    localExt.TryGetValue(ext, out var acc);
                    localExt[ext] = (acc.size + sz, acc.count + 1);
                    // Example: a 2 MB file becomes its own File node, while a 512 KB file only
                    // adds to smallBytes and smallCount.
                    if (sz >= SmallFileThreshold)
                        children.Add(new FsNode(f.Name, node, NodeKind.File) { Size = sz, FileCount = 1, LastWriteUtc = mtime });
                    else
                    {
                        smallBytes += sz; smallCount++;
                        if (mtime > smallLast) smallLast = mtime;
                    }
                }
            }
        }
        catch (UnauthorizedAccessException) { }
        catch (System.Security.SecurityException) { }
        catch (IOException) { }

        // This is reached even when enumeration stops on an access or IO error, so files seen
        // before the error still count and the folder keeps the children already gathered.
        Interlocked.Add(ref _files, topFiles);
        Interlocked.Add(ref _bytes, topBytes);
        foreach (var (ext, (size, count)) in localExt)
        {
            var arr = _ext.GetOrAdd(ext, _ => new long[2]);
            Interlocked.Add(ref arr[0], size);
            Interlocked.Add(ref arr[1], count);
        }

        // Creates one bucket node per folder, named "1 small file" or, for example, "1,234 small
        // files" using current-culture grouping; its time is that of the newest small file.
        if (smallCount > 0)
            children.Add(new FsNode(smallCount == 1 ? "1 small file" : $"{smallCount:N0} small files",
                                    node, NodeKind.SmallFiles) { Size = smallBytes, FileCount = smallCount, LastWriteUtc = smallLast });

        // Parallel.ForEach with a bounded degree; inner levels run serially on their task
        if (depth < ParallelDepth && subdirs.Count > 1)
            Parallel.ForEach(subdirs, new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Environment.ProcessorCount },
                             s => ScanDir(s.di, s.node, depth + 1, ct));
        else
            foreach (var s in subdirs) ScanDir(s.di, s.node, depth + 1, ct);

        // Finalize: aggregate + sort
        long totalSize = 0, totalFiles = 0;
        DateTime newest = default;
        // Example: a 3 MB subfolder plus a 40 KB small bucket give this folder 3 MB + 40 KB;
        // newest stays default when there are no children.
        foreach (var c in children) { totalSize += c.Size; totalFiles += c.FileCount; if (c.LastWriteUtc > newest) newest = c.LastWriteUtc; }
        node.Size = totalSize; node.FileCount = totalFiles; node.LastWriteUtc = newest;
        // Sorts largest first; TrimExcess drops spare capacity because the list stays in the tree.
        children.Sort((a, b) => b.Size.CompareTo(a.Size)); children.TrimExcess();
        node.Children = children;
    }
}
