// Stand-in for the Navisworks host API, Clash Detective (see README, 'Stand-ins'): only what the plug-in reads.
using System.Runtime.CompilerServices;

namespace Autodesk.Navisworks.Api.Clash
{
    public static class DocumentExtensions
    {
        private static readonly ConditionalWeakTable<Document, DocumentClash> PorDocumento = new ConditionalWeakTable<Document, DocumentClash>();

        /// <summary>The Clash Detective data of a document (one per document, empty until tests are added).</summary>
        public static DocumentClash GetClash(this Document document) => PorDocumento.GetValue(document, _ => new DocumentClash());
    }
}
