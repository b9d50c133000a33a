using System.Runtime.InteropServices;
using DriveSpacer.Models;
using DriveSpacer.Services;
using DriveSpacer.Util;

namespace DriveSpacer.Tests;

public class DiskTests
{
    private const long MiB = 1024 * 1024;

    [Fact]
    public async Task Scan_totals_folds_small_files_and_sorts_largest_first()
    {
        using var dir = new TempDir();
        dir.File("exact.bin", MiB);
        dir.File("a.txt", 100);
        dir.File("b.TXT", 200);
        dir.File("sub/movie.mkv", 3 * MiB);

        var scan = await new Scanner().ScanAsync(dir.Path, CancellationToken.None);

        var root = scan.Root;
        // 1 MiB + 3 MiB + 100 + 200 = 4 MiB + 300.
        Assert.Equal(4 * MiB + 300, root.Size);
        Assert.Equal(4, root.FileCount);
        // exact.bin is exactly 1 MiB and stays a node of its own. The 100- and 200-byte files fold
        // into one "2 small files" node, which sorts last despite being a folder-level entry.
        Assert.Equal(["sub", "exact.bin", "2 small files"], root.Children!.Select(c => c.Name));
        Assert.Equal(NodeKind.File, root.Children![1].Kind);
        Assert.Equal(NodeKind.SmallFiles, root.Children[2].Kind);
        // a.txt and b.TXT land in one bucket: 300 bytes, 2 files. The bucket's spelling isn't
        // fixed, hence the case-insensitive lookup.
        var txt = Assert.Single(scan.Extensions, e => e.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase));
        Assert.Equal((300L, 2L), (txt.Bytes, txt.Count));
        // Extensions sort by bytes, so .mkv at 3 MiB comes first.
        Assert.Equal(".mkv", scan.Extensions[0].Extension);

