// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Layers of a wall, floor or roof type; the stand-in holds their widths.</summary>
    public class CompoundStructure
    {
        public System.Collections.Generic.List<double> LayerWidths { get; } = new System.Collections.Generic.List<double>();
        public int LayerCount => LayerWidths.Count;
        public int CoreFirst { get; set; }
        public int CoreLast { get; set; }
        public int GetFirstCoreLayerIndex() => CoreFirst;
        public int GetLastCoreLayerIndex() => CoreLast;
        public double GetLayerWidth(int layerIdx) => LayerWidths[layerIdx];
        public int StructuralMaterialIndex { get; set; } = -1;
        public System.Collections.Generic.List<ElementId> LayerMaterialIds { get; } = new System.Collections.Generic.List<ElementId>();
        public ElementId GetMaterialId(int layerIdx) => layerIdx < LayerMaterialIds.Count ? LayerMaterialIds[layerIdx] : ElementId.InvalidElementId;
        /// <summary>The layers with their material and function; callers that only give widths get plain structural layers.</summary>
        public System.Collections.Generic.List<CompoundStructureLayer> Layers { get; } = new System.Collections.Generic.List<CompoundStructureLayer>();
        public System.Collections.Generic.IList<CompoundStructureLayer> GetLayers() => Layers.Count > 0 ? Layers
            : LayerWidths.ConvertAll(w => new CompoundStructureLayer(w, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId));
        public EndCapCondition EndCap { get; set; }
        /// <summary>One layer of the given function, width and material, which is also the core.</summary>
        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId)
        {
            // The layerFunction argument is dropped, so GetLayers on this result reports a
            // Structure layer with no material; Revit keeps the given function and material.
            var cs = new CompoundStructure { CoreFirst = 0, CoreLast = 0, StructuralMaterialIndex = 0 };
            cs.LayerWidths.Add(width);
            cs.LayerMaterialIds.Add(materialId);
            return cs;
        }
        public void SetLayerWidth(int layerIdx, double width) => LayerWidths[layerIdx] = width;
        public void SetMaterialId(int layerIdx, ElementId materialId) { while (LayerMaterialIds.Count <= layerIdx) LayerMaterialIds.Add(ElementId.InvalidElementId); LayerMaterialIds[layerIdx] = materialId; }
        public double GetWidth() { double w = 0; foreach (var l in LayerWidths) w += l; return w; }
        /// <summary>
        /// Only the widths are copied, and core indices stay 0, so GetLayers turns them into
        /// Structure layers with no material; Revit keeps each layer's function and material.
        /// </summary>
        public static CompoundStructure CreateSimpleCompoundStructure(System.Collections.Generic.IList<CompoundStructureLayer> layers) { var cs = new CompoundStructure(); foreach (var l in layers) cs.LayerWidths.Add(l.Width); return cs; }
        private readonly System.Collections.Generic.Dictionary<ShellLayerType, int> _capasCascara = new System.Collections.Generic.Dictionary<ShellLayerType, int>();
        public int GetNumberOfShellLayers(ShellLayerType shellLayerType) => _capasCascara.TryGetValue(shellLayerType, out var n) ? n : 0;
        public void SetNumberOfShellLayers(ShellLayerType shellLayerType, int numLayers) => _capasCascara[shellLayerType] = numLayers;
    }
}
