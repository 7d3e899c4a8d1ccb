/*
 * Edits the user's categories as an in-memory list of CategoriaEditable rows and writes all
 * changes in one save. The save inserts new rows, updates changed rows and soft-deletes removed
 * ones, using each row's position in the list as its Orden, and then runs a sync. Loading starts
 * from the constructor without being awaited. Removed rows that were already saved are tracked in
 * _eliminadas, because the save only walks the rows still in the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using Microsoft.EntityFrameworkCore;

namespace GestorContrasenas.WPF.ViewModels;

/// <summary>
/// One row of the categories editor; Id is null for a category not saved yet.
/// </summary>
public partial class CategoriaEditable : ObservableObject
{
    [ObservableProperty] private string nombre = string.Empty;
    [ObservableProperty] private string? color;

    /// <summary>
    /// Set only from a loaded category. A null Id makes GuardarAsync insert the row as a new
    /// category.
    /// </summary>
    public Guid? Id { get; init; }
}

public partial class CategoriasViewModel : ObservableObject
{
    private readonly Usuario _usuario;
    private readonly SyncService _sync;
    // Existing categories removed from the list, soft-deleted on save.
    private readonly List<Guid> _eliminadas = [];

    /// <summary>
    /// Colours cycled through by Agregar for new rows.
    /// </summary>
    public static readonly string[] Paleta =
    [
        "#E74C3C", "#E67E22", "#F1C40F", "#2ECC71", "#27AE60", "#1ABC9C",
        "#3498DB", "#2980B9", "#9B59B6", "#8E44AD", "#E91E63", "#95A5A6"
    ];

    [ObservableProperty] private ObservableCollection<CategoriaEditable> categorias = [];
    [ObservableProperty] private string mensajeError = string.Empty;

    public event Action? GuardadoExitoso;

    public CategoriasViewModel(Usuario usuario, SyncService sync)
    {
        _usuario = usuario;
        _sync = sync;
        // Not awaited, so the list starts empty and fills when the query ends.
        _ = CargarAsync();
    }

    private async Task CargarAsync()
    {
        using var db = new AppDbContext();
        var cats = await db.Categorias
            .Where(c => c.UsuarioId == _usuario.Id && c.EliminadoEn == null)
            .OrderBy(c => c.Orden)
            .ToListAsync();

        Categorias.Clear();
        foreach (var c in cats)
            Categorias.Add(new CategoriaEditable { Id = c.Id, Nombre = c.Nombre, Color = c.Color });
    }

    [RelayCommand]
    private void Agregar() =>
        Categorias.Add(new CategoriaEditable { Color = Paleta[Categorias.Count % Paleta.Length] });

    [RelayCommand]
    private void Eliminar(CategoriaEditable? fila)
    {
        if (fila is null) return;
        Categorias.Remove(fila);
        // Only saved categories need a soft delete. An unsaved row simply disappears.
        if (fila.Id is Guid id) _eliminadas.Add(id);
    }

    [RelayCommand]
    private async Task GuardarAsync()
    {
        MensajeError = string.Empty;

        if (Categorias.Any(c => string.IsNullOrWhiteSpace(c.Nombre)))
        {
            MensajeError = "Todas las categorías deben tener nombre.";
            return;
        }
        // Names are compared trimmed and ignoring case, so "Trabajo" and " trabajo" count as
        // duplicates.
        if (Categorias.GroupBy(c => c.Nombre.Trim(), StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
        {
            MensajeError = "Hay categorías con el mismo nombre.";
            return;
        }

        using var db = new AppDbContext();
        var ahora = DateTime.UtcNow;

        // Orden is the row's index. Removing a row shifts every later row down one, so those rows
        // also count as changed.
        for (int i = 0; i < Categorias.Count; i++)
        {
            var fila = Categorias[i];
            var nombre = fila.Nombre.Trim();
            if (fila.Id is null)
            {
                db.Categorias.Add(new Categoria
                {
                    UsuarioId = _usuario.Id,
                    Nombre = nombre,
                    Color = fila.Color,
                    Orden = i,
                    FechaCreacion = ahora,
                    FechaModificacion = ahora
                });
                continue;
            }

            var cat = await db.Categorias.FindAsync(fila.Id.Value);
            // A category no longer in the database is skipped.
            if (cat is null) continue;
            // FechaModificacion moves only when name, colour or order changed, so untouched rows
            // keep their date.
            if (cat.Nombre != nombre || cat.Color != fila.Color || cat.Orden != i)
            {
                cat.Nombre = nombre;
                cat.Color = fila.Color;
                cat.Orden = i;
                cat.FechaModificacion = ahora;
            }
        }

        foreach (var id in _eliminadas)
        {
            var cat = await db.Categorias.FindAsync(id);
            if (cat is null) continue;
            cat.EliminadoEn = ahora;
            cat.FechaModificacion = ahora;
        }

        // Inserts, updates and soft deletes all go in a single SaveChanges.
        await db.SaveChangesAsync();

        // A failed sync leaves the local save in place; the next sync uploads it.
        await _sync.SincronizarAsync(_usuario, App.Encriptacion);
        // Raised after the sync whatever the sync returned.
        GuardadoExitoso?.Invoke();
    }
}
