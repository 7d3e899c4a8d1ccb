/*
 * Checks that SettingsService writes settings.json under LocalApplicationData without the token in
 * plain text and reads every field back. It also checks that an older file with a plain token is
 * read and then rewritten, and that damaged files still give a device id and no token. All tests
 * share one fixed path, so they rely on the assembly's one-at-a-time runs.
 */
using System.Text.Json;
using GestorContrasenas.WPF.Services;
using Xunit;

namespace GestorContrasenas.Tests;

public class AjustesTests
{
    /// <summary>
    /// Created once when the class loads, so the folder exists before any test writes to it.
    /// </summary>
    private static readonly string Ruta = Path.Combine(Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GestorContrasenas")).FullName, "settings.json");

    [Fact]
    public void AjustesSeGuardanYSeCarganConElTokenProtegido()
    {
        File.Delete(Ruta);
        var servicio = new SettingsService();
        var s = servicio.Settings;
        // A device id is created even when no file exists.
        Assert.False(string.IsNullOrWhiteSpace(s.DeviceId));
        s.ApiUrl = "https://sync.ejemplo.es";
        s.JwtToken = "token.jwt.secreto";
        s.TokenExpira = DateTime.UtcNow.AddHours(1);
        s.UltimaSincronizacion = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        s.KdfVersionCache = 3;
        s.PosponerMigracionContar = 2;
        s.EmailCache = "ana@ejemplo.es";
        s.SaltMaestraCache = "c2FsdA==";
        s.KeyVerifierCache = "dmVyaWY=";
        s.UrlColorAmarillo = true;
        s.VersionDescartada = "2.1.0";
        servicio.Guardar();

        Assert.DoesNotContain("token.jwt.secreto", File.ReadAllText(Ruta));
        var cargado = new SettingsService();
        // Comparing both objects as JSON checks every serialized property at once, so a field lost
        // on save or load fails here.
        Assert.Equal(JsonSerializer.Serialize(s), JsonSerializer.Serialize(cargado.Settings));
        Assert.True(cargado.TokenValido);
        // A token is taken as expired five minutes early.
        cargado.Settings.TokenExpira = DateTime.UtcNow.AddMinutes(4);
        Assert.False(cargado.TokenValido);
    }

    [Fact]
    public void AjustesAntiguosConTokenEnClaro()
    {
        File.WriteAllText(Ruta, """
            {"ApiUrl":"https://api.old-sync.example","JwtToken":"token-plano","VersionSync":1,
             "UltimaSincronizacion":"2024-05-01T10:00:00Z","TokenExpira":"2030-01-01T00:00:00Z"}
            """);
        var s = new SettingsService().Settings;
        Assert.Equal("token-plano", s.JwtToken);
        // Loading this older file also resets the last sync time and replaces the API address,
        // besides moving the token.
        Assert.Equal(DateTime.MinValue, s.UltimaSincronizacion);
        Assert.Equal("https://api.new-sync.example", s.ApiUrl);
        // With no device id the file is saved at once, and the plain copy is gone.
        Assert.DoesNotContain("token-plano", File.ReadAllText(Ruta));
        Assert.Equal("token-plano", new SettingsService().Settings.JwtToken);
    }

    [Theory]
    [InlineData("{ roto")]
    [InlineData("""{"JwtTokenProtegido":"AAAA","VersionSync":2}""")]
    public void AjustesDanadosNoDanToken(string contenido)
    {
        // Unreadable JSON and a protected token that cannot be unprotected both end with no token
        // rather than an exception.
        File.WriteAllText(Ruta, contenido);
        var servicio = new SettingsService();
        Assert.Null(servicio.Settings.JwtToken);
        Assert.False(servicio.TokenValido);
        Assert.False(string.IsNullOrWhiteSpace(servicio.Settings.DeviceId));
    }
}
