using System.Security.Cryptography;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace GestorContrasenas.Tests;

/// <summary>SincronizarAsync between two devices (two SQLCipher vaults) of one account.</summary>
[Collection("Servidor")]
public class SyncTests(ServidorFixture fx)
{
    // The vault path and session key are process-wide, so each device switches them in before use.
    private sealed record Dispositivo(string Vault, byte[] Clave, SyncService Sync, Usuario Usuario)
    {
        /// <summary>
        /// Pools are cleared first, so no connection opened with another device's path or key is
        /// reused. The path is set before the key.
        /// </summary>
        public void Activar()
        {
            SqliteConnection.ClearAllPools();
            DbPathService.CurrentPath = Vault;
            VaultKeyService.SetDerivedKey(Clave);
        }

        /// <summary>
        /// AddRange on the context works out each object's entity type, so categories and entries
        /// can be mixed in one call.
        /// </summary>
        public void Guardar(params object[] filas)
        {
            Activar();
            using var db = new AppDbContext();
            db.AddRange(filas);
            db.SaveChanges();
        }

        /// <summary>
        /// The modification time is bumped along with the title, which gives the sync a timestamp
        /// to compare edits by.
        /// </summary>
        public void Editar(Guid entrada, string titulo)
        {
            Activar();
            using var db = new AppDbContext();
            var e = db.Entradas.Find(entrada)!;
            e.Titulo = titulo;
            e.FechaModificacion = DateTime.UtcNow;
            db.SaveChanges();
        }

        public (List<Categoria> Categorias, List<Entrada> Entradas) Leer()
        {
            Activar();
            using var db = new AppDbContext();
            // Deleted categories are included; entries are sorted by title, so tests can assert
            // fixed positions.
            return (db.Categorias.ToList(), db.Entradas.OrderBy(e => e.Titulo).ToList());
        }

        public async Task<SyncResult> SincronizarAsync(EncriptacionService? enc = null)
        {
            Activar();
            var r = await Sync.SincronizarAsync(Usuario, enc);
            // A failed sync fails the test, with the service's message as the reason.
            Assert.True(r.Exitoso, r.Mensaje);
            return r;
        }
    }

    private static Dispositivo NuevoDispositivo(SyncService sync, string email)
    {
        // NuevoVault returns the path of the new vault, and the key now current in VaultKeyService
        // is captured as bytes so Activar can restore both. Each device gets its own local
        // Usuario; only the SyncService session ties it to the account.
        var vault = Entorno.NuevoVault();
        var usuario = new Usuario { Email = email };
        using (var db = new AppDbContext()) { db.Database.EnsureCreated(); db.Usuarios.Add(usuario); db.SaveChanges(); }
        return new(vault, Convert.FromHexString(VaultKeyService.CurrentKey), sync, usuario);
    }

