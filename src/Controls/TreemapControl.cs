/*
 * Renders an FsNode tree as nested rectangles into two DrawingVisuals. The content visual holds
 * the cells and is rebuilt by Redraw, which clears _hits and has DrawNode recursively append each
 * drawn rectangle, parents before their descendants. The overlay visual holds only the selection
 * and hover outlines, so hover and selection changes repaint it alone, looking rectangles up in
 * _hits. Mouse handlers map the pointer to a node through _hits and raise events, so outlines and
 * hit-testing are only as current as the last Redraw, which runs on Root changes and resizes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DriveSpacer.Models;
using DriveSpacer.Util;

namespace DriveSpacer.Controls;

/// <summary>
/// A DirStat-style treemap: directories are nested rectangles containing their children (laid out with the
/// squarified algorithm), files are cushion-shaded rectangles coloured by type. Hovering raises
/// <see cref="HoverChanged"/>, clicking selects (the host wires selection into the details view / subtree pie), and
/// double-clicking a directory asks the host to zoom it. Rendering is purely DrawingVisual-based; hit-testing walks
/// the drawn rectangles from the innermost one outwards.
/// </summary>
public sealed class TreemapControl : FrameworkElement
{
    /// <summary>
    /// Height reserved at the top of a labelled directory for its name and size; children are laid
    /// out below it.
    /// </summary>
    private const double HeaderHeight = 17;
    /// <summary>
    /// Once _hits holds this many cells, DrawNode stops drawing, so later nodes show only whatever
    /// lies beneath them.
    /// </summary>
    private const int MaxRects = 60_000;

    // Frozen brushes/pens are static and shared by every instance, they must be immutable to be cacheable.
    private static readonly Typeface Face = new("Segoe UI");
    private static readonly Typeface FaceBold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    private static readonly Brush Backdrop = Frozen(new SolidColorBrush(Color.FromRgb(0x1F, 0x23, 0x2A)));
    private static readonly Brush HeaderText = Frozen(new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)));
    private static readonly Brush HeaderSubText = Frozen(new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF)));
    /// <summary>
    /// DrawNode picks DarkText or LightText for a file label by the file's category.
    /// </summary>
    private static readonly Brush DarkText = Frozen(new SolidColorBrush(Color.FromArgb(0xE6, 0x11, 0x18, 0x27)));
    private static readonly Brush LightText = Frozen(new SolidColorBrush(Color.FromArgb(0xF2, 0xFF, 0xFF, 0xFF)));
    private static readonly Pen CellPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(0x70, 0x00, 0x00, 0x00))), 0.6));
    private static readonly Pen HoverPen = Frozen(new Pen(Brushes.White, 2));
    private static readonly Pen HoverShadowPen = Frozen(new Pen(Brushes.Black, 4));
    private static readonly Pen SelectPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6))), 3));

    /// <summary>
    /// Children are added content first, then overlay, and GetVisualChild follows this order, so
    /// outlines render above the cells.
    /// </summary>
    private readonly VisualCollection _visuals;
    private readonly DrawingVisual _content = new();
    private readonly DrawingVisual _overlay = new();
    private readonly Brush[] _dirBrushes; // one per nesting depth, dark blue scale
    /// <summary>
    /// Each drawn rectangle with its node, in pre-order, so every descendant follows its ancestors;
    /// FindRect and HitNode both rely on this.
    /// </summary>
    private readonly List<(Rect rect, FsNode node)> _hits = new();
    /// <summary>
    /// Filled in the constructor for every FileCategory value, so the lookup in DrawNode always
    /// finds a brush.
    /// </summary>
    private readonly Dictionary<FileCategory, Brush> _cushions = new();
    private FsNode? _root;
    private FsNode? _hover;
    private FsNode? _selected;
    /// <summary>
    /// Pixels-per-dip captured at each Redraw and passed to every FormattedText.
    /// </summary>
    private double _dpi = 1;

    /// <summary>Raised whenever the hovered item changes (node may be null when the mouse leaves).</summary>
    public event EventHandler<FsNode?>? HoverChanged;

    /// <summary>Raised on single click with the selected node (file or directory).</summary>
    public event EventHandler<FsNode>? NodeSelected;

    /// <summary>Raised on double-click of a directory, the host should drill in (zoom).</summary>
    public event EventHandler<FsNode>? NodeActivated;

    /// <summary>Right click context menu should be shown for this node.</summary>
    public event EventHandler<FsNode>? NodeContextRequested;

    public TreemapControl()
    {
        _visuals = new VisualCollection(this) { _content, _overlay };
        ClipToBounds = true;
        // Needed for the Focus() call on left click to take effect.
        Focusable = true;
        // v rises by 9 per depth: depth 0 gives 0x2B and depth 7 gives 0x6A; deeper directories
        // reuse the last brush through the Math.Min in DrawNode.
        _dirBrushes = Enumerable.Range(0, 8).Select(d =>
        {
            byte v = (byte)(0x2B + d * 9);
            return (Brush)Frozen(new SolidColorBrush(Color.FromRgb(v, (byte)(v + 3), (byte)(v + 8))));
        }).ToArray();
        foreach (FileCategory c in Enum.GetValues<FileCategory>())
        {
            _cushions[c] = Cushion(FileCategories.ColorOf(c));
        }
    }

    /// <summary>The node tree to display (may be null).</summary>
    public FsNode? Root
    {
        get => _root;
        set
        {
            _root = value;
            // The old hovered node may not be in the new tree; the selection is kept, but FindRect
            // returns null for it unless it is drawn again.
            _hover = null;
            Redraw();
        }
    }

    /// <summary>The currently selected node (highlighted with a outline).</summary>
    public FsNode? Selected
    {
        get => _selected;
        set
        {
            // Only repaints the outline; NodeSelected is raised by the mouse handlers, not here.
            _selected = value;
            DrawOverlay();
        }
    }

    public FsNode? Hovered => _hover;

    protected override int VisualChildrenCount => _visuals.Count;

    protected override Visual GetVisualChild(int index) => _visuals[index];

    /// <summary>
    /// Under unbounded layout (e.g. inside a ScrollViewer) the control claims 300 per axis instead
    /// of infinity.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 300 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 300 : availableSize.Height);

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // Cell rectangles depend on the control's size, so any resize needs a full relayout.
        Redraw();
    }

    /// <summary>
    /// Every point inside the bounds counts as a hit, so mouse events arrive even over the
    /// backdrop, where HitNode returns null.
    /// </summary>
    protected override HitTestResult HitTestCore(PointHitTestParameters p) =>
        new PointHitTestResult(this, p.HitPoint);

    /// <summary>Re-render the whole treemap from the current root. Without data or below 8x8 a hint is drawn instead.</summary>
    public void Redraw()
    {
        // Rectangles from the previous layout must go before DrawNode appends the new ones.
        _hits.Clear();
        _dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Rect whole = new(0, 0, ActualWidth, ActualHeight);
        using (DrawingContext dc = _content.RenderOpen())
        {
            dc.DrawRectangle(Backdrop, null, whole);
            // Falls back to a centred hint when there is no root, the root has no size, or either
            // side is under 8 px.
            if (_root is null || _root.Size <= 0 || whole.Width < 8 || whole.Height < 8)
            {
                FormattedText hint = Text(_root is null ? "Scan a drive or folder to see where your space goes." : "This folder is empty.", 14, HeaderSubText, whole.Width - 20);
                dc.DrawText(hint, new Point(Math.Max(10, (whole.Width - hint.Width) / 2), Math.Max(10, (whole.Height - hint.Height) / 2)));
            }
            else
            {
                // The root fills the whole area at depth 0, so it gets no frame or header.
                DrawNode(dc, _root, whole, 0);
            }
        }
        // Outlines are re-found in the fresh _hits so they track the new layout.
        DrawOverlay();
    }

    private void DrawNode(DrawingContext dc, FsNode node, Rect r, int depth)
    {
        // Sub-pixel cells are neither drawn nor recorded, so they can never be hovered or
        // selected.
        if (r.Width < 1 || r.Height < 1 || _hits.Count >= MaxRects)
        {
            return;
        }
        // Recorded before the children recurse, which puts descendants later in _hits.
        _hits.Add((r, node));
        // Leaf cells: files, small-file nodes, and directories with no children.
        if (!node.IsDirectory || node.Children is not { Count: > 0 })
        {
            // A childless directory uses the Other cushion; every other leaf uses its Category.
            dc.DrawRectangle(_cushions[node.Kind == NodeKind.Directory ? FileCategory.Other : node.Category], CellPen, r);
            // Labels need more than 54x30; the size line appears only above a height of 44.
            if (r.Width > 54 && r.Height > 30)
            {
                Brush tb = node.Category is FileCategory.Code or FileCategory.DiskImage or FileCategory.Data or FileCategory.Other or FileCategory.SmallFiles ? DarkText : LightText;
                FormattedText name = Text(node.DisplayName, 11.5, tb, r.Width - 8, bold: true);
                FormattedText size = Text(Fmt.Bytes(node.Size), 10.5, tb, r.Width - 8);
                dc.DrawText(name, new Point(r.X + 4, r.Y + 3));
                if (r.Height > 44)
                {
                    dc.DrawText(size, new Point(r.X + 4, r.Y + 4 + name.Height));
                }
            }
            return;
        }

        Rect inner;
        if (depth > 0)
        {
            // The depth index is clamped to the last of the eight brushes.
            dc.DrawRectangle(_dirBrushes[Math.Min(depth, _dirBrushes.Length - 1)], CellPen, r);
            if (r.Width > 40 && r.Height > 29)
            {
                FormattedText name = Text(node.Name, 11, HeaderText, r.Width - 8, bold: true);
                dc.DrawText(name, new Point(r.X + 4, r.Y + 1.5));
                // The size label starts 10 px after the name and is drawn only if more than 50 px
                // remain.
                double tw = name.WidthIncludingTrailingWhitespace + 10;
                if (r.Width - tw > 50)
                {
                    dc.DrawText(Text(Fmt.Bytes(node.Size), 10, HeaderSubText, r.Width - tw - 6), new Point(r.X + 4 + tw, r.Y + 2.5));
                }
                // A 200x100 cell at (0,0) gives children the area (2,17) with size 196x81.
                inner = new Rect(r.X + 2, r.Y + HeaderHeight, r.Width - 4, r.Height - HeaderHeight - 2);
            }
            else if (r.Width > 6 && r.Height > 6)
            {
                // Too small for a header, so only a 1 px border is left around the children.
                inner = new Rect(r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2);
            }
            else
            {
                // At 6 px or less the frame is drawn but the children are neither laid out nor
                // recorded.
                return;
            }
        }
        else
        {
            inner = r;
        }
        if (inner.Width < 2 || inner.Height < 2)
        {
            return;
        }
        // Zero-size children get no area, and dropping them keeps Squarify's total positive; order
        // stays as in Children, since nothing here sorts it.
        List<FsNode> kids = node.Children.Where(c => c.Size > 0).ToList();
        if (kids.Count == 0)
        {
            return;
        }
        // cells[i] is the rectangle for kids[i].
        Rect[] cells = Squarify(kids, inner);
        for (int i = 0; i < kids.Count; i++)
        {
            DrawNode(dc, kids[i], cells[i], depth + 1);
        }
    }

    private void DrawOverlay()
    {
        using DrawingContext dc = _overlay.RenderOpen();
        // The selection is drawn first and the hover second, so the hover outline sits on top when
        // both mark the same cell.
        if (_selected is not null && FindRect(_selected) is { } sr)
        {
            // A 3 px stroke straddles its edge, so insetting by half its width keeps it inside the
            // cell.
            dc.DrawRectangle(null, SelectPen, Inset(sr, 1.5));
        }
        if (_hover is not null && FindRect(_hover) is { } hr)
        {
            // The wider black stroke under the white one at the same inset leaves a dark rim on
            // both sides of the white line.
            dc.DrawRectangle(null, HoverShadowPen, Inset(hr, 1));
            dc.DrawRectangle(null, HoverPen, Inset(hr, 1));
        }

        // Cells too small to shrink keep their full rectangle.
        static Rect Inset(Rect r, double d) => r.Width > 2 * d && r.Height > 2 * d
            ? new Rect(r.X + d, r.Y + d, r.Width - 2 * d, r.Height - 2 * d)
            : r;
    }

    /// <summary>
    /// Linear scan by reference; null when the node was not drawn in the current layout.
    /// </summary>
    private Rect? FindRect(FsNode n)
    {
        foreach ((Rect r, FsNode node) in _hits)
        {
            if (ReferenceEquals(node, n))
            {
                return r;
            }
        }
        return null;
    }

    /// <summary>
    /// One line, ellipsis-trimmed to maxWidth; the Math.Max guards against zero or negative widths
    /// from narrow cells.
    /// </summary>
    private FormattedText Text(string s, double size, Brush brush, double maxWidth, bool bold = false) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, bold ? FaceBold : Face, size, brush, _dpi)
        {
            MaxTextWidth = Math.Max(1, maxWidth),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
        };

    /// <summary>Pure squarified treemap layout (Bruls/Huijing/van Wijk): lays the children in a tight row keeping aspect ratios near 1.</summary>
    private static Rect[] Squarify(IReadOnlyList<FsNode> items, Rect area)
    {
        Rect[] rects = new Rect[items.Count];
        double total = 0;
        foreach (FsNode it in items)
        {
            total += it.Size;
        }
        // Converts sizes into area units: a 100x50 area with sizes 3 and 2 gives a scale of 1000,
        // so the areas are 3000 and 2000.
        double scale = (area.Width * area.Height) / total;
        double[] sized = new double[items.Count];
        for (int i = 0; i < sized.Length; i++)
        {
            sized[i] = items[i].Size * scale;
        }

        // The still-unfilled part of the area, shrinking by one strip per outer pass.
        Rect rest = area;
        int start = 0;
        while (start < sized.Length)
        {
            double w = Math.Min(rest.Width, rest.Height);
            // When nothing is left, the remaining items get Rect.Empty, whose width DrawNode
            // rejects.
            if (w <= 0)
            {
                for (int i = start; i < sized.Length; i++)
                {
                    rects[i] = Rect.Empty;
                }
                break;
            }
            int end = start;
            double sum = 0;
            double worst = double.MaxValue;
            // Adds items while the worst ratio does not grow; the first item of a strip is always
            // taken.
            while (end < sized.Length)
            {
                double s = sum + sized[end];
                double ratio = Worst(sized[start], sized[end], s, w);
                if (end > start && ratio > worst)
                {
                    break;
                }
                sum = s;
                worst = ratio;
                end++;
            }
            // Wider than tall: the strip becomes a column on the left with items stacked downward.
            // In the 100x50 example the ratio for 3000 alone is 1.2, and adding 2000 gives 5, so
            // 3000 gets a 60x50 column and 2000 then fills the remaining 40x50.
            if (rest.Width >= rest.Height)
            {
                // The Math.Min keeps rounding from pushing the strip past the remaining width.
                double strip = Math.Min(rest.Width, sum / rest.Height);
                double y = rest.Y;
                for (int i = start; i < end; i++)
                {
                    double h = sized[i] / strip;
                    rects[i] = new Rect(rest.X, y, strip, Math.Max(0, h));
                    y += h;
                }
                rest = new Rect(rest.X + strip, rest.Y, Math.Max(0, rest.Width - strip), rest.Height);
            }
            else
            {
                // Taller than wide: the strip becomes a row along the top with items placed left
                // to right.
                double strip = Math.Min(rest.Height, sum / rest.Width);
                double x = rest.X;
                for (int i = start; i < end; i++)
                {
                    double wd = sized[i] / strip;
                    rects[i] = new Rect(x, rest.Y, Math.Max(0, wd), strip);
                    x += wd;
                }
                rest = new Rect(rest.X, rest.Y + strip, rest.Width, Math.Max(0, rest.Height - strip));
            }
            start = end;
        }
        return rects;
    }

    /// <summary>Worst (longest:shortest) aspect ratio of a candidate strip if <paramref name="max"/> and <paramref name="min"/> (the first and the newest child) sit in it.</summary>
    private static double Worst(double max, double min, double sum, double side)
    {
        // A zero area ends a strip before that item, unless it is the strip's first item.
        if (min <= 0)
        {
            return double.MaxValue;
        }
        double sq = side * side;
        double s2 = sum * sum;
        // In a strip of length side holding area sum, this is the larger of the first item's
        // length-to-thickness ratio and the newest item's inverse ratio.
        return Math.Max(sq * max / s2, s2 / (sq * min));
    }

    private FsNode? HitNode(Point p)
    {
        // Scanning from the end finds the deepest cell under the point first, because descendants
        // follow their ancestors in _hits.
        for (int i = _hits.Count - 1; i >= 0; i--)
        {
            if (_hits[i].rect.Contains(p))
            {
                return _hits[i].node;
            }
        }
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        FsNode? n = HitNode(e.GetPosition(this));
        // Moving within the same cell does nothing, so the overlay and HoverChanged change only
        // when the hovered node changes.
        if (ReferenceEquals(n, _hover))
        {
            return;
        }
        _hover = n;
        DrawOverlay();
        HoverChanged?.Invoke(this, n);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = null;
        DrawOverlay();
        HoverChanged?.Invoke(this, null);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Focus();
        FsNode? n = HitNode(e.GetPosition(this));
        if (n is null)
        {
            return;
        }
        // The first click of a double-click has already selected the node at ClickCount 1.
        if (e.ClickCount == 2)
        {
            // A file zooms to its parent; nothing is raised when the target is the root already on
            // display, e.g. a file directly under the root.
            FsNode? target = n.IsDirectory ? n : n.Parent;
            if (target is not null && !ReferenceEquals(target, _root))
            {
                NodeActivated?.Invoke(this, target);
            }
        }
        else
        {
            // Going through the setter repaints the outline before listeners hear of the
            // selection.
            Selected = n;
            NodeSelected?.Invoke(this, n);
        }
        // Marked handled only when a node was hit.
        e.Handled = true;
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonUp(e);
        FsNode? n = HitNode(e.GetPosition(this));
        if (n is null)
        {
            return;
        }
        // The node is selected and NodeSelected raised before the context request, so the host
        // sees the selection first.
        Selected = n;
        NodeSelected?.Invoke(this, n);
        NodeContextRequested?.Invoke(this, n);
        e.Handled = true;
    }

    private static Brush Cushion(Color c)
    {
        // Diagonal gradient from a lighter top-left (x1.18) to a darker bottom-right (x0.78).
        LinearGradientBrush b = new(Shade(c, 1.18), Shade(c, 0.78), new Point(0, 0), new Point(1, 1));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Channels are clamped before the byte cast, so 240 x 1.18 = 283.2 becomes 255; FromRgb makes
    /// the result opaque.
    /// </summary>
    private static Color Shade(Color c, double f) => Color.FromRgb(
        (byte)Math.Clamp(c.R * f, 0, 255),
        (byte)Math.Clamp(c.G * f, 0, 255),
        (byte)Math.Clamp(c.B * f, 0, 255));

    /// <summary>
    /// Freezes and returns the same instance so it can be used inline in field initializers.
    /// </summary>
    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }
}
