/*
 * Builds the About dialog from themed controls: a large title, a version line, four tabs and a
 * footer with two support links and a close button. The constructor places these in a one-column
 * table and adds that table to the form last. The first tab is scrollable content whose final
 * label is kept wrapped to the tab's width by a small updater object listening to SizeChanged. The
 * other three tabs show text from embedded resources, with localized fallback strings when a
 * resource is absent, and the third tab also gathers a set of extra named parts.
 */
using System.Drawing;
using System.Windows.Forms;

using App.Compressor;
using App.Text;

namespace ArchiveBrowser;

internal sealed class AboutForm : Form
{
    internal AboutForm()
    {
        Palette.ApplyFormTheme(this);
        Text = Localizer.Localize(StringCache.CachedString0(), StringCache.CachedString1());
        ClientSize = new Size(660, 570);
        MinimumSize = new Size(580, 500);
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(26), BackColor = Palette.BackgroundColor
        };

        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Rows 0, 1 and 3 size to their content while row 2 takes all remaining height, so only
        // the tab control grows when the dialog is resized.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        Label title = Palette.CreateLabel(StringCache.CachedString2(), false);

        title.Font = new Font(this.Font.FontFamily, 30f, FontStyle.Bold);

        title.ForeColor = Palette.AccentColor;

        title.Margin = new Padding(0, 0, 0, 2);

        layout.Controls.Add(title, 0, 0);

        // Keeps only the text before the first '+', dropping any build metadata suffix; a version
        // without '+' is kept whole.
        string version = Application.ProductVersion.Split('+')[0];

        // Both variants are assembled in full from the product name and the trimmed version
        // between cached text pieces, and both are passed to Localize.
        Label versionLabel = Palette.CreateLabel(Localizer.Localize(Application.ProductName + StringCache.CachedString3() + version + StringCache.CachedString4(),
            Application.ProductName + StringCache.CachedString5() + version + StringCache.CachedString4()), true);

        versionLabel.Margin = new Padding(0, 0, 0, 18);

        layout.Controls.Add(versionLabel, 0, 1);

