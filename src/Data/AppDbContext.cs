/*
 * Entity Framework Core context for a SQLite database that holds users, categories, entries,
 * custom fields and cached favicons. The constructor captures the file path, and OnConfiguring
 * adds the session key as the connection password. VaultKeyService.SetDerivedKey must therefore
 * run before the context is first used. OnModelCreating sets the keys, the unique indexes and the
 * links from each category and entry to a user, from an entry to an optional category, and from a
 * custom field to an entry.
 */
using Microsoft.EntityFrameworkCore;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;

namespace GestorContrasenas.WPF.Data
{
    public class AppDbContext : DbContext
    {
        private readonly string _dbPath;

        public DbSet<Usuario> Usuarios { get; set; }
        public DbSet<Categoria> Categorias { get; set; }
        public DbSet<Entrada> Entradas { get; set; }
        public DbSet<CampoPersonalizado> CamposPersonalizados { get; set; }
        public DbSet<FaviconCache> FaviconCache { get; set; }

        public AppDbContext()
        {
            // The path string is captured once, so this instance keeps the path that was current
            // at construction.
            _dbPath = DbPathService.CurrentPath;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            // CurrentKey throws InvalidOperationException when no key is set; otherwise it gives
            // 32 bytes as 64 lowercase hex characters.
            options.UseSqlite($"Data Source={_dbPath};Password={VaultKeyService.CurrentKey}");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Usuario>(e =>
            {
                e.HasKey(x => x.Id);
                // Saving a second user with an existing Email fails on this unique index.
                e.HasIndex(x => x.Email).IsUnique();
            });

            modelBuilder.Entity<Categoria>(e =>
            {
                e.HasKey(x => x.Id);
                e.HasOne(x => x.Usuario)
                    .WithMany(u => u.Categorias)
                    .HasForeignKey(x => x.UsuarioId);
            });

            modelBuilder.Entity<Entrada>(e =>
            {
                e.HasKey(x => x.Id);
                e.HasOne(x => x.Usuario)
                    .WithMany(u => u.Entradas)
                    .HasForeignKey(x => x.UsuarioId);
                // CategoriaId is a nullable Guid, so this link is optional and an entry may have
                // no category.
                e.HasOne(x => x.Categoria)
                    .WithMany(c => c.Entradas)
                    .HasForeignKey(x => x.CategoriaId);
            });

            modelBuilder.Entity<CampoPersonalizado>(e =>
            {
                e.HasKey(x => x.Id);
                e.HasOne(x => x.Entrada)
                    .WithMany(en => en.CamposPersonalizados)
                    .HasForeignKey(x => x.EntradaId);
            });

            modelBuilder.Entity<FaviconCache>(e =>
            {
                e.HasKey(x => x.Id);
                e.HasIndex(x => x.Dominio).IsUnique();
            });
        }
    }
}
