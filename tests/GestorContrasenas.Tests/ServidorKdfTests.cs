using System.Net.Http;
using System.Security.Cryptography;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GestorContrasenas.Tests;

/// <summary>KdfMigrationService.MigrarAsync on a real vault, with the server stand-in.</summary>
[Collection("Servidor")]
public class ServidorKdfTests(ServidorFixture fx)
{
    /// <summary>
    /// The same master password registers the account and is passed to the migration.
    /// </summary>
    private const string Contrasena = "Maestra-123";

    // A fresh vault (random session key) holding the user and one entry with a custom field,
    // encrypted under a random data key.
    private static EncriptacionService VaultConEntrada(string email)
    {
        Entorno.NuevoVault();
        var enc = new EncriptacionService();
        enc.InicializarClaveConBytes(RandomNumberGenerator.GetBytes(32));
        using var db = new AppDbContext();
        db.Database.EnsureCreated();
        var usuario = new Usuario { Email = email, HashMaestra = "hash" };
        db.Usuarios.Add(usuario);
        db.Entradas.Add(new Entrada
        {
            UsuarioId = usuario.Id, Titulo = "Banco",
            ContrasenaCifrada = enc.Cifrar("clave"), UsuarioCifrado = enc.Cifrar("ana"), NotasCifradas = enc.Cifrar("nota"),
            CamposPersonalizados = { new CampoPersonalizado { NombreCampo = "PIN", ValorCifrado = enc.Cifrar("1234") } },
        });
        db.SaveChanges();
        return enc;
    }

    /// <summary>
    /// Expects exactly one entry with one custom field. Returns the password, user name, notes and
    /// field value in that order, and each is decrypted with the IV of its own row.
    /// </summary>
    private static string[] Descifrar(EncriptacionService enc)
    {
        using var db = new AppDbContext();
        var e = db.Entradas.Include(x => x.CamposPersonalizados).Single();
        var campo = e.CamposPersonalizados.Single();
        return [enc.DescifrarAuto(e.ContrasenaCifrada, e.IV), enc.DescifrarAuto(e.UsuarioCifrado!, e.IV),
            enc.DescifrarAuto(e.NotasCifradas!, e.IV), enc.DescifrarAuto(campo.ValorCifrado, campo.IV)];
    }

    [Fact]
    public async Task Migracion_v1_a_v2()
    {
        var (sync, ajustes, cuenta) = await fx.CuentaAsync(Contrasena);
        var enc = VaultConEntrada(cuenta.Email);
        // The database key before migration, in hex, so the test can later show it no longer opens
        // the file.
        var claveVieja = VaultKeyService.CurrentKey;

        // Arguments in order: no second factor, target version 2, the account's salt, the server
        // URL and the session token from registration.
        await new KdfMigrationService(enc).MigrarAsync(
            cuenta.Email, Contrasena, null, 2, cuenta.SaltMaestra, fx.Url, ajustes.Settings.JwtToken!);

        // The keys the next sign-in derives are the ones now in use.
        var masterKey = KdfService.DerivarMasterKey(Contrasena, null, cuenta.SaltMaestra, 2);
        // The new database key, in lowercase hex, is the one VaultKeyService now holds.
        Assert.Equal(Convert.ToHexString(KdfService.DerivarDbKey(masterKey)).ToLowerInvariant(), VaultKeyService.CurrentKey);
        var nueva = new EncriptacionService();
        nueva.InicializarClaveConBytes(KdfService.DerivarDataKey(masterKey));
        Assert.Equal(["clave", "ana", "nota", "1234"], Descifrar(nueva));
        // The instance passed to the migration also decrypts afterwards.
        Assert.Equal("clave", Descifrar(enc)[0]);

        // Pooled connections are cleared so the next open really uses the old key; it then fails
        // with SqliteException, which shows the file was re-keyed.
        SqliteConnection.ClearAllPools();
        VaultKeyService.SetDerivedKey(Convert.FromHexString(claveVieja));
        Assert.ThrowsAny<SqliteException>(() => Descifrar(nueva));
        Assert.False(File.Exists(DbPathService.CurrentPath + ".kdf_backup"));
        // The server now reports KdfVersion 2 at sign-in.
        Assert.Equal(2, (await sync.LoginCompletoAsync(cuenta.Email, Contrasena)).KdfVersion);
    }

    [Fact]
    public async Task Migracion_v2_a_v3_guarda_el_verificador_y_el_segundo_factor()
    {
        var (sync, ajustes, cuenta) = await fx.CuentaAsync(Contrasena);
        var enc = VaultConEntrada(cuenta.Email);

        await new KdfMigrationService(enc).MigrarAsync(
            cuenta.Email, Contrasena, "Segunda-2", 3, cuenta.SaltMaestra, fx.Url, ajustes.Settings.JwtToken!);

        var login = await sync.LoginCompletoAsync(cuenta.Email, Contrasena);
        Assert.Equal(3, login.KdfVersion);
        var dataKey = KdfService.DerivarDataKey(KdfService.DerivarMasterKey(Contrasena, "Segunda-2", cuenta.SaltMaestra, 3));
        // The verifier the server stored matches the data key derived from both factors at version
        // 3.
        Assert.True(KdfService.ValidarKeyVerifier(dataKey, login.KeyVerifier!));
        // The second factor is stored locally under the account's email.
        Assert.Equal("Segunda-2", VaultKeyService.ObtenerSegundoFactor(cuenta.Email));
    }

    [Fact]
    public async Task Migracion_rechazada_deja_el_vault_y_las_claves()
    {
        // An email that was never registered, together with an unknown token, so the server
        // rejects the migration with an HttpRequestException.
        var email = $"{Guid.NewGuid():N}@prueba.test";
        var enc = VaultConEntrada(email);
        var clave = VaultKeyService.CurrentKey;

        await Assert.ThrowsAnyAsync<HttpRequestException>(() => new KdfMigrationService(enc).MigrarAsync(
            email, Contrasena, "Segunda-2", 3, EncriptacionService.GenerarSalt(), fx.Url, "token-desconocido"));

        // After the rejection the database key is unchanged and the entry still decrypts with the
        // old data key.
        Assert.Equal(clave, VaultKeyService.CurrentKey);
        Assert.Equal(["clave", "ana", "nota", "1234"], Descifrar(enc));
        Assert.False(File.Exists(DbPathService.CurrentPath + ".kdf_backup"));
        Assert.Null(VaultKeyService.ObtenerSegundoFactor(email));
    }
}
