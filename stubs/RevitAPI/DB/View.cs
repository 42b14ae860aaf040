// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
    
        public bool IsTemplate { get; set; }
        public int Scale { get; set; } = 100;
        public ViewType ViewType { get; set; }
        public bool AreGraphicsOverridesAllowed() => !IsTemplate;
    
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            _overrides.TryGetValue(elementId, out var o) ? o : new OverrideGraphicSettings();
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) =>
            _overrides[elementId] = overrideGraphicSettings;
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Coordination;
        /// <summary>Elements hidden in this view.</summary>
        public System.Collections.Generic.HashSet<ElementId> HiddenElementIds { get; } = new System.Collections.Generic.HashSet<ElementId>();
        public void HideElements(System.Collections.Generic.ICollection<ElementId> elementIdSet) => HiddenElementIds.UnionWith(elementIdSet);
        public void UnhideElements(System.Collections.Generic.ICollection<ElementId> elementIdSet) => HiddenElementIds.ExceptWith(elementIdSet);
        public bool CanBePrinted { get; set; } = true;
        public Level GenLevel { get; set; }
        public System.Collections.Generic.Dictionary<ElementId, OverrideGraphicSettings> CategoryOverrides { get; } = new System.Collections.Generic.Dictionary<ElementId, OverrideGraphicSettings>();
        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings) => CategoryOverrides[categoryId] = overrideGraphicSettings;
        public System.Collections.Generic.HashSet<ElementId> HiddenCategoryIds { get; } = new System.Collections.Generic.HashSet<ElementId>();
        public bool GetCategoryHidden(ElementId categoryId) => HiddenCategoryIds.Contains(categoryId);
        public void SetCategoryHidden(ElementId categoryId, bool hide) { if (hide) HiddenCategoryIds.Add(categoryId); else HiddenCategoryIds.Remove(categoryId); }
    }
}
