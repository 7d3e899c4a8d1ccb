using System.Net.Http;
using System.Windows.Media.Imaging;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using Microsoft.EntityFrameworkCore;

namespace GestorContrasenas.WPF.Services;

/// <summary>
/// Looks up a site icon by domain. Every answer of the icon server, including "no icon", is cached
/// in the FaviconCache table, so each domain is fetched at most once; a request that gets no
/// answer (offline, timeout) is not cached and is tried again on a later lookup.
/// </summary>
public class FaviconService
{
    // Reutilizamos una sola instancia del cliente (buena práctica para sockets)
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    // Se asegura una sola vez que la tabla exista, en vez de ejecutar
    // el CREATE TABLE en cada consulta de favicon.
    private static bool _tableEnsured = false;

    public async Task<BitmapImage?> ObtenerFaviconAsync(string url)
    {
        var bytes = await ObtenerBytesAsync(url);
        // Null covers three cases: an unparsable URL, a domain cached with no icon, and a failed
        // or rejected download.
        if (bytes is null || bytes.Length == 0) return null;

        try
        {
            var img = new BitmapImage();
            using var stream = new MemoryStream(bytes);
            img.BeginInit();
            // OnLoad decodes the whole stream during EndInit. That is why disposing the
            // MemoryStream at the end of this block still leaves the image usable.
            img.CacheOption  = BitmapCacheOption.OnLoad;
            img.StreamSource = stream;
            img.EndInit();
            // A frozen bitmap can be read from threads other than the one that decoded it. The
            // caller may resume on any thread after the await.
            img.Freeze();
            return img;
        }
        catch
        {
            // Bytes that are not a decodable image give null rather than an exception.
            return null;
        }
    }

    private async Task<byte[]?> ObtenerBytesAsync(string url)
    {
        var dominio = ExtraerDominio(url);
        if (dominio is null) return null;

        using var db = new AppDbContext();

        // 1. Crear tabla si no existe (solo una vez por ejecución)
        await EnsureTableAsync(db);

        // 2. Revisar caché
        var cache = await db.FaviconCache
            .FirstOrDefaultAsync(f => f.Dominio == dominio);
        // A cached row with a null Imagen also returns here, so a domain known to have no icon is
        // never downloaded again.
        if (cache is not null) return cache.Imagen;

        // 3. Descargar desde Google Favicon API
        byte[]? bytes = null;
        try
        {
            bytes = await _http.GetByteArrayAsync(
                $"https://www.google.com/s2/favicons?domain={dominio}&sz=64");

            // Si el resultado es muy pequeño es el ícono genérico de Google
            if (bytes.Length < 150) bytes = null;
        }
        catch (HttpRequestException ex) when (ex.StatusCode is not null)
        {
            // Dominio sin favicon — imagen queda null
        }
        catch
        {
            // Sin internet o sin respuesta: no se guarda, se reintenta en otra consulta
            return null;
        }

        // 4. Guardar en caché (null = sin favicon disponible)
        db.FaviconCache.Add(new FaviconCache
        {
            Dominio       = dominio,
            Imagen        = bytes,
            FechaDescarga = DateTime.UtcNow,
        });
        // A concurrent lookup of the same domain may have stored its row first.
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException) { }

        return bytes;
    }

    private static async Task EnsureTableAsync(AppDbContext db)
    {
        // The flag is static, so the CREATE runs at most once per process, whatever the number of
        // service instances.
        if (_tableEnsured) return;

        try
        {
            await db.Database.ExecuteSqlRawAsync("""
                CREATE TABLE IF NOT EXISTS FaviconCache (
                    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
                    Dominio       TEXT    NOT NULL UNIQUE,
                    Imagen        BLOB    NULL,
                    FechaDescarga TEXT    NOT NULL
                )
                """);
        }
        catch
        {
        }

        // This is set even when the CREATE failed, so a failing statement is not retried on every
        // lookup.
        _tableEnsured = true;
    }

    public static string? ExtraerDominio(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            if (!url.Contains("://")) url = "https://" + url;
            var host = new Uri(url).Host;
            return host.StartsWith("www.") ? host[4..] : host;
        }
        catch { return null; }
    }
}
