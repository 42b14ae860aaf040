/*
 * Decides which of two joined elements takes precedence. It compares each category's position in
 * an ordered list first and, when the positions are equal, their cross-sections. Normalizada
 * repairs a stored order against the current enum and the default order. Rango maps a category to
 * its index. Decidir compares two categories with their sections. Mover shifts one entry up or
 * down, as list reordering needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.Union
{
    /// <summary>
    /// Qué gana en un empate de cabeza. La jerarquía es configurable y lleva por
    /// defecto el orden del armado de verdad (cimentación → pilares → forjados).
    ///
    /// El empate entre el mismo tipo de elemento se rompe por sección
    /// (<see cref="Decidir"/>): los modelos vienen muchas veces sin orden secuencial
    /// y el pilar grande tiene que ganar al chico.
    /// </summary>
    public sealed class JerarquiaUnion
    {
        /// <summary>
        /// Built from a copy of the default array, so editing Orden never changes OrdenPorDefecto.
        /// </summary>
        public List<ClaseUnion> Orden { get; set; } = new(OrdenPorDefecto);

        public bool DesempatePorSeccion { get; set; } = true;

        public static readonly ClaseUnion[] OrdenPorDefecto =
        {
            ClaseUnion.Cimentacion,
            ClaseUnion.PilamibeTixl,
            ClaseUnion.MuroEstructural,
            ClaseUnion.Viga,
            ClaseUnion.LosaEstructural,
            ClaseUnion.Cubierta,
            ClaseUnion.MuroNoEstructural,
            ClaseUnion.PilarArquitectonico,
            ClaseUnion.Piso,
            ClaseUnion.ModeloGenerico,
        };

        public static JerarquiaUnion PorDefecto() => new JerarquiaUnion();

        /// <summary>
        /// Lo que el usuario tenga guardado es suyo tal cual, pero los valores
        /// pueden caducar — se filtran los desconocidos y los que falten se
        /// insertan tras su vecino anterior del orden por defecto.
        /// </summary>
        public JerarquiaUnion Normalizada()
        {
            // Drops values not defined in ClaseUnion and repeated entries, keeping each category
            // at its first position.
            var limpio = (Orden ?? new()).Where(c => Enum.IsDefined(typeof(ClaseUnion), c))
                                         .Distinct().ToList();
            foreach (var nuevo in OrdenPorDefecto.Where(c => !limpio.Contains(c)))
            {
                var idx = Array.IndexOf(OrdenPorDefecto, nuevo);
                // Finds the nearest earlier category in the default order that the cleaned list
                // already has. For example, with Viga missing and limpio = [PilamibeTixl,
                // Cimentacion, MuroEstructural], the neighbour is MuroEstructural and Viga goes in
                // right after it, at index 3.
                var vecino = OrdenPorDefecto.Take(idx).LastOrDefault(limpio.Contains);
                // With no earlier neighbour present, the category goes to the front. The Contains
                // test is needed because LastOrDefault on an enum yields its default value, not
                // null, when nothing matches.
                var punto = idx == 0 || !limpio.Contains(vecino) ? 0 : limpio.IndexOf(vecino) + 1;
                limpio.Insert(punto, nuevo);
            }
            // Returns a new object and leaves this one unchanged.
            return new JerarquiaUnion { Orden = limpio, DesempatePorSeccion = DesempatePorSeccion };
        }

        /// <summary>
        /// Posición en la jerarquía — menor gana. Lo no clasificable al final:
        /// nunca se descarta.
        /// </summary>
        public int Rango(ClaseUnion clase)
        {
            var i = Orden.IndexOf(clase);
            // Categories not in the list rank int.MaxValue, behind every listed one and tied with
            // each other.
            return i < 0 ? int.MaxValue : i;
        }

        /// <summary>
        /// Quién gana un empate de cabeza. Positivo → A gana, negativo → gana B.
        /// 0 = indecidible.
        ///
        /// El empate entre el mismo tipo se rompe por sección: la pieza de mayor
        /// sección gana. Dentro de un 1 % no se decide.
        /// </summary>
        public int Decidir(ClaseUnion claseA, double seccionA, ClaseUnion claseB, double seccionB)
        {
            var ra = Rango(claseA);
            var rb = Rango(claseB);
            // Lower rank wins. With the default order, Cimentacion (0) against Viga (3) returns
            // +1.
            if (ra != rb) return ra < rb ? +1 : -1;
            // A section of zero or less on either side, or tie-breaking switched off, gives no
            // decision.
            if (!DesempatePorSeccion || seccionA <= 0 || seccionB <= 0) return 0;
            var maxima = Math.Max(seccionA, seccionB);
            // The tolerance is relative to the larger section. 0.300 against 0.298 differ by
            // 0.002, within 0.003, so the result is 0. 0.30 against 0.29 differ by 0.01, so A
            // wins.
            if (Math.Abs(seccionA - seccionB) <= maxima * ToleranciaSeccion) return 0;
            return seccionA > seccionB ? +1 : -1;
        }

        /// <summary>Menos del 1 % se da por igual.</summary>
        private const double ToleranciaSeccion = 0.01;

        /// <summary>Sube (+1) o baja (−1) una posición. Devuelve el índice tras mover.</summary>
        public int Mover(int indice, int delta)
        {
            if (indice < 0 || indice >= Orden.Count) return indice; // fuera de rango: nada que mover
            // Clamped to the list bounds. For example, index 2 with delta -5 moves to index 0.
            var destino = Math.Max(0, Math.Min(Orden.Count - 1, indice + delta));
            if (destino == indice) return indice;                   // ya en el borde
            var clase = Orden[indice];
            Orden.RemoveAt(indice);
            Orden.Insert(destino, clase);
            return destino;
        }
    }
}
