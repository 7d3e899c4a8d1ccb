/*
 * Main vault window. It binds a MainViewModel over the signed-in user, starts the idle lock and
 * checks for updates in the background. Its buttons open modal dialogs owned by this window. When
 * a dialog closes, the handler either copies a KdfVersion change from the shared Usuario into the
 * view model or reloads the data. A security-mode change runs the confirmation, mode-choice and
 * migration dialogs in that order. It then saves the new KdfVersion and either restarts the lock
 * and syncs, sends the user back to login, or reloads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using GestorContrasenas.WPF.ViewModels;
using GestorContrasenas.WPF.Views;

namespace GestorContrasenas.WPF;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly Usuario _usuario;

    // Color de la columna URL (azul por defecto; amarillo si se activa con triple clic en el encabezado)
    private int _urlClickCount;
    /// <summary>
    /// Holds the time of the previous header click in Unix milliseconds. The 1000 ms window is
    /// measured from the last click, not the first.
    /// </summary>
    private long _urlLastClickMs;
    private const long UrlVentanaMs = 1000;

    public MainWindow(Usuario usuario)
    {
        _usuario = usuario;
        InitializeComponent();
        _vm = new MainViewModel(usuario, App.Encriptacion);
        DataContext = _vm;
        // Applies the saved URL colour before the window is shown.
        AplicarColorUrl(App.Settings.Settings.UrlColorAmarillo);

        Title = "Kavynox";

        // Logout stops the idle timer before showing a fresh login window, then closes this
        // window.
        _vm.SolicitarLogout += () =>
        {
            App.DetenerBloqueo();
            new LoginWindow().Show();
            Close();
        };

        _vm.AbrirDetalle += (entrada) =>
        {
            var win = new EntradaDetalleWindow(entrada, usuario, _vm) { Owner = this };
            win.ShowDialog();
        };

        App.IniciarBloqueo(usuario.Email);
        // Closing by any path also stops the idle timer. Calling it again after logout does no
        // harm, since DetenerBloqueo tolerates a null timer.
        Closed += (_, _) => App.DetenerBloqueo();
        // This call is not awaited, so the window opens while the check runs.
        ComprobarActualizacionAsync();
    }

    private async Task ComprobarActualizacionAsync()
    {
        var info = await UpdateCheckService.ComprobarAsync(App.Settings.Settings.ApiUrl);
        if (info is null) return;
        if (!UpdateCheckService.EsVersionMasNueva(info.Version, UpdateCheckService.VersionLocal)) return;
        // An urgent version is offered even if it was dismissed before. A non-urgent version is
        // offered only until the user dismisses it.
        if (!info.Urgente && App.Settings.Settings.VersionDescartada == info.Version) return;

        // Runs the dialog through this window's dispatcher so it is created on the UI thread after
        // the await.
        await Dispatcher.InvokeAsync(() =>
        {
            var ventana = new NuevaVersionWindow(info.Version, UpdateCheckService.VersionLocal, info.Url, info.Urgente)
            {
                Owner = this
            };
            // A true result records this version as dismissed and saves the settings, so it is
            // suppressed next time unless it is urgent.
            if (ventana.ShowDialog() == true)
            {
                App.Settings.Settings.VersionDescartada = info.Version;
                App.Settings.Guardar();
            }
        });
    }

    private void UrlHeader_Click(object sender, MouseButtonEventArgs e)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A gap over 1000 ms starts the count again. Clicks at 0, 800 and 1600 ms have 800 ms
        // gaps, so the third click toggles the colour. Clicks at 0 and 1200 ms reset the count,
        // leaving it at 1. A gap of exactly 1000 ms keeps counting.
        if (now - _urlLastClickMs > UrlVentanaMs)
            _urlClickCount = 0;
        _urlLastClickMs = now;

        _urlClickCount++;
        if (_urlClickCount >= 3)
        {
            _urlClickCount = 0;
            var nuevo = !App.Settings.Settings.UrlColorAmarillo;
            App.Settings.Settings.UrlColorAmarillo = nuevo;
            App.Settings.Guardar();
            AplicarColorUrl(nuevo);
        }
    }

    private void AplicarColorUrl(bool amarillo)
    {
        var color = amarillo
            ? Color.FromRgb(0xFF, 0xD1, 0x66)   // FFD166
            : Color.FromRgb(0x4A, 0x7A, 0xB0);  // 4A7AB0
        // Replaces the brush under the UrlForegroundBrush key in this window's resources.
        Resources["UrlForegroundBrush"] = new SolidColorBrush(color);
    }

    private void CeldaUsuario_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only double clicks act. Marking the event handled stops the grid from processing the
        // same click any further.
        if (e.ClickCount != 2) return;
        e.Handled = true;
        // The cell's DataContext is its row's EntradaResumen; anything else is ignored.
        if (((FrameworkElement)sender).DataContext is EntradaResumen entrada)
            _vm.CopiarUsuarioCommand.Execute(entrada);
    }

    private void CeldaContrasena_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2) return;
        e.Handled = true;
        if (((FrameworkElement)sender).DataContext is EntradaResumen entrada)
            _vm.CopiarContrasenaCommand.Execute(entrada);
    }

    private void CeldaUrl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2) return;
        e.Handled = true;
        if (((FrameworkElement)sender).DataContext is EntradaResumen entrada)
            _vm.AbrirUrlCommand.Execute(entrada);
    }

    private void BtnCambiarContrasena_Click(object sender, RoutedEventArgs e)
    {
        new CambioContrasenaWindow(_usuario) { Owner = this }.ShowDialog();
        // The dialog receives this same Usuario instance, so any KdfVersion it changed is read
        // back here.
        _vm.KdfVersionActual = _usuario.KdfVersion;
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        new ExportWindow(_usuario, _vm) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// La migración v1→v2 se hizo desde el login: el vault queda abierto con la clave v2,
    /// así que hay que actualizar la versión en memoria, rearrancar el bloqueo por
    /// inactividad y lanzar una sincronización para subir el vault nuevo.
    /// </summary>
    internal void ProcesarMigracionDesdeLogin(int nuevaKdfVersion)
    {
        _usuario.KdfVersion = nuevaKdfVersion;
        _vm.KdfVersionActual = nuevaKdfVersion;
        try
        {
            // Saves the new version through a fresh context. A missing row is skipped, and any
            // failure is swallowed, leaving the in-memory values as they are.
            using var db = new AppDbContext();
            var fromDb = db.Usuarios.Find(_usuario.Id);
            if (fromDb is not null)
            {
                fromDb.KdfVersion = nuevaKdfVersion;
                db.SaveChanges();
            }
        }
        catch { /* el usuario en memoria ya está actualizado */ }

        // The lock is stopped before it is started again, so the old timer and input hook are
        // removed before new ones are added.
        App.DetenerBloqueo();
        App.IniciarBloqueo(_usuario.Email);
        _vm.SincronizarCommand.Execute(null);
    }

    private async void BtnGestionarCategorias_Click(object sender, RoutedEventArgs e)
    {
        var win = new CategoriasWindow(_usuario) { Owner = this };
        win.ShowDialog();
        // Reloads after the dialog closes, because the categories may have changed; the trash and
        // audit buttons below do the same.
        await _vm.CargarDatosAsync();
    }

    private async void BtnPapelera_Click(object sender, RoutedEventArgs e)
    {
        new PapeleraWindow(_usuario) { Owner = this }.ShowDialog();
        await _vm.CargarDatosAsync();
    }

    private async void BtnAuditoria_Click(object sender, RoutedEventArgs e)
    {
        new AuditoriaWindow(_usuario, _vm) { Owner = this }.ShowDialog();
        await _vm.CargarDatosAsync();
    }

    /// <summary>
    /// This is an async void handler. Awaiting the work inside a try turns any exception into an
    /// error box.
    /// </summary>
    private async void BtnCambiarModoSeguridad_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await BtnCambiarModoSeguridad_Impl();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cambiar el modo de seguridad:\n{ex.Message}",
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task BtnCambiarModoSeguridad_Impl()
    {
        // v1 vaults are migrated only from the login, so the mode change is refused here.
        if (_usuario.KdfVersion < 2)
        {
            MessageBox.Show(
                "Tu vault aún usa el cifrado heredado (v1).\n\nLa próxima vez que inicies sesión se te ofrecerá la migración automáticamente.",
                "Cambio de modo no disponible",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirmarW = new ConfirmarContrasenaWindow { Owner = this };
        // Cancelling any step returns with nothing changed.
        if (confirmarW.ShowDialog() != true || confirmarW.Contrasena is null)
            return;

        var modoW = new ModoSeguridadWindow(App.Settings, _usuario.KdfVersion) { Owner = this };
        if (modoW.ShowDialog() != true || modoW.ModoElegido is null)
            return;

        var migracion = new KdfMigrationService(App.Encriptacion);
        var migracionW = new MigracionWindow(migracion, App.Settings, _usuario.Email,
                                             confirmarW.Contrasena, modoW.Factor2,
                                             modoW.ModoElegido.Value, _usuario.SaltMaestra, _usuario.KdfVersion)
                         { Owner = this };
        migracionW.ShowDialog();

        // On success, memory and the database take the new version, the same way
        // ProcesarMigracionDesdeLogin does.
        if (migracionW.MigracionExitosa)
        {
            var nuevaKdfVersion = modoW.ModoElegido.Value;
            _usuario.KdfVersion = nuevaKdfVersion;
            _vm.KdfVersionActual = nuevaKdfVersion;
            try
            {
                using var db = new AppDbContext();
                var fromDb = db.Usuarios.Find(_usuario.Id);
                if (fromDb is not null)
                {
                    fromDb.KdfVersion = nuevaKdfVersion;
                    db.SaveChanges();
                }
            }
            catch { /* el usuario en memoria ya está actualizado */ }

            // Login en línea correcto: rearrancar el bloqueo por inactividad
            // y lanzar una sincronización para subir el vault nuevo al servidor.
            if (migracionW.LoginInlineExitoso)
            {
                App.DetenerBloqueo();
                App.IniciarBloqueo(_usuario.Email);
                _vm.SincronizarCommand.Execute(null);
            }
            else if (migracionW.RequiereRelogin)
            {
                App.DetenerBloqueo();
                new LoginWindow().Show();
                Close();
            }
            else
            {
                // With neither flag set, the session continues and only the list is reloaded.
                await _vm.CargarDatosAsync();
            }
        }
    }
}
