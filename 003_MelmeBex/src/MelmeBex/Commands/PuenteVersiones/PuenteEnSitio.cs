/*
 * Turns in-place family instances from a model package into shape definitions, and stores a family
 * only when at least one of its solids becomes an extrusion. Leer resolves each in-place element
 * to a FamilyInstance and calls Definicion. Definicion flattens nested geometry with Recorrer,
 * meshes each solid and tries Extrusion on it. Extrusion tests every planar face as a base against
 * the remaining faces and the solid's volume, then builds Line/Arc profile loops, with Partes
 * splitting closed arcs. The mesh becomes the shape's data when no extrusion is found, and its
 * fallback otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Annotations;
using App.BrickEdges;

namespace MelmeBex.Commands.PuenteVersiones;

/// <summary>
/// Geometría de familias en sitio CON reconocimiento de extrusión.
///
///  1. MEZCLADOS: una familia in-situ puede mezclar formas prismáticas
///     (Extrusion) y no prismáticas (Static). El reconocimiento es
///     sólido a sólido, no todo-o-nada.
///  2. UNA EXTRUSION POR SOLIDO: un PlanarFace del sólido es base de una
///     extrusion SOLO si el resto de caras encaja sobre ella a lo largo de
///     UNA sola normal y el área por la altura coincide con el volumen.
///  3. PERFILES: cada loop se valida recorriéndolo ENTERO con tramos
///     Line/Arc; con cualquier otra curva la cara se descarta.
/// </summary>
public static class PuenteEnSitio
{
    public static void Leer(Document doc, PaqueteModelo paq)
    {
        var inSitu = paq.Elementos.Where(e => e.EnSitio && e.GeoId != null).ToList();
        foreach (var d in inSitu)
        {
            if (!(doc.GetElement(ElementIdConverter.ToElementId(d.Id)) is FamilyInstance fi)) continue;
            // Definitions are keyed by family name, so later instances of a stored family are
            // skipped; a family whose Definicion returned null stores nothing and is tried again
            // on its next instance.
            var fam = fi.Symbol?.Family; if (fam == null || paq.Definiciones.ContainsKey(fam.Name)) continue;
            // A failure in one family is logged and the loop carries on with the next element.
            try { var def = Definicion(doc, fi, fam); if (def != null) paq.Definiciones[fam.Name] = def; }
            catch (Exception e) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteEnSitio", "[Puente] " + fam.Name + ": " + e.Message, e); }
        }
    }

    private static FamiliaDefDto Definicion(Document doc, FamilyInstance fi, Family familia)
    {
        // Las instancias reflejadas (determinante negativo) no se reconocen.
        if (fi.GetTotalTransform().Determinant < 0) return null;
        var solidos = new List<Solid>();
        Recorrer(fi.GetOriginalGeometry(PuenteGeometria.OpcionesGeometria), solidos, 0);
        if (solidos.Count == 0) return null;
        var d = new FamiliaDefDto
        {
            Nombre = familia.Name, CategoriaId = (int)(fi.Category == null ? (long)BuiltInCategory.OST_GenericModel : ModelExtensions.ElementIdToLong(fi.Category.Id)), Colocacion = "OneLevelBased", EnSitio = true
        };
        d.Tipos.Add(new FamTipoDto { Nombre = fi.Symbol.Name });
        // The counter only advances for solids that produced a mesh, so ids stay consecutive
        // ("insitu1", "insitu2") even when a solid is skipped.
        int i = 0; foreach (var s in solidos)
        {
            var mallas = PuenteGeometria.MallasDeSolido(doc, s);
            if (mallas == null) continue;
            var ext = Extrusion(s) ?? new FormaDto { Tipo = "Static" };
            ext.Id = "insitu" + (++i).ToString(); ext.Material = PuenteGeometria.MaterialDominante(doc, s);
            if (ext.Tipo == "Static") ext.Mallas = mallas; else ext.Respaldo = mallas;
            d.Formas.Add(ext);
        }
        // Families made only of Static shapes return null and are not stored.
        return d.Formas.Any(f => f.Tipo != "Static") ? d : null;
    }

    /// <summary>Recorre toda la geometria desglosando las GeometryInstance
    /// (los sólidos de familias en sitio pueden venir anidados).</summary>
    private static void Recorrer(GeometryElement ge, List<Solid> solidos, int nivel)
    {
        // Nesting is followed at most 12 levels deep; solids with no faces or a volume of 1e-9 or
        // less are not collected.
        if (ge == null || nivel > 12) return;
        foreach (GeometryObject g in ge)
            if (g is Solid s && s.Faces.Size > 0 && s.Volume > 1e-9) solidos.Add(s);
            else if (g is GeometryInstance gi) Recorrer(gi.GetInstanceGeometry(), solidos, nivel + 1);
    }

    /// <summary>Elige la cara plana base cuyo resto de caras encaja a lo
    /// largo de su normal y construye la extrusion; entre varias validas
    /// gana la de mas tramos de perfil.</summary>
    private static FormaDto Extrusion(Solid s)
    {
        var caras = s.Faces.Cast<Face>().ToList();
        // Starting at -1 lets the first valid base always win; ties keep the earlier face because
        // the check below uses <=.
        FormaDto mejor = null; int mejorTramos = -1; // la de mas aristas (plantas delgadas: frontera, no espesor)
        for (int i = 0; i < caras.Count; i++)
        {
            if (!(caras[i] is PlanarFace baseFace)) continue;
            var eje = baseFace.FaceNormal;
            PlanarFace tapa = null; bool todas = true;
            for (int j = 0; j < caras.Count && todas; j++)
            {
                if (j == i) continue;
                switch (caras[j])
                {
                    case PlanarFace pl:
                        double dot = pl.FaceNormal.DotProduct(eje);
                        // Faces perpendicular to the axis are side walls and are accepted.
                        if (Math.Abs(dot) < 1e-6) continue;
                        // Only one face may be exactly opposite the base, and it becomes the cap;
                        // a second one, or a face at any other angle, rejects this base.
                        if (dot < -1 + 1e-9 && tapa == null) tapa = pl;
                        else todas = false;
                        break;
                    case CylindricalFace cyl:
                        // A cylindrical face passes only if its axis is parallel or antiparallel
                        // to the base normal, making it a curved side wall.
                        if (Math.Abs(Math.Abs(cyl.Axis.Normalize().DotProduct(eje)) - 1.0) > 1e-6) todas = false;
                        break;
                    default: todas = false; break;
                }
            }
            if (!todas || tapa == null) continue;

            var xv = baseFace.XVector.Normalize();
            var yv = baseFace.YVector.Normalize();
            // The sign of the height depends on whether xv×yv points toward the cap; for example,
            // -3 turns into 3 at the flip below.
            var altura = (tapa.Origin - baseFace.Origin).DotProduct(xv.CrossProduct(yv));
            if (Math.Abs(altura) < 1e-6) continue;
            // Integridad: área de la base proyectada = volumen del sólido.
            if (Math.Abs(baseFace.Area * Math.Abs(altura) - s.Volume) > 1e-4 * Math.Max(s.Volume, 0.001)) continue;
            // Negating yv reverses xv×yv, so the profile plane's normal points toward the cap and
            // the extrusion runs from 0 to a positive height.
            if (altura < 0) { yv = yv.Negate(); altura = -altura; }

            // Cada loop del perfil debe recorrerse ENTERO con tramos Line/Arc:
            // cualquier otra curva dentro del loop rechaza la cara completa.
            var loops = new List<List<CurvaDto>>(); int tramos = 0; bool perfilValido = true;
            foreach (var loop in baseFace.GetEdgesAsCurveLoops())
            {
                var lista = new List<CurvaDto>();
                foreach (var c in loop)
                {
                    if (!(c is Line) && !(c is Arc)) { perfilValido = false; break; }
                    foreach (var parte in Partes(c)) { lista.Add(PuenteGeometria.Curva(parte)); tramos++; }
                }
                // An empty loop also invalidates the whole face.
                if (!perfilValido || lista.Count == 0) { perfilValido = false; break; }
                loops.Add(lista);
            }
            if (!perfilValido || loops.Count == 0) continue;
            // Every Line or Arc piece adds one segment, and a full circle adds two after Partes
            // splits it.
            if (tramos <= mejorTramos) continue;
            mejorTramos = tramos;
            mejor = new FormaDto
            {
                Tipo = "Extrusion", Solido = true,
                PlanoOrigen = PuenteGeometria.ToArray(baseFace.Origin), PlanoX = PuenteGeometria.ToArray(xv), PlanoY = PuenteGeometria.ToArray(yv),
                Perfil = loops, Inicio = 0, Fin = altura
            };
        }
        return mejor;
    }

    /// <summary>Un arco cerrado (extremos coincidentes) se parte en dos
    /// mitades; cualquier otra curva pasa tal cual.</summary>
    private static IEnumerable<Curve> Partes(Curve c)
    {
        // Only bound arcs whose endpoints coincide within 1e-6 count as closed.
        if (c is Arc arc && arc.IsBound
            && arc.GetEndPoint(0).DistanceTo(arc.GetEndPoint(1)) < 1e-6)
        {
            // Example: parameters 0 and 2π split at π into two half-arcs.
            double p0 = arc.GetEndParameter(0), p1 = arc.GetEndParameter(1), pm = (p0 + p1) / 2;
            var primera = arc.Clone(); primera.MakeBound(p0, pm);
            var segunda = arc.Clone(); segunda.MakeBound(pm, p1);
            yield return primera; yield return segunda; yield break;
        }
        yield return c;
    }
}
