/*
 * Turns chat tool calls into model edits: JSON arguments are checked and converted to internal
 * feet first, and each change then runs in a named transaction that rolls back on failure. Batch
 * tools walk a list of ids or items and record each failure without stopping the rest. They then
 * return a JSON reply with the ids that were done, the errors and the warnings.
 * `EjecutarEscritura` sends a tool name to its handler. The shared helpers at the end resolve
 * levels and types by name or id, read points and numbers, and pick unique names.
 */
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace MelmeBex.Mcp;

/// <summary>
/// Herramientas MCP de armado y modificación del modelo.
///
/// <para>Son escrituras en el modelo (crear niveles, ejes, suelos, textos,
/// cambiar tipos o etiquetas…). Cada llamada ejecuta una <c>Transaction</c>
/// nombrada con el prefijo «Evvilin IA:» y avisos silenciados, de modo que no
/// salta ningún cuadro de diálogo de Revit y el usuario puede deshacer con
/// Ctrl+Z lo que haya hecho el asistente.</para>
///
/// <para>Convenciones: las longitudes de entrada van expresadas en
/// <b>metros</b> (se convierten a pies internamente) y los elementos se
/// referencian por su <c>ElementId</c> numérico. Los nombres de nivel o tipo
/// pueden ir por nombre exacto o como ID.</para>
/// </summary>
public sealed partial class RevitToolProvider : IToolProvider
{
    // ---------------------------------------------------------------
    // 9) Etiquetas de elementos
    // ---------------------------------------------------------------
    private static string CambiarEtiquetas(Document doc, JsonElement a)
    {
        // The tag list is read and checked before the transaction opens, so a missing or oversized
        // list fails without touching the model.
        var lista = ListaObligatoria(a, "tags", MaximoPorLlamada);
        var hechos = new List<long>();
        var errores = new List<string>();

        var avisos = EnTransaccionConAvisos(doc, "cambiar etiquetas", () =>
        {
            foreach (var item in lista)
            {
                // A missing `id` becomes -1, which finds no tag and is reported below as "not an
                // IndependentTag" instead of throwing.
                long origen = (long)Numero(item, "id", -1);
                var etiqueta = doc.GetElement(ElementIdConverter.ToElementId(origen)) as IndependentTag;
                if (etiqueta == null)
                {
                    errores.Add($"El elemento {origen} no es una etiqueta (IndependentTag).");
                    continue;
                }

                // Each tag has its own try block, so one failing tag adds an error while the
                // others in the batch are still changed in the same transaction.
                try
                {
                    // la lógica de componer / leer el texto (visible/oculto) vive en el Core
                    var texto = TextoEtiquetaServicio.Leer(etiqueta);
                    if (Booleano(item, "toggle_visible") == true)
                        TextoEtiquetaServicio.InvertirParteVisible(texto);
                    // The check is for the key being present, not for its value: when the key is
                    // there but gives no text, the part after the link is cleared to an empty
                    // string instead of being left as it was.
                    if (item.TryGetProperty("text_after_link", out _))
                        texto.CambiarTextoTrasEnlace(Args.Texto(item, "text_after_link") ?? string.Empty);
                    // Nothing reaches the model until `Escribir`, so a failure in the toggle or
                    // the replacement leaves that tag unchanged.
                    texto.Escribir(etiqueta);
                    hechos.Add(origen);
                }
                catch (Exception ex)
                {
                    errores.Add($"Etiqueta {origen}: {ex.Message}");
                }
            }
        });

        // The tags are fetched again after the transaction, so `TagText` shows what the model now
        // displays for each successful id.
        return Respuesta("ids", hechos, errores, avisos, w =>
        {
            w.WriteStartArray("texts");
            foreach (var id in hechos)
            {
                var etiqueta = doc.GetElement(ElementIdConverter.ToElementId(id)) as IndependentTag;
                w.WriteStartObject();
                w.WriteNumber("id", id);
                w.WriteString("text", etiqueta?.TagText ?? string.Empty);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        });
    }

    // ---------------------------------------------------------------
    // 10) Textos (TextNote)
    // ---------------------------------------------------------------
    private static ElementId TipoDeTexto(Document doc, string? texto)
    {
        // An empty or blank name means the document's default text note type.
        if (string.IsNullOrWhiteSpace(texto))
            return doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);

        var tipos = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
        // The lookup tries three things in order: the numeric id, then the exact name ignoring
        // case, then the first name that contains the text. So "Arial" may match a type such as
        // "Arial 2.5mm" when no type has exactly that name.
        TextNoteType? t = long.TryParse(texto, out var wid) ? tipos.FirstOrDefault(x => Id(x) == wid) : null;
        t ??= tipos.FirstOrDefault(x => string.Equals(x.Name, texto, StringComparison.OrdinalIgnoreCase));
        t ??= tipos.FirstOrDefault(x => x.Name.IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0);
        // The error lists at most 40 type names, which keeps the message short in large projects.
        if (t == null)
            throw new InvalidOperationException($"No existe el tipo de texto \"{texto}\". Disponibles: " +
                                                string.Join(", ", tipos.Take(40).Select(x => x.Name)));
        return t.Id;
    }

