using App.Text;

namespace ArchiveBrowser;

/// <summary>
/// Keeps the passwords of the protected archives opened in this window or launch, keyed by full
/// path, and asks for one the first time a protected archive is opened.
/// </summary>
internal sealed class ArchiveSource : IDisposable
{
    private readonly Dictionary<string, string> passwords = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Remembers the password an archive was written with; null means it is not protected.
    /// </summary>
    internal void Remember(string path, string? password)
    {
        lock (passwords)
        {
            if (password is null)
                passwords.Remove(Path.GetFullPath(path));
            else
                passwords[Path.GetFullPath(path)] = password;
        }
    }

    /// <summary>
    /// The stored password, or null for an archive that needs none. Jobs read it from worker
    /// threads, hence the lock.
    /// </summary>
    internal string? Lookup(string path)
    {
        lock (passwords)
            return passwords.TryGetValue(Path.GetFullPath(path), out string? password) ? password : null;
    }

    /// <summary>
    /// Makes sure the archive can be opened: a plain archive or a known password passes at once,
    /// a protected one asks until the library accepts the password. False means the user declined.
    /// </summary>
    internal async Task<bool> UnlockAsync(IWin32Window? owner, string path)
    {
        string fullPath = Path.GetFullPath(path);
        if (Lookup(fullPath) != null || !ArchiveOps.IsProtectedArchive(fullPath))
            return true;
        while (true)
        {
            string password;
            using (PasswordForm form = new(Path.GetFileName(fullPath)))
            {
                if (owner == null)
                    form.StartPosition = FormStartPosition.CenterScreen;
                if (form.ShowDialog(owner) != DialogResult.OK)
                    return false;
                password = form.Password;
            }
            try
            {
                // Opening reads the encrypted manifest, so a wrong password fails here, off the UI
                // thread because the key derivation is slow.
                await Task.Run(() => ArchiveOps.OpenArchive(fullPath, password).Dispose());
                Remember(fullPath, password);
                return true;
            }
            catch (Exception exception) when (exception is ArchiveIntegrityException or ArgumentException)
            {
                MessageBox.Show(owner, exception.Message, Path.GetFileName(fullPath), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    public void Dispose()
    {
        lock (passwords)
            passwords.Clear();
    }
}
