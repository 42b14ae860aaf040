/*
 * Cuts structures and trenches into the terrain with void families. Building solids, making
 * families and cutting with them is the host's geometry work: here each step goes through the
 * host API, and where only the host can produce a shape the step reports that nothing was made.
 * Solids are in feet; the levelled mesh, trench outlines and offsets are in metres (M per foot).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Addin.BrickPlacement;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Excavation
{
    public static class ExcavationBuilder
    {
        /// <summary>Prefijo de las familias vacías de excavación.</summary>
        public const string Prefijo = EarthworkShapes.Aplicacion + "_Excavacion";

        private const double M = ExcavationUtils.M;

        /// <summary>Sólidos por familia vacía (una elección: pocas familias, y lotes que se parten bien).</summary>
        private const int SolidosPorFamilia = 8;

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
        public static Solid? CutBelowSurface(Solid s, TriangleMesh2 nivelado)
        {
            var caja = s.GetBoundingBox();
            XYZ a = caja.Transform.OfPoint(caja.Min), b = caja.Transform.OfPoint(caja.Max);
            // The cut plane is the highest levelled ground over the solid's plan box, so every part
            // that can meet the terrain stays; a solid wholly above it, or off the mesh, gives null.
            double techo = nivelado.MaxZInRect(Math.Min(a.X, b.X) * M, Math.Min(a.Y, b.Y) * M, Math.Max(a.X, b.X) * M, Math.Max(a.Y, b.Y) * M);
            if (double.IsNaN(techo) || techo <= Math.Min(a.Z, b.Z) * M)
                return null;
            try
            {
                // The normal −Z keeps the part below the plane.
                var corte = BooleanOperationsUtils.CutWithHalfSpace(s, Plane.CreateByNormalAndOrigin(-XYZ.BasisZ, new XYZ(0.0, 0.0, techo / M)));
                return corte != null && corte.Volume > 1e-6 ? corte : null;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return null;
            }
        }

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
        public static Solid? BuildTrenchSolid(Platform zanja, Polygon2D contorno, TriangleMesh2 nivelado, double desfase, List<string>? avisos)
        {
            // From the level floor up to the highest levelled ground over the outline.
            double fondo = zanja.Elevation;
            double alto = nivelado.MaxZInRect(contorno.MinX, contorno.MinY, contorno.MaxX, contorno.MaxY) - fondo;
            string motivo = "no queda terreno sobre el fondo";
            if (alto > 1e-4)
            {
                try
                {
                    // The outline is counterclockwise, so a positive offset (to the right, normal +Z)
                    // widens it; the mouth widens further by the trench slope over the depth.
                    var puntos = Enumerable.Range(0, contorno.Cantidad).Select(i => new XYZ(contorno.GetVertexX(i) / M, contorno.GetVertexY(i) / M, fondo / M)).ToList();
                    var bucle = CurveLoop.Create(puntos.Select((p, i) => (Curve)Line.CreateBound(p, puntos[(i + 1) % puntos.Count])).ToList());
                    if (desfase != 0.0)
                        bucle = CurveLoop.CreateViaOffset(bucle, desfase / M, XYZ.BasisZ);
                    Solid solido;
                    if (zanja.TaludCorte > 0.0)
                    {
                        var boca = CurveLoop.CreateViaOffset(CurveLoop.CreateViaTransform(bucle, Transform.CreateTranslation(new XYZ(0.0, 0.0, alto / M))),
                            zanja.TaludCorte * alto / M, XYZ.BasisZ);
                        solido = GeometryCreationUtilities.CreateLoftGeometry(new List<CurveLoop> { bucle, boca },
                            new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
                    }
                    else
                        solido = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { bucle }, XYZ.BasisZ, alto / M);
                    if (solido != null && solido.Volume > 1e-6)
                        return solido;
                    motivo = "el anfitrión no devolvió el sólido";
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    motivo = ex.Message;
                }
            }
            avisos?.Add("Zanja " + zanja.Nombre + ": " + motivo + ".");
            return null;
        }

        /// <summary>Agrupa los sólidos en familias vacías; null con el motivo cuando no se puede crear ninguna.</summary>
        public static FamilyGroupResult? BuildFamilyGroups(Document doc, Element terreno, List<Solid> solidos, out string fallo)
        {
            fallo = string.Empty;
            var resultado = new FamilyGroupResult();
            for (int i = 0; i < solidos.Count; i += SolidosPorFamilia)
            {
                var grupo = solidos.Skip(i).Take(SolidosPorFamilia).ToList();
                var aceptados = new List<Solid>();
                // Each solid becomes a void free-form element at its own place (the instance goes at
                // the origin); "cut with voids when loaded" lets the instance cut the terrain.
                var simbolo = VoidFamilyFactory.BuildFamily(doc.Application, doc, Prefijo + "_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    BuiltInCategory.OST_GenericModel, fdoc =>
                    {
                        fdoc.OwnerFamily.get_Parameter(BuiltInParameter.FAMILY_ALLOW_CUT_WITH_VOIDS)?.Set(1);
                        foreach (var s in grupo)
                        {
                            try
                            {
                                FreeFormElement.Create(fdoc, s).IsSolid = false;
                                aceptados.Add(s);
                            }
                            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
                        }
                        if (aceptados.Count == 0)
                            throw new InvalidOperationException("Ningún sólido se pudo convertir en vacío.");
                    }, out var error);
                if (simbolo == null)
                {
                    fallo = error;
                    resultado.Rechazados += grupo.Count;
                    continue;
                }
                resultado.Rechazados += grupo.Count - aceptados.Count;
                var familia = new VoidFamilyData { Simbolo = simbolo };
                familia.Originales.AddRange(aceptados);
                resultado.Familias.Add(familia);
            }
            return resultado.Familias.Count == 0 ? null : resultado;
        }

        /// <summary>Coloca la instancia de la familia y corta el terreno; null con el motivo si falla.</summary>
        public static FamilyInstance? PlaceVoidInstance(Document doc, Element terreno, VoidFamilyData familia, out string fallo, bool regenerar)
        {
            fallo = string.Empty;
            // A new instance each time: one placed in a lot that was rolled back no longer exists.
            try
            {
                if (!familia.Simbolo.IsActive)
                    familia.Simbolo.Activate();
                familia.Instancia = doc.Create.NewFamilyInstance(XYZ.Zero, familia.Simbolo, StructuralType.NonStructural);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                fallo = ex.Message;
                return null;
            }
            InstanceVoidCutUtils.AddInstanceVoidCut(doc, terreno, familia.Instancia);
            if (regenerar)
                doc.Regenerate();
            return familia.Instancia;
        }

        public static bool VoidInstanceIsCut(Element terreno, VoidFamilyData familia) =>
            familia.Instancia != null && InstanceVoidCutUtils.InstanceVoidCutExists(terreno, familia.Instancia);

        /// <summary>Si los sólidos de la familia tocan el terreno (la intersección es del anfitrión).</summary>
        public static bool IntersectsVoidSolids(Element terreno, VoidFamilyData familia)
        {
            var terrenos = FootprintBuilder.GetElementSolids(new PlatformCandidate { Documento = terreno.Document, Id = terreno.Id });
            foreach (var original in familia.Originales)
                foreach (var t in terrenos)
                {
                    try
                    {
                        var comun = BooleanOperationsUtils.ExecuteBooleanOperation(t, original, BooleanOperationsType.Intersect);
                        if (comun != null && comun.Volume > 1e-6)
                            return true;
                    }
                    // A failed boolean can't tell: the solid counts as touching, so it is retried
                    // rather than dropped.
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        return true;
                    }
                }
            return false;
        }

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
