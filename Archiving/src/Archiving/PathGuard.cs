using System.Runtime.InteropServices;
using Resources;

namespace Archiving;

// Archive metadata is attacker-controlled; names and paths from it are checked here.
internal static class PathGuard
{
	// Windows device names, with or without extension or superscript suffix - as folder or file name.
	static bool IsWindowsReserved(string comp)
	{
		// Only the part before the first dot is compared, so a name like "x.txt" is tested as "x".
		string stem = comp.Split('.')[0];
		if (stem.Equals(StringTable.GetString270(), StringComparison.OrdinalIgnoreCase) ||
			stem.Equals(StringTable.GetString271(), StringComparison.OrdinalIgnoreCase) ||
			stem.Equals(StringTable.GetString272(), StringComparison.OrdinalIgnoreCase) ||
			stem.Equals(StringTable.GetString273(), StringComparison.OrdinalIgnoreCase))
			return true;
		if (stem.Length == 4 && (stem.StartsWith(StringTable.GetString274(), StringComparison.OrdinalIgnoreCase) || stem.StartsWith(StringTable.GetString275(), StringComparison.OrdinalIgnoreCase)))
		{
			char c = stem[3];
			// A digit or one of the superscript digits 1, 2 or 3 after the three-letter prefix
			// makes the name reserved.
			return c is >= '0' and <= '9' or (char)0xB2 or (char)0xB3 or (char)0xB9;
		}
		return false;
	}

	// Drive roots, ADS and reserved names are rejected outright.
	internal static void ValidateRelativePath(string relative)
	{
		// Backslashes, colons and a leading slash are all refused. This rules out other
		// separators, drive letters, stream names and absolute paths.
		if (string.IsNullOrEmpty(relative) || relative.Length > 4096 ||
			relative.Contains('\\') || relative.Contains(':') || relative.StartsWith('/'))
			throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString264(), StringTable.GetString265()));
		foreach (string comp in relative.Split('/'))
		{
			// Empty components from "//" or a trailing slash are rejected. So are the dot
			// components and names ending in a dot or space, which Windows would silently alter.
			if (comp.Length > 255 || comp.Length == 0 ||
				comp == StringTable.GetString266() || comp == StringTable.GetString267() || comp.EndsWith('.') || comp.EndsWith(' ') ||
				comp.Any(c => char.IsControl(c) || StringTable.GetString463().Contains(c)))
				throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString268() + relative, StringTable.GetString269() + relative));
			if (IsWindowsReserved(comp))
				throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString276() + relative, StringTable.GetString277() + relative));
		}
	}

	// Returns the full destination for a validated relative name, rejecting anything that escapes root.
	internal static string ResolveWithin(string root, string relative)
	{
		ValidateRelativePath(relative);
		// The path is normalised with GetFullPath so that any remaining "..", or a rooted result,
		// is caught by the prefix check below.
		string resolved = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
		// The root is normalised the same way, so a relative root or one with ".." compares like the
		// result. TrimEndingDirectorySeparator keeps the separator of a filesystem root such as "/"
		// or "C:\", so one is appended only where it is missing.
		string rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
		if (!Path.EndsInDirectorySeparator(rootFull))
			rootFull += Path.DirectorySeparatorChar;
		// Comparing against root plus a separator stops a sibling such as "/data2" from passing
		// for the root "/data". The case rule follows the platform's usual filesystem casing.
		if (!resolved.StartsWith(rootFull,
			OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
			throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString278(), StringTable.GetString279()));
		return resolved;
	}

	// Rejects reparse points (NTFS junctions, symlinks) at or above the destination.
	internal static void EnsureNoReparsePoints(string path, CancellationToken ct = default)
	{
		string? current = Path.GetFullPath(path);
		while (current is not null)
		{
			ct.ThrowIfCancellationRequested();
			try
			{
				// Components that do not exist yet are skipped, so a destination that is about to
				// be created still passes.
				if ((GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
					throw new IOException(CultureHelper.Localize(StringTable.GetString280() + current, StringTable.GetString281() + current));
			}
			catch (FileNotFoundException) { }
			catch (DirectoryNotFoundException) { }
			// The walk continues up to the filesystem root, where GetDirectoryName returns null.
			current = Path.GetDirectoryName(current);
		}
	}

	/// <summary>
	/// Unlike EnsureNoReparsePoints, a missing path is not skipped here.
	/// </summary>
	internal static void EnsureNotReparsePoint(string path)
	{
		if ((GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
			throw new IOException(CultureHelper.Localize(StringTable.GetString280() + path, StringTable.GetString281() + path));
	}

	static FileAttributes GetAttributes(string path)
	{
		// Long paths and names ending in a dot or space need the extended-length prefix to reach Win32 unaltered.
		if (!OperatingSystem.IsWindows())
			return File.GetAttributes(path);
		path = Path.TrimEndingDirectorySeparator(path);
		string win32 = path;
		if (path.Length >= 260 || path.EndsWith('.') || path.EndsWith(' '))
		{
			if (!path.StartsWith(StringTable.GetString282(), StringComparison.Ordinal) && !path.StartsWith(StringTable.GetString283(), StringComparison.Ordinal) && !path.StartsWith(StringTable.GetString284(), StringComparison.Ordinal))
				win32 = path.StartsWith(StringTable.GetString285(), StringComparison.Ordinal) ? StringTable.GetString286() + path[2..] : StringTable.GetString282() + path;
		}
		uint attributes = GetFileAttributesW(win32);
		if (attributes != uint.MaxValue)
			return (FileAttributes)attributes;
		int error = Marshal.GetLastPInvokeError();
		// Error codes 2 and 3 yield None. Any other failure is retried through File.GetAttributes
		// on the unprefixed path, so it surfaces as a managed exception.
		return error is 2 or 3 ? FileAttributes.None : File.GetAttributes(path);
	}

	// Win32 reports GetLastWin32Error; the managed runtime surfaces it as GetLastPInvokeError.
	[DllImport("kernel32.dll", EntryPoint = "GetFileAttributesW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
	[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
	static extern uint GetFileAttributesW(string path);
}
