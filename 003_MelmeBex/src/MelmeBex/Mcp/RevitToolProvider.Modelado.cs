/*
 * Exposes model-editing tool handlers that read JSON arguments, turn metre and degree inputs into
 * Revit's feet and radians, and make every model change inside a named transaction helper. Each
 * handler first resolves what it needs, such as family symbols, element types, levels or id lists,
 * and then changes the document. It returns a JSON string of affected ids built by the response
 * helpers. The batch creators for beams, columns, footings and openings catch exceptions per item
 * and return them as numbered messages beside the transaction warnings, so one bad item never
 * stops the rest. EjecutarModelado routes the build tool names to their handlers. Symbol and type
 * lookups accept a numeric id, a display label or a plain name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace MelmeBex.Mcp
{
    /// <summary>Herramientas que operan directamente sobre el Revit Document.</summary>
    public sealed partial class RevitToolProvider : IToolProvider
    {
        // ===================================================================
        //  COMPONENTES ESTRUCTURALES — agentes 06 (Calc) y 07 (Build)
        // ===================================================================

        /// <summary>
        /// Busca un tipo de familia por cualquiera de los identificadores que el modelo
        /// obtiene de revit_family_types: el Id numérico, "Familia: Tipo" o el nombre del tipo.
        /// </summary>
        private static FamilySymbol BuscarSimbolo(Document doc, string texto)
        {
            // Every FamilySymbol is collected into a list once, so the several match passes below
            // scan memory instead of querying the document again each time.
            var todos = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            // A numeric text is tried as an element id first. If no symbol has that id, the text
            // falls through to the name passes, so a type actually named "123" can still be found.
            if (long.TryParse(texto, out long id))
            {
                var porId = todos.FirstOrDefault(s => Id(s) == id);
                if (porId != null) return porId;
            }
            // Three case-insensitive passes run from strictest to loosest: exact display name,
            // exact type name, then a substring of the display name. The first match in collector
            // order wins, so if "Beam" is part of two display names, the substring pass returns
            // whichever symbol the collector lists first.
            var porRuta = todos.FirstOrDefault(s => string.Equals(GetSymbolDisplayName(s), texto, StringComparison.OrdinalIgnoreCase))
                         ?? todos.FirstOrDefault(s => string.Equals(s.Name, texto, StringComparison.OrdinalIgnoreCase))
                         ?? todos.FirstOrDefault(s => GetSymbolDisplayName(s).IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0);
            return porRuta ?? throw new InvalidOperationException(
                $"No encontré el tipo \"{texto}\". Usa revit_family_types para ver los disponibles.");
        }

        /// <summary>Activa el tipo si hace falta. Sin esto, colocar una columna o una
        /// zapata de un tipo recién insertado falla con un error que no dice nada del tipo.</summary>
        private static FamilySymbol SimboloActivo(Document doc, string texto)
        {
            // Activate changes the document, so this must run inside an open transaction.
            // Regenerate makes the newly activated symbol usable for placement within that same
            // transaction.
            var simbolo = BuscarSimbolo(doc, texto);
            if (!simbolo.IsActive) { simbolo.Activate(); doc.Regenerate(); }
            return simbolo;
        }

        /// <summary>Coloca una instancia de familia sobre un nivel o alojada en un muro.</summary>
        private static string ColocarFamilia(Document doc, JsonElement a)
        {
            // type is mandatory. The point and level come from helpers that read the same argument
            // object.
            string texto = Args.Texto(a, "type") ?? throw new InvalidOperationException("Falta type.");
            var simbolo = BuscarSimbolo(doc, texto);
            var p = PuntoXY(a, "point");
            Level nivel = NivelPorTexto(doc, Args.Texto(a, "level"));
            // z_m and rotation_deg default to 0. Metres are scaled by PiesPorMetro, and degrees
            // become radians, so 90 gives π/2 ≈ 1.5708.
            double desfase = Numero(a, "z_m", 0) * PiesPorMetro;
            double giro = Numero(a, "rotation_deg", 0) * Math.PI / 180.0;

            // anfitrion stays null when host_wall_id is absent, and that null choice decides both
            // the Z of the point and which NewFamilyInstance overload runs.
            Element anfitrion = null;
            long? idMuro = Args.Largo(a, "host_wall_id");
            if (idMuro.HasValue) anfitrion = ElementoPorId(doc, idMuro.Value);

            // A hosted placement puts Z at the level elevation plus z_m. An unhosted placement
            // uses Z 0 and applies z_m afterwards as the instance offset. For example, a level at
            // 10 ft with z_m 1 gives a hosted Z of about 13.28 ft.
            var punto = new XYZ(p[0] * PiesPorMetro, p[1] * PiesPorMetro,
                anfitrion != null ? nivel.Elevation + desfase : 0);

            // The id is written from inside the transaction lambda because the response is only
            // built after the transaction has finished.
            long id = 0;
            EnTransaccion(doc, "colocar " + simbolo.Name, () =>
            {
                // Activation is checked here, inside the transaction, because the symbol was only
                // looked up, not activated, before the transaction opened.
                if (!simbolo.IsActive) { simbolo.Activate(); doc.Regenerate(); }
                FamilyInstance fi = anfitrion != null
                    ? doc.Create.NewFamilyInstance(punto, simbolo, anfitrion, nivel, StructuralType.NonStructural)
                    : doc.Create.NewFamilyInstance(punto, simbolo, nivel, StructuralType.NonStructural);
                // Sin anfitrión, la cota se da por el desfase de la instancia.
                if (anfitrion == null) FijarDesfase(fi, desfase);
                // Rotation is applied only to unhosted instances, about a vertical axis through
                // the insertion point. The 1e-9 guard skips a rotation that would do nothing.
                if (Math.Abs(giro) > 1e-9 && anfitrion == null)
                    ElementTransformUtils.RotateElement(doc, fi.Id,
                        Line.CreateBound(punto, punto + XYZ.BasisZ), giro);
                id = Id(fi);
            });
            // The response echoes the resolved "Family: Type" label and the level name, which can
            // differ from the text the caller sent.
            return RespuestaIds("ids", new[] { id },
                w => { w.WriteString("type", simbolo.Family.Name + ": " + simbolo.Name); w.WriteString("level", nivel.Name); });
        }

        /// <summary>Fija el desfase vertical (en pies) de una instancia sin anfitrión.</summary>
        private static void FijarDesfase(FamilyInstance fi, double pies)
        {
            // The free-host offset is tried first and the elevation parameter second. If neither
            // exists or both are read-only, the instance keeps its default height with no error.
            Parameter p = fi.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM);
            if (p == null || p.IsReadOnly) p = fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
            if (p != null && !p.IsReadOnly) p.Set(pies);
        }

        /// <summary>
        /// Places a room at a plan point on a level. The point's metres become a UV in feet, and
        /// the name and number are only overwritten when non-blank, so otherwise Revit's defaults
        /// remain.
        /// </summary>
        private static string CrearHabitacion(Document doc, JsonElement a)
        {
            var p = PuntoXY(a, "point");
            Level nivel = NivelPorTexto(doc, Args.Texto(a, "level"));
            string nombre = Args.Texto(a, "name"), numero = Args.Texto(a, "number");
            long id = 0;
            double area = 0;
            EnTransaccion(doc, "crear habitación", () =>
            {
                // NewRoom can return null instead of throwing; turning that into an exception
                // gives the caller a hint about enclosing walls.
                Room r = doc.Create.NewRoom(nivel, new UV(p[0] * PiesPorMetro, p[1] * PiesPorMetro))
                         ?? throw new InvalidOperationException("Revit no pudo crear la habitación (¿el punto está dentro de un recinto cerrado por muros?).");
                if (!string.IsNullOrWhiteSpace(nombre)) r.Name = nombre;
                if (!string.IsNullOrWhiteSpace(numero)) r.Number = numero;
                id = Id(r);
                // The area is read straight after creation, inside the transaction, and is in
                // square feet.
                area = r.Area;
            });
            // 0.09290304 is 0.3048 squared, which converts square feet to square metres. For
            // example, 100 ft² gives 9.29 m², rounded to three decimals.
            return RespuestaIds("ids", new[] { id },
                w => w.WriteNumber("area_m2", Math.Round(area * 0.09290304, 3)));
        }

        // ---------------------------- vistas y láminas (agente 08 Draft)

        private static string CrearVista(Document doc, JsonElement a)
        {
            // kind is compared in lowercase. A missing kind becomes an empty string and reaches
            // the error branch.
            string kind = (Args.Texto(a, "kind") ?? "").ToLowerInvariant();
            string nombre = Args.Texto(a, "name");
            long id = 0;
            string final = "";
            EnTransaccion(doc, "crear vista", () =>
            {
                View v;
                if (kind == "3d")
                {
                    // The first 3D ViewFamilyType the collector returns is used, whatever its
                    // name.
                    ViewFamilyType tipo3d = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional)
                        ?? throw new InvalidOperationException("No hay tipo de vista 3D.");
                    v = View3D.CreateIsometric(doc, tipo3d.Id);
                }
                else if (kind == "floor_plan" || kind == "ceiling_plan")
                {
                    // floor_plan and ceiling_plan share this branch. Only the view family differs,
                    // and both need a level to cut.
                    var familia = kind == "floor_plan" ? ViewFamily.FloorPlan : ViewFamily.CeilingPlan;
                    ViewFamilyType tipo = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(t => t.ViewFamily == familia)
                        ?? throw new InvalidOperationException("No hay tipo de vista para ese tipo de planta.");
                    Level nivel = NivelPorTexto(doc, Args.Texto(a, "level"));
                    v = ViewPlan.Create(doc, tipo.Id, nivel.Id);
                }
                else throw new InvalidOperationException("kind debe ser floor_plan, ceiling_plan o 3d.");
                // The predicate reports whether any view already uses a candidate name, and
                // NombreUnico decides the final name from it. That is why the name is read back
                // from the view afterwards, not taken from the request.
                if (!string.IsNullOrWhiteSpace(nombre))
                    v.Name = NombreUnico(n => new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .Any(x => x.Name == n), nombre);
                final = v.Name; id = Id(v);
            });
            return RespuestaIds("ids", new[] { id }, w => w.WriteString("name", final));
        }

        private static string CrearLamina(Document doc, JsonElement a)
        {
            // Both number and name are required before anything else is checked.
            string numero = Args.Texto(a, "number") ?? throw new InvalidOperationException("Falta number.");
            string nombre = Args.Texto(a, "name") ?? throw new InvalidOperationException("Falta name.");
            // The check for a duplicate sheet number runs before the transaction opens, with an
            // exact, case-sensitive comparison.
            if (new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Any(s => s.SheetNumber == numero))
                throw new InvalidOperationException($"Ya existe una lámina con el número {numero}.");
            long id = 0;
            EnTransaccion(doc, "crear lámina", () =>
            {
                // The first title-block symbol in collector order is used. When the document has
                // none, InvalidElementId creates a sheet without a title block.
                var titleBlock = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilySymbol)).FirstOrDefault();
                var sheet = ViewSheet.Create(doc, titleBlock?.Id ?? ElementId.InvalidElementId);
                sheet.SheetNumber = numero;
                sheet.Name = nombre;
                id = Id(sheet);
            });
            return RespuestaIds("ids", new[] { id }, null);
        }

        // ---------------------------- modelado (agente 05) -----------------

        private static string Transformar(Document doc, JsonElement a, bool copiar)
        {
            // Resolves the target ids with MaximoPorLlamada as the limit. The same lookup is
            // shared by copy, move, rotate, delete and parameter edits.
            var ids = IdsDe(doc, a, MaximoPorLlamada);
            // Axes that are not given default to 0 metres before conversion to feet.
            double dx = Numero(a, "dx_m", 0) * PiesPorMetro, dy = Numero(a, "dy_m", 0) * PiesPorMetro,
                   dz = Numero(a, "dz_m", 0) * PiesPorMetro;
            var desplazamiento = new XYZ(dx, dy, dz);
            // A vector shorter than 1e-6 ft is rejected before any transaction, so a call with
            // every offset at 0 fails up front.
            if (desplazamiento.GetLength() < 1e-6) throw new InvalidOperationException("El desplazamiento es cero.");
            var nuevos = new List<long>();
            EnTransaccion(doc, (copiar ? "copiar " : "mover ") + ids.Count + " elemento(s)", () =>
            {
                // CopyElements returns the ids of the new elements, which are reported as new_ids.
                // A move keeps the original ids, which are returned under ids.
                if (copiar) nuevos.AddRange(ElementTransformUtils.CopyElements(doc, ids, desplazamiento).Select(ToLongId));
                else ElementTransformUtils.MoveElements(doc, ids, desplazamiento);
            });
            return copiar ? RespuestaIds("new_ids", nuevos, null) : RespuestaIds("ids", ids.Select(ToLongId), null);
        }
        private static long ToLongId(ElementId id) => ElementIdConverter.ToLong(id);

        private static string Girar(Document doc, JsonElement a)
        {
            var ids = IdsDe(doc, a, MaximoPorLlamada);
            var c = PuntoXY(a, "center");
            // NaN is used as the default so that a missing angle can be told apart from a valid
            // angle of 0.
            double ang = Numero(a, "angle_deg", double.NaN);
            if (double.IsNaN(ang)) throw new InvalidOperationException("Falta angle_deg.");
            // Only X and Y of center matter, because the axis is vertical. Z is fixed at 0 to
            // build the axis line.
            var centro = new XYZ(c[0] * PiesPorMetro, c[1] * PiesPorMetro, 0);
            // Every element turns about the same vertical axis through center, so a group keeps
            // its relative layout and rotates as one block.
            EnTransaccion(doc, "girar " + ids.Count + " elemento(s)",
                () => ElementTransformUtils.RotateElements(doc, ids,
                    Line.CreateBound(centro, centro + XYZ.BasisZ), ang * Math.PI / 180.0));
            return RespuestaIds("ids", ids.Select(ToLongId), null);
        }

        private static string Eliminar(Document doc, JsonElement a)
        {
            var ids = IdsDe(doc, a, MaximoPorLlamada);
            var borrados = new List<long>();
            EnTransaccion(doc, "eliminar " + ids.Count + " elemento(s)",
                () => borrados.AddRange(doc.Delete(ids).Select(ToLongId)));
            return RespuestaIds("deleted_ids", borrados, null);
        }

        // ---------------------------- gestión (agente 08) ------------------

        private static bool AplicarParametro(Parameter p, string valor)
        {
            // Strings are set as given. Integers are parsed in the invariant culture and fall back
            // to SetValueString for display text. Doubles always go through SetValueString, so the
            // text is read in display units, not internal feet. ElementId and other storage types
            // return false.
            switch (p.StorageType)
            {
                case StorageType.String: return p.Set(valor);
                case StorageType.Integer:
                    return int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)
                        ? p.Set(i) : p.SetValueString(valor);
                case StorageType.Double: return p.SetValueString(valor);
                default: return false;
            }
        }

        private static string CambiarParametros(Document doc, JsonElement a)
        {
            // Parameters are looked up by their display name on each instance through
            // LookupParameter.
            var ids = IdsDe(doc, a, MaximoPorLlamada);
            string nombre = Args.Texto(a, "parameter") ?? throw new InvalidOperationException("Falta parameter.");
            string valor = Args.Texto(a, "value") ?? throw new InvalidOperationException("Falta value.");
            // validar TODOS antes de tocar ninguno: o cambian todos o ninguno
            foreach (var id in ids)
            {
                // This first pass changes nothing. Any element without the parameter, or with it
                // read-only, throws before the transaction opens.
                Element e = doc.GetElement(id);
                Parameter p = e.LookupParameter(nombre);
                if (p == null) throw new InvalidOperationException($"El elemento {ToLongId(id)} no tiene el parámetro \"{nombre}\".");
                if (p.IsReadOnly) throw new InvalidOperationException($"El parámetro \"{nombre}\" es de solo lectura en el elemento {ToLongId(id)}.");
            }
            EnTransaccion(doc, "cambiar " + nombre + " en " + ids.Count + " elemento(s)", () =>
            {
                // A rejected value throws partway through the loop, after earlier elements in this
                // same transaction have already received the value.
                foreach (var id in ids)
                    if (!AplicarParametro(doc.GetElement(id).LookupParameter(nombre), valor))
                        throw new InvalidOperationException($"Revit no aceptó el valor \"{valor}\" en el elemento {ToLongId(id)}. No se cambió nada.");
            });
            return RespuestaIds("ids", ids.Select(ToLongId), w => { w.WriteString("parameter", nombre); w.WriteString("value", valor); });
        }

        private static string Geometria(Document doc, JsonElement a)
        {
            // This is read-only and runs without a transaction, with 100 passed as the id limit.
            var ids = IdsDe(doc, a, 100);
            return JsonOut.Escribir(w =>
            {
                w.WriteStartArray();
                foreach (var eid in ids)
                {
                    Element e = doc.GetElement(eid);
                    w.WriteStartObject();
                    w.WriteNumber("id", ToLongId(eid));
                    w.WriteString("name", e.Name);
                    w.WriteString("class", e.GetType().Name);
                    w.WriteString("category", e.Category?.Name ?? "");
                    // Passing null asks for the model bounding box, in feet. Elements without one
                    // simply omit bbox_m.
                    var bb = e.get_BoundingBox(null);          // pies
                    if (bb != null)
                    {
                        w.WritePropertyName("bbox_m");
                        w.WriteStartObject();
                        // 0.3048 is metres per foot, so a coordinate of 10 ft becomes 3.048 m
                        // before Redondear.
                        w.WriteNumber("min_x", Redondear(bb.Min.X * 0.3048)); w.WriteNumber("min_y", Redondear(bb.Min.Y * 0.3048)); w.WriteNumber("min_z", Redondear(bb.Min.Z * 0.3048));
                        w.WriteNumber("max_x", Redondear(bb.Max.X * 0.3048)); w.WriteNumber("max_y", Redondear(bb.Max.Y * 0.3048)); w.WriteNumber("max_z", Redondear(bb.Max.Z * 0.3048));
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            });
        }
        // ===================================================================
        //  AGENTE 07 — BUILD  —  componentes y detalles
        // ===================================================================

        /// <summary>
        /// Despacho de las herramientas de modelado. El nombre llega ya limpio del prefijo «revit_».
        ///
        /// Devuelve null cuando el nombre no es de esta familia.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060")]
        private string EjecutarModelado(string nombre, UIDocument uidoc, Document doc, JsonElement a)
        {
            // Names are matched exactly and case-sensitively. Any name not listed returns null
            // instead of throwing.
            switch (nombre)
            {
                case "revit_create_beams": return CrearVigas(doc, a);
                case "revit_create_columns": return CrearColumnas(doc, a);
                case "revit_create_footings": return CrearZapatas(doc, a);
                case "revit_create_openings": return CrearHuecos(doc, a);
                case "revit_create_schedule": return CrearTabla(doc, a);
                case "revit_duplicate_type": return DuplicarTipo(doc, a);
                case "revit_set_type_parameters": return ParametrosDeTipo(doc, a);
                default: return null;
            }
        }

        private static string CrearVigas(Document doc, JsonElement a)
        {
            // The beams array is required and is read with MaximoPorLlamada as its limit.
            var lista = ListaObligatoria(a, "beams", MaximoPorLlamada);
            Level nivel = NivelPorTexto(doc, Args.Texto(a, "level"));
            string tipoGeneral = Args.Texto(a, "type") ?? throw new InvalidOperationException("Falta type.");
            var creadas = new List<long>(); var errores = new List<string>();

            // All beams share one transaction. Each item's exception is caught and recorded as
            // "viga #n", numbered from 1, so the remaining beams are still created, and the
            // warnings collected by the helper are returned beside these errors.
            var avisos = EnTransaccionConAvisos(doc, "crear vigas", () =>
            {
                for (int i = 0; i < lista.GetArrayLength(); i++)
                {
                    var v = lista[i];
                    try
                    {
                        var p1 = PuntoXY(v, "from"); var p2 = PuntoXY(v, "to");
                        // A per-beam type overrides the general one. The lookup happens per item,
                        // so an unknown type fails only that beam.
                        string tipo = Args.Texto(v, "type") ?? tipoGeneral;
                        var simbolo = BuscarSimbolo(doc, tipo);
                        if (!simbolo.IsActive) { simbolo.Activate(); doc.Regenerate(); }
                        double cota = Numero(v, "z_m", 0) * PiesPorMetro;
                        // Both ends sit at the level elevation plus that beam's z_m, so every beam
                        // is horizontal. For example, with z_m 3 on a level at 0, both ends are at
                        // about 9.84 ft.
                        var p1p = new XYZ(p1[0] * PiesPorMetro, p1[1] * PiesPorMetro, nivel.Elevation + cota);
                        var p2p = new XYZ(p2[0] * PiesPorMetro, p2[1] * PiesPorMetro, nivel.Elevation + cota);
                        // Coinciding ends are rejected here because Line.CreateBound cannot build
                        // a zero-length line.
                        if (p1p.DistanceTo(p2p) < 1e-6) throw new InvalidOperationException("from y to coinciden.");
                        var viga = doc.Create.NewFamilyInstance(Line.CreateBound(p1p, p2p), simbolo, nivel, StructuralType.Beam);
                        creadas.Add(Id(viga));
                    }
                    catch (Exception ex) { errores.Add("viga #" + (i + 1) + ": " + ex.Message); }
                }
            });
            return Respuesta("ids", creadas, errores, avisos, null);
        }

        private static string CrearColumnas(Document doc, JsonElement a)
        {
            var lista = ListaObligatoria(a, "points", MaximoPorLlamada);
            // One symbol serves every column and is looked up before the transaction, so an
            // unknown type fails the whole call rather than one item.
            var simbolo = BuscarSimbolo(doc, Args.Texto(a, "type") ?? throw new InvalidOperationException("Falta type."));
            Level baseN = NivelPorTexto(doc, Args.Texto(a, "base_level"));
            string topTxt = Args.Texto(a, "top_level");
            // A blank top_level leaves tope null, so the height then has to come from each point's
            // height_m.
            Level tope = string.IsNullOrWhiteSpace(topTxt) ? null : NivelPorTexto(doc, topTxt);
            double dBase = Numero(a, "base_offset_m", 0) * PiesPorMetro, dTope = Numero(a, "top_offset_m", 0) * PiesPorMetro;
            double giro = Numero(a, "rotation_deg", 0) * Math.PI / 180.0;
            // structural defaults to true when the argument is missing or not a boolean.
            bool estructural = Booleano(a, "structural") ?? true;
            var creadas = new List<long>(); var errores = new List<string>();

            var avisos = EnTransaccionConAvisos(doc, "crear columnas", () =>
            {
                if (!simbolo.IsActive) { simbolo.Activate(); doc.Regenerate(); }
                for (int i = 0; i < lista.GetArrayLength(); i++)
                {
                    var v = lista[i];
                    try
                    {
                        var p = PuntoXY(v, "point");
                        var pt = new XYZ(p[0] * PiesPorMetro, p[1] * PiesPorMetro, baseN.Elevation + dBase);
                        // A top_level_override given as a string replaces the shared top level for
                        // this point only.
                        Level nTope = v.TryGetProperty("top_level_override", out var o) && o.ValueKind == JsonValueKind.String
                                      ? NivelPorTexto(doc, o.GetString()) : tope;
                        FamilyInstance col = null;
                        // The level-based overload is tried first, and any exception from it is
                        // swallowed. The fallback overload takes no level and always uses
                        // StructuralType.Column, whatever structural says.
                        try { col = doc.Create.NewFamilyInstance(pt, simbolo, baseN, estructural ? StructuralType.Column : StructuralType.NonStructural); }
                        catch { /* algunas columnas estructurales hay que crearlas desde las columnas del edificio */ }
                        if (col == null) col = doc.Create.NewFamilyInstance(pt, simbolo, StructuralType.Column);
                        // The base offset is written explicitly after creation, even though pt's Z
                        // already includes dBase.
                        var pBase = col.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
                        if (pBase != null && !pBase.IsReadOnly) pBase.Set(dBase);
                        if (nTope != null)
                        {
                            // With a top level, the top level and top offset are each set only
                            // where the parameter exists and is editable; otherwise they are
                            // skipped with no error.
                            var pTopN = col.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM); if (pTopN != null && !pTopN.IsReadOnly) pTopN.Set(nTope.Id);
                            var pTopO = col.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM); if (pTopO != null && !pTopO.IsReadOnly) pTopO.Set(dTope);
                        }
                        else
                        {
                            // The family height parameter is tried first, then the instance
                            // length. If neither is editable, the throw becomes this column's
                            // entry in the error list.
                            var pAlt = col.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM)
                                      ?? col.get_Parameter(BuiltInParameter.INSTANCE_LENGTH_PARAM);
                            if (pAlt == null || pAlt.IsReadOnly) throw new InvalidOperationException("No se pudo fijar la altura (no hay nivel superior ni parámetro de altura editable).");
                            // The value written is height_m in feet. For example, height_m 3
                            // gives about 9.84 ft.
                            double alto = Numero(v, "height_m", double.NaN);
                            if (double.IsNaN(alto)) throw new InvalidOperationException("Falta height_m.");
                            pAlt.Set(alto * PiesPorMetro);
                        }
                        // GirarSobreZ turns the column about the insertion point, using the shared
                        // rotation_deg.
                        if (Math.Abs(giro) > 1e-9) GirarSobreZ(doc, col, pt, giro);
                        creadas.Add(Id(col));
                    }
                    catch (Exception ex) { errores.Add("columna #" + (i + 1) + ": " + ex.Message); }
                }
            });
            return Respuesta("ids", creadas, errores, avisos, null);
        }

        private static string CrearZapatas(Document doc, JsonElement a)
        {
            // The points array is required. Symbol and level are resolved once, before the
            // transaction, for every footing.
            var lista = ListaObligatoria(a, "points", MaximoPorLlamada);
            var simbolo = BuscarSimbolo(doc, Args.Texto(a, "type") ?? throw new InvalidOperationException("Falta type."));
            Level nivel = NivelPorTexto(doc, Args.Texto(a, "level"));
            double desfase = Numero(a, "offset_m", 0) * PiesPorMetro, giro = Numero(a, "rotation_deg", 0) * Math.PI / 180.0;
            var creadas = new List<long>(); var errores = new List<string>();

            var avisos = EnTransaccionConAvisos(doc, "crear zapatas", () =>
            {
                if (!simbolo.IsActive) { simbolo.Activate(); doc.Regenerate(); }
                for (int i = 0; i < lista.GetArrayLength(); i++)
                {
                    var v = lista[i];
                    try
                    {
                        var p = PuntoXY(v, "point");
                        // Footings are created at Z 0 on the level, so height comes only from the
                        // offset step below.
                        var fi = doc.Create.NewFamilyInstance(new XYZ(p[0] * PiesPorMetro, p[1] * PiesPorMetro, 0),
                                                              simbolo, nivel, StructuralType.Footing);
                        // las zapatas no llevan offset habitual: se ajusta si hay parámetro editable
                        if (Math.Abs(desfase) > 1e-9)
                        {
                            // The offset is added to the current bottom offset, or to the
                            // elevation value, not written over it. For example, an existing 0.5
                            // ft with offset_m 1 becomes about 3.78 ft.
                            var pz = fi.get_Parameter(BuiltInParameter.FACT_BOTTOM_LEVEL_OFFSET_PARAM)
                                    ?? fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
                            if (pz != null && !pz.IsReadOnly) pz.Set(pz.AsDouble() + desfase);
                        }
                        // The rotation axis passes through the plan point at Z 0, the same point
                        // used to place the footing.
                        if (Math.Abs(giro) > 1e-9) GirarSobreZ(doc, fi, new XYZ(p[0] * PiesPorMetro, p[1] * PiesPorMetro, 0), giro);
                        creadas.Add(Id(fi));
                    }
                    catch (Exception ex) { errores.Add("zapata #" + (i + 1) + ": " + ex.Message); }
                }
            });
            return Respuesta("ids", creadas, errores, avisos, null);
        }

        private static string CrearHuecos(Document doc, JsonElement a)
        {
            var lista = ListaObligatoria(a, "openings", MaximoPorLlamada);
            var creadas = new List<long>(); var errores = new List<string>();
            var avisos = EnTransaccionConAvisos(doc, "crear huecos", () =>
            {
                for (int i = 0; i < lista.GetArrayLength(); i++)
                {
                    var v = lista[i];
                    try
                    {
                        // host_wall_id must be a JSON number here, so an id sent as a string is
                        // rejected for that opening.
                        if (!v.TryGetProperty("host_wall_id", out var wv) || wv.ValueKind != JsonValueKind.Number) throw new InvalidOperationException("Falta host_wall_id.");
                        // An id that exists but is not a Wall gives the same "not found" message
                        // as one that does not exist.
                        Wall muro = doc.GetElement(ElementIdConverter.ToElementId(wv.GetInt64())) as Wall ?? throw new InvalidOperationException("No encontré ese muro.");
                        string tipo = Args.Texto(v, "type") ?? throw new InvalidOperationException("Falta type.");
                        // Symbols in the generic-model category are searched first. Only when none
                        // matches does the general family symbol search run.
                        var simbolo = BuscarEnColeccion(doc, BuiltInCategory.OST_GenericModel, tipo)
                                     ?? BuscarSimbolo(doc, tipo);
                        if (!simbolo.IsActive) { simbolo.Activate(); doc.Regenerate(); }
                        XYZ centro;

                        // Any rect property, whatever its value, makes PuntoPies read the center
                        // from it. Otherwise the center is the midpoint of the wall curve's ends,
                        // then the bounding-box center, then the origin. On a curved wall that
                        // endpoint midpoint lies on the chord, not on the arc.
                        var rect = v.TryGetProperty("rect", out _);
                        centro = rect
                            ? PuntoPies(v, "rect")
                            : (muro.Location is LocationCurve lc
                                ? (lc.Curve.GetEndPoint(0) + lc.Curve.GetEndPoint(1)) / 2.0
                                : (muro.get_BoundingBox(null) is BoundingBoxXYZ b ? (b.Min + b.Max) / 2.0 : XYZ.Zero));
                        // BrepFactory.CrearHueco places the opening from the symbol, the host wall
                        // and the chosen center.
                        var hueco = BrepFactory.CrearHueco(doc, simbolo, muro, centro);
                        // la altura se ajusta por el parámetro de tipo si la familia lo tiene
                        if (v.TryGetProperty("height_m", out var h) && h.ValueKind == JsonValueKind.Number)
                        {
                            // height_m is applied only when it is a number. It goes through the
                            // opening instance's parameters, the family height first and then the
                            // length, and is skipped silently if neither is editable.
                            var pz = hueco.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM)
                                    ?? hueco.get_Parameter(BuiltInParameter.INSTANCE_LENGTH_PARAM);
                            if (pz != null && !pz.IsReadOnly) pz.Set(h.GetDouble() * PiesPorMetro);
                        }
                        creadas.Add(Id(hueco));
                    }
                    catch (Exception ex) { errores.Add("hueco #" + (i + 1) + ": " + ex.Message); }
                }
            });
            return Respuesta("ids", creadas, errores, avisos, null);
        }

        // ===================================================================
        //  AGENTE 07 — Gestión de tipos
        // ===================================================================

        /// <summary>Localiza un elemento tipo (de familia o de sistema) por su Id numérico,
        /// su etiqueta o su nombre.</summary>
        private static ElementType TipoPorTexto(Document doc, string texto)
        {
            // Collects every element type, system and family alike, so wall, floor and family
            // types can all be found the same way.
            var todos = new FilteredElementCollector(doc).WhereElementIsElementType().Cast<ElementType>().ToList();
            ElementType t = null;
            // The id is tried first, then the exact label, then the exact name. Unlike
            // BuscarSimbolo there is no substring pass, so partial text throws.
            if (long.TryParse(texto, out long id)) t = todos.FirstOrDefault(x => Id(x) == id);
            t = t
                ?? todos.FirstOrDefault(x => string.Equals(GetTypeLabel(x),  texto, StringComparison.OrdinalIgnoreCase))
                ?? todos.FirstOrDefault(x => string.Equals(x.Name,  texto, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"No encontré el tipo \"{texto}\".");
            return t;
        }

        private static List<string> AplicarParametrosDeTipo(ElementType tipo, JsonElement a)
        {
            var errores = new List<string>();
            // A missing or non-object parameters property returns an empty list and changes
            // nothing.
            if (!a.TryGetProperty("parameters", out var ps) || ps.ValueKind != JsonValueKind.Object)
                return errores;
            foreach (var prop in ps.EnumerateObject())
            {
                // Each problem is recorded and the loop moves on, so some parameters may be
                // applied while others fail in the same call.
                Parameter p = tipo.LookupParameter(prop.Name);
                if (p == null) { errores.Add($"{prop.Name}: no existe en el tipo"); continue; }
                if (p.IsReadOnly) { errores.Add($"{prop.Name}: es de solo lectura"); continue; }
                // Strings are used as they are. Numbers and booleans use their raw JSON text, so
                // 0.3 becomes "0.3", and true becomes "true", which fails int.TryParse and is
                // passed to SetValueString.
                string valor = prop.Value.ValueKind == JsonValueKind.String
                             ? prop.Value.GetString() ?? ""
                             : prop.Value.GetRawText();
                if (!AplicarParametro(p, valor)) errores.Add($"{prop.Name}: Revit no aceptó \"{valor}\"");
            }
            return errores;
        }

        /// <summary>Duplica un tipo (FamilySymbol, WallType, FloorType, …) bajo un nuevo nombre.
        /// Se trata el duplicado como un elemento tipo cualquiera — no hace falta distinguir
        /// entre tipos de familia y tipos de sistema.</summary>
        private static string DuplicarTipo(Document doc, JsonElement a)
        {
            // The source type is resolved before new_name is checked, so an unknown type is
            // reported even when new_name is also missing.
            string original = Args.Texto(a, "type") ?? throw new InvalidOperationException("Falta type.");
            var    tipo     = TipoPorTexto(doc, original);
            string nombre   = Args.Texto(a, "new_name") ?? throw new InvalidOperationException("Falta new_name.");
            long   id       = 0;
            var    errores  = new List<string>();
            string final    = "";
            var avisos = EnTransaccionConAvisos(doc, "duplicar tipo", () =>
            {
                // Resolver el nombre ANTES de llamar a Duplicate — evita prefijos inesperados.
                var existentes = new HashSet<string>(
                    new FilteredElementCollector(doc).WhereElementIsElementType().Cast<ElementType>()
                    .Where(x => x.GetType() == tipo.GetType() && string.Equals(x.FamilyName, tipo.FamilyName, StringComparison.Ordinal))
                    .Select(x => x.Name));
                // The HashSet lookup is the predicate NombreUnico uses to test each candidate
                // name.
                final = NombreUnico(n => existentes.Contains(n), nombre);
                var nuevo = tipo.Duplicate(final);   // nombre ya único → sin prefijo
                // Parameters go onto the new duplicate, never the source type. Failures are
                // collected without cancelling the duplication.
                errores.AddRange(AplicarParametrosDeTipo(nuevo, a));
                id = Id(nuevo);
            });
            // The name actually given to the duplicate is returned, since NombreUnico may have
            // changed it.
            return Respuesta("ids", new[] { id }, errores, avisos, w => w.WriteString("name", final));
        }

        /// <summary>Cambia parámetros de un tipo.
        /// Útil para tipos de familia editables, muros de sistema y demás tipos.</summary>
        private static string ParametrosDeTipo(Document doc, JsonElement a)
        {
            string texto  = Args.Texto(a, "type") ?? throw new InvalidOperationException("Falta type.");
            // The type is resolved before the transaction, so an unknown type throws without
            // opening one.
            var    tipo  = TipoPorTexto(doc, texto);
            var    errores = new List<string>();
            var avisos = EnTransaccionConAvisos(doc, "parámetros de tipo", () =>
                errores.AddRange(AplicarParametrosDeTipo(tipo, a)));
            // The type's id is returned even when some parameters failed; those failures travel in
            // the error list beside the warnings.
            return Respuesta("ids", new[] { Id(tipo) }, errores, avisos, null);
        }
    }
}
