/*
 * Immutable types passed between the tool provider, the protocol and the audit log: tool
 * descriptions, and results that carry text and optional images.
 */
using System.Collections.Generic;

namespace MelmeBex.Mcp
{
    public sealed class ToolDefinition
    {
        /// <summary>
        /// A tool counts as read-only unless the constructor is told otherwise; the schema is kept
        /// as raw JSON text.
        /// </summary>
        public ToolDefinition(string name, string description, string inputSchemaJson, bool readOnly = true)
        {
            Name = name;
            Description = description;
            InputSchemaJson = inputSchemaJson;
            ReadOnly = readOnly;
        }

        public string Name { get; }
        public string Description { get; }
        public string InputSchemaJson { get; }
        public bool ReadOnly { get; }
    }

    public sealed class ToolImage
    {
        public ToolImage(byte[] data, string mimeType)
        {
            Data = data;
            MimeType = mimeType;
        }

        public byte[] Data { get; }
        public string MimeType { get; }
    }

    public sealed class ToolResult
    {
        /// <summary>
        /// One shared empty array, so Images is never null and needs no check.
        /// </summary>
        private static readonly IReadOnlyList<ToolImage> SinImagenes = new ToolImage[0];

        /// <summary>
        /// The constructor is private, so results come only from Ok or Error.
        /// </summary>
        private ToolResult(bool isError, string text, IReadOnlyList<ToolImage>? images)
        {
            IsError = isError;
            Text = text;
            Images = images ?? SinImagenes;
        }

        public bool IsError { get; }
        public string Text { get; }
        public IReadOnlyList<ToolImage> Images { get; }

        public static ToolResult Ok(string text, IReadOnlyList<ToolImage>? images = null) => new ToolResult(false, text, images);
        /// <summary>
        /// Errors never carry images.
        /// </summary>
        public static ToolResult Error(string text) => new ToolResult(true, text, null);
    }
}
