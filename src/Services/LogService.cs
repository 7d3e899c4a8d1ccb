namespace GestorContrasenas.WPF.Services;

/// <summary>
/// Registro de la aplicación: una línea con fecha por mensaje en gestor.log, en la carpeta de
/// settings.json.
/// </summary>
public static class LogService
{
    public static class Log
    {
        private static readonly object _bloqueo = new();

        private static string Ruta => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GestorContrasenas", "gestor.log");

        public static void Info(string area, string mensaje) => Escribir("INFO", area, mensaje);

        public static void Error(string area, string mensaje) => Escribir("ERROR", area, mensaje);

        private static void Escribir(string nivel, string area, string mensaje)
        {
            // A log that cannot be written never stops the operation being logged.
            try
            {
                lock (_bloqueo)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Ruta)!);
                    File.AppendAllText(Ruta, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{nivel}] {area}: {mensaje}{Environment.NewLine}");
                }
            }
            catch { }
        }
    }
}
