/*
 * Lists the user's live entries whose password is weak or is shared with another entry, and writes
 * a one-line summary. The constructor starts the analysis without awaiting it. AnalizarAsync
 * clears Items before refilling, so it can be run again to refresh. Choosing a row raises
 * AbrirEntrada with that row's entry.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using Microsoft.EntityFrameworkCore;

namespace GestorContrasenas.WPF.ViewModels;

public partial class AuditoriaViewModel : ObservableObject
{
    private readonly Usuario _usuario;
    private readonly EncriptacionService _encriptacion;

    [ObservableProperty] private ObservableCollection<AuditoriaItem> items = [];
    [ObservableProperty] private string resumen = string.Empty;

    public event Action<Entrada>? AbrirEntrada;

    public AuditoriaViewModel(Usuario usuario, EncriptacionService encriptacion)
    {
        _usuario = usuario;
        _encriptacion = encriptacion;
        // Not awaited: the constructor returns while Items and Resumen are still empty, and they
        // fill in when the analysis ends.
        _ = AnalizarAsync();
    }

    public async Task AnalizarAsync()
    {
        using var db = new AppDbContext();
        var entradas = await db.Entradas
            .Include(e => e.Categoria)
            .Where(e => e.UsuarioId == _usuario.Id && e.EliminadoEn == null)
            .OrderBy(e => e.Titulo)
            .ToListAsync();

        // Entries that cannot be decrypted or have no password are left out.
        var conContrasena = new List<(Entrada Entrada, string Contrasena)>();
        foreach (var e in entradas)
        {
            // An entry is skipped if it has no stored password, if decryption throws, or if
            // decryption yields an empty string.
            if (string.IsNullOrEmpty(e.ContrasenaCifrada)) continue;
            try
            {
                var pwd = _encriptacion.DescifrarAuto(e.ContrasenaCifrada, e.IV);
                if (!string.IsNullOrEmpty(pwd)) conContrasena.Add((e, pwd));
            }
            catch { }
        }

        // Counts how many analysed entries share each exact plaintext. For example, three entries
        // using the same password map to 3.
        var usos = conContrasena.GroupBy(x => x.Contrasena).ToDictionary(g => g.Key, g => g.Count());

        Items.Clear();
        foreach (var (entrada, pwd) in conContrasena)
        {
            var hallazgos = new List<string>();
            // A score below 3 is a finding, and its label goes into the message in lower case.
            var fuerza = PasswordStrengthService.Evaluar(pwd);
            if (fuerza.Score < 3)
                hallazgos.Add($"Contraseña {fuerza.Etiqueta.ToLower()}");
            // Number of other entries that hold the same password. A count of 3 gives 2 and the
            // text "Reutilizada en 2 entradas más".
            var otras = usos[pwd] - 1;
            if (otras > 0)
                hallazgos.Add(otras == 1 ? "Reutilizada en otra entrada" : $"Reutilizada en {otras} entradas más");
            // Entries without findings are left out, so Items holds only problems, while the
            // summary divides by every decrypted entry.
            if (hallazgos.Count == 0) continue;

            Items.Add(new AuditoriaItem
            {
                Entrada = entrada,
                Titulo = entrada.Titulo,
                CategoriaNombre = entrada.Categoria is { EliminadoEn: null } c ? c.Nombre : string.Empty,
                Detalle = string.Join(" · ", hallazgos)
            });
        }

        // With 10 decrypted entries and 3 flagged, the summary reads "3 de 10 entradas con
        // contraseñas débiles o reutilizadas."
        Resumen = Items.Count == 0
            ? $"Sin problemas en {conContrasena.Count} entradas analizadas."
            : $"{Items.Count} de {conContrasena.Count} entradas con contraseñas débiles o reutilizadas.";
    }

    [RelayCommand]
    private void Abrir(AuditoriaItem? item)
    {
        // A null item, such as when there is no selection, is ignored.
        if (item is not null) AbrirEntrada?.Invoke(item.Entrada);
    }
}
