// The ETABS host's part (see README, 'Start'): creates the plug-in class of an assembly, asks its Info and calls its
// Main with the open model (a blank stand-in model) and a callback that reports Finish.
using System;
using System.IO;
using System.Reflection;
using CSiAPIv1;

namespace HostExample
{
    internal static class EtabsHost
    {
        private sealed class Callback : cPluginCallback
        {
            public int? Code;

            public void Finish(int iVal)
            {
                Code = iVal;
                Console.WriteLine($"  Finish({iVal})");
            }
        }

        public static int Run(string dll)
        {
            var asm = Assembly.LoadFrom(Path.GetFullPath(dll));
            // The host takes the plug-in's name as its namespace and looks there for the class cPlugin.
            string nombre = Path.GetFileNameWithoutExtension(dll);
            var type = asm.GetType(nombre + ".cPlugin");
            if (type == null) { Console.Error.WriteLine("no " + nombre + ".cPlugin in " + dll); return 1; }
            Console.WriteLine("plugin " + type.FullName);

            var callback = new Callback();
            try
            {
                var plugin = (cPluginContract)Activator.CreateInstance(type);
                string text = string.Empty;
                Console.WriteLine($"Info: {plugin.Info(ref text)} \"{text}\"");

                var model = new cSapModel();
                model.InitializeNewModel(eUnits.kN_m_C);
                model.File.NewBlank();
                cPluginCallback cb = callback;
                Console.WriteLine("Main(model, callback)");
                plugin.Main(ref model, ref cb);
                Console.WriteLine("  returned" + (callback.Code == null ? "; the plug-in window is open (Finish comes when it closes)" : ""));
            }
            catch (Exception ex) when (Wpf.Missing(ex))
            {
                // cPlugin keeps its PluginWindow (a WPF window) in a static field and opens it from Main.
                Wpf.Report(ex);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("  failed: " + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
            return callback.Code.GetValueOrDefault();
        }
    }
}
