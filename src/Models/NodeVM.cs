using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using DriveSpacer.Util;

namespace DriveSpacer.Models;

/// <summary>One row in the Overview tree. Wraps the scan tree, it does not copy it.</summary>
public sealed class NodeVM
{
    /// <summary>
    /// Only the first 1000 non-empty children are listed; the rest stay in the scan tree but are
    /// not shown.
    /// </summary>
    private const int MaxChildren = 1000;
    private List<NodeVM>? _children;

    public NodeVM(FsNode node) => Node = node;

    public FsNode Node { get; }

    public string Name => Node.DisplayName;
    public string SizeText => Fmt.Bytes(Node.Size);

    /// <summary>
    /// Share of the parent, not of the drive.
    /// </summary>
    public double Percent
    {
        get
        {
            var p = Node.Parent;
            // The root, or a parent of zero size, shows 100% and so avoids dividing by zero; eg 3
            // GB of a 12 GB parent gives 25.
            return p == null || p.Size <= 0 ? 100 : 100.0 * Node.Size / p.Size;
        }
    }

    public string PercentText => $"{Percent:0}%";

    public string Icon => Node.Kind switch
    {
        NodeKind.Directory => "\uE8B7",   // folder
        NodeKind.File      => "\uE8A5",   // document
        _                  => "\uE8FD"    // scan truncated
    };

    /// <summary>Folders are a flat ochre; files keep their category colour.</summary>
    private static Brush FolderBrush { get; } = Frozen(Color.FromRgb(0xE8, 0xB3, 0x39));

    public Brush IconBrush => Node.IsDirectory ? FolderBrush : FileCategories.BrushOf(Node.Category);

    public bool IsExpanded { get; set; }

    /// <summary>Non-empty children, capped so a folder holding a hundred thousand files cannot stall the UI. Built once; the tree is static after the scan.</summary>
    public IReadOnlyList<NodeVM> Children => _children ??=
        Node.Children?.Where(c => c.Size > 0).Take(MaxChildren).Select(c => new NodeVM(c)).ToList() ?? new();

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
