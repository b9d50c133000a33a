/*
 * Wraps scanned files as selectable duplicate rows and groups files of one size newest first,
 * reporting the space taken by the extra copies; after Files changes, Refresh must be called so
 * bound Header and Wasted text update, since both are computed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DriveSpacer.Util;

namespace DriveSpacer.Models;

/// <summary>One file in a duplicate group. <c>IsSelected</c> marks it in the UI.</summary>
public sealed class DupFile : Observable
{
    public DupFile(FsNode node, string path)
    {
        Node = node;
        Path = path;
    }

    public FsNode Node { get; }
    public string Path { get; }
    public DateTime Modified => Node.LastWriteUtc;
    public string ModifiedText => Fmt.Date(Node.LastWriteUtc);

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set { _isSelected = value; OnChanged(); } }
}

/// <summary>A set of identical files of one size, newest first.</summary>
public sealed class DuplicateGroup : Observable
{
    public DuplicateGroup(long size, System.Collections.Generic.IEnumerable<DupFile> files)
    {
        Size = size;
        Files = new ObservableCollection<DupFile>(files.OrderByDescending(f => f.Modified));
    }

    public long Size { get; }
    public ObservableCollection<DupFile> Files { get; }
    /// <summary>
    /// Every copy past the first counts: three 10-byte files give 20, and Math.Max keeps an empty
    /// group at 0.
    /// </summary>
    public long Wasted => Size * Math.Max(0, Files.Count - 1);
    public string Header => $"{Files.Count} identical copies × {Fmt.Bytes(Size)}  —  {Fmt.Bytes(Wasted)} reclaimable";

    public void Refresh() { OnChanged(nameof(Header)); OnChanged(nameof(Wasted)); }
}
