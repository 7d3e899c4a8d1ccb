/*
 * Tests the key layers. KdfService derives a master key for versions 1 to 3, where version 3 also
 * takes a second factor, then splits it into a database key and a data key and checks a data key
 * against a verifier. VaultKeyService opens the SQLCipher vault only with the key it holds and
 * keeps the second factor in a protected file. KdfMigrationService puts back a vault whose re-key
 * was cut short. Vault tests call Entorno.NuevoVault first for a new file and key.
 */
using System.Text;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace GestorContrasenas.Tests;

public class ClavesTests
{
    private const string Maestra = "Maestra#2024";

    [Fact]
    public void KdfDerivaUnaClavePorVersionYElVerificadorLaComprueba()
    {
        var salt = EncriptacionService.GenerarSalt();
        // Version 1 must equal the key from InicializarClave, so data written that way still
        // decrypts.
        var v1 = KdfService.DerivarMasterKey(Maestra, null, salt, 1);
        var antigua = new EncriptacionService();
        antigua.InicializarClave(Maestra, salt);
        var conV1 = new EncriptacionService();
        conV1.InicializarClaveConBytes(v1);
        Assert.Equal("dato", conV1.DescifrarAuto(antigua.Cifrar("dato"), null));

        var v2 = KdfService.DerivarMasterKey(Maestra, null, salt, 2);
        var v3 = KdfService.DerivarMasterKey(Maestra, "123456", salt, 3);
        // All three keys differ: each version, and the factor, change the result.
        Assert.Equal(3, new[] { v1, v2, v3 }.Select(Convert.ToHexString).Distinct().Count());
        // The database and data keys are separate derivations from one master key.
        Assert.NotEqual(KdfService.DerivarDbKey(v3), KdfService.DerivarDataKey(v3));

        var verificador = KdfService.GenerarKeyVerifier(KdfService.DerivarDataKey(v3));
        var otraVez = KdfService.DerivarDataKey(KdfService.DerivarMasterKey(Maestra, "123456", salt, 3));
        // Deriving again with the same inputs passes the verifier; a wrong second factor fails it.
        Assert.True(KdfService.ValidarKeyVerifier(otraVez, verificador));
        var factorMalo = KdfService.DerivarDataKey(KdfService.DerivarMasterKey(Maestra, "654321", salt, 3));
        Assert.False(KdfService.ValidarKeyVerifier(factorMalo, verificador));
    }

    [Fact]
    public void KdfRechazaVersionSaltOVerificadorInvalidos()
    {
        var salt = EncriptacionService.GenerarSalt();
        // A version past 3 throws.
        Assert.Throws<ArgumentException>(() => KdfService.DerivarMasterKey(Maestra, null, salt, 4));
        // The salt must be Base64.
        Assert.Throws<FormatException>(() => KdfService.DerivarMasterKey(Maestra, null, "no es base64!", 1));
        var dataKey = KdfService.DerivarDataKey(KdfService.DerivarMasterKey(Maestra, null, salt, 1));
        // A short or non-Base64 verifier gives false rather than throwing.
        Assert.False(KdfService.ValidarKeyVerifier(dataKey, "corto"));
        Assert.False(KdfService.ValidarKeyVerifier(dataKey, "%%%"));
        // A valid GCM blob of some other plaintext is not a verifier.
        var enc = new EncriptacionService();
        enc.InicializarClaveConBytes(dataKey);
        // Strips the "3:" prefix, so the verifier is checked as the bare blob.
        Assert.False(KdfService.ValidarKeyVerifier(dataKey, enc.Cifrar("otro texto cualquiera")[2..]));
    }

