/*
 * Modal dialog that runs a key-derivation migration once its content is first rendered, then lets
 * the user log in again inside it. The constructor only stores its arguments. The migration calls
 * KdfMigrationService, issues a new emergency code, resets sync settings and swaps the progress
 * panel for the success or error panel. Three public flags carry the outcome to the caller:
 * MigracionExitosa after the migration, LoginInlineExitoso after an inline login, and
 * RequiereRelogin when the user picks the normal login. Settings changes are saved through
 * SettingsService.Guardar each time they are made.
 */
using GestorContrasenas.WPF.Services;
using System.Security.Cryptography;
using System.Windows;

namespace GestorContrasenas.WPF.Views;

public partial class MigracionWindow : Window
{
    private readonly KdfMigrationService _migrationSvc;
    private readonly SettingsService _settings;
    private readonly string _email;
    private readonly string _contrasena;
    private readonly string? _factor2;
    /// <summary>
    /// Destination 3 adds a second password; a destination below the origin is reported as a
    /// downgrade.
    /// </summary>
    private readonly int _kdfVersionDestino;
    private readonly int _kdfVersionOrigen;
    private readonly string _saltBase64;

    /// <summary>
    /// Stays false if the window closes while the migration runs or after it fails.
    /// </summary>
    public bool MigracionExitosa { get; private set; }
    public bool LoginInlineExitoso { get; private set; }
    public bool RequiereRelogin { get; private set; }

    public MigracionWindow(
        KdfMigrationService migrationSvc,
        SettingsService settings,
        string email,
        string contrasena,
        string? factor2,
        int kdfVersionDestino,
        string saltBase64,
        int kdfVersionOrigen = 1)
    {
        InitializeComponent();
        _migrationSvc = migrationSvc;
        _settings = settings;
        _email = email;
        _contrasena = contrasena;
        _factor2 = factor2;
        _kdfVersionDestino = kdfVersionDestino;
        _kdfVersionOrigen = kdfVersionOrigen;
        _saltBase64 = saltBase64;
    }

