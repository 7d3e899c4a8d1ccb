/*
 * Code-behind for the login window: it builds a LoginViewModel from the app's shared encryption
 * and sync services, sets it as DataContext, and reacts to its property changes and events to
 * reshape the form and open other windows. The view model asks the window for decisions through
 * two delegates assigned here, for confirming an account switch and verifying an email. Each
 * delegate is answered by a modal dialog wrapped in an already completed Task. Password boxes are
 * read here and handed to the view model on click. A successful login shows pending sync messages,
 * opens MainWindow and closes this window.
 */
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using GestorContrasenas.WPF.ViewModels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace GestorContrasenas.WPF.Views;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Created once in the constructor and kept for the window's lifetime; every handler reads its
    /// modes or runs its commands.
    /// </summary>
    private readonly LoginViewModel _vm;

    // ── Constructores ─────────────────────────────────────

    /// <summary>Arranque normal de la aplicación.</summary>
    public LoginWindow() : this(null) { }

    /// <summary>
    /// Arranque con una cuenta ya seleccionada.
    /// </summary>
    /// <param name="emailFijo">
    /// Cuenta ya seleccionada.
    /// </param>
    public LoginWindow(string? emailFijo)
    {
        InitializeComponent();

        // emailFijo may be null, which is what the parameterless constructor passes for a normal
        // start.
        _vm = new LoginViewModel(App.Encriptacion, App.Sync, emailFijo);

        DataContext = _vm;

        // Only two property names are handled; the error line is collapsed whenever MensajeError
        // is null or empty, so clearing the message in the view model hides it.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LoginViewModel.ModoRegistro))
                ActualizarModo();
            if (e.PropertyName == nameof(LoginViewModel.MensajeError))
                TxtError.Visibility = string.IsNullOrEmpty(_vm.MensajeError) ? Visibility.Collapsed : Visibility.Visible;
        };

        _vm.LoginCorrecto += AbrirVentanaPrincipal;
        _vm.CodigoEmergenciaGenerado += MostrarCodigoEmergencia;

        // The migration dialog is not opened inline; MostrarDialogoMigracion queues it on the
        // dispatcher.
        _vm.MigracionNecesaria += MostrarDialogoMigracion;

        // El diálogo propiamente dicho vive aquí, y no en el ViewModel,
        // porque esa es una decisión de interfaz; el ViewModel solo
        // pregunta y espera.
        _vm.ConfirmarCambioUsuario = ConfirmarCambioUsuarioAsync;
        _vm.SolicitarVerificacion   = SolicitarVerificacionAsync;
        // Applies the initial mode once, since no PropertyChanged has fired yet; the error line
        // starts collapsed whatever the view model holds.
        ActualizarModo();
        TxtError.Visibility = Visibility.Collapsed;
    }

    // ── Cambiar modo inicio ───────────────────────────────
    private void ActualizarModo()
    {
        // Unlock mode wins over register and login and returns early, so PanelConfirmar and the
        // link text keep whatever state they had, while the link itself is hidden.
        if (_vm.ModoDesbloqueo)
        {
            TxtSubtitulo.Text = "Sesión bloqueada · introduce tu contraseña";
            TxtCandado.Visibility = Visibility.Visible;
            BtnEntrar.Content = "Desbloquear";
            TxtCambiarModo.Visibility = Visibility.Collapsed;
            // El correo se muestra pero es de solo lectura
            TxtEmail.IsReadOnly = true;
            TxtEmail.Opacity = 0.55;
            return;
        }
        if (_vm.ModoRegistro)
        {
            TxtSubtitulo.Text = "Crea tu cuenta para empezar";
            PanelConfirmar.Visibility = Visibility.Visible;
            BtnEntrar.Content = "Crear cuenta";
            TxtCambiarModo.Text = "¿Ya tienes cuenta? Inicia sesión";
        }
        else
        {
            TxtSubtitulo.Text = "Introduce tu contraseña maestra";
            PanelConfirmar.Visibility = Visibility.Collapsed;
            // Leaving register mode empties the confirmation box, so its text does not reappear on
            // the next switch back to register.
            TxtConfirmar.Clear();
            BtnEntrar.Content = "Entrar";
            TxtCambiarModo.Text = "¿Primera vez? Crea tu cuenta";
        }
    }

    // ── Entrar al login ───────────────────────────────────
    private void BtnEntrar_Click(object sender, RoutedEventArgs e)
    {
        // Password boxes are not bound, so their values are copied at click time: the confirmation
        // only in register mode, an empty string otherwise, and the password itself as the command
        // parameter.
        _vm.ConfirmarContrasena = _vm.ModoRegistro ? TxtConfirmar.Password : string.Empty;
        _vm.EntrarCommand.Execute(TxtPassword.Password);
    }

    private void TxtCambiarModo_Click(object sender, MouseButtonEventArgs e)
    {
        _vm.CambiarModoCommand.Execute(null);
        // The password box is emptied after every mode switch.
        TxtPassword.Clear();
    }

    // ── Recuperar contraseña ──────────────────────────────
    private void TxtRecuperar_Click(object sender, MouseButtonEventArgs e)
    {
        var win = new RecuperarContrasenaWindow { Owner = this };
        win.ShowDialog();
    }

    // ── Códigos Emergencia ────────────────────────────────
    private void MostrarCodigoEmergencia(string codigo)
    {
        var win = new CodigoEmergenciaWindow(codigo) { Owner = this };
        win.ShowDialog();
    }

    // ─────────────────────────────────────────────────────
    // Verificación de correo
    // ─────────────────────────────────────────────────────
    private Task<bool> SolicitarVerificacionAsync(string email)
    {
        // ShowDialog blocks until the dialog closes, so the returned Task is already complete and
        // carries the window's Verificado flag.
        var win = new VerificarEmailWindow(email, App.Sync) { Owner = this };

        win.ShowDialog();

        return Task.FromResult(win.Verificado);
    }

    private Task<bool> ConfirmarCambioUsuarioAsync(string emailActual)
    {
        var resultado = MessageBox.Show(
            $"Ya tienes la cuenta '{emailActual}' guardada en este dispositivo.\n" +
            "Tus datos están sincronizados con el servidor.\n\n" +
            "¿Quieres cambiar de cuenta? Se borrarán los datos locales.",
            "Cambio de cuenta",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Only an explicit Yes confirms; No or closing the box gives false.
        return Task.FromResult(resultado == MessageBoxResult.Yes);
    }

    // ─────────────────────────────────────────────────────
    // migración login
    // ─────────────────────────────────────────────────────
    private void MostrarDialogoMigracion(string email, string contrasena, string saltMaestra)
    {
        // Queued at Background priority, so it runs after higher-priority dispatcher work already
        // pending. The owner is the first loaded MainWindow, or null if none is loaded, in which
        // case the dialog has no owner.
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            var mainWindow = Application.Current.Windows
                .OfType<MainWindow>()
                .FirstOrDefault(w => w.IsLoaded);

            // Always a migration from KDF version 1 to 2 with no second factor, using the master
            // salt supplied by the view model.
            var dlg = new MigracionWindow(
                new KdfMigrationService(App.Encriptacion),
                App.Settings, email, contrasena, factor2: null,
                kdfVersionDestino: 2, saltBase64: saltMaestra, kdfVersionOrigen: 1)
            {
                Owner = mainWindow
            };

            dlg.ShowDialog();

            if (!dlg.MigracionExitosa)
                return;

            // With neither flag set, for example when the dialog is closed with its close button
            // after success, nothing further happens. After an inline login the main window is
            // told the new version, 2. A re-login stops the lock, shows a fresh LoginWindow, then
            // closes the main window.
            if (dlg.LoginInlineExitoso)
            {
                // Login ya hecho dentro del diálogo
                mainWindow?.ProcesarMigracionDesdeLogin(2);
            }
            else if (dlg.RequiereRelogin)
            {
                App.DetenerBloqueo();
                new LoginWindow().Show();
                mainWindow?.Close();
            }
        });
    }

    private void AbrirVentanaPrincipal(Usuario usuario)
    {
        // Los mensajes pendientes se muestran antes de abrir la ventana principal
        foreach (var (mensaje, nivel) in App.Sync.UltimosMensajes)
        {
            // "Error" and "Advertencia" pick their icons; any other level, including an unexpected
            // string, shows Information. Each message is its own modal box, all shown before the
            // main window opens.
            var icono = nivel switch
            {
                "Error" => MessageBoxImage.Error,
                "Advertencia" => MessageBoxImage.Warning,
                _ => MessageBoxImage.Information
            };
            MessageBox.Show(mensaje, "Gestor de Contraseñas",
                MessageBoxButton.OK, icono);
        }

        // The main window is shown before this one closes.
        var principal = new MainWindow(usuario);
        principal.Show();
        Close();
    }
}
