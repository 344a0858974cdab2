/*
 * Builds temp folders and archives, then starts the main window with a Windows Forms
 * synchronization context and drives it by pumping the message loop. Pump is the wait that Select
 * and Run rely on. Select waits until the grid lists the wanted names, and Run clicks a button and
 * waits for a given button to be enabled again. Answer starts a timer before the caller opens
 * dialogs, and hands each new modal dialog to the next step in turn. Grid, Names, Button and Type
 * search the control tree that All flattens, so each returns the first match in that order.
 */
using System.Reflection;
using ArchiveBrowser;
using Archiving;
using Jalrinix.Core;

/// <summary>Starts the main window as Program does and works it as a user would: rows, buttons, keys, dialogs.</summary>
internal static class MainWindowKit
{
    internal static string NewFolder(params string[] files)
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        foreach (string file in files)
        {
            // Names may hold subfolders, e.g. "d/x.txt" creates folder/d first. Each file's text
            // is its own relative name plus " content", so files can be told apart by content.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
            File.WriteAllText(Path.Combine(folder, file), file + " content");
        }
        return folder;
    }

    internal static string NewArchive(string folder, string name, string? password, params string[] sources)
    {
        string archive = Path.Combine(folder, name);
        // Sources are resolved against folder, and the archive is written into that same folder.
        ArchiveOps.Create(archive, sources.Select(source => Path.Combine(folder, source)), CompressionProfile.Fast, null, password, default);
        return archive;
    }

    internal static MainForm Start(params string[] args)
    {
        Localizer.SetCulture(null);
        WinFormsSetup.Initialize();
        // As inside Application.Run: awaits in the window resume on this thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        MainForm form = new(LaunchOptions.Parse(args));
        form.Show();
        return form;
    }

    internal static void Pump(Func<bool> done)
    {
        // A thirty-second cap shared by the guard timer and the polling loop.
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        // A dialog nobody answers holds the wait in its own loop: past the deadline it is closed and the wait fails.
        using var guard = new System.Windows.Forms.Timer { Interval = 500 };
        guard.Tick += (sender, e) =>
        {
            // Timer ticks also run inside a modal dialog's own loop, which is how a dialog that
            // blocks the wait is reached. Setting DialogResult ends its ShowDialog, while MainForm
            // and ProgressForm stay open.
            if (DateTime.UtcNow > deadline)
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(form => form is not MainForm and not ProgressForm).ToArray()) dialog.DialogResult = DialogResult.Cancel;
        };
        guard.Start();
        // DoEvents runs queued messages and any continuations posted to the synchronization
        // context. The 20 ms sleep keeps the loop from spinning.
        while (!done() && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(20); }
        // done is checked once more after the loop, so a timeout fails the test instead of
        // returning quietly.
        Assert.True(done());
    }

    /// <summary>
    /// Pre-order: each child comes before its own descendants, so First finds the outermost match
    /// in control order.
    /// </summary>
    internal static IEnumerable<Control> All(Control control)
        => control.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    internal static DataGridView Grid(Form form) => All(form).OfType<DataGridView>().First();

    internal static string[] Names(Form form)
    {
        DataGridView grid = Grid(form);
        // Column 1 holds the entry name, and the cast expects a string in that cell of every row.
        return Enumerable.Range(0, grid.RowCount).Select(row => (string)grid.Rows[row].Cells[1].Value).ToArray();
    }

    /// <summary>Waits for the listing, then selects the rows with these names.</summary>
    internal static void Select(Form form, params string[] names)
    {
        // Names is read again on every poll because the listing fills in asynchronously. The wait
        // ends once every requested name is present.
        Pump(() => names.All(Names(form).Contains));
        DataGridView grid = Grid(form);
        grid.ClearSelection();
        // Pump has already asserted that each name is listed, so IndexOf finds a real row.
        foreach (string name in names) grid.Rows[Array.IndexOf(Names(form), name)].Selected = true;
    }

    /// <summary>
    /// Matches on displayed text, so it depends on the culture that Start sets.
    /// </summary>
    internal static Button Button(Form form, string text) => All(form).OfType<Button>().First(button => button.Text == text);

    /// <summary>Clicks a toolbar button and waits until the job it starts has ended.</summary>
    internal static void Run(Form form, string button)
    {
        Button(form, button).PerformClick();
        // The job counts as ended once the button with this text is enabled again.
        Pump(() => Button(form, "CachedString347").Enabled);
    }

    internal static void Key(Control control, Keys keys)
        => typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [new KeyEventArgs(keys)]);

    /// <summary>
    /// If the field is renamed, GetField returns null and this throws.
    /// </summary>
    internal static Label Status(Form form) => (Label)typeof(MainForm).GetField("statusLabel", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    /// <summary>Answers the dialogs the window opens, in order: each step gets the next modal form.</summary>
    internal static List<Form> Answer(params Action<Form>[] steps)
    {
        // seen is both the list returned to the caller and the set of dialogs already answered, so
        // no dialog gets a second step.
        var seen = new List<Form>();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (sender, e) =>
        {
            // LastOrDefault takes the most recently opened visible dialog that has not been
            // answered yet.
            Form? dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible && form is not MainForm and not ProgressForm && !seen.Contains(form));
            if (dialog == null) return;
            seen.Add(dialog);
            // Disposed before the last step runs. With two steps, the first dialog runs step 0;
            // the second makes the count 2, which stops the timer, and then runs step 1.
            if (seen.Count == steps.Length) timer.Dispose();
            // The count is taken after adding, so seen.Count - 1 is the index of this dialog's
            // step.
            steps[seen.Count - 1](dialog);
        };
        timer.Start();
        // Returns at once; the list fills as the window opens dialogs later.
        return seen;
    }

    internal static void Close(Form dialog, DialogResult result) => dialog.DialogResult = result;

    /// <summary>
    /// box counts TextBoxes in All's depth-first order, so 0 is the first one found.
    /// </summary>
    internal static void Type(Form dialog, int box, string text) => All(dialog).OfType<TextBox>().ElementAt(box).Text = text;

    internal static void AssertSameFiles(string expected, string actual)
    {
        // Paths are made relative to each root and sorted, so the order of enumeration does not
        // matter. Only files are listed, so empty folders are not compared.
        string[] files = Directory.GetFiles(expected, "*", SearchOption.AllDirectories).Select(file => file.Substring(expected.Length)).OrderBy(file => file).ToArray();
        Assert.Equal(files, Directory.GetFiles(actual, "*", SearchOption.AllDirectories).Select(file => file.Substring(actual.Length)).OrderBy(file => file));
        // expected + file joins correctly because the substring kept the leading separator.
        foreach (string file in files) Assert.Equal(File.ReadAllBytes(expected + file), File.ReadAllBytes(actual + file));
    }
}
