namespace GestorContrasenas.WPF.Services;

/// <summary>Respuesta de api/version: la última versión publicada.</summary>
public class VersionInfo
{
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public bool Urgente { get; set; }
}
