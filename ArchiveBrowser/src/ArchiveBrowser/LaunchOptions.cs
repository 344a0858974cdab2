using Jalrinix.Desktop;

namespace ArchiveBrowser;

/// <summary>What the command line asks for: an action and the paths it applies to.</summary>
internal sealed class LaunchOptions(LaunchAction action, string[] paths)
{
    internal LaunchAction Action { get; } = action;
    internal string[] Paths { get; } = paths;

    /// <summary>
    /// "--add a b" runs that action on the paths (likewise "--compress", "--extract-here", "--extract-folder",
    /// "--extract-to", "--verify", "--open", "--browse"); bare paths are browsed: a folder is shown, an archive opened.
    /// </summary>
    internal static LaunchOptions Parse(string[] args)
        => args.Length > 0 && args[0].StartsWith("--", StringComparison.Ordinal)
            && Enum.TryParse(args[0].Substring(2).Replace("-", ""), true, out LaunchAction action)
            ? new(action, args.Skip(1).ToArray())
            : new(LaunchAction.Browse, args);
}