    [Fact]
    public async Task Dos_vaults_de_una_cuenta_convergen()
    {
        // One data key for every device of the account.
        var enc = new EncriptacionService();
        enc.InicializarClaveConBytes(RandomNumberGenerator.GetBytes(32));
        var (syncA, _, cuenta) = await fx.CuentaAsync("Compartida-1");
        var a = NuevoDispositivo(syncA, cuenta.Email);
        // Two categories of one name on A: the older keeps the entries of the other.
        var hace = DateTime.UtcNow.AddMinutes(-1);
        // Trabajo is made a minute earlier than TRABAJO, which makes it the older one.
        var trabajo = new Categoria { UsuarioId = a.Usuario.Id, Nombre = "Trabajo", FechaCreacion = hace, FechaModificacion = hace };
        var otra = new Categoria { UsuarioId = a.Usuario.Id, Nombre = "TRABAJO" };
        var banco = new Entrada { UsuarioId = a.Usuario.Id, Titulo = "Banco", ContrasenaCifrada = enc.Cifrar("uno") };
        a.Guardar(trabajo, otra, banco,
            new Entrada { UsuarioId = a.Usuario.Id, CategoriaId = otra.Id, Titulo = "Correo", ContrasenaCifrada = enc.Cifrar("dos") });
        // 4 uploads: the 2 categories and the 2 entries.
        Assert.Equal(4, (await a.SincronizarAsync(enc)).Subidas);

        // Device B signs in; offline it made a category of the same name, later, with an entry in it.
        var b = await OtroDispositivoAsync(cuenta.Email);
        // A leading space and lower case still match "Trabajo".
        var trabajoB = new Categoria { UsuarioId = b.Usuario.Id, Nombre = " trabajo" };
        b.Guardar(trabajoB,
            new Entrada { UsuarioId = b.Usuario.Id, CategoriaId = trabajoB.Id, Titulo = "Nube", ContrasenaCifrada = enc.Cifrar("tres") });
        await b.SincronizarAsync(enc);

        var (categorias, entradas) = b.Leer();
        Assert.Equal(trabajo.Id, Assert.Single(categorias, c => c.EliminadoEn == null).Id);
        Assert.Equal(["Banco", "Correo", "Nube"], entradas.Select(e => e.Titulo));
        // Banco has no category; Correo, first moved from TRABAJO, and Nube, moved from B's twin,
        // now point at the older Trabajo.
        Assert.Equal([null, trabajo.Id, trabajo.Id], entradas.Select(e => e.CategoriaId));
        Assert.Equal("dos", enc.DescifrarAuto(entradas[1].ContrasenaCifrada, entradas[1].IV));

        // Both edit Banco; the older edit (A's) is synced last and loses. A's edit goes up with
        // its fold of TRABAJO (the deleted category and Correo moved out of it).
        a.Editar(banco.Id, "Banco A");
        b.Editar(banco.Id, "Banco B");
        await b.SincronizarAsync(enc);
        // 3 uploads: Banco, the deleted TRABAJO and the moved Correo.
        Assert.Equal(3, (await a.SincronizarAsync(enc)).Subidas);
        // B syncs once more to receive what A uploaded.
        await b.SincronizarAsync(enc);

        foreach (var d in new[] { a, b })
        {
            (categorias, entradas) = d.Leer();
            Assert.Equal(trabajo.Id, Assert.Single(categorias, c => c.EliminadoEn == null).Id);
            Assert.Equal(["Banco B", "Correo", "Nube"], entradas.Select(e => e.Titulo));
            Assert.Equal([null, trabajo.Id, trabajo.Id], entradas.Select(e => e.CategoriaId));
        }

        // A renames the kept category: the folded twins stay folded on both, and on a new device.
        trabajo.Nombre = "Oficina";
        trabajo.FechaModificacion = DateTime.UtcNow;
        a.Activar();
        // Update marks every column of the detached object as modified; Activar first makes the
        // change land in A's vault.
        using (var db = new AppDbContext()) { db.Update(trabajo); db.SaveChanges(); }
        await a.SincronizarAsync(enc);
        await b.SincronizarAsync(enc);
        await a.SincronizarAsync(enc);
        // A third device signs in from scratch and must see the same result.
        foreach (var d in new[] { a, b, await OtroDispositivoAsync(cuenta.Email) })
        {
            await d.SincronizarAsync(enc);
            (categorias, entradas) = d.Leer();
            Assert.Equal("Oficina", Assert.Single(categorias, c => c.EliminadoEn == null).Nombre);
            Assert.Equal([null, trabajo.Id, trabajo.Id], entradas.Select(e => e.CategoriaId));
        }
    }

