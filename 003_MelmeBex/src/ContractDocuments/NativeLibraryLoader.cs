/*
 * Loads a native library that ships beside the add-in, its dependencies first, so later P/Invoke
 * calls find it. A library that is not there, or a host that cannot load it, gives false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ContractDocuments
{
    internal static class NativeLibraryLoader
    {
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        public static bool TryLoadWithDependencies(string library, string[] dependencies)
        {
            string carpeta = Path.GetDirectoryName(typeof(NativeLibraryLoader).Assembly.Location) ?? string.Empty;
            try
            {
                foreach (string dependencia in dependencies)
                {
                    string ruta = Path.Combine(carpeta, dependencia);
                    if (File.Exists(ruta)) LoadLibrary(ruta);
                }
                string principal = Path.Combine(carpeta, library);
                return File.Exists(principal) && LoadLibrary(principal) != IntPtr.Zero;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return false;
            }
        }
    }
}
