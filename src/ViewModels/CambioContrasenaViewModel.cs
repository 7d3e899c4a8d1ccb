using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;
using Microsoft.EntityFrameworkCore;

namespace GestorContrasenas.WPF.ViewModels;

public partial class CambioContrasenaViewModel : ObservableObject
{
    private readonly Usuario _usuario;
    private readonly EncriptacionService _encriptacion;

    [ObservableProperty] private string mensajeError = string.Empty;
    [ObservableProperty] private bool procesando;

    // ── Eventos ──────────────────────────────────────
    public event Action<string>? NuevoCodigoEmergencia;
    public event Action? CambioCorrecto;

    public CambioContrasenaViewModel(Usuario usuario, EncriptacionService encriptacion)
    {
        _usuario = usuario;
        _encriptacion = encriptacion;
    }

    /// <param name="datos">{ actual, nueva, confirmar }</param>
    [RelayCommand]
    private async Task CambiarAsync(string[] datos)
    {
        if (Procesando) return;
        MensajeError = string.Empty;
        string actual = datos[0], nueva = datos[1], confirmar = datos[2];

        if (string.IsNullOrWhiteSpace(actual) || string.IsNullOrWhiteSpace(nueva) ||
            string.IsNullOrWhiteSpace(confirmar))
        { MensajeError = "Rellena todos los campos."; return; }

        Procesando = true;
        var encNueva = new EncriptacionService();
        byte[]? masterKey = null, dbKey = null;
        try
        {
            if (!await Task.Run(() => EncriptacionService.VerificarContrasena(actual, _usuario.HashMaestra)))
            { MensajeError = "La contraseña actual no es correcta."; return; }
            if (nueva.Length < 8)
            { MensajeError = "La nueva contraseña debe tener al menos 8 caracteres."; return; }
            if (nueva != confirmar)
            { MensajeError = "Las contraseñas no coinciden."; return; }

            // Version-1 keys, as a recovered password: new salt, PBKDF2 data key, vault key from the
            // v1 master key. The emergency code protects the new data key.
            string salt = EncriptacionService.GenerarSalt();
            string hash = string.Empty, codigo = string.Empty, blob = string.Empty, hashRec = string.Empty;
            string saltRec = EncriptacionService.GenerarSalt();
            await Task.Run(() =>
            {
                masterKey = KdfService.DerivarMasterKey(nueva, null, salt, 1);
                encNueva.InicializarClaveConBytes(masterKey);
                dbKey = KdfService.DerivarDbKey(masterKey);
                hash = EncriptacionService.HashContrasena(nueva);
                codigo = EncriptacionService.GenerarCodigoEmergencia();
                blob = encNueva.CifrarClaveParaRecuperacion(codigo, saltRec);
                hashRec = EncriptacionService.HashContrasena(codigo.Replace("-", ""));
            });

            // ── Paso 1: servidor (si falla, no se cambia nada) ──
            if (!await App.Sync.ActualizarContrasenaAsync(hash, salt, hashRec, blob, saltRec))
            {
                MensajeError = "No se pudo cambiar la contraseña en el servidor. Comprueba la conexión e inténtalo de nuevo.";
                return;
            }

            // ── Paso 2: re-cifrar entradas (también las eliminadas) y actualizar el usuario ──
            // Same re-encryption as the KDF migration: every entry and custom field, IV cleared.
            await new KdfMigrationService(_encriptacion).RecifrarEntradasAsync(encNueva, CancellationToken.None);
            using (var db = new AppDbContext())
            {
                var fila = await db.Usuarios.FirstAsync(u => u.Id == _usuario.Id);
                foreach (var u in new[] { fila, _usuario })
                {
                    u.HashMaestra = hash;
                    u.SaltMaestra = salt;
                    u.KdfVersion = 1;
                    u.KeyVerifier = null;
                    u.FechaModificacion = DateTime.UtcNow;
                }
                await db.SaveChangesAsync();
            }

            // ── Paso 3: re-key del vault y cambio de claves en memoria ──
            var newHex = Convert.ToHexString(dbKey!).ToLowerInvariant();
            await Task.Run(() => KdfMigrationService.ReKeyVault(
                DbPathService.CurrentPath, VaultKeyService.CurrentKey, newHex));
            VaultKeyService.SetDerivedKey(dbKey!);
            // The v1 data key is the same PBKDF2 bytes as the v1 master key.
            _encriptacion.InicializarClaveConBytes(masterKey!);

            // ── Paso 4: caché de ajustes y segundo factor ──
            var ajustes = App.Settings.Settings;
            ajustes.EmailCache = _usuario.Email;
            ajustes.SaltMaestraCache = salt;
            ajustes.KdfVersionCache = 1;
            ajustes.KeyVerifierCache = null;
            // Every re-encrypted entry goes up in step 5, as after a migration.
            ajustes.UltimaSincronizacion = DateTime.MinValue;
            App.Settings.Guardar();
            VaultKeyService.EliminarSegundoFactor(_usuario.Email);

            // ── Paso 5: subir las entradas re-cifradas (si falla, irán en la próxima sincronización) ──
            await App.Sync.SincronizarAsync(_usuario, _encriptacion);

            NuevoCodigoEmergencia?.Invoke(codigo);
            CambioCorrecto?.Invoke();
        }
        catch (Exception ex) { MensajeError = "Error inesperado: " + ex.Message; }
        finally
        {
            encNueva.LimpiarClave();
            if (masterKey != null) CryptographicOperations.ZeroMemory(masterKey);
            if (dbKey != null) CryptographicOperations.ZeroMemory(dbKey);
            Procesando = false;
        }
    }
}