    [Fact]
    public async Task Una_categoria_borrada_no_absorbe_a_otra_nueva_del_mismo_nombre()
    {
        var (syncA, _, cuenta) = await fx.CuentaAsync("Compartida-1");
        var a = NuevoDispositivo(syncA, cuenta.Email);
        var casa = new Categoria { UsuarioId = a.Usuario.Id, Nombre = "Casa" };
        a.Guardar(casa);
        await a.SincronizarAsync();
        // Deletion and modification share one timestamp.
        casa.EliminadoEn = casa.FechaModificacion = DateTime.UtcNow;
        a.Activar();
        using (var db = new AppDbContext()) { db.Update(casa); db.SaveChanges(); }
        await a.SincronizarAsync();

        // Later, offline, B makes a new "Casa" with an entry.
        var b = await OtroDispositivoAsync(cuenta.Email);
        var nueva = new Categoria { UsuarioId = b.Usuario.Id, Nombre = "Casa" };
        // B creates the new Casa after A's deletion, so B's Casa must survive as its own category.
        b.Guardar(nueva, new Entrada { UsuarioId = b.Usuario.Id, CategoriaId = nueva.Id, Titulo = "Alarma", ContrasenaCifrada = "x" });
        await b.SincronizarAsync();
        await a.SincronizarAsync();
        // A syncs twice, so anything it re-uploads after its first pull is checked too.
        await a.SincronizarAsync();

        foreach (var d in new[] { a, b })
        {
            var (categorias, entradas) = d.Leer();
            Assert.Equal(nueva.Id, Assert.Single(categorias, c => c.EliminadoEn == null).Id);
            Assert.Equal(nueva.Id, Assert.Single(entradas).CategoriaId);
        }
    }

    [Fact]
    public async Task La_url_de_una_entrada_llega_a_otro_vault_y_a_su_csv()
    {
        var enc = new EncriptacionService();
        enc.InicializarClaveConBytes(RandomNumberGenerator.GetBytes(32));
        var (syncA, _, cuenta) = await fx.CuentaAsync("Compartida-1");
        var a = NuevoDispositivo(syncA, cuenta.Email);
        // Saved as EntradaDetalleViewModel saves it; the upload carries only UrlCifrada.
        a.Guardar(new Entrada
        {
            UsuarioId = a.Usuario.Id, Titulo = "Nube", ContrasenaCifrada = enc.Cifrar("pw"),
            UrlCifrada = enc.Cifrar("https://nube.example.net"), Url = "https://nube.example.net"
        });
        await a.SincronizarAsync(enc);

        var b = await OtroDispositivoAsync(cuenta.Email);
        await b.SincronizarAsync(enc);
        var ruta = Boveda.Fichero(".csv");
        // B's CSV export decrypts the URL that arrived through sync.
        await new ExportService(enc).ExportarCsvAsync(b.Usuario, ruta);
        Assert.Contains("Nube,https://nube.example.net,,pw,,,0", File.ReadAllLines(ruta));
    }

    [Fact]
    public async Task Un_vault_importado_llega_a_otro_vault_con_sus_urls()
    {
        var enc = new EncriptacionService();
        enc.InicializarClaveConBytes(RandomNumberGenerator.GetBytes(32));
        // The backup comes from a separate vault with its own key; the import decrypts it with the
        // file password and encrypts the rows again with A's key.
        var (u, encCopia) = Boveda.Nueva();
        Boveda.Sembrar(u, encCopia);
        var copia = Boveda.Fichero(".vault");
        await new ExportService(encCopia).ExportarAsync(u, copia, "clave export");

        // The backup's rows are older than A's last sync: the import makes them new.
        var (syncA, _, cuenta) = await fx.CuentaAsync("Compartida-1");
        var a = NuevoDispositivo(syncA, cuenta.Email);
        // A syncs once before the import, so the import happens after its last sync time.
        await a.SincronizarAsync(enc);
        Assert.Equal(2, (await new ExportService(enc).ImportarAsync(a.Usuario, copia, "clave export")).importadas);
        await a.SincronizarAsync(enc);

        var b = await OtroDispositivoAsync(cuenta.Email);
        await b.SincronizarAsync(enc);
        var entradas = b.Leer().Entradas;
        Assert.Equal(["Banco", "Correo"], entradas.Select(e => e.Titulo));
        // B receives UrlCifrada and decrypts it with the entry's own IV.
        Assert.Equal("https://correo.ejemplo.es", enc.DescifrarAuto(entradas[1].UrlCifrada!, entradas[1].IV));
    }

    /// <summary>
    /// A new device signs in with fresh settings; every account in this class uses the password
    /// "Compartida-1".
    /// </summary>
    private async Task<Dispositivo> OtroDispositivoAsync(string email)
    {
        var sync = new SyncService(fx.Ajustes());
        Assert.True((await sync.LoginCompletoAsync(email, "Compartida-1")).Exito);
        return NuevoDispositivo(sync, email);
    }
}