        TabControl tabs = new()
        {
            Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 18)
        };

        tabs.TabPages.Add(CreateAboutTab());

        tabs.TabPages.Add(CreateTextTab(Localizer.Localize(StringCache.CachedString6(), StringCache.CachedString7()),
            StringCache.CachedString8(), Localizer.Localize(StringCache.CachedString9(), StringCache.CachedString10())));

        // This resource name is the same cached value CreateTextTab compares against, so this is
        // the only tab that gets the extra appended parts.
        tabs.TabPages.Add(CreateTextTab(Localizer.Localize(StringCache.CachedString11(), StringCache.CachedString12()),
            StringCache.CachedString13(), Localizer.Localize(StringCache.CachedString14(), StringCache.CachedString15())));

        tabs.TabPages.Add(CreateTextTab(StringCache.CachedString16(), StringCache.CachedString17(),
            Localizer.Localize(StringCache.CachedString18(), StringCache.CachedString19())));

        layout.Controls.Add(tabs, 0, 2);

        TableLayoutPanel footer = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Margin = global::System.Windows.Forms.Padding.Empty
        };

        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        TableLayoutPanel links = new()
        { AutoSize = true, ColumnCount = 1, RowCount = 2, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 16, 0) };

        links.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        links.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        LinkLabel websiteLink = SupportLinks.CreateWebsiteLink(this);

        websiteLink.Name = StringCache.CachedString20();

        websiteLink.Margin = new Padding(0, 0, 0, 8);

        LinkLabel feedbackLink = SupportLinks.CreateFeedbackLink(this);

        feedbackLink.Name = StringCache.CachedString21();

        links.Controls.Add(websiteLink, 0, 0);

        links.Controls.Add(feedbackLink, 0, 1);

        footer.Controls.Add(links, 0, 0);

        Button closeButton = Palette.CreateThemedButton(Localizer.Localize(StringCache.CachedString22(), StringCache.CachedString23()), true);

        closeButton.DialogResult = DialogResult.OK;

        closeButton.Margin = global::System.Windows.Forms.Padding.Empty;

        closeButton.Anchor = AnchorStyles.Right;

        footer.Controls.Add(closeButton, 1, 0);

        layout.Controls.Add(footer, 0, 3);

        // The close button is both the accept and the cancel button, so Enter and Esc both press
        // it, and its DialogResult.OK closes the dialog when it is shown with ShowDialog.
        AcceptButton = closeButton;

        CancelButton = closeButton;

        Controls.Add(layout);
    }

    private global::System.Windows.Forms.TabPage CreateAboutTab()
    {
        // The updater keeps references to the content table and the wrapping label so the
        // SizeChanged handler can reach them after this method returns.
        TabContentUpdater updater = new();
        TabPage page = CreateTabPage(Localizer.Localize(StringCache.CachedString24(), StringCache.CachedString25()));


        Panel scrollPanel = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Palette.SurfaceColor,
            Margin = global::System.Windows.Forms.Padding.Empty
        };

        // Docked to the top with GrowAndShrink autosizing, the table takes the panel's width but
        // its content's height, so the AutoScroll panel shows a scrollbar once the content is
        // taller than the tab.
        updater.ContentLayout = new TableLayoutPanel()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 5,
            Margin = global::System.Windows.Forms.Padding.Empty,
            Padding = new Padding(18),
            BackColor = Palette.SurfaceColor
        };

        updater.ContentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        for (int row = 0; row < 5; row++)
        {
            updater.ContentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        Label heading = Palette.CreateLabel(StringCache.CachedString26(), false);

        heading.Font = new Font(this.Font.FontFamily, 16f, FontStyle.Bold);

        heading.Margin = new Padding(0, 0, 0, 4);

        updater.ContentLayout.Controls.Add(heading, 0, 0);

        Label subtitle = Palette.CreateLabel(Localizer.Localize(StringCache.CachedString27(), StringCache.CachedString28()), true);

        subtitle.Margin = new Padding(0, 0, 0, 12);

        updater.ContentLayout.Controls.Add(subtitle, 0, 1);

        // A read-only, borderless TextBox looks like a label but lets the text be selected and
        // copied; AccessibleName gives it a name for screen readers.
        TextBox infoBox = new()
        {
            Text = StringCache.CachedString29(),
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Palette.SurfaceColor,
            ForeColor = Palette.AccentColor,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 16),
            AccessibleName = Localizer.Localize(StringCache.CachedString30(), StringCache.CachedString31())
        };

        updater.ContentLayout.Controls.Add(infoBox, 0, 2);

        Label notice = Palette.CreateLabel(Localizer.Localize(StringCache.CachedString32(), StringCache.CachedString33()), false);

        notice.Margin = new Padding(0, 0, 0, 16);

        updater.ContentLayout.Controls.Add(notice, 0, 3);

        updater.WrappedLabel = Palette.CreateLabel(Localizer.Localize(StringCache.CachedString34(), StringCache.CachedString35()), true);

        updater.WrappedLabel.Dock = DockStyle.Top;

        updater.WrappedLabel.TextAlign = ContentAlignment.TopLeft;

        updater.ContentLayout.Controls.Add(updater.WrappedLabel, 0, 4);

        updater.ContentLayout.SizeChanged += updater.OnContentSizeChanged;

        scrollPanel.Controls.Add(updater.ContentLayout);

        page.Controls.Add(scrollPanel);

        // Run once right away, before the page has its final size; the Math.Max guard in
        // UpdateLabelWidth keeps that first width at least 1.
        updater.UpdateLabelWidth();

        return page;
    }

    private static global::System.Windows.Forms.TabPage CreateTextTab(string title, string resourceName, string fallbackText)
    {
        TabPage page = CreateTabPage(title);

        string text = LoadResourceText(resourceName) ?? fallbackText;

        // Compared against the name as passed in, before LoadResourceText remaps it, so the extra
        // parts are added whatever Localizer.IsItalian is.
        if (resourceName == StringCache.CachedString13())
        {
            string[] names = new global::System.String[]
            {
                StringCache.CachedString36(), StringCache.CachedString37(), StringCache.CachedString38(), StringCache.CachedString39(), StringCache.CachedString40(),
                StringCache.CachedString41(), StringCache.CachedString42(), StringCache.CachedString43(), StringCache.CachedString44(), StringCache.CachedString45()
            };

            foreach (string name in names)
            {
                string? part = LoadResourceText(StringCache.CachedString46() + name + StringCache.CachedString47());

                // A part with no matching resource is skipped, so the text holds only the parts
                // that exist, in array order.
                if (part != null)
                {
                    // Each part is added after a cached separator and its name, building one long
                    // text on top of the base resource or fallback.
                    text = text + StringCache.CachedString48() + name + StringCache.CachedString49() + part;
                }
            }
        }

        // DetectUrls is off so addresses in the text stay plain, and TabStop lets keyboard users
        // focus the box and scroll it.
        RichTextBox textBox = new()
        {
            Text = text,
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Palette.SurfaceColor,
            ForeColor = Palette.TextColor,
            DetectUrls = false,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            Font = new global::System.Drawing.Font(StringCache.CachedString50(), 10f),
            AccessibleName = title,
            Margin = global::System.Windows.Forms.Padding.Empty,
            TabStop = true
        };

        page.Controls.Add(textBox);

        return page;
    }

    private static string? LoadResourceText(string name)
    {
        // When Localizer.IsItalian is false, the three tab resource names are swapped for
        // alternate names; any other name, including the extra part names, is used as given.
        if (Localizer.IsItalian == false)
        {
            name = name == StringCache.CachedString8() ? StringCache.CachedString51()


                : name == StringCache.CachedString17() ? StringCache.CachedString52()


                : name == StringCache.CachedString13() ? StringCache.CachedString53()


                : name;
        }

        using global::System.IO.Stream? stream = global::System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

        // No embedded resource of that name yields null, which the caller replaces with its
        // fallback text.
        if (stream is null)
        {
            return null;
        }

        using global::System.IO.StreamReader reader = new global::System.IO.StreamReader(stream);

        return reader.ReadToEnd();
    }

    private static TabPage CreateTabPage(string title)
    {
        return new TabPage(title)
        {
            BackColor = Palette.SurfaceColor, ForeColor = Palette.TextColor, Padding = new Padding(10)
        };
    }

    private sealed class TabContentUpdater
    {
        public TableLayoutPanel ContentLayout;

        public Label WrappedLabel;

        internal void UpdateLabelWidth()
        {
            // Usable width is the table's client width minus its horizontal padding of 18 on each
            // side: a 600-pixel table gives 564, and a client width of 0 gives 1 instead of -36.
            int width = global::System.Math.Max(1, ContentLayout.ClientSize.Width - ContentLayout.Padding.Horizontal);

            // MaximumSize is assigned only when the width changed, and its height of 0 leaves the
            // label free to grow downward as its text wraps.
            if (WrappedLabel.MaximumSize.Width != width)
            {
                WrappedLabel.MaximumSize = new Size(width, 0);
            }
        }

        internal void OnContentSizeChanged(object? sender, global::System.EventArgs e)
        {
            this.UpdateLabelWidth();
        }
    }
}
