/*
 * Carries one chat mode switch: the previous and new mode names, the given reason, and a UTC time
 * stamped at construction.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelmeBex.Services.Chat
{
    public class ModeChangedEventArgs : EventArgs
    {
        public string PreviousMode { get; }

        public string NewMode { get; }

        public string Reason { get; }

        public DateTime Timestamp { get; }

        public ModeChangedEventArgs(string previousMode, string newMode, string reason)
        {
            PreviousMode = previousMode;
            NewMode = newMode;
            Reason = reason;
            Timestamp = DateTime.UtcNow;
        }
    }
}
