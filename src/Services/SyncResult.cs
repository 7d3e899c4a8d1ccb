/*
 * Carries one sync run's outcome: success flag, upload and download counts, and message.
 */
namespace GestorContrasenas.WPF.Services;

public class SyncResult
{
    public bool Exitoso { get; set; }
    public int Subidas { get; set; }
    public int Descargadas { get; set; }
    public string Mensaje { get; set; } = string.Empty;
}
