// Stand-in for the Navisworks host API, TimeLiner (see README, 'Stand-ins'): only what the plug-in calls.
using System.Runtime.CompilerServices;

namespace Autodesk.Navisworks.Api.Timeliner
{
    public static class TimelinerDocumentExtensions
    {
        private static readonly ConditionalWeakTable<Document, DocumentTimeliner> PorDocumento = new ConditionalWeakTable<Document, DocumentTimeliner>();

        /// <summary>The TimeLiner of a document (one per document, with no tasks at first).</summary>
        public static DocumentTimeliner GetTimeliner(this Document document) => PorDocumento.GetValue(document, _ => new DocumentTimeliner());
    }
}
