namespace GestorContrasenas.WPF.Models;

/// <summary>
/// Category owned by one user; deleting sets EliminadoEn rather than removing the row.
/// </summary>
public class Categoria
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UsuarioId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public DateTime FechaCreacion { get; set; } = DateTime.UtcNow;
    public DateTime FechaModificacion { get; set; } = DateTime.UtcNow;

    /// <summary>Ícono, opcional.</summary>
    public string? Icono { get; set; }
    /// <summary>Color, opcional.</summary>
    public string? Color { get; set; }
    /// <summary>Posición en la lista.</summary>
    public int Orden { get; set; }

    /// <summary>Borrado lógico: null = activo, fecha = eliminado.</summary>
    public DateTime? EliminadoEn { get; set; }

    // Navegación
    public Usuario Usuario { get; set; } = null!;
    /// <summary>
    /// Entries keep CategoriaId optional, so an entry can have no category.
    /// </summary>
    public ICollection<Entrada> Entradas { get; set; } = new List<Entrada>();
}
