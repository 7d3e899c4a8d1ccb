/*
 * Tests EncriptacionService. Fresh output is "3:"-prefixed and different on each call, and
 * DescifrarAuto also reads older CBC text, with the IV either passed separately or placed in
 * front. Other tests reject a missing, wrong-size or foreign key and tampered data. The
 * emergency-code tests wrap the key under a code and restore it, including from an older
 * CBC-wrapped blob.
 */
using System.Security.Cryptography;
using System.Text;
using GestorContrasenas.WPF.Services;
using Xunit;

namespace GestorContrasenas.Tests;

public class CifradoTests
{
    /// <summary>
    /// Also returns the raw 32-byte key so a test can build old-format ciphertext under the same
    /// key.
    /// </summary>
    private static (EncriptacionService enc, byte[] clave) ConClave()
    {
        var clave = RandomNumberGenerator.GetBytes(32);
        var enc = new EncriptacionService();
        enc.InicializarClaveConBytes(clave);
        return (enc, clave);
    }

    /// <summary>The older CBC layout: IV in the first 16 bytes, then the ciphertext.</summary>
    private static string CbcConIv(byte[] clave, byte[] texto)
    {
        using var aes = Aes.Create();
        aes.Key = clave;
        var iv = RandomNumberGenerator.GetBytes(16);
        // EncryptCbc pads with PKCS7 by default, so the blob is 16 IV bytes followed by whole
        // 16-byte blocks.
        return Convert.ToBase64String(iv.Concat(aes.EncryptCbc(texto, iv)).ToArray());
    }

    [Fact]
    public void CifrarYDescifrarEnGcmYEnLosFormatosCbcAntiguos()
    {
        var (enc, clave) = ConClave();
        var iv = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

        var gcm = enc.Cifrar("contraseña ñ €");
        Assert.StartsWith("3:", gcm);
        // The same text encrypts differently each time, so two calls never share output.
        Assert.NotEqual(gcm, enc.Cifrar("contraseña ñ €"));
        Assert.Equal("contraseña ñ €", enc.DescifrarAuto(gcm, iv));
        // Passing an IV to Cifrar gives the older format, whose IV travels apart from the
        // ciphertext.
        Assert.Equal("con IV aparte", enc.DescifrarAuto(enc.Cifrar("con IV aparte", iv), iv));
        var cbc = CbcConIv(clave, Encoding.UTF8.GetBytes("IV delante"));
        // Both a null and an empty IV make DescifrarAuto take the IV from the first 16 bytes.
        Assert.Equal("IV delante", enc.DescifrarAuto(cbc, null));
        Assert.Equal("IV delante", enc.DescifrarAuto(cbc, ""));
    }

    [Fact]
    public void CifradoRechazaClaveAusenteAjenaODatosAlterados()
    {
        var enc = new EncriptacionService();
        Assert.Equal("La clave maestra no está inicializada.", Assert.Throws<InvalidOperationException>(() => enc.Cifrar("x")).Message);
        Assert.Throws<ArgumentException>(() => enc.InicializarClaveConBytes(new byte[16]));

        (enc, _) = ConClave();
        var cifrado = enc.Cifrar("secreto");
        // Strips the "3:" prefix before decoding; flipping one bit of the last byte must make
        // decryption throw instead of returning altered text.
        var alterado = Convert.FromBase64String(cifrado[2..]);
        alterado[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => enc.DescifrarAuto("3:" + Convert.ToBase64String(alterado), null));
        // A different random key cannot read the text.
        Assert.ThrowsAny<CryptographicException>(() => ConClave().enc.DescifrarAuto(cifrado, null));
        enc.LimpiarClave();
        // With the key cleared, decryption fails as a usage error, not as a cryptographic one.
        Assert.Throws<InvalidOperationException>(() => enc.DescifrarAuto(cifrado, null));
    }

    [Fact]
    public void CodigoDeEmergenciaRecuperaLaClave()
    {
        var enc = new EncriptacionService();
        enc.InicializarClave("Maestra#2024", EncriptacionService.GenerarSalt());
        var secreto = enc.Cifrar("mi secreto");
        var codigo = EncriptacionService.GenerarCodigoEmergencia();
        // Four dash-separated groups of five characters from an alphabet without I, O, 0 and 1.
        Assert.Matches("^[A-HJ-NP-Z2-9]{5}(-[A-HJ-NP-Z2-9]{5}){3}$", codigo);
        var salt = EncriptacionService.GenerarSalt();
        var blob = enc.CifrarClaveParaRecuperacion(codigo, salt);
        Assert.StartsWith("R:", blob);

        // The code is accepted with or without its dashes.
        foreach (var tecleado in new[] { codigo, codigo.Replace("-", "") })
        {
            var recuperada = new EncriptacionService();
            Assert.True(recuperada.RestaurarClaveDesdeRecuperacion(tecleado, salt, blob));
            Assert.Equal("mi secreto", recuperada.DescifrarAuto(secreto, null));
        }
        var mal = new EncriptacionService();
        // A wrong code returns false and leaves no key set.
        Assert.False(mal.RestaurarClaveDesdeRecuperacion("AAAAA-BBBBB-CCCCC-DDDDD", salt, blob));
        Assert.False(mal.TieneClave);
    }

    [Fact]
    public void CodigoDeEmergenciaAbreElBlobCbcAntiguo()
    {
        var (enc, clave) = ConClave();
        var salt = EncriptacionService.GenerarSalt();
        // PBKDF2-SHA256 with 300000 iterations and 32 output bytes over the code without dashes;
        // the restore below gets the dashed form, so it must strip dashes before deriving.
        var claveDeCodigo = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes("ABCDE23456FGHJK789MN"),
            Convert.FromBase64String(salt), 300000, HashAlgorithmName.SHA256, 32);
        var blob = CbcConIv(claveDeCodigo, clave);

        var recuperada = new EncriptacionService();
        Assert.True(recuperada.RestaurarClaveDesdeRecuperacion("ABCDE-23456-FGHJK-789MN", salt, blob));
        Assert.Equal("antiguo", recuperada.DescifrarAuto(enc.Cifrar("antiguo"), null));

        // What a mistyped code gives when the padding happens to pass: bytes that are no key.
        var mal = new EncriptacionService();
        // With the right code this blob decrypts to 20 bytes, not the 32 a key needs, so the
        // restore must fail and leave no key.
        Assert.False(mal.RestaurarClaveDesdeRecuperacion("ABCDE-23456-FGHJK-789MN", salt, CbcConIv(claveDeCodigo, clave[..20])));
        Assert.False(mal.TieneClave);
    }
}
