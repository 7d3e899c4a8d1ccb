/*
 * Lists the current user's soft-deleted entries (those with EliminadoEn set), newest deletion
 * first, and restores one by clearing that date. Each operation opens its own AppDbContext. The
 * list fills in the background after the constructor returns. A restore saves locally first, then
 * removes the row from the bound collection, then starts an upload that is not awaited.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using Microsoft.EntityFrameworkCore;

namespace GestorContrasenas.WPF.ViewModels;

public partial class PapeleraViewModel : ObservableObject
{
    private readonly Usuario _usuario;
    private readonly SyncService _sync;

    [ObservableProperty] private ObservableCollection<Entrada> entradas = [];

    public PapeleraViewModel(Usuario usuario, SyncService sync)
    {
        _usuario = usuario;
        _sync = sync;
        // Not awaited, so Entradas starts empty and fills when the query ends.
        _ = CargarAsync();
    }

    private async Task CargarAsync()
    {
        using var db = new AppDbContext();
        var eliminadas = await db.Entradas
            .Where(e => e.UsuarioId == _usuario.Id && e.EliminadoEn != null)
            .OrderByDescending(e => e.EliminadoEn)
            .ToListAsync();

        Entradas.Clear();
        foreach (var e in eliminadas) Entradas.Add(e);
    }

    [RelayCommand]
    private async Task RestaurarAsync(Entrada? entrada)
    {
        if (entrada is null) return;

        using var db = new AppDbContext();
        var guardada = await db.Entradas.FindAsync(entrada.Id);
        if (guardada is null) return;

        guardada.EliminadoEn = null;
        // A fresh modification time marks the restored row as changed after its deletion.
        guardada.FechaModificacion = DateTime.UtcNow;
        await db.SaveChangesAsync();

        // Removes the view's own instance; guardada is a separate object tracked by another
        // context.
        Entradas.Remove(entrada);
        // Without a connection the restore goes up with the next full sync.
        _ = _sync.SubirEntradaAsync(guardada);
    }
}
