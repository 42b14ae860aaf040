/*
 * Tags the elements of one category that are visible in a view. VistaAdmite limits this to plan,
 * section, elevation and detail views. For each catalogue category, Analizar counts the visible
 * elements and those still untagged and proposes a tag type. TagVisibleElements then tags the
 * pending elements in a single transaction and sends rooms to TagRooms. The already-tagged sets
 * come from Etiquetados and HabitacionesEtiquetadas, and a run that tags nothing is rolled back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.VelteTec.Interfaces;
using RalnoVan.VelteTec.Logging;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.Services
{
    /// <summary>
    /// Etiquetado automático (STG) de los elementos visibles en una vista.
    /// </summary>
    public partial class TaggingService : ITaggingService
    {
        private readonly ILogger _logger = Logger.Instance;

        /// <summary>
        /// Categorías lineales: su etiqueta sigue la orientación del elemento;
        /// las demás se etiquetan en horizontal.
        /// </summary>
        private static readonly HashSet<BuiltInCategory> Lineales = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_CableTray
        };

        /// <summary>
        /// Vistas en las que se puede etiquetar: plantas, alzados, secciones
        /// y detalles.
        /// </summary>
        public bool VistaAdmite(View view)
        {
            // Templates are rejected first, so a template whose type is a plan still fails.
            if (view == null || view.IsTemplate) return false;
            switch (view.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.EngineeringPlan:
                case ViewType.CeilingPlan:
                case ViewType.AreaPlan:
                case ViewType.Section:
                case ViewType.Elevation:
                case ViewType.Detail:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Categorías presentes en la vista, en orden descendente.</summary>
        public IList<TagCategoryOption> Analizar(Document doc, View view)
        {
            var opciones = new List<TagCategoryOption>();
            if (doc == null || view == null) return opciones;

            // Both tagged sets are read once and shared by every category in the loop.
            var etiquetados = Etiquetados(doc, view);
            var etiquetasHab = HabitacionesEtiquetadas(doc, view);

            foreach (var (categoria, tipoEtiqueta, esHabitacion) in TagCategoryOption.Catalogo)
            {
                try
                {
                    // The view-scoped collector limits the count to element instances visible in
                    // this view.
                    var ids = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(categoria)
                        .WhereElementIsNotElementType()
                        .ToElementIds();
                    // Categories with no visible element are left out of the result entirely.
                    if (ids.Count == 0) continue;

                    // Rooms are compared with the room-tag set, and every other category with the
                    // general tagged set.
                    var ya = esHabitacion ? etiquetasHab : etiquetados;
                    var opcion = new TagCategoryOption(
                        NombreDe(doc, categoria), categoria, tipoEtiqueta, esHabitacion)
                    {
                        Total = ids.Count,
                        SinEtiquetar = ids.Count(i => !ya.Contains(i))
                    };

                    // Tipo de etiqueta propuesto para la categoría.
                    if (!esHabitacion)
                    {
                        var tipo = EtiquetaPreferida(doc, tipoEtiqueta);
                        // When no tag type is found, TagSymbolId and TagNombre stay unset;
                        // TagVisibleElements searches again at tagging time.
                        if (tipo != null)
                        {
                            opcion.TagSymbolId = tipo.Id;
                            opcion.TagNombre = tipo.FamilyName + " : " + tipo.Name;
                        }
                    }
                    opciones.Add(opcion);
                }
                catch (Exception ex)
                {
                    // A category whose analysis throws is logged and omitted, and the other
                    // categories are still analysed.
                    _logger.Warning("TaggingService",
                        $"No se pudo analizar {categoria}: {ex.Message}");
                }
            }

            // Primero las que tienen etiqueta y elementos pendientes; después,
            // por volumen.
            return opciones
                .OrderByDescending(o => o.HayEtiqueta && o.SinEtiquetar > 0)
                .ThenByDescending(o => o.SinEtiquetar)
                .ThenByDescending(o => o.Total)
                .ToList();
        }

        /// <summary>Etiqueta a los elementos pendientes.</summary>
        public TaggingResult TagVisibleElements(
            Document doc, View view, TagCategoryOption option)
        {
            var resultado = new TaggingResult();
            if (doc == null || view == null || option == null)
            {
                // Null arguments are reported through Error instead of being thrown.
                resultado.Error = "Argumentos nulos";
                return resultado;
            }

            try
            {
                if (option.IsRoom) return TagRooms(doc, view);

                // La guardada puede haberse borrado o no cargarse nunca.
                var tagId = option.TagSymbolId;
                // A stored tag type that is null, invalid or deleted is replaced by
                // EtiquetaPreferida for the category; if that also finds nothing, the id becomes
                // InvalidElementId.
                if (tagId == null || tagId == ElementId.InvalidElementId
                    || doc.GetElement(tagId) == null)
                    tagId = EtiquetaPreferida(doc, option.TagCategory)?.Id
                            ?? ElementId.InvalidElementId;

                if (tagId == ElementId.InvalidElementId)
                {
                    // With no tag type the method returns before any transaction is opened, with
                    // every count at zero.
                    resultado.NoTagTypeLoaded = true;
                    return resultado;
                }

                var elementos = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(option.ElementCategory)
                    .WhereElementIsNotElementType()
                    .ToElements();
                // The tagged set is read before the transaction, so tags created in this loop
                // never count as already tagged.
                var ya = Etiquetados(doc, view);
                bool lineal = Lineales.Contains(option.ElementCategory);

                using (var t = new Transaction(doc, "Etiquetar elementos (STG)"))
                {
                    t.Start();
                    // Activates the tag type before the first tag is created.
                    EnsureSymbolActive(doc, tagId);

                    foreach (var e in elementos)
                    {
                        if (ya.Contains(e.Id)) { resultado.YaEtiquetados++; continue; }
                        try
                        {
                            var punto = GetCenter(e, view);
                            // Elements with no centre are skipped and counted as neither tagged
                            // nor already tagged, so Tagged plus YaEtiquetados can be less than
                            // elementos.Count.
                            if (punto == null) continue;
                            var modo = lineal
                                ? Orientacion(e, view)
                                : TagOrientation.Horizontal;
                            // The false argument means no leader, so the tag sits at the element's
                            // centre.
                            IndependentTag.Create(doc, tagId, view.Id,
                                new Reference(e), false, modo, punto);
                            resultado.Tagged++;
                        }
                        catch (Exception ex)
                        {
                            _logger.Warning("TaggingService",
                                $"No se pudo etiquetar el elemento {e.Id}: {ex.Message}");
                        }
                    }

                    // Committing only when at least one tag was made leaves the document unchanged
                    // by a run that tags nothing.
                    if (resultado.Tagged > 0) t.Commit();
                    else t.RollBack();
                }
                _logger.Information("TaggingService",
                    $"Etiquetados {resultado.Tagged} de {elementos.Count} ({option.Nombre}); " +
                    $"{resultado.YaEtiquetados} ya lo estaban.");
            }
            catch (Exception ex)
            {
                _logger.Error("TaggingService", "Error al etiquetar", ex);
                // Error carries the message, and counts gathered before the failure stay in the
                // result.
                resultado.Error = ex.Message;
            }
            return resultado;
        }

        private TaggingResult TagRooms(Document doc, View view)
        {
            var resultado = new TaggingResult();
            // Rooms are tagged with doc.Create.NewRoomTag, without the option's tag type, and are
            // checked against the room-tag set.
            var rooms = new FilteredElementCollector(doc, view.Id)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .ToElements();
            var ya = HabitacionesEtiquetadas(doc, view);

            using (var t = new Transaction(doc, "Etiquetar habitaciones (STG)"))
            {
                t.Start();
                foreach (var r in rooms)
                {
                    if (ya.Contains(r.Id)) { resultado.YaEtiquetados++; continue; }
                    try
                    {
                        // Rooms whose Location is not a point are skipped without being counted.
                        if (!(r.Location is LocationPoint lp)) continue;
                        var pt = lp.Point;
                        // The tag point is the room's location point projected onto plan X and Y;
                        // Z is dropped.
                        var uv = new UV(pt.X, pt.Y);
                        doc.Create.NewRoomTag(new LinkElementId(r.Id), uv, view.Id);
                        resultado.Tagged++;
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning("TaggingService",
                            $"No se pudo etiquetar la habitación {r.Id}: {ex.Message}");
                    }
                }
                // Same rule as for other categories: when nothing is tagged, nothing is kept.
                if (resultado.Tagged > 0) t.Commit();
                else t.RollBack();
            }
            _logger.Information("TaggingService",
                $"Etiquetadas {resultado.Tagged} habitaciones; {resultado.YaEtiquetados} ya lo estaban.");
            return resultado;
        }

        private static void EnsureSymbolActive(Document doc, ElementId symbolId)
        {
            // Regeneration runs only when an inactive symbol has just been activated; an id that
            // is not a FamilySymbol is left alone.
            if (doc.GetElement(symbolId) is FamilySymbol fs && !fs.IsActive)
            {
                fs.Activate();
                doc.Regenerate();
            }
        }
    }
}
