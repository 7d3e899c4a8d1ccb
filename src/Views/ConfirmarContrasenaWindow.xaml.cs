namespace GestorContrasenas.WPF.Views;

/// <summary>
/// Ventana modal para confirmar operaciones sensibles pidiendo la contraseña maestra.
/// Tras llamar a ShowDialog(), comprobar DialogResult de la misma ventana y leer Contrasena si es true.
/// </summary>
public partial class ConfirmarContrasenaWindow : Window
{
    /// <summary>Contraseña introducida por el usuario. Solo válida tras DialogResult == true.</summary>
    public string? Contrasena { get; private set; }

    public ConfirmarContrasenaWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Focus is set once the content has rendered; earlier, the PasswordBox may not yet accept
    /// keyboard focus.
    /// </summary>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        PbContrasena.Focus();
    }

    // ── Habilitar/deshabilitar el botón según el campo ────────
    private void PbContrasena_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Continue stays disabled while the field is empty; the click handler re-checks in case it
        // is triggered another way.
        BtnContinuar.IsEnabled = !string.IsNullOrEmpty(PbContrasena.Password);
        TxtError.Visibility    = Visibility.Collapsed;
    }

    // ── Confirmar ─────────────────────────────────────────────
    private void BtnContinuar_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(PbContrasena.Password))
        {
            TxtError.Text       = "Introduce tu contraseña maestra.";
            TxtError.Visibility = Visibility.Visible;
            return;
        }

        Contrasena       = PbContrasena.Password;
        // Setting DialogResult on a modal window closes it, so no explicit Close is needed.
        DialogResult     = true;
    }

    // ── Cancelar (clic en el texto como enlace) ───────────────
    private void TxtCancelar_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Cleared so a cancelled dialog never exposes a previously typed password.
        Contrasena   = null;
        DialogResult = false;
    }
}
