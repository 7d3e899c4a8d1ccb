/*
 * Displays the code handed in by the caller and lets the user copy it to the clipboard. Continuar
 * is enabled only while the "saved" checkbox is ticked, and clicking it sets DialogResult to true,
 * so the caller's ShowDialog returns true.
 */
using GestorContrasenas.WPF.Services;

namespace GestorContrasenas.WPF.Views;

public partial class CodigoEmergenciaWindow : Window
{
    private readonly string _codigo;

    public CodigoEmergenciaWindow(string codigo)
    {
        InitializeComponent();
        _codigo           = codigo;
        TxtCodigo.Text    = codigo;
    }

    // ── Copiar al portapapeles ────────────────────────────────
    private void BtnCopiar_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_codigo);
        // The label stays "Copiado" after the first copy; nothing in this window resets it.
        BtnCopiar.Content = "✔  ¡Copiado!";
    }

    // ── Habilitar Continuar solo tras confirmar ───────────────
    private void ChkGuardado_Changed(object sender, RoutedEventArgs e)
        => BtnContinuar.IsEnabled = ChkGuardado.IsChecked == true;

    // ── Continuar ─────────────────────────────────────────────
    private void BtnContinuar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
