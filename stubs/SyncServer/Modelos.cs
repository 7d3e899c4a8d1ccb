/*
 * Request, response and stored-account shapes for the in-memory sync server's endpoints; Cuenta
 * keeps each account's synced categories and entries keyed by Guid.
 */
namespace SyncServer;

public class Cuenta
{
    public required string Email { get; init; }
    public required string HashMaestra { get; set; }
    public required string Salt { get; set; }
    public string? HashRecuperacion { get; set; }
    public string? ClaveCifrada { get; set; }
    public string? SaltRecuperacion { get; set; }
    public bool Verificado { get; set; }
    public string? Codigo { get; set; }
    public int KdfVersion { get; set; } = 1;
    public string? KeyVerifier { get; set; }
    public DateTime? AvisoRecuperacionVisto { get; set; }
    public Dictionary<Guid, CategoriaSync> Categorias { get; } = [];
    public Dictionary<Guid, EntradaSync> Entradas { get; } = [];
}

public record RegistroPeticion(string Email, string? Contrasena, string HashMaestra, string Salt,
    string? HashRecuperacion, string? ClaveCifrada, string? SaltRecuperacion);
public record CodigoPeticion(string Email, string? Codigo);
public record EmailPeticion(string Email);
// The device fields the client also sends are ignored.
public record LoginPeticion(string Email, string Contrasena);
public record ContrasenaPeticion(string? NuevaHashMaestra, string? NuevoSalt, string? NuevoHashRecuperacion,
    string? NuevaClaveCifrada, string? NuevoSaltRecuperacion);
public record KdfPeticion(int KdfVersion, string? KeyVerifier);
public record SubidaPeticion(DateTime UltimaSync, string? DeviceId, DateTime? AvisoRecuperacionVisto,
    List<CategoriaSync>? Categorias, List<EntradaSync>? Entradas);

public record CategoriaSync(Guid Id, string Nombre, string? Icono, string? Color, int Orden,
    DateTime FechaModificacion, DateTime? EliminadoEn);
public record EntradaSync(Guid Id, Guid? CategoriaId, string Titulo, string? UsuarioCifrado, string ContrasenaCifrada,
    string? UrlCifrada, string? NotasCifradas, string IV, string? Url, bool Favorito, DateTime? FechaExpiracion,
    DateTime FechaModificacion, DateTime? EliminadoEn);

public record LoginRespuesta(string Token, DateTime Expira, string HashMaestra, string SaltMaestra, int KdfVersion,
    string? KeyVerifier, DateTime? AvisoRecuperacionVisto, List<MensajeRespuesta> Mensajes);
public record MensajeRespuesta(string Mensaje, string Tipo);
public record ErrorRespuesta(string Codigo, string Mensaje);
public record RecuperarRespuesta(string Token, DateTime Expira, string? ClaveRecuperacionCifrada,
    string? SaltRecuperacion, string SaltMaestra);
public record Descarga(List<CategoriaSync> Categorias, List<EntradaSync> Entradas, DateTime? AvisoRecuperacionVisto);
public record VersionRespuesta(string Version, string Url, bool Urgente);
