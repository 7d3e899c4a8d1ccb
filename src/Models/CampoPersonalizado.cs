namespace GestorContrasenas.WPF.Models;

/// <summary>
/// Custom field of an entry; the value is stored encrypted alongside its own IV.
/// </summary>
public class CampoPersonalizado
{
    /// <summary>
    /// Id is generated client-side, so a new object already has its key before saving.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid EntradaId { get; set; }

    /// <summary>Nombre del campo.</summary>
    public string NombreCampo { get; set; } = string.Empty;
    /// <summary>Valor cifrado.</summary>
    public string ValorCifrado { get; set; } = string.Empty;
    /// <summary>
    /// IV belongs to ValorCifrado; both must be replaced together when the value changes.
    /// </summary>
    public string IV { get; set; } = string.Empty;

    /// <summary>Si es true la UI mostrará el valor enmascarado (como un password).</summary>
    public bool EsSecreto { get; set; } = true;

    /// <summary>Posición en la lista.</summary>
    public int Orden { get; set; }

    /// <summary>Fecha de última modificación del campo.</summary>
    public DateTime FechaModificacion { get; set; } = DateTime.UtcNow;

    /// <summary>Borrado lógico: null = activo.</summary>
    public DateTime? EliminadoEn { get; set; }

    // Navegación
    public Entrada Entrada { get; set; } = null!;
}
