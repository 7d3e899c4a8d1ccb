using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GestorContrasenas.WPF.Services;

/// <summary>
/// Gestiona la clave de cifrado SQLCipher de la sesión.
/// </summary>
internal static class VaultKeyService
{
    /// <summary>
    /// Session key bytes; null means the vault is locked.
    /// </summary>
    private static byte[]? _sessionKeyBytes;

    /// <summary>
    /// Clave de cifrado de la B.D. en formato hexadecimal string (requerido por SQLCipher).
    /// Lanza excepción si no se llamó a SetDerivedKey() antes.
    /// </summary>
    public static string CurrentKey
    {
        get
        {
            if (_sessionKeyBytes == null)
                throw new InvalidOperationException("VaultKeyService: no hay clave de sesión activa. Llama a SetDerivedKey() antes de abrir el vault.");
            // Lowercase hex of 32 bytes gives a 64-character key string.
            return Convert.ToHexString(_sessionKeyBytes).ToLowerInvariant();
        }
    }

    /// <summary>Limpia la clave en memoria. Llamar en logout.</summary>
    public static void Clear()
    {
        if (_sessionKeyBytes != null)
        {
            // Zeroed before dropping the reference so the key bytes do not linger in memory.
            CryptographicOperations.ZeroMemory(_sessionKeyBytes);
            _sessionKeyBytes = null;
        }
    }

    /// <summary>
    /// Indica si hay una clave derivada de contraseña activa en memoria.
    /// Cuando es false, hay que invocar SetDerivedKey() antes de
    /// crear/abrir el vault.
    /// </summary>
    public static bool UsandoClaveDerivada => _sessionKeyBytes != null;

    /// <summary>
    /// Configura la clave de la bóveda a partir de los bytes derivados.
    /// Evita usar una clave criptográfica fija en el código.
    /// </summary>
    public static void SetDerivedKey(byte[] dbKeyBytes)
    {
        // Only a 32-byte key is accepted; null or any other length throws.
        if (dbKeyBytes == null || dbKeyBytes.Length != 32)
            throw new ArgumentException("db_key debe tener exactamente 32 bytes.", nameof(dbKeyBytes));

        // Wipes any previous session key before replacing it.
        if (_sessionKeyBytes != null)
            CryptographicOperations.ZeroMemory(_sessionKeyBytes);

        // Copies into a private array, so later changes to the caller's buffer do not alter the
        // session key.
        _sessionKeyBytes = new byte[32];
        dbKeyBytes.CopyTo(_sessionKeyBytes, 0);
    }

    // ---- Segundo factor (segunda contraseña) ----
    // Persistimos el segundo factor en un fichero fuera de la bóveda para
    // no tener que inicializar una conexión a SQLCipher solo para leer ese
    // valor.  El fichero se cifra con DPAPI del usuario, por lo que solo es
    // legible en la misma máquina con la misma cuenta.

    private static string Factor2Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirolor");

    private static string GetFactor2Path(string email)
    {
        var safe = email.Replace("@", "_at_").Replace(".", "_dot_").Replace("+", "_").Replace("/", "_");
        return Path.Combine(Factor2Dir, $"f2_{safe}.dat");
    }

    /// <summary>Guarda el segundo factor cifrado con DPAPI.</summary>
    public static void GuardarSegundoFactor(string email, string factor2)
    {
        // Failures are swallowed, so a caller cannot tell whether the factor was saved.
        try
        {
            Directory.CreateDirectory(Factor2Dir);
            // CurrentUser scope: another Windows account, or another machine, cannot decrypt the
            // file.
            var cifrado = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(factor2),
                optionalEntropy: null,
                scope: DataProtectionScope.CurrentUser);
            File.WriteAllBytes(GetFactor2Path(email), cifrado);
        }
        catch
        {
            // Fallo silencioso: si DPAPI/filesystem falla, mejor no bloquear el login.
        }
    }

    /// <summary>Recupera y descifra el segundo factor.</summary>
    public static string? ObtenerSegundoFactor(string email)
    {
        // Returns null both when no file exists and when reading or decryption fails.
        try
        {
            var path = GetFactor2Path(email);
            if (!File.Exists(path)) return null;
            var cifrado = File.ReadAllBytes(path);
            var descifrado = ProtectedData.Unprotect(cifrado, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(descifrado);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Elimina el fichero del segundo factor.</summary>
    public static void EliminarSegundoFactor(string email)
    {
        // Errors are ignored, so the file may still exist after this returns.
        try
        {
            var path = GetFactor2Path(email);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }
}
