/*
 * Hosts the trash view: a PapeleraViewModel built from the given user and the shared App.Sync
 * service supplies all the content, and the close button only closes the window.
 */
using Microsoft.EntityFrameworkCore;
using System.Windows;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.ViewModels;

namespace GestorContrasenas.WPF.Views;

public partial class PapeleraWindow : Window
{
    public PapeleraWindow(Usuario usuario)
    {
        InitializeComponent();
        DataContext = new PapeleraViewModel(usuario, App.Sync);
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
}