        await Assert.ThrowsAsync<DirectoryNotFoundException>(
            () => new Scanner().ScanAsync(Path.Combine(dir.Path, "gone"), CancellationToken.None));
    }

    [Fact]
    public async Task Detach_takes_a_node_off_every_ancestor_once()
    {
        using var dir = new TempDir();
        dir.File("a/b/big.bin", 2 * MiB);
        dir.File("a/keep.bin", MiB);
        var root = (await new Scanner().ScanAsync(dir.Path, CancellationToken.None)).Root;
        var a = root.Children!.Single();
        var b = a.Children!.Single(c => c.Name == "b");

        var big = b.Children!.Single();
        big.Detach();
        // A second Detach must not subtract again, or the ancestors' sizes would go negative.
        big.Detach(); // no longer attached: nothing more to take
        var left = Assert.Single(root.EnumerateFiles());

        Assert.Equal("keep.bin", left.Name);
        // Every ancestor loses big.bin's 2 MiB exactly once: a keeps keep.bin's 1 MiB, and b stays
        // in the tree but is empty.
        Assert.Equal((MiB, 1L), (root.Size, root.FileCount));
        Assert.Equal((MiB, 1L), (a.Size, a.FileCount));
        Assert.Equal((0L, 0L), (b.Size, b.FileCount));
    }

    [Fact]
    public void File_types_ignore_case_and_fall_back_to_other()
    {
        Assert.Equal(FileCategory.Video, FileCategories.OfExtension(".MKV"));
        Assert.Equal(FileCategory.Other, FileCategories.OfExtension("(none)"));
        Assert.Equal(FileCategory.Other, FileCategories.OfExtension(".nosuchext"));
        Assert.Equal(FileCategory.DiskImage, FileCategories.Of("disk.VHDX"));
        Assert.Equal("Disk image", FileCategories.NameOf(FileCategory.DiskImage));
    }

    [Fact]
    public void Sizes_read_in_1024s_and_a_flag_shows_as_a_dash()
    {
        // A negative size is a flag, not a count, and shows as a dash.
        Assert.Equal("—", Fmt.Bytes(-2));
        Assert.Equal("1023 B", Fmt.Bytes(1023));
        Assert.Equal("2 GB", Fmt.Bytes(2L << 30));
        Assert.Equal($"{1.5:0.#} MB", Fmt.Bytes(3 * MiB / 2));
        // A default date shows as nothing.
        Assert.Equal("", Fmt.Date(default));
    }

    [Fact]
    public async Task Advisor_lists_stale_projects_and_big_old_files_but_not_fresh_work()
    {
        using var dir = new TempDir();
        var old = DateTime.UtcNow.AddDays(-100);
        dir.File("old/package.json", 10, old);
        dir.File("old/node_modules/pkg/lib.bin", 25 * MiB, old);
        dir.File("fresh/package.json", 10, DateTime.UtcNow.AddDays(-1));
        // The module files are old, but the project's package.json was touched yesterday, so this
        // folder counts as in use.
        dir.File("fresh/node_modules/pkg/lib.bin", 25 * MiB, old);
        var bigOld = dir.File("backup.bin", 1L << 30, DateTime.UtcNow.AddYears(-2));
        var scan = await new Scanner().ScanAsync(dir.Path, CancellationToken.None);

        var recs = await new Advisor().AnalyzeAsync(scan, CancellationToken.None);

        var stale = Assert.Single(recs, r => r.Title.StartsWith("Stale node_modules"));
        Assert.Equal("Stale node_modules folders (1)", stale.Title);
        Assert.Equal(CleanAction.DeletePaths, stale.Action);
        // The listed path is the node_modules folder itself, not its project.
        Assert.Equal([Path.Combine(dir.Path, "old", "node_modules")], stale.Paths);
        var big = Assert.Single(recs, r => r.Title.StartsWith("Large files untouched"));
        Assert.Equal("Large files untouched for over a year (1)", big.Title);
        Assert.Equal(CleanAction.RecycleItems, big.Action);
        Assert.Equal([bigOld], big.Paths);
    }

    [Fact]
    public void Cleaner_empties_and_deletes_but_refuses_system_paths()
    {
        using var dir = new TempDir();
        dir.File("cache/one.bin", 1000);
        dir.File("cache/deep/two.bin", 2000);
        dir.File("project/node_modules/x.bin", 500);
        var cache = Path.Combine(dir.Path, "cache");
        var modules = Path.Combine(dir.Path, "project", "node_modules");

        var emptied = Cleaner.Execute(Rec(CleanAction.DeleteContents, cache), CancellationToken.None);
        var deleted = Cleaner.Execute(Rec(CleanAction.DeletePaths, modules), CancellationToken.None);
        var programData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DriveSpacerTest-" + Guid.NewGuid());
        // A path under ProgramData is refused even though it doesn't exist: one failure, nothing
        // freed. The GUID keeps any real folder out of reach.
        var refused = Cleaner.Execute(Rec(CleanAction.DeletePaths, programData), CancellationToken.None);

        // DeleteContents counts nested files (1000 + 2000) but keeps the folder itself.
        Assert.Equal((3000L, 0), (emptied.Freed, emptied.Failed));
        Assert.True(Directory.Exists(cache));
        Assert.Empty(Directory.EnumerateFileSystemEntries(cache));
        Assert.Equal(500, deleted.Freed);
        Assert.False(Directory.Exists(modules));
        Assert.Equal((0L, 1), (refused.Freed, refused.Failed));
    }

    [Fact]
    public void System_folders_match_on_whole_path_segments()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        Assert.True(Exclusions.IsSystem(Path.Combine(programData, "Vendor", "cache")));
        // This shares the ProgramData prefix but is not a segment below it.
        Assert.False(Exclusions.IsSystem(programData + " Extra"));
        Assert.True(Exclusions.IsAppData(Path.Combine("home", "me", "AppData", "Local", "x")));
        Assert.False(Exclusions.IsAppData(Path.Combine("home", "me", "AppDataBackup")));
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int link(string existing, string newName);

    [LinuxFact]
    public async Task Duplicates_are_confirmed_by_content_and_hard_links_count_once()
    {
        using var dir = new TempDir();
        var first = dir.File("a/first.bin", 2 * MiB);
        dir.File("b/copy.bin", 2 * MiB);
        // Files that match only on a leading block must still be left out of the group.
        dir.File("c/differs-late.bin", 2 * MiB, markAt: MiB); // the same first 64 KiB
        // link returns 0 on success. The link shares first.bin's identity, so it counts once: the
        // group holds 2 files, not 3.
        Assert.Equal(0, link(first, Path.Combine(dir.Path, "a", "first-link.bin")));
        var scan = await new Scanner().ScanAsync(dir.Path, CancellationToken.None);

        var groups = await new DuplicateFinder().FindAsync(scan.Root, CancellationToken.None);

        var group = Assert.Single(groups);
        Assert.Equal(2, group.Files.Count);
        Assert.Contains(group.Files, f => f.Path.EndsWith("copy.bin"));
        // Wasted is size × (copies − 1) = 2 MiB × 1.
        Assert.Equal(2 * MiB, group.Wasted);
    }

    private static Recommendation Rec(CleanAction action, string path) => new()
    {
        Title = "t", Category = "c", Description = "d", Action = action, Paths = [path],
    };
}
