/*
 * Account record holding the master-password hash and salt as strings, a key-derivation version,
 * and the user's categories and entries. AppDbContext links those categories and entries through
 * UsuarioId and keeps Email unique.
 */
namespace GestorContrasenas.WPF.Models;

public class Usuario
{
    /// <summary>
    /// Id is generated on construction, so related rows can point at a new user before it is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Nombre { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string HashMaestra { get; set; } = string.Empty;
    public string SaltMaestra { get; set; } = string.Empty;
    /// <summary>
    /// Records which key-derivation scheme derives the master key (1 = PBKDF2, 2 = Argon2id,
    /// 3 = Argon2id with a second factor).
    /// </summary>
    public int KdfVersion { get; set; } = 1;
    public string? KeyVerifier { get; set; }
    public DateTime FechaCreacion { get; set; } = DateTime.UtcNow;
    public DateTime FechaModificacion { get; set; } = DateTime.UtcNow;
    public DateTime? UltimoAcceso { get; set; }
    public bool Activo { get; set; } = true;
    public DateTime? AvisoRecuperacionVisto { get; set; }

    // Navegación
    public ICollection<Categoria> Categorias { get; set; } = new List<Categoria>();
    public ICollection<Entrada> Entradas { get; set; } = new List<Entrada>();
}
