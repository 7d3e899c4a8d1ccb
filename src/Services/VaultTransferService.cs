using System.Text.Json;
using System.Text.Json.Serialization;
using Ionic.Zip;
using Microsoft.Data.Sqlite;
using GestorContrasenas.WPF.Models;

namespace GestorContrasenas.WPF.Services;

/// <summary>
/// Holds the exported entries and categories; lists start empty, never null.
/// </summary>
public class VaultPayload
{
    public List<EntradaExport> Entradas { get; set; } = new();
    public List<CategoriaExport> Categorias { get; set; } = new();
}

// Mapeo de columnas CSV a campos de entrada
public class CsvMapeo
{
    /// <summary>
    /// -1 means the column is not mapped; any other value is a zero-based CSV column index.
    /// </summary>
    public int Titulo { get; set; } = -1;
    public int Usuario { get; set; } = -1;
    public int Contrasena { get; set; } = -1;
    public int Url { get; set; } = -1;
    public int Notas { get; set; } = -1;
    public int Carpeta { get; set; } = -1;
    public int Favorito { get; set; } = -1;
}
