/*
 * The registry of chat task bundles. Factories register one instance per bundle; callers look a
 * bundle up by its CommandCode. A code registered again replaces the earlier bundle.
 */
using System;
using System.Collections.Generic;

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
    }
}
