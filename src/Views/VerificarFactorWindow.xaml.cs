/*
 * Modal dialog that checks a second password against a stored key verifier: the first password,
 * this factor and the salt go to KdfService to derive a master key, then a data key, which is
 * validated against the verifier. On a match the factor is exposed through Factor2Resultado and
 * DialogResult becomes true. Cancelling leaves Factor2Resultado null and sets DialogResult to
 * false.
 */
using System;
using System.Windows;
using GestorContrasenas.WPF.Services;

namespace GestorContrasenas.WPF.Views;

public partial class VerificarFactorWindow : Window
{
    private readonly string _contrasena;
    private readonly string _saltBase64;
    private readonly string _keyVerifier;

    public string? Factor2Resultado { get; private set; }

    public VerificarFactorWindow(string contrasena, string saltBase64, string keyVerifier)
    {
        InitializeComponent();
        _contrasena = contrasena;
        _saltBase64 = saltBase64;
        _keyVerifier = keyVerifier;
    }

    private async void BtnDesbloquear_Click(object sender, RoutedEventArgs e)
    {
        var factor2 = PbFactor2.Password;
        if (string.IsNullOrEmpty(factor2))
        {
            MostrarError("Introduce la segunda contraseña.");
            return;
        }

        BtnDesbloquear.IsEnabled = false;
        TxtError.Visibility = Visibility.Collapsed;
        ProgCargando.Visibility = Visibility.Visible;

        try
        {
            // Derivation runs on a pool thread so the window stays responsive, and the await
            // returns to the UI thread before any control is touched.
            var valido = await Task.Run(() =>
            {
                var masterKey = KdfService.DerivarMasterKey(_contrasena, factor2, _saltBase64, 3);
                var dataKey = KdfService.DerivarDataKey(masterKey);
                return KdfService.ValidarKeyVerifier(dataKey, _keyVerifier);
            });

            if (valido)
            {
                Factor2Resultado = factor2;
                DialogResult = true;
                // Returning here skips re-enabling the button, and the finally block still hides
                // the progress bar.
                return;
            }

            MostrarError("Segunda contraseña incorrecta.");
            BtnDesbloquear.IsEnabled = true;
        }
        catch
        {
            MostrarError("Error al verificar la contraseña.");
            BtnDesbloquear.IsEnabled = true;
        }
        finally
        {
            ProgCargando.Visibility = Visibility.Collapsed;
        }
    }

    private void TxtCancelar_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        Factor2Resultado = null;
        DialogResult = false;
    }

    private void MostrarError(string mensaje)
    {
        TxtError.Text = mensaje;
        TxtError.Visibility = Visibility.Visible;
    }
}
