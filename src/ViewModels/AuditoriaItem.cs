/*
 * Plain data holder pairing an Entrada, which callers must set, with display strings for title,
 * category name and detail.
 */
using GestorContrasenas.WPF.Models;

namespace GestorContrasenas.WPF.ViewModels;

public class AuditoriaItem
{
    public Entrada Entrada { get; set; } = null!;
    public string Titulo { get; set; } = string.Empty;
    public string CategoriaNombre { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
}
