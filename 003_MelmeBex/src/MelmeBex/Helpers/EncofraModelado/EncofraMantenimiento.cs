/*
 * Maintains formwork pieces in the active Revit document. Inventariar finds pieces among generic
 * models, walls and floors by a non-empty TELVIVIO_ENCOFRADO mark, and totals their stored area per
 * category. Recargar, Enviar and Borrar each start from that inventory, make all their edits
 * inside one transaction guarded by EncofraFallos, and close it through EncofraTransaccion.Cerrar.
 * Recargar and Enviar first make sure the parameters exist, and Recargar takes a second inventory
 * after closing so its message reflects the new areas. Expected conditions return a localized
 * message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Cuantificacion;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Localization;
using MelmeBex.Models.EncofraModelado;
using Diagnostics2;

namespace MelmeBex.Helpers.EncofraModelado
{
    /// <summary>
    /// MANTENIMIENTO del modelo encofrado: los tres actos que se hacen DESPUÉS de
    /// encofrar.
    /// <list type="bullet">
    ///   <item><description><b>Recargar</b>: el modelado de verdad es el volumen del sólido; los
    ///   parámetros visibles de planificación se refrescan a partir de él.</description></item>
    ///   <item><description><b>Enviar piezas a cuantificación</b>: cada pieza recibe la partida
    ///   que le toca de la hoja de criterios y pasa a <b>existir</b> para el pipeline de
    ///   cuantificación.</description></item>
    ///   <item><description><b>Borrar</b>: sólo las piezas de este encofrado. El resto del
    ///   modelo jamás se toca.</description></item>
    /// </list>
    ///
    /// <para>Las tres operaciones dan el recuento: recargar y enviar avisan con el número de
    /// piezas y el área que les acaba de alcanzar, y Borrar nombra cuántas ha borrado — un
    /// borrado sin número no se puede comprobar.</para>
    /// </summary>
    public static class EncofraMantenimiento
    {
        /// <summary>Unidad por la que se cuantifica el encofrado (criterios, pág. OBRA).</summary>
        private const string UNIDAD = "m2";

        /// <summary>Dónde vive una pieza del encofrado: modelo genérico, muros y suelos.</summary>
        private static readonly BuiltInCategory[] DONDE_VIVE =
        {
            BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors
        };

        // ════════════════════════════════════════════════════════════════ inventario

        /// <summary>
        /// Qué piezas de encofrado hay en el modelo y de qué tipo cada una.
        /// </summary>
        ///
        /// <remarks>
        /// Reconocer por parámetro y no por nombre o por familia: en el modelo viven suelos,
        /// muros, vigas y mil bichos más, y sólo éstos llevan marca.
        /// </remarks>
        public static EncofraInventario Inventariar(Document doc)
        {
            var inv = new EncofraInventario();
            // A null document yields an empty inventory, which callers read as no pieces because
            // Total is 0.
            if (doc == null) return inv;

            IList<Element> elements;
            try
            {
                // Only instances are gathered. If the collector throws, the inventory comes back
                // empty rather than partial.
                elements = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(DONDE_VIVE))
                    .ToList();
            }
            catch (Exception) { return inv; }

            // Qué definición de parámetro toca, una sola vez: así cada pieza se lee por
            // definición directa en lugar de resolver el NOMBRE en cada una.
            Definition marcaDef = DefinicionMarca(doc);

            foreach (var element in elements)
            {
                // When DefinicionMarca found nothing, marcaDef is null and Marca falls back to a
                // lookup by name for each piece.
                string clave = Marca(element, marcaDef);
                // An element with no mark, or with an empty or whitespace-only mark, is not a
                // formwork piece and stays out of both the list and the totals.
                if (string.IsNullOrWhiteSpace(clave)) continue;

                // The piece is listed before its key is checked against the schema, so a marked
                // piece with an unknown key is still counted, and Borrar still deletes it.
                inv.Piezas.Add(element);

                // An unknown key gives null, which GetValueOrDefault turns into the enum's default
                // value; that piece's area is then summed under that category.
                EncofraCategoria categoria = EncofraModeladoSchema.DesdeClave(clave).GetValueOrDefault();
                double areaM2 = AreaSellada(element);

                double previo;
                // Accumulates per category: two pieces of one category with 3.5 and 1.5 m² leave
                // 5.0 under that key, and AreaTotalM2 adds up all the keys.
                inv.AreaPorCategoria[categoria] = (inv.AreaPorCategoria.TryGetValue(categoria, out previo) ? previo : 0d) + areaM2;
            }

            return inv;
        }

        // ════════════════════════════════════════════════════════════════ recargar

        /// <summary>
        /// Refresca los parámetros visibles de planificación a partir del volumen del sólido.
        /// </summary>
        public static string Recargar(UIApplication uiApp)
        {
            Document doc = uiApp?.ActiveUIDocument?.Document;
            // Without an active document nothing is inventoried or written.
            if (doc == null || uiApp == null) return Lang.Get("Common_RevitContextUnavail");

            // Parameters are ensured before any transaction opens; if they cannot be created,
            // nothing in the model is touched.
            if (!EncofraModeladoParameters.Asegurar(doc, uiApp))
                return Lang.Get("EncofraM_NoParams");

            EncofraInventario inv = Inventariar(doc);
            // With no marked pieces, no transaction is opened at all.
            if (inv.Total == 0) return Lang.Get("EncofraM_SinPiezas");

            // Counts only pieces whose area was actually rewritten; pieces that merely received
            // their first volume stamp are not included.
            int actualizadas = 0;
            using (var t = new Transaction(doc, "EVVILIN - Encofra: recargar"))
            {
                t.Start();

                // Al recargar se retocan `TELVIVIO_ENC_AREA` y `TELVIVIO_ENC_VOLUMEN` de cada pieza.
                // Estas piezas mandan el parámetro y los de su partida.
                EncofraFallos.Aplicar(t, Propios(inv));

                foreach (var element in inv.Piezas)
                    if (RefrescarArea(element)) actualizadas++;

                // When Cerrar reports failure, no counts are reported and the rolled-back message
                // is returned instead.
                if (!EncofraTransaccion.Cerrar(t, "EncofraMantenimiento.Recargar"))
                    return Lang.Get("EncofraM_RolledBack");
            }

            // La lista de la pestaña se reconstruye leyendo, no escribiendo.
            EncofraInventario despues = Inventariar(doc);
            // Format arguments are {0} pieces, {1} total m² after the refresh and {2} pieces whose
            // area changed.
            return string.Format(CultureInfo.CurrentCulture,
                Lang.Get("EncofraM_Recargado"), despues.Total, despues.AreaTotalM2, actualizadas);
        }

        // ════════════════════════════════════════════════════════════════ enviar a cuantificación

        /// <summary>
        /// Escribe en cada pieza su partida, su unidad y su material para cuantificación.
        /// </summary>
        /// <remarks>
        /// El material sólo se escribe si la pieza no lo trae: así la cuantificación sabe que
        /// el material de la pieza es el encofrado.
        /// </remarks>
        public static string Enviar(UIApplication uiApp)
        {
            Document doc = uiApp?.ActiveUIDocument?.Document;
            if (doc == null || uiApp == null) return Lang.Get("Common_RevitContextUnavail");

            if (!EncofraModeladoParameters.Asegurar(doc, uiApp))
                return Lang.Get("EncofraM_NoParams");

            // TELVIVIO_PARTIDA no lo conoce `EncofraModeladoSchema`. Se asegura aquí con los
            // parámetros de CUANTIFICACIÓN (un archivo, una forma de crearlos). Si ya estaba,
            // no cambia nada.
            AsegurarCuantificacion(doc, uiApp);

            // Pieces are listed only after all three parameter sets are ensured, so the writes
            // below run against parameters that have already been requested.
            EncofraInventario inv = Inventariar(doc);
            if (inv.Total == 0) return Lang.Get("EncofraM_SinPiezas");

            int enviadas = 0;
            using (var t = new Transaction(doc, "EVVILIN - Encofra: enviar a cuantificacion"))
            {
                t.Start();

                // Escribimos en `TELVIVIO_PARTIDA` / `TELVIVIO_UNIDAD` / `TELVIVIO_MATERIAL` de ESTAS
                // piezas; los fallos que dejen los parámetros se resuelven a favor de ellas.
                EncofraFallos.Aplicar(t, Propios(inv));

                // Here the mark is read by name, not through the cached definition that
                // Inventariar uses.
                foreach (var element in inv.Piezas)
                {
                    EncofraCategoria? categoria = EncofraModeladoSchema.DesdeClave(Marca(element));
                    // Marked pieces whose key the schema does not recognise get no partida, but
                    // their area still counts in the total given in the message.
                    if (categoria == null) continue;

                    string codigo = EncofraModeladoSchema.PartidaCodigo(categoria.Value);
                    // TELVIVIO_PARTIDA holds the code, a space and then the description; a code X01
                    // with description Slab gives "X01 Slab".
                    string descripcion = codigo + " " + EncofraModeladoSchema.PartidaDescripcion(categoria.Value);

                    EncofradoUtils.AsignarParametro(element, "TELVIVIO_PARTIDA", descripcion);
                    EncofradoUtils.AsignarParametro(element, "TELVIVIO_UNIDAD", UNIDAD);

                    // An existing material is kept; only an empty or whitespace value is replaced
                    // with ENCOFRADO.
                    if (string.IsNullOrWhiteSpace(Leer(element, "TELVIVIO_MATERIAL")))
                        EncofradoUtils.AsignarParametro(element, "TELVIVIO_MATERIAL", "ENCOFRADO");

                    // Only pieces with a recognised category are counted, so enviadas can be lower
                    // than inv.Total.
                    enviadas++;
                }

                // Type sealing runs inside the same transaction, so it is kept or lost together
                // with the instance writes when Cerrar decides.
                SellarUnidadEnTipos(doc, inv);

                if (!EncofraTransaccion.Cerrar(t, "EncofraMantenimiento.Enviar"))
                    return Lang.Get("EncofraM_RolledBack");
            }

            // Además de cuántas se han enviado, cuánto encofrado va: la cuantificación
            // abona en m² de contacto.
            return string.Format(CultureInfo.CurrentCulture,
                Lang.Get("EncofraM_Enviado"), enviadas, inv.AreaTotalM2);
        }

        // ════════════════════════════════════════════════════════════════ borrar

        /// <summary>
        /// Borra las piezas de encofrado y nada más.
        /// </summary>
        /// <remarks>
        /// El conjunto se fija en el inventario ANTES de abrir la transacción: borrar recorriendo
        /// una colección que se está vaciando bajo tus pies deja sin movimiento a medio borrado.
        /// </remarks>
        public static string Borrar(UIApplication uiApp, out int borradas)
        {
            // Set first so that every early return leaves the out value at 0.
            borradas = 0;

            Document doc = uiApp?.ActiveUIDocument?.Document;
            // Unlike Recargar and Enviar, no parameters are ensured, because deleting needs only
            // the marks already on the pieces.
            if (doc == null) return Lang.Get("Common_RevitContextUnavail");

            EncofraInventario inv = Inventariar(doc);
            if (inv.Total == 0) return Lang.Get("EncofraM_SinPiezas");

            // Every inventoried piece is included, even those whose key the schema does not
            // recognise; elements in the same categories without a mark are never in ids.
            var ids = inv.Piezas.Select(p => p.Id).ToList();
            using (var t = new Transaction(doc, "EVVILIN - Encofra: borrar"))
            {
                t.Start();
                // Al borrar se retocan los parámetros de las piezas que se van (véase
                // `EncofraFallos`).
                EncofraFallos.Aplicar(t, Propios(inv));
                // The count is the size of the collection Delete returns, which in the Revit API
                // also lists elements removed along with the pieces, so it can exceed ids.Count; a
                // null result gives 0.
                try { borradas = doc.Delete(ids)?.Count ?? 0; }
                catch (Exception ex)
                {
                    // A failed Delete is logged and leaves borradas at 0, but the transaction is
                    // still passed to Cerrar.
                    ErrorLogger.LogException("EncofraModelado", "EncofraMantenimiento.Borrar", ex.Message, ex);
                }
                if (!EncofraTransaccion.Cerrar(t, "EncofraMantenimiento.Borrar"))
                {
                    // No count is reported for changes that did not stay in the model.
                    borradas = 0;
                    return Lang.Get("EncofraM_RolledBack");
                }
            }
            return string.Format(CultureInfo.CurrentCulture, Lang.Get("EncofraM_Borrado"), borradas);
        }

        // ════════════════════════════════════════════════════════════════ helpers

        /// <summary>
        /// La unidad va sellada en el TIPO de cada pieza, no sólo en la instancia.
        /// </summary>
        /// <remarks>
        /// Sólo se sellan los tipos que no usa ninguna pieza ajena a este encofrado.
        /// </remarks>
        private static void SellarUnidadEnTipos(Document doc, EncofraInventario inventario)
        {
            // Qué tipos abonar se sabe por las piezas del inventario: basta con tomar sus
            // tipos, sin recorrer el host entero por cada uno.
            HashSet<long> propias = Propios(inventario);
            var tipos = new HashSet<ElementId>();
            foreach (var pieza in inventario.Piezas)
            {
                // Pieces that expose TELVIVIO_UNIDAD on the instance already received the unit in
                // Enviar; only pieces without that instance parameter put their type forward.
                if (pieza.LookupParameter("TELVIVIO_UNIDAD") != null) continue;

                ElementId tipoId = pieza.GetTypeId();
                // Elements without a type are skipped, and the set collapses duplicates when many
                // pieces share one type.
                if (tipoId != null && tipoId != ElementId.InvalidElementId) tipos.Add(tipoId);
            }
            // With no candidate types, the collector below never runs.
            if (tipos.Count == 0) return;

            try
            {
                // Lo que SÍ hay que saber es si el tipo lleva piezas de otro lado: ahí no se
                // escribe. El colector de piezas se resuelve una sola vez.
                foreach (var element in new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(DONDE_VIVE)))
                {
                    // Any element in these categories that is not one of ours removes its type
                    // from the candidates, so a wall type shared by a formwork piece and an
                    // ordinary wall is never written.
                    if (!propias.Contains(ModelExtensions.ElementIdToLong(element.Id))) tipos.Remove(element.GetTypeId());
                    // Scanning stops as soon as every candidate has been ruled out.
                    if (tipos.Count == 0) return;
                }

                foreach (var tipoId in tipos)
                {
                    Element tipo = doc.GetElement(tipoId);
                    Parameter p = tipo?.LookupParameter("TELVIVIO_UNIDAD");
                    // Types without a writable text TELVIVIO_UNIDAD are skipped without logging.
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) continue;
                    // Writes only when the value differs, so a type already set to m2 is left
                    // untouched.
                    if (!string.Equals(p.AsString(), UNIDAD, StringComparison.Ordinal)) p.Set(UNIDAD);
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and swallowed, so the instance writes made by Enviar still
                // reach Cerrar.
                ErrorLogger.LogException("EncofraModelado", "EncofraMantenimiento.SellarUnidadEnTipos", ex.Message, ex);
            }
        }

        /// <summary>
        /// Reescribe el área del encofrado a partir del volumen del sólido. Devuelve si cambió.
        /// </summary>
        /// <remarks>
        /// El modelo es más fiable que el parámetro que lleva escrito. Cuando el sólido cambió
        /// de tamaño, lo escrito se queda viejo y la cuantificación cierra mal.
        /// </remarks>
        private static bool RefrescarArea(Element pieza)
        {
            // Volume comes from the piece's solids; anything at or below 1e-9 means there is
            // nothing to scale, so the piece is left as it is.
            double volumen = Volumen(pieza);
            if (volumen <= 1e-9) return false;

            double volSellado = VolumenSellado(pieza);
            // A missing or zero stamped volume leaves no baseline for the ratio.
            if (volSellado <= 1e-9)
            {
                // Piezas sin `TELVIVIO_ENC_VOLUMEN` sellado (fueron fijadas a mano, o antes de
                // este parámetro). Sellamos el volumen actual y dejamos el área como
                // estaba: es lo único honesto que sabemos.
                EncofradoUtils.AsignarParametro(pieza, "TELVIVIO_ENC_VOLUMEN", volumen);
                // Returns false because the area was not rewritten, even though the volume was
                // stamped.
                return false;
            }

            // AreaSellada returns m²; dividing by the same factor gives back the value as the
            // parameter stores it, so areaNueva is written in those units.
            double areaContactoM2 = AreaSellada(pieza) / 0.09290304;
            // The area scales with the volume ratio: a stored area of 100, a stamped volume of 2
            // and a current volume of 2.5 give 125.
            double areaNueva = areaContactoM2 * volumen / volSellado;

            // Y si el volumen no se ha movido, no se toca el área: ajustarla redondeando no
            // arregla nada y ensucia el histórico de cambios de la pieza.
            if (Math.Abs(areaNueva - areaContactoM2) <= Math.Max(areaContactoM2 * 0.01, 0.0001))
                return false;

            // Reached only past the tolerance, the larger of 1% of the stored area and 0.0001:
            // with a stored area of 100, a new value of 100.5 is skipped and 125 is written.
            EncofradoUtils.AsignarParametro(pieza, "TELVIVIO_ENC_AREA", areaNueva);
            // The volume is stamped together with the area, so the next refresh scales from this
            // state and not from an earlier one.
            EncofradoUtils.AsignarParametro(pieza, "TELVIVIO_ENC_VOLUMEN", volumen);
            return true;
        }

        /// <summary>El volumen estampado las últimas por Encofra, o 0 si no lo tiene.</summary>
        private static double VolumenSellado(Element pieza)
        {
            try
            {
                Parameter p = pieza.LookupParameter("TELVIVIO_ENC_VOLUMEN");
                // A missing parameter or an empty value gives 0, which RefrescarArea reads as
                // never stamped.
                return p != null && p.HasValue ? p.AsDouble() : 0d;
            }
            catch (Exception) { return 0d; }
        }

        /// <summary>Volumen total de los sólidos de la pieza.</summary>
        private static double Volumen(Element pieza)
        {
            double v = 0d;
            // Adds the volumes of every solid the piece yields; a piece with none gives 0.
            foreach (var s in EncofraCaras.Solidos(pieza, false))
                v += s.Volume;
            return v;
        }

        /// <summary>Área teórica sellada de la pieza, en m².</summary>
        private static double AreaSellada(Element pieza)
        {
            try
            {
                Parameter p = pieza.LookupParameter("TELVIVIO_ENC_AREA");
                // The factor 0.09290304 turns the stored value into m²; missing values and any
                // exception give 0, so such pieces add nothing to the totals.
                return p != null && p.HasValue ? p.AsDouble() * 0.09290304 : 0d;
            }
            catch (Exception) { return 0d; }
        }

        /// <summary>La marca de encofrado de la pieza, leída por el nombre del parámetro.</summary>
        private static string Marca(Element pieza) => Marca(pieza, null);

        /// <summary>
        /// Marca, rápido: por la definición cacheada; sólo si no se tiene, por el nombre.
        /// </summary>
        private static string Marca(Element pieza, Definition definicion)
        {
            try
            {
                // With a definition, the parameter is fetched directly; without one, it is looked
                // up by the name TELVIVIO_ENCOFRADO on every call.
                Parameter p = definicion != null
                    ? pieza.get_Parameter(definicion)
                    : pieza.LookupParameter("TELVIVIO_ENCOFRADO");
                // A missing parameter or null text yields an empty string, which callers treat as
                // unmarked.
                return p?.AsString() ?? string.Empty;
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>La definición de <c>TELVIVIO_ENCOFRADO</c>, o null.</summary>
        private static Definition DefinicionMarca(Document doc)
        {
            try
            {
                // Uses the first shared parameter whose name matches TELVIVIO_ENCOFRADO exactly under
                // ordinal comparison; if there is none, the result is null.
                SharedParameterElement p = new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement))
                    .Cast<SharedParameterElement>()
                    .FirstOrDefault(q => string.Equals(q.Name, "TELVIVIO_ENCOFRADO", StringComparison.Ordinal));
                return p?.GetDefinition();
            }
            catch (Exception ex)
            {
                // Returning null on error only makes Marca slower, because it then falls back to
                // the name.
                ErrorLogger.LogException("EncofraModelado", "EncofraMantenimiento.DefinicionMarca", ex);
                return null;
            }
        }

        /// <summary>
        /// Los IDs de las piezas de este inventario: lo que la suite promete escribir, y por
        /// tanto también lo que promete rescatar cuando otro suite lo ha sellado un tipo
        /// distinto (véase <see cref="EncofraFallos"/>).
        /// </summary>
        private static HashSet<long> Propios(EncofraInventario inventario)
        {
            var ids = new HashSet<long>();
            // Ids are held as long values, so membership tests in SellarUnidadEnTipos compare
            // numbers.
            foreach (Element pieza in inventario.Piezas) ids.Add(ModelExtensions.ElementIdToLong(pieza.Id));
            return ids;
        }

        private static string Leer(Element pieza, string nombre)
        {
            try
            {
                Parameter p = pieza.LookupParameter(nombre);
                // Any read error returns an empty string, so Enviar treats an unreadable material
                // as missing and writes ENCOFRADO.
                return p?.AsString() ?? string.Empty;
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Garantiza `TELVIVIO_PARTIDA`, `TELVIVIO_MATERIAL` y `TELVIVIO_UNIDAD` antes de enviar, con el
        /// mismo gestor de parámetros que la cuantificación.
        /// </summary>
        private static void AsegurarCuantificacion(Document doc, UIApplication uiApp)
        {
            try
            {
                // Only definitions for the three parameters in the generic model, wall and floor
                // categories are passed, the same categories DONDE_VIVE searches.
                new RevitParameterManager(doc, uiApp, new FileLogService())
                    .CrearParametros(ParameterDefinitions.GetTodos()
                        .Where(p => p.Nombre == "TELVIVIO_PARTIDA" || p.Nombre == "TELVIVIO_MATERIAL"
                                 || p.Nombre == "TELVIVIO_UNIDAD")
                        .Where(p => p.BuiltInCategoryId == (int)BuiltInCategory.OST_GenericModel
                                 || p.BuiltInCategoryId == (int)BuiltInCategory.OST_Walls
                                 || p.BuiltInCategoryId ==
                                    (int)BuiltInCategory.OST_Floors)
                        .ToList());
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so Enviar goes on with whatever parameters
                // already exist.
                ErrorLogger.LogException("EncofraModelado", "EncofraMantenimiento.AsegurarCuantificacion", ex.Message, ex);
            }
        }
    }
}
