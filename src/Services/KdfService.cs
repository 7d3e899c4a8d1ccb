using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace GestorContrasenas.WPF.Services;

/// <summary>
/// Derives every vault key from the master password. Changing any constant, info string or byte
/// layout here changes the keys, and existing vaults no longer open.
/// </summary>
public static class KdfService
{
    // Argon2id parámetros recomendados por OWASP 2024
    private const int Argon2MemoriaKB  = 65536;  // 64 MB
    private const int Argon2Iteraciones = 3;
    private const int Argon2Paralelismo = 1;
    private const int MasterKeyBytes    = 32;

    // HKDF infos — únicos por propósito, versionados por si cambian en el futuro
    private static readonly byte[] InfoDbKey    = Encoding.UTF8.GetBytes("mirolor_db_v2");
    private static readonly byte[] InfoDataKey  = Encoding.UTF8.GetBytes("mirolor_data_v2");

    // Plaintext fijo para verificación GCM (keyVerifier)
    private static readonly byte[] VerifierPlaintext = Encoding.UTF8.GetBytes("mirolor_key_verifier_v2");

    // ── Derivar masterKey según KDF version ───────────────────────────────────

    /// <summary>
    /// Deriva la clave maestra de 32 bytes según la versión del KDF.
    /// v1: PBKDF2(contraseña, salt) — compatibilidad hacia atrás.
    /// v2: Argon2id(contraseña, saltMaestra) — KDF moderno sin segundo factor.
    /// v3: Argon2id(contraseña + segundoFactor, saltMaestra) — dos factores.
    /// </summary>
    public static byte[] DerivarMasterKey(
        string contrasena,
        string? segundoFactor,
        string saltBase64,
        int kdfVersion)
    {
        // An invalid Base64 salt throws FormatException before any derivation starts.
        var salt = Convert.FromBase64String(saltBase64);

        // v2 feeds the password in twice. A v3 call with a null second factor therefore gives
        // exactly the same key as v2.
        return kdfVersion switch
        {
            1 => DerivarV1(contrasena, salt),
            2 => DerivarArgon2(contrasena, contrasena, salt),
            3 => DerivarArgon2(contrasena, segundoFactor ?? contrasena, salt),
            _ => throw new ArgumentException($"Versión KDF no soportada: {kdfVersion}")
        };
    }

    /// <summary>
    /// The 300,000 iterations are part of the key; existing v1 vaults depend on this value.
    /// </summary>
    private static byte[] DerivarV1(string contrasena, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(contrasena),
            salt, 300_000,
            HashAlgorithmName.SHA256,
            MasterKeyBytes);

    private static byte[] DerivarArgon2(string factor1, string factor2, byte[] salt)
    {
        // The two factors are concatenated with no separator. For example, "abc" and "123" give
        // the 6 bytes of "abc123".
        var input = new byte[
            Encoding.UTF8.GetByteCount(factor1) +
            Encoding.UTF8.GetByteCount(factor2)];

        var b1 = Encoding.UTF8.GetBytes(factor1);
        var b2 = Encoding.UTF8.GetBytes(factor2);
        b1.CopyTo(input, 0);
        b2.CopyTo(input, b1.Length);

        try
        {
            using var argon2 = new Argon2id(input)
            {
                Salt               = salt,
                MemorySize         = Argon2MemoriaKB,
                Iterations         = Argon2Iteraciones,
                DegreeOfParallelism = Argon2Paralelismo,
            };
            // This always returns 32 bytes, the size AES-256 and SQLCipher expect here.
            return argon2.GetBytes(MasterKeyBytes);
        }
        finally
        {
            // Limpiar el buffer intermedio del input
            CryptographicOperations.ZeroMemory(input);
        }
    }

    // ── Derivar dbKey y dataKey con HKDF-SHA256 ───────────────────────────────

    /// <returns>32 bytes, la clave de SQLCipher</returns>
    public static byte[] DerivarDbKey(byte[] masterKey) =>
        HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            masterKey,
            outputLength: MasterKeyBytes,
            salt: null,
            info: InfoDbKey);

    /// <summary>
    /// The different info string makes dataKey independent of dbKey, even though both come from the
    /// same masterKey.
    /// </summary>
    public static byte[] DerivarDataKey(byte[] masterKey) =>
        HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            masterKey,
            outputLength: MasterKeyBytes,
            salt: null,
            info: InfoDataKey);

    // ── keyVerifier — verificar que dataKey es correcta ───────────────────────

    /// <summary>
    /// Genera keyVerifier: encripta un texto fijo con dataKey via AES-256-GCM.
    /// Al presionar "Abrir" se intenta desencriptar — falla = contraseña incorrecta.
    /// Formato: [12 nonce][16 tag][N ciphertext] → Base64
    /// </summary>
    public static string GenerarKeyVerifier(byte[] dataKey)
    {
        // The plaintext is 23 bytes, so the result is 12 + 16 + 23 = 51 bytes, or 68 Base64
        // characters. A new random nonce makes each call return a different string.
        var nonce      = new byte[12];
        var tag        = new byte[16];
        var ciphertext = new byte[VerifierPlaintext.Length];
        RandomNumberGenerator.Fill(nonce);

        // dataKey must be 32 bytes for AES-256; the 16 sets the tag size.
        using var gcm = new AesGcm(dataKey, 16); // AES-256-GCM
        gcm.Encrypt(nonce, VerifierPlaintext, ciphertext, tag);

        var resultado = new byte[12 + 16 + ciphertext.Length];
        nonce.CopyTo(resultado, 0);
        tag.CopyTo(resultado, 12);
        ciphertext.CopyTo(resultado, 28);

        return Convert.ToBase64String(resultado);
    }

    /// <summary>
    /// Verifica si dataKey es correcta desencriptando el keyVerifier.
    /// Retorna false si falla (contraseña incorrecta) — práctico para v3.
    /// </summary>
    public static bool ValidarKeyVerifier(byte[] dataKey, string keyVerifierBase64)
    {
        try
        {
            var datos      = Convert.FromBase64String(keyVerifierBase64);
            // 29 is the 28-byte header plus at least one byte of ciphertext.
            if (datos.Length < 29) return false;
            var nonce      = datos[..12];
            var tag        = datos[12..28];
            var ciphertext = datos[28..];
            var plaintext  = new byte[ciphertext.Length];

            using var gcm = new AesGcm(dataKey, 16);
            gcm.Decrypt(nonce, ciphertext, tag, plaintext);

            // A wrong key already fails in Decrypt through the tag check. This comparison also
            // rejects a valid blob made for some other plaintext.
            return plaintext.AsSpan().SequenceEqual(VerifierPlaintext);
        }
        catch { return false; }
    }
}
