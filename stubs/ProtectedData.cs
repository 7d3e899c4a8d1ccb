// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the test
// project only: DPAPI throws PlatformNotSupportedException off Windows. Data is sealed with AES-GCM
// under a key tied to the current user and machine; anything else fails to unprotect.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private static byte[] Clave(byte[]? entropia, DataProtectionScope scope)
    {
        var usuario = scope == DataProtectionScope.CurrentUser ? Environment.UserName : string.Empty;
        var material = Encoding.UTF8.GetBytes($"dpapi|{Environment.MachineName}|{usuario}");
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, material, 32, entropia, null);
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var resultado = new byte[12 + 16 + userData.Length];
        var nonce = resultado.AsSpan(0, 12);
        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(Clave(optionalEntropy, scope), 16);
        gcm.Encrypt(nonce, userData, resultado.AsSpan(28), resultado.AsSpan(12, 16));
        return resultado;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28)
            throw new CryptographicException("Datos protegidos no válidos.");
        var plano = new byte[encryptedData.Length - 28];
        using var gcm = new AesGcm(Clave(optionalEntropy, scope), 16);
        gcm.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plano);
        return plano;
    }
}
