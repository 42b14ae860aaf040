// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class KeynoteTable
    {
        /// <summary>The document's keynote table; held per document here.</summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, KeynoteTable> _tables = new System.Runtime.CompilerServices.ConditionalWeakTable<Document, KeynoteTable>();
        public static KeynoteTable GetKeynoteTable(Document document) => document == null ? null : _tables.GetValue(document, d => new KeynoteTable());
        public KeyBasedTreeEntries Entries { get; } = new KeyBasedTreeEntries();
        public KeyBasedTreeEntries GetKeyBasedTreeEntries() => Entries;
        public ExternalFileReference FileReference { get; set; }
        public ExternalFileReference GetExternalFileReference() => FileReference;
        /// <summary>Stand-in: no file is read here, so the table is as current as it gets.</summary>
        public ExternalResourceLoadStatus Reload(KeyBasedTreeEntriesLoadResults results) => ExternalResourceLoadStatus.ResourceAlreadyCurrent;
    }
}
