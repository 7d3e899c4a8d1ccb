/*
 * Boots the app and runs its idle auto-lock. Startup installs the SQLCipher provider, restores any
 * interrupted KDF migration, then opens the login window. IniciarBloqueo starts a 30-second timer
 * and hooks global input to record the time of the last activity. BloquearApp stops that timer,
 * calls LimpiarClave on the shared encryption service and replaces every open window with a login
 * window for the current email.
 */
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GestorContrasenas.WPF.Services;
using GestorContrasenas.WPF.Views;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace GestorContrasenas.WPF;

public partial class App : Application
{
    public static EncriptacionService Encriptacion { get; } = new();
    public static SettingsService Settings { get; } = new();
    /// <summary>
    /// Sync is built from Settings, so Settings must be declared above it, because static property
    /// initializers run in textual order.
    /// </summary>
    public static SyncService Sync { get; } = new(Settings);
    public static FaviconService Favicon { get; } = new();

    public static string VersionLabel
        => "Powered by Syvito · v" + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0");

    public static bool MantenerSesionActiva { get; set; } = false;
    public static string? UsuarioEmailActual { get; private set; }
    private DispatcherTimer? _bloqueoTimer;
    private DateTime _ultimaActividad;
    private const int MinutosBloqueo = 5;

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // Opening and disposing an in-memory connection lets Microsoft.Data.Sqlite finish its own
        // provider setup first, so the SQLCipher provider set on the next line is the one that
        // stays in place.
        using (new SqliteConnection("Data Source=:memory:")) { }
        raw.SetProvider(new SQLite3Provider_e_sqlcipher());
        // A KDF migration cut short (crash, power loss) leaves its backup: bring the old vault back
        // before anyone signs in with the old key.
        if (KdfMigrationService.HayMigracionInterrumpida())
            KdfMigrationService.RestaurarMigracionInterrumpida();
        var login = new LoginWindow();
        login.Show();
    }

    public static void IniciarBloqueo(string email)
    {
        var app = (App)Current;
        UsuarioEmailActual = email;
        app._ultimaActividad = DateTime.Now;
        // The timer checks every 30 seconds, so a lock lands between 5 and 5.5 minutes after the
        // last input. With the last input at 10:00:00, the lock happens at the first tick from
        // 10:05:00 on.
        app._bloqueoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        app._bloqueoTimer.Tick += (_, _) =>
        {
            if (!MantenerSesionActiva && (DateTime.Now - app._ultimaActividad).TotalMinutes >= MinutosBloqueo)
                BloquearApp();
        };
        app._bloqueoTimer.Start();
        InputManager.Current.PreProcessInput += app.OnActividad;
    }

    public static void DetenerBloqueo()
    {
        var app = (App)Current;
        app._bloqueoTimer?.Stop();
        app._bloqueoTimer = null;
        InputManager.Current.PreProcessInput -= app.OnActividad;
    }

    private void OnActividad(object sender, PreProcessInputEventArgs e)
        => _ultimaActividad = DateTime.Now;

    public static void BloquearApp()
    {
        MantenerSesionActiva = false;
        DetenerBloqueo();
        Encriptacion.LimpiarClave();
        // The login window is shown before the others close, so one window stays open the whole
        // time, and the remembered email prefills it.
        var loginWin = new LoginWindow(UsuarioEmailActual ?? string.Empty);
        loginWin.Show();
        // Copia con ToList: cerrar una ventana modifica la colección de .Windows mientras se itera
        var ventanasAbiertas = Current.Windows.Cast<Window>().Where(w => w != loginWin).ToList();
        foreach (var win in ventanasAbiertas)
            win.Close();
    }
}
