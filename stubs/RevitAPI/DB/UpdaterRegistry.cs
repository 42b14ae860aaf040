// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: keeps the registered updaters and their triggers; the host is what fires them.</summary>
    public static class UpdaterRegistry
    {
        private static readonly Dictionary<UpdaterId, IUpdater> _updaters = new Dictionary<UpdaterId, IUpdater>();
        private static readonly List<(UpdaterId Id, ElementFilter Filter, ChangeType Change)> _triggers = new List<(UpdaterId, ElementFilter, ChangeType)>();

        public static bool IsUpdaterRegistered(UpdaterId id) => id != null && _updaters.ContainsKey(id);
        public static void RegisterUpdater(IUpdater updater, bool isOptional) => _updaters[updater.GetUpdaterId()] = updater;
        public static void UnregisterUpdater(UpdaterId id) { _updaters.Remove(id); _triggers.RemoveAll(t => t.Id.Equals(id)); }
        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change) => _triggers.Add((id, filter, change));
    }
}
