/*
 * Drives vault and CSV export and import for one user through ExportViewModel. Password fields are
 * read and checked here, then passed as command parameters. Any failed check goes to MostrarError
 * and returns before a command runs. CSV import opens a file dialog and then a column-mapping
 * dialog before handing the rows and the mapping to the view model.
 */
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.ViewModels;

namespace GestorContrasenas.WPF.Views;

public partial class ExportWindow : Window
{
    private readonly ExportViewModel _vm;

    public ExportWindow(Usuario usuario, MainViewModel mainVm)
    {
        InitializeComponent();

        _vm = new ExportViewModel(usuario);
        DataContext = _vm;

        // After an import only the main data is reloaded; this window stays open.
        _vm.ImportacionCompletada += async () =>
        {
            await mainVm.CargarDatosAsync();
        };

        _vm.ExportacionCompletada += async () =>
        {
            // After an export it waits 1.8 seconds and then closes on the UI thread.
            await Task.Delay(1800);
            Dispatcher.Invoke(Close);
        };
    }

    private void BtnExportar_Click(object sender, RoutedEventArgs e)
    {
        var pwd        = PwdExportar.Password;
        var pwdConfirm = PwdExportarConfirmar.Password;

        if (string.IsNullOrEmpty(pwd))
        {
            _vm.MostrarError("Introduce una contraseña para el vault.");
            return;
        }
        // The checks run in order (empty, length, match), so a five-character password stops at
        // the length check even when the confirmation matches.
        if (pwd.Length < 6)
        {
            _vm.MostrarError("La contraseña debe tener al menos 6 caracteres.");
            return;
        }
        if (pwd != pwdConfirm)
        {
            _vm.MostrarError("Las contraseñas no coinciden.");
            return;
        }

        _vm.ExportarCommand.Execute(pwd);
    }

    private void BtnImportar_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(PwdImportar.Password))
        {
            _vm.MostrarError("Introduce la contraseña del fichero .vault.");
            return;
        }
        _vm.ImportarCommand.Execute(PwdImportar.Password);
    }

    private void BtnExportarCsv_Click(object sender, RoutedEventArgs e)
    {
        // Any answer but Yes, including closing the box, cancels the plain-text export.
        if (MessageBox.Show(
            "El fichero CSV contendrá todas tus contraseñas en texto plano.\n\n" +
            "Úsalo solo para migrar a otra herramienta y bórralo inmediatamente después.\n\n" +
            "¿Continuar?",
            "Advertencia de seguridad",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        _vm.ExportarCsvCommand.Execute(null);
    }

    private void BtnExportarCsvZip_Click(object sender, RoutedEventArgs e)
    {
        var pwd = PwdZip7z.Password;
        if (string.IsNullOrEmpty(pwd))
        {
            _vm.MostrarError("Introduce una contraseña para el fichero ZIP.");
            return;
        }
        // ZIP and 7z share PwdZip7z and a four-character minimum, which is lower than the six
        // characters required for vault export.
        if (pwd.Length < 4)
        {
            _vm.MostrarError("La contraseña del ZIP debe tener al menos 4 caracteres.");
            return;
        }
        _vm.ExportarCsvZipCommand.Execute(pwd);
    }

    private void BtnExportarCsv7z_Click(object sender, RoutedEventArgs e)
    {
        var pwd = PwdZip7z.Password;
        if (string.IsNullOrEmpty(pwd))
        {
            _vm.MostrarError("Introduce una contraseña para el fichero 7z.");
            return;
        }
        if (pwd.Length < 4)
        {
            _vm.MostrarError("La contraseña del 7z debe tener al menos 4 caracteres.");
            return;
        }
        _vm.ExportarCsv7zCommand.Execute(pwd);
    }

    private async void BtnImportarCsv_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "Importar contraseñas desde CSV",
            Filter = "Archivo CSV (*.csv)|*.csv|Todos los archivos (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true) return;

        // A non-empty error from reading the headers stops the import before the mapping dialog
        // opens.
        var (headers, lineas, error) = Services.ExportService.LeerCabeceras(dialog.FileName);
        if (!string.IsNullOrEmpty(error)) { _vm.MostrarError(error); return; }

        // The detected mapping pre-selects the combo boxes, and lineas.Length is shown as the row
        // count.
        var autoDetectado = Services.ExportService.DetectarMapeo(headers);
        var ventana = new ImportarCsvMapeoWindow(headers, lineas.Length, autoDetectado)
        {
            Owner = this,
        };

        // Cancelling or closing the mapping dialog leaves DialogResult not true, so nothing is
        // imported.
        if (ventana.ShowDialog() != true || ventana.Resultado == null) return;
        await _vm.ImportarCsvConMapeoAsync(lineas, ventana.Resultado);
    }
}
