/*
 * Backs the form that creates, edits and soft-deletes one password entry for a user. On
 * construction it starts a load that is not awaited; the load fills the category list and, for an
 * existing entry, decrypts its URL, user name, password and notes into the bound properties. Each
 * change to the password rescores its strength, and commands generate a password, copy it to the
 * clipboard with a timed clear, save and delete. Save and delete each open their own AppDbContext
 * and commit locally. They then raise GuardadoCorrecto or EliminadoCorrecto, push the entry
 * through App.Sync on a pool thread, and report the result through OnSyncMensaje.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using Microsoft.EntityFrameworkCore;

namespace GestorContrasenas.WPF.ViewModels;

public partial class EntradaDetalleViewModel : ObservableObject
{
    private readonly Usuario _usuario;
    private readonly EncriptacionService _encriptacion;
    /// <summary>
    /// Null when the form creates a new entry; otherwise it fills the form and supplies the Id used
    /// to find the stored row on save and delete.
    /// </summary>
    private readonly Entrada? _entradaOriginal;
    /// <summary>
    /// Token for the pending clipboard-clear timer; each copy cancels the previous token, so only
    /// the latest copy is cleared.
    /// </summary>
    private CancellationTokenSource? _ctsPortapapeles;
    /// <summary>
    /// Set when stored notes fail to decrypt, so that saving with empty notes keeps the stored
    /// ciphertext and IV instead of overwriting them.
    /// </summary>
    private bool _notasIlegibles;

    // ── Datos del formulario ─────────────────────────
    [ObservableProperty] private string titulo = string.Empty;
    [ObservableProperty] private string usuarioTexto = string.Empty;
    [ObservableProperty] private string contrasena = string.Empty;
    [ObservableProperty] private string url = string.Empty;
    [ObservableProperty] private string notas = string.Empty;
    [ObservableProperty] private bool favorito;
    [ObservableProperty] private Categoria? categoriaSeleccionada;
    [ObservableProperty] private ObservableCollection<Categoria> categorias = [];

    // ── Estado de la UI ──────────────────────────────
    [ObservableProperty] private string mensajeError = string.Empty;
    [ObservableProperty] private string mensajeExito = string.Empty;
    [ObservableProperty] private bool contrasenaVisible;

    // ── Fuerza de contraseña ─────────────────────────
    [ObservableProperty] private int fuerzaContrasena;
    [ObservableProperty] private string textoFuerza = string.Empty;
    [ObservableProperty] private string colorFuerza = "#E74C3C";

    // ── Eventos ──────────────────────────────────────
    public event Action? GuardadoCorrecto;
    public event Action? EliminadoCorrecto;

    /// <summary>
    /// Invoked from a pool thread after the background sync, so a handler that touches the UI must
    /// marshal to the dispatcher itself.
    /// </summary>
    public Action<string>? OnSyncMensaje { get; set; }

    public bool EsNueva => _entradaOriginal is null;

    public EntradaDetalleViewModel(Entrada? entrada, Usuario usuario,
        EncriptacionService encriptacion)
    {
        _usuario = usuario;
        _encriptacion = encriptacion;
        _entradaOriginal = entrada;
        // Not awaited: the constructor returns at once, and the properties fill in when the query
        // and decryption finish.
        _ = InicializarAsync();
    }

    private async Task InicializarAsync()
    {
        using var db = new AppDbContext();

        // Cargar categorías disponibles
        var cats = await db.Categorias
            .Where(c => c.UsuarioId == _usuario.Id && c.EliminadoEn == null)
            .OrderBy(c => c.Orden)
            .ToListAsync();

        // Only the user's categories with no EliminadoEn value are loaded, sorted by Orden; the
        // bound collection is refilled in place rather than replaced.
        Categorias.Clear();
        foreach (var c in cats) Categorias.Add(c);

        if (_entradaOriginal is not null)
        {
            Titulo = _entradaOriginal.Titulo;
            Favorito = _entradaOriginal.Favorito;
            // Descifrar URL
            if (!string.IsNullOrEmpty(_entradaOriginal.UrlCifrada))
            {
                // A URL that fails to decrypt is ignored silently, and the check below then falls
                // back to the plain Url column, which is also used when no ciphertext exists.
                try { Url = _encriptacion.DescifrarAuto(
                    _entradaOriginal.UrlCifrada, _entradaOriginal.IV); }
                catch { }
            }
            if (string.IsNullOrEmpty(Url))
                Url = _entradaOriginal.Url ?? string.Empty;

            if (!string.IsNullOrEmpty(_entradaOriginal.UsuarioCifrado))
            {
                // Each failed field sets the same error text and leaves its property empty, but
                // the fields after it are still tried.
                try { UsuarioTexto = _encriptacion.DescifrarAuto(
                    _entradaOriginal.UsuarioCifrado, _entradaOriginal.IV); }
                catch { MensajeError = "Error al descifrar — la clave puede ser incorrecta."; }
            }

            if (!string.IsNullOrEmpty(_entradaOriginal.ContrasenaCifrada))
            {
                try
                {
                    Contrasena = _encriptacion.DescifrarAuto(
                        _entradaOriginal.ContrasenaCifrada, _entradaOriginal.IV);
                }
                catch
                {
                    MensajeError = "Error al descifrar — la clave puede ser incorrecta.";
                }
            }
            if (!string.IsNullOrEmpty(_entradaOriginal.NotasCifradas))
            {
                try
                {
                    Notas = _encriptacion.DescifrarAuto(
                        _entradaOriginal.NotasCifradas, _entradaOriginal.IV);
                }
                catch
                {
                    MensajeError = "Error al descifrar — la clave puede ser incorrecta.";
                    _notasIlegibles = true;
                }
            }

            if (_entradaOriginal.CategoriaId.HasValue)
            {
                // The match is made against the loaded list, so a category that is not among them
                // leaves the selection null, and a later save then writes a null CategoriaId.
                CategoriaSeleccionada = Categorias.FirstOrDefault(
                    c => c.Id == _entradaOriginal.CategoriaId);
            }

            AnalizarFuerza(Contrasena);
        }
    }

    // ── Cambios de contraseña → analizar fuerza ──────
    partial void OnContrasenaChanged(string value) => AnalizarFuerza(value);

    /// <summary>
    /// Scores 0 to 5, one point each for length of at least 8, length of at least 12, an uppercase
    /// letter, a digit and any other non-alphanumeric character. For "abc12345" the length gives 1
    /// and the digits give 1, total 2, which is "Débil" in orange; "Abc123!xyzQW" reaches 5, which
    /// is "Muy fuerte".
    /// </summary>
    private void AnalizarFuerza(string pwd)
    {
        if (string.IsNullOrEmpty(pwd))
        {
            // Empty input resets the score and label but leaves ColorFuerza at its last value.
            FuerzaContrasena = 0;
            TextoFuerza = string.Empty;
            return;
        }

        int score = 0;
        if (pwd.Length >= 8) score++;
        if (pwd.Length >= 12) score++;
        if (System.Text.RegularExpressions.Regex.IsMatch(pwd, @"[A-Z]")) score++;
        if (System.Text.RegularExpressions.Regex.IsMatch(pwd, @"[0-9]")) score++;
        if (System.Text.RegularExpressions.Regex.IsMatch(pwd, @"[^A-Za-z0-9]")) score++;

        FuerzaContrasena = score;
        (TextoFuerza, ColorFuerza) = score switch
        {
            <= 1 => ("Muy débil", "#E74C3C"),
            2 => ("Débil", "#E67E22"),
            3 => ("Regular", "#F1C40F"),
            4 => ("Fuerte", "#27AE60"),
            _ => ("Muy fuerte", "#1ABC9C")
        };
    }

    // ── Generador de contraseña ───────────────────────
    [RelayCommand]
    private void GenerarContrasena()
    {
        // The string has 63 characters; each of the 16 random bytes picks one by b % 63, so byte
        // 70 gives index 7, which is 'h', and the result is always 16 characters long.
        const string chars = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789!@#$%&*";
        var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
        var bytes = new byte[16];
        rng.GetBytes(bytes);

        var result = new System.Text.StringBuilder();
        foreach (var b in bytes)
            result.Append(chars[b % chars.Length]);

        // Assigned through the setter, so the strength is rescored at once.
        Contrasena = result.ToString();
    }

    // ── Mostrar/ocultar contraseña ────────────────────
    [RelayCommand]
    private void ToggleContrasenaVisible() => ContrasenaVisible = !ContrasenaVisible;

    // ── Copiar al portapapeles ────────────────────────
    [RelayCommand]
    private void CopiarContrasena()
    {
        if (string.IsNullOrEmpty(Contrasena)) return;

        Clipboard.SetText(Contrasena);
        MensajeExito = "Contraseña copiada — se borrará en 30 s";

        // Cancelling the old token makes its pending continuation see a canceled task and return
        // without clearing anything.
        _ctsPortapapeles?.Cancel();
        _ctsPortapapeles = new CancellationTokenSource();
        var ct = _ctsPortapapeles.Token;
        // Captured so the timer clears the clipboard only if it still holds this exact text;
        // anything copied in the meantime is left alone.
        var copiado = Contrasena;

        Task.Delay(30_000, ct).ContinueWith(t =>
        {
            if (!t.IsCompletedSuccessfully) return;
            // The continuation runs on a pool thread, while the WPF clipboard and bound properties
            // need the UI thread, so the work goes through the dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Clipboard.GetText() == copiado)
                    Clipboard.Clear();
                MensajeExito = string.Empty;
            });
        });
    }

    // ── Guardar ───────────────────────────────────────
    [RelayCommand]
    private async Task GuardarAsync()
    {
        MensajeError = string.Empty;
        MensajeExito = string.Empty;

        // Title and password are the only required fields; user, notes and URL may be empty and
        // are then stored as empty strings without being encrypted.
        if (string.IsNullOrWhiteSpace(Titulo))
        {
            MensajeError = "El título es obligatorio.";
            return;
        }
        if (string.IsNullOrWhiteSpace(Contrasena))
        {
            MensajeError = "La contraseña no puede estar vacía.";
            return;
        }

        using var db = new AppDbContext();

        // Every non-empty field is re-encrypted on each save, even when it did not change.
        var contrasenaCifrada = _encriptacion.Cifrar(Contrasena);
        var usuarioCifrado = string.IsNullOrEmpty(UsuarioTexto) ? string.Empty
            : _encriptacion.Cifrar(UsuarioTexto);
        var notasCifradas = string.IsNullOrEmpty(Notas) ? string.Empty
            : _encriptacion.Cifrar(Notas);
        var urlCifrada = string.IsNullOrEmpty(Url) ? string.Empty
            : _encriptacion.Cifrar(Url);

        Entrada entradaGuardada;
        if (EsNueva)
        {
            entradaGuardada = new Entrada
            {
                UsuarioId = _usuario.Id,
                CategoriaId = CategoriaSeleccionada?.Id,
                Titulo = Titulo,
                ContrasenaCifrada = contrasenaCifrada,
                UsuarioCifrado = usuarioCifrado,
                NotasCifradas = notasCifradas,
                UrlCifrada = urlCifrada,
                Url = Url,           // URL en claro
                IV = string.Empty,
                Favorito = Favorito,
                FechaModificacion = DateTime.UtcNow
            };
            // The new row is only tracked at this point; SaveChangesAsync below writes it.
            db.Entradas.Add(entradaGuardada);
        }
        else
        {
            // The row is reloaded by Id in this new context so that the assignments below are
            // tracked; a row that no longer exists throws rather than being inserted again.
            entradaGuardada = await db.Entradas.FindAsync(_entradaOriginal!.Id)
                ?? throw new Exception("Entrada no encontrada.");

            entradaGuardada.Titulo = Titulo;
            entradaGuardada.CategoriaId = CategoriaSeleccionada?.Id;
            entradaGuardada.ContrasenaCifrada = contrasenaCifrada;
            entradaGuardada.UsuarioCifrado = usuarioCifrado;
            // Notes that could not be read and are still empty keep their stored text and IV.
            bool conservarNotas = _notasIlegibles && string.IsNullOrEmpty(Notas);
            if (!conservarNotas) entradaGuardada.NotasCifradas = notasCifradas;
            entradaGuardada.UrlCifrada = urlCifrada;
            entradaGuardada.Url = Url;
            // The IV is cleared together with the notes; when the notes are kept, their IV stays
            // with them so it can still be passed to DescifrarAuto.
            if (!conservarNotas) entradaGuardada.IV = string.Empty;
            entradaGuardada.Favorito = Favorito;
            entradaGuardada.FechaModificacion = DateTime.UtcNow;
        }

        await db.SaveChangesAsync();
        // Raised once the local commit succeeds and before the sync runs, and the sync can still
        // fail.
        GuardadoCorrecto?.Invoke();

        // Fire-and-forget: a sync failure only changes the message, and the local save stands.
        _ = Task.Run(async () =>
        {
            var ok = await App.Sync.SubirEntradaAsync(entradaGuardada);
            OnSyncMensaje?.Invoke(ok
                ? "✔ Entrada guardada y sincronizada"
                : "✖ Guardado local OK — sin conexión al servidor");
        });
    }

    // ── Eliminar ──────────────────────────────────────
    [RelayCommand]
    private async Task EliminarAsync()
    {
        // A new entry that was never saved has nothing to delete.
        if (_entradaOriginal is null) return;

        using var db = new AppDbContext();
        var entrada = await db.Entradas.FindAsync(_entradaOriginal.Id);
        if (entrada is null) return;

        // Soft delete: the row stays in the table, marked by EliminadoEn, and FechaModificacion is
        // updated with it.
        entrada.EliminadoEn = DateTime.UtcNow;
        entrada.FechaModificacion = DateTime.UtcNow;
        await db.SaveChangesAsync();

        EliminadoCorrecto?.Invoke();

        // Uploads the marked row in the background, as a save does, and only the message reports
        // whether that worked.
        _ = Task.Run(async () =>
        {
            var ok = await App.Sync.SubirEntradaAsync(entrada);
            OnSyncMensaje?.Invoke(ok
                ? "✔ Entrada eliminada y sincronizada"
                : "✖ Eliminado local OK — sin conexión al servidor");
        });
    }
}
