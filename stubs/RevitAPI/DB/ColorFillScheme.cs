// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ColorFillScheme : Element
    {
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public StorageType StorageType { get; set; } = StorageType.String;
        public string Title { get; set; } = string.Empty;
        public ElementId ParameterDefinition { get; set; } = ElementId.InvalidElementId;
        private readonly List<ColorFillSchemeEntry> _entries = new List<ColorFillSchemeEntry>();
        public IList<ColorFillSchemeEntry> GetEntries() => new List<ColorFillSchemeEntry>(_entries);
        public void AddEntry(ColorFillSchemeEntry entry) => _entries.Add(entry);
        public void UpdateEntry(ColorFillSchemeEntry entry) { if (!_entries.Contains(entry)) _entries.Add(entry); }
        public bool IsValidSchemeName(string name) => !string.IsNullOrWhiteSpace(name);
        public bool IsValidParameterDefinitionId(ElementId parameterDefinitionId) => parameterDefinitionId != null;
        /// <summary>
        /// The copy gets none of this scheme's entries and an empty Title, whereas Revit's
        /// duplicate keeps the scheme's entries.
        /// </summary>
        public ElementId Duplicate(string name) => Document.Add(new ColorFillScheme { Name = name, CategoryId = CategoryId, StorageType = StorageType, ParameterDefinition = ParameterDefinition }).Id;
    }
}
