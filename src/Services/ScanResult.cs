/*
 * Holds one scan's outcome: the root FsNode tree, per-extension byte and file totals, file and
 * folder counts, and elapsed time.
 */
using DriveSpacer.Models;

namespace DriveSpacer.Services;

public sealed class ScanResult
{
    public required FsNode Root { get; init; }
    public required IReadOnlyList<ExtStat> Extensions { get; init; }
    public long Files { get; init; }
    public long Dirs { get; init; }
    public required TimeSpan Elapsed { get; init; }
}

public sealed record ExtStat(string Extension, long Bytes, long Count);
