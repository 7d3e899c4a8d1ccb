namespace GestorContrasenas.WPF.Models;

/// <summary>
/// Password entry; encrypted fields share the single IV below.
/// </summary>
public class Entrada
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UsuarioId { get; set; }
    /// <summary>
    /// Null means the entry has no category.
    /// </summary>
    public Guid? CategoriaId { get; set; }
    public string Titulo { get; set; } = string.Empty;
    public string ContrasenaCifrada { get; set; } = string.Empty;
    /// <summary>
    /// IV of the legacy CBC format, shared by the entry's encrypted strings; empty when each value
    /// carries its own IV or nonce.
    /// </summary>
    public string IV { get; set; } = string.Empty;
    public string? UsuarioCifrado { get; set; }
    public string? UrlCifrada { get; set; }
    public string? NotasCifradas { get; set; }
    /// <summary>
    /// Plain-text URL, kept separately from UrlCifrada.
    /// </summary>
    public string? Url { get; set; }
    public bool Favorito { get; set; }
    public DateTime? FechaUltimoUso { get; set; }
    public DateTime? FechaExpiracion { get; set; }
    public DateTime FechaCreacion { get; set; } = DateTime.UtcNow;
    public DateTime FechaModificacion { get; set; } = DateTime.UtcNow;

    /// <summary>Borrado lógico: null = activo, fecha = eliminado.</summary>
    public DateTime? EliminadoEn { get; set; }

    // Navegación
    public Usuario Usuario { get; set; } = null!;
    public Categoria? Categoria { get; set; }
    public ICollection<CampoPersonalizado> CamposPersonalizados { get; set; } = new List<CampoPersonalizado>();
}
