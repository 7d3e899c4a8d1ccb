/*
 * Hosts the editor for one entry, or a new entry when entrada is null, with
 * EntradaDetalleViewModel as the data context. The code-behind keeps the PasswordBox and the view
 * model's Contrasena in step in both directions. After a save or a delete it awaits the main view
 * model's RefrescarAsync and then CargarDatosAsync before closing.
 */
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.ViewModels;

namespace GestorContrasenas.WPF.Views;

public partial class EntradaDetalleWindow : Window
{
    private readonly EntradaDetalleViewModel _vm;

    public EntradaDetalleWindow(Entrada?     entrada,
                                Usuario      usuario,
                                MainViewModel mainVm)
    {
        InitializeComponent();

        _vm = new EntradaDetalleViewModel(entrada, usuario, App.Encriptacion);
        DataContext = _vm;

        TxtTituloVentana.Text = entrada == null
            ? "Nueva entrada"
            : $"Editar — {entrada.Titulo}";

        Title = entrada == null
            ? "Nueva entrada"
            : $"Editar — {entrada.Titulo}";

        // PasswordBox.Password cannot be bound, so typed text is copied into the view model only
        // while the password is hidden.
        PwdBox.PasswordChanged += (s, e) =>
        {
            if (!_vm.ContrasenaVisible)
                _vm.Contrasena = PwdBox.Password;
        };

        _vm.PropertyChanged += (s, e) =>
        {
            // The inequality check keeps a value that just came from the box from being written
            // back, which would raise PasswordChanged again.
            if (e.PropertyName == nameof(EntradaDetalleViewModel.Contrasena)
                && !_vm.ContrasenaVisible
                && PwdBox.Password != _vm.Contrasena)
                PwdBox.Password = _vm.Contrasena;
        };

        // Fills the box for an existing entry, because the handlers above react only to later
        // changes.
        if (!string.IsNullOrEmpty(_vm.Contrasena) && !_vm.ContrasenaVisible)
            PwdBox.Password = _vm.Contrasena;

        _vm.GuardadoCorrecto += async () =>
        {
            await mainVm.RefrescarAsync();
            await mainVm.CargarDatosAsync();
            Close();
        };

        _vm.EliminadoCorrecto += async () =>
        {
            await mainVm.RefrescarAsync();
            await mainVm.CargarDatosAsync();
            Close();
        };

        // The assignment is marshalled to the UI thread whichever thread sends the message.
        _vm.OnSyncMensaje = msg =>
            Application.Current.Dispatcher.Invoke(() =>
                mainVm.MensajePortapapeles = msg);
    }

    // ── Cancelar ──────────────────────────────────────────
    private void BtnCancelar_Click(object sender, RoutedEventArgs e) => Close();
}
