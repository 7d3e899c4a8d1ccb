/*
 * Shows an update notice that names the newer remote version beside the installed one, and lets
 * the user either dismiss it or open the download link. The urgent flag selects a security wording
 * and a different accent colour for the title and the download button. It also hides the dismiss
 * button, so downloading is the only button left.
 */
using System.Diagnostics;
using System.Windows;

namespace GestorContrasenas.WPF.Views;

public partial class NuevaVersionWindow : Window
{
    private readonly string _url;

    public NuevaVersionWindow(string versionRemota, string versionLocal, string url, bool urgente)
    {
        InitializeComponent();
        _url = url;

        if (urgente)
        {
            TxtTitulo.Text = "⚠  Actualización de seguridad";
            TxtTitulo.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(230, 126, 34));
            TxtDescripcion.Text =
                $"Mirolor {versionRemota} incluye cambios de seguridad importantes.\n" +
                "Se recomienda instalarla lo antes posible.";
            BtnDescartar.Visibility = Visibility.Collapsed;
            BtnDescargar.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(230, 126, 34));
        }
        else
        {
            TxtTitulo.Text = "🔔  Nueva versión disponible";
            TxtTitulo.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(74, 144, 217));
            TxtDescripcion.Text = $"Mirolor {versionRemota} ya está disponible.";
            BtnDescargar.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(74, 144, 217));
        }

        TxtVersionActual.Text = $"Versión instalada: {versionLocal}";
    }

    /// <summary>
    /// True here means dismissed, while the download handler sets false; assigning either value
    /// closes the dialog.
    /// </summary>
    private void BtnDescartar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void BtnDescargar_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute makes the operating system open the URL with its default handler; the
        // dialog then closes with false.
        Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true });
        DialogResult = false;
    }
}
