/*
 * Presents one scanned file as a row: Path and Folder are read once in the constructor, while
 * name, size, date and category are read from the node on each access.
 */
using System;
using System.Windows.Media;
using DriveSpacer.Util;

namespace DriveSpacer.Models;

/// <summary>A leaf file surfaced on its own rather than as a bar inside a category.</summary>
public sealed class FileRow
{
    public FileRow(FsNode node)
    {
        Node = node;
        Path = node.FullPath;
        // A node with no parent gets an empty folder.
        Folder = node.Parent?.FullPath ?? "";
    }

    public FsNode Node { get; }
    public string Path { get; }
    public string Name => Node.Name;
    public string Folder { get; }
    public long Size => Node.Size;
    public string SizeText => Fmt.Bytes(Node.Size);
    public DateTime Modified => Node.LastWriteUtc;
    public string ModifiedText => Fmt.Date(Node.LastWriteUtc);
    public string CategoryName => FileCategories.NameOf(Node.Category);
    public Brush CategoryBrush => FileCategories.BrushOf(Node.Category);
}
