// The start (see README, 'Start'): does the host's part for the add-ins and plug-ins and no more.
using System;

namespace HostExample
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "--navisworks") return NavisworksHost.Run(args[1], args.Length > 2 ? args[2] : null);
            if (args.Length >= 2 && args[0] == "--etabs") return EtabsHost.Run(args[1]);
            Console.Error.WriteLine("usage: HostExample --navisworks <plug-in.dll> [command id] | --etabs <plug-in.dll>");
            return 2;
        }
    }
}
