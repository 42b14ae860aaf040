// The Navisworks host's part (see README, 'Start'): creates the plug-ins of an assembly, lists their ribbon commands
// from the attributes, asks CanExecuteCommand for each and runs one command id through ExecuteCommand; an event-watcher
// plug-in is loaded on the active document, runs a few ticks of the host's dispatcher and is unloaded.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Evvilin.Bridge;

namespace HostExample
{
    internal static class NavisworksHost
    {
        public static int Run(string dll, string commandId)
        {
            var asm = Assembly.LoadFrom(Path.GetFullPath(dll));
            var plugins = asm.GetTypes().Where(t => !t.IsAbstract && typeof(Plugin).IsAssignableFrom(t)
                && t.GetCustomAttribute<PluginAttribute>() != null).ToList();
            if (plugins.Count == 0) { Console.Error.WriteLine("no [Plugin] class in " + dll); return 1; }

            int rc = 0;
            foreach (var type in plugins)
            {
                var p = type.GetCustomAttribute<PluginAttribute>();
                Console.WriteLine($"plugin {p.Name}.{p.DeveloperId} \"{p.DisplayName}\" ({type.FullName} : {type.BaseType?.Name})");
                if (typeof(EventWatcherPlugin).IsAssignableFrom(type)) { rc |= Vigilar(type); continue; }
                if (!typeof(CommandHandlerPlugin).IsAssignableFrom(type)) continue;

                var layout = type.GetCustomAttribute<RibbonLayoutAttribute>();
                if (layout != null)
                {
                    // The host reads the layout file from the plug-in's language folder.
                    string ruta = Path.Combine(Path.GetDirectoryName(asm.Location) ?? ".", "en-US", layout.ResourceName);
                    Console.WriteLine($"  ribbon layout {layout.ResourceName}: " + (File.Exists(ruta) ? "found" : "MISSING") + " (" + ruta + ")");
                }
                foreach (var tab in type.GetCustomAttributes<RibbonTabAttribute>())
                    Console.WriteLine($"  tab {tab.Id} \"{tab.DisplayName}\"");

                var plugin = (CommandHandlerPlugin)Activator.CreateInstance(type);
                var commands = type.GetCustomAttributes<CommandAttribute>().ToList();
                foreach (var c in commands)
                    Console.WriteLine($"  command {c.Id} \"{c.DisplayName}\"" + (c.CanToggle ? " (toggle)" : "") + " - " + Estado(plugin, c.Id));

                string id = commandId ?? commands.FirstOrDefault()?.Id;
                if (id == null) continue;
                Console.WriteLine($"ExecuteCommand({id})");
                try
                {
                    int r = plugin.ExecuteCommand(id);
                    Console.WriteLine($"  returned {r}; now {Estado(plugin, id)}");
                }
                catch (Exception ex) when (Wpf.Missing(ex))
                {
                    // ExecuteCommand's catch names MessageBox (WPF): under Mono it stops before any of its code runs.
                    Wpf.Report(ex);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  failed: " + ex.GetType().Name + ": " + ex.Message);
                    rc = 1;
                }
            }
            return rc;
        }

        /// <summary>Seconds of the host's dispatcher a watcher runs: its one-second timers tick this many times.</summary>
        private const int Ticks = 3;

        /// <summary>
        /// The host's part for an event-watcher plug-in: the host always has an active document; OnLoaded, then the
        /// host's dispatcher runs (the plug-in's timers tick on it), then OnUnloading. Prints the document's models and
        /// the bridge results written meanwhile.
        /// </summary>
        private static int Vigilar(Type type)
        {
            var doc = Application.ActiveDocument ?? (Application.ActiveDocument = new Document());
            DateTime desde = DateTime.UtcNow;
            try
            {
                var plugin = (EventWatcherPlugin)Activator.CreateInstance(type);
                plugin.OnLoaded();
                Console.WriteLine($"  OnLoaded; {Ticks} ticks of the host's dispatcher");
                var frame = new DispatcherFrame();
                var fin = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Ticks + 0.5) };
                fin.Tick += (s, e) => { fin.Stop(); frame.Continue = false; };
                fin.Start();
                Dispatcher.PushFrame(frame);
                plugin.OnUnloading();
                Console.WriteLine("  OnUnloading");
            }
            catch (Exception ex)
            {
                Program.PrintException("  the watcher", ex);
                return 1;
            }
            foreach (Model m in doc.Models) Console.WriteLine("  model " + m.FileName);
            string resultados = Path.Combine(BridgeChannel.RootFolder, "results");
            foreach (string f in Directory.Exists(resultados) ? Directory.GetFiles(resultados) : new string[0])
                if (File.GetLastWriteTimeUtc(f) >= desde)
                    Console.WriteLine("  result " + f + ": " + File.ReadAllText(f).Replace(Environment.NewLine, " "));
            return 0;
        }

        private static string Estado(CommandHandlerPlugin plugin, string id)
        {
            var s = plugin.CanExecuteCommand(id);
            return (s.IsEnabled ? "enabled" : "disabled") + (s.IsChecked ? ", checked" : "")
                + (string.IsNullOrEmpty(s.OverrideDisplayName) ? "" : ", shown as \"" + s.OverrideDisplayName + "\"");
        }
    }
}
