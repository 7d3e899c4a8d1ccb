namespace GestorContrasenas.WPF.Services;

/// <summary>
/// Sync and unlock state. Some fields are stored here in plain form so the unlock screen can work
/// before login or without a connection.
/// </summary>
public class SyncSettings
{
    /// <summary>
    /// Default server address, used until another value is set.
    /// </summary>
    public string    ApiUrl                 { get; set; } = "https://passwords.mirolor.com";
    public string?   JwtToken               { get; set; }
    /// <summary>
    /// MinValue means no sync has happened yet.
    /// </summary>
    public DateTime  UltimaSincronizacion   { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Fecha de expiración del JwtToken (la que devuelve el servidor junto con el token).
    /// Se usa para detectar tokens expirados antes de hacer requests al servidor.
    /// </summary>
    public DateTime  TokenExpira            { get; set; } = DateTime.MinValue;

    // Versión del KDF del servidor (1=PBKDF2, 2=Argon2id, 3=Argon2id+2fa)
    // Se guarda sin cifrar para poder mostrar la pantalla correcta antes del login
    public int KdfVersionCache  { get; set; } = 1;

    // Contador de veces que el usuario pospuso la migración KDF
    public int PosponerMigracionContar { get; set; }

    // Email en caché para mostrar en la pantalla de desbloqueo sin conexión
    public string? EmailCache      { get; set; }
    public string? SaltMaestraCache { get; set; }

    // keyVerifier en caché — necesario para desbloqueo sin conexión
    public string? KeyVerifierCache { get; set; }

    // Versión que el usuario eligió posponer — no volver a mostrar el diálogo para esta versión
    public string VersionDescartada { get; set; } = string.Empty;

    // ID único del dispositivo — generado una vez, persistido aquí
    public string? DeviceId { get; set; }

    // Color de resaltado de URL — persistido entre sesiones
    public bool UrlColorAmarillo { get; set; } = false;
}