    /// <summary>
    /// OnContentRendered runs after the first render, so the progress panel is already visible
    /// while the migration awaits.
    /// </summary>
    protected override async void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        await EjecutarMigracionAsync();
    }

    private async Task EjecutarMigracionAsync()
    {
        PanelMigrando.Visibility = Visibility.Visible;
        PanelExito.Visibility = Visibility.Collapsed;
        PanelError.Visibility = Visibility.Collapsed;

        try
        {
            // The token comes from settings, with an empty string when it is null, and the call
            // cannot be cancelled.
            await _migrationSvc.MigrarAsync(
                _email, _contrasena, _factor2,
                _kdfVersionDestino, _saltBase64,
                _settings.Settings.ApiUrl,
                _settings.Settings.JwtToken ?? string.Empty,
                CancellationToken.None);

            // The migration changed the data key, which the recovery blob wraps: a new emergency
            // code for the migrated key, sent while the token is still set, as the password change
            // does. If the server refuses it, the migration still stands.
            string codigo = EncriptacionService.GenerarCodigoEmergencia();
            string saltRec = EncriptacionService.GenerarSalt();
            string blob = App.Encriptacion.CifrarClaveParaRecuperacion(codigo, saltRec);
            // Both hashes run on the thread pool. The recovery hash uses the code with dashes
            // removed, so "ABCD-1234" is hashed as "ABCD1234".
            var (hash, hashRec) = await Task.Run(() => (EncriptacionService.HashContrasena(_contrasena),
                EncriptacionService.HashContrasena(codigo.Replace("-", ""))));
            // The new code is shown only if the server accepts the update; a false result just
            // skips the dialog.
            if (await App.Sync.ActualizarContrasenaAsync(hash, _saltBase64, hashRec, blob, saltRec))
                new CodigoEmergenciaWindow(codigo) { Owner = this }.ShowDialog();

            // These resets come after the emergency-code call, which still needs the token;
            // clearing JwtToken here means the old token is not kept after the migration.
            _settings.Settings.PosponerMigracionContar = 0;
            _settings.Settings.UltimaSincronizacion = DateTime.MinValue;
            _settings.Settings.JwtToken = string.Empty;
            _settings.Guardar();

            MigracionExitosa = true;

            TxtEmailLogin.Text = _email;
            // The second-factor box is shown only for destination version 3.
            if (_kdfVersionDestino == 3)
                PanelSegundoFactor.Visibility = Visibility.Visible;

            // The downgrade test comes first: origin 3 to 2 gives the Standard text, 2 to 3 the
            // Reinforced text, 1 to 2 the generic one.
            bool esDowngrade = _kdfVersionDestino < _kdfVersionOrigen;
            TxtMensajeExito.Text =
                esDowngrade ? "¡Modo Estándar activado!\nProtegido con Argon2id."
              : _kdfVersionDestino == 3 ? "¡Modo Reforzado activado!\nProtegido con Argon2id y segunda contraseña."
              : "¡Vault migrado correctamente!\nProtegido con Argon2id.";

            PanelMigrando.Visibility = Visibility.Collapsed;
            PanelExito.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Any exception in the try block ends here, including one from the emergency-code
            // step.
            MigracionExitosa = false;
            TxtMensajeError.Text = $"Error durante la migración:\n{ex.Message}\n\n" +
                                    "Tu vault no ha sido modificado.";
            PanelMigrando.Visibility = Visibility.Collapsed;
            PanelError.Visibility = Visibility.Visible;
        }
    }

    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        string contrasena = PwdContrasena.Password;
        string factor2 = PwdSegundoFactor.Password;

        // Checks run before the button is disabled; a whitespace-only password is rejected, and
        // the second password is required only for destination 3.
        if (string.IsNullOrWhiteSpace(contrasena))
        {
            MostrarErrorLogin("Introduce tu contraseña maestra.");
            return;
        }

        if (_kdfVersionDestino == 3 && string.IsNullOrWhiteSpace(factor2))
        {
            MostrarErrorLogin("Introduce la segunda contraseña.");
            return;
        }

        BtnLogin.IsEnabled = false;
        TxtLoginError.Visibility = Visibility.Collapsed;

        try
        {
            // Only email and password go to the server; the second factor is never sent.
            var resultado = await App.Sync.LoginCompletoAsync(_email, contrasena);

            if (!resultado.Exito)
            {
                // A null code is taken as no connection, and the message points to the go-to-login
                // button.
                var mensaje = resultado.Codigo switch
                {
                    "CREDENCIALES_INCORRECTAS" => "Contraseña incorrecta.",
                    "CUENTA_BLOQUEADA_TEMP" => "Cuenta bloqueada temporalmente.",
                    null => "Sin conexión. Usa el botón de abajo para ir al inicio de sesión.",
                    _ => "Error al iniciar sesión."
                };
                MostrarErrorLogin(mensaje);
                return;
            }

            // For version 3 the second password is checked locally. A master key is derived from
            // both passwords and the salt, then a data key from it, which is checked against the
            // server's key verifier. Both buffers are zeroed before the result is returned.
            if (_kdfVersionDestino == 3)
            {
                var salt = _saltBase64;
                var keyVerifier = resultado.KeyVerifier;

                if (string.IsNullOrEmpty(keyVerifier))
                {
                    MostrarErrorLogin("El servidor no devolvió datos de verificación. Inténtalo de nuevo.");
                    return;
                }

                bool keyOk = await Task.Run(() =>
                {
                    var masterKey = KdfService.DerivarMasterKey(contrasena, factor2, salt, kdfVersion: 3);
                    var dataKey = KdfService.DerivarDataKey(masterKey);
                    bool valida = KdfService.ValidarKeyVerifier(dataKey, keyVerifier);
                    CryptographicOperations.ZeroMemory(masterKey);
                    CryptographicOperations.ZeroMemory(dataKey);
                    return valida;
                });

                if (!keyOk)
                {
                    MostrarErrorLogin("Segunda contraseña incorrecta.");
                    return;
                }
            }

            PwdContrasena.Clear();
            PwdSegundoFactor.Clear();

            // The offline caches follow the migrated account.
            _settings.Settings.KdfVersionCache = _kdfVersionDestino;
            _settings.Settings.KeyVerifierCache = resultado.KeyVerifier;
            _settings.Guardar();

            LoginInlineExitoso = true;
            Close();
        }
        catch (Exception ex)
        {
            MostrarErrorLogin($"Error inesperado: {ex.Message}");
        }
        finally
        {
            // Runs on every path, including after Close and the early returns.
            BtnLogin.IsEnabled = true;
        }
    }

    private void BtnIrAlLogin_Click(object sender, RoutedEventArgs e)
    {
        // Unlike BtnCerrar, this sets a flag, so the caller opens a fresh login window.
        RequiereRelogin = true;
        Close();
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();

    private void MostrarErrorLogin(string mensaje)
    {
        TxtLoginError.Text = mensaje;
        TxtLoginError.Visibility = Visibility.Visible;
    }
}
