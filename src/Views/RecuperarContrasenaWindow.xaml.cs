/*
 * Recovers access after a forgotten master password by using an emergency code. The code unlocks a
 * recovery blob fetched from the server to restore the old key. The local vault file is then
 * deleted and rebuilt under a key derived from the new password, and every server entry is
 * decrypted with the old key and encrypted again with the new one. Afterwards the shared
 * App.Encriptacion is switched to the new password and a fresh emergency code is made and sent to
 * the server. That code is shown once before the window closes with a true result.
 */
using Microsoft.EntityFrameworkCore;
using System.Windows;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using GestorContrasenas.WPF.Services;

namespace GestorContrasenas.WPF.Views;

public partial class RecuperarContrasenaWindow : Window
{
    public RecuperarContrasenaWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Validation failures return before the try block, so the button stays enabled; failures
    /// inside the try block also return early, and the finally block re-enables the button and
    /// hides the progress bar in every case.
    /// </summary>
    private async void BtnRecuperar_Click(object sender, RoutedEventArgs e)
    {
        TxtError.Visibility = Visibility.Collapsed;
        // The email is lower-cased and the code upper-cased, so the same code typed in any case
        // gives the same string to the server lookup and to the key restore.
        string email = TxtEmail.Text.Trim().ToLower();
        string codigo = TxtCodigo.Text.Trim().ToUpper();
        string nueva = TxtNueva.Password;
        string confirmar = TxtConfirmar.Password;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(codigo) ||
            string.IsNullOrWhiteSpace(nueva) || string.IsNullOrWhiteSpace(confirmar))
        { MostrarError("Rellena todos los campos."); return; }

        if (nueva.Length < 8)
        { MostrarError("La nueva contraseña debe tener al menos 8 caracteres."); return; }

        if (nueva != confirmar)
        { MostrarError("Las contraseñas no coinciden."); return; }

        BtnRecuperar.IsEnabled = false;
        PrgRecuperar.Visibility = Visibility.Visible;

