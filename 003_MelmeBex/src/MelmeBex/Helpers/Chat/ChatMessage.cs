/*
 * Immutable chat message holding its text, a ChatMessageType, and the local time at construction.
 */
using System;

namespace MelmeBex.Helpers.Chat
{
    public sealed class ChatMessage
    {
        public ChatMessage(string text, ChatMessageType type)
        {
            Text = text;
            Type = type;
            Timestamp = DateTime.Now;
        }

        public string Text { get; }
        public ChatMessageType Type { get; }
        public DateTime Timestamp { get; }
    }
}
