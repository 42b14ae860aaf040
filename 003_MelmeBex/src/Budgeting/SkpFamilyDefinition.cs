/*
 * One element as the live link sends it: its stable id, Revit id, names, level, placement frame
 * (a 16-value matrix), the mesh grouped by material, the mesh's hash and the materials it uses.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Budgeting
{
    internal sealed class SkpFamilyDefinition
    {
        public string Id = "";
        public ElementId ElementId = ElementId.InvalidElementId;
        public string Nombre = "";
        public string? Categoria;
        public string? Definicion;
        public string? Tipo;
        public string? Nivel;
        public double[] Transform = null!;
        public MeshModel Malla = null!;
        public string GeometryData = "";
        public List<ElementId> Materiales = new List<ElementId>();
    }
}
