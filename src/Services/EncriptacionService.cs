/*
 * Keeps one secret key in memory per instance, set either by PBKDF2 from a password and base64
 * salt or by copying 32 raw bytes, and uses it to encrypt and decrypt strings. New data is
 * AES-GCM, written as "3:" plus base64 of nonce, tag and ciphertext. DescifrarAuto picks that
 * format by its prefix and otherwise falls back to AES-CBC, with the IV passed separately or
 * stored as the first 16 bytes. Every instance method that needs the key throws
 * InvalidOperationException until one is set. Recovery wraps the held key under a key derived from
 * an emergency code and can later restore it, while the static helpers hash passwords with BCrypt
 * and generate salts and codes without touching the key.
 */
using BCrypt.Net;
using System.Security.Cryptography;
using System.Text;

namespace GestorContrasenas.WPF.Services;

public class EncriptacionService
{
    /// <summary>
    /// Null means no key, which TieneClave reports and the crypto methods reject; LimpiarClave
    /// zeroes the bytes before dropping the reference.
    /// </summary>
    private byte[]? _claveMaestra;

    public void InicializarClave(string contrasena, string saltBase64)
    {
        byte[] salt = Convert.FromBase64String(saltBase64);
        // The same password and salt always give the same 32 bytes, so data encrypted in an
        // earlier session decrypts after deriving again; a malformed salt makes FromBase64String
        // throw FormatException.
        _claveMaestra = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(contrasena),
            salt,
            iterations: 300_000,
            hashAlgorithm: HashAlgorithmName.SHA256,
            outputLength: 32); // 32 bytes = 256 bits - AES-256
    }

    /// <summary>
    /// The bytes are copied, so the caller may clear its own array afterwards without affecting the
    /// key held here.
    /// </summary>
    public void InicializarClaveConBytes(byte[] dataKey)
    {
        if (dataKey == null || dataKey.Length != 32)
            throw new ArgumentException("La data_key debe tener exactamente 32 bytes.", nameof(dataKey));

        // Any key already held is zeroed before the new array replaces it.
        LimpiarClave();
        _claveMaestra = new byte[32];
        dataKey.CopyTo(_claveMaestra, 0);
    }

    /// <summary>
    /// Calling it with no key set does nothing, so it can be called more than once.
    /// </summary>
    public void LimpiarClave()
    {
        if (_claveMaestra != null)
        {
            CryptographicOperations.ZeroMemory(_claveMaestra);
            _claveMaestra = null;
        }
    }

    public bool TieneClave => _claveMaestra != null;

    // Genera un salt aleatorio para nuevo usuario
    public static string GenerarSalt()
    {
        // 32 random bytes encode to a 44-character base64 string.
        byte[] salt = RandomNumberGenerator.GetBytes(32);
        return Convert.ToBase64String(salt);
    }

    // Hash de contraseña con BCrypt (para login)
    public static string HashContrasena(string contrasena)
        => BCrypt.Net.BCrypt.HashPassword(contrasena, workFactor: 12); // workFactor 12 = buena seguridad

    /// <summary>
    /// BCrypt reads the salt and work factor from the stored hash, so hashes from HashContrasena
    /// verify with no extra parameters.
    /// </summary>
    public static bool VerificarContrasena(string contrasena, string hash)
        => BCrypt.Net.BCrypt.Verify(contrasena, hash);

    // Cifrar un texto con la clave maestra del usuario
    public string Cifrar(string texto)
    {
        if (_claveMaestra == null)
            throw new InvalidOperationException("La clave maestra no está inicializada.");

        byte[] plainBytes = Encoding.UTF8.GetBytes(texto);
        byte[] nonce = new byte[AesGcm.NonceByteSizes.MaxSize];   // 12 bytes
        byte[] tag   = new byte[AesGcm.TagByteSizes.MaxSize];     // 16 bytes
        // GCM does not pad, so the ciphertext is exactly as long as the UTF-8 plaintext, and the
        // tag is produced separately.
        byte[] cipherBytes = new byte[plainBytes.Length];

        // A fresh random nonce on every call keeps a nonce from being reused under the same key,
        // which GCM needs for its guarantees.
        RandomNumberGenerator.Fill(nonce);

        using var aesGcm = new AesGcm(_claveMaestra, AesGcm.TagByteSizes.MaxSize);
        aesGcm.Encrypt(nonce, plainBytes, cipherBytes, tag);

        // Formato: nonce(12) + tag(16) + ciphertext
        byte[] combined = new byte[nonce.Length + tag.Length + cipherBytes.Length];
        nonce.CopyTo(combined, 0);
        tag.CopyTo(combined, nonce.Length);
        cipherBytes.CopyTo(combined, nonce.Length + tag.Length);

        // Example: "hola" is 4 bytes, so combined is 12+16+4 = 32 bytes, or 44 base64 characters,
        // giving a 46-character result; base64 never contains ':', so the prefix cannot be
        // mistaken for legacy data.
        return "3:" + Convert.ToBase64String(combined);
    }

    private string DescifrarGCM(string base64Data)
    {
        if (_claveMaestra == null)
            throw new InvalidOperationException("La clave maestra no está inicializada.");

        byte[] combined  = Convert.FromBase64String(base64Data);
        // These offsets mirror Cifrar's layout; a wrong key or altered data makes Decrypt throw a
        // CryptographicException instead of returning text.
        byte[] nonce     = combined[..12];
        byte[] tag       = combined[12..28];
        byte[] cipherBytes = combined[28..];
        byte[] plainBytes  = new byte[cipherBytes.Length];

        using var aesGcm = new AesGcm(_claveMaestra, AesGcm.TagByteSizes.MaxSize);
        aesGcm.Decrypt(nonce, cipherBytes, tag, plainBytes);

        return Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>
    /// The prefix is checked first; without it, a non-empty IV means the IV was stored apart, and a
    /// null or empty one means it is embedded in the data.
    /// </summary>
    public string DescifrarAuto(string textoCifradoBase64, string? ivBase64)
    {
        if (textoCifradoBase64.StartsWith("3:", StringComparison.Ordinal))
            return DescifrarGCM(textoCifradoBase64[2..]);
        if (!string.IsNullOrEmpty(ivBase64))
            return Descifrar(textoCifradoBase64, ivBase64);
        return Descifrar(textoCifradoBase64);
    }

    private string Descifrar(string textoCifradoBase64)
    {
        if (_claveMaestra == null)
            throw new InvalidOperationException("La clave maestra no está inicializada.");

        byte[] combined = Convert.FromBase64String(textoCifradoBase64);
        // This is the legacy layout with the IV in front; Aes.Create defaults to CBC with PKCS7
        // padding, so a wrong key usually fails at TransformFinalBlock.
        byte[] iv = combined[..16];
        byte[] cipher = combined[16..];

        using var aes = Aes.Create();
        aes.Key = _claveMaestra;
        aes.IV = iv;
        using var decryptor = aes.CreateDecryptor();
        byte[] result = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
        return Encoding.UTF8.GetString(result);
    }

    // Cifrar con clave maestra y devolver solo el texto cifrado (IV guardado aparte)
    public string Cifrar(string texto, string ivBase64)
    {
        if (_claveMaestra == null)
            throw new InvalidOperationException("La clave maestra no está inicializada.");

        using var aes = Aes.Create();
        aes.Key = _claveMaestra;
        aes.IV = Convert.FromBase64String(ivBase64);
        using var encryptor = aes.CreateEncryptor();
        byte[] plain = Encoding.UTF8.GetBytes(texto);
        return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
    }

    public string Descifrar(string textoCifradoBase64, string ivBase64)
    {
        if (_claveMaestra == null)
            throw new InvalidOperationException("La clave maestra no está inicializada.");

        using var aes = Aes.Create();
        aes.Key = _claveMaestra;
        aes.IV = Convert.FromBase64String(ivBase64);
        using var decryptor = aes.CreateDecryptor();
        byte[] cipher = Convert.FromBase64String(textoCifradoBase64);
        byte[] result = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
        return Encoding.UTF8.GetString(result);
    }

    // Genera un código de emergencia aleatorio
    public static string GenerarCodigoEmergencia()
    {
        // Ej: A3F2B-B7K1C-M9P4D-X2Q8E (4 grupos de 5 caracteres alfanuméricos)
        const string alfabeto = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // sin O,I,0,1 (ambiguos)
        // The alphabet has 32 symbols and 256 is a multiple of 32, so b % 32 makes every symbol
        // equally likely; the result is 20 symbols plus 3 dashes.
        string[] grupos = new string[4];
        for (int i = 0; i < 4; i++)
        {
            byte[] bytes = RandomNumberGenerator.GetBytes(5);
            grupos[i] = new string(bytes.Select(b => alfabeto[b % alfabeto.Length]).ToArray());
        }
        return string.Join("-", grupos);
    }

    // Protege la clave maestra con el código de emergencia (en recuperación)
    public string CifrarClaveParaRecuperacion(string codigoEmergencia, string saltBase64)
    {
        if (_claveMaestra == null)
            throw new InvalidOperationException("La clave maestra no está inicializada.");

        // Derivar clave del código de emergencia
        byte[] salt = Convert.FromBase64String(saltBase64);
        // Removing dashes gives the same key whether the code is typed with or without them; case
        // is not normalised, so it still matters.
        string codigoLimpio = codigoEmergencia.Replace("-", ""); // Normalizar
        // The parameters here must match RestaurarClaveDesdeRecuperacion, and the same salt has to
        // be passed there to rebuild this key.
        byte[] claveDeCodigo = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(codigoLimpio),
            salt,
            300000,
            HashAlgorithmName.SHA256,
            32);

        byte[] nonce = new byte[12];
        byte[] tag   = new byte[16];
        byte[] cipherBytes = new byte[_claveMaestra.Length];
        RandomNumberGenerator.Fill(nonce);

        using var aesGcm = new AesGcm(claveDeCodigo, 16);
        // The held key is the plaintext; a 32-byte key yields 12+16+32 = 60 bytes, or 80 base64
        // characters after "R:".
        aesGcm.Encrypt(nonce, _claveMaestra, cipherBytes, tag);

        byte[] combined = new byte[nonce.Length + tag.Length + cipherBytes.Length];
        nonce.CopyTo(combined, 0);
        tag.CopyTo(combined, 12);
        cipherBytes.CopyTo(combined, 28);
        return "R:" + Convert.ToBase64String(combined);
    }

    // Restaura la clave maestra desde el código de emergencia (en recuperación)
    public bool RestaurarClaveDesdeRecuperacion(string codigoEmergencia, string saltBase64, string claveCifradaBase64)
    {
        // Any failure (bad base64, short data, tag mismatch, padding error) returns false, and
        // _claveMaestra changes only after a successful decrypt.
        try
        {
            byte[] salt = Convert.FromBase64String(saltBase64);
            string codigoLimpio = codigoEmergencia.Replace("-", "");
            byte[] claveDeCodigo = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(codigoLimpio),
                salt,
                300000,
                HashAlgorithmName.SHA256,
                32);

            if (claveCifradaBase64.StartsWith("R:", StringComparison.Ordinal))
            {
                byte[] combinedR = Convert.FromBase64String(claveCifradaBase64[2..]);
                byte[] nonce     = combinedR[..12];
                byte[] tag       = combinedR[12..28];
                byte[] cipher    = combinedR[28..];
                byte[] plain     = new byte[cipher.Length];

                using var aesGcm = new AesGcm(claveDeCodigo, 16);
                aesGcm.Decrypt(nonce, cipher, tag, plain);
                // Decrypt returns only when the tag matches, which shows the code and salt were
                // right, so the decrypted bytes become the key.
                _claveMaestra = plain;
                return true;
            }

            // Legacy AES-CBC: primeros 16 bytes = IV, resto = texto cifrado
            byte[] combined = Convert.FromBase64String(claveCifradaBase64);
            byte[] iv      = combined[..16];
            byte[] cifrado = combined[16..];

            using var aes = Aes.Create();
            aes.Key = claveDeCodigo;
            aes.IV = iv;
            using var decryptor = aes.CreateDecryptor();
            // CBC has no tag, so a wrong code is caught by a padding error or, when the padding
            // happens to pass, by a result that is not a 32-byte key.
            byte[] clave = decryptor.TransformFinalBlock(cifrado, 0, cifrado.Length);
            if (clave.Length != 32) return false;
            _claveMaestra = clave;
            return true;
        }
        catch { return false; }
    }
}