    private static string CrearTextos(Document doc, UIDocument uidoc, JsonElement a)
    {
        var vista = VistaDe(doc, uidoc, a, "view_id");
        var lista = ListaObligatoria(a, "notes", MaximoPorLlamada);
        // The call-level type is resolved before the loop, so an unknown `text_type` fails the
        // whole call before any note is created.
        var tipoGeneral = TipoDeTexto(doc, Args.Texto(a, "text_type"));
        var creadas = new List<long>();
        var errores = new List<string>();

        var avisos = EnTransaccionConAvisos(doc, "crear textos", () =>
        {
            foreach (var nota in lista)
            {
                try
                {
                    var punto = PuntoXYZ(nota, "point");
                    string texto = Args.Texto(nota, "text") ?? throw new InvalidOperationException("Falta el texto del texto.");

                    // A per-note `text_type` string overrides the general type. If that name is
                    // unknown, only this note fails, through the catch below.
                    ElementId tipo = nota.TryGetProperty("text_type", out var tp) && tp.ValueKind == JsonValueKind.String
                        ? TipoDeTexto(doc, tp.GetString())
                        : tipoGeneral;

                    double alineacion = Numero(nota, "alignment", 0);
                    var opciones = new TextNoteOptions(tipo)
                    {
                        HorizontalAlignment = alineacion > 0.5 ? HorizontalTextAlignment.Right
                                            : alineacion < -0.5 ? HorizontalTextAlignment.Center
                                            : HorizontalTextAlignment.Left,
                    };
                    // 304.8 mm make one foot, so a `width_mm` of 500 gives about 1.64 ft. A zero
                    // or missing width uses the create overload without a width.
                    double ancho = Numero(nota, "width_mm", 0) / 304.8;   // mm → pies
                    var t = ancho > 0 ? TextNote.Create(doc, vista.Id, punto, ancho, texto, opciones)
                                      : TextNote.Create(doc, vista.Id, punto, texto, opciones);
                    creadas.Add(Id(t));
                }
                catch (Exception ex)
                {
                    errores.Add($"Nota «{Args.Texto(nota, "text") ?? "?"}»: {ex.Message}");
                }
            }
        });

        return Respuesta("ids", creadas, errores, avisos, null);
    }

    // ---------------------------------------------------------------
    // 11) Mover, copiar, girar y reemplazar tipo
    // ---------------------------------------------------------------
    private static string CambiarTipo(Document doc, JsonElement a)
    {
        // `IdsDe` checks every id before the transaction, so one unknown id rejects the whole
        // call.
        var ids = IdsDe(doc, a);
        var texto = Args.Texto(a, "type") ?? throw new InvalidOperationException("Falta type.");
        var hechos = new List<long>();
        var errores = new List<string>();

        var avisos = EnTransaccionConAvisos(doc, "cambiar tipo", () =>
        {
            foreach (var id in ids)
            {
                UnoDelLote(doc, $"elemento {ToLongId(id)}", errores, () =>
                {
                    var actual = doc.GetElement(id);
                    // The id returned by the swap is the one reported. A non-null `problema` marks
                    // this element as failed and leaves its id out of the result.
                    var nuevoId = SwapTipoServicio.CambiarTipo(doc, actual, texto, out var problema);
                    if (problema != null)
                    {
                        errores.Add($"Elemento {ToLongId(id)}: {problema}");
                        return;
                    }
                    hechos.Add(ToLongId(nuevoId));
                });
            }
        });

        return Respuesta("ids", hechos, errores, avisos, null);
    }

