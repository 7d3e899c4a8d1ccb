/*
 * Drives the sign-in window. One command serves registration, sign-in and lock-screen unlock. It
 * validates input and, if a different account was cached, wipes the previous account's local
 * vault. Both flows derive keys with DerivarClaves, open or create the local SQLCipher database
 * with the vault key, store the user row, and cache email, salt, KDF version and key verifier so a
 * later sign-in can work offline. Version-3 accounts also need a second factor. Version-1 accounts
 * are synced and then handed on through MigracionNecesaria.
 */
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using GestorContrasenas.WPF.Views;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace GestorContrasenas.WPF.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly EncriptacionService _encriptacion;
    private readonly SyncService _sync;
    /// <summary>
    /// Read from App.Settings on each access, not copied once.
    /// </summary>
    private static SyncSettings Ajustes => App.Settings.Settings;

    [ObservableProperty] private string email = string.Empty;
    [ObservableProperty] private string mensajeError = string.Empty;
    [ObservableProperty] private bool modoRegistro;
    [ObservableProperty] private bool modoDesbloqueo;
    [ObservableProperty] private string confirmarContrasena = string.Empty;

    public event Action<Usuario>? LoginCorrecto;
    public event Action<string>? CodigoEmergenciaGenerado;
    /// <summary>Raised after a version-1 sign-in: (email, contrasena, saltMaestra).</summary>
    public event Action<string, string, string>? MigracionNecesaria;

    /// <summary>
    /// Hooks set by the view. If ConfirmarCambioUsuario is null, a change of account is refused. If
    /// SolicitarVerificacion is null, sign-in of an unverified email fails.
    /// </summary>
    public Func<string, Task<bool>>? ConfirmarCambioUsuario { get; set; }
    public Func<string, Task<bool>>? SolicitarVerificacion { get; set; }

    public LoginViewModel(EncriptacionService encriptacion, SyncService sync, string? emailFijo)
    {
        _encriptacion = encriptacion;
        _sync = sync;
        // A fixed email is the lock screen: same account, password only.
        ModoDesbloqueo = !string.IsNullOrEmpty(emailFijo);
        // Outside lock mode, the email is prefilled from the last cached account.
        Email = ModoDesbloqueo ? emailFijo! : Ajustes.EmailCache ?? string.Empty;
    }

    [RelayCommand]
    private void CambiarModo()
    {
        ModoRegistro = !ModoRegistro;
        MensajeError = string.Empty;
    }

    [RelayCommand]
    private async Task Entrar(string? contrasena)
    {
        MensajeError = string.Empty;
        // The email is trimmed and lower-cased before every comparison, query and server call.
        var correo = Email.Trim().ToLower();

        if (string.IsNullOrWhiteSpace(correo) || string.IsNullOrEmpty(contrasena))
        { MensajeError = "Introduce tu correo y tu contraseña."; return; }
        // Length and confirmation are checked only when registering. Sign-in accepts any non-empty
        // password.
        if (ModoRegistro && contrasena.Length < 8)
        { MensajeError = "La contraseña debe tener al menos 8 caracteres."; return; }
        if (ModoRegistro && contrasena != ConfirmarContrasena)
        { MensajeError = "Las contraseñas no coinciden."; return; }

        try
        {
            var emailCache = Ajustes.EmailCache;
            // The cached email marks whose data the local vault holds, so a different email means
            // the vault belongs to another account.
            if (!string.IsNullOrEmpty(emailCache) &&
                !string.Equals(emailCache, correo, StringComparison.OrdinalIgnoreCase))
            {
                if (ConfirmarCambioUsuario == null || !await ConfirmarCambioUsuario(emailCache)) return;
                // Runs only after confirmation. Declining returns without signing in and without
                // an error message.
                BorrarDatosLocales(emailCache);
            }

            if (ModoRegistro) await RegistrarAsync(correo, contrasena);
            else await IniciarSesionAsync(correo, contrasena);
        }
        catch (Exception ex)
        {
            MensajeError = "Error inesperado: " + ex.Message;
        }
    }

    // ── Registro ──────────────────────────────────────────
    private async Task RegistrarAsync(string correo, string contrasena)
    {
        var salt = EncriptacionService.GenerarSalt();
        var usuario = new Usuario
        {
            Email = correo, Nombre = correo, SaltMaestra = salt,
            KdfVersion = 1, UltimoAcceso = DateTime.UtcNow
        };
        var codigo = EncriptacionService.GenerarCodigoEmergencia();
        var saltRec = EncriptacionService.GenerarSalt();
        string blob = string.Empty, hashRec = string.Empty;

        // New accounts are written in version 1; the next sign-in migrates them to 2.
        await Task.Run(() =>
        {
            // Besides setting the hash, DerivarClaves installs the new vault and data keys, so the
            // blob below is made with the new data key.
            usuario.HashMaestra = EncriptacionService.HashContrasena(contrasena);
            DerivarClaves(contrasena, null, salt, 1);
            blob = _encriptacion.CifrarClaveParaRecuperacion(codigo, saltRec);
            // The emergency code is hashed without its dashes.
            hashRec = EncriptacionService.HashContrasena(codigo.Replace("-", ""));
        });

        var (exito, esNueva) = await _sync.RegistrarEnServidorAsync(usuario, hashRec, blob, saltRec);
        // Whether the server could not be reached or the account already exists, the keys just
        // derived are cleared before the error is shown.
        if (!exito || !esNueva)
        {
            LimpiarClaves();
            MensajeError = !exito
                ? "No se pudo conectar con el servidor. Inténtalo más tarde."
                : "Esta cuenta ya existe. Inicia sesión en su lugar.";
            return;
        }

        // The code is shown before the local vault exists. Verification is awaited, but
        // registration continues whatever it returns.
        CodigoEmergenciaGenerado?.Invoke(codigo);
        if (SolicitarVerificacion != null) await SolicitarVerificacion(correo);

        using (var db = new AppDbContext())
        {
            // Creates the vault file under the key that DerivarClaves set.
            await db.Database.EnsureCreatedAsync();
            db.Usuarios.Add(usuario);
            await db.SaveChangesAsync();
        }

        // A version-1 account has no key verifier to cache.
        GuardarCaches(correo, salt, 1, null);
        LoginCorrecto?.Invoke(usuario);
    }

    // ── Inicio de sesión / desbloqueo ─────────────────────
    private async Task IniciarSesionAsync(string correo, string contrasena)
    {
        // A failed result with a null Codigo means the server gave no answer, which selects the
        // offline branch below.
        var r = await _sync.LoginCompletoAsync(correo, contrasena);
        if (r.Codigo == "EMAIL_NO_VERIFICADO")
        {
            if (SolicitarVerificacion == null || !await SolicitarVerificacion(correo))
            { MensajeError = "Verifica tu correo para poder entrar."; return; }
            // One retry after verification. If it fails again, its code is handled by the branches
            // below.
            r = await _sync.LoginCompletoAsync(correo, contrasena);
        }

        string salt;
        int kdfVersion;
        string? keyVerifier;
        // Server values win, and GuardarCaches stores them later for offline use.
        if (r.Exito)
        {
            salt = r.SaltMaestra!;
            kdfVersion = r.KdfVersion;
            keyVerifier = r.KeyVerifier;
        }
        else if (r.Codigo == null)
        {
            // No answer from the server: offline only with this account's caches.
            if (!string.Equals(Ajustes.EmailCache, correo, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrEmpty(Ajustes.SaltMaestraCache))
            { MensajeError = "No hay conexión con el servidor. Inténtalo más tarde."; return; }
            // Offline, the password is checked only by whether the key derived from the cached
            // salt opens the vault (the SqliteException catch below).
            salt = Ajustes.SaltMaestraCache;
            kdfVersion = Ajustes.KdfVersionCache;
            keyVerifier = Ajustes.KeyVerifierCache;
        }
        else
        {
            MensajeError = r.Codigo switch
            {
                "CREDENCIALES_INCORRECTAS" => "Correo o contraseña incorrectos.",
                "CUENTA_BLOQUEADA_TEMP" =>
                    $"Cuenta bloqueada temporalmente. Inténtalo de nuevo en {r.SegundosRestantes ?? 0} segundos.",
                "EMAIL_NO_VERIFICADO" => "Verifica tu correo para poder entrar.",
                _ => "Error al iniciar sesión."
            };
            return;
        }

        // Version 3: the second factor kept on this device, or asked for.
        string? factor2 = null;
        if (kdfVersion == 3)
        {
            var guardado = VaultKeyService.ObtenerSegundoFactor(correo);
            // A stored factor is reused only when the verifier exists and the factor reproduces
            // it. Otherwise the dialog asks for the factor.
            if (guardado != null && !string.IsNullOrEmpty(keyVerifier) &&
                await Task.Run(() => KdfService.ValidarKeyVerifier(
                    KdfService.DerivarDataKey(KdfService.DerivarMasterKey(contrasena, guardado, salt, 3)),
                    keyVerifier)))
                factor2 = guardado;
            else
            {
                var win = new VerificarFactorWindow(contrasena, salt, keyVerifier ?? string.Empty)
                {
                    Owner = Application.Current.Windows.OfType<LoginWindow>().FirstOrDefault()
                };
                // Cancelling the dialog returns without an error message and without deriving
                // keys.
                if (win.ShowDialog() != true || win.Factor2Resultado == null) return;
                factor2 = win.Factor2Resultado;
            }
            // Stored on this device so the next sign-in can skip the dialog.
            VaultKeyService.GuardarSegundoFactor(correo, factor2);
        }

        await Task.Run(() => DerivarClaves(contrasena, factor2, salt, kdfVersion));

        Usuario usuario;
        using (var db = new AppDbContext())
        {
            // Opening a SQLCipher file with the wrong key throws here. 26 is SQLite's "not a
            // database" code.
            try
            {
                await db.Database.EnsureCreatedAsync();
            }
            catch (SqliteException ex) when (r.Exito && ex.SqliteErrorCode == 26)
            {
                // The server accepted the password, so this vault was keyed before a change made
                // on another device: it is made again, as on a new device, and its first sync fills it.
                SqliteConnection.ClearAllPools();
                // Pooled connections are cleared first so the file can be deleted. Resetting
                // UltimaSincronizacion makes the next sync download everything.
                File.Delete(DbPathService.CurrentPath);
                Ajustes.UltimaSincronizacion = DateTime.MinValue;
                await db.Database.EnsureCreatedAsync();
            }
            catch (SqliteException)
            {
                // The derived key does not open this vault.
                LimpiarClaves();
                // Also reached for code 26 when offline, since then nothing confirms the password.
                MensajeError = "Contraseña incorrecta.";
                return;
            }

            // Matched on the normalised email. A missing row is created with the server's notice
            // flag.
            var existente = await db.Usuarios.FirstOrDefaultAsync(u => u.Email == correo);
            if (existente == null)
            {
                // New device: the entries come with the first sync.
                existente = new Usuario
                {
                    Email = correo, Nombre = correo,
                    AvisoRecuperacionVisto = r.AvisoRecuperacionVisto
                };
                db.Usuarios.Add(existente);
            }
            usuario = existente;
            // Offline, r.HashMaestra is null, so the stored hash is kept.
            usuario.HashMaestra = r.HashMaestra ?? usuario.HashMaestra;
            usuario.SaltMaestra = salt;
            usuario.KdfVersion = kdfVersion;
            usuario.KeyVerifier = keyVerifier;
            usuario.UltimoAcceso = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        // A version-1 account is migrated next: its entries come down first, under the v1 keys, so
        // the migration re-encrypts them. The migration needs the server, so only online.
        bool migrar = r.Exito && kdfVersion == 1;
        // Only online: an offline version-1 sign-in skips both the sync and the migration.
        if (migrar)
            await _sync.SincronizarAsync(usuario, _encriptacion);

        GuardarCaches(correo, salt, kdfVersion, keyVerifier);
        LoginCorrecto?.Invoke(usuario);
        // The migration is raised after LoginCorrecto and after the caches are saved, and receives
        // the plain password and salt.
        if (migrar)
            MigracionNecesaria?.Invoke(correo, contrasena, salt);
    }

    // ── Claves: one scheme for every flow ─────────────────
    private void DerivarClaves(string contrasena, string? factor2, string salt, int kdfVersion)
    {
        var master = KdfService.DerivarMasterKey(contrasena, factor2, salt, kdfVersion);
        var dbKey = KdfService.DerivarDbKey(master);
        VaultKeyService.SetDerivedKey(dbKey);
        // Version 1: the data key is the master key itself (the PBKDF2 bytes of InicializarClave).
        var dataKey = kdfVersion == 1 ? master : KdfService.DerivarDataKey(master);
        _encriptacion.InicializarClaveConBytes(dataKey);
        // The local byte arrays are wiped once they have been handed to the vault and data
        // services.
        CryptographicOperations.ZeroMemory(dataKey);
        CryptographicOperations.ZeroMemory(master);
        CryptographicOperations.ZeroMemory(dbKey);
    }

    private void LimpiarClaves()
    {
        // Drops both the vault key and the data key.
        VaultKeyService.Clear();
        _encriptacion.LimpiarClave();
    }

    /// <summary>
    /// Written on every successful sign-in or registration so the next offline sign-in can use
    /// them.
    /// </summary>
    private static void GuardarCaches(string correo, string salt, int kdfVersion, string? keyVerifier)
    {
        Ajustes.EmailCache = correo;
        Ajustes.SaltMaestraCache = salt;
        Ajustes.KdfVersionCache = kdfVersion;
        Ajustes.KeyVerifierCache = keyVerifier;
        App.Settings.Guardar();
    }

    /// <summary>Deletes the previous account's local data, as the change-of-account question says.</summary>
    private void BorrarDatosLocales(string emailAnterior)
    {
        LimpiarClaves();
        // Releases pooled handles on the vault file before deleting it.
        SqliteConnection.ClearAllPools();
        if (File.Exists(DbPathService.CurrentPath))
            File.Delete(DbPathService.CurrentPath);
        _sync.ResetearSesion();
        Ajustes.EmailCache = null;
        Ajustes.SaltMaestraCache = null;
        // Caches go back to their empty defaults, and the previous email's stored second factor is
        // removed.
        Ajustes.KdfVersionCache = 1;
        Ajustes.KeyVerifierCache = null;
        App.Settings.Guardar();
        VaultKeyService.EliminarSegundoFactor(emailAnterior);
    }
}
