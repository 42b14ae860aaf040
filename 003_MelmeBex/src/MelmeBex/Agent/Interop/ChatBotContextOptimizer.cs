/*
 * The chat's cache of model context, written from its one caller (ChatWindow's
 * GetExistingLevelsAsync, which reads it off the host's thread). The chat's opener fills it on the
 * host's thread with the active document's level names, lowest first; with no document it holds
 * nothing and the caller falls back to its own level names.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelmeBex.Agent.Interop
{
    public sealed class ChatBotContextOptimizer
    {
        public static ChatBotContextOptimizer Instance { get; } = new ChatBotContextOptimizer();

        private ChatBotContextOptimizer() { }

        private volatile ContextData _datos;

        public ContextData GetCachedContextData() => _datos;

        public void UpdateFromDocument(Document doc)
        {
            _datos = doc == null ? null : new ContextData
            {
                Levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.Elevation).Select(l => new LevelInfo { Name = l.Name }).ToList()
            };
        }

        public sealed class ContextData
        {
            public List<LevelInfo> Levels { get; set; }
        }

        public sealed class LevelInfo
        {
            public string Name { get; set; }
        }
    }
}
