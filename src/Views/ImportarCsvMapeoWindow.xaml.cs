using GestorContrasenas.WPF.Services;

namespace GestorContrasenas.WPF.Views;

public class ColumnaOpcion
{
    /// <summary>
    /// Indice -1 stands for the "(ninguno)" choice, meaning no column is mapped.
    /// </summary>
    public int    Indice { get; init; }
    public string Nombre { get; init; } = string.Empty;
    public override string ToString() => Indice == -1 ? "(ninguno)" : Nombre;
}
