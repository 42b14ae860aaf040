/*
 * The registry of chat task bundles. Factories register one instance per bundle; callers look a
 * bundle up by its CommandCode. A code registered again replaces the earlier bundle. Running a
 * bundle through the manager times it; validation is left to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    public static class TasksBundleManager
    {
        private static readonly Dictionary<string, IBundleCommand> _bundles = new Dictionary<string, IBundleCommand>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterBundle(IBundleCommand bundle)
        {
            if (bundle?.CommandCode == null) return;
            lock (_bundles) _bundles[bundle.CommandCode] = bundle;
        }

        /// <summary>
        /// Returns null for an unknown code.
        /// </summary>
        public static IBundleCommand GetBundle(string commandCode)
        {
            if (commandCode == null) return null;
            lock (_bundles) return _bundles.TryGetValue(commandCode, out var bundle) ? bundle : null;
        }

        /// <summary>Bundles of one discipline code (DISCIPLINE_ARCHITECTURE ...), in no set order.</summary>
        public static List<IBundleCommand> GetBundlesByDiscipline(string disciplineCode)
        {
            lock (_bundles)
                return _bundles.Values.Where(b => string.Equals(b.DisciplineCode, disciplineCode, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Runs the bundle registered under the code and records how long it took. Returns null
        /// for an unknown code.
        /// </summary>
        public static async Task<BundleExecutionResult> ExecuteBundleAsync(string commandCode, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            var bundle = GetBundle(commandCode);
            if (bundle == null) return null;
            var reloj = Stopwatch.StartNew();
            var result = await bundle.ExecuteAsync(uiApp, externalEvent, eventHandler, parameters);
            if (result != null) result.Duration = reloj.Elapsed;
            return result;
        }

        /// <summary>One line per discipline with its bundle count, after the total.</summary>
        public static string GetStatisticsReport()
        {
            lock (_bundles)
            {
                var lineas = _bundles.Values.GroupBy(b => b.DisciplineCode ?? "")
                    .OrderBy(g => g.Key, StringComparer.Ordinal)
                    .Select(g => $"{g.Key}: {g.Count()}");
                return $"Bundles: {_bundles.Count}\n" + string.Join("\n", lineas);
            }
        }
    }
}
