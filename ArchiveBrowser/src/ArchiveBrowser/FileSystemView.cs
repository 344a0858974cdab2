/*
 * Shows either a folder tree of the local file system or the directory structure of an archive in
 * an owner-drawn tree, and reports the chosen folder through one of two events. LoadDefaultRoots
 * builds user folders and drives whose subfolders load on a worker thread when first expanded;
 * LoadArchive and SetRootPath switch to archive mode, where expanding never reads the disk. The
 * nodes dictionary maps paths to tree nodes so SelectPath and NavigateTo can move the selection,
 * and the suppress flag keeps those programmatic selections from raising events. A generation
 * counter, raised on every rebuild and on disposal, lets a finished background load drop results
 * meant for an earlier tree.
 */
using System.Drawing.Drawing2D;
using System.IO;
using System.Security;
using App.Compressor;
using App.Text;
using Jalrinix.Core;

namespace ArchiveBrowser;

internal sealed class FileSystemView : TreeView
{
    /// <summary>
    /// Keys are normalized full file-system paths in default mode, or '/'-separated entry paths
    /// with the root under the empty string in archive mode; lookups ignore case.
    /// </summary>
    private readonly Dictionary<string, TreeNode> nodes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Image> icons = [];
    /// <summary>
    /// True in archive or single-root mode and false after LoadDefaultRoots; lazy directory loading
    /// in ExpandNode runs only while this is false.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// While set, SelectNode raises no events, so selection changes made by code are not reported
    /// back as user navigation.
    /// </summary>
    private bool suppress;
    private ArchiveManifest? manifest;
    /// <summary>
    /// Sentinel tag on the dummy child that CreateNode adds; ExpandNode loads a node only while its
    /// single child still carries this exact object.
    /// </summary>
    private static readonly object placeholder = new();
    /// <summary>
    /// Captured by LoadChildren before its await and compared afterwards; any rebuild or disposal
    /// in between makes the load discard its results.
    /// </summary>
    private int generation;
    private Action<string>? directoryRequested;

    internal event Action<string>? DirectoryRequested
    {
        add => directoryRequested += value;
        remove => directoryRequested -= value;
    }

    private Action<string>? archiveFolderRequested;

    internal event Action<string>? ArchiveFolderRequested
    {
        add => archiveFolderRequested += value;
        remove => archiveFolderRequested -= value;
    }

