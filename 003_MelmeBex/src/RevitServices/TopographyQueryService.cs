/*
 * Finds terrain elements in the active model and turns each one into a TopografiaInfo with its
 * point count and elevation range. It can return every TopographySurface at once or one element
 * the user picks. Both public methods share one mapping, which reads vertices through
 * TopographyPoints and falls back to the bounding box when there are none. Failures are logged and
 * returned as failed results instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Localization;
using MelmeBex.Models.EVVILIN;
using ContractDocuments;
using Finishes;
using Core;
using Logger = ViewTemplateDefaults.Logger;

namespace RevitServices;

/// <summary>
/// Adaptador de Revit para el servicio de topografia.
/// </summary>
public sealed class TopographyQueryService : ITopographyService
{
    private readonly IRevitDocumentService _revitService;

    /// <summary>Inicializa el adaptador con el servicio de documento Revit.</summary>
    public TopographyQueryService(IRevitDocumentService revitService)
    {
        _revitService = revitService ?? throw new ArgumentNullException(nameof(revitService));
    }

    public Result2<List<TopografiaInfo>> BuscarTopografias()
    {
        using (Logger.Context("BuscarTopografias"))
        {
            try
            {
                Document doc = _revitService.Document;
                List<TopografiaInfo> topografias = [];
                // Only TopographySurface instances are collected here, so floors reach the mapping
                // only through interactive picking.
                foreach (TopographySurface ts in new FilteredElementCollector(doc).OfClass(typeof(TopographySurface)).WhereElementIsNotElementType().Cast<TopographySurface>())
                {
                    TopografiaInfo? info = MapearTopografia(ts);
                    // Elements whose mapping fails come back as null and are skipped, so one bad
                    // surface does not abort the whole list.
                    if (info != null) topografias.Add(info);
                }
                Logger.Information($"Topografias encontradas: {topografias.Count}");
                return Result2<List<TopografiaInfo>>.Success(topografias);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error al buscar topografias");
                return Result2<List<TopografiaInfo>>.Failure($"Error al buscar topografias: {ex.Message}");
            }
        }
    }

    /// <summary>Muestra dialogo de seleccion de topografia y retorna el elemento elegido.</summary>
    public Result2<TopografiaInfo> SeleccionarTopografiaInteractiva()
    {
        try
        {
            UIDocument uidoc = _revitService.UIDocument;
            // Blocks until the user picks an element that TopoFloorSelectionFilter accepts, or
            // cancels.
            Reference? reference = uidoc.Selection.PickObject(
                ObjectType.Element,
                new TopoFloorSelectionFilter(),
                Lang.Get("lbl_selectTopographyElement"));

            Element? element = uidoc.Document.GetElement(reference);
            // A picked element that is neither a topography surface nor a floor, or whose mapping
            // throws, yields null and the not-found message.
            TopografiaInfo? topografia = element is null ? null : MapearTopografia(element);

            if (topografia is null)
                return Result2<TopografiaInfo>.Failure(Lang.Get("msg_noTopographyFound"));

            Logger.Information($"Topografia seleccionada: {topografia.Nombre} ({topografia.Tipo})");
            return Result2<TopografiaInfo>.Success(topografia);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // A user cancel goes through the message overload with an empty text, while real
            // errors below carry ex.Message.
            return Result2<TopografiaInfo>.Failure(string.Empty);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error al seleccionar topografia");
            return Result2<TopografiaInfo>.Failure(ex.Message);
        }
    }

    private static TopografiaInfo? MapearTopografia(Element elemento)
    {
        try
        {
            TipoSuperficieTopografica tipo;
            if (elemento is TopographySurface) tipo = TipoSuperficieTopografica.TopographySurface;
            else if (elemento is Floor) tipo = TipoSuperficieTopografica.Suelo;
            else return null;
            // The bounding box is requested with a null view. Its Z values are used only when the
            // element yields no vertices.
            BoundingBoxXYZ? boundingBox = elemento.get_BoundingBox(null);
            List<XYZ> puntos = TopographyPoints.GetPoints(elemento);
            // Example: vertices at Z 10, 12.5 and 11 give a minimum of 10 and a maximum of 12.5.
            // With no vertices and no bounding box, both become 0.
            double elevMin = puntos.Count > 0 ? puntos.Min(p => p.Z) : boundingBox?.Min.Z ?? 0;
            double elevMax = puntos.Count > 0 ? puntos.Max(p => p.Z) : boundingBox?.Max.Z ?? 0;
            string? nombre = elemento.Name;
            // An unnamed element gets a name built from the enum text and its numeric id, such as
            // Suelo_123456 for a floor.
            if (string.IsNullOrEmpty(nombre)) nombre = $"{tipo}_{ModelExtensions.ElementIdToLong(elemento.Id)}";
            return new TopografiaInfo { ElementId = elemento.Id, Nombre = nombre, Tipo = tipo, ElementoRevit = elemento, BoundingBox = boundingBox, CantidadPuntos = puntos.Count, ElevacionMinimaFt = elevMin, ElevacionMaximaFt = elevMax };
        }
        catch (Exception ex)
        {
            // The error is only logged as a warning, and null tells callers to skip this element.
            Logger.Warning($"Error al mapear topografia {elemento.Id}: {ex.Message}");
            return null;
        }
    }
}
