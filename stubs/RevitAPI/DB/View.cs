// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
    
        private readonly Dictionary<WorksetId, WorksetVisibility> _worksetVisibility = new Dictionary<WorksetId, WorksetVisibility>();
        private ViewDisplayModel _displayModel = new ViewDisplayModel();
        private ViewDisplaySketchyLines _sketchyLines = new ViewDisplaySketchyLines();
        private ViewDisplayDepthCueing _depthCueing = new ViewDisplayDepthCueing();
        public SunAndShadowSettings SunAndShadowSettings { get; set; }
        public int SunlightIntensity { get; set; }
        public int ShadowIntensity { get; set; }
        public void SetWorksetVisibility(WorksetId worksetId, WorksetVisibility visible) => _worksetVisibility[worksetId] = visible;
        public ViewDisplayModel GetViewDisplayModel() => _displayModel;
        public void SetViewDisplayModel(ViewDisplayModel model) => _displayModel = model;
        public ViewDisplaySketchyLines GetSketchyLines() => _sketchyLines;
        public void SetSketchyLines(ViewDisplaySketchyLines sketchyLines) => _sketchyLines = sketchyLines;
        /// <summary>
        /// True only for 3D views here, whereas Revit offers depth cueing in elevation and section
        /// views.
        /// </summary>
        public bool CanUseDepthCueing() => ViewType == ViewType.ThreeD;
        public ViewDisplayDepthCueing GetDepthCueing() => _depthCueing;
        public void SetDepthCueing(ViewDisplayDepthCueing depthCueing) => _depthCueing = depthCueing;
        public bool IsTemplate { get; set; }
        public int Scale { get; set; } = 100;
        public ViewType ViewType { get; set; }
        public Level GenLevel { get; set; }
        public SketchPlane SketchPlane { get; set; }
        /// <summary>Stand-in: temporary isolation is host display state; nothing to do here.</summary>
        public void IsolateElementsTemporary(System.Collections.Generic.ICollection<ElementId> elementIds) { }
        /// <summary>
        /// These calls change nothing here; in Revit they hide or isolate in the view until the
        /// temporary mode is reset.
        /// </summary>
        public void IsolateCategoriesTemporary(System.Collections.Generic.ICollection<ElementId> categoryIds) { }
        public void HideElementsTemporary(System.Collections.Generic.ICollection<ElementId> elementIds) { }
        public void ConvertTemporaryHideIsolateToPermanent() { }
        public void DisableTemporaryViewMode(TemporaryViewMode mode) { }
        public bool AreGraphicsOverridesAllowed() => !IsTemplate;
        /// <summary>Stand-in: temporary hide/isolate is a host view mode; never on here.</summary>
        public bool IsTemporaryHideIsolateActive() => false;
    
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            _overrides.TryGetValue(elementId, out var o) ? o : new OverrideGraphicSettings();
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) =>
            _overrides[elementId] = overrideGraphicSettings;
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public ViewDetailLevel DetailLevel { get; set; }
        public DisplayStyle DisplayStyle { get; set; }
        public bool CropBoxActive { get; set; }
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ();
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        public bool AreAnnotationCategoriesHidden { get; set; }
        public bool CanModifyDetailLevel() => !IsTemplate;
        public bool CanModifyDisplayStyle() => !IsTemplate;
        public bool CanViewBeDuplicated(ViewDuplicateOption duplicateOption) => !IsTemplate;
        /// <summary>Stand-in: the copy goes into the same document and its id is returned.</summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption) { var copy = (View)MemberwiseClone(); copy.Name = Name + " Copy 1"; return Document.Add(copy).Id; }
        public View CreateViewTemplate() { var template = (View)MemberwiseClone(); template.IsTemplate = true; return Document.Add(template); }
        private readonly HashSet<ElementId> _hidden = new HashSet<ElementId>();
        /// <summary>
        /// Answers only from IsTemplate here and ignores the category; Revit checks whether that
        /// category can be hidden in this view.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => !IsTemplate;
        public bool GetCategoryHidden(ElementId categoryId) => _hidden.Contains(categoryId);
        public void SetCategoryHidden(ElementId categoryId, bool hidden) { if (hidden) _hidden.Add(categoryId); else _hidden.Remove(categoryId); }
        /// <summary>
        /// Always true here; Revit answers per category and view.
        /// </summary>
        public bool IsCategoryOverridable(ElementId categoryId) => true;
        public bool IsValidViewTemplate(ElementId templateId) => Document?.GetElement(templateId) is View template && template.IsTemplate;
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _categoryOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) => _categoryOverrides.TryGetValue(categoryId, out var o) ? o : new OverrideGraphicSettings();
        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings) => _categoryOverrides[categoryId] = overrideGraphicSettings;
        /// <summary>
        /// Ignored in this stub; Revit sets the view's background.
        /// </summary>
        public void SetBackground(ViewDisplayBackground background) { }
        public ViewCropRegionShapeManager GetCropRegionShapeManager() => new ViewCropRegionShapeManager();
        public bool CropBoxVisible { get; set; }
        public bool AnnotationCropActive { get; set; }
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Coordination;
        /// <summary>Elements hidden in this view.</summary>
        public System.Collections.Generic.HashSet<ElementId> HiddenElementIds { get; } = new System.Collections.Generic.HashSet<ElementId>();
        public void HideElements(System.Collections.Generic.ICollection<ElementId> elementIdSet) => HiddenElementIds.UnionWith(elementIdSet);
        public void UnhideElements(System.Collections.Generic.ICollection<ElementId> elementIdSet) => HiddenElementIds.ExceptWith(elementIdSet);
        public bool CanBePrinted { get; set; } = true;
        private readonly Dictionary<ElementId, ElementId> _colorSchemes = new Dictionary<ElementId, ElementId>();
        public ElementId GetColorFillSchemeId(ElementId categoryId) => _colorSchemes.TryGetValue(categoryId, out var id) ? id : ElementId.InvalidElementId;
        public void SetColorFillSchemeId(ElementId categoryId, ElementId schemeId) => _colorSchemes[categoryId] = schemeId;
        public bool CanUseTemporaryVisibilityModes() => !IsTemplate;
        /// <summary>
        /// Always invalid here, so no view counts as dependent; Revit gives the primary view's id
        /// for a dependent view.
        /// </summary>
        public ElementId GetPrimaryViewId() => ElementId.InvalidElementId;
        public BoundingBoxUV Outline { get; set; } = new BoundingBoxUV();
        private readonly List<ElementId> _filters = new List<ElementId>();
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _filterOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly HashSet<ElementId> _hiddenFilters = new HashSet<ElementId>();
        public ICollection<ElementId> GetFilters() => new List<ElementId>(_filters);
        public void AddFilter(ElementId filterElementId) { if (!_filters.Contains(filterElementId)) _filters.Add(filterElementId); }
        public OverrideGraphicSettings GetFilterOverrides(ElementId filterElementId) => _filterOverrides.TryGetValue(filterElementId, out var o) ? o : new OverrideGraphicSettings();
        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings settings) { AddFilter(filterElementId); _filterOverrides[filterElementId] = settings; }
        public bool GetFilterVisibility(ElementId filterElementId) => !_hiddenFilters.Contains(filterElementId);
        public void SetFilterVisibility(ElementId filterElementId, bool visibility) { AddFilter(filterElementId); if (visibility) _hiddenFilters.Remove(filterElementId); else _hiddenFilters.Add(filterElementId); }
        public void RemoveFilter(ElementId filterElementId) { _filters.Remove(filterElementId); _filterOverrides.Remove(filterElementId); _hiddenFilters.Remove(filterElementId); }
        public System.Collections.Generic.ICollection<ElementId> NonControlledTemplateParameterIds { get; } = new System.Collections.Generic.List<ElementId>();
        public System.Collections.Generic.ICollection<ElementId> GetNonControlledTemplateParameterIds() => NonControlledTemplateParameterIds;
        /// <summary>
        /// Always empty here; Revit lists the parameters a template can control.
        /// </summary>
        public System.Collections.Generic.ICollection<ElementId> GetTemplateParameterIds() => new System.Collections.Generic.List<ElementId>();
        public void SetNonControlledTemplateParameterIds(System.Collections.Generic.ICollection<ElementId> newSet) { NonControlledTemplateParameterIds.Clear(); foreach (ElementId id in newSet) NonControlledTemplateParameterIds.Add(id); }
        public bool IsFilterApplied(ElementId filterElementId) => _filters.Contains(filterElementId);
    }
}
