/*
 * Hosts the master password change. The button passes the three PasswordBox values to the view
 * model's command as an array ordered current, new, confirmation. A new emergency code is shown in
 * a modal window, and a successful change closes this window.
 */
using System.Windows;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.ViewModels;

namespace GestorContrasenas.WPF.Views;

public partial class CambioContrasenaWindow : Window
{
    private readonly CambioContrasenaViewModel _vm;

    public CambioContrasenaWindow(Usuario usuario)
    {
        InitializeComponent();
        _vm = new CambioContrasenaViewModel(usuario, App.Encriptacion);
        DataContext = _vm;

        _vm.NuevoCodigoEmergencia += (codigo) =>
        {
            var win = new CodigoEmergenciaWindow(codigo) { Owner = this };
            win.ShowDialog();
        };
        _vm.CambioCorrecto += () => BtnCancelar_Click(this, new RoutedEventArgs());
    }

    private void BtnCambiar_Click(object sender, RoutedEventArgs e)
        => _vm.CambiarCommand.Execute(new[] { PwdActual.Password, PwdNueva.Password, PwdConfirmar.Password });

    private void BtnCancelar_Click(object sender, RoutedEventArgs e) => Close();
}
