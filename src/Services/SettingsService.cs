/*
 * Loads sync settings from a JSON file in the user's local application data folder, migrates older
 * formats while reading, and writes them back on request. The static constructor fixes the path
 * once. The instance constructor loads the settings and, if there is no device id, assigns one and
 * saves. Cargar and Guardar map between SyncSettings and a private JSON shape that stores the
 * token only in protected Base64 form.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GestorContrasenas.WPF.Services;

public class SettingsService
{
    private static readonly string _ruta;
    private SyncSettings _settings;
    /// <summary>
    /// Guardar writes this into every saved file, and Cargar resets the last-sync date for any file
    /// with a lower value.
    /// </summary>
    private const int VersionActual = 2;

    static SettingsService()
    {
        var carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GestorContrasenas");
        Directory.CreateDirectory(carpeta);
        _ruta = Path.Combine(carpeta, "settings.json");
    }

    public SettingsService()
    {
        _settings = Cargar();
        // A missing or blank id gets a new GUID in "N" format, which is 32 hex digits without
        // hyphens. It is saved at once so the id stays the same across runs.
        if (string.IsNullOrWhiteSpace(_settings.DeviceId))
        {
            _settings.DeviceId = Guid.NewGuid().ToString("N");
            Guardar();
        }
    }

    public SyncSettings Settings => _settings;

    private SyncSettings Cargar()
    {
        // A missing file and any exception in the block below both give default settings instead
        // of an error.
        if (!File.Exists(_ruta)) return new SyncSettings();
        try
        {
            var json = File.ReadAllText(_ruta);
            var data = JsonSerializer.Deserialize<SyncSettingsJson>(json) ?? new SyncSettingsJson();

            string? token = null;
            // Compatibilidad: versiones anteriores guardaban el token sin proteger
            if (!string.IsNullOrEmpty(data.JwtTokenProtegido))
            {
                // A token that cannot be decrypted, such as one protected under another Windows
                // user, comes back null, so TokenValido reports false.
                token = DesprotegerToken(data.JwtTokenProtegido);
            }
            else if (!string.IsNullOrEmpty(data.JwtToken))
            {
                token = data.JwtToken;
            }

            // VersionSync < 2: se reinicia la fecha de la última sincronización
            DateTime ultSinc = data.VersionSync < 2 ? DateTime.MinValue : data.UltimaSincronizacion;

            // Migración del dominio antiguo del servidor al actual
            string apiUrl = data.ApiUrl?.Replace("passwords.old-sync.example", "passwords.new-sync.example")
                                        .Replace("api.old-sync.example", "api.new-sync.example") ?? new SyncSettings().ApiUrl;

            // Example: a file with VersionSync 1 keeps its token but loads with
            // UltimaSincronizacion set to DateTime.MinValue. A null ApiUrl takes the SyncSettings
            // default, and a null VersionDescartada becomes an empty string.
            return new SyncSettings
            {
                ApiUrl = apiUrl,
                JwtToken = token,
                TokenExpira = data.TokenExpira,
                UltimaSincronizacion = ultSinc,
                PosponerMigracionContar = data.PosponerMigracionContar,
                EmailCache = data.EmailCache,
                KdfVersionCache = data.KdfVersionCache,
                SaltMaestraCache = data.SaltMaestraCache,
                KeyVerifierCache = data.KeyVerifierCache,
                DeviceId = data.DeviceId,
                UrlColorAmarillo = data.UrlColorAmarillo,
                VersionDescartada = data.VersionDescartada ?? string.Empty
            };
        }
        catch { return new SyncSettings(); }
    }
    
    public void Guardar()
    {
        // Fields are copied one by one, so a new SyncSettings property must be added here and in
        // Cargar or the next save drops it.
        var data = new SyncSettingsJson
        {
            ApiUrl = _settings.ApiUrl,
            TokenExpira = _settings.TokenExpira,
            UltimaSincronizacion = _settings.UltimaSincronizacion,
            JwtToken = null, // Eliminado por seguridad
            JwtTokenProtegido = string.IsNullOrEmpty(_settings.JwtToken) ? null : ProtegerToken(_settings.JwtToken),
            VersionSync = VersionActual,
            PosponerMigracionContar = _settings.PosponerMigracionContar,
            EmailCache = _settings.EmailCache,
            KdfVersionCache = _settings.KdfVersionCache,
            SaltMaestraCache = _settings.SaltMaestraCache,
            KeyVerifierCache = _settings.KeyVerifierCache,
            DeviceId = _settings.DeviceId,
            UrlColorAmarillo = _settings.UrlColorAmarillo,
            VersionDescartada = _settings.VersionDescartada
        };
        var opts = new JsonSerializerOptions { WriteIndented = true };
        // Overwrites the whole file. Errors from writing or from ProtegerToken reach the caller,
        // unlike read errors in Cargar.
        File.WriteAllText(_ruta, JsonSerializer.Serialize(data, opts));
    }

    /// <summary>
    /// A token counts as valid only if it expires more than five minutes after the current UTC
    /// time.
    /// </summary>
    public bool TokenValido =>
        !string.IsNullOrEmpty(_settings.JwtToken) &&
        _settings.TokenExpira > DateTime.UtcNow.AddMinutes(5);

    private static string ProtegerToken(string token)
    {
        var bytes = Encoding.UTF8.GetBytes(token);
        // CurrentUser scope ties the ciphertext to the current Windows account, and Base64 lets it
        // be stored as a JSON string.
        var protegido = ProtectedData.Protect(
            bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protegido);
    }

    private static string? DesprotegerToken(string base64Protegido)
    {
        try
        {
            var protegido = Convert.FromBase64String(base64Protegido);
            var bytes = ProtectedData.Unprotect(
                protegido, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return null; }
    }

    // POCO separado para serializacion — nunca serializar el modelo del servicio directamente
    private sealed class SyncSettingsJson
    {
        /// <summary>
        /// System.Text.Json keeps these initializer values for keys missing from the file.
        /// </summary>
        public string ApiUrl { get; set; } = "https://passwords.new-sync.example";
        public string? JwtToken { get; set; }
        public string? JwtTokenProtegido { get; set; }
        public DateTime TokenExpira { get; set; }
        public DateTime UltimaSincronizacion { get; set; } = DateTime.MinValue;
        public int VersionSync { get; set; }
        public int PosponerMigracionContar { get; set; }
        public string? EmailCache { get; set; }
        public int KdfVersionCache { get; set; } = 1;
        public string? SaltMaestraCache { get; set; }
        public string? KeyVerifierCache { get; set; }
        public string? DeviceId { get; set; }
        public bool UrlColorAmarillo { get; set; }
        public string? VersionDescartada { get; set; }
    }
}
