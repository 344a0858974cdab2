using System;

namespace App.Compressor;

internal sealed class UserPreferences
{
    // Guarda o estado da interface.
    // Não interfere no compressor nem no core.

    internal static string Filename =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JALRINIX",
        "layout.json");

    private bool sidebar;
    public bool Sidebar
    {
        get => sidebar;
        set => sidebar = value;
    }

    private bool compact;

    public bool Compact
    {
        get => compact;
        set => compact = value;
    }

    private string lastDirectory;

    // Última pasta aberta.
    public string LastDirectory
    {
        get => lastDirectory;
        set => lastDirectory = value;
    }

    internal static UserPreferences Load()
    {
        try
        {
            // Reading Length only when Exists is true avoids a FileNotFoundException; files over
            // 64 KiB (65,536 bytes) are never parsed.
            var file = new System.IO.FileInfo(Filename);

            // Arquivo ausente ou maior que o esperado volta para os padrões.
            if (!file.Exists || file.Length > 65_536)
                return new UserPreferences();

            // A JSON null literal deserializes to null, so the fallback keeps callers from ever
            // receiving null.
            return System.Text.Json.JsonSerializer.Deserialize<UserPreferences>(System.IO.File.ReadAllBytes(Filename)) ?? new UserPreferences();
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException or System.Security.SecurityException)
        {
            return new UserPreferences();
        }
    }

    internal void Save()
    {
        // Escrita segura, o resto fica do lado de antes
        string tempPath = Filename + ".tmp." + Guid.NewGuid().ToString("N") + ".json";

        try
        {
            // Creates the "JALRINIX" folder on first save; the call does nothing if the folder already
            // exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Filename)!);
            System.IO.File.WriteAllBytes(tempPath, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this));
            // Writing a unique temp file first and then moving it over the target with overwrite
            // means a failed write never leaves a half-written layout.json.
            System.IO.File.Move(tempPath, Filename, true);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
        finally
        {
            try
            {
                // After a successful Move the temp path no longer exists, and File.Delete on a
                // missing file does not throw.
                System.IO.File.Delete(tempPath);
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
                // Limpeza é apenas robustez. O layout já foi salvo ou ignorado acima.
            }
        }
    }
}
