/*
 * Dialog that asks where to write an encrypted copy of a source file, prefilled with a suggested
 * path and offering to open the destination afterwards. After the dialog returns OK, the caller
 * reads Destination and OpenWhenDone. Save checks the typed path before closing with OK, and
 * Browse fills the text box from a folder picker. Destination is recomputed from the text on every
 * read, so it can throw when the text is not a valid path.
 */
using App.Compressor;

namespace ArchiveBrowser;

internal sealed class ExportDestinationForm : Form
{
    private readonly TextBox _outputBox = new TextBox { Dock = DockStyle.Fill };
    private readonly CheckBox _openWhenDone = new CheckBox { Text = Localizer.Localize("Open destination when finished", "作業完了後に出力先を開く — 完成后打开目标位置"), AutoSize = true, Checked = true };

    /// <summary>
    /// Trims the text and resolves it against the current directory, so " out.enc " becomes the
    /// full path of out.enc in the working folder; invalid text throws ArgumentException or
    /// NotSupportedException.
    /// </summary>
    internal string Destination => Path.GetFullPath(_outputBox.Text.Trim());
    internal bool OpenWhenDone => _openWhenDone.Checked;

    internal ExportDestinationForm(string sourcePath, string suggestedPath)
    {
        Palette.ApplyFormTheme(this);
        Text = Localizer.Localize("Encrypt copy", "暗号化コピー — 加密副本");
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; ClientSize = new Size(650, 290);

        // Six rows hold the title, source name, caption, path row, checkbox and buttons; the last
        // row takes the remaining height.
        var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(24), BackColor = Palette.BackgroundColor };
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 35)); page.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); page.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(page);

        Label title = Palette.CreateLabel(Localizer.Localize("Encrypted output", "暗号化出力 — 加密输出"), false); title.Font = new Font(Font.FontFamily, 16, FontStyle.Bold); title.ForeColor = Palette.AccentStrong;
        page.Controls.Add(title, 0, 0);
        Label source = Palette.CreateLabel(Path.GetFileName(sourcePath), true); source.AutoSize = false; source.Dock = DockStyle.Fill; source.AutoEllipsis = true;
        page.Controls.Add(source, 0, 1);
        page.Controls.Add(Palette.CreateLabel(Localizer.Localize("Destination", "出力先 — 目标位置"), false), 0, 2);

        var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        // The text box takes the spare width and the Browse button keeps a fixed 112-pixel column.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
        _outputBox.Text = suggestedPath; _outputBox.Margin = new Padding(0, 2, 10, 0); _outputBox.BackColor = Palette.BackgroundColor; _outputBox.ForeColor = Palette.TextColor; _outputBox.AccessibleName = Localizer.Localize("Destination", "出力先 — 目标位置");
        Button browse = Palette.CreateThemedButton(Localizer.Localize("Browse…", "参照 — 浏览"), false); browse.Margin = Padding.Empty; browse.Dock = DockStyle.Top; browse.Click += Browse;
        row.Controls.Add(_outputBox, 0, 0); row.Controls.Add(browse, 1, 0);
        page.Controls.Add(row, 0, 3);

        _openWhenDone.ForeColor = Palette.MutedTextColor; _openWhenDone.Margin = new Padding(0, 3, 0, 0);
        page.Controls.Add(_openWhenDone, 0, 4);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 15, 0, 0), Margin = Padding.Empty };
        Button save = Palette.CreateThemedButton(Localizer.Localize("Save", "保存 — 保存"), true); Button cancel = Palette.CreateThemedButton(Localizer.Localize("Cancel", "取消 — 取消"), false); cancel.DialogResult = DialogResult.Cancel;
        actions.Controls.AddRange(new Control[] { save, cancel });
        // Save has no DialogResult of its own, so Enter reaches the checks in Save, while Cancel
        // closes at once. The text is selected on first show so it can be overwritten by typing.
        save.Click += (_, _) => Save(); page.Controls.Add(actions, 0, 5); AcceptButton = save; CancelButton = cancel; Shown += (_, _) => { _outputBox.Focus(); _outputBox.SelectAll(); };
    }

    private void Save()
    {
        try
        {
            // Checked before Destination is read, so an empty box gets this message rather than
            // the one GetFullPath would throw.
            if (string.IsNullOrWhiteSpace(_outputBox.Text))
                throw new IOException(Localizer.Localize("Choose a destination", "出力先を選択 — 请选择保存位置。"));
            // Only an existing file blocks the choice; reading Destination here sends bad path
            // text to the catch below.
            if (File.Exists(Destination))
                throw new IOException(Localizer.Localize("The destination must not already exist", "上書き不可 — 目标文件已经存在。"));
            DialogResult = DialogResult.OK; Close();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Shows the reason and leaves the dialog open so the path can be corrected.
            MessageBox.Show(this, exception.Message, Localizer.Localize("Encrypted output", "暗号化出力 — 加密输出"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void Browse(object? sender, EventArgs e)
    {
        using var folder = new FolderBrowserDialog { Description = Localizer.Localize("Destination", "出力先 — 目标位置"), UseDescriptionForTitle = true };
        // Preselects the folder only when the current text resolves to an existing directory; text
        // that cannot be resolved is ignored.
        try { if (Directory.Exists(Destination)) folder.SelectedPath = Destination; }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { }
        if (folder.ShowDialog(this) == DialogResult.OK)
        {
            // Replaces the whole path with the chosen folder, which Save checks again when the
            // user confirms.
            _outputBox.Text = folder.SelectedPath;
        }
    }
}
