/*
 * The shared helpers the handler pieces call: reading optional JSON values, turning metre
 * coordinates into feet, resolving the target view, running a change in a transaction that keeps
 * the warnings it silenced, running one batch item while recording its failure, and writing the
 * common JSON answer. Also the per-call entry that opens the image list, and the time limit of a
 * call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelmeBex.Mcp
{
    public sealed partial class RevitToolProvider
    {
        /// <summary>
        /// Opens the per-thread image list for one call, so MostrarImagen collects into the
        /// caller's list, and closes it when the call ends.
        /// </summary>
        private string Ejecutar(string nombre, JsonElement a, UIApplication app, List<ToolImage> imagenes)
        {
            _imagenes = imagenes;
            try { return Ejecutar(nombre, a, app); }
            finally { _imagenes = null; }
        }

        /// <summary>Límite de espera de una llamada: el código, los lotes y los renders tardan más.</summary>
        private static TimeSpan LimitePara(string nombre) => nombre switch
        {
            "revit_execute_code" or "revit_run_batch" or "revit_render" => TimeSpan.FromMinutes(30),
            _ => TimeSpan.FromMinutes(2),
        };

        private static bool? Booleano(JsonElement a, string campo)
        {
            if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(campo, out var v)) return null;
            return v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            };
        }

        /// <summary>[x, y] o [x, y, z] en metros, o null si falta.</summary>
        private static double[] PuntoOpcional(JsonElement a, string campo)
        {
            if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(campo, out var v) || v.ValueKind != JsonValueKind.Array) return null;
            var p = v.EnumerateArray().Select(x => x.GetDouble()).ToArray();
            if (p.Length < 2) throw new InvalidOperationException(campo + " necesita al menos [x, y].");
            return p;
        }

        /// <summary>
        /// El arreglo obligatorio <paramref name="campo"/>, con un máximo de elementos. The handler
        /// methods read it as a list and the job classes keep the JSON array itself.
        /// </summary>
        private static ListaJson ListaObligatoria(JsonElement a, string campo, int maximo = MaximoPorLlamada)
        {
            if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(campo, out var v) || v.ValueKind != JsonValueKind.Array || v.GetArrayLength() == 0)
                throw new InvalidOperationException("Falta " + campo + " (lista).");
            if (v.GetArrayLength() > maximo) throw new InvalidOperationException(campo + " admite como mucho " + maximo + " elementos.");
            var lista = new ListaJson { Arreglo = v };
            lista.AddRange(v.EnumerateArray());
            return lista;
        }

        private sealed class ListaJson : List<JsonElement>
        {
            public JsonElement Arreglo;
            public static implicit operator JsonElement(ListaJson l) => l.Arreglo;
            public int GetArrayLength() => Count;
        }

        /// <summary>Metros del JSON a pies; sin z se usa la dada.</summary>
        private static XYZ Pies(double[] c, double z) =>
            new XYZ(c[0] * PiesPorMetro, c[1] * PiesPorMetro, c.Length > 2 ? c[2] * PiesPorMetro : z);

        private static XYZ Pies(double[] c) => Pies(c, 0d);

        private static double Redondear(double metros) => Math.Round(metros, 4);

        /// <summary>La cota del plano de trabajo de la vista: el nivel de una planta, o 0.</summary>
        private static double PlanoDe(View v) => v.GenLevel?.Elevation ?? 0d;

        private static void PuntoJson(System.Text.Json.Utf8JsonWriter w, string nombre, XYZ p)
        {
            w.WriteStartArray(nombre);
            w.WriteNumberValue(Redondear(p.X * 0.3048));
            w.WriteNumberValue(Redondear(p.Y * 0.3048));
            w.WriteEndArray();
        }

        private static void ListaDeTextos(System.Text.Json.Utf8JsonWriter w, string nombre, IEnumerable<string> textos)
        {
            w.WriteStartArray(nombre);
            foreach (string t in textos) w.WriteStringValue(t);
            w.WriteEndArray();
        }

        private static bool EsJson(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return false;
            try { using (JsonDocument.Parse(texto)) return true; }
            catch (JsonException) { return false; }
        }

        /// <summary>La vista de <paramref name="campo"/> o, sin ella, la activa.</summary>
        private static View VistaDe(Document doc, UIDocument uidoc, JsonElement a, string campo)
        {
            long? id = Args.Largo(a, campo);
            if (id == null)
                return uidoc?.ActiveView ?? doc.ActiveView ?? throw new InvalidOperationException("No hay vista activa; indique " + campo + ".");
            return doc.GetElement(ElementIdConverter.ToElementId(id.Value)) as View
                ?? throw new InvalidOperationException("El id " + id + " no es una vista.");
        }

        private static FamilySymbol SimboloOpcional(Document doc, string texto) =>
            string.IsNullOrWhiteSpace(texto) ? null : BuscarSimbolo(doc, texto);

        private static TagOrientation Orientacion(string texto) =>
            string.Equals(texto?.Trim(), "vertical", StringComparison.OrdinalIgnoreCase) ? TagOrientation.Vertical : TagOrientation.Horizontal;

        private static void SilenciarAvisos(Transaction t, IFailuresPreprocessor avisos) =>
            t.SetFailureHandlingOptions(t.GetFailureHandlingOptions().SetFailuresPreprocessor(avisos).SetClearAfterRollback(true));

        /// <summary>
        /// Like EnTransaccion, and it returns the text of the warnings that were silenced, so the
        /// answer can pass them on.
        /// </summary>
        private static List<string> EnTransaccionConAvisos(Document doc, string nombre, Action trabajo)
        {
            var avisos = new AvisosSilenciados();
            using var t = new Transaction(doc, "Evvilin IA: " + nombre);
            SilenciarAvisos(t, avisos);
            t.Start();
            try
            {
                trabajo();
                t.Commit();
            }
            catch
            {
                if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                throw;
            }
            return avisos.Textos;
        }

        /// <summary>
        /// One batch item: its failure goes into <paramref name="errores"/> under its label and the
        /// batch goes on.
        /// </summary>
        private static void UnoDelLote(Document doc, string etiqueta, List<string> errores, Action accion)
        {
            try { accion(); }
            catch (Exception ex) { errores.Add(etiqueta + ": " + ex.Message); }
        }

        /// <summary>The common answer: the ids, then the item errors and warnings when there are any.</summary>
        private static string Respuesta(string campo, IEnumerable<long> ids, List<string> errores, List<string> avisos, Action<System.Text.Json.Utf8JsonWriter>? extra = null) =>
            RespuestaIds(campo, ids, w =>
            {
                if (errores.Count > 0) ListaDeTextos(w, "errors", errores);
                if (avisos.Count > 0) ListaDeTextos(w, "warnings", avisos);
                extra?.Invoke(w);
            });

        /// <summary>Nombres de tipo y familia que el JSON de las láminas y ventanas informa.</summary>
        private static class Parametros
        {
            internal enum Ref { TipoDeFamilia, Tipo, TipoDeElemento }

            internal static void Escribe(System.Text.Json.Utf8JsonWriter w, string nombre, Ref cual, Element e)
            {
                string valor = cual switch
                {
                    Ref.TipoDeFamilia => (e as ElementType)?.FamilyName,
                    Ref.Tipo => e?.Name,
                    _ => (e?.Document?.GetElement(e.GetTypeId()) as ElementType)?.Name,
                };
                JsonOut.TextoONulo(w, nombre, valor);
            }

            /// <summary>The stored default of a layout setting; none is stored, so the given value.</summary>
            internal static double PorDefecto(string clave, double valor) => valor;
        }

        private static class CategoryExtensions
        {
            internal static BuiltInCategory GetBuiltInCategory(Category c) => (BuiltInCategory)c.Id.Value;
        }

        private sealed class DelegateCache2
        {
            internal static readonly DelegateCache2 Shared = new DelegateCache2();
            /// <summary>A legend that is no template, to duplicate legends from.</summary>
            internal bool IsNonTemplateDraftingView(View v) => !v.IsTemplate && v.ViewType == ViewType.Legend;
            internal bool IsDraftingViewFamily(ViewFamilyType t) => t.ViewFamily == ViewFamily.Drafting;
        }

        /// <summary>The state the schedule build of the batch shares (see BuildSchedule).</summary>
        private sealed partial class ElementExportOptions
        {
            public Document doc;
            public Category cat;
            public List<string> campos = new List<string>();
            public List<string> errores = new List<string>();
            public JsonElement Spec;
            public bool? detallar;
            public string nombre;
            public long id;
            public string final = string.Empty;
            public Func<string, bool> NameExistsPredicate;
        }
    }
}
