/*
 * Runs one sync server process shared by every test in the "Servidor" collection. It picks a free
 * loopback port, starts the server's assembly with dotnet, and blocks until api/version answers.
 * It collects the server's output lines in a queue, so Codigo can find the verification codes the
 * server prints. Ajustes gives one device's settings with no session, and CuentaAsync builds on it
 * to register and verify a new account. Dispose ends the whole process tree.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using Xunit;

namespace GestorContrasenas.Tests;

/// <summary>
/// Starts the sync server stand-in (stubs/SyncServer) on a free loopback port for the tests of the
/// "Servidor" collection, collects its console output for the printed verification codes, and
/// stops it at the end.
/// </summary>
public sealed class ServidorFixture : IDisposable
{
    private readonly Process _proceso;
    /// <summary>
    /// Lines arrive on the process's output thread while Codigo reads them from the test thread,
    /// which is why the queue is a concurrent one.
    /// </summary>
    private readonly ConcurrentQueue<string> _salida = new();

    public string Url { get; }
    /// <summary>
    /// Passed to the server at start-up and compared in the version test.
    /// </summary>
    public const string UrlDescarga = "https://descargas.example/gestor";

    public ServidorFixture()
    {
        // The server assembly's path comes from the assembly metadata entry "SyncServer"; Single
        // throws if that entry is missing or repeated.
        var dll = Path.GetFullPath(typeof(ServidorFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "SyncServer").Value!);
        // Port 0 lets the operating system pick a free port. The listener is stopped so the server
        // can bind that port.
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        var puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        Url = $"http://127.0.0.1:{puerto}/";

        // Uses the dotnet host named by DOTNET_HOST_PATH when it is set, and otherwise whatever
        // "dotnet" resolves to. The working directory is the server's own folder.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = Path.GetDirectoryName(dll)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // ArgumentList quotes each argument separately. "--Version:Url=" sets the configuration
        // key Version:Url.
        foreach (var a in new[] { dll, "--urls", Url, "--Version:Url=" + UrlDescarga }) psi.ArgumentList.Add(a);
        _proceso = Process.Start(psi)!;
        // The handler is attached before reading starts, so no line is missed; a null Data only
        // marks the end of the stream. Standard error is read too, but its lines are not kept.
        _proceso.OutputDataReceived += (_, e) => { if (e.Data != null) _salida.Enqueue(e.Data); };
        _proceso.BeginOutputReadLine();
        _proceso.BeginErrorReadLine();

        using var http = new HttpClient();
        // Polls every 200 ms. The filter swallows failures only while the 30 s limit has not
        // passed and the process is still running; after that the exception escapes and
        // construction fails.
        for (var limite = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
        {
            try { http.GetAsync(Url + "api/version").Result.EnsureSuccessStatusCode(); break; }
            catch when (DateTime.UtcNow < limite && !_proceso.HasExited) { }
        }
    }

    /// <summary>The last verification code the server printed for this email.</summary>
    public string Codigo(string email)
    {
        // Matches lines ending in "para <email>: " followed by six digits. The email is escaped,
        // and {{6}} in the interpolated string becomes the quantifier {6}.
        var patron = new Regex($@"para {Regex.Escape(email)}: (\d{{6}})$");
        // Output arrives asynchronously, so the queue is checked every 50 ms for up to 10 s.
        for (var limite = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < limite; Thread.Sleep(50))
        {
            // Enumerating the queue reads a snapshot; LastOrDefault keeps the most recent code for
            // this email.
            var ultima = _salida.Select(l => patron.Match(l)).LastOrDefault(m => m.Success);
            if (ultima != null) return ultima.Groups[1].Value;
        }
        throw new TimeoutException("El servidor no imprimió el código de " + email);
    }

    /// <summary>Settings of one device, pointed at the stand-in, with no session.</summary>
    public SettingsService Ajustes()
    {
        // Each call builds its own SettingsService. Clearing the token and setting the last sync
        // to MinValue makes it a device that has never signed in or synced.
        var ajustes = new SettingsService();
        ajustes.Settings.ApiUrl = Url;
        ajustes.Settings.JwtToken = null;
        ajustes.Settings.UltimaSincronizacion = DateTime.MinValue;
        return ajustes;
    }

    /// <summary>
    /// A new account registered and verified through SyncService, as the sign-in screen does;
    /// the returned SyncService holds its session.
    /// </summary>
    public async Task<(SyncService Sync, SettingsService Ajustes, Usuario Cuenta)> CuentaAsync(
        string contrasena, string? hashRec = null, string? claveCifrada = null, string? saltRec = null)
    {
        var ajustes = Ajustes();
        var sync = new SyncService(ajustes);
        var cuenta = new Usuario
        {
            Email = $"{Guid.NewGuid():N}@prueba.test",
            HashMaestra = EncriptacionService.HashContrasena(contrasena),
            SaltMaestra = EncriptacionService.GenerarSalt(),
        };
        // The recovery arguments are passed straight through; accounts that need no recovery leave
        // them null.
        Assert.Equal((true, true), await sync.RegistrarEnServidorAsync(cuenta, hashRec, claveCifrada, saltRec));
        Assert.True(await sync.VerificarEmailAsync(cuenta.Email, Codigo(cuenta.Email)));
        return (sync, ajustes, cuenta);
    }

    public void Dispose()
    {
        // Errors from Kill are swallowed, for example when the process has already exited. The
        // wait is capped at 5 s.
        try { _proceso.Kill(entireProcessTree: true); _proceso.WaitForExit(5000); } catch { }
        _proceso.Dispose();
    }
}

/// <summary>
/// xUnit makes one ServidorFixture for every class marked [Collection("Servidor")] and does not run
/// those classes in parallel.
/// </summary>
[CollectionDefinition("Servidor")]
public class ServidorColeccion : ICollectionFixture<ServidorFixture> { }
