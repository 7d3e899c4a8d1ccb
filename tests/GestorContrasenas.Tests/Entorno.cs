using System.Runtime.CompilerServices;
using GestorContrasenas.WPF.Services;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using Xunit;

// Vault path, session key and settings are process-wide statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GestorContrasenas.Tests;

/// <summary>
/// Before any test: LocalApplicationData (XDG_DATA_HOME) and the vault path point at a temp folder,
/// and the SQLCipher provider is set as App.Application_Startup does.
/// </summary>
internal static class Entorno
{
    public static string Carpeta { get; } = Path.Combine(Path.GetTempPath(), "gestor-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Inicializar()
    {
        Directory.CreateDirectory(Carpeta);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Carpeta);
        DbPathService.CurrentPath = Path.Combine(Carpeta, "vault.db");
        // Module initializers run in no set order: the SQLCipher stand-in's loader is set up first.
        GestorContrasenas.WPF.Stubs.SqlCipherProvider.Inicializar();
        using (new SqliteConnection("Data Source=:memory:")) { }
        raw.SetProvider(new SQLite3Provider_e_sqlcipher());
    }

    /// <summary>A new, empty vault file path with a fresh random session key set.</summary>
    public static string NuevoVault()
    {
        SqliteConnection.ClearAllPools();
        DbPathService.CurrentPath = Path.Combine(Carpeta, Guid.NewGuid().ToString("N") + ".db");
        VaultKeyService.SetDerivedKey(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        return DbPathService.CurrentPath;
    }
}
