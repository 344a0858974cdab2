namespace App.Compressor;

// The theme's members under the other names the forms call them by.
internal static partial class Palette
{
    internal static void Apply(Form form) => ApplyFormTheme(form);
    internal static void ApplyWindowStyle(Form form) => ApplyFormTheme(form);
    internal static void StyleForm(Form form) => ApplyFormTheme(form);
    internal static Button CreateButton(string text, bool primary = false) => CreateThemedButton(text, primary);
    internal static Button Button(string text, bool primary = false) => CreateThemedButton(text, primary);
    internal static Label Label(string text, bool muted = false) => CreateLabel(text, muted);

    internal static Color AppBackground => BackgroundColor;
    internal static Color Background => BackgroundColor;
    internal static Color WindowBackColor => BackgroundColor;
    internal static Color SectionBackground => SurfaceColor;
    internal static Color SurfaceBackground => SurfaceColor;
    internal static Color InputBackground => SurfaceColor;
    internal static Color TextPrimary => TextColor;
    internal static Color Foreground => TextColor;
    internal static Color InputForeground => TextColor;
    internal static Color TextMuted => MutedTextColor;
    internal static Color MutedForeground => MutedTextColor;
    internal static Color AccentBlue => AccentColor;
    internal static Color TitleColor => AccentColor;
    internal static Color AccentForeground => AccentColor;
    internal static Color Highlight => AccentColor;
    internal static Color SelectionBackground => HoverBackColor;
    internal static Color Separator => BorderColor;
    internal static bool UseSystemColors => IsHighContrast;
}
