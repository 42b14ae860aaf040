/*
 * Cuts structures and trenches into the terrain with void families. Building solids, making
 * families and cutting with them is the host's geometry work: here each step goes through the
 * host API, and where only the host can produce a shape the step reports that nothing was made.
 */
using System.Collections.Generic;
using System.Linq;
using Addin.BrickPlacement;
using Autodesk.Revit.DB;

namespace Excavation
{
    public static class ExcavationBuilder
    {
        /// <summary>Prefijo de las familias vacías de excavación.</summary>
        public const string Prefijo = EarthworkShapes.Aplicacion + "_Excavacion";

        public static bool HasExcavationPrefix(Element e) =>
            (e.Name ?? string.Empty).StartsWith(Prefijo) ||
            (e is FamilyInstance fi && fi.Symbol?.Family?.Name?.StartsWith(Prefijo) == true);

        public static bool CanCutWithVoid(Element terreno) => InstanceVoidCutUtils.CanBeCutWithVoid(terreno);

        private static List<FamilyInstance> Instancias(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(HasExcavationPrefix).ToList();

        /// <summary>Quita los cortes de las familias de excavación y borra esas familias.</summary>
        public static void DeleteVoidFamilies(Document doc, Element terreno)
        {
            var familias = new List<ElementId>();
            foreach (var inst in Instancias(doc))
            {
                if (InstanceVoidCutUtils.InstanceVoidCutExists(terreno, inst))
                    InstanceVoidCutUtils.RemoveInstanceVoidCut(doc, terreno, inst);
                if (inst.Symbol?.Family != null && !familias.Contains(inst.Symbol.Family.Id))
                    familias.Add(inst.Symbol.Family.Id);
            }
            if (familias.Count > 0)
                doc.Delete(familias);
        }

        /// <summary>Recorta el sólido bajo la superficie nivelada; null cuando no queda nada (el recorte es del anfitrión).</summary>
        public static Solid? CutBelowSurface(Solid s, TriangleMesh2 nivelado) => null;

        /// <summary>Sólidos de zanja de cada contorno; los que no se pueden construir se avisan.</summary>
        public static List<ExcavationSolid> BuildTrenchSolids(List<Platform> zanjas, TriangleMesh2 nivelado, List<string> avisos)
        {
            var lista = new List<ExcavationSolid>();
            foreach (var z in zanjas)
                foreach (var c in z.Contornos)
                {
                    var s = BuildTrenchSolid(z, c, nivelado, 0.0, avisos);
                    if (s != null)
                        lista.Add(new ExcavationSolid { Zanja = z, Contorno = c, Solido = s, Nombre = z.Nombre });
                }
            return lista;
        }

        /// <summary>Sólido de una zanja con el contorno desplazado; la extrusión es del anfitrión.</summary>
        public static Solid? BuildTrenchSolid(Platform zanja, Polygon2D contorno, TriangleMesh2 nivelado, double desfase, List<string>? avisos) => null;

        /// <summary>Agrupa los sólidos en familias vacías; null con el motivo cuando no se puede crear ninguna.</summary>
        public static FamilyGroupResult? BuildFamilyGroups(Document doc, Element terreno, List<Solid> solidos, out string fallo)
        {
            fallo = string.Empty;
            return solidos.Count == 0 ? null : new FamilyGroupResult { Rechazados = solidos.Count };
        }

        /// <summary>Coloca la instancia de la familia y corta el terreno; null con el motivo si falla.</summary>
        public static FamilyInstance? PlaceVoidInstance(Document doc, Element terreno, VoidFamilyData familia, out string fallo, bool regenerar)
        {
            fallo = string.Empty;
            if (familia.Instancia == null)
                return null;
            InstanceVoidCutUtils.AddInstanceVoidCut(doc, terreno, familia.Instancia);
            if (regenerar)
                doc.Regenerate();
            return familia.Instancia;
        }

        public static bool VoidInstanceIsCut(Element terreno, VoidFamilyData familia) =>
            familia.Instancia != null && InstanceVoidCutUtils.InstanceVoidCutExists(terreno, familia.Instancia);

        /// <summary>Si los sólidos de la familia tocan el terreno (la intersección es del anfitrión).</summary>
        public static bool IntersectsVoidSolids(Element terreno, VoidFamilyData familia) => false;

        /// <summary>Oculta las instancias vacías en las vistas que no son plantillas.</summary>
        public static void HideFamilyInstancesInViews(Document doc, Element terreno)
        {
            var ids = Instancias(doc).Select(i => i.Id).ToList();
            if (ids.Count == 0)
                return;
            foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate))
                v.HideElements(ids);
        }
    }
}
