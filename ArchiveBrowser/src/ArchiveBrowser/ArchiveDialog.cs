/*
 * Shows a modal form that collects the settings for building an archive: the output path, a
 * compression profile, an optional password and the list of source files and folders. The
 * constructor builds a nine-row layout, fills the source list with full, de-duplicated paths and
 * proposes an output path that UniquePath keeps clear of existing entries. Rows 5 and 7 start at
 * zero height, and UpdateLayout opens them by growing the client area from a base height that is
 * captured only once. Confirm validates everything and sets DialogResult to OK, after which
 * callers read OutputPath, Profile, Sources and Password.
 */
using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using App.Compressor;
using App.Text;
using Jalrinix.Core;

namespace ArchiveBrowser;

internal sealed class ArchiveDialog : System.Windows.Forms.Form
{
    #region Controls
    private readonly System.Windows.Forms.TextBox
    outputPathBox = new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        PlaceholderText = Localizer.Localize(StringCache.aw(), StringCache.aX())
    };
    private readonly System.Windows.Forms.ComboBox
    profileBox = new()
    {
        DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
        Dock = System.Windows.Forms.DockStyle.Fill
    };
    private readonly System.Windows.Forms.Label
    filesLabel = Palette.CreateLabel(StringCache.ax(), true);
    private readonly System.Windows.Forms.ListBox
    filesList = new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        IntegralHeight = false,
        BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle
    };
    /// <summary>
    /// Holds the working source list. filesList is always rebuilt from it in the same order, so a
    /// selected index in filesList is also the index of that entry here, which the remove handler
    /// depends on.
    /// </summary>
    private readonly System.Collections.Generic.List<string>
    sourcePaths;
    private readonly System.Windows.Forms.TableLayoutPanel
    mainLayout = new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        ColumnCount = 1,
        RowCount = 9,
        Padding = new System.Windows.Forms.Padding(24),
        BackColor = Palette.BackgroundColor
    };
    private readonly System.Windows.Forms.Button
    toggleFilesButton;
    private readonly System.Windows.Forms.CheckBox
    passwordCheck = new()
    {
        Text = Localizer.Localize(StringCache.aY(), StringCache.ay()),
        AutoSize = true
    };
    private readonly System.Windows.Forms.TextBox
    passwordBox = new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        UseSystemPasswordChar = true,
        MaxLength = 1024
    },
    confirmBox = new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        UseSystemPasswordChar = true,
        MaxLength = 1024
    };
    private readonly System.Windows.Forms.Panel
    passwordPanel = new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        Margin = System.Windows.Forms.Padding.Empty,
        Visible = false
    };
    #endregion
    /// <summary>
    /// Client height with both optional rows collapsed. Zero means it has not been captured yet.
    /// Keeping one fixed base lets repeated toggles add to the same number instead of compounding.
    /// </summary>
    private int
    baseHeight;
    private bool filesExpanded;
    /// <summary>
    /// Trims the text and resolves it to an absolute path. A blank or malformed entry makes
    /// GetFullPath throw, and both Confirm and BrowseOutput catch that.
    /// </summary>
    internal string OutputPath
        => System.IO.Path.GetFullPath(outputPathBox.Text.Trim());
    /// <summary>
    /// Maps index 0 to Fast and 2 to Small. Every other index, including the default 1 and -1 for
    /// no selection, gives Balanced. The indices must stay in the order the items are added to
    /// profileBox.
    /// </summary>
    internal CompressionProfile Profile
        => profileBox.SelectedIndex switch
        {
            0 => CompressionProfile.Fast,
            2 => CompressionProfile.Small,
            _ => CompressionProfile.Balanced
        };
    /// <summary>
    /// Returns a new array, so callers cannot change the dialog's list through it.
    /// </summary>
    internal string[] Sources
        => [.. sourcePaths];
    /// <summary>
    /// Returns null when the password option is off. When it is on, Confirm has already rejected an
    /// empty or unconfirmed password before OK is set.
    /// </summary>
    internal string? Password
        => passwordCheck.Checked ? passwordBox.Text : null;
    internal ArchiveDialog(string[] sources, string initialFolder)
    {
        // Resolves each source to a full path and drops duplicates ignoring case, keeping the
        // first occurrence. For example, "C:\A\x.txt" and "c:\a\X.TXT" become one entry.
        sourcePaths = [.. sources.Select(System.IO.Path.GetFullPath).Distinct(System.StringComparer.OrdinalIgnoreCase)];
        Palette.ApplyFormTheme(this);
        Text = Localizer.Localize(StringCache.aZ(), StringCache.az());
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        // This is the collapsed size. UpdateLayout later adds the password and file-list heights
        // on top of it.
        ClientSize = new(650, 370);
        mainLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        // Row heights in order: title, subtitle, output row, profile, password checkbox, password
        // panel (index 5, closed), files header, files panel (index 7, closed), and a buttons row
        // that fills the rest. UpdateLayout resizes rows 5 and 7 by index, so this order must not
        // change.
        mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 35));
        mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 29));
        mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44));
        mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 70));
        mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 35));
        mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 0));
        mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 35));
        mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 0));
        mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100));
        Controls.Add(mainLayout);
        System.Windows.Forms.Label title = Palette.CreateLabel(Localizer.Localize(StringCache.BA(), StringCache.Ba()), false);
        title.Font = new System.Drawing.Font(Font.FontFamily, 16, System.Drawing.FontStyle.Bold);
        title.ForeColor = Palette.AccentColor;
        mainLayout.Controls.Add(title, 0, 0);
        mainLayout.Controls.Add(Palette.CreateLabel(Localizer.Localize(StringCache.BB(), StringCache.Bb()), false), 0, 1);
        System.Windows.Forms.TableLayoutPanel outputRow = new()
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = System.Windows.Forms.Padding.Empty
        };
        outputRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        outputRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 112));
        outputPathBox.Margin = new System.Windows.Forms.Padding(0, 2, 10, 0);
        outputPathBox.BackColor = Palette.BackgroundColor;
        outputPathBox.ForeColor = Palette.TextColor;
        outputPathBox.AccessibleName = Localizer.Localize(StringCache.BC(), StringCache.Bc());
        System.Windows.Forms.Button browse = Palette.CreateThemedButton(Localizer.Localize(StringCache.BD(), StringCache.Bd()), false);
        browse.Dock = System.Windows.Forms.DockStyle.Top;
        browse.Margin = System.Windows.Forms.Padding.Empty;
        browse.Click += (_, _) => BrowseOutput();
        outputRow.Controls.Add(outputPathBox, 0, 0);
        outputRow.Controls.Add(browse, 1, 0);
        mainLayout.Controls.Add(outputRow, 0, 2);
        System.Windows.Forms.TableLayoutPanel formatRow = new()
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = System.Windows.Forms.Padding.Empty
        };
        formatRow.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28));
        formatRow.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100));
        formatRow.Controls.Add(Palette.CreateLabel(Localizer.Localize(StringCache.BE(), StringCache.Be()), false), 0, 0);
        profileBox.Items.AddRange([Localizer.Localize(StringCache.BF(), StringCache.Bf()), Localizer.Localize(StringCache.BG(), StringCache.Bg()), Localizer.Localize(StringCache.BH(), StringCache.Bh())]);
        // The middle entry is preselected, and Profile maps it to Balanced.
        profileBox.SelectedIndex = 1;
        profileBox.Margin = System.Windows.Forms.Padding.Empty;
        profileBox.BackColor = Palette.BackgroundColor;
        profileBox.ForeColor = Palette.TextColor;
        profileBox.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        profileBox.AccessibleName = Localizer.Localize(StringCache.BI(), StringCache.Bi());
        formatRow.Controls.Add(profileBox, 0, 1);
        mainLayout.Controls.Add(formatRow, 0, 3);
        passwordCheck.ForeColor = Palette.TextColor;
        passwordCheck.Margin = new System.Windows.Forms.Padding(0, 5, 0, 0);
        mainLayout.Controls.Add(passwordCheck, 0, 4);
        System.Windows.Forms.TableLayoutPanel pwd = new()
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 4,
            Margin = System.Windows.Forms.Padding.Empty
        };
        pwd.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50));
        pwd.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50));
        // Heights for the four password rows: captions, the two text boxes, the show checkbox and
        // the full-width match label.
        foreach (int size in new[] { 25, 38, 29, 28 })
        {
            pwd.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, size));
        }
        pwd.Controls.Add(Palette.CreateLabel(StringCache.aT(), false), 0, 0);
        pwd.Controls.Add(Palette.CreateLabel(Localizer.Localize(StringCache.BJ(), StringCache.Bj()), false), 1, 0);
        passwordBox.BackColor = confirmBox.BackColor = Palette.SurfaceColor;
        passwordBox.ForeColor = confirmBox.ForeColor = Palette.TextColor;
        passwordBox.Margin = new System.Windows.Forms.Padding(0, 2, 12, 0);
        confirmBox.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        passwordBox.AccessibleName = Localizer.Localize(StringCache.BK(), StringCache.Bk());
        confirmBox.AccessibleName = Localizer.Localize(StringCache.BL(), StringCache.Bl());
        pwd.Controls.Add(passwordBox, 0, 1);
        pwd.Controls.Add(confirmBox, 1, 1);
        System.Windows.Forms.CheckBox show = new()
        {
            Text = Localizer.Localize(StringCache.at(), StringCache.aU()),
            AutoSize = true,
            ForeColor = Palette.MutedTextColor,
            Margin = new System.Windows.Forms.Padding(0, 1, 0, 0)
        };
        // Unmasks or masks both boxes together, so the two fields always show the same way.
        show.CheckedChanged += (_, _) =>
            passwordBox.UseSystemPasswordChar = confirmBox.UseSystemPasswordChar = !show.Checked;
        pwd.Controls.Add(show, 0, 2);
        pwd.SetColumnSpan(show, 2);
        System.Windows.Forms.Label match = Palette.CreateLabel(Localizer.Localize(StringCache.BM(), StringCache.Bm()), true);
        match.AutoSize = false;
        match.Dock = System.Windows.Forms.DockStyle.Fill;
        match.AutoEllipsis = true;
        pwd.Controls.Add(match, 0, 3);
        pwd.SetColumnSpan(match, 2);
        passwordPanel.Controls.Add(pwd);
        mainLayout.Controls.Add(passwordPanel, 0, 5);
        // When the option is unchecked, the handler clears both boxes and unchecks show, so
        // turning it on again starts empty and masked. The panel is made visible and resized
        // before passwordBox.Focus is called, because a hidden control cannot take focus.
        passwordCheck.CheckedChanged += (_, _) =>
        {
            passwordPanel.Visible = passwordCheck.Checked;
            if (!passwordCheck.Checked)
            {
                passwordBox.Clear();
                confirmBox.Clear();
                show.Checked = false;
            }
            UpdateLayout();
            if (passwordCheck.Checked)
            {
                passwordBox.Focus();
            }
        };
        System.Windows.Forms.TableLayoutPanel filesHeader = new()
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = System.Windows.Forms.Padding.Empty
        };
        filesHeader.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        filesHeader.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 116));
        filesLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        filesHeader.Controls.Add(filesLabel, 0, 0);
        toggleFilesButton = Palette.CreateThemedButton(Localizer.Localize(StringCache.BN(), StringCache.Bn()), false);
        toggleFilesButton.MinimumSize = new System.Drawing.Size(0, 30);
        toggleFilesButton.Padding = new System.Windows.Forms.Padding(8, 0, 8, 0);
        toggleFilesButton.Margin = System.Windows.Forms.Padding.Empty;
        toggleFilesButton.Click += (_, _) => ToggleFiles();
        filesHeader.Controls.Add(toggleFilesButton, 1, 0);
        mainLayout.Controls.Add(filesHeader, 0, 6);
        System.Windows.Forms.TableLayoutPanel filesPanel = new()
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new System.Windows.Forms.Padding(0, 5, 0, 0)
        };
        filesPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100));
        filesPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 42));
        filesList.BackColor = Palette.SurfaceColor;
        filesList.ForeColor = Palette.TextColor;
        filesList.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
        filesList.HorizontalScrollbar = true;
        filesList.AccessibleName = Localizer.Localize(StringCache.BO(), StringCache.Bo());
        filesPanel.Controls.Add(filesList, 0, 0);
        System.Windows.Forms.FlowLayoutPanel listButtons = new()
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            WrapContents = false,
            Padding = new System.Windows.Forms.Padding(0, 3, 0, 0),
            Margin = System.Windows.Forms.Padding.Empty
        };
        System.Windows.Forms.Button add = Palette.CreateThemedButton(Localizer.Localize(StringCache.BP(), StringCache.Bp()), false);
        System.Windows.Forms.Button addFolder = Palette.CreateThemedButton(Localizer.Localize(StringCache.BQ(), StringCache.Bq()), false);
        System.Windows.Forms.Button remove = Palette.CreateThemedButton(Localizer.Localize(StringCache.BR(), StringCache.Br()), false);
        add.Click += (_, _) => AddFiles();
        addFolder.Click += (_, _) => AddFolder();
        // Removes the selected entries from the highest index down, so each removal leaves the
        // lower indices unchanged. For example, with 1 and 3 selected, it removes 3 and then 1. In
        // ascending order, removing 1 first would shift the old entry 3 to index 2.
        remove.Click += (_, _) =>
        {
            foreach (int index in filesList.SelectedIndices.Cast<int>().OrderDescending())
            {
                sourcePaths.RemoveAt(index);
            }
            RefreshSources();
        };
        listButtons.Controls.AddRange(new System.Windows.Forms.Control[] { add, addFolder, remove });
        filesPanel.Controls.Add(listButtons, 0, 1);
        mainLayout.Controls.Add(filesPanel, 0, 7);
        System.Windows.Forms.FlowLayoutPanel buttons = new()
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new System.Windows.Forms.Padding(0, 16, 0, 0),
            Margin = System.Windows.Forms.Padding.Empty
        };
        System.Windows.Forms.Button compress = Palette.CreateThemedButton(Localizer.Localize(StringCache.BS(), StringCache.Bs()), true);
        System.Windows.Forms.Button cancel = Palette.CreateThemedButton(Localizer.Localize(StringCache.av(), StringCache.aW()), false);
        // Cancel closes the dialog through its DialogResult. compress has none, so Confirm alone
        // decides whether the dialog closes with OK.
        cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        compress.Click += (_, _) => Confirm();
        buttons.Controls.AddRange(new System.Windows.Forms.Control[] { compress, cancel });
        // Enter runs Confirm through the compress button, and Escape cancels.
        AcceptButton = compress;
        CancelButton = cancel;
        mainLayout.Controls.Add(buttons, 0, 8);
        // Uses the given folder only if it exists, otherwise the user's Documents folder.
        string output = System.IO.Directory.Exists(initialFolder)
            ? System.IO.Path.GetFullPath(initialFolder)
            : System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        // With exactly one source, the archive is named after that file or folder. The trailing
        // separator is trimmed first, so "C:\data\" gives "data" rather than an empty name. With
        // zero or several sources, a localized default name is used.
        string baseName = sourcePaths.Count == 1
            ? System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(sourcePaths[0]))
            : Localizer.Localize(StringCache.aC(), StringCache.ac());
        // Strips the extension only from an existing file whose last dot is past position 0.
        // "report.txt" becomes "report", while ".gitignore" and a folder such as "v1.2" keep their
        // names.
        if (sourcePaths.Count == 1 && System.IO.File.Exists(sourcePaths[0]) && baseName.LastIndexOf('.') > 0)
        {
            baseName = System.IO.Path.GetFileNameWithoutExtension(baseName);
        }
        // Covers a single source whose name comes out empty, such as the drive root "C:\", for
        // which GetFileName returns "".
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = Localizer.Localize(StringCache.aC(), StringCache.ac());
        }
        // Adds the archive suffix, then lets UniquePath step around any file or folder that
        // already has that name.
        outputPathBox.Text = UniquePath(System.IO.Path.Combine(output, baseName + StringCache.aD()));
        RefreshSources();
        // Captures baseHeight here unless UpdateLayout has already done so. It then focuses and
        // selects the proposed path so the user can type over it.
        Shown += (_, _) =>
        {
            if (baseHeight == 0)
            {
                baseHeight = ClientSize.Height;
            }
            outputPathBox.Focus();
            outputPathBox.SelectAll();
        };
    }
    /// <summary>
    /// Rebuilds the list box from sourcePaths on every change to keep the indices aligned. The
    /// label uses a singular text for one entry, and otherwise the count formatted with the
    /// StringCache.BT() format.
    /// </summary>
    private void RefreshSources()
    {
        filesList.Items.Clear();
        filesList.Items.AddRange([.. sourcePaths.Cast<object>()]);
        filesLabel.Text = sourcePaths.Count == 1
            ? Localizer.Localize(StringCache.Bu(), StringCache.BV())
            : Localizer.Localize(
                sourcePaths.Count.ToString(StringCache.BT()) + StringCache.Bt(),
                sourcePaths.Count.ToString(StringCache.BT()) + StringCache.BU());
    }
    /// <summary>
    /// Flips the expanded state, resizes the form, then switches the button caption between its
    /// expand and collapse texts.
    /// </summary>
    private void ToggleFiles()
    {
        filesExpanded = !filesExpanded;
        UpdateLayout();
        toggleFilesButton.Text = filesExpanded
            ? Localizer.Localize(StringCache.Bv(), StringCache.BW())
            : Localizer.Localize(StringCache.BN(), StringCache.Bn());
    }
    /// <summary>
    /// Captures baseHeight on the first call if Shown has not already done so. The two row heights
    /// come from LogicalToDevice(120) and LogicalToDevice(170). If that returns its input
    /// unchanged, opening both rows on a 370-pixel base gives 370 + 120 + 170 = 660.
    /// </summary>
    private void UpdateLayout()
    {
        if (baseHeight == 0)
        {
            baseHeight = ClientSize.Height;
        }
        int passwordHeight = passwordCheck.Checked ? this.LogicalToDevice(120) : 0;
        int filesHeight = filesExpanded ? this.LogicalToDevice(170) : 0;
        // Indices 5 and 7 are the password panel and file list rows from the constructor.
        mainLayout.RowStyles[5].Height = passwordHeight;
        mainLayout.RowStyles[7].Height = filesHeight;
        ClientSize = new System.Drawing.Size(ClientSize.Width, baseHeight + passwordHeight + filesHeight);
    }
    /// <summary>
    /// Opens a save dialog prefilled from the current text. The overwrite prompt is off because
    /// Confirm refuses any existing target itself.
    /// </summary>
    private void BrowseOutput()
    {
        using System.Windows.Forms.SaveFileDialog dialog = new()
        {
            Title = Localizer.Localize(StringCache.Bw(), StringCache.BX()),
            Filter = Localizer.Localize(StringCache.Bx(), StringCache.BY()),
            DefaultExt = StringCache.By(),
            AddExtension = true,
            OverwritePrompt = false
        };
        // Prefilling reads OutputPath, which throws for a blank or malformed path. Those
        // exceptions are swallowed so the dialog still opens, just without the prefill.
        try
        {
            dialog.FileName = System.IO.Path.GetFileName(outputPathBox.Text);
            // GetDirectoryName returns null for a root path. In that case StringCache.ax() is used
            // as the starting folder.
            dialog.InitialDirectory = System.IO.Path.GetDirectoryName(OutputPath) ?? StringCache.ax();
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or System.IO.PathTooLongException) { }
        if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
        {
            // The chosen name replaces the text as is. Confirm still adds the archive suffix if it
            // is missing.
            outputPathBox.Text = dialog.FileName;
        }
    }
    /// <summary>
    /// Lets the user pick several existing files and passes them all to AddPaths in one batch.
    /// </summary>
    private void AddFiles()
    {
        using System.Windows.Forms.OpenFileDialog dialog = new()
        {
            Title = Localizer.Localize(StringCache.BZ(), StringCache.Bz()),
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
        {
            AddPaths(dialog.FileNames);
        }
    }
    private void AddFolder()
    {
        using System.Windows.Forms.FolderBrowserDialog dialog = new()
        {
            Description = Localizer.Localize(StringCache.bA(), StringCache.ba()),
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
        {
            // Wraps the single chosen folder so it can go through the same AddPaths routine as
            // files.
            AddPaths(new SingleItemList<string>(dialog.SelectedPath));
        }
    }
    /// <summary>
    /// Skips any path already in the list, ignoring case. The incoming string is compared as given
    /// against the stored full paths, and each accepted path is stored in its full form. The list
    /// is redrawn once, after the whole batch.
    /// </summary>
    private void AddPaths(System.Collections.Generic.IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            if (!sourcePaths.Contains(path, System.StringComparer.OrdinalIgnoreCase))
            {
                sourcePaths.Add(System.IO.Path.GetFullPath(path));
            }
        }
        RefreshSources();
    }
    /// <summary>
    /// Runs the checks in order, and the first failure throws an IOException with a localized
    /// message. The catch at the end shows that message and leaves the dialog open. Only when every
    /// check passes is OK set and the form closed.
    /// </summary>
    private void Confirm()
    {
        try
        {
            if (sourcePaths.Count == 0)
            {
                throw new System.IO.IOException(Localizer.Localize(StringCache.bB(), StringCache.bb()));
            }

            if (string.IsNullOrWhiteSpace(outputPathBox.Text))
            {
                throw new System.IO.IOException(Localizer.Localize(StringCache.bC(), StringCache.bc()));
            }

            // Adds the archive suffix if it is missing and writes it back to the box, so
            // OutputPath and the visible text agree. The comparison ignores case, so a suffix
            // typed in any case is not added twice.
            if (!outputPathBox.Text.Trim().EndsWith(StringCache.aD(), System.StringComparison.OrdinalIgnoreCase))
            {
                outputPathBox.Text = outputPathBox.Text.Trim() + StringCache.aD();
            }

            // OutputPath can throw ArgumentException or NotSupportedException for a malformed
            // entry. Both are caught below and shown like the other validation errors.
            string output = OutputPath;
            // Rejects an existing file or folder at the target, since nothing here replaces it.
            if (System.IO.File.Exists(output) || System.IO.Directory.Exists(output))
            {
                throw new System.IO.IOException(Localizer.Localize(StringCache.bD(), StringCache.bd()));
            }

            // Requires the parent folder to exist already. For a root path, GetDirectoryName
            // returns null, Directory.Exists then returns false, and the same error is shown.
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(output)))
            {
                throw new System.IO.IOException(Localizer.Localize(StringCache.bE(), StringCache.be()));
            }

            // Catches sources that were deleted or moved after they were added.
            if (sourcePaths.Any(static item => !System.IO.File.Exists(item) && !System.IO.Directory.Exists(item)))
            {
                throw new System.IO.IOException(Localizer.Localize(StringCache.bF(), StringCache.bf()));
            }

            if (passwordCheck.Checked)
            {
                // Moves focus to the field that needs fixing before throwing, so the user lands
                // there after closing the message box.
                if (passwordBox.Text.Length == 0)
                {
                    passwordBox.Focus();
                    throw new System.IO.IOException(Localizer.Localize(StringCache.bG(), StringCache.bg()));
                }

                // The comparison is ordinal, so the two entries must match exactly, including
                // case.
                if (!string.Equals(passwordBox.Text, confirmBox.Text, System.StringComparison.Ordinal))
                {
                    confirmBox.Focus();
                    throw new System.IO.IOException(Localizer.Localize(StringCache.bH(), StringCache.bh()));
                }
            }

            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }
        catch (Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            System.Windows.Forms.MessageBox.Show(this, exception.Message, Localizer.Localize(StringCache.BS(), StringCache.Bs()), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }
    /// <summary>
    /// Returns the path unchanged if nothing exists there. Otherwise it tries the stem followed by
    /// StringCache.ae(), a number from 2 to 9999 and StringCache.bI(), and returns the first name
    /// that is free. If all of those are taken, it builds a name from a new GUID formatted with
    /// StringCache.aI(). The path must have a directory part, because GetDirectoryName is assumed
    /// to return non-null.
    /// </summary>
    internal static string UniquePath(string path)
    {
        if (!System.IO.File.Exists(path) && !System.IO.Directory.Exists(path))
        {
            return path;
        }

        string directory = System.IO.Path.GetDirectoryName(path)!;
        string stem = System.IO.Path.GetFileNameWithoutExtension(path);
        for (int index = 2; index < 10_000; index++)
        {
            string candidate = System.IO.Path.Combine(directory, $"{stem}{StringCache.ae()}{index}{StringCache.bI()}");
            if (!System.IO.File.Exists(candidate) && !System.IO.Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        return System.IO.Path.Combine(directory, $"{stem}{StringCache.bi()}{Guid.NewGuid().ToString(StringCache.aI())}{StringCache.aD()}");
    }
    /// <summary>
    /// Clears both password boxes when disposing, before the base class releases the controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            passwordBox.Clear();
            confirmBox.Clear();
        }

        base.Dispose(disposing);
    }
}
