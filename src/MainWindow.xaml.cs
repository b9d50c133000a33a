/*
 * Coordinates one drive or folder scan and every view built from it. A scan produces a ScanResult
 * whose FsNode tree feeds the treemap, breadcrumb, folder tree, largest-files and file-type
 * tables, the duplicate search and the recommendations. Recycling or cleaning detaches nodes from
 * that shared tree, and RefreshAfterChange then redraws the views that depend on it. Long jobs are
 * tracked by fields: _cts covers a drive scan or duplicate search (only one at a time), while the
 * security check and Defender scan have their own markers, and all of them share one BusyBar. The
 * Games, Startup and Threats tabs load the first time they are selected. Background work is
 * awaited from UI handlers, so every result is written to controls on the UI thread.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DriveSpacer.Models;
using DriveSpacer.Services;
using DriveSpacer.Util;
using Microsoft.Win32;

namespace DriveSpacer;

/// <summary>
/// The main window: drive overview, treemap, folder tree, file types, recommendations, large files,
/// duplicates, games, startup programs, optimize tools, the security check and Microsoft Defender threats.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>The most rows drawn for the largest-files table; more than this and scrolling becomes useless.</summary>
    private const int LargeFileRows = 1000;
    /// <summary>The most groups drawn for duplicates.</summary>
    private const int MaxDuplicateGroups = 500;
    /// <summary>The most extensions drawn in the file-types table.</summary>
    private const int MaxFileTypeRows = 500;

    /// <summary>
    /// Set only while a drive scan runs, so the progress timer can read its live counters;
    /// ScanAsync's finally clears it again.
    /// </summary>
    private Scanner? _scanner;
    /// <summary>
    /// Plays the same role for the duplicate search: it is non-null only inside FindDups_Click and
    /// is read by UpdateProgress.
    /// </summary>
    private DuplicateFinder? _dupFinder;
    /// <summary>
    /// Ticks five times a second between SetBusy(true) and SetBusy(false), refreshing the status
    /// line from whichever of the two workers above is set.
    /// </summary>
    private readonly DispatcherTimer _progressTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Cancellation source shared by the drive scan and the duplicate search. A non-null value also
    /// marks the job as running: both jobs return at once if it is set, so they never overlap, and
    /// Cancel_Click stops whichever one holds it.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Holds the last scan that finished successfully; a cancelled or failed scan leaves the
    /// previous result in place. It stays null until the first success, and the recommendation
    /// analysis and duplicate search both test for that.
    /// </summary>
    private ScanResult? _scan;
    private FsNode? _current;            // node currently zoomed into
    /// <summary>
    /// _analyzing is true while AnalyzeAsync runs. _analyzeAgain asks the running analysis to loop
    /// one more time, so a second analysis is never started alongside it.
    /// </summary>
    private bool _analyzing;
    private bool _analyzeAgain;
    /// <summary>
    /// The *Loaded flags record a finished lazy load, so switching tabs doesn't reload. The
    /// *Loading flags stop two overlapping loads when a tab switch and a Refresh click arrive
    /// together.
    /// </summary>
    private bool _gamesLoaded;
    private bool _startupLoaded;
    private bool _gamesLoading;
    private bool _startupLoading;
    /// <summary>
    /// True during RunSecurityCheckAsync. It blocks a second check and counts toward AnyJobRunning.
    /// </summary>
    private bool _securityRunning;
    /// <summary>
    /// Set once LoadThreatsAsync gets through a load attempt, so the Threats tab doesn't reload by
    /// itself on every visit.
    /// </summary>
    private bool _threatsLoaded;
    private bool _threatsLoading;
    /// <summary>
    /// Non-null only while a Defender scan runs. It marks that scan as running and is the source
    /// the Threats tab's cancel button cancels.
    /// </summary>
    private CancellationTokenSource? _defenderScanCts;
    /// <summary>
    /// Latest Defender status read by LoadThreatsAsync. Null means it has never been read, and
    /// RunDefenderScanAsync uses that to decide whether to load it first.
    /// </summary>
    private DefenderStatus? _defender;
    /// <summary>BusyBar is shared by the drive scan, duplicate search, security check and Defender scan.</summary>
    private bool AnyJobRunning => _cts is not null || _securityRunning || _defenderScanCts is not null;
    /// <summary>
    /// Bound once in the constructor. The code clears and refills these collections rather than
    /// replacing them, so the grids keep the same ItemsSource and update through collection-change
    /// notifications.
    /// </summary>
    private readonly ObservableCollection<Recommendation> _recs = new();
    private readonly ObservableCollection<FileRow> _largeFiles = new();
    private readonly ObservableCollection<DuplicateGroup> _dups = new();

    public MainWindow()
    {
        InitializeComponent();
        RecGrid.ItemsSource = _recs;
        LargeGrid.ItemsSource = _largeFiles;
        DupList.ItemsSource = _dups;

        // Hovering shows the node under the pointer, or the view summary when the pointer leaves
        // every node (a null node). A click pins that node's description, a double-click zooms by
        // re-rooting the map, and a right-click opens the same menu the folder tree uses.
        Treemap.HoverChanged += (_, n) => InfoText.Text = n is null ? DefaultInfo() : Describe(n);
        Treemap.NodeSelected += (_, n) => InfoText.Text = Describe(n);
        Treemap.NodeActivated += (_, n) => NavigateTo(n);
        Treemap.NodeContextRequested += (_, n) => ShowNodeMenu(n, Treemap);
        // The timer itself only starts and stops in SetBusy; this handler just decides what text
        // to show.
        _progressTimer.Tick += (_, _) => UpdateProgress();
        // Attached in code rather than in markup. The handler has to filter out SelectionChanged
        // events that bubble up from grids inside the tabs.
        Tabs.SelectionChanged += Tabs_SelectionChanged;
        // Startup work waits for Loaded because the native window handle read there exists only
        // once the window has been created.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The Recycle Bin shell calls get this window as their owner, so any prompt they show is attached to it.
        Cleaner.OwnerHwnd = new WindowInteropHelper(this).Handle;

        // An elevated process doesn't need the restart button, and the title suffix marks that
        // protected folders are included in scans.
        if (Shell.IsAdmin)
        {
            AdminButton.Visibility = Visibility.Collapsed;
            Title += " (Administrator)";
        }

        Legend.ItemsSource = FileCategories.Legend;
        // Drives load first so the summary bar fills. The tool list reads the Recycle Bin and
        // hiberfil.sys sizes. The analysis then starts with _scan still null and is not awaited,
        // so the window stays responsive; each later scan reruns it.
        LoadDrives();
        LoadTools();
        _ = AnalyzeAsync();
    }

    // ---- Drives --------------------------------------------------------------------------

    private void LoadDrives()
    {
        // Lists only drives that are ready and fixed or removable. Network and optical drives are
        // skipped, as is a removable slot with no media, since it reports not ready.
        List<DriveItem> drives = DriveInfo.GetDrives()
            .Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable)
            .Select(d => new DriveItem(d))
            .ToList();
        // Keeps the user's current choice across reloads. On the first call nothing is selected,
        // so the root of the system directory is used instead, e.g. "C:\" from
        // "C:\Windows\system32". The name is matched without regard to case. If that drive is no
        // longer listed, the first drive is picked, or none when the list is empty.
        string? previous = (DriveCombo.SelectedItem as DriveItem)?.Name ?? Path.GetPathRoot(Environment.SystemDirectory);
        DriveCombo.ItemsSource = drives;
        DriveCombo.SelectedItem = drives.FirstOrDefault(d => string.Equals(d.Name, previous, StringComparison.OrdinalIgnoreCase))
            ?? drives.FirstOrDefault();
    }

    private void DriveCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshDriveSummary();

    /// <summary>
    /// Reads fresh figures from DriveInfo on every call, which is why the cleanup and Recycle Bin
    /// paths call it again afterwards to show the space actually freed.
    /// </summary>
    private void RefreshDriveSummary()
    {
        if (DriveCombo.SelectedItem is not DriveItem d) return;
        try
        {
            DriveInfo info = new(d.Name);
            // Used space is total minus the space available to this user. Example: 500 GB total
            // with 40 GB available gives 460 GB used, a bar at 92 and freePct 8, which picks
            // IndianRed; 90 GB free (18%) picks DarkOrange; 20% or more uses the accent brush. The
            // zero-size checks keep both percentages at 0 instead of dividing by zero.
            long used = info.TotalSize - info.AvailableFreeSpace;
            DriveUsageBar.Value = info.TotalSize > 0 ? 100.0 * used / info.TotalSize : 0;
            double freePct = info.TotalSize > 0 ? 100.0 * info.AvailableFreeSpace / info.TotalSize : 0;
            DriveSummaryText.Text =
                $"{d.Name.TrimEnd('\\')}  {d.Label}:  {Fmt.Bytes(used)} used  ·  {Fmt.Bytes(info.AvailableFreeSpace)} free ({freePct:0}%)  ·  {Fmt.Bytes(info.TotalSize)} total";
            DriveUsageBar.Foreground = freePct < 10 ? Brushes.IndianRed
                : freePct < 20 ? Brushes.DarkOrange
                : (Brush)FindResource("AccentBrush");
        }
        catch
        {
            // A drive removed or no longer ready since the list was built makes DriveInfo throw.
            // The combo item's own display text is shown instead of figures.
            DriveSummaryText.Text = d.Display;
        }
    }

    private void Admin_Click(object sender, RoutedEventArgs e)
    {
        // Only a true result from RestartAsAdmin shuts this instance down; a false result leaves
        // the window running as before.
        if (Shell.RestartAsAdmin()) Application.Current.Shutdown();
    }

    // ---- Scan ------------------------------------------------------------------------------

    private async void ScanDrive_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no drive is selected, for example when no fixed or removable drive
        // is ready.
        if (DriveCombo.SelectedItem is DriveItem d) await ScanAsync(d.Name);
    }

    private async void ScanFolder_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new() { Title = "Choose a folder to scan" };
        // ShowDialog returns a nullable bool, and only an explicit true starts a scan.
        if (dialog.ShowDialog(this) == true) await ScanAsync(dialog.FolderName);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    /// <summary>
    /// Runs one scan and then, on the UI thread, pushes the result into every scan-based view
    /// before re-running the recommendation analysis.
    /// </summary>
    private async Task ScanAsync(string path)
    {
        // A drive scan or duplicate search already holds _cts, so this request is dropped rather
        // than queued.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        // A new Scanner for each run, stored in the field so UpdateProgress can poll its counters
        // while the await is pending.
        _scanner = new Scanner();
        SetBusy(true);
        try
        {
            ScanResult result = await _scanner.ScanAsync(path, _cts.Token);
            // _scan is replaced only on success, so a cancelled or failed scan keeps the previous
            // tree and all of its views.
            _scan = result;
            ShowScan(result);
            StatusText.Text =
                $"Scanned {result.Files:N0} files in {result.Dirs:N0} folders ({Fmt.Bytes(result.Root.Size)}) in {result.Elapsed.TotalSeconds:0.0}s."
                + (Shell.IsAdmin ? "" : "  Some protected system folders were skipped — restart as admin to include them.");
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Scan cancelled.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Scan failed: " + ex.Message;
        }
        finally
        {
            // Runs for every outcome. The scanner is dropped and SetBusy(false) stops the timer,
            // and _cts is disposed and nulled so the next scan or duplicate search can start.
            _scanner = null;
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
        }
        // Runs outside the finally, after the busy state is cleared. It fires whenever any scan
        // result exists, including an earlier one kept after this scan was cancelled or failed.
        if (_scan is not null) await AnalyzeAsync();
    }

    private void SetBusy(bool busy)
    {
        // Disables every control that could start a second scan or duplicate search while _cts is
        // held.
        ScanButton.IsEnabled = ScanFolderButton.IsEnabled = DriveCombo.IsEnabled = FindDupsButton.IsEnabled = !busy;
        CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // BusyBar is shared: a security check or Defender scan still running keeps it visible.
        BusyBar.Visibility = busy || AnyJobRunning ? Visibility.Visible : Visibility.Collapsed;
        // The progress timer runs only for the scan and duplicate search, the two jobs
        // UpdateProgress can report on.
        if (busy) _progressTimer.Start(); else _progressTimer.Stop();
    }

    /// <summary>
    /// Called by the timer. A running scan takes priority in the status line; when neither worker
    /// is set, the status text is left as it was.
    /// </summary>
    private void UpdateProgress()
    {
        Scanner? s = _scanner;
        if (s is not null)
        {
            StatusText.Text = $"Scanning…  {s.FilesScanned:N0} files  ·  {Fmt.Bytes(s.BytesScanned)}  ·  {s.CurrentPath}";
            return;
        }
        DuplicateFinder? f = _dupFinder;
        if (f is not null)
            StatusText.Text = $"Comparing file contents…  {f.Done:N0} of {f.Total:N0} same-size groups checked";
    }

    /// <summary>
    /// Every view is rebuilt from the new tree. Duplicate groups from a previous search point into
    /// the old tree, so they are cleared rather than kept, and the first tab is brought forward.
    /// </summary>
    private void ShowScan(ScanResult result)
    {
        RebuildTree();
        NavigateTo(result.Root);
        LoadLargeFiles();
        LoadFileTypes(result);
        _dups.Clear();
        Tabs.SelectedIndex = 0;
    }

    private void RebuildTree()
    {
        if (_scan is null) return;
        // Creating a new root NodeVM each call discards the old tree's expansion and selection
        // state. Only the root starts expanded.
        FolderTree.ItemsSource = new[] { new NodeVM(_scan.Root) { IsExpanded = true } };
    }

    // ---- Navigation --------------------------------------------------------------------------

    private void NavigateTo(FsNode node)
    {
        // The zoom routine shared by the map, folder tree, breadcrumb, Up button, context menu and
        // post-cleanup refresh. It re-roots the treemap and rebuilds the breadcrumb from scratch
        // on every call.
        _current = node;
        Treemap.Root = node;
        UpButton.IsEnabled = node.Parent is not null;
        InfoText.Text = DefaultInfo();

        Breadcrumb.Children.Clear();
        // The ancestors are reversed and the node appended. Because RefreshAfterChange treats the
        // last ancestor as the topmost, the crumbs run from the scan root down to the node, e.g.
        // "C:" › "Users" › "Public".
        List<FsNode> path = node.Ancestors().Reverse().Append(node).ToList();
        for (int i = 0; i < path.Count; i++)
        {
            FsNode n = path[i];
            // A separator goes before every crumb except the first.
            if (i > 0)
                Breadcrumb.Children.Add(new TextBlock
                    { Text = "›", Margin = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray });
            // The root's trailing backslash is trimmed, so "C:\" shows as "C:". The crumb for the
            // node being shown is semibold.
            Button b = new()
            {
                Content = n.Parent is null ? n.Name.TrimEnd('\\') : n.Name,
                Style = (Style)FindResource("CrumbButton"),
                FontWeight = n == node ? FontWeights.SemiBold : FontWeights.Normal,
            };
            // n is declared inside the loop body, so each click handler captures its own node
            // rather than the last one.
            b.Click += (_, _) => NavigateTo(n);
            Breadcrumb.Children.Add(b);
        }
        // The trailer repeats the view's total size and file count after the crumbs.
        Breadcrumb.Children.Add(new TextBlock
        {
            Text = $"  {Fmt.Bytes(node.Size)} · {node.FileCount:N0} files",
            Foreground = (Brush)FindResource("SubTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
    }

    private void Up_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing at the scan root; NavigateTo also disables the button there.
        if (_current?.Parent is not null) NavigateTo(_current.Parent);
    }

    private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // The pattern test skips any value that isn't a NodeVM, including the null the tree
        // reports when nothing is selected.
        if (e.NewValue is not NodeVM vm) return;
        FsNode node = vm.Node;
        // A file can't be a map root, so selecting a file zooms to its parent folder and
        // highlights the file there. Selecting a folder zooms to it and clears the highlight.
        FsNode diveTo = node.IsDirectory ? node : node.Parent!;
        if (diveTo is not null && diveTo != _current) NavigateTo(diveTo);
        Treemap.Selected = node.IsDirectory ? null : node;
        InfoText.Text = Describe(node);
    }

    private void FolderTree_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource is the visual element under the pointer, and its DataContext is the row's
        // NodeVM. Marking the event handled stops it bubbling further.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is NodeVM vm)
        {
            ShowNodeMenu(vm.Node, FolderTree);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Shown when nothing is hovered. It describes the current view, or gives usage hints before
    /// the first scan.
    /// </summary>
    private string DefaultInfo() => _current is null
        ? "Hover to inspect · click to select · double-click a folder to zoom in · right-click for actions"
        : _current.FullPath + " — " + Fmt.Bytes(_current.Size) + "   ·   double-click a folder to zoom in, right-click for actions";

    /// <summary>
    /// Example: a 2 GB folder inside an 8 GB view adds "(25.0% of this view)". The percentage is
    /// left out for the view itself and when the view's size is zero. SmallFiles nodes add their
    /// name in brackets, files omit the file count, and a default LastWriteUtc drops the date.
    /// </summary>
    private string Describe(FsNode n)
    {
        string extra = n.Kind == NodeKind.SmallFiles ? "  [" + n.Name + "]" : "";
        string s = n.FullPath + extra + "  —  " + Fmt.Bytes(n.Size);
        if (_current is not null && _current.Size > 0 && n != _current)
            s += $" ({100.0 * n.Size / _current.Size:0.0}% of this view)";
        if (n.Kind != NodeKind.File) s += $"  ·  {n.FileCount:N0} files";
        if (n.LastWriteUtc != default) s += "  ·  modified " + Fmt.Date(n.LastWriteUtc);
        return s;
    }

    /// <summary>
    /// The menu is built for each request, so its entries depend on the node. Zoom appears only for
    /// folders other than the current view, the Defender scan only for nodes that aren't
    /// SmallFiles, and recycling also requires a parent, so the scan root can't be recycled.
    /// </summary>
    private void ShowNodeMenu(FsNode n, FrameworkElement target)
    {
        ContextMenu menu = new() { PlacementTarget = target };
        if (n.IsDirectory && n != _current)
            menu.Items.Add(Item("Zoom into folder", () => NavigateTo(n)));
        menu.Items.Add(Item("Show in Explorer", () => Shell.Reveal(n.FullPath)));
        // Clipboard access can throw when another process holds the clipboard open; the exception
        // is swallowed so a failed copy does nothing.
        menu.Items.Add(Item("Copy path", () => { try { Clipboard.SetText(n.FullPath); } catch { } }));
        if (n.Kind != NodeKind.SmallFiles)
            menu.Items.Add(Item("Scan with Microsoft Defender", () =>
            {
                // Switches to the Threats tab first so the running scan's progress line is in
                // view; the scan task is started without being awaited.
                Tabs.SelectedItem = ThreatsTab;
                _ = RunDefenderScanAsync(ScanKind.Custom, n.FullPath);
            }));
        if (n.Kind != NodeKind.SmallFiles && n.Parent is not null)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("Move to Recycle Bin…", () => _ = RecycleNodesAsync(new[] { n })));
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Wraps an action in a MenuItem whose Click runs it, keeping each menu entry to one line.
    /// </summary>
    private static MenuItem Item(string header, Action action)
    {
        MenuItem m = new() { Header = header };
        m.Click += (_, _) => action();
        return m;
    }

    // ---- Cleanup --------------------------------------------------------------------------

    /// <summary>
    /// Confirms, then moves the given nodes to the Recycle Bin. They are never hard-deleted from
    /// this screen. Only items that actually leave the disk are removed from the tree: something a
    /// permission error left behind stays in place.
    /// </summary>
    private async Task<HashSet<FsNode>> RecycleNodesAsync(IReadOnlyCollection<FsNode> nodes)
    {
        // Filled only with nodes confirmed gone from disk. Callers such as the duplicate view use
        // it to decide what to drop, so an early return hands back an empty set.
        HashSet<FsNode> done = new();
        // SmallFiles nodes and the scan root are dropped without comment. Each remaining node's
        // FullPath is captured once and reused for the checks, the recycle call and the existence
        // test afterwards.
        List<(FsNode Node, string Path)> items = nodes.Where(n => n.Kind != NodeKind.SmallFiles && n.Parent is not null)
                        .Select(n => (Node: n, Path: n.FullPath)).ToList();
        // Items under system locations are split off. Except works as a set, so a node passed in
        // twice also collapses into one entry.
        List<(FsNode Node, string Path)> system = items.Where(i => Exclusions.IsSystem(i.Path)).ToList();
        items = items.Except(system).ToList();
        // When nothing is left, the message says whether only system items were chosen or nothing
        // usable at all.
        if (items.Count == 0)
        {
            MessageBox.Show(this,
                system.Count > 0
                    ? "These items are inside Windows, Program Files or ProgramData. Removing them can break Windows or apps — use the Recommendations or Optimize tabs (Disk Cleanup, uninstalling apps) instead."
                    : "Nothing to move.",
                "Drive Spacer", MessageBoxButton.OK, MessageBoxImage.Information);
            return done;
        }
        // Example: two files of 300 MB and 700 MB give "Move 2 items (1 GB) to the Recycle Bin?";
        // a single item instead shows its path and size.
        long total = items.Sum(i => i.Node.Size);
        string msg = items.Count == 1
            ? $"Move this to the Recycle Bin?\n\n{items[0].Path}\n({Fmt.Bytes(total)})"
            : $"Move {items.Count:N0} items ({Fmt.Bytes(total)}) to the Recycle Bin?";
        if (items.Any(i => Exclusions.IsAppData(i.Path)))
            msg += "\n\nSome items are inside AppData (application data). Make sure the app that owns them is no longer needed.";
        if (system.Count > 0) msg += $"\n\n{system.Count} system item(s) will be skipped.";
        // Any answer other than Yes, including closing the box, returns the empty set and leaves
        // the tree untouched.
        if (MessageBox.Show(this, msg, "Drive Spacer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return done;

        StatusText.Text = "Moving to the Recycle Bin…";
        // The recycle runs on a thread-pool thread so the window keeps painting. Only paths and
        // sizes are passed to it, no UI objects.
        CleanOutcome outcome = await Task.Run(() =>
            Cleaner.Recycle(items.Select(i => (i.Path, i.Node.Size)).ToList()));

        // Only items that are actually gone get removed from the tree, so a file held open by a
        // running app stays (with an accurate size).
        foreach ((FsNode node, string path) in items)
        {
            // A path that still exists as either a file or a directory keeps its node.
            if (File.Exists(path) || Directory.Exists(path)) continue;
            node.Detach();
            done.Add(node);
        }
        // The views are refreshed only when the tree changed. The status line shows the outcome
        // either way.
        if (done.Count > 0) RefreshAfterChange();
        StatusText.Text = outcome.Summary + ". Empty the Recycle Bin to actually free the space.";
        return done;
    }

    /// <summary>Re-roots the map at the nearest kept ancestor and refreshes every dependent view.</summary>
    private void RefreshAfterChange()
    {
        // Nothing to refresh before the first successful scan.
        if (_scan is null) return;
        // If the zoomed-in node is no longer attached to the scan, fall back to the whole scan.
        bool scanWideView = _current is not null
            && (_current == _scan.Root || _current.Ancestors().LastOrDefault() == _scan.Root);
        // The view is kept when _current is the root itself or its topmost ancestor is still the
        // scan root; otherwise the map returns to the root. NavigateTo runs even when the view is
        // kept, so the map and breadcrumb redraw with the reduced sizes.
        NavigateTo(scanWideView ? _current! : _scan.Root);

        // The folder tree, largest-files table, drive bar and recommendation totals are redrawn;
        // the file-types table is not rebuilt here.
        RebuildTree();
        LoadLargeFiles();
        RefreshDriveSummary();
        UpdateRecSummary();
    }

    private void LoadLargeFiles()
    {
        // The grid is cleared before the null check, so with no scan it ends up empty.
        _largeFiles.Clear();
        if (_scan is null) return;
        // Sorts every file in the tree by size and keeps the largest LargeFileRows. The summary's
        // total covers only those shown rows.
        List<FsNode> top = new(_scan.Root.EnumerateFiles().OrderByDescending(f => f.Size).Take(LargeFileRows));
        foreach (FsNode f in top) _largeFiles.Add(new FileRow(f));
        LargeSummary.Text = top.Count == 0
            ? "No files of 1 MB or more found."
            : $"Top {top.Count:N0} files — together {Fmt.Bytes(top.Sum(f => f.Size))}. Double-click to show in Explorer.";
    }

    private void LargeGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Does nothing when no row is selected; the Reveal button below uses the same rule.
        if (LargeGrid.SelectedItem is FileRow f) Shell.Reveal(f.Path);
    }

    private void RevealLarge_Click(object sender, RoutedEventArgs e)
    {
        if (LargeGrid.SelectedItem is FileRow f) Shell.Reveal(f.Path);
    }

    private async void RecycleLarge_Click(object sender, RoutedEventArgs e)
    {
        // The grid allows several rows to be selected. Each row maps back to its tree node, so
        // recycling detaches the right nodes.
        List<FsNode> nodes = LargeGrid.SelectedItems.OfType<FileRow>().Select(r => r.Node).ToList();
        if (nodes.Count == 0) { StatusText.Text = "Select one or more files first."; return; }
        await RecycleNodesAsync(nodes);
    }

    private void LoadFileTypes(ScanResult result)
    {
        // Math.Max keeps the divisor at least one, so an empty scan shows 0% instead of NaN.
        // Example: a 30 GB extension in a 120 GB total shows 25.0.
        double total = Math.Max(1L, result.Extensions.Sum(x => x.Bytes));
        // The table takes only the first MaxFileTypeRows extensions in the order ScanResult gives
        // them.
        ExtGrid.ItemsSource = result.Extensions.Take(MaxFileTypeRows).Select(x =>
        {
            FileCategory cat = FileCategories.OfExtension(x.Extension);
            return new ExtRow(x.Extension, FileCategories.NameOf(cat), FileCategories.BrushOf(cat), x.Bytes, x.Count, 100.0 * x.Bytes / total);
        }).ToList();
        // Categories group every extension, not just the rows in the table, so their totals
        // include extensions past the table's cut-off. Each category is then sorted by bytes,
        // largest first.
        CatList.ItemsSource = result.Extensions.GroupBy(x => FileCategories.OfExtension(x.Extension))
            .Select(g => new CatRow(FileCategories.NameOf(g.Key), FileCategories.BrushOf(g.Key),
                g.Sum(x => x.Bytes), g.Sum(x => x.Count), 100.0 * g.Sum(x => x.Bytes) / total))
            .OrderByDescending(c => c.Bytes).ToList();
    }

    // =================================================================== Recommendations

    private async void Analyze_Click(object sender, RoutedEventArgs e) => await AnalyzeAsync();

    private async Task AnalyzeAsync()
    {
        // A call during a run only raises the flag and returns at once. A burst of calls therefore
        // collapses into one extra pass, and two Advisor runs never overlap.
        if (_analyzing)
        {
            _analyzeAgain = true;   // the scan changed mid-analysis; rerun once it finishes
            return;
        }
        _analyzing = true;
        AnalyzeButton.IsEnabled = false;
        RecSummary.Text = "Analyzing caches, temp folders and your scan…";
        try
        {
            // Each pass clears the flag first. A request that arrives while this pass is awaiting
            // sets it again and causes exactly one more pass, using whatever _scan holds at that
            // moment.
            do
            {
                _analyzeAgain = false;
                // A new Advisor for each pass. _scan may still be null here (the startup
                // analysis), and no token is passed, so a pass can't be cancelled.
                List<Recommendation> recs = await new Advisor().AnalyzeAsync(_scan, CancellationToken.None);
                _recs.Clear();
                foreach (Recommendation r in recs)
                {
                    // Subscribing lets a ticked checkbox refresh the totals through
                    // Rec_PropertyChanged.
                    r.PropertyChanged += Rec_PropertyChanged;
                    _recs.Add(r);
                }
            } while (_analyzeAgain);
            // The grid's old selection belonged to the previous list, so the detail pane is reset
            // to its placeholder.
            ShowRecDetail(null);
        }
        catch (Exception ex)
        {
            RecSummary.Text = "Analysis failed: " + ex.Message;
        }
        finally
        {
            _analyzing = false;
            AnalyzeButton.IsEnabled = true;
            // UpdateRecSummary runs only after _analyzing is cleared, because it returns early
            // while the flag is set.
            UpdateRecSummary();
        }
    }

    private void Rec_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only IsSelected changes affect the totals. Other changes, such as Status during a
        // cleanup, are ignored.
        if (e.PropertyName is nameof(Recommendation.IsSelected)) UpdateRecSummary();
    }

    /// <summary>Re-totals the recommendations; cheap, and called whenever a selection changes.</summary>
    private void UpdateRecSummary()
    {
        if (_analyzing) return; // AnalyzeAsync's finally rebuilds the totals once — not after every Clear()
        // Example: rows of 2 GB Safe and 5 GB needing review that both count toward savings, plus
        // one that doesn't, show 2 GB safe and "up to" 7 GB. The selected total sums every ticked
        // row with positive Bytes, whether or not it counts toward savings.
        long safe = _recs.Where(r => r.CountsTowardSavings && r.Safety == Safety.Safe).Sum(r => r.Bytes);
        long all = _recs.Where(r => r.CountsTowardSavings).Sum(r => r.Bytes);
        long selected = _recs.Where(r => r.IsSelected && r.Bytes > 0).Sum(r => r.Bytes);
        RecSummary.Text = _recs.Count == 0
            ? "No recommendations right now — your drive looks tidy."
            : $"{_recs.Count} recommendations  ·  {Fmt.Bytes(safe)} safe to clean  ·  up to {Fmt.Bytes(all)} with review  ·  {Fmt.Bytes(selected)} selected"
              + (_scan is null ? "  ·  scan a drive for more" : "");
        // The header figure is blank when nothing reclaimable was found.
        SavingsText.Text = all > 0 ? "Up to " + Fmt.Bytes(all) + " reclaimable" : "";
    }

    private void SelectSafe_Click(object sender, RoutedEventArgs e)
    {
        // Replaces the whole selection. Safe rows with a positive size are ticked and every other
        // row is unticked, including rows the user ticked by hand.
        foreach (Recommendation r in _recs) r.IsSelected = r.Safety == Safety.Safe && r.Bytes > 0;
    }

    private void SelectNone_Click(object sender, RoutedEventArgs e)
    {
        foreach (Recommendation r in _recs) r.IsSelected = false;
    }

    private void RecGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => ShowRecDetail(RecGrid.SelectedItem as Recommendation);

    private void ShowRecDetail(Recommendation? r)
    {
        DetailPanel.Visibility = r is null ? Visibility.Collapsed : Visibility.Visible;
        DetailPlaceholder.Visibility = r is null ? Visibility.Visible : Visibility.Collapsed;
        if (r is null) return;
        DetailTitle.Text = r.Title;
        DetailMeta.Text = $"{r.SizeText}  ·  {r.Safety}  ·  {r.ActionText}";
        DetailDesc.Text = r.Description;
        // Recommendations with no paths get a placeholder line so the list never appears blank.
        DetailPaths.ItemsSource = r.Paths.Count > 0 ? r.Paths : new List<string> { "(Windows Recycle Bin)" };
    }

    private void OpenRecPath_Click(object sender, RoutedEventArgs e)
    {
        if (RecGrid.SelectedItem is not Recommendation r) return;
        // This action has no file path, so the Recycle Bin's shell folder is opened instead.
        if (r.Action == CleanAction.EmptyRecycleBin)
        {
            Shell.Open("shell:RecycleBinFolder", "");
            return;
        }
        // A path picked in the detail list wins, then the recommendation's first path; with
        // neither, nothing happens.
        string? p = DetailPaths.SelectedItem as string ?? r.Paths.FirstOrDefault();
        if (p is not null) Shell.Reveal(p);
    }

    private void DetailPaths_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DetailPaths.SelectedItem is string p) Shell.Reveal(p);
    }

    private async void CleanSelected_Click(object sender, RoutedEventArgs e)
    {
        // Only rows that are both ticked and cleanable are used. Ticked rows that can't be cleaned
        // are skipped without a message as long as at least one cleanable row remains.
        List<Recommendation> chosen = _recs.Where(r => r.IsSelected && r.CanClean).ToList();
        if (chosen.Count == 0)
        {
            MessageBox.Show(this, "Tick the recommendations you want to clean first.", "Drive Spacer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string lines = string.Join("\n", chosen.Select(r => $"•  {r.Title} — {r.SizeText}  ({r.ActionText})"));
        string confirm = $"Clean these {chosen.Count} item(s)?\n\n{lines}\n\n"
                         + "“Delete” actions are permanent. Close browsers and other apps first so their caches can be removed.";
        if (MessageBox.Show(this, confirm, "Drive Spacer — confirm cleanup", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
            != MessageBoxResult.OK) return;

        // freed collects the bytes reported by delete-type actions; treeChanged records whether
        // any node was detached, which decides whether the views are rebuilt.
        long freed = 0;
        bool treeChanged = false;
        // The bar is shown directly because this cleanup isn't one of the jobs AnyJobRunning
        // tracks; the finally hides it only when none of those jobs is running.
        BusyBar.Visibility = Visibility.Visible;
        try
        {
            // Recommendations are cleaned one at a time, each on the thread pool. The loop resumes
            // on the UI thread between them, so each row's Status and the status line update as it
            // goes.
            foreach (Recommendation r in chosen)
            {
                r.Status = "Working…";
                StatusText.Text = "Cleaning: " + r.Title + "…";
                CleanOutcome outcome;
                try
                {
                    outcome = await Task.Run(() => Cleaner.Execute(r, CancellationToken.None));
                }
                catch (Exception ex)
                {
                    // A failure marks only this row and leaves it ticked, and the loop moves on to
                    // the next recommendation.
                    r.Status = "Failed: " + ex.Message;
                    continue;
                }
                r.Status = outcome.Summary;
                // Other action kinds still report their outcome in the row, but their bytes are
                // not added to the total shown as freed permanently.
                if (r.Action is CleanAction.DeleteContents or CleanAction.DeletePaths or CleanAction.EmptyRecycleBin)
                    freed += outcome.Freed;
                r.IsSelected = false; // one click, one pass: the selection is consumed by the clean
                // Only prune what is actually gone: an item that survived its clean (a file held
                // open, for example) keeps its node so the totals never move while the bytes are still present.
                if (r.Nodes is not null)
                    foreach ((string path, FsNode node) in r.Nodes)
                    {
                        // r.Nodes pairs each path the recommendation covers with its tree node,
                        // and only paths that no longer exist are detached.
                        if (File.Exists(path) || Directory.Exists(path)) continue;
                        node.Detach();
                        treeChanged = true;
                    }
            }
        }
        finally
        {
            if (!AnyJobRunning) BusyBar.Visibility = Visibility.Collapsed;
        }
        // The tree views are rebuilt only if something was detached. The drive bar and
        // recommendation totals always refresh.
        if (treeChanged) RefreshAfterChange();
        RefreshDriveSummary();
        UpdateRecSummary();
        StatusText.Text = $"Cleanup finished — {Fmt.Bytes(freed)} freed permanently. See the Result column for details; press Re-analyze to refresh the list.";
    }

    // ==================================================================== Duplicates

    private async void FindDups_Click(object sender, RoutedEventArgs e)
    {
        // Duplicates are found from the scan tree, so without a scan there is nothing to compare.
        if (_scan is null)
        {
            MessageBox.Show(this, "Scan a drive or folder first.", "Drive Spacer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Shares _cts with the drive scan, so this click is ignored while either job runs; SetBusy
        // also disables the button meanwhile.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        _dupFinder = new DuplicateFinder();
        SetBusy(true);
        DupSummary.Text = "Comparing files…";
        try
        {
            // The finder works on the scan tree's root; the await resumes on the UI thread to fill
            // the list.
            List<DuplicateGroup> found = await _dupFinder.FindAsync(_scan.Root, _cts.Token);
            _dups.Clear();
            // Only the first MaxDuplicateGroups groups in the finder's order are shown, but the
            // wasted total covers every group found. Example: 800 groups give 500 rows and the
            // note "showing the top 500".
            foreach (DuplicateGroup g in found.Take(MaxDuplicateGroups)) _dups.Add(g);
            long wasted = found.Sum(g => g.Wasted);
            DupSummary.Text = found.Count == 0
                ? "No duplicate files found."
                : $"{found.Count:N0} sets of identical files  ·  {Fmt.Bytes(wasted)} reclaimable by keeping one copy of each"
                  + (found.Count > MaxDuplicateGroups ? $"  ·  showing the top {MaxDuplicateGroups}" : "");
            StatusText.Text = "Duplicate search finished.";
        }
        catch (OperationCanceledException)
        {
            DupSummary.Text = "Duplicate search cancelled.";
            StatusText.Text = "Cancelled.";
        }
        catch (Exception ex)
        {
            DupSummary.Text = "Duplicate search failed: " + ex.Message;
        }
        finally
        {
            _dupFinder = null;
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    /// <summary>Keep the most recently modified copy in each set; tick the rest.</summary>
    private void AutoSelectDups_Click(object sender, RoutedEventArgs e)
    {
        foreach (DuplicateGroup g in _dups)
        {
            // MaxBy keeps the first copy with the newest Modified, so when copies share a
            // timestamp the earliest-listed one is kept and the rest are ticked. Every group is
            // processed, replacing any manual ticks.
            DupFile keep = g.Files.MaxBy(f => f.Modified)!;
            foreach (DupFile f in g.Files) f.IsSelected = f != keep;
        }
    }

    private void RevealDup_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the DupFile of its row.
        if ((sender as FrameworkElement)?.Tag is DupFile f) Shell.Reveal(f.Path);
    }

    private async void RecycleDups_Click(object sender, RoutedEventArgs e)
    {
        // A set with every copy ticked would lose the file completely, so the whole action is
        // refused until each set has at least one copy unticked.
        if (_dups.Any(g => g.Files.All(f => f.IsSelected)))
        {
            MessageBox.Show(this,
                $"{_dups.Count(g => g.Files.All(f => f.IsSelected))} set(s) have every copy selected. Leave at least one copy unticked in each set so you keep the file.",
                "Drive Spacer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        List<DupFile> selected = _dups.SelectMany(g => g.Files).Where(f => f.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusText.Text = "Tick the copies you want to remove (or use “Select all but newest”).";
            return;
        }
        // System items may be skipped or the user may decline, so only the returned set says which
        // nodes actually left the disk.
        HashSet<FsNode> removed = await RecycleNodesAsync(selected.Select(f => f.Node).ToList());

        // Keep only the copies that are actually gone; a duplicate that survived keeps its group
        // and its wasted-space figure.
        foreach (DuplicateGroup g in _dups.ToList())
        {
            // _dups is walked through a copy because groups are removed inside the loop; each
            // group's files are copied the same way. A group with fewer than two files left is no
            // longer a duplicate set and is dropped; the rest recompute through Refresh.
            foreach (DupFile f in g.Files.Where(f => removed.Contains(f.Node)).ToList())
                g.Files.Remove(f);
            if (g.Files.Count < 2) _dups.Remove(g);
            else g.Refresh();
        }
    }

    // ====================================================================== Optimize

    private void LoadTools()
    {
        // Takes the first two characters of the system root, e.g. "C:" from "C:\". The "C:\"
        // fallback applies only when GetPathRoot returns null.
        string sysDrive = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\")[..2];
        (long binBytes, long binItems) = Cleaner.RecycleBinInfo();
        // The hiberfil.sys size is read through FileInfo. Any exception is swallowed and leaves 0,
        // which selects the "appears to be off" wording below.
        long hiberBytes = 0;
        try
        {
            FileInfo hib = new(Path.Combine(sysDrive + "\\", "hiberfil.sys"));
            if (hib.Exists) hiberBytes = hib.Length;
        }
        catch { }

        // A new list is built on each call, so the descriptions carry the figures read just above.
        // The empty-bin tool calls LoadTools again afterwards to show the new figures.
        ToolsList.ItemsSource = new List<OptimizeTool>
        {
            new()
            {
                // Each Run returns a Task, so Tool_Click can await async and synchronous tools
                // alike; the synchronous ones return Task.CompletedTask.
                Title = "Empty Recycle Bin",
                Description = $"Deleted files keep using space until the Recycle Bin is emptied. Currently {binItems:N0} items, {Fmt.Bytes(binBytes)}.",
                ButtonText = "Empty", Run = async () =>
                {
                    // Emptying the bin is permanent, so it asks first; a No returns before
                    // anything runs.
                    if (!Confirm("Permanently delete everything in the Recycle Bin?")) return;
                    // The shell call runs on the thread pool, and the continuation updates the
                    // status line back on the UI thread.
                    CleanOutcome outcome = await Task.Run(Cleaner.EmptyRecycleBin);
                    StatusText.Text = "Recycle Bin emptied — " + Fmt.Bytes(outcome.Freed) + " freed.";
                    RefreshDriveSummary();
                    // Rebuilding the list replaces this tool's description with the new item count
                    // and size.
                    LoadTools();
                },
            },
            new()
            {
                Title = "Disk Cleanup (system files)",
                Description = "Windows’ own cleaner for update caches, Delivery Optimization files, old Windows installations, upgrade logs and driver packages.",
                ButtonText = "Open Disk Cleanup", Badge = "Admin",
                Run = () => { Shell.RunElevated("cleanmgr.exe", $"/d {sysDrive[0]}"); return Task.CompletedTask; },
            },
            new()
            {
                Title = "Storage Sense",
                Description = "Let Windows automatically clear temp files, empty the Recycle Bin and turn unused OneDrive files into online-only files on a schedule.",
                ButtonText = "Open settings",
                Run = () => { Shell.Open("ms-settings:storagesense", ""); return Task.CompletedTask; },
            },
            new()
            {
                Title = "Clean up Windows component store",
                Description = "Removes superseded versions of Windows components left behind by updates (DISM /StartComponentCleanup). Takes a few minutes; often frees 1–5 GB.",
                ButtonText = "Run cleanup", Badge = "Admin",
                Run = () =>
                {
                    // cmd /k keeps the console open after DISM ends, so its result stays readable;
                    // the command runs elevated.
                    Shell.RunElevated("cmd.exe", "/k Dism.exe /Online /Cleanup-Image /StartComponentCleanup");
                    return Task.CompletedTask;
                },
            },
            new()
            {
                Title = "Turn off hibernation",
                Description = hiberBytes > 0
                    ? "Removes hiberfil.sys (" + Fmt.Bytes(hiberBytes) + "). Disables Hibernate and Fast Startup. Undo with “powercfg /h on”."
                    : "Hibernation appears to be off already — there is no hiberfil.sys on the system drive.",
                ButtonText = "Turn off", Badge = "Admin",
                Run = () =>
                {
                    // Asks first; the echo runs only if powercfg succeeds, because of &&.
                    if (Confirm("Turn off hibernation and Fast Startup to delete hiberfil.sys?"))
                        Shell.RunElevated("cmd.exe", "/k powercfg /h off && echo Hibernation is now off.");
                    return Task.CompletedTask;
                },
            },
            new()
            {
                Title = "Compact OS",
                Description = "Compresses Windows system files to save roughly 2–5 GB, with a negligible performance cost on modern PCs. Best for small SSDs. Reversible with “compact /compactos:never”.",
                ButtonText = "Compress Windows", Badge = "Admin · advanced",
                Run = () =>
                {
                    // Asks first because compressing the system files takes a long time and must
                    // not be interrupted.
                    if (Confirm("Compress Windows system files with Compact OS? This takes 10–20 minutes. Don't turn off the PC while it runs."))
                        Shell.RunElevated("cmd.exe", "/k compact /compactos:always");
                    return Task.CompletedTask;
                },
            },
            new()
            {
                Title = "Optimize drives (TRIM / defrag)",
                Description = "Sends TRIM to SSDs and defragments hard drives so free space is usable and fast. Windows normally does this weekly — check it's enabled.",
                ButtonText = "Open Optimize Drives",
                Run = () => { Shell.Open("dfrgui.exe", ""); return Task.CompletedTask; },
            },
            new()
            {
                Title = "Uninstall large apps & games",
                Description = "Apps are often the biggest users of space. Sort by size in Settings and remove what you no longer use.",
                ButtonText = "Open Installed apps",
                Run = () => { Shell.Open("ms-settings:appsfeatures", ""); return Task.CompletedTask; },
            },
            new()
            {
                Title = "System Restore storage",
                Description = "Restore points can take up to 10% of the drive. Configure → lower “Max Usage” or delete old restore points.",
                ButtonText = "Open System Protection",
                Run = () => { Shell.Open("SystemPropertiesProtection.exe", ""); return Task.CompletedTask; },
            },
            new()
            {
                Title = "OneDrive: free up space",
                Description = "Right-click your OneDrive folder → “Free up space” to keep files in the cloud only. They still appear in Explorer and download when opened.",
                ButtonText = "Open OneDrive folder",
                Run = () =>
                {
                    // The OneDrive environment variable holds the synced folder's path. If it is
                    // unset or points to a folder that doesn't exist, a message is shown instead.
                    string? onedrive = Environment.GetEnvironmentVariable("OneDrive");
                    if (!string.IsNullOrEmpty(onedrive) && Directory.Exists(onedrive))
                        Shell.Reveal(onedrive);
                    else MessageBox.Show(this, "OneDrive doesn't appear to be set up on this PC.", "Drive Spacer");
                    return Task.CompletedTask;
                },
            },
        };
    }

    /// <summary>
    /// The button's Tag carries its OptimizeTool, and awaiting Run lets async tools finish their UI
    /// updates before the handler returns.
    /// </summary>
    private async void Tool_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is OptimizeTool tool)
            await tool.Run();
    }

    /// <summary>
    /// Loads tabs lazily. Games and Startup are matched by header text, Threats by reference to its
    /// TabItem. Games and Startup set their loaded flag only after success, so a failed load is
    /// tried again the next time the tab is selected.
    /// </summary>
    private async void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, Tabs)) return;   // bubbled up from a grid or list inside a tab
        // The property pattern matches only tabs whose Header is a plain string.
        if (Tabs.SelectedItem is TabItem { Header: string header })
        {
            if (header == "Games" && !_gamesLoaded) await LoadGamesAsync();
            if (header == "Startup" && !_startupLoaded) await LoadStartupAsync();
        }
        if (Tabs.SelectedItem == ThreatsTab && !_threatsLoaded) await LoadThreatsAsync();
    }

    // ======================================================================== Games

    private async Task LoadGamesAsync()
    {
        // A load already in progress makes a second call return at once.
        if (_gamesLoading) return;
        _gamesLoading = true;
        GamesSummary.Text = "Looking for installed games…";
        try
        {
            // The game search takes no cancellation and resumes on the UI thread to bind the grid.
            List<GameItem> games = await GameLibrary.FindAsync(CancellationToken.None);
            GamesGrid.ItemsSource = games;
            _gamesLoaded = true;
            // Example: two games of 40 GB flagged IsUnused give "80 GB in games not played for 6+
            // months". Never-played counts only games whose play time is tracked and have no
            // LastPlayed, so untracked games never add to it.
            long unused = games.Where(g => g.IsUnused).Sum(g => g.Size);
            long neverPlayed = games.Where(g => g.PlayTracked && g.LastPlayed is null).Sum(g => g.Size);
            GamesSummary.Text = games.Count == 0
                ? "No installed games found (checked Steam, Epic, Battle.net, GOG, Xbox and major publishers)."
                : $"{games.Count} games using {Fmt.Bytes(games.Sum(g => g.Size))}"
                  + (unused > 0 ? "  ·  " + Fmt.Bytes(unused) + " in games not played for 6+ months" : "")
                  + (neverPlayed > 0 ? "  ·  " + Fmt.Bytes(neverPlayed) + " in games never played" : "");
        }
        catch (Exception ex)
        {
            GamesSummary.Text = "Couldn't list games: " + ex.Message;
        }
        finally
        {
            _gamesLoading = false;
        }
    }

    private async void RefreshGames_Click(object sender, RoutedEventArgs e) => await LoadGamesAsync();

    private void RevealGame_Click(object sender, RoutedEventArgs e)
    {
        if (GamesGrid.SelectedItem is GameItem g) Shell.Reveal(g.InstallPath);
    }

    private void GamesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => RevealGame_Click(sender, e);

    private void UninstallGame_Click(object sender, RoutedEventArgs e)
    {
        // The uninstall button needs a selected row; otherwise only the status line changes.
        if (GamesGrid.SelectedItem is not GameItem g)
        {
            StatusText.Text = "Select a game first.";
            return;
        }
        // For games this code can't uninstall, the message is followed by the Windows Installed
        // apps page.
        if (!g.CanUninstall)
        {
            MessageBox.Show(this,
                "Drive Spacer doesn't know how to uninstall " + g.Name + ". Use Settings → Installed apps.",
                "Drive Spacer");
            Shell.Open("ms-settings:appsfeatures", "");
            return;
        }
        // The game's own UninstallNote replaces the default sentence, and an extra save-data line
        // is added for one launcher value only.
        string confirm = $"Uninstall {g.Name} ({g.SizeText})?\n\n"
                         + (g.UninstallNote ?? g.Launcher + " will ask you to confirm before anything is removed.")
                         + (g.Launcher == "Steam" ? "\n\nSaves synced with Steam Cloud are kept; check the game's notes for local-only saves." : "");
        if (!Confirm(confirm)) return;
        // StartUninstall only starts the launcher's uninstaller and reports whether it started.
        // The list isn't refreshed here, hence the Refresh hint.
        StatusText.Text = GameLibrary.StartUninstall(g)
            ? $"Opened {g.Launcher} to uninstall {g.Name}. Press Refresh on the Games tab when it's done."
            : "Couldn't start the uninstaller for " + g.Name + ".";
    }

    // ======================================================================== Startup

    private async Task LoadStartupAsync()
    {
        // A load already in progress makes a second call return at once.
        if (_startupLoading) return;
        _startupLoading = true;
        StartupSummary.Text = "Reading startup programs and checking their digital signatures…";
        try
        {
            // Loading reads the startup entries and checks their signatures; a failure leaves the
            // previous grid contents in place.
            List<StartupItem> items = await StartupManager.LoadAsync(CancellationToken.None);
            StartupGrid.ItemsSource = items;
            _startupLoaded = true;
            UpdateStartupSummary();
        }
        catch (Exception ex)
        {
            StartupSummary.Text = "Couldn't read startup programs: " + ex.Message;
        }
        finally
        {
            _startupLoading = false;
        }
    }

    /// <summary>
    /// Example: 15 items of which 4 are services give "11 programs … 4 third-party services". The
    /// "on" count covers non-service items only, while the flagged and critical counts include
    /// services too.
    /// </summary>
    private void UpdateStartupSummary()
    {
        // The pattern test also returns when nothing has loaded yet.
        if (StartupGrid.ItemsSource is not List<StartupItem> items) return;
        List<StartupItem> programs = items.Where(i => i.Kind != StartupKind.Service).ToList();
        int on = programs.Count(i => i.IsEnabled);
        int flagged = items.Count(i => i.Risk is CheckStatus.Critical or CheckStatus.Warning);
        int critical = items.Count(i => i.Risk == CheckStatus.Critical);
        StartupSummary.Text =
            $"{programs.Count} programs start with Windows ({on} on)  ·  {items.Count - programs.Count} third-party services"
            + (flagged > 0 ? $"  ·  {flagged} worth a look" + (critical > 0 ? $" ({critical} suspicious)" : "") : "  ·  every program has a valid publisher signature")
            + (StartupManager.LastSignatureError is { } err ? "\nSignatures couldn't be checked: " + err : "");
    }

    private async void RefreshStartup_Click(object sender, RoutedEventArgs e) => await LoadStartupAsync();

    /// <summary>
    /// A CheckBox has already flipped its state when Click fires, so IsChecked is the state the
    /// user asked for.
    /// </summary>
    private async void StartupToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb || cb.DataContext is not StartupItem item) return;
        bool want = cb.IsChecked == true;
        try
        {
            await StartupManager.SetEnabledAsync(item, want);
            // The item changes only after the call succeeds.
            item.IsEnabled = want;
            StatusText.Text = item.Name + " will " + (want ? "" : "no longer ") + "start with Windows (from your next sign-in).";
        }
        catch (UnauthorizedAccessException)
        {
            // Reverting IsEnabled puts the item back in its previous state after the refused
            // change.
            item.IsEnabled = !want;
            MessageBox.Show(this,
                "Changing “" + item.Name + "” needs administrator rights because it applies to all users. "
                + "Use “Restart as admin” and try again.",
                "Drive Spacer", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            item.IsEnabled = !want;
            MessageBox.Show(this, "Couldn't change “" + item.Name + "”: " + ex.Message, "Drive Spacer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // The summary is recomputed on success and failure alike.
        UpdateStartupSummary();
    }

    private void RevealStartup_Click(object sender, RoutedEventArgs e)
    {
        // An empty Target has nothing to reveal, so the button does nothing.
        if (StartupGrid.SelectedItem is StartupItem item && item.Target.Length > 0) Shell.Reveal(item.Target);
    }

    private void StartupGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => RevealStartup_Click(sender, e);

    private void OpenServices_Click(object sender, RoutedEventArgs e) => Shell.Open("services.msc", "");

    // ======================================================================== Security

    private async void SecurityCheck_Click(object sender, RoutedEventArgs e) => await RunSecurityCheckAsync();

    /// <summary>
    /// Runs the four lookups in the background: settings, pending Windows updates, outdated apps
    /// and the CISA exploited-vulnerability list. Each section is filled in as soon as it's ready
    /// so the Windows-update search doesn't hold up the rest.
    /// </summary>
    private async Task RunSecurityCheckAsync()
    {
        // A second click during a check is ignored; the button is also disabled until the finally
        // below.
        if (_securityRunning) return;
        _securityRunning = true;
        SecCheckButton.IsEnabled = false;
        BusyBar.Visibility = Visibility.Visible;
        SecSummary.Text = "Checking… Searching Windows Update can take a minute or two.";
        ChecksStatus.Text = "checking…";
        WuStatus.Text = "searching…";
        AppStatus.Text = "checking…";
        // The lists are cleared first so results from an earlier check never sit beside the new
        // "checking…" labels.
        ChecksList.ItemsSource = null;
        WuGrid.ItemsSource = null;
        AppGrid.ItemsSource = null;

        // No cancellation source exists for this check; CancellationToken.None lets every lookup
        // run to the end.
        CancellationToken ct = CancellationToken.None;
        // All four tasks start before the first await, so they run at the same time. They are then
        // awaited in a fixed order, and each section appears once its own task and the ones before
        // it are done.
        Task<List<SecurityCheck>> checksTask = SecurityScanner.RunChecksAsync(ct);
        Task<List<KevEntry>> kevTask = SecurityScanner.LoadKevAsync(ct);
        Task<List<AppUpdateItem>> appTask = SecurityScanner.FindAppUpdatesAsync(ct);
        Task<List<WindowsUpdateItem>> wuTask = SecurityScanner.FindWindowsUpdatesAsync(ct);

        // These counters start at zero; a section that fails leaves its zero for the summary line.
        int settingIssues = 0, wuCount = 0, wuExploited = 0, appCount = 0, appExploited = 0;
        List<string> notes = new();

        // --- Settings (instant) ---
        try
        {
            List<SecurityCheck> checks = await checksTask;
            ChecksList.ItemsSource = checks;
            // Only Critical and Warning statuses count as needing attention.
            settingIssues = checks.Count(c => c.Status is CheckStatus.Critical or CheckStatus.Warning);
            ChecksStatus.Text = settingIssues == 0 ? "all good" : $"{settingIssues} need attention";
        }
        catch (Exception ex)
        {
            ChecksStatus.Text = "failed";
            ChecksList.ItemsSource = new[] { new SecurityCheck { Title = "Couldn't run the checks", Status = CheckStatus.Unknown, Detail = ex.Message } };
        }

        // --- exploited CVEs (needed by both lists) ---
        List<KevEntry> kev = new();
        // A failure falls back to an empty list. Apps and updates are still listed, just without
        // exploit matches, and a note is added to the summary.
        try { kev = await kevTask; }
        catch (Exception ex) { notes.Add("The CISA exploited-vulnerability list couldn't be downloaded (" + ex.Message + "), so exploit flags are missing."); }

        // --- applications ---
        try
        {
            List<AppUpdateItem> apps = await appTask;
            foreach (AppUpdateItem a in apps)
            {
                // Each app is matched against the exploited-vulnerability list, and the rows that
                // match start ticked.
                a.Exploited = SecurityScanner.MatchApp(a, kev);
                a.IsSelected = a.HasExploits; // pre-select the ones attackers are actively using
            }
            // Rows with exploits come first, then the rest by name.
            apps = apps.OrderByDescending(a => a.HasExploits).ThenBy(a => a.Name).ToList();
            AppGrid.ItemsSource = apps;
            appCount = apps.Count;
            appExploited = apps.Count(a => a.HasExploits);
            AppStatus.Text = appCount == 0 ? "all apps are up to date"
                : $"{appCount} outdated" + (appExploited > 0 ? $" · {appExploited} with exploited vulnerabilities" : "");
        }
        catch (Exception ex)
        {
            AppStatus.Text = "couldn't check: " + ex.Message;
        }

        // --- Windows updates (slowest) ---
        try
        {
            List<WindowsUpdateItem> wu = await wuTask;
            foreach (WindowsUpdateItem u in wu)
                u.Exploited = SecurityScanner.MatchCves(u.Cves, kev);
            // Updates that fix exploited CVEs come first, then security updates, then the rest by
            // title.
            wu = wu.OrderByDescending(u => u.Exploited.Count > 0)
                   .ThenByDescending(u => u.IsSecurity)
                   .ThenBy(u => u.Title).ToList();
            WuGrid.ItemsSource = wu;
            wuCount = wu.Count;
            wuExploited = wu.Count(u => u.Exploited.Count > 0);
            WuStatus.Text = wuCount == 0 ? "Windows is up to date"
                : $"{wuCount} available · {wu.Count(u => u.IsSecurity)} security"
                  + (wuExploited > 0 ? $" · {wuExploited} fix exploited vulnerabilities" : "");
        }
        catch (Exception ex)
        {
            WuStatus.Text = "couldn't search: " + ex.Message;
        }
        finally
        {
            // The finally belongs to the last section. Every earlier section catches all
            // exceptions, so control always reaches it, and the flag and button are always reset.
            _securityRunning = false;
            SecCheckButton.IsEnabled = true;
            // Same shared BusyBar rule: a running scan, duplicate search or Defender scan keeps it
            // visible.
            if (!AnyJobRunning) BusyBar.Visibility = Visibility.Collapsed;
        }

        List<string> parts = new()
        {
            settingIssues == 0 ? "Security settings look good" : $"{settingIssues} security setting(s) need attention",
            wuCount == 0 ? "no missing Windows updates" : $"{wuCount} Windows update(s) missing",
            appCount == 0 ? "apps up to date" : $"{appCount} app update(s)" + (appExploited > 0 ? $", {appExploited} for products with actively exploited vulnerabilities" : ""),
        };
        // The summary line is built from the counters and notes gathered above, with the exploit
        // hint added only when something matched.
        SecSummary.Text = string.Join("  ·  ", parts)
                          + (notes.Count > 0 ? "\n" + string.Join(" ", notes) : "")
                          + (appExploited + wuExploited > 0
                              ? "\nItems marked “Exploited” are being used in real attacks — install those updates first. Hover a row for the CVE details."
                              : "");
        StatusText.Text = "Security check finished.";
    }

    private void SecurityFix_Click(object sender, RoutedEventArgs e)
    {
        // Only checks with a FixTarget have something to open; FixArgs is passed along unchanged.
        if ((sender as FrameworkElement)?.Tag is SecurityCheck c && c.FixTarget is { } target)
            Shell.Open(target, c.FixArgs);
    }

    private void OpenWindowsUpdate_Click(object sender, RoutedEventArgs e)
        => Shell.Open("ms-settings:windowsupdate-action", "");

    private void SelectAllApps_Click(object sender, RoutedEventArgs e)
    {
        if (AppGrid.ItemsSource is not IEnumerable<AppUpdateItem> apps) return;
        List<AppUpdateItem> list = apps.ToList();
        // Works as a toggle: if every row is ticked they are all cleared, otherwise all are
        // ticked. An empty list counts as all ticked, so nothing changes.
        bool select = !list.All(a => a.IsSelected);
        foreach (AppUpdateItem a in list) a.IsSelected = select;
    }

    private void UpdateApps_Click(object sender, RoutedEventArgs e)
    {
        // If the grid has no app list yet (no check run), the result is an empty list and the
        // prompt below.
        List<AppUpdateItem> chosen = (AppGrid.ItemsSource as IEnumerable<AppUpdateItem>)?.Where(a => a.IsSelected).ToList() ?? new();
        if (chosen.Count == 0)
        {
            MessageBox.Show(this, "Tick the apps you want to update first (run “Check now” if the list is empty).", "Drive Spacer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string confirm = $"Update {chosen.Count} app(s) with winget?\n\n"
                         + string.Join("\n", chosen.Select(a => $"•  {a.Name}  {a.Installed} → {a.Available}"))
                         + "\n\nA console window will show progress. Close the apps first; some installers show their own (admin) prompts.";
        if (!Confirm(confirm)) return;
        // Only the package IDs are passed on. When StartAppUpgrades returns false, the status line
        // is left unchanged.
        if (SecurityScanner.StartAppUpgrades(chosen.Select(a => a.Id)))
            StatusText.Text = "App updates are running in a separate window. Press “Check now” when they finish to refresh the list.";
    }

    // ======================================================================== Threats

    private async Task LoadThreatsAsync()
    {
        // A load already in progress makes a second call return at once, so an awaiting caller
        // carries on without fresh data.
        if (_threatsLoading) return;
        _threatsLoading = true;
        ThreatsStatus.Text = "reading…";
        try
        {
            // Both Defender queries start together and are awaited one after the other.
            Task<DefenderStatus> statusTask = DefenderService.GetStatusAsync(CancellationToken.None);
            Task<List<ThreatItem>> threatsTask = DefenderService.GetThreatsAsync(CancellationToken.None);
            try
            {
                _defender = await statusTask;
            }
            catch (Exception ex)
            {
                // A failed status read becomes an "unavailable" status carrying the error, so
                // ShowDefenderStatus and the scan guard still have a status to test.
                _defender = new DefenderStatus { Available = false, Error = ex.Message };
            }
            if (_defenderScanCts is null) ShowDefenderStatus(); // a running scan owns the summary line

            try
            {
                List<ThreatItem> threats = await threatsTask;
                ThreatsGrid.ItemsSource = threats;
                int active = threats.Count(t => t.NeedsAction);
                ThreatsStatus.Text = threats.Count == 0 ? "no threats have been detected"
                    : $"{threats.Count} detection(s)" + (active > 0 ? $" · {active} still need action" : " · all dealt with");
                // The remove button is enabled only while at least one detection still needs
                // action.
                RemoveThreatsButton.IsEnabled = active > 0;
            }
            catch (Exception ex)
            {
                // A failed history read clears the grid and the detail pane so no stale rows
                // remain.
                ThreatsGrid.ItemsSource = null;
                ShowThreatDetail(null);
                ThreatsStatus.Text = "couldn't read the history: " + ex.Message;
            }
            // Set whether or not the history read succeeded, because both inner blocks handle
            // their own failures. The tab then won't reload by itself; Refresh reads again.
            _threatsLoaded = true;
        }
        finally
        {
            _threatsLoading = false;
        }
    }

    private void ShowDefenderStatus()
    {
        DefenderStatus? d = _defender;
        if (d is null) return;
        // The scan buttons need a usable Defender and a located MpCmdRun path; otherwise they stay
        // disabled.
        bool canScan = d.Available && DefenderService.MpCmdRunPath() is not null;
        QuickScanButton.IsEnabled = FullScanButton.IsEnabled = FolderScanButton.IsEnabled = UpdateSigButton.IsEnabled = canScan;
        if (!d.Available)
        {
            DefenderSummary.Text = d.OtherProducts.Count > 0
                ? string.Join(", ", d.OtherProducts) + " is protecting this PC, so Microsoft Defender is switched off. Use its own scanner to check for malware."
                : "Microsoft Defender isn't available, and no other antivirus is registered with Windows. This PC has no malware protection.";
            DefenderDetail.Text = d.Error ?? "";
            return;
        }
        // Three wordings: a passive Defender beside another antivirus, an active one with
        // real-time protection, and an active one with real-time protection off.
        DefenderSummary.Text = !d.IsActive
            ? "Microsoft Defender is in " + d.Mode.ToLowerInvariant()
              + (d.OtherProducts.Count > 0 ? " because " + string.Join(", ", d.OtherProducts) + " is the main antivirus" : "")
              + ". Scans here still work, but your main antivirus handles real-time protection."
            : d.RealTime
                ? "Microsoft Defender is protecting this PC."
                : "Microsoft Defender's real-time protection is OFF. Files aren't checked when they're opened or downloaded.";
        DefenderDetail.Text =
            $"Definitions {d.SignatureVersion} (updated {Ago(d.SignaturesUpdatedUtc)})  ·  last quick scan {Ago(d.QuickScanUtc)}  ·  last full scan {Ago(d.FullScanUtc)}";

        // Compares local calendar dates, not elapsed hours, so an update at 23:50 yesterday shows
        // "yesterday" at 00:10 today. A default DateTime means "never", and a date later than
        // today gives a negative day count, which shows "today".
        static string Ago(DateTime utc)
        {
            if (utc == default) return "never";
            int days = (int)(DateTime.Now.Date - utc.ToLocalTime().Date).TotalDays;
            if (days > 0) return days == 1 ? "yesterday" : $"{days} days ago";
            return "today";
        }
    }

    private async void RefreshThreats_Click(object sender, RoutedEventArgs e) => await LoadThreatsAsync();

    private async void QuickScan_Click(object sender, RoutedEventArgs e) => await RunDefenderScanAsync(ScanKind.Quick, null);

    private async void FullScan_Click(object sender, RoutedEventArgs e)
    {
        // The scan starts only after an explicit Yes.
        if (!Confirm("Run a full scan?\n\nMicrosoft Defender will check every file on every drive. This usually takes an hour or more, and the PC may feel slower meanwhile. You can keep using Drive Spacer and cancel at any time."))
            return;
        await RunDefenderScanAsync(ScanKind.Full, null);
    }

    private async void FolderScan_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new() { Title = "Choose a folder to scan for malware" };
        if (dialog.ShowDialog(this) == true) await RunDefenderScanAsync(ScanKind.Custom, dialog.FolderName);
    }

    private void CancelScan_Click(object sender, RoutedEventArgs e) => _defenderScanCts?.Cancel();

    /// <summary>
    /// Runs one Defender scan. Only one can run at a time, a live elapsed-time line is shown, and
    /// afterwards the status and history are reloaded.
    /// </summary>
    private async Task RunDefenderScanAsync(ScanKind kind, string? path)
    {
        // The first scan can start from the map's context menu before the Threats tab was ever
        // opened; loading the status here makes the Available check below meaningful. The running
        // check comes after it, so a second request made during the load is refused too.
        if (_defender is null) await LoadThreatsAsync();
        if (_defenderScanCts is not null)
        {
            StatusText.Text = "A scan is already running. Cancel it first to start another.";
            return;
        }
        // Only a status that reported Available false blocks the scan; the message reuses the
        // summary line that explains why.
        if (_defender is { Available: false })
        {
            MessageBox.Show(this, DefenderSummary.Text, "Drive Spacer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Custom scans name their path, e.g. "Scan of D:\Downloads".
        string what = kind switch
        {
            ScanKind.Quick => "Quick scan",
            ScanKind.Full => "Full scan",
            _ => "Scan of " + path,
        };
        _defenderScanCts = new CancellationTokenSource();
        // The buttons are disabled for the scan. They are re-enabled only by ShowDefenderStatus,
        // which runs through the LoadThreatsAsync call after the scan.
        QuickScanButton.IsEnabled = FullScanButton.IsEnabled = FolderScanButton.IsEnabled = UpdateSigButton.IsEnabled = false;
        CancelScanButton.Visibility = Visibility.Visible;
        BusyBar.Visibility = Visibility.Visible;

        DateTime started = DateTime.Now;
        // Each scan gets its own one-second timer for the elapsed-time line. Example: 125 seconds
        // reads "2:05".
        DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
        void ShowElapsed()
        {
            TimeSpan elapsed = DateTime.Now - started;
            DefenderSummary.Text = $"{what} running… {(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        }
        timer.Tick += (_, _) => ShowElapsed();
        // Called once directly so the label appears before the first tick.
        ShowElapsed();
        DefenderDetail.Text = "Microsoft Defender is scanning. Anything it finds is quarantined automatically and listed below.";
        timer.Start();

        bool alert = false;
        string result;
        try
        {
            // Cancel on the Threats tab cancels this token, which ends the await with
            // OperationCanceledException.
            ScanOutcome outcome = await DefenderService.ScanAsync(kind, path, _defenderScanCts.Token);
            TimeSpan took = DateTime.Now - started;
            // Example: 187 seconds gives "3 min 7 s"; 42 seconds gives "42 s".
            string duration = took.TotalMinutes >= 1 ? $"{(int)took.TotalMinutes} min {took.Seconds} s" : $"{took.Seconds} s";
            // An incomplete scan reports the outcome's own message, with no alert.
            if (!outcome.Completed)
                result = outcome.Message;
            else if (outcome.ThreatsFound == 0)
                result = what + " finished in " + duration + ": no threats found.";
            else
            {
                alert = true;
                // Any non-zero count reaches this branch; a negative ThreatsFound is worded as
                // "threats" without a number.
                result = what + " finished in " + duration + ": Microsoft Defender found "
                         + (outcome.ThreatsFound > 0 ? $"{outcome.ThreatsFound} threat(s)" : "threats") + ". See Protection history.";
            }
        }
        catch (OperationCanceledException)
        {
            result = what + " was cancelled.";
        }
        catch (Exception ex)
        {
            result = what + " failed: " + ex.Message;
        }
        finally
        {
            // Runs for every outcome, so the timer always stops and a new scan can start.
            timer.Stop();
            _defenderScanCts.Dispose();
            _defenderScanCts = null;
            CancelScanButton.Visibility = Visibility.Collapsed;
            if (!AnyJobRunning) BusyBar.Visibility = Visibility.Collapsed;
        }

        // By now _defenderScanCts is null, so LoadThreatsAsync redraws the Defender summary,
        // re-enables the scan buttons and lists anything just quarantined.
        await LoadThreatsAsync();
        StatusText.Text = result;
        if (alert)
        {
            // A scan that found threats brings the Threats tab forward before the warning box.
            Tabs.SelectedItem = ThreatsTab;
            MessageBox.Show(this, result + "\n\nDefender normally quarantines threats on its own. Rows marked “Active” still need action.",
                "Drive Spacer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void UpdateSignatures_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the finally, so an update can't be requested twice.
        UpdateSigButton.IsEnabled = false;
        StatusText.Text = "Updating Microsoft Defender's virus definitions…";
        try
        {
            (bool ok, string message) = await DefenderService.UpdateSignaturesAsync(CancellationToken.None);
            StatusText.Text = message;
            // When the update fails, the user can choose to open Windows Update instead.
            if (!ok && Confirm(message + "\n\nOpen Windows Update to install them from there?"))
                Shell.Open("ms-settings:windowsupdate-action", "");
        }
        catch (Exception ex)
        {
            StatusText.Text = "Couldn't update definitions: " + ex.Message;
        }
        finally
        {
            UpdateSigButton.IsEnabled = true;
        }
        // Reloading shows the new definitions version and date.
        await LoadThreatsAsync();
    }

    private async void RemoveThreats_Click(object sender, RoutedEventArgs e)
    {
        // Only detections still needing action are passed on; with none, only the status line
        // changes.
        List<ThreatItem> active = (ThreatsGrid.ItemsSource as IEnumerable<ThreatItem>)?.Where(t => t.NeedsAction).ToList() ?? new();
        if (active.Count == 0)
        {
            StatusText.Text = "There are no active threats to remove.";
            return;
        }
        // The prompt lists at most ten threats. Example: 14 active threats show ten lines and "…
        // and 4 more".
        string confirm = $"Ask Microsoft Defender to remove {active.Count} active threat(s)?\n\n"
                         + string.Join("\n", active.Take(10).Select(t => $"•  {t.Name}  ({t.LocationText})"))
                         + (active.Count > 10 ? $"\n… and {active.Count - 10} more" : "")
                         + "\n\nDefender quarantines or deletes the files using its own rules."
                         + (Shell.IsAdmin ? "" : " Windows will ask for administrator permission.");
        if (!Confirm(confirm)) return;
        StatusText.Text = "Microsoft Defender is removing threats…";
        try
        {
            // A false result is reported as the user not granting administrator permission.
            StatusText.Text = await DefenderService.RemoveActiveThreatsAsync(CancellationToken.None)
                ? "Defender finished removing threats."
                : "Removal cancelled (administrator permission wasn't given).";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Couldn't remove threats: " + ex.Message;
        }
        // Reloaded in every case, so the grid shows Defender's latest state.
        await LoadThreatsAsync();
    }

    private void RevealThreat_Click(object sender, RoutedEventArgs e)
    {
        if (ThreatsGrid.SelectedItem is not ThreatItem t)
        {
            StatusText.Text = "Select a detection first.";
            return;
        }
        // Only detections with a FilePath can be shown in Explorer.
        if (t.FilePath is { } path)
        {
            Shell.Reveal(path);
            return;
        }
        StatusText.Text = "This detection isn't a file on disk (it was a command line, process or registry entry). See the details panel.";
    }

    private void ThreatsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => RevealThreat_Click(sender, e);

    private void ThreatsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => ShowThreatDetail(ThreatsGrid.SelectedItem as ThreatItem);

    private void ShowThreatDetail(ThreatItem? t)
    {
        ThreatDetail.Visibility = t is null ? Visibility.Collapsed : Visibility.Visible;
        ThreatPlaceholder.Visibility = t is null ? Visibility.Visible : Visibility.Collapsed;
        if (t is null) return;
        ThreatExplanation x = t.Explanation;
        ThreatDetailTitle.Text = t.Name;
        // Empty parts are dropped before joining, so no doubled separators appear. The "it ran"
        // note is added when DidExecute is set.
        ThreatDetailMeta.Text = string.Join("  ·  ",
                                    new[] { x.Summary, t.SeverityText + " severity", t.StatusText, t.DetectedText }
                                        .Where(s => !string.IsNullOrEmpty(s)))
                                + (t.DidExecute ? "  ·  it ran before it was caught" : "");
        ThreatDetailWhat.Text = x.WhatItIs;
        ThreatDetailWhere.ItemsSource = x.WhereFrom;
        ThreatDetailTodo.Text = x.WhatToDo;
        ThreatDetailItems.ItemsSource = t.ResourceLines.Count > 0
            ? t.ResourceLines
            : new List<string> { "(no file or location recorded)" };
        // Scrolls to the top so a new selection starts at its title rather than where the previous
        // detail was scrolled.
        ThreatDetail.ScrollToTop();
    }

    private void LookupThreat_Click(object sender, RoutedEventArgs e)
    {
        // The explanation's LookupUrl is opened through the shell.
        if (ThreatsGrid.SelectedItem is ThreatItem t) Shell.Open(t.Explanation.LookupUrl, "");
    }

    private void ProtectionHistory_Click(object sender, RoutedEventArgs e) => Shell.Open("windowsdefender://history", "");

    /// <summary>
    /// Any answer other than Yes, including closing the box, counts as No.
    /// </summary>
    private bool Confirm(string message)
        => MessageBox.Show(this, message, "Drive Spacer", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
