/*
 * Checks that ExportService writes password-protected .vault files, plain CSV and CSV inside an
 * encrypted ZIP, and that it reads them back, along with CSV files from other managers' header
 * layouts. Boveda gives each test a new vault whose data key is 32 random bytes. It seeds rows
 * that must be filtered out and reads the live entries back as sorted plain-text strings, so one
 * assertion compares whole rows. A test that calls Boveda.Nueva twice exports from the first vault
 * and then imports into the second, empty one. The expected strings in ExportTests come from the
 * exact rows Sembrar writes.
 */
using System.Security.Cryptography;
using System.Text;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using Ionic.Zip;
using Xunit;

namespace GestorContrasenas.Tests;

/// <summary>A fresh vault with one user, and its entries read back decrypted.</summary>
internal static class Boveda
{
    /// <summary>
    /// Returns the new user and an EncriptacionService keyed with random bytes that are kept
    /// nowhere else, so anything encrypted through it can only be read back with this same
    /// instance.
    /// </summary>
    public static (Usuario usuario, EncriptacionService enc) Nueva()
    {
        // Starts a new vault, so the AppDbContext instances made after this see an empty database;
        // EnsureCreated below builds its schema before the user is added.
        Entorno.NuevoVault();
        var enc = new EncriptacionService();
        enc.InicializarClaveConBytes(RandomNumberGenerator.GetBytes(32));
        var usuario = new Usuario { Email = "ana@ejemplo.es" };
        using var db = new AppDbContext();
        db.Database.EnsureCreated();
        db.Usuarios.Add(usuario);
        db.SaveChanges();
        return (usuario, enc);
    }

    /// <summary>
    /// Two live entries (one in the older CBC format with its own IV), a deleted entry, a deleted
    /// category and another user's entry.
    /// </summary>
    public static void Sembrar(Usuario u, EncriptacionService enc)
    {
        using var db = new AppDbContext();
        // Orden is set opposite to insertion order (Trabajo 1, Bancos 0), so the import test,
        // which sorts by Orden, expects "Bancos||0" before "Trabajo|#3366ff|1". Bancos has no
        // Color, which leaves its middle field empty.
        var trabajo = new Categoria { UsuarioId = u.Id, Nombre = "Trabajo", Color = "#3366ff", Orden = 1 };
        var bancos = new Categoria { UsuarioId = u.Id, Nombre = "Bancos", Orden = 0 };
        // Vieja is soft-deleted through EliminadoEn, so exports report 2 categories rather than 3.
        db.Categorias.AddRange(trabajo, bancos,
            new Categoria { UsuarioId = u.Id, Nombre = "Vieja", Orden = 2, EliminadoEn = DateTime.UtcNow });
        // A 16-byte IV in Base64. Only the Banco entry stores an IV and is encrypted with it; the
        // others leave IV unset, and DescifrarAuto is handed whichever the row holds.
        var iv = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        // Correo's password holds a comma and double quotes, and its notes hold a line break, to
        // exercise CSV quoting. Banco has an empty Url and no user name or notes, which gives the
        // empty fields in the Banco constant. Borrada is soft-deleted and must never be exported.
        db.Entradas.AddRange(
            new Entrada
            {
                UsuarioId = u.Id, CategoriaId = trabajo.Id, Titulo = "Correo", Url = "https://correo.ejemplo.es",
                UsuarioCifrado = enc.Cifrar("ana@ejemplo.es"), ContrasenaCifrada = enc.Cifrar("s3creto, \"citado\""),
                NotasCifradas = enc.Cifrar("línea 1\nlínea 2"), Favorito = true
            },
            new Entrada { UsuarioId = u.Id, CategoriaId = bancos.Id, Titulo = "Banco", Url = "", IV = iv, ContrasenaCifrada = enc.Cifrar("pin 1234", iv) },
            new Entrada { UsuarioId = u.Id, Titulo = "Borrada", ContrasenaCifrada = enc.Cifrar("x"), EliminadoEn = DateTime.UtcNow });
        // A second user with an entry of their own. Exports must filter by user, so the count
        // stays at 2 entries.
        var otro = new Usuario { Email = "otro@ejemplo.es" };
        db.Usuarios.Add(otro);
        db.Entradas.Add(new Entrada { UsuarioId = otro.Id, Titulo = "Ajena", ContrasenaCifrada = enc.Cifrar("y") });
        db.SaveChanges();
    }

