/*
 * Each handler reads JSON arguments, finds the target view or elements, checks and converts the
 * inputs, and then runs the model change through EnTransaccionConAvisos. The outcome is serialized
 * with Respuesta or JsonOut. Lengths in metres are multiplied by PiesPorMetro so the model gets
 * feet. Batch handlers fill a job object with the document, the request array and empty result
 * lists, then pass one of the job's methods as the transaction body, so those lists must exist
 * before the call. Name lookups try an exact case-insensitive match, then a substring match, and
 * otherwise throw an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Autodesk.Revit.UI;
using App.BrickEdges;

namespace MelmeBex.Mcp
{
 public sealed partial class RevitToolProvider : IToolProvider
 {
 // --- Textos y líneas de detalle -------------------------------------------------

 /// <summary>
 /// Estilos de línea (líneas de detalle) disponibles: los <i>hijos</i> de la subcategoría
 /// «Líneas», ordenados por nombre.
 /// </summary>
 static List<Autodesk.Revit.DB.GraphicsStyle> EstilosDeLineaDisponibles(Autodesk.Revit.DB.Document doc)
 {
  // Line styles are the subcategories of the built-in Lines category. If the document has no such
  // category, the result is an empty list.
  var lineas = doc.Settings.Categories.get_Item(Autodesk.Revit.DB.BuiltInCategory.OST_Lines);
  var estilos = new List<Autodesk.Revit.DB.GraphicsStyle>();
  if (lineas == null) return estilos;
  foreach (Autodesk.Revit.DB.Category sub in lineas.SubCategories)
  {
   // Only subcategories that expose a projection graphics style are kept.
   var gs = sub.GetGraphicsStyle(Autodesk.Revit.DB.GraphicsStyleType.Projection);
   if (gs != null) estilos.Add(gs);
  }
  // Sorting by name fixes the order, so a substring lookup in EstiloDeLinea gets the
  // alphabetically first style that contains the text.
  return estilos.OrderBy(g => g.Name).ToList();
 }

 /// <summary>Busca un estilo por nombre exacto o parcial. Si no existe, error con opciones.</summary>
 static Autodesk.Revit.DB.GraphicsStyle EstiloDeLinea(Autodesk.Revit.DB.Document doc, string? texto)
 {
  // Blank or missing text returns null, which means no style was asked for. CrearLineasDeDetalle
  // stores that null as the general style.
  if (string.IsNullOrWhiteSpace(texto)) return null!;
  var estilos = EstilosDeLineaDisponibles(doc);
  // An exact match beats a substring match. For example, "Dash" with styles "Center Dash" and
  // "Dash" resolves to "Dash", although a substring search over the sorted list would return
  // "Center Dash" first.
  return estilos.FirstOrDefault(g => string.Equals(g.Name, texto, StringComparison.OrdinalIgnoreCase))
   ?? estilos.FirstOrDefault(g => g.Name.IndexOf(texto!, StringComparison.OrdinalIgnoreCase) >= 0)
   ?? throw new InvalidOperationException("No existe el estilo de línea \"" + texto + "\". Usa revit_line_styles.");
 }

 /// <summary>
 /// Reports the same sorted list that EstiloDeLinea searches, so any listed name resolves exactly.
 /// </summary>
 static string EstilosDeLinea(Autodesk.Revit.DB.Document doc)
 {
  var estilos = EstilosDeLineaDisponibles(doc);
  return JsonOut.Escribir(w =>
  {
   w.WriteStartObject();
   w.WriteNumber("count", estilos.Count);
   ListaDeTextos(w, "line_styles", estilos.Select(g => g.Name));
   w.WriteEndObject();
  });
 }

 /// <summary>
 /// Líneas y arcos de detalle sueltos en una vista 2D. En vistas 3D no se dibujan.
 /// </summary>
 static string CrearLineasDeDetalle(Autodesk.Revit.DB.Document doc, UIDocument uidoc,
  JsonElement a)
 {
  // The job object carries the view, the style, the JSON arrays and the result lists into
  // CreateLinesAndArcs, which runs inside the transaction.
  var trabajo = new DetailLinesJob();
  trabajo.doc = doc;
  trabajo.View = VistaDe(trabajo.doc, uidoc, a, "view_id");
  // 3D views are rejected before any transaction opens.
  if (trabajo.View is Autodesk.Revit.DB.View3D)
   throw new InvalidOperationException("No se dibujan líneas de detalle en vistas 3D.");
  trabajo.estiloGeneral = EstiloDeLinea(trabajo.doc, Args.Texto(a, "line_style"));

  // A key counts only if it holds a JSON array. A present but non-array value is treated as
  // absent.
  trabajo.hayLineas = a.TryGetProperty("lines", out trabajo.lineas) && trabajo.lineas.ValueKind == JsonValueKind.Array;
  trabajo.hayArcos = a.TryGetProperty("arcs", out trabajo.arcos) && trabajo.arcos.ValueKind == JsonValueKind.Array;
  if (!trabajo.hayLineas && !trabajo.hayArcos) throw new InvalidOperationException("Indique lines o arcs.");
  // The limit covers lines and arcs together. For example, 30 lines and 25 arcs count as 55
  // against MaximoPorLlamada.
  int total = (trabajo.hayLineas ? trabajo.lineas.GetArrayLength() : 0) + (trabajo.hayArcos ? trabajo.arcos.GetArrayLength() : 0);
  if (total > MaximoPorLlamada) throw new InvalidOperationException("Máximo " + MaximoPorLlamada + " líneas o arcos por llamada.");

  trabajo.derecha = trabajo.View.RightDirection;
  trabajo.arriba = trabajo.View.UpDirection;
  // The result lists are created before the transaction because CreateLinesAndArcs fills them, and
  // Respuesta reads them afterwards.
  trabajo.creadas = new List<long>();
  trabajo.errores = new List<string>();
  var avisos = EnTransaccionConAvisos(trabajo.doc, "líneas de detalle", trabajo.CreateLinesAndArcs);
  return Respuesta("ids", trabajo.creadas, trabajo.errores, avisos, null);
 }

 /// <summary>Línea de corte: crea una vista de sección entre dos puntos en planta.</summary>
 static string CrearCorte(Autodesk.Revit.DB.Document doc, JsonElement a)
 {
  // Plan points are read in metres and placed at Z = 0, so the box heights below are measured from
  // elevation 0.
  var p0m = PuntoXY(a, "start");
  var p1m = PuntoXY(a, "end");
  var p0 = new Autodesk.Revit.DB.XYZ(p0m[0] * PiesPorMetro, p0m[1] * PiesPorMetro, 0);
  var p1 = new Autodesk.Revit.DB.XYZ(p1m[0] * PiesPorMetro, p1m[1] * PiesPorMetro, 0);
  double longitud = p0.DistanceTo(p1);
  // The 0.3 limit applies after conversion, so it is in feet: about 0.09 m.
  if (longitud < 0.3) throw new InvalidOperationException("La línea de corte es demasiado corta.");
  // NaN as the default marks a missing value. Both heights are required and must strictly
  // increase.
  double zMin = Numero(a, "z_min_m", double.NaN);
  double zMax = Numero(a, "z_max_m", double.NaN);
  if (double.IsNaN(zMin) || double.IsNaN(zMax) || zMax <= zMin)
   throw new InvalidOperationException("z_min_m y z_max_m son obligatorios y z_max_m > z_min_m.");
  // Depth defaults to 1 m and is never less than 0.05 m before it is converted to feet.
  double prof = Math.Max(0.05, Numero(a, "depth_m", 1.0)) * PiesPorMetro;
  string? tipoTexto = Args.Texto(a, "view_type");
  string? plantilla = Args.Texto(a, "template");
  string? nombre = Args.Texto(a, "name");
  var escalaArg = Args.Largo(a, "scale");
  // The scale arrives as a long and is narrowed to int.
  int? escala = escalaArg.HasValue ? (int)escalaArg.Value : null;

  var tipos = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.ViewFamilyType)).Cast<Autodesk.Revit.DB.ViewFamilyType>()
   .Where(t => t.ViewFamily == Autodesk.Revit.DB.ViewFamily.Section).ToList();
  if (tipos.Count == 0) throw new InvalidOperationException("No hay tipos de vista de corte.");
  // A given type name resolves exact first, then by substring, and an error lists every section
  // type. Without a name, the first type from the collector is used.
  var tipo = !string.IsNullOrWhiteSpace(tipoTexto)
   ? (tipos.FirstOrDefault(t => string.Equals(t.Name, tipoTexto, StringComparison.OrdinalIgnoreCase))
      ?? tipos.FirstOrDefault(t => t.Name.IndexOf(tipoTexto!, StringComparison.OrdinalIgnoreCase) >= 0)
      ?? throw new InvalidOperationException("No existe el tipo de corte \"" + tipoTexto + "\". Disponibles: " + string.Join(", ", tipos.Select(t => t.Name))))
   : tipos[0];

  Autodesk.Revit.DB.View? vistaPlantilla = null;
  if (!string.IsNullOrWhiteSpace(plantilla))
  {
   // Templates must match the whole name, ignoring case. Unlike the other lookups, there is no
   // substring fallback.
   var plantillas = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>().Where(x => x.IsTemplate).ToList();
   vistaPlantilla = plantillas.FirstOrDefault(x => string.Equals(x.Name, plantilla, StringComparison.OrdinalIgnoreCase))
    ?? throw new InvalidOperationException("No existe la plantilla \"" + plantilla + "\".");
  }

  // Sistema de la línea: X horizontal a lo largo, Y vertical (Z), Z = dirección de la vista.
  var x = (p1 - p0).Normalize();
  // Y is world up, so the section's vertical is always true vertical. Z = x × Y is horizontal and
  // at right angles to the cut line. For example, x = (1,0,0) gives z = (0,-1,0).
  var y = Autodesk.Revit.DB.XYZ.BasisZ;
  var z = x.CrossProduct(y);
  var t = Autodesk.Revit.DB.Transform.Identity;
  // The origin sits at the midpoint, so the box spans minus to plus half the length along X.
  t.Origin = (p0 + p1) / 2;
  t.BasisX = x;
  t.BasisY = y;
  t.BasisZ = z;
  // The box runs in local coordinates: X over the full line length, Y from z_min to z_max in feet,
  // and Z from -depth to 0. For start (0,0) and end (10,0) m, the length is 32.81 ft, so Min.X is
  // -16.40 and Max.X is 16.40.
  var caja = new Autodesk.Revit.DB.BoundingBoxXYZ
  {
   Transform = t,
   Min = new Autodesk.Revit.DB.XYZ(-longitud / 2, zMin * PiesPorMetro, -prof),
   Max = new Autodesk.Revit.DB.XYZ(longitud / 2, zMax * PiesPorMetro, 0),
  };

  // The lambda assigns id and final, and both are read after the transaction ends.
  long id = 0;
  string final = string.Empty;
  var errores = EnTransaccionConAvisos(doc, "crear corte", () =>
  {
   var sc = Autodesk.Revit.DB.ViewSection.CreateSection(doc, tipo.Id, caja);
   if (vistaPlantilla is not null) sc.ViewTemplateId = vistaPlantilla.Id;
   if (escala.HasValue) sc.Scale = escala.Value;
   // NombreUnico receives a test that reports whether any view already uses a candidate name. A
   // name is set only when one was given.
   if (!string.IsNullOrWhiteSpace(nombre)) sc.Name = NombreUnico(n =>
    new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View)).Any(x => x.Name == n), nombre!);
   id = Id(sc);
   final = sc.Name;
  });

  // The new view is fetched again by id so the plan endpoints can be expressed in its coordinates.
  var vista = (Autodesk.Revit.DB.View)doc.GetElement(ElementIdConverter.ToElementId(id));
  return Respuesta("ids", new[] { id }, new List<string>(), errores, w =>
  {
   w.WriteString("name", final);
   ParJson(w, "start_in_view", CoordenadasEnVista(vista, p0));
   ParJson(w, "end_in_view", CoordenadasEnVista(vista, p1));
  });
 }

 /// <summary>
 /// Recorta un corte o un alzado en horizontal (x) y vertical (z), en metros, y
 /// opcionalmente su profundidad.
 /// </summary>
 static string RecorteDeCorte(Autodesk.Revit.DB.Document doc, JsonElement a)
 {
  var trabajo = new SectionCropJob();
  long vid = Args.Largo(a, "view_id") ?? throw new InvalidOperationException("Falta view_id.");
  trabajo.Section = (ElementoPorId(doc, vid) as Autodesk.Revit.DB.ViewSection)
   ?? throw new InvalidOperationException("La vista no es un corte ni un alzado.");
  // The crop box bounds are local to its transform, whose origin and BasisX are used to map the
  // requested values.
  var cb = trabajo.Section.CropBox;
  trabajo.SectionTransform = cb.Transform;
  var derecha = new Autodesk.Revit.DB.XYZ(trabajo.Section.RightDirection.X, trabajo.Section.RightDirection.Y, 0).Normalize();
  // OriginU is the view origin's position along the crop box X axis, measured from the box origin.
  trabajo.OriginU = (trabajo.Section.Origin - trabajo.SectionTransform.Origin).DotProduct(trabajo.SectionTransform.BasisX);
  // signo is +1 when the view's horizontal right direction agrees with the box X axis, and -1
  // otherwise. ToSectionU receives it through the job.
  trabajo.signo = derecha.DotProduct(trabajo.SectionTransform.BasisX) >= 0 ? 1 : -1;

  // The current bounds are the defaults, so any pair that is not given keeps its existing values.
  trabajo.minU = cb.Min.X;
  trabajo.maxU = cb.Max.X;
  trabajo.minV = cb.Min.Y;
  trabajo.maxV = cb.Max.Y;
  trabajo.minW = cb.Min.Z;
  trabajo.maxW = cb.Max.Z;
  double xMin = Numero(a, "x_min", double.NaN), xMax = Numero(a, "x_max", double.NaN);
  double zMin = Numero(a, "z_min", double.NaN), zMax = Numero(a, "z_max", double.NaN);
  // A bound changes only when both values of the pair are present. Min and Max sort them, so x_min
  // 5 with x_max 2 still gives a valid range.
  if (!double.IsNaN(xMin) && !double.IsNaN(xMax)) { var u1 = trabajo.ToSectionU(xMin); var u2 = trabajo.ToSectionU(xMax); trabajo.minU = Math.Min(u1, u2); trabajo.maxU = Math.Max(u1, u2); }
  if (!double.IsNaN(zMin) && !double.IsNaN(zMax)) { var v1 = trabajo.ToSectionHeight(zMin); var v2 = trabajo.ToSectionHeight(zMax); trabajo.minV = Math.Min(v1, v2); trabajo.maxV = Math.Max(v1, v2); }
  trabajo.prof = Numero(a, "depth_m", double.NaN);
  // maxW stays fixed and minW moves back by the depth, which is at least 0.05 m. For example,
  // depth 2 gives minW = maxW - 6.56 ft.
  if (!double.IsNaN(trabajo.prof)) trabajo.minW = trabajo.maxW - Math.Max(0.05, trabajo.prof) * PiesPorMetro;
  var avisos = EnTransaccionConAvisos(doc, "recorte de corte", trabajo.ApplyCropBox);
  return Respuesta("ids", new[] { vid }, new List<string>(), avisos, null);
 }

 /// <summary>Rango de vista de una planta (recortes verticales del nivel).</summary>
 static string RangoDeVista(Autodesk.Revit.DB.Document doc, JsonElement a)
 {
  // ReadOffset adds one plane/value pair to valores for each key that is present.
  var trabajo = new ViewRangeJob();
  trabajo.Arguments = a;
  long vid = Args.Largo(trabajo.Arguments, "view_id") ?? throw new InvalidOperationException("Falta view_id.");
  trabajo.ViewPlan = (ElementoPorId(doc, vid) as Autodesk.Revit.DB.ViewPlan) ?? throw new InvalidOperationException("La vista no es una planta.");
  // A plan with no generating level is rejected before any offsets are read.
  trabajo.nivel = trabajo.ViewPlan.GenLevel ?? throw new InvalidOperationException("La planta no tiene nivel asociado.");
  trabajo.valores = new List<(Autodesk.Revit.DB.PlanViewPlane, double)>();
  trabajo.ReadOffset("top_m", Autodesk.Revit.DB.PlanViewPlane.TopClipPlane);
  trabajo.ReadOffset("cut_m", Autodesk.Revit.DB.PlanViewPlane.CutPlane);
  trabajo.ReadOffset("bottom_m", Autodesk.Revit.DB.PlanViewPlane.BottomClipPlane);
  trabajo.ReadOffset("depth_m", Autodesk.Revit.DB.PlanViewPlane.ViewDepthPlane);
  // If no plane key is given, the call throws before opening a transaction.
  if (trabajo.valores.Count == 0) throw new InvalidOperationException("Indique al menos uno: cut_m, top_m, bottom_m, depth_m.");
  var avisos = EnTransaccionConAvisos(doc, "rango de vista", trabajo.ApplyViewRange);
  return Respuesta("ids", new[] { vid }, new List<string>(), avisos, null);
 }

 /// <summary>Edita textos independientes, en lote («notes»).</summary>
 static string EditarTextos(Autodesk.Revit.DB.Document doc, JsonElement a)
 {
  var trabajo = new TextEditJob();
  trabajo.doc = doc;
  // ListaObligatoria supplies the "notes" array limited to MaximoPorLlamada. UpdateTexts fills
  // hechos and errores inside the transaction.
  trabajo.lista = ListaObligatoria(a, "notes", MaximoPorLlamada);
  trabajo.hechos = new List<long>();
  trabajo.errores = new List<string>();
  var avisos = EnTransaccionConAvisos(trabajo.doc, "editar textos", trabajo.UpdateTexts);
  return Respuesta("ids", trabajo.hechos, trabajo.errores, avisos, null);
 }

 /// <summary>Títulos de ventanas, en lote («items»).</summary>
 static string TitulosDeVentanas(Autodesk.Revit.DB.Document doc, JsonElement a)
 {
  var trabajo = new ViewportLabelUpdater();
  trabajo.doc = doc;
  trabajo.lista = ListaObligatoria(a, "items", MaximoPorLlamada);
  // Each entry holds an id, an array of numbers and one number. Only the ids go into "ids", and
  // WriteLabels writes the rest.
  trabajo.hechos = new List<(long, double[], double)>();
  trabajo.errores = new List<string>();
  var avisos = EnTransaccionConAvisos(trabajo.doc, "títulos de ventanas", trabajo.UpdateViewports);
  return Respuesta("ids", trabajo.hechos.Select(h => h.Item1), trabajo.errores, avisos, new Action<Utf8JsonWriter>(trabajo.WriteLabels));
 }

 /// <summary>
 /// Cara horizontal (superior o inferior) de un elemento que se pueda acotar. Primero se
 /// busca en la geometría de la vista y, si no, en la del modelo.
 /// </summary>
 static Autodesk.Revit.DB.Reference CaraHorizontal(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View vista, Autodesk.Revit.DB.Element e, bool superior, out double z)
 {
  // The search state passes by ref through FindTopFace, so the best face and its value persist
  // across the traversal.
  var busqueda = new FaceHitSearch();
  busqueda.doc = doc;
  busqueda.CurrentElement = e;
  // For a bottom face the search runs along -Z.
  busqueda.dir = superior ? Autodesk.Revit.DB.XYZ.BasisZ : -Autodesk.Revit.DB.XYZ.BasisZ;
  busqueda.mejor = null;
  // Negative infinity lets the first candidate face replace the initial value.
  busqueda.mejorValor = double.NegativeInfinity;
  // View-specific geometry is searched first, then model geometry with no view. The first pass
  // that finds a face returns.
  foreach (bool conVista in new[] { true, false })
  {
   var opciones = new Autodesk.Revit.DB.Options { ComputeReferences = true };
   if (conVista) opciones.View = vista;
   var geometria = busqueda.CurrentElement.get_Geometry(opciones);
   if (geometria == null) continue;
   FindTopFace(geometria, Autodesk.Revit.DB.Transform.Identity, null, 0, ref busqueda);
   if (busqueda.mejor != null)
   {
    // For bottom faces the stored value is negated to give z, because the search ran along -Z.
    z = superior ? busqueda.mejorValor : -busqueda.mejorValor;
    return busqueda.mejor;
   }
  }
  // This is reached only when both geometry passes produced no face.
  throw new InvalidOperationException("el elemento " + Id(busqueda.CurrentElement) + " no tiene una cara " + (superior ? "superior" : "inferior") + " que se pueda acotar");
 }

 /// <summary>
 /// Cotas de nivel (cotas de elevación) de los elementos indicados en «items».
 /// «spot_type» elige el tipo de cota por nombre exacto o parcial.
 /// </summary>
 static string CrearCotasDeNivel(Autodesk.Revit.DB.Document doc, UIDocument uidoc, JsonElement a)
 {
  var trabajo = new LevelSpotDimJob();
  trabajo.doc = doc;
  trabajo.ActiveView = VistaDe(trabajo.doc, uidoc, a, "view_id");
  trabajo.lista = ListaObligatoria(a, "items", MaximoPorLlamada);
  // tipo stays null unless spot_type names a type.
  trabajo.tipo = null;
  trabajo.tipoTexto = Args.Texto(a, "spot_type");
  if (!string.IsNullOrWhiteSpace(trabajo.tipoTexto))
  {
   var todos = new Autodesk.Revit.DB.FilteredElementCollector(trabajo.doc).OfClass(typeof(Autodesk.Revit.DB.SpotDimensionType)).Cast<Autodesk.Revit.DB.SpotDimensionType>().ToList();
   // The job's predicates try an exact match, then a substring match. On failure, the error lists
   // every spot elevation type.
   trabajo.tipo = todos.FirstOrDefault(trabajo.MatchesTypeExact)
    ?? todos.FirstOrDefault(trabajo.MatchesTypeContains)
    ?? throw new InvalidOperationException("No existe el tipo de cota de elevación \"" + trabajo.tipoTexto + "\". Disponibles: " + string.Join(", ", todos.Select(t => t.Name)));
  }
  trabajo.creadas = new List<long>();
  trabajo.errores = new List<string>();
  var avisos = EnTransaccionConAvisos(trabajo.doc, "cotas de nivel", trabajo.CreateSpotElevations);
  return Respuesta("ids", trabajo.creadas, trabajo.errores, avisos, new Action<Utf8JsonWriter>(trabajo.WriteCreatedValues));
 }

 /// <summary>
 /// Familias colocadas en una vista, en lote («items»).
 /// </summary>
 static string ColocarFamiliaDeVista(Autodesk.Revit.DB.Document doc, UIDocument uidoc, JsonElement a)
 {
  // The job gets the resolved view, the capped "items" array and empty result lists.
  // CreateFamilyInstances fills those lists inside the transaction.
  var trabajo = new FamilyInstancePlacer();
  trabajo.doc = doc;
  trabajo.ActiveView = VistaDe(trabajo.doc, uidoc, a, "view_id");
  trabajo.lista = ListaObligatoria(a, "items", MaximoPorLlamada);
  trabajo.creadas = new List<long>();
  trabajo.errores = new List<string>();
  var avisos = EnTransaccionConAvisos(trabajo.doc, "familias de vista", trabajo.CreateFamilyInstances);
  return Respuesta("ids", trabajo.creadas, trabajo.errores, avisos, null);
 }

 static Autodesk.Revit.DB.Category CategoriaPorTexto(Autodesk.Revit.DB.Document doc, string texto)
 {
  // The text is trimmed before both the OST_ test and the name comparison.
  var t = texto.Trim();
  // «OST_Rooms»/«OST_WallSweep»: nombre interno.
  if (t.StartsWith("OST_", StringComparison.OrdinalIgnoreCase) && Enum.TryParse(t, ignoreCase: true, out Autodesk.Revit.DB.BuiltInCategory interna))
   return Autodesk.Revit.DB.Category.GetCategory(doc, interna) ?? throw new InvalidOperationException("La categoría " + t + " no existe en este proyecto.");
  // Si no, por nombre visible, exacto o parcial.
  var todas = doc.Settings.Categories.Cast<Autodesk.Revit.DB.Category>().ToList();
  // The substring fallback takes the first match in the document's category order, which is not
  // sorted.
  return todas.FirstOrDefault(c => string.Equals(c.Name, t, StringComparison.OrdinalIgnoreCase))
   ?? todas.FirstOrDefault(c => c.Name.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)
   ?? throw new InvalidOperationException("No existe la categoría \"" + t + "\".");
 }

 static Autodesk.Revit.DB.Color ColorOpcional(JsonElement a)
 {
  // The channel reader keeps the "color" array, which ReadChannelByte reads by index.
  var canales = new ChannelValues();
  // Colour needs an object with a "color" array of at least three entries. Anything else returns
  // null, and the caller then leaves colours unchanged.
  if (!(a.ValueKind == JsonValueKind.Object && a.TryGetProperty("color", out canales.Payload) && canales.Payload.ValueKind == JsonValueKind.Array) || canales.Payload.GetArrayLength() < 3) return null!;
  // Only the first three entries are used, and any extra entries are ignored.
  return new Autodesk.Revit.DB.Color(ReadChannelByte(0, ref canales), ReadChannelByte(1, ref canales), ReadChannelByte(2, ref canales));
 }

 /// <summary>
 /// Visibilidad y gráficos por categoría, en la propia vista. «items» es opcional: sin él
 /// solo se lee (devuelve las categorías ocultas).
 /// </summary>
 static string VisibilidadDeCategorias(Autodesk.Revit.DB.Document doc, JsonElement a)
 {
  var trabajo = new CategoryStyler();
  trabajo.doc = doc;
  long vid = Args.Largo(a, "view_id") ?? throw new InvalidOperationException("Falta view_id.");
  trabajo.ActiveView = ElementoPorId(trabajo.doc, vid) as Autodesk.Revit.DB.View ?? throw new InvalidOperationException("El id no es una vista.");
  // "items" counts only as a non-empty array. Otherwise the call only reads the view.
  bool hayLista = a.TryGetProperty("items", out trabajo.items) && trabajo.items.ValueKind == JsonValueKind.Array && trabajo.items.GetArrayLength() > 0;
  trabajo.hechos = new List<string>();
  trabajo.errores = new List<string>();
  trabajo.avisos = new List<string>();
  if (hayLista)
  {
   // A transaction opens only when there are items, so without them avisos stays an empty list.
   trabajo.avisos = EnTransaccionConAvisos(trabajo.doc, "visibilidad por categoría", trabajo.ApplyCategoryOverrides);
  }
  // The hidden list is read after any changes, so the response shows the updated state.
  trabajo.ocultas = new List<string>();
  foreach (Autodesk.Revit.DB.Category c in trabajo.doc.Settings.Categories)
  {
   // Any exception from the check is swallowed, so one category cannot stop the scan.
   try { if (trabajo.ActiveView.GetCategoryHidden(c.Id)) trabajo.ocultas.Add(c.Name); } catch (Exception) { }
   // Subcategories are listed only under Lines, reported as "Lines-name: style-name".
   if (c.Id.Equals(new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_Lines)))
   {
    foreach (Autodesk.Revit.DB.Category sub in c.SubCategories)
    {
     try { if (trabajo.ActiveView.GetCategoryHidden(sub.Id)) trabajo.ocultas.Add(c.Name + ": " + sub.Name); } catch (Exception) { }
    }
   }
  }
  // The template name is reported, or null when the view has no template.
  trabajo.plantilla = trabajo.ActiveView.ViewTemplateId != Autodesk.Revit.DB.ElementId.InvalidElementId ? trabajo.doc.GetElement(trabajo.ActiveView.ViewTemplateId)?.Name : null;
  return JsonOut.Escribir(trabajo.WriteStyleResult);
 }

 /// <summary>
 /// Modifica los gráficos de elementos en una vista: medio tono, color y grosor, o los
 /// restablece (reset). «line_weight» de 1 a 16; 0 lo deja como está.
 /// </summary>
 static string ModificarGraficos(Autodesk.Revit.DB.Document doc, UIDocument uidoc, JsonElement a)
 {
  var v = VistaDe(doc, uidoc, a, "view_id");
  var ids = IdsDe(doc, a, MaximoPorLlamada);
  // Reset applies only when "reset" is exactly true. A missing value counts as false.
  bool reset = Booleano(a, "reset") == true;
  bool? medio = Booleano(a, "halftone");
  var color = ColorOpcional(a);
  // The line weight defaults to 0 and is limited to the range 0 to 16.
  int grosor = Args.Entero(a, "line_weight", 0, 0, 16);
  var hechos = new List<long>();
  var errores = new List<string>();
  var avisos = EnTransaccionConAvisos(doc, "modificar gráficos", () =>
  {
   foreach (var id in ids)
   {
    // UnoDelLote runs one element at a time and reports failures under this label in errores, so
    // the rest of the batch continues.
    UnoDelLote(doc, "elemento " + ToLongId(id), errores, () =>
    {
     // Reset starts from empty overrides and clears everything. Otherwise the element's current
     // overrides are edited, so settings that were not requested stay as they are.
     var opciones = reset ? new Autodesk.Revit.DB.OverrideGraphicSettings() : v.GetElementOverrides(id);
     if (!reset)
     {
      if (medio.HasValue) opciones.SetHalftone(medio.Value);
      // The same colour goes to both projection and cut lines.
      if (color is not null) { opciones.SetProjectionLineColor(color); opciones.SetCutLineColor(color); }
      if (grosor > 0) { opciones.SetProjectionLineWeight(grosor); opciones.SetCutLineWeight(grosor); }
     }
     v.SetElementOverrides(id, opciones);
     // The id is recorded only after SetElementOverrides returns without error.
     hechos.Add(ToLongId(id));
    });
   }
  });
  return Respuesta("ids", hechos, errores, avisos, null);
 }
}
}