    // ---------------------------------------------------------------
    // 12) Anotaciones de una vista, colisiones y presentación
    // ---------------------------------------------------------------
    private static Caja? CajaDe(long id, string tipo, BoundingBoxXYZ? bb) =>
        bb == null ? null : new Caja(id, tipo, bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y);

    private static string AnotacionesDeVista(Document doc, UIDocument uidoc, JsonElement a)
    {
        var vista = VistaDe(doc, uidoc, a, "view_id");
        // The default is 400 when `limit` is absent, with bounds of 1 and 20000 passed to
        // `Args.Entero`.
        var limite = Args.Entero(a, "limit", 400, 1, 20000);
        var solapes = Booleano(a, "overlaps") ?? false;

        // The three collectors are scoped to the view, so only annotations owned by or visible in
        // that view are gathered.
        var etiquetas = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
        var cotas = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();
        var textos = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(TextNote)).Cast<TextNote>().ToList();

        var cajas = new List<Caja>();
        return JsonOut.Escribir(w =>
        {
            foreach (var e in etiquetas)
                if (CajaDe(Id(e), "tag", e.get_BoundingBox(vista)) is Caja caja) cajas.Add(caja);
            foreach (var d in cotas)
                if (CajaDe(Id(d), "dimension", d.get_BoundingBox(vista)) is Caja caja) cajas.Add(caja);
            foreach (var t in textos)
                if (CajaDe(Id(t), "text", t.get_BoundingBox(vista)) is Caja caja) cajas.Add(caja);
            ColisionesServicio.Serializar(ToLongId(vista.Id), cajas, solapes, limite, w);
        });
    }

    private static string Eje(XYZ d)
    {
        // The threshold compares the absolute components. For a unit vector, 0.98 means within
        // about 11.5 degrees of an axis: (0.99, 0.14, 0) gives "x", and (0.7, 0.7, 0) gives
        // "inclined".
        double x = Math.Abs(d.X), y = Math.Abs(d.Y), z = Math.Abs(d.Z);
        if (x > 0.98) return "x";
        if (y > 0.98) return "y";
        if (z > 0.98) return "z";
        return "inclined";
    }

    // ---------------------------------------------------------------
    // 16) Armaduras (Rebar) en bloque — lectura y presentación por vista
    // ---------------------------------------------------------------
    private static string ArmadurasEnAnfitriones(Document doc, JsonElement a)
    {
        // The call only reads the model, so no transaction is opened. The host count is limited
        // like the other batch tools.
        var ids = Args.ListaDeLargos(a, "host_ids");
        if (ids.Count == 0) throw new InvalidOperationException("Falta host_ids.");
        if (ids.Count > MaximoPorLlamada) throw new InvalidOperationException($"Máximo {MaximoPorLlamada} anfitriones por llamada.");
        return JsonOut.Escribir(w => ArmadurasServicio.SerializarArmadurasDeAnfitriones(doc, ids, w));
    }

    private static string PresentacionArmadura(Document doc, UIDocument uidoc, JsonElement a)
    {
        var vista = VistaDe(doc, uidoc, a, "view_id");
        var ids = IdsDe(doc, a);
        var modoTxt = Args.Texto(a, "mode")?.ToLowerInvariant();
        // The mode text is lower-cased before matching. Any unknown value becomes null, the same
        // as giving no mode.
        var modo = modoTxt switch
        {
            "all" => (RebarPresentationMode?)RebarPresentationMode.All,
            "first_last" => RebarPresentationMode.FirstLast,
            "middle" => RebarPresentationMode.Middle,
            "select" => RebarPresentationMode.Select,
            _ => null,
        };
        var sinOcultar = Booleano(a, "unobscured");
        // At least one of the two settings must be given; otherwise the call would do nothing.
        if (modo == null && sinOcultar == null) throw new InvalidOperationException("Indique mode o unobscured.");

        var hechos = new List<long>();
        var errores = new List<string>();
        var avisos = EnTransaccionConAvisos(doc, "presentación de armaduras", () =>
        {
            foreach (var id in ids)
            {
                UnoDelLote(doc, $"armadura {ToLongId(id)}", errores, () =>
                {
                    if (doc.GetElement(id) is not Rebar rebar) throw new InvalidOperationException("no es una armadura");
                    // The mode is applied only where `CanApplyPresentationMode` allows it for this
                    // view. The unobscured flag is set in any case, and the id is still counted as
                    // done.
                    if (modo != null && rebar.CanApplyPresentationMode(vista)) rebar.SetPresentationMode(vista, modo.Value);
                    if (sinOcultar != null) rebar.SetUnobscuredInView(vista, sinOcultar.Value);
                    hechos.Add(ToLongId(id));
                });
            }
        });

        return Respuesta("ids", hechos, errores, avisos, null);
    }

    // ---------------------------------------------------------------
    // Despacho de las herramientas de escritura
    // ---------------------------------------------------------------
    private string? EjecutarEscritura(string nombre, UIDocument uidoc, Document doc, JsonElement a) => nombre switch
    {
        "revit_create_level" => CrearNivel(doc, a),
        "revit_create_grid" => CrearEjes(doc, a),
        "revit_create_floor" => CrearSuelo(doc, a),
        "revit_place_family" => ColocarFamilia(doc, a),
        "revit_create_room" => CrearHabitacion(doc, a),
        "revit_create_view" => CrearVista(doc, a),
        "revit_create_sheet" => CrearLamina(doc, a),
        "revit_move_elements" => Transformar(doc, a, false),
        "revit_copy_elements" => Transformar(doc, a, true),
        "revit_rotate_elements" => Girar(doc, a),
        "revit_delete_elements" => Eliminar(doc, a),
        "revit_set_parameters" => CambiarParametros(doc, a),
        "revit_element_geometry" => Geometria(doc, a),
        _ => null,
    };

    private static void EnTransaccion(Document doc, string nombre, Action trabajo)
    {
        using var t = new Transaction(doc, "Evvilin IA: " + nombre);
        // Warnings are silenced before `Start`, so no Revit dialog interrupts the work while it
        // runs.
        SilenciarAvisos(t, new AvisosSilenciados());
        t.Start();
        try
        {
            trabajo();
            t.Commit();
        }
        catch
        {
            // The rollback happens only while the transaction is still started, for example when
            // `trabajo` throws. The exception is then rethrown so the caller sees the original
            // failure.
            if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
            throw;
        }
    }

    private static double[] PuntoXY(JsonElement a, string campo)
    {
        // The key must exist on an object. The second overload then checks the shape and the types
        // of the values.
        if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(campo, out var v))
            throw new InvalidOperationException($"Falta \"{campo}\" como [x, y] en metros.");
        return PuntoXY(v, campo, 0);
    }

    private static double[] PuntoXY(JsonElement v, string campo, int numero)
    {
        // `numero` is the item's 1-based position in a list, added to messages so the failing item
        // can be found. 0 means a single point with no position suffix.
        string donde = numero > 0 ? $" (elemento {numero})" : string.Empty;
        // Only the first two values are read, so [1, 2, 3] is accepted as x = 1, y = 2.
        if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() < 2)
            throw new InvalidOperationException($"\"{campo}\" debe ser [x, y] en metros{donde}.");
        var punto = new double[2];
        for (int i = 0; i < 2; i++)
        {
            if (v[i].ValueKind != JsonValueKind.Number)
                throw new InvalidOperationException($"Las coordenadas de \"{campo}\" deben ser números{donde}.");
            punto[i] = v[i].GetDouble();
        }
        return punto;
    }

    /// <summary>
    /// A value of the wrong kind, such as the string "3", falls back to the default just like a
    /// missing key.
    /// </summary>
    private static double Numero(JsonElement a, string campo, double predeterminado) =>
        a.ValueKind == JsonValueKind.Object && a.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble()
            : predeterminado;

    private static Level NivelPorTexto(Document doc, string? texto)
    {
        // The levels are sorted by elevation, so `niveles[0]` is the lowest level.
        var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
        if (niveles.Count == 0) throw new InvalidOperationException("El proyecto no tiene niveles.");
        // With no level given, the active view's level is used. When that view has none, the
        // lowest level is used.
        if (string.IsNullOrWhiteSpace(texto))
            return doc.ActiveView?.GenLevel ?? niveles[0];

        // A name match is tried before the id. A level literally named "3" wins over the level
        // whose id is 3.
        var nivel = niveles.FirstOrDefault(l => string.Equals(l.Name, texto, StringComparison.OrdinalIgnoreCase));
        nivel ??= long.TryParse(texto, out var id) ? niveles.FirstOrDefault(l => Id(l) == id) : null;
        if (nivel == null)
            throw new InvalidOperationException($"No existe el nivel \"{texto}\". Disponibles: " +
                                                string.Join(", ", niveles.Select(l => l.Name)));
        return nivel;
    }

    /// <summary>
    /// Validation is done up front: an empty list, a list over `maximo`, or any id missing from the
    /// document throws before callers open a transaction.
    /// </summary>
    private static List<ElementId> IdsDe(Document doc, JsonElement a, int maximo = MaximoPorLlamada)
    {
        var largos = Args.ListaDeLargos(a, "ids");
        if (largos.Count == 0) throw new InvalidOperationException("Falta la lista ids.");
        if (largos.Count > maximo) throw new InvalidOperationException($"Máximo {maximo} elementos por llamada.");
        var ids = new List<ElementId>();
        foreach (var largo in largos)
        {
            var id = ElementIdConverter.ToElementId(largo);
            if (doc.GetElement(id) == null) throw new InvalidOperationException($"No existe el elemento con id {largo}.");
            ids.Add(id);
        }
        return ids;
    }

    private static string RespuestaIds(string campo, IEnumerable<long> ids, Action<Utf8JsonWriter>? extra = null)
    {
        // The ids are gathered into a list once, so `count` and the written array always agree,
        // even for a lazy sequence.
        var lista = ids.ToList();
        return JsonOut.Escribir(w =>
        {
            w.WriteStartObject();
            w.WriteBoolean("ok", true);
            w.WriteNumber("count", lista.Count);
            w.WriteStartArray(campo);
            foreach (var id in lista) w.WriteNumberValue(id);
            w.WriteEndArray();
            // Extra fields are written inside the same object, after the id array.
            extra?.Invoke(w);
            w.WriteEndObject();
        });
    }

    private static string NombreUnico(Func<string, bool> existe, string baseNombre)
    {
        // Candidates are tried in order: the base name, then "Name (2)" up to "Name (999)", then
        // the base with six random hex characters. `existe` is called for every candidate.
        if (!existe(baseNombre)) return baseNombre;
        for (int i = 2; i < 1000; i++)
        {
            var candidato = $"{baseNombre} ({i})";
            if (!existe(candidato)) return candidato;
        }
        return baseNombre + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
    }

    // ---------------------------------------------------------------
    // 1) Niveles, ejes y suelos
    // ---------------------------------------------------------------
    private static string CrearNivel(Document doc, JsonElement a)
    {
        // NaN is the default so that a missing or non-numeric `elevation_m` can be told apart from
        // a real elevation of 0.
        double elev = Numero(a, "elevation_m", double.NaN);
        if (double.IsNaN(elev)) throw new InvalidOperationException("Falta elevation_m.");
        var nombre = Args.Texto(a, "name");
        long id = 0;
        string final = string.Empty;

        EnTransaccion(doc, "crear nivel", () =>
        {
            // The metres are converted with `PiesPorMetro` because `Level.Create` takes internal
            // units.
            var nivel = Level.Create(doc, elev * PiesPorMetro);
            if (!string.IsNullOrWhiteSpace(nombre))
            {
                // The uniqueness check runs inside the transaction. The new level is already in
                // the collector, but under its default name, so it does not clash with `nombre`.
                final = NombreUnico(n => new FilteredElementCollector(doc).OfClass(typeof(Level)).Any(l => l.Name == n), nombre);
                nivel.Name = final;
            }
            else
            {
                // With no name requested, the name Revit gave the level is reported back.
                final = nivel.Name;
            }
            id = Id(nivel);
        });

        return RespuestaIds("ids", new[] { id }, w => w.WriteString("name", final));
    }

    private static string CrearEjes(Document doc, JsonElement a)
    {
        // The list must be present, must be an array and must not be empty.
        if (!(a.TryGetProperty("grids", out var lista) && lista.ValueKind == JsonValueKind.Array) || lista.GetArrayLength() == 0)
            throw new InvalidOperationException("Falta la lista grids.");
        if (lista.GetArrayLength() > MaximoPorLlamada)
            throw new InvalidOperationException($"Máximo {MaximoPorLlamada} ejes por llamada.");

        var datos = new List<(Line Linea, string? Nombre)>();
        int numero = 0;
        // All lines are built and checked before the transaction, so an invalid item rejects the
        // whole call and no grid is created.
        foreach (var eje in lista.EnumerateArray())
        {
            numero++;
            var inicio = PuntoXY(eje.GetProperty("start"), "start", numero);
            var fin = PuntoXY(eje.GetProperty("end"), "end", numero);
            var p0 = new XYZ(inicio[0] * PiesPorMetro, inicio[1] * PiesPorMetro, 0);
            var p1 = new XYZ(fin[0] * PiesPorMetro, fin[1] * PiesPorMetro, 0);
            // 0.01 ft is about 3 mm, below which the two ends are treated as the same point.
            if (p0.DistanceTo(p1) < 0.01) throw new InvalidOperationException($"El eje {numero} es demasiado corto.");
            datos.Add((Line.CreateBound(p0, p1), Args.Texto(eje, "name")));
        }

        var ids = new List<long>();
        EnTransaccion(doc, $"crear {datos.Count} eje(s)", () =>
        {
            foreach (var (linea, nombre) in datos)
            {
                var grid = Grid.Create(doc, linea);
                if (!string.IsNullOrWhiteSpace(nombre))
                    grid.Name = NombreUnico(n => new FilteredElementCollector(doc).OfClass(typeof(Grid)).Any(x => x.Name == n), nombre);
                ids.Add(Id(grid));
            }
        });

        return RespuestaIds("ids", ids);
    }

    private static string CrearSuelo(Document doc, JsonElement a)
    {
        // Fewer than three points cannot enclose an area.
        if (!(a.TryGetProperty("boundary", out var contorno) && contorno.ValueKind == JsonValueKind.Array) || contorno.GetArrayLength() < 3)
            throw new InvalidOperationException("boundary necesita al menos 3 puntos [x, y].");

        var nivel = NivelPorTexto(doc, Args.Texto(a, "level"));
        // Types are sorted by name, so with no `floor_type` the alphabetically first type is used.
        var tipos = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().OrderBy(t => t.Name).ToList();
        if (tipos.Count == 0) throw new InvalidOperationException("El proyecto no tiene tipos de suelo.");

        var textoTipo = Args.Texto(a, "floor_type");
        FloorType? tipo;
        if (!string.IsNullOrWhiteSpace(textoTipo))
        {
            // An exact name ignoring case is tried first, then the first type whose name contains
            // the text.
            tipo = tipos.FirstOrDefault(t => string.Equals(t.Name, textoTipo, StringComparison.OrdinalIgnoreCase));
            tipo ??= tipos.FirstOrDefault(t => t.Name.IndexOf(textoTipo, StringComparison.OrdinalIgnoreCase) >= 0);
            if (tipo == null)
                throw new InvalidOperationException($"No existe el tipo de suelo \"{textoTipo}\". Disponibles: " +
                                                    string.Join(", ", tipos.Take(30).Select(t => t.Name)));
        }
        else
        {
            tipo = tipos[0];
        }

        var puntos = new List<XYZ>();
        int numero = 0;
        foreach (var p in contorno.EnumerateArray())
        {
            numero++;
            var xy = PuntoXY(p, "boundary", numero);
            // Every point is placed at the level's elevation, so the outline lies flat on that
            // level.
            puntos.Add(new XYZ(xy[0] * PiesPorMetro, xy[1] * PiesPorMetro, nivel.Elevation));
        }
        // A closing point that repeats the first one is dropped. For example, a square given as 5
        // points with the first repeated becomes 4 points and 4 sides.
        if (puntos.Count > 1 && puntos[0].DistanceTo(puntos[puntos.Count - 1]) < 0.01)
            puntos.RemoveAt(puntos.Count - 1);

        var lados = new List<Curve>();
        for (int i = 0; i < puntos.Count; i++)
        {
            var p0 = puntos[i];
            // The modulo joins the last point back to the first, which closes the loop.
            var p1 = puntos[(i + 1) % puntos.Count];
            // Sides shorter than 0.01 ft are rejected here because `Line.CreateBound` cannot make
            // a line that short.
            if (p0.DistanceTo(p1) < 0.01)
                throw new InvalidOperationException("Hay dos puntos consecutivos casi iguales en el contorno.");
            lados.Add(Line.CreateBound(p0, p1));
        }

        long id = 0;
        EnTransaccion(doc, "crear suelo", () =>
        {
            // The single outer loop becomes the floor's sketch, with no openings.
            var suelo = Floor.Create(doc, new List<CurveLoop> { CurveLoop.Create(lados) }, tipo.Id, nivel.Id);
            id = Id(suelo);
        });

        return RespuestaIds("ids", new[] { id }, w =>
        {
            w.WriteString("level", nivel.Name);
            w.WriteString("floor_type", tipo.Name);
        });
    }
}
