/*
 * Asks a server at apiBase plus "/api/version" for version JSON and compares that version with the
 * running assembly's version.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace GestorContrasenas.WPF.Services
{
    public static class UpdateCheckService
    {
        public static string VersionLocal
        {
            get
            {
                var asm = Assembly.GetExecutingAssembly();
                return asm.GetName().Version?.ToString(3) ?? "1.0.0";
            }
        }

        public static async Task<VersionInfo?> ComprobarAsync(string apiBase)
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var url = apiBase.TrimEnd('/') + "/api/version";
                var json = await client.GetStringAsync(url);
                return JsonSerializer.Deserialize<VersionInfo>(json, _jsonOpts);
            }
            catch
            {
                // A timeout after five seconds, a network error or bad JSON all end here, so a
                // failed check gives null.
                return null;
            }
        }

        public static bool EsVersionMasNueva(string remota, string local)
        {
            // Both strings must parse and are compared numerically, so "1.10.0" against "1.9.2"
            // gives true; anything unparsable gives false.
            if (Version.TryParse(remota, out var vr) && Version.TryParse(local, out var vl))
                return vr > vl;
            return false;
        }

        private static readonly JsonSerializerOptions _jsonOpts = new()
        {
            PropertyNameCaseInsensitive = true
        };
    }
}
