/*
 * Supplies the helper objects behind MainForm's handlers: listing only the direct children of the
 * current archive folder, routing context-menu commands to MainForm operations, running the
 * options window, and adding files to an archive off the UI thread. ContextMenuBuilder captures
 * the selection and exposes each command as a parameterless task-returning method, which
 * ContextItemHandler awaits with error reporting. In OptionsLayout, PendingTask is shared by
 * IsIntegrationOn, RefreshStatus and OnLoadedAsync, so the status shown depends on whether that
 * task has finished. AddFilesJob hands the add to AddFilesWorker on a pool thread, then reloads
 * the archive and navigates to the target folder if it exists.
 */
using App.Compressor;
using App.Text;
using Jalrinix.Core;
using Jalrinix.Desktop;

namespace ArchiveBrowser
{
    internal sealed partial class MainForm : Form
    {
        private sealed partial class EntryFilter
        {
            internal bool IsDirectChild(ArchiveEntry entry)
            {
                // With FolderPrefix "docs/", "docs/a.txt" passes, "docs/" fails because nothing
                // follows the prefix, and "docs/sub/b.txt" fails because the remainder still holds
                // a '/'. The match is ordinal, so it is case-sensitive.
                return entry.Path.StartsWith(FolderPrefix, StringComparison.Ordinal) && entry.Path.Length > FolderPrefix.Length && !entry.Path.Substring(FolderPrefix.Length).Contains('/');
            }

            internal ListItem ToListItem(ArchiveEntry entry)
            {
                // The display name is the path with the prefix cut off, and the full path is kept
                // as a separate argument. Call this only for entries that passed IsDirectChild, or
                // Substring may throw on a path shorter than the prefix.
                return new ListItem(entry.Path.Substring(FolderPrefix.Length), null, entry.Path, entry.IsDirectory, entry.Length, DescribeFileType(entry.Path, entry.IsDirectory), false);
            }
        }

        /// <summary>
        /// Holds the selection as it was when the menu was built. Each method wraps one MainForm
        /// operation so that it fits the Func&lt;Task&gt; shape ContextItemHandler expects.
        /// </summary>
        private sealed class ContextMenuBuilder
        {
            public MainForm Owner;

            public string[] SelectedPaths;

            public List<ListItem> SelectedEntries;

            public string[] ArchivePaths;

            internal async Task CreateArchiveAsync()
            {
                // Differs from CompressAsync only in the flag passed as the second argument.
                await Owner.CreateArchiveAsync(SelectedPaths, false);
            }

            internal async Task CompressAsync()
            {
                await Owner.CreateArchiveAsync(SelectedPaths, true);
            }

            internal async Task OpenFirstEntryAsync()
            {
                // Indexes the first element, so it needs at least one selected entry or it throws.
                await Owner.OpenEntryAsync(SelectedEntries[0]);
            }

            internal async Task OpenFirstArchiveAsync()
            {
                await Owner.OpenArchiveAsync(ArchivePaths[0]);
            }

            internal async Task ExtractHereAsync()
            {
                await Owner.ExtractArchivesAsync(ArchivePaths, LaunchAction.ExtractHere);
            }

            internal async Task ExtractFolderAsync()
            {
                await Owner.ExtractArchivesAsync(ArchivePaths, LaunchAction.ExtractFolder);
            }

            internal async Task VerifyAsync()
            {
                await Owner.VerifyArchivesAsync(ArchivePaths);
            }

            internal Task OpenWebsite()
            {
                SupportLinks.OpenWebsite(Owner);
                // The call runs synchronously, and the method returns a completed task so it fits
                // the same signature as the async commands.
                return Task.CompletedTask;
            }

            internal Task OpenFeedback()
            {
                SupportLinks.OpenFeedback(Owner);
                return Task.CompletedTask;
            }
        }

        private sealed class ContextItemHandler
        {
            public Func<Task> Operation;

            public MainForm Owner;

            /// <summary>
            /// This is async void because it is an event handler. The catch keeps operation
            /// failures from escaping it and shows them to the user instead, while
            /// OutOfMemoryException still propagates.
            /// </summary>
            internal async void OnRequested(object sender, EventArgs e)
            {
                try
                {
                    await Operation();
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    Owner.ShowError(ex.Message, StringCache.bJ());
                }
            }
        }

        private sealed class OptionsLayout
        {
            public Form Window;

            public CheckBox SidebarCheckBox;

            public Task PendingTask;

            public Label StatusLabel;

            public Button ActionButton;

            public TableLayoutPanel ContentLayout;

