namespace Archiving;

/// <summary>
/// Messages of the protected-archive exceptions; like the string table, each gives its own name.
/// </summary>
internal static class Strings
{
    internal static string ProtectedArchiveAccessFailed => nameof(ProtectedArchiveAccessFailed);

    internal static string IncorrectArchivePassword => nameof(IncorrectArchivePassword);
}
