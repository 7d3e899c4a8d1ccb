/*
 * Shows the password audit. Opening an entry from the results shows the detail dialog with the
 * main view model, then reruns the analysis so the results reflect any edits.
 */
using System.Windows;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.ViewModels;

namespace GestorContrasenas.WPF.Views;

public partial class AuditoriaWindow : Window
{
    private readonly AuditoriaViewModel _vm;

    public AuditoriaWindow(Usuario usuario, MainViewModel mainVm)
    {
        InitializeComponent();
        _vm = new AuditoriaViewModel(usuario, App.Encriptacion);
        DataContext = _vm;

        _vm.AbrirEntrada += async (entrada) =>
        {
            var win = new EntradaDetalleWindow(entrada, usuario, mainVm) { Owner = this };
            win.ShowDialog();
            await _vm.AnalizarAsync();
        };
    }
}
