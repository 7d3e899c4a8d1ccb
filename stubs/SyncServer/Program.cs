// Stand-in for the real sync and sign-in server, for development and tests only. Accounts and
// synced rows are kept in memory and lost on exit; the e-mail verification code is printed on the
// console instead of being mailed.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using SyncServer;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var cuentas = new ConcurrentDictionary<string, Cuenta>(StringComparer.OrdinalIgnoreCase);
var sesiones = new ConcurrentDictionary<string, (Cuenta Cuenta, DateTime Expira)>();

string NuevoCodigo(Cuenta c)
{
    c.Codigo = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    Console.WriteLine($"Código de verificación para {c.Email}: {c.Codigo}");
    return c.Codigo;
}

(string Token, DateTime Expira) NuevaSesion(Cuenta c)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var expira = DateTime.UtcNow.AddDays(1);
    sesiones[token] = (c, expira);
    return (token, expira);
}

LoginRespuesta RespuestaLogin(Cuenta c)
{
    var (token, expira) = NuevaSesion(c);
    return new(token, expira, c.HashMaestra, c.Salt, c.KdfVersion, c.KeyVerifier, c.AvisoRecuperacionVisto, []);
}

// The account behind "Authorization: Bearer <token>", or null when missing, unknown or expired.
Cuenta? Autenticar(HttpRequest req)
{
    var cabecera = req.Headers.Authorization.ToString();
    if (!cabecera.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    return sesiones.TryGetValue(cabecera[7..].Trim(), out var s) && s.Expira > DateTime.UtcNow ? s.Cuenta : null;
}

// Verify throws on a value that is not a BCrypt hash; that counts as a mismatch.
static bool Verificar(string texto, string? hash)
{
    try { return hash != null && BCrypt.Net.BCrypt.Verify(texto, hash); }
    catch { return false; }
}

app.MapPost("/api/auth/registrar", (RegistroPeticion r) =>
{
    var c = new Cuenta
    {
        Email = r.Email, HashMaestra = r.HashMaestra, Salt = r.Salt, HashRecuperacion = r.HashRecuperacion,
        ClaveCifrada = r.ClaveCifrada, SaltRecuperacion = r.SaltRecuperacion
    };
    if (!cuentas.TryAdd(r.Email, c)) return Results.Conflict();
    NuevoCodigo(c);
    return Results.Ok(RespuestaLogin(c));
});

app.MapPost("/api/auth/verificarEmail", (CodigoPeticion r) =>
{
    if (!cuentas.TryGetValue(r.Email, out var c) || c.Codigo == null || c.Codigo != r.Codigo?.Trim())
        return Results.BadRequest();
    c.Verificado = true;
    c.Codigo = null;
    return Results.Ok(RespuestaLogin(c));
});

app.MapPost("/api/auth/reenviarCodigo", (EmailPeticion r) =>
{
    if (!cuentas.TryGetValue(r.Email, out var c)) return Results.NotFound();
    NuevoCodigo(c);
    return Results.Ok();
});

app.MapPost("/api/auth/login", (LoginPeticion r) =>
{
    if (!cuentas.TryGetValue(r.Email, out var c) || !Verificar(r.Contrasena, c.HashMaestra))
        return Results.Json(new ErrorRespuesta("CREDENCIALES_INCORRECTAS", "Email o contraseña incorrectos."), statusCode: 401);
    if (!c.Verificado)
        return Results.Json(new ErrorRespuesta("EMAIL_NO_VERIFICADO", "Verifica tu email antes de iniciar sesión."), statusCode: 403);
    return Results.Ok(RespuestaLogin(c));
});

app.MapPost("/api/auth/recuperar", (CodigoPeticion r) =>
{
    if (!cuentas.TryGetValue(r.Email, out var c) || !Verificar((r.Codigo ?? "").Replace("-", ""), c.HashRecuperacion))
        return Results.BadRequest();
    var (token, expira) = NuevaSesion(c);
    return Results.Ok(new RecuperarRespuesta(token, expira, c.ClaveCifrada, c.SaltRecuperacion, c.Salt));
});

app.MapPost("/api/auth/actualizarContrasena", (HttpRequest req, ContrasenaPeticion r) =>
{
    if (Autenticar(req) is not { } c) return Results.Unauthorized();
    if (string.IsNullOrEmpty(r.NuevaHashMaestra) || string.IsNullOrEmpty(r.NuevoSalt)) return Results.BadRequest();
    lock (c)
    {
        // The client writes a changed or recovered password (a new salt) in the v1 scheme; with
        // the same salt only the hash and the recovery data change.
        if (c.Salt != r.NuevoSalt)
        {
            c.KdfVersion = 1;
            c.KeyVerifier = null;
        }
        c.HashMaestra = r.NuevaHashMaestra;
        c.Salt = r.NuevoSalt;
        c.HashRecuperacion = r.NuevoHashRecuperacion ?? c.HashRecuperacion;
        c.ClaveCifrada = r.NuevaClaveCifrada ?? c.ClaveCifrada;
        c.SaltRecuperacion = r.NuevoSaltRecuperacion ?? c.SaltRecuperacion;
    }
    return Results.Ok();
});

app.MapPatch("/api/auth/actualizarKdf", (HttpRequest req, KdfPeticion r) =>
{
    if (Autenticar(req) is not { } c) return Results.Unauthorized();
    lock (c) { c.KdfVersion = r.KdfVersion; c.KeyVerifier = r.KeyVerifier; }
    return Results.Ok();
});

app.MapPost("/api/sync/upload", (HttpRequest req, SubidaPeticion r) =>
{
    if (Autenticar(req) is not { } c) return Results.Unauthorized();
    lock (c)
    {
        // Each row is stored as sent; an upload older than the stored copy leaves it in place.
        foreach (var cat in r.Categorias ?? [])
            if (!c.Categorias.TryGetValue(cat.Id, out var previa) || cat.FechaModificacion >= previa.FechaModificacion)
                c.Categorias[cat.Id] = cat;
        foreach (var e in r.Entradas ?? [])
            if (!c.Entradas.TryGetValue(e.Id, out var previa) || e.FechaModificacion >= previa.FechaModificacion)
                c.Entradas[e.Id] = e;
        if (r.AvisoRecuperacionVisto != null) c.AvisoRecuperacionVisto = r.AvisoRecuperacionVisto;
    }
    return Results.Ok();
});

app.MapGet("/api/sync/download", (HttpRequest req, DateTime? desde) =>
{
    if (Autenticar(req) is not { } c) return Results.Unauthorized();
    var d = desde ?? DateTime.MinValue;
    lock (c)
        return Results.Ok(new Descarga(
            c.Categorias.Values.Where(x => x.FechaModificacion > d).ToList(),
            c.Entradas.Values.Where(x => x.FechaModificacion > d).ToList(),
            c.AvisoRecuperacionVisto));
});

// Set with e.g. --Version:Version=1.2.0 --Version:Url=https://... --Version:Urgente=true
app.MapGet("/api/version", (IConfiguration cfg) => Results.Ok(new VersionRespuesta(
    cfg["Version:Version"] ?? "1.0.0", cfg["Version:Url"] ?? string.Empty, cfg.GetValue("Version:Urgente", false))));

app.Run();
