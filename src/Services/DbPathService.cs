namespace GestorContrasenas.WPF.Services;

/// <summary>
/// Path of the SQLCipher vault: vault.db in the same folder as settings.json.
/// </summary>
public static class DbPathService
{
    public static string CurrentPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GestorContrasenas", "vault.db");
}