        try
        {
            // ── Paso 1: descargar blob de recuperación del servidor ───────
            var resultado = await App.Sync.RecuperarContrasenaAsync(email, codigo);
            // A null result covers both a wrong code and an unreachable server, so the message
            // names both.
            if (resultado == null)
            {
                MostrarError("Código de recuperación incorrecto o el servidor no está disponible.");
                return;
            }

            // ── Paso 2: descifrar la clave maestra con el código ──────────
            var encriptacionAntigua = new EncriptacionService();
            // From here on, encriptacionAntigua holds the old key and is used only to decrypt the
            // server entries.
            if (!encriptacionAntigua.RestaurarClaveDesdeRecuperacion(
                    codigo, resultado.SaltRecuperacion, resultado.ClaveRecuperacionCifrada))
            { MostrarError("No se pudo descifrar la clave con el código proporcionado."); return; }

            // ── Paso 3: generar nueva salt y clave con la nueva contraseña ─
            string nuevaSalt = EncriptacionService.GenerarSalt();
            var encriptacionNueva = new EncriptacionService();
            encriptacionNueva.InicializarClave(nueva, nuevaSalt);

            // ── Paso 4: descargar las entradas del servidor ───────────────
            // El servidor las devuelve cifradas con la antigua clave
            var entradasServidor = await App.Sync.DescargarEntradasParaRecuperacionAsync();

            // ── Paso 5: reencriptar entradas con la nueva clave ───────────
            // Vault key of the new password (version 1, new salt). The old vault was keyed from the
            // forgotten password and can never open again: a new one is made and filled below.
            var masterNueva = await Task.Run(() => KdfService.DerivarMasterKey(nueva, null, nuevaSalt, 1));
            // The derivation above runs on a worker thread so the window stays responsive, and the
            // key is set before any AppDbContext is created below.
            VaultKeyService.SetDerivedKey(KdfService.DerivarDbKey(masterNueva));
            // Pooled SQLite connections can keep the file open, so the pools are cleared before
            // the file is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            if (File.Exists(DbPathService.CurrentPath)) File.Delete(DbPathService.CurrentPath);
            using var db = new AppDbContext();
            await db.Database.EnsureCreatedAsync();

            // The lookup uses the normalized email; a user row is created only when none is found.
            var usuario = await db.Usuarios.FirstOrDefaultAsync(u => u.Email == email);
            if (usuario == null)
            {
                usuario = new Usuario
                {
                    Email = email, Nombre = email,
                    HashMaestra = EncriptacionService.HashContrasena(nueva),
                    SaltMaestra = nuevaSalt,
                    UltimoAcceso = DateTime.UtcNow
                };
                db.Usuarios.Add(usuario);
                await db.SaveChangesAsync();
            }

            foreach (var dto in entradasServidor)
            {
                // Entries with no encrypted password are skipped entirely and are not copied into
                // the rebuilt vault.
                if (string.IsNullOrEmpty(dto.ContrasenaCifrada)) continue;

                // Each field is decrypted with the old key using the entry's IV and then encrypted
                // with the new key; an empty field, or one that decrypts to an empty string, is
                // stored as empty.
                string Reencriptar(string campo)
                {
                    if (string.IsNullOrEmpty(campo)) return string.Empty;
                    string plain = encriptacionAntigua.DescifrarAuto(campo, dto.IV);
                    return string.IsNullOrEmpty(plain) ? string.Empty : encriptacionNueva.Cifrar(plain);
                }

                // An entry that already exists with the same Id keeps its other columns and only
                // gets its encrypted fields, IV and modification time replaced.
                var existente = await db.Entradas.FindAsync(dto.Id);
                if (existente == null)
                    db.Entradas.Add(new Entrada
                    {
                        Id = dto.Id, UsuarioId = usuario.Id,
                        CategoriaId = dto.CategoriaId, Titulo = dto.Titulo,
                        ContrasenaCifrada = Reencriptar(dto.ContrasenaCifrada),
                        UsuarioCifrado    = Reencriptar(dto.UsuarioCifrado),
                        NotasCifradas     = Reencriptar(dto.NotasCifradas),
                        UrlCifrada        = Reencriptar(dto.UrlCifrada),
                        IV = string.Empty, Url = dto.Url, Favorito = dto.Favorito,
                        FechaExpiracion = dto.FechaExpiracion,
                        FechaCreacion = dto.FechaModificacion,
                        FechaModificacion = DateTime.UtcNow,
                        EliminadoEn = dto.EliminadoEn
                    });
                else
                {
                    existente.ContrasenaCifrada = Reencriptar(dto.ContrasenaCifrada);
                    existente.UsuarioCifrado    = Reencriptar(dto.UsuarioCifrado);
                    existente.NotasCifradas     = Reencriptar(dto.NotasCifradas);
                    existente.UrlCifrada        = Reencriptar(dto.UrlCifrada);
                    existente.IV = string.Empty;
                    existente.FechaModificacion = DateTime.UtcNow;
                }
            }

            // ── Paso 6: actualizar usuario local con nueva contraseña ─────
            usuario.HashMaestra = EncriptacionService.HashContrasena(nueva);
            usuario.SaltMaestra = nuevaSalt;
            usuario.FechaModificacion = DateTime.UtcNow;
            await db.SaveChangesAsync();

            // ── Paso 7: reinicializar App.Encriptacion con la nueva clave ─
            App.Encriptacion.LimpiarClave();
            App.Encriptacion.InicializarClave(nueva, nuevaSalt);

            encriptacionAntigua.LimpiarClave();
            encriptacionNueva.LimpiarClave();

            // ── Paso 8: generar nuevo código de emergencia ────────────────
            string nuevoCodigo = EncriptacionService.GenerarCodigoEmergencia();
            string nuevoSaltRec = EncriptacionService.GenerarSalt();
            string nuevoBlob   = App.Encriptacion.CifrarClaveParaRecuperacion(nuevoCodigo, nuevoSaltRec);
            // The hash is taken over the code with its dashes removed, so a code shown as
            // ABCD-EFGH is hashed as ABCDEFGH, while the blob is encrypted with the code as
            // generated.
            string nuevoHashRec = EncriptacionService.HashContrasena(nuevoCodigo.Replace("-", ""));
            // Until the server takes the new hash and blob, the old code stays the valid one.
            if (!await App.Sync.ActualizarContrasenaAsync(
                    usuario.HashMaestra, usuario.SaltMaestra, nuevoHashRec, nuevoBlob, nuevoSaltRec))
            {
                // By this point the local vault and App.Encriptacion already use the new password,
                // because those steps run before the server call.
                MostrarError("No se pudo actualizar la contraseña en el servidor. Comprueba la conexión e inténtalo de nuevo.");
                return;
            }

            PrgRecuperar.Visibility = Visibility.Collapsed;
            // The new code is shown only here, in a modal dialog owned by this window, before the
            // success message.
            new CodigoEmergenciaWindow(nuevoCodigo) { Owner = this }.ShowDialog();

            MessageBox.Show("¡Acceso recuperado correctamente!\nInicia sesión con tu nueva contraseña.",
                "Recuperación completada", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        catch (Exception ex) { MostrarError("Error inesperado: " + ex.Message); }
        finally { BtnRecuperar.IsEnabled = true; PrgRecuperar.Visibility = Visibility.Collapsed; }
    }

    private void MostrarError(string msg)
    {
        TxtError.Text = msg;
        TxtError.Visibility = Visibility.Visible;
    }
}
