/*
 * Builds a small, fixed-size, themed dialog that asks for one archive's password and is titled
 * with the archive's name. A three-row table stacks a label, the masked text box and a
 * right-to-left row with Open and Cancel. The buttons' DialogResult values close the dialog, and
 * the caller reads Password after ShowDialog returns OK.
 */
using App.Compressor;
using App.Text;

namespace ArchiveBrowser;

/// <summary>
/// Asks for the password of one protected archive: the archive's name, one masked box, open and
/// cancel.
/// </summary>
internal sealed class PasswordForm : Form
{
    private readonly TextBox passwordBox = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true, MaxLength = 1024 };

    internal string Password => passwordBox.Text;

    internal PasswordForm(string archiveName)
    {
        Palette.ApplyFormTheme(this);
        Text = archiveName;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(420, 150);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18) };
        layout.Controls.Add(Palette.CreateLabel(StringCache.aT()), 0, 0);
        passwordBox.AccessibleName = Localizer.Localize(StringCache.BK(), StringCache.Bk());
        passwordBox.BackColor = Palette.SurfaceColor;
        passwordBox.ForeColor = Palette.TextColor;
        layout.Controls.Add(passwordBox, 0, 1);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        Button open = Palette.CreateThemedButton(Localizer.Localize(StringCache.CachedString716(), StringCache.CachedString717()), true);
        Button cancel = Palette.CreateThemedButton(Localizer.Localize(StringCache.av(), StringCache.aW()));
        // With DialogResult set, a click closes the modal form with that result and needs no
        // handler; AcceptButton and CancelButton map Enter and Escape onto these buttons.
        open.DialogResult = DialogResult.OK;
        cancel.DialogResult = DialogResult.Cancel;
        // Right to left puts Open at the right edge with Cancel to its left.
        buttons.Controls.AddRange(new Control[] { open, cancel });
        layout.Controls.Add(buttons, 0, 2);
        Controls.Add(layout);
        AcceptButton = open;
        CancelButton = cancel;
    }
}