            public MainForm Owner;

            public CheckBox CompactCheckBox;

            public TableLayoutPanel RootLayout;

            public FlowLayoutPanel ButtonFlow;

            public Button UpdateButton;

            internal void ApplyMaxSize()
            {
                // Before the window is shown it has no reliable position, so the owner's screen is
                // used instead.
                Rectangle workingArea = Screen.FromControl(Window.Visible ? Window : Owner).WorkingArea;
                // This leaves a 24-pixel margin, and Math.Max keeps each side at least 1. For
                // example, a 1920x1040 working area gives a maximum of 1896x1016.
                Window.MaximumSize = new Size(Math.Max(1, workingArea.Width - 24), Math.Max(1, workingArea.Height - 24));
            }

            internal void OnDpiChanged(object sender, DpiChangedEventArgs e)
            {
                ApplyMaxSize();
            }

            internal void OnSidebarToggled(object sender, EventArgs e)
            {
                // The assignment expression stores the preference and sets the sidebar's
                // visibility to the same value.
                Owner.folderTree.Visible = (Owner.preferences.Sidebar = SidebarCheckBox.Checked);
                Owner.preferences.Save();
            }

            internal void OnCompactToggled(object sender, EventArgs e)
            {
                Owner.preferences.Compact = CompactCheckBox.Checked;
                Owner.entryGrid.RowTemplate.Height = CompactCheckBox.Checked ? 28 : 36;
                // Dropping the row count to zero and restoring it discards the existing rows, so
                // the rows created again use the new template height (28 compact, 36 otherwise).
                Owner.entryGrid.RowCount = 0;
                Owner.entryGrid.RowCount = Owner.currentEntries.Count;
                Owner.preferences.Save();
            }

            /// <summary>
            /// Counts as on when integration is enabled, or when automatic integration is on and
            /// the pending task has not finished yet.
            /// </summary>
            internal bool IsIntegrationOn()
            {
                if (!ShellIntegration.IsEnabled)
                {
                    // PendingTask must be assigned before this runs.
                    if (!PendingTask.IsCompleted)
                    {
                        return ShellIntegration.IsAutomaticEnabled;
                    }
                    return false;
                }
                return true;
            }

            internal void OnWrapWidthChanged(object sender, EventArgs e)
            {
                // For example, a client width of 600 with 24 pixels of horizontal padding gives
                // 576. A height of 0 in MaximumSize leaves the height unbounded, so text wraps to
                // this width.
                int width = Math.Max(1, RootLayout.ClientSize.Width - RootLayout.Padding.Horizontal);
                // Assigning only on change avoids setting the same size again and triggering extra
                // layout.
                if (StatusLabel.MaximumSize.Width != width)
                {
                    StatusLabel.MaximumSize = new Size(width, 0);
                }
                if (ButtonFlow.MaximumSize.Width != width)
                {
                    ButtonFlow.MaximumSize = new Size(width, 0);
                }
            }

            internal void RefreshStatus()
            {
                // Suspending layout batches the text and visibility changes into a single layout
                // pass.
                RootLayout.SuspendLayout();
                ActionButton.Text = IsIntegrationOn() ? Localizer.Localize(StringCache.CachedString441(), StringCache.CachedString442()) : Localizer.Localize(StringCache.CachedString439(), StringCache.CachedString440());
                UpdateButton.Visible = ShellIntegration.NeedsUpdate;
                // Priority order: automatic integration still pending, then enabled, then
                // automatic only, then neither.
                StatusLabel.Text = !PendingTask.IsCompleted && ShellIntegration.IsAutomaticEnabled
                    ? Localizer.Localize(StringCache.CachedString710(), StringCache.CachedString711())
                    : ShellIntegration.IsEnabled
                        ? Localizer.Localize(StringCache.CachedString708(), StringCache.CachedString709())
                        : ShellIntegration.IsAutomaticEnabled
                            ? Localizer.Localize(StringCache.CachedString706(), StringCache.CachedString707())
                            : Localizer.Localize(StringCache.CachedString704(), StringCache.CachedString705());
                RootLayout.ResumeLayout(true);
            }

            internal async void OnLoadedAsync(object sender, EventArgs e)
            {
                // The window may close while this awaits, so the check below keeps the handler
                // from touching disposed controls.
                await PendingTask;
                if (!Window.IsDisposed && !Window.Disposing)
                {
                    RefreshStatus();
                }
            }

