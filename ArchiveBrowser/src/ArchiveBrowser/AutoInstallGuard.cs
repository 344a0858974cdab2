/*
 * Decides whether automatic installation is treated as disabled by checking for a marker file in
 * the application directory. A marker that cannot be deleted is recorded in the current user's
 * registry as a stamp (creation ticks, write ticks and length) under a SHA-256 hash of its path.
 * While the file still matches that stamp, it counts as deleted, and any later change makes it
 * count again. The class also finds the install directory, tests paths against the registered one,
 * and handles a command-line switch that hands off to ShellIntegration to turn integration off.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.Text;

namespace ArchiveBrowser;

internal static class AutoInstallGuard
{
	private const string IntegrationKeyPath = "Software\\JALRINIX\\ExplorerIntegration";

	private const string PreferencePackagesKeyPath = "Software\\JALRINIX\\ExplorerIntegrationPreference\\Packages";

	internal static string DisabledMarker => Path.Combine(AppContext.BaseDirectory, StringCache.CachedString281());

	/// <summary>
	/// True while the marker exists and its current stamp is not recorded in the registry.
	/// </summary>
	internal static bool AutoInstallDisabled => IsMarkerOutdated(DisabledMarker);

	internal static void ClearDisabledMarker()
	{
		DeleteMarkerFile(DisabledMarker);
	}

	internal static bool IsMarkerOutdated(string path)
	{
		try
		{
			// A missing file or directory throws here, before any registry access, and so lands in
			// the false branch below.
			File.GetAttributes(path);
			string stamp = GetFileStamp(path);
			using global::Microsoft.Win32.RegistryKey registryKey = global::Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringCache.CachedString282());
			string? storedStamp = registryKey?.GetValue(GetPathKey(path)) as string;
			// A matching stored stamp marks this exact file as logically deleted. The stamp is
			// read again so that a file rewritten in between is treated as a live marker.
			if (storedStamp != null && storedStamp == stamp)
			{
				return GetFileStamp(path) != stamp;
			}
			// Having no stored stamp, or one for other contents (for example the file was
			// recreated with a new creation time), counts as disabled.
			return true;
		}
		catch (Exception ex) when (IsMissingFileError(ex))
		{
			return false;
		}
		catch (Exception accessException) when (IsAccessError(accessException))
		{
			// When the file or the registry cannot be read, the result leans toward disabled.
			return true;
		}
	}

	internal static void DeleteMarkerFile(string path)
	{
		string stamp;
		try
		{
			// The stamp is taken before deleting so that a failed delete can tell whether the file
			// changed in the meantime.
			stamp = GetFileStamp(path);
		}
		catch (Exception ex) when (IsMissingFileError(ex))
		{
			return;
		}
		try
		{
			File.Delete(path);
		}
		catch (Exception deleteException) when (deleteException is UnauthorizedAccessException || deleteException is IOException)
		{
			// The delete failed. If the file has vanished anyway, nothing is left to do. If it
			// changed, recording the old stamp would not match it, so an error is raised instead.
			string currentStamp;
			try
			{
				currentStamp = GetFileStamp(path);
			}
			catch (Exception stampException) when (IsMissingFileError(stampException))
			{
				return;
			}
			if (currentStamp != stamp)
			{
				throw new IOException(Localizer.Localize(StringCache.CachedString283(), StringCache.CachedString284()));
			}
			using global::Microsoft.Win32.RegistryKey registryKey = global::Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StringCache.CachedString282());
			// Storing the stamp under the path hash makes IsMarkerOutdated return false for this
			// unchanged file, so it reads as deleted although it stays on disk.
			registryKey.SetValue(GetPathKey(path), stamp, global::Microsoft.Win32.RegistryValueKind.String);
		}
	}

	private static bool IsMissingFileError(Exception ex)
	{
		if (!(ex is FileNotFoundException) && !(ex is DirectoryNotFoundException))
		{
			return false;
		}
		return true;
	}

	private static bool IsAccessError(Exception ex)
	{
		if (!(ex is IOException) && !(ex is UnauthorizedAccessException) && !(ex is System.Security.SecurityException))
		{
			return false;
		}
		return true;
	}

	private static string GetPathKey(string path)
	{
		// Upper-casing the full path before hashing gives differently cased spellings one shared
		// value name of 64 hex digits.
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));
	}

	private static string GetFileStamp(string path)
	{
		FileInfo fileInfo = new FileInfo(path);
		// Refresh discards cached metadata. Reading Length throws FileNotFoundException for a
		// missing file, which the callers' filters treat as absent. Invariant formatting keeps the
		// stamp the same in every culture.
		fileInfo.Refresh();
		long length = fileInfo.Length;
		return global::System.FormattableString.Invariant($"{fileInfo.CreationTimeUtc.Ticks}|{fileInfo.LastWriteTimeUtc.Ticks}|{length}");
	}

	internal static string ResolveInstalledPath()
	{
		string baseDirectory = global::System.IO.Path.TrimEndingDirectorySeparator(global::System.IO.Path.GetFullPath(global::System.AppContext.BaseDirectory));
		// The registry is consulted only when the process runs from the per-user install folder as
		// the installed executable.
		if (IsSameOrUnder(baseDirectory, global::System.IO.Path.Combine(global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.LocalApplicationData), StringCache.CachedString286(), StringCache.CachedString174(), StringCache.CachedString287())) && string.Equals(global::System.Environment.ProcessPath, ShellIntegration.InstalledExecutablePath, global::System.StringComparison.OrdinalIgnoreCase))
		{
			using global::Microsoft.Win32.RegistryKey registryKey = global::Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringCache.CachedString288());
			string? registeredPath = registryKey?.GetValue(StringCache.CachedString289()) as string;
			// A missing or relative registered value falls back to the base directory.
			if (registeredPath != null && global::System.IO.Path.IsPathFullyQualified(registeredPath))
			{
				return registeredPath;
			}
		}
		return baseDirectory;
	}

	internal static bool IsRegisteredPath(string path)
	{
		using global::Microsoft.Win32.RegistryKey registryKey = global::Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringCache.CachedString288());
		string? installDirectory = registryKey?.GetValue(StringCache.CachedString289()) as string;
		if (installDirectory != null && global::System.IO.Path.IsPathFullyQualified(installDirectory))
		{
			return IsSameOrUnder(installDirectory, path);
		}
		return false;
	}

	internal static bool RunCommandLine(string[] args, out int exitCode)
	{
		exitCode = 0;
		// Returning false leaves other arguments to the caller. Once the first argument matches,
		// the method returns true even on error, and exitCode carries the outcome.
		if (args.Length == 0 || !args[0].Equals(StringCache.CachedString290(), global::System.StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		try
		{
			string? path = null;
			int index = 1;
			while (index < args.Length)
			{
				// One token is simply skipped. Another must be followed by a value and may appear
				// only once. A repeated or trailing instance, or any other token, throws and gives
				// exit code 1.
				if (!(args[index] == StringCache.CachedString291()))
				{
					if (args[index] == StringCache.CachedString292() && path == null && ++index < args.Length)
					{
						path = global::System.IO.Path.GetFullPath(args[index]);
						index++;
						continue;
					}
					throw new ArgumentException(Localizer.Localize(StringCache.CachedString293(), StringCache.CachedString294()));
				}
				index++;
			}
			// Without a path, integration is disabled as a whole; with one, only for that full
			// path.
			if (path == null)
			{
				ShellIntegration.DisableIntegration();
			}
			else
			{
				ShellIntegration.DisableForPath(path);
			}
		}
		catch (Exception ex) when (!(ex is global::System.OutOfMemoryException))
		{
			global::System.Console.Error.WriteLine(ex.Message);
			exitCode = 1;
		}
		return true;
	}

	private static bool IsSameOrUnder(string path, string root)
	{
		string fullPath = global::System.IO.Path.TrimEndingDirectorySeparator(global::System.IO.Path.GetFullPath(path));
		string fullRoot = global::System.IO.Path.TrimEndingDirectorySeparator(global::System.IO.Path.GetFullPath(root));
		if (!fullPath.Equals(fullRoot, global::System.StringComparison.OrdinalIgnoreCase))
		{
			// Appending the separator keeps sibling prefixes from matching: root C:\App matches
			// C:\App\Sub but not C:\Apple. The comparison ignores case and trailing separators.
			return fullPath.StartsWith(fullRoot + global::System.IO.Path.DirectorySeparatorChar, global::System.StringComparison.OrdinalIgnoreCase);
		}
		return true;
	}
}
