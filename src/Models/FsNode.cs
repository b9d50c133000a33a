/*
 * Models one node of an in-memory filesystem tree, with a parent link, an optional child list and
 * aggregated Size and FileCount. Paths are rebuilt by walking parent links. SmallFiles nodes take
 * their parent's path and show their name in brackets. EnumerateFiles yields the File nodes of a
 * subtree. Detach unlinks a node and keeps every ancestor's totals consistent.
 */
using DriveSpacer.Util;

namespace DriveSpacer.Models;
/// <summary>Node in one in-memory snapshot of the filesystem.</summary>
public sealed class FsNode
{
    public FsNode(string name, FsNode? parent, NodeKind kind)
    {
        Name = name;
        Parent = parent;
        Kind = kind;
    }

    public string Name { get; }
    public FsNode? Parent { get; private set; }
    public NodeKind Kind { get; }
    public long Size { get; internal set; }
    public long FileCount { get; internal set; }
    public DateTime LastWriteUtc { get; internal set; }
    public List<FsNode>? Children { get; internal set; }

    public bool IsDirectory => Kind == NodeKind.Directory;
    /// <summary>
    /// Recurses through every ancestor, so cost grows with depth; a SmallFiles node resolves to its
    /// parent's path rather than adding its own Name.
    /// </summary>
    public string FullPath => Parent is null ? Name
                            : Kind == NodeKind.SmallFiles ? Parent.FullPath
                            : Path.Combine(Parent.FullPath, Name);
    public string DisplayName => Kind == NodeKind.SmallFiles ? $"[{Name}]" : Name;
    public string Extension => Kind == NodeKind.File ? Path.GetExtension(Name).ToLowerInvariant() : "";
    public FileCategory Category => Kind switch
    {
        NodeKind.File       => FileCategories.Of(Name),
        NodeKind.SmallFiles => FileCategory.SmallFiles,
        _                   => FileCategory.Other,
    };

    public IEnumerable<FsNode> Ancestors()
    {
        for (var p = Parent; p is not null; p = p.Parent) yield return p;
    }

    public IEnumerable<FsNode> EnumerateFiles()
    {
        // An explicit stack avoids deep recursion; children come out in reverse list order, so
        // files are not yielded in Children order.
        var stack = new Stack<FsNode>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            if (n.Kind == NodeKind.File) yield return n;
            else if (n.Children is not null)
                foreach (var c in n.Children) stack.Push(c);
        }
    }

    /// <summary>
    /// Removes this node from its parent and subtracts its size/count from every
    /// ancestor. Used after a successful deletion so the tree updates without a rescan.
    /// </summary>
    public void Detach()
    {
        var parent = Parent;
        // With no parent, or a parent whose Children is null, nothing is removed and no totals
        // change.
        if (parent?.Children is null) return;
        parent.Children.Remove(this);
        for (var p = parent; p is not null; p = p.Parent)
        {
            // Example: detaching a node of Size 40 from a parent of Size 100 leaves 60 there, and
            // the same 40 is subtracted at each level up to the root.
            p.Size -= Size;
            p.FileCount -= FileCount;
        }
        // Cleared last, so FullPath afterwards is just Name.
        Parent = null;
    }

    public override string ToString() => FullPath;
}
