/*
 * Turns the user's picks into formwork faces, whether the pick lands in the host or inside a
 * linked model. The pick filter lets through host elements of admitted categories and, when links
 * are enabled, link instances plus admitted elements inside them. Each resulting reference gets a
 * LinkedElementContext from Contexto. ResolverCaras then finds the picked face through CaraDe,
 * which looks for the face nearest the pick point in the element's own coordinates, while
 * ResolverElementos converts whole elements into faces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Models.EncofraModelado;

namespace MelmeBex.Helpers.EncofraModelado
{
    /// <summary>
    /// Selección de caras con contexto de vínculo (<c>LinkedElementContext</c>).
    /// </summary>
    public static class EncofraSeleccion
    {
        /// <summary>Categorías que el filtro de selección admite.</summary>
        public static readonly BuiltInCategory[] ADMITIDAS =
        {
            BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_Floors, BuiltInCategory.OST_Walls, BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Stairs, BuiltInCategory.OST_StairsRuns, BuiltInCategory.OST_StairsLandings
        };

        /// <summary>
        /// Match is by numeric category id; an element without a category is never admitted, and
        /// categorias must not be null.
        /// </summary>
        public static bool EsAdmitida(Element elemento, IEnumerable<BuiltInCategory> categorias)
        {
            if (elemento?.Category == null) return false;
            long id = ModelExtensions.ElementIdToLong(elemento.Category.Id);
            return categorias.Any(c => (long)c == id);
        }

        /// <summary>Nombre del documento del vínculo, o cadena vacía si no se puede saber.</summary>
        public static string NombreVinculo(Element instancia)
        {
            // Prefers the link type's name, then the instance name; anything that is not a link
            // instance, or any failure, gives an empty string.
            try
            {
                if (instancia is RevitLinkInstance li)
                {
                    Element tipo = li.Document?.GetElement(li.GetTypeId());
                    return tipo?.Name ?? li.Name ?? string.Empty;
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("EncofraModelado", "EncofraSeleccion.NombreVinculo", ex); }
            return string.Empty;
        }

        /// <summary>
        /// Contexto de una referencia. Si viene de un vínculo se usa la fábrica ya
        /// existente del proyecto, que reconstruye Document + transformación.
        /// </summary>
        public static LinkedElementContext Contexto(Document doc, Reference referencia, out string vinculo)
        {
            // Stays empty for host references, so callers can always pass it on.
            vinculo = string.Empty;
            if (doc == null || referencia == null) return null;
            Element host = null;
            // For a pick inside a link, the reference's ElementId is the link instance in the host
            // document.
            try { host = doc.GetElement(referencia.ElementId); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("EncofraModelado", "EncofraSeleccion.Contexto", ex); }
            if (host == null) return null;

            // The link name is read before building the context, so it is set even if the context
            // comes back null.
            if (host is RevitLinkInstance)
            {
                vinculo = NombreVinculo(host);
                return LinkedElementContext.FromLinkedReference(referencia, doc);
            }
            return LinkedElementContext.FromHost(host);
        }

        /// <summary>
        /// Obtiene la cara por la que ha pinchado el usuario, traduciendo el punto de la
        /// referencia al sistema interno del vínculo antes de buscar.
        /// </summary>
        public static Face CaraDe(Document doc, Reference referencia, LinkedElementContext ctx)
        {
            // The click point is tried first; the face stored in the reference is only a fallback.
            if (ctx?.Element == null) return null;

            XYZ global = null;
            try { global = referencia.GlobalPoint; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("EncofraModelado", "EncofraSeleccion.CaraDe", ex); }

            if (global != null)
            {
                // The click point is moved into link coordinates, because the element's solids are
                // in the link's own system.
                XYZ local = ctx.LinkTransform != null ? ctx.LinkTransform.Inverse.OfPoint(global) : global;
                Face byPoint = MasCercana(ctx.Element, local);
                if (byPoint != null) return byPoint;
            }

            // Linked references must be converted with CreateReferenceInLink before the link
            // element can resolve them.
            Face fallback = null;
            try
            {
                if (ctx.IsLinked)
                {
                    Reference localRef = referencia.CreateReferenceInLink();
                    if (localRef != null) fallback = ctx.Element.GetGeometryObjectFromReference(localRef) as Face;
                }
                else
                {
                    fallback = ctx.Element.GetGeometryObjectFromReference(referencia) as Face;
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("EncofraModelado", "EncofraSeleccion.CaraDe", ex); }
            if (fallback == null) return null;

            try
            {
                // The fallback face is resolved again through its centre, so both paths return a
                // face from the same solids MasCercana scans.
                XYZ punto = fallback.Evaluate(EncofraCaraSolido.CentroUV(fallback));
                return MasCercana(ctx.Element, punto);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("EncofraModelado", "EncofraSeleccion.CaraDe", ex); return null; }
        }

        /// <summary>
        /// Cara más cercana al punto entre todos los sólidos del elemento; null si ninguna
        /// queda a 0,05 o menos.
        /// </summary>
        public static Face MasCercana(Element elemento, XYZ punto)
        {
            // Keeps the smallest projection distance over all faces; faces whose projection fails
            // or returns null are skipped. Distances 0.2 and 0.03 pick the 0.03 face, while a best
            // of 0.08 gives null.
            Face mejor = null;
            double distancia = double.MaxValue;

            foreach (Solid s in EncofraCaras.Solidos(elemento))
            {
                foreach (Face f in s.Faces)
                {
                    IntersectionResult r = null;
                    try { r = f.Project(punto); }
                    catch (Exception) { r = null; }
                    if (r == null) continue;
                    if (r.Distance < distancia)
                    {
                        distancia = r.Distance;
                        mejor = f;
                    }
                }
            }
            return distancia <= 5e-2 ? mejor : null;
        }

        /// <summary>
        /// Resuelve las referencias a ELEMENTOS enteros (forjado, losa, pilar o muro a
        /// todo su canto) en caras, de las que <see cref="ResolverCaras"/> no sabe nada.
        /// <paramref name="liberadas"/> cuenta los intentos que no han dado cara.
        /// </summary>
        public static List<EncofraCara> ResolverElementos(Document doc, IList<Reference> referencias,
            EncofraCategoria categoria, out int liberadas)
        {
            // liberadas sums what DeElemento reports; references with no context are skipped and
            // not counted.
            liberadas = 0;
            var caras = new List<EncofraCara>();
            if (doc == null || referencias == null) return caras;

            foreach (Reference r in referencias)
            {
                // The link name found here is passed on with each face.
                LinkedElementContext ctx = Contexto(doc, r, out string vinculo);
                if (ctx?.Element == null) continue;
                caras.AddRange(EncofraCaras.DeElemento(ctx, categoria, vinculo, out int libres));
                liberadas += libres;
            }
            return caras;
        }

        /// <summary>
        /// Unlike ResolverElementos it keeps no failure count: references without context, face or
        /// EncofraCara are dropped silently.
        /// </summary>
        public static List<EncofraCara> ResolverCaras(Document doc, IList<Reference> referencias,
            EncofraCategoria porDefecto)
        {
            var caras = new List<EncofraCara>();
            if (doc == null || referencias == null) return caras;

            foreach (Reference r in referencias)
            {
                LinkedElementContext ctx = Contexto(doc, r, out string vinculo);
                if (ctx?.Element == null) continue;

                Face f = CaraDe(doc, r, ctx);
                if (f == null) continue;

                EncofraCara cara = EncofraCaras.DeReferencia(f, ctx, porDefecto, vinculo);
                if (cara != null) caras.Add(cara);
            }
            return caras;
        }
    }

    /// <summary>
    /// Filtro de selección. Sólo deja PASAR elementos de categorías admitidas y, si se
    /// permiten vínculos, instancias de vínculo y elementos admitidos dentro de ellas.
    /// </summary>
    public sealed class EncofraFiltroCaras : ISelectionFilter
    {
        /// <summary>
        /// Needed only to resolve link instances when judging picks inside links.
        /// </summary>
        private readonly Document _doc;
        private readonly bool _vinculos;

        /// <param name="vinculos">Si se admiten elementos de modelos vinculados.</param>
        public EncofraFiltroCaras(Document doc, bool vinculos)
        {
            _doc = doc;
            _vinculos = vinculos;
        }

        /// <summary>
        /// Decides at element level; the checks on references inside links happen in
        /// AllowReference.
        /// </summary>
        public bool AllowElement(Element elem)
        {
            // Una RevitLinkInstance no tiene categoría admitida: pasa sólo si se admiten vínculos.
            if (elem == null) return false;
            if (elem is RevitLinkInstance) return _vinculos;
            return EncofraSeleccion.EsAdmitida(elem, EncofraSeleccion.ADMITIDAS);
        }

        /// <summary>
        /// A null document, an unloaded link or a missing inner element all leave interno null,
        /// which EsAdmitida rejects.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            if (reference == null) return false;

            // Mismo proyecto: la referencia entera ES el elemento admitido, y eso basta.
            if (reference.LinkedElementId == ElementId.InvalidElementId) return true;

            // Elemento dentro de un vínculo: la admisión se juzga por SU categoría, no por
            // la de la instancia que lo trae (que siempre es de vínculo y nunca se admite).
            if (!_vinculos) return false;
            // Any exception while resolving the link rejects the pick instead of interrupting the
            // selection.
            try
            {
                var li = _doc?.GetElement(reference.ElementId) as RevitLinkInstance;
                Document docV = li?.GetLinkDocument();
                Element interno = docV?.GetElement(reference.LinkedElementId);
                return EncofraSeleccion.EsAdmitida(interno, EncofraSeleccion.ADMITIDAS);
            }
            catch (Exception) { return false; }
        }
    }
}
