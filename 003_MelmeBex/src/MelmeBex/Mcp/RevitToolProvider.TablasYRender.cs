/*
 * Builds schedule views from a category, a list of requested fields, sort levels and filters, and
 * renders images of the model by making throwaway views, exporting them to PNG and copying the
 * files into a per-user output folder. CrearTabla does all its work inside one transaction helper
 * and reports any field it could not place, without failing. Renderizar checks every argument
 * first, then opens a transaction group. An inner transaction creates and prepares the views and
 * is committed so they can be exported. Once every image is saved, the whole group is rolled back,
 * so the model ends unchanged. Angle views share one framing box, optionally cut at a level, and
 * perspective cameras are placed so that box fits inside their field of view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace MelmeBex.Mcp
{
    /// <summary>
    /// Las acciones del proyecto abierto: leer y cambiar el modelo de Revit,
    /// crear tablas y renderizar imágenes del modelo.
    /// </summary>
    public sealed partial class RevitToolProvider : IToolProvider
    {
        /// <summary>
        /// Crea una tabla de planificación de la categoría pedida, con sus
        /// campos, orden, filtros y detalle.
        /// </summary>
        private static string CrearTabla(Document doc, JsonElement a)
        {
            // A missing category throws before any transaction opens, so nothing is created.
            var categoria = CategoriaPorTexto(doc, Args.Texto(a, "category")
                ?? throw new InvalidOperationException("Falta category."));
            // Only a JSON array counts as fields; a null entry becomes an empty string.
            var campos = a.TryGetProperty("fields", out var f) && f.ValueKind == JsonValueKind.Array
                ? f.EnumerateArray().Select(x => x.GetString() ?? string.Empty).ToList()
                : new List<string>();
            // An absent, non-array or empty fields list is rejected here.
            if (campos.Count == 0) throw new InvalidOperationException("Falta fields.");
            string? nombre = Args.Texto(a, "name");
            // Tri-state value: null leaves the schedule's own itemize setting untouched.
            bool? detallar = Booleano(a, "itemize");
            // These are filled inside the lambda and read after it returns to build the response.
            long id = 0;
            var errores = new List<string>();
            string final = string.Empty;
            var medio = EnTransaccionConAvisos(doc, "crear tabla", () =>
            {
                var vista = ViewSchedule.CreateSchedule(doc, categoria.Id);
                var def = vista.Definition;
                var disponibles = def.GetSchedulableFields();
                // Keyed by the caller's requested text, case-insensitively, not by the field's
                // real name. So sort_by and filters must repeat a text from fields, in any casing.
                var agregados = new Dictionary<string, ScheduleField>(StringComparer.OrdinalIgnoreCase);
                foreach (var pedido in campos)
                {
                    // An exact name match wins; otherwise the first schedulable field whose name
                    // contains the text is taken. For example, "vol" would pick the first field
                    // with "vol" anywhere in its name.
                    var sf = disponibles.FirstOrDefault(c =>
                                 string.Equals(c.GetName(doc), pedido, StringComparison.OrdinalIgnoreCase))
                             ?? disponibles.FirstOrDefault(c =>
                                 c.GetName(doc).IndexOf(pedido, StringComparison.OrdinalIgnoreCase) >= 0);
                    // An unmatched field is only recorded, so the table is still created with the
                    // rest.
                    if (sf == null) { errores.Add("campo no disponible: " + pedido); continue; }
                    agregados[pedido] = def.AddField(sf);
                }
                // Each entry adds one sort/group level, in the order given, so the first name is
                // the primary sort.
                if (a.TryGetProperty("sort_by", out var orden) && orden.ValueKind == JsonValueKind.Array)
                    foreach (var o in orden.EnumerateArray())
                    {
                        string nombreCampo = o.GetString() ?? string.Empty;
                        if (agregados.TryGetValue(nombreCampo, out var campo))
                            def.AddSortGroupField(new ScheduleSortGroupField(campo.FieldId));
                        else
                            errores.Add("orden: el campo " + nombreCampo + " no está en la tabla");
                    }
                if (a.TryGetProperty("filters", out var filtros) && filtros.ValueKind == JsonValueKind.Array)
                    foreach (var fl in filtros.EnumerateArray())
                    {
                        string nombreCampo = Args.Texto(fl, "field") ?? string.Empty;
                        // Filters, like sorting, only apply to fields already added to the table.
                        if (!agregados.TryGetValue(nombreCampo, out var campo))
                        {
                            errores.Add("filtro: el campo " + nombreCampo + " no está en la tabla");
                            continue;
                        }
                        // A missing operator, or any text not listed, becomes Equal.
                        ScheduleFilterType tipo = (Args.Texto(fl, "operator") ?? "equal").ToLowerInvariant() switch
                        {
                            "not_equal" => ScheduleFilterType.NotEqual,
                            "contains" => ScheduleFilterType.Contains,
                            "greater" => ScheduleFilterType.GreaterThan,
                            "less" => ScheduleFilterType.LessThan,
                            _ => ScheduleFilterType.Equal,
                        };
                        // The comparison value is always passed as a string, with an empty string
                        // when absent.
                        def.AddFilter(new ScheduleFilter(campo.FieldId, tipo,
                            Args.Texto(fl, "value") ?? string.Empty));
                    }
                if (detallar.HasValue) def.IsItemized = detallar.Value;
                // The predicate checks the candidate against every view name, case-sensitively.
                // NombreUnico uses it to avoid a name clash.
                if (!string.IsNullOrWhiteSpace(nombre))
                    vista.Name = NombreUnico(n => new FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>().Any(x => x.Name == n), nombre!);
                // Read inside the transaction, where the new view is known to exist.
                id = Id(vista);
                final = vista.Name;
            });
            return Respuesta("ids", new[] { id }, errores, medio, w => w.WriteString("name", final));
        }

        // ----- render -----------------------------------------------------

        /// <summary>
        /// Rinde una imagen realista del modelo. Sin view_id mira el modelo
        /// entero en 3D, desde un ángulo por cada "angles", y por dentro de
        /// cada ambiente de "rooms". Con view_id renderiza esa vista (los
        /// encuadres de rooms y angles no aplican).
        /// Todo se rinde sobre copias que se borran al terminar, así la vista
        /// original no cambia, y la imagen se ve acá mismo y se guarda en
        /// Documents/Evvilin IA/Renders con el nombre del proyecto.
        /// </summary>
        private static string Renderizar(Autodesk.Revit.UI.UIDocument uidoc, Document doc, JsonElement a)
        {
            // view_id is optional; only when it is given is a specific view looked up.
            View? vista = Args.Largo(a, "view_id") != null ? VistaDe(doc, uidoc, a, "view_id") : null;
            // Rendering always works on a duplicate, so templates, sheets, schedules and views
            // that cannot be duplicated are refused up front.
            if (vista != null && (vista.IsTemplate || vista is ViewSheet || vista is ViewSchedule || !vista.CanViewBeDuplicated(ViewDuplicateOption.Duplicate)))
                throw new InvalidOperationException("La vista \"" + vista.Name
                    + "\" no se puede renderizar; para láminas y tablas use revit_export_view_image.");
            // With a chosen view, rooms and angles are ignored by leaving both lists empty.
            var rooms = vista != null ? new List<string>() : AmbientesPedidos(a);
            // Default angles are only supplied when no rooms were asked for. Asking for rooms
            // alone therefore gives only interior views.
            var angulos = vista != null ? new List<string>() : AngulosPedidos(a, rooms.Count == 0);
            bool calle = Booleano(a, "street") == true;
            DisplayStyle estilo = EstiloDeRender(Args.Texto(a, "style"));
            string? fondo = Args.Texto(a, "background");
            // pixels defaults to 2400; 800 and MaximoPorLlamada are the limits handed to
            // Args.Entero.
            int pixeles = Args.Entero(a, "pixels", 2400, 800, MaximoPorLlamada);
            // The level is resolved before anything changes, so an unknown level throws with the
            // model untouched.
            Level? corte = NivelDeCorte(doc, Args.Texto(a, "level"));
            // A fresh folder per call, named with a GUID, keeps exports from separate calls apart.
            var carpetaTmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "EvvilinMCP", "render_" + Guid.NewGuid().ToString("N"));
            var carpetaSalida = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Evvilin IA", "Renders");
            System.IO.Directory.CreateDirectory(carpetaTmp);
            System.IO.Directory.CreateDirectory(carpetaSalida);
            // One timestamp for the whole call, in invariant culture, so every image from it
            // shares the same suffix.
            string sello = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var hechas = new List<(string Angulo, string Ruta, bool Mostrada)>();
            // Everything done to the model sits in this group, which the finally block rolls back.
            using var grupo = new TransactionGroup(doc, "Evvilin IA: render");
            grupo.Start();
            try
            {
                var handles = new List<(string Nombre, View Vista)>();
                using (var t = new Transaction(doc, "Evvilin IA: vistas de render"))
                {
                    // Warnings from creating and preparing the views are silenced for this
                    // transaction only.
                    SilenciarAvisos(t, new AvisosSilenciados());
                    t.Start();
                    if (vista != null)
                        handles.Add((vista.Name, CopiaParaRender(doc, vista, estilo, fondo, corte)));
                    else
                    {
                        // Angle and room views fall back to the "sky" background; a copied view
                        // keeps its own background when none is given.
                        if (angulos.Count > 0) handles.AddRange(VistasDesdeAngulos(doc, angulos, estilo, fondo ?? "sky", corte, calle));
                        foreach (string nombre in rooms) handles.Add(("interior " + nombre, VistaInterior(doc, nombre, estilo, fondo ?? "sky")));
                    }
                    // Committed so the views exist for export; the group rollback later removes
                    // them.
                    t.Commit();
                }
                foreach (var (nombre, v) in handles)
                {
                    // Each view is exported into the temp folder, then copied into the output
                    // folder, overwriting any file of the same name.
                    string exportada = ExportarRender(doc, v, carpetaTmp, pixeles);
                    string destino = System.IO.Path.Combine(carpetaSalida, NombreDeArchivo(doc.Title + " - " + nombre + " - " + sello) + ".png");
                    System.IO.File.Copy(exportada, destino, true);
                    // MostrarImagen's result is kept per image and reported as "shown".
                    hechas.Add((nombre, destino, MostrarImagen(destino)));
                }
            }
            finally
            {
                // The group is only rolled back, never assimilated, so the temporary views always
                // disappear. On an exception the rollback runs and the exception still propagates.
                if (grupo.GetStatus() == TransactionStatus.Started) grupo.RollBack();
                // Failing to delete the temp folder is only logged, so it never hides the render
                // result or an earlier exception.
                try { System.IO.Directory.Delete(carpetaTmp, true); }
                catch (Exception ex) { McpLog.Debug("Render temporal: " + ex.Message); }
            }
            string r = JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                w.WriteBoolean("ok", true);
                w.WriteString("style", estilo.ToString());
                if (corte != null) w.WriteString("level", corte.Name);
                w.WriteStartArray("images");
                foreach (var (nombre, ruta, mostrada) in hechas)
                {
                    w.WriteStartObject();
                    w.WriteString("angle", nombre);
                    // Paths go through McpPrivacidad.Ruta before being written to the response.
                    w.WriteString("path", McpPrivacidad.Ruta(ruta));
                    w.WriteBoolean("shown", mostrada);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteString("note", "El modelo no cambió. Las imágenes se ven a continuación y quedaron guardadas en alta resolución.");
                w.WriteEndObject();
            });
            return r;
        }

        /// <summary>Los ambientes que se pidieron mirar por dentro.</summary>
        private static List<string> AmbientesPedidos(JsonElement a)
        {
            var lista = new List<string>();
            if (a.ValueKind == JsonValueKind.Object && a.TryGetProperty("rooms", out var pedidos) && pedidos.ValueKind == JsonValueKind.Array)
                foreach (var x in pedidos.EnumerateArray())
                {
                    // Strings and numbers are accepted, with a number taking its raw JSON text
                    // (101 becomes "101"). Other kinds are skipped, and names are trimmed.
                    string nombre = (x.ValueKind == JsonValueKind.String ? x.GetString() : x.ValueKind == JsonValueKind.Number ? x.GetRawText() : null)?.Trim() ?? string.Empty;
                    // Duplicates are dropped using an exact, case-sensitive comparison.
                    if (nombre.Length > 0 && !lista.Contains(nombre)) lista.Add(nombre);
                }
            // The limit of eight applies after duplicates are removed.
            if (lista.Count > 8) throw new InvalidOperationException("Máximo " + 8 + " ambientes por llamada.");
            return lista;
        }

        /// <summary>
        /// Los ángulos pedidos, normalizados: se, sw, ne, nw, iso_* o top.
        /// Sin pedirlos y sin ambientes, los cuatro de esquina; un ángulo
        /// desconocido es un error.
        /// </summary>
        private static List<string> AngulosPedidos(JsonElement a, bool porDefecto)
        {
            var lista = new List<string>();
            if (a.ValueKind == JsonValueKind.Object && a.TryGetProperty("angles", out var pedidos) && pedidos.ValueKind == JsonValueKind.Array)
                foreach (var x in pedidos.EnumerateArray())
                {
                    // Angles are trimmed and lower-cased. A non-string entry becomes an empty
                    // string, which then fails the check below.
                    string angulo = (x.ValueKind == JsonValueKind.String ? x.GetString() : null)?.Trim().ToLowerInvariant() ?? string.Empty;
                    // Only "top" and names that Rumbo accepts pass; anything else stops the whole
                    // call.
                    if (angulo != "top" && Rumbo(angulo) == null) throw new InvalidOperationException("Ángulo desconocido \"" + angulo + "\". Use se, sw, ne, nw, iso_se, iso_sw, iso_ne, iso_nw o top.");
                    if (!lista.Contains(angulo)) lista.Add(angulo);
                }
            if (lista.Count > 8) throw new InvalidOperationException("Máximo " + 8 + " ángulos por llamada.");
            // The AngulosPorDefecto list is used only when nothing valid was requested and
            // porDefecto is true.
            return lista.Count > 0 || !porDefecto ? lista : AngulosPorDefecto.ToList();
        }

        /// <summary>
        /// Dirección de la mirada para cada ángulo, en el plano: el prefijo
        /// "iso_" no cambia el rumbo. Las cuatro direcciones quedan a 90° entre sí.
        /// "top" y lo desconocido no tienen rumbo.
        /// </summary>
        private static XYZ? Rumbo(string angulo)
        {
            // Only the bare corner name decides direction, so "iso_se" and "se" both yield (-1, 1,
            // 0).
            string rumbo = angulo.StartsWith("iso_", StringComparison.Ordinal) ? angulo.Substring(4) : angulo;
            // The vector points from the eye toward the model. Callers place the eye at centro
            // minus this direction, so "se" puts the eye at +X, -Y. Vectors have length √2 and are
            // normalized by callers.
            return rumbo switch
            {
                "se" => new XYZ(-1, 1, 0),
                "sw" => new XYZ(1, 1, 0),
                "ne" => new XYZ(-1, -1, 0),
                "nw" => new XYZ(1, -1, 0),
                _ => null,
            };
        }

        /// <summary>El estilo visual pedido; "realistic" por defecto.</summary>
        private static DisplayStyle EstiloDeRender(string? texto)
        {
            // Null means realistic, but a blank or whitespace string trims to empty and falls to
            // the error.
            switch ((texto ?? "realistic").Trim().ToLowerInvariant())
            {
                case "realistic": return DisplayStyle.Realistic;
                // Textures is looked up by name and falls back to Realistic when the enum has no
                // such member.
                case "textures": return Enum.TryParse<DisplayStyle>("Textures", out var t) ? t : DisplayStyle.Realistic;
                case "shaded": return DisplayStyle.ShadingWithEdges;
                case "consistent_colors": return DisplayStyle.FlatColors;
                case "hidden_line": return DisplayStyle.HLR;
                case "wireframe": return DisplayStyle.Wireframe;
                default: throw new InvalidOperationException("Estilo desconocido \"" + texto + "\". Use realistic, textures, shaded, consistent_colors, hidden_line o wireframe.");
            }
        }

        /// <summary>
        /// El nivel por el que cortar el render (level): por nombre exacto,
        /// por id o por parte del nombre. Sin level no se corta.
        /// </summary>
        private static Level? NivelDeCorte(Document doc, string? texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return null;
            // Sorted by elevation, so when several names contain the text, the lowest such level
            // is chosen.
            var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ToList();
            var n = niveles.FirstOrDefault(l => string.Equals(l.Name, texto, StringComparison.OrdinalIgnoreCase));
            if (n == null)
            {
                // Numeric text is tried as an element id only when no level has that exact name.
                n = long.TryParse(texto, out long cid) ? niveles.FirstOrDefault(l => Id(l) == cid) : null;
                if (n == null)
                {
                    n = niveles.FirstOrDefault(l => l.Name.IndexOf(texto!, StringComparison.OrdinalIgnoreCase) >= 0);
                    // The error lists every level name, lowest first, so the caller can retry.
                    if (n == null) throw new InvalidOperationException("No existe el nivel \"" + texto + "\". Disponibles: " + string.Join(", ", niveles.Select(l => l.Name)));
                }
            }
            return n;
        }

        /// <summary>Sin plantilla, con el estilo visual, detalle fino, sin anotaciones y con el fondo pedido.</summary>
        private static void PrepararVista(View v, DisplayStyle estilo, string? fondo)
        {
            // The template is removed first; otherwise it could keep the following view settings
            // from taking effect.
            if (v.ViewTemplateId != ElementId.InvalidElementId)
                v.ViewTemplateId = ElementId.InvalidElementId;
            if (v.CanModifyDisplayStyle())
                v.DisplayStyle = estilo;
            if (v.CanModifyDetailLevel())
                v.DetailLevel = ViewDetailLevel.Fine;
            v.AreAnnotationCategoriesHidden = true;
            // Background only applies to 3D views with a requested value: "white" gives the first
            // gradient, and any other text the second.
            if (v is View3D && fondo != null)
                v.SetBackground(string.Equals(fondo, "white", StringComparison.OrdinalIgnoreCase)
                    ? ViewDisplayBackground.CreateGradient(new Color(255, 255, 255), new Color(255, 255, 255), new Color(255, 255, 255))
                    : ViewDisplayBackground.CreateGradient(new Color(150, 190, 230), new Color(235, 240, 245), new Color(200, 200, 195)));
        }

        /// <summary>
        /// Copia desechable de la vista pedida con el estilo visual; si es 3D
        /// y hay level, su caja se corta en ese nivel. Nunca la vista original.
        /// </summary>
        private static View CopiaParaRender(Document doc, View original, DisplayStyle estilo, string? fondo, Level? nivel)
        {
            // The original view is never modified; all changes go to this new duplicate.
            var v = (View)doc.GetElement(original.Duplicate(ViewDuplicateOption.Duplicate));
            PrepararVista(v, estilo, fondo);
            if (nivel != null && v is View3D v3d)
            {
                // A locked 3D view must be unlocked before its section box can change.
                if (v3d.IsLocked) v3d.Unlock();
                // Regenerated so the box is read from the duplicate's current state.
                doc.Regenerate();
                var caja = CajaVisible(doc, v3d) ?? throw new InvalidOperationException("La vista no muestra elementos del modelo.");
                // The cut box is applied with true, the same flag the angle views pass when a
                // level is given.
                AplicarCaja(doc, v3d, Cortada(caja, nivel), true);
            }
            return v;
        }

        /// <summary>Tipo de vista 3D: una familia sirve para isométricas y perspectivas.</summary>
        private static ViewFamilyType TipoDeVista3D(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                   .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional)
               ?? throw new InvalidOperationException("El proyecto no tiene un tipo de vista 3D.");

        /// <summary>
        /// Arma una vista 3D por ángulo, todas con el mismo encuadre: la caja
        /// visible del modelo, cortada en level si lo hay. "top" e "iso_*" son
        /// isométricas; el resto, perspectivas que encuadran la caja con
        /// margen, o a la altura de los ojos desde la calle si se pide.
        /// Las devuelve con su nombre. Debe correr dentro de una transacción.
        /// </summary>
        private static IEnumerable<(string Nombre, View Vista)> VistasDesdeAngulos(
            Document doc, List<string> angulos, DisplayStyle estilo, string fondo, Level? nivel, bool calle)
        {
            // All angle views use the first 3D view family type found.
            var tipo = TipoDeVista3D(doc);
            var duplas = new List<(string Nombre, View3D V)>();
            foreach (var angulo in angulos)
            {
                // "top" and "iso_*" become isometric views; bare corner names become perspectives.
                var v = angulo == "top" || angulo.StartsWith("iso_", StringComparison.Ordinal)
                    ? View3D.CreateIsometric(doc, tipo.Id)
                    : View3D.CreatePerspective(doc, tipo.Id);
                PrepararVista(v, estilo, fondo);
                duplas.Add((angulo, v));
            }
            // Regeneration lets the new views report their visible box.
            doc.Regenerate();
            // Un solo encuadre para todas las vistas: la caja visible del
            // modelo, cortada cuando hay level; punto a enfocar centrado.
            var caja = CajaVisible(doc, duplas[0].V) ?? throw new InvalidOperationException("El modelo no tiene elementos visibles en 3D.");
            if (nivel != null) caja = Cortada(caja, nivel);
            var centro = (caja.Min + caja.Max) / 2;
            // The eye distance is three times the box diagonal, at least 30 ft: a 40 ft diagonal
            // gives 120 ft, a 4 ft one gives 30 ft.
            double lejos = Math.Max(caja.Min.DistanceTo(caja.Max), 10.0) * 3;
            // 1/0.3048 ≈ 3.28 ft, so the box grows by about 1 m on every side.
            var holgura = new XYZ(PiesPorMetro, PiesPorMetro, PiesPorMetro); // 1 m en pies de Revit
            // The enlarged box is only used to frame perspectives; the section box itself stays at
            // caja.
            var cajaCon = new BoundingBoxXYZ { Min = caja.Min - holgura, Max = caja.Max + holgura };
            foreach (var (angulo, v) in duplas)
            {
                // Every view gets the same box, cut only when a level was given.
                AplicarCaja(doc, v, caja, nivel != null);
                if (angulo == "top")
                {
                    // Planta: mirando derecho hacia abajo desde arriba del centro.
                    v.SetOrientation(Camara(-XYZ.BasisZ, centro + XYZ.BasisZ * lejos));
                    continue;
                }
                // Never null here, because AngulosPedidos already rejected anything but "top" and
                // the eight corner names.
                var rumbo = Rumbo(angulo)!; // validado al pedir
                if (v.IsPerspective)
                {
                    // Una cámara provisoria para leer el campo de visión; después,
                    // el ojo que encuadra la caja con margen, o desde la calle.
                    var sentido = new XYZ(rumbo.X, rumbo.Y, nivel != null ? -1.0 : -0.35).Normalize();
                    // The far clip is switched off before the camera moves far away, so it cannot
                    // slice the model.
                    SinPlanoLejano(v);
                    v.SetOrientation(Camara(sentido, centro - sentido * lejos));
                    var tangentes = TangentesDeCamara(v);
                    // The first two values from TangentesDeCamara serve as the horizontal and
                    // vertical tangents, each scaled by AjusteDeEncuadre.
                    double tanH = tangentes[0] * AjusteDeEncuadre, tanV = tangentes[1] * AjusteDeEncuadre;
                    v.SetOrientation(calle
                        ? CamaraDeCalle(cajaCon, rumbo, SueloDe(doc, caja), tanH, tanV)
                        : Camara(sentido, OjoQueEncuadra(cajaCon, sentido, tanH, tanV)));
                }
                else
                {
                    // Isometric corners look down more steeply than perspectives, with the eye at
                    // the same distance.
                    var sentido = new XYZ(rumbo.X, rumbo.Y, -0.8).Normalize();
                    v.SetOrientation(Camara(sentido, centro - sentido * lejos));
                }
            }
            // Names match the requested angle text, such as "se" or "top", which later becomes
            // part of the file name.
            return duplas.Select(x => (x.Nombre, (View)x.V));
        }

        /// <summary>
        /// Apaga el recorte lejano de la vista, para que no corte el modelo
        /// cuando la cámara se aleja.
        /// </summary>
        private static void SinPlanoLejano(View3D v)
        {
            var p = v.get_Parameter(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR);
            // Setting 0 turns the far bound off; a missing or read-only parameter is left as is.
            if (p != null && !p.IsReadOnly) p.Set(0);
        }

        /// <summary>
        /// El suelo de la cámara de calle: de los niveles dentro de la caja, el
        /// más cercano a la cota cero; sin niveles, el fondo de la caja.
        /// </summary>
        private static double SueloDe(Document doc, BoundingBoxXYZ caja)
        {
            var dentro = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Where(l => l.Elevation >= caja.Min.Z && l.Elevation <= caja.Max.Z).ToList();
            if (dentro.Count == 0) return caja.Min.Z;
            // Closest to zero wins: levels at -3, 0 and 12 give 0; levels at -3 and 4 give -3.
            return dentro.OrderBy(l => Math.Abs(l.Elevation)).First().Elevation;
        }

        /// <summary>
        /// Perspectiva desde la calle, a la altura de los ojos: se aleja en el
        /// rumbo hasta que el encuadre, desde el suelo hacia arriba, cabe entero
        /// en el campo de visión.
        /// </summary>
        private static ViewOrientation3D CamaraDeCalle(BoundingBoxXYZ encuadre, XYZ rumbo, double suelo, double tanH, double tanV)
        {
            // The bottom is raised to the ground, so parts below it do not need to fit in the
            // frame.
            var v = new BoundingBoxXYZ
            {
                Min = new XYZ(encuadre.Min.X, encuadre.Min.Y, Math.Max(encuadre.Min.Z, suelo)),
                Max = encuadre.Max,
            };
            var centro = (v.Min + v.Max) / 2;
            var proyectado = new XYZ(rumbo.X, rumbo.Y, 0).Normalize();
            const double metro = 1.0 / 0.3048;
            // The eye is 1.6 m, about 5.25 ft, above the ground.
            double ojo = suelo + 1.6 * metro;
            // Start distance is half the larger horizontal side plus 1 ft: a 60 by 40 ft box
            // starts 31 ft from its centre.
            double dentro = Math.Max(v.Max.X - v.Min.X, v.Max.Y - v.Min.Y) * 0.5 + 1.0;
            ViewOrientation3D? orientacion = null;
            // Each try moves 5% farther, for at most 200 tries, reaching about 16,500 times the
            // start distance.
            for (int intento = 0; intento < 200; intento++, dentro *= 1.05)
            {
                var ojoA = new XYZ(centro.X, centro.Y, ojo) - proyectado * dentro;
                // The camera aims from eye height at the box centre, so it tilts up or down as
                // needed.
                orientacion = Camara(centro - ojoA, ojoA);
                if (Cabe(v, orientacion, tanH, tanV)) break;
            }
            // If no try fits, the last, farthest orientation is returned.
            return orientacion!;
        }

        /// <summary>La caja entera mirada desde esta cámara, con las tangentes del campo de visión.</summary>
        private static bool Cabe(BoundingBoxXYZ caja, ViewOrientation3D camara, double tanH, double tanV)
        {
            // The right-hand axis comes from forward crossed with up.
            var derecha = camara.ForwardDirection.CrossProduct(camara.UpDirection);
            foreach (double x in new[] { caja.Min.X, caja.Max.X })
            foreach (double y in new[] { caja.Min.Y, caja.Max.Y })
            foreach (double z in new[] { caja.Min.Z, caja.Max.Z })
            {
                var d = new XYZ(x, y, z) - camara.EyePosition;
                double delante = d.DotProduct(camara.ForwardDirection);
                // A corner on or behind the eye plane can never be framed.
                if (delante <= 0) return false;
                // Sideways offset may be at most tanH times depth: with tanH 0.5, a corner 10 ft
                // ahead may sit up to 5 ft to either side.
                if (Math.Abs(d.DotProduct(derecha)) > tanH * delante) return false;
                if (Math.Abs(d.DotProduct(camara.UpDirection)) > tanV * delante) return false;
            }
            return true;
        }
    }
}
