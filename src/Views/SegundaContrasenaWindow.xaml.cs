/*
 * Asks for a second-factor password twice, shows its strength as it is typed, and returns it only
 * when both entries match and the strength checks pass. Both password boxes funnel into
 * ActualizarFortaleza, which sets the four strength segments and the label and decides whether
 * Continuar is enabled. The click handler checks again before setting Factor2 and a true result.
 * ModoSeguridadWindow accepts the reinforced mode only when this dialog returns true with a
 * non-null Factor2.
 */
using System.Windows;
using System.Windows.Input;
using GestorContrasenas.WPF.Services;

namespace GestorContrasenas.WPF.Views;

public partial class SegundaContrasenaWindow : Window
{
    /// <summary>La contraseña del segundo factor. Null si el usuario canceló.</summary>
    public string? Factor2 { get; private set; } = null;

    public SegundaContrasenaWindow()
    {
        InitializeComponent();
    }

    private void PbFactor2_PasswordChanged(object sender, RoutedEventArgs e)
        => ActualizarFortaleza();

    private void PbFactor2Confirmar_PasswordChanged(object sender, RoutedEventArgs e)
        => ActualizarFortaleza();

    /// <summary>
    /// Strength is scored from the first box only; the confirmation box affects only the match
    /// test.
    /// </summary>
    private void ActualizarFortaleza()
    {
        string factor2 = PbFactor2.Password;
        var resultado = PasswordStrengthService.Evaluar(factor2);

        // Each segment gets its brush from the score and from its own position, 1 to 4.
        Seg1.Background = PasswordStrengthService.BrushSegmento(resultado.Score, 1);
        Seg2.Background = PasswordStrengthService.BrushSegmento(resultado.Score, 2);
        Seg3.Background = PasswordStrengthService.BrushSegmento(resultado.Score, 3);
        Seg4.Background = PasswordStrengthService.BrushSegmento(resultado.Score, 4);

        if (string.IsNullOrEmpty(factor2))
        {
            TxtFortaleza.Visibility = Visibility.Collapsed;
        }
        else
        {
            TxtFortaleza.Text = resultado.Etiqueta;
            TxtFortaleza.Foreground = resultado.Brush;
            TxtFortaleza.Visibility = Visibility.Visible;
        }

        string confirmar = PbFactor2Confirmar.Password;
        // An empty first box never counts as matching, so two empty boxes keep the button
        // disabled.
        bool coinciden = (factor2 == confirmar) && !string.IsNullOrEmpty(factor2);
        bool suficiente = resultado.Score >= 3;

        // Any earlier error message is hidden on every keystroke in either box.
        TxtError.Visibility = Visibility.Collapsed;
        BtnContinuar.IsEnabled = suficiente && coinciden;
    }

    private void BtnContinuar_Click(object sender, RoutedEventArgs e)
    {
        string factor2 = PbFactor2.Password;
        string confirmar = PbFactor2Confirmar.Password;

        if (factor2 != confirmar)
        {
            TxtError.Text = "Las contraseñas no coinciden.";
            TxtError.Visibility = Visibility.Visible;
            return;
        }

        // EsFuerte is a separate check from the Score >= 3 rule that enables the button, so a
        // password has to satisfy both before it is returned.
        if (!PasswordStrengthService.EsFuerte(factor2))
        {
            TxtError.Text = "La contraseña no es suficientemente fuerte.";
            TxtError.Visibility = Visibility.Visible;
            return;
        }

        Factor2 = factor2;
        DialogResult = true;
    }

    private void TxtCancelar_Click(object sender, MouseButtonEventArgs e)
    {
        // ModoSeguridadWindow treats this as no choice and stays open.
        Factor2 = null;
        DialogResult = false;
    }
}
