/*
 * Finds the executables of the outside programs the links start: the CSI analysis programs under
 * their usual install folders (newest version first), Navisworks and AutoCAD / Civil 3D under
 * Autodesk's. Null when none is installed. OpenIfClosed starts a program only when no process of
 * that name runs, and waits up to a time for its main window.
 */
#nullable enable
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MelmeBex
{
    internal static class ExecutablePaths
    {
        public static string? BuscarEtabs() => Buscar("ETABS");
        public static string? BuscarSap2000() => Buscar("SAP2000");

        /// <summary>Roamer.exe of the newest Navisworks Manage or Simulate.</summary>
        public static string? FindNavisworks() => BuscarAutodesk("Navisworks*", "Roamer.exe", null);

        public static string? GetAcadPath() => BuscarAutodesk("AutoCAD 20*", "acad.exe", null);

        /// <summary>Civil 3D installs in an AutoCAD folder that also holds its C3D folder.</summary>
        public static string? GetCivil3DPath() => BuscarAutodesk("AutoCAD 20*", "acad.exe", "C3D");

        /// <summary>
        /// Starts the program unless a process named <paramref name="proceso"/> runs, then waits up
        /// to <paramref name="esperaMs"/> for its main window. False when it could not be started.
        /// </summary>
        public static bool OpenIfClosed(string proceso, string ruta, int esperaMs)
        {
            if (Process.GetProcessesByName(proceso).Length > 0) return true;
            try
            {
                using var p = Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
                if (p == null) return false;
                try { p.WaitForInputIdle(esperaMs); } catch (InvalidOperationException) { }
                return true;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("ExecutablePaths", "OpenIfClosed", ex);
                return false;
            }
        }

        private static string? BuscarAutodesk(string patron, string exe, string? subcarpeta)
        {
            var autodesk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk");
            if (!Directory.Exists(autodesk)) return null;
            return Directory.GetDirectories(autodesk, patron)
                .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)
                .Where(d => subcarpeta == null || Directory.Exists(Path.Combine(d, subcarpeta)))
                .Select(d => Path.Combine(d, exe))
                .FirstOrDefault(File.Exists);
        }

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
