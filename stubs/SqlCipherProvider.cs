// Stand-in for the SQLitePCLRaw.provider.e_sqlcipher package, which the package registry does not
// serve. `SQLite3Provider_e_sqlcipher` names the dynamic_cdecl provider, and the module initializer
// points that provider at the system's SQLCipher library (Debian: libsqlcipher0; Windows: sqlcipher).
global using SQLite3Provider_e_sqlcipher = SQLitePCL.SQLite3Provider_dynamic_cdecl;

using System.Runtime.CompilerServices;
using SQLitePCL;

namespace GestorContrasenas.WPF.Stubs;

internal static class SqlCipherProvider
{
    [ModuleInitializer]
    internal static void Inicializar()
        => SQLite3Provider_dynamic_cdecl.Setup("sqlcipher", new CargadorSqlCipher());

    private sealed class CargadorSqlCipher : IGetFunctionPointer
    {
        private IntPtr _biblioteca;

        private static IntPtr Cargar()
        {
            foreach (var nombre in new[] { "libsqlcipher.so.0", "libsqlcipher.so", "sqlcipher" })
                if (System.Runtime.InteropServices.NativeLibrary.TryLoad(nombre, out var handle))
                    return handle;
            throw new DllNotFoundException("No se encontró la biblioteca SQLCipher (libsqlcipher0 / sqlcipher).");
        }

        public IntPtr GetFunctionPointer(string name)
        {
            // Loaded on first use, so a machine without SQLCipher fails when a vault is opened.
            if (_biblioteca == IntPtr.Zero) _biblioteca = Cargar();
            return System.Runtime.InteropServices.NativeLibrary.TryGetExport(_biblioteca, name, out var f) ? f : IntPtr.Zero;
        }
    }
}
