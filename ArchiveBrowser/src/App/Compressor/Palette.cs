/*
 * Supplies one shared WinForms theme: when the type initializes it reads the high-contrast setting
 * and the dark-mode registry value once, and derives every color from those two flags. Static
 * initializers run in textual order, so IsHighContrast and IsDarkMode must stay above the colors
 * that read them; otherwise those colors would see false. Forms are themed through ApplyFormTheme,
 * which also hooks handle creation to theme the title bar. Buttons, labels and vector icons are
 * built from the same colors. FormatFileSize turns byte counts into short text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Text;

namespace App.Compressor;

internal static partial class Palette
{
    internal static readonly bool IsHighContrast = SystemInformation.HighContrast;
    /// <summary>
    /// DetectDarkMode checks high contrast itself, so IsDarkMode is false whenever IsHighContrast
    /// is true.
    /// </summary>
    internal static readonly bool IsDarkMode = DetectDarkMode();
    /// <summary>
    /// In high contrast every color falls back to a SystemColors entry, so the user's chosen scheme
    /// wins over the fixed light and dark values.
    /// </summary>
    internal static readonly Color BackgroundColor = IsHighContrast
        ? SystemColors.Control
        : IsDarkMode ? Color.FromArgb(26, 24, 31) : Color.FromArgb(247, 247, 251);
    internal static readonly Color SurfaceColor = IsHighContrast
        ? SystemColors.Window
        : IsDarkMode ? Color.FromArgb(34, 31, 41) : Color.White;
    internal static readonly Color BorderColor = IsHighContrast
        ? SystemColors.WindowFrame
        : IsDarkMode ? Color.FromArgb(66, 59, 79) : Color.FromArgb(225, 222, 234);
    internal static readonly Color TextColor = IsHighContrast
        ? SystemColors.WindowText
        : IsDarkMode ? Color.FromArgb(242, 238, 249) : Color.FromArgb(40, 36, 49);
    internal static readonly Color MutedTextColor = IsHighContrast
        ? SystemColors.WindowText
        : IsDarkMode ? Color.FromArgb(184, 175, 198) : Color.FromArgb(105, 98, 119);
    internal static readonly Color AccentStrong = IsHighContrast
        ? SystemColors.Highlight
        : Color.FromArgb(139, 92, 246);
    internal static readonly Color AccentColor = IsHighContrast
        ? SystemColors.Highlight
        : IsDarkMode ? Color.FromArgb(170, 136, 246) : Color.FromArgb(119, 54, 215);
    internal static readonly Color HoverBackColor = IsHighContrast
        ? SystemColors.Control
        : IsDarkMode ? Color.FromArgb(55, 40, 80) : Color.FromArgb(241, 234, 253);
    internal static readonly Color AccentHoverColor = IsHighContrast
        ? SystemColors.HotTrack
        : IsDarkMode ? Color.FromArgb(188, 161, 250) : Color.FromArgb(109, 40, 217);
    internal static readonly Color SuccessColor = IsHighContrast
        ? SystemColors.WindowText
        : IsDarkMode ? Color.FromArgb(114, 217, 170) : Color.FromArgb(31, 125, 89);
    internal static readonly Color DangerColor = IsHighContrast
        ? SystemColors.WindowText
        : IsDarkMode ? Color.FromArgb(255, 147, 163) : Color.FromArgb(177, 46, 65);
    /// <summary>
    /// Loaded once per process and never handed out directly; forms receive clones of it.
    /// </summary>
    private static readonly Icon ApplicationIcon = LoadApplicationIcon();

    internal static void ApplyFormTheme(Form form)
    {
        // The font family name comes from StringCache; a new 10 pt Font is assigned to each form.
        form.Font = new Font(StringCache.Z(), 10F);
        form.BackColor = BackgroundColor;
        form.ForeColor = TextColor;
        // Together with the 96 DPI baseline below, this means layout sizes are authored for 100%
        // scaling and grow with the monitor DPI.
        form.AutoScaleMode = AutoScaleMode.Dpi;
        form.AutoScaleDimensions = new SizeF(96F, 96F);
        form.StartPosition = FormStartPosition.CenterParent;
        // Each form gets its own clone and disposes it with itself, so closing one form never
        // disposes the shared ApplicationIcon.
        Icon formIcon = (Icon)ApplicationIcon.Clone();
        form.Icon = formIcon;
        form.Disposed += (sender, e) => formIcon.Dispose();
        // The title bar call needs a native handle, so it is deferred to HandleCreated; that event
        // also fires again if the handle is recreated.
        form.HandleCreated += (sender, e) => ApplyTitleBarTheme(form);
    }

    internal static Button CreateThemedButton(string text, bool primary = false)
    {
        // ThemedButton is used so the disabled state is painted with theme colors instead of the
        // default grey look.
        Button button = new ThemedButton
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(88, 38),
            Padding = new Padding(14, 3, 14, 3),
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 8, 0),
            TextImageRelation = TextImageRelation.ImageBeforeText,
            ImageAlign = ContentAlignment.MiddleLeft,
            TextAlign = ContentAlignment.MiddleCenter,
            UseVisualStyleBackColor = false
        };
        ApplyButtonTheme(button, primary);
        return button;
    }

    internal static void ApplyButtonTheme(Button button, bool primary)
    {
        button.BackColor = primary ? AccentColor : SurfaceColor;
        // Primary text contrasts with the accent fill: HighlightText in high contrast, a dark
        // purple on the lighter dark-mode accent, and white on the light-mode accent.
        button.ForeColor = primary ? IsHighContrast ? SystemColors.HighlightText : IsDarkMode ? Color.FromArgb(32, 20, 51) : Color.White : TextColor;
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = BorderColor;
        button.FlatAppearance.MouseOverBackColor = primary ? IsDarkMode ? Color.FromArgb(188, 161, 250) : AccentHoverColor : HoverBackColor;
        button.FlatAppearance.MouseDownBackColor = primary ? IsDarkMode ? AccentStrong : Color.FromArgb(95, 33, 180) : IsDarkMode ? Color.FromArgb(70, 48, 103) : Color.FromArgb(229, 216, 251);
        // Runs after the hover and pressed colors above and overwrites them; with high contrast
        // both use the same system color, so pressing gives no extra shade.
        if (IsHighContrast)
        {
            button.FlatAppearance.MouseOverBackColor = primary ? SystemColors.Highlight : SystemColors.Control;
            button.FlatAppearance.MouseDownBackColor = button.FlatAppearance.MouseOverBackColor;
        }
    }

    /// <summary>
    /// UseMnemonic is off so an ampersand in file names is shown literally instead of becoming an
    /// access-key underline.
    /// </summary>
    internal static Label CreateLabel(string text, bool muted = false) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = muted ? MutedTextColor : TextColor,
        UseMnemonic = false,
        Margin = new Padding(0),
        TextAlign = ContentAlignment.MiddleLeft
    };

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the last unit is reached. For example,
    /// 1536 becomes 1.5 with unit index 1, and 5,000,000 becomes about 4.77 with index 2. Values
    /// beyond the last unit stay in it with a large number. Zero or negative input skips the loop
    /// and keeps index 0, which uses its own number format.
    /// </summary>
    internal static string FormatFileSize(long bytes)
    {
        string[] units = [StringCache.cG(), StringCache.cg(), StringCache.cH(), StringCache.ch(), StringCache.cI()];
        double size = bytes;
        int unitIndex = 0;
        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }

        return size.ToString(unitIndex == 0 ? StringCache.BT() : StringCache.ci(), System.Globalization.CultureInfo.CurrentCulture) + StringCache.cJ() + units[unitIndex];
    }

    /// <summary>
    /// Restricts the DLL search to System32 so dwmapi.dll is not picked up from the application
    /// directory.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute", ExactSpelling = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    private sealed class ThemedButton : Button
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            // Enabled buttons, and every button in high contrast, keep the stock flat painting;
            // only disabled buttons in normal themes are custom drawn.
            if (Enabled || IsHighContrast)
            {
                base.OnPaint(e);
                return;
            }

            using SolidBrush backBrush = new(SurfaceColor);
            using Pen borderPen = new(BorderColor);
            e.Graphics.FillRectangle(backBrush, ClientRectangle);
            // The border is drawn one pixel in from the right and bottom edges so it stays inside
            // the client area; the guard avoids negative sizes on a zero-size control.
            if (Width > 0 && Height > 0)
            {
                e.Graphics.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
            }

            // The content area is the client size minus Padding, clamped at zero; if nothing is
            // left, the method stops after the background and border.
            Rectangle content = new(Padding.Left, Padding.Top, Math.Max(0, Width - Padding.Horizontal), Math.Max(0, Height - Padding.Vertical));
            if (content.Width == 0 || content.Height == 0)
            {
                return;
            }

            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            if (!UseMnemonic)
            {
                flags |= TextFormatFlags.NoPrefix;
            }

            // Image and text are centered as one group. For example, with content width 100, image
            // width 16, gap 7 and text width 40, the total is 63 and the group starts 18 pixels
            // into the content. The image is always centered vertically on the full height.
            if (Image is { } image && TextImageRelation == TextImageRelation.ImageBeforeText)
            {
                // The 7-pixel gap is used only when there is text, so an image-only button stays
                // centered.
                int gap = string.IsNullOrEmpty(Text) ? 0 : 7;
                int textWidth = string.IsNullOrEmpty(Text) ? 0 : TextRenderer.MeasureText(Text, Font, new Size(int.MaxValue, content.Height), flags).Width;
                int totalWidth = Math.Min(content.Width, image.Width + gap + textWidth);
                int left = content.Left + Math.Max(0, (content.Width - totalWidth) / 2);
                ControlPaint.DrawImageDisabled(e.Graphics, image, left, Math.Max(0, (Height - image.Height) / 2), SurfaceColor);
                // Text starts after the image and gap and runs to the content's right edge;
                // EndEllipsis trims it when the group is wider than the content.
                Rectangle textBounds = Rectangle.FromLTRB(left + image.Width + gap, content.Top, content.Right, content.Bottom);
                TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, MutedTextColor, flags);
                return;
            }

            if (Image is { } overlayImage)
            {
                // For other layouts, the image goes at the content's left edge only for an Overlay
                // with MiddleLeft alignment; otherwise it is centered across the full width, not
                // the padded area.
                int imageLeft = TextImageRelation == TextImageRelation.Overlay && ImageAlign == ContentAlignment.MiddleLeft
                    ? content.Left : Math.Max(0, (Width - overlayImage.Width) / 2);
                ControlPaint.DrawImageDisabled(e.Graphics, overlayImage, imageLeft, Math.Max(0, (Height - overlayImage.Height) / 2), SurfaceColor);
            }

            // Text is centered over the whole content rectangle and drawn after the image, so with
            // Overlay it is painted on top of the image.
            flags |= TextFormatFlags.HorizontalCenter;
            TextRenderer.DrawText(e.Graphics, Text, Font, content, MutedTextColor, flags);
        }
    }

    private static bool DetectDarkMode()
    {
        // Off Windows, or in high contrast, the light palette is used without reading the
        // registry.
        if (!OperatingSystem.IsWindows() || SystemInformation.HighContrast)
        {
            return false;
        }

        try
        {
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringCache.CachedString653());
            // Only a stored integer equal to zero selects dark mode; a missing key, a missing
            // value or any other type or number gives false.
            return key?.GetValue(StringCache.CachedString654()) is int and 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    private static Icon LoadApplicationIcon()
    {
        using Stream? stream = typeof(Palette).Assembly.GetManifestResourceStream(StringCache.CachedString655());
        // If the embedded resource is missing, a clone of the system application icon is used, so
        // ApplicationIcon is never null.
        if (stream is null)
        {
            return (Icon)SystemIcons.Application.Clone();
        }

        using Icon icon = new(stream);
        return (Icon)icon.Clone();
    }

    private static void ApplyTitleBarTheme(Form form)
    {
        // The window attribute is only set on Windows 10 build 17763 or later, and never in high
        // contrast, so the system title bar stays untouched there.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763) || IsHighContrast)
        {
            return;
        }

        try
        {
            int useDarkMode = IsDarkMode ? 1 : 0;
            // Passes attribute 20 with a 4-byte integer flag, 1 for dark and 0 for light; the
            // returned HRESULT is ignored, so a failed call leaves the title bar unchanged.
            _ = DwmSetWindowAttribute(form.Handle, 20, ref useDarkMode, 4);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    /// <summary>
    /// Returns a new bitmap that the caller owns. Shapes are drawn on a 24-unit grid and scaled to
    /// the requested size; for example, a size of 20 gives a factor of about 0.83. The 1.7 pen
    /// width is in grid units, so stroke thickness scales with the icon.
    /// </summary>
    internal static Bitmap RenderIcon(string name, int size = 20, Color? color = null)
    {
        Bitmap bitmap = new(size, size);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.ScaleTransform(size / 24F, size / 24F);
        using Pen pen = new(color ?? AccentColor, 1.7F) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };

        // Names are lowercased, and each branch compares the name with a StringCache value in
        // order; the first match wins, and unknown names fall through to the default outline.
        string key = name.ToLowerInvariant();
        switch (key)
        {
            case var _ when key == StringCache.Di():
                graphics.DrawRectangle(pen, 4, 6, 16, 15);
                graphics.DrawLine(pen, 4, 10, 20, 10);
                graphics.DrawLine(pen, 12, 13, 12, 18);
                graphics.DrawLine(pen, 9.5F, 15.5F, 14.5F, 15.5F);
                break;
            // Two different names share this drawing.
            case var _ when key == StringCache.CachedString656() || key == StringCache.DI():
                graphics.DrawLines(pen, [new PointF(3, 18), new PointF(3, 6), new PointF(9, 6), new PointF(11, 8), new PointF(20, 8), new PointF(20, 10)]);
                graphics.DrawPolygon(pen, [new PointF(3, 19), new PointF(6, 11), new PointF(22, 11), new PointF(19, 19)]);
                break;
            case var _ when key == StringCache.CachedString397():
                graphics.DrawPolygon(pen, [new PointF(3, 6), new PointF(9, 6), new PointF(11, 8), new PointF(21, 8), new PointF(21, 19), new PointF(3, 19)]);
                break;
            case var _ when key == StringCache.DX():
                graphics.DrawLines(pen, [new PointF(4, 14), new PointF(4, 20), new PointF(20, 20), new PointF(20, 14)]);
                graphics.DrawLine(pen, 12, 3, 12, 14);
                graphics.DrawLine(pen, 8, 10, 12, 14);
                graphics.DrawLine(pen, 16, 10, 12, 14);
                break;
            case var _ when key == StringCache.Dh() || key == StringCache.CachedString657():
                graphics.DrawPolygon(pen, [new PointF(12, 3), new PointF(20, 6), new PointF(19, 14), new PointF(16, 19), new PointF(12, 22), new PointF(8, 19), new PointF(5, 14), new PointF(4, 6)]);
                graphics.DrawLines(pen, [new PointF(8, 12), new PointF(11, 15), new PointF(16, 9)]);
                break;
            case var _ when key == StringCache.Dy():
                graphics.DrawLine(pen, 12, 20, 12, 4);
                graphics.DrawLine(pen, 6, 10, 12, 4);
                graphics.DrawLine(pen, 18, 10, 12, 4);
                break;
            case var _ when key == StringCache.DY():
                graphics.DrawLine(pen, 20, 12, 4, 12);
                graphics.DrawLine(pen, 10, 6, 4, 12);
                graphics.DrawLine(pen, 10, 18, 4, 12);
                break;
            case var _ when key == StringCache.DZ():
                graphics.DrawArc(pen, 4, 4, 16, 16, 40, 280);
                graphics.DrawLines(pen, [new PointF(17, 3), new PointF(20, 7), new PointF(15, 8)]);
                break;
            case var _ when key == StringCache.Dw():
                graphics.DrawEllipse(pen, 5, 5, 14, 14);
                graphics.DrawEllipse(pen, 9, 9, 6, 6);
                // Eight spokes, 45 degrees apart, run from radius 7 to radius 10 around the grid
                // center (12, 12).
                for (int spoke = 0; spoke < 8; spoke++)
                {
                    double angle = spoke * Math.PI / 4;
                    graphics.DrawLine(pen, 12 + (float)Math.Cos(angle) * 7, 12 + (float)Math.Sin(angle) * 7, 12 + (float)Math.Cos(angle) * 10, 12 + (float)Math.Sin(angle) * 10);
                }
                break;
            case var _ when key == StringCache.CachedString428():
                graphics.DrawLines(pen, [new PointF(3, 11), new PointF(12, 3), new PointF(21, 11)]);
                graphics.DrawLines(pen, [new PointF(6, 10), new PointF(6, 21), new PointF(18, 21), new PointF(18, 10)]);
                break;
            case var _ when key == StringCache.CachedString400():
                graphics.DrawRectangle(pen, 3, 4, 18, 13);
                graphics.DrawLine(pen, 12, 17, 12, 21);
                graphics.DrawLine(pen, 8, 21, 16, 21);
                break;
            case var _ when key == StringCache.CachedString398():
                graphics.DrawRectangle(pen, 4, 4, 16, 17);
                graphics.DrawLine(pen, 4, 9, 20, 9);
                graphics.DrawLine(pen, 11, 11, 13, 11);
                graphics.DrawLine(pen, 11, 14, 13, 14);
                graphics.DrawRectangle(pen, 10.5F, 17, 3, 2);
                break;
            case var _ when key == StringCache.Dx():
                // Three small circles at x = 5, 11 and 17 on row 11.
                for (int dot = 0; dot < 3; dot++)
                {
                    graphics.DrawEllipse(pen, 5 + dot * 6, 11, 1, 1);
                }
                break;
            default:
                // Any unmatched name draws a page outline with its top-right corner folded, so the
                // method always returns a visible shape.
                graphics.DrawPolygon(pen, [new PointF(6, 3), new PointF(14, 3), new PointF(19, 8), new PointF(19, 21), new PointF(6, 21)]);
                graphics.DrawLines(pen, [new PointF(14, 3), new PointF(14, 8), new PointF(19, 8)]);
                break;
        }

        return bitmap;
    }
}
