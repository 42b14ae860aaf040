/*
 * Builds an IFC exchange file as text from a takeoff summary, and holds small helpers that fill
 * ClosedXML sheets, MigraDoc tables and cover paragraphs, and summary and export row lists.
 * ExportarIfc threads one ExportState by ref through NextId and AddElementRecords, so every entity
 * gets the next number from a single counter and is appended to a single builder. Entities that
 * reference others are always written after them: people and organisation, owner history, units,
 * then the project to storey chain, then the elements. The header is assembled only after the data
 * section is complete, and both are written to disk together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using MelmeBex.Models.Metrados;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using App.Resources;
using Addin.BrickPlacement;

namespace App.Quantities
{
    public partial class ExportService : IExportacionService
    {
        /// <summary>
        /// Never lets an exception escape; success or failure is reported through the returned
        /// ResultadoOperacionDto.
        /// </summary>
        public ResultadoOperacionDto ExportarIfc(ConfiguracionExportacionDto configuracion, object parametros)
        {
            // Starts as a failure so that the early return and the catch block both report Exitoso
            // false without further work.
            var resultado = new ResultadoOperacionDto { Exitoso = false };
            // ExportState is passed by ref to every helper so the id counter, builder, owner id
            // and element list stay shared; default leaves id at 0.
            ExportState ctx = default;
            try
            {
                var datos = AsTakeoffSummary(parametros);
                // A null summary ends the export before anything is written to disk.
                if (datos == null) { resultado.Mensaje = StringTable.LazyText8605(); return resultado; }

                // Quantities are formatted with the invariant culture so the decimal separator in
                // the file does not follow the machine's locale.
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                ctx.id = 0;
                ctx.sb = new System.Text.StringBuilder();
                // Seconds since the Unix epoch in UTC; for example a Fecha of 1970-01-01 00:01:00
                // UTC gives 60.
                int ts = (int)(configuracion.Fecha.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

                // Each id is taken before its line is appended, so personId and orgId already
                // exist when the person-organisation entity on the next lines refers to them.
                int personId = NextId(ref ctx); ctx.sb.Append(string.Format(StringTable.IfcPersonFormat(), personId, SanitizeText2(configuracion.ElaboradoPor)));
                // A blank or whitespace company name falls back to a StringTable default here, but
                // the file header further down uses the raw value.
                int orgId = NextId(ref ctx); ctx.sb.Append(string.Format(StringTable.IfcOrganizationFormat(), orgId, SanitizeText2(string.IsNullOrWhiteSpace(configuracion.Empresa) ? StringTable.DecodedString164() : configuracion.Empresa)));
                int personOrgId = NextId(ref ctx); ctx.sb.Append(string.Format(StringTable.IfcPersonOrganizationFormat(), personOrgId, personId, orgId));
                int appId = NextId(ref ctx); ctx.sb.Append(string.Format(StringTable.IfcApplicationFormat(), appId, orgId));
                // The owner history id is kept in the state because every rooted entity written
                // later, including those from AddElementRecords, references it.
                ctx.owner = NextId(ref ctx); ctx.sb.Append(string.Format(StringTable.IfcOwnerHistoryFormat(), ctx.owner, personOrgId, appId, ts));
                int lengthUnit = NextId(ref ctx); ctx.sb.Append(string.Format(StringTable.IfcLengthUnitFormat(), lengthUnit));
                int areaUnit = NextId(ref ctx); ctx.sb.Append(string.Format(StringTable.IfcAreaUnitFormat(), areaUnit));
                int volUnit = NextId(ref ctx); ctx.sb.Append(string.Format(StringTable.IfcVolumeUnitFormat(), volUnit));
                int massUnit = NextId(ref ctx); ctx.sb.Append(string.Format(StringTable.IfcMassUnitFormat(), massUnit));
                // The four unit ids are reused later by the volume, mass and area quantity
                // records.
                int unitsId = NextId(ref ctx); ctx.sb.Append(string.Format(StringTable.IfcUnitAssignmentFormat(), unitsId, lengthUnit, areaUnit, volUnit, massUnit));
                // Project, site, building and storey ids come from ComputeShortId over fixed
                // StringTable seeds rather than from per-element keys.
                int projId = NextId(ref ctx); ctx.sb.Append(string.Format(StringTable.IfcProjectFormat(), projId, ComputeShortId(StringTable.GetStringSlot2840()), ctx.owner, SanitizeText2(configuracion.NombreProyecto), unitsId));
                int siteId = NextId(ref ctx); ctx.sb.Append(string.Format(StringTable.IfcSiteFormat(), siteId, ComputeShortId(StringTable.SiteIdSeed()), ctx.owner));
                int buildingId = NextId(ref ctx); ctx.sb.Append(string.Format(StringTable.IfcBuildingFormat(), buildingId, ComputeShortId(StringTable.BuildingIdSeed()), ctx.owner, SanitizeText2(configuracion.NombreProyecto)));
                int storeyId = NextId(ref ctx); ctx.sb.Append(string.Format(StringTable.IfcStoreyFormat(), storeyId, ComputeShortId(StringTable.StoreyIdSeed()), ctx.owner));
                // Three aggregation relations chain project to site, site to building and building
                // to storey; the relation's own id is drawn inline as the first format argument.
                ctx.sb.Append(string.Format(StringTable.IfcAggregatesFormat(), NextId(ref ctx), ComputeShortId(StringTable.ProjectSiteIdSeed()), ctx.owner, projId, siteId));
                ctx.sb.Append(string.Format(StringTable.IfcAggregatesFormat(), NextId(ref ctx), ComputeShortId(StringTable.SiteBuildingIdSeed()), ctx.owner, siteId, buildingId));
                ctx.sb.Append(string.Format(StringTable.IfcAggregatesFormat(), NextId(ref ctx), ComputeShortId(StringTable.BuildingStoreyIdSeed()), ctx.owner, buildingId, storeyId));

                ctx.elementIds = new List<int>();
                ctx.procesados = 0;

                // Null lists count as empty. With the 17 header entities numbered 1 to 17, the
                // first concrete element becomes entities 18 to 21, and each following element
                // takes the next four numbers.
                foreach (var c in datos.Concreto ?? new List<ElementoConcreto>())
                    AddElementRecords(string.Format(StringTable.ConcreteKeyFormat(), c.ElementId), StringTable.ConcreteElementType(), c.Nombre ?? StringTable.GetStringSlot2942(), string.Format(StringTable.VolumeQuantityFormat(), volUnit, c.Volumen.ToString(StringTable.DecodedString176(), inv)), ref ctx);
                foreach (var a in datos.Acero ?? new List<ElementoAcero>())
                    AddElementRecords(string.Format(StringTable.SteelKeyFormat(), a.ElementId), StringTable.SteelElementType(), a.Nombre ?? StringTable.GetCachedString843(), string.Format(StringTable.MassQuantityFormat(), massUnit, a.PesoTotal.ToString(StringTable.DecodedString176(), inv)), ref ctx);
                foreach (var enc in datos.Encofrado ?? new List<ElementoEncofrado>())
                    AddElementRecords(string.Format(StringTable.FormworkKeyFormat(), enc.ElementId), StringTable.FormworkElementType(), enc.Nombre ?? StringTable.CachedText3346(), string.Format(StringTable.AreaQuantityFormat(), areaUnit, enc.AreaEncofrado.ToString(StringTable.DecodedString176(), inv)), ref ctx);
                foreach (var alb in datos.Albanileria ?? new List<ElementoAlbanileria>())
                    AddElementRecords(string.Format(StringTable.MasonryKeyFormat(), alb.ElementId), StringTable.MasonryElementType(), alb.Nombre ?? StringTable.GetString1247(), string.Format(StringTable.AreaQuantityFormat(), areaUnit, alb.Area.ToString(StringTable.DecodedString176(), inv)), ref ctx);

                // The containment relation is written only when at least one element exists; an
                // empty summary still yields a file holding the hierarchy.
                if (ctx.elementIds.Count > 0)
                {
                    string ids = string.Join(StringTable.GetString516(), ctx.elementIds.Select(id => string.Format(StringTable.GetCachedText9406(), id)));
                    ctx.sb.Append(string.Format(StringTable.IfcContainmentFormat(), NextId(ref ctx), ComputeShortId(StringTable.ContainmentIdSeed()), ctx.owner, ids, storeyId));
                }

                // The header goes into its own builder because the data section in ctx.sb must be
                // finished before it can be wrapped.
                var builder = new System.Text.StringBuilder();
                builder.Append(StringTable.IsoHeaderLine());
                builder.Append(StringTable.HeaderSectionLine());
                builder.Append(StringTable.FileDescriptionLine());
                // Only the file name, not the full path, goes into the header, sanitized like the
                // other text fields.
                builder.Append(string.Format(StringTable.FileNameFormat(), SanitizeText2(System.IO.Path.GetFileName(configuracion.RutaArchivo)), configuracion.Fecha, SanitizeText2(configuracion.ElaboradoPor), SanitizeText2(configuracion.Empresa)));
                builder.Append(StringTable.FileSchemaLine());
                builder.Append(StringTable.EndSectionLine());
                builder.Append(StringTable.DataSectionLine());
                builder.Append(ctx.sb);
                builder.Append(StringTable.EndSectionLine());
                builder.Append(StringTable.IsoEndLine());
                // UTF8Encoding(false) writes no byte order mark; an existing file at the path is
                // overwritten.
                System.IO.File.WriteAllText(configuracion.RutaArchivo, builder.ToString(), new System.Text.UTF8Encoding(false));

                resultado.Exitoso = true;
                resultado.Mensaje = StringTable.IfcExportedMessage();
                resultado.RutaArchivo = configuracion.RutaArchivo;
                // ElementosProcesados counts elements, one per AddElementRecords call, not the
                // four entities each one produces.
                resultado.ElementosProcesados = ctx.procesados;
                AppLogger.LogInfo(string.Format(StringTable.IfcExportLogFormat(), configuracion.RutaArchivo, ctx.procesados));
            }
            catch (Exception ex)
            {
                // File and formatting failures land here too; the message is prefixed, also added
                // to Errores, and Exitoso stays false.
                resultado.Mensaje = StringTable.IfcExportErrorPrefix() + ex.Message;
                resultado.Errores.Add(ex.Message);
                AppLogger.LogException(ex, StringTable.IfcExportContext());
            }
            return resultado;
        }

        /// <summary>
        /// Null becomes a StringTable default, then four replacements run in sequence, so later
        /// ones also act on text produced by earlier ones; the last two map to the same
        /// replacement.
        /// </summary>
        private static string SanitizeText2(string? s) => (s ?? StringTable.DecodedString195()).Replace(StringTable.ResourceString2233(), StringTable.ResourceString2232()).Replace(StringTable.DecodedString221(), StringTable.SanitizeReplacement()).Replace(StringTable.GetString2757(), StringTable.DecodedString199()).Replace(StringTable.DecodedString175(), StringTable.DecodedString199());

        /// <summary>
        /// Bold label in column 1, text in column 2; the row counter lives in the SheetWriter
        /// passed by ref, so the caller's next row advances.
        /// </summary>
        private static void WriteSheetRow(string t, string h, ref SheetWriter c) { c.ws.Cell(c.fila, 1).Value = t; c.ws.Cell(c.fila, 1).Style.Font.SetBold(true); c.ws.Cell(c.fila, 2).Value = h; c.fila++; }
        /// <summary>
        /// Same layout as WriteSheetRow, but the number is stored as a numeric cell value rather
        /// than text.
        /// </summary>
        private static void WriteSheetValue(string t, double v, ref SheetWriter c) { c.ws.Cell(c.fila, 1).Value = t; c.ws.Cell(c.fila, 1).Style.Font.SetBold(true); c.ws.Cell(c.fila, 2).Value = v; c.fila++; }
        /// <summary>
        /// Addresses cells by reference instead of by row, so no counter moves; a null value is
        /// written as an empty string.
        /// </summary>
        private static void WriteCellPair(string d, string c, string a, string? v, IXLWorksheet ws) { ws.Cell(d).Value = c; ws.Cell(d).Style.Font.SetBold(true); ws.Cell(a).Value = v ?? string.Empty; }

        /// <summary>
        /// A blank or whitespace value adds no row, so missing data leaves no empty line in the
        /// table.
        /// </summary>
        private static void AddTableRow(string e, string v, ref TableHolder x) { if (string.IsNullOrWhiteSpace(v)) return; var r = x.tabla.AddRow(); r.Cells[0].AddParagraph(e).Format.Font.Bold = true; r.Cells[1].AddParagraph(v); }
        private static void AddSummaryItem(string codigo, string partida, string unidad, double valor, int elementos, [Optional, DefaultParameterValue("")] string observaciones, ref List<ResumenPartidaDto> partidas)
        {
            // An item is skipped only when both the quantity and the element count are
            // non-positive; a zero quantity with elements is still listed.
            if (valor <= 0 && elementos <= 0) return;
            partidas.Add(new ResumenPartidaDto { CodigoS10 = codigo ?? string.Empty, Partida = partida, Unidad = unidad, Metrado = valor, CantidadElementos = elementos, Observaciones = observaciones });
        }

        /// <summary>
        /// Blank text adds nothing; otherwise the paragraph takes the given font size, the
        /// section's alignment and a fixed spacing after it.
        /// </summary>
        private static void AddCoverLine(string texto, int size, ref CoverSection v) { if (string.IsNullOrWhiteSpace(texto)) return; var p = v.cover.AddParagraph(texto); p.Format.Font.Size = size; p.Format.Alignment = v.Alinea; p.Format.SpaceAfter = StringTable.GetStringSlot3122(); }
        /// <summary>
        /// Non-positive volumes are skipped; the stored quantity and unit label come from l.Layout,
        /// not from the raw value.
        /// </summary>
        private static void AddVolumeItem(string cod, string disc, string desc, double vol, ref QuantityList l) { if (vol <= 0) return; l.lista.Add(new ExportRow { Codigo = cod, Disciplina = disc, Descripcion = desc, Unidad = l.Layout.VolumeLabel, Cantidad = l.Layout.ConvertVolume(vol), Magnitud = StringTable.GetCachedString1051() }); }
        private static void AddAreaItem(string cod, string disc, string desc, double area, ref QuantityList l) { if (area <= 0) return; l.lista.Add(new ExportRow { Codigo = cod, Disciplina = disc, Descripcion = desc, Unidad = l.Layout.AreaLabel, Cantidad = l.Layout.ConvertArea(area), Magnitud = StringTable.AreaMagnitude() }); }
        private static void AddMassItem(string cod, string disc, string desc, double mass, ref QuantityList l) { if (mass <= 0) return; l.lista.Add(new ExportRow { Codigo = cod, Disciplina = disc, Descripcion = desc, Unidad = l.Layout.MassLabel, Cantidad = l.Layout.ConvertMass(mass), Magnitud = StringTable.CachedText8088() }); }
        private static void AddLengthItem(string cod, string disc, string desc, double len, ref QuantityList l) { if (len <= 0) return; l.lista.Add(new ExportRow { Codigo = cod, Disciplina = disc, Descripcion = desc, Unidad = l.Layout.LengthLabel, Cantidad = l.Layout.ConvertLength(len), Magnitud = StringTable.GetString5430() }); }
        /// <summary>
        /// Counts bypass l.Layout and are stored as the raw integer with a fixed StringTable unit.
        /// </summary>
        private static void AddCountItem(string cod, string disc, string desc, int cant, ref QuantityList l) { if (cant <= 0) return; l.lista.Add(new ExportRow { Codigo = cod, Disciplina = disc, Descripcion = desc, Unidad = StringTable.GetCachedString1102(), Cantidad = cant, Magnitud = StringTable.DecodedString116() }); }

        /// <summary>
        /// Null becomes the default text; every inner occurrence of the delimiter is replaced
        /// before the delimiter is added at both ends.
        /// </summary>
        internal static string QuoteText(string v) => StringTable.GetString2758() + (v ?? StringTable.DecodedString195()).Replace(StringTable.GetString2758(), StringTable.GetString2759()) + StringTable.GetString2758();
        /// <summary>
        /// Pre-increment, so a fresh state's first call returns 1 and no id is ever 0.
        /// </summary>
        private static int NextId(ref ExportState x) => ++x.id;
        /// <summary>
        /// Writes four entities: the element, its quantity, a quantity set holding that quantity,
        /// and a relation linking element pl to set pr.
        /// </summary>
        private static void AddElementRecords(string g, string n, string d, string v, ref ExportState x)
        {
            int pl = NextId(ref x); x.sb.Append(string.Format(StringTable.IfcElementFormat(), pl, n, ComputeShortId(g), x.owner, SanitizeText2(d)));
            int esv = NextId(ref x); x.sb.Append(string.Format(StringTable.IfcQuantityFormat(), esv, v));
            // Suffixes on the element key give the quantity set and the relation short ids
            // distinct from the element's own.
            int pr = NextId(ref x); x.sb.Append(string.Format(StringTable.IfcElementQuantityFormat(), pr, ComputeShortId(g + StringTable.QuantitySetSuffix()), x.owner, esv));
            x.sb.Append(string.Format(StringTable.IfcRelDefinesFormat(), NextId(ref x), ComputeShortId(g + StringTable.RelDefinesSuffix()), x.owner, pl, pr));
            // The element id is recorded for the storey containment relation written after all
            // elements.
            x.elementIds.Add(pl); x.procesados++;
        }

        /// <summary>
        /// Every text field starts as the StringTable default so a row never holds a null string.
        /// </summary>
        private sealed class ExportRow
        {
            public string Codigo = StringTable.DecodedString195();
            public string Disciplina = StringTable.DecodedString195();
            public string Descripcion = StringTable.DecodedString195();
            public string Unidad = StringTable.DecodedString195();
            public double Cantidad;
            public string Magnitud = StringTable.DecodedString195();
        }

        /// <summary>
        /// Wraps the MigraDoc table so AddTableRow can take it by ref like the other helper states.
        /// </summary>
        private struct TableHolder
        {
            public Table tabla;
        }
    }
}
