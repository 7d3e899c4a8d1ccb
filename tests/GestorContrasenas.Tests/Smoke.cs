using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using Microsoft.Data.Sqlite;
using Xunit;
namespace GestorContrasenas.Tests;
public class Smoke
{
    [Fact]
    public void VaultCifrado()
    {
        var ruta = Entorno.NuevoVault();
        using (var db = new AppDbContext()) { db.Database.EnsureCreated(); db.Usuarios.Add(new Usuario { Email = "a@b.c" }); db.SaveChanges(); }
        var bytes = File.ReadAllBytes(ruta);
        Assert.DoesNotContain("SQLite format", System.Text.Encoding.ASCII.GetString(bytes, 0, 16));
        SqliteConnection.ClearAllPools();
        VaultKeyService.SetDerivedKey(new byte[32]);
        var ex = Assert.ThrowsAny<SqliteException>(() => { using var db = new AppDbContext(); db.Usuarios.ToList(); });
        Assert.Equal(26, ex.SqliteErrorCode);
    }
}
