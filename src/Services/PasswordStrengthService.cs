/*
 * Turns a password into a 0–4 strength score from the Zxcvbn library, plus a Spanish label, brush
 * and hex color for display. EsFuerte and BrushSegmento both work from the score that Evaluar
 * returns. All calls share the static brush fields.
 */
using System.Windows.Media;
using global::Zxcvbn;

namespace GestorContrasenas.WPF.Services;

/// <summary>
/// Evalúa la fortaleza de contraseñas usando Zxcvbn-core.
/// Score: 0 (muy débil) → 4 (muy fuerte).
/// </summary>
public static class PasswordStrengthService
{
    public record Resultado(int Score, string Etiqueta, Brush Brush, string ColorHex);

    public static Resultado Evaluar(string? password)
    {
        // A null or empty password skips the library and gets score 0 with an empty label and the
        // inactive color, so it is never labelled "Muy débil".
        if (string.IsNullOrEmpty(password))
            return new Resultado(0, string.Empty, BrushInactivo, "#2A2A3E");

        var resultado = Core.EvaluatePassword(password);

        // Scores 0 and 1 share the red brush. Any score outside 0–4 falls back to score 0.
        return resultado.Score switch
        {
            0 => new Resultado(0, "Muy débil", BrushMuyDebil, "#E74C3C"),
            1 => new Resultado(1, "Débil",     BrushMuyDebil, "#E74C3C"),
            2 => new Resultado(2, "Media",     BrushMedia,    "#F39C12"),
            3 => new Resultado(3, "Fuerte",    BrushFuerte,   "#27AE60"),
            4 => new Resultado(4, "Muy fuerte",BrushMuyFuerte,"#1ABC9C"),
            _ => new Resultado(0, "Muy débil", BrushMuyDebil, "#E74C3C"),
        };
    }

    /// <summary>
    /// Retorna true si la contraseña tiene score 3 (Fuerte) o 4 (Muy fuerte).
    /// </summary>
    public static bool EsFuerte(string? password) =>
        Evaluar(password).Score >= 3;

    /// <summary>
    /// Color de fondo para un segmento de 1-4 según el score actual.
    /// </summary>
    public static Brush BrushSegmento(int score, int segmento) =>
        score < segmento ? BrushInactivo : score switch
        {
            1 => BrushMuyDebil,
            2 => BrushMedia,
            3 => BrushFuerte,
            4 => BrushMuyFuerte,
            _ => BrushInactivo,
        };

    /// <summary>
    /// With score 2, BrushSegmento paints segments 1–2 orange and segments 3–4 with this inactive
    /// brush.
    /// </summary>
    public static readonly Brush BrushInactivo =
        new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x3E));
    public static readonly Brush BrushMuyDebil =
        new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C));
    public static readonly Brush BrushMedia =
        new SolidColorBrush(Color.FromRgb(0xF3, 0x9C, 0x12));
    public static readonly Brush BrushFuerte =
        new SolidColorBrush(Color.FromRgb(0x27, 0xAE, 0x60));
    public static readonly Brush BrushMuyFuerte =
        new SolidColorBrush(Color.FromRgb(0x1A, 0xBC, 0x9C));
}
