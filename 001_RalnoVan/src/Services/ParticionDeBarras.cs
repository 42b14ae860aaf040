/*
 * Which bars carry wire ties, kept per document for the tools that split bars. Instalar records
 * the tie points against the bars that supplied them, with the document's bars at that moment.
 * Aplicar drops the record of bars no longer in the model (split or deleted since) and, when asked
 * to tie, has WireTieService tie the pieces that replaced them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;

namespace RalnoVan.Services
{
    internal static class ParticionDeBarras
    {
        private sealed class Registro
        {
            public readonly Dictionary<long, List<XYZ>> Puntos = new Dictionary<long, List<XYZ>>();
            public HashSet<ElementId> Antes = new HashSet<ElementId>();
        }

        private static readonly ConditionalWeakTable<Document, Registro> _registros = new ConditionalWeakTable<Document, Registro>();

        public static void Instalar(Document doc, IList<XYZ> puntos, HashSet<long> barras)
        {
            Registro r = _registros.GetOrCreateValue(doc);
            foreach (long id in barras)
            {
                if (!r.Puntos.TryGetValue(id, out var lista)) r.Puntos[id] = lista = new List<XYZ>();
                lista.AddRange(puntos);
            }
            r.Antes = WireTieService.BarrasDelModelo(doc);
        }

        /// <returns>Los amarres colocados sobre las piezas nuevas.</returns>
        public static int Aplicar(Document doc, bool amarrar)
        {
            if (!_registros.TryGetValue(doc, out Registro r)) return 0;
            var idas = r.Puntos.Keys.Where(id => doc.GetElement(new ElementId(id)) == null).ToList();
            if (idas.Count == 0) return 0;
            foreach (long id in idas) r.Puntos.Remove(id);
            Log.Debug("ParticionDeBarras: " + idas.Count + " barra(s) amarradas ya no están");
            return amarrar ? WireTieService.AmarrarPiezas(doc, idas.Select(id => new ElementId(id)), r.Antes) : 0;
        }
    }
}