            internal void OnRunClicked(object sender, EventArgs e)
            {
                try
                {
                    // This toggles integration based on the same state the button text was built
                    // from.
                    if (IsIntegrationOn())
                    {
                        ShellIntegration.DisableIntegration();
                    }
                    else
                    {
                        ShellIntegration.EnableIntegration();
                    }
                    RefreshStatus();
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    // Failures are reported in a message box owned by the options window, and the
                    // window stays open.
                    MessageBox.Show(Window, ex.Message, Localizer.Localize(StringCache.CachedString712(), StringCache.CachedString713()), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

            internal void OnUpdateClicked(object sender, EventArgs e)
            {
                try
                {
                    // Update enables integration again, then refreshes the status so the update
                    // button's visibility is re-read.
                    ShellIntegration.EnableIntegration();
                    RefreshStatus();
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    MessageBox.Show(Window, ex.Message, Localizer.Localize(StringCache.CachedString712(), StringCache.CachedString713()), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

            internal void OnAboutClicked(object sender, EventArgs e)
            {
                using AboutForm aboutForm = new AboutForm();
                aboutForm.ShowDialog(Window);
            }

            internal void OnCloseClicked(object sender, EventArgs e)
            {
                Window.Close();
            }

            internal void OnLayoutChanged(object sender, LayoutEventArgs e)
            {
                // Minimum width = max(560, content preferred width + padding + border width + 12).
                // For example, content 600, padding 24 and border 16 give 652.
                int minimumWidth = Math.Max(560, ContentLayout.GetPreferredSize(Size.Empty).Width + RootLayout.Padding.Horizontal + (Window.Width - Window.ClientSize.Width) + 12);
                // Clamping keeps the minimum from exceeding the maximum set by ApplyMaxSize. A
                // height of 0 leaves no minimum height.
                minimumWidth = Math.Min(minimumWidth, Window.MaximumSize.Width);
                if (Window.MinimumSize.Width != minimumWidth)
                {
                    Window.MinimumSize = new Size(minimumWidth, 0);
                }
            }
        }

        private sealed class AddFilesJob
        {
            public string OutputPrefix;

            public string ArchivePath;

            public string[] Sources;

            public Func<ArchiveEntry, bool> EntryPredicate;

            public string FolderPath;

            public bool OverwriteExisting;

            public string Password;

            public MainForm Owner;

            internal string BuildOutputPath(string path)
            {
                // For example, prefix "out/" and "C:\data\photos\" become "C:\data\photos" and
                // then "out/photos". Without trimming, GetFileName would return an empty string
                // for the trailing separator.
                return OutputPrefix + Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)));
            }

            internal async Task RunAsync(IProgress<ArchiveProgress> progress)
            {
                // The add runs on a pool thread, and the rest of the method continues after the
                // await.
                ArchiveStatistics statistics = await Task.Run(new AddFilesWorker { Job = this, Progress = progress }.Execute);
                // The message is built from the archive name, the file count and the archive size.
                Owner.resultMessage = Localizer.Localize(
                    StringCache.hb() + Path.GetFileName(ArchivePath) + StringCache.CachedString479() + statistics.Files.ToString(StringCache.BT()) + StringCache.hC() + Palette.FormatFileSize(statistics.ArchiveBytes),
                    StringCache.hc() + Path.GetFileName(ArchivePath) + StringCache.CachedString479() + statistics.Files.ToString(StringCache.BT()) + StringCache.hD() + Palette.FormatFileSize(statistics.ArchiveBytes));
                // The archive is reloaded first so that the manifest checked below includes the
                // new entries.
                await Owner.LoadArchiveAsync(ArchivePath);
                // An empty FolderPath skips navigation. The predicate defaults to MatchesFolder
                // and is cached in the field on first use.
                if (FolderPath.Length > 0 && Owner.archiveManifest.Entries.Any(EntryPredicate ?? (EntryPredicate = MatchesFolder)))
                {
                    Owner.NavigateTo(FolderPath);
                }
            }

            internal bool MatchesFolder(ArchiveEntry entry)
            {
                // Exact string equality, so a difference in the trailing separator or in case
                // means no match.
                return entry.IsDirectory && entry.Path == FolderPath;
            }
        }

        private sealed class AddFilesWorker
        {
            public AddFilesJob Job;

            public IProgress<ArchiveProgress> Progress;

            internal ArchiveStatistics Execute()
            {
                // Passes the owner's cancellation token so a cancel request reaches the add
                // operation.
                return ArchiveOpener.Add(Job.ArchivePath, Job.Sources, Job.FolderPath, Job.OverwriteExisting, Progress, Job.Password, Job.Owner.OperationCancellationToken);
            }
        }
    }
}
