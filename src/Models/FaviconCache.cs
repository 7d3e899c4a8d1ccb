/*
 * Stores one downloaded favicon per domain, which AppDbContext keeps unique through an index on
 * Dominio.
 */
namespace GestorContrasenas.WPF.Models;

/// <summary>Caché de favicons descargados.</summary>
public class FaviconCache
{
    public int Id { get; set; }
    public string Dominio { get; set; } = string.Empty;
    public byte[]? Imagen { get; set; }
    public DateTime FechaDescarga { get; set; }
}
