using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using GestorContrasenas.WPF.Data;
using GestorContrasenas.WPF.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace GestorContrasenas.WPF.Services;

/// <summary>
/// Moves the vault to KDF version 2 or 3. It re-encrypts entries, re-keys the SQLCipher file and
/// updates the server, and restores file backups if any step fails.
/// </summary>
public class KdfMigrationService
{
    private readonly EncriptacionService _encriptacion;

    public KdfMigrationService(EncriptacionService encriptacion)
    {
        _encriptacion = encriptacion;
    }

    /// <summary>
    /// Step order matters. The backup comes first; the in-memory keys change only after the re-key
    /// and the server update succeed. Until then, the old key still opens the restored file.
    /// </summary>
    public async Task MigrarAsync(
        string email,
        string contrasena,
        string? factor2,
        int kdfVersionDestino,
        string saltBase64,
        string apiUrl,
        string jwtToken,
        CancellationToken ct = default)
    {
        // Version 1 is never a target; only the Argon2id versions are accepted.
        if (kdfVersionDestino is not (2 or 3))
            throw new ArgumentException("kdfVersionDestino debe ser 2 o 3.");

        // Derivar nuevas claves
        var masterKey = KdfService.DerivarMasterKey(contrasena, factor2, saltBase64, kdfVersionDestino);
        // dbKey and dataKey both come from the same masterKey. They differ only by their HKDF info
        // strings.
        var dbKey     = KdfService.DerivarDbKey(masterKey);
        var dataKey   = KdfService.DerivarDataKey(masterKey);
        // Only v3 sends a keyVerifier; for v2 the server receives null.
        var keyVerifier = kdfVersionDestino == 3
            ? KdfService.GenerarKeyVerifier(dataKey)
            : null;

        // Crear encriptador con la nueva clave para re-cifrar campos
        var encNueva = new EncriptacionService();
        encNueva.InicializarClaveConBytes(dataKey);

        // For "vault.db" these paths are "vault.db.kdf_backup", "vault.meta" and
        // "vault.meta.kdf_backup".
        var dbPath     = DbPathService.CurrentPath;
        var backupPath = dbPath + ".kdf_backup";
        var metaPath   = Path.ChangeExtension(dbPath, ".meta");
        var metaBackup = metaPath + ".kdf_backup";

        try
        {
            // ── Backup ANTES de tocar cualquier cosa ──────────────────
            // Closing the pooled connections checkpoints the WAL into the file, so the copy holds
            // every committed row.
            SqliteConnection.ClearAllPools();
            File.Copy(dbPath, backupPath, overwrite: true);
            if (File.Exists(metaPath))
                File.Copy(metaPath, metaBackup, overwrite: true);

            // ── Re-encriptar entradas con la nueva clave ──────────────
            await RecifrarEntradasAsync(encNueva, ct);

            // ── Obtener hash BCrypt sobre la contraseña (v2/v3) ─────
            // El servidor guarda el hash de la contraseña en formato
            // BCrypt. El cliente debe enviar el MISMO formato (NO Argon2id raw).
            // Si la BD local ya tiene HashMaestra (primera migración post-login),
            // usamos ese valor. En migraciones posteriores (contraseña sin cambiar),
            // calculamos via HashContrasena que produce el mismo BCrypt.
            string? hashContrasenaNueva;
            // If reading the stored hash fails for any reason, the hash is computed from the
            // password instead of aborting the migration.
            try
            {
                using var dbHash = new AppDbContext();
                var usuario = await dbHash.Usuarios.FirstOrDefaultAsync(ct);
                // HashMaestra ya existe desde el primer login → usar el existente.
                // Si es null (no debería pasar tras login normal), calcular via BCrypt
                // para que el servidor pueda verificarlo igual que un hash de login.
                hashContrasenaNueva = usuario?.HashMaestra
                    ?? EncriptacionService.HashContrasena(contrasena);
            }
            catch
            {
                hashContrasenaNueva =
                    EncriptacionService.HashContrasena(contrasena);
            }

            // ── Re-key SQLCipher con la nueva dbKey ───────────────────
            // Hacerlo ANTES de actualizar el servidor para que si falla la app
            // se quede consistente con la clave antigua (que aún sirve).
            var newHex = Convert.ToHexString(dbKey).ToLowerInvariant();
            // The file is still encrypted with VaultKeyService.CurrentKey at this point, so that
            // key must be the one passed as the old key.
            ReKeyVault(dbPath, VaultKeyService.CurrentKey, newHex);

            // ── Actualizar servidor con las nuevas credenciales ────────
            // v3: envía el hash BCrypt en lugar del Argon2id raw.
            await ActualizarServidorAsync(
                apiUrl, jwtToken, kdfVersionDestino, keyVerifier,
                hashContrasenaNueva, saltBase64, ct);

            // ── COMMIT — rota después del re-key exitoso ──────────────
            VaultKeyService.SetDerivedKey(dbKey);
            // Only from here on does the running app use the new keys. Any exception before this
            // line leaves the restored file and the old keys matching each other.
            _encriptacion.InicializarClaveConBytes(dataKey);

            // Persistir o limpiar segundo factor del trusted device según el nuevo KDF
            if (kdfVersionDestino == 3 && !string.IsNullOrEmpty(factor2))
                VaultKeyService.GuardarSegundoFactor(email, factor2);
            else if (kdfVersionDestino == 2)
                VaultKeyService.EliminarSegundoFactor(email);

            // ── Eliminar backups ───────────────────────────────────────
            try { if (File.Exists(metaPath))   File.Delete(metaPath);   } catch { }
            // A backup left on disk is exactly what HayMigracionInterrumpida detects. It must
            // therefore be deleted only after the commit.
            if (File.Exists(backupPath)) File.Delete(backupPath);
            if (File.Exists(metaBackup)) File.Delete(metaBackup);
        }
        catch
        {
            // Restaurar backup para que el siguiente arranque pueda usar VaultKeyService.CurrentKey
            try
            {
                if (File.Exists(backupPath))
                {
                    // Pooled connections may still hold the file open. Clearing them first lets
                    // the copy overwrite it.
                    SqliteConnection.ClearAllPools();
                    File.Copy(backupPath, dbPath, overwrite: true);
                    File.Delete(backupPath);
                }
                if (File.Exists(metaBackup))
                {
                    File.Copy(metaBackup, metaPath, overwrite: true);
                    File.Delete(metaBackup);
                }
            }
            catch { }

            // Only the temporary encryptor is cleared. _encriptacion was never switched, so it
            // keeps the old key.
            encNueva.LimpiarClave();
            throw;
        }
        finally
        {
            // Borrar las claves de memoria via CryptographicOperations
            CryptographicOperations.ZeroMemory(masterKey);
            // These are zeroed on success and on failure alike.
            CryptographicOperations.ZeroMemory(dbKey);
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }

    // ── Verificar si hay migración interrumpida (llamar en App.OnStartup) ─────
    public static bool HayMigracionInterrumpida() =>
        File.Exists(DbPathService.CurrentPath + ".kdf_backup");

    /// <summary>
    /// Brings back the pre-migration files left by a run that stopped before cleanup. Does nothing
    /// if no database backup exists.
    /// </summary>
    public static void RestaurarMigracionInterrumpida()
    {
        var dbPath     = DbPathService.CurrentPath;
        var backupPath = dbPath + ".kdf_backup";
        var metaPath   = Path.ChangeExtension(dbPath, ".meta");
        var metaBackup = metaPath + ".kdf_backup";

        // Without a database backup, the metadata backup alone is not restored.
        if (!File.Exists(backupPath)) return;

        SqliteConnection.ClearAllPools();
        File.Copy(backupPath, dbPath, overwrite: true);
        File.Delete(backupPath);

        if (File.Exists(metaBackup))
        {
            File.Copy(metaBackup, metaPath, overwrite: true);
            File.Delete(metaBackup);
        }
    }

    // ── Helpers privados ──────────────────────────────────────────────────────

    internal async Task RecifrarEntradasAsync(EncriptacionService encNueva, CancellationToken ct)
    {
        using var db = new AppDbContext();
        // One transaction covers every entry, so either all re-encrypted values are saved or none
        // are.
        var tx = await db.Database.BeginTransactionAsync(ct);
        try
        {
            var entradas = await db.Entradas
                .Include(e => e.CamposPersonalizados)
                .ToListAsync(ct);

            foreach (var entrada in entradas)
            {
                var ivField = entrada.IV;

                // Descifrar usando la clave anterior y re-cifrar con la nueva
                // DescifrarAuto detecta automáticamente el formato GCM (prefijo "3:") o CBC
                // (con el IV en el campo o, si está vacío, al inicio del texto cifrado).
                // Intentar con la clave primaria y, si falla, con la nueva (por si ya se re-cifró)
                // Cada campo se descifra independientemente — si uno está corrupto (Tag=0x0000)
                // no arrasar con los demás. Campos corruptos se omiten del re-cifrado y se
                // conservan tal cual en la BD.
                string? DescifrarCampo(string? cifrado, string ivField)
                {
                    if (string.IsNullOrEmpty(cifrado)) return null;
                    // The old key is tried first and then the new one. This way, a value already
                    // encrypted with the new key is still read and simply re-encrypted again.
                    try   { return _encriptacion.DescifrarAuto(cifrado, ivField); }
                    catch
                    {
                        try   { return encNueva.DescifrarAuto(cifrado, ivField); }
                        catch { return null; } // entrada corrupta o inaccesible — conservar intacta
                    }
                }

                var contrasena = DescifrarCampo(entrada.ContrasenaCifrada, ivField);
                var usuario    = DescifrarCampo(entrada.UsuarioCifrado,    ivField);
                var url        = DescifrarCampo(entrada.UrlCifrada,        ivField);
                var notas      = DescifrarCampo(entrada.NotasCifradas,     ivField);

                // Solo actualizar si al menos uno de los campos principales pudo descifrarse
                bool tieneContrasena = !string.IsNullOrEmpty(entrada.ContrasenaCifrada);
                // If the password field exists but cannot be decrypted, the whole entry is
                // skipped. Its other fields and custom fields then keep their old ciphertext.
                if (tieneContrasena && contrasena == null)
                    continue; // entrada completamente inaccesible, dejar intacta

                if (contrasena != null) entrada.ContrasenaCifrada = encNueva.Cifrar(contrasena);
                if (usuario    != null) entrada.UsuarioCifrado    = encNueva.Cifrar(usuario);
                if (url        != null) entrada.UrlCifrada        = encNueva.Cifrar(url);
                if (notas      != null) entrada.NotasCifradas     = encNueva.Cifrar(notas);

                // Custom fields are handled one by one. One unreadable value is left as is and
                // does not stop the rest.
                foreach (var campo in entrada.CamposPersonalizados)
                {
                    if (string.IsNullOrEmpty(campo.ValorCifrado)) continue;
                    try
                    {
                        var valor = _encriptacion.DescifrarAuto(campo.ValorCifrado, campo.IV);
                        campo.ValorCifrado = encNueva.Cifrar(valor);
                        // An empty IV marks the value as being in the format that encNueva.Cifrar
                        // writes.
                        campo.IV = string.Empty;
                        campo.FechaModificacion = DateTime.UtcNow;
                    }
                    catch
                    {
                        try
                        {
                            var valor = encNueva.DescifrarAuto(campo.ValorCifrado, campo.IV);
                            campo.ValorCifrado = encNueva.Cifrar(valor);
                            campo.IV = string.Empty;
                            campo.FechaModificacion = DateTime.UtcNow;
                        }
                        catch { /* campo inaccesible, omitir */ }
                    }
                }

                // This is reached only when the entry was not skipped above. The IV is cleared
                // even if some fields stayed unreadable and kept their old ciphertext.
                entrada.IV = string.Empty;
                entrada.FechaModificacion = DateTime.UtcNow;
            }

            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch { await tx.RollbackAsync(ct); throw; }
        finally { await tx.DisposeAsync(); }
    }

    internal static void ReKeyVault(string dbPath, string oldKey, string newKey)
    {
        var tempPath = dbPath + ".rekey";
        // A leftover temp file from an earlier attempt would otherwise block the ATTACH from
        // creating a new, empty database.
        if (File.Exists(tempPath)) File.Delete(tempPath);

        try
        {
            using (var connSource = new SqliteConnection($"Data Source={dbPath};Password={oldKey}"))
            {
                connSource.Open();

                using var attachCmd = connSource.CreateCommand();
                attachCmd.CommandText =
                    $"ATTACH DATABASE '{tempPath.Replace("'", "''")}' " +
                    $"AS nuevo KEY '{newKey}'";
                // The ATTACH creates the target file encrypted with newKey. Single quotes in the
                // path are doubled so the SQL literal stays intact.
                attachCmd.ExecuteNonQuery();

                using var exportCmd = connSource.CreateCommand();
                exportCmd.CommandText = "SELECT sqlcipher_export('nuevo')";
                // sqlcipher_export copies the schema and all data into "nuevo", encrypting it with
                // that database's key.
                exportCmd.ExecuteNonQuery();

                using var detachCmd = connSource.CreateCommand();
                detachCmd.CommandText = "DETACH DATABASE nuevo";
                detachCmd.ExecuteNonQuery();
            }

            // The pools are cleared before the move, so no open connection holds either file.
            SqliteConnection.ClearAllPools();
            // Mover la BD re-keyed sobre la original
            File.Move(tempPath, dbPath, overwrite: true);
        }
        catch
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
            throw;
        }
    }

    private static async Task ActualizarServidorAsync(
        string apiUrl, string jwtToken,
        int kdfVersion, string? keyVerifier,
        string nuevoHash, string nuevoSalt,
        CancellationToken ct)
    {
        // The client is created for this call only, with the token given to the migration.
        using var http = new HttpClient { BaseAddress = new Uri(apiUrl) };
        http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", jwtToken);

        // Actualizar KDF en el servidor (endpoint dedicado)
        var resp = await http.PatchAsJsonAsync("api/auth/actualizarKdf",
            new { kdfVersion, keyVerifier }, ct);

        // Compatibilidad con backend aún no actualizado: 400 = endpoint ausente o BD incompatible
        if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            // A 400 response is read to decide between the older endpoint and a plain failure.
            string cuerpo400 = string.Empty;
            try { cuerpo400 = await resp.Content.ReadAsStringAsync(ct); } catch { }

            // The fallback is used only when the 400 body contains "reducir". Any other 400 is
            // raised as an error.
            if (cuerpo400.Contains("reducir", StringComparison.OrdinalIgnoreCase))
            {
                // Backend antiguo — usar el endpoint de cambio de contraseña como alternativa
                var respAlt = await http.PostAsJsonAsync("api/auth/actualizarContrasena", new
                {
                    nuevohash       = nuevoHash,
                    nuevoSaltMaestra = nuevoSalt,
                    kdfVersion      = kdfVersion,
                    keyVerifier     = keyVerifier,
                }, ct);
                if (!respAlt.IsSuccessStatusCode)
                {
                    var cuerpoAlt = string.Empty;
                    try { cuerpoAlt = await respAlt.Content.ReadAsStringAsync(ct); } catch { }
                    throw new HttpRequestException(
                        $"El servidor rechazó la actualización KDF ({(int)respAlt.StatusCode}): {cuerpoAlt}");
                }
                // If the fallback succeeds, the first response is not checked again.
                return; // compat path completado
            }

            throw new HttpRequestException(
                $"El servidor rechazó la actualización KDF (400): {cuerpo400}");
        }

        if (!resp.IsSuccessStatusCode)
        {
            string cuerpo = string.Empty;
            try { cuerpo = await resp.Content.ReadAsStringAsync(ct); } catch { }
            throw new HttpRequestException(
                $"El servidor rechazó la actualización KDF ({(int)resp.StatusCode}): {cuerpo}");
        }
    }
}
