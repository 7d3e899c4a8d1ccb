/*
 * Data shapes for moving a vault in and out of the app: a payload of entries and categories, a
 * container that holds that payload encrypted, and a map from CSV columns to entry fields.
 * EntradaExport.CategoriaId refers to a CategoriaExport.Id within the same payload, or is null.
 * The classes only hold data and contain no logic.
 */
namespace GestorContrasenas.WPF.Services;

public class VaultPayload
{
    public List<EntradaExport> Entradas { get; set; } = new();
    public List<CategoriaExport> Categorias { get; set; } = new();
}

// Mapeo de columnas CSV a campos de entrada
public class CsvMapeo
{
    /// <summary>
    /// Each property is a zero-based column index; -1 means the field is not mapped, since no CSV
    /// column has that index.
    /// </summary>
    public int Titulo { get; set; } = -1;
    public int Usuario { get; set; } = -1;
    public int Contrasena { get; set; } = -1;
    public int Url { get; set; } = -1;
    public int Notas { get; set; } = -1;
    public int Carpeta { get; set; } = -1;
    public int Favorito { get; set; } = -1;
}

/// <summary>
/// Encrypted .vault file: the payload JSON under AES-256-GCM with a key from the export password.
/// </summary>
public class VaultFile
{
    public int Version { get; set; } = 1;
    public DateTime FechaExportacion { get; set; }
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// Salt, Nonce and Tag are strings beside Datos, so the file carries what is needed to derive
    /// the key and check the ciphertext.
    /// </summary>
    public string Salt { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    public string Tag { get; set; } = string.Empty;
    public string Datos { get; set; } = string.Empty;
}

public class EntradaExport
{
    public Guid Id { get; set; }
    /// <summary>
    /// Null leaves the entry without a category.
    /// </summary>
    public Guid? CategoriaId { get; set; }
    public string Titulo { get; set; } = string.Empty;
    public string Usuario { get; set; } = string.Empty;
    public string Contrasena { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Notas { get; set; } = string.Empty;
    public bool Favorito { get; set; }
    public DateTime? FechaExpiracion { get; set; }
    public DateTime FechaModificacion { get; set; }
}

public class CategoriaExport
{
    public Guid Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Color { get; set; }
    /// <summary>
    /// Gives the order in which categories are listed.
    /// </summary>
    public int Orden { get; set; }
}
