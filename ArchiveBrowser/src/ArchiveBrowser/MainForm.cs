/*
 * Main window of an archive browser. The constructor builds a five-row layout, configures a
 * virtual-mode grid, picks the folder tree's root, applies saved preferences, and then attaches
 * every control event to its handler. Those handlers share the form's state: the folder or archive
 * being viewed, its manifest, the busy and operation flags, the cancellation source and the
 * navigation history stack. ListEntries builds the rows for a disk folder, or the list of drives
 * when given an empty path. The grid stores no values and asks for each cell through a callback
 * that receives four preloaded icons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App.Compressor;
using App.Text;
using Jalrinix.Core;

namespace ArchiveBrowser;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Null while no cancellable operation exists; read through OperationCancellationToken rather
    /// than directly.
    /// </summary>
    private CancellationTokenSource? cancellationSource;
    private readonly LaunchOptions launchOptions;
    private string? currentFolder;
    private string? archivePath;
    private ArchiveManifest? archiveManifest;
    private bool isOperationRunning;
    private bool isBusy;
    private bool isHistoryPaused;
    private int loadGeneration;
    private ProgressReporter? progressReporter;
    private ProgressForm? progressForm;
    private Point? mouseDownPoint;
    private bool dragActive;
    private bool jobSucceeded;

    /// <summary>
    /// Falls back to CancellationToken.None, which can never be cancelled, so callers can pass a
    /// token without first checking for a null source.
    /// </summary>
    private CancellationToken OperationCancellationToken => cancellationSource?.Token ?? CancellationToken.None;

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The cancel request is made before base.OnFormClosing, which raises the FormClosing event
        // and so runs RefuseClosingWhileBusy; that handler can still stop the close after
        // cancellation has been asked for.
        if (isOperationRunning)
            progressForm?.RequestCancel();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Declared as DataGridView but holds an EntryGrid instance, so only the base-class members are
    /// used through this field.
    /// </summary>
    private readonly DataGridView entryGrid = new EntryGrid();
    private readonly TextBox pathBox = new TextBox();
    private readonly Label statusLabel = Palette.CreateLabel(Localizer.Localize(StringCache.CachedString342(), StringCache.CachedString343()), true);
    private readonly Label pathLabel = Palette.CreateLabel(StringCache.CachedString99(), true);
    private readonly Label hintLabel = Palette.CreateLabel(Localizer.Localize(StringCache.CachedString344(), StringCache.CachedString345()), true);
    private readonly Button addButton = Palette.CreateThemedButton(Localizer.Localize(StringCache.CachedString346(), StringCache.CachedString347()), true);
    private readonly Button openButton = Palette.CreateThemedButton(Localizer.Localize(StringCache.CachedString348(), StringCache.CachedString349()), false);
    private readonly Button extractButton = Palette.CreateThemedButton(Localizer.Localize(StringCache.CachedString206(), StringCache.CachedString207()), false);
    private readonly Button verifyButton = Palette.CreateThemedButton(Localizer.Localize(StringCache.CachedString350(), StringCache.CachedString351()), false);
    private readonly Button backButton = Palette.CreateThemedButton(StringCache.CachedString99(), false);
    private readonly Button upButton = Palette.CreateThemedButton(StringCache.CachedString99(), false);
    private readonly Button reloadButton = Palette.CreateThemedButton(StringCache.CachedString99(), false);
    private readonly Button menuButton = Palette.CreateThemedButton(Localizer.Localize(StringCache.CachedString352(), StringCache.CachedString353()), false);
    private readonly Button optionsButton = Palette.CreateThemedButton(Localizer.Localize(StringCache.CachedString354(), StringCache.CachedString355()), false);
    private readonly FileSystemView folderTree = new FileSystemView();
    private readonly ContextMenuStrip contextMenu = new ContextMenuStrip();
    private readonly ToolTip hintTips = new ToolTip();
    /// <summary>
    /// Rendered icons keyed by name plus colour, filled by LoadIcon and kept for the life of the
    /// form.
    /// </summary>
    private readonly Dictionary<string, Image> iconCache = new Dictionary<string, Image>();
    private readonly Stack<ArchiveLocation> folderHistory = new Stack<ArchiveLocation>();
    private readonly UserPreferences preferences = UserPreferences.Load();
    /// <summary>
    /// Rows shown in the grid; replaced as a whole list rather than edited in place.
    /// </summary>
    private List<ListItem> currentEntries = new List<ListItem>();
    private string archiveFolder = StringCache.CachedString99();
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so OnRefreshTick may touch controls
    /// directly; 125 ms gives eight ticks per second.
    /// </summary>
    private readonly System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer { Interval = 125 };
    private readonly Stopwatch elapsedTimer = new Stopwatch();
    private string operationTitle = StringCache.CachedString99();
    private string resultMessage = StringCache.CachedString99();
    private readonly ArchiveSource archiveSource = new ArchiveSource();

    public MainForm(LaunchOptions? request = null)
    {
        // A missing request means a plain browse launch with no paths.
        launchOptions = request ?? new LaunchOptions(Jalrinix.Desktop.LaunchAction.Browse, Array.Empty<string>());
        Palette.ApplyFormTheme(this);
        Text = StringCache.CachedString356();
        ClientSize = new Size(1100, 700);
        MinimumSize = new Size(830, 500);
        StartPosition = FormStartPosition.CenterScreen;
        // Lets the form's KeyDown handler see keys before the focused child control gets them.
        KeyPreview = true;

        BuildLayout();
        ConfigureGrid();
        // If an archive path was chosen at launch, the tree is rooted there; otherwise it shows
        // its default roots.
        string? selectedArchive = GetSelectedArchivePath();
        if (selectedArchive != null)
            folderTree.SetRootPath(selectedArchive);
        else
            folderTree.LoadDefaultRoots();
        // Must run after BuildLayout, which hides the tree, so the saved sidebar preference is
        // what decides visibility.
        folderTree.Visible = preferences.Sidebar;
        // Overrides the 36-pixel height set in ConfigureGrid; a compact preference gives 28-pixel
        // rows.
        entryGrid.RowTemplate.Height = preferences.Compact ? 28 : 36;

        addButton.Click += OnAddClicked;
        openButton.Click += OnOpenClicked;
        extractButton.Click += OnExtractClicked;
        verifyButton.Click += OnVerifyClicked;
        backButton.Click += OnBackClicked;
        upButton.Click += OnUpClicked;
        reloadButton.Click += OnReloadClicked;
        menuButton.Click += PositionDropdownMenu;
        optionsButton.Click += OnOptionsClicked;
        pathBox.KeyDown += OnPathBoxKeyDown;
        entryGrid.CellDoubleClick += OnCellDoubleClick;
        entryGrid.SelectionChanged += OnSelectionChanged;
        entryGrid.CellMouseDown += OnCellMouseDown;
        // The chained assignment makes both the form and the grid drop targets, and both use the
        // same DragEnter and DragDrop handlers, so a drop lands the same way on either.
        AllowDrop = entryGrid.AllowDrop = true;
        DragEnter += UpdateDragEffect;
        entryGrid.DragEnter += UpdateDragEffect;
        DragDrop += HandleDropAsync;
        entryGrid.DragDrop += HandleDropAsync;
        entryGrid.MouseDown += RememberClickPoint;
        entryGrid.MouseMove += HandleDragStartAsync;
        KeyDown += OnKeyDownAsync;
        Shown += OnShown;
        FormClosing += RefuseClosingWhileBusy;
        refreshTimer.Tick += OnRefreshTick;
        FormClosed += OnFormClosed;
        // Sets the initial enabled state of the buttons before the form is first shown.
        UpdateButtonStates();
    }

    private void BuildLayout()
    {
        // Row indexes 0 to 4 match the Controls.Add calls below: header, toolbar and address bar
        // at fixed heights of 58, 63 and 54, the grid row taking all remaining height, and a
        // 38-pixel status bar.
        var linkTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = Palette.BackgroundColor, Margin = Padding.Empty };
        linkTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var h in new[] { 58, 63, 54 })
        {
            linkTable.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        }
        linkTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        linkTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        Controls.Add(linkTable);

        // Three columns: the banner is auto-sized on the left, the middle is a spacer, and the
        // right holds the options panel.
        var buttonTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(20, 8, 16, 8), Margin = Padding.Empty, BackColor = Palette.SurfaceColor };
        buttonTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttonTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The right column is fixed at 195 pixels for the options button and the two links, and the
        // middle column absorbs any extra width.
        buttonTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 195));
        var info = new AboutBanner { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 24, 0) };
        // Auto-sizes to its contents and is anchored right, so the options button and the two
        // links stack in one column against the right edge.
        var infoPanel = new TableLayoutPanel
        {
            ColumnCount = 1,
            RowCount = 3,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Anchor = AnchorStyles.Right,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = Palette.SurfaceColor
        };
        infoPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < 3; i++)
        {
            infoPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        var firstLink = SupportLinks.CreateWebsiteLink(this);
        firstLink.Name = StringCache.WebsiteLinkName();
        firstLink.Anchor = AnchorStyles.Right;
        firstLink.Margin = new Padding(0, 8, 0, 0);
        var secondLink = SupportLinks.CreateFeedbackLink(this);
        secondLink.Name = StringCache.FeedbackLinkName();
        secondLink.Anchor = AnchorStyles.Right;
        secondLink.Margin = new Padding(0, 6, 0, 0);
        hintLabel.Visible = false;

        optionsButton.Image = LoadIcon(StringCache.CachedString357(), Palette.AccentColor);
        optionsButton.AutoSize = false;
        optionsButton.Dock = DockStyle.None;
        optionsButton.Anchor = AnchorStyles.Right;
        optionsButton.Margin = Padding.Empty;
        optionsButton.TextAlign = ContentAlignment.MiddleCenter;
        optionsButton.ImageAlign = ContentAlignment.MiddleLeft;
        optionsButton.TextImageRelation = TextImageRelation.Overlay;
        infoPanel.Controls.Add(optionsButton, 0, 0);
        infoPanel.Controls.Add(firstLink, 0, 1);
        infoPanel.Controls.Add(secondLink, 0, 2);
        buttonTable.Controls.Add(info, 0, 0);
        buttonTable.Controls.Add(infoPanel, 2, 0);
        linkTable.Controls.Add(buttonTable, 0, 0);
        // ResizeButton runs again whenever the font or DPI of the options button, either link or
        // the banner changes, and it is called once below for the initial state.
        optionsButton.FontChanged += (_, _) => ResizeButton();
        optionsButton.OnDpiChangedAfterParent((_, _) => ResizeButton());
        firstLink.FontChanged += (_, _) => ResizeButton();
        secondLink.FontChanged += (_, _) => ResizeButton();
        firstLink.OnDpiChangedAfterParent((_, _) => ResizeButton());
        secondLink.OnDpiChangedAfterParent((_, _) => ResizeButton());
        info.FontChanged += (_, _) => ResizeButton();
        info.OnDpiChangedAfterParent((_, _) => ResizeButton());
        ResizeButton();

        // Without wrapping, buttons stay on a single row, and any that do not fit the width are
        // cut off rather than moved to a second line.
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(18, 12, 12, 10), Margin = Padding.Empty };
        addButton.Image = LoadIcon(StringCache.CachedString329(), addButton.ForeColor);
        openButton.Image = LoadIcon(StringCache.CachedString328(), Palette.MutedTextColor);
        extractButton.Image = LoadIcon(StringCache.CachedString358(), Palette.MutedTextColor);
        verifyButton.Image = LoadIcon(StringCache.CachedString327(), Palette.AccentColor);
        menuButton.Image = LoadIcon(StringCache.CachedString359(), Palette.AccentColor);
        toolbar.Controls.AddRange(new Control[] { addButton, openButton, extractButton, verifyButton, menuButton });
        linkTable.Controls.Add(toolbar, 0, 1);

        // Columns are back, up, the path box filling the remaining width, and reload, each button
        // column 44 pixels wide.
        var addressBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Padding = new Padding(18, 5, 18, 10), Margin = Padding.Empty };
        addressBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
        addressBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
        addressBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        addressBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
        // Back, up and reload share one square style with a minimum of 36 by 36 and a 6-pixel
        // gap on the right. They fill the 44-pixel columns of the address bar.
        foreach (var b in new[] { backButton, upButton, reloadButton })
        {
            b.MinimumSize = new Size(36, 36);
            b.Padding = Padding.Empty;
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(0, 0, 6, 0);
        }
        backButton.Image = LoadIcon(StringCache.CachedString360(), Palette.AccentColor);
        upButton.Image = LoadIcon(StringCache.CachedString361(), Palette.AccentColor);
        reloadButton.Image = LoadIcon(StringCache.CachedString362(), Palette.AccentColor);
        backButton.AccessibleName = Localizer.Localize(StringCache.CachedString363(), StringCache.CachedString364());
        upButton.AccessibleName = Localizer.Localize(StringCache.CachedString365(), StringCache.CachedString366());
        reloadButton.AccessibleName = Localizer.Localize(StringCache.CachedString367(), StringCache.CachedString368());
        hintTips.SetToolTip(backButton, Localizer.Localize(StringCache.CachedString369(), StringCache.CachedString370()));
        hintTips.SetToolTip(upButton, Localizer.Localize(StringCache.CachedString371(), StringCache.CachedString372()));
        hintTips.SetToolTip(reloadButton, Localizer.Localize(StringCache.CachedString373(), StringCache.CachedString374()));
        hintTips.SetToolTip(addButton, Localizer.Localize(StringCache.CachedString375(), StringCache.CachedString376()));
        hintTips.SetToolTip(extractButton, Localizer.Localize(StringCache.CachedString377(), StringCache.CachedString378()));
        pathBox.Dock = DockStyle.Fill;
        pathBox.Margin = new Padding(4, 5, 10, 0);
        pathBox.BorderStyle = BorderStyle.FixedSingle;
        pathBox.BackColor = Palette.BackgroundColor;
        pathBox.ForeColor = Palette.TextColor;
        pathBox.AccessibleName = Localizer.Localize(StringCache.CachedString379(), StringCache.CachedString380());
        addressBar.Controls.Add(backButton, 0, 0);
        addressBar.Controls.Add(upButton, 1, 0);
        addressBar.Controls.Add(pathBox, 2, 0);
        addressBar.Controls.Add(reloadButton, 3, 0);
        linkTable.Controls.Add(addressBar, 0, 2);

        // The grid is added before the tree on purpose. Windows Forms docks controls starting from
        // the end of the collection, so the tree claims its 220-pixel left strip first and the
        // Fill grid takes what remains. In the reverse order the grid would lie under the tree.
        var gridPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 0, 18, 0), Margin = Padding.Empty };
        folderTree.Dock = DockStyle.Left;
        folderTree.Width = 220;
        folderTree.Visible = false;
        // The async lambda awaits the load, so the tree's event returns before loading finishes.
        folderTree.DirectoryRequested += async path => await LoadDirectoryAsync(path);
        folderTree.ArchiveFolderRequested += HandlePath;
        gridPanel.Controls.Add(entryGrid);
        gridPanel.Controls.Add(folderTree);
        linkTable.Controls.Add(gridPanel, 0, 3);

        // The status text gets 70 percent and the path text 30 percent of the width left after the
        // auto-sized button column.
        var buttonPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(20, 2, 20, 1), Margin = Padding.Empty, BackColor = Palette.SurfaceColor };
        buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
        buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        statusLabel.Dock = pathLabel.Dock = DockStyle.Fill;
        statusLabel.AutoSize = pathLabel.AutoSize = false;
        // With auto-size off and Dock Fill, long text is cut with an ellipsis instead of widening
        // the label and pushing the layout.
        statusLabel.AutoEllipsis = pathLabel.AutoEllipsis = true;
        pathLabel.TextAlign = ContentAlignment.MiddleRight;
        var actionButton = Palette.CreateThemedButton(Localizer.Localize(StringCache.CachedString381(), StringCache.CachedString382()), false);
        actionButton.Name = StringCache.CachedString383();
        actionButton.AccessibleName = Localizer.Localize(StringCache.CachedString384(), StringCache.CachedString385());
        actionButton.AccessibleDescription = Localizer.Localize(StringCache.CachedString386(), StringCache.CachedString387());
        actionButton.MinimumSize = Size.Empty;
        actionButton.Padding = new Padding(10, 0, 10, 0);
        actionButton.Margin = new Padding(12, 0, 0, 0);
        actionButton.Anchor = AnchorStyles.Right;
        // In high contrast the button uses system colours instead of theme colours so that it
        // follows the user's contrast scheme.
        actionButton.BackColor = Palette.IsHighContrast ? SystemColors.Control : Palette.HoverBackColor;
        actionButton.ForeColor = Palette.IsHighContrast ? SystemColors.ControlText : Palette.MutedTextColor;
        hintTips.SetToolTip(actionButton, Localizer.Localize(StringCache.CachedString388(), StringCache.CachedString389()));
        actionButton.Click += OnHardwareReportClicked;
        actionButton.FontChanged += (_, _) => UpdateButtonHeight();
        actionButton.OnDpiChangedAfterParent((_, _) => UpdateButtonHeight());
        buttonPanel.Controls.Add(statusLabel, 0, 0);
        buttonPanel.Controls.Add(pathLabel, 1, 0);
        buttonPanel.Controls.Add(actionButton, 2, 0);
        linkTable.Controls.Add(buttonPanel, 0, 4);
        // Sets the height once now; the FontChanged and DPI hooks above repeat this call later.
        UpdateButtonHeight();
        contextMenu.Renderer = new MenuRenderer();
    }

    private Image LoadIcon(string name, Color color)
    {
        // The key joins the name with the colour's ARGB integer, so one icon drawn in two colours
        // is cached as two images. For example, a name with black (ARGB -16777216) and the same
        // name with another colour get different keys.
        string key = name + color.ToArgb().ToString();
        if (!iconCache.TryGetValue(key, out Image? image))
        {
            // Rendered once at 20 pixels; later calls with the same key return the same Image
            // instance, so several controls may share one image.
            image = Palette.RenderIcon(name, 20, color);
            iconCache.Add(key, image);
        }
        return image;
    }

    private void ConfigureGrid()
    {
        entryGrid.Dock = DockStyle.Fill;
        entryGrid.BackgroundColor = Palette.BackgroundColor;
        entryGrid.BorderStyle = BorderStyle.None;
        // In virtual mode the grid keeps no cell values and raises CellValueNeeded for each cell
        // it paints.
        entryGrid.ReadOnly = entryGrid.VirtualMode = true;
        entryGrid.AllowUserToAddRows = entryGrid.AllowUserToDeleteRows = entryGrid.AllowUserToResizeRows = false;
        entryGrid.RowHeadersVisible = false;
        entryGrid.MultiSelect = true;
        entryGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        entryGrid.AutoGenerateColumns = false;
        entryGrid.EnableHeadersVisualStyles = false;
        entryGrid.ColumnHeadersHeight = 36;
        entryGrid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        entryGrid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Palette.BackgroundColor,
            ForeColor = Palette.AccentColor,
            SelectionBackColor = Palette.BackgroundColor,
            SelectionForeColor = Palette.AccentColor,
            // Mono paints header text with this style's own Font and does not inherit the grid's.
            Font = entryGrid.Font,
            Padding = new Padding(6, 0, 6, 0)
        };
        entryGrid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Palette.BackgroundColor,
            ForeColor = Palette.TextColor,
            SelectionBackColor = Palette.HoverBackColor,
            SelectionForeColor = Palette.MutedTextColor,
            // Mono paints cell text with this style's own Font as well.
            Font = entryGrid.Font,
            Padding = new Padding(6, 0, 6, 0)
        };
        // Default row height; the constructor may change it afterwards based on the compact
        // preference.
        entryGrid.RowTemplate.Height = 36;
        entryGrid.GridColor = Palette.BorderColor;
        entryGrid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        entryGrid.Columns.Add(new DataGridViewImageColumn { Name = StringCache.CachedString390(), HeaderText = StringCache.CachedString99(), Width = 34, ImageLayout = DataGridViewImageCellLayout.Normal, SortMode = DataGridViewColumnSortMode.NotSortable });
        // Programmatic sort mode means a header click does not reorder rows by itself; sorting is
        // left to OnColumnHeaderClick.
        entryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringCache.CachedString391(), HeaderText = Localizer.Localize(StringCache.CachedString392(), StringCache.CachedString391()), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 180, SortMode = DataGridViewColumnSortMode.Programmatic });
        entryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringCache.CachedString393(), HeaderText = Localizer.Localize(StringCache.CachedString394(), StringCache.CachedString393()), Width = 125, SortMode = DataGridViewColumnSortMode.Programmatic, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        entryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringCache.CachedString395(), HeaderText = Localizer.Localize(StringCache.CachedString396(), StringCache.CachedString395()), Width = 180, SortMode = DataGridViewColumnSortMode.Programmatic });
        // In high contrast the folder icon uses the theme text colour instead of the fixed amber
        // colour.
        Image folderIcon = LoadIcon(StringCache.CachedString397(), SystemInformation.HighContrast ? Palette.TextColor : Color.FromArgb(188, 133, 29));
        Image archiveIcon = LoadIcon(StringCache.CachedString398(), Palette.MutedTextColor);
        Image fileIcon = LoadIcon(StringCache.CachedString399(), Palette.AccentColor);
        Image driveIcon = LoadIcon(StringCache.CachedString400(), Palette.MutedTextColor);
        // The four icons are loaded once here and captured by the lambda, so every cell request
        // reuses them instead of looking them up again.
        entryGrid.CellValueNeeded += (sender, e) => OnCellValueNeeded(e, folderIcon, archiveIcon, fileIcon, driveIcon);
        entryGrid.ColumnHeaderMouseClick += (sender, e) => OnColumnHeaderClick(e);
    }

    private static List<ListItem> ListEntries(string path)
    {
        // An empty path stands for the top level: only drives reporting IsReady are listed, which
        // leaves out, for example, empty removable drives.
        if (path.Length == 0)
            return DriveInfo.GetDrives().Where(drive => drive.IsReady).Select(CreateDriveEntry).ToList();

        var entries = new List<ListItem>();
        foreach (FileSystemInfo info in new DirectoryInfo(path).EnumerateFileSystemInfos())
        {
            // Each entry is wrapped on its own, so an entry whose details throw an IO or access
            // error is skipped while the rest of the folder still loads.
            try
            {
                bool isDirectory = (info.Attributes & FileAttributes.Directory) != 0;
                // Directories get a size of 0; files are cast to FileInfo to read their length.
                entries.Add(new ListItem(info.Name, info.FullName, null, isDirectory, isDirectory ? 0L : ((FileInfo)info).Length, DescribeFileType(info.Name, isDirectory), false));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }
        // Sorting on !IsDirectory puts directories first, because false sorts before true. Names
        // are then compared case-insensitively in the current culture, so folder "B" with files
        // "a.zip" and "C.txt" gives B, a.zip, C.txt.
        return entries.OrderBy(entry => !entry.IsDirectory).ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
