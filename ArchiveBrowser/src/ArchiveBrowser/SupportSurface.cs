/*
 * Builds the support surfaces: links that open the website or a feedback URI through the shell, a
 * fallback dialog when that launch fails, and the AboutBanner control. Launch failures are
 * narrowed to three exception types. The website falls back to a message box, and feedback falls
 * back to a modal form with a read-only text box and a copy button. AboutBanner either draws
 * embedded artwork scaled to fit, or draws title and subtitle text when high contrast is on or the
 * resource is missing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Compressor;
using App.Text;

namespace ArchiveBrowser;

internal static class SupportLinks
{
    internal const string WebsiteUrl = "https://www.archive-tool.example/";
    internal const string WebsiteHost = "www.archive-tool.example";
    internal const string SupportEmail = "info@archive-tool.example";

    internal static string FeedbackUri
    {
        get
        {
            // Drops anything after a '+' in the product version, e.g. "1.2.3+abc" becomes "1.2.3";
            // a version without '+' is kept whole.
            string version = Application.ProductVersion.Split('+')[0];
            string body = Localizer.Localize(StringCache.CachedString546() + version + StringCache.CachedString547(), StringCache.CachedString546() + version + StringCache.CachedString548());
            // Both the subject part and the body are passed through Uri.EscapeDataString, so
            // spaces and reserved characters are percent-encoded before being joined with the
            // cached separators.
            return StringCache.CachedString549() + Uri.EscapeDataString(StringCache.CachedString546() + version + StringCache.CachedString550()) + StringCache.CachedString551() + Uri.EscapeDataString(body);
        }
    }

    internal static LinkLabel CreateWebsiteLink(IWin32Window owner)
        => CreateLink(StringCache.CachedString552(), Localizer.Localize(StringCache.CachedString553(), StringCache.CachedString554()), () => OpenWebsite(owner));

    internal static LinkLabel CreateFeedbackLink(IWin32Window owner)
        => CreateLink(Localizer.Localize(StringCache.CachedString429(), StringCache.CachedString430()), Localizer.Localize(StringCache.CachedString555(), StringCache.CachedString556()), () => OpenFeedback(owner));

    private static LinkLabel CreateLink(string text, string accessibleName, Action onOpen)
    {
        // UseMnemonic is false so an '&' in the text shows literally. The visited color equals the
        // normal color, so a clicked link does not change appearance.
        LinkLabel label = new()
        {
            Text = text,
            AutoSize = true,
            UseMnemonic = false,
            TabStop = true,
            LinkColor = Palette.AccentColor,
            ActiveLinkColor = Palette.AccentHoverColor,
            VisitedLinkColor = Palette.AccentColor,
            LinkBehavior = LinkBehavior.HoverUnderline,
            BackColor = Color.Transparent,
            AccessibleName = accessibleName,
            Margin = Padding.Empty
        };
        // The handler ignores which link area was clicked; any click on the label runs the open
        // action.
        label.LinkClicked += (sender, e) => onOpen();
        return label;
    }

    internal static void OpenWebsite(IWin32Window owner)
    {
        try
        {
            Process.Start(new ProcessStartInfo(StringCache.CachedString557()) { UseShellExecute = true });
        }
        catch (Exception exception) when (IsLaunchFailure(exception))
        {
            // The message appends the same target string that failed to launch.
            MessageBox.Show(owner, Localizer.Localize(StringCache.CachedString558(), StringCache.CachedString559()) + StringCache.CachedString557(), Localizer.Localize(StringCache.CachedString426(), StringCache.CachedString427()), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    internal static void OpenFeedback(IWin32Window owner)
    {
        try
        {
            Process.Start(new ProcessStartInfo(FeedbackUri) { UseShellExecute = true });
        }
        catch (Exception exception) when (IsLaunchFailure(exception))
        {
            using Form form = CreateFeedbackForm();
            // The dialog result is discarded; the using declaration disposes the form once the
            // modal dialog closes.
            _ = form.ShowDialog(owner);
        }
    }

    /// <summary>
    /// Only these three types count as a failed launch; any other exception from Process.Start
    /// propagates to the caller.
    /// </summary>
    private static bool IsLaunchFailure(Exception exception)
        => exception is Win32Exception or InvalidOperationException or NotSupportedException;

    /// <summary>
    /// The caller owns and must dispose the returned form, as OpenFeedback does. With AutoSize and
    /// GrowAndShrink, the form sizes to its content but not below MinimumSize.
    /// </summary>
    internal static Form CreateFeedbackForm()
    {
        Form form = new();
        Palette.ApplyFormTheme(form);
        form.Text = Localizer.Localize(StringCache.CachedString560(), StringCache.CachedString561());
        form.ClientSize = new Size(540, 210);
        form.MinimumSize = new Size(500, 240);
        form.AutoSize = true;
        form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.ShowInTaskbar = false;
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 3, Padding = new Padding(22), BackColor = Palette.BackgroundColor };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // One full-width column with three auto-sized rows: message, details box, then the button
        // strip.
        for (int index = 0; index < 3; index++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Label message = Palette.CreateLabel(Localizer.Localize(StringCache.CachedString562(), StringCache.CachedString563()), false);
        // A zero height in MaximumSize leaves height unbounded, so the label wraps at 490 pixels
        // and grows downward.
        message.MaximumSize = new Size(490, 0);
        message.Margin = new Padding(0, 0, 0, 14);
        layout.Controls.Add(message, 0, 0);
        TextBox details = new() { Text = StringCache.o(), ReadOnly = true, Dock = DockStyle.Top, BackColor = Palette.SurfaceColor, ForeColor = Palette.TextColor, AccessibleName = Localizer.Localize(StringCache.CachedString564(), StringCache.CachedString565()), Margin = new Padding(0, 0, 0, 16) };
        layout.Controls.Add(details, 0, 1);
        // Right-to-left flow puts the first-added close button at the far right, with copy to its
        // left.
        FlowLayoutPanel actions = new() { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty };
        Button close = Palette.CreateThemedButton(Localizer.Localize(StringCache.L(), StringCache.l()), true);
        close.DialogResult = DialogResult.OK;
        close.Margin = Padding.Empty;
        Button copy = Palette.CreateThemedButton(Localizer.Localize(StringCache.CachedString566(), StringCache.CachedString567()), false);
        // SetText can throw ExternalException when the clipboard is unavailable, or
        // ThreadStateException off an STA thread. In either case the text is focused and selected
        // instead.
        copy.Click += (sender, e) => { try { Clipboard.SetText(StringCache.o()); } catch (Exception exception) when (exception is ExternalException or System.Threading.ThreadStateException) { _ = details.Focus(); details.SelectAll(); } };
        actions.Controls.Add(close);
        actions.Controls.Add(copy);
        layout.Controls.Add(actions, 0, 2);
        form.Controls.Add(layout);
        form.AcceptButton = close;
        // Close serves as both accept and cancel, so Enter and Escape both end the dialog with OK.
        form.CancelButton = close;
        return form;
    }
}

internal sealed class AboutBanner : Control {
    /// <summary>
    /// Null when the resource stream is absent; paint and sizing then fall back to text.
    /// </summary>
    private readonly Image artwork;

    internal AboutBanner()
    {
        Text = AccessibleName = StringCache.CachedString568();
        AccessibleRole = AccessibleRole.Graphic;
        AutoSize = true;
        TabStop = false;
        BackColor = Palette.SurfaceColor;
        ForeColor = Palette.TextColor;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        using Stream? stream = typeof(AboutBanner).Assembly.GetManifestResourceStream(StringCache.CachedString569());
        // The image is copied into a new Bitmap because an image from Image.FromStream needs its
        // stream to stay open, and this stream is disposed when the constructor ends.
        if (stream is not null) using (Image source = Image.FromStream(stream, true, true)) artwork = new Bitmap(source);
    }
    public override Size GetPreferredSize(Size proposedSize)
    {
        // Width is 320 logical units at the current DPI, and height keeps the artwork's aspect
        // ratio. At 96 DPI, 640×228 artwork gives ceil(320×228/640) = 114.
        int w = this.LogicalToDevice(320), h = artwork is null ? this.LogicalToDevice(114) : (int)Math.Ceiling((double)w * artwork.Height / artwork.Width);
        // In text mode the size grows to fit the subtitle width and the stacked title, subtitle
        // and 4-unit gap. The temporary title font is disposed after measuring.
        if (SystemInformation.HighContrast || artwork is null) { using Font title = CreateTitleFont(); w = Math.Max(w, TextRenderer.MeasureText(StringCache.CachedString570(), Font).Width); h = Math.Max(h, TextRenderer.MeasureText(StringCache.bJ(), title).Height + TextRenderer.MeasureText(StringCache.CachedString570(), Font).Height + this.LogicalToDevice(4)); }
        return new Size(w, h);
    }
    /// <summary>
    /// High contrast clears with the system control color rather than BackColor.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { if (SystemInformation.HighContrast) e.Graphics.Clear(SystemColors.Control); else base.OnPaintBackground(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        // A zero or negative size skips drawing, which also keeps the scale and centering math
        // below meaningful.
        base.OnPaint(e); if (Width <= 0 || Height <= 0) return;
        // The title, gap and subtitle are centered as one block, with y clamped at 0. For example,
        // height 114, title 30, gap 4 and subtitle 20 give y = 30.
        if (SystemInformation.HighContrast || artwork is null)
        {
            using Font title = CreateTitleFont(); int titleHeight = TextRenderer.MeasureText(StringCache.bJ(), title).Height; int subtitleHeight = TextRenderer.MeasureText(StringCache.CachedString570(), Font).Height; int gap = this.LogicalToDevice(4); int y = Math.Max(0, (Height - titleHeight - gap - subtitleHeight) / 2); Color color = SystemInformation.HighContrast ? SystemColors.ControlText : ForeColor;
            TextRenderer.DrawText(e.Graphics, StringCache.bJ(), title, new Rectangle(0, y, Width, titleHeight), color, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(e.Graphics, StringCache.CachedString570(), Font, new Rectangle(0, y + titleHeight + gap, Width, subtitleHeight), color, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
        else
        {
            // The smaller ratio fits the artwork inside the control without distortion,
            // left-aligned and vertically centered. For a 320×150 control and 640×228 artwork,
            // scale = min(0.5, 0.658) = 0.5, giving 320×114 at y = 18.
            double scale = Math.Min((double)Width / artwork.Width, (double)Height / artwork.Height); int w = Math.Max(1, (int)Math.Round(artwork.Width * scale)); int h = Math.Max(1, (int)Math.Round(artwork.Height * scale)); Rectangle r = new(0, Math.Max(0, (Height - h) / 2), w, h);
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // TileFlipXY mirrors edge pixels when bicubic sampling reaches past the image, so
            // scaled edges do not blend toward transparent.
            using var attributes = new ImageAttributes(); attributes.SetWrapMode(WrapMode.TileFlipXY); e.Graphics.DrawImage(artwork, r, 0, 0, artwork.Width, artwork.Height, GraphicsUnit.Pixel, attributes);
        }
    }
    /// <summary>
    /// These three overrides react to DPI, font and system color changes, which alter the preferred
    /// size. Each asks the parent to re-run layout and then repaints.
    /// </summary>
    protected override void OnDpiChangedAfterParent(EventArgs e) { base.OnDpiChangedAfterParent(e); Parent?.PerformLayout(); Invalidate(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Parent?.PerformLayout(); Invalidate(); }
    protected override void OnSystemColorsChanged(EventArgs e) { base.OnSystemColorsChanged(e); Parent?.PerformLayout(); Invalidate(); }
    /// <summary>
    /// The title is 1.6 times the control font but never below 16 pt: 9 pt gives 16 and 12 pt gives
    /// 19.2. The caller disposes it.
    /// </summary>
    private Font CreateTitleFont() => new(Font.FontFamily, Math.Max(16f, Font.SizeInPoints * 1.6f), FontStyle.Bold);
    /// <summary>
    /// The artwork bitmap is released only on explicit disposal, not from a finalizer.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) artwork?.Dispose(); base.Dispose(disposing); }
}
