/*
 * Runs assistant tool calls inside Revit and shapes their outcome for the caller. CallAsync
 * resolves a tool by name, rejects unavailable ones, then hands the work to a dispatcher that runs
 * Ejecutar with a per-tool time limit and collects any images produced along the way.
 * RoomTagCreator places one room tag from a JSON item into the shared creation context.
 * CajasDeTextoDeCota estimates rectangles around dimension text so other code can reason about
 * where that text sits on a view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using RevitView = Autodesk.Revit.DB.View;

namespace MelmeBex.Mcp;

public sealed partial class RevitToolProvider : IToolProvider
{
    public async Task<ToolResult> CallAsync(string name, JsonElement args, CancellationToken ct)
    {
        // Name matching is exact and case-sensitive, so a differently cased tool name reports as
        // unknown.
        var tool = Todas.FirstOrDefault(t => t.Name == name);
        if (tool is null) return ToolResult.Error($"Herramienta desconocida: {name}");

        // NoDisponible yields a reason string when the tool cannot run now, or null when it may
        // proceed.
        var noDisponible = NoDisponible(tool);
        if (noDisponible is not null) return ToolResult.Error(noDisponible);

        try
        {
            // Ejecutar fills this list while it runs on Revit's side, so the images only reach the
            // result after the awaited call returns.
            var imagenes = new List<ToolImage>();
            var texto = await _despachador.EjecutarAsync(uiapp => Ejecutar(name, args, uiapp, imagenes),
                                                         LimitePara(name), ct).ConfigureAwait(false);
            return ToolResult.Ok(texto, imagenes);
        }
        catch (TimeoutException tiempo)
        {
            return ToolResult.Error(tiempo.Message);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The raw exception text passes through McpPrivacidad.LimpiarError before being
            // returned.
            return ToolResult.Error($"Revit devolvió un error: {McpPrivacidad.LimpiarError(ex.Message)}");
        }
    }

    // ===================================================================================== //
    //  Tags automáticas
    // ===================================================================================== //

    private sealed partial class RoomTagCreator
    {
        internal void CreateTag()
        {
            // room_id is mandatory, and the id must resolve to a Room, or the tag is not
            // attempted.
            long id = Args.Largo(item, "room_id") ?? throw new InvalidOperationException("falta room_id");
            Room habitacion = ElementoPorId(Context.doc, id) as Room
                ?? throw new InvalidOperationException($"el id {id} no es una habitación");
            // An explicit point, scaled by PiesPorMetro, wins over the room's own location; an
            // unplaced room with no point is rejected.
            double[]? punto = PuntoOpcional(item, "point");
            UV posicion;
            if (punto is not null) posicion = new UV(punto[0] * PiesPorMetro, punto[1] * PiesPorMetro);
            else if (habitacion.Location is LocationPoint lp) posicion = new UV(lp.Point.X, lp.Point.Y);
            else throw new InvalidOperationException($"la habitación {id} no está colocada");

            RoomTag tag = Context.doc.Create.NewRoomTag(new LinkElementId(habitacion.Id), posicion,
                                                        Context.ActiveView.Id) ?? throw new InvalidOperationException("Revit no creó la etiqueta");
            // The tag keeps Revit's default type unless the context carries a chosen one.
            if (Context.tipo is not null) tag.ChangeTypeId(Context.tipo.Id);
            // Every created tag id is recorded in the shared context list.
            Context.creadas.Add(Id(tag));
        }
    }

    // ===================================================================================== //
    //  Mejoras de Notas
    // ===================================================================================== //

    private static IEnumerable<Caja> CajasDeTextoDeCota(Document doc, RevitView v, Dimension d)
    {
        Element? tipoCota = doc.GetElement(d.GetTypeId());
        var sizeParam = tipoCota?.get_Parameter(BuiltInParameter.TEXT_SIZE);
        // Height is the type's TEXT_SIZE times the view scale, with at least 1; for example, at
        // scale 100 the model height is 100 times the type size.
        double alturaTexto = (sizeParam?.AsDouble() ?? 0.008202099737532808) * Math.Max(1, v.Scale);

        // Non-linear dimension curves fall back to BasisX and are treated as horizontal.
        XYZ dir = (d.Curve as Line)?.Direction ?? XYZ.BasisX;
        bool esVertical = Math.Abs(dir.Y) > Math.Abs(dir.X);

        var cotas = new List<(XYZ P, string S)>();
        // Multi-segment dimensions yield one box per segment; a single dimension yields one box or
        // none.
        if (d.NumberOfSegments > 1)
        {
            foreach (DimensionSegment seg in d.Segments) cotas.Add((seg.TextPosition, seg.ValueString ?? string.Empty));
        }
        else if (d.TextPosition is not null)
        {
            cotas.Add((d.TextPosition, d.ValueString ?? string.Empty));
        }

        foreach (var cota in cotas)
        {
            XYZ? tp = cota.P;
            string txt = cota.S;
            if (tp is null) continue;

            // Width is guessed as 0.8 text heights per character, so "3.50" gives 3.2 heights, and
            // an empty string still counts as one character.
            double tw = Math.Max(1, txt.Length) * alturaTexto * 0.8;
            // Vertical dimensions swap width and height, since their text runs along Y.
            double w = esVertical ? alturaTexto : tw;
            double h = esVertical ? tw : alturaTexto;

            // The method is a lazy iterator, so none of this runs until the result is enumerated.
            yield return new(Id(d), "dimension_text",
                           tp.X - w / 2, tp.Y - h / 2,
                           tp.X + w / 2, tp.Y + h / 2);
        }
    }

    private static class DelegateCache
    {
        public static Func<long, ElementId>? IdToElementId;
        public static Func<ElementId, long>? ElementIdToId;
    }

    private struct FaceHitSearchBuffer
    {
        public XYZ dir;
        public double mejorValor;
        public Document doc;
        public Reference? mejor;
        public Element CurrentElement;
    }

    private struct FaceHitSearch
    {
        public XYZ dir;
        public double mejorValor;
        public Document doc;
        public Reference? mejor;
        public Element CurrentElement;
    }

    private struct ChannelValues
    {
        public JsonElement Payload;
    }

    private struct DatumPlaneHolder
    {
        public DatumPlane Plane;
    }
}
