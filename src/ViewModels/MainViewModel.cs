/*
 * Backs the main vault window. It loads live categories and entries, decrypts username and URL
 * into EntradaResumen rows kept in _todas, and shows in Entradas the rows matching the category
 * and search filters. Icons load after the rows appear, with one lookup per domain kept for the
 * life of the view model. Copy commands put text on the clipboard and clear it after 30 seconds if
 * it is unchanged. Syncing reloads the data. Logging out clears keys and raises SolicitarLogout.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using Microsoft.EntityFrameworkCore;

namespace GestorContrasenas.WPF.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly Usuario _usuario;
    private readonly EncriptacionService _encriptacion;
    /// <summary>
    /// Each copy replaces this source, cancelling the previous copy's 30-second timer.
    /// </summary>
    private CancellationTokenSource? _ctsPortapapeles;
    private List<EntradaResumen> _todas = [];
    // Icon lookups by domain, shared by every reload of the list.
    private readonly Dictionary<string, Task<BitmapImage?>> _iconos = [];

    // First item of the category filter; it shows every entry.
    private static readonly Categoria Todas = new() { Id = Guid.Empty, Nombre = "Todas" };

    [ObservableProperty] private ObservableCollection<EntradaResumen> entradas = [];
    [ObservableProperty] private ObservableCollection<Categoria> categorias = [];
    [ObservableProperty] private Categoria? categoriaFiltro;
    [ObservableProperty] private string textoBusqueda = string.Empty;
    [ObservableProperty] private EntradaResumen? entradaSeleccionada;
    [ObservableProperty] private string mensajePortapapeles = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModoSeguridad))]
    private int kdfVersionActual;

    /// <summary>
    /// Any version other than 1 or 2, including 3, shows "Modo reforzado".
    /// </summary>
    public string ModoSeguridad => KdfVersionActual switch
    {
        1 => "Modo heredado",
        2 => "Modo estándar",
        _ => "Modo reforzado"
    };

    public event Action? SolicitarLogout;
    /// <summary>Null opens the window for a new entry.</summary>
    public event Action<Entrada?>? AbrirDetalle;

    public MainViewModel(Usuario usuario, EncriptacionService encriptacion)
    {
        _usuario = usuario;
        _encriptacion = encriptacion;
        KdfVersionActual = usuario.KdfVersion;
        // Not awaited: the window opens while data loads.
        _ = InicializarAsync();
    }

    private async Task InicializarAsync()
    {
        await CargarDatosAsync();
        // A v1 vault is migrated from LoginWindow first, which then starts the sync.
        if (_usuario.KdfVersion >= 2)
            await SincronizarCommand.ExecuteAsync(null);
    }

    public async Task CargarDatosAsync()
    {
        // The filter is remembered by Id because the reload creates new category objects. A
        // deleted category, or no filter at all, falls back to Todas.
        var filtroId = CategoriaFiltro?.Id;
        using (var db = new AppDbContext())
        {
            var cats = await db.Categorias
                .Where(c => c.UsuarioId == _usuario.Id && c.EliminadoEn == null)
                .OrderBy(c => c.Orden)
                .ToListAsync();
            Categorias.Clear();
            Categorias.Add(Todas);
            foreach (var c in cats) Categorias.Add(c);
        }
        // Setting the filter runs AplicarFiltro through OnCategoriaFiltroChanged. RefrescarAsync
        // then filters again on the fresh rows.
        CategoriaFiltro = Categorias.FirstOrDefault(c => c.Id == filtroId) ?? Todas;
        await RefrescarAsync();
    }

    public async Task RefrescarAsync()
    {
        using var db = new AppDbContext();
        var lista = await db.Entradas
            .Include(e => e.Categoria)
            .Where(e => e.UsuarioId == _usuario.Id && e.EliminadoEn == null)
            .OrderBy(e => e.Titulo)
            .ToListAsync();

        _todas = lista.Select(e => new EntradaResumen
        {
            Entrada = e,
            Titulo = e.Titulo,
            Usuario = Descifrar(e.UsuarioCifrado, e.IV),
            // As EntradaDetalleViewModel reads it: UrlCifrada when present, else the plain Url.
            Url = Descifrar(e.UrlCifrada, e.IV) is { Length: > 0 } url ? url : e.Url ?? string.Empty,
            CategoriaNombre = e.Categoria is { EliminadoEn: null } c ? c.Nombre : string.Empty,
            Favorito = e.Favorito
        }).ToList();
        AplicarFiltro();
        // Not awaited, so rows appear first and icons arrive one by one.
        _ = CargarIconosAsync(_todas);
    }

    private string Descifrar(string? cifrado, string iv)
    {
        // A missing value, or one that fails to decrypt, is shown as empty rather than throwing.
        if (string.IsNullOrEmpty(cifrado)) return string.Empty;
        try { return _encriptacion.DescifrarAuto(cifrado, iv); }
        catch { return string.Empty; }
    }

    // One domain at a time, and each only once, so two lookups never both write its cache row.
    private async Task CargarIconosAsync(List<EntradaResumen> filas)
    {
        foreach (var fila in filas)
        {
            var dominio = FaviconService.ExtraerDominio(fila.Url);
            if (dominio is null) continue;
            // Two entries on the same domain share one task. The second simply awaits the lookup
            // already started.
            if (!_iconos.TryGetValue(dominio, out var tarea))
                _iconos[dominio] = tarea = App.Favicon.ObtenerFaviconAsync(fila.Url);
            // A failed lookup leaves that row without an icon and moves on.
            try { fila.Icono = await tarea; }
            catch { }
        }
    }

    partial void OnTextoBusquedaChanged(string value) => AplicarFiltro();
    partial void OnCategoriaFiltroChanged(Categoria? value) => AplicarFiltro();

    private void AplicarFiltro()
    {
        var texto = TextoBusqueda.Trim();
        var cat = CategoriaFiltro is { } c && c != Todas ? c : null;
        // Entradas is replaced with a new collection on each call. The text matches title or URL,
        // ignoring case, but not the username.
        Entradas = new ObservableCollection<EntradaResumen>(_todas.Where(e =>
            (cat is null || e.Entrada.CategoriaId == cat.Id) &&
            (texto.Length == 0
             || e.Titulo.Contains(texto, StringComparison.OrdinalIgnoreCase)
             || e.Url.Contains(texto, StringComparison.OrdinalIgnoreCase))));
    }

    // ── Comandos ──────────────────────────────────────
    [RelayCommand]
    private void NuevaEntrada() => AbrirDetalle?.Invoke(null);

    [RelayCommand]
    private void AbrirEntrada()
    {
        if (EntradaSeleccionada is not null)
            AbrirDetalle?.Invoke(EntradaSeleccionada.Entrada);
    }

    [RelayCommand]
    private void CopiarUsuario(EntradaResumen? fila)
    {
        if (fila is null || string.IsNullOrEmpty(fila.Usuario)) return;
        Copiar(fila.Usuario, "Usuario copiado — se borrará en 30 s");
    }

    [RelayCommand]
    private void CopiarContrasena(EntradaResumen? fila)
    {
        if (fila is null) return;
        var contrasena = Descifrar(fila.Entrada.ContrasenaCifrada, fila.Entrada.IV);
        // The password is decrypted only when copied. Nothing is copied if it is empty or fails to
        // decrypt.
        if (string.IsNullOrEmpty(contrasena)) return;
        Copiar(contrasena, "Contraseña copiada — se borrará en 30 s");
    }

    // Same 30-second clearing as EntradaDetalleViewModel.CopiarContrasena.
    private void Copiar(string texto, string aviso)
    {
        Clipboard.SetText(texto);
        MensajePortapapeles = aviso;

        _ctsPortapapeles?.Cancel();
        _ctsPortapapeles = new CancellationTokenSource();
        var ct = _ctsPortapapeles.Token;

        // If a later copy cancels the token, the continuation sees a cancelled task and does
        // nothing.
        Task.Delay(30_000, ct).ContinueWith(t =>
        {
            if (!t.IsCompletedSuccessfully) return;
            // The clipboard and the bound message are touched on the UI thread through the
            // dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Cleared only if the clipboard still holds this text, so anything copied since is
                // kept.
                if (Clipboard.GetText() == texto)
                    Clipboard.Clear();
                // The message is cleared only if no newer notice replaced it.
                if (MensajePortapapeles == aviso)
                    MensajePortapapeles = string.Empty;
            });
        });
    }

    [RelayCommand]
    private void AbrirUrl(EntradaResumen? fila)
    {
        if (fila is null || string.IsNullOrEmpty(fila.Url)) return;
        // UseShellExecute opens the URL with the system's default handler. A failure is shown in
        // the status line.
        try { Process.Start(new ProcessStartInfo(fila.Url) { UseShellExecute = true }); }
        catch { MensajePortapapeles = "No se pudo abrir la URL."; }
    }

    [RelayCommand]
    private async Task SincronizarAsync()
    {
        MensajePortapapeles = "Sincronizando…";
        var r = await App.Sync.SincronizarAsync(_usuario, App.Encriptacion);
        MensajePortapapeles = r.Exitoso
            ? $"✔ Sincronizado — {r.Subidas} subidas, {r.Descargadas} descargadas"
            : $"✖ {r.Mensaje}";
        // Reloads after the sync whether or not it succeeded.
        await CargarDatosAsync();
    }

    [RelayCommand]
    private void CerrarSesion()
    {
        App.Encriptacion.LimpiarClave();
        VaultKeyService.Clear();
        SolicitarLogout?.Invoke();
    }
}

/// <summary>
/// One row of the main list; the icon arrives after the row is shown.
/// </summary>
public partial class EntradaResumen : ObservableObject
{
    public Entrada Entrada { get; set; } = null!;
    public string Titulo { get; set; } = string.Empty;
    public string Usuario { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string CategoriaNombre { get; set; } = string.Empty;
    public bool Favorito { get; set; }

    /// <summary>
    /// Observable so the row updates when CargarIconosAsync sets the icon after the row is shown.
    /// </summary>
    [ObservableProperty] private ImageSource? icono;
}
