/*
 * Revit mode of the host example: a manifest's IExternalApplication started on stand-ins.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace HostExample
{
    internal static class RevitHost
    {
        internal static int Run(string manifestPath, string commandClass)
        {
            // Only the first AddIn of Type Application is started, whereas Revit loads every AddIn
            // element of a manifest, Command entries included.
            var addIn = XDocument.Load(manifestPath).Root?.Elements("AddIn")
                .FirstOrDefault(e => (string)e.Attribute("Type") == "Application");
            if (addIn == null)
            {
                Console.WriteLine("no AddIn of Type=\"Application\" in " + manifestPath);
                return 1;
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
            string asmPath = Path.Combine(dir, ((string)addIn.Element("Assembly")).Trim());
            string className = ((string)addIn.Element("FullClassName")).Trim();
            Console.WriteLine("Add-in " + (string)addIn.Element("Name") + " {" + (string)addIn.Element("AddInId") + "}: " + className + " from " + Path.GetFileName(asmPath));

            var assembly = Assembly.LoadFrom(asmPath);
            var host = new UIControlledApplication();
            int code = 0;
            try
            {
                var app = (IExternalApplication)Activator.CreateInstance(assembly.GetType(className, true));
                Console.WriteLine("OnStartup: " + app.OnStartup(host));
            }
            catch (Exception ex)
            {
                Program.PrintException("OnStartup", ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex);
                if (Wpf.Missing(ex)) Wpf.Report(ex);
                Console.WriteLine("ribbon made before that:");
                code = 1;
            }
            PrintRibbon(host, assembly);

            if (commandClass != null) code = RunCommand(assembly, commandClass);
            return code;
        }

        private static void PrintRibbon(UIControlledApplication host, Assembly addIn)
        {
            foreach (string tab in host.CreatedTabs)
            {
                Console.WriteLine("Tab \"" + tab + "\"");
                foreach (var panel in host.GetRibbonPanels(tab))
                {
                    Console.WriteLine("  Panel \"" + panel.Name + "\"");
                    foreach (var item in panel.GetItems())
                    {
                        PrintItem(item, "    ", addIn);
                        if (item is PulldownButton pulldown)
                            foreach (var sub in pulldown.GetItems()) PrintItem(sub, "      ", addIn);
                    }
                }
            }
        }

        private static void PrintItem(RibbonItem item, string indent, Assembly addIn)
        {
            string line = indent + item.GetType().Name + " " + item.Name + " \"" + item.ItemText + "\"";
            if (item is PushButton push)
            {
                bool found = Path.GetFileName(push.AssemblyName ?? string.Empty) == Path.GetFileName(addIn.Location)
                    && addIn.GetType(push.ClassName ?? string.Empty, false) != null;
                line += " -> " + Path.GetFileName(push.AssemblyName) + " " + push.ClassName + (found ? string.Empty : "  [class not found]");
            }
            Console.WriteLine(line);
        }

        /// <summary>Runs one IExternalCommand (full or short class name) on an empty stand-in document.</summary>
        private static int RunCommand(Assembly addIn, string commandClass)
        {
            Type[] types;
            try { types = addIn.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            var type = types.FirstOrDefault(t => t.FullName == commandClass)
                       ?? types.FirstOrDefault(t => t.Name == commandClass);
            if (type == null || !typeof(IExternalCommand).IsAssignableFrom(type))
            {
                Console.WriteLine("no IExternalCommand " + commandClass + " in " + addIn.GetName().Name);
                return 1;
            }
            var doc = new Document();
            var uiApp = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            string message = string.Empty;
            Console.WriteLine("Run " + type.FullName + " on stand-in document \"" + doc.Title + "\"");
            try
            {
                var command = (IExternalCommand)Activator.CreateInstance(type);
                var result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
                Console.WriteLine("Result: " + result + (string.IsNullOrEmpty(message) ? string.Empty : ", message: " + message));
                return result == Result.Failed ? 1 : 0;
            }
            catch (Exception ex)
            {
                Program.PrintException("Execute", ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex);
                if (Wpf.Missing(ex)) Wpf.Report(ex);
                return 1;
            }
        }
    }
}
