/*
 * Talks to a remote API over one HttpClient for account actions (registration, login, email
 * verification, recovery, password change) and for two-way sync of the user's categories and
 * entries. Responses that carry a token and expiry are written into SettingsService, and methods
 * that call protected endpoints copy that stored token into the client's default Authorization
 * header before sending. SincronizarAsync uploads rows changed since the last recorded sync start,
 * merges same-named local categories, then downloads everything and applies each remote row only
 * when it is newer than the local copy. Most public methods catch failures and return false, null,
 * an empty list or a failed result instead of throwing.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Reflection;
using GestorContrasenas.WPF.Data;
using Microsoft.EntityFrameworkCore;
using GestorContrasenas.WPF.Models;
using static GestorContrasenas.WPF.Services.LogService;

namespace GestorContrasenas.WPF.Services;

/// <summary>
/// Cliente HTTP para sincronización con la API remota.
///
/// Flujo:
///   App → almacena tokens JWT localmente → hace request → server valida
/// </summary>
public class SyncService
{
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Built once per service. Its default headers are shared by every call, so an Authorization
    /// header set in one method stays in place for later requests.
    /// </summary>
    private readonly HttpClient _http;

    public string? ContrasenaParaSync { get; set; }

    // Mensajes recibidos en la última respuesta de login
    public List<(string Mensaje, string Tipo)> UltimosMensajes { get; private set; } = [];
    /// <summary>
    /// Raised by SincronizarAsync only on success, after the new sync time is saved. A failed sync
    /// returns its result without raising it.
    /// </summary>
    public event Action<SyncResult>? SyncCompletado;

    /// <summary>
    /// The base address is read from settings once here, so a later change to Settings.ApiUrl does
    /// not reach this client. Relative paths such as "api/auth/login" are resolved against it.
    /// </summary>
    public SyncService(SettingsService settingsService)
    {
        _settingsService = settingsService;
        _http = new HttpClient
        {
            BaseAddress = new Uri(_settingsService.Settings.ApiUrl),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    // -------------------------------------------------------
    // Autenticación con el servidor
    // -------------------------------------------------------

    /// <summary>
    /// Registra el usuario en el servidor remoto.
    /// </summary>
    // Returns: success=true si se registró o ya existía (409).
    //          isNew=true solo si se creó ahora.
    public async Task<(bool success, bool isNew)> RegistrarEnServidorAsync(
        Usuario usuario,
        string? hashRecuperacion = null,
        string? claveCifrada = null,
        string? saltRec = null)
    {
        // A 409 counts as success, but no token is stored because the body is not read. Any other
        // non-success status, a body that deserializes to null, or an exception gives (false,
        // false).
        try
        {
            // contrasena is sent empty. The master hash and salt come from the Usuario, and the
            // three recovery values are passed through as given, null when omitted.
            var body = new
            {
                email = usuario.Email,
                contrasena = string.Empty,
                hashMaestra = usuario.HashMaestra,
                salt = usuario.SaltMaestra,
                hashRecuperacion,
                claveCifrada,
                saltRecuperacion = saltRec,
            };
            var resp = await _http.PostAsJsonAsync("api/auth/registrar", body);
            if (resp.StatusCode == HttpStatusCode.Conflict)
                return (true, false);  // ya existía
            if (!resp.IsSuccessStatusCode)
                return (false, false);

            var data = await resp.Content.ReadFromJsonAsync<LoginResponseDto>();
            if (data == null) return (false, false);

            GuardarToken(data);
            return (true, true);  // creado ahora
        }
        catch
        {
            return (false, false);
        }
    }

    /// <summary>
    /// Resetting UltimaSincronizacion to MinValue makes the next SubirCambiosAsync select every
    /// local row, because its filter is FechaModificacion &gt; desde. The upload then sends the
    /// fixed fallback ultimaSync.
    /// </summary>
    public void ResetearSesion()
    {
        _settingsService.Settings.JwtToken = null;
        _settingsService.Settings.TokenExpira = DateTime.MinValue;
        _settingsService.Settings.UltimaSincronizacion = DateTime.MinValue;
        _settingsService.Guardar();
    }

    /// <summary>
    /// Actualiza la contraseña del usuario en el servidor remoto.
    /// Llama a POST api/auth/actualizarContrasena con el nuevo hash y salt.
    /// </summary>
    public async Task<bool> ActualizarContrasenaAsync(string nuevoHash, string nuevoSalt,
        string? nuevoHashRec = null, string? nuevaClaveCifrada = null, string? nuevoSaltRec = null)
    {
        try
        {
            // The token is whatever settings hold at call time, which is the one last written by
            // GuardarToken or RecuperarContrasenaAsync.
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _settingsService.Settings.JwtToken);

            var body = new
            {
                nuevaHashMaestra      = nuevoHash,
                nuevoSalt             = nuevoSalt,
                nuevoHashRecuperacion = nuevoHashRec,
                nuevaClaveCifrada     = nuevaClaveCifrada,
                nuevoSaltRecuperacion = nuevoSaltRec,
            };

            var resp = await _http.PostAsJsonAsync("api/auth/actualizarContrasena", body);
            // Only the status code decides the result. The response body is not read.
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Verifica el código enviado al email.</summary>
    public async Task<bool> VerificarEmailAsync(string email, string codigo)
    {
        try
        {
            // A success whose body deserializes to null still returns true, just without storing a
            // token. A body that cannot be parsed throws and yields false.
            var resp = await _http.PostAsJsonAsync("api/auth/verificarEmail", new { email, codigo });
            if (!resp.IsSuccessStatusCode) return false;

            var data = await resp.Content.ReadFromJsonAsync<LoginResponseDto>();
            if (data != null) GuardarToken(data);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Reenvía un nuevo código de verificación al email.</summary>
    public async Task<bool> ReenviarCodigoAsync(string email)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("api/auth/reenviarCodigo", new { email });
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Carries the recovery key fields back to the caller. RecuperarContrasenaAsync stores the
    /// token itself, so the token is not included here.
    /// </summary>
    public class RecuperarResultado
    {
        public string ClaveRecuperacionCifrada { get; set; } = string.Empty;
        public string SaltRecuperacion         { get; set; } = string.Empty;
        public string SaltMaestra              { get; set; } = string.Empty;
    }

    /// <summary>Recupera el acceso con el código de recuperación.</summary>
    public async Task<RecuperarResultado?> RecuperarContrasenaAsync(string email, string codigo)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("api/auth/recuperar", new { email, codigo });
            if (!resp.IsSuccessStatusCode) return null;
            var data = await resp.Content.ReadFromJsonAsync<RecuperarResultadoDto>();
            if (data == null) return null;
            // GuardarToken only takes a LoginResponseDto, so the same two settings are written
            // here directly and persisted before the key fields are returned.
            _settingsService.Settings.JwtToken        = data.Token;
            _settingsService.Settings.TokenExpira     = data.Expira;
            _settingsService.Guardar();
            return new RecuperarResultado
            {
                ClaveRecuperacionCifrada = data.ClaveRecuperacionCifrada,
                SaltRecuperacion         = data.SaltRecuperacion,
                SaltMaestra              = data.SaltMaestra
            };
        }
        catch { return null; }
    }

    /// <summary>Descarga todas las entradas remotas.</summary>
    public async Task<List<EntradaRemotaDto>> DescargarEntradasParaRecuperacionAsync()
    {
        try
        {
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _settingsService.Settings.JwtToken);
            // The smallest DateTime, formatted with the round-trip "O" specifier, asks for every
            // entry, and the categories in the response are dropped. GetFromJsonAsync throws on a
            // non-success status, so a 401 also ends in the empty list.
            var data = await _http.GetFromJsonAsync<SyncDownloadDto>(
                $"api/sync/download?desde={DateTime.MinValue:O}");
            return data?.Entradas ?? [];
        }
        catch { return []; }
    }

    // -------------------------------------------------------
    // Helper: construye el objeto de identificación del dispositivo
    // -------------------------------------------------------
    private object InfoDispositivo(string email, string contrasena)
    {
        // Takes the first interface that is up and not loopback. tipoRed is "WiFi" only when that
        // interface is 802.11 wireless, and "Ethernet" otherwise, including when no interface
        // qualifies and nic is null.
        var nics = NetworkInterface.GetAllNetworkInterfaces();
        var nic  = nics.FirstOrDefault(n =>
            n.OperationalStatus == OperationalStatus.Up &&
            n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        // Serialized as the login body. appVersion falls back to "1.0" when the assembly has no
        // version, and the proxy fields are always sent as false and null.
        return new
        {
            email,
            contrasena,
            appArea      = "Gestor de Contraseñas",
            sistemaOp    = "Windows",
            osVersion    = Environment.OSVersion.VersionString,
            nombreHost   = Environment.MachineName,
            appVersion   = Assembly.GetExecutingAssembly()
                               .GetName().Version?.ToString() ?? "1.0",
            tipoRed      = nic?.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                               ? "WiFi" : "Ethernet",
            // Identificador único del dispositivo
            deviceFingerprint = _settingsService.Settings.DeviceId,
            localeIdiomasSoportados = System.Globalization.CultureInfo.CurrentCulture.Name,
            timeZone = TimeZoneInfo.Local.Id,
            esProxy      = false,
            proxyIp      = (string?)null,
            ipReal       = (string?)null,
        };
    }

    // Versión completa: devuelve también el campo Codigo del error
    public async Task<LoginResultado> LoginCompletoAsync(string email, string contrasena)
    {
        // Sends the same request as LoginAsync. On success it returns the key material, KDF
        // version and notice timestamp from the response, and on failure the server's error code
        // and SegundosRestantes.
        try
        {
            var body = InfoDispositivo(email, contrasena);
            var resp = await _http.PostAsJsonAsync("api/auth/login", body);

            if (resp.IsSuccessStatusCode)
            {
                var data = await resp.Content.ReadFromJsonAsync<LoginResponseDto>();
                // A success body that deserializes to null gives Exito false (the default) with no
                // code, and no token is stored.
                if (data == null) return new LoginResultado { Codigo = null };
                GuardarToken(data);
                // UltimosMensajes is replaced only on a parsed success. Failed logins leave the
                // previous list in place.
                UltimosMensajes = data.Mensajes?.Select(m => (m.Mensaje, m.Tipo)).ToList() ?? [];
                return new LoginResultado { Exito = true,
                    HashMaestra = data.HashMaestra,
                    SaltMaestra = data.SaltMaestra,
                    KdfVersion  = data.KdfVersion,
                    KeyVerifier = data.KeyVerifier,
                    AvisoRecuperacionVisto = data.AvisoRecuperacionVisto };
            }

            // The error body is parsed in its own try, so an error page that is not JSON still
            // gives a failure result, with Codigo null.
            try
            {
                var err = await resp.Content.ReadFromJsonAsync<LoginErrorDto>();
                return new LoginResultado { Exito = false, Codigo = err?.Codigo,
                    SegundosRestantes = err?.SegundosRestantes };
            }
            catch { return new LoginResultado { Exito = false, Codigo = null }; }
        }
        catch { return new LoginResultado { Exito = false, Codigo = null }; }
    }

    // Intenta iniciar sesión en el servidor remoto
    public async Task<(bool exito, string? codigoError)> LoginAsync(string email, string contrasena)
    {
        // Request and token handling match LoginCompletoAsync, but only success and the error code
        // come back. Key material, messages beyond UltimosMensajes, and SegundosRestantes are not
        // returned.
        try
        {
            var body = InfoDispositivo(email, contrasena);
            var resp = await _http.PostAsJsonAsync("api/auth/login", body);

            if (resp.IsSuccessStatusCode)
            {
                var data = await resp.Content.ReadFromJsonAsync<LoginResponseDto>();
                if (data == null) return (false, null);
                GuardarToken(data);
                UltimosMensajes = data.Mensajes?.Select(m => (m.Mensaje, m.Tipo)).ToList() ?? [];
                return (true, null);
            }

            try
            {
                var err = await resp.Content.ReadFromJsonAsync<LoginErrorDto>();
                return (false, err?.Codigo);
            }
            catch { return (false, null); }
        }
        catch { return (false, null); }
    }

    // -------------------------------------------------------
    // Sincronización bidireccional
    // -------------------------------------------------------

    /// <summary>
    /// Sincroniza: sube cambios locales y descarga cambios remotos.
    /// </summary>
    public async Task<SyncResult> SincronizarAsync(Usuario usuario, EncriptacionService? enc = null)
    {
        Log.Info("Sync", "Sincronización iniciada");
        var resultado = new SyncResult();
        // Start time of the last successful sync, or MinValue on first run or after
        // ResetearSesion.
        var desde = _settingsService.Settings.UltimaSincronizacion;
        var inicio = DateTime.UtcNow;

        try
        {
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _settingsService.Settings.JwtToken);

            // If the server rejects the upload, SubirCambiosAsync throws HttpRequestException.
            // That skips the merge and download and leaves UltimaSincronizacion unchanged, so the
            // same rows are picked up again next time.
            var cambiosSubidos = await SubirCambiosAsync(usuario, desde);
            Log.Info("Sync", $"Subidos {cambiosSubidos} cambios locales al servidor");
            resultado.Subidas = cambiosSubidos;

            // Runs after the upload. Categories it soft-deletes and entries it repoints get a
            // FechaModificacion later than inicio, so they go up on the next sync, not this one.
            await DeduplicarCategoriasAsync(usuario);
            var cambiosDescargados = await DescargarCambiosAsync(usuario, enc);
            Log.Info("Sync", $"Descargados {cambiosDescargados} cambios del servidor");
            resultado.Descargadas = cambiosDescargados;

            resultado.Exitoso = true;
            // The start time is recorded, so a row changed while this sync ran goes up next time.
            _settingsService.Settings.UltimaSincronizacion = inicio;
            _settingsService.Guardar();
            SyncCompletado?.Invoke(resultado);
        }
        catch (HttpRequestException ex)
        {
            // Download failures end up here too, because GetFromJsonAsync throws on a non-success
            // status. Exitoso stays false and the message is returned in resultado.Mensaje.
            Log.Error("Sync", $"Error HTTP en sincronización: {ex.Message}");
            resultado.Mensaje = $"Error de red: {ex.Message}";
        }
        catch (Exception ex)
        {
            Log.Error("Sync", $"Error inesperado en sincronización: {ex.Message}");
            resultado.Mensaje = $"Error inesperado: {ex.Message}";
        }

        return resultado;
    }

    /// <summary>Sube una entrada inmediatamente al servidor</summary>
    public async Task<bool> SubirEntradaAsync(Entrada entrada)
    {
        // Returns false before any request when SettingsService reports the token as not valid.
        // The entry is then sent alone, with an empty category list and the fixed fallback
        // ultimaSync.
        if (!_settingsService.TokenValido)
            return false;

        try
        {
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _settingsService.Settings.JwtToken);

            // Each entry has the same field shape that SubirCambiosAsync builds, so the server
            // gets one format from both paths. url is always sent empty.
            var payload = new
            {
                ultimaSync = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                deviceId = Environment.MachineName,
                categorias = Array.Empty<object>(),
                entradas = new[] { new {
                    id = entrada.Id, categoriaId = entrada.CategoriaId,
                    titulo = entrada.Titulo,
                    usuarioCifrado = entrada.UsuarioCifrado,
                    contrasenaCifrada = entrada.ContrasenaCifrada,
                    urlCifrada = entrada.UrlCifrada,
                    notasCifradas = entrada.NotasCifradas,
                    iv = entrada.IV, url = string.Empty,
                    favorito = entrada.Favorito,
                    fechaExpiracion = entrada.FechaExpiracion,
                    fechaModificacion = entrada.FechaModificacion,
                    eliminadoEn = entrada.EliminadoEn }
                }
            };

            var resp = await _http.PostAsJsonAsync("api/sync/upload", payload);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    // -------------------------------------------------------
    // Privados
    // -------------------------------------------------------

    private async Task<int> SubirCambiosAsync(Usuario usuario, DateTime desde)
    {
        // Each private step opens its own AppDbContext. Rows read here are not tracked by the
        // contexts that DeduplicarCategoriasAsync and DescargarCambiosAsync open later.
        using var db = new AppDbContext();

        // Neither query excludes soft-deleted rows, so a deletion made after desde is uploaded
        // together with its EliminadoEn.
        var categorias = await db.Categorias
            .Where(c => c.UsuarioId == usuario.Id && c.FechaModificacion > desde)
            .ToListAsync();

        var entradas = await db.Entradas
            .Where(e => e.UsuarioId == usuario.Id && e.FechaModificacion > desde)
            .ToListAsync();

        // When nothing has changed, the upload is skipped unless the user has a recovery-notice
        // timestamp. In that case a payload with empty lists is still posted to carry it.
        if (categorias.Count == 0 && entradas.Count == 0)
        {
            if (usuario.AvisoRecuperacionVisto == null)
                return 0;
        }

        var payloadCompleto = new
        {
            ultimaSync = desde == DateTime.MinValue ? new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc) : desde,
            deviceId = Environment.MachineName,
            avisoRecuperacionVisto = usuario.AvisoRecuperacionVisto,
            categorias = categorias.Select(c => new
            {
                id = c.Id,
                nombre = c.Nombre,
                icono = c.Icono,
                color = c.Color,
                orden = c.Orden,
                fechaModificacion = c.FechaModificacion,
                eliminadoEn = c.EliminadoEn
            }),
            entradas = entradas.Select(e => new
            {
                id = e.Id,
                categoriaId = e.CategoriaId,
                titulo = e.Titulo,
                usuarioCifrado = e.UsuarioCifrado,
                contrasenaCifrada = e.ContrasenaCifrada,
                urlCifrada = e.UrlCifrada,
                notasCifradas = e.NotasCifradas,
                iv = e.IV,
                url = string.Empty,
                favorito = e.Favorito,
                fechaExpiracion = e.FechaExpiracion,
                fechaModificacion = e.FechaModificacion,
                eliminadoEn = e.EliminadoEn
            })
        };

        var resp = await _http.PostAsJsonAsync("api/sync/upload", payloadCompleto);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            // The exception carries the status code and the raw body text. SincronizarAsync
            // catches it and puts the message in the result.
            throw new HttpRequestException(
                $"El servidor rechazó la subida ({(int)resp.StatusCode}): {body}",
                null,
                resp.StatusCode);
        }

        // Counts rows sent, not rows the server applied. For example, 2 categories and 3 entries
        // give 5.
        return entradas.Count + categorias.Count;
    }

    /// <summary>
    /// Fusiona categorías con el mismo nombre (robusto a mayúsculas y espacios).
    /// Conserva la más antigua y reasigna las entradas de las duplicadas.
    /// </summary>
    private static async Task DeduplicarCategoriasAsync(Usuario usuario)
    {
        // Works only on the local database and never calls the server. Its changes reach the
        // server through a later upload.
        using var db = new AppDbContext();

        // Ordering by FechaCreacion before grouping makes First() in each group the oldest
        // category, which is the one kept. The key is the name trimmed and lowercased, so "Casa"
        // and " casa " fall into the same group. Deleted categories take no part.
        var porNombre = (await db.Categorias
            .Where(c => c.UsuarioId == usuario.Id && c.EliminadoEn == null)
            .OrderBy(c => c.FechaCreacion)
            .ToListAsync())
            .GroupBy(c => c.Nombre.Trim().ToLower());

        // Grouping happens in memory after ToListAsync, so Trim and ToLower run in .NET with the
        // current culture's casing rules, not in SQL.
        foreach (var grupo in porNombre.Where(g => g.Count() > 1))
        {
            // For example, live categories "Casa", "casa " and "CASA" created in that order: the
            // first is kept, and the other two are soft-deleted with their entries moved to it.
            var conservar = grupo.First();
            var duplicadas = grupo.Skip(1).ToList();

            foreach (var dup in duplicadas)
            {
                // The category Id is the only filter, so entries are repointed whatever their
                // UsuarioId. All deletions and reassignments are saved together in a single
                // SaveChangesAsync call at the end, and dated now so the next upload sends them.
                var entradasAfectadas = await db.Entradas
                    .Where(e => e.CategoriaId == dup.Id)
                    .ToListAsync();

                foreach (var e in entradasAfectadas)
                {
                    e.CategoriaId = conservar.Id;
                    e.FechaModificacion = DateTime.UtcNow;
                }

                // EliminadoEn and FechaModificacion get the same instant, and the row stays in the
                // table as a soft delete.
                dup.EliminadoEn = dup.FechaModificacion = DateTime.UtcNow;
            }
        }

        // Runs even when no group has duplicates, and then has nothing to save.
        await db.SaveChangesAsync();
    }

    private async Task<int> DescargarCambiosAsync(Usuario usuario, EncriptacionService? enc = null)
    {
        // Siempre pedimos desde el epoch y dejamos que el cliente decida qué aplicar:
        // la comparación por FechaModificacion descarta registros ya procesados.
        var desde = DateTime.MinValue;
        // GetFromJsonAsync throws on a non-success status, so errors propagate to
        // SincronizarAsync. A JSON null body returns 0 with nothing applied.
        var resp = await _http.GetFromJsonAsync<SyncDownloadDto>(
            $"api/sync/download?desde={desde:O}");

        if (resp == null) return 0;

        using var db = new AppDbContext();
        // Counts inserts plus updates where the remote row was newer. Skipped rows are not
        // counted.
        int cambios = 0;

        // Remote category Id -> local category kept in its place (same name).
        var mapa = new Dictionary<Guid, Guid>();
        // Categories are applied before entries, so mapa is complete by the time entry
        // CategoriaIds are rewritten.
        foreach (var dto in resp.Categorias)
        {
            // FindAsync matches on the primary key only, not on UsuarioId. A name match is tried
            // only when no row has this Id.
            var local = await db.Categorias.FindAsync(dto.Id);
            if (local == null)
            {
                // Verificar si ya existe una categoría con el mismo nombre para evitar duplicados
                // (only between live categories)
                var porNombre = dto.EliminadoEn != null ? null : await db.Categorias
                    .FirstOrDefaultAsync(c => c.UsuarioId == usuario.Id && c.EliminadoEn == null
                        && c.Nombre.Trim().ToLower() == dto.Nombre.Trim().ToLower());
                // The older one is kept, as in DeduplicarCategoriasAsync. The server keeps both, so
                // a newer remote twin comes back on every download and its entries are mapped.
                if (porNombre != null && porNombre.FechaCreacion <= dto.FechaModificacion)
                {
                    // For example, a local "Casa" created at T1 and a remote "casa" modified at
                    // T2, with T1 <= T2: no remote row is inserted, and remote entries pointing at
                    // the remote Id are redirected to the local one.
                    mapa[dto.Id] = porNombre.Id;
                    continue;
                }
                // Reached when the local twin's creation time is later than the remote
                // modification time. The remote Id wins: the local category is folded into it, and
                // the remote row is inserted below.
                if (porNombre != null)
                {
                    // Fusionar: re-apuntar entradas de la categoría local al ID remoto y eliminar la local
                    // (marked deleted and dated now, so the next upload sends the fold)
                    var entradasLocales = await db.Entradas.Where(e => e.CategoriaId == porNombre.Id).ToListAsync();
                    foreach (var e in entradasLocales) { e.CategoriaId = dto.Id; e.FechaModificacion = DateTime.UtcNow; }
                    porNombre.EliminadoEn = porNombre.FechaModificacion = DateTime.UtcNow;
                    // Maps the old local Id to the remote one, so remote entries still pointing at
                    // the local Id land in the inserted category.
                    mapa[porNombre.Id] = dto.Id;
                }
                // The DTO has no creation time, so FechaCreacion takes the remote
                // FechaModificacion. Later name comparisons use that value.
                db.Categorias.Add(new Categoria
                {
                    Id = dto.Id, UsuarioId = usuario.Id,
                    Nombre = dto.Nombre, Icono = dto.Icono, Color = dto.Color, Orden = dto.Orden,
                    FechaModificacion = dto.FechaModificacion,
                    FechaCreacion = dto.FechaModificacion,
                    EliminadoEn = dto.EliminadoEn
                });
                // Saved at once, so the name lookup of the next remote category sees this one.
                await db.SaveChangesAsync();
                cambios++;
            }
            else if (dto.FechaModificacion > local.FechaModificacion)
            {
                // Newer wins, so an equal or older remote timestamp leaves the row untouched.
                // EliminadoEn is copied as well, which means a remote delete or undelete is
                // applied here.
                local.Nombre = dto.Nombre; local.Icono = dto.Icono;
                local.Color = dto.Color; local.Orden = dto.Orden;
                local.FechaModificacion = dto.FechaModificacion;
                local.EliminadoEn = dto.EliminadoEn;
                cambios++;
            }
        }

        foreach (var dto in resp.Entradas)
        {
            // The remap comes before the lookup, so both the insert and the update paths use the
            // kept category Id.
            if (dto.CategoriaId is { } cat && mapa.TryGetValue(cat, out var conservada)) dto.CategoriaId = conservada;
            var local = await db.Entradas.FindAsync(dto.Id);
            // With an EncriptacionService, a remote password that does not decrypt is skipped when
            // there is no local row or when the local copy does decrypt. If both fail, the remote
            // row goes through the usual newer-wins path.
            if (enc != null && !string.IsNullOrEmpty(dto.ContrasenaCifrada))
            {
                bool remotaOk = false;
                // Only whether DescifrarAuto throws matters here. Its result is discarded.
                try { enc.DescifrarAuto(dto.ContrasenaCifrada, dto.IV); remotaOk = true; }
                catch { }
                if (!remotaOk)
                {
                    if (local == null) continue;
                    bool localOk = false;
                    if (!string.IsNullOrEmpty(local.ContrasenaCifrada))
                        try { enc.DescifrarAuto(local.ContrasenaCifrada, local.IV); localOk = true; }
                        catch { }
                    if (localOk) continue;
                }
            }

            if (local == null)
            {
                // A new entry takes UsuarioId from the caller and FechaCreacion from the remote
                // FechaModificacion.
                db.Entradas.Add(new Entrada
                {
                    Id = dto.Id, UsuarioId = usuario.Id, CategoriaId = dto.CategoriaId,
                    Titulo = dto.Titulo,
                    UsuarioCifrado = dto.UsuarioCifrado, ContrasenaCifrada = dto.ContrasenaCifrada,
                    UrlCifrada = dto.UrlCifrada, NotasCifradas = dto.NotasCifradas,
                    IV = dto.IV, Url = dto.Url, Favorito = dto.Favorito,
                    FechaExpiracion = dto.FechaExpiracion, FechaCreacion = dto.FechaModificacion,
                    FechaModificacion = dto.FechaModificacion, EliminadoEn = dto.EliminadoEn
                });
                cambios++;
            }
            else if (dto.FechaModificacion > local.FechaModificacion)
            {
                local.CategoriaId = dto.CategoriaId;
                local.Titulo = dto.Titulo;
                local.UsuarioCifrado = dto.UsuarioCifrado;
                local.ContrasenaCifrada = dto.ContrasenaCifrada;
                local.UrlCifrada = dto.UrlCifrada;
                local.NotasCifradas = dto.NotasCifradas;
                local.IV = dto.IV;
                // An empty remote Url keeps the local one. Every other field is overwritten, even
                // with null.
                if (!string.IsNullOrEmpty(dto.Url)) local.Url = dto.Url;
                local.Favorito = dto.Favorito;
                local.FechaExpiracion = dto.FechaExpiracion;
                local.FechaModificacion = dto.FechaModificacion;
                local.EliminadoEn = dto.EliminadoEn;
                cambios++;
            }
        }

        // Sync del aviso de recuperación — server wins si es más reciente
        if (resp.AvisoRecuperacionVisto is { } vistoServidor &&
            (!usuario.AvisoRecuperacionVisto.HasValue || vistoServidor > usuario.AvisoRecuperacionVisto.Value))
        {
            // Both the stored user row and the in-memory Usuario are updated, so callers holding
            // the Usuario see the server's value without reloading.
            var usuarioDb = await db.Usuarios.FindAsync(usuario.Id);
            if (usuarioDb != null)
            {
                usuarioDb.AvisoRecuperacionVisto = vistoServidor;
                usuario.AvisoRecuperacionVisto = vistoServidor;
            }
        }

        // Saves entry changes, category updates, folded categories and the notice in one call.
        // Inserted categories were already saved one at a time inside the loop.
        await db.SaveChangesAsync();
        return cambios;
    }

    /// <summary>
    /// Shared by registration, email verification and both login methods. Token and expiry are
    /// written together and persisted at once.
    /// </summary>
    private void GuardarToken(LoginResponseDto data)
    {
        _settingsService.Settings.JwtToken    = data.Token;
        _settingsService.Settings.TokenExpira = data.Expira;
        _settingsService.Guardar();
    }

    // -------------------------------------------------------
    // Estructuras internas para deserializar respuestas
    // -------------------------------------------------------

    private class RecuperarResultadoDto
    {
        /// <summary>
        /// Shape of the recovery response. Token and Expira go to settings, and the other three
        /// fields are copied into RecuperarResultado.
        /// </summary>
        public string Token                    { get; set; } = string.Empty;
        public DateTime Expira                 { get; set; }
        public string ClaveRecuperacionCifrada { get; set; } = string.Empty;
        public string SaltRecuperacion         { get; set; } = string.Empty;
        public string SaltMaestra              { get; set; } = string.Empty;
    }

    private class LoginErrorDto
    {
        /// <summary>
        /// LoginCompletoAsync copies Codigo and SegundosRestantes into its result. LoginAsync keeps
        /// only Codigo.
        /// </summary>
        public string? Codigo { get; set; }
        public string? Mensaje { get; set; }
        public int? SegundosRestantes { get; set; }
    }

    /// <summary>
    /// Returned by LoginCompletoAsync. On any failure KdfVersion stays at its default of 1 and the
    /// key fields stay null.
    /// </summary>
    public class LoginResultado
    {
        public bool Exito { get; set; }
        public string? Codigo { get; set; }
        public string? HashMaestra { get; set; }
        public string? SaltMaestra { get; set; }
        public int KdfVersion { get; set; } = 1;
        public string? KeyVerifier { get; set; }
        public DateTime? AvisoRecuperacionVisto { get; set; }
        public int? SegundosRestantes { get; set; }
    }

    private class LoginResponseDto
    {
        public string Token { get; set; } = string.Empty;
        public DateTime Expira { get; set; }
        public string? HashMaestra { get; set; }
        public string? SaltMaestra { get; set; }
        /// <summary>
        /// Stays 1 when the JSON has no kdfVersion field, because the deserializer leaves the
        /// initializer value in place.
        /// </summary>
        public int KdfVersion { get; set; } = 1;
        public string? KeyVerifier { get; set; }
        public DateTime? AvisoRecuperacionVisto { get; set; }
        /// <summary>
        /// Null when the server sends none. Both login methods turn that into an empty
        /// UltimosMensajes.
        /// </summary>
        public List<MensajeDto>? Mensajes { get; set; }
    }
    private class MensajeDto
    {
        public string Mensaje { get; set; } = string.Empty;
        /// <summary>
        /// Tipo is "Info" when the server leaves it out.
        /// </summary>
        public string Tipo { get; set; } = "Info";
    }

    private class SyncDownloadDto
    {
        /// <summary>
        /// Both lists start empty, so a response that lacks either key just gives an empty loop in
        /// DescargarCambiosAsync.
        /// </summary>
        public List<CategoriaRemotaDto> Categorias { get; set; } = [];
        public List<EntradaRemotaDto> Entradas { get; set; } = [];
        public DateTime? AvisoRecuperacionVisto { get; set; }
    }

    private class CategoriaRemotaDto
    {
        public Guid Id { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string? Icono { get; set; }
        public string? Color { get; set; }
        public int Orden { get; set; }
        /// <summary>
        /// Compared with the local FechaModificacion for newer-wins updates, and with the local
        /// FechaCreacion for same-name matches.
        /// </summary>
        public DateTime FechaModificacion { get; set; }
        public DateTime? EliminadoEn { get; set; }
    }

    /// <summary>
    /// Public because DescargarEntradasParaRecuperacionAsync returns it. DescargarCambiosAsync also
    /// rewrites its CategoriaId in place through mapa.
    /// </summary>
    public class EntradaRemotaDto
    {
        public Guid Id { get; set; }
        public Guid? CategoriaId { get; set; }
        public string Titulo { get; set; } = string.Empty;
        public string? UsuarioCifrado { get; set; }
        /// <summary>
        /// When this is empty, DescargarCambiosAsync skips its decryption check for the entry.
        /// </summary>
        public string ContrasenaCifrada { get; set; } = string.Empty;
        public string? UrlCifrada { get; set; }
        public string? NotasCifradas { get; set; }
        public string IV { get; set; } = string.Empty;
        public string? Url { get; set; }
        public bool Favorito { get; set; }
        public DateTime? FechaExpiracion { get; set; }
        public DateTime FechaModificacion { get; set; }
        public DateTime? EliminadoEn { get; set; }
    }
}
