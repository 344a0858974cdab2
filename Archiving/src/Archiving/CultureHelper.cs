/*
 * Chooses between Italian and English for the interface. SetCulture picks a culture from a name or
 * the platform, then IsItalian and Localize read the current UI culture to select one of two
 * strings.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace Archiving;

public static class CultureHelper
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true)]
    [System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]
    private static extern ushort GetUserDefaultUILanguage();

    [DllImport("kernel32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern ushort SetThreadUILanguage(ushort languageId);

    public static bool IsItalian => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "it";

    public static string Localize(string italian, string english) => IsItalian ? italian : english;

    /// <summary>
    /// Only "it" or a name starting with "it-" maps to it-IT, any case. Every other name maps to
    /// en-US, so "fr-FR" gives en-US.
    /// </summary>
    public static CultureInfo GetCulture(string name) => CultureInfo.GetCultureInfo(
        name.Equals("it", StringComparison.OrdinalIgnoreCase) || name.StartsWith("it-", StringComparison.OrdinalIgnoreCase) ? "it-IT" : "en-US");

    public static void SetCulture(string? name = null)
    {
        // On Windows, the primary-language bits of the user's UI language choose "it" or "en".
        // Elsewhere the current UI culture name passes through GetCulture.
        name ??= OperatingSystem.IsWindows()
            ? (GetUserDefaultUILanguage() & 0x3ff) == 0x10 ? "it" : "en"
            : CultureInfo.CurrentUICulture.Name;
        var culture = GetCulture(name);
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        if (OperatingSystem.IsWindows()) _ = SetThreadUILanguage((ushort)culture.LCID);
    }
}
