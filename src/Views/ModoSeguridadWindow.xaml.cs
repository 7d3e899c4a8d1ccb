/*
 * Shows a dialog that asks which security mode to use, and hands the choice back through
 * ModoElegido and Factor2 once it closes. Built without a current version, it acts as a migration
 * prompt that can be postponed a limited number of times. The postponements are counted in the
 * shared settings and saved on each one. Built with a current version, it switches to a
 * change-mode layout with no postponing. Choosing the reinforced mode first opens
 * SegundaContrasenaWindow and only completes when that dialog returns a second factor.
 */
using System.Windows;
using System.Windows.Input;
using GestorContrasenas.WPF.Services;

namespace GestorContrasenas.WPF.Views;

public partial class ModoSeguridadWindow : Window
{
    private readonly SettingsService _settings;

    // Resultado: 2 = Estándar, 3 = Reforzado
    public int? ModoElegido { get; private set; } = null;
    public string? Factor2 { get; private set; } = null;

    /// <param name="kdfVersionActual">Si se pasa, muestra solo los botones de cambio de modo.</param>
    public ModoSeguridadWindow(SettingsService settings, int? kdfVersionActual = null)
    {
        InitializeComponent();
        _settings = settings;

        // Any non-null version selects the change layout; a version other than 2 or 3 leaves both
        // mode buttons enabled.
        if (kdfVersionActual != null)
        {
            // Modo "Cambiar" — sin opción de posponer
            PanelPosponer.Visibility = Visibility.Collapsed;
            TxtTitulo.Text = "Cambiar modo de seguridad";
            TxtSubtitulo.Text = "Elige el nuevo nivel de protección para tu vault.";

            if (kdfVersionActual == 2)
            {
                BtnEstandar.Content = "✓ Modo actual";
                BtnEstandar.IsEnabled = false;
            }
            else if (kdfVersionActual == 3)
            {
                BtnReforzado.Content = "✓ Modo actual";
                BtnReforzado.IsEnabled = false;
            }
            return;
        }

        // Three postponements are allowed in total: with a stored count of 1, restantes is 2 and
        // the plural message is shown; at a count of 3 or more the panel is hidden.
        int restantes = 3 - _settings.Settings.PosponerMigracionContar;
        if (restantes <= 0)
        {
            PanelPosponer.Visibility = Visibility.Collapsed;
            return;
        }

        TxtPosponerInfo.Text = restantes == 1
            ? "Puedes posponer 1 vez más"
            : $"Puedes posponer {restantes} veces más";
    }

    private void BtnEstandar_Click(object sender, RoutedEventArgs e)
    {
        ModoElegido = 2;
        Factor2 = null;
        DialogResult = true;
    }

    private void BtnReforzado_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SegundaContrasenaWindow { Owner = this };
        // If the second dialog is cancelled or returns no factor, this window stays open with no
        // result set.
        if (dialog.ShowDialog() == true && dialog.Factor2 != null)
        {
            ModoElegido = 3;
            Factor2 = dialog.Factor2;
            DialogResult = true;
        }
    }

    private void TxtPosponer_Click(object sender, MouseButtonEventArgs e)
    {
        // The count is incremented and saved before closing, so the next prompt shows one fewer
        // remaining postponement.
        _settings.Settings.PosponerMigracionContar++;
        _settings.Guardar();
        ModoElegido = null;
        DialogResult = false;
        Close();
    }
}
