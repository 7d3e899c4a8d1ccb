/*
 * Moves one user's stored entries and categories into and out of files. The encrypted vault export
 * decrypts each live entry with the encryption service, serializes the result to JSON and seals it
 * with AES-GCM under a PBKDF2 key made from the export password. ImportarAsync reverses that and
 * re-encrypts every value with Cifrar. The CSV exports share one in-memory builder and then write
 * the text plainly, wrap it in a password-protected ZIP, or hand it to an external 7-Zip process
 * through a temporary file. CSV import either picks a parser from the header line, or goes through
 * LeerCabeceras and DetectarMapeo to build a column mapping the caller can adjust before
 * ImportarCsvConMapeoAsync. Each method that touches the database opens its own AppDbContext, and
 * each import saves once at the end.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using Ionic.Zip;
using Microsoft.EntityFrameworkCore;

namespace GestorContrasenas.WPF.Services;

public class ExportService
{
    /// <summary>
    /// Supplies DescifrarAuto for reading stored fields and Cifrar for writing imported ones, so
    /// values taken from a file are re-encrypted rather than stored as they came.
    /// </summary>
    private readonly EncriptacionService _encriptacion;

    public ExportService(EncriptacionService encriptacion)
    {
        _encriptacion = encriptacion;
    }

    /// <summary>
    /// Reads the user's live (not soft-deleted) categories in Orden order, plus the live entries.
    /// It decrypts each entry's user, password, URL and notes to plain text and writes a VaultFile
    /// JSON whose Datos field holds the AES-GCM ciphertext of that payload. An empty UsuarioCifrado
    /// or NotasCifradas becomes an empty string without a decrypt call; the password is always
    /// decrypted.
    /// </summary>
    public async Task<string> ExportarAsync(Usuario usuario, string rutaDestino, string contrasena)
    {
        using var db = new AppDbContext();
        var categorias = await db.Categorias
            .Where(c => c.UsuarioId == usuario.Id && c.EliminadoEn == null)
            .OrderBy(c => c.Orden)
            .ToListAsync();
        var entradas = await db.Entradas
            .Where(e => e.UsuarioId == usuario.Id && e.EliminadoEn == null)
            .ToListAsync();

        // The payload carries the row Ids so a later ImportarAsync can recognise rows it already
        // has.
        var payload = new VaultPayload();
        foreach (var c in categorias)
        {
            payload.Categorias.Add(new CategoriaExport
            {
                Id = c.Id,
                Nombre = c.Nombre,
                Color = c.Color,
                Orden = c.Orden
            });
        }
        foreach (var e in entradas)
        {
            payload.Entradas.Add(new EntradaExport
            {
                Id = e.Id,
                CategoriaId = e.CategoriaId,
                Titulo = e.Titulo,
                Usuario = string.IsNullOrEmpty(e.UsuarioCifrado) ? string.Empty : _encriptacion.DescifrarAuto(e.UsuarioCifrado, e.IV),
                Contrasena = _encriptacion.DescifrarAuto(e.ContrasenaCifrada, e.IV),
                Url = LeerUrl(e),
                Notas = string.IsNullOrEmpty(e.NotasCifradas) ? string.Empty : _encriptacion.DescifrarAuto(e.NotasCifradas, e.IV),
                Favorito = e.Favorito,
                FechaExpiracion = e.FechaExpiracion,
                FechaModificacion = e.FechaModificacion
            });
        }

        // Compact JSON, because these bytes are the plaintext and indentation would only make the
        // ciphertext longer.
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = false });
        var jsonBytes = Encoding.UTF8.GetBytes(json);

        // Cifrado independiente de la contraseña de export (AES-256-GCM + PBKDF2)
        var salt = RandomNumberGenerator.GetBytes(32);
        // A new random salt and nonce are drawn for each export, so the derived key and the nonce
        // both change from one file to the next.
        var nonce = RandomNumberGenerator.GetBytes(12);
        // AES-GCM writes the 16-byte authentication tag here. It must match the tag size given to
        // AesGcm below, and it is what Decrypt checks on import.
        var tag = new byte[16];
        var clave = DerivarClave(contrasena, salt);
        // GCM adds no padding, so the ciphertext is exactly as long as the plaintext.
        var cifrado = new byte[jsonBytes.Length];

        using var aes = new AesGcm(clave, 16);
        aes.Encrypt(nonce, jsonBytes, cifrado, tag);

        // Salt, nonce and tag are stored in Base64 next to the data; together with the export
        // password they are all ImportarAsync needs to rebuild the key and decrypt. Email and
        // export date stay in clear text.
        var vault = new VaultFile
        {
            FechaExportacion = DateTime.UtcNow,
            Email = usuario.Email,
            Salt = Convert.ToBase64String(salt),
            Nonce = Convert.ToBase64String(nonce),
            Tag = Convert.ToBase64String(tag),
            Datos = Convert.ToBase64String(cifrado)
        };

        var fichero = JsonSerializer.Serialize(vault, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(rutaDestino, fichero, Encoding.UTF8);

        // Key and plaintext bytes are wiped once the file has been written.
        CryptographicOperations.ZeroMemory(clave);
        CryptographicOperations.ZeroMemory(jsonBytes);

        return $"Exportadas {entradas.Count} entradas y {categorias.Count} categorías.";
    }

    /// <summary>
    /// Returns (false, message, 0) without touching the database for an unreadable file, an
    /// unsupported Version or a failed decrypt. On success it adds categories and entries whose Id
    /// is not stored yet, revives soft-deleted entries that share an Id with the file, and leaves
    /// live entries with the same Id untouched. Only entries are counted in importadas.
    /// </summary>
    public async Task<(bool exito, string mensaje, int importadas)> ImportarAsync(Usuario usuario, string rutaOrigen, string contrasena)
    {
        var fichero = await File.ReadAllTextAsync(rutaOrigen, Encoding.UTF8);
        VaultFile vault;

        try
        {
            // Any deserialization failure, including a null result, ends in the same invalid-file
            // message.
            vault = JsonSerializer.Deserialize<VaultFile>(fichero) ?? throw new Exception("Fichero inválido.");
        }
        catch
        {
            return (false, "El fichero no es un vault válido.", 0);
        }

        // Only version 1 is read; a file of any other version is refused before any key
        // derivation.
        if (vault.Version != 1)
            return (false, $"Versión de vault no soportada (v{vault.Version}).", 0);

        byte[] jsonBytes;
        try
        {
            // Bad Base64 raises FormatException, and a nonce or tag of the wrong size raises an
            // ArgumentException. Both are caught below together with the GCM tag failure, so a
            // mistyped password and a damaged file produce the same message.
            var salt = Convert.FromBase64String(vault.Salt);
            var nonce = Convert.FromBase64String(vault.Nonce);
            var tag = Convert.FromBase64String(vault.Tag);
            var datos = Convert.FromBase64String(vault.Datos);
            var clave = DerivarClave(contrasena, salt);
            jsonBytes = new byte[datos.Length];

            using var aes = new AesGcm(clave, 16);
            // Decrypt recomputes the tag with the derived key. A wrong password gives a different
            // key, the tags differ, and CryptographicException is thrown instead of garbage being
            // returned.
            aes.Decrypt(nonce, datos, tag, jsonBytes);
            CryptographicOperations.ZeroMemory(clave);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return (false, "Contraseña incorrecta o fichero dañado.", 0);
        }

        // The decrypted bytes are UTF-8 JSON, matching how ExportarAsync encoded them.
        var payload = JsonSerializer.Deserialize<VaultPayload>(Encoding.UTF8.GetString(jsonBytes));

        if (payload == null)
            return (false, "Contenido del vault inválido.", 0);

        using var db = new AppDbContext();
        var importadas = 0;

        // Categories are matched by Id alone, across the whole table; an existing row keeps its
        // own name, color and order.
        foreach (var c in payload.Categorias)
        {
            var existe = await db.Categorias.AnyAsync(x => x.Id == c.Id);
            if (existe) continue;
            db.Categorias.Add(new Categoria
            {
                Id = c.Id,
                UsuarioId = usuario.Id,
                Nombre = c.Nombre,
                Color = c.Color,
                Orden = c.Orden,
                FechaCreacion = DateTime.UtcNow,
                FechaModificacion = DateTime.UtcNow
            });
        }

        foreach (var e in payload.Entradas)
        {
            var existente = await db.Entradas.FirstOrDefaultAsync(x => x.Id == e.Id);
            var contrasenaCif = _encriptacion.Cifrar(e.Contrasena);
            var usuarioCif = string.IsNullOrEmpty(e.Usuario) ? string.Empty : _encriptacion.Cifrar(e.Usuario);
            var notasCif = string.IsNullOrEmpty(e.Notas) ? string.Empty : _encriptacion.Cifrar(e.Notas);
            var urlCif = string.IsNullOrEmpty(e.Url) ? string.Empty : _encriptacion.Cifrar(e.Url);

            // An Id that is not found is inserted, with the file's modification date used as its
            // creation date.
            if (existente == null)
            {
                db.Entradas.Add(new Entrada
                {
                    Id = e.Id,
                    UsuarioId = usuario.Id,
                    CategoriaId = e.CategoriaId,
                    Titulo = e.Titulo,
                    ContrasenaCifrada = contrasenaCif,
                    UsuarioCifrado = usuarioCif,
                    NotasCifradas = notasCif,
                    IV = string.Empty,
                    UrlCifrada = urlCif,
                    Url = e.Url,
                    Favorito = e.Favorito,
                    FechaExpiracion = e.FechaExpiracion,
                    FechaCreacion = e.FechaModificacion,
                    // Now, as the CSV imports do, so the next sync uploads it.
                    FechaModificacion = DateTime.UtcNow
                });
                importadas++;
                continue;
            }

            // A soft-deleted row with the same Id is overwritten from the file and revived by
            // clearing EliminadoEn, and it counts as imported. A live row with that Id falls
            // through and is skipped.
            if (existente.EliminadoEn != null)
            {
                existente.CategoriaId = e.CategoriaId;
                existente.Titulo = e.Titulo;
                existente.ContrasenaCifrada = contrasenaCif;
                existente.UsuarioCifrado = usuarioCif;
                existente.NotasCifradas = notasCif;
                existente.IV = string.Empty;
                existente.UrlCifrada = urlCif;
                existente.Url = e.Url;
                existente.Favorito = e.Favorito;
                existente.FechaExpiracion = e.FechaExpiracion;
                existente.FechaModificacion = DateTime.UtcNow;
                existente.EliminadoEn = null;
                importadas++;
            }
        }

        // One save covers all categories and entries, so an entry that points at a category added
        // above is stored in the same call.
        await db.SaveChangesAsync();

        // Zero means every entry in the file was already present, so the message reports the
        // file's total instead.
        var msg = importadas == 0
            ? $"El vault contiene {payload.Entradas.Count} entradas, pero todas ya existen en tu vault local."
            : $"Importadas {importadas} entradas nuevas correctamente.";

        return (true, msg, importadas);
    }

    /// <summary>
    /// Builds the plain CSV in memory with this app's own column order. The header matches the
    /// native branch of DetectarYParsearCsv, so notes, folder and favorite come back on reimport.
    /// </summary>
    private async Task<(byte[] csvBytes, int numEntradas)> GenerarCsvMemoriaAsync(Usuario usuario)
    {
        using var db = new AppDbContext();
        var categorias = await db.Categorias
            .Where(c => c.UsuarioId == usuario.Id && c.EliminadoEn == null)
            .ToListAsync();
        var entradas = await db.Entradas
            .Where(e => e.UsuarioId == usuario.Id && e.EliminadoEn == null)
            .ToListAsync();

        var sb = new StringBuilder();
        sb.AppendLine("name,url,username,password,notes,folder,favorite");

        foreach (var e in entradas)
        {
            // Takes the folder name from the live categories loaded above; an entry whose category
            // is missing or deleted gets an empty folder.
            var categoria = categorias.FirstOrDefault(c => c.Id == e.CategoriaId)?.Nombre ?? string.Empty;
            var username = string.IsNullOrEmpty(e.UsuarioCifrado)
                ? string.Empty
                : _encriptacion.DescifrarAuto(e.UsuarioCifrado, e.IV);
            var password = _encriptacion.DescifrarAuto(e.ContrasenaCifrada, e.IV);
            var notas = string.IsNullOrEmpty(e.NotasCifradas)
                ? string.Empty
                : _encriptacion.DescifrarAuto(e.NotasCifradas, e.IV);
            // Line breaks in notes become spaces because every CSV import here reads the file line
            // by line, so a break inside a field would split the record in two.
            notas = notas.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");

            // Columns follow the header written above. Favorite is written as 1 or 0, and each
            // parser here reads it as true only for exactly "1".
            sb.AppendLine(string.Join(",",
                CsvEscape(e.Titulo),
                CsvEscape(LeerUrl(e)),
                CsvEscape(username),
                CsvEscape(password),
                CsvEscape(notas),
                CsvEscape(categoria),
                e.Favorito ? "1" : "0"));
        }

        // Returned as bytes so callers can wipe the buffer after use.
        return (Encoding.UTF8.GetBytes(sb.ToString()), entradas.Count);
    }

    // The URL as EntradaDetalleViewModel reads it: UrlCifrada when present, else the plain Url.
    private string LeerUrl(Entrada e)
    {
        // If the decrypt fails, the failure is swallowed and the plain Url column is used instead,
        // so one unreadable URL does not stop an export.
        if (!string.IsNullOrEmpty(e.UrlCifrada))
            try { return _encriptacion.DescifrarAuto(e.UrlCifrada, e.IV); } catch { }
        return e.Url ?? string.Empty;
    }

    public async Task<string> ExportarCsvAsync(Usuario usuario, string rutaDestino)
    {
        // The CSV reaches disk as plain text, with no password.
        var (csvBytes, numEntradas) = await GenerarCsvMemoriaAsync(usuario);
        await File.WriteAllBytesAsync(rutaDestino, csvBytes);
        return $"Exportadas {numEntradas} entradas en formato CSV.";
    }

    public async Task<string> ExportarCsvEnZipAsync(Usuario usuario, string rutaDestino, string contrasena)
    {
        var (csvBytes, numEntradas) = await GenerarCsvMemoriaAsync(usuario);
        // The entry name inside the archive is built from local time to the second.
        var nombreCsv = $"contrasenas_{DateTime.Now:yyyyMMdd_HHmmss}.csv";

        // The archive save is synchronous, so it runs on a worker thread and leaves the calling
        // thread free.
        await Task.Run(() =>
        {
            using var zip = new ZipFile();
            // Password and Encryption are set before AddEntry; in DotNetZip these ZipFile settings
            // apply to the entries added after them.
            zip.Password = contrasena;
            zip.Encryption = EncryptionAlgorithm.WinZipAes256;
            zip.AddEntry(nombreCsv, csvBytes);
            zip.Save(rutaDestino);
        });

        // The CSV bytes are wiped only after the archive has been saved.
        CryptographicOperations.ZeroMemory(csvBytes);
        return $"Exportadas {numEntradas} entradas en ZIP cifrado (AES-256).";
    }

    /// <summary>
    /// Default install folders, checked in this order; the first path that exists is used.
    /// </summary>
    private static readonly string[] _7zPaths =
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "7-Zip", "7z.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "7-Zip", "7z.exe"),
    };

    /// <summary>
    /// Throws InvalidOperationException before reading any data if 7z.exe is not found. Otherwise
    /// the CSV is written to a temp file named like the archive entry and archived by a child
    /// process. The finally block then deletes the temp file whether archiving succeeded or threw.
    /// </summary>
    public async Task<string> ExportarCsvEn7zAsync(Usuario usuario, string rutaDestino, string contrasena)
    {
        var sevenZip = _7zPaths.FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("7-Zip no está instalado.\nDescárgalo gratis en 7-zip.org y vuelve a intentarlo.");

        var (csvBytes, numEntradas) = await GenerarCsvMemoriaAsync(usuario);
        var nombreCsv = $"contrasenas_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
        var tempCsv = Path.Combine(Path.GetTempPath(), nombreCsv);

        try
        {
            await File.WriteAllBytesAsync(tempCsv, csvBytes);
            // The in-memory copy is wiped as soon as it is on disk; from here the temp file is the
            // only copy.
            CryptographicOperations.ZeroMemory(csvBytes);

            // -p with no value leaves the password to be supplied at run time. The code feeds it
            // through standard input, so it never appears in the argument list. -mhe=on also
            // encrypts the file names, and -t7z forces the 7z format.
            var psi = new System.Diagnostics.ProcessStartInfo(sevenZip,
                $"a -p -mhe=on -t7z \"{rutaDestino}\" \"{tempCsv}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using var proc = System.Diagnostics.Process.Start(psi)
                ?? throw new Exception("No se pudo iniciar 7-Zip.");

            await proc.StandardInput.WriteLineAsync(contrasena);
            // Closing standard input tells the process that no more input is coming.
            proc.StandardInput.Close();
            await proc.WaitForExitAsync();

            // A non-zero exit code becomes an exception; the finally block still removes the temp
            // file.
            if (proc.ExitCode != 0)
                throw new Exception("7-Zip terminó con error. Comprueba que el fichero destino no esté en uso.");
        }
        finally
        {
            // A failed delete is ignored so that it cannot hide the result or the error of the
            // archive step.
            try { File.Delete(tempCsv); } catch { }
        }

        return $"Exportadas {numEntradas} entradas en 7z cifrado AES-256 (cabeceras cifradas).";
    }

    /// <summary>
    /// Parses the rows with a format chosen from the header. It then adds each row that has no live
    /// entry of this user with the same Titulo and Url, creating categories for folder names it has
    /// not seen. A file with fewer than two lines, or with no row that parses, returns (false, …)
    /// before the database is opened.
    /// </summary>
    public async Task<(bool exito, string mensaje, int importadas)> ImportarCsvAsync(Usuario usuario, string rutaOrigen)
    {
        string[] lineas;
        try
        {
            lineas = await File.ReadAllLinesAsync(rutaOrigen, Encoding.UTF8);
        }
        catch
        {
            // If the UTF-8 read throws, the file is read again as Latin-1.
            lineas = await File.ReadAllLinesAsync(rutaOrigen, Encoding.Latin1);
        }

        if (lineas.Length < 2)
            return (false, "El fichero CSV está vacío o no tiene entradas.", 0);

        // Detectar formato por cabecera
        var cabecera = lineas[0].ToLower();
        // The header is lower-cased so detection ignores case, and lineas[1..] drops it so the
        // parsers see only data rows.
        var entradas = DetectarYParsearCsv(cabecera, lineas[1..]);

        if (entradas.Count == 0)
            return (false, "No se encontraron entradas válidas en el fichero.", 0);

        using var db = new AppDbContext();

        // Cargar categorías en memoria (evita matching con ToLower en SQL que no funciona con Unicode)
        var categoriaCache = await CategoriasPorNombreAsync(db, usuario);

        var importadas = 0;

        foreach (var e in entradas)
        {
            // Buscar o crear categoría
            Guid? categoriaId = null;
            // Folder names are trimmed and lower-cased for lookup, so "Work " and "work" share one
            // category, which keeps the trimmed spelling that created it.
            if (!string.IsNullOrWhiteSpace(e.Carpeta))
            {
                var key = e.Carpeta.Trim().ToLower();
                if (!categoriaCache.TryGetValue(key, out var cat))
                {
                    // Orden takes the cache size, which puts new categories after the known ones.
                    // With 3 cached names, the first new category gets 3 and the next gets 4.
                    cat = new Categoria
                    {
                        UsuarioId = usuario.Id,
                        Nombre = e.Carpeta.Trim(),
                        Orden = categoriaCache.Count,
                        FechaCreacion = DateTime.UtcNow,
                        FechaModificacion = DateTime.UtcNow
                    };
                    db.Categorias.Add(cat);
                    categoriaCache[key] = cat; // cachear inmediatamente por si hay duplicados en el CSV
                }
                categoriaId = cat.Id;
            }

            // Evitar duplicados exactos (titulo+url)
            var existe = await db.Entradas.AnyAsync(x =>
                x.UsuarioId == usuario.Id &&
                x.Titulo == e.Titulo &&
                x.Url == e.Url &&
                x.EliminadoEn == null);

            if (existe) continue;

            // Every stored field goes through Cifrar, and empty optional fields stay empty
            // strings. The export paths read an empty field back as empty without decrypting it.
            var contrasenaCif = _encriptacion.Cifrar(e.Contrasena);
            var usuarioCif = string.IsNullOrEmpty(e.Usuario) ? string.Empty : _encriptacion.Cifrar(e.Usuario);
            var notasCif = string.IsNullOrEmpty(e.Notas) ? string.Empty : _encriptacion.Cifrar(e.Notas);
            var urlCif = string.IsNullOrEmpty(e.Url) ? string.Empty : _encriptacion.Cifrar(e.Url);

            db.Entradas.Add(new Entrada
            {
                UsuarioId = usuario.Id,
                CategoriaId = categoriaId,
                Titulo = e.Titulo,
                UsuarioCifrado = usuarioCif,
                ContrasenaCifrada = contrasenaCif,
                NotasCifradas = notasCif,
                IV = string.Empty,
                UrlCifrada = urlCif,
                Url = e.Url,
                Favorito = e.Favorito,
                FechaCreacion = DateTime.UtcNow,
                FechaModificacion = DateTime.UtcNow
            });

            importadas++;
        }

        // Single save for the new categories and entries together.
        await db.SaveChangesAsync();

        var msg = importadas == 0
            ? $"Se procesaron {entradas.Count} entradas, pero todas ya existen en tu vault."
            : $"Importadas {importadas} de {entradas.Count} entradas correctamente.";

        return (true, msg, importadas);
    }

    // The user's live categories by lower-case name. Two may share a name until a sync folds them:
    // the first of each is used.
    private static async Task<Dictionary<string, Categoria>> CategoriasPorNombreAsync(AppDbContext db, Usuario usuario)
        => (await db.Categorias
                .Where(c => c.UsuarioId == usuario.Id && c.EliminadoEn == null)
                .ToListAsync())
            .GroupBy(c => c.Nombre.ToLower()).ToDictionary(g => g.Key, g => g.First());

    /// <summary>
    /// The plain-text row every parser produces before encryption. Every string defaults to empty,
    /// so a missing column never yields null.
    /// </summary>
    private class EntradaCsvRaw
    {
        public string Titulo { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string Usuario { get; set; } = string.Empty;
        public string Contrasena { get; set; } = string.Empty;
        public string Notas { get; set; } = string.Empty;
        public string Carpeta { get; set; } = string.Empty;
        public bool Favorito { get; set; }
    }

    /// <summary>
    /// Expects an already lower-cased header. The checks run in order and the first match wins,
    /// with the native layout as the fallback. For example, the header GenerarCsvMemoriaAsync
    /// writes has no login_username and no grouping, does not start with title, and contains notes,
    /// so it fails all four tests and reaches the native branch.
    /// </summary>
    private static List<EntradaCsvRaw> DetectarYParsearCsv(string cabecera, string[] lineas)
    {
        // Bitwarden CSV: folder,favorite,type,name,notes,fields,reprompt,login_uri,login_username,login_password,login_totp
        if (cabecera.Contains("login_username") && cabecera.Contains("login_password"))
            return ParsearBitwarden(lineas);

        // LastPass CSV: url,username,password,totp,extra,name,grouping,fav
        if (cabecera.Contains("grouping"))
            return ParsearLastPass(lineas);

        // Genérico: title,username,password,url,notes
        if (cabecera.StartsWith("title") && cabecera.Contains("username") && cabecera.Contains("password"))
            return ParsearGenerico(lineas, 0, 3, 1, 2, 4, -1, -1);

        // CSV básico: name,url,username,password
        if (cabecera.Contains("username") && cabecera.Contains("password") && !cabecera.Contains("notes"))
            return ParsearGenerico(lineas, 0, 1, 2, 3, -1, -1, -1);

        // Formato nativo de esta app: titulo,url,usuario,contraseña,notas,carpeta,favorito
        return ParsearGenerico(lineas, 0, 1, 2, 3, 4, 5, 6);
    }

    /// <summary>
    /// Drops rows with fewer than 10 fields, a type other than login, or a blank password; the
    /// column after the password is not read.
    /// </summary>
    private static List<EntradaCsvRaw> ParsearBitwarden(string[] lineas)
    {
        // folder,favorite,type,name,notes,fields,reprompt,login_uri,login_username,login_password,login_totp
        var result = new List<EntradaCsvRaw>();
        foreach (var linea in lineas)
        {
            var c = SplitCsv(linea);
            if (c.Length < 10) continue;
            if (c[2].ToLower() != "login") continue; // solo logins
            if (string.IsNullOrWhiteSpace(c[9])) continue;
            result.Add(new EntradaCsvRaw
            {
                Carpeta = c[0],
                Favorito = c[1] == "1",
                Titulo = c[3],
                Notas = c[4],
                Url = c[7],
                Usuario = c[8],
                Contrasena = c[9],
            });
        }
        return result;
    }

    /// <summary>
    /// Needs at least 6 fields so that name is present. Grouping and fav are optional and are read
    /// only when the row is long enough. Rows with a blank password are skipped.
    /// </summary>
    private static List<EntradaCsvRaw> ParsearLastPass(string[] lineas)
    {
        // url,username,password,totp,extra,name,grouping,fav
        var result = new List<EntradaCsvRaw>();
        foreach (var linea in lineas)
        {
            var c = SplitCsv(linea);
            if (c.Length < 6) continue;
            if (string.IsNullOrWhiteSpace(c[2])) continue;
            result.Add(new EntradaCsvRaw
            {
                Url = c[0],
                Usuario = c[1],
                Contrasena = c[2],
                Notas = c[4],
                Titulo = c[5],
                Carpeta = c.Length > 6 ? c[6] : string.Empty,
                Favorito = c.Length > 7 && c[7] == "1",
            });
        }
        return result;
    }

    /// <summary>
    /// Skips blank lines and rows with a blank password. Get returns empty for a -1 index or a
    /// short row, and the title falls back to the URL when empty. Values are not trimmed here,
    /// unlike in ImportarCsvConMapeoAsync.
    /// </summary>
    private static List<EntradaCsvRaw> ParsearGenerico(string[] lineas,
        int iTitulo, int iUrl, int iUsuario, int iContrasena, int iNotas, int iCarpeta, int iFavorito)
    {
        var result = new List<EntradaCsvRaw>();
        foreach (var linea in lineas)
        {
            if (string.IsNullOrWhiteSpace(linea)) continue;
            var c = SplitCsv(linea);
            string Get(int i) => i >= 0 && i < c.Length ? c[i] : string.Empty;

            var contrasena = Get(iContrasena);
            if (string.IsNullOrWhiteSpace(contrasena)) continue;

            result.Add(new EntradaCsvRaw
            {
                Titulo = Get(iTitulo).Length > 0 ? Get(iTitulo) : Get(iUrl),
                Url = Get(iUrl),
                Usuario = Get(iUsuario),
                Contrasena = contrasena,
                Notas = Get(iNotas),
                Carpeta = Get(iCarpeta),
                Favorito = Get(iFavorito) == "1",
            });
        }
        return result;
    }

    // Divide una línea CSV respetando campos entre comillas
    private static string[] SplitCsv(string linea)
    {
        var campos = new List<string>();
        var campo = new StringBuilder();
        var enComillas = false;

        // Walks the line one character at a time with a single in-quotes flag. Tracing
        // a,"b,""c""",d: a ends at the first comma; the opening quote sets the flag, so the next
        // comma is kept; each doubled quote adds one literal quote; the closing quote clears the
        // flag. The result is a, then b,"c", then d.
        for (int i = 0; i < linea.Length; i++)
        {
            var c = linea[i];
            if (c == '"')
            {
                // A doubled quote inside a quoted field is an escaped quote. Outside quotes, a
                // quote only toggles the flag and is never stored.
                if (enComillas && i + 1 < linea.Length && linea[i + 1] == '"')
                {
                    campo.Append('"');
                    i++;
                }
                else
                {
                    enComillas = !enComillas;
                }
            }
            else if (c == ',' && !enComillas)
            {
                campos.Add(campo.ToString());
                campo.Clear();
            }
            else
            {
                campo.Append(c);
            }
        }
        // The last field has no trailing comma, so it is added after the loop; an empty line
        // yields one empty field.
        campos.Add(campo.ToString());
        return campos.ToArray();
    }

    /// <summary>
    /// Wraps a value that contains a comma, a quote or a line feed in quotes and doubles its inner
    /// quotes, the form SplitCsv undoes. Other values pass through unchanged.
    /// </summary>
    private static string CsvEscape(string valor)
    {
        if (valor.Contains(',') || valor.Contains('"') || valor.Contains('\n'))
            return "\"" + valor.Replace("\"", "\"\"") + "\"";
        return valor;
    }

    /// <summary>
    /// PBKDF2 with SHA-256 and 300000 iterations turns the password into a 32-byte key for AES-256.
    /// The same password and stored salt give the same key, which is how import reproduces it. The
    /// password is UTF-8 encoded, so export and import must receive the same characters.
    /// </summary>
    private static byte[] DerivarClave(string contrasena, byte[] salt)
    {
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(contrasena),
            salt,
            300000,
            HashAlgorithmName.SHA256,
            32);
    }

    // Lee las cabeceras del CSV y devuelve también las líneas de datos
    public static (string[] headers, string[] lineas, string error) LeerCabeceras(string ruta)
    {
        string[] lineas;
        // Same UTF-8 then Latin-1 read as ImportarCsvAsync, done synchronously; a second failure
        // returns an error tuple instead of throwing.
        try
        {
            lineas = File.ReadAllLines(ruta, Encoding.UTF8);
        }
        catch
        {
            try { lineas = File.ReadAllLines(ruta, Encoding.Latin1); }
            catch { return (Array.Empty<string>(), Array.Empty<string>(), "No se pudo leer el fichero."); }
        }

        if (lineas.Length < 2)
            return (Array.Empty<string>(), Array.Empty<string>(), "El fichero CSV está vacío o no tiene datos.");

        // Headers are split with the same CSV rules as data rows and trimmed, ready for
        // DetectarMapeo. Data lines are returned raw for ImportarCsvConMapeoAsync.
        var headers = SplitCsv(lineas[0]).Select(h => h.Trim()).ToArray();
        return (headers, lineas[1..], string.Empty);
    }

    // Detecta automáticamente qué columna corresponde a cada campo
    public static CsvMapeo DetectarMapeo(string[] columnas)
    {
        // Each field is assigned only while it still holds -1, so the first matching column wins;
        // names are trimmed and lower-cased first. With columns Title, URL, Username, Password,
        // URL the result is title 0, url 1, user 2, password 3, and the second URL is ignored. A
        // field with no matching column is left as it was.
        var mapeo = new CsvMapeo();
        for (int i = 0; i < columnas.Length; i++)
        {
            switch (columnas[i].ToLower().Trim())
            {
                case "name" or "title" or "titulo" or "nombre" or "account" or "sitio web":
                    if (mapeo.Titulo == -1) mapeo.Titulo = i; break;
                case "user" or "login" or "usuario" or "username" or "login name" or "login_username" or "nombre de usuario":
                    if (mapeo.Usuario == -1) mapeo.Usuario = i; break;
                case "clave" or "passwd" or "password" or "contraseña" or "contrasena" or "login_password":
                    if (mapeo.Contrasena == -1) mapeo.Contrasena = i; break;
                case "sitio" or "website" or "login_uri" or "web site" or "url" or "uri" or "web":
                    if (mapeo.Url == -1) mapeo.Url = i; break;
                case "note" or "notes" or "notas" or "extra" or "comment" or "comments" or "comentarios":
                    if (mapeo.Notas == -1) mapeo.Notas = i; break;
                case "group" or "grupo" or "folder" or "carpeta" or "categoria" or "grouping" or "category":
                    if (mapeo.Carpeta == -1) mapeo.Carpeta = i; break;
                case "fave" or "favorite" or "favorito" or "fav":
                    if (mapeo.Favorito == -1) mapeo.Favorito = i; break;
            }
        }
        return mapeo;
    }

    // Importa usando un mapeo manual de columnas
    public async Task<(bool exito, string mensaje, int importadas)> ImportarCsvConMapeoAsync(
        Usuario usuario, string[] lineasDatos, CsvMapeo mapeo)
    {
        // Rows are built from the caller's mapping. Col trims every value and returns empty for -1
        // or an out-of-range index, so unmapped fields come out empty.
        var entradas = new List<EntradaCsvRaw>();

        foreach (var linea in lineasDatos)
        {
            if (string.IsNullOrWhiteSpace(linea)) continue;
            var cols = SplitCsv(linea);

            string Col(int i) => i >= 0 && i < cols.Length ? cols[i].Trim() : string.Empty;

            var contrasena = Col(mapeo.Contrasena);
            if (string.IsNullOrWhiteSpace(contrasena)) continue;

            var titulo = Col(mapeo.Titulo);
            var url = Col(mapeo.Url);

            // An empty title falls back to the URL, the same rule ParsearGenerico applies.
            entradas.Add(new EntradaCsvRaw
            {
                Titulo = titulo.Length > 0 ? titulo : url,
                Url = url,
                Usuario = Col(mapeo.Usuario),
                Contrasena = contrasena,
                Notas = Col(mapeo.Notas),
                Carpeta = Col(mapeo.Carpeta),
                Favorito = Col(mapeo.Favorito) == "1",
            });
        }

        // No row had a password under the given mapping, so the database is not opened.
        if (entradas.Count == 0)
            return (false, "No se encontraron entradas válidas con el mapeo indicado.", 0);

        using var db = new AppDbContext();

        // From here the flow matches ImportarCsvAsync: the same category cache, the same title and
        // URL duplicate test, and the same single save.
        var categoriaCache = await CategoriasPorNombreAsync(db, usuario);

        var importadas = 0;

        foreach (var e in entradas)
        {
            Guid? categoriaId = null;
            if (!string.IsNullOrWhiteSpace(e.Carpeta))
            {
                var key = e.Carpeta.Trim().ToLower();
                if (!categoriaCache.TryGetValue(key, out var cat))
                {
                    cat = new Categoria
                    {
                        UsuarioId = usuario.Id,
                        Nombre = e.Carpeta.Trim(),
                        Orden = categoriaCache.Count,
                        FechaCreacion = DateTime.UtcNow,
                        FechaModificacion = DateTime.UtcNow
                    };
                    db.Categorias.Add(cat);
                    categoriaCache[key] = cat;
                }
                categoriaId = cat.Id;
            }

            var existe = await db.Entradas.AnyAsync(x =>
                x.UsuarioId == usuario.Id &&
                x.Titulo == e.Titulo &&
                x.Url == e.Url &&
                x.EliminadoEn == null);

            if (existe) continue;

            // Encrypts inline with the same empty-field rule as the other imports, paired with an
            // empty IV.
            db.Entradas.Add(new Entrada
            {
                UsuarioId = usuario.Id,
                CategoriaId = categoriaId,
                Titulo = e.Titulo,
                UsuarioCifrado = string.IsNullOrEmpty(e.Usuario) ? string.Empty : _encriptacion.Cifrar(e.Usuario),
                ContrasenaCifrada = _encriptacion.Cifrar(e.Contrasena),
                NotasCifradas = string.IsNullOrEmpty(e.Notas) ? string.Empty : _encriptacion.Cifrar(e.Notas),
                IV = string.Empty,
                UrlCifrada = string.IsNullOrEmpty(e.Url) ? string.Empty : _encriptacion.Cifrar(e.Url),
                Url = e.Url,
                Favorito = e.Favorito,
                FechaCreacion = DateTime.UtcNow,
                FechaModificacion = DateTime.UtcNow
            });

            importadas++;
        }

        await db.SaveChangesAsync();

        // Zero means every parsed row already existed, so the message reports the parsed total
        // instead.
        var msg = importadas == 0
            ? $"Se procesaron {entradas.Count} entradas, pero todas ya existen en tu vault."
            : $"Importadas {importadas} de {entradas.Count} entradas correctamente.";

        return (true, msg, importadas);
    }
}