    [Fact]
    public void VaultSoloSeAbreConSuClave()
    {
        var ruta = Entorno.NuevoVault();
        var dbKey = KdfService.DerivarDbKey(KdfService.DerivarMasterKey(Maestra, null, EncriptacionService.GenerarSalt(), 1));
        VaultKeyService.SetDerivedKey(dbKey);
        using (var db = new AppDbContext()) { db.Database.EnsureCreated(); db.Usuarios.Add(new Usuario { Email = "a@b.c" }); db.SaveChanges(); }
        // A plain SQLite file begins with "SQLite format 3" in its first 16 bytes; its absence
        // shows the file is encrypted.
        Assert.DoesNotContain("SQLite format", Encoding.ASCII.GetString(File.ReadAllBytes(ruta), 0, 16));

        // Clears pooled connections so the next open uses the newly set key instead of an
        // already-keyed connection.
        SqliteConnection.ClearAllPools();
        VaultKeyService.SetDerivedKey(new byte[32]);
        var ex = Assert.ThrowsAny<SqliteException>(() => { using var db = new AppDbContext(); db.Usuarios.ToList(); });
        // SQLite error 26 is SQLITE_NOTADB: with the wrong key the file reads as no database.
        Assert.Equal(26, ex.SqliteErrorCode);
        VaultKeyService.Clear();
        // With no key set, opening a context throws before SQLite is reached.
        Assert.Throws<InvalidOperationException>(() => { using var db = new AppDbContext(); db.Usuarios.ToList(); });
        // Only 32-byte keys are accepted.
        Assert.Throws<ArgumentException>(() => VaultKeyService.SetDerivedKey(new byte[16]));
        VaultKeyService.SetDerivedKey(dbKey);
        using (var db = new AppDbContext()) Assert.Equal("a@b.c", db.Usuarios.Single().Email);
    }

    [Fact]
    public void SegundoFactorSeGuardaProtegidoYSeBorra()
    {
        const string email = "ana+2fa@ejemplo.es";
        VaultKeyService.GuardarSegundoFactor(email, "123456");
        // The file name starts with f2_ and part of the email; Single checks that exactly one such
        // file exists under the data folder.
        var fichero = Assert.Single(Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "f2_ana*.dat", SearchOption.AllDirectories));
        Assert.DoesNotContain("123456", Encoding.UTF8.GetString(File.ReadAllBytes(fichero)));
        Assert.Equal("123456", VaultKeyService.ObtenerSegundoFactor(email));
        Assert.Null(VaultKeyService.ObtenerSegundoFactor("otra@ejemplo.es"));

        // 40 zero bytes cannot be unprotected, and reading them gives null instead of throwing.
        File.WriteAllBytes(fichero, new byte[40]);
        Assert.Null(VaultKeyService.ObtenerSegundoFactor(email));
        VaultKeyService.EliminarSegundoFactor(email);
        Assert.False(File.Exists(fichero));
    }

    [Fact]
    public void MigracionInterrumpidaSeRestaura()
    {
        var ruta = Entorno.NuevoVault();
        var meta = Path.ChangeExtension(ruta, ".meta");
        using (var db = new AppDbContext()) { db.Database.EnsureCreated(); db.Usuarios.Add(new Usuario { Email = "antes@ejemplo.es" }); db.SaveChanges(); }
        SqliteConnection.ClearAllPools();
        // No backup files yet, so nothing counts as interrupted.
        Assert.False(KdfMigrationService.HayMigracionInterrumpida());

        // Cut short after the backup and the re-key: the live vault has new content under a new key.
        File.Copy(ruta, ruta + ".kdf_backup");
        File.WriteAllText(meta + ".kdf_backup", "meta antes");
        File.WriteAllText(meta, "meta a medias");
        using (var db = new AppDbContext()) { db.Usuarios.Single().Email = "despues@ejemplo.es"; db.SaveChanges(); }
        SqliteConnection.ClearAllPools();
        // Re-keys the live vault to another key, as an interrupted migration would have left it.
        KdfMigrationService.ReKeyVault(ruta, VaultKeyService.CurrentKey, new string('a', 64));

        Assert.True(KdfMigrationService.HayMigracionInterrumpida());
        // Restoring brings back the backed-up vault and metadata and deletes the backups.
        KdfMigrationService.RestaurarMigracionInterrumpida();
        using (var db = new AppDbContext()) Assert.Equal("antes@ejemplo.es", db.Usuarios.Single().Email);
        Assert.Equal("meta antes", File.ReadAllText(meta));
        Assert.False(File.Exists(meta + ".kdf_backup"));
        Assert.False(KdfMigrationService.HayMigracionInterrumpida());

        // A metadata backup without the vault backup is left alone.
        File.WriteAllText(meta + ".kdf_backup", "huérfano");
        // With no vault backup, a lone metadata backup is not restored.
        KdfMigrationService.RestaurarMigracionInterrumpida();
        Assert.Equal("meta antes", File.ReadAllText(meta));
    }
}
