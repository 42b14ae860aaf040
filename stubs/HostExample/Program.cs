/*
 * The start: does the host's part for an add-in or plug-in and no more. Revit mode reads a .addin manifest,
 * creates the named IExternalApplication, calls OnStartup with the stand-in UIControlledApplication,
 * prints the tabs, panels and buttons it made, and with --run runs one command on a stand-in document.
 * --navisworks and --etabs do the same for the Navisworks and ETABS plug-ins.
 */
using System;

namespace HostExample
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "--navisworks") return NavisworksHost.Run(args[1], args.Length > 2 ? args[2] : null);
            if (args.Length >= 2 && args[0] == "--etabs") return EtabsHost.Run(args[1]);
            if (args.Length == 0)
            {
                Console.WriteLine("usage: HostExample <file.addin> [--run <CommandClass>] | --navisworks <plug-in.dll> [command id] | --etabs <plug-in.dll>");
                return 2;
            }
            string target = args[0];
            string run = null;
            for (int i = 1; i < args.Length - 1; i++)
                if (args[i] == "--run") run = args[i + 1];

            if (target.EndsWith(".addin", StringComparison.OrdinalIgnoreCase))
                return RevitHost.Run(target, run);

            Console.WriteLine("unknown host for " + target);
            return 2;
        }

        /// <summary>Prints an exception with where it was thrown, its inner exceptions too.</summary>
        internal static void PrintException(string stage, Exception ex)
        {
            Console.WriteLine(stage + " threw:");
            for (var e = ex; e != null; e = e.InnerException)
            {
                string at = e.StackTrace?.Split('\n')[0].Trim() ?? string.Empty;
                Console.WriteLine("  " + e.GetType().FullName + ": " + e.Message + (at.Length > 0 ? "  (" + at + ")" : string.Empty));
            }
        }
    }
}
