/*
 * Finds the executables of the outside programs the links start: the CSI analysis programs under
 * their usual install folders (newest version first). Null when none is installed.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;

namespace MelmeBex
{
    internal static class ExecutablePaths
    {
        public static string? BuscarEtabs() => Buscar("ETABS");
        public static string? BuscarSap2000() => Buscar("SAP2000");

        /// <summary>Newest "&lt;programa&gt; N" folder under Computers and Structures holding &lt;programa&gt;.exe.</summary>
        private static string? Buscar(string programa)
        {
            foreach (var raiz in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                var csi = Path.Combine(Environment.GetFolderPath(raiz), "Computers and Structures");
                if (!Directory.Exists(csi)) continue;
                var exe = Directory.GetDirectories(csi, programa + "*")
                    .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)
                    .Select(d => Path.Combine(d, programa + ".exe"))
                    .FirstOrDefault(File.Exists);
                if (exe != null) return exe;
            }
            return null;
        }
    }
}
