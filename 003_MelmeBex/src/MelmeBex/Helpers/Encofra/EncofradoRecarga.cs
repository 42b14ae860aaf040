/*
 * Walks every formwork DirectShape already in the model and rebuilds its host mark, grid location
 * and contact area. For each piece it reads the ELEMENTO|PIEZA|host mark kept in ApplicationDataId
 * and looks up the host element by id. It then writes DRAW_ANFITRION, DRAW_EJE and
 * DRAW_AREA_CONTACTO back onto the piece. It counts the results in a Resultado. The caller must
 * have a transaction open, because parameters are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.BrickEdges;
using Autodesk.Revit.DB;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Relee anfitrión y eje de todas las piezas del encofrado ya colocadas y las repara.
    /// </summary>
    public static class EncofradoRecarga
    {
        /// <summary>
        /// Piezas counts every DirectShape visited, including ones whose mark is unreadable.
        /// PorElemento counts only pieces with a valid mark. Actualizadas counts only pieces whose
        /// three writes did not throw.
        /// </summary>
        public sealed class Resultado
        {
            public int Piezas;
            public int Actualizadas;
            public int SinAnfitrion;
            public Dictionary<string, int> PorElemento =
                new Dictionary<string, int>(StringComparer.Ordinal);

            public string Resumen()
            {
                // With no pieces visited, the summary is this one sentence and none of the
                // counters are shown.
                if (Piezas == 0) return "No hay encofrado en el modelo.";
                var sb = new StringBuilder();
                sb.AppendLine(string.Format("Piezas de encofrado revisadas: {0:N0}", Piezas));
                sb.AppendLine(string.Format("Actualizadas: {0:N0}", Actualizadas));
                if (SinAnfitrion > 0)
                    sb.AppendLine(string.Format("Sin anfitrión localizable: {0:N0} ", SinAnfitrion) +
                                  "(el elemento encofrado ya no está en el modelo).");
                if (PorElemento.Count > 0)
                {
                    sb.AppendLine();
                    foreach (var kv in PorElemento.OrderBy(k => k.Key))
                        sb.AppendLine(string.Format("  {0}: {1:N0}", kv.Key, kv.Value));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Lee la marca de cada pieza del modelo, vuelve a resolver el elemento encofrado y repone
        /// anfitrión y eje. El área de contacto se actualiza también.
        /// </summary>
        public static Resultado Ejecutar(Document doc)
        {
            Resultado total = new Resultado();
            if (doc == null) return total;

            // Caches mark and grid location per host id, so pieces that share a host cost one
            // lookup. Because of this, SinAnfitrion counts missing hosts, not pieces: three pieces
            // of one deleted host add 1.
            var ejes = new Dictionary<long, (string marca, string eje)>();
            // Takes a snapshot with ToList before any parameter is written, so the enumeration
            // never runs over elements that change during the loop.
            foreach (var ds in EncofradoWriter.PiezasExistentes(doc).ToList())
            {
                total.Piezas++;
                try
                {
                    ElementoEncofrado elemento;
                    PiezaEncofrado pieza;
                    string anfitrionId;
                    if (!EncofradoSchema.DesdeMarca(ds.ApplicationDataId, out elemento, out pieza, out anfitrionId))
                        continue; // no es de esta herramienta o la marca no se reconoce

                    string k = elemento.Key();
                    int n;
                    // TryGetValue leaves n at 0 for a new key, so the first piece of an element
                    // stores 1.
                    total.PorElemento.TryGetValue(k, out n);
                    total.PorElemento[k] = n + 1;

                    string anfitrionMarca = string.Empty;
                    string eje = string.Empty;
                    long id;
                    // If the host part of the mark is not a number, the piece gets empty strings.
                    // This clears whatever host mark and grid location it held before.
                    if (long.TryParse(anfitrionId, out id))
                    {
                        if (!ejes.TryGetValue(id, out var datos))
                        {
                            Element anfitrion = doc.GetElement(ElementIdConverter.ToElementId(id));
                            if (anfitrion == null) total.SinAnfitrion++;
                            datos = (EncofradoUbicacion.MarcaDe(anfitrion),
                                     EncofradoUbicacion.EjeDe(doc, anfitrion));
                            ejes[id] = datos;
                        }
                        anfitrionMarca = datos.marca;
                        eje = datos.eje;
                    }

                    EncofradoUtils.AsignarParametro(ds, EncofradoSchema.P_ANFITRION, anfitrionMarca);
                    EncofradoUtils.AsignarParametro(ds, EncofradoSchema.P_EJE, eje);

                    // Leído del propio DirectShape y no del vector en memoria.
                    EncofradoUtils.AsignarParametro(ds, EncofradoSchema.P_AREA_CONTACTO,
                                                    AreaDe(ds, pieza));
                    // Counted only after all three writes succeed. A piece that throws still
                    // counts in Piezas and PorElemento.
                    total.Actualizadas++;
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log("EncofradoRecarga",
                        "No se pudo actualizar una pieza: " + ex.Message,
                        EncofradoUtils.LogLevel.Warning);
                }
            }
            return total;
        }

        /// <summary>
        /// Área de contacto de una pieza ya colocada. Solo la piel aporta; el resto son 0.
        /// Si la pieza no la tiene guardada, se toma alto × largo.
        /// </summary>
        private static double AreaDe(DirectShape ds, PiezaEncofrado pieza)
        {
            // Pieces without a contact skin return 0, which overwrites any area they held.
            // Otherwise a stored positive value is kept as it is.
            if (!EncofradoSchema.EsPielDeContacto(pieza)) return 0;
            double yaGuardada = LeerDouble(ds, EncofradoSchema.P_AREA_CONTACTO);
            if (yaGuardada > 0) return yaGuardada;
            double alto = LeerDouble(ds, EncofradoSchema.P_ALTURA);
            double largo = LeerDouble(ds, EncofradoSchema.P_LONGITUD);
            // Fallback product of the stored height and length, in Revit internal units. For
            // example, 0.5 × 3.0 gives 1.5. If either value is missing or not positive, the result
            // is 0.
            return alto > 0 && largo > 0 ? alto * largo : 0;
        }

        /// <summary>
        /// Returns 0 for a missing parameter, an empty value, or any exception, so a missing value
        /// cannot be told apart from a real zero.
        /// </summary>
        private static double LeerDouble(Element e, string nombre)
        {
            try
            {
                Parameter p = e.LookupParameter(nombre);
                return p != null && p.HasValue ? p.AsDouble() : 0.0;
            }
            catch { return 0.0; }
        }
    }
}
