/*
 * Reads frame members from the connected structural model through its COM object API, lists frame
 * labels, and adds area elements from coordinate arrays. Each public method calls EnsureConnected
 * before using _sapModel, and failures are caught, logged and turned into empty results rather
 * than thrown. LeerBarras tries one bulk read and otherwise rebuilds its list from
 * GetAllFrameLabels plus one GetFrame call per label.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using MelmeBex.Models.RevitETABS;
using MelmeBex.Helpers.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    public sealed partial class ETABSConnectionService : IETABSConnection, IDisposable
    {
        /// <summary>
        /// Lee todas las barras (frames) del modelo abierto en ETABS.
        ///
        ///   1) Intenta SapModel.FrameObj.GetAllFrames(...), que devuelve TODOS los frames
        ///      en una sola llamada COM en arreglos paralelos (nombres, propiedades, pisos,
        ///      puntos, coordenadas, ángulo, desplazamientos y un arreglo entero final).
        ///   2) Si GetAllFrames falla, cae a la lectura por barra: GetAllFrameLabels y
        ///      luego GetFrame por cada etiqueta.
        /// </summary>
        public IReadOnlyList<CsiBarra> LeerBarras()
        {
            // The null-forgiving _sapModel! dereferences below assume this check has already run.
            EnsureConnected();

            try
            {
                // ---------------------------------------------------------------
                // 1) CAMINO RÁPIDO: GetAllFrames (una sola llamada vectorizada)
                // ---------------------------------------------------------------
                int number = 0;
                // Every output array starts empty because it is passed by ref for the bulk call to
                // fill; only name is checked for null afterward.
                string[] name = Array.Empty<string>();
                string[] propName = Array.Empty<string>();
                string[] storyName = Array.Empty<string>();
                string[] point1 = Array.Empty<string>();
                string[] point2 = Array.Empty<string>();
                double[] p1x = Array.Empty<double>(), p1y = Array.Empty<double>(), p1z = Array.Empty<double>();
                double[] p2x = Array.Empty<double>(), p2y = Array.Empty<double>(), p2z = Array.Empty<double>();
                double[] angle = Array.Empty<double>();
                double[] offset1x = Array.Empty<double>(), offset2x = Array.Empty<double>();
                double[] offset1y = Array.Empty<double>(), offset2y = Array.Empty<double>();
                double[] offset1z = Array.Empty<double>(), offset2z = Array.Empty<double>();
                int[] objectType = Array.Empty<int>();

                int r = _sapModel!.FrameObj.GetAllFrames(
                    ref number, ref name, ref propName, ref storyName,
                    ref point1, ref point2,
                    ref p1x, ref p1y, ref p1z,
                    ref p2x, ref p2y, ref p2z,
                    ref angle,
                    ref offset1x, ref offset2x,
                    ref offset1y, ref offset2y,
                    ref offset1z, ref offset2z,
                    ref objectType,
                    "Global");

                // A nonzero return code or a null name array skips the fast path without throwing,
                // so control falls through to the per-label fallback; for example, r = 1 reads the
                // frames one by one.
                if (r == 0 && name != null)
                {
                    // The loop trusts number; if any array used here is shorter, the resulting
                    // exception is caught below and the fallback runs. Story names, point names,
                    // angle, offsets and objectType are read but not kept.
                    var lista1 = new List<CsiBarra>(number);
                    for (int i = 0; i < number; i++)
                        lista1.Add(new CsiBarra(
                            name[i], propName[i], p1x[i], p1y[i], p1z[i], p2x[i], p2y[i], p2z[i]));
                    return lista1;
                }
            }
            catch (Exception ex)
            {
                // Si GetAllFrames falla en esta versión de ETABS, se usa el camino por barra.
                RevitETABSLogger.Debug("GetAllFrames no disponible (" + ex.Message + "); lectura una por una.");
            }

            // ---------------------------------------------------------------
            // 2) FALLBACK: por barra
            // ---------------------------------------------------------------
            var lista = new List<CsiBarra>();
            // Each label is read with GetFrame and null results are skipped, so the list can be
            // shorter than the label array; no labels gives an empty list.
            var nombres = GetAllFrameLabels();
            foreach (var label in nombres)
            {
                var b = GetFrame(label);
                if (b != null) lista.Add(b);
            }
            return lista;
        }

        /// <summary>
        /// Lista TODOS los frames (barras) del modelo mediante FrameObj.GetNameList(ref number, ref name).
        /// Devuelve un arreglo vacío si la llamada falla.
        /// </summary>
        public string[] GetAllFrameLabels()
        {
            EnsureConnected();
            try
            {
                int number = 0;
                string[] name = Array.Empty<string>();
                int r = _sapModel!.FrameObj.GetNameList(ref number, ref name);
                // A nonzero return code and a null array both become an empty array, so callers
                // never receive null.
                return r == 0 ? (name ?? Array.Empty<string>()) : Array.Empty<string>();
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error("GetAllFrameLabels error: " + ex.Message);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Crea un shell (área) en ETABS con coordenadas exactas y sección dada.
        /// Devuelve el nombre asignado por ETABS, o cadena vacía si no se pudo crear.
        /// </summary>
        public string AddShell(double[] xCoords, double[] yCoords, double[] zCoords, string sectionName, string userName)
        {
            EnsureConnected();
            try
            {
                string name = string.Empty;
                // Only xCoords sets the point count, so yCoords and zCoords must have at least as
                // many entries; a null xCoords throws and is caught below, returning an empty
                // string.
                int numPoints = xCoords.Length;
                double[] x = xCoords, y = yCoords, z = zCoords;

                // AddByCoord(NumberPoints, X[], Y[], Z[], ref Name, PropName, UserName, CSys)
                int r = _sapModel!.AreaObj.AddByCoord(numPoints, ref x, ref y, ref z, ref name, sectionName, userName ?? string.Empty, "Global");
                // A retry happens only when the first call fails and a user name was suggested;
                // name is reset because the failed call may have written into it, and the second
                // call passes an empty user name so the model assigns one.
                if (r != 0 && !string.IsNullOrEmpty(userName))
                {
                    // Reintento sin sugerir nombre, dejando que ETABS asigne
                    name = string.Empty;
                    r = _sapModel.AreaObj.AddByCoord(numPoints, ref x, ref y, ref z, ref name, sectionName, string.Empty, "Global");
                }
                // A zero return code yields the assigned name; any other code yields an empty
                // string, the same result as an exception.
                return r == 0 ? name : string.Empty;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error("AddShell error: " + ex.Message);
                return string.Empty;
            }
        }
    }
}
