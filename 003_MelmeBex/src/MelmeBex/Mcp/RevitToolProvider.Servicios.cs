/*
 * The small services and helpers the handler pieces call by name: changing an element's type,
 * listing the rebar of hosts, reporting annotation boxes and their overlaps, placing an opening in
 * a wall, reading and writing a tag's text, and the view, point and script helpers of the code
 * and detail tools.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelmeBex.Mcp
{
    public sealed partial class RevitToolProvider
    {
        /// <summary>Categorías que no cuentan para el encuadre de un render (cámaras, cajas de sección...).</summary>
        private static readonly HashSet<string> FueraDelEncuadre = new HashSet<string>
        {
            nameof(BuiltInCategory.OST_Cameras), nameof(BuiltInCategory.OST_SectionBox), nameof(BuiltInCategory.OST_Viewers),
            nameof(BuiltInCategory.OST_ProjectBasePoint), nameof(BuiltInCategory.OST_SharedBasePoint), nameof(BuiltInCategory.OST_Topography),
        };

        /// <summary>Los ángulos de un render sin «angles».</summary>
        private static readonly string[] AngulosPorDefecto = { "iso_se" };

        private static string TipoDeVistaAmigable(View v) => v.ViewType.ToString();

        /// <summary>Id de cada vista colocada en una lámina y el número de esa lámina.</summary>
        private static Dictionary<long, string> VistasEnLaminas(Document doc)
        {
            var mapa = new Dictionary<long, string>();
            foreach (Viewport vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>())
                if (doc.GetElement(vp.SheetId) is ViewSheet s) mapa[ElementIdConverter.ToLong(vp.ViewId)] = s.SheetNumber;
            return mapa;
        }

        private static void EscribirVista(System.Text.Json.Utf8JsonWriter w, Document doc, View v, Dictionary<long, string> laminas, bool detalle)
        {
            w.WriteNumber("id", Id(v));
            w.WriteString("name", v.Name);
            w.WriteString("type", TipoDeVistaAmigable(v));
            w.WriteNumber("scale", v.Scale);
            JsonOut.TextoONulo(w, "sheet", laminas.TryGetValue(Id(v), out string n) ? n : null);
            if (detalle) JsonOut.TextoONulo(w, "level", v.GenLevel?.Name);
        }

        private static XYZ PuntoXYZ(JsonElement a, string campo) =>
            Pies(PuntoOpcional(a, campo) ?? throw new InvalidOperationException("Falta " + campo + "."), 0d);

        /// <summary>El centro de un rectángulo [x0, y0, x1, y1] en metros, en pies.</summary>
        private static XYZ PuntoPies(JsonElement a, string campo)
        {
            double[] r = PuntoOpcional(a, campo) ?? throw new InvalidOperationException("Falta " + campo + ".");
            return r.Length >= 4
                ? new XYZ((r[0] + r[2]) / 2 * PiesPorMetro, (r[1] + r[3]) / 2 * PiesPorMetro, 0)
                : Pies(r, 0d);
        }

        private static void GirarSobreZ(Document doc, Element e, XYZ punto, double radianes) =>
            ElementTransformUtils.RotateElement(doc, e.Id, Line.CreateBound(punto, punto + XYZ.BasisZ), radianes);

        /// <summary>Un tipo de etiqueta pedido en «tag_type», o null para el de la categoría.</summary>
        private static FamilySymbol EtiquetaDe(Document doc, JsonElement t, Category categoria) =>
            SimboloOpcional(doc, Args.Texto(t, "tag_type"));

        private static FamilySymbol BuscarEnColeccion(Document doc, BuiltInCategory categoria, string texto) =>
            new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Category != null && s.Category.Id.Value == (long)categoria)
                .FirstOrDefault(s => string.Equals(s.Name, texto, StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(GetSymbolDisplayName(s), texto, StringComparison.OrdinalIgnoreCase));

        /// <summary>«axis»: "vertical" apila etiquetas a lo largo del eje vertical de la vista.</summary>
        private static bool PorEjeDeLaVista(JsonElement t) =>
            string.Equals(Args.Texto(t, "axis"), "vertical", StringComparison.OrdinalIgnoreCase);

        /// <summary>La esquina superior de la caja en la vista: arriba a la derecha, o arriba a la izquierda en vertical.</summary>
        private static XYZ TopeDeCaja(XYZ min, XYZ max, View v, bool vertical)
        {
            XYZ centro = (min + max) / 2.0;
            XYZ mitad = (max - min) / 2.0;
            double derecha = Math.Abs(mitad.DotProduct(v.RightDirection));
            double arriba = Math.Abs(mitad.DotProduct(v.UpDirection));
            return centro + v.UpDirection * arriba + v.RightDirection * (vertical ? -derecha : derecha);
        }

        /// <summary>Eje de avance (x) o de subida (y) de las etiquetas, en la vista.</summary>
        private static XYZ EjeDeLaVista(View v, BoundingBoxXYZ b, bool vertical, bool x) =>
            vertical ? (x ? v.UpDirection : -v.RightDirection) : (x ? v.RightDirection : v.UpDirection);

        // ----- código ------------------------------------------------------

        /// <summary>
        /// The script source: the header usings, a class McpScript whose Run takes the session
        /// objects and runs the caller's code, the caller's members, and the Guardar helper.
        /// lineaInicio is the 1-based line where the code starts; areas are the caller's spans.
        /// </summary>
        private static string ArmarScript(string codigo, string miembros, out int lineaInicio, out List<Microsoft.CodeAnalysis.Text.TextSpan> areas)
        {
            var sb = new StringBuilder(CabeceraDeScript);
            sb.Append("public static class McpScript\n{\n");
            sb.Append("    public static List<string> __registro = new List<string>();\n");
            sb.Append("    static void Log(object o) { __registro.Add(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture)); }\n");
            sb.Append("    public static object Run(UIApplication app, UIDocument uidoc, Document doc, Autodesk.Revit.UI.Selection.Selection sel, JsonElement input, List<string> log)\n    {\n");
            areas = new List<Microsoft.CodeAnalysis.Text.TextSpan>();
            lineaInicio = sb.ToString().Count(c => c == '\n') + 1;
            int inicio = sb.Length;
            sb.Append(codigo).Append('\n');
            areas.Add(new Microsoft.CodeAnalysis.Text.TextSpan(inicio, sb.Length - inicio));
            sb.Append("        return null;\n    }\n");
            if (!string.IsNullOrWhiteSpace(miembros))
            {
                inicio = sb.Length;
                sb.Append(miembros).Append('\n');
                areas.Add(new Microsoft.CodeAnalysis.Text.TextSpan(inicio, sb.Length - inicio));
            }
            sb.Append(AyudaGuardar).Append("}\n");
            return sb.ToString();
        }

        /// <summary>Referencias del script: las del proceso que tienen archivo, una vez por proceso.</summary>
        private static List<Microsoft.CodeAnalysis.MetadataReference> ReferenciasDeCompilacion() =>
            _referencias ??= AppDomain.CurrentDomain.GetAssemblies()
                .Where(x => !x.IsDynamic && !string.IsNullOrEmpty(x.Location))
                .Select(x => (Microsoft.CodeAnalysis.MetadataReference)Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(x.Location))
                .ToList();

        private static string LineaDeScript(int posicion, int lineaInicio, string fuente)
        {
            int linea = fuente.Substring(0, Math.Min(posicion, fuente.Length)).Count(c => c == '\n') + 1 - lineaInicio + 1;
            return linea >= 1 ? "línea " + linea + ": " : "miembros: ";
        }

        private static string TraducirMensaje(Microsoft.CodeAnalysis.Diagnostic d, int lineaInicio, string fuente) =>
            LineaDeScript(d.Location.SourceSpan.Start, lineaInicio, fuente) + d.GetMessage(CultureInfo.InvariantCulture);

        private static void EscribirProhibidos(System.Text.Json.Utf8JsonWriter w, List<(int Linea, string Motivo)> prohibidos, int lineaInicio, string fuente)
        {
            w.WriteStartObject();
            w.WriteBoolean("ok", false);
            w.WriteString("stage", "policy");
            ListaDeTextos(w, "errors", prohibidos.Take(20).Select(p => LineaDeScript(p.Linea, lineaInicio, fuente) + "no se permite " + p.Motivo));
            w.WriteEndObject();
        }

        private static void EscribirTraza(System.Text.Json.Utf8JsonWriter w, string error) => w.WriteString("error", error);

        // ----- servicios ------------------------------------------------------

        /// <summary>Cambia el tipo de un elemento por otro de su categoría, buscado por nombre.</summary>
        private static class SwapTipoServicio
        {
            internal static ElementId CambiarTipo(Document doc, Element actual, string texto, out string problema)
            {
                problema = null;
                if (actual == null) { problema = "no existe"; return ElementId.InvalidElementId; }
                var tipos = new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>()
                    .Where(t => t.Category != null && actual.Category != null && t.Category.Id == actual.Category.Id).ToList();
                ElementType tipo = tipos.FirstOrDefault(t => string.Equals(t.Name, texto, StringComparison.OrdinalIgnoreCase))
                                   ?? tipos.FirstOrDefault(t => string.Equals(GetTypeLabel(t), texto, StringComparison.OrdinalIgnoreCase));
                if (tipo == null) { problema = "no hay un tipo \"" + texto + "\" de su categoría"; return ElementId.InvalidElementId; }
                actual.ChangeTypeId(tipo.Id);
                return actual.Id;
            }
        }

        /// <summary>Las armaduras alojadas en cada anfitrión.</summary>
        private static class ArmadurasServicio
        {
            internal static void SerializarArmadurasDeAnfitriones(Document doc, List<long> anfitriones, System.Text.Json.Utf8JsonWriter w)
            {
                var armaduras = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();
                w.WriteStartObject();
                w.WriteStartArray("hosts");
                foreach (long host in anfitriones)
                {
                    w.WriteStartObject();
                    w.WriteNumber("host_id", host);
                    w.WriteStartArray("rebar_ids");
                    foreach (Rebar r in armaduras.Where(r => ElementIdConverter.ToLong(r.GetHostId()) == host)) w.WriteNumberValue(Id(r));
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
        }

        /// <summary>Las cajas de las anotaciones de una vista y, si se piden, los pares que se solapan.</summary>
        private static class ColisionesServicio
        {
            internal static void Serializar(long vista, List<Caja> cajas, bool solapes, int limite, System.Text.Json.Utf8JsonWriter w)
            {
                w.WriteStartObject();
                w.WriteNumber("view_id", vista);
                w.WriteNumber("count", cajas.Count);
                w.WriteStartArray("annotations");
                foreach (Caja c in cajas.Take(limite))
                {
                    w.WriteStartObject();
                    w.WriteNumber("id", c.Id);
                    w.WriteString("type", c.Tipo);
                    w.WriteStartArray("box_m");
                    foreach (double v in new[] { c.X0, c.Y0, c.X1, c.Y1 }) w.WriteNumberValue(Redondear(v * 0.3048));
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                if (solapes)
                {
                    w.WriteStartArray("overlaps");
                    int n = 0;
                    for (int i = 0; i < cajas.Count && n < limite; i++)
                        for (int j = i + 1; j < cajas.Count && n < limite; j++)
                        {
                            Caja a = cajas[i], b = cajas[j];
                            if (Math.Min(a.X1, b.X1) <= Math.Max(a.X0, b.X0) || Math.Min(a.Y1, b.Y1) <= Math.Max(a.Y0, b.Y0)) continue;
                            w.WriteStartArray(); w.WriteNumberValue(a.Id); w.WriteNumberValue(b.Id); w.WriteEndArray();
                            n++;
                        }
                    w.WriteEndArray();
                }
                w.WriteEndObject();
            }
        }

        /// <summary>Coloca la familia de hueco en el muro, en el punto dado.</summary>
        private static class BrepFactory
        {
            internal static FamilyInstance CrearHueco(Document doc, FamilySymbol simbolo, Wall muro, XYZ centro) =>
                doc.Create.NewFamilyInstance(centro, simbolo, muro, doc.GetElement(muro.LevelId) as Level, StructuralType.NonStructural)
                ?? throw new InvalidOperationException("Revit no colocó el hueco.");
        }

        /// <summary>
        /// El texto de una etiqueta que el usuario controla: el comentario del elemento etiquetado,
        /// con una parte visible y el texto tras el enlace.
        /// </summary>
        private static class TextoEtiquetaServicio
        {
            internal sealed class Texto
            {
                public bool Visible = true;
                public string TrasEnlace = string.Empty;
                public void CambiarTextoTrasEnlace(string texto) => TrasEnlace = texto ?? string.Empty;

                public void Escribir(IndependentTag etiqueta)
                {
                    Parameter p = Comentario(etiqueta) ?? throw new InvalidOperationException("el elemento etiquetado no tiene comentarios");
                    if (p.IsReadOnly) throw new InvalidOperationException("el comentario del elemento es de solo lectura");
                    p.Set(Visible ? TrasEnlace : string.Empty);
                }
            }

            private static Parameter Comentario(IndependentTag etiqueta)
            {
                ElementId id = etiqueta.GetTaggedLocalElementIds().FirstOrDefault();
                return id == null ? null : etiqueta.Document.GetElement(id)?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            }

            internal static Texto Leer(IndependentTag etiqueta)
            {
                string actual = Comentario(etiqueta)?.AsString() ?? string.Empty;
                return new Texto { TrasEnlace = actual, Visible = actual.Length > 0 };
            }

            internal static void InvertirParteVisible(Texto texto) => texto.Visible = !texto.Visible;
        }
    }
}
