/*
 * Modal dialog that confirms an email address: the user types the six-digit code sent to it,
 * SyncService.VerificarEmailAsync checks it, and on success Verificado and DialogResult are set so
 * the window closes. A resend link asks SyncService for a fresh code. TxtError shows both errors
 * and the resend notice, so every write to it sets its colour.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GestorContrasenas.WPF.Services;

namespace GestorContrasenas.WPF.Views;

public partial class VerificarEmailWindow : Window
{
    private readonly string        _email;
    private readonly SyncService   _sync;

    public bool Verificado { get; private set; }

    public VerificarEmailWindow(string email, SyncService sync)
    {
        InitializeComponent();
        _email  = email;
        _sync   = sync;
        TxtInfo.Text = $"Hemos enviado un código de 6 dígitos a:\n{email}";
        TxtCodigo.Focus();
    }

    private async void BtnVerificar_Click(object sender, RoutedEventArgs e)
    {
        var codigo = TxtCodigo.Text.Trim();
        // Format check before any service call, so "12345" or "12a456" fail here; char.IsDigit
        // also accepts non-ASCII decimal digits.
        if (codigo.Length != 6 || !codigo.All(char.IsDigit))
        {
            MostrarError("Introduce el código de 6 dígitos.");
            return;
        }

        // Kept off during the await to block overlapping checks, and turned back on only on
        // failure, since success closes the dialog.
        BtnVerificar.IsEnabled = false;
        TxtError.Visibility    = Visibility.Collapsed;

        var ok = await _sync.VerificarEmailAsync(_email, codigo);

        if (ok)
        {
            Verificado   = true;
            DialogResult = true;
        }
        else
        {
            MostrarError("Código incorrecto o expirado. Inténtalo de nuevo.");
            BtnVerificar.IsEnabled = true;
        }
    }

    private async void TxtReenviar_Click(object sender, MouseButtonEventArgs e)
    {
        TxtReenviar.IsEnabled = false;
        await _sync.ReenviarCodigoAsync(_email);
        TxtError.Foreground   = System.Windows.Media.Brushes.LightGreen;
        TxtError.Text         = "Código reenviado. Revisa tu correo.";
        TxtError.Visibility   = Visibility.Visible;
        TxtReenviar.IsEnabled = true;
    }

    private void MostrarError(string mensaje)
    {
        TxtError.Foreground = System.Windows.Media.Brushes.Tomato;
        TxtError.Text       = mensaje;
        TxtError.Visibility = Visibility.Visible;
    }
}
