/*
 * Installs, checks and removes a per-user Explorer shell extension registration under
 * HKEY_CURRENT_USER. Installing copies the running executable and two files from the application
 * base directory into a generation directory under local application data named by a hash of their
 * contents, checks every copy's hash, and then writes handler, class, verb and install-info
 * registry keys that point into that directory. Every registry change runs through
 * TransactRegistrationClass, which snapshots all registration roots and two single values first
 * and puts them back if the change throws. Two per-user named mutexes coordinate processes: an
 * outer lock covers file staging, and an inner lock covers the disabled flag and registry writes.
 * IsEnabled and NeedsUpdate read the same keys back to report state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using Microsoft.Win32;

namespace ArchiveBrowser;

internal static class ShellIntegration
{
    internal const string ShellExtensionClassId = "{8A5AF6B1-F352-40C5-99D8-33C6D5577ABF}";
    private const string LegacyShellExtensionClassId = "{9BC519AD-4259-4C27-9947-624A29B98756}";
    private const string PackagedExplorerExtensionId = "JALRINIX.Archive";
    private const string IntegrationRegistryPath = @"Software\JALRINIX\ExplorerIntegration";
    private const string PreferenceRegistryPath = @"Software\JALRINIX\ExplorerIntegrationPreference";

    /// <summary>
    /// RunInstallerAsync gets its task from this runner, which runs the automatic install path.
    /// ShouldInstallExplorerHost is the gate, ReconcileExplorerIntegration decides whether the
    /// install is allowed, and PrepareExplorerHost stages the files. The lambda calls
    /// ReconcileExplorerIntegration with its default version reader.
    /// </summary>
    private static readonly SafeTaskRunner _explorerCoordinator = new(() =>
        ScheduleInstall(ShouldInstallExplorerHost, () => ReconcileExplorerIntegration(), PrepareExplorerHost));

    /// <summary>
    /// Both roots receive identical handler values. RegisteredHandler reads only the first one,
    /// while IsEnabled requires both to agree.
    /// </summary>
    private static readonly string[] HandlerRoots =
    {
        StringCache.CachedString635(),
        StringCache.CachedString636()
    };

    /// <summary>
    /// Every subtree here is snapshotted before a registry mutation and rebuilt from that snapshot
    /// on rollback. The list holds the two handler roots plus five more keys; the last is the
    /// install-info key that InstalledExecutablePath reads.
    /// </summary>
    private static readonly string[] AllRegistrationRoots =
    [
        .. HandlerRoots,
        StringCache.CachedString608(),
        StringCache.CachedString628(),
        StringCache.CachedString609(),
        StringCache.CachedString610(),
        StringCache.CachedString288()
    ];

    /// <summary>
    /// Recomputed on each access. PrepareExplorerHost creates its generations directory beneath it.
    /// </summary>
    private static string InstallRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            StringCache.CachedString286(),
            StringCache.CachedString174());

    /// <summary>
    /// Returns the executable path that RegisterShellExtensionCore recorded. It yields null when
    /// the key or value is missing, when the value is not a string, or when reading fails with an
    /// access or IO error.
    /// </summary>
    internal static string? InstalledExecutablePath
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(StringCache.CachedString288());
                return key?.GetValue(StringCache.CachedString576()) as string;
            }
            catch (Exception ex) when (
                ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// True only when all of these hold: the recorded executable exists, the extension file sits
    /// beside it, the first handler root names one of the two accepted class IDs, and every handler
    /// root names that same ID. The server key for that ID must also point at the extension file.
    /// All comparisons ignore case.
    /// </summary>
    internal static bool IsEnabled
    {
        get
        {
            try
            {
                var executablePath = InstalledExecutablePath;
                if (string.IsNullOrEmpty(executablePath) || !File.Exists(executablePath))
                {
                    return false;
                }

                var controlPath = Path.Combine(
                    Path.GetDirectoryName(executablePath)!,
                    StringCache.CachedString577());
                if (!File.Exists(controlPath))
                {
                    return false;
                }

                // The value is not null after this check, because IsPackagedHandler matches only
                // non-null strings.
                var packagedClsid = RegisteredHandler;
                if (!IsPackagedHandler(packagedClsid))
                {
                    return false;
                }

                foreach (var root in HandlerRoots)
                {
                    using var key = Registry.CurrentUser.OpenSubKey(root);
                    if (!string.Equals(key?.GetValue(StringCache.CachedString578()) as string, packagedClsid, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                return IsRegisteredServerCurrent(packagedClsid!, controlPath);
            }
            catch (Exception ex) when (
                ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Reports false whenever the integration is not enabled. It reports true when the handler is
    /// the older accepted ID rather than the current one, or when the two ProductVersion strings
    /// differ at all. For example, "1.2.0" installed against "1.2.0+abc" running counts as an
    /// update, because the comparison is ordinal. Any access failure also counts as needing an
    /// update.
    /// </summary>
    internal static bool NeedsUpdate
    {
        get
        {
            if (!IsEnabled)
            {
                return false;
            }

            try
            {
                if (!string.Equals(
                    RegisteredHandler,
                    StringCache.CachedString579(),
                    StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                var processPath = Environment.ProcessPath;
                var executablePath = InstalledExecutablePath;
                // A null process path or a missing recorded path also reports that an update is
                // needed.
                return processPath is null ||
                    string.IsNullOrEmpty(executablePath) ||
                    !string.Equals(
                        FileVersionInfo.GetVersionInfo(executablePath).ProductVersion,
                        FileVersionInfo.GetVersionInfo(processPath).ProductVersion,
                        StringComparison.Ordinal);
            }
            catch (Exception ex) when (
                ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                return true;
            }
        }
    }

    private static string? RegisteredHandler
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(HandlerRoots[0]);
            return key?.GetValue(StringCache.CachedString578()) as string;
        }
    }

    /// <summary>
    /// Accepts the current class ID and the second ID, which RegisterShellExtensionCore treats as
    /// the legacy registration during cleanup.
    /// </summary>
    private static bool IsPackagedHandler(string? registeredHandler) =>
        string.Equals(registeredHandler, StringCache.CachedString579(), StringComparison.OrdinalIgnoreCase) ||
        string.Equals(registeredHandler, StringCache.CachedString580(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the server key path from a prefix, the class ID and a suffix, then compares the
    /// stored value with the expected path, ignoring case. A missing key or a non-string value
    /// gives false.
    /// </summary>
    private static bool IsRegisteredServerCurrent(string clsid, string expectedServerPath)
    {
        using var server = Registry.CurrentUser.OpenSubKey(
            StringCache.CachedString581() + clsid + StringCache.CachedString582());
        return string.Equals(server?.GetValue(StringCache.CachedString99()) as string, expectedServerPath, StringComparison.OrdinalIgnoreCase);
    }

    internal static Task RunInstallerAsync() =>
        _explorerCoordinator.GetOrStartTask();

    /// <summary>
    /// Decides whether the automatic install may proceed. A missing registration or missing paths
    /// return true, so a first install goes ahead. A recorded version that parses higher than the
    /// running one returns false, which prevents a downgrade. Otherwise it returns true only when
    /// the handler is not the current ID or the version strings differ. Example: installed "1.5.0"
    /// and running "1.6.0-beta" parse to 1.5.0 and 1.6.0, and the strings differ, so the result is
    /// true. Both at "1.5.0" with the current handler gives false.
    /// </summary>
    internal static bool ReconcileExplorerIntegration(
        Func<string, string?>? readProductVersion = null)
    {
        if (!IsEnabled)
        {
            return true;
        }

        var installedPath = InstalledExecutablePath;
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(installedPath) || string.IsNullOrEmpty(processPath))
        {
            return true;
        }

        // A null delegate falls back to reading each file's ProductVersion.
        readProductVersion ??= path => FileVersionInfo.GetVersionInfo(path).ProductVersion;
        var installedVersion = readProductVersion(installedPath);
        var processVersion = readProductVersion(processPath);
        var installedSemanticVersion = ParseVersion(installedVersion);
        var processSemanticVersion = ParseVersion(processVersion);
        // If either version fails to parse, the downgrade check is skipped and only the plain
        // string comparison below decides.
        if (installedSemanticVersion is not null &&
            processSemanticVersion is not null &&
            installedSemanticVersion > processSemanticVersion)
        {
            return false;
        }

        return !string.Equals(
            RegisteredHandler,
            StringCache.CachedString579(),
            StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(installedVersion, processVersion, StringComparison.Ordinal);
    }

    /// <summary>
    /// The cheap gate runs outside any lock. Under the 30-second outer lock, the disabled flag and
    /// isAllowed are checked again before staging. Under the 5-second inner lock, the flag is
    /// checked a third time just before writing. DisableIntegration takes only the inner lock, so a
    /// disable that lands during staging still stops registration here. In that case this method
    /// returns quietly, whereas PrepareUpdateExplorerCore throws.
    /// </summary>
    internal static void ScheduleInstall(
        Func<bool> shouldInstall,
        Func<bool> isAllowed,
        Func<(string ExecutablePath, string ExtensionPath)> prepare)
    {
        if (!shouldInstall())
        {
            return;
        }

        ExplorerIntegrationMutex(StringCache.CachedString583(), TimeSpan.FromSeconds(30), () =>
        {
            if (IsExplicitlyDisabled || !isAllowed())
            {
                return;
            }

            var explorerHost = prepare();
            ExplorerIntegrationMutex(StringCache.CachedString587(), TimeSpan.FromSeconds(5), () =>
            {
                if (!IsExplicitlyDisabled)
                {
                    RegisterShellExtension(explorerHost.ExecutablePath, explorerHost.ExtensionPath);
                }
            });
        });
    }

    /// <summary>
    /// Returns the same conditions CollectSourceFiles enforces, as a boolean instead of exceptions.
    /// It also requires Windows or Mono and that the install guard has not disabled automatic
    /// installs.
    /// </summary>
    private static bool ShouldInstallExplorerHost() =>
        (OperatingSystem.IsWindows() || Net48Shims.OnMono) &&
        RuntimeInformation.OSArchitecture == Architecture.X64 &&
        !AutoInstallGuard.AutoInstallDisabled &&
        string.Equals(
            Path.GetFileName(Environment.ProcessPath),
            StringCache.CachedString584(),
            StringComparison.OrdinalIgnoreCase) &&
        !File.Exists(Path.Combine(AppContext.BaseDirectory, StringCache.CachedString585())) &&
        File.Exists(Path.Combine(AppContext.BaseDirectory, StringCache.CachedString577())) &&
        File.Exists(Path.Combine(AppContext.BaseDirectory, StringCache.CachedString586()));

    /// <summary>
    /// CollectSourceFiles runs first only to validate the platform and files; its result is
    /// discarded. It throws before the guard marker or the enabled flag is touched.
    /// </summary>
    internal static void EnableIntegration()
    {
        CollectSourceFiles();
        AutoInstallGuard.ClearDisabledMarker();
        PrepareUpdateExplorerCore(PrepareExplorerHost);
    }

    /// <summary>
    /// The flag is set to enabled under the inner lock before staging, so the automatic path and
    /// later checks see the new state. The inner lock is released before the outer lock is taken
    /// and is then reacquired inside it, so the two locks are never nested in the opposite order.
    /// </summary>
    private static void PrepareUpdateExplorerCore(Func<(string ExecutablePath, string ExtensionPath)> prepare)
    {
        ExplorerIntegrationMutex(StringCache.CachedString587(), TimeSpan.FromSeconds(5), () => SetAutomaticEnabled(true));
        ExplorerIntegrationMutex(StringCache.CachedString583(), TimeSpan.FromSeconds(30), () =>
        {
            var explorerHost = prepare();
            ExplorerIntegrationMutex(StringCache.CachedString587(), TimeSpan.FromSeconds(5), () =>
            {
                if (IsExplicitlyDisabled)
                {
                    // A disable that arrived while files were being staged turns this explicit
                    // enable into a cancellation.
                    throw new OperationCanceledException(
                        Localizer.Localize(StringCache.CachedString778(), StringCache.CachedString779()));
                }

                RegisterShellExtension(explorerHost.ExecutablePath, explorerHost.ExtensionPath);
            });
        });
    }

    /// <summary>
    /// Maps each target file name to its source path, with keys compared ignoring case. The
    /// executable's key is the expected name, while its value is the real process path; the name
    /// was already checked to match, ignoring case. It throws PlatformNotSupportedException off x64
    /// and IOException when the process path is unknown, misnamed or the marker file is present. A
    /// FileNotFoundException carries the first missing path.
    /// </summary>
    private static Dictionary<string, string> CollectSourceFiles()
    {
        if (RuntimeInformation.OSArchitecture != Architecture.X64)
        {
            throw new PlatformNotSupportedException(
                Localizer.Localize(StringCache.CachedString588(), StringCache.CachedString589()));
        }

        var stagedDirectory = AppContext.BaseDirectory;
        var processPath = Environment.ProcessPath ??
            throw new IOException(Localizer.Localize(StringCache.CachedString590(), StringCache.CachedString591()));
        if (!Path.GetFileName(processPath).Equals(
                StringCache.CachedString584(),
                StringComparison.OrdinalIgnoreCase) ||
            File.Exists(Path.Combine(stagedDirectory, StringCache.CachedString585())))
        {
            throw new IOException(Localizer.Localize(StringCache.CachedString592(), StringCache.CachedString593()));
        }

        var sourceFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringCache.CachedString584()] = processPath,
            [StringCache.CachedString586()] = Path.Combine(
                stagedDirectory,
                StringCache.CachedString586()),
            [StringCache.CachedString577()] = Path.Combine(
                stagedDirectory,
                StringCache.CachedString577())
        };
        foreach (var source in sourceFiles.Values)
        {
            if (!File.Exists(source))
            {
                throw new FileNotFoundException(
                    Localizer.Localize(StringCache.CachedString594(), StringCache.CachedString595()),
                    source);
            }
        }

        return sourceFiles;
    }

    /// <summary>
    /// Identical source files always map to the same generation directory. An existing directory is
    /// reused without copying, but every file in it is still re-hashed against the sources before
    /// its paths are returned.
    /// </summary>
    private static (string ExecutablePath, string ExtensionPath) PrepareExplorerHost()
    {
        var sourceFiles = CollectSourceFiles();
        // A null ProductVersion falls back to a fixed cached string.
        var productVersion = FileVersionInfo.GetVersionInfo(sourceFiles[StringCache.CachedString584()])
            .ProductVersion ?? StringCache.CachedString596();
        // Keeps only ASCII letters, digits, '-' and '.', so path separators cannot reach the
        // directory name. Example: "1.2.3+abc/def" becomes "1.2.3abcdef".
        productVersion = new string(productVersion.Where(c =>
            char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.').ToArray());
        var checksums = sourceFiles.ToDictionary(
            source => source.Key,
            source => HashFile(source.Value),
            StringComparer.OrdinalIgnoreCase);
        // HashFile returns uppercase hex. Joining those hashes and hashing the result gives a
        // 64-character digest, and its first 16 characters in lower case identify this set of
        // files.
        var updateId = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(
                string.Join(StringCache.CachedString99(), checksums.Values))))
            .ToLowerInvariant()
            .Substring(0, 16);
        var generationsRoot = Path.Combine(InstallRoot, StringCache.CachedString287());
        // Runs before CreateDirectory so that no existing component of the path up to the drive
        // root is a reparse point.
        EnsureNoReparsePoints(generationsRoot);
        Directory.CreateDirectory(generationsRoot);
        var finalDirectory = Path.GetFullPath(Path.Combine(
            generationsRoot,
            productVersion + StringCache.CachedString173() + updateId));
        // The combined name must resolve to a direct child of generationsRoot. A name that would
        // climb out or nest deeper throws.
        EnsureSafeDescendant(finalDirectory, generationsRoot);
        if (!Directory.Exists(finalDirectory))
        {
            var temporaryDirectory = Path.GetFullPath(Path.Combine(
                generationsRoot,
                StringCache.CachedString597() + Guid.NewGuid().ToString(StringCache.CachedString68())));
            EnsureSafeDescendant(temporaryDirectory, generationsRoot);

            Directory.CreateDirectory(temporaryDirectory);
            try
            {
                foreach (var source in sourceFiles)
                {
                    var target = Path.Combine(temporaryDirectory, source.Key);
                    using (var input = new FileStream(source.Value, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        input.CopyTo(output);
                        // Data is flushed to disk before the copy is hashed. A mismatch means the
                        // source changed after it was hashed or the copy went wrong.
                        output.Flush(flushToDisk: true);
                    }

                    if (HashFile(target) != checksums[source.Key])
                    {
                        throw new IOException(Localizer.Localize(StringCache.CachedString598(), StringCache.CachedString599()));
                    }
                }

                // Staging in a temporary sibling means the final name appears only once every file
                // has been copied and verified. Directory.Move throws if the destination already
                // exists.
                Directory.Move(temporaryDirectory, finalDirectory);
            }
            finally
            {
                // The finally block removes a leftover temporary directory after a failure. After
                // a successful move, the temporary path no longer exists and nothing is deleted.
                EnsureSafeDescendant(temporaryDirectory, generationsRoot);
                if (Directory.Exists(temporaryDirectory))
                {
                    EnsureNoReparsePoints(temporaryDirectory);
                    Directory.Delete(temporaryDirectory, recursive: true);
                }
            }
        }

        EnsureNoReparsePoints(finalDirectory);
        foreach (var artifact in checksums)
        {
            var candidate = Path.Combine(finalDirectory, artifact.Key);
            EnsureNoReparsePoints(candidate);
            if (!File.Exists(candidate) ||
                HashFile(candidate) != artifact.Value)
            {
                throw new IOException(Localizer.Localize(StringCache.CachedString600(), StringCache.CachedString601()));
            }
        }

        return (
            Path.Combine(finalDirectory, StringCache.CachedString584()),
            Path.Combine(finalDirectory, StringCache.CachedString577()));
    }

    /// <summary>
    /// The flag write sits outside the transaction, so it stays 0 even if unregistration fails and
    /// is rolled back.
    /// </summary>
    internal static void DisableIntegration()
    {
        ExplorerIntegrationMutex(StringCache.CachedString587(), TimeSpan.FromSeconds(5), () =>
        {
            SetAutomaticEnabled(false);
            TransactRegistrationClass(UnregisterShellExtension);
        });
    }

    /// <summary>
    /// Does nothing unless the install guard reports the path as registered.
    /// </summary>
    internal static void DisableForPath(string path)
    {
        ExplorerIntegrationMutex(StringCache.CachedString587(), TimeSpan.FromSeconds(5), () =>
        {
            if (!AutoInstallGuard.IsRegisteredPath(path))
            {
                return;
            }

            SetAutomaticEnabled(false);
            TransactRegistrationClass(UnregisterShellExtension);
        });
    }

    /// <summary>
    /// True only when the stored value is a DWORD equal to 0. A missing key or value, or any other
    /// value, reads as not disabled, so IsAutomaticEnabled defaults to true.
    /// </summary>
    internal static bool IsExplicitlyDisabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(StringCache.CachedString602());
            return key?.GetValue(StringCache.CachedString603()) is 0;
        }
    }

    internal static bool IsAutomaticEnabled => !IsExplicitlyDisabled;

    private static void SetAutomaticEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(StringCache.CachedString602());
        key.SetValue(
            StringCache.CachedString603(),
            enabled ? 1 : 0,
            RegistryValueKind.DWord);
    }

    /// <summary>
    /// The mutex name combines the first 24 hex characters of a SHA-256 of the user's domain and
    /// name with lockName, so each lock is shared only by processes of the same user. Mutex
    /// ownership belongs to a thread, so the action must run synchronously on this thread for
    /// ReleaseMutex to succeed. A timeout throws IOException without running the action.
    /// </summary>
    private static void ExplorerIntegrationMutex(string lockName, TimeSpan timeout, Action action)
    {
        var identity = Environment.UserDomainName + StringCache.CachedString604() + Environment.UserName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        var sid = Convert.ToHexString(hash)[..24];
        var localMutexName = StringCache.CachedString605() + sid + StringCache.CachedString255() + lockName;
        using var mutex = new Mutex(false, localMutexName);

        bool entered;
        try
        {
            entered = mutex.WaitOne(timeout);
        }
        catch (AbandonedMutexException)
        {
            // This named mutex is only used to coordinate this per-user operation.
            entered = true;
        }

        if (!entered)
        {
            throw new IOException(
                Localizer.Localize(StringCache.CachedString606(), StringCache.CachedString607()));
        }

        try
        {
            action();
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Deletes only registry values and subtrees owned by this application.
    /// </summary>
    private static void UnregisterShellExtension()
    {
        // The install-info key is deleted last, because the shell-parameter check below reads its
        // ownership flag first.
        foreach (var subKey in HandlerRoots)
        {
            Registry.CurrentUser.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
        }

        Registry.CurrentUser.DeleteSubKeyTree(StringCache.CachedString608(), false);
        Registry.CurrentUser.DeleteSubKeyTree(StringCache.CachedString609(), false);
        Registry.CurrentUser.DeleteSubKeyTree(StringCache.CachedString610(), false);
        using (var shellKey = Registry.CurrentUser.OpenSubKey(StringCache.CachedString611(), writable: true))
        using (var installKey = Registry.CurrentUser.OpenSubKey(StringCache.CachedString288()))
        {
            // The shell value is removed only when install info records that this code set it, and
            // it still holds the value written here. A value set by someone else is left alone.
            if (installKey?.GetValue(StringCache.CachedString612()) as int? == 1 &&
                string.Equals(
                    shellKey?.GetValue(StringCache.CachedString99()) as string,
                    StringCache.CachedString613(),
                    StringComparison.Ordinal))
            {
                shellKey?.DeleteValue(StringCache.CachedString99(), false);
            }
        }

        using (var controlKey = Registry.CurrentUser.OpenSubKey(StringCache.CachedString614(), writable: true))
        {
            controlKey?.DeleteValue(StringCache.CachedString613(), false);
        }

        Registry.CurrentUser.DeleteSubKeyTree(StringCache.CachedString288(), false);
    }

    private static void RegisterShellExtension(string executablePath, string extensionPath)
    {
        TransactRegistrationClass(() =>
            RegisterShellExtensionCore(executablePath, extensionPath));
    }

    /// <summary>
    /// The previous executable path is captured before install info is overwritten; the legacy
    /// cleanup at the end needs it.
    /// </summary>
    private static void RegisterShellExtensionCore(string executablePath, string extensionPath)
    {
        var previousExecutablePath = InstalledExecutablePath;
        string activationCommand;

        using (var server = Registry.CurrentUser.CreateSubKey(StringCache.CachedString615()))
        {
            server.SetValue(StringCache.CachedString99(), extensionPath);
            server.SetValue(StringCache.CachedString616(), StringCache.CachedString617());
        }

        foreach (var root in HandlerRoots)
        {
            using var handler = Registry.CurrentUser.CreateSubKey(root);
            handler.SetValue(StringCache.CachedString618(), StringCache.CachedString174());
            handler.SetValue(StringCache.CachedString578(), StringCache.CachedString579());
            handler.SetValue(StringCache.CachedString390(), extensionPath + StringCache.CachedString619());
            handler.SetValue(StringCache.CachedString620(), StringCache.CachedString621());
        }

        // Both command keys receive this same command line, which wraps the executable path
        // between a fixed prefix and suffix.
        activationCommand = StringCache.CachedString622() + executablePath + StringCache.CachedString623();

        using (var description = Registry.CurrentUser.CreateSubKey(StringCache.CachedString609()))
        {
            description.SetValue(
                StringCache.CachedString99(),
                Localizer.Localize(StringCache.CachedString459(), StringCache.CachedString460()));
        }

        using (var icon = Registry.CurrentUser.CreateSubKey(StringCache.CachedString624()))
        {
            icon.SetValue(StringCache.CachedString99(), extensionPath + StringCache.CachedString619());
        }

        using (var command = Registry.CurrentUser.CreateSubKey(StringCache.CachedString625()))
        {
            command.SetValue(StringCache.CachedString99(), activationCommand);
        }

        using (var verb = Registry.CurrentUser.CreateSubKey(StringCache.CachedString626()))
        {
            verb.SetValue(StringCache.CachedString58(), StringCache.CachedString99());
        }

        using (var secondaryCommand = Registry.CurrentUser.CreateSubKey(StringCache.CachedString627()))
        {
            secondaryCommand.SetValue(StringCache.CachedString99(), activationCommand);
        }

        using (var installInfo = Registry.CurrentUser.CreateSubKey(StringCache.CachedString288()))
        {
            var installedPath = AutoInstallGuard.ResolveInstalledPath();
            installInfo.SetValue(StringCache.CachedString576(), executablePath);
            installInfo.SetValue(StringCache.CachedString289(), installedPath);

            using (var shellParameters = Registry.CurrentUser.CreateSubKey(StringCache.CachedString611()))
            {
                // The value is read raw, without expanding environment names. Only a missing value
                // or an empty string counts as unset. Any other existing value is kept, and the
                // ownership flag stays unwritten.
                var existingValue = shellParameters.GetValue(
                    StringCache.CachedString99(),
                    null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (existingValue is null ||
                    (existingValue is string previous && previous.Length == 0))
                {
                    shellParameters.SetValue(
                        StringCache.CachedString99(),
                        StringCache.CachedString613());
                    // This flag is what later lets UnregisterShellExtension remove the shell
                    // value.
                    installInfo.SetValue(StringCache.CachedString612(), 1, RegistryValueKind.DWord);
                }
            }
        }

        // Mono serves the registry on every system (under ~/.mono/registry) but stores no REG_NONE values.
        using (var controlKey = Registry.CurrentUser.CreateSubKey(StringCache.CachedString614()))
        {
            controlKey.SetValue(
                StringCache.CachedString613(),
                Array.Empty<byte>(),
                Net48Shims.OnMono ? RegistryValueKind.Binary : RegistryValueKind.None);
        }

        // An older registration is removed only if the legacy class's server still points at the
        // extension beside the previously recorded executable.
        if (!string.IsNullOrEmpty(previousExecutablePath))
        {
            var legacyServerPath = Path.Combine(
                Path.GetDirectoryName(previousExecutablePath)!,
                StringCache.CachedString577());
            if (IsRegisteredServerCurrent(StringCache.CachedString580(), legacyServerPath))
            {
                Registry.CurrentUser.DeleteSubKeyTree(StringCache.CachedString628(), false);
            }
        }
    }

    /// <summary>
    /// Returns null when the key or the value is missing; the name check ignores case. The raw data
    /// and its kind are kept so RestoreValue can rewrite them exactly.
    /// </summary>
    private static RegistryValueEntry? Backup(string path, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path);
        if (key is null || !key.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        return value is null ? null : new(value, key.GetValueKind(name));
    }

    /// <summary>
    /// A null snapshot means the key did not exist, so rollback deletes the key and does not
    /// recreate it.
    /// </summary>
    private static RegistryKeyTree? BackupClass(string path)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path);
        if (key is null)
        {
            return null;
        }

        return ReadClassSnapshot(key);
    }

    /// <summary>
    /// Deeper than 32 levels, more than 1024 values or more than 256 subkeys throws IOException.
    /// During TransactRegistrationClass this happens before the mutation, so nothing has been
    /// changed yet. A subkey that disappears between listing and opening also throws.
    /// </summary>
    private static RegistryKeyTree ReadClassSnapshot(RegistryKey key, int depth = 0)
    {
        if (depth > 32 || key.ValueCount > 1024 || key.SubKeyCount > 256)
        {
            throw new IOException(Localizer.Localize(StringCache.CachedString637(), StringCache.CachedString638()));
        }

        var values = new Dictionary<string, RegistryValueEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in key.GetValueNames())
        {
            var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value is not null)
            {
                values.Add(name, new(value, key.GetValueKind(name)));
            }
        }

        var children = new Dictionary<string, RegistryKeyTree>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in key.GetSubKeyNames())
        {
            using var child = key.OpenSubKey(name) ??
                throw new IOException(Localizer.Localize(StringCache.CachedString639(), StringCache.CachedString640()));
            children.Add(name, ReadClassSnapshot(child, depth + 1));
        }

        return new(values, children);
    }

    /// <summary>
    /// Snapshots are taken before the try block, so a failure while backing up propagates before
    /// any change. On failure, each root is deleted and rebuilt from its snapshot, roots that were
    /// absent stay deleted, the two values are restored, and the shell is notified. The original
    /// exception is then rethrown. If the restore itself fails, an IOException wraps both
    /// exceptions.
    /// </summary>
    private static void TransactRegistrationClass(Action mutation)
    {
        var previousRegistrations = AllRegistrationRoots.ToDictionary(
            subKey => subKey,
            BackupClass,
            StringComparer.OrdinalIgnoreCase);
        var previousParameterState = Backup(
            StringCache.CachedString611(),
            StringCache.CachedString99());
        var previousControlState = Backup(
            StringCache.CachedString614(),
            StringCache.CachedString613());

        try
        {
            mutation();
        }
        catch (Exception ex)
        {
            try
            {
                foreach (var registration in previousRegistrations)
                {
                    Registry.CurrentUser.DeleteSubKeyTree(registration.Key, throwOnMissingSubKey: false);
                    if (registration.Value is not null)
                    {
                        using var key = Registry.CurrentUser.CreateSubKey(registration.Key);
                        RestoreValues(key, registration.Value);
                    }
                }

                RestoreValue(
                    StringCache.CachedString611(),
                    StringCache.CachedString99(),
                    previousParameterState);
                RestoreValue(
                    StringCache.CachedString614(),
                    StringCache.CachedString613(),
                    previousControlState);
                RefreshExplorerShell();
            }
            catch (Exception restoreException)
            {
                throw new IOException(
                    Localizer.Localize(StringCache.CachedString629(), StringCache.CachedString630()),
                    new AggregateException(ex, restoreException));
            }

            throw;
        }

        RefreshExplorerShell();
    }

    /// <summary>
    /// Writes this key's values, then recreates each child and recurses into it.
    /// </summary>
    private static void RestoreValues(RegistryKey key, RegistryKeyTree snapshot)
    {
        foreach (var value in snapshot.Values)
        {
            key.SetValue(value.Key, value.Value.Data, value.Value.Kind);
        }

        foreach (var child in snapshot.Children)
        {
            using var childKey = key.CreateSubKey(child.Key)!;
            RestoreValues(childKey, child.Value);
        }
    }

    /// <summary>
    /// A null entry means the value did not exist before, so it is deleted rather than written.
    /// </summary>
    private static void RestoreValue(string path, string name, RegistryValueEntry? value)
    {
        if (value is not null)
        {
            using var key = Registry.CurrentUser.CreateSubKey(path);
            key.SetValue(name, value.Data, value.Kind);
            return;
        }

        using var existing = Registry.CurrentUser.OpenSubKey(path, writable: true);
        existing?.DeleteValue(name, false);
    }

    /// <summary>
    /// Produces an uppercase hex SHA-256 of the whole file. Every comparison uses strings from this
    /// same method, so the letter case matches.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Requires the candidate's immediate parent to equal root, ignoring case. Example: with root
    /// C:\r, the path C:\r\1.0-ab passes, while C:\r\x\y and C:\other\x throw.
    /// </summary>
    private static void EnsureSafeDescendant(string candidatePath, string root)
    {
        if (!string.Equals(
                Path.GetDirectoryName(Path.GetFullPath(candidatePath)),
                Path.GetFullPath(root),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(Localizer.Localize(StringCache.CachedString631(), StringCache.CachedString632()));
        }
    }

    /// <summary>
    /// Walks from the path through each ancestor up to the root, where GetDirectoryName returns
    /// null. Components that do not exist yet are skipped; any reparse point throws.
    /// </summary>
    private static void EnsureNoReparsePoints(string path)
    {
        var current = Path.GetFullPath(path);
        while (current is not null)
        {
            try
            {
                if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                {
                    throw new IOException(Localizer.Localize(StringCache.CachedString633(), StringCache.CachedString634()));
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }

            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>
    /// Drops everything from the first '+' or '-' before parsing, so "1.4.0-beta+5" becomes 1.4.0.
    /// Text that Version.TryParse rejects, such as "v1.2" or a bare "1", yields null.
    /// </summary>
    internal static Version? ParseVersion(string? text)
    {
        if (text is null)
        {
            return null;
        }

        var metadataStart = text.IndexOfAny(new[] { '+', '-' });
        if (!Version.TryParse(metadataStart >= 0 ? text.Substring(0, metadataStart) : text, out var version))
        {
            return null;
        }

        return version;
    }

    /// <summary>
    /// SHCNE_ASSOCCHANGED with no flags and no items tells the shell that file associations
    /// changed, so it reloads handlers.
    /// </summary>
    private static void RefreshExplorerShell()
    {
        const uint shcneAssocChanged = 0x08000000;
        SHChangeNotify(shcneAssocChanged, 0, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Loading is limited to System32, so shell32 is not resolved from the application directory.
    /// </summary>
    [DllImport("shell32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    private sealed record RegistryValueEntry(object Data, RegistryValueKind Kind);

    private sealed record RegistryKeyTree(
        Dictionary<string, RegistryValueEntry> Values,
        Dictionary<string, RegistryKeyTree> Children);
}
