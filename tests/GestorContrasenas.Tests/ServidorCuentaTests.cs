/*
 * Drives SyncService and UpdateCheckService against the server process that ServidorFixture
 * starts, covering registration, email verification, sign-in, recovery with the emergency code,
 * password change and the version check. Every account gets a random email address, so accounts
 * never collide on the one shared server. A separate SyncService built from fresh settings stands
 * for a second device with no session.
 */
using System.Security.Cryptography;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using Xunit;

namespace GestorContrasenas.Tests;

/// <summary>Sign-in, recovery, password change and update check against the server stand-in.</summary>
[Collection("Servidor")]
public class ServidorCuentaTests(ServidorFixture fx)
{
    [Fact]
    public async Task Registro_verificacion_e_inicio_de_sesion()
    {
        var ajustes = fx.Ajustes();
        var sync = new SyncService(ajustes);
        var cuenta = new Usuario
        {
            Email = $"{Guid.NewGuid():N}@prueba.test",
            HashMaestra = EncriptacionService.HashContrasena("Correcta-1"),
            SaltMaestra = EncriptacionService.GenerarSalt(),
        };
        // The first registration returns (true, true); a repeat for the same email at the end
        // returns (true, false).
        Assert.Equal((true, true), await sync.RegistrarEnServidorAsync(cuenta));
        // Sign-in is refused with EMAIL_NO_VERIFICADO until the email is verified.
        Assert.Equal("EMAIL_NO_VERIFICADO", (await sync.LoginCompletoAsync(cuenta.Email, "Correcta-1")).Codigo);

        // After a resend, Codigo takes the last code printed for the email, so the verification
        // uses the newest one.
        Assert.True(await sync.ReenviarCodigoAsync(cuenta.Email));
        Assert.True(await sync.VerificarEmailAsync(cuenta.Email, fx.Codigo(cuenta.Email)));
        // The token is cleared, so the sign-in below has to obtain a new session itself;
        // TokenValido confirms it did.
        ajustes.Settings.JwtToken = null;
        var login = await sync.LoginCompletoAsync(cuenta.Email, "Correcta-1");
        Assert.True(login.Exito);
        // Sign-in returns the hash and salt stored at registration, and KdfVersion 1 for a new
        // account.
        Assert.Equal((cuenta.HashMaestra, cuenta.SaltMaestra, 1), (login.HashMaestra, login.SaltMaestra, login.KdfVersion));
        Assert.True(ajustes.TokenValido);

        Assert.Equal("CREDENCIALES_INCORRECTAS", (await sync.LoginCompletoAsync(cuenta.Email, "Incorrecta-1")).Codigo);
        Assert.Equal((true, false), await sync.RegistrarEnServidorAsync(cuenta));
    }

    [Fact]
    public async Task Recuperacion_con_el_codigo_de_emergencia()
    {
        var enc = new EncriptacionService();
        enc.InicializarClaveConBytes(RandomNumberGenerator.GetBytes(32));
        var codigo = EncriptacionService.GenerarCodigoEmergencia();
        var saltRec = EncriptacionService.GenerarSalt();
        // The recovery hash is taken from the code with its dashes removed, and the data key is
        // stored encrypted under the code and saltRec.
        var (sync, _, cuenta) = await fx.CuentaAsync("Olvidada-1",
            EncriptacionService.HashContrasena(codigo.Replace("-", "")), enc.CifrarClaveParaRecuperacion(codigo, saltRec), saltRec);
        // One entry is uploaded with the account's session, so there is something to recover.
        Assert.True(await sync.SubirEntradaAsync(new Entrada { Titulo = "Banco", ContrasenaCifrada = enc.Cifrar("secreta") }));

        // Another device, with no session of its own.
        var otro = new SyncService(fx.Ajustes());
        // A different, freshly generated emergency code returns null.
        Assert.Null(await otro.RecuperarContrasenaAsync(cuenta.Email, EncriptacionService.GenerarCodigoEmergencia()));
        var res = await otro.RecuperarContrasenaAsync(cuenta.Email, codigo);
        Assert.NotNull(res);
        Assert.Equal(cuenta.SaltMaestra, res.SaltMaestra);
        var restaurada = new EncriptacionService();
        // The data key is rebuilt from the code and the server's recovery data into a new
        // EncriptacionService.
        Assert.True(restaurada.RestaurarClaveDesdeRecuperacion(codigo, res.SaltRecuperacion, res.ClaveRecuperacionCifrada));
        // The download runs on the device that only went through recovery and never signed in.
        var remota = Assert.Single(await otro.DescargarEntradasParaRecuperacionAsync());
        Assert.Equal("secreta", restaurada.DescifrarAuto(remota.ContrasenaCifrada, remota.IV));
    }

    [Fact]
    public async Task Cambio_de_contrasena()
    {
        var (sync, _, cuenta) = await fx.CuentaAsync("Vieja-123");
        var nuevoSalt = EncriptacionService.GenerarSalt();
        // A SyncService with no session cannot change the password.
        Assert.False(await new SyncService(fx.Ajustes()).ActualizarContrasenaAsync(EncriptacionService.HashContrasena("x"), nuevoSalt));

        Assert.True(await sync.ActualizarContrasenaAsync(EncriptacionService.HashContrasena("Nueva-456"), nuevoSalt));
        // The new password signs in and returns the new salt; the old password is then refused.
        var login = await sync.LoginCompletoAsync(cuenta.Email, "Nueva-456");
        Assert.True(login.Exito);
        Assert.Equal(nuevoSalt, login.SaltMaestra);
        Assert.Equal("CREDENCIALES_INCORRECTAS", (await sync.LoginCompletoAsync(cuenta.Email, "Vieja-123")).Codigo);
    }

    [Fact]
    public async Task Comprobacion_de_version()
    {
        var info = await UpdateCheckService.ComprobarAsync(fx.Url);
        Assert.NotNull(info);
        // The server was started with --Version:Url, so the download URL it reports equals
        // UrlDescarga.
        Assert.Equal(("1.0.0", ServidorFixture.UrlDescarga, false), (info.Version, info.Url, info.Urgente));
        // The server's version is not newer than the running app's.
        Assert.False(UpdateCheckService.EsVersionMasNueva(info.Version, UpdateCheckService.VersionLocal));
        Assert.True(UpdateCheckService.EsVersionMasNueva("1.0.1", "1.0.0"));
        Assert.False(UpdateCheckService.EsVersionMasNueva("1.0.0", "1.0.1"));
        // A non-numeric component such as "1.x" is never treated as newer.
        Assert.False(UpdateCheckService.EsVersionMasNueva("1.x", "1.0.0"));
        // When the request cannot reach a server, the result is null rather than an exception.
        Assert.Null(await UpdateCheckService.ComprobarAsync("http://127.0.0.1:1"));
    }
}
