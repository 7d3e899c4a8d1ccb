/*
 * View-model logic for a backup and transfer dialog that moves the user's saved passwords to and
 * from files: an encrypted vault, a plain CSV, CSV packed in a password-protected ZIP or 7z
 * archive, and CSV imports. Each command clears both messages, asks for a path with a file dialog,
 * sets Procesando while it awaits ExportService, then puts the service's text into MensajeExito or
 * MensajeError. MensajeError, MensajeExito and Procesando are the shared state the view binds to.
 * Listeners learn of changed data through the two events, which fire only after a successful
 * operation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GestorContrasenas.WPF.Services;
using GestorContrasenas.WPF.Models;
using Microsoft.Win32;

namespace GestorContrasenas.WPF.ViewModels;

public partial class ExportViewModel : ObservableObject
{
    /// <summary>
    /// The user whose entries are read or written; it is passed to every ExportService call.
    /// </summary>
    private readonly Usuario _usuario;
    private readonly ExportService _exportService;
    /// <summary>
    /// True only from the moment a file is chosen until the service call ends, because each finally
    /// block resets it.
    /// </summary>
    [ObservableProperty] private bool procesando;
    [ObservableProperty] private string mensajeError = string.Empty;
    [ObservableProperty] private string mensajeExito = string.Empty;

    /// <summary>
    /// Raised only when an import succeeds and reports more than zero imported entries.
    /// </summary>
    public event Action? ImportacionCompletada;
    /// <summary>
    /// Raised after vault and plain CSV exports; the ZIP and 7z exports never raise it.
    /// </summary>
    public event Action? ExportacionCompletada;

    public ExportViewModel(Usuario usuario)
    {
        _usuario = usuario;
        // The service is built around the application-wide App.Encriptacion instance rather than
        // one owned by this view model.
        _exportService = new ExportService(App.Encriptacion);
    }

    /// <summary>
    /// Lets code outside the commands show an error; the success text is cleared so the view never
    /// shows both messages at once.
    /// </summary>
    public void MostrarError(string mensaje)
    {
        MensajeError = mensaje; MensajeExito = string.Empty;
    }

    [RelayCommand]
    private async Task ExportarAsync(string? contrasena)
    {
        MensajeError = string.Empty;
        MensajeExito = string.Empty;

        var dlg = new SaveFileDialog
        {
            Title    = "Guardar copia de seguridad",
            Filter   = "Vault cifrado (*.vault)|*.vault",
            FileName = $"backup_{DateTime.Now:yyyyMMdd_HHmmss}.vault",
            DefaultExt = ".vault"
        };
        // ShowDialog returns a nullable bool, so both cancel (false) and null end the command
        // here, with messages already cleared and nothing written.
        if (dlg.ShowDialog() != true) return;

        Procesando = true;
        try
        {
            // A thrown exception skips the event and the success text, and its message lands in
            // MensajeError instead.
            MensajeExito = "✔ " + await _exportService.ExportarAsync(_usuario, dlg.FileName, contrasena) + "  El diálogo se cerrará en un momento.";
            ExportacionCompletada?.Invoke();
        }
        catch (Exception ex) { MensajeError = "Error al exportar: " + ex.Message; }
        finally { Procesando = false; }
    }

    [RelayCommand]
    private async Task ImportarAsync(string? contrasena)
    {
        MensajeError = string.Empty;
        MensajeExito = string.Empty;

        var dlg = new OpenFileDialog
        {
            Title  = "Seleccionar copia de seguridad",
            Filter = "Vault cifrado (*.vault)|*.vault"
        };
        if (dlg.ShowDialog() != true) return;

        Procesando = true;
        try
        {
            // The service reports failure through ok and msg instead of throwing; exceptions are
            // caught separately below.
            var (ok, msg, importadas) = await _exportService.ImportarAsync(_usuario, dlg.FileName, contrasena);
            if (ok)
            {
                MensajeExito = "✔ " + msg;
                // A successful import of zero entries still shows the success text but does not
                // notify listeners.
                if (importadas > 0) ImportacionCompletada?.Invoke();
            }
            else
                MensajeError = "✖ " + msg;
        }
        catch (Exception ex) { MensajeError = "Error al importar: " + ex.Message; }
        finally { Procesando = false; }
    }

    [RelayCommand]
    private async Task ExportarCsvAsync()
    {
        MensajeError = string.Empty;
        MensajeExito = string.Empty;

        // The warning comes before the file dialog, so declining it exits without opening any
        // dialog.
        var confirmar = System.Windows.MessageBox.Show(
            "El archivo CSV contendrá TODAS tus contraseñas en texto plano.\n\n" +
            "Cualquier persona con acceso al archivo podrá leerlas.\n\n" +
            "· Guárdalo en un lugar seguro\n" +
            "· Bórralo en cuanto termines de usarlo\n" +
            "· No lo compartas por email ni mensajería",
            "⚠  Advertencia de seguridad",
            System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Warning);

        if (confirmar != System.Windows.MessageBoxResult.OK)
            return;

        var dlg = new SaveFileDialog
        {
            Title      = "Exportar contraseñas como CSV",
            Filter     = "Archivo CSV (*.csv)|*.csv",
            FileName   = $"contrasenas_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            DefaultExt = ".csv"
        };
        if (dlg.ShowDialog() != true) return;

        Procesando = true;
        try
        {
            MensajeExito = "✔ " + await _exportService.ExportarCsvAsync(_usuario, dlg.FileName);
            ExportacionCompletada?.Invoke();
        }
        catch (Exception ex) { MensajeError = "Error al exportar: " + ex.Message; }
        finally { Procesando = false; }
    }

    [RelayCommand]
    private async Task ExportarCsvZipAsync(string? contrasena)
    {
        MensajeError = string.Empty;
        MensajeExito = string.Empty;

        var dlg = new SaveFileDialog
        {
            Title      = "Exportar contraseñas como ZIP cifrado",
            Filter     = "Archivo ZIP (*.zip)|*.zip",
            FileName   = $"contrasenas_{DateTime.Now:yyyyMMdd_HHmmss}.zip",
            DefaultExt = ".zip"
        };
        if (dlg.ShowDialog() != true) return;

        Procesando = true;
        try
        {
            // Unlike the vault and plain CSV exports, no ExportacionCompletada is raised after
            // success.
            MensajeExito = "✔ " + await _exportService.ExportarCsvEnZipAsync(_usuario, dlg.FileName, contrasena);
        }
        catch (Exception ex) { MensajeError = "Error al exportar ZIP: " + ex.Message; }
        finally { Procesando = false; }
    }

    [RelayCommand]
    private async Task ExportarCsv7zAsync(string? contrasena)
    {
        MensajeError = string.Empty;
        MensajeExito = string.Empty;

        var dlg = new SaveFileDialog
        {
            Title      = "Exportar contraseñas como 7z cifrado",
            Filter     = "Archivo 7z (*.7z)|*.7z",
            FileName   = $"contrasenas_{DateTime.Now:yyyyMMdd_HHmmss}.7z",
            DefaultExt = ".7z"
        };
        if (dlg.ShowDialog() != true) return;

        Procesando = true;
        try
        {
            // The password is handed to the service as is, and the same error handling applies as
            // for the ZIP export.
            MensajeExito = "✔ " + await _exportService.ExportarCsvEn7zAsync(_usuario, dlg.FileName, contrasena);
        }
        catch (Exception ex) { MensajeError = "Error al exportar 7z: " + ex.Message; }
        finally { Procesando = false; }
    }

    [RelayCommand]
    private async Task ImportarCsvAsync()
    {
        MensajeError = string.Empty;
        MensajeExito = string.Empty;

        var dlg = new OpenFileDialog
        {
            Title  = "Importar contraseñas desde CSV",
            Filter = "Archivo CSV (*.csv)|*.csv"
        };
        if (dlg.ShowDialog() != true) return;

        Procesando = true;
        try
        {
            // Same outcome handling as the vault import: errors come from ok and msg, and the
            // event needs importadas above zero.
            var (ok, msg, importadas) = await _exportService.ImportarCsvAsync(_usuario, dlg.FileName);
            if (ok)
            {
                MensajeExito = "✔ " + msg;
                if (importadas > 0) ImportacionCompletada?.Invoke();
            }
            else
                MensajeError = "✖ " + msg;
        }
        catch (Exception ex) { MensajeError = "Error al importar: " + ex.Message; }
        finally { Procesando = false; }
    }

    /// <summary>
    /// Importa usando el mapeo de columnas elegido por el usuario.
    /// </summary>
    public async Task ImportarCsvConMapeoAsync(
        string[] lineas, CsvMapeo mapeo)
    {
        // No file dialog here: the caller supplies the CSV lines already read and the column
        // mapping the user chose.
        MensajeError = string.Empty;
        MensajeExito = string.Empty;
        // Set before the try so the finally block always clears it, even if the service call
        // throws.
        Procesando   = true;
        try
        {
            var (ok, msg, importadas) = await _exportService.ImportarCsvConMapeoAsync(
                _usuario, lineas, mapeo);
            if (ok)
            {
                MensajeExito = "✔ " + msg;
                if (importadas > 0) ImportacionCompletada?.Invoke();
            }
            else
                MensajeError = "✖ " + msg;
        }
        catch (Exception ex)
        { MensajeError = "Error al importar: " + ex.Message; }
        finally
        { Procesando = false; }
    }
}
