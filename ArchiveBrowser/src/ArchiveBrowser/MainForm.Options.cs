/*
 * Builds and shows the modal options window: a themed, auto-sizing dialog whose controls are
 * created here and handed to an OptionsLayout, whose handlers then react to toggles, button
 * clicks, loading, resizing and DPI changes. The two check boxes start from the current
 * preferences, and a shell-integration task is started while the window is being built and is kept
 * on the layout as its pending task. The DPI event is attached through a separate method so the
 * Mono check can skip it. A second handler shows the hardware report as its own modal dialog.
 */
using System.Runtime.CompilerServices;
using App.Compressor;
using App.Text;

namespace ArchiveBrowser;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// The options window that OptionsLayout's handlers imply: the sidebar and compact-row check boxes,
    /// the Explorer integration status with its on/off and update buttons, About, support and Close.
    /// </summary>
    private void ShowOptionsDialog()
    {
        using Form window = new() { FormBorderStyle = FormBorderStyle.FixedDialog, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
        Palette.ApplyFormTheme(window);
        window.Text = Localizer.Localize(StringCache.CachedString354(), StringCache.CachedString355());
        // The layout object carries every control its handlers touch, so the handlers can be its
        // own methods rather than closures over locals here.
        OptionsLayout layout = new()
        {
            Window = window,
            Owner = this,
            PendingTask = ShellIntegration.RunInstallerAsync(),
            RootLayout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, Padding = new Padding(22), BackColor = Palette.BackgroundColor },
            ContentLayout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Margin = new Padding(0, 0, 0, 14) },
            SidebarCheckBox = new CheckBox { Text = Localizer.Localize(StringCache.CachedString491(), StringCache.CachedString492()), AutoSize = true, Checked = preferences.Sidebar },
            CompactCheckBox = new CheckBox { Text = Localizer.Localize(StringCache.CachedString445(), StringCache.CachedString446()), AutoSize = true, Checked = preferences.Compact },
            StatusLabel = Palette.CreateLabel(StringCache.CachedString99(), true),
            ActionButton = Palette.CreateThemedButton(StringCache.CachedString99()),
            UpdateButton = Palette.CreateThemedButton(Localizer.Localize(StringCache.CachedString443(), StringCache.CachedString444())),
            ButtonFlow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 10, 0, 18) }
        };
        layout.ContentLayout.Controls.Add(layout.SidebarCheckBox);
        layout.ContentLayout.Controls.Add(layout.CompactCheckBox);
        Button about = Palette.CreateThemedButton(Localizer.Localize(StringCache.CachedString0(), StringCache.CachedString1()));
        Button support = Palette.CreateThemedButton(Localizer.Localize(StringCache.CachedString447(), StringCache.CachedString448()));
        Button close = Palette.CreateThemedButton(Localizer.Localize(StringCache.CloseText(), StringCache.CloseTextSecondary()), true);
        // The action and update buttons share one row under the status label. The footer flows
        // right to left, so Close sits at the right edge with About and then Support to its left.
        layout.ButtonFlow.Controls.AddRange(new Control[] { layout.ActionButton, layout.UpdateButton });
        FlowLayoutPanel footer = new() { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = Padding.Empty };
        footer.Controls.AddRange(new Control[] { close, about, support });
        layout.RootLayout.Controls.AddRange(new Control[] { layout.ContentLayout, layout.StatusLabel, layout.ButtonFlow, footer });
        window.Controls.Add(layout.RootLayout);
        // Close is both the accept and the cancel button, so Enter and Escape both run its click
        // handler.
        window.AcceptButton = window.CancelButton = close;

        // All handlers are attached before ApplyMaxSize, RefreshStatus and ShowDialog, so size and
        // layout events raised by those calls already reach the layout.
        layout.SidebarCheckBox.CheckedChanged += layout.OnSidebarToggled;
        layout.CompactCheckBox.CheckedChanged += layout.OnCompactToggled;
        layout.ActionButton.Click += layout.OnRunClicked;
        layout.UpdateButton.Click += layout.OnUpdateClicked;
        about.Click += layout.OnAboutClicked;
        support.Click += (_, _) => SupportLauncher.OpenSupportPage(window);
        close.Click += layout.OnCloseClicked;
        layout.RootLayout.SizeChanged += layout.OnWrapWidthChanged;
        layout.RootLayout.Layout += layout.OnLayoutChanged;
        window.Load += layout.OnLoadedAsync;
        // Mono's Windows Forms has no DpiChanged event, and a method naming it does not compile there.
        if (!Net48Shims.OnMono) WatchDpi(layout);
        // ShowDialog blocks until the window closes, and the using then disposes the window along
        // with the controls added to it.
        layout.ApplyMaxSize();
        layout.RefreshStatus();
        window.ShowDialog(this);
    }

    /// <summary>
    /// Kept out of line so that the method naming DpiChanged is compiled only when it is called,
    /// which the OnMono check never lets happen under Mono.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WatchDpi(OptionsLayout layout) => layout.Window.DpiChanged += layout.OnDpiChanged;

    /// <summary>The status bar's button opens the hardware report.</summary>
    private void OnHardwareReportClicked(object? sender, EventArgs e)
    {
        using HardwareReportForm report = new();
        // ShowDialog blocks until the report is closed, and the using disposes it afterwards.
        report.ShowDialog(this);
    }
}
