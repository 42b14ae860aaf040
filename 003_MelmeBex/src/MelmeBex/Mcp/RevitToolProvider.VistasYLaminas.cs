/*
 * Implements model-editing tools. Each one takes the open Revit document and a JSON argument
 * object, and returns JSON text. Every tool first resolves and checks its ids and options, then
 * makes all of its model changes inside a single EnTransaccionConAvisos call. The warnings from
 * that call go into the answer built by Respuesta. The batch tools (moving viewports, creating
 * dimensions, creating tags) catch each item's exception, record it in an error list and continue,
 * so one bad item does not stop the others. Dimension creation turns each JSON reference into a
 * Revit Reference through ReferenciaPara, which falls back to CaraExtrema to find the outermost
 * face of any element with geometry.
 */
namespace MelmeBex.Mcp
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;
    using Autodesk.Revit.DB.Mechanical;
    using Autodesk.Revit.UI;

    public sealed partial class RevitToolProvider : IToolProvider
    {
    /// <summary>
    /// Cambia la región de recorte de una vista: la caja (min y max, en pies), si está
    /// activa, si se ve y el recorte de anotaciones. Lo que no se indique no se toca,
    /// salvo que la región se deja siempre visible. Dar el punto mínimo o el máximo
    /// obliga a dar los dos.
    /// </summary>
    private static string Recorte(Document doc, JsonElement a)
    {
        // A missing view_id or an id that is not a View throws before any transaction is opened,
        // so bad input changes nothing in the model.
        long id = Args.Largo(a, "view_id") ?? throw new InvalidOperationException("Falta view_id.");
        View v = ElementoPorId(doc, id) as View ?? throw new InvalidOperationException("El id no es una vista.");

        double[] min = PuntoOpcional(a, "min");
        double[] max = PuntoOpcional(a, "max");
        bool? activa = Booleano(a, "active");
        bool? visible = Booleano(a, "visible");
        bool? anotacion = Booleano(a, "annotation_crop");
        // Giving only one of min and max is rejected. Giving neither leaves the current box
        // untouched; giving both replaces the whole box.
        if ((min == null) != (max == null))
            throw new InvalidOperationException("Indique min y max juntos.");

        List<string> avisos = EnTransaccionConAvisos(doc, "región de recorte", () =>
        {
            // The crop box is made visible first, and an explicit visible argument is applied
            // after that. So with visible false the box ends hidden, and without it the box ends
            // shown.
            if (!v.CropBoxVisible)
                v.CropBoxVisible = true;
            if (activa.HasValue)
                v.CropBoxActive = activa.Value;
            if (visible.HasValue)
                v.CropBoxVisible = visible.Value;
            if (anotacion.HasValue)
                v.AnnotationCropActive = anotacion.Value;
            // Each point needs three coordinates in feet, because indexes 0 to 2 are read. For
            // example, min [0,0,0] and max [20,15,10] give a box 20 feet long in X and 15 in Y.
            if (min != null && max != null)
                v.CropBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(min[0], min[1], min[2]),
                    Max = new XYZ(max[0], max[1], max[2]),
                };
        });
        // Only the view id is reported. The error list is always a new empty list, because
        // failures here throw instead of being collected.
        return Respuesta("ids", new[] { id }, new List<string>(), avisos);
    }

    /// <summary>Traduce una palabra a una de las disciplinas de Revit.</summary>
    private static ViewDiscipline Disciplina(string texto) => texto.Trim().ToLowerInvariant() switch
    {
        "architectural" or "arquitectura" or "arquitectónica" => ViewDiscipline.Architectural,
        "structural" or "estructura" or "estructural" => ViewDiscipline.Structural,
        "mechanical" or "mecánica" or "mecanica" => ViewDiscipline.Mechanical,
        "electrical" or "electricidad" or "eléctrica" or "electrica" => ViewDiscipline.Electrical,
        "plumbing" or "fontanería" or "fontaneria" or "sanitarias" => ViewDiscipline.Plumbing,
        "coordination" or "coordinación" or "coordinacion" => ViewDiscipline.Coordination,
        _ => throw new InvalidOperationException("Disciplina desconocida: " + texto),
    };

    /// <summary>
    /// Lee o cambia las propiedades de una vista: plantilla aplicada, escala, nivel
    /// de detalle y disciplina. Lo que no se indique no se toca. Para inspeccionar,
    /// no se indica nada.
    /// </summary>
    private static string PropiedadesDeVista(Document doc, JsonElement a)
    {
        // Same view lookup as in Recorte: a missing id or a non-View element throws before the
        // transaction.
        long id = Args.Largo(a, "view_id") ?? throw new InvalidOperationException("Falta view_id.");
        View v = ElementoPorId(doc, id) as View ?? throw new InvalidOperationException("El id no es una vista.");
        // The scale arrives as a long and is narrowed to int. When it is absent, the view's scale
        // is not touched.
        int? escala = (int?)Args.Largo(a, "scale");
        string detalle = Args.Texto(a, "detail_level");
        // "template" ausente no nombra ninguna, y la palabra "none" tampoco: dejar de
        // aplicar una plantilla es una orden, no un silencio.
        string plantilla = Args.Texto(a, "template");
        string disciplina = Args.Texto(a, "discipline");

        // La plantilla se busca ANTES de la transacción: buscar dentro escondería el
        // error de no encontrarla entre los avisos, y la orden parecería hecha.
        View nuevaPlantilla = null;
        // A search is needed only for a non-blank value other than none. For none, nuevaPlantilla
        // stays null, and inside the transaction that clears the template.
        if (!string.IsNullOrWhiteSpace(plantilla) && !string.Equals(plantilla, "none", StringComparison.OrdinalIgnoreCase))
        {
            List<View> plantillas = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(x => x.IsTemplate)
                .ToList();
            long pid;
            // A numeric value is tried first as a template element id, then the same text is tried
            // as a case-insensitive name. A template whose name is all digits is therefore still
            // found when no id matches.
            View t = long.TryParse(plantilla, out pid)
                ? plantillas.FirstOrDefault(x => Id(x) == pid)
                : null;
            if (t == null)
                t = plantillas.FirstOrDefault(x => string.Equals(x.Name, plantilla, StringComparison.OrdinalIgnoreCase));
            // The error message lists at most forty template names, so it stays short even in
            // large projects.
            if (t == null)
                throw new InvalidOperationException("No existe la plantilla \"" + plantilla + "\". Disponibles: "
                    + string.Join(", ", plantillas.Take(40).Select(x => x.Name)));
            nuevaPlantilla = t;
        }

        // Every change below is guarded by its own argument. With no arguments at all, the
        // transaction changes nothing and the call only reports the view name.
        List<string> avisos = EnTransaccionConAvisos(doc, "propiedades de vista", () =>
        {
            // En Revit, «ninguna plantilla» no es un valor aparte: es la plantilla
            // vacía (InvalidElementId), y por eso allí aparece la opción «<Ninguno>».
            if (plantilla != null)
                v.ViewTemplateId = nuevaPlantilla?.Id ?? ElementId.InvalidElementId;
            // Scale, detail level and discipline are each set only when given, and in this order,
            // after the template.
            if (escala.HasValue)
                v.Scale = escala.Value;
            // The detail word is compared in lower case. Anything other than coarse or medium,
            // including unrecognised words, sets Fine.
            if (!string.IsNullOrWhiteSpace(detalle))
                v.DetailLevel = detalle.ToLowerInvariant() switch
                {
                    "coarse" => ViewDetailLevel.Coarse,
                    "medium" => ViewDetailLevel.Medium,
                    _ => ViewDetailLevel.Fine,
                };
            // Disciplina accepts English or Spanish words and throws on any other word.
            if (!string.IsNullOrWhiteSpace(disciplina))
                v.Discipline = Disciplina(disciplina);
        });
        // The name is read after the transaction returns, so it reflects the view as the
        // transaction left it.
        return Respuesta("ids", new[] { id }, new List<string>(), avisos, w => w.WriteString("name", v.Name));
    }

    /// <summary>
    /// Duplica una vista. Si se pide un nombre, la copia queda ya con él; si ese nombre
    /// ya existe, no falla: se queda con otro que no choca.
    /// </summary>
    private static string DuplicarVista(Document doc, JsonElement a)
    {
        long id = Args.Largo(a, "view_id") ?? throw new InvalidOperationException("Falta view_id.");
        View v = ElementoPorId(doc, id) as View ?? throw new InvalidOperationException("El id no es una vista.");
        // The mode defaults to a plain duplicate. with_detailing and dependent map to their Revit
        // options, and any other word also gives a plain duplicate.
        ViewDuplicateOption modo = (Args.Texto(a, "mode") ?? "duplicate").ToLowerInvariant() switch
        {
            "with_detailing" => ViewDuplicateOption.WithDetailing,
            "dependent" => ViewDuplicateOption.AsDependent,
            _ => ViewDuplicateOption.Duplicate,
        };
        // The check runs before the transaction, so a mode this view does not allow fails without
        // opening one.
        if (!v.CanViewBeDuplicated(modo))
            throw new InvalidOperationException("Esta vista no se puede duplicar de esa forma.");

        string nombre = Args.Texto(a, "name");
        // nuevo and final are filled inside the transaction delegate and read after it returns.
        // The answer therefore carries the copy's id and the name it actually ended with.
        long nuevo = 0L;
        string final = string.Empty;
        List<string> avisos = EnTransaccionConAvisos(doc, "duplicar vista", () =>
        {
            ElementId copiaId = v.Duplicate(modo);
            View copia = doc.GetElement(copiaId) as View ?? throw new InvalidOperationException("Revit no duplicó la vista.");
            if (!string.IsNullOrWhiteSpace(nombre))
                copia.Name = NombreUnico(n => new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Any(x => x.Name == n), nombre);
            nuevo = Id(copia);
            final = copia.Name;
        });
        return Respuesta("ids", new[] { nuevo }, new List<string>(), avisos, w => w.WriteString("name", final));
    }

    /// <summary>
    /// Oculta o vuelve a mostrar elementos en una vista. HideElements deja en la vista
    /// una ocultación por elemento, que es lo que Revit llama "Ocultar en la
    /// vista > Elementos"; UnhideElements la quita.
    /// </summary>
    private static string OcultarEnVista(Document doc, UIDocument uidoc, JsonElement a)
    {
        // VistaDe resolves the view from view_id, with uidoc also passed in.
        View v = VistaDe(doc, uidoc, a, "view_id");
        // The ids are read with MaximoPorLlamada as their limit, the same batch bound used by the
        // other list tools.
        List<ElementId> ids = IdsDe(doc, a, MaximoPorLlamada);
        // hide defaults to true, so a call without it hides the elements.
        bool ocultar = Booleano(a, "hide") ?? true;

        // Solo los que se pueden ocultar en esta vista: uno que no se pueda no debe
        // dejar sin ocultar al resto del lote.
        List<ElementId> validos = ocultar
            ? ids.Where(i => doc.GetElement(i).CanBeHidden(v)).ToList()
            : ids;
        // When unhiding, the list is used unfiltered. So this throws only if the id list is empty,
        // or if every element was dropped by the CanBeHidden filter.
        if (validos.Count == 0)
            throw new InvalidOperationException("Ninguno de esos elementos se puede ocultar en esta vista.");

        // One transaction either hides or unhides the whole filtered batch, and its name tells
        // which.
        List<string> avisos = EnTransaccionConAvisos(doc, ocultar ? "ocultar en vista" : "mostrar en vista", () =>
        {
            if (ocultar)
                v.HideElements(validos);
            else
                v.UnhideElements(validos);
        });
        // Only the ids actually acted on are returned. Elements removed by the CanBeHidden filter
        // are neither listed nor reported as errors.
        return Respuesta("ids", validos.Select(ToLongId), new List<string>(), avisos);
    }

    /// <summary>
    /// Informe de una lámina para poder decidir sin abrir Revit: los cajetines que tiene,
    /// las vistas que ya lleva con sus puntos en la lámina y las tablas.
    /// </summary>
    private static string InfoDeLamina(Document doc, JsonElement a)
    {
        // Only a ViewSheet is accepted; any other element id throws before anything is collected.
        long id = Args.Largo(a, "sheet_id") ?? throw new InvalidOperationException("Falta sheet_id.");
        ViewSheet s = ElementoPorId(doc, id) as ViewSheet ?? throw new InvalidOperationException("El id no es una lámina.");

        // Passing the sheet id to the collector limits it to elements owned by that sheet view, so
        // title blocks on other sheets are excluded.
        IList<Element> cajetines = new FilteredElementCollector(doc, s.Id)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsNotElementType()
            .ToElements();
        // GetAllViewports gives ids; any id whose element is not a Viewport is dropped by OfType.
        List<Viewport> ventanas = s.GetAllViewports()
            .Select(vpid => doc.GetElement(vpid))
            .OfType<Viewport>()
            .ToList();
        // Schedule instances are also collected per sheet, so each appears only under the sheet it
        // sits on.
        List<ScheduleSheetInstance> tablas = new FilteredElementCollector(doc, s.Id)
            .OfClass(typeof(ScheduleSheetInstance))
            .Cast<ScheduleSheetInstance>()
            .ToList();

        return JsonOut.Escribir(w =>
        {
            // The object has ok, the sheet id, number and name, followed by three arrays. Each
            // array is written even when it is empty.
            w.WriteNumber("ok", 1);
            w.WriteNumber("sheet_id", Id(s));
            w.WriteString("number", s.SheetNumber);
            w.WriteString("name", s.Name);

            w.WritePropertyName("title_blocks");
            w.WriteStartArray();
            foreach (Element tb in cajetines)
            {
                w.WriteStartObject();
                w.WriteNumber("id", Id(tb));
                // Family and type names come from the title block's type element, so the
                // instance's own parameters are not consulted.
                ElementType tipo = doc.GetElement(tb.GetTypeId()) as ElementType;
                Parametros.Escribe(w, "family", Parametros.Ref.TipoDeFamilia, tipo);
                Parametros.Escribe(w, "type", Parametros.Ref.Tipo, tipo);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WritePropertyName("viewports");
            w.WriteStartArray();
            foreach (Viewport vp in ventanas)
            {
                // If the view cannot be resolved, vista is null and view_name is written as null
                // while the viewport is still listed.
                View vista = doc.GetElement(vp.ViewId) as View;
                w.WriteStartObject();
                w.WriteNumber("id", Id(vp));
                w.WriteNumber("view_id", vp.ViewId.Value);
                w.WriteString("view_name", vista?.Name);
                // The box center is written as an [x, y, z] array in feet. This is the same form
                // ColocarEnLamina and MoverVentanas accept as center, so a report can be fed back
                // to move a viewport.
                XYZ c = vp.GetBoxCenter();
                w.WritePropertyName("center"); w.WriteStartArray();
                w.WriteNumberValue(c.X); w.WriteNumberValue(c.Y); w.WriteNumberValue(c.Z);
                w.WriteEndArray();
                // The viewport's own element type is reported, which is separate from the view's
                // type.
                Parametros.Escribe(w, "type", Parametros.Ref.TipoDeElemento, vp);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WritePropertyName("schedules");
            w.WriteStartArray();
            foreach (ScheduleSheetInstance t in tablas)
            {
                w.WriteStartObject();
                w.WriteNumber("id", Id(t));
                w.WriteNumber("schedule_id", t.ScheduleId.Value);
                // A schedule instance reports its insertion Point in place of a box center.
                XYZ c = t.Point;
                w.WritePropertyName("point"); w.WriteStartArray();
                w.WriteNumberValue(c.X); w.WriteNumberValue(c.Y); w.WriteNumberValue(c.Z);
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();
        });
    }

    /// <summary>
    /// Coloca una vista en una lámina. Si ya estaba colocada allí, la desplaza
    /// con SetBoxCenter, sin borrarla, y conserva así las anotaciones.
    /// </summary>
    private static string ColocarEnLamina(Document doc, JsonElement a)
    {
        // Both ids are required, and each must resolve to the right kind of element before the
        // transaction starts.
        long sheetId = Args.Largo(a, "sheet_id") ?? throw new InvalidOperationException("Falta sheet_id.");
        long viewId = Args.Largo(a, "view_id") ?? throw new InvalidOperationException("Falta view_id.");
        ViewSheet s = ElementoPorId(doc, sheetId) as ViewSheet ?? throw new InvalidOperationException("sheet_id no es una lámina.");
        View v = ElementoPorId(doc, viewId) as View ?? throw new InvalidOperationException("view_id no es una vista.");
        // center is optional when placing a new viewport, but required when the view is already on
        // this sheet.
        double[] centro = PuntoOpcional(a, "center");
        long idVentana = 0L;

        List<string> avisos = EnTransaccionConAvisos(doc, "colocar vista en lámina", () =>
        {
            // Si esa vista ya estaba colocada en esta lámina, moverla con
            // Viewport.SetBoxCenter. No se borra la ventana y se coloca otra porque eso
            // descoloca lo del plano: borra también los puntos de las cotas y etiquetas
            // de la vista, que se han puesto pensando en esa posición, y las revisiones
            // de las nubes, que son elementos de la lámina.
            foreach (ElementId viejoId in s.GetAllViewports())
            {
                Viewport viejo = doc.GetElement(viejoId) as Viewport;
                // Only a viewport showing this exact view id counts; other viewports on the sheet
                // are skipped.
                if (viejo == null || viejo.ViewId.Value != viewId)
                    continue;
                if (centro == null)
                    throw new InvalidOperationException("La vista ya está en la lámina; indique center para desplazarla.");
                // The existing viewport is moved in place, so it keeps its id.
                viejo.SetBoxCenter(new XYZ(centro[0], centro[1], centro[2]));
                idVentana = Id(viejo);
                // return leaves only the delegate and skips the creation below. idVentana then
                // holds the id of the existing viewport.
                return;
            }
            // A new viewport is created at the sheet origin and then moved if center was given.
            // Without center it stays at (0, 0, 0).
            Viewport vp = Viewport.Create(doc, s.Id, v.Id, new XYZ(0, 0, 0))
                ?? throw new InvalidOperationException("Revit no colocó la vista en la lámina.");
            if (centro != null)
                vp.SetBoxCenter(new XYZ(centro[0], centro[1], centro[2]));
            idVentana = Id(vp);
        });
        // The single id returned is the viewport's, not the view's.
        return Respuesta("ids", new[] { idVentana }, new List<string>(), avisos);
    }

    /// <summary>
    /// Desplaza varias ventanas de vista de láminas en una sola operación. Los centros
    /// van en pies (z vale 0 si no se da) y se toman tal cual, sin descontar el
    /// desplazamiento de la lámina.
    /// </summary>
    private static string MoverVentanas(Document doc, JsonElement a)
    {
        // The list of items is read with MaximoPorLlamada as its limit; every move happens in one
        // transaction.
        List<JsonElement> lista = ListaObligatoria(a, "items", MaximoPorLlamada);
        List<long> hechos = new List<long>();
        List<string> errores = new List<string>();

        List<string> avisos = EnTransaccionConAvisos(doc, "mover vistas en lámina", () =>
        {
            foreach (JsonElement it in lista)
            {
                try
                {
                    long? vid = Args.Largo(it, "viewport_id");
                    double[] c = PuntoOpcional(it, "center");
                    // At least x and y are required. A two-value center such as [1.2, 0.8] is
                    // placed at z 0.
                    if (vid == null || c == null || c.Length < 2)
                        throw new InvalidOperationException("faltan viewport_id o center");
                    // The id must belong to a Viewport; a view id is rejected here.
                    Viewport vp = ElementoPorId(doc, (long)vid) as Viewport
                        ?? throw new InvalidOperationException("el id no es una ventana de vista de una lámina");
                    vp.SetBoxCenter(new XYZ(c[0], c[1], c.Length >= 3 ? c[2] : 0.0));
                    hechos.Add((long)vid);
                }
                catch (Exception e)
                {
                    // Each error line is keyed by viewport_id read as text, or ? when Args.Texto
                    // gives nothing. hechos and errores together account for every item.
                    errores.Add((Args.Texto(it, "viewport_id") ?? "?") + ": " + e.Message);
                }
            }
        });
        return Respuesta("ids", hechos, errores, avisos);
    }

    /// <summary>
    /// Resuelve el tipo de cota lineal: por Id, por nombre exacto o por una subcadena.
    /// Null si no se pidió ninguno y debe mandar el que esté activo en el proyecto.
    /// </summary>
    private static DimensionType TipoDeCota(Document doc, string texto)
    {
        // A blank or absent name returns null, and the caller then uses the project's active type.
        if (string.IsNullOrWhiteSpace(texto))
            return null;
        // Only linear styles are candidates, so an angular or radial type name is never matched.
        List<DimensionType> tipos = new FilteredElementCollector(doc)
            .OfClass(typeof(DimensionType))
            .Cast<DimensionType>()
            .Where(t => t.StyleType == DimensionStyleType.Linear)
            .ToList();
        long id;
        // Three passes run in order: numeric id, whole name ignoring case, then the first name
        // that contains the text. For example, "Diagonal" picks the first linear type whose name
        // contains it when no type is named exactly that.
        DimensionType tipo = long.TryParse(texto, out id) ? tipos.FirstOrDefault(t => Id(t) == id) : null;
        if (tipo == null)
            tipo = tipos.FirstOrDefault(t => string.Equals(t.Name, texto, StringComparison.OrdinalIgnoreCase));
        if (tipo == null)
            tipo = tipos.FirstOrDefault(t => t.Name.IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0);
        // Failing all three passes throws and lists up to forty linear type names.
        if (tipo == null)
            throw new InvalidOperationException("No existe el tipo de cota lineal \"" + texto + "\". Disponibles: "
                + string.Join(", ", tipos.Take(40).Select(t => t.Name)));
        return tipo;
    }

    /// <summary>Interpreta una referencia del JSON según el tipo del elemento.</summary>
    private static Reference ReferenciaPara(Document doc, View vista, JsonElement r, int numero)
    {
        // numero is the zero-based position in refs and is used only in messages.
        long id = Args.Largo(r, "id") ?? throw new InvalidOperationException("la referencia " + numero + " no tiene id");
        Element e = ElementoPorId(doc, id);
        // ref is trimmed and lower-cased. When absent it becomes empty, which for a line means the
        // whole curve.
        string clave = (Args.Texto(r, "ref") ?? string.Empty).Trim().ToLowerInvariant();

        // Grids, levels and reference planes ignore ref and always give their single datum
        // reference.
        if (e is Grid g)
            return new Reference(g);
        if (e is Level l)
            return new Reference(l);
        if (e is ReferencePlane rp)
            return rp.GetReference();
        // Lines take this branch only with start, end or no ref. A face key such as max_x on a
        // line falls through to CaraExtrema.
        if (e is CurveElement ce && (clave == "start" || clave == "end" || clave == ""))
        {
            // Sin extremo, la curva entera.
            Curve geom = ce.GeometryCurve;
            // The whole-curve case uses the curve's own reference, or a reference to the element
            // when the curve has none.
            if (clave == "")
                return geom.Reference ?? new Reference(ce);
            // Index 0 is the start point and 1 is the end point.
            Reference extremo = geom.GetEndPointReference(clave == "start" ? 0 : 1);
            if (extremo == null)
                throw new InvalidOperationException("la línea " + id + " no tiene referencia en su extremo");
            return extremo;
        }

        // A family instance with an unknown or empty key skips this block and reaches the face
        // keys below, so min_x and the like also work on families.
        if (e is FamilyInstance fi)
        {
            FamilyInstanceReferenceType? t = clave switch
            {
                "left" => FamilyInstanceReferenceType.Left,
                "right" => FamilyInstanceReferenceType.Right,
                "front" => FamilyInstanceReferenceType.Front,
                "back" => FamilyInstanceReferenceType.Back,
                "center_lr" => FamilyInstanceReferenceType.CenterLeftRight,
                "center_fb" => FamilyInstanceReferenceType.CenterFrontBack,
                _ => null,
            };
            if (t.HasValue)
            {
                IList<Reference> refs = fi.GetReferences(t.Value);
                if (refs.Count == 0)
                    throw new InvalidOperationException("el elemento " + id + " no tiene la referencia \"" + clave + "\" en su familia; use min_x, max_x, min_y o max_y");
                // When the family has several references of that type, only the first is used.
                return refs[0];
            }
        }

        // Cara más exterior en una dirección: cubre cualquier elemento con forma, sin
        // necesidad de que su familia tenga referencias con nombre.
        if (clave == "min_x" || clave == "max_x" || clave == "min_y" || clave == "max_y" || clave == "min_z" || clave == "max_z")
            return CaraExtrema(doc, vista, e, clave);

        // Anything else, such as a wall with no ref or an unknown word, ends here with the list of
        // accepted keys.
        throw new InvalidOperationException("la referencia " + numero + " (elemento " + id + ") necesita ref: min_x, max_x, min_y, max_y, min_z, max_z, left, right, front, back, center_lr o center_fb");
    }

    /// <summary>
    /// La cara del elemento más exterior en una dirección (la de X, Y o Z del modelo),
    /// probando primero la geometría en la vista y, si no sale, la del modelo.
    /// </summary>
    private static Reference CaraExtrema(Document doc, View vista, Element e, string clave)
    {
        // The buffer carries the document, element, search direction and best result so far, and
        // is passed by ref to FindTopFaceBuffered, which leaves the winning face in mejor.
        FaceHitSearchBuffer busqueda = new FaceHitSearchBuffer();
        busqueda.doc = doc;
        busqueda.CurrentElement = e;

        // Cuál de las tres direcciones y hacia dónde: -X es la cara del lado de X
        // bajo, etc. La vara con la que se mide "más exterior".
        busqueda.dir = clave switch
        {
            "min_x" => -XYZ.BasisX,
            "max_x" => XYZ.BasisX,
            "min_y" => -XYZ.BasisY,
            "min_z" => -XYZ.BasisZ,
            "max_z" => XYZ.BasisZ,
            _ => XYZ.BasisY,
        };

        // mejor starts empty and mejorValor at negative infinity, so any face the search finds can
        // replace the starting value.
        busqueda.mejor = null;
        busqueda.mejorValor = double.NegativeInfinity;

        // The view's own geometry is tried first, then the model geometry with no view. The first
        // pass that finds a face wins.
        foreach (bool enVista in new[] { true, false })
        {
            // ComputeReferences is needed so the faces found carry references that a dimension can
            // attach to.
            Options opts = new Options { ComputeReferences = true };
            if (enVista)
                opts.View = vista;
            GeometryElement ge = busqueda.CurrentElement.get_Geometry(opts);
            if (ge == null)
                continue;
            // The walk starts from the identity transform, in the element's own coordinates.
            FindTopFaceBuffered(ge, Transform.Identity, null, 0, ref busqueda);
            if (busqueda.mejor != null)
                return busqueda.mejor;
        }

        // The message names the element id and the key, for example max_z, that gave no face in
        // either pass.
        throw new InvalidOperationException("el elemento " + Id(busqueda.CurrentElement) + " no tiene una cara " + clave + " que se pueda acotar");
    }

    /// <summary>
    /// La referencia de una familia pasada a la instancia, para acotarla desde fuera
    /// sin abrir la familia. Si ya es de instancia, se devuelve tal cual. Devuelve null
    /// si no se puede, y entonces quien llama se queda con la referencia que tenía.
    /// </summary>
    private static Reference ReferenciaDeInstancia(Document doc, FamilyInstance fi, Reference deSimbolo)
    {
        // Any exception while converting to or parsing the stable form ends in the catch below,
        // which returns null.
        try
        {
            // Si ya es de instancia, basta.
            string texto = deSimbolo.ConvertToStableRepresentation(doc);
            // The marker search is ordinal, so only the exact upper-case :INSTANCE: segment counts
            // as already converted.
            if (texto.IndexOf(":INSTANCE:", StringComparison.Ordinal) >= 0)
                return deSimbolo;

            // Se antepone a la forma estable de la referencia el UniqueId de la
            // instancia con el segmento «:0:INSTANCE:».
            return Reference.ParseFromStableRepresentation(doc, fi.UniqueId + ":0:INSTANCE:" + texto);
        }
        catch (Exception)
        {
            // Sin conversión, quien llama usa la referencia original.
            return null;
        }
    }

    /// <summary>El valor de texto de una cota, con los tramos separados si los tiene.</summary>
    private static string ValorDeCota(Dimension d)
    {
        // A dimension with several segments reports each segment's ValueString. For example, three
        // segments give "A | B | C".
        if (d.NumberOfSegments > 1)
        {
            List<string> partes = new List<string>();
            foreach (DimensionSegment s in d.Segments)
                partes.Add(s.ValueString);
            return string.Join(" | ", partes);
        }
        // A single-segment dimension uses its own ValueString, with null turned into an empty
        // string.
        return d.ValueString ?? string.Empty;
    }

    /// <summary>
    /// Crea cotas lineales en la vista que se indique, entre referencias que quien
    /// llama ya ha identificado. Cada cota lleva su tipo, o el que se pida para todas,
    /// o el que esté activo en el proyecto si no se pide ninguno.
    /// </summary>
    private static string CrearCotas(Document doc, UIDocument uidoc, JsonElement a)
    {
        // The view comes from VistaDe, as in the tag and hide tools.
        View v = VistaDe(doc, uidoc, a, "view_id");
        List<JsonElement> lista = ListaObligatoria(a, "dimensions", MaximoPorLlamada);
        // The shared type is resolved before the transaction, so an unknown shared dimension_type
        // fails the whole call. An unknown type on one item fails only that item.
        DimensionType tipoGeneral = TipoDeCota(doc, Args.Texto(a, "dimension_type"));
        List<long> creadas = new List<long>();
        List<string> errores = new List<string>();

        List<string> avisos = EnTransaccionConAvisos(doc, "crear cotas", () =>
        {
            foreach (JsonElement d in lista)
            {
                try
                {
                    // Each item needs its own refs list with at least two entries.
                    List<JsonElement> refs = ListaObligatoria(d, "refs");
                    if (refs.Count < 2)
                        throw new InvalidOperationException("hacen falta al menos dos referencias");
                    ReferenceArray referencias = new ReferenceArray();
                    for (int i = 0; i < refs.Count; i++)
                    {
                        // Each reference is resolved with the item's position for messages, so an
                        // error can say which reference failed.
                        Reference r = ReferenciaPara(doc, v, refs[i], i);
                        // Las referencias de una familia se pasan a la instancia cuando
                        // se puede; si no, se usa la referencia tal como llega.
                        if (doc.GetElement(r) is FamilyInstance fi && fi.Symbol.Family.IsInPlace)
                        {
                            // Conversion is attempted only for instances of in-place families. A
                            // null result keeps r as it was.
                            Reference deInstancia = ReferenciaDeInstancia(doc, fi, r);
                            if (deInstancia != null)
                                r = deInstancia;
                        }
                        referencias.Append(r);
                    }
                    // line holds six numbers, the two points in feet. For example, [0,5,0, 10,5,0]
                    // gives a line along X at y = 5.
                    double[] linea = PuntoOpcional(d, "line")
                        ?? throw new InvalidOperationException("falta line: dos puntos en pies");
                    if (linea.Length < 6)
                        throw new InvalidOperationException("line necesita seis valores: x, y, z de un punto y otro");
                    // Line.CreateBound needs two distinct points. Identical points throw, and that
                    // item is recorded as failed.
                    Line geom = Line.CreateBound(
                        new XYZ(linea[0], linea[1], linea[2]),
                        new XYZ(linea[3], linea[4], linea[5]));
                    // Precedence is the item's own dimension_type, then the shared one, then the
                    // NewDimension overload with no type.
                    DimensionType tipo = TipoDeCota(doc, Args.Texto(d, "dimension_type")) ?? tipoGeneral;
                    Dimension dim = tipo == null
                        ? doc.Create.NewDimension(v, geom, referencias)
                        : doc.Create.NewDimension(v, geom, referencias, tipo);
                    if (dim == null)
                        throw new InvalidOperationException("Revit no creó la cota");
                    // A dimension whose Value is null is counted as a failure and is not added to
                    // creadas.
                    if (dim.Value == null)
                        throw new InvalidOperationException("la cota no se ha enganchado a las referencias: no mide nada");
                    creadas.Add(Id(dim));
                }
                catch (Exception e)
                {
                    // These error lines carry only the message, with no item index or element id.
                    errores.Add("error: " + e.Message);
                }
            }
        });
        return Respuesta("ids", creadas, errores, avisos, w =>
        {
            // created and failed are written next to the ids so the caller can see the split at
            // once.
            w.WriteNumber("created", creadas.Count);
            w.WriteNumber("failed", errores.Count);
        });
    }

    /// <summary>Texto de una etiqueta, vacío en las que no lo dan.</summary>
    private static string TextoDeEtiqueta(IndependentTag t)
    {
        // Reading TagText can throw for some tags, so any exception there gives an empty string.
        try { return t.TagText ?? string.Empty; } catch (Exception) { return string.Empty; }
    }

    /// <summary>
    /// Crea etiquetas independientes en la vista que se indique, sobre los elementos que
    /// se indican. El punto de la etiqueta no se da como punto de la vista, sino como
    /// (x, y): un avance por el eje principal de la vista (la X en una planta, la Y en un
    /// alzado) y uno por su eje vertical, los dos en pies y los dos desde la caja del
    /// elemento. Si no se da, la etiqueta va justo a la derecha del elemento.
    /// </summary>
    private static string CrearEtiquetas(Document doc, UIDocument uidoc, JsonElement a)
    {
        View v = VistaDe(doc, uidoc, a, "view_id");
        List<JsonElement> lista = ListaObligatoria(a, "tags", MaximoPorLlamada);
        // z and vertical are computed once for the view and shared by every tag in the batch.
        double z = PlanoDe(v);
        bool vertical = EsVistaVertical(v);
        List<long> creadas = new List<long>();
        List<string> errores = new List<string>();

        List<string> avisos = EnTransaccionConAvisos(doc, "crear etiquetas", () =>
        {
            foreach (JsonElement t in lista)
            {
                try
                {
                    long? elementoId = Args.Largo(t, "element_id");
                    if (elementoId == null)
                        throw new InvalidOperationException("falta element_id");
                    Element e = ElementoPorId(doc, (long)elementoId);
                    // A category is required because the element's category is passed to
                    // EtiquetaDe to choose the tag type.
                    if (e.Category == null)
                        throw new InvalidOperationException("el elemento " + elementoId + " no tiene categoría");

                    FamilySymbol etiqueta = EtiquetaDe(doc, t, e.Category);
                    double[] punto = PuntoOpcional(t, "point");

                    // The element's box in this view is tried first, then its model box.
                    BoundingBoxXYZ b = e.get_BoundingBox(v) ?? e.get_BoundingBox(null);
                    if (b == null)
                        throw new InvalidOperationException("el elemento " + elementoId + " no tiene caja en esta vista");
                    // El avance se toma con los dos ejes de la vista de cara a la imagen
                    // (su derecha y su vertical): es el que vale para alinear varias
                    // etiquetas, vengan del lado que vengan.
                    bool ejeVertical = vertical || PorEjeDeLaVista(t);
                    // The corner chosen by TopeDeCaja from the box and the view is the origin for
                    // the x and y offsets.
                    XYZ equina = TopeDeCaja(b.Min, b.Max, v, ejeVertical);
                    // The offset argument wins. Otherwise the default is read from Parametros
                    // under X_espacio_entre_etiquetas, falling back to 0.32 feet.
                    double desplazamiento = Args.Numero(t, "offset") ?? Parametros.PorDefecto("X_espacio_entre_etiquetas", 0.32);
                    XYZ ejeX = EjeDeLaVista(v, b, ejeVertical, true);
                    XYZ ejeY = EjeDeLaVista(v, b, ejeVertical, false);
                    // With no point, no x and no offset, avance is that default (0.32) and arriba
                    // is 0, so the tag sits 0.32 ft along ejeX from the corner. With a point
                    // given, the tag goes to (point[0], point[1], z).
                    double avance = Args.Numero(t, "x") ?? (punto == null ? desplazamiento : 0.0);
                    double arriba = Args.Numero(t, "y") ?? 0.0;
                    XYZ donde = punto != null
                        ? new XYZ(punto[0], punto[1], z)
                        : equina + avance * ejeX + arriba * ejeY;

                    // The tag is created without a leader, in horizontal orientation, at donde.
                    IndependentTag tag = IndependentTag.Create(doc, etiqueta.Id, v.Id,
                        new Reference(e), false, TagOrientation.Horizontal, donde);
                    // Solo cuando se pide un punto exacto se fija la cabeza de la
                    // etiqueta en él.
                    if (punto != null)
                        tag.TagHeadPosition = donde;
                    // The tag's own id is returned, not the id of the tagged element.
                    creadas.Add(Id(tag));
                }
                catch (Exception ex)
                {
                    // Errors are keyed by element_id as text, or ? when it cannot be read.
                    errores.Add((Args.Texto(t, "element_id") ?? "?") + ": " + ex.Message);
                }
            }
        });
        return Respuesta("ids", creadas, errores, avisos, w =>
        {
            // The counts mirror those of CrearCotas, so both batch tools answer in the same shape.
            w.WriteNumber("created", creadas.Count);
            w.WriteNumber("failed", errores.Count);
        });
    }
    }
}
