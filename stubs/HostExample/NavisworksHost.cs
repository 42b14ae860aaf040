// The Navisworks host's part (see README, 'Start'): creates the plug-ins of an assembly, lists their ribbon commands
// from the attributes, asks CanExecuteCommand for each and runs one command id through ExecuteCommand.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Navisworks.Api.Plugins;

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
                    // ExecuteCommand shows its outcome in a WPF message box.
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

        private static string Estado(CommandHandlerPlugin plugin, string id)
        {
            var s = plugin.CanExecuteCommand(id);
            return (s.IsEnabled ? "enabled" : "disabled") + (s.IsChecked ? ", checked" : "")
                + (string.IsNullOrEmpty(s.OverrideDisplayName) ? "" : ", shown as \"" + s.OverrideDisplayName + "\"");
        }
    }
}
