/*
 * Resolves the host key of a formwork panel from its text parameters. When the host sits in a
 * linked model with several placed instances, it picks the instance whose host element, moved into
 * host coordinates, crosses the panel's box. DePanel reads the parameters through Leer, looks up
 * link instances by name through Instancias, and maps link boxes into the host with Transformar.
 * The grouping of link instances is built on first use and kept for the life of the object, so
 * links loaded or removed afterwards are not seen by the same object. Whenever a step cannot go
 * further, the raw parameter value is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Diagnostics2;

namespace MelmeBex.Helpers.EncofraModelado
{
    /// <summary>Clave del anfitrión de un encofrado, también cuando el anfitrión vive en un vínculo.</summary>
    internal sealed class EncofraClaves
    {
        private readonly Document _doc;
        /// <summary>
        /// Link instances grouped by the name from EncofraSeleccion.NombreVinculo. It stays null
        /// until the first call to Instancias and is never rebuilt after that.
        /// </summary>
        private Dictionary<string, List<RevitLinkInstance>> _vinculosPorNombre;

        public EncofraClaves(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Clave del anfitrión de un encofrado. Si el panel se hospeda en un VÍNCULO con varias
        /// instancias, se elige la instancia cuya caja transformada cruza la del panel.
        /// </summary>
        public string DePanel(Element panel)
        {
            // Leer never returns null, so a missing parameter arrives here as an empty string and
            // is returned as it is.
            string anfitrion = Leer(panel, "TELVIVIO_ENC_ANFITRION_ID");
            if (string.IsNullOrWhiteSpace(anfitrion)) return anfitrion;
            // A value starting with "L" is returned unchanged, before any link lookup.
            if (anfitrion.StartsWith("L", StringComparison.Ordinal)) return anfitrion;

            string vinculo = Leer(panel, "TELVIVIO_ENC_VINCULO");
            if (string.IsNullOrWhiteSpace(vinculo)) return anfitrion;   // el muro vive en el host

            // Only a numeric id can be turned into an ElementId for the link document: "123" goes
            // on as 123, while "12a" is returned as "12a".
            if (!long.TryParse(anfitrion, NumberStyles.Integer, CultureInfo.InvariantCulture, out long localId)) return anfitrion;

            List<RevitLinkInstance> instancias = Instancias(vinculo);
            if (instancias.Count == 0) return anfitrion;                 // el enlace ya no está
            // With a single instance, no geometry test is needed. The key pairs that instance's id
            // with the local id.
            if (instancias.Count == 1) return EncofraObstaculos.ClaveDe(instancias[0].Id, ElementIdConverter.ToElementId(localId));

            // Con varias instancias del mismo vínculo se busca la que cruza al panel.
            BoundingBoxXYZ bb = null;
            // The box is read in model coordinates (null view). Without it the panel cannot be
            // matched to an instance.
            try { bb = panel.get_BoundingBox(null); }
            catch (Exception ex)
            { ErrorLogger.LogException("EncofraModelado", "EncofraClaves.DePanel", ex); }
            if (bb == null) return anfitrion;

            // The first instance in collector order whose transformed host box crosses the panel
            // wins. Instances whose link document is not loaded or lacks the element are skipped,
            // and an exception on one instance is logged before moving to the next.
            foreach (RevitLinkInstance instancia in instancias)
            {
                try
                {
                    Element anf = instancia.GetLinkDocument()?.GetElement(ElementIdConverter.ToElementId(localId));
                    BoundingBoxXYZ bbAnf = anf?.get_BoundingBox(null);
                    if (bbAnf == null) continue;
                    // The host element's box is in the link's own coordinates, so it is mapped
                    // through the instance's total transform before it is compared with the
                    // panel's box.
                    BoundingBoxXYZ enHost = Transformar(bbAnf, instancia.GetTotalTransform());
                    if (EncofraObstaculos.SeCruzan(enHost, bb, 0.5))
                        return EncofraObstaculos.ClaveDe(instancia.Id, ElementIdConverter.ToElementId(localId));
                }
                catch (Exception ex)
                { ErrorLogger.LogException("EncofraModelado", "EncofraClaves.DePanel", ex); }
            }
            // No instance crossed the panel, so the bare local id comes back without any instance
            // part.
            return anfitrion;
        }

        private List<RevitLinkInstance> Instancias(string nombre)
        {
            if (_vinculosPorNombre == null)
            {
                _vinculosPorNombre = new Dictionary<string, List<RevitLinkInstance>>(StringComparer.Ordinal);
                // If the collector throws partway, the dictionary keeps what was grouped so far
                // and is not rebuilt on later calls.
                try
                {
                    foreach (RevitLinkInstance instancia in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                    {
                        string nom = EncofraSeleccion.NombreVinculo(instancia);
                        // Several instances of the same link share a name and land in one list, in
                        // collector order.
                        if (!_vinculosPorNombre.TryGetValue(nom, out List<RevitLinkInstance> lista))
                        {
                            lista = new List<RevitLinkInstance>();
                            _vinculosPorNombre[nom] = lista;
                        }
                        lista.Add(instancia);
                    }
                }
                catch (Exception ex)
                { ErrorLogger.LogException("EncofraModelado", "EncofraClaves.Instancias", ex); }
            }
            // An unknown name gets a fresh empty list, so callers can test Count without a null
            // check.
            return _vinculosPorNombre.TryGetValue(nombre, out List<RevitLinkInstance> encontradas) ? encontradas : new List<RevitLinkInstance>();
        }

        /// <summary>
        /// All eight corners are transformed and the minimum and maximum are taken per axis,
        /// because with a rotation the transformed Min and Max alone would not bound the box. For
        /// example, a 2×1 box rotated 90° about Z becomes a 1×2 box.
        /// </summary>
        private static BoundingBoxXYZ Transformar(BoundingBoxXYZ bb, Transform t)
        {
            XYZ min = bb.Min;
            XYZ max = bb.Max;
            List<XYZ> esquinas = new[]
            {
                new XYZ(min.X, min.Y, min.Z), new XYZ(max.X, min.Y, min.Z), new XYZ(min.X, max.Y, min.Z), new XYZ(max.X, max.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z), new XYZ(max.X, min.Y, max.Z), new XYZ(min.X, max.Y, max.Z), new XYZ(max.X, max.Y, max.Z),
            }.Select(p => t.OfPoint(p)).ToList();

            return new BoundingBoxXYZ
            {
                Min = new XYZ(esquinas.Min(p => p.X), esquinas.Min(p => p.Y), esquinas.Min(p => p.Z)),
                Max = new XYZ(esquinas.Max(p => p.X), esquinas.Max(p => p.Y), esquinas.Max(p => p.Z)),
            };
        }

        /// <summary>
        /// Returns an empty string when the parameter is absent, when AsString gives null, or when
        /// the lookup throws.
        /// </summary>
        private static string Leer(Element elemento, string nombre)
        {
            try
            {
                Parameter p = elemento.LookupParameter(nombre);
                return p?.AsString() ?? string.Empty;
            }
            catch (Exception)
            { return string.Empty; }
        }
    }
}