    internal FileSystemView()
    {
        BorderStyle = BorderStyle.None;
        BackColor = Palette.SurfaceColor;
        ForeColor = Palette.TextColor;
        Font = new Font(StringCache.LazyString50(), 10.0f);
        DrawMode = TreeViewDrawMode.OwnerDrawAll;
        FullRowSelect = true;
        HideSelection = false;
        ShowLines = false;
        ShowRootLines = false;
        ShowPlusMinus = true;
        HotTracking = false;
        Indent = 20;
        ItemHeight = 34;
        ShowNodeToolTips = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        // The list order is fixed because NodeTag.Icon indexes into it: 0 for folders, 1 for the
        // archive root, 2 for the computer node and drives. In high-contrast mode the folder icon
        // takes the text color instead of the fixed color.
        icons.Add(Palette.RenderIcon(StringCache.CachedString397(), 18, SystemInformation.HighContrast ? Palette.TextColor : Color.FromArgb(188, 133, 29)));
        icons.Add(Palette.RenderIcon(StringCache.CachedString398(), 18, Palette.AccentHoverColor));
        icons.Add(Palette.RenderIcon(StringCache.CachedString400(), 18, Palette.AccentHoverColor));
        AfterSelect += SelectNode;
        BeforeExpand += ExpandNode;
        AccessibleName = Localizer.Localize(StringCache.CachedString491(), StringCache.CachedString492());
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams parameters = base.CreateParams;
            // Adds a fixed flag to the native window style, which takes effect when the window
            // handle is created.
            parameters.Style |= 0x8000;
            return parameters;
        }
    }

    /// <summary>
    /// Shows one archive-flagged root with an empty path and empties the dictionary, so SelectPath
    /// finds nothing until LoadArchive runs. The root gets no Name, so LoadArchive's reuse check
    /// fails and the next archive always rebuilds.
    /// </summary>
    internal void SetRootPath(string path)
    {
        generation++;
        loaded = true;
        nodes.Clear();
        BeginUpdate();
        try
        {
            Nodes.Clear();
            Nodes.Add(new TreeNode(Path.GetFileName(path)) { Tag = new NodeTag(string.Empty, true, 1) });
        }
        finally
        {
            EndUpdate();
        }
    }

    internal void LoadArchive(string path, ArchiveManifest archive, string folder)
    {
        // Same manifest instance and a single root named with the same path means the tree is
        // current, so only the selection moves.
        if (loaded && manifest == archive && Nodes.Count == 1 && Nodes[0].Name == path)
        {
            SelectPath(folder);
            return;
        }
        generation++;
        loaded = true;
        manifest = archive;
        nodes.Clear();
        suppress = true;
        BeginUpdate();
        try
        {
            Nodes.Clear();
            TreeNode root = new(Path.GetFileName(path)) { Name = path, Tag = new NodeTag(string.Empty, true, 1) };
            Nodes.Add(root);
            nodes.Add(string.Empty, root);
            // Sorting by the number of '/' puts every parent before its children, so each parent
            // is already in the dictionary when its child is reached. An entry whose parent
            // directory has no entry of its own is skipped along with everything below it.
            foreach (ArchiveEntry entry in archive.Entries.Where(static item => item.IsDirectory).OrderBy(static item => item.Path.Count(static c => c == '/')).ThenBy(static item => item.Path, StringComparer.CurrentCultureIgnoreCase))
            {
                int index = entry.Path.LastIndexOf('/');
                // For "a/b" the slash sits at index 1, so the parent is "a" and the label is "b";
                // a top-level "a" has no slash and hangs under the root stored at the empty key.
                string parentPath = index < 0 ? string.Empty : entry.Path[..index];
                if (!nodes.TryGetValue(parentPath, out TreeNode? parent))
                {
                    continue;
                }
                TreeNode node = new(index < 0 ? entry.Path : entry.Path[(index + 1)..]) { Tag = new NodeTag(entry.Path, true, 0) };
                parent.Nodes.Add(node);
                nodes.Add(entry.Path, node);
            }
            root.Expand();
            SelectPath(folder);
        }
        finally
        {
            suppress = false;
            EndUpdate();
        }
    }

    internal void SelectPath(string folder)
    {
        // Unknown folders are ignored, which leaves the current selection unchanged.
        if (!loaded || !nodes.TryGetValue(folder, out TreeNode? node))
        {
            return;
        }
        // The previous value is restored rather than cleared because LoadArchive calls this while
        // it already holds suppress.
        bool previous = suppress;
        suppress = true;
        try
        {
            SelectedNode = node;
            node.EnsureVisible();
        }
        finally
        {
            suppress = previous;
        }
        Invalidate();
    }

    internal void NavigateTo(string path)
    {
        // Leaving archive mode, or starting with an empty tree, rebuilds the default roots first.
        if (loaded || Nodes.Count == 0)
        {
            LoadDefaultRoots();
        }
        bool previous = suppress;
        suppress = true;
        BeginUpdate();
        try
        {
            if (path.Length == 0)
            {
                // An empty path selects the computer node built by LoadDefaultRoots; the return
                // still runs the finally block.
                SelectedNode = Nodes.Cast<TreeNode>().First(static node => node.Name == StringCache.CachedString400());
                return;
            }
            string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            // A node can stay in the dictionary after it has been removed from the tree, so it is
            // reused only while it still belongs to this view.
            if (!nodes.TryGetValue(full, out TreeNode? node) || node.TreeView != this)
            {
                // At most one extra top-level node exists at a time: the previous one is removed
                // before the new one is inserted at the top.
                Nodes.Cast<TreeNode>().FirstOrDefault(static item => item.Name == StringCache.CachedString493())?.Remove();
                string label = Path.GetFileName(full);
                // A drive root such as "C:\" keeps its separator after trimming and has an empty
                // file name, so the full path becomes the label.
                node = CreateNode(label.Length == 0 ? full : label, full, 0);
                node.Name = StringCache.CachedString493();
                node.ToolTipText = full;
                Nodes.Insert(0, node);
            }
            SelectedNode = node;
            node.EnsureVisible();
        }
        finally
        {
            EndUpdate();
            suppress = previous;
            Invalidate();
        }
    }

    internal void LoadDefaultRoots()
    {
        generation++;
        loaded = false;
        manifest = null;
        nodes.Clear();
        suppress = true;
        BeginUpdate();
        try
        {
            Nodes.Clear();
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (Directory.Exists(documents))
            {
                Nodes.Add(CreateNode(Localizer.Localize(StringCache.CachedString494(), StringCache.CachedString495()), documents, 0));
            }
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (Directory.Exists(desktop))
            {
                Nodes.Add(CreateNode(StringCache.CachedString496(), desktop, 0));
            }
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringCache.CachedString497());
            if (Directory.Exists(downloads))
            {
                Nodes.Add(CreateNode(Localizer.Localize(StringCache.CachedString498(), StringCache.CachedString497()), downloads, 0));
            }
            // The computer node has an empty path, so selecting it raises DirectoryRequested with
            // an empty string. It has no placeholder, so ExpandNode never loads it from disk.
            TreeNode computer = new(Localizer.Localize(StringCache.CachedString499(), StringCache.CachedString500())) { Name = StringCache.CachedString400(), Tag = new NodeTag(string.Empty, false, 2) };
            Nodes.Add(computer);
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                computer.Nodes.Add(CreateNode(drive.Name, drive.Name, 2));
            }
            computer.Expand();
        }
        finally
        {
            EndUpdate();
            suppress = false;
        }
    }

    /// <summary>
    /// The dummy child makes the expand arrow appear before the contents are known. TryAdd keeps
    /// whichever node was registered first for a path; later nodes for the same path are not
    /// indexed.
    /// </summary>
    private TreeNode CreateNode(string text, string path, int target = 0)
    {
        TreeNode node = new(text) { Tag = new NodeTag(path, false, target) };
        node.Nodes.Add(new TreeNode(Localizer.Localize(StringCache.CachedString501(), StringCache.CachedString502())) { Tag = placeholder });
        nodes.TryAdd(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)), node);
        return node;
    }

    private async Task LoadChildren(TreeNode node, string path)
    {
        int generation = this.generation;
        node.Nodes[0].Text = Localizer.Localize(StringCache.CachedString501(), StringCache.CachedString502());
        // Clearing the sentinel stops ExpandNode from starting a second load while this one is
        // still running.
        node.Nodes[0].Tag = null;
        try
        {
            (string Name, string Path)[] children = await Task.Run(() => new DirectoryInfo(path).EnumerateDirectories().Where(static item => (item.Attributes & FileAttributes.ReparsePoint) == 0).Select(static item => (item.Name, item.FullName)).OrderBy(static item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray());
            // After the await the code continues on the UI thread, but the view may have been
            // disposed or rebuilt, or the node removed, meanwhile.
            if (IsDisposed || generation != this.generation || node.TreeView != this)
            {
                return;
            }
            BeginUpdate();
            try
            {
                node.Nodes.Clear();
                foreach ((string name, string full) in children)
                {
                    node.Nodes.Add(CreateNode(name, full));
                }
                // The placeholder is gone by now, so the BeforeExpand raised here returns early in
                // ExpandNode instead of loading again. An empty folder ends up with no children
                // and loses its arrow.
                node.Expand();
            }
            finally
            {
                EndUpdate();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            if (!IsDisposed && generation == this.generation && node.TreeView == this)
            {
                node.Nodes.Clear();
                // The message node has no NodeTag, so it cannot be selected as a location and the
                // folder is not loaded again.
                node.Nodes.Add(new TreeNode(Localizer.Localize(StringCache.CachedString767(), StringCache.CachedString768())) { ForeColor = Palette.MutedTextColor });
            }
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // X is fixed at 1 so a click anywhere across the full-width row finds its node.
        TreeNode? clicked = GetNodeAt(1, e.Y);
        if (clicked is not null && e.Button == MouseButtons.Left && clicked.Nodes.Count > 0)
        {
            // Uses the same left offset as OnDrawNode. At level 1 with Indent 20 the arrow is at
            // 28, so clicks from x 25 to 40 toggle the node.
            int arrow = 8 + clicked.Level * Indent;
            if (e.X >= arrow - 3 && e.X <= arrow + 12)
            {
                if (clicked.IsExpanded)
                {
                    clicked.Collapse();
                }
                else
                {
                    clicked.Expand();
                }
                // Returning without calling the base handler keeps the arrow click from also
                // selecting the row.
                return;
            }
        }
        base.OnMouseDown(e);
    }

    protected override void OnDrawNode(DrawTreeNodeEventArgs e)
    {
        if (e.Node is null)
        {
            return;
        }
        bool selected = e.Node == SelectedNode;
        Rectangle rowBounds = new(0, e.Bounds.Top, ClientSize.Width, ItemHeight);
        using SolidBrush background = new(selected ? Palette.HoverBackColor : Palette.SurfaceColor);
        e.Graphics.FillRectangle(background, rowBounds);
        // Each level moves the content right by Indent; the arrow starts here, the icon 15 pixels
        // further on and the label 40 pixels further on.
        int left = 8 + e.Node.Level * Indent;
        if (e.Node.Nodes.Count > 0)
        {
            using Pen line = new(Palette.MutedTextColor, 1.5f);
            int middle = rowBounds.Top + rowBounds.Height / 2;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (e.Node.IsExpanded)
            {
                e.Graphics.DrawLines(line, [new Point(left, middle - 2), new Point(left + 4, middle + 2), new Point(left + 8, middle - 2)]);
            }
            else
            {
                e.Graphics.DrawLines(line, [new Point(left + 2, middle - 4), new Point(left + 6, middle), new Point(left + 2, middle + 4)]);
            }
        }
        int imageIndex = e.Node.Tag is NodeTag item ? item.Icon : 0;
        // With ItemHeight 34 the 18-pixel icon starts (34 - 18) / 2 = 8 pixels below the row top.
        // Placeholder and message nodes have no NodeTag and fall back to icon 0.
        e.Graphics.DrawImage(icons[imageIndex], left + 15, rowBounds.Top + (rowBounds.Height - 18) / 2, 18, 18);
        Rectangle labelBounds = new(left + 40, rowBounds.Top, Math.Max(0, ClientSize.Width - left - 44), rowBounds.Height);
        // NoPrefix draws '&' in folder names literally instead of as an underline marker.
        TextRenderer.DrawText(e.Graphics, e.Node.Text, Font, labelBounds, selected ? Palette.AccentHoverColor : Palette.TextColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        if (selected && Focused)
        {
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(rowBounds, -2, -2), Palette.AccentHoverColor, Palette.HoverBackColor);
        }
    }

    private void SelectNode(object? sender, TreeViewEventArgs e)
    {
        // Placeholder and message nodes carry no NodeTag and are ignored.
        if (suppress || e.Node?.Tag is not NodeTag location)
        {
            return;
        }

        if (location.Archive)
        {
            archiveFolderRequested?.Invoke(location.Path);
        }
        else
        {
            directoryRequested?.Invoke(location.Path);
        }
    }

    private async void ExpandNode(object? sender, TreeViewCancelEventArgs e)
    {
        // Loads only in default mode and only while the single child is still the untouched
        // placeholder; nodes already loaded or being loaded expand normally.
        if (e.Node?.Tag is not NodeTag location || loaded || e.Node.Nodes.Count != 1 || e.Node.Nodes[0].Tag != placeholder)
        {
            return;
        }
        // Expansion is cancelled here, and LoadChildren expands the node itself once the real
        // children are in place.
        e.Cancel = true;
        await LoadChildren(e.Node, location.Path);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Raising the generation makes a load still in flight discard its results once it
            // completes.
            generation++;
            foreach (Image icon in icons)
            {
                icon.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Path is a file-system path, or an archive entry path when Archive is set, which also picks
    /// the event SelectNode raises; Icon indexes the icons list.
    /// </summary>
    private sealed record NodeTag(string Path, bool Archive, int Icon);
}
