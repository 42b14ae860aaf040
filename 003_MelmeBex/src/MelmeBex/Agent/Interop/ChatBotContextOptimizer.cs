/*
 * The chat's cache of model context, written from its one caller (ChatWindow's
 * GetExistingLevelsAsync, which reads it off the host's thread). No part fills the cache, so it
 * holds no data and the caller falls back to its own level names.
 */
using System.Collections.Generic;

namespace MelmeBex.Agent.Interop
{
    public sealed class ChatBotContextOptimizer
    {
        public static ChatBotContextOptimizer Instance { get; } = new ChatBotContextOptimizer();

        private ChatBotContextOptimizer() { }

        public ContextData GetCachedContextData() => null;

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
