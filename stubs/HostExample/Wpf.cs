// The start (see README, 'Start'): WPF does not run under Mono, so a plug-in class or command that touches a WPF type
// cannot be loaded or run here; the hosts report that and say so instead of failing.
using System;
using System.IO;

namespace HostExample
{
    internal static class Wpf
    {
        /// <summary>True when the exception (or one inside it) is a WPF assembly that could not be loaded.</summary>
        public static bool Missing(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                string m = (e as FileNotFoundException)?.FileName ?? e.Message ?? string.Empty;
                if (m.Contains("PresentationFramework") || m.Contains("PresentationCore") || m.Contains("WindowsBase")) return true;
            }
            return false;
        }

        public static void Report(Exception ex)
            => Console.WriteLine("  needs WPF, which does not run under Mono (" + ex.GetType().Name + "); on Windows the host runs it here.");
    }
}