    /// <summary>The user's live entries as "titulo|usuario|contraseña|url|notas|categoría|fav", sorted.</summary>
    public static List<string> Leer(Usuario u, EncriptacionService enc)
    {
        using var db = new AppDbContext();
        // Only live categories go into the lookup, so an entry whose CategoriaId points at a
        // deleted or absent category would make the indexer below throw KeyNotFoundException.
        var categorias = db.Categorias.Where(c => c.EliminadoEn == null).ToDictionary(c => c.Id, c => c.Nombre);
        // A null or empty ciphertext becomes "", so fields that were never set compare as empty
        // segments between the pipes.
        string D(string? cifrado, string iv) => string.IsNullOrEmpty(cifrado) ? "" : enc.DescifrarAuto(cifrado, iv);
        return db.Entradas.Where(e => e.UsuarioId == u.Id && e.EliminadoEn == null).AsEnumerable()
            .Select(e => string.Join("|", e.Titulo, D(e.UsuarioCifrado, e.IV), D(e.ContrasenaCifrada, e.IV), e.Url,
                D(e.NotasCifradas, e.IV), e.CategoriaId is Guid g ? categorias[g] : "", e.Favorito ? "fav" : ""))
            .OrderBy(s => s, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A random file name in the test folder, so no test reuses a path; the empty-CSV test relies
    /// on such a path not existing yet.
    /// </summary>
    public static string Fichero(string extension) => Path.Combine(Entorno.Carpeta, Guid.NewGuid().ToString("N") + extension);
}

public class ExportTests
{
    /// <summary>
    /// The Leer row Sembrar's Correo entry should produce: user, password with quote and comma,
    /// URL, two-line notes, category Trabajo and the favourite flag.
    /// </summary>
    private const string Correo = "Correo|ana@ejemplo.es|s3creto, \"citado\"|https://correo.ejemplo.es|línea 1\nlínea 2|Trabajo|fav";
    /// <summary>
    /// Banco has no user name, URL or notes and is not a favourite, so only the title, password and
    /// category segments are filled.
    /// </summary>
    private const string Banco = "Banco||pin 1234|||Bancos|";

    [Fact]
    public async Task VaultExportadoSeImportaEnUnVaultVacio()
    {
        var (u, enc) = Boveda.Nueva();
        Boveda.Sembrar(u, enc);
        var ruta = Boveda.Fichero(".vault");
        // The counts follow from Sembrar: the deleted entry, the deleted category and the other
        // user's entry are all left out.
        Assert.Equal("Exportadas 2 entradas y 2 categorías.", await new ExportService(enc).ExportarAsync(u, ruta, "clave export"));
        // The password must not appear as plain text anywhere in the exported file.
        Assert.DoesNotContain("s3creto", File.ReadAllText(ruta));

        var (u2, enc2) = Boveda.Nueva();
        var svc = new ExportService(enc2);
        // A wrong password gets the same message as a damaged file and imports nothing: the
        // correct import that follows still reports 2 new entries.
        Assert.Equal((false, "Contraseña incorrecta o fichero dañado.", 0), await svc.ImportarAsync(u2, ruta, "clave mala"));
        Assert.Equal((true, "Importadas 2 entradas nuevas correctamente.", 2), await svc.ImportarAsync(u2, ruta, "clave export"));
        // The rows come back identical under enc2's different key, including the entry that had
        // its own IV.
        Assert.Equal(new[] { Banco, Correo }, Boveda.Leer(u2, enc2));
        using var db = new AppDbContext();
        // Categories are recreated with their names, colours and order for the new user.
        Assert.Equal(new[] { "Bancos||0", "Trabajo|#3366ff|1" },
            db.Categorias.Where(c => c.UsuarioId == u2.Id).OrderBy(c => c.Orden).AsEnumerable().Select(c => $"{c.Nombre}|{c.Color}|{c.Orden}"));
    }

    [Fact]
    public async Task ImportarVaultReviveLasBorradasYRespetaLasVivas()
    {
        var (u, enc) = Boveda.Nueva();
        Boveda.Sembrar(u, enc);
        var svc = new ExportService(enc);
        var ruta = Boveda.Fichero(".vault");
        await svc.ExportarAsync(u, ruta, "clave export");
        using (var db = new AppDbContext())
        {
            // After the export, Correo is soft-deleted locally and Banco is edited, so the backup
            // no longer matches the vault.
            db.Entradas.Single(e => e.Titulo == "Correo").EliminadoEn = DateTime.UtcNow;
            db.Entradas.Single(e => e.Titulo == "Banco").Titulo = "Banco editado";
            db.SaveChanges();
        }

        // The deleted Correo is brought back and counts as the 1 new entry. The live Banco keeps
        // its local title instead of being overwritten or duplicated by the backup copy.
        Assert.Equal((true, "Importadas 1 entradas nuevas correctamente.", 1), await svc.ImportarAsync(u, ruta, "clave export"));
        Assert.Equal(new[] { "Banco editado||pin 1234|||Bancos|", Correo }, Boveda.Leer(u, enc));
        // Importing the same file again succeeds with 0 imported and a different message, because
        // every entry now exists locally.
        Assert.Equal((true, "El vault contiene 2 entradas, pero todas ya existen en tu vault local.", 0),
            await svc.ImportarAsync(u, ruta, "clave export"));
    }

    /// <summary>
    /// Three damaged files: text that is not JSON, a Version of 2 (the message repeats that
    /// number), and Version 1 with a Salt of "%%", which is not Base64 and is reported like a wrong
    /// password.
    /// </summary>
    [Theory]
    [InlineData("no es json", "El fichero no es un vault válido.")]
    [InlineData("{\"Version\":2}", "Versión de vault no soportada (v2).")]
    [InlineData("{\"Version\":1,\"Salt\":\"%%\"}", "Contraseña incorrecta o fichero dañado.")]
    public async Task VaultDanadoSeRechazaConSuMensaje(string contenido, string mensaje)
    {
        var ruta = Boveda.Fichero(".vault");
        File.WriteAllText(ruta, contenido);
        // The service has no key set up and the user was never saved, so these rejections need
        // neither a data key nor the database.
        var svc = new ExportService(new EncriptacionService());
        Assert.Equal((false, mensaje, 0), await svc.ImportarAsync(new Usuario(), ruta, "clave"));
    }

    [Fact]
    public async Task CsvExportadoSeImportaConElMapeoDetectado()
    {
        var (u, enc) = Boveda.Nueva();
        Boveda.Sembrar(u, enc);
        var ruta = Boveda.Fichero(".csv");
        Assert.Equal("Exportadas 2 entradas en formato CSV.", await new ExportService(enc).ExportarCsvAsync(u, ruta));
        // LeerCabeceras splits the file into header columns and data lines, and returns an empty
        // error string on success.
        var (cabeceras, lineas, error) = ExportService.LeerCabeceras(ruta);
        Assert.Equal("", error);

        var (u2, enc2) = Boveda.Nueva();
        var svc = new ExportService(enc2);
        // The mapping is detected from the header ExportarCsvAsync wrote:
        // name,url,username,password,notes,folder,favorite.
        var mapeo = ExportService.DetectarMapeo(cabeceras);
        // An extra line in that column order: empty title, a URL, password "pw" and favourite 0.
        // It lands in row 3 of the count and in the third expected string.
        lineas = lineas.Append(",https://sin-titulo.es,,pw,,,0").ToArray();
        Assert.Equal((true, "Importadas 3 de 3 entradas correctamente.", 3), await svc.ImportarCsvConMapeoAsync(u2, lineas, mapeo));
        // Line breaks in notes become spaces in the CSV; a missing title takes the URL.
        Assert.Equal(new[] { Banco, Correo.Replace('\n', ' '), "https://sin-titulo.es||pw|https://sin-titulo.es|||" }, Boveda.Leer(u2, enc2));
        // A second run reads all 3 lines but adds none, and still reports success.
        Assert.Equal((true, "Se procesaron 3 entradas, pero todas ya existen en tu vault.", 0),
            await svc.ImportarCsvConMapeoAsync(u2, lineas, mapeo));
    }

    /// <summary>
    /// Each expected value lists Leer rows separated by ';', with the fields of each row separated
    /// by '|'.
    /// </summary>
    [Theory]
    [InlineData( // Bitwarden: folders matched ignoring case, notes and empty passwords skipped
        "folder,favorite,type,name,notes,fields,reprompt,login_uri,login_username,login_password,login_totp\n" +
        "Trabajo,1,login,Correo,nota,,0,https://c.es,ana,pw1,\n" +
        "trabajo,,login,Wiki,,,0,https://w.es,ana,pw2,\n" +
        ",,note,Nota segura,texto,,0,,,,\n" +
        ",,login,Sin clave,,,0,https://x.es,ana,,",
        "Correo|ana|pw1|https://c.es|nota|Trabajo|fav;Wiki|ana|pw2|https://w.es||Trabajo|")]
    [InlineData( // LastPass: secure notes have no password
        "url,username,password,totp,extra,name,grouping,fav\n" +
        "https://b.es,luis,pw3,,nota lp,Banco,Finanzas,1\n" +
        "http://sn,,,,texto seguro,Nota,Notas,0\n" +
        "https://f.es,luis,\"p,w4\",,,Foro,,0",
        "Banco|luis|pw3|https://b.es|nota lp|Finanzas|fav;Foro|luis|p,w4|https://f.es|||")]
    [InlineData( // generic: a missing title takes the URL
        "title,username,password,url,notes\nCorreo,ana,pw1,https://c.es,nota\n,ana,pw2,https://s.es,",
        "Correo|ana|pw1|https://c.es|nota||;https://s.es|ana|pw2|https://s.es|||")]
    [InlineData("name,url,username,password\nCorreo,https://c.es,ana,pw1", "Correo|ana|pw1|https://c.es|||")]
    [InlineData( // unknown header: this app's own column order
        "nombre,web,usuario,clave,notas,carpeta,favorito\nCorreo,https://c.es,ana,pw1,nota,Casa,1",
        "Correo|ana|pw1|https://c.es|nota|Casa|fav")]
    public async Task CsvDeOtrosGestoresSeImportaSegunSuCabecera(string csv, string esperado)
    {
        var (u, enc) = Boveda.Nueva();
        var ruta = Boveda.Fichero(".csv");
        File.WriteAllText(ruta, csv);
        var esperadas = esperado.Split(';');
        var svc = new ExportService(enc);
        // ImportarCsvAsync reads the file and picks the mapping from its header itself, unlike
        // ImportarCsvConMapeoAsync.
        var (exito, _, importadas) = await svc.ImportarCsvAsync(u, ruta);
        Assert.True(exito);
        Assert.Equal(esperadas.Length, importadas);
        Assert.Equal(esperadas, Boveda.Leer(u, enc));
        // Importing the same file again adds nothing.
        Assert.Equal(0, (await svc.ImportarCsvAsync(u, ruta)).importadas);
        using var db = new AppDbContext();
        // One category per distinct non-empty folder name. The first case has "Trabajo" twice,
        // which is 1, because "trabajo" was matched to it. The LastPass-format case has only
        // "Finanzas", since the skipped note row creates no "Notas" category. The generic case has
        // none.
        Assert.Equal(esperadas.Select(e => e.Split('|')[5]).Where(c => c != "").Distinct().Count(), db.Categorias.Count());
    }

    [Fact]
    public async Task CsvSeImportaConDosCategoriasVivasDelMismoNombre()
    {
        // A .vault import can leave two live "Trabajo" until a sync folds them.
        var (u, enc) = Boveda.Nueva();
        using (var db = new AppDbContext())
        {
            // Two live categories whose names differ only in case, set up before the import.
            db.Categorias.AddRange(new Categoria { UsuarioId = u.Id, Nombre = "Trabajo" }, new Categoria { UsuarioId = u.Id, Nombre = "trabajo" });
            db.SaveChanges();
        }
        var ruta = Boveda.Fichero(".csv");
        // The folder "TRABAJO" matches both existing categories once case is ignored.
        File.WriteAllText(ruta, "folder,favorite,type,name,notes,fields,reprompt,login_uri,login_username,login_password,login_totp\n" +
            "TRABAJO,,login,Correo,,,0,https://c.es,ana,pw1,");
        Assert.Equal((true, "Importadas 1 de 1 entradas correctamente.", 1), await new ExportService(enc).ImportarCsvAsync(u, ruta));
        // Either of the two categories may be chosen, so the category name is compared ignoring
        // case.
        Assert.Equal("Correo|ana|pw1|https://c.es||Trabajo|", Assert.Single(Boveda.Leer(u, enc)), ignoreCase: true);
    }

    [Fact]
    public async Task CsvVacioOSinEntradasSeRechaza()
    {
        var svc = new ExportService(new EncriptacionService());
        var soloCabecera = Boveda.Fichero(".csv");
        File.WriteAllText(soloCabecera, "name,url,username,password\n");
        var sinLogins = Boveda.Fichero(".csv");
        File.WriteAllText(sinLogins, "folder,favorite,type,name,notes,fields,reprompt,login_uri,login_username,login_password,login_totp\n,,note,Nota,texto,,0,,,,");

        // A path that was never written, so the file cannot be read at all.
        Assert.Equal("No se pudo leer el fichero.", ExportService.LeerCabeceras(Boveda.Fichero(".csv")).error);
        Assert.Equal("El fichero CSV está vacío o no tiene datos.", ExportService.LeerCabeceras(soloCabecera).error);
        // The same header-only file gives a slightly different message through ImportarCsvAsync
        // than through LeerCabeceras.
        Assert.Equal((false, "El fichero CSV está vacío o no tiene entradas.", 0), await svc.ImportarCsvAsync(new Usuario(), soloCabecera));
        // The only data row is a note, which is skipped, so nothing valid is left.
        Assert.Equal((false, "No se encontraron entradas válidas en el fichero.", 0), await svc.ImportarCsvAsync(new Usuario(), sinLogins));
        // A default CsvMapeo maps nothing usable, so even a well-formed line yields no entries.
        Assert.Equal((false, "No se encontraron entradas válidas con el mapeo indicado.", 0),
            await svc.ImportarCsvConMapeoAsync(new Usuario(), new[] { "Correo,https://c.es,ana,pw1" }, new CsvMapeo()));
    }

    [Fact]
    public async Task CsvEnZipCifradoYSin7Zip()
    {
        var (u, enc) = Boveda.Nueva();
        Boveda.Sembrar(u, enc);
        var svc = new ExportService(enc);
        var ruta = Boveda.Fichero(".zip");
        Assert.Equal("Exportadas 2 entradas en ZIP cifrado (AES-256).", await svc.ExportarCsvEnZipAsync(u, ruta, "clave zip"));

        // The archive is opened with Ionic.Zip. It must hold exactly one entry, encrypted with
        // WinZip AES-256.
        using (var zip = ZipFile.Read(ruta))
        {
            var entrada = Assert.Single(zip.Entries);
            Assert.Equal(EncryptionAlgorithm.WinZipAes256, entrada.Encryption);
            // Extracting with a wrong password throws BadPasswordException rather than producing
            // garbage.
            Assert.Throws<BadPasswordException>(() => entrada.ExtractWithPassword(new MemoryStream(), "clave mala"));
            var ms = new MemoryStream();
            entrada.ExtractWithPassword(ms, "clave zip");
            var csv = Encoding.UTF8.GetString(ms.ToArray());
            Assert.StartsWith("name,url,username,password,notes,folder,favorite", csv);
            // The field holding a comma and quotes is wrapped in quotes with its inner quotes
            // doubled, the line break in the notes becomes a space, and the favourite flag is
            // written as 1.
            Assert.Contains("Correo,https://correo.ejemplo.es,ana@ejemplo.es,\"s3creto, \"\"citado\"\"\",línea 1 línea 2,Trabajo,1", csv);
            // Banco's empty user name and URL become empty columns, and a non-favourite is written
            // as 0.
            Assert.Contains("Banco,,,pin 1234,,Bancos,0", csv);
        }

        // The test expects no 7z archiver on the machine that runs it. The 7z export then throws
        // InvalidOperationException, and the message starts with the not-installed text.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => svc.ExportarCsvEn7zAsync(u, Boveda.Fichero(".7z"), "clave"));
        Assert.StartsWith("7-Zip no está instalado.", ex.Message);
    }
}
